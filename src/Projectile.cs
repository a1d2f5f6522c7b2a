/*
 * Runs one reusable shot from launch to retirement. Create builds the renderer, trail and light
 * hierarchy once per instance. Launch resets every per-shot field and lays out the visual, and
 * Tick then advances the shot each frame. Each Tick sweeps the logical position through the world,
 * collects ray-circle contacts along the segment it covered, sorts them nearest first and damages
 * them in order until the pierce rule or a wall calls Retire. The hit set persists across ticks,
 * so each actor is damaged at most once per shot. Callers must adjust skillTag, reach, exclusions,
 * visual origin and staff element after Launch, because Launch overwrites them.
 */
using System.Collections.Generic;
using UnityEngine;

namespace SeltaVik
{
    /// <summary>A pooled projectile. Movement is swept so it never tunnels through a target.</summary>
    public class Projectile : MonoBehaviour
    {
        /// <summary>
        /// Compared against "frost" and "primary" during hits. Launch clears it, and Ricochet
        /// copies it onto bounces.
        /// </summary>
        public string skillTag = "";
        /// <summary>
        /// Set by Launch and cleared by Retire, together with the GameObject's active state.
        /// </summary>
        public bool active;
        public float Damage => damage;
        public bool Hostile => hostile;
        public string Source => source;

        private Game game;
        /// <summary>
        /// position is the logical collision point at ground level. The visual is drawn 61 units
        /// above it, or 145 for "patchwork_titan". direction is normalized in Launch.
        /// </summary>
        private Vector2 position, direction;
        /// <summary>
        /// lifetime is the number of seconds left and is counted down in Tick. age counts up from
        /// zero and drives the frame animation and the motion phase.
        /// </summary>
        private float damage, lifetime, age;
        private string source = "seltavik";
        private bool hostile, critical;
        /// <summary>
        /// Variant 2 is slow and spawns a zone on contact. Variant 3 gains a 29-unit body radius.
        /// Variants 0 and 1 are the standard and heavy bolts that can grow as a beam.
        /// </summary>
        private int variant;
        /// <summary>
        /// A fraction added to damage against burning targets. It is set only by the
        /// "cinder_hunter" perk.
        /// </summary>
        private float burningBonus;
        /// <summary>
        /// The visual's displacement from its default anchor, set by SetVisualOrigin. For "angela"
        /// shots, Tick eases it back to zero.
        /// </summary>
        private Vector2 originOffset;
        private bool staffBeamGrowth;
        private Vector2 staffBeamBirth;
        private float staffBeamFullLength;
        /// <summary>
        /// Passed to game.SideOpProvenanceEnter around each damage call. Enemy shots use 0, and
        /// bounces inherit it.
        /// </summary>
        internal int provenance2400;
        /// <summary>
        /// Holds actors already damaged by this shot. Launch clears it, Exclude pre-seeds it, and
        /// it lets piercing shots skip targets on later ticks.
        /// </summary>
        private readonly HashSet<Actor> hit = new HashSet<Actor>();
        /// <summary>
        /// A scratch list reused every tick. Each entry holds the distance along the ray at which
        /// the shot enters the target's circle.
        /// </summary>
        private readonly List<(Actor actor, float distance)> contacts = new List<(Actor, float)>();
        private SpriteRenderer art, glow, core;
        /// <summary>
        /// When null, the element is derived from skillTag: "frost" gives ice, anything else gives
        /// lightning.
        /// </summary>
        private string staffElement3458;
        private string bodyFamily1336;
        /// <summary>
        /// When non-null, authored frames animate the body and the generated motion is skipped for
        /// it.
        /// </summary>
        private Sprite[] bodyFrames1336;
        private Sprite[] coreFrames1336;

        /// <summary>Pierce window. Zero keeps the legacy arrow/lightning/zone behavior;
        /// positive skill shots stop after this many distinct hits so the telegraphed lane
        /// matches the combat that arrives.</summary>
        public int maxContacts;
        /// <summary>
        /// Remaining bounce count. Each bounce carries one fewer and the parent drops to 0, so a
        /// value of N yields a chain of at most N extra shots.
        /// </summary>
        public int ricochets;
        /// <summary>
        /// Counts actors damaged by this shot. It is compared with maxContacts.
        /// </summary>
        private int contactCount;
        private TrailRenderer trail;
        private Transform visual;
        private SpriteRenderer lamp;

