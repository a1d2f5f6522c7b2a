/*
 * Runs timed area effects that a hero places on the battlefield: Create enforces per-mode limits
 * and builds the sprites. Each Tick then pulls, lures, chills or damages enemies in range, and End
 * applies the mode's finishing blow and destroys the object. The caller keeps calling Tick until
 * it returns false, and each tick runs under the cast provenance captured at creation. The static
 * Chain, Arc, Chill and Shatter helpers carry the damage and visuals that fields share with other
 * callers.
 */
using System.Collections.Generic;
using UnityEngine;

namespace SeltaVik
{
    // gravity / winter / storm / orbit / decoy / pulse / ward / collapse — timed battlefield
    // effects handled by shared resolvers.
    public class SkillField : MonoBehaviour
    {
        // Set for the painted gravity ring; other fields use the standard rune motion.
        private bool paintedGravity4020;
        public string mode = "gravity";
        private Game game;
        private Hero owner;
        private float damage;
        private float radius;
        private float life;
        private float age;
        private float tick;
        // Cast provenance captured at creation and restored around every tick.
        private int provenance2400;
        private SpriteRenderer glow, ring, decoy;
        private readonly List<SpriteRenderer> motes = new List<SpriteRenderer>();
        private Sprite[] boltFrames1358;
        // Reusable enemy snapshot for the once-per-tick damage pass.
        private readonly List<Foe> tickTargets = new List<Foe>();

        public static SkillField Create(Game g, Hero hero, Vector2 at, string mode, float damage, float radius,
                                        float life, bool paintedGravity4020 = false)
        {
            // Decoy and orbit allow one live field per hero, and every other mode allows three.
            int cap = (mode == "decoy" || mode == "orbit") ? 1 : 3;
            List<SkillField> existing = hero.fields.FindAll(f => f != null && f.mode == mode);
            // Walks the hero's same-mode fields oldest first and ends just enough of them that the
            // new one fits the cap: with cap 3 and three existing, only index 0 is ended.
            // End(false) skips the finishing effect and edits hero.fields, not this separate list,
            // so the loop stays valid.
            for (int i = 0; i <= existing.Count - cap; i++) existing[i].End(false);
            GameObject o = new GameObject("Field_" + mode);
            o.transform.SetParent(hero.transform.parent, false);
            o.transform.position = at;
            SkillField f = o.AddComponent<SkillField>();
            f.game = g; f.owner = hero; f.mode = mode; f.damage = damage; f.radius = radius; f.life = life;
            f.paintedGravity4020 = paintedGravity4020;
            // Kept so every later Tick runs under the provenance that was active when the field
            // was cast.
            f.provenance2400 = g.SideOpProvenance;
            f.Build();
            hero.fields.Add(f);
            return f;
        }

        bool Ice => mode == "winter" || mode == "ward";
        /// <summary>
        /// A paladin owner always gets the gold tint, whatever the mode.
        /// </summary>
        Color Tint => owner.kind == "paladin" ? V.Hex("f1c26d") : Ice ? V.Hex("8ddaff") :
                      mode == "storm" ? V.Hex("8adfff") : mode == "decoy" ? V.Hex("ff7a35") : V.Hex("b48cff");

        void Build()
        {
            glow = Art.Renderer(transform, "Glow", Art.Glow, Art.AdditiveMat, -30850);
            ring = Art.Renderer(transform, "Ring", Art.Tile(Ice ? 5 : 6), Art.AdditiveMat, -30849);
            // Orbit gets three motes to match the three orbit slots in Draw; every other mode gets
            // ten fireflies.
            int n = mode == "orbit" ? 3 : 10;
            for (int i = 0; i < n; i++)
                motes.Add(Art.Renderer(transform, "Mote", Art.Tile(mode == "orbit" ? 1 : 3), Art.AdditiveMat, 26000));
            // Orbit fields reuse the projectile bolt body for their motes.
            boltFrames1358 = mode == "orbit" ? ProjectileBodies1336.Body("bolt") : null;
            if (boltFrames1358 != null)
                foreach (SpriteRenderer mote in motes)
                {
                    // Orbit motes swap the additive tile for the first bolt frame on the plain
                    // sprite material.
                    mote.sprite = boltFrames1358[0];
                    mote.sharedMaterial = Art.SpriteMat;
                }
            if (mode == "decoy")
            {
                Clip lib = SpriteLibrary.Get(owner.kind).Get("idle", "S");
                // If the owner has no south-facing idle clip, the decoy renderer gets a null
                // sprite.
                decoy = Art.Renderer(transform, "Decoy", lib != null ? lib.frames[0] : null, Art.AdditiveMat, 0);
                decoy.transform.localScale = Vector3.one * SpriteLibrary.Get(owner.kind).scale;
                decoy.color = new Color(1f, 0.45f, 0.12f, 0.6f);
            }
            Lights.Attach(transform, Tint, radius * 1.6f, 0.4f);
            Draw();
        }

