/*
 * Drives one hostile actor per frame: Setup applies its profile stats and visuals, Tick runs a
 * Chase, Attack and Recover state machine with early exits for dummies, stuns, charges, stagger
 * and special bosses, and PerformAttack and DrawPlannedAttack turn the committed role and
 * attackKind into damage zones or shots and a matching telegraph. A carnage boss runs a three-form
 * finale: Die starts a timed transition (BeginTransition, then TickFinale each frame, then
 * CompleteTransition), attacks spend stamina, and forms, attacks and pacing come from JSON cached
 * in static fields on first use. Other branches add codebreaker reinforcements, elite affixes
 * ticked every frame, data-driven mini-bosses bound to a locked arena with an ability rotation,
 * and story-boss setup. Incoming damage goes through TakeDamage, which applies mini-boss, side-op,
 * block and hero adjustments before the base actor and then drops health at boss-bar marks.
 */
using System.Collections.Generic;
using UnityEngine;

namespace SeltaVik
{
    /// <summary>
    /// Foe keeps several mechanic-specific groups of fields side by side. Which groups take part
    /// depends on kind, boss, rank and whether a mini-boss definition was loaded, so many fields
    /// stay at their defaults for an ordinary enemy.
    /// </summary>
    public class Foe : Actor
    {
        // ------------------------------------------------ the Finale (narrative/finale.json)
        private static Dictionary<string, object> finaleRules;
        /// <summary>
        /// Both finale caches are static, so every Foe shares one parsed copy; each is filled on
        /// first access through Rules or Pacing and is not cleared anywhere in this class.
        /// </summary>
        private static Dictionary<string, object> finalePacing;
        /// <summary>
        /// Finale form index: 0 for the first form, then 1 and 2 after each transition.
        /// CompleteTransition copies it from finaleNext and sets phase to finaleTier + 1 when a
        /// form begins.
        /// </summary>
        public int finaleTier;
        /// <summary>
        /// -1 means no transition is running; any value of 0 or more is the tier being transitioned
        /// into. TakeDamage, SpawnMutation, OneShotFired022 and LocoState all test finaleNext &gt;=
        /// 0 to treat the boss as mid-transition.
        /// </summary>
        public int finaleNext = -1;
        /// <summary>
        /// Health baseline captured once by ConfigureFinale. Each form's maxHp is finaleBase times
        /// that form's JSON "health" multiplier, so the pacing and hero scaling applied there carry
        /// into every later form.
        /// </summary>
        private float finaleBase;
        /// <summary>
        /// Seconds remaining in the running transition. BeginTransition sets it and TickFinale
        /// counts it down, completing the transition at zero or below.
        /// </summary>
        private float finaleDelay;
        /// <summary>
        /// Accumulated only on frames where no transition is running.
        /// </summary>
        private float finaleElapsed;
        /// <summary>
        /// Attack budget for the finale. PrepareFinale subtracts each attack's cost; when a cost
        /// cannot be paid, Exhausted refills it to 100 and forces a rest.
        /// </summary>
        private float stamina = 100f;
        /// <summary>
        /// Fusion phase 1 to 3 for the last form. TickFinale raises it from health thresholds, and
        /// it is used as a 1-based index into the fusion_patterns, per_wave and pools arrays.
        /// </summary>
        private int fusionPhase = 1;
        /// <summary>
        /// Index into the current fusion pattern. It advances only when an attack is paid for, and
        /// it is reset when the fusion phase rises or a new form starts.
        /// </summary>
        private int patternIndex;
        /// <summary>
        /// Counts spawned mutations and offsets which pool entry each new portal picks, so
        /// successive waves rotate through the pool.
        /// </summary>
        private int summonCount;
        /// <summary>
        /// Mutation deaths reported through MutationDied; every third one drops a health pickup.
        /// </summary>
        private int mutationKills;
        /// <summary>
        /// Live identity nodes from IdentityCollapse. IdentityNodeDied decrements it and never lets
        /// it go below zero.
        /// </summary>
        private int identityNodes;
        /// <summary>
        /// Latched once when tier 1 falls below 55% health. After that, tier 1 picks attacks from
        /// dragon_conflict_pattern instead of cycling 0 to 3.
        /// </summary>
        private bool conflict;
        /// <summary>
        /// Additive sprite previewing the next form during a transition. BeginTransition creates it
        /// lazily, RelocateFinale022 moves it, and CompleteTransition destroys it.
        /// </summary>
        private SpriteRenderer construct;
        /// <summary>
        /// Set on spawned mutations, which are other Foe instances, so LiveSummons can count them
        /// against the summon cap.
        /// </summary>
        public bool finaleMutation;
        /// <summary>
        /// Set on relays spawned by IdentityCollapse.
        /// </summary>
        public bool identityNode;
        /// <summary>
        /// While positive, LocoState shows the exhausted clip when the boss stands still;
        /// finaleRoar below does the same for the roar clip. TickFinale counts both down.
        /// </summary>
        private float finaleRest;
        private float finaleRoar;
        /// <summary>
        /// Walkable point where the next form appears. CompleteTransition moves the boss here
        /// before snapping to its new radius.
        /// </summary>
        private Vector2 constructAt;
        /// <summary>
        /// Number of sector purges so far; its parity flips the sweep direction on each use.
        /// </summary>
        private int purgeCount022;
        /// <summary>
        /// Timed lines for the running transition, as (seconds after start, two strings passed to
        /// FinaleLine). Each entry is removed once fired, so a cue plays only once.
        /// </summary>
        private List<(float, string, string)> finaleCues = new List<(float, string, string)>();

        // ------------------------------------------------ ordinary enemy state
        private float deploymentWait;
        /// <summary>
        /// Living fighters summoned by the codebreaker boss. Null or dead entries are pruned before
        /// every count, and the total is held to at most four.
        /// </summary>
        private readonly List<Foe> roboticFighters = new List<Foe>();
        /// <summary>
        /// Pads marked by QueueRoboticFighters; they turn into fighters once deploymentWait runs
        /// out.
        /// </summary>
        private readonly List<Vector2> reinforcementPads = new List<Vector2>();
        /// <summary>
        /// Seconds until the next reinforcement attempt. It starts at 6 and is reset to 22, or 16
        /// in phase 3, each time a wave is queued.
        /// </summary>
        private float reinforcementClock = 6f;
        public FoeProfile profile;
        /// <summary>
        /// Drives Tick's state machine. Chase moves and may commit, Attack winds up and fires, and
        /// Recover waits out timer. Position marks a ranged foe inside reach and is reset to Chase
        /// on the next frame.
        /// </summary>
        public FoeState state;
        public Vector2 targetPoint;
        public float blockTime;
        public float frostStun;
        public string displayName;
        public bool elite;
        public bool fodder;
        public bool practice;
        public bool trainingDummy;
        public int level = 1;
        /// <summary>
        /// Boss phase 1 to 3. CheckPhase raises it from health; it scales several attack counts and
        /// damage figures. For the finale it is set to tier + 1 on each new form.
        /// </summary>
        public int phase = 1;
        public float moveSpeed = 105f;
        /// <summary>
        /// Shared countdown whose meaning follows state: the windup remaining in Attack, the pause
        /// in Recover, and in Chase a gate that must reach zero before the next attack can commit.
        /// </summary>
        private float timer;
        private float navigationTimer;
        /// <summary>
        /// Remaining telegraph time. UpdateWarning turns it into progress against telegraphLength;
        /// for example, a length of 0.8 with 0.2 left gives 0.75.
        /// </summary>
        private float telegraph;
        /// <summary>
        /// After a ranged non-boss attacks, this is set to timer + 0.45, which blocks a new commit
        /// while the foe repositions.
        /// </summary>
        private float repositionTime;
        private Vector2 navigationGoal;
        private List<Vector2> path = new List<Vector2>();
        /// <summary>
        /// Which variant of the role's attack fires. Tick derives it from attacks, and
        /// PrepareFinale overwrites it for the finale.
        /// </summary>
        private int attackKind;
        private int attacks;
        private float chargeTime;
        private Vector2 chargeDirection;
        private bool chargeHit;
        private SpriteRenderer warning;
        private float telegraphLength = 0.65f;
        /// <summary>
        /// Random value from 0 to 999 chosen in Setup. Its remainders stagger timers, navigation
        /// intervals, approach slots, sides and affix clocks, so foes of one kind don't act in
        /// lockstep.
        /// </summary>
        private int seed;
        private HostileTelegraphDrawer hostileWarn;
        /// <summary>
        /// Seconds a non-boss has spent more than 1100 units from the hero; reset whenever it is
        /// closer.
        /// </summary>
        private float stranded;
        /// <summary>
        /// Navigation time accumulated while the stuck test holds. Past 5 seconds during an
        /// encounter, a non-boss is relocated.
        /// </summary>
        private float unreachable;
        /// <summary>
        /// Hero distance at the previous navigation refresh. Starting at float.MaxValue makes the
        /// first refresh fail the heroGap &gt; lastGap - 6 test, so a fresh foe is never judged
        /// stuck on its first pass.
        /// </summary>
        private float lastGap = float.MaxValue;

        /// <summary>
        /// Lazily parses narrative/finale into a dictionary on first use; later reads return the
        /// cached object.
        /// </summary>
        private static Dictionary<string, object> Rules =>
            finaleRules ?? (finaleRules = J.Obj(Json.LoadAny("narrative/finale")));
        /// <summary>
        /// Same lazy cache for campaign/finale_pacing, read by all the static pacing properties
        /// below.
        /// </summary>
        private static Dictionary<string, object> Pacing =>
            finalePacing ?? (finalePacing = Json.Load("campaign/finale_pacing"));
        /// <summary>
        /// Health multiplier for ordinary final-chapter enemies: 1.8 when the key is absent, and
        /// never below 0.1.
        /// </summary>
        public static float FinalChapterHealthScale =>
            Mathf.Max(0.1f, J.F(Pacing, "ordinary_health_multiplier", 1.8f));
        /// <summary>
        /// The per-hero health budget applies only at difficulty 0 or 1. It is read from
        /// hero_health_budget by hero kind, with 1 as the default and a floor of 0.1; at difficulty
        /// 2 or above it is always 1.
        /// </summary>
        public static float FinalChapterHeroHealthScale(string heroKind) =>
            Prefs.difficulty <= 1 ? Mathf.Max(0.1f, J.F(J.Obj(Pacing, "hero_health_budget"), heroKind, 1f)) : 1f;
        public static float FinalChapterMinSeconds => J.F(Pacing, "target_min_seconds", 900f);
        public static float FinalChapterMaxSeconds => J.F(Pacing, "target_max_seconds", 1500f);
        public static float FinaleWatchdogSeconds => J.F(Pacing, "boss_watchdog_seconds", 900f);
        /// <summary>
        /// Level used for final-chapter fixtures: 30 by default, clamped to 1..30.
        /// </summary>
        public static int FinalChapterFixtureLevel =>
            Mathf.Clamp(J.I(Pacing, "fixture_level", 30), 1, 30);
        /// <summary>
        /// Only a carnage foe flagged as boss runs the finale; a non-boss carnage uses the ordinary
        /// role-based attacks.
        /// </summary>
        public bool IsFinale => kind == "carnage" && boss;
        /// <summary>
        /// Forms are indexed from 0. Tier t reads Form(t) for health and speed, while a transition
        /// into tier n reads its length from Form(n - 1), the form being left.
        /// </summary>
        private static Dictionary<string, object> Form(int i) => J.Obj(J.Arr(Rules, "forms")[i]);
        protected override string AttackState
        {
            get
            {
                // Finale attacks use a per-kind clip such as attack_3 when every direction has
                // one. Otherwise kind 0 uses "ability" if present, and everything else falls back
                // to "attack"; the "ability" fallback is not limited to the finale.
                if (IsFinale && HasFinaleClip($"attack_{attackKind}")) return $"attack_{attackKind}";
                return attackKind == 0 && HasFinaleClip("ability") ? "ability" : "attack";
            }
        }
        /// <summary>
        /// True only when every direction in Dirs.Names has an exact clip with at least one frame
        /// and no null frames. One gap makes the whole state unavailable, so callers fall back for
        /// all directions instead of mixing clips.
        /// </summary>
        private bool HasFinaleClip(string state)
        {
            if (sprites == null) return false;
            foreach (string direction in Dirs.Names)
            {
                if (!sprites.TryGetExact(state, direction, out Clip clip) || clip == null ||
                    clip.frames == null || clip.frames.Length == 0) return false;
                foreach (Sprite frame in clip.frames) if (frame == null) return false;
            }
            return true;
        }

        /// <summary>
        /// Finale states take priority in this order: death while transitioning, charge while
        /// Charging, then exhausted and roar only when standing still. A state without a complete
        /// clip falls through to the base choice.
        /// </summary>
        protected override string LocoState(bool moving)
        {
            if (IsFinale)
            {
                if (finaleNext >= 0 && HasFinaleClip("death")) return "death";
                if (Charging && HasFinaleClip("charge")) return "charge";
                if (!moving && finaleRest > 0f && HasFinaleClip("exhausted")) return "exhausted";
                if (!moving && finaleRoar > 0f && HasFinaleClip("roar")) return "roar";
            }
            return base.LocoState(moving);
        }

        // During a transition the visible construct is added to the visual bounds.
        internal Bounds FinalVisualBounds834
        {
            get
            {
                Bounds bounds = VisualBounds;
                // The construct is included only when it exists and is actually drawn: renderer
                // enabled, object active and a sprite assigned. Otherwise the bounds are just the
                // body's.
                if (IsFinale && finaleNext >= 0 && construct != null && construct.enabled &&
                    construct.gameObject.activeInHierarchy && construct.sprite != null)
                    bounds.Encapsulate(construct.bounds);
                return bounds;
            }
        }
        /// <summary>
        /// Tiers 1 and 2 have their own names; tier 0, and any other value, takes the last branch.
        /// </summary>
        public string FinaleName => finaleTier == 1 ? "NULLWYRM" :
            finaleTier == 2 ? "FENNORIA INCARNATE" : "CHAOS, THE SOVEREIGN";
        /// <summary>
        /// Same mapping as FinaleName, in mixed case.
        /// </summary>
        public string FinaleHeader022 => finaleTier == 1 ? "Nullwyrm" :
            finaleTier == 2 ? "Fennoria Incarnate" : "Chaos, the Sovereign";
        /// <summary>
        /// Called from Setup after the profile stats are applied. For example, profile hp 1000 in
        /// the ordinary stage 5 fight, with multiplier 1.8 and a hero budget of 1, gives finaleBase
        /// 1800; a first-form health of 1.5 then gives maxHp 2700.
        /// </summary>
        private void ConfigureFinale()
        {
            finaleBase = maxHp;
            // Only the ordinary final-chapter fight is scaled by the pacing and hero budgets.
            if (game.stage == 5 && !game.InHaven && !game.InDeadnet && !game.InSlam)
                finaleBase *= Mathf.Max(0.1f, J.F(Pacing, "finale_base_health_multiplier", 1.8f)) *
                    FinalChapterHeroHealthScale(game.chosen);
            maxHp = finaleBase * J.F(Form(0), "health", 1.5f);
            hp = maxHp;
            stamina = 100f;
            displayName = FinaleName;
        }

        /// <summary>
        /// Returns true while a transition is running, which makes Tick zero velocity and skip all
        /// other behaviour that frame. Otherwise it checks the tier 1 and tier 2 health triggers
        /// and returns false.
        /// </summary>
        private bool TickFinale(float dt)
        {
            if (dead) return false;
            finaleRest = Mathf.Max(0f, finaleRest - dt);
            finaleRoar = Mathf.Max(0f, finaleRoar - dt);
            if (finaleNext >= 0)
            {
                // The transition length comes from the form being left and defaults to 9 seconds.
                float total = J.F(Form(finaleNext - 1), "transition", 9f);
                finaleDelay -= dt;
                // Elapsed time is rebuilt from the countdown and compared with each cue's start
                // time. For example, a total of 9 with 6.5 left gives 2.5 seconds elapsed.
                float elapsedTransition = total - finaleDelay;
                // Walks backwards so RemoveAt doesn't shift entries that have not been checked
                // yet.
                for (int i = finaleCues.Count - 1; i >= 0; i--)
                    if (elapsedTransition >= finaleCues[i].Item1)
                    { game.FinaleLine(finaleCues[i].Item2, finaleCues[i].Item3); finaleCues.RemoveAt(i); }
                tint = new Color(0.65f + Mathf.Sin(elapsedTransition * 9f) * 0.15f, 0.32f, 0.8f);
                // Bursts about three times a second. A burst fires when floor(elapsed × 3) changes
                // between frames; for example, elapsed moving from 0.95 to 1.01 crosses 3.0.
                if ((int)(elapsedTransition * 3f) != (int)((elapsedTransition - dt) * 3f))
                    game.Burst(Position + new Vector2(0f, (70f + Mathf.Sin(elapsedTransition) * 50f) *
                        FinaleVfxRatio964(finaleNext)), (110f + elapsedTransition * 9f) *
                        FinaleVfxRatio964(finaleNext), V.Hex("b45cff"), 0.45f, 5);
                if (construct != null)
                {
                    // The fade factor stays 0 for the first 1.5 seconds and reaches 1 at total -
                    // 0.5; with a total of 9 it is 0.5 at 5.0 seconds. The divisor floor of 1
                    // keeps transitions of 3 seconds or less from dividing by zero or a negative.
                    float f = Mathf.Clamp01((total - finaleDelay - 1.5f) / Mathf.Max(total - 2f, 1f));
                    // Construct alpha climbs from 0.25 to 0.85 while the boss body fades from
                    // opaque to 0.1, so the two forms cross-fade.
                    construct.color = V.A(finaleNext == 1 ? V.Hex("ffc16c") : V.Hex("ff6a35"), 0.25f + 0.6f * f);
                    body.color = V.A(tint, 1f - f * 0.9f);
                }
                // Completion happens inside this tick, which still returns true, so normal
                // behaviour resumes on the following frame.
                if (finaleDelay <= 0f) CompleteTransition();
                return true;
            }
            finaleElapsed += dt;
            // Fires once because conflict latches; the trigger is tier 1 falling below 55% of its
            // maxHp.
            if (finaleTier == 1 && hp < maxHp * 0.55f && !conflict)
            {
                conflict = true;
                game.FinalePriorityStory("finale_system_conflict");
                game.FinaleNotice("SYSTEM CONFLICT / FENNORIA HAS TAKEN TARGETING CONTROL", false);
            }
            if (finaleTier == 2)
            {
                List<object> t = J.Arr(Rules, "fusion_thresholds");
                // fusion_thresholds[0] gates phase 2 and [1] gates phase 3, as fractions of maxHp.
                // With [0.66, 0.33] and health at 50%, p is 2. A missing entry reads as 0 and
                // never triggers. The p > fusionPhase check means phases only rise.
                int p = hp < maxHp * J.F(t[1], 0f) ? 3 : hp < maxHp * J.F(t[0], 0f) ? 2 : 1;
                if (p > fusionPhase)
                {
                    // Restarting patternIndex makes the new phase's pattern begin at its first
                    // entry; phase mirrors fusionPhase for code that reads phase.
                    fusionPhase = p; patternIndex = 0; phase = p;
                    game.FinaleNotice($"REALITY BLEED / {(p == 2 ? "WORLD FRACTURE" : "TOTAL DELETION")}", false);
                    game.FinalePriorityStory($"finale_escalate_{p}");
                }
            }
            return false;
        }