        /// <summary>
        /// Builds the hierarchy for one instance. Sorting orders stack trail (25999) under glow,
        /// art and core (26000–26002). The lamp hangs on the visual, so it follows any origin
        /// offset.
        /// </summary>
        public static Projectile Create(Game g, Transform parent)
        {
            var go = new GameObject("Projectile");
            go.transform.SetParent(parent, false);
            var p = go.AddComponent<Projectile>();
            p.game = g;
            p.visual = new GameObject("Visual").transform;
            p.visual.SetParent(go.transform, false);
            p.glow = Art.Renderer(p.visual, "Glow", Art.Glow, Art.AdditiveMat, 26000);
            p.art = Art.Renderer(p.visual, "Art", Art.Tile(0), Art.AdditiveMat, 26001);
            p.core = Art.Renderer(p.visual, "Core", Art.Tile(2), Art.AdditiveMat, 26002);
            var t = p.visual.gameObject.AddComponent<TrailRenderer>();
            p.trail = t;
            t.sharedMaterial = Art.GlowMat;
            // A short trail time and a 6-unit vertex spacing keep the streak brief at 750 units
            // per second.
            t.time = 0.14f; t.minVertexDistance = 6;
            t.widthMultiplier = 1f; t.sortingOrder = 25999; t.numCapVertices = 2;
            Lights.SetLayerRecursive(go, Presentation.FxLayer);
            p.lamp = Lights.Attach(p.visual, Color.white, 140f, 0.9f);
            return p;
        }

        /// <summary>A ranged skill shot.</summary>
        public void Launch(Vector2 pos, Vector2 dir, float amount, bool enemy, int style, bool crit,
                           string sourceKind)
        {
            // Every field a previous use of this instance could have changed is reset here.
            position = pos;
            direction = dir.normalized;
            source = sourceKind;
            damage = amount; hostile = enemy; variant = style; critical = crit;
            // Default flight is 1.8 seconds. A SetReach call after Launch replaces it.
            lifetime = 1.8f; age = 0f; originOffset = Vector2.zero;
            ResetStaffBeamGrowth();
            skillTag = "";
            staffElement3458 = null;
            // Player shots capture the game's current provenance at launch, so bounces and later
            // hits keep it.
            provenance2400 = enemy ? 0 : game.SideOpProvenance;
            maxContacts = 0;
            ricochets = 0;
            contactCount = 0;
            burningBonus = 0f;
            // A perk level of 2 gives +35%, and any other stored level gives +18%. For example, 20
            // damage against a burning foe at level 2 becomes 27.
            if (!enemy && source == "seltavik" && game.hero.perks.TryGetValue("cinder_hunter", out var ember))
                burningBonus = ember == 2 ? 0.35f : 0.18f;
            // Without this, a reused instance would skip the targets of its previous flight.
            hit.Clear();
            active = true;
            gameObject.SetActive(true);
            // The transform moves before ConfigureVisual because beam growth reads visual.position
            // as its birth point.
            transform.position = position;
            ConfigureVisual();
            // Clearing after the move avoids a streak from the instance's previous pooled
            // location.
            trail.Clear();
            if (enemy)
                HostileVfx.Muzzle(position + new Vector2(0, source == "patchwork_titan" ? 145 : 61), direction, Tint());
            // Diagnostic 20.2.5: Lightstorm/Lightning Lance spawn branch.
            game.DiagnosticStaffProjectile012("launch", this);
        }

        /// <summary>
        /// Player shots from a class source use the class's "skill" slot colour when its alpha is
        /// above zero. All other shots fall back to GameData.ProjectileTint.
        /// </summary>
        private Color Tint()
        {
            // Rebinding a weapon replaces its effect as well as its glyph. Class fields are the weapon-primary
            // language; actor-defined fields remain foes' identity and mastery's stronger visual state.
            if (!hostile && GameData.Classes.ContainsKey(source))
            {
                Color slot = StyleCatalog.SlotColor(source, "skill");
                if (slot.a > 0f) return slot;
            }
            return GameData.ProjectileTint(source, variant, hostile);
        }

