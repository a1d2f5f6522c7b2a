/*
 * Spawns and runs circular damage zones on the ground, for both the hero's own attacks and hostile
 * attacks. Create builds a GameObject, fills in its settings and sprite layers, and draws it once.
 * After that, each call to Tick moves the zone through its phases: a warning countdown, an
 * optional armed wait for traps, a one-time trigger burst, and damage pulses until its duration
 * runs out. Hostile zones hit the hero, and all other zones hit the enemies. A static list of live
 * hostile zones is shared between instances so that overlapping warnings split their brightness.
 */
using System.Collections.Generic;
using UnityEngine;

namespace SeltaVik
{
    public class DamageZone : MonoBehaviour
    {
        public float radius = 100f;
        public float damage = 20f;
        public float delay = 0.5f;
        public float initialDelay = 0.5f;
        public float duration = 1f;
        public bool hostile = false;
        /// <summary>
        /// Hostile zones store zero here, and other zones store the game's SideOpProvenance from
        /// when they were created; Tick re-enters this value around each hit.
        /// </summary>
        internal int provenance2400;
        public string style = "rift";
        public string element = "fire";
        private Game game;
        private readonly List<SpriteRenderer> pieces = new List<SpriteRenderer>();
        private readonly List<Actor> targets = new List<Actor>();
        /// <summary>
        /// Set only for non-hostile zones whose hero kind is "angela"; it picks the special storm
        /// colour and receives hit feedback in Tick.
        /// </summary>
        private Hero lightstormOwner3458;
        /// <summary>
        /// Counts down to the next damage pulse. It starts at zero, so the first pulse lands on the
        /// same Tick the zone activates.
        /// </summary>
        private float tick;
        /// <summary>
        /// Total time since creation, which drives the animation phases.
        /// </summary>
        private float age;
        /// <summary>
        /// Time spent active; it starts counting only once the delay is over and the zone has
        /// triggered.
        /// </summary>
        private float activeAge;
        private bool triggered;
        private SpriteRenderer glow;
        private SpriteRenderer ringArt;
        private SpriteRenderer inner;
        private SpriteRenderer meteor;
        private SpriteRenderer meteorGlow;
        private SpriteRenderer lamp;
        private Sprite[] arrowFrames1358;
        private Sprite[] novaFrames1358;
        private Sprite[] meteorFrames1411;
        private Sprite[] innerFrames1343;
        private Sprite[] flameFrames1343;
        private Sprite[] stormFrames1438;
        private HostileTelegraphDrawer tele;
        private bool cancelled4641;
        /// <summary>
        /// Registered in Create and removed in OnDestroy; WarningShare4641 reads it to count
        /// overlapping hostile warnings.
        /// </summary>
        private static readonly List<DamageZone> liveHostile4641 = new List<DamageZone>();

        /// <summary>
        /// Sets the fields before Build runs, because Build and its first Draw read style, element
        /// and hostile to pick sprites and colours. Both delay and initialDelay get the same value
        /// so the warning ramp in Draw starts at zero.
        /// </summary>
        public static DamageZone Create(Game g, Transform parent, Vector2 pos, float radius, float damage,
                                        float delay, float duration, bool hostile, string style, string element = null)
        {
            var go = new GameObject("Zone_" + style);
            go.transform.SetParent(parent, false);
            go.transform.position = (Vector3)pos;
            var z = go.AddComponent<DamageZone>();
            z.game = g; z.radius = radius; z.damage = damage;
            z.delay = z.initialDelay = delay; z.duration = duration; z.hostile = hostile;
            z.lightstormOwner3458 = !hostile && g.hero != null && g.hero.kind == "angela" ? g.hero : null;
            z.provenance2400 = hostile ? 0 : g.SideOpProvenance;
            z.style = style;
            // A hero's nova takes an element from the hero kind. An explicit element argument,
            // checked next, overrides both this choice and the "fire" default.
            if (!hostile && g.hero != null && style == "nova")
            {
                if (g.hero.kind == "angela" || g.hero.kind == "lyra")
                    z.element = "magic";
                else if (g.hero.kind == "paladin")
                    z.element = "holy";
            }
            if (element != null)
                z.element = element;
            if (hostile)
                liveHostile4641.Add(z);
            z.Build();
            return z;
        }