        // True while active.
        public bool Tick(float dt)
        {
            // Unity's destroyed-object check: a field already ended reports inactive.
            if (this == null) return false;
            // The finally block restores the previous provenance even if the tick throws.
            int previous = game.SideOpProvenanceEnter(provenance2400);
            try { return TickNow2400(dt); }
            finally { game.SideOpProvenanceExit(previous); }
        }
        bool TickNow2400(float dt)
        {
            if (owner == null || owner.dead) { End(false); return false; }
            // tick starts at zero, so the first Tick after creation already pulses.
            age += dt; life -= dt; tick -= dt;
            // Orbit, ward and pulse fields move with their owner; the others stay where they were
            // cast.
            if (mode == "orbit" || mode == "ward" || mode == "pulse") transform.position = owner.Position;
            Vector2 at = transform.position;
            bool pulse = tick <= 0f;
            tickTargets.Clear();
            // The loop walks this copy, not game.Enemies() directly.
            tickTargets.AddRange(game.Enemies());
            try { foreach (Foe foe in tickTargets)
            {
                // An enemy is affected only inside radius and with clear line of sight from the
                // field's centre.
                if (foe == null || foe.dead || Vector2.Distance(foe.Position, at) > radius || !game.world.ClearSight(at, foe.Position)) continue;
                // The pull is re-aimed at the centre on every frame: 160 for normal enemies, 45
                // for bosses.
                if (mode == "gravity" || mode == "collapse") foe.knock = (at - foe.Position).normalized * (foe.boss ? 45f : 160f);
                // Renewed each frame with a 0.2 second hold, so the lure lapses soon after the
                // enemy leaves range or the field ends; bosses ignore it.
                if (mode == "decoy" && !foe.boss) { foe.lurePos = at; foe.lureTime = 0.2f; }
                if (pulse)
                {
                    // Winter and ward only chill. Decoy, collapse and storm skip this per-enemy
                    // damage, so here only gravity, orbit and pulse deal damage.
                    if (mode == "winter" || mode == "ward") Chill(foe, 2f);
                    else if (mode != "decoy" && mode != "collapse" && mode != "storm")
                    {
                        // Feedback gets the HP actually lost, clamped at zero.
                        float beforeDamage = foe.hp; foe.TakeDamage(damage, at, false, owner.kind == "paladin" ? "holy" : "magic"); owner.LightstormHitFeedback3458(foe, at, "magic", Mathf.Max(0f, beforeDamage - foe.hp), false);
                    }
                }
            } } finally { tickTargets.Clear(); }
            if (pulse)
            {
                // Storm hits once per pulse as a three-jump chain from the centre, not once per
                // enemy.
                if (mode == "storm") Chain(owner, at, damage, 3, null);
                // Pulses come every 0.55 seconds; a long frame still yields only one pulse per
                // call.
                tick = 0.55f;
            }
            // Natural expiry resolves the finish and skips drawing the last frame.
            if (life <= 0f) { End(true); return false; }
            Draw();
            return true;
        }

        public void End(bool resolve)
        {
            if (this == null) return;
            if (resolve && owner != null)
            {
                Vector2 at = transform.position;
                int burst;
                // The event_horizon perk adds its own nova of twice the damage per stack, on top
                // of any other gravity finish.
                if (mode == "gravity" && owner.perks.TryGetValue("event_horizon", out burst)) game.Zone(at, radius, damage * 2 * burst, 0, 0.25f, false, "nova", null);
                if (mode == "winter") Shatter(owner, at, radius, damage);
                else if (mode == "collapse" || mode == "decoy") game.Zone(at, radius, damage, 0, 0.2f, false, "nova", null);
                else if (mode == "orbit")
                    for (int i = 0; i < 3; i++) { Vector2 d = V.Rotated(owner.facing.normalized, (i - 1) * 0.13f); Projectile projectile = game.Shoot(game.world.Sweep(owner.Position, owner.Position + d * 25), d, damage, false, 0, false, owner.kind); if (owner.kind == "angela") projectile.SetStaffElement3458("magic"); }
            }
            // Runs on both paths, so the owner's list never keeps an ended field.
            owner?.fields.Remove(this);
            Destroy(gameObject);
        }