        internal Color TintView2400 => Tint();

        /// <summary>
        /// True only for player shots from "lyra" or "paladin".
        /// </summary>
        private bool Tech => !hostile && (source == "lyra" || source == "paladin");
        /// <summary>
        /// Hostile shots are always "fire". Player "lyra" and "angela" deal "magic", "paladin"
        /// deals "holy", and everything else deals "fire", which Tick needs to ignite foes.
        /// </summary>
        private string DamageType => hostile ? "fire" : (source == "lyra" || source == "angela" ? "magic" : (source == "paladin" ? "holy" : "fire"));

        /// <summary>
        /// Picks one layout in priority order: variant 3, then the "patchwork_titan" source,
        /// variant 2, Tech, and finally the default bolt. Each branch places a fallback tile first
        /// and lets authored frames override it. Growth, light, trail, hostile overrides and the
        /// staff element are then layered on in that order.
        /// </summary>
        private void ConfigureVisual()
        {
            // Reset first so pooled renderers drop motion left over from the previous shot.
            VfxMotion2400.Reset(glow); VfxMotion2400.Reset(art); VfxMotion2400.Reset(core);
            Color tint = Tint();
            float y = source == "patchwork_titan" ? 145 : 61;
            visual.localPosition = new Vector3(0f, y);
            // The visual points along travel. Shaft sprites sit at negative x so they trail behind
            // the head.
            visual.localRotation = Quaternion.Euler(0f, 0f, V.Angle(direction) * Mathf.Rad2Deg);
            glow.color = V.A(tint, 0.38f);
            Art.Fit(glow, new Vector2(110f, 64f));
            glow.transform.localPosition = Vector3.zero;
            core.enabled = false;
            art.transform.localRotation = Quaternion.identity;
            art.enabled = true;
            // Clearing the frames stops a previous shot's authored animation from carrying over
            // when this layout has none.
            bodyFamily1336 = null; bodyFrames1336 = coreFrames1336 = null;
            art.sharedMaterial = Art.AdditiveMat;
            core.sharedMaterial = Art.AdditiveMat;
            core.transform.localPosition = Vector3.zero;
            core.transform.localRotation = Quaternion.identity;
            if (variant == 3) { art.sprite = Art.Tile(8); Art.Fit(art, new Vector2(176f, 176f)); art.transform.localRotation = Quaternion.Euler(0f, 0f, -90f); art.transform.localPosition = new Vector3(0f, 0f); art.color = new Color(1f, 1f, 1f, 0.95f);
                if (UseBody1336("phoenix")) { ProjectileBodies1336.Place(art, "phoenix", new Vector2(176f,176f), Vector3.zero, -90f); art.color = V.A(ProjectileBodies1336.Tint(tint,.25f),.95f); }
            }
            else if (source == "patchwork_titan") { art.sprite = Art.Tile(9); Art.Fit(art, new Vector2(68f, 52f)); art.transform.localPosition = new Vector3(-18f, 0f); art.color = new Color(1f, 0.78f, 0.55f, 1f);
                if (UseBody1336("meteor")) ProjectileBodies1336.Place(art, "meteor", new Vector2(68f,52f), new Vector3(-18f,0f), 0f);
            }
            else if (variant == 2)
            {
                bool light = source == "angela" && !hostile;
                art.sprite = Art.Tile(light ? 1 : 0);
                Art.Fit(art, new Vector2(113f, 44f));
                art.transform.localPosition = new Vector3(-41.5f, 0f);
                art.color = new Color(1f, 1f, 1f, 0.75f);
                core.sprite = Art.Tile(light ? 3 : 2);
                core.enabled = true;
                Art.Fit(core, new Vector2(56f, 56f));
                core.color = Color.white;
                if (UseBody1336(light ? "bolt" : "arrow")) { ProjectileBodies1336.Place(art, bodyFamily1336, new Vector2(113f,44f), new Vector3(-41.5f,0f), 0f); art.color = V.A(ProjectileBodies1336.Tint(tint,.2f), .75f); }
                if (UseCore1336()) { ProjectileBodies1336.Place(core, "orb", new Vector2(56f,56f), Vector3.zero, 0f); core.color = ProjectileBodies1336.Tint(tint,.35f); }
            }
            else if (Tech)
            {
                bool paladin = source == "paladin";
                float width = variant == 1 ? 120f : 92f;
                art.sprite = Art.Tile(1);
                Art.Fit(art, new Vector2(width, 36f));
                // The shaft is centred 41% of its width behind the head. A 120-wide heavy shot
                // sits at x = -49.2.
                art.transform.localPosition = new Vector3(-width * 0.41f, 0f);
                art.color = paladin ? V.Hex("f1c26d")
                                    : V.Hex("c186ff");
                core.sprite = Art.Tile(3);
                core.enabled = true;
                Art.Fit(core, new Vector2(variant == 1 ? 42 : 35, variant == 1 ? 42 : 34));
                core.color = paladin ? V.Lighten(V.Hex("f1c26d"), 0.25f)
                                     : V.Hex("91f4ff");
                if (UseBody1336("bolt")) ProjectileBodies1336.Place(art,"bolt",new Vector2(width,36f), new Vector3(-width*0.41f,0f),0f);
                if (UseCore1336()) { ProjectileBodies1336.Place(core,"zone_orb3",new Vector2(variant==1?42:35,variant==1?42:34),Vector3.zero,0f); core.color=ProjectileBodies1336.Tint(core.color,.35f); }
            }
            else
            {
                bool light = source == "angela" && !hostile;
                float width = variant == 1 ? 152f : 110f;
                art.sprite = Art.Tile(light ? 1 : 0);
                Art.Fit(art, new Vector2(width, 46f));
                art.transform.localPosition = new Vector3(-width * 0.41f, 0f);
                art.color = hostile ? V.Lighten(tint, 0.3f) : Color.white;
                if (UseBody1336(light?"bolt":"arrow")) { ProjectileBodies1336.Place(art, bodyFamily1336, new Vector2(width,46f), new Vector3(-width*.41f,0f),0f); if(!hostile) art.color=ProjectileBodies1336.Tint(tint,.2f); }
            }
            // Standard and heavy player bolts grow from their birth point instead of
            // appearing as a finished shaft; hits are resolved exactly as before.
            if (!hostile && (source == "angela" || source == "seltavik") &&
                (variant == 0 || variant == 1))
            {
                staffBeamGrowth = true;
                staffBeamFullLength = variant == 1 ? 152f : 110f;
                // The birth point is the visual's world position at launch. SetVisualOrigin moves
                // it.
                staffBeamBirth = visual.position;
                ApplyStaffBeamGrowth();
            }
            // Larger variants carry a wider, brighter lamp: range 340 for variant 3, 210 for
            // variant 2, else 140.
            Lights.Set(lamp, tint, variant == 3 ? 340 : variant == 2 ? 210 : 140, variant == 3 ? 0.9f : (hostile ? 0.45f : 0.55f));
            // Trail width is 46, 26 or 14 by variant, tapering to 20% at the end.
            float width2 = variant == 3 ? 46f : variant == 2 ? 26f : 14f;
            trail.time = .14f;
            trail.startWidth = width2; trail.endWidth = width2 * .2f;
            trail.startColor = V.A(V.Lighten(tint, .4f), .5f); trail.endColor = V.A(tint, 0f);
            // Hostile shots other than variant 3 replace the core with a flare, enlarge the glow
            // and widen the trail to 1.7 times its width.
            if (hostile && variant != 3)
            {
                // Foe bolts agree with their world and threat ring; the foe's own colour stays readable.
                core.sprite = HostileVfx.Flare; core.enabled = true; coreFrames1336 = null; core.sharedMaterial = Art.AdditiveMat;
                core.transform.localPosition = Vector3.zero; core.transform.localRotation = Quaternion.identity;
                Art.Fit(core, new Vector2(variant == 2 ? 74 : 58, variant == 2 ? 74 : 58));
                core.color = V.Lighten(tint, 0.55f);
                glow.color = V.A(tint, 0.55f);
                Art.Fit(glow, new Vector2(150f, 84f));
                trail.startWidth = width2 * 1.7f;
                trail.startColor = V.A(V.Lighten(tint, 0.5f), 0.8f);
            }
            // Runs last so that staff element colours win over the layout colours.
            RefreshStaffVisual3458();
            ApplyMotion2400(0f);
        }