        /// <summary>
        /// Storm, Arcane and Holy are all false for hostile zones, so hostile visuals always use
        /// HostileColor.
        /// </summary>
        private bool Storm { get { return element == "lightning" && !hostile; } }
        private bool Arcane { get { return (style == "nova" || Storm) && !hostile; } }
        private bool Holy { get { return element == "holy" && !hostile; } }

        private Color HostileColor
        {
            get
            {
                if (element == "frost") return new Color(0.45f, 0.75f, 1f);
                if (element == "poison") return new Color(0.45f, 1f, 0.3f);
                return new Color(1f, 0.23f, 0.1f);
            }
        }

        /// <summary>
        /// The checks run in priority order: the storm colour for a lightstorm owner, then hostile,
        /// holy, arcane, and finally the default orange.
        /// </summary>
        private Color BaseColor
        {
            get
            {
                if (lightstormOwner3458 != null && Storm)
                    return V.Hex("80eaff");
                if (hostile) return HostileColor;
                if (Holy) return new Color(1f, 0.78f, 0.38f);
                if (Arcane) return new Color(0.6f, 0.45f, 1f);
                return new Color(1f, 0.5f, 0.14f);
            }
        }

        /// <summary>
        /// Layers the glow, ring and inner sprites at baseOrder, +1 and +2, then adds style pieces.
        /// Every piece starts disabled, and Draw enables the ones the current phase needs. When a
        /// frame set loads, its sprite and SpriteMat replace the tile art.
        /// </summary>
        private void Build()
        {
            int baseOrder = -30800;
            glow = Art.Renderer(transform, "Glow", Art.Glow, Art.AdditiveMat, baseOrder);
            ringArt = Art.Renderer(transform, "Ring", Art.Tile(Arcane ? 5 : 4), Art.AdditiveMat, baseOrder + 1);
            inner = Art.Renderer(transform, "Inner", Art.Tile(Arcane ? 6 : 7), Art.AdditiveMat, baseOrder + 2);
            innerFrames1343 = GroundBodies1343.For(Arcane ? 6 : 7);
            if (innerFrames1343 != null)
            {
                inner.sprite = innerFrames1343[0];
                inner.sharedMaterial = Art.SpriteMat;
            }
            if (style == "rift" || style == "trap" || style == "meteor")
            {
                // Storm zones swap the flame frames for bolt frames, so at most one of the two
                // frame sets is non-null.
                flameFrames1343 = Storm ? null : GroundBodies1343.For(7);
                stormFrames1438 = Storm ? ProjectileBodies1336.Body("bolt") : null;
                // Rift, trap and meteor zones get seven ground pieces, volley gets eight arrows,
                // and nova gets one ring. Draw loops over pieces.Count, so these counts set how
                // many are drawn.
                for (int i = 0; i < 7; i++)
                {
                    var piece = Art.Renderer(transform, "Flame", Art.Tile(Storm ? 1 : 7), Art.AdditiveMat, 0);
                    if (flameFrames1343 != null)
                    {
                        piece.sprite = flameFrames1343[0];
                        piece.sharedMaterial = Art.SpriteMat;
                    }
                    if (stormFrames1438 != null)
                    {
                        piece.sprite = stormFrames1438[0];
                        piece.sharedMaterial = Art.SpriteMat;
                    }
                    piece.enabled = false;
                    pieces.Add(piece);
                }
            }
            else if (style == "volley")
            {
                arrowFrames1358 = ProjectileBodies1336.Body("arrow");
                for (int i = 0; i < 8; i++)
                {
                    var piece = Art.Renderer(transform, "Arrow", Art.Tile(0), Art.AdditiveMat, 26000);
                    if (arrowFrames1358 != null)
                    {
                        piece.sprite = arrowFrames1358[0];
                        piece.sharedMaterial = Art.SpriteMat;
                    }
                    piece.enabled = false;
                    pieces.Add(piece);
                }
            }
            else if (style == "nova")
            {
                novaFrames1358 = ZoneBodies1358.Nova();
                var piece = Art.Renderer(transform, "Nova", Art.Tile(3), Art.AdditiveMat, baseOrder + 3);
                if (novaFrames1358 != null)
                {
                    piece.sprite = novaFrames1358[0];
                    piece.sharedMaterial = Art.SpriteMat;
                }
                piece.enabled = false;
                pieces.Add(piece);
            }
            // The meteor sprite and its glow exist only for the meteor style. Draw shows them only
            // while the delay is still running.
            if (style == "meteor")
            {
                meteorGlow = Art.Renderer(transform, "MeteorGlow", Art.Glow, Art.AdditiveMat, 26000);
                meteor = Art.Renderer(transform, "Meteor", Art.Tile(Storm ? 3 : 9), Art.AdditiveMat, 26001);
                meteorFrames1411 = ProjectileBodies1336.Body(Storm ? "orb" : "meteor");
                if (meteorFrames1411 != null)
                {
                    meteor.sprite = meteorFrames1411[0];
                    meteor.sharedMaterial = Art.SpriteMat;
                }
            }
            // The light reaches 1.7 times the zone radius, and Draw resets it each frame with the
            // same reach.
            lamp = Lights.Attach(transform, BaseColor, radius * 1.7f, 0.4f);
            if (hostile) tele = new HostileTelegraphDrawer(transform);
            Draw();
        }