        private void ClearFinaleThreats() { game.ClearHostileThreats(this); }
        /// <summary>
        /// Called from Die in place of dying. Hp is held at 1, and pending attack timers, charge,
        /// knockback, burn, frost and block are cleared; game.ClearHostileThreats is asked to
        /// remove this boss's threats.
        /// </summary>
        private void BeginTransition(int next)
        {
            hp = 1f; finaleNext = next; finaleRest = finaleRoar = 0f;
            finaleDelay = J.F(Form(next - 1), "transition", 9f);
            // invincible is set to the transition length plus 0.6 seconds. TakeDamage separately
            // ignores all damage while finaleNext >= 0.
            invincible = finaleDelay + 0.6f; attackAnim = 0f; telegraph = 0f; chargeTime = 0f;
            velocity = knock = Vector2.zero; burning = 0f; frostStun = 0f; blockTime = 0f;
            state = FoeState.Recover; ClearFinaleThreats();
            // The hero is protected for the whole transition.
            game.hero.invincible = Mathf.Max(game.hero.invincible, finaleDelay + 0.6f);
            // The list is cleared here and then replaced by FinaleSequence in both branches.
            finaleCues.Clear();
            // This local shadows the construct field; the field is reached through this.construct
            // below.
            Vector2 construct = Position;
            if (next == 1)
            {
                finaleCues = game.FinaleSequence("transition_1");
                game.FinaleNotice("CHAOS DEFEATED / FENNORIA CONSTRUCTS NULLWYRM", false);
                // The first transition offsets the construct to one side of the boss; the second
                // keeps the boss's own position as the starting point.
                construct = game.world.NearestWalkable(Position + new Vector2(150f, 40f), 0f);
            }
            else
            {
                // Below difficulty 2, the hero's potions are topped up before the last form, and
                // the notice text says so.
                if (Prefs.difficulty < 2) game.hero.potions = game.hero.maxPotions;
                FennoriaRealm022.Begin(game, this);
                finaleCues = game.FinaleSequence("transition_2");
                game.FinaleNotice("NULLWYRM DEFEATED / FORCED FUSION" +
                    (Prefs.difficulty < 2 ? " / POTIONS REFILLED" : ""), false);
            }
            // Snapped again using the radius the new form will have (40 for tier 1, 30 otherwise),
            // which matches the radius CompleteTransition assigns.
            construct = game.world.NearestWalkable(construct, next == 1 ? 40 : 30);
            constructAt = construct;
            // Uses the next form's idle clip facing the boss's current visual direction. Only its
            // first frame is shown, and a missing clip leaves the sprite null.
            Clip outline = SpriteLibrary.Get(next == 1 ? "carnage_dragon" : "carnage_fusion").Get("idle", Dirs.Names[visualDirection]);
            if (this.construct == null)
                this.construct = Art.Renderer(game.transform, "Construct", null, Art.AdditiveMat, 0);
            this.construct.transform.position = construct;
            // Same scale CompleteTransition gives the body, so the preview matches the form that
            // replaces it.
            this.construct.transform.localScale = Vector3.one * FormScale(next);
            this.construct.sprite = outline != null ? outline.frames[0] : null;
            // The translucent reveal uses the draw order of the construct's own position.
            this.construct.sortingOrder = Depth.Of(construct.y);
            // Starts invisible; TickFinale fades it in.
            this.construct.color = Color.clear;
            game.Burst(Position + new Vector2(0f, 80f * FinaleVfxRatio964(next)), 230f *
                FinaleVfxRatio964(next), next == 1 ? V.Hex("ff9b40") : V.Hex("ff5b2b"), 1.2f, 5);
            game.ImpactShake(0.5f);
        }
        /// <summary>
        /// Tier 1 draws at 2.5 times scale; every other tier draws at 3.
        /// </summary>
        private static float FormScale(int tier)
        { return tier == 1 ? 2.5f : 3f; }
        /// <summary>
        /// Tier 2 effects are enlarged by 3 / 1.95, about 1.54, to match the larger form; all other
        /// tiers use 1.
        /// </summary>
        private static float FinaleVfxRatio964(int tier)
        { return tier == 2 ? FormScale(2) / 1.95f : 1f; }
        /// <summary>
        /// Order matters: finaleTier is updated first, so Form, FinaleName and the sprite choices
        /// below all read the new tier. For example, finaleBase 1800 with a tier health of 2 gives
        /// maxHp 3600.
        /// </summary>
        private void CompleteTransition()
        {
            game.FinaleTransitionComplete();
            int tier = finaleNext; finaleNext = -1; finaleTier = tier; phase = tier + 1;
            // Moving to constructAt first, and snapping with the new radius two steps later, keeps
            // the new form where its preview stood.
            Position = constructAt; maxHp = finaleBase * J.F(Form(tier), "health", 2f); hp = maxHp;
            // Resetting potionMarks lets each form drop the boss-bar health pickups again.
            potionMarks = 0;
            SpriteSet set = SpriteLibrary.Get(tier == 1 ? "carnage_dragon" : "carnage_fusion");
            sprites = set;
            baseScale = FormScale(tier);
            BindEnemyWalk015(tier == 1 ? "carnage_dragon" : "carnage_fusion");
            body.transform.localScale = Vector3.one * baseScale;
            // The radius must be set before the NearestWalkable call that follows, which uses it.
            tint = Color.white; radius = tier == 1 ? 40 : 30;
            Position = game.world.NearestWalkable(Position, radius);
            moveSpeed = J.F(Form(tier), "speed", 110f); moveSpeedForAnim = moveSpeed;
            stamina = 100f; attacks = 0; invincible = 0.6f;
            // The 1.5-second Recover doubles as the roar window, because finaleRoar is given the
            // same value.
            state = FoeState.Recover; timer = 1.5f; finaleRoar = timer; attackAnim = 0f; burning = 0f;
            // Clears statuses and restarts the fusion cycle, so the new form begins at fusion
            // phase 1, pattern entry 0.
            marks = 0; frostMeter = 0f; frostStun = 0f; chill = 0f; fusionPhase = 1; patternIndex = 0;
            displayName = FinaleName;
            // The preview is destroyed here; BeginTransition creates a fresh one next time.
            if (construct != null) { Object.Destroy(construct.gameObject); construct = null; }
            game.objective = $"Defeat {FinaleName}";
            game.Burst(Position + new Vector2(0f, 95f * FinaleVfxRatio964(tier)), 250f *
                FinaleVfxRatio964(tier), tier == 1 ? V.Hex("ff9b40") : V.Hex("ff5b2b"), 1f, 5);
            game.sound.Play("boss");
            // Keep the new form's static visual coherent even while its opening pause
            // skips movement/animation.
            UpdateAnimation(0f);
        }
        /// <summary>
        /// Names for the first form, indexed by attackKind 0 to 3 in parallel with ChaosCosts; the
        /// two arrays must stay the same length.
        /// </summary>
        private static readonly string[] ChaosAttacks = new string[] { "RUINOUS CLEAVE", "ASHEN BREATH", "DRAGON'S ADVANCE", "DELETE THE WORLD" };
        /// <summary>
        /// From full stamina, the costs 28, 30 and 36 leave 6, so the fourth attack (48) cannot be
        /// paid and the boss rests. The failed attempt still advanced attacks, so the next attack
        /// after the rest is kind 0 again.
        /// </summary>
        private static readonly float[] ChaosCosts = new float[] { 28f, 30f, 36f, 48f };
        /// <summary>
        /// Notice text for the tier 1 attacks, indexed the same way as the local cost and windup
        /// arrays below.
        /// </summary>
        private static readonly string[] DragonAttacks = new string[] {
            "PLASMA BREATH / MOVE TO ITS FLANK", "MISSILE BARRAGE / KEEP MOVING",
            "ENERGY CLAW / GET BEHIND IT", "PLANET CRACKER / LEAVE THE MARK" };
        /// <summary>
        /// Runs from Tick after attacks has been incremented, so (attacks - 1) % 4 maps the first
        /// attack to kind 0. It returns false when the boss is too tired; Exhausted has then
        /// already put it into Recover, and Tick skips the telegraph.
        /// </summary>
        private bool PrepareFinale()
        {
            if (finaleTier == 0)
            {
                attackKind = (attacks - 1) % 4;
                if (stamina < ChaosCosts[attackKind])
                    return Exhausted("CHAOS IS EXHAUSTED • Strike now", 2.8f);
                stamina -= ChaosCosts[attackKind];
                // Windup per first-form attack, indexed by attackKind.
                timer = new float[] { 0.95f, 1.2f, 1.25f, 1.65f }[attackKind];
                game.FinaleNotice(ChaosAttacks[attackKind], true);
                return true;
            }
            if (finaleTier == 2)
            {
                // The pattern is a list of fusion_attacks indices chosen by fusionPhase.
                // patternIndex wraps by modulo; for example, a 3-entry pattern at index 4 gives
                // entry 1.
                List<object> pattern = J.Arr(J.Arr(Rules, "fusion_patterns")[fusionPhase - 1]);
                attackKind = J.I(pattern[patternIndex % pattern.Count], 0);
                Dictionary<string, object> attack = J.Obj(J.Arr(Rules, "fusion_attacks")[attackKind]);
                if (stamina < J.F(attack, "cost", 0f))
                    return Exhausted("HOST OVERLOADED / STRIKE NOW", 2.6f);
                // Advanced only after the cost check, so an exhausted attempt retries the same
                // pattern entry after the rest.
                patternIndex++;
                stamina -= J.F(attack, "cost", 0f);
                timer = J.F(attack, "windup", 0.8f);
                game.FinaleNotice(J.S(attack, "name", ""), true);
                return true;
            }
            // Tier 1 cycles 0 to 3 like the first form unless conflict has latched. In that case
            // the JSON pattern, also indexed by attacks - 1, picks the kind.
            attackKind = (attacks - 1) % 4;
            if (conflict)
            {
                List<object> pattern = J.Arr(Rules, "dragon_conflict_pattern");
                attackKind = J.I(pattern[(attacks - 1) % pattern.Count], 0);
            }
            // Tier 1 costs, with windups below. Cycling in order from 100 stamina, 24, 26 and 24
            // leave 26, which is short of the 42 needed for kind 3.
            float[] costs = new float[] { 24f, 26f, 24f, 42f };
            if (stamina < costs[attackKind])
                return Exhausted("FURNACE VENTING / STRIKE NOW", 2.8f);
            stamina -= costs[attackKind];
            timer = new float[] { 1.15f, 1.35f, 1f, 2f }[attackKind];
            game.FinaleNotice(DragonAttacks[attackKind], true);
            return true;
        }
        /// <summary>
        /// Forces a rest of the given length: Recover with timer and finaleRest both set, movement
        /// stopped and stamina refilled to 100. It always returns false, so PrepareFinale can
        /// return its result directly.
        /// </summary>
        private bool Exhausted(string message, float seconds)
        {
            state = FoeState.Recover; timer = seconds; finaleRest = seconds;
            velocity = Vector2.zero; stamina = 100f;
            game.FinaleNotice(message, true);
            game.Burst(Position + new Vector2(0f, 90f * FinaleVfxRatio964(finaleTier)), 110f *
                FinaleVfxRatio964(finaleTier), V.Hex("ffb765"), 0.6f, 4);
            return false;
        }

        /// <summary>
        /// Fires the committed finale attack according to finaleTier. Any timer set here becomes
        /// the recovery, because Tick afterwards keeps timer at no less than 1.35 seconds for tiers
        /// 0 and 1, and 0.8 for tier 2.
        /// </summary>
        private void FinaleAttack()
        {
            Game g = game;
            Vector2 at = Position;
            Vector2 aim = attackFacing;
            Hero hero = g.hero;
            if (finaleTier == 0)
            {
                g.Burst(at + new Vector2(0f, 55f), 75f, V.Hex("ffb765"), 0.32f, 4);
                // First-form damage grows 12% per phase above 1; for example, phase 3 gives 36 ×
                // 1.24 = 44.64.
                float chaosDamage = 36f * (1f + 0.12f * (phase - 1));
                switch (attackKind)
                {
                    case 0:
                        g.Burst(at + aim * 95f + new Vector2(0f, 55f), 170f, V.Hex("ff6a24"), 0.42f, 10, V.Angle(aim));
                        Vector2 toHero = hero.Position - at;
                        // The cleave hits only within 225 units, inside a cone where the dot with
                        // aim exceeds 0.42 (about 65 degrees each side), and only with clear
                        // sight.
                        if (toHero.magnitude < 225f && Vector2.Dot(aim, toHero.normalized) > 0.42f && g.world.ClearSight(at, hero.Position))
                        {
                            hero.TakeDamage(chaosDamage, at);
                            hero.knock = aim * 230f;
                        }
                        g.sound.Play("boss");
                        return;
                    case 1:
                        // Four rift zones step out along aim at 85, 143, 201 and 259 units,
                        // growing and arriving later. Points that aren't walkable are skipped
                        // rather than moved.
                        for (int i = 0; i < 4; i++)
                        {
                            Vector2 p = at + aim * (85 + i * 58);
                            if (g.world.Walkable(p))
                                g.Zone(p, 58 + i * 7, chaosDamage * 0.22f, 0.12f + i * 0.11f, 1.15f, true, "rift");
                        }
                        return;
                    case 2:
                        // The boss charges for 0.6 seconds while a rift is left at its starting
                        // point.
                        Charge(aim, 0.6f);
                        g.Zone(at, 66f, chaosDamage * 0.3f, 0.25f, 1.1f, true, "rift");
                        return;
                    default:
                        // 3 + phase meteors ring targetPoint 155 units out, with staggered delays;
                        // for example, phase 2 gives five meteors 72 degrees apart. A central rift
                        // follows on a 1.8-second delay.
                        for (int i = 0; i < 3 + phase; i++)
                        {
                            Vector2 p = targetPoint + V.FromAngle(i * Mathf.PI * 2f / (3 + phase)) * 155f;
                            if (g.world.Walkable(p))
                                g.Zone(p, 68f, chaosDamage * 0.65f, 0.9f + i * 0.13f, 0.3f, true, "meteor");
                        }
                        g.Zone(targetPoint, 78f, chaosDamage * 0.45f, 1.8f, 1f, true, "rift");
                        return;
                }
            }
            if (finaleTier == 1)
            {
                g.Burst(at + new Vector2(0f, 105f), 95f, V.Hex("a35eff"), 0.38f, 5);
                // Tier 1 uses a flat base damage with no phase scaling.
                float dragonDamage = 44f;
                switch (attackKind)
                {
                    case 0:
                        FinaleHazard.Create(this, "beam", at, aim, 470f, dragonDamage * 1.1f, 0.7f, 0.55f, V.Hex("ff8b2f"), 68f);
                        break;
                    case 1:
                        for (int i = 0; i < 5; i++)
                        {
                            Vector2 p = targetPoint + V.FromAngle(i * Mathf.PI * 2f / 5f) * 135f;
                            if (g.world.Walkable(p))
                                g.Zone(p, 62f, dragonDamage * 0.8f, 0.9f + i * 0.18f, 0.25f, true, "meteor");
                        }
                        break;
                    case 2:
                        FinaleHazard.Create(this, "scythe", at, aim, 230f, dragonDamage, 0.6f, 0.25f, V.Hex("ff8b2f"), 68f);
                        break;
                    default:
                        // The star lands on targetPoint. Its 2.2-second timer is the longest tier
                        // 1 recovery and survives Tick's 1.35-second floor; the other tier 1
                        // attacks get the floor.
                        FinaleHazard.Create(this, "star", targetPoint, aim, 165f, dragonDamage * 1.9f, 1.4f, 0.3f, V.Hex("ff8b2f"), 68f);
                        timer = 2.2f;
                        break;
                }
                g.sound.Play("boss");
                return;
            }
            // The last form reads warning, damage and recovery for attackKind from fusion_attacks;
            // defaults apply when a key is missing.
            Dictionary<string, object> attack = J.Obj(J.Arr(Rules, "fusion_attacks")[attackKind]);
            float warning = J.F(attack, "warning", 1f);
            float damage = J.F(attack, "damage", 0f);
            // The JSON recovery becomes the post-attack timer, though the one-shot helpers and
            // kind 5 overwrite it.
            timer = J.F(attack, "recovery", 1.8f);
            Color color = V.Hex("ff5b2b");
            // Kinds 2, 7 and 8 are the one-shot moves, handled by dedicated helpers. Kind 6, and
            // any index not listed, takes the fracture default.
            switch (attackKind)
            {
                case 0:
                    FinaleHazard.Create(this, "beam", at, aim, 620f, damage, warning, 0.5f, color, 68f);
                    // From fusion phase 2, the main beam gains two weaker side beams 220 units to
                    // either side, each arriving 0.6 seconds later.
                    if (fusionPhase >= 2)
                        foreach (int side in new int[] { -1, 1 })
                            FinaleHazard.Create(this, "beam", at + V.Orthogonal(aim) * side * 220f, aim, 550f,
                                damage * 0.8f, warning + 0.6f, 0.4f, color, 48f);
                    break;
                case 1:
                    FinaleHazard.Create(this, "ring", at, aim, 390f, damage, warning, 1.55f, color, 32f);
                    break;
                case 2:
                    SectorPurge022(at, warning);
                    break;
                case 7:
                    ExecutionLock022(warning);
                    break;
                case 8:
                    TotalDeletion022(at, warning);
                    break;
                case 3:
                    // Two parallel beams start 330 units behind targetPoint and run 660 units, so
                    // each lane is centred on the target's line, offset 170 units to either side.
                    foreach (int side in new int[] { -1, 1 })
                        FinaleHazard.Create(this, "beam", targetPoint + V.Orthogonal(aim) * side * 170f - aim * 330f, aim, 660f,
                            damage, warning, 0.45f, color, 48f);
                    if (fusionPhase >= 2)
                        FinaleHazard.Create(this, "beam", targetPoint - V.Orthogonal(aim) * 330f, V.Orthogonal(aim), 660f,
                            damage * 0.8f, warning + 1.1f, 0.4f, color, 40f);
                    break;
                case 4:
                    // A central star lands on the target, plus smaller flanking stars 290 units to
                    // each side; the flanks appear only where walkable and arrive 0.55 seconds
                    // later.
                    FinaleHazard.Create(this, "star", targetPoint, aim, 135f, damage, warning, 0.3f, color, 68f);
                    foreach (int side in new int[] { -1, 1 })
                    {
                        Vector2 flank = targetPoint + V.Orthogonal(aim) * side * 290f;
                        if (g.world.Walkable(flank))
                            FinaleHazard.Create(this, "star", flank, aim, 90f, damage * 0.65f, warning + 0.55f, 0.3f, color, 68f);
                    }
                    break;
                case 5:
                    // Two scythes at -0.65 and +0.85 radians from aim, the second 0.85 seconds
                    // after the first. The fixed 2-second timer replaces the JSON recovery.
                    FinaleHazard.Create(this, "scythe", at, V.Rotated(aim, -0.65f), 250f, damage, warning, 0.2f, color, 68f);
                    FinaleHazard.Create(this, "scythe", at, V.Rotated(aim, 0.85f), 250f, damage, warning + 0.85f, 0.2f, color, 68f);
                    timer = 2f;
                    break;
                default:
                    for (int i = 0; i < 3; i++)
                    {
                        // Three fractures 120 degrees apart, rotated to aim and placed 210 units
                        // from the target, each lingering 4 seconds. Non-walkable points are
                        // skipped.
                        Vector2 p = targetPoint + V.FromAngle(i * Mathf.PI * 2f / 3f + V.Angle(aim)) * 210f;
                        if (g.world.Walkable(p))
                            FinaleHazard.Create(this, "fracture", p, aim, 76f, damage, warning, 4f, color, 68f);
                    }
                    break;
            }
            // Two bursts follow every fusion attack, including the one-shots, sized by the tier 2
            // effect ratio.
            g.Burst(at + new Vector2(0f, 110f * FinaleVfxRatio964(finaleTier)), 90f * FinaleVfxRatio964(finaleTier), V.Hex("ff6a24"), 0.4f, 5);
            g.Burst(at + new Vector2(0f, 110f * FinaleVfxRatio964(finaleTier)), 52f * FinaleVfxRatio964(finaleTier), V.Hex("b45cff"), 0.26f, 4);
        }