        /// <summary>Sets the element that colours a held staff shot: ice, magic or lightning.</summary>
        internal void SetStaffElement3458(string element)
        {
            // Ignored for hostile or non-"angela" shots. Any value other than "ice" or "magic"
            // becomes "lightning".
            if (hostile || source != "angela") return;
            staffElement3458 = element == "ice" ? "ice"
                : element == "magic" ? "magic" : "lightning";
            RefreshStaffVisual3458();
        }

        private void RefreshStaffVisual3458()
        {
            // Tick also calls this every frame, so element colours are reapplied continuously. It
            // does nothing when motion effects are off.
            if (hostile || source != "angela" || !Prefs.motionEffects) return;
            string element = staffElement3458 ?? (skillTag == "frost" ? "ice" : "lightning");
            Color accent = element == "ice" ? V.Hex("c8f7ff")
                : element == "magic" ? V.Hex("b79cff") : V.Hex("80eaff");
            // The colour is 80% element accent and 20% base tint.
            Color tint = Color.Lerp(accent, Tint(), 0.2f);
            glow.color = V.A(tint, 0.42f);
            art.color = V.A(ProjectileBodies1336.Tint(tint, 0.2f), 0.9f);
            // Variants 2 and 3 keep their own core. Other variants get a small slit core, flatter
            // for ice (18×7) than for the others (15×12).
            if (variant != 2 && variant != 3)
            {
                core.enabled = true; core.sprite = Art.Tile(3);
                Art.Fit(core, new Vector2(element == "ice" ? 18 : 15,
                    element == "ice" ? 7 : 12));
            }
            if (core.enabled) core.color = V.Lighten(tint, 0.4f);
            trail.time = element == "ice" ? .08f : element == "magic" ? .13f : .11f;
            trail.startColor = V.A(V.Lighten(tint, .35f), .72f);
            trail.endColor = V.A(tint, 0f);
        }