        /// <summary>
        /// Makes the zone active at once: delay 0, half a second left, and damage scaled. Because
        /// triggered is already true, the next Tick skips both the trap wait and the one-time
        /// trigger effects and goes straight to damage pulses.
        /// </summary>
        public void Detonate(float multiplier)
        {
            triggered = true;
            delay = 0;
            duration = 0.5f;
            damage *= multiplier;
        }

        /// <summary>
        /// Setting duration to zero ends an active zone after its next Tick. A hostile zone that is
        /// still warning is flagged instead, so Tick destroys it before it can hit. Once flagged,
        /// it also stops counting toward the warning share of other zones.
        /// </summary>
        public void Expire()
        {
            duration = 0;
            if (hostile && delay > 0f) cancelled4641 = true;
        }

        private void OnDestroy()
        {
            liveHostile4641.Remove(this);
        }
        /// <summary>
        /// Counts this zone plus every other hostile zone that is still warning and whose centre is
        /// closer than the average of the two radii, then returns one over that count. Example: two
        /// radius-100 zones 80 apart give a reach of 100, and 80² is less than 100², so each
        /// returns 0.5. Non-hostile zones always get 1.
        /// </summary>
        private float WarningShare4641()
        {
            if (!hostile) return 1f;
            int share = 1;
            foreach (DamageZone other in liveHostile4641)
            {
                if (other == null || other == this || other.cancelled4641 || other.delay <= 0f)
                    continue;
                float reach = (radius + other.radius) * 0.5f;
                if (((Vector2)(other.transform.position - transform.position)).sqrMagnitude < reach * reach)
                    share++;
            }
            return 1f / share;
        }