        // One-shot moves.
        public static bool IsOneShotMove022(int kind)
        { return kind == 2 || kind == 7 || kind == 8; }
        // Easy gets a longer warning; the path and blast geometry are unchanged.
        private static float OneShotWarning022(float authored) { return authored * (Prefs.difficulty < 1 ? 1.25f : 1f); }
        /// <summary>
        /// Overrides the recovery so the boss stands for the whole warning plus 1.8 seconds,
        /// showing the roar clip during the warning. Tick's 0.8-second floor does not shorten it.
        /// </summary>
        private void ChannelOneShot022(float warning)
        {
            timer = warning + 1.8f; finaleRoar = warning; velocity = Vector2.zero;
        }
        /// <summary>
        /// Aims the sweep from the boss towards the hero, or along attackFacing when the hero
        /// stands within 1 unit, then picks a sweep direction.
        /// </summary>
        private void SectorPurge022(Vector2 at, float warning)
        {
            // Easy (difficulty 0) stretches the one-shot warning by 1.25, so 2.0 becomes 2.5;
            // other difficulties keep the authored value.
            warning = OneShotWarning022(warning);
            Vector2 offset = game.hero.Position - at;
            float angle = offset.sqrMagnitude > 1f ? V.Angle(offset) : V.Angle(attackFacing);
            // The sweep alternates its direction each time it is used.
            float rotationSign = purgeCount022 % 2 == 0 ? 1f : -1f; purgeCount022++;
            // The default direction is a quarter turn to the current side. The loop below prefers
            // the first candidate, tried as ±0.5, ±0.33, ±0.67 and then 1 half-turn, whose points
            // at 200 and 340 units are both walkable.
            Vector2 to = V.FromAngle(angle + rotationSign * Mathf.PI * 0.5f);
            foreach (float fraction in new float[] { .5f, -.5f, .33f, -.33f, .67f, -.67f, 1f })
            {
                Vector2 c = V.FromAngle(angle + rotationSign * fraction * Mathf.PI);
                if (game.world.Walkable(at + c * 200f) && game.world.Walkable(at + c * 340f)) { to = c; break; }
            }
            // The purge spans 1400 units and is passed 40 through MakeOneShot022 in fusion phase
            // 3, otherwise 48.
            FinaleHazard.Create(this, "purge", at, to, 1400f, 1f, warning, 0.35f,
                V.Hex("ff3b2b"), 68f).MakeOneShot022(fusionPhase >= 3 ? 40f : 48f);
            ChannelOneShot022(warning);
        }
        /// <summary>
        /// Places the lock on the hero's current position and keeps it tracking for the warning
        /// minus 1.1 seconds, never less than 0.6; for example, a warning of 2.5 tracks for 1.4
        /// seconds.
        /// </summary>
        private void ExecutionLock022(float warning)
        {
            warning = OneShotWarning022(warning);
            var h = FinaleHazard.Create(this, "lock", game.hero.Position, Vector2.right,
                105f, 1f, warning, 0.3f, V.Hex("ff3b2b"), 68f);
            h.MakeOneShot022(0f); h.TrackHero022(Mathf.Max(0.6f, warning - 1.1f)); ChannelOneShot022(warning);
        }
        /// <summary>
        /// Casts a 3200-unit deletion from the boss. Inside the realm footprint, cover comes from
        /// the world's cover points and monolith centres; otherwise two fallback havens are used.
        /// </summary>
        private void TotalDeletion022(Vector2 at, float warning)
        {
            warning = OneShotWarning022(warning);
            var hazard = FinaleHazard.Create(this, "deletion", at, attackFacing, 3200f, 1f, warning, 0.45f,
                V.Hex("ff2a1f"), 68f);
            hazard.MakeOneShot022(0f);
            List<Vector2> cover = game.world.RealmCoverPoints022(at);
            if (cover.Count > 0)
                hazard.SetCover022(cover, game.world.RealmMonolithCentres022);
            else
            {
                // Outside the authored realm footprint fall back to the two nearest accessible
                // flanking points known at release.
                List<Vector2> havens = new List<Vector2>();
                // The havens sit 250 units from the hero, at right angles to the boss-to-hero
                // direction, snapped to walkable ground. When the hero stands on the boss,
                // straight down is used as the direction to avoid a zero vector.
                Vector2 offset = game.hero.Position - at;
                if (offset.sqrMagnitude < 1f) offset = Vector2.down;
                foreach (float fraction in new float[] { .5f, -.5f })
                    havens.Add(game.world.NearestWalkable(game.hero.Position + V.Rotated(offset.normalized,
                        fraction * Mathf.PI) * 250f, 20f));
                // Havens are passed with a radius of 95.
                hazard.SetHavens022(havens, 95f);
            }
            ChannelOneShot022(warning);
        }
        /// <summary>
        /// Ends the channel when a one-shot resolves. It does nothing once the boss is dead or
        /// mid-transition; otherwise it cuts the roar and guarantees at least 1.8 seconds of
        /// exhausted rest.
        /// </summary>
        internal void OneShotFired022()
        {
            if (dead || finaleNext >= 0) return; finaleRoar = 0f;
            finaleRest = Mathf.Max(finaleRest, 1.8f); game.ImpactShake(.45f);
            game.FinaleNotice("HOST OVERLOADED / STRIKE NOW", true);
        }
        /// <summary>
        /// Moves the boss and the transition anchor together, along with the preview sprite's
        /// position and draw order, so a later CompleteTransition lands at the new spot.
        /// </summary>
        internal void RelocateFinale022(Vector2 at)
        {
            Position = at; constructAt = at; velocity = knock = Vector2.zero;
            if (construct != null)
            { construct.transform.position = at; construct.sortingOrder = Depth.Of(at.y); }
        }

        // ------------------------------------------------ Bleed / building mechanics
        private int LiveSummons()
        {
            // Counts foes returned by game.Enemies() that carry the mutation flag, plus portals
            // still pending, so the cap also covers mutations not yet spawned.
            int live = 0;
            foreach (Foe foe in game.Enemies())
                if (foe.finaleMutation) live++;
            return live + FinaleHazard.PendingPortals;
        }
        /// <summary>
        /// Opens up to per_wave[fusionPhase - 1] portals, limited by the remaining cap; for
        /// example, per_wave 3 with cap 6 and 5 live gives 1. A zero or negative amount opens none.
        /// </summary>
        private void SummonWave(float delay)
        {
            Dictionary<string, object> rules = J.Obj(Rules, "summons");
            int amount = Mathf.Min(J.I(J.Arr(rules, "per_wave")[fusionPhase - 1], 0), J.I(rules, "cap", 6) - LiveSummons());
            List<string> pool = J.Strings(J.Arr(rules, "pools")[fusionPhase - 1]);
            List<Vector2> chosen = new List<Vector2>();
            for (int i = 0; i < amount; i++)
                // Exhaust at most one 16-spoke angle ring per portal.
                for (int sp = 0; sp < 16; sp++)
                {
                    // Each portal starts five spokes further round, so portal 1 starts at 112.5
                    // degrees. Candidates 330 units out are rejected if within 180 of the hero,
                    // within 150 of the boss, out of the boss's sight, or within 95 of another
                    // chosen portal. If all 16 fail, that portal is dropped.
                    Vector2 p = game.world.NearestWalkable(Position + V.FromAngle((i * 5 + sp) * Mathf.PI * 2f / 16f) * 330f, 0);
                    if (Vector2.Distance(p, game.hero.Position) < 180f || Vector2.Distance(p, Position) < 150f || !game.world.ClearSight(Position, p)) continue;
                    bool extra = true; foreach (Vector2 other in chosen) if (Vector2.Distance(other, p) < 95f) extra = false;
                    if (!extra) continue;
                    // The pool entry rotates with i + summonCount, so later waves start further
                    // through the pool.
                    FinaleHazard.Create(this, "portal", p, Vector2.right, 45f, 0f, delay, 0.2f, V.Hex("b45cff"), 68f).summonKind = pool[(i + summonCount) % pool.Count];
                    chosen.Add(p); break;
                }
        }
        public void SpawnMutation(string mutation, Vector2 at)
        {
            // Refused once the boss is dead, mid-transition, or the hero is dead. Stats are scaled
            // by the summons rules; for example, 200 health with the default 1.25 becomes 250. A
            // 1-second Recover gives a pause before the mutation acts.
            if (dead || finaleNext >= 0 || game.hero.dead) return;
            Dictionary<string, object> rules = J.Obj(Rules, "summons");
            Foe foe = game.SpawnEnemy(mutation, at, false);
            foe.finaleMutation = true; foe.displayName = "BLEED MUTATION / " + foe.displayName;
            foe.maxHp *= J.F(rules, "health_multiplier", 1.25f); foe.hp = foe.maxHp;
            foe.moveSpeed *= J.F(rules, "speed_multiplier", 1.08f); foe.tint = new Color(1f, .7f, 1f);
            foe.state = FoeState.Recover; foe.timer = 1f; summonCount++;
            game.Burst(at + new Vector2(0f, 35f), 85f, V.Hex("b45cff"), .6f, 5);
        }
        public void MutationDied(Foe foe)
        {
            if (dead) return;
            // Counts the kill and leaves a fracture hazard where the mutation fell; every third
            // kill also drops health.
            mutationKills++;
            FinaleHazard.Create(this, "fracture", foe.Position, Vector2.right, 58f, 24f, 1.25f, 1.15f, V.Hex("ff5b2b"), 68f);
            if (mutationKills % 3 == 0) game.Drop(foe.Position, "health");
        }
        private void IdentityCollapse()
        {
            // Resets the count and spawns three relays 120 degrees apart, 280 units out. A relay
            // that would land within 100 of the hero is moved 130 units down on y and snapped
            // again. Each gets 480 health, invincible set to 1 and a tint.
            identityNodes = 0;
            for (int i = 0; i < 3; i++)
            {
                Vector2 p = game.world.NearestWalkable(Position + V.FromAngle(i * Mathf.PI * 2f / 3) * 280f, 0);
                if (Vector2.Distance(p, game.hero.Position) < 100f) p = game.world.NearestWalkable(p + new Vector2(0, -130), 0);
                Foe node = game.SpawnEnemy("signal_relay", p, false); node.identityNode = true;
                node.displayName = "EXPOSED IDENTITY NODE / BREAK THE LINK"; node.maxHp = 480f; node.hp = 480f;
                node.invincible = 1f; node.tint = new Color(1f, .6f, 1f); identityNodes++;
            }
        }
        public void IdentityNodeDied()
        {
            // Each node costs the boss 2.5% of maxHp (for example 90 of 3600) but never drops it
            // below 1, and gives the hero 15 resource, up to 100. When the last node dies the boss
            // rests 3.5 seconds with stamina at 0, so unless its next attack costs nothing, that
            // attempt also ends in Exhausted.
            identityNodes = Mathf.Max(0, identityNodes - 1);
            hp = Mathf.Max(1f, hp - maxHp * .025f);
            game.hero.resource = Mathf.Min(100f, game.hero.resource + 15f);
            game.FinaleNotice($"IDENTITY LINK SEVERED / {identityNodes} REMAIN", false);
            if (identityNodes == 0)
            {
                stamina = 0f; state = FoeState.Recover; timer = 3.5f; finaleRest = timer;
                attackAnim = 0f; telegraph = 0f; game.FinaleNotice("HOST DISCONNECTED / STRIKE NOW", true);
            }
        }

        // ------------------------------------------------ Codebreaker support mechanic
        public int RoboticFighterCount => roboticFighters.FindAll(f => f != null && !f.dead).Count;

        /// <summary>
        /// Runs only for a living codebreaker boss. When deploymentWait runs out, each marked pad
        /// becomes a fighter until four are alive, and leftover pads are discarded. A new wave is
        /// queued when the clock expires and nothing is waiting: two fighters in phase 1, three
        /// after.
        /// </summary>
        private void TickCodebreaker(float dt)
        {
            if (kind != "codebreaker" || !boss || dead) return;
            roboticFighters.RemoveAll(f => f == null || f.dead);
            if (deploymentWait > 0f)
            {
                deploymentWait -= dt;
                if (deploymentWait <= 0f)
                {
                    foreach (Vector2 pad in reinforcementPads)
                    {
                        if (roboticFighters.Count >= 4) break;
                        Foe fighter = game.SpawnEnemy("patchwork_fighter", pad, false);
                        roboticFighters.Add(fighter);
                        game.Burst(fighter.Center, 58f, V.Hex("79f0d7"), 0.4f, 3);
                    }
                    reinforcementPads.Clear();
                }
            }
            reinforcementClock -= dt;
            if (reinforcementClock <= 0f && deploymentWait <= 0f) QueueRoboticFighters(phase == 1 ? 2 : 3);
        }