        /// <summary>
        /// Tick passes a phase running from 0 at launch to 1 at expiry. Configuration passes 0.
        /// </summary>
        private void ApplyMotion2400(float phase)
        {
            VfxMotion2400.Apply(glow, phase, VfxMotion2400.Family.Glow);
            // An authored body owns its adjacent-frame loop;
            // the generated motion applies to the fallback body only.
            if (bodyFrames1336 == null)
                VfxMotion2400.Apply(art, phase, variant==3 ? VfxMotion2400.Family.Energy : VfxMotion2400.Family.Trail);
            if (core.enabled && coreFrames1336 == null) VfxMotion2400.Apply(core, phase, VfxMotion2400.Family.Flare);
        }

        /// <summary>
        /// Returns false when no authored frames exist, leaving the fallback tile in place. On
        /// success it also switches the material from additive to sprite.
        /// </summary>
        bool UseBody1336(string family)
        {
            Sprite[] frames = ProjectileBodies1336.Body(family);
            if (frames == null) return false;
            bodyFamily1336 = family; bodyFrames1336 = frames; art.sprite=frames[0]; art.sharedMaterial=Art.SpriteMat; return true;
        }
        /// <summary>
        /// Animation frames always come from the "orb" set, whatever family the caller then places.
        /// </summary>
        bool UseCore1336()
        {
            Sprite[] frames = ProjectileBodies1336.Body("orb");
            if (frames == null) return false;
            coreFrames1336=frames; core.sprite=frames[0]; core.sharedMaterial=Art.SpriteMat; return true;
        }

        /// <summary>Caps flight to the targeted range so a tap reads like an arrow, not a hitscan.</summary>
        public void SetReach(float reach) => lifetime = Mathf.Max(0.1f, reach / (variant == 2 ? 430f : 750f));

        /// <summary>Lets a shot pass through a target it already injured.</summary>
        public void Exclude(Actor a) { if (a != null) hit.Add(a); }