        /// <summary>
        /// Returns false on the Tick that destroys the zone and true otherwise.
        /// </summary>
        public bool Tick(float dt)
        {
            if (cancelled4641)
            {
                Destroy(gameObject);
                return false;
            }
            // activeAge is checked before the trigger step below, so after a normal activation it
            // starts counting on the following Tick.
            age += dt;
            if (delay <= 0 && triggered)
                activeAge += dt;
            // The Tick that brings delay to zero or below still returns here, so activation
            // happens on the next Tick.
            if (delay > 0)
            {
                delay -= dt;
                Draw();
                return true;
            }
            // An unarmed trap uses duration as its arming lifetime. The first target within the
            // radius and in clear sight triggers it, resets duration to 2 seconds and plays its
            // burst here. The later trigger block never runs for a trap, because triggered is
            // already set.
            if (style == "trap" && !triggered)
            {
                duration -= dt;
                foreach (var t in Targets())
                    if (Vector2.Distance(t.Position, transform.position) < radius && game.world.ClearSight(transform.position, t.Position))
                    {
                        triggered = true; duration = 2f; game.Burst(transform.position, radius, new Color(1f, 0.4f, 0.08f), 0.5f, 4, 0, false, false); break;
                    }
                Draw();
                if (duration <= 0) { Destroy(gameObject); return false; }
                return true;
            }
            // One-time effects on activation: hostile impact visuals, bursts for the hero's zones,
            // and camera shake and sound for meteor and slam.
            if (!triggered)
            {
                triggered = true;
                if (hostile && (style == "slam" || style == "meteor"))
                    HostileVfx.Slam(transform.position, radius, BaseColor, Mathf.Clamp(radius / 120f, 0.6f, 1.6f), HostileVfx.ImpactShare4641(transform.position, radius));
                else if (hostile && style == "nova")
                    HostileVfx.Nova(transform.position, radius, BaseColor, HostileVfx.ImpactShare4641(transform.position, radius));
                else if (hostile && (style == "rift" || style == "trap"))
                    HostileVfx.Nova(transform.position, radius * 0.8f, BaseColor, HostileVfx.ImpactShare4641(transform.position, radius * 0.8f));
                if (style == "nova" && !hostile)
                    game.Burst(transform.position, radius * 0.7f, Holy ? new Color(1f, 0.8f, 0.45f) : new Color(0.55f, 0.5f, 1f), 0.7f, Holy ? 2 : 3, 0, false, false);
                if (style == "meteor" || style == "slam")
                {
                    var h = game.hero;
                    if (h != null)
                    {
                        float dist = Vector2.Distance(h.Position, transform.position);
                        if (dist < 650f)
                        {
                            // The shake fades in a straight line with the hero's distance. At 325
                            // units it is 0.45 × 0.5 = 0.225, and from 650 units out there is
                            // none. The "boss" sound plays at any distance.
                            game.ImpactShake(0.45f * Mathf.Clamp01(1f - dist / 650f));
                            game.Rumble(0.65f, 0.95f, 0.3f);
                        }
                    }
                    game.sound.Play("boss");
                    if (!hostile && Storm)
                    {
                        game.Burst(transform.position, radius * 1.15f, new Color(0.55f, 0.75f, 1f), 0.65f, 3, 0, false, false);
                        game.Burst(transform.position, radius, new Color(0.6f, 0.5f, 1f), 0.7f, 5, 0, false, false);
                    }
                    else if (!hostile)
                    {
                        game.Burst(transform.position, radius * 1.15f, new Color(1f, 0.65f, 0.25f), 0.65f, style == "slam" ? 11 : 2, 0, false, false);
                        game.Burst(transform.position, radius, new Color(1f, 0.5f, 0.12f), 0.7f, 4, 0, false, false);
                    }
                }
            }
            duration -= dt;
            // Adding 0.4 instead of setting it keeps the cadence steady. Example: a tick of -0.05
            // becomes 0.35.
            tick -= dt;
            if (tick <= 0)
            {
                tick += 0.4f;
                foreach (var t in Targets())
                {
                    if (t == null || t.dead) continue;
                    // A target is hit only if it is strictly inside the radius and has clear sight
                    // from the centre.
                    if (Vector2.Distance(t.Position, transform.position) >= radius) continue;
                    if (!game.world.ClearSight(transform.position, t.Position)) continue;
                    if (hostile)
                    {
                        t.TakeDamage(damage, transform.position, false, element);
                        if (element == "frost") t.chill = Mathf.Max(t.chill, 1.6f);
                    }
                    else
                    {
                        // Non-hostile targets come from game.Enemies() and are treated as Foe.
                        // Opening adjusts the damage before the hit.
                        var f = (Foe)t;
                        float dmg = game.hero.Opening(f, damage);
                        // The zone's stored provenance is entered for the hit only. The finally
                        // block makes sure the previous value is restored even if TakeDamage
                        // throws.
                        int sideOpProvenance = game.SideOpProvenanceEnter(provenance2400);
                        float hpBefore = f.hp;
                        try { f.TakeDamage(dmg, transform.position, false, element); }
                        finally { game.SideOpProvenanceExit(sideOpProvenance); }
                        if (lightstormOwner3458 != null)
                            lightstormOwner3458.LightstormHitFeedback3458(f, transform.position, element, Mathf.Max(0f, hpBefore - f.hp), false);
                        if (style == "meteor" || style == "slam") f.impactPause = Mathf.Max(f.impactPause, 0.045f * Prefs.hitstop);
                        if (element == "fire")
                        {
                            // A foe that is not burning starts from a baseline of 1. Burn time
                            // becomes at least 2 seconds, and burn damage becomes at least 10% of
                            // the current damage. Example: damage 20 gives 2, but a foe already
                            // burning at 5 stays at 5.
                            float old = f.burning > 0f ? f.burnDamage : 1f;
                            f.burning = Mathf.Max(f.burning, 2f);
                            f.burnDamage = Mathf.Max(old, damage * 0.1f);
                        }
                        if (style == "trap") f.chill = Mathf.Max(f.chill, 1f);
                        if (style == "nova" && (element == "magic" || element == "holy") && !f.boss)
                        { f.knock = (f.Position - (Vector2)transform.position).normalized * 190f; f.frostStun = Mathf.Max(f.frostStun, 0.35f); }
                        // Stagger is capped at 0.035 for bosses. Other foes end up at exactly 0.6,
                        // whatever their stagger was before.
                        if (style == "meteor") f.stagger = Mathf.Min(f.boss ? 0.035f : 0.6f, Mathf.Max(f.stagger, 0.6f));
                    }
                }
                // These styles fade fast across pulses: 100 becomes 22, then 4.84. The lower
                // damage also feeds the burn value on later pulses.
                if (style == "meteor" || style == "nova" || style == "slam") damage *= 0.22f;
            }
            Draw();
            if (duration <= 0) { Destroy(gameObject); return false; }
            return true;
        }