        void Draw()
        {
            // Fades in over about 0.16 seconds of age and out over the last third of a second:
            // with life 0.1 the fade is 0.3.
            float fade = Mathf.Min(1f, life * 3f) * Mathf.Min(1f, age * 5f + 0.2f);
            Color tint = Tint;
            glow.color = V.A(tint, 0.18f * fade); Art.Fit(glow, new Vector2(radius * 2, radius));
            ring.color = V.A(tint, 0.45f * fade); Art.Fit(ring, new Vector2(radius * 2, radius));
            ring.transform.localRotation = Quaternion.Euler(0, 0, age * 12f);
            // age+life stays equal to the starting life, so this is the fraction of lifetime
            // elapsed; the 0.01 floor avoids dividing by zero.
            float motionProgress = Mathf.Clamp01(age / Mathf.Max(age + life, 0.01f));
            VfxMotion2400.Apply(glow, motionProgress, VfxMotion2400.Family.Glow);
            if (paintedGravity4020)
                VfxMotion2400.ApplyLightstormGravity4020(ring, motionProgress, paintedGravity4020, owner != null ? owner.kind : null, mode);
            else
                VfxMotion2400.Apply(ring, motionProgress, VfxMotion2400.Family.Rune);
            for (int i = 0; i < motes.Count; i++)
            {
                SpriteRenderer m = motes[i];
                if (mode == "orbit")
                {
                    // Orbit positions go into localPosition; the tangent angle is expressed
                    // in the same local space.
                    float a = age * 2.2f + i * Mathf.PI * 2f / 3f;
                    // The orbit is an ellipse squashed to half height at 0.65 of the radius,
                    // raised 65 units by the next line.
                    Vector2 local = new Vector2(Mathf.Cos(a), Mathf.Sin(a) * 0.5f) * radius * 0.65f;
                    // Adding 90 degrees points the bolt along the orbit's tangent.
                    float worldAngle = a * Mathf.Rad2Deg + 90f;
                    m.transform.localPosition = local + new Vector2(0, 65);
                    m.transform.localRotation = Quaternion.Euler(0, 0, worldAngle);
                    Art.Fit(m, new Vector2(62, 28)); m.color = V.A(Color.white, fade);
                    if (boltFrames1358 != null)
                    {
                        // Each mote starts i frames later, so the three bolts never animate in
                        // step.
                        m.sprite = boltFrames1358[(ProjectileBodies1336.Frame(age) + i) % boltFrames1358.Length];
                        ProjectileBodies1336.Place(m, "bolt", new Vector2(62, 28), local + new Vector2(0,65), worldAngle);
                        m.color = V.A(ProjectileBodies1336.Tint(tint, 0.25f), fade);
                    }
                    else VfxMotion2400.Apply(m, motionProgress, VfxMotion2400.Family.Beam);
                }
                else
                {
                    // Fireflies: rise up and out.
                    float life01 = Mathf.Repeat(age * 0.35f + i * 0.113f, 1f);
                    // As life01 goes from 0 to 1, a firefly's distance from the centre shrinks
                    // from the full radius to 30% of it.
                    Vector2 a = V.FromAngle(i * 2.399f + age * 0.1f) * radius * (1f - life01 * 0.7f);
                    // It also rises 60 units over each cycle of about 2.9 seconds.
                    m.transform.localPosition = new Vector2(a.x, a.y * 0.5f + life01 * 60f);
                    // Alpha follows a sine hump, so each firefly is invisible at both ends of its
                    // cycle.
                    Art.Fit(m, new Vector2(8, 20)); m.color = V.A(tint, Mathf.Sin(life01 * Mathf.PI) * fade);
                    VfxMotion2400.Apply(m, life01, VfxMotion2400.Family.Flare);
                }
                // Reset every frame to keep motes above the field's other layers.
                m.sortingOrder = 26000;
            }
            if (decoy != null)
            {
                // The decoy's alpha breathes between 0.3 and 0.6.
                decoy.color = new Color(1f, 0.45f, 0.12f, 0.45f + 0.15f * Mathf.Sin(age * 6f));
                decoy.sortingOrder = Depth.Of(transform.position.y);
            }
        }