        /// <summary>
        /// The clock is reset before the early return, so a skipped attempt still waits the full
        /// interval. The pad count is limited to free slots; for example, three live fighters and a
        /// request for 3 give one pad.
        /// </summary>
        private void QueueRoboticFighters(int count)
        {
            roboticFighters.RemoveAll(f => f == null || f.dead);
            reinforcementClock = phase == 3 ? 16 : 22;
            if (deploymentWait > 0f || roboticFighters.Count >= 4) return;
            reinforcementPads.Clear();
            for (int i = 0; i < Mathf.Min(count, 4 - roboticFighters.Count); i++)
            {
                // Directions split the circle by the requested count and rotate 0.7 radians per
                // attack, so waves appear in different places.
                Vector2 direction = V.FromAngle(attacks * 0.7f + i * Mathf.PI * 2f / count);
                bool found = TryReinforcementPad(Position + direction * 210f, 140f, out Vector2 pad);
                // Fallbacks: first a spot behind the boss at 160 plus 65 per pad, then up to 24
                // rotated tries.
                if (!found) found = TryReinforcementPad(Position - attackFacing * (160 + i * 65), 100f, out pad);
                for (int tries = 0; !found && tries < 24; tries++)
                {
                    // tries / 3 + 1 runs from 1 for tries 0-2 to 8 for tries 21-23, turning 45 to
                    // 360 degrees, while distances cycle through 210, 160 and 260.
                    float turn = (tries / 3 + 1) * Mathf.PI / 4f;
                    float distance = tries % 3 == 0 ? 210 : tries % 3 == 1 ? 160 : 260;
                    found = TryReinforcementPad(Position + V.Rotated(direction, turn) * distance, 100f, out pad);
                }
                if (found)
                {
                    reinforcementPads.Add(pad);
                    game.Burst(pad, 65f, V.Hex("79f0d7"), 1.4f, 5);
                }
            }
            // With no pad found, the next attempt comes after 3 seconds instead of the full
            // interval; otherwise fighters appear after a 1.4-second warning.
            if (reinforcementPads.Count == 0) { reinforcementClock = 3f; return; }
            deploymentWait = 1.4f;
            game.Toast("CODEBREAKER • Patchwork fighters deploying");
        }

        /// <summary>
        /// Rejects the request when the world finds no accessible point near it, when the point is
        /// within heroGap of the hero, or when it is within 40 units of a pad already chosen this
        /// wave.
        /// </summary>
        private bool TryReinforcementPad(Vector2 requested, float heroGap, out Vector2 pad)
        {
            if (!game.world.TryNearestAccessible(requested, Position, 16f, out pad, 128f, true)) return false;
            if (Vector2.Distance(pad, game.hero.Position) < heroGap) return false;
            foreach (Vector2 other in reinforcementPads)
                if (Vector2.Distance(other, pad) < 40f) return false;
            return true;
        }

        /// <summary>
        /// Damage grows 12% per phase above 1; attackKind 0 to 4 comes from attacks % 5.
        /// </summary>
        private void CodebreakerAttack(Vector2 at, Vector2 aim)
        {
            float damage = profile.damage * (1f + (phase - 1) * 0.12f);
            Vector2 side = V.Orthogonal(aim);
            switch (attackKind)
            {
                case 0:
                    // 4 + phase slams march forward every 70 units, with delays 0.16 seconds
                    // apart.
                    for (int i = 0; i < 4 + phase; i++)
                        game.Zone(at + aim * (70 + i * 70), 57f, damage, 0.45f + i * 0.16f, 0.2f, true, "slam");
                    break;
                case 1:
                    // Fires 2 × phase + 1 shots 0.24 radians apart (five in phase 2) and raises a
                    // frontal block for 0.65 seconds alongside a nova.
                    for (int i = -phase; i <= phase; i++)
                        game.Shoot(game.world.Sweep(at, at + aim * 24f, 0f), V.Rotated(aim, i * 0.24f), damage * 0.7f, true, 0, false, kind);
                    blockTime = 0.65f;
                    game.Zone(at, 125f, damage, 0.8f, 0.2f, true, "nova");
                    break;
                case 2:
                    Charge(aim, 0.55f);
                    if (phase > 1) game.Zone(at, 85f, damage * 0.75f, 1.1f, 0.35f, true, "rift");
                    break;
                case 3:
                    game.Zone(targetPoint, 95f, damage, 1.1f, 0.35f, true, "rift");
                    if (phase > 1)
                        foreach (int s in new int[] { -1, 1 })
                            game.Zone(targetPoint + side * s * 160f, 65f, damage * 0.8f, 1.4f, 0.35f, true, "rift");
                    break;
                default:
                    game.Zone(at, 185f, damage * 1.15f, 1.15f, 0.2f, true, "nova");
                    if (phase > 1)
                        for (int i = 0; i < 4; i++)
                            game.Zone(at + V.FromAngle(i * Mathf.PI * 0.5f + attacks * 0.3f) * 275f, 65f, damage * 0.8f, 1.65f, 0.25f, true, "nova");
                    break;
            }
        }

        /// <summary>
        /// Kinds whose library sprite scale is replaced by 1 in Setup; later branches there can
        /// still override it, as they do for carnage.
        /// </summary>
        private static readonly HashSet<string> GatewayKinds = new HashSet<string> {
            "broadcast_drone", "forge_crawler", "purge_hound", "reality_shard",
            "purge_marshal", "build_overseer", "architect", "carnage",
            "signal_relay" };
        /// <summary>
        /// Rank values used by MakeElite and RankColor. Normal is 0, so a foe never made elite
        /// keeps the plain outline colour.
        /// </summary>
        public const int Normal = 0, Champion = 1, Rare = 2, Minion = 3;
        public int rank = Normal;
        /// <summary>
        /// How many BossBar.PotionMarks thresholds this boss has passed; it is also the index of
        /// the next threshold.
        /// </summary>
        public int potionMarks = 0;
        /// <summary>
        /// Mark count, cleared whenever markTime runs out in Tick.
        /// </summary>
        public int marks;
        public float markTime;
        /// <summary>
        /// While positive, non-boss foes navigate to lurePos instead of the hero.
        /// </summary>
        public float lureTime;
        public float frostMeter;
        public float frostGuard;
        public Vector2 lurePos;
        public bool wildfireSpread;

        // ------------------------------------------------ movement and attacks
        public bool Ranged => kind == "fox_mage" || profile.ranged;
        /// <summary>
        /// Charging lasts while chargeTime is positive; Tick drives the movement.
        /// </summary>
        public bool Charging => chargeTime > 0f;
        /// <summary>
        /// Hit radius is separate from the movement radius set in Setup (30, 24 or 16).
        /// </summary>
        public float HitRadius => kind == "patchwork_titan" ? 48 : kind == "carnage" ? 35 : 26;

        /// <summary>
        /// Order matters: profile stats come first, then visuals, then the finale and mini-boss
        /// configuration that read or replace those stats. The position is snapped last, using the
        /// final radius.
        /// </summary>
        public void Setup(Game g, string foeKind, bool isBoss, int foeLevel)
        {
            game = g;
            kind = foeKind;
            // Mini-bosses count as bosses even when not spawned as one.
            boss = isBoss || GameData.IsMiniBoss(foeKind);
            level = foeLevel;
            HostileVfx.Prewarm();
            seed = Random.Range(0, 1000);
            profile = GameData.Profile(kind);
            maxHp = profile.hp;
            moveSpeed = profile.speed;
            armor = profile.armor;
            // A bear spawned as boss gets fixed health and speed, and in stage 0 a special sprite
            // and name below.
            if (isBoss && kind == "bear") { maxHp = 1300f; moveSpeed = 100f; }
            hp = maxHp;
            // Staggers the first attack by 0 to 0.42 seconds.
            timer = seed % 7 * 0.07f;
            radius = kind == "patchwork_titan" ? 30 : kind == "carnage" ? 24 : 16;
            shadowSize = kind == "patchwork_titan" ? 185 : 65;
            moveSpeedForAnim = moveSpeed;
            displayName = profile.name;
            if (isBoss && kind == "bear") displayName = "ASHEN WARDEN";
            tint = profile.color;
            string sprite = profile.sprite;
            if (isBoss && kind == "bear" && g.stage == 0)
            {
                sprite = "sam_warden69";
                displayName = "SAM / THE ASHEN WARDEN";
            }
            // The final scale is the chosen sprite scale times fit. For example, carnage gives
            // 1.4598691 × 1.07, about 1.562, and an ordinary boss gets 1.65 × its library scale ×
            // 1.1.
            float spriteScale = SpriteLibrary.Get(sprite).scale;
            if (sprite == "operative" || sprite == "courier" || sprite == "ritualist" || GatewayKinds.Contains(kind))
                spriteScale = 1f;
            float fit = 1.1f;
            if (kind == "patchwork_titan") { spriteScale = 1.85f; fit = 1.07f; }
            else if (kind == "codebreaker") fit = 1f;
            else if (kind == "carnage") { spriteScale = 1.4598691f; fit = 1.07f; }
            else if (GameData.IsMiniBoss(kind)) spriteScale = 1.35f;
            else if (sprite == "sam_warden69") spriteScale = 1f;
            else if (boss) spriteScale *= 1.65f;
            SetupVisuals(sprite, spriteScale * fit);
            BindEnemyWalk015(sprite);
            UpdateAnimation(0f);
            if (IsFinale) ConfigureFinale();
            if (GameData.IsMiniBoss(kind)) SetupMiniBoss();
            // Boss rim glow is set through a property block, so the shared material isn't changed.
            if (boss)
            {
                glowStrength = 1.15f;
                MaterialPropertyBlock block = new MaterialPropertyBlock();
                body.GetPropertyBlock(block);
                block.SetFloat("_RimBoost", 1.2f);
                body.SetPropertyBlock(block);
            }
            // The warning renderer is created disabled, and UpdateWarning keeps it disabled while
            // drawing telegraphs through hostileWarn instead.
            warning = Art.Renderer(transform, "Warning", Art.Tile(0), Art.AdditiveMat, -30960);
            warning.enabled = false;
            Position = game.world.NearestWalkable(Position, radius);
        }

        protected override Color BodyColor => tint;

        /// <summary>
        /// Each frame runs one branch and ends through Finish (the training dummy updates its
        /// animation directly). Early exits come in this order: dummy, finale transition,
        /// mini-boss, frost stun, dead hero, charge, stranded, stagger, Attack, Recover; after
        /// those the foe chases and may commit.
        /// </summary>
        public void Tick(float dt)
        {
            // A training dummy still runs actor updates but never moves and has its knockback
            // cleared.
            if (trainingDummy)
            {
                TickActor(dt);
                velocity = Vector2.zero;
                recoil = knock = Vector2.zero;
                UpdateAnimation(dt);
                return;
            }
            TickActor(dt);
            TrackTravel(Vector2.zero, dt);
            // During a finale transition nothing else runs: no affixes, timers or AI.
            if (IsFinale && TickFinale(dt))
            {
                velocity = Vector2.zero;
                Finish(dt);
                return;
            }
            // Affixes and status timers tick before the stun and stagger checks, so elite affixes
            // keep firing while the foe is frozen or staggered.
            TickAffixes(dt);
            lureTime = Mathf.Max(0f, lureTime - dt);
            frostGuard = Mathf.Max(0f, frostGuard - dt);
            markTime = Mathf.Max(0f, markTime - dt);
            if (markTime <= 0f) marks = 0;
            UpdateOutline();
            repositionTime = Mathf.Max(0f, repositionTime - dt);
            chill = Mathf.Max(0f, chill - dt);
            Hero hero = game.hero;
            // A loaded mini-boss definition hands control to TickMiniBoss while the hero lives;
            // otherwise the boss stands still.
            if (miniDef != null && !dead)
            {
                if (hero == null || hero.dead) velocity = Vector2.zero;
                else TickMiniBoss(dt);
                Finish(dt);
                return;
            }
            // Non-bosses hit by frost lose a pending attack and recover for 0.45 seconds. Bosses
            // stay in Attack, and because timer only counts down later in Tick, their windup
            // pauses until the stun ends.
            if (frostStun > 0f)
            {
                frostStun = Mathf.Max(0f, frostStun - dt);
                velocity = Vector2.zero;
                if (!boss && state == FoeState.Attack)
                {
                    state = FoeState.Recover;
                    timer = 0.45f;
                    attackAnim = 0f;
                    telegraph = 0f;
                }
                Finish(dt);
                return;
            }
            if (hero == null || hero.dead)
            {
                velocity = Vector2.zero;
                Finish(dt);
                return;
            }
            if (chargeTime > 0f)
            {
                chargeTime -= dt;
                // Charges move at a fixed 420 units per second and hit at most once, within 65
                // units and with clear sight, for profile damage.
                velocity = chargeDirection * 420f;
                HostileVfx.Rush(this, chargeDirection, new Color(1f, 0.42f, 0.2f), body);
                Step(dt);
                if (!chargeHit && Vector2.Distance(Position, hero.Position) < 65f && game.world.ClearSight(Position, hero.Position))
                {
                    chargeHit = true;
                    hero.TakeDamage(profile.damage, Position);
                    hero.knock = chargeDirection * 300f;
                    HostileVfx.Hit(hero.Center, chargeDirection, new Color(1f, 0.42f, 0.2f));
                }
                Finish(dt);
                return;
            }
            Vector2 toHero = hero.Position - Position;
            float distance = toHero.magnitude;
            // A non-boss beyond 1100 units waits. After 4 seconds of that during an encounter, it
            // is relocated only if it cannot reach the objective from where it stands, and the
            // counter restarts either way.
            if (distance > 1100f && !boss)
            {
                stranded += dt;
                if (stranded > 4f && game.encounterActive)
                {
                    if (!game.world.Reachable(Position, game.ObjectivePosition())) RecoverDisconnectedSpawn();
                    stranded = 0f;
                }
                velocity = Vector2.zero;
                Finish(dt);
                return;
            }
            stranded = 0f;
            // Facing tracks the hero except during an attack or its animation, keeping the attack
            // aimed where it was committed.
            if (state != FoeState.Attack && attackAnim <= 0f && distance > 0.01f) facing = toHero / distance;
            timer -= dt;
            blockTime = Mathf.Max(0f, blockTime - dt);
            // While staggered, the foe drifts with knock only.
            if (stagger > 0f)
            {
                velocity = knock;
                Step(dt);
                Finish(dt);
                return;
            }
            // The finale's first form uses CheckPhase; later forms use their own tier and fusion
            // logic.
            if (boss && (!IsFinale || finaleTier <= 0)) CheckPhase();
            TickCodebreaker(dt);
            if (state == FoeState.Attack)
            {
                // Slows to a stop at 12 × moveSpeed per second, for example 1260 for speed 105.
                velocity = Vector2.MoveTowards(velocity, Vector2.zero, moveSpeed * 12f * dt);
                Step(dt);
                telegraph = Mathf.Max(0f, telegraph - dt);
                if (timer <= 0f)
                {
                    timer = 0f;
                    PerformAttack();
                    state = FoeState.Recover;
                    // Recovery after the attack: finale timers take a floor, bosses wait 1.1 /
                    // phase (0.37 in phase 3), and others wait 0.85 plus up to 0.24 by seed.
                    // Codebreaker and mini-boss values then replace these.
                    if (IsFinale)
                        timer = finaleTier == 2 ? Mathf.Max(timer, 0.8f) : Mathf.Max(timer, 1.35f);
                    else
                        timer = boss ? 1.1f / phase : 0.85f + seed % 4 * 0.08f;
                    if (kind == "codebreaker") timer = Mathf.Max(0.6f, 1.05f - (phase - 1) * 0.2f);
                    if (GameData.IsMiniBoss(kind)) timer = 0.75f;
                    // Ranged non-bosses also wait 0.45 seconds past the recovery before they may
                    // commit again, through the repositionTime check in the reach test.
                    if (Ranged && !boss) repositionTime = timer + 0.45f;
                }
                Finish(dt);
                return;
            }
            if (state == FoeState.Recover)
            {
                velocity = Vector2.zero;
                if (timer <= 0f) state = FoeState.Chase;
                Finish(dt);
                return;
            }
            state = FoeState.Chase;
            float reach = profile.reach;
            // Reach overrides: a bear boss uses 250, and finale forms after the first use 380.
            if (boss && kind == "bear") reach = 250f;
            if (IsFinale && finaleTier > 0) reach = 380f;
            // Commits only within reach, with timer and repositionTime both finished, a
            // non-negative speed, and both CanCommit and the hero's signature check allowing it.
            if (distance < reach && timer <= 0f && repositionTime <= 0f && moveSpeed >= 0f &&
                game.CanCommit(this) && !hero.SignatureHoldsAttack(this))
            {
                state = FoeState.Attack;
                attacks++;
                // attacks is incremented first, so the first ordinary attack is kind 1; a
                // codebreaker, for example, cycles 1, 2, 3, 4, 0.
                attackKind = attacks % (kind == "codebreaker" ? 5 : GameData.IsMiniBoss(kind) ? 4 : 3);
                targetPoint = hero.Position;
                timer = profile.windup;
                if (kind == "codebreaker") timer = Mathf.Max(0.65f, timer - (phase - 1) * 0.06f);
                if (boss && (kind == "bear" || kind == "patchwork_titan")) timer = 0.9f;
                // When the finale is too tired, PrepareFinale has already switched to Recover, so
                // no telegraph or attack begins.
                if (IsFinale && !PrepareFinale())
                {
                    Finish(dt);
                    return;
                }
                telegraph = telegraphLength = timer;
                // The attack animation runs 0.36 seconds past the windup.
                BeginAttack((targetPoint - Position).normalized, timer + 0.36f, timer);
                game.CastEffect(Position, attackFacing, profile.sprite == "ritualist" ? "angela" : kind, timer, this);
                // Shield, shock and enforcer roles, and every third wolf attack, block from the
                // front for the windup.
                if (profile.role == "shield" || profile.role == "shock" || profile.role == "enforcer") blockTime = timer;
                if (kind == "wolf" && attacks % 3 == 0) blockTime = timer;
                Finish(dt);
                return;
            }
            if (moveSpeed <= 0f)
            {
                velocity = Vector2.zero;
                Finish(dt);
                return;
            }
            navigationTimer -= dt;
            if (navigationTimer <= 0f)
            {
                // Paths are refreshed every 0.35 to 0.6 seconds, depending on seed.
                navigationTimer = 0.35f + seed % 11 * 0.025f;
                navigationGoal = lureTime > 0f && !boss ? lurePos : Destination(hero.Position, reach);
                path = game.world.FindPath(Position, navigationGoal, false, radius);
                float heroGap = Vector2.Distance(Position, hero.Position);
                // Counts as stuck only when there is no path, no sight of the hero, the gap has
                // not closed by at least 6 units since the last refresh, and the goal is
                // unreachable; the time adds up in navigation intervals.
                bool stuck = path.Count == 0 && !game.world.ClearSight(Position, hero.Position) &&
                    heroGap > lastGap - 6f && !game.world.Reachable(Position, navigationGoal);
                unreachable = stuck ? unreachable + navigationTimer : 0f;
                lastGap = heroGap;
                if (unreachable > 5f && game.encounterActive && !boss)
                {
                    RecoverDisconnectedSpawn();
                    unreachable = 0f;
                }
            }
            Vector2 next = navigationGoal;
            if (path.Count > 0)
            {
                // Waypoints within 30 units are dropped while the following one can be reached
                // directly, and the next one is used early when within 45, so the foe cuts corners
                // without crossing walls.
                while (path.Count > 1 && Vector2.Distance(Position, path[0]) < 30f && game.world.CanTraverse(Position, path[1], radius))
                    path.RemoveAt(0);
                next = path[0];
                if (path.Count > 1 && Vector2.Distance(Position, next) < 45f && game.world.CanTraverse(Position, path[1], radius))
                    next = path[1];
            }
            Vector2 move = (next - Position).normalized;
            // Ranged foes inside reach are marked Position but still move; the next frame resets
            // them to Chase before the commit test.
            if (Ranged && distance < reach) state = FoeState.Position;
            // Within 16 units of the waypoint, only separation and knock move the foe.
            if (Vector2.Distance(next, Position) < 16f) move = Vector2.zero;
            Vector2 separation = Vector2.zero;
            foreach (Foe other in game.NearbyEnemies(Position))
            {
                if (other == this || other.dead) continue;
                Vector2 away = Position - other.Position;
                float gap = away.magnitude;
                // Neighbours closer than 55 units push apart; for example, a 35-unit gap adds 0.5
                // in the away direction. Overlaps under 1 unit are ignored, which avoids dividing
                // by zero.
                if (gap < 55f && gap > 1f) separation += away / gap * (55f - gap) / 40f;
            }
            // Steering and separation are capped at length 1 before scaling by speed; knock is
            // then added unscaled.
            velocity = V.Limit(move + separation, 1f) * moveSpeed + knock;
            // Chill slows bosses to 85% and others to 55%. A wounded fanatic below 45% health runs
            // 20% faster.
            if (chill > 0f) velocity *= boss ? 0.85f : 0.55f;
            if (profile.role == "fanatic" && hp < maxHp * 0.45f) velocity *= 1.2f;
            Step(dt);
            Finish(dt);
        }