        /// <summary>
        /// Called by Launch and Retire, so a reused instance never grows unless configured again.
        /// </summary>
        void ResetStaffBeamGrowth()
        {
            staffBeamGrowth = false;
            staffBeamBirth = Vector2.zero;
            staffBeamFullLength = 0f;
        }

        /// <summary>
        /// Length is travel divided by 0.91, capped at full length. Travel of 50 gives about 54.9,
        /// full length 110 is reached after about 100.1 units, and negative travel gives 0.
        /// </summary>
        static float StaffBeamLength(float fullLength, float renderedTravel)
        {
            return Mathf.Min(fullLength, Mathf.Max(0f, renderedTravel) / (1f - .09f));
        }

        void ApplyStaffBeamGrowth()
        {
            if (!staffBeamGrowth) return;
            // Travel is projected onto the direction, so sideways offsets between birth and visual
            // do not lengthen the beam.
            float travelled = Vector2.Dot((Vector2)visual.position - staffBeamBirth, direction);
            float length = StaffBeamLength(staffBeamFullLength, travelled);
            // At zero length the art is hidden rather than fitted to a zero size.
            art.enabled = length > 0f;
            if (bodyFamily1336 != null)
            {
                // Authored bodies are sized through Place and return early, so the plain Fit below
                // is not applied on top.
                ProjectileBodies1336.Place(art, bodyFamily1336, new Vector2(length, 46f),
                    new Vector3(-length * .41f, 0f), 0f);
                return;
            }
            Art.Fit(art, new Vector2(length, 46f));
            art.transform.localPosition = new Vector3(-length * .41f, 0f);
        }

        /// <summary>Moves only the private visual gesture. It never changes the hit ring,
        /// collision sweep, telegraph, target, damage, keybinding, or touch contract.</summary>
        public void SetVisualOrigin(Vector2 worldPoint)
        {
            // The offset is measured from the default anchor 61 units above position. Only the
            // visual moves, while position, and with it collision, stays put.
            originOffset = worldPoint - (position + new Vector2(0f, 61f));
            visual.localPosition = new Vector3(originOffset.x, 61f + originOffset.y, 0f);
            if (staffBeamGrowth)
            {
                // Moving the birth point makes the beam regrow from the new spot.
                staffBeamBirth = worldPoint;
                ApplyStaffBeamGrowth();
            }
            // Prevents a trail segment joining the old and new visual positions.
            trail.Clear();
            // Diagnostic 20.2.5: Lightstorm/Lightning Lance rebirth branch.
            game.DiagnosticStaffProjectile012("visual_origin", this);
        }

        /// <summary>
        /// Deactivates the object so the pool can hand it out again.
        /// </summary>
        public void Retire() {
            game.DiagnosticStaffProjectile012("retire", this);
            ResetStaffBeamGrowth();
            active = false; gameObject.SetActive(false);
        }

        /// <summary>
        /// Chooses the nearest living foe within 280 units of the impact point that has clear
        /// sight, skipping the foe just struck and anything already hit. It spawns a variant-0
        /// non-critical shot at 75% damage and a reach of 320.
        /// </summary>
        void Ricochet(Foe from, float distance, Vector2 previous)
        {
            // The impact point is the start of this tick's segment plus the contact's entry
            // distance.
            Vector2 origin = previous + direction * distance;
            Foe next = null;
            float best = 280f;
            foreach (Foe f in game.Enemies())
            {
                if (f == from || hit.Contains(f)) continue;
                float d = Vector2.Distance(f.Position, origin);
                if (d < best && game.world.ClearSight(origin, f.Position)) { best = d; next = f; }
            }
            if (next == null) return;
            // Damage compounds down the chain: 40, then 30, then 22.5.
            Projectile bounce = game.Shoot(origin, (next.Position - origin).normalized, damage * 0.75f, false, 0, false, source);
            bounce.skillTag = skillTag;
            bounce.provenance2400 = provenance2400;
            bounce.ricochets = ricochets - 1;
            bounce.SetReach(320f);
            // Copying the hit set keeps a chain from revisiting any target.
            foreach (Actor a in hit) bounce.Exclude(a);
            // Zeroing this means a piercing shot spawns at most one bounce, even if it strikes
            // several foes.
            ricochets = 0;
        }