        // ---------- shared mechanics ----------
        public static void Chain(Hero hero, Vector2 origin, float power, int jumps, Vector2? firstVisualOrigin = null)
        {
            Game g = hero.game;
            bool holy = hero.kind == "paladin";
            List<Foe> hit = new List<Foe>();
            Vector2 cursor = origin;
            for (int j = 0; j < jumps; j++)
            {
                // Only targets within 330 units of the current link are considered, and the
                // nearest one wins.
                Foe best = null; float bestD = 330;
                foreach (Foe f in g.Enemies())
                {
                    float d = Vector2.Distance(cursor, f.Position);
                    if (hit.Contains(f) || d > bestD || !g.world.ClearSight(cursor, f.Position)) continue;
                    bestD = d; best = f;
                }
                // The chain stops early when no unhit enemy is reachable.
                if (best == null) break;
                hit.Add(best);
                if (holy) g.Burst(best.Position + new Vector2(0, 70), 46, V.Hex("f1c26d"), 0.36f, 7, 0, false, false);
                else Arc(g, cursor, best.Position, j == 0 ? firstVisualOrigin : null);
                // Damage falls 20% per jump: power 100 gives 100, 80, 64.
                float before = best.hp; best.TakeDamage(power * Mathf.Pow(0.8f, j), cursor, false, holy ? "holy" : "lightning"); hero.LightstormHitFeedback3458(best, cursor, "lightning", Mathf.Max(0f, before - best.hp), false);
                cursor = best.Position;
            }
        }

        public static void Arc(Game game, Vector2 from, Vector2 to, Vector2? firstVisualOrigin = null)
        {
            game.DiagnosticStaffArc012(true, from, to, firstVisualOrigin);
            for (int k = 0; k < 5; k++)
            {
                // Five bursts at 10%, 30%, 50%, 70% and 90% of the way, raised 48 units and
                // jittered by up to 6.
                Vector2 p = Vector2.Lerp(from, to, (k + 0.5f) / 5f) + new Vector2(0, 48) + Random.insideUnitCircle * 6;
                if (firstVisualOrigin != null)
                {
                    float along = (k + 0.5f) / 5f;
                    // The offset toward the visual origin fades with distance along the arc, so
                    // the first burst sits nearest the origin and the last nearly on the plain
                    // line.
                    p += (firstVisualOrigin.Value - (from + new Vector2(0, 48))) * (1f - along);
                }
                float ang = firstVisualOrigin != null ? V.Angle(to + new Vector2(0, 48) - firstVisualOrigin.Value) : V.Angle(to - from);
                game.Burst(p, 26, V.Hex("8adfff"), 0.2f, 3, ang, false, false);
            }
            game.DiagnosticStaffArc012(false, from, to, firstVisualOrigin);
        }

        public static void Chill(Foe target, float seconds)
        {
            // Chill duration keeps the longer value and is never shortened.
            target.chill = Mathf.Max(target.chill, seconds);
            if (target.boss && target.frostGuard <= 0f)
            {
                target.frostMeter += 0.16f;
                // Each chill adds 0.16 to a boss's meter while its guard is down; the seventh
                // fills it (1.12), giving a 1.1 second stun and a 6 second guard, and the meter
                // resets to zero.
                if (target.frostMeter >= 1f) { target.frostMeter = 0f; target.frostGuard = 6f; target.frostStun = 1.1f; }
            }
        }

        public static void Shatter(Hero hero, Vector2 at, float radius, float damage)
        {
            Game g = hero.game;
            bool colossal = hero.tree != null && hero.tree.keystone == 2;
            bool shatter = hero.tree != null && hero.tree.Mastery(2);
            foreach (Foe f in new List<Foe>(g.Enemies()))
            {
                if (Vector2.Distance(f.Position, at) > radius || !g.world.ClearSight(at, f.Position)) continue;
                // Chilled targets take double damage, or 2.6 times under keystone 2; unchilled
                // ones take full damage, or 0.7 under that keystone.
                float mult = f.chill > 0 ? (colossal ? 2.6f : 2f) : (colossal ? 0.7f : 1f);
                float before = f.hp; f.TakeDamage(damage * mult, at, false, "ice"); hero.LightstormHitFeedback3458(f, at, "ice", Mathf.Max(0f, before - f.hp), false);
                // With mastery 2, each hit target keeps a short 0.75 second chill; otherwise its
                // chill is cleared.
                if (shatter) f.chill = 0.75f; else f.chill = 0;
            }
            g.Burst(at + new Vector2(0, 30), radius, V.Hex("8ddaff"), 0.65f, 3, 0, false, false);
        }
    }
}