        /// <summary>
        /// Moves through world collision using this foe's radius and records the distance actually
        /// covered.
        /// </summary>
        private void Step(float dt)
        {
            Vector2 before = Position;
            Position = game.world.Move(Position, velocity * dt, radius);
            TrackTravel(Position - before, dt);
        }

        /// <summary>
        /// Teleports a cut-off foe to an accessible point about 140 units from the objective, with
        /// bursts at both ends; if no point is found it stays put. The path is cleared and
        /// navigationTimer zeroed so it repaths immediately.
        /// </summary>
        private void RecoverDisconnectedSpawn()
        {
            Vector2 anchor = game.world.NearestWalkable(game.ObjectivePosition(), radius);
            if (!game.world.TryNearestAccessible(anchor + V.FromAngle(Random.value * Mathf.PI * 2f) * 140f, anchor, radius, out Vector2 spot, 384f, true))
                return;
            game.Burst(Position + new Vector2(0f, 50f), 60f, new Color(1f, 0.4f, 0.15f), 0.4f, 5);
            Position = spot;
            game.Burst(Position + new Vector2(0f, 50f), 60f, new Color(1f, 0.4f, 0.15f), 0.4f, 5);
            velocity = Vector2.zero;
            path.Clear();
            navigationTimer = 0f;
        }

        /// <summary>
        /// Every Tick branch ends here, so animation and telegraph stay in step with the state just
        /// set.
        /// </summary>
        private void Finish(float dt)
        {
            UpdateAnimation(dt);
            UpdateWarning();
        }

        /// <summary>
        /// Picks where to walk rather than always heading at the hero. A codebreaker boss with
        /// sight flanks 265 units out at ±0.35 radians, alternating per attack. Other bosses,
        /// immobile foes and any foe without sight head straight for the target and let pathfinding
        /// route.
        /// </summary>
        private Vector2 Destination(Vector2 target, float reach)
        {
            if (kind == "codebreaker" && boss && game.world.ClearSight(Position, target))
            {
                Vector2 away = (Position - target).normalized;
                Vector2 flank = target + V.Rotated(away, attacks % 2 == 0 ? 0.35f : -0.35f) * 265f;
                if (game.world.Walkable(flank) && game.world.ClearSight(Position, flank)) return flank;
            }
            if (boss || moveSpeed <= 0f) return target;
            if (!game.world.ClearSight(Position, target)) return target;
            float side = seed % 2 == 0 ? 1 : -1;
            if (Ranged)
            {
                // Ranged foes stand at reach × 0.72 clamped to 190..320 (reach 400 gives 288),
                // turned 0.3 radians to their seed's side. If that spot fails, they sidestep 100
                // units.
                float range = Mathf.Clamp(reach * 0.72f, 190f, 320f);
                Vector2 away = (Position - target).normalized;
                Vector2 spot = target + V.FromAngle(V.Angle(away) + side * 0.3f) * range;
                if (game.world.Walkable(spot) && game.world.ClearSight(Position, spot)) return spot;
                return target + V.Orthogonal(away) * side * 100f;
            }
            // Melee foes take one of eight slots around the target by seed, at reach × 0.72 capped
            // at 110 (reach 120 gives 86.4). An unwalkable slot falls back to the target.
            float angle = seed % 8 * Mathf.PI * 2f / 8f;
            Vector2 slot = target + V.FromAngle(angle) * Mathf.Min(reach * 0.72f, 110f);
            return game.world.Walkable(slot) ? slot : target;
        }

        /// <summary>
        /// Phases rise at 65% and 30% health and never fall, so one heavy hit can jump from 1 to 3.
        /// Each rise is announced, then helpers are spawned according to kind.
        /// </summary>
        private void CheckPhase()
        {
            int next = hp < maxHp * 0.3f ? 3 : hp < maxHp * 0.65f ? 2 : 1;
            if (next <= phase) return;
            phase = next;
            game.Toast(displayName + " • Phase " + phase);
            game.sound.Play("boss");
            // Instead of adds, the codebreaker pauses 1.2 seconds with invincible set to 1 and
            // queues phase + 1 fighters.
            if (kind == "codebreaker")
            {
                state = FoeState.Recover;
                timer = 1.2f;
                invincible = 1f;
                telegraph = 0f;
                attackAnim = 0f;
                QueueRoboticFighters(phase + 1);
                return;
            }
            string[] adds;
            switch (kind)
            {
                case "purge_marshal": adds = new string[] { "broadcast_drone", "purge_hound" }; break;
                case "build_overseer": adds = new string[] { "forge_crawler", "binding_technician" }; break;
                case "architect": adds = new string[] { "reality_shard", "broadcast_drone" }; break;
                case "carnage": adds = new string[] { "hollow_echo", "anchor_cultist" }; break;
                default: adds = null; break;
            }
            if (adds != null)
            {
                invincible = 0.8f;
                // Spawns phase adds evenly round the boss at 230 units, alternating the two kinds;
                // phase 3 gives three adds 120 degrees apart.
                for (int i = 0; i < phase; i++)
                    game.SpawnEnemy(adds[i % adds.Length], Position + V.FromAngle(i * Mathf.PI * 2f / phase) * 230f, false);
                return;
            }
            // Non-mini bosses without an adds table summon phase + 1 helpers at 90-degree steps
            // 160 units out: the first a fox_mage, the rest wolves. Every boss reaching this point
            // then leaves phase rift zones.
            if (!GameData.IsMiniBoss(kind))
                for (int i = 0; i < phase + 1; i++)
                    game.SpawnEnemy(i == 0 ? "fox_mage" : "wolf", Position + V.FromAngle(i * Mathf.PI * 2f / 4f) * 160f, false);
            for (int i = 0; i < phase; i++)
                game.Zone(Position + V.FromAngle(i * 2.1f) * 200f, 95f, 15f, 1.4f, 8f, true, "rift");
            if (kind == "patchwork_titan")
            {
                game.Zone(Position, 230f, 34f, 1.25f, 0.3f, true, "slam");
                game.ImpactShake(0.4f);
            }
        }

        /// <summary>
        /// ReplayBossReleased is called first for every attack. The finale then uses its own table,
        /// while others dispatch on profile.role, so several kinds may share one attack.
        /// </summary>
        private void PerformAttack()
        {
            game.ReplayBossReleased(this);
            if (IsFinale)
            {
                FinaleAttack();
                return;
            }
            facing = attackFacing;
            Game g = game;
            Vector2 at = Position;
            Vector2 aim = attackFacing;
            float damage = profile.damage;
            Hero hero = g.hero;
            switch (profile.role)
            {
                case "identity_echo":
                    foreach (float spread in new float[] { -0.17f, 0f, 0.17f })
                        g.Shoot(g.world.Sweep(at, at + aim * 28f, 0f), V.Rotated(aim, spread), damage, true, 0, false, "seltavik");
                    if (attacks % 3 == 0) g.Zone(targetPoint, 85f, 35f, 1.25f, 0.25f, true, "rift");
                    g.sound.Play("shot");
                    break;
                case "wolf":
                    // Wolf bites use fixed 16 damage within 105 units and a 0.25 dot cone; only
                    // kind 0 knocks back.
                    if (Vector2.Distance(at, hero.Position) < 105f &&
                        Vector2.Dot(aim, (hero.Position - at).normalized) > 0.25f && g.world.ClearSight(at, hero.Position))
                    {
                        hero.TakeDamage(16f, at);
                        if (attackKind == 0) hero.knock = aim * 240f;
                        HostileVfx.Hit(hero.Center, aim, new Color(1f, 0.75f, 0.5f));
                    }
                    HostileVfx.Swing(at, aim, 105f, new Color(1f, 0.75f, 0.5f), 44f);
                    g.Burst(at + aim * 45f + new Vector2(0f, 40f), 65f, new Color(1f, 0.75f, 0.5f), 0.26f, 10, V.Angle(aim));
                    break;
                case "gamer":
                    if (attackKind == 0)
                    {
                        g.Zone(at, 112f, damage * 1.3f, 0.55f, 0.25f, true, "nova");
                        g.Burst(at + new Vector2(0f, 55f), 90f, V.Hex("ff3a5c"), 0.5f, 5);
                        break;
                    }
                    if (Vector2.Distance(at, hero.Position) < 108f &&
                        Vector2.Dot(aim, (hero.Position - at).normalized) > 0.2f && g.world.ClearSight(at, hero.Position))
                    {
                        hero.TakeDamage(damage, at);
                        HostileVfx.Hit(hero.Center, aim, V.Hex("ff3a5c"));
                    }
                    HostileVfx.Swing(at, aim, 108f, V.Hex("ff3a5c"), 44f);
                    g.Burst(at + aim * 48f + new Vector2(0f, 45f), 70f, V.Hex("ff3a5c"), 0.3f, 10, V.Angle(aim));
                    break;
                case "enforcer":
                    if (attackKind == 0)
                    {
                        // An enforcer's nova grants non-boss allies within 220 units at least 0.8
                        // seconds of block.
                        g.Zone(at, 150f, damage * 0.9f, 0.6f, 0.25f, true, "nova");
                        foreach (Foe ally in g.Enemies())
                            if (ally != this && !ally.boss && Vector2.Distance(ally.Position, at) < 220f)
                                ally.blockTime = Mathf.Max(ally.blockTime, 0.8f);
                        g.Burst(at + new Vector2(0f, 55f), 140f, V.Hex("ff2a3a"), 0.6f, 4);
                        break;
                    }
                    if (Vector2.Distance(at, hero.Position) < 122f &&
                        Vector2.Dot(aim, (hero.Position - at).normalized) > 0.35f && g.world.ClearSight(at, hero.Position))
                    {
                        hero.TakeDamage(damage, at);
                        hero.knock = aim * 190f;
                        HostileVfx.Hit(hero.Center, aim, V.Hex("ff3a3a"));
                    }
                    HostileVfx.Swing(at, aim, 122f, V.Hex("ff3a3a"), 44f);
                    g.Burst(at + aim * 52f + new Vector2(0f, 45f), 75f, V.Hex("ff3a3a"), 0.32f, 10, V.Angle(aim));
                    break;
                case "trooper":
                    if (attackKind == 0)
                    {
                        foreach (float spread in new float[] { -0.09f, 0f, 0.09f })
                            g.Shoot(g.world.Sweep(at, at + aim * 28f, 0f), V.Rotated(aim, spread), damage * 0.8f, true, 0, false, kind);
                    }
                    else
                    {
                        g.Shoot(g.world.Sweep(at, at + aim * 28f, 0f), aim, damage, true, 0, false, kind);
                    }
                    // Zeroing navigationTimer makes the trooper repath on its next chase frame.
                    navigationTimer = 0f;
                    break;
                case "fox":
                    // Every third fox attack is a rift at the target instead of a shot.
                    if (attacks % 3 == 0) g.Zone(targetPoint, 95f, 17f, 0.8f, 2f, true, "rift");
                    else g.Shoot(g.world.Sweep(at, at + aim * 22f, 0f), aim, 17f, true, 2, false, kind);
                    break;
                case "bear":
                    if (boss) BearBoss(at, aim);
                    else if (attackKind == 2) Charge(aim, 0.48f);
                    else g.Zone(at + aim * 50f, 120f, 28f, 0.35f, 0.2f, true, "slam");
                    break;
                case "titan":
                    if (attackKind == 0)
                        g.Zone(targetPoint, 130 + phase * 15, 30 + phase * 4, 0.35f, 0.25f, true, "slam");
                    else if (attackKind == 1)
                    {
                        Vector2 muzzle = g.world.Sweep(at, at + aim * 90f, 0f);
                        g.Burst(muzzle + new Vector2(0f, 145f), 90f, new Color(1f, 0.6f, 0.25f), 0.65f, 2, V.Angle(aim));
                        for (int i = -2; i <= 2; i++)
                            g.Shoot(muzzle, V.Rotated(aim, i * 0.2f), 20f, true, 0, false, kind);
                    }
                    else
                    {
                        for (int i = 0; i < 3; i++)
                            g.Zone(at + aim * (75 + i * 80), 70 + i * 15, 22f, 0.3f + i * 0.15f, 0.3f, true, "slam");
                    }
                    break;
                case "shock":
                case "shield":
                    if (Vector2.Distance(at, hero.Position) < 118f &&
                        Vector2.Dot(aim, (hero.Position - at).normalized) > 0.4f && g.world.ClearSight(at, hero.Position))
                    {
                        hero.TakeDamage(damage, at);
                        hero.knock = aim * 170f;
                        HostileVfx.Hit(hero.Center, aim, V.Hex("e8b78b"));
                    }
                    HostileVfx.Swing(at, aim, 118f, profile.role == "shock" ? V.Hex("7fd8ff") : V.Hex("e8b78b"), 44f);
                    g.Burst(at + aim * 48f + new Vector2(0f, 44f), 70f, V.Hex("e8b78b"), 0.35f, 10, V.Angle(aim));
                    if (profile.role == "shock" && attacks % 3 == 0)
                        g.Zone(at + aim * 70f, 78f, damage * 0.7f, 0.55f, 0.25f, true, "nova");
                    break;
                case "fanatic":
                    // Below 45% health the slam hits 20% harder and a second slam follows further
                    // out.
                    bool enraged = hp < maxHp * 0.45f;
                    g.Zone(at + aim * 65f, 110f, damage * (enraged ? 1.2f : 1f), 0.3f, 0.2f, true, "slam");
                    if (enraged) g.Zone(at + aim * 155f, 83f, damage * 0.75f, 0.8f, 0.2f, true, "slam");
                    break;
                case "rush":
                    Charge(aim, 0.45f);
                    g.Zone(at, 72f, damage * 0.5f, 0.2f, 0.2f, true, "slam");
                    break;
                case "sigils":
                    g.Zone(targetPoint, 75f, damage, 0.75f, 1.3f, true, "rift");
                    if (attacks % 2 == 0)
                        g.Zone(targetPoint + V.Orthogonal(aim) * 100f, 66f, damage * 0.7f, 1.15f, 0.7f, true, "rift");
                    break;
                case "spread":
                    foreach (float spread in new float[] { -0.24f, 0f, 0.24f })
                        g.Shoot(g.world.Sweep(at, at + aim * 26f, 0f), V.Rotated(aim, spread), damage, true, 0, false, kind);
                    break;
                case "skirmish":
                    g.Shoot(g.world.Sweep(at, at + aim * 30f, 0f), aim, damage, true, 0, false, kind);
                    navigationTimer = 0f;
                    break;
                case "precision":
                    g.Shoot(g.world.Sweep(at, at + aim * 30f, 0f), aim, damage, true, 1, false, kind);
                    break;
                case "support":
                    // Heals the non-boss ally within 280 units with the lowest health fraction by
                    // 8% of its max, but only when that fraction is under 0.8; 50 of 100 becomes
                    // 58. With no such ally, it shoots instead.
                    Foe weakest = null;
                    float lowest = 1f;
                    foreach (Foe ally in g.Enemies())
                    {
                        if (ally == this || ally.boss || Vector2.Distance(at, ally.Position) > 280f) continue;
                        if (ally.hp / ally.maxHp < lowest) { lowest = ally.hp / ally.maxHp; weakest = ally; }
                    }
                    if (weakest != null && lowest < 0.8f)
                    {
                        weakest.hp = Mathf.Min(weakest.maxHp, weakest.hp + weakest.maxHp * 0.08f);
                        g.Burst(weakest.Position + new Vector2(0f, 48f), 80f, V.Hex("79e7bd"), 0.6f, 6);
                        break;
                    }
                    g.Shoot(g.world.Sweep(at, at + aim * 26f, 0f), aim, damage, true, 0, false, kind);
                    break;
                case "echo":
                    foreach (int side in new int[] { -1, 1 })
                    {
                        Vector2 origin = g.world.Sweep(at, at + V.Orthogonal(aim) * side * 28f, 0f);
                        g.Burst(origin + new Vector2(0f, 55f), 58f, V.Hex("b1a0ff"), 0.5f, 6);
                        g.Shoot(origin, V.Rotated(aim, side * 0.12f), damage * 0.75f, true, 0, false, kind);
                    }
                    break;
                case "anchors":
                    for (int i = 0; i < 3; i++)
                        g.Zone(targetPoint + V.FromAngle(i * Mathf.PI * 2f / 3f) * 85f, 65f, damage, 0.65f + i * 0.2f, 0.8f, true, "rift");
                    break;
                case "relay":
                    g.Zone(targetPoint, 65f, damage, 1.3f, 0.3f, true, "nova");
                    break;
                case "broadcast":
                    g.Zone(targetPoint, 85f, damage, 1f, 0.35f, true, "nova");
                    if (attacks % 3 == 0)
                        foreach (Foe ally in g.Enemies())
                            if (!ally.boss && Vector2.Distance(ally.Position, at) < 230f)
                                ally.blockTime = Mathf.Max(ally.blockTime, 0.6f);
                    break;
                case "crawler":
                    g.Zone(targetPoint, 110f, damage, 0.8f, 1.8f, true, "rift");
                    Charge(aim, 0.2f);
                    break;
                case "hound":
                    Charge(aim, 0.65f);
                    break;
                case "shard":
                    foreach (int side in new int[] { -1, 1 })
                        g.Zone(targetPoint + V.Orthogonal(aim) * side * 85f, 65f, damage, 1f + side * 0.2f, 0.3f, true, "rift");
                    break;
                case "marshal":
                    if (attackKind == 0)
                    {
                        for (int i = -2; i <= 2; i++)
                            g.Shoot(g.world.Sweep(at, at + aim * 45f, 0f), V.Rotated(aim, i * 0.17f), damage, true, 1, false, kind);
                    }
                    else if (attackKind == 1)
                    {
                        for (int i = 0; i < phase + 1; i++)
                            g.Zone(targetPoint + V.FromAngle(i * Mathf.PI * 2f / (phase + 1)) * 100f, 72f, damage, 1f + i * 0.2f, 0.3f, true, "nova");
                    }
                    else Charge(aim, 0.55f);
                    break;
                case "overseer":
                    if (attackKind == 0)
                    {
                        for (int i = 0; i < 5; i++)
                            g.Zone(at + V.FromAngle(i * Mathf.PI * 2f / 6f + V.Angle(aim)) * 190f, 70f, damage, 0.9f + i * 0.12f, 0.3f, true, "slam");
                    }
                    else if (attackKind == 1)
                    {
                        for (int i = 0; i < 3; i++)
                            g.Zone(targetPoint + V.Orthogonal(aim) * (i - 1) * 115f, 75f, damage, 1f, 0.4f, true, "rift");
                    }
                    else g.Zone(at, 135f, damage, 1.15f, 0.3f, true, "nova");
                    break;
                case "architect":
                    if (attackKind == 0)
                    {
                        // Seven shots at 45-degree steps cover seven of eight directions, turning
                        // 0.22 radians per attack.
                        for (int i = 0; i < 7; i++)
                            g.Shoot(at, V.FromAngle(i * Mathf.PI * 2f / 8f + attacks * 0.22f), damage * 0.7f, true, 2, false, kind);
                    }
                    else if (attackKind == 1)
                    {
                        // phase + 2 rifts are placed on a circle divided into phase + 3 steps, so
                        // one step stays empty.
                        for (int i = 0; i < phase + 2; i++)
                            g.Zone(targetPoint + V.FromAngle(i * Mathf.PI * 2f / (phase + 3)) * 145f, 70f, damage, 1.05f + i * 0.13f, 0.25f, true, "rift");
                    }
                    else
                    {
                        for (int i = 0; i < 4; i++)
                            g.Zone(at + aim * (90 + i * 105), 74f, damage, 0.85f + i * 0.23f, 0.25f, true, "nova");
                    }
                    break;
                case "carnage":
                    if (attackKind == 0)
                    {
                        g.Zone(at + aim * 120f, 190f, damage, 0.35f, 0.25f, true, "slam");
                        g.Burst(at + aim * 110f + new Vector2(0f, 60f), 150f, V.Hex("ffd9a0"), 0.45f, 10, V.Angle(aim));
                    }
                    else if (attackKind == 1)
                    {
                        for (int i = -3; i <= 3; i++)
                            g.Shoot(g.world.Sweep(at, at + aim * 40f, 0f), V.Rotated(aim, i * 0.14f), damage * 0.8f, true, 2, false, kind);
                    }
                    else
                    {
                        Charge(aim, 0.55f);
                        for (int i = 0; i < phase + 1; i++)
                            g.Zone(hero.Position + V.FromAngle(i * 2.4f) * (60 + i * 40), 80f, damage * 0.8f, 1.1f + i * 0.2f, 0.3f, true, "meteor");
                    }
                    break;
                case "codebreaker":
                    CodebreakerAttack(at, aim);
                    break;
                case "miniboss_melee":
                    switch (attackKind)
                    {
                        case 0:
                            g.Zone(at + aim * 70f, 90f, damage, 0.25f, 0.2f, true, "slam");
                            break;
                        case 1:
                            g.Zone(targetPoint, 150f, damage * 1.4f, 1.05f, 0.3f, true, "slam");
                            break;
                        case 2:
                            Charge(aim, 0.6f);
                            break;
                        default:
                            for (int i = -2; i <= 2; i++)
                                g.Shoot(g.world.Sweep(at, at + aim * 30f, 0f), V.Rotated(aim, i * 0.2f), damage * 0.8f, true, 0, false, kind);
                            break;
                    }
                    break;
                case "miniboss_ranged":
                    switch (attackKind)
                    {
                        case 0:
                            g.Shoot(g.world.Sweep(at, at + aim * 30f, 0f), aim, damage, true, 1, false, kind);
                            break;
                        case 1:
                            for (int i = 0; i < 3; i++)
                                g.Zone(targetPoint + V.FromAngle(i * 2.1f) * 90f, 75f, damage * 1.2f, 1.1f + i * 0.15f, 0.3f, true, "rift");
                            break;
                        case 2:
                            // The sidestep teleports 220 units across the hero's line to the
                            // seed's side, stopped short by walls through Sweep.
                            Vector2 sidestep = V.Orthogonal((hero.Position - at).normalized) * (seed % 2 == 0 ? 1 : -1);
                            Vector2 landing = g.world.Sweep(at, at + sidestep * 220f, radius);
                            g.Burst(at + new Vector2(0f, 50f), 60f, tint, 0.4f, 6);
                            Position = landing;
                            g.Burst(Position + new Vector2(0f, 50f), 60f, tint, 0.4f, 6);
                            break;
                        default:
                            for (int i = 0; i < 8; i++)
                                g.Shoot(at, V.FromAngle(i * Mathf.PI / 4f + attacks * 0.3f), damage * 0.75f, true, 0, false, kind);
                            break;
                    }
                    break;
            }
        }