        /// <summary>
        /// A ray-circle test. missSq is the squared perpendicular distance and half is the
        /// half-chord, and entry is clamped to 0 when the segment starts inside the circle. With
        /// relative (30,10), direction (1,0) and radius 20: along is 30, missSq is 100, half is
        /// about 17.32, so entry is about 12.68 and the test hits only if travelled is at least
        /// 12.68.
        /// </summary>
        void TryContact(Actor candidate, float radius, Vector2 previous, float travelled)
        {
            if (candidate.dead) return;
            Vector2 relative = candidate.Position - previous;
            float alongRay = Vector2.Dot(relative, direction);
            float missSq = relative.sqrMagnitude - alongRay * alongRay;
            if (missSq > radius * radius) return;
            float half = Mathf.Sqrt(Mathf.Max(0f, radius * radius - missSq));
            float entry = Mathf.Max(0f, alongRay - half);
            // Rejects circles lying wholly behind the segment start and circles entered beyond
            // this tick's travel.
            if (alongRay + half < 0f || entry > travelled) return;
            // Sight is checked from the segment start to the target's centre, so walls between
            // them block the hit.
            if (!game.world.ClearSight(previous, candidate.Position)) return;
            contacts.Add((candidate, entry));
        }

        public void Tick(float dt)
        {
            age += dt;
            RefreshStaffVisual3458();
            if (source == "angela") // light staff reads as a fast thrust
            {
                // The thrust eases the offset from full to zero over 0.18 seconds. SmoothStep
                // clamps beyond that, leaving the visual at its anchor.
                float t = 1f - Mathf.SmoothStep(0f, 1f, age / 0.18f);
                visual.localPosition = new Vector3(originOffset.x * t, 61f + originOffset.y * t, 0f);
            }
            Vector2 previous = position;
            // Speeds are 430 for variant 2, 300 for hostile shots and 750 for player shots.
            float speed = variant == 2 ? 430 : (hostile ? 300 : 750);
            Vector2 target = previous + direction * speed * dt;
            position = game.world.Sweep(previous, target, 0f);
            // Sweep stops short at obstacles. Ending more than 0.1 units from the intended target
            // counts as blocked.
            bool blocked = (position - target).sqrMagnitude > 0.01f;
            lifetime -= dt;
            transform.position = position;
            ApplyStaffBeamGrowth();
            // Diagnostic 20.2.5: Lightstorm/Lightning Lance flight branch.
            if (age <= dt + 0.000001f) game.DiagnosticStaffProjectile012("first_tick", this);
            if (bodyFrames1336 != null) art.sprite = bodyFrames1336[ProjectileBodies1336.Frame(age)];
            if (coreFrames1336 != null) core.sprite = coreFrames1336[ProjectileBodies1336.Frame(age)];
            else if (core.enabled) core.transform.localRotation = Quaternion.Euler(0f,0f,age*86f);
            // Phase is the fraction of total flight elapsed, age / (age + lifetime). The 0.01
            // floor avoids dividing by zero.
            ApplyMotion2400(Mathf.Clamp01(age/Mathf.Max(age+lifetime,.01f)));
            if (variant == 3) art.transform.localScale = new Vector3(art.transform.localScale.x,art.transform.localScale.y,1f);
            // Expiry is checked before contacts, so a shot deals no damage on the frame it runs
            // out.
            if (lifetime <= 0f) { Retire(); return; }
            // A skill damages only a leading, currently clear contact.
            float bodyRadius = variant == 3 ? 29f : 0f;
            contacts.Clear();
            // The actual swept distance is used, so targets past a wall stop point are not
            // reached.
            float travelled = Vector2.Distance(previous, position);
            if (hostile)
            {
                // Hostile shots test only the hero, with a 26-unit radius plus any body radius.
                Hero h = game.hero;
                if (h != null && !h.dead && !hit.Contains(h))
                    TryContact(h, 26f + bodyRadius, previous, travelled);
            }
            else foreach (Foe f in game.Enemies())
            {
                if (hit.Contains(f)) continue;
                TryContact(f, f.HitRadius + bodyRadius, previous, travelled);
            }
            // Nearest entry first, so a pierce limit keeps the closest targets.
            contacts.Sort((a, b) => a.distance.CompareTo(b.distance));
            foreach ((Actor actor, float distance) in contacts)
            {
                // Rechecked because earlier damage in this loop can kill or null an actor.
                if (actor == null || actor.dead || hit.Contains(actor)) continue;
                hit.Add(actor);
                // Measure the burning bonus from the target immediately before the
                // ordinary damage command.
                float amount = damage * (actor.burning > 0f ? 1f + burningBonus : 1f);
                if (!hostile && actor is Foe primaryFoe && game.hero != null)
                    amount = game.hero.SkillHit(primaryFoe, this, amount);
                // The pre-damage health is clamped at 0 and later used to measure damage dealt.
                float targetHealthBefore = Mathf.Max(0f, actor.hp);
                // Exit sits in finally so the provenance is restored even if TakeDamage throws.
                int lethalProvenance = game.SideOpProvenanceEnter(provenance2400);
                try { actor.TakeDamage(amount, previous, critical, DamageType); }
                finally { game.SideOpProvenanceExit(lethalProvenance); }
                if (!hostile && source == "angela" && actor is Foe electricFoe && game.hero != null)
                {
                    string staffElement = staffElement3458 ?? (skillTag == "frost" ? "ice" : "lightning");
                    game.hero.LightstormHitFeedback3458(electricFoe, previous, staffElement,
                        Mathf.Clamp(targetHealthBefore - Mathf.Max(0f, actor.hp), 0f, targetHealthBefore), critical);
                }
                if (!hostile && actor is Foe resolvedShotFoe && game.hero != null)
                    game.hero.SignatureShotResolved(resolvedShotFoe, this,
                        Mathf.Clamp(targetHealthBefore - Mathf.Max(0f, actor.hp), 0f, targetHealthBefore));
                if (!hostile && actor is Foe ember)
                {
                    // Only "seltavik" shots count ember hits. Fire shots ignite on any variant
                    // above 0, or on every third counted hit.
                    if (source == "seltavik") ember.emberHits++;
                    if (DamageType == "fire" && (variant > 0 || ember.emberHits >= 3))
                    {
                        // Burn damage never drops: it takes the larger of the current burn (or 1
                        // when not burning) and 8% of damage for "primary", 14% otherwise. For 50
                        // primary damage, 4 exceeds 1, so the burn becomes 4.
                        float previousBurn = ember.burning > 0f ? ember.burnDamage : 1f;
                        ember.burning = 4f;
                        ember.burnDamage = Mathf.Max(previousBurn, damage * (skillTag == "primary" ? 0.08f : 0.14f));
                        ember.emberHits = 0;
                    }
                    if (skillTag == "primary") game.hero.OnPrimaryHit(ember);
                }
                // Player "angela" shots skip the burst while motion effects are on.
                if (hostile || source != "angela" || !Prefs.motionEffects)
                    game.Burst(actor.Position + new Vector2(0, 61), variant > 0 ? 65 : 38, Tint(), 0.38f, (source == "angela" || source == "lyra") ? 3 : 2);
                if (hostile) HostileVfx.Hit(actor.Center, direction, Tint());
                game.sound.Play("impact");
                // Variant 2 leaves a 130-radius zone at the impact point, dealing full damage for
                // hostile shots and 45% for player shots.
                if (variant == 2) game.Zone(previous + direction * distance, 130, damage * (hostile ? 1f : 0.45f), 0, 0.2f, hostile, "nova").element = source == "angela" && !hostile ? "lightning" : "fire";
                contactCount++;
                if (!hostile && ricochets > 0 && actor is Foe ricochetFoe) Ricochet(ricochetFoe, distance, previous);
                // With a positive maxContacts the shot stops after that many hits. Otherwise
                // variants 0 and 2 stop at the first hit, while 1 and 3 pierce everything.
                if (maxContacts > 0 ? contactCount >= maxContacts : variant == 0 || variant == 2) { Retire(); return; }
            }
            // Retiring on a blocked shot comes after contacts, so targets in front of the wall are
            // still hit that frame.
            if (blocked) { game.Burst(position + new Vector2(0, 61), 25, Tint(), 0.24f, 2); Retire(); }
        }
    }
}