        /// <summary>
        /// Reuses one list and clears it on every call, so the result is only good until the next
        /// call. A hostile zone targets only the hero, and only while the hero is alive.
        /// </summary>
        private List<Actor> Targets()
        {
            targets.Clear();
            if (hostile)
            {
                if (game.hero != null && !game.hero.dead) targets.Add(game.hero);
            }
            else foreach (var f in game.Enemies()) targets.Add(f);
            return targets;
        }

        /// <summary>
        /// The warning look is used during the delay and while a trap waits to be triggered. Every
        /// piece is disabled first, and the branches below re-enable only the ones they draw.
        /// </summary>
        private void Draw()
        {
            var c = BaseColor;
            bool warning = delay > 0 || (style == "trap" && !triggered);
            float share = warning ? WarningShare4641() : 1f;
            foreach (var p in pieces) p.enabled = false;
            if (lamp != null)
            {
                // A trap's warning light stays at 0.2. Other warnings ramp from 0.18 to 0.42 as
                // the delay runs out. Once active, the light fades over the last third of a second
                // of duration. Example: initialDelay 0.5 and delay 0.25 give 0.18 + 0.5 × 0.24 =
                // 0.30, before the share is applied.
                float lampIntensity = warning
                    ? (style == "trap" ? 0.2f : 0.18f + Mathf.Clamp01(1f - delay / Mathf.Max(initialDelay, 0.01f)) * 0.24f)
                    : Mathf.Min(1f, duration * 3f) * 0.5f;
                Lights.Set(lamp, c, radius * 1.7f, lampIntensity * share);
            }

            if (warning)
            {
                // open goes from 0 to 1 across the delay. The Max with 0.01 avoids dividing by
                // zero when the delay was zero. A trap pulses between 0.3 and 0.7 instead.
                float open = Mathf.Clamp01(1f - delay / Mathf.Max(initialDelay, 0.01f));
                if (style == "trap")
                    open = 0.5f + Mathf.Sin(age * 4f) * 0.2f;
                glow.color = V.A(c, (0.12f + open * 0.12f) * share);
                Art.Fit(glow, Vector2.one * radius * 2);
                ringArt.color = V.A(V.Lighten(c, 0.65f), 0.32f + open * 0.32f);
                Art.Fit(ringArt, Vector2.one * radius * 2);
                ringArt.transform.localRotation = Quaternion.Euler(0f, 0f, -age * 0.12f * Mathf.Rad2Deg);
                inner.enabled = true;
                inner.color = V.A(c, 0.18f + open * 0.16f);
                // During the warning, the inner disc grows from 0.3 to 1.1 times the radius.
                Art.Fit(inner, Vector2.one * radius * (0.3f + open * 0.8f));
                inner.transform.localRotation = Quaternion.Euler(0f, 0f, age * 0.4f * Mathf.Rad2Deg);
                if (innerFrames1343 != null)
                {
                    inner.sprite = innerFrames1343[GroundBodies1343.Loop(age)];
                    GroundBodies1343.Place(inner, Arcane ? 6 : 7, Vector2.one * radius * (0.3f + open * 0.8f), Vector3.zero, age * 0.4f * Mathf.Rad2Deg);
                    inner.color = V.A(ProjectileBodies1336.Tint(c, 0.25f), 0.18f + open * 0.16f);
                }
            }
            else
            {
                inner.enabled = false;
                float life = Mathf.Min(1f, duration * 3f);
                // The ring pulses by 2.5% around 0.96 of the radius.
                float r = radius * (0.96f + Mathf.Sin(age * 4f) * 0.025f);
                ringArt.color = V.A(Color.white, life * 0.3f);
                Art.Fit(ringArt, Vector2.one * r * 2);
                ringArt.transform.localRotation = Quaternion.Euler(0f, 0f, -age * 0.12f * Mathf.Rad2Deg);
                glow.color = V.A(c, life * (hostile ? 0.2f : 0.1f));
                Art.Fit(glow, Vector2.one * radius * 2.1f);
                // The progress value is the share of active life already used, since duration
                // holds the time that remains.
                VfxMotion2400.Apply(glow, Mathf.Clamp01(activeAge / Mathf.Max(activeAge + duration, 0.01f)), VfxMotion2400.Family.Glow);
                if (style == "rift" || style == "trap" || style == "meteor")
                {
                    for (int i = 0; i < pieces.Count; i++)
                    {
                        var p = pieces[i];
                        p.enabled = true;
                        // Each piece turns by 2.399 radians and moves out with the square root of
                        // its index, which spreads the pieces over the disc. Piece 0 sits at the
                        // centre, and piece 7 sits at about 0.67 of the radius.
                        Vector2 off = V.FromAngle(i * 2.399f) * radius * Mathf.Sqrt(i / 8f) * 0.72f;
                        if (Storm)
                        {
                            float n = Mathf.PerlinNoise(age * 9f, i * 3.1f);
                            p.transform.localPosition = new Vector3(off.x, off.y + 20f);
                            p.transform.localRotation = Quaternion.Euler(0f, 0f, (age * 400f + i * 77f) % 360f);
                            Art.Fit(p, new Vector2(60f + 40f * n, 20f));
                            // Perlin noise changes each bolt's length and switches it between
                            // bright (above 0.45) and faint.
                            p.color = new Color(0.75f, 0.9f, 1f, life * (n > 0.45f ? 0.95f : 0.15f));
                            if (stormFrames1438 != null)
                            {
                                p.sprite = stormFrames1438[(ProjectileBodies1336.Frame(age) + i) % stormFrames1438.Length];
                                ProjectileBodies1336.Place(p, "bolt", new Vector2(60f + 40f * n, 20f), new Vector3(off.x, off.y + 20f), (age * 400f + i * 77f) % 360f);
                                p.color = V.A(ProjectileBodies1336.Tint(new Color(0.75f, 0.9f, 1f), 0.2f), life * (n > 0.45f ? 0.95f : 0.15f));
                            }
                            // Sorting by world height makes the pieces layer with other objects by
                            // depth.
                            p.sortingOrder = Depth.Of(transform.position.y + off.y);
                        }
                        else
                        {
                            float h = 65f + 25f * Mathf.Sin(age * 7f + i * 1.7f);
                            float w = 44f + 10f * Mathf.Sin(age * 5f + i);
                            p.transform.localPosition = new Vector3(off.x, off.y + h * 0.5f);
                            Art.Fit(p, new Vector2(w, h));
                            p.color = V.A(Color.white, life * 0.65f);
                            if (flameFrames1343 != null)
                            {
                                p.sprite = flameFrames1343[GroundBodies1343.Loop(age + i * 0.29f)];
                                GroundBodies1343.Place(p, 7, new Vector2(w, h), new Vector3(off.x, off.y + h * 0.5f), 0f);
                                p.color = V.A(ProjectileBodies1336.Tint(c, 0.2f), life * 0.65f);
                            }
                            // Flames within 100 units of the hero's centre are drawn at half
                            // alpha.
                            if (game.hero != null && Vector2.Distance(p.transform.position, game.hero.Center) < 100f)
                                p.color = V.A(p.color, p.color.a * 0.5f);
                            p.sortingOrder = Depth.Of(transform.position.y + off.y);
                        }
                    }
                }
                else if (style == "volley")
                {
                    for (int i = 0; i < pieces.Count; i++)
                    {
                        var a = pieces[i];
                        a.enabled = true;
                        // Each arrow loops through a fall 2.8 times per second, with its own
                        // offset. It drops from 230 units to the ground and is most visible
                        // mid-fall, where sin reaches 1.
                        float fall = Mathf.Repeat(activeAge * 2.8f + i * 0.137f, 1f);
                        // Using (i + 1) / 9 keeps the first arrow away from the exact centre.
                        Vector2 lead = V.FromAngle(i * 2.399f) * radius * Mathf.Sqrt((i + 1f) / 9f) * 0.8f;
                        float height = (1f - fall) * 230f;
                        a.transform.localPosition = new Vector3(lead.x + 25f, lead.y + height);
                        a.transform.localRotation = Quaternion.Euler(0f, 0f, -104.4f);
                        Art.Fit(a, new Vector2(105f, 26f));
                        a.color = V.A(Color.white, Mathf.Sin(fall * Mathf.PI));
                        if (arrowFrames1358 != null)
                        {
                            a.sprite = arrowFrames1358[(ProjectileBodies1336.Frame(activeAge) + i) % arrowFrames1358.Length];
                            ProjectileBodies1336.Place(a, "arrow", new Vector2(105f, 26f), new Vector3(lead.x + 25f, lead.y + height), -104.4f);
                            a.color = V.A(ProjectileBodies1336.Tint(c, 0.25f), Mathf.Sin(fall * Mathf.PI));
                        }
                    }
                }
                else if (style == "nova" && pieces.Count > 0)
                {
                    var a = pieces[0];
                    a.enabled = true;
                    // The nova ring grows from 0.4 of the radius to the full radius during the
                    // first 1/7 of a second of activeAge.
                    float novaR = radius * (0.4f + 0.6f * Mathf.Min(activeAge * 7f, 1f));
                    Art.Fit(a, Vector2.one * novaR * 2);
                    a.color = V.A(Arcane ? Color.white : V.Lighten(c, 0.3f), life * 0.8f);
                    if (novaFrames1358 != null)
                    {
                        a.sprite = novaFrames1358[ZoneBodies1358.NovaFrame(activeAge / Mathf.Max(activeAge + duration, 0.01f))];
                        a.transform.localPosition = ZoneBodies1358.PlaceNova(a, Vector2.one * novaR * 2);
                        a.color = V.A(ProjectileBodies1336.Tint(Arcane ? c : V.Lighten(c, 0.3f), 0.25f), life * 0.8f);
                    }
                }
            }

            // Only hostile zones have a telegraph drawer. Begin and End bracket each frame's
            // shapes, and the telegraph replaces the ring and inner sprites drawn above.
            if (tele != null)
            {
                tele.Begin();
                if (warning)
                {
                    // This uses the same open ramp as the sprite warning, so the telegraph and the
                    // glow stay in step.
                    float open = style == "trap" ? 0.5f + Mathf.Sin(age * 4f) * 0.2f : Mathf.Clamp01(1f - delay / Mathf.Max(initialDelay, 0.01f));
                    tele.Circle(transform.position, radius, c, open, age, share);
                    ringArt.enabled = false;
                    inner.enabled = false;
                }
                else if (style == "rift" || style == "trap" || style == "volley")
                {
                    tele.Hazard(transform.position, radius, c, Mathf.Min(1f, duration * 3f), age);
                    HostileVfx.HazardEmbers(this, transform.position, radius, c);
                    ringArt.enabled = false;
                }
                else ringArt.enabled = false;
                tele.End();
            }
            if (meteor != null)
            {
                // The meteor is shown only during the delay. It slides from (-180, 470) toward the
                // centre as f drops from 1 to 0. Example: f = 0.5 puts the glow at (-90, 235).
                bool falling = delay > 0;
                meteor.enabled = meteorGlow.enabled = falling;
                if (falling)
                {
                    float f = Mathf.Clamp01(delay / Mathf.Max(initialDelay, 0.01f));
                    Vector2 pos = new Vector2(-180f, 470f) * f;
                    meteorGlow.transform.localPosition = pos;
                    Art.Fit(meteorGlow, new Vector2(130f, 130f));
                    meteorGlow.color = lightstormOwner3458 != null && Storm
                        ? V.A(V.Hex("80eaff"), 0.65f)
                        : new Color(1f, 0.45f, 0.1f, 0.65f);
                    VfxMotion2400.Apply(meteorGlow, 1f - f, VfxMotion2400.Family.Glow);
                    meteor.transform.localPosition = pos + new Vector2(-50f, 50f);
                    Art.Fit(meteor, new Vector2(190f, 190f));
                    if (meteorFrames1411 != null)
                    {
                        meteor.sprite = meteorFrames1411[ProjectileBodies1336.Frame(age)];
                        // The angle points along the fall path, converted from radians to degrees.
                        // Storm orbs are not rotated.
                        float meteorAngle = Storm ? 0f : Mathf.Atan2(-470f, 180f) * 57.2957795f;
                        ProjectileBodies1336.Place(meteor, Storm ? "zone_orb3" : "zone_meteor9", new Vector2(190f, 190f), pos + new Vector2(-50f, 50f), meteorAngle);
                        meteor.color = ProjectileBodies1336.Tint(BaseColor, 0.25f);
                    }
                }
            }
        }
    }
}