        /// <summary>
        /// Kind 2 is a charge. Otherwise a slam at the target grows with phase, with a second slam
        /// ahead from phase 2 up.
        /// </summary>
        private void BearBoss(Vector2 at, Vector2 aim)
        {
            if (attackKind == 2)
            {
                Charge(aim, 0.55f);
                return;
            }
            game.Zone(targetPoint, 115 + phase * 12, 28 + phase * 3, 0.45f, 0.25f, true, "slam");
            if (phase >= 2) game.Zone(at + aim * 80f, 105f, 24f, 0.8f, 0.25f, true, "slam");
        }

        /// <summary>
        /// Only records the charge; Tick moves the foe and tests the hit while chargeTime lasts.
        /// </summary>
        private void Charge(Vector2 aim, float time)
        {
            chargeDirection = aim;
            chargeTime = time;
            chargeHit = false;
        }

        /// <summary>
        /// Damage passes through modifiers in order, and any step returning 0 or less ends it. A
        /// transition ignores everything; mini-boss and side-op rules may scale or cancel. A
        /// frontal block then cuts non-burn damage to 35% (100 becomes 35) when the source is
        /// within about 70 degrees of facing.
        /// </summary>
        public override void TakeDamage(float amount, Vector2 origin, bool critical = false, string damageType = "physical")
        {
            if (IsFinale && finaleNext >= 0) return;
            if (miniDef != null)
            {
                amount = MiniDamage(amount);
                if (amount <= 0f) return;
            }
            if (game.sideOp != null)
            {
                amount = game.SideOpIncoming(this, amount, damageType);
                if (amount <= 0f) return;
            }
            if (blockTime > 0f && damageType != "burn" && Vector2.Dot(facing, (origin - Position).normalized) > 0.35f)
            {
                amount *= 0.35f;
                game.Burst(Position, 34f, new Color(0.5f, 0.75f, 1f), 0.25f, 3);
            }
            // Origins within 700 units of the hero (490000 squared) mark this foe as the last one
            // struck.
            if (game.hero != null && (origin - game.hero.Position).sqrMagnitude < 490000f && !dead)
            {
                game.lastStruck = this;
                game.lastStruckTime = Time.unscaledTime;
            }
            if (game.hero != null && !dead) amount = game.hero.EndgameContact(this, amount, critical, damageType);
            float before = hp;
            // The health change is measured around the base call, so the side op sees only damage
            // actually taken.
            base.TakeDamage(amount, origin, critical, damageType);
            if (game.sideOp != null && hp < before) game.SideOpLanded(this, before - hp, damageType);
            game.DiagnosticDariusDamage009(this, amount, origin, critical, damageType, before);
            // Practice targets report the damage taken, and a training dummy is revived at full
            // health.
            if (practice)
            {
                game.LookoutHit(Mathf.Max(0f, before - hp));
                if (trainingDummy) { dead = false; hp = maxHp; }
            }
            CheckPotionMarks();
            // Bosses keep at most 0.035 seconds of stagger from any hit.
            if (boss) stagger = Mathf.Min(stagger, 0.035f);
            game.DiagnosticStaffDamage012(this, amount, origin, critical, damageType, before);
        }

        /// <summary>
        /// Draws only while an Attack-state telegraph is running. The finale always uses the
        /// generic wedge; other foes use their role's shape and fall back to the wedge when
        /// DrawPlannedAttack returns false.
        /// </summary>
        private void UpdateWarning()
        {
            if (telegraph <= 0f || dead || state != FoeState.Attack)
            {
                warning.enabled = false;
                hostileWarn?.Hide();
                return;
            }
            float size = kind == "wolf" ? 65 : 105;
            if (boss) size = 145f;
            float progress = 1f - Mathf.Clamp01(telegraph / Mathf.Max(0.01f, telegraphLength));
            warning.enabled = false;
            if (hostileWarn == null) hostileWarn = new HostileTelegraphDrawer(game.world.transform, this);
            hostileWarn.Begin();
            if (IsFinale || !DrawPlannedAttack(progress, telegraphLength - telegraph))
                hostileWarn.Wedge(Position, attackFacing, size, new Color(1f, 0.32f, 0.12f), progress, telegraphLength - telegraph);
            hostileWarn.End();
        }

        /// <summary>
        /// Mirrors PerformAttack's geometry per role, so the warning matches what will land.
        /// Returns false for roles without a shape and for the ranged mini-boss's sidestep.
        /// </summary>
        private bool DrawPlannedAttack(float p, float t)
        {
            HostileTelegraphDrawer d = hostileWarn;
            Vector2 at = Position;
            Vector2 aim = attackFacing;
            Color c = new Color(1f, 0.32f, 0.12f);
            float lift = kind == "patchwork_titan" ? 145 : 61;
            // Turns the dot threshold used by a hit test into degrees; 0.25 gives about 75.5.
            float Deg(float dot) => Mathf.Acos(dot) * Mathf.Rad2Deg;
            void Ray(Vector2 origin, Vector2 dir, int style)
            {
                // Rays extend 300 × 1.8 = 540 units, or 774 for style 2, cut short at walls.
                Vector2 end = game.world.Sweep(origin, origin + dir * (style == 2 ? 430f : 300f) * 1.8f, 0f);
                d.Aim(origin, dir, Vector2.Distance(origin, end), lift, 26f, c, p, t);
            }
            void Fan(float forward, int style, float[] offsets)
            {
                Vector2 muzzle = game.world.Sweep(at, at + aim * forward, 0f);
                foreach (float offset in offsets) Ray(muzzle, V.Rotated(aim, offset), style);
            }
            void Ring(int count, float start, float step, int style)
            {
                for (int n = 0; n < count; n++) Ray(at, V.FromAngle(start + n * step), style);
            }
            // Lane length is 420 × the charge time, the distance a charge covers at Tick's 420
            // units per second; 0.55 gives 231.
            void Lane(float time) { d.Lane(at, aim, 420f * time, 65f, c, p, t); }

            switch (profile.role)
            {
                case "identity_echo":
                    Fan(28f, 0, new float[] { -0.17f, 0f, 0.17f });
                    if (attacks % 3 == 0) d.Mark(targetPoint, 85f, c, p, t);
                    break;
                case "wolf":
                    d.Wedge(at, aim, 105f, Deg(0.25f), c, p, t);
                    break;
                case "gamer":
                    if (attackKind == 0) d.Mark(at, 112f, c, p, t);
                    else d.Wedge(at, aim, 108f, Deg(0.2f), c, p, t);
                    break;
                case "enforcer":
                    if (attackKind == 0) d.Mark(at, 150f, c, p, t);
                    else d.Wedge(at, aim, 122f, Deg(0.35f), c, p, t);
                    break;
                case "trooper":
                    if (attackKind == 0) Fan(28f, 0, new float[] { -0.09f, 0f, 0.09f });
                    else Fan(28f, 0, new float[] { 0f });
                    break;
                case "fox":
                    if (attacks % 3 == 0) d.Mark(targetPoint, 95f, c, p, t);
                    else Fan(22f, 2, new float[] { 0f });
                    break;
                case "bear":
                    if (boss)
                    {
                        if (attackKind == 2) Lane(0.55f);
                        else
                        {
                            d.Mark(targetPoint, 115 + phase * 12, c, p, t);
                            if (phase >= 2) d.Mark(at + aim * 80f, 105f, c, p, t);
                        }
                    }
                    else if (attackKind == 2) Lane(0.48f);
                    else d.Mark(at + aim * 50f, 120f, c, p, t);
                    break;
                case "titan":
                    if (attackKind == 0) d.Mark(targetPoint, 130 + phase * 15, c, p, t);
                    else if (attackKind == 1) Fan(90f, 0, new float[] { -0.4f, -0.2f, 0f, 0.2f, 0.4f });
                    else
                        for (int i = 0; i < 3; i++)
                            d.Mark(at + aim * (75 + i * 80), 70 + i * 15, c, p, t);
                    break;
                case "shock":
                case "shield":
                    d.Wedge(at, aim, 118f, Deg(0.4f), c, p, t);
                    if (profile.role == "shock" && attacks % 3 == 0) d.Mark(at + aim * 70f, 78f, c, p, t);
                    break;
                case "fanatic":
                    d.Mark(at + aim * 65f, 110f, c, p, t);
                    if (hp < maxHp * 0.45f) d.Mark(at + aim * 155f, 83f, c, p, t);
                    break;
                case "rush":
                    Lane(0.45f);
                    d.Mark(at, 72f, c, p, t);
                    break;
                case "sigils":
                    d.Mark(targetPoint, 75f, c, p, t);
                    if (attacks % 2 == 0) d.Mark(targetPoint + V.Orthogonal(aim) * 100f, 66f, c, p, t);
                    break;
                case "spread":
                    Fan(26f, 0, new float[] { -0.24f, 0f, 0.24f });
                    break;
                case "skirmish":
                    Fan(30f, 0, new float[] { 0f });
                    break;
                case "precision":
                    Fan(30f, 1, new float[] { 0f });
                    break;
                case "support":
                    Fan(26f, 0, new float[] { 0f });
                    break;
                case "echo":
                    foreach (int side in new int[] { -1, 1 })
                        Ray(game.world.Sweep(at, at + V.Orthogonal(aim) * side * 28f, 0f), V.Rotated(aim, side * 0.12f), 0);
                    break;
                case "anchors":
                    for (int i = 0; i < 3; i++)
                        d.Mark(targetPoint + V.FromAngle(i * Mathf.PI * 2f / 3f) * 85f, 65f, c, p, t);
                    break;
                case "relay":
                    d.Mark(targetPoint, 65f, c, p, t);
                    break;
                case "broadcast":
                    d.Mark(targetPoint, 85f, c, p, t);
                    break;
                case "crawler":
                    d.Mark(targetPoint, 110f, c, p, t);
                    Lane(0.2f);
                    break;
                case "hound":
                    Lane(0.65f);
                    break;
                case "shard":
                    foreach (int side in new int[] { -1, 1 })
                        d.Mark(targetPoint + V.Orthogonal(aim) * side * 85f, 65f, c, p, t);
                    break;
                case "marshal":
                    if (attackKind == 0) Fan(45f, 1, new float[] { -0.34f, -0.17f, 0f, 0.17f, 0.34f });
                    else if (attackKind == 1)
                        for (int i = 0; i < phase + 1; i++)
                            d.Mark(targetPoint + V.FromAngle(i * Mathf.PI * 2f / (phase + 1)) * 100f, 72f, c, p, t);
                    else Lane(0.55f);
                    break;
                case "overseer":
                    if (attackKind == 0)
                        for (int i = 0; i < 5; i++)
                            d.Mark(at + V.FromAngle(i * Mathf.PI * 2f / 6f + V.Angle(aim)) * 190f, 70f, c, p, t);
                    else if (attackKind == 1)
                        for (int i = 0; i < 3; i++)
                            d.Mark(targetPoint + V.Orthogonal(aim) * (i - 1) * 115f, 75f, c, p, t);
                    else d.Mark(at, 135f, c, p, t);
                    break;
                case "architect":
                    if (attackKind == 0) Ring(7, attacks * 0.22f, Mathf.PI / 4f, 2);
                    else if (attackKind == 1)
                        for (int i = 0; i < phase + 2; i++)
                            d.Mark(targetPoint + V.FromAngle(i * Mathf.PI * 2f / (phase + 3)) * 145f, 70f, c, p, t);
                    else
                        for (int i = 0; i < 4; i++)
                            d.Mark(at + aim * (90 + i * 105), 74f, c, p, t);
                    break;
                case "carnage":
                    if (attackKind == 0) d.Mark(at + aim * 120f, 190f, c, p, t);
                    else if (attackKind == 1) Fan(40f, 2, new float[] { -0.42f, -0.28f, -0.14f, 0f, 0.14f, 0.28f, 0.42f });
                    else Lane(0.55f);
                    break;
                case "miniboss_melee":
                    if (attackKind == 0) d.Mark(at + aim * 70f, 90f, c, p, t);
                    else if (attackKind == 1) d.Mark(targetPoint, 150f, c, p, t);
                    else if (attackKind == 2) Lane(0.6f);
                    else Fan(30f, 0, new float[] { -0.4f, -0.2f, 0f, 0.2f, 0.4f });
                    break;
                case "miniboss_ranged":
                    if (attackKind == 0) Fan(30f, 1, new float[] { 0f });
                    else if (attackKind == 1)
                        for (int i = 0; i < 3; i++)
                            d.Mark(targetPoint + V.FromAngle(i * 2.1f) * 90f, 75f, c, p, t);
                    else if (attackKind == 2) return false;
                    else Ring(8, attacks * 0.3f, Mathf.PI / 4f, 0);
                    break;
                default:
                    return false;
            }
            return true;
        }

