/*
 * Runs a hero's ultimate ability as a short-lived scene object, with three behaviours for each of
 * the two hero kinds. Start creates the object, picks the branch from the hero's skill tree and
 * stores itself in hero.ultimate, so a hero can have only one at a time. Tick is driven with a
 * frame delta and returns false once the effect is over. While it runs, OnHit and OnRelease turn
 * the hero's hits and skill releases into per-foe marks or charges, and Draw shows them. Finish
 * spends those marks and charges in a final payoff and applies the full cooldown, while Cancel
 * ends the effect without either.
 */
using System.Collections.Generic;
using UnityEngine;

namespace SeltaVik
{
    public class HeroUltimate : MonoBehaviour
    {
        private Hero hero;
        private Game game;
        public int branch;
        /// <summary>
        /// Seconds left before Finish runs by itself; it counts down in TickNow2400.
        /// </summary>
        private float life = 6f;
        /// <summary>
        /// The power passed to Start; every damage value here is a multiple of it.
        /// </summary>
        private float strength;
        /// <summary>
        /// Seconds since the cast began; it drives the fade-in and the animation phases.
        /// </summary>
        private float age;
        /// <summary>
        /// Countdown to the next periodic pulse. It starts at 0, so the first pulse fires on the
        /// first tick.
        /// </summary>
        private float tick;
        /// <summary>
        /// Capped at 12 wherever it is raised. It adds to Angela's finishing damage, the orb's size
        /// and the number of orbiting stars.
        /// </summary>
        public int charges;
        /// <summary>
        /// True when the tree's keystone equals this branch; it raises mark caps, pulse rate and
        /// damage factors.
        /// </summary>
        private bool enhanced;
        private bool mastery;
        /// <summary>
        /// Set by Finish and Cancel so that no later hit, release, tick or second Finish does
        /// anything.
        /// </summary>
        private bool ended;
        private float orbitOffset;
        private int provenance2400;
        /// <summary>
        /// Stack count for each marked foe. At most 12 foes are tracked, and the stacks feed the
        /// finishing damage.
        /// </summary>
        private readonly Dictionary<Foe, int> marks = new Dictionary<Foe, int>();
        private readonly List<Vector2> echoes = new List<Vector2>();
        /// <summary>
        /// A fixed pool of 12 renderers. Draw hides them all each frame and re-enables only those
        /// it uses.
        /// </summary>
        private readonly List<SpriteRenderer> pieces = new List<SpriteRenderer>();
        private SpriteRenderer art;
        /// <summary>
        /// Titles indexed by branch. Hero kinds not listed here fall back to the name of skill slot
        /// 4.
        /// </summary>
        public static readonly Dictionary<string, string[]> Names = new Dictionary<string, string[]>
        {
            ["seltavik"] = new[] { "Phoenix Ascendant", "Last Light", "Nightfall Hunt" },
            ["angela"] = new[] { "Crown of the Storm", "Event Horizon", "Cathedral of Frost" }
        };
        /// <summary>
        /// The branch equipped in tree slot 4, raised to at least 0. It is 0 when the hero has no
        /// tree.
        /// </summary>
        public static int Selected(Hero p) { return Mathf.Max(0, p.tree != null ? p.tree.EquippedBranch(4) : 0); }
        public static string Title(Hero p)
        {
            string[] values;
            if (!Names.TryGetValue(p.kind, out values)) return p.stats.skills[4];
            return values[Selected(p)];
        }
        private static Sprite[] atlas;
        /// <summary>
        /// Slices the atlas texture once into a 4×2 grid: index i maps to column i % 4 and row i /
        /// 4, so index 6 is column 2, row 1. If the texture is missing, every entry stays null and
        /// no reload is tried, because the array already exists. Out-of-range indexes are clamped
        /// to 0..7.
        /// </summary>
        public static Sprite Atlas(int index)
        {
            if (atlas == null)
            {
                atlas = new Sprite[8];
                Texture2D t = Resources.Load<Texture2D>("vfx/ultimate_atlas");
                if (t != null)
                {
                    float cw = t.width / 4f, ch = t.height / 2f;
                    for (int i = 0; i < 8; i++) atlas[i] = Art.Region("vfx/ultimate_atlas", new Rect((i % 4) * cw, (i / 4) * ch, cw, ch), new Vector2(0.5f, 0.5f));
                }
            }
            return atlas[Mathf.Clamp(index, 0, 7)];
        }
        private static readonly Color Storm1358 = V.Hex("8adfff", 1f);
        public static void Start(Hero p, Vector2 at, float power)
        {
            // A hero that already has a live ultimate ignores the cast.
            if (p.ultimate != null) return;
            GameObject o = new GameObject("Ultimate");
            // The object is parented beside the hero, not under it, so it doesn't inherit the
            // hero's movement. Seltavik's copy follows the hero by hand in TickNow2400.
            o.transform.SetParent(p.transform.parent, false);
            HeroUltimate u = o.AddComponent<HeroUltimate>();
            u.hero = p; u.game = p.game; u.provenance2400 = p.game.SideOpProvenance; u.branch = Selected(p);
            u.strength = power; u.enhanced = p.tree != null && p.tree.keystone == u.branch;
            u.mastery = p.tree != null && p.tree.Mastery(u.branch);
            // Angela's effect is placed at the aimed point, swept from the hero's position.
            // Seltavik's starts on the hero.
            Vector2 spawn = p.kind == "angela" ? p.game.world.Sweep(p.Position, at, 0f) : p.Position;
            o.transform.position = spawn;
            // Slot 4 gets only a 0.5 second lockout here; the real cooldown is applied in Finish.
            p.ultimate = u; p.cooldowns[4] = 0.5f; u.Build();
            p.game.Toast(Title(p) + " • Recast R / RB to finish");
        }
        private void Build()
        {
            // The art renderer sorts at 25998 and the pieces at 25999, so pieces draw over the
            // main art.
            art = Art.Renderer(transform, "Art", null, Art.AdditiveMat, 25998); art.enabled = false;
            for (int i = 0; i < 12; i++) { SpriteRenderer sr = Art.Renderer(transform, "Piece", null, Art.AdditiveMat, 25999); sr.enabled = false; pieces.Add(sr); }
            Lights.Attach(transform, hero.kind == "angela" ? V.Hex("8adfff", 1f) : V.Hex("ff9a3c", 1f), 320f, 0.5f, new Vector2(0, 60));
            if (hero.kind == "seltavik")
            {
                // Seltavik branch 0 opens with one shot at 3× strength. It then places up to three
                // rift zones 90, 180 and 270 units ahead, skipping any point that is not walkable
                // or not in sight. Each further zone gets a larger timing argument: 0.1, 0.25,
                // 0.4.
                if (branch == 0) { game.Shoot(game.world.Sweep(hero.Position, hero.Position + hero.attackFacing * 25f, 0f), hero.attackFacing, strength * 3, false, 3, false, hero.kind);
                    for (int i = 0; i < 3; i++) { Vector2 p = hero.Position + hero.attackFacing * (90 + i * 90); if (game.world.Walkable(p) && game.world.ClearSight(hero.Position, p)) game.Zone(p, 65f, strength * 0.2f, 0.1f + i * 0.15f, 3f, false, "rift", null); } }
                else if (branch == 2) PositionEchoes();
            }
            else game.Burst((Vector2)transform.position + new Vector2(0, 40), 160f, V.Hex("8adfff", 1f), 0.6f, branch == 2 ? 3 : 5);
        }
        /// <summary>
        /// Once 12 foes are tracked, new foes are ignored, but foes already tracked still gain
        /// stacks. Stacks cap at 5, or 8 when enhanced. For example, an unenhanced foe goes from 4
        /// to 5, then stays at 5.
        /// </summary>
        public void Mark(Foe foe) { if (!marks.ContainsKey(foe) && marks.Count >= 12) return; int old; marks.TryGetValue(foe, out old); marks[foe] = Mathf.Min(enhanced ? 8 : 5, old + 1); }
        /// <summary>
        /// Places three echo points 120° apart, 90 units from the hero, rotated by orbitOffset,
        /// each swept from the hero's position.
        /// </summary>
        private void PositionEchoes()
        {
            echoes.Clear();
            for (int i = 0; i < 3; i++) echoes.Add(game.world.Sweep(hero.Position, hero.Position + V.FromAngle(orbitOffset + i * Mathf.PI * 2f / 3f) * 90f, 0f));
        }
        public void OnHit(Foe foe, Projectile shot)
        {
            // Hits from echo projectiles are ignored, so echoes never add marks.
            if (ended || shot.skillTag == "ultimate_echo") return;
            if (hero.kind == "seltavik")
            {
                if (branch == 0) { foe.burning = Mathf.Max(foe.burning, 4f); Mark(foe); }
                else if (branch == 1) Mark(foe);
            }
            else if (Vector2.Distance(foe.Position, (Vector2)transform.position) < 260f)
            {
                if (branch == 1) charges = Mathf.Min(12, charges + 1);
                else if (branch == 2) { Mark(foe); SkillField.Chill(foe, 2f); }
            }
        }
        public void OnRelease(int slot, Vector2 aim, float power)
        {
            if (ended) return;
            // For Angela's branch 0, each release from any slot except 2 adds a charge.
            if (hero.kind == "angela" && branch == 0 && slot != 2) charges = Mathf.Min(12, charges + 1);
            if (hero.kind == "seltavik" && branch == 2)
            {
                // A slot 2 release turns the echo ring by 60° and re-places it.
                if (slot == 2) { orbitOffset += Mathf.PI / 3f; PositionEchoes(); }
                // A slot -1 release makes every echo in the hero's sight fire along the aim at
                // 0.23× power, or 0.32× when enhanced. These shots are tagged so OnHit skips them.
                if (slot == -1) foreach (Vector2 source in echoes) if (game.world.ClearSight(hero.Position, source)) { Projectile s = game.Shoot(game.world.Sweep(source, source + aim * 20f, 0f), aim, power * (enhanced ? 0.32f : 0.23f), false, 0, false, hero.kind); s.skillTag = "ultimate_echo"; }
            }
        }
        public bool Tick(float dt)
        {
            // `this == null` uses Unity's overloaded equality, which is true once the component is
            // destroyed.
            if (ended || this == null) return false;
            // The finally block restores the previous provenance value even if the tick throws.
            int prev = game.SideOpProvenanceEnter(provenance2400);
            try { return TickNow2400(dt); }
            finally { game.SideOpProvenanceExit(prev); }
        }
        private bool TickNow2400(float dt)
        {
            // A missing or dead hero cancels the effect with no payoff.
            if (hero == null || hero.dead) { Cancel(); return false; }
            age += dt; life -= dt; tick -= dt;
            if (hero.kind == "seltavik")
            {
                transform.position = hero.Position;
                // Each echo moves toward its orbit slot at no more than 320 units per second, so
                // it trails the hero instead of snapping.
                if (branch == 2) for (int i = 0; i < echoes.Count; i++) { Vector2 target = game.world.Sweep(hero.Position, hero.Position + V.FromAngle(orbitOffset + i * Mathf.PI * 2 / 3f) * 90, 0f); echoes[i] = game.world.Move(echoes[i], Vector2.ClampMagnitude(target - echoes[i], dt * 320), 0f); }
                // Seltavik branch 1 fires every 0.4 s, or 0.25 s when enhanced. It tries
                // ChooseTarget with true first, then false, and fires toward the foe it gets.
                // Nothing is fired if no foe is found.
                if (branch == 1 && tick <= 0) { tick = enhanced ? 0.25f : 0.4f; Vector2 direction = (hero.aimTarget - hero.Position).normalized; Foe target = hero.ChooseTarget(direction, true) ?? hero.ChooseTarget(direction, false); if (target != null) { Projectile pulse = game.Shoot(game.world.Sweep(hero.Position, hero.Position + direction * 24f, 0f), (target.Position - hero.Position).normalized, strength * 0.7f, false, 1, false, hero.kind); pulse.skillTag = "ultimate_mark"; } }
            }
            else if (tick <= 0)
            {
                // Angela's branches pulse every 0.5 s. The damage pass runs over a snapshot of the
                // enemy list.
                tick = 0.5f;
                if (branch == 0) SkillField.Chain(hero, transform.position, strength * 0.22f, 3);
                foreach (Foe foe in new List<Foe>(game.Enemies())) if (Within(foe, 240))
                {
                    // Branch 1 pulls non-boss foes toward the centre and hits for 0.18× strength.
                    // The feedback call gets the hp actually lost, never less than 0.
                    if (branch == 1) { if (!foe.boss) foe.knock = ((Vector2)transform.position - foe.Position).normalized * 150; float _k2403 = foe.hp; foe.TakeDamage(strength * 0.18f, transform.position, false, "magic"); hero.LightstormHitFeedback3458(foe, transform.position, "magic", Mathf.Max(0f, _k2403 - foe.hp)); }
                    else if (branch == 2) SkillField.Chill(foe, 2f);
                }
            }
            // When life runs out, the effect finishes and returns false. Draw is then skipped,
            // because the object is being destroyed.
            if (life <= 0) { Finish(); return false; }
            Draw(); return true;
        }
        /// <summary>
        /// Counts only living foes within the radius and in sight of the effect's centre.
        /// </summary>
        private bool Within(Foe foe, float radius) { return !foe.dead && Vector2.Distance(foe.Position, transform.position) <= radius && game.world.ClearSight(transform.position, foe.Position); }
        public void Finish()
        {
            // ended is set before any damage, so re-entry from damage callbacks returns at once.
            if (ended || hero == null) return; ended = true;
            if (hero.kind == "seltavik")
            {
                // Only marked foes within 800 units and in the hero's sight are spent. Branch 0
                // deals strength × (1.8 + 0.45 × stacks), so 5 stacks give 4.05×; with mastery it
                // also splashes 0.6× onto foes within 110 units. Branch 1 instead fires a shot
                // worth (3 + 0.4 × stacks), scaled 1.25× with mastery.
                if (branch == 0 || branch == 1) foreach (KeyValuePair<Foe, int> pair in new List<KeyValuePair<Foe, int>>(marks)) { Foe foe = pair.Key; if (foe == null || foe.dead || Vector2.Distance(foe.Position, hero.Position) > 800 || !game.world.ClearSight(hero.Position, foe.Position)) continue; if (branch == 0) { foe.TakeDamage(strength * (1.8f + 0.45f * pair.Value), hero.Position, false, "fire"); game.Burst(foe.Position + new Vector2(0, 55), 95f, V.Hex("ffb453", 1f), 0.65f, 2); if (mastery) foreach (Foe near in new List<Foe>(game.Enemies())) if (near != foe && Vector2.Distance(near.Position, foe.Position) < 110 && game.world.ClearSight(foe.Position, near.Position)) near.TakeDamage(strength * 0.6f, foe.Position, false, "fire"); } else { Vector2 direction = (foe.Position - hero.Position).normalized; game.Shoot(game.world.Sweep(hero.Position, hero.Position + direction * 25f, 0f), direction, strength * (3f + 0.4f * pair.Value) * (mastery ? 1.25f : 1f), false, 1, true, hero.kind); } }
                else foreach (Vector2 source in echoes) if (game.world.ClearSight(hero.Position, source)) for (int i = 0; i < (mastery ? 2 : 1); i++) game.Shoot(source, V.Rotated((hero.aimTarget - source).normalized, (i - 0.5f) * 0.06f), strength * 2.2f, false, 1, false, hero.kind);
            }
            else
            {
                // The blink moves the effect up to 500 units toward the aim, snapped to the
                // nearest walkable point, and only if that point is in sight.
                if (branch == 0) { Vector2 blink = hero.aimTarget - hero.Position; Vector2 destination = game.world.NearestWalkable(hero.Position + blink.normalized * Mathf.Min(500, blink.magnitude)); if (game.world.ClearSight(hero.Position, destination)) transform.position = destination; }
                float radius = mastery ? 270 : 240;
                foreach (Foe foe in new List<Foe>(game.Enemies())) if (Within(foe, radius))
                {
                    // Charges add 0.35 each, or 0.5 when enhanced. For example, 12 unenhanced
                    // charges give strength × 8.2.
                    float amount = strength * (4f + charges * (enhanced ? 0.5f : 0.35f));
                    // Branch 2 ignores charges and scales with this foe's marks instead. For
                    // example, 3 enhanced stacks give (4 + 2.1) × 1.2 = 7.32×.
                    if (branch == 2) { int count; amount = strength * (4f + 0.7f * (marks.TryGetValue(foe, out count) ? count : 0)) * (enhanced ? 1.2f : 1f); }
                    // hp is read before the hit so the feedback call receives the damage actually
                    // dealt.
                    float _f2403 = foe.hp;
                    foe.TakeDamage(amount, transform.position, false, branch == 2 ? "ice" : (branch == 0 ? "lightning" : "magic"));
                    hero.LightstormHitFeedback3458(foe, transform.position, branch == 2 ? "ice" : (branch == 0 ? "lightning" : "magic"), Mathf.Max(0f, _f2403 - foe.hp));
                    if (branch == 0) foe.chill = Mathf.Max(foe.chill, 0.3f);
                    if (branch == 2) SkillField.Chill(foe, mastery ? 3 : 1);
                }
                game.Burst((Vector2)transform.position + new Vector2(0, 45), radius, hero.kind == "angela" ? (branch == 1 ? V.Hex("b79cff", 1f) : branch == 2 ? V.Hex("c8f7ff", 1f) : V.Hex("80eaff", 1f)) : V.Hex("9ddaff", 1f), 0.8f, branch == 2 ? 3 : (branch == 1 ? 6 : 2));
                if (mastery && branch == 0) SkillField.Create(game, hero, transform.position, "storm", strength * 0.4f, 200, 3);
            }
            game.ImpactShake(0.4f); game.Rumble(0.4f, 0.8f, 0.22f, 2); game.sound.Play("boss");
            // The full cooldown is the base slot 4 cooldown times cooldownFactor. Clearing
            // hero.ultimate lets Start run again.
            hero.cooldowns[4] = hero.stats.cooldowns[4] * hero.cooldownFactor; hero.ultimate = null; Destroy(gameObject);
        }
        /// <summary>
        /// No payoff, and slot 4 keeps its short lockout from Start instead of the full cooldown.
        /// </summary>
        public void Cancel() { ended = true; if (hero != null) hero.ultimate = null; Destroy(gameObject); }
        private void Draw()
        {
            // Alpha fades in over the first 0.25 s and out over the last third of a second. For
            // example, age 0.1 with plenty of life left gives 0.4.
            float a = Mathf.Min(age * 4, 1f) * Mathf.Min(life * 3, 1f);
            foreach (SpriteRenderer sr in pieces) sr.enabled = false;
            if (hero.kind == "seltavik")
            {
                // The phoenix image pulses by ±4% in size. When UltimateBodies1358.Use succeeds,
                // its offset is added and the colour is set again.
                if (branch == 0) { art.sprite = Atlas(0); art.transform.localPosition = new Vector3(0, 105); Art.Fit(art, Vector2.one * 210 * (1 + Mathf.Sin(age * 3) * 0.04f)); art.color = V.A(Color.white, 0.38f * a); Vector3 _r2403; if (UltimateBodies1358.Use(art, "phoenixfire0", UltimateBodies1358.Frame(age, 0), Vector2.one * 210 * (1 + Mathf.Sin(age * 3) * 0.04f), out _r2403)) { art.transform.localPosition += _r2403; art.color = V.A(Color.white, 0.38f * a); } }
                else if (branch == 2) { art.sprite = null; SpriteRenderer body = hero.transform.Find("Body")?.GetComponent<SpriteRenderer>(); for (int i = 0; i < echoes.Count && i < pieces.Count; i++) { SpriteRenderer sr = pieces[i]; sr.enabled = body != null && body.sprite != null; if (!sr.enabled) continue; sr.sprite = body.sprite; sr.transform.position = echoes[i]; sr.transform.localScale = body.transform.lossyScale; sr.color = new Color(0.8f, 0.45f, 1f, 0.5f * a); sr.sortingOrder = Depth.Of(echoes[i].y); } }
                else art.sprite = null;
                // Mark stars start after the echo pieces, so the two never share a renderer.
                int index = branch == 2 ? 3 : 0;
                foreach (KeyValuePair<Foe, int> pair in marks)
                {
                    // Stars stop once the pool runs out. Null or dead marked foes are skipped but
                    // keep their entries.
                    if (index >= pieces.Count) break; if (pair.Key == null || pair.Key.dead) continue;
                    SpriteRenderer sr = pieces[index++]; sr.enabled = true; sr.sprite = Atlas(6); sr.transform.position = pair.Key.Position + new Vector2(0, 115); sr.transform.localScale = Vector3.one; Art.Fit(sr, new Vector2(30, 30)); sr.color = new Color(1f, 0.75f, 0.3f, a); sr.sortingOrder = 26000;
                    Vector3 _u2403;
                    if (UltimateBodies1358.Use(sr, "markstar6", UltimateBodies1358.Frame(age, index), new Vector2(30, 30), out _u2403)) { sr.transform.position += _u2403; sr.color = V.A(ProjectileBodies1336.Tint(new Color(1f, 0.75f, 0.3f), 0.25f), a); }
                }
            }
            else if (branch == 0)
            {
                // The orb grows 5 units per charge, from 95 with no charges to 155 with 12.
                art.sprite = Atlas(4); art.transform.localPosition = new Vector3(0, 125 + Mathf.Sin(age) * 9); Art.Fit(art, Vector2.one * (95 + charges * 5)); art.color = V.A(Color.white, 0.85f * a);
                Vector3 _v2403; if (UltimateBodies1358.Use(art, "orb4", UltimateBodies1358.Frame(age, 0), Vector2.one * (95 + charges * 5), out _v2403)) { art.transform.localPosition += _v2403; art.color = V.A(ProjectileBodies1336.Tint(Storm1358, 0.25f), 0.85f * a); }
            }
            else if (branch == 1)
            {
                if (hero.kind == "angela") art.sortingOrder = 200 - 31048;
                art.sprite = Atlas(4); art.transform.localPosition = new Vector3(0, 30); Art.Fit(art, new Vector2(360, 230)); art.color = V.A(Color.white, 0.8f * a);
                Vector3 _x2403; if (UltimateBodies1358.Use(art, "vortex4", UltimateBodies1358.Frame(age, 0), new Vector2(360, 230), out _x2403)) { art.transform.localPosition += _x2403; art.color = V.A(ProjectileBodies1336.Tint(Storm1358, 0.25f), 0.8f * a); }
                // Shows charges + 3 stars, at most 12, spaced 30° apart on a 160 × 85 ellipse that
                // turns at 1.8 radians per second.
                for (int i = 0; i < Mathf.Min(charges + 3, 12); i++)
                {
                    SpriteRenderer sr = pieces[i]; sr.enabled = true; sr.sprite = Atlas(6);
                    float angle = age * 1.8f + i * Mathf.PI * 2 / 12;
                    sr.transform.localPosition = new Vector3(Mathf.Cos(angle) * 160, Mathf.Sin(angle) * 85 + 55); sr.transform.localScale = Vector3.one; Art.Fit(sr, new Vector2(30, 30));
                    sr.color = V.A(Color.white, a);
                    Vector3 _w2403; if (UltimateBodies1358.Use(sr, "markstar6", UltimateBodies1358.Frame(age, i), new Vector2(30, 30), out _w2403)) sr.transform.localPosition += _w2403;
                }
            }
            else
            {
                art.sprite = null;
                // Eight ice pillars sit at 45° steps on a 210 × 100 ellipse and grow to full size
                // over the first third of a second.
                for (int i = 0; i < 8; i++)
                {
                    SpriteRenderer sr = pieces[i]; sr.enabled = true; sr.sprite = Atlas(7);
                    sr.transform.localPosition = new Vector3(Mathf.Cos(i * Mathf.PI / 4) * 210, Mathf.Sin(i * Mathf.PI / 4) * 100 + 65);
                    sr.transform.localScale = Vector3.one; Art.Fit(sr, new Vector2(65, 130) * Mathf.Min(1f, age * 3f)); sr.color = new Color(0.7f, 0.9f, 1f, 0.65f * a);
                    // Each pillar sorts by its own foot height, so foes can stand in front of or
                    // behind it.
                    sr.sortingOrder = Depth.Of(transform.position.y + sr.transform.localPosition.y - 65);
                    Vector3 _z2403; if (UltimateBodies1358.Use(sr, "icepillar7", UltimateBodies1358.Frame(age, i), new Vector2(65, 130) * Mathf.Min(1f, age * 3f), out _z2403)) { sr.transform.localPosition += _z2403; sr.color = V.A(ProjectileBodies1336.Tint(new Color(0.7f, 0.9f, 1f), 0.25f), 0.65f * a); }
                }
            }
            // The main art is shown only when a branch has given it a sprite this frame.
            art.enabled = art.sprite != null;
        }
    }
}