        /// <summary>
        /// Walks the thresholds in order and can pass several in one hit. Each crossed mark drops a
        /// health pickup 90 units away and advances potionMarks, so a mark is never paid twice.
        /// </summary>
        private void CheckPotionMarks()
        {
            if (!boss) return;
            float fraction = hp / Mathf.Max(1f, maxHp);
            while (potionMarks < BossBar.PotionMarks.Length && fraction <= BossBar.PotionMarks[potionMarks])
            {
                potionMarks++;
                Vector2 drop = Position + V.FromAngle(Random.value * Mathf.PI * 2f) * 90f;
                game.Drop(drop, "health", 0, null, Position);
                game.Burst(Position + new Vector2(0f, 80f), 70f, new Color(1f, 0.3f, 0.3f), 0.5f, 2);
                game.sound.Play("drop");
            }
        }

        // ------------------------------------------------ elite affixes
        public readonly List<string> affixes = new List<string>();
        /// <summary>
        /// Time until the next active affix ability; reset to 2.2 to 3.2 seconds by seed.
        /// </summary>
        private float affixClock;
        private float moltenClock;
        private float shieldTime;
        private int affixTurn;
        /// <summary>
        /// Cooldown before shielding can trigger again, counted from activation.
        /// </summary>
        private float shieldReady;
        private SpriteRenderer eliteRing;
        private SpriteRenderer shieldBubble;
        private SpriteRenderer eliteLight;
        private MaterialPropertyBlock outlineBlock;
        private bool outlined;
        private static readonly string[] AffixPool = { "molten", "frozen", "plagued", "mortar", "vortex", "fast", "shielding" };
        /// <summary>
        /// Base affix damage; for example, stage 2 at level 10 gives 9 + 10 + 6 = 25.
        /// </summary>
        private float AffixDamage => 9 + game.stage * 5 + level * 0.6f;

        private static readonly string[] RareFirst = { "Grim", "Ashen", "Hollow", "Rotting", "Gilded", "Cinder", "Static", "Bleak", "Feral", "Sunken", "Iron", "Dread" };
        private static readonly string[] RareSecond = { "Maw", "Howl", "Shroud", "Fang", "Brand", "Coil", "Spite", "Gloom", "Wake", "Thorn", "Pyre", "Rift" };
        private static readonly string[] RareTitle = { "the Unbroken", "the Hungering", "the Forsaken", "the Blighted", "the Relentless", "the Cursed", "the Ravenous" };

        /// <summary>
        /// Draws without replacement, so a pack never repeats an affix, and a count above the
        /// pool's seven returns all seven.
        /// </summary>
        public static List<string> RollAffixes(int count)
        {
            List<string> pool = new List<string>(AffixPool);
            List<string> result = new List<string>();
            for (int i = 0; i < count && pool.Count > 0; i++)
            {
                int index = Random.Range(0, pool.Count);
                result.Add(pool[index]); pool.RemoveAt(index);
            }
            return result;
        }

        public static string RareName() => $"{RareFirst[Random.Range(0, RareFirst.Length)]} {RareSecond[Random.Range(0, RareSecond.Length)]} {RareTitle[Random.Range(0, RareTitle.Length)]}";

        public Color RankColor => rank == 2 ? V.Hex("ffd34a") : rank == 1 ? V.Hex("6f9bff") : rank == 3 ? V.Hex("d8cfa8") : UI.Paper;

        /// <summary>
        /// Health scales by rank, with a floor for non-minions; 100 health on a level 5 Champion
        /// gives max(240, 420) = 420. Minions scale by 1.4 with no floor. Only non-minions take the
        /// pack's affixes, replacing any earlier list. The ring and light are created once and
        /// restyled on every call.
        /// </summary>
        public void MakeElite(int newRank, List<string> packAffixes, string name = null)
        {
            rank = newRank;
            elite = newRank == Champion || newRank == Rare;
            float healthScale = newRank == Rare ? 3.2f : newRank == Champion ? 2.4f : 1.4f;
            maxHp = Mathf.Max(maxHp * healthScale, newRank == Minion ? 0 : 300 + level * 24);
            hp = maxHp;
            if (newRank != Minion)
            {
                affixes.Clear(); affixes.AddRange(packAffixes);
                if (affixes.Contains("fast")) { moveSpeed *= 1.45f; moveSpeedForAnim = moveSpeed; }
            }
            if (name != null) displayName = name;
            Color color = RankColor;
            if (eliteRing == null)
            {
                eliteRing = Art.Renderer(transform, "EliteRing", Art.Tile(4), Art.AdditiveMat, -30975);
                eliteLight = Lights.Attach(transform, color, 190f, 0.45f, new Vector2(0, 40));
            }
            Art.Fit(eliteRing, new Vector2(newRank == Minion ? 80 : 118, newRank == Minion ? 38 : 56));
            eliteRing.color = V.A(color, newRank == Minion ? 0.3f : 0.6f);
            Lights.Set(eliteLight, color, newRank == Minion ? 110 : 190, newRank == Minion ? 0.2f : 0.45f);
        }

        public string AffixLine()
        {
            // With no affixes, minions show "Minion" and others an empty line; otherwise each
            // name's first letter is capitalised and the names are joined by bullets.
            if (affixes.Count == 0) return rank == Minion ? "Minion" : "";
            List<string> names = new List<string>();
            foreach (string affix in affixes)
                names.Add(char.ToUpperInvariant(affix[0]) + affix.Substring(1));
            return string.Join("  •  ", names);
        }

        /// <summary>
        /// Visuals update every frame, but affix effects run only within 900 units of a living
        /// hero. Molten drops fire every 0.45 seconds while moving faster than 20 units per second;
        /// the other abilities take turns, one per affixClock cycle.
        /// </summary>
        private void TickAffixes(float dt)
        {
            if (eliteRing != null)
            {
                float pulse = 0.5f + 0.5f * Mathf.Sin(Time.time * 4f + seed);
                eliteRing.color = V.A(RankColor, (rank == Minion ? 0.22f : 0.45f) + 0.2f * pulse);
                eliteRing.enabled = !dead;
            }
            shieldTime = Mathf.Max(0f, shieldTime - dt);
            shieldReady = Mathf.Max(0f, shieldReady - dt);
            if (shieldBubble != null)
            {
                shieldBubble.enabled = shieldTime > 0f && !dead;
                shieldBubble.color = new Color(0.55f, 0.75f, 1f, 0.35f + 0.15f * Mathf.Sin(Time.time * 9f));
            }
            if (affixes.Count == 0 || dead) return;
            Hero hero = game.hero;
            if (hero == null || hero.dead) return;
            float distance = Vector2.Distance(Position, hero.Position);
            if (distance > 900f) return;
            float damageValue = AffixDamage;

            if (affixes.Contains("molten"))
            {
                moltenClock -= dt;
                if (moltenClock <= 0f && velocity.sqrMagnitude > 400f)
                {
                    moltenClock = 0.45f;
                    game.Zone(Position, 42f, damageValue * 0.45f, 0.15f, 2.4f, true, "rift", "fire");
                }
            }

            affixClock -= dt;
            if (affixClock > 0f) return;
            affixClock = 2.2f + seed % 5 * 0.25f;
            // Molten runs on its own clock above and fast only changes speed in MakeElite, so only
            // the remaining affixes join the rotation; affixTurn keeps the order across cycles.
            List<string> abilities = affixes.FindAll(a => a != "molten" && a != "fast");
            if (abilities.Count == 0) return;
            string affix = abilities[affixTurn++ % abilities.Count];
            switch (affix)
            {
                case "frozen":
                    for (int i = 0; i < 3; i++)
                        game.Zone(hero.Position + V.FromAngle(i * 2.1f + seed) * Random.Range(40f, 120f), 78f, damageValue * 1.3f, 1.6f, 0.25f, true, "nova", "frost");
                    break;
                case "plagued":
                    game.Zone(hero.Position + Random.insideUnitCircle * 40f, 90f, damageValue * 0.5f, 0.7f, 4.5f, true, "rift", "poison");
                    break;
                case "mortar":
                    // Mortar fires only when the hero is more than 180 units away: one shell on
                    // the hero and two 95 units out.
                    if (distance > 180f)
                        for (int i = 0; i < 3; i++)
                            game.Zone(hero.Position + V.FromAngle(i * 2.1f) * (i == 0 ? 0 : 95), 70f, damageValue * 1.1f, 1.1f + i * 0.2f, 0.25f, true, "meteor");
                    break;
                case "vortex":
                    // Vortex pulls the hero to 85 units in front of the foe when the hero is
                    // between 150 and 520 units away with clear sight; Sweep stops the pull at
                    // walls.
                    if (distance > 150f && distance < 520f && game.world.ClearSight(Position, hero.Position))
                    {
                        game.Burst(hero.Position + new Vector2(0f, 50f), 80f, new Color(0.6f, 0.35f, 1f), 0.5f, 5);
                        Vector2 to = Position + (hero.Position - Position).normalized * 85f;
                        hero.Position = game.world.Sweep(hero.Position, to, hero.radius);
                        game.Burst(hero.Position + new Vector2(0f, 50f), 80f, new Color(0.6f, 0.35f, 1f), 0.5f, 5);
                        game.sound.Play("portal");
                    }
                    break;
                case "shielding":
                    // Shielding needs health under 95% and both timers expired. It raises
                    // invincible to at least 2.2 seconds and cannot recur for 11 seconds from
                    // activation.
                    if (hp < maxHp * 0.95f && shieldTime <= 0f && shieldReady <= 0f)
                    {
                        shieldTime = 2.2f; shieldReady = 11f;
                        invincible = Mathf.Max(invincible, shieldTime);
                        if (shieldBubble == null)
                        {
                            shieldBubble = Art.Renderer(transform, "Shield", Art.Glow, Art.AdditiveMat, 25995);
                            shieldBubble.transform.localPosition = new Vector3(0f, 60f, 0);
                            Art.Fit(shieldBubble, new Vector2(150, 170));
                        }
                    }
                    break;
            }
        }

        /// <summary>
        /// The finale's first two forms never die here; death becomes a transition to the next
        /// tier. Cleanup and the molten blast run only on the first real death.
        /// </summary>
        public override void Die()
        {
            if (IsFinale && finaleTier < 2 && !dead)
            {
                BeginTransition(finaleTier + 1);
                return;
            }
            if (!dead && miniDef != null) CleanupMiniBoss(true);
            if (!dead && affixes.Contains("molten"))
                game.Zone(Position, 150f, AffixDamage * 2.5f, 1.3f, 0.25f, true, "slam", "fire");
            base.Die();
            UpdateOutline();
        }
        /// <summary>
        /// Writes the property block only when the hover state changes.
        /// </summary>
        private void UpdateOutline()
        {
            bool wanted = game.hoveredFoe == this && !dead;
            if (wanted == outlined || body == null) return;
            outlined = wanted;
            if (outlineBlock == null) outlineBlock = new MaterialPropertyBlock();
            body.GetPropertyBlock(outlineBlock);
            // Elite/Champion/Rare hover uses its tier color; plain enemies keep the classic red
            outlineBlock.SetColor("_OutlineColor", wanted
                ? (rank == Normal ? new Color(1f, 0.25f, 0.15f) : V.A(RankColor, 1f))
                : Color.clear);
            body.SetPropertyBlock(outlineBlock);
        }
        // ------------------------------------------------ Streamers/server mini-bosses (data-driven)
        private Dictionary<string, object> miniDef;
        /// <summary>
        /// Copy of the active ability's JSON entry, read through A.
        /// </summary>
        private Dictionary<string, object> abilityData;
        /// <summary>
        /// Next rotation slot that ChooseAbility starts from.
        /// </summary>
        private int rotationIndex;
        private int marksUsed;
        public bool IsKitMiniBoss => miniDef != null;
        public bool ArenaLocked => arena != null && arena.locked;
        /// <summary>
        /// Time since the current ability began; the ability releases at its windup.
        /// </summary>
        private float actionClock;
        /// <summary>
        /// Pause before choosing another ability; 1.4 at start and after a reset.
        /// </summary>
        private float miniRecovery;
        private float rushLeft;
        /// <summary>
        /// While positive, incoming damage is cut to 55% and a ward is drawn.
        /// </summary>
        private float guardTime;
        private float miniAge;
        private bool released;
        private bool rushHit;
        private string ability = "";
        private readonly Dictionary<string, float> miniCooldowns = new Dictionary<string, float>();
        private readonly List<SpriteRenderer> kitMarks = new List<SpriteRenderer>();
        private MiniArena arena;
        private HostileTelegraphDrawer kitDrawer;
        private SpriteRenderer guardRing;
        /// <summary>
        /// combat_style from JSON decides melee; if absent, ranked_tyrant is melee and all others
        /// are ranged.
        /// </summary>
        private bool MeleeStyle => J.S(miniDef, "combat_style", kind == "ranked_tyrant" ? "melee" : "ranged") == "melee";

        /// <summary>
        /// Needs an entry for this kind in narrative/minibosses. Without one, miniDef stays null
        /// and the foe runs the ordinary Tick path.
        /// </summary>
        private void SetupMiniBoss()
        {
            Dictionary<string, object> all = Json.Load("narrative/minibosses");
            if (all == null || !J.Has(all, kind)) return;
            miniDef = J.Obj(all, kind); displayName = J.S(miniDef, "name", displayName);
            miniRecovery = 1.4f;
            state = FoeState.Idle;
        }
        public void LockArena()
        {
            if (miniDef == null) return;
            // The arena is created on demand, either here or by the first TickMiniBoss.
            if (arena == null) arena = MiniArena.Create(this);
            arena.Lock();
        }
        /// <summary>
        /// Reads a number from the active ability, returning 0 unless a fallback is given.
        /// </summary>
        private float A(string key, float fallback = 0f) { return J.F(abilityData, key, fallback); }
        /// <summary>
        /// The fight starts only once the hero enters the arena; until then the boss stands still.
        /// After locking, a hero outside is pulled back to the nearest inside point, but if that
        /// point is more than 90 units away the encounter resets.
        /// </summary>
        private void TickMiniBoss(float dt)
        {
            Hero hero = game.hero; miniAge += dt; guardTime = Mathf.Max(0, guardTime - dt);
            frostStun = Mathf.Max(0, frostStun - dt);
            if (arena == null) arena = MiniArena.Create(this);
            DrawTelegraph();
            if (!arena.locked)
            {
                velocity = Vector2.zero;
                if (arena.Contains(hero.Position)) { arena.Lock(); game.sound.Play("boss"); }
                return;
            }
            if (!arena.Contains(hero.Position))
            {
                Vector2 place = game.world.NearestWalkable(arena.ClampInside(hero.Position), hero.radius);
                if (Vector2.Distance(place, hero.Position) > 90f) { ResetMiniBoss(); return; }
                hero.Position = place;
            }
            // Phases rise at 65% and 35% health, each emitting a story event named by kind and
            // phase.
            int nextPhase = hp / maxHp < 0.35f ? 3 : hp / maxHp < 0.65f ? 2 : 1;
            if (nextPhase > phase) { phase = nextPhase; game.EmitStory(kind + "_phase" + phase); }
            // Keys are copied first because the dictionary is modified while iterating.
            foreach (string key in new List<string>(miniCooldowns.Keys))
                miniCooldowns[key] = Mathf.Max(0, miniCooldowns[key] - dt);

            if (rushLeft > 0f)
            {
                // Rushes at 410 units per second and hits once within 54 units.
                rushLeft = Mathf.Max(0f, rushLeft - dt); velocity = chargeDirection * 410f;
                HostileVfx.Rush(this, chargeDirection, KitColor, body);
                Vector2 before = Position; Step(dt);
                if (!rushHit && Vector2.Distance(Position, hero.Position) < 54f)
                { rushHit = true; hero.TakeDamage(A("damage"), Position); }
                // The rush stops early when blocked, meaning it moved less than 40% of the
                // expected distance; in a 0.016-second frame that is under 2.6 units.
                if ((Position - before).magnitude < 410f * dt * .4f) rushLeft = 0f;
                if (rushLeft <= 0f) { miniRecovery = A("recovery"); ability = ""; state = FoeState.Recover; }
                return;
            }
            if (ability.Length > 0)
            {
                velocity = Vector2.zero; actionClock += dt;
                // Releases once at the windup and clears the ability after windup + recovery,
                // unless a rush it started is still running.
                if (!released && actionClock >= A("windup")) { released = true; ReleaseAbility(); }
                float total = A("windup") + A("recovery");
                if (released && rushLeft <= 0f && actionClock >= total) { ability = ""; state = FoeState.Recover; miniRecovery = 0.18f; }
                return;
            }
            miniRecovery = Mathf.Max(0, miniRecovery - dt);
            // Frost stun and recovery both hold the boss still before any choice is made.
            if (frostStun > 0f || miniRecovery > 0f) { velocity = Vector2.zero; return; }
            Vector2 toHero = hero.Position - Position; float distance = toHero.magnitude;
            if (distance > .01f) facing = toHero / distance;
            string chosen = ChooseAbility(distance);
            if (chosen.Length > 0) { StartAbility(chosen); return; }
            state = FoeState.Chase; navigationTimer -= dt;
            if (navigationTimer <= 0f)
            {
                navigationTimer = .35f; Vector2 target = hero.Position;
                // Ranged mini-bosses back off 145 units when the hero is inside 175, unless that
                // spot lies outside the arena.
                if (!MeleeStyle && distance < 175f) target = game.world.NearestWalkable(Position - facing * 145f, radius);
                if (!arena.Contains(target)) target = hero.Position;
                path = game.world.FindPath(Position, target, false, radius);
            }
            while (path.Count > 1 && Vector2.Distance(Position, path[0]) < 49f && Vector2.Dot(path[0] - Position, path[1] - path[0]) <= 0f && game.world.CanTraverse(Position, path[1], radius)) path.RemoveAt(0);
            while (path.Count > 0 && Vector2.Distance(Position, path[0]) < 10f) path.RemoveAt(0);
            // The path pruning above drops a near waypoint that would make the boss turn back,
            // then any waypoint within 10 units. Velocity follows the next waypoint, at 60% speed
            // while chilled.
            velocity = path.Count > 0 ? (path[0] - Position).normalized * moveSpeed * (chill > 0f ? .6f : 1f) : Vector2.zero;
            Step(dt);
        }
        /// <summary>
        /// Full heal and phase 1, with cooldowns cleared, owned zones expired and the arena
        /// released, so the fight can start over when the hero re-enters.
        /// </summary>
        private void ResetMiniBoss()
        {
            CleanupMiniBoss(false); hp = maxHp; phase = 1; ability = ""; rushLeft = guardTime = 0;
            miniCooldowns.Clear(); miniRecovery = 1.4f; arena.Release();
        }
        /// <summary>
        /// Scans the rotation from rotationIndex and returns the first key whose cooldown, phase
        /// and range rules allow it, moving rotationIndex past it. For example, rotation [a, b, c]
        /// at index 1 with b cooling picks c and sets the index to 0. Returns an empty string when
        /// none fits.
        /// </summary>
        private string ChooseAbility(float distance)
        {
            List<object> rotation = J.Arr(miniDef, "rotation");
            Dictionary<string, object> all = J.Obj(miniDef, "abilities");
            for (int count = 0; count < rotation.Count; count++)
            {
                int idx = (rotationIndex + count) % rotation.Count; string key = rotation[idx].ToString();
                if (miniCooldowns.TryGetValue(key, out float wait) && wait > 0f) continue;
                Dictionary<string, object> data = J.Obj(all, key);
                if (phase < J.I(data, "min_phase", 1) || distance < J.F(data, "min_range", 0f) || distance > J.F(data, "max_range", 99999f)) continue;
                if ((key == "salt_spray" || key == "chat_bomb") && phase < 2) continue;
                if (key == "attack" && distance > (MeleeStyle ? 115 : 430)) continue;
                if (key == "keyboard_slam" && distance > 180f) continue;
                if (key == "rage_queue_rush" && distance < 120f) continue;
                rotationIndex = (idx + 1) % rotation.Count; return key;
            }
            return "";
        }
        private void StartAbility(string key)
        {
            Hero hero = game.hero; ability = key;
            // The ability's data is copied, so later reads through A work on this copy rather than
            // the shared definition.
            abilityData = new Dictionary<string, object>(J.Obj(J.Obj(miniDef, "abilities"), key));
            actionClock = 0; released = false; state = FoeState.Attack;
            // The cooldown starts at commit and is shortened by 22% in phase 3, so 6 becomes 4.68.
            miniCooldowns[key] = A("cooldown") * (phase == 3 ? .78f : 1f);
            targetPoint = hero.Position; attackFacing = (targetPoint - Position).normalized; facing = attackFacing;
            // Destinations are rebuilt per ability: spray targets, bomb centres plus flank points
            // inside the arena, or one blink tile.
            destinations.Clear();
            if (key == "salt_spray")
            {
                destinations.Add(targetPoint);
                if (phase == 3) destinations.Add(game.world.NearestWalkable(Position + V.Rotated(attackFacing, .7f) * 130f, 0));
            }
            else if (key == "chat_bomb" || key == "bonus_freeze" || key == "stock_crash")
            {
                destinations.Add(game.world.NearestWalkable(targetPoint, 0));
                for (int i = 0; i < (phase < 3 ? 1 : 2); i++)
                {
                    Vector2 p = game.world.NearestWalkable(targetPoint + V.FromAngle(i * Mathf.PI + Mathf.PI * .5f) * 145f, 0);
                    if (arena.Contains(p)) destinations.Add(p);
                }
            }
            else if (key == "desync_blink" || key == "golden_parachute_barrier")
            {
                // Pick a visible, reachable blink tile at least 145px from the player
                // with a clear shot back at his position.
                for (int c = 0; c < 8; c++)
                {
                    // Tries eight points 250 units from the target, rotated by miniAge so attempts
                    // vary. The first point inside the arena, over 145 units from the hero and
                    // with sight wins; otherwise the boss stays where it is.
                    Vector2 p = game.world.NearestWalkable(targetPoint + V.FromAngle(miniAge + c * Mathf.PI * 2f / 8f) * 250f, 0);
                    if (arena.Contains(p) && Vector2.Distance(p, hero.Position) > 145f && game.world.ClearSight(p, hero.Position)) { destinations.Add(p); break; }
                }
                if (destinations.Count == 0) destinations.Add(Position);
            }
            BeginAttack(attackFacing, A("windup") + A("recovery"), A("windup")); game.sound.Play("spell");
        }
        // Zones this mini-boss owns are expired when it resets or dies.
        private readonly List<DamageZone> ownedZones = new List<DamageZone>();
        /// <summary>
        /// Zones fire after 0.05 seconds, and lingering ones use the rift style. Each is tracked so
        /// CleanupMiniBoss can expire it.
        /// </summary>
        private void OwnedZone(Vector2 at, float radius, float damage, float time = 0.2f)
        {
            DamageZone zone = game.Zone(at, radius, damage, 0.05f, time, true,
                time > 1f ? "rift" : "slam");
            ownedZones.Add(zone);
        }

        private Color KitColor => V.Hex(ability == "salt_spray" ? "9cd747" : J.S(miniDef, "color", "ff553f"));
        private readonly List<Vector2> destinations = new List<Vector2>();
        /// <summary>
        /// Pooled renderers: marksUsed counts those handed out this frame, and DrawTelegraph resets
        /// it and hides the rest.
        /// </summary>
        private SpriteRenderer Mark(Sprite sprite)
        {
            if (marksUsed >= kitMarks.Count)
                kitMarks.Add(Art.Renderer(game.world.transform, "MiniTelegraph", sprite, Art.AdditiveMat, -30955));
            SpriteRenderer mark = kitMarks[marksUsed]; marksUsed++;
            mark.sprite = sprite; mark.enabled = true; mark.transform.localRotation = Quaternion.identity;
            return mark;
        }
        private void Circle(Vector2 at, float radius, Color fill, Color edge)
        {
            SpriteRenderer disc = Mark(Art.Disc);
            disc.transform.position = at;
            Art.Fit(disc, new Vector2(radius * 2f, radius * 2f));
            disc.color = fill;
            SpriteRenderer ring = Mark(Art.Ring);
            ring.transform.position = at;
            Art.Fit(ring, new Vector2(radius * 2f, radius * 2f));
            ring.color = edge;
        }
        /// <summary>
        /// Shoots from 25 units ahead, stopped at walls.
        /// </summary>
        private void Fire(Vector2 direction, float damage)
        { game.Shoot(game.world.Sweep(Position, Position + direction * 25, 0), direction, damage, true, 1, false, kind); }
        private void ReleaseAbility()
        {
            Hero hero = game.hero; float damage = A("damage"); float radius = A("radius");
            switch (ability)
            {
                case "attack":
                    if (MeleeStyle)
                    {
                        if (Vector2.Distance(hero.Position, Position) < radius + 22f &&
                            Vector2.Dot(attackFacing, (hero.Position - Position).normalized) > 0.15f &&
                            game.world.ClearSight(Position, hero.Position))
                        {
                            hero.TakeDamage(damage, Position);
                            HostileVfx.Hit(hero.Center, attackFacing, KitColor);
                        }
                        HostileVfx.Swing(Position, attackFacing, radius + 40f, KitColor, 70f);
                        game.Burst(Position + attackFacing * 45 + new Vector2(0, 40), 65, V.Hex("ff553f"), 0.25f, 3, V.Angle(attackFacing));
                    }
                    else Fire(attackFacing, damage);
                    break;
                case "keyboard_slam":
                case "contract_cleave":
                    OwnedZone(Position, radius, damage, 0.2f); game.ImpactShake(0.25f); break;
                case "salt_spray":
                    foreach (Vector2 at in destinations) OwnedZone(at, radius, damage, 2.4f);
                    break;
                case "rage_queue_rush": case "hostile_takeover_dash":
                    HostileVfx.Nova(Position, 70f, KitColor); chargeDirection = attackFacing;
                    // Rush time covers the distance to the target at 410 units per second, capped
                    // at 0.8; 205 units gives 0.5.
                    rushLeft = Mathf.Min(0.8f, Vector2.Distance(Position, targetPoint) / 410f); rushHit = false; break;
                case "lag_spike":
                    Fire(attackFacing, damage);
                    if (phase >= 2) { Fire(V.Rotated(attackFacing, 0.13f), damage * .65f); Fire(V.Rotated(attackFacing, -0.13f), damage * .65f); }
                    break;
                case "chat_bomb": case "stock_crash":
                    foreach (Vector2 at in destinations) OwnedZone(at, radius, damage, 0.2f); break;
                case "bonus_freeze":
                    foreach (Vector2 at in destinations) OwnedZone(at, radius, damage * .3f, 2.5f); break;
                case "compliance_field":
                    guardTime = 2.8f;
                    HostileVfx.Nova(Position, radius, KitColor);
                    OwnedZone(Position, radius, damage, 2.8f);
                    break;
                case "golden_parachute_barrier":
                    guardTime = 2.8f;
                    HostileVfx.Nova(Position, 110f, V.Hex("ffce73"));
                    game.Burst(Position + new Vector2(0, 40), 100f, KitColor, 0.6f, 3);
                    break;
                case "desync_blink":
                    HostileVfx.Blink(Position, V.Hex("d85aff"), false);
                    game.Burst(Position + new Vector2(0, 40), 75, V.Hex("d85aff"), 0.35f, 3);
                    Position = game.world.NearestWalkable(destinations[0], this.radius);
                    HostileVfx.Blink(Position, V.Hex("d85aff"), true);
                    game.Burst(Position + new Vector2(0, 40), 75, V.Hex("d85aff"), 0.35f, 3);
                    break;
            }
            game.sound.Play(ability == "keyboard_slam" ? "boss" : "spell");
        }
        /// <summary>
        /// Returns 0 while the arena is unlocked, so TakeDamage ignores hits before the fight. The
        /// two reductions stack: 100 becomes 35.75.
        /// </summary>
        private float MiniDamage(float amount)
        {
            if (arena == null || !arena.locked) return 0f;
            // Reduced damage while the tyrant winds up its spray and while guarding.
            if (kind == "ranked_tyrant" && ability == "salt_spray" && !released) amount *= .65f;
            if (guardTime > 0f) amount *= .55f;
            return amount;
        }
        /// <summary>
        /// Expires owned zones and hides telegraphs. The arena is destroyed only when dying; a
        /// reset keeps it.
        /// </summary>
        private void CleanupMiniBoss(bool dying)
        {
            foreach (DamageZone z in ownedZones) if (z != null) z.Expire();
            ownedZones.Clear();
            foreach (SpriteRenderer renderer in kitMarks) if (renderer != null) renderer.enabled = false;
            kitDrawer?.Hide();
            if (guardRing != null) guardRing.enabled = false;
            if (dying && arena != null) { Object.Destroy(arena.gameObject); arena = null; }
        }
        /// <summary>
        /// Destroys the arena and disposes both telegraph drawers when the object goes away.
        /// </summary>
        private void OnDestroy() { if (arena != null) Object.Destroy(arena.gameObject); kitDrawer?.Dispose(); hostileWarn?.Dispose(); }

        /// <summary>
        /// Rebuilds the telegraph every tick: the guard ward while guarding, and during the windup
        /// a shape per ability whose progress is actionClock / windup, with the windup floored at
        /// 0.1.
        /// </summary>
        private void DrawTelegraph()
        {
            marksUsed = 0;
            if (guardRing == null)
            {
                guardRing = Art.Renderer(transform, "GuardRing", Art.Ring, Art.AdditiveMat, Depth.Of(Position.y) + 2);
                guardRing.transform.localPosition = new Vector3(0f, 36f);
            }
            if (kitDrawer == null) kitDrawer = new HostileTelegraphDrawer(game.world.transform, this);
            kitDrawer.Begin(); guardRing.enabled = false;
            if (guardTime > 0f && !dead)
                kitDrawer.Ward(Position, 190f, V.Hex("ffce73"), miniAge);
            if (!dead && ability.Length > 0 && !released)
            {
                float p = Mathf.Clamp01(actionClock / Mathf.Max(.1f, A("windup")));
                float r = A("radius");
                switch (ability)
                {
                    case "keyboard_slam": case "contract_cleave":
                    case "compliance_field": case "golden_parachute_barrier":
                        kitDrawer.Circle(Position, r, KitColor, p, actionClock);
                        break;
                    case "salt_spray": case "chat_bomb":
                    case "desync_blink": case "bonus_freeze": case "stock_crash":
                        foreach (Vector2 at in destinations) kitDrawer.Circle(at, r, KitColor, p, actionClock);
                        break;
                    case "rage_queue_rush": case "lag_spike": case "hostile_takeover_dash":
                    {
                        // The lane reaches 80 units past the target, capped at 460.
                        float lane = Mathf.Min(460f, Vector2.Distance(Position, targetPoint) + 80f);
                        kitDrawer.Lane(Position, attackFacing, lane, r, KitColor, p, actionClock);
                        break;
                    }
                    case "attack":
                        if (MeleeStyle)
                            kitDrawer.Wedge(Position, attackFacing, r + 22f,
                                Mathf.Acos(.15f) * Mathf.Rad2Deg, KitColor, p, actionClock);
                        else
                        {
                            Vector2 origin = game.world.Sweep(Position, Position + attackFacing * 25f, 0f);
                            Vector2 raysEnd = game.world.Sweep(origin, origin + attackFacing * 300f * 1.8f, 0f);
                            kitDrawer.Aim(origin, attackFacing, Vector2.Distance(origin, raysEnd),
                                61f, 26f, KitColor, p, actionClock);
                        }
                        break;
                }
            }
            kitDrawer.End(); for (int i = marksUsed; i < kitMarks.Count; i++) kitMarks[i].enabled = false;
        }

        // ------------------------------------------------ story bosses
        internal void MakeStoryBoss2400(string title, float health)
        {
            // Turns an existing foe into a boss with the given title and health, phase 1, and the
            // same rim glow that Setup gives bosses.
            boss = true;
            displayName = title;
            maxHp = health;
            hp = maxHp;
            phase = 1;
            glowStrength = 1.15f;
            MaterialPropertyBlock block = new MaterialPropertyBlock();
            body.GetPropertyBlock(block);
            block.SetFloat("_RimBoost", 1.2f);
            body.SetPropertyBlock(block);
        }

        /// <summary>
        /// Restores full health and phase 1, clears attack and movement state, waits 1 second in
        /// Idle, and snaps to a walkable point near at.
        /// </summary>
        internal void ResetStoryBoss2400(Vector2 at)
        {
            hp = maxHp;
            phase = 1;
            state = FoeState.Idle;
            timer = 1f;
            telegraph = 0f;
            attackAnim = 0f;
            chargeTime = 0f;
            velocity = Vector2.zero;
            path.Clear();
            Position = game.world.NearestWalkable(at, radius);
        }
    }
}
