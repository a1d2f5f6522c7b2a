/*
 * Holds the hero's core-attack data and combat state and runs the core attacks themselves.
 * CoreMoves lists each hero kind's core moves, CoreUpgrades holds upgrade names and text per kind,
 * and CbMoves is a keyed table of beat timings. A rapid-fire burst runs across frames:
 * TickRapidFire counts rapidClock down and calls FireRapidArrow once per rapidInterval,
 * CancelRapidFire stops it on death or dash, and TryAttackFrame reads rapidPoseElapsed to choose
 * the bow pose. CoreChain, CoreSweep and CoreVolley each take an aim, a damage value, a CoreMove
 * and a critical flag, and apply a chain, an area sweep or projectiles to game.Enemies().
 */
using System.Collections.Generic;
using UnityEngine;

namespace SeltaVik
{
    public partial class Hero : Actor
    {
        /// <summary>
        /// Timing values with defaults and an aim-tracking flag; config holds the single instance
        /// this class creates.
        /// </summary>
        public class Profile { public float startup = .085f, duration = .28f, cancel = .035f, moveStart = .8f, moveRecover = 1f; public bool trackAim = true; }
        public bool PointerAttackActive { get; private set; } = true;
        Profile config = new Profile();
        /// <summary>
        /// Timing record for one entry in CbMoves: an array of beat offsets plus windup, period,
        /// radius and dot values.
        /// </summary>
        struct CbMove { public float[] beats; public float windup, period, radius, dot; }
        /// <summary>
        /// Each entry is built by Mv from a beat array and four numbers. The beat arrays hold one
        /// to four offsets; kernel has four, flurry three, and the others one.
        /// </summary>
        static readonly Dictionary<string, CbMove> CbMoves = new Dictionary<string, CbMove> {
            { "basic", Mv(new float[] { 0 }, .1f, .42f, 105, .25f) }, { "flurry", Mv(new float[] { 0, .3f, .6f }, .14f, .34f, 120, .05f) },
            { "rush", Mv(new float[] { .18f }, .12f, .4f, 145, -.35f) }, { "snare", Mv(new float[] { 0 }, .24f, .72f, 170, -1) },
            { "kernel", Mv(new float[] { 0, .27f, .54f, .9f }, .15f, .4f, 175, -1) }, { "counter", Mv(new float[] { 0 }, .12f, .38f, 130, .05f) } };
        /// <summary>
        /// Ten fixed equipment slot names, in a set order.
        /// </summary>
        public static readonly string[] Slots = { "weapon", "offhand", "head", "body", "hands", "feet", "belt", "ring_left", "ring_right", "amulet" };
        List<(int Slot, float Timer, int Priority)> queued = new List<(int Slot, float Timer, int Priority)>();
        enum ClickMode { None, Move, Attack, Interact }
        struct Pending { public bool active; public int slot, coreIndex; public CoreMove core; public Vector2 direction, target; public float power, spentCost; public bool critical, recast; }
        /// <summary>
        /// resource starts full at 100, which is also the cap CoreSweep enforces on the paladin
        /// refund. cbAim defaults to facing right so it is never a zero vector.
        /// </summary>
        Vector2 cbAim = Vector2.right; string cbMove = ""; float cbSpeed = 1; public float resource = 100f;
        static readonly Color Ember = new Color(1f, .55f, .2f), Smoke = new Color(.55f, .4f, .75f), Frost = new Color(.6f, .88f, 1f), Storm = new Color(.55f, .8f, 1f), Sun = new Color(1f, .82f, .45f), Plasma = new Color(.8f, .5f, 1f), Code = new Color(.5f, 1f, .62f);
        System.Collections.Generic.Dictionary<string, float> overclock = new System.Collections.Generic.Dictionary<string, float>();
        System.Collections.Generic.Dictionary<string, int> setRanks = new System.Collections.Generic.Dictionary<string, int>();
        System.Collections.Generic.HashSet<string> perfected = new System.Collections.Generic.HashSet<string>();
        System.Collections.Generic.Dictionary<string, float> procTimers = new System.Collections.Generic.Dictionary<string, float>();
        /// <summary>
        /// cooldowns has one entry for each of five indices. potions starts equal to maxPotions.
        /// </summary>
        public float[] cooldowns = new float[5]; public int potions = 5, maxPotions = 5; public float bonus = 1f, cooldownFactor = 1f; public string lastHitType = "";
        public int level = 1; public Dictionary<string, int> attributes = new Dictionary<string, int>();
        public readonly System.Collections.Generic.Dictionary<string, int> perks = new System.Collections.Generic.Dictionary<string, int>(); public string deniedText = ""; public int deniedSlot = -1;
        public List<Item> backpack = new List<Item>(), stash = new List<Item>();
        public Dictionary<string, Item> equipped = new Dictionary<string, Item>();
        float wardStrength = 1;
        List<Drone> drones = new List<Drone>(); int actionSlot = -1;
        List<Foe> cleaveHits = new List<Foe>(); List<SignatureFx> sigFx = new List<SignatureFx>();
        float lastBasicShot = -10;
        Dictionary<Foe, float> brands = new Dictionary<Foe, float>(); List<(Vector2 at, float time)> fireLine = new List<(Vector2, float)>(); HashSet<Foe> phoenixFed = new HashSet<Foe>();
        List<(SignatureFx fx, Vector2 at, float expiry, float damage)> shades = new List<(SignatureFx, Vector2, float, float)>();
        float sinceHurt = 3;
        Dictionary<Foe, int> rimeBolts = new Dictionary<Foe, int>(); Dictionary<Foe, float> rimeRest = new Dictionary<Foe, float>();
        List<(SignatureFx fx, Vector2 at)> runes = new List<(SignatureFx, Vector2)>(); HashSet<Foe> curtainFrozen = new HashSet<Foe>(); List<(Vector2 at, float expiry)> staticFields = new List<(Vector2, float)>();
        List<int> recentSpells = new List<int>(); Dictionary<Foe, float> dazzled = new Dictionary<Foe, float>(), witnessed = new Dictionary<Foe, float>();
        List<(Vector2 spot, float expires)> holyPath = new List<(Vector2, float)>();
        int boostCharges = 3; float lastRaidShot = -10;
        HashSet<Drone> dronesBefore = new HashSet<Drone>(); Dictionary<Drone, Vector2> droneSeen = new Dictionary<Drone, Vector2>(); Dictionary<Drone, float> droneGun = new Dictionary<Drone, float>();
        List<(SignatureFx fx, Vector2 spot, float expires)> scrap = new List<(SignatureFx, Vector2, float)>(), contrail = new List<(SignatureFx, Vector2, float)>();
        float lastStrike = -10, privilegeBudget = 20;
        HashSet<Foe> zeroDay = new HashSet<Foe>(); Dictionary<Foe, (float extra, int)> replay = new Dictionary<Foe, (float extra, int)>(); HashSet<Foe> lagged = new HashSet<Foe>();
        Dictionary<Foe, float> blueScreen = new Dictionary<Foe, float>(), breached = new Dictionary<Foe, float>();
        Dictionary<Foe, System.ValueTuple<string, int>> exploits = new Dictionary<Foe, System.ValueTuple<string, int>>();
        Dictionary<Foe, float> infected = new Dictionary<Foe, float>(), infectClock = new Dictionary<Foe, float>();
        List<float> counterTimes = new List<float>();
        List<(float at, float, float, Vector2, float[])> snapshots = new List<(float at, float, float, Vector2, float[])>();
        /// <summary>
        /// Tests the float element of the tuple against sigClock, so an entry whose time equals the
        /// current clock already counts as expired.
        /// </summary>
        bool Expired(System.ValueTuple<Vector2, float> f) { return f.Item2 <= sigClock; }
        public int BufferedSkill { get; private set; } = -1;
        List<Vector2> clickPath = new List<Vector2>();
        int staffHitFrame3458 = -1;
        List<Foe> whirlwindTargets = new List<Foe>();
        public readonly List<SkillField> fields = new List<SkillField>();
        float rapidInterval = .075f;
        /// <summary>
        /// Reused buffer for CoreSweep. It keeps a copy of the enemy list so that damage applied
        /// during the loop does not change the collection being iterated.
        /// </summary>
        readonly List<Foe> coreSweepTargets = new List<Foe>();
        /// <summary>
        /// One core attack. The count fields default to 7 arrows, 2 ricochets, 3 jumps, 3 contacts
        /// and 1 projectile. CoreSweep reads wardSeconds and wardMultiplier only when wardSeconds
        /// is above zero, and then uses 1 - wardMultiplier as the ward strength.
        /// </summary>
        public class CoreMove { public string name, copy; public float rate, cost, damage, reach, wardSeconds; public bool linePierce, channel, anchoredEcho001; public int arrows = 7, ricochets = 2, jumps = 3, contacts = 3, projectiles = 1; public float wardMultiplier = 1f; }
        /// <summary>
        /// Keyed by hero kind. The paladin list has four moves and the others three. Sanctum
        /// Cyclone is the only entry built with an object initializer and the only one that sets
        /// channel.
        /// </summary>
        static readonly Dictionary<string, CoreMove[]> CoreMoves = new Dictionary<string, CoreMove[]> {
            { "seltavik", new[] {
                M("Rapid Fire", .65f, 22, .3f, 570, "One press rapidly fires 7 arrows, each dealing 30% attack damage and ricocheting to up to 2 nearby enemies."),
                M("Ember Fan", .4f, 8, .28f, 390, "Three diverging fire arrows clear nearby packs. Shorter reach and weaker focused damage than Rapid Fire."),
                M("Cinder Lance", .48f, 9, .85f, 650, "A slower piercing fire arrow hits up to three lined-up foes. Strong reach; narrow coverage.") } },
            { "angela", new[] {
                M("Storm Conduit", .38f, 9, .62f, 430, "Chain lightning through three nearby enemies. Jumps lose 40% damage; costly against lone targets."),
                M("Frost Stream", .3f, 7, .55f, 510, "Fast ice lances chill a single target. Control dangerous pursuers; less pack damage than chain lightning."),
                M("Astral Splinters", .42f, 8, .27f, 340, "Three arcane shards spread at close range. Strong close pressure, but requires dangerous positioning.") } },
            { "codebreaker", new[] {
                M("Circuit Reaver", .32f, 8, .78f, 115, "Perform a quick forward baton sweep. Spend Sync built by basic combos and counters; very short reach."),
                M("Breach Thrust", .42f, 10, 1.2f, 180, "A narrow, long baton thrust rewards precise aim against one enemy. Misses foes on your flanks."),
                M("Guard Break", .4f, 8, .55f, 135, "A sweeping baton strike pushes ordinary enemies back. Less damage; successful contact grants brief protection.") } },
            { "paladin", new[] {
                M("Radiant Reaping", .48f, 10, 1.05f, 155, "Deliver a broad golden hammer cleave. Excels against clustered foes; spends Conviction and commits you in melee."),
                M("Sunbolts", .42f, 7, .62f, 440, "Launch a golden hammer bolt at range. Safer reach, but less damage than melee cleaves."),
                M("Halo Sweep", .5f, 11, .74f, 145, "A full-circle hammer sweep hits surrounding foes and grants a brief 15% ward. Expensive defensive pressure."),
                new CoreMove { name = "Sanctum Cyclone", rate = .2f, cost = 3.2f, damage = .3f, reach = 145, channel = true, copy = "Hold Core to spin your hammer while moving at 80% speed. Release to stop. Hit every visible nearby enemy in a full circle for 30% attack damage every 0.2 seconds. The first step is paid immediately. Resource exhaustion, a new basic attack, dodge, another skill or a menu stops the spin. Hits do not refund Conviction." } } },
            { "lyra", new[] {
                M("Pulse Lance", .24f, 6, .48f, 540, "Fire a piercing plasma lance through up to three targets. Line up enemies; drains Battery."),
                M("Burst Driver", .44f, 8, .75f, 460, "Explosive plasma rounds splash clustered enemies. Slower fire and no piercing."),
                M("Twin Pulse", .2f, 7, .3f, 370, "Twin rapid plasma shots concentrate damage. High battery drain and shorter range than Pulse Lance.") } } };
        /// <summary>
        /// Name and description pairs per hero kind. Paladin has four pairs and every other kind
        /// has three, matching the move counts in CoreMoves.
        /// </summary>
        public static readonly Dictionary<string, (string, string)[]> CoreUpgrades = new Dictionary<string, (string, string)[]> {
            { "seltavik", new[] { ("Chainfire", "Each of the seven arrows can ricochet a third time."), ("Fivefold Fan", "Ember Fan fires five arrows instead of three."), ("Throughline", "Cinder Lance pierces up to five enemies.") } },
            { "angela", new[] { ("Living Circuit", "Storm Conduit chains to a fourth target."), ("Glacial Thread", "Frost Stream pierces and chills two lined-up enemies."), ("Constellation", "Astral Splinters releases five shards instead of three.") } },
            { "codebreaker", new[] { ("Extended Bus", "Circuit Reaver gains 30 reach for safer cleaves."), ("Breach Cascade", "Breach Thrust hits every enemy along its narrow attack line."), ("Counterbuffer", "Connecting Guard Break grants a 20% protective ward for one second.") } },
            { "paladin", new[] { ("Solar Arc", "Radiant Reaping gains 35 reach."), ("Judgment Line", "Sunbolts pierce up to three enemies."), ("Sheltering Halo", "A connected Halo Sweep extends its 15% ward to two seconds."), ("Unbroken Circuit", "A connected Cyclone step grants 20% damage reduction until the next step. This protection ends immediately when the channel stops and stacks with independent wards.") } },
            { "lyra", new[] { ("Rail Capacitor", "Pulse Lance pierces up to five enemies."), ("Overpressure", "Burst Driver gains 20% impact damage and 80 reach."), ("Tri-Pulse", "Twin Pulse adds a third concentrated plasma shot.") } } };
        /// <summary>
        /// Frame indices TryAttackFrame steps through within one arrow interval, chosen by how far
        /// the interval has progressed.
        /// </summary>
        static readonly int[] RapidShotFrames = { 2, 3, 0, 1 };
        /// <summary>
        /// Alternate frame sequence, used when NightFirePainted2975 is true.
        /// </summary>
        static readonly int[] RapidShotFrames2975 = { 2, 2, 1, 1 };
        /// <summary>
        /// Five rows of eight points each.
        /// </summary>
        static readonly Vector2[][] BowHand3057 = {
            new[] { new Vector2(93, 146), new Vector2(62, 121), new Vector2(54, 140), new Vector2(-74, 143), new Vector2(-90, 158), new Vector2(-62, 170), new Vector2(-45, 197), new Vector2(56, 176) },
            new[] { new Vector2(80, 165), new Vector2(65, 145), new Vector2(25, 143), new Vector2(-43, 144), new Vector2(-65, 155), new Vector2(-63, 156), new Vector2(-25, 180), new Vector2(15, 158) },
            new[] { new Vector2(62, 157), new Vector2(61, 138), new Vector2(25, 144), new Vector2(-31, 146), new Vector2(-58, 145), new Vector2(-25, 158), new Vector2(-12, 178), new Vector2(42, 173) },
            new[] { new Vector2(64, 155), new Vector2(64, 138), new Vector2(25, 144), new Vector2(-28, 143), new Vector2(-60, 153), new Vector2(-24, 156), new Vector2(-13, 182), new Vector2(44, 171) },
            new[] { new Vector2(92, 153), new Vector2(83, 129), new Vector2(25, 144), new Vector2(-57, 143), new Vector2(-70, 154), new Vector2(-63, 156), new Vector2(-30, 180), new Vector2(45, 173) } };
        static readonly Dictionary<Sprite, int> bowHandKeys3057 = new Dictionary<Sprite, int>();
        /// <summary>
        /// Returns a fractional frame index into clip.frames, or delegates when neither special
        /// pose applies.
        /// </summary>
        protected override bool TryAttackFrame(Clip clip, out float position)
        {
            position = 0;
            if (WhirlwindChanneling)
            {
                // While whirlwind is channelling, cycle is the fraction of the current turn,
                // wrapping from 0 back to 1 every WhirlwindTurnSeconds.
                var cycle = Mathf.Repeat(whirlwindAge / WhirlwindTurnSeconds, 1);
                // Maps the cycle onto the frames from Contact to the last frame. With 8 frames,
                // Contact 3 and a half-finished turn, this gives 3 + 0.5 × 4 = 5. The Min keeps
                // the result at or below frame 7.
                position = Mathf.Min(clip.Contact + cycle * (clip.frames.Length - 1 - clip.Contact), clip.frames.Length - 1);
                return true;
            }
            // Neither whirlwind nor rapid fire applies, so frame selection goes to the night-fire
            // path.
            if (!RapidFirePose) return TryNightFireFrame2975(clip, out position);
            var phase = Mathf.Clamp01(rapidPoseElapsed / rapidInterval);
            var frames = NightFirePainted2975 ? RapidShotFrames2975 : RapidShotFrames;
            // With arrows left, phase picks a slot in the frame table. A phase of 0.6 with four
            // entries gives slot 2, which is frame 0 in RapidShotFrames. The Min keeps phase 1.0
            // from indexing slot 4. After the last arrow, frame 2 is held for the first half of
            // the interval and frame 3 after that.
            var index = rapidLeft > 0 ? frames[Mathf.Min((int)(phase * frames.Length), frames.Length - 1)] : phase < .5f ? 2 : 3;
            // Clamps the index so a clip with fewer frames than the table expects still gets a
            // valid index.
            position = Mathf.Clamp(index, 0, clip.frames.Length - 1);
            return true;
        }
        void CancelRapidFire()
        {
            // Clears attackTimer only when the burst was interrupted with arrows left, so a burst
            // that finished keeps its recovery timer.
            if (rapidLeft > 0) attackTimer = 0;
            rapidLeft = 0; rapidPose = false;
        }
        void TickRapidFire(float dt)
        {
            if (!rapidPose) return;
            // Death or an active dash ends the burst before any more arrows are fired this frame.
            if (dead || dashTime > 0) { CancelRapidFire(); return; }
            rapidClock -= dt; rapidPoseElapsed += dt;
            // Fires to catch up when dt is longer than an interval. Starting from 0 with dt 0.2
            // and interval 0.075, the clock goes to -0.2, -0.125, -0.05 and then 0.025, firing
            // three arrows. Adding the interval, rather than resetting the clock, keeps the
            // leftover time.
            while (rapidLeft > 0 && rapidClock <= 0) { rapidClock += rapidInterval; FireRapidArrow(); }
            // The pose ends only when no arrows are left and the clock has also run out. This lets
            // the last arrow's pose play for a full interval.
            if (rapidLeft <= 0 && rapidClock <= 0) rapidPose = false;
        }
        void FireRapidArrow()
        {
            if (rapidLeft <= 0) return;
            // Resetting rapidPoseElapsed restarts the per-arrow phase that TryAttackFrame reads.
            rapidLeft--; rapidPoseElapsed = 0;
            // Aims at aimTarget only when it is more than 8 units away (squared distance 64).
            // Otherwise it keeps rapidAim, so a cursor on the hero never yields a near-zero
            // direction.
            var aim = (aimTarget - Position).sqrMagnitude > 64 ? (aimTarget - Position).normalized : rapidAim;
            facing = attackFacing = aim;
            // The spawn point comes from world.Sweep between Position and a point 22 units along
            // the aim. Each arrow gets a random rotation of up to 0.035 either way.
            var p = game.Shoot(game.world.Sweep(Position, Position + aim * 22, 0), V.Rotated(aim, Random.Range(-.035f, .035f)), rapidDamage, false, 0, rapidCritical, kind);
            // Per-arrow ricochet count and reach are copied from the burst's stored values.
            p.skillTag = "sustained"; p.ricochets = rapidRicochets; p.SetReach(rapidReach);
            // The attack lasts one interval plus 0.045 scaled down by AttackSpeed. attackAnim is
            // set to the portion of attackLength past releaseFraction, and UpdateAnimation(0)
            // applies that pose immediately.
            BeginAttack(aim, rapidInterval + .045f / AttackSpeed(), 0, true); attackAnim = attackLength * (1 - releaseFraction); UpdateAnimation(0); game.sound.Play("shot");
        }
        /// <summary>
        /// Chain lightning. It first picks a starting foe in front of the hero, then jumps up to
        /// move.jumps times, each time to the nearest foe not yet hit.
        /// </summary>
        void CoreChain(Vector2 aim, float damage, CoreMove move, bool critical)
        {
            Foe first = null; var range = move.reach;
            foreach (var e in game.Enemies())
            { var d = e.Position - Position; if (d.magnitude <= range && Vector2.Dot(aim, d.normalized) >= .86f && game.world.ClearSight(Position, e.Position)) { first = e; range = d.magnitude; } }
            var hit = new List<Foe>(); var from = Position;
            for (var j = 0; j < move.jumps && first != null; j++)
            {
                // Damage falls by 40% per jump: full, then 60%, then 36% with the default three
                // jumps. The damage reported to the feedback call is the hp actually lost, never
                // negative. Only the first arc starts from CastOrigin.
                hit.Add(first); float prior = first.hp; first.TakeDamage(damage * Mathf.Pow(.6f, j), Position, critical, "lightning"); LightstormHitFeedback3458(first, from, "lightning", Mathf.Max(0, prior - first.hp), critical); SkillField.Arc(game, from, first.Position, j == 0 ? CastOrigin : (Vector2?)null); from = first.Position; first = null; var r = 175f;
                // The next target is the nearest foe not already in hit, within 175 of the last
                // one hit and in clear sight from it. If none qualifies, first stays null and the
                // loop ends.
                foreach (var e in game.Enemies())
                    if (!hit.Contains(e) && Vector2.Distance(e.Position, from) <= r && game.world.ClearSight(from, e.Position))
                    { first = e; r = Vector2.Distance(e.Position, from); }
            }
            // When nothing was hit, an arc 180 units along the aim is drawn on its own.
            if (hit.Count == 0) SkillField.Arc(game, Position, Position + aim * 180, CastOrigin);
        }
        void CoreSweep(int variant, Vector2 aim, float damage, CoreMove move, bool critical)
        {
            var color = kind == "codebreaker" ? CbAccent2400 : V.Hex("f1c26d", 1f);
            // Minimum dot product with the aim. Paladin variant 2 uses -1, which covers the full
            // circle, and other paladin moves use 0, the front half. For other kinds, variant 2
            // uses -0.25, variant 1 uses 0.88 for a narrow thrust, and variant 0 uses 0.3.
            float dot = kind == "paladin" ? (variant == 2 ? -1f : 0f) : variant == 2 ? -.25f : variant == 1 ? .88f : .3f;
            var hit = 0; coreSweepTargets.Clear(); coreSweepTargets.AddRange(game.Enemies());
            try
            {
                // Null and dead entries in the copied list are skipped, because earlier hits in
                // the same sweep may have killed them.
                foreach (var e in coreSweepTargets) if (e != null && !e.dead)
                {
                    // Reach is extended by each foe's HitRadius, so large foes are caught at their
                    // edge.
                    var d = e.Position - Position; if (d.magnitude > move.reach + e.HitRadius || Vector2.Dot(aim, d.normalized) < dot || !game.world.ClearSight(Position, e.Position)) continue;
                    e.TakeDamage(damage, Position, critical, kind == "paladin" ? "holy" : "physical"); hit++;
                    // Only codebreaker variant 2 pushes foes back, with a knock of 255 along the
                    // hit direction, and bosses are exempt.
                    if (kind == "codebreaker" && variant == 2 && !e.boss) e.knock = d.normalized * 255;
                    game.Burst(e.Position + new Vector2(0, 45), 45, color, .2f, 3, V.Angle(aim), false, false);
                    // Codebreaker variant 1 stops after its first hit unless linePierce is set.
                    // "First" means first in enemy list order, not nearest.
                    if (kind == "codebreaker" && variant == 1 && !move.linePierce) break;
                }
            }
            finally { coreSweepTargets.Clear(); }
            if (hit > 0)
            {
                if (kind == "paladin")
                {
                    // Any paladin hit refunds 3 resource, capped at 100. Multiple hits in one
                    // sweep still refund only 3.
                    resource = Mathf.Min(100, resource + 3);
                    // Without an upgrade ward, the Halo Sweep ward is 1 - 0.85 = 0.15 for 0.55
                    // seconds. With wardSeconds set, it uses that duration and 1 - wardMultiplier.
                    if (variant == 2) Protect(1 - (move.wardSeconds > 0 ? move.wardMultiplier : .85f), move.wardSeconds > 0 ? move.wardSeconds : .55f);
                }
                // A codebreaker ward happens only when wardSeconds is set and at least one foe was
                // hit.
                if (move.wardSeconds > 0 && kind == "codebreaker") Protect(1 - move.wardMultiplier, move.wardSeconds);
            }
            // The sweep's visual burst plays whether or not anything was hit.
            game.Burst(Position + aim * 40 + new Vector2(0, 45), move.reach, color, .22f, 4, V.Angle(aim), false, false);
        }
        void CoreVolley(int variant, Vector2 aim, float damage, CoreMove move, bool critical)
        {
            // Spreads the shots evenly around the aim. With three projectiles and step 0.19, the
            // offsets are -0.19, 0 and 0.19. Lyra uses a tighter step of 0.07.
            for (var j = 0; j < move.projectiles; j++)
            { var d = kind == "lyra" ? .07f : .19f; var ad = V.Rotated(aim, (j - (move.projectiles - 1) * .5f) * d);
              // Mode 1 applies to Seltavik variant 2, Lyra variant 0, or any move with more than
              // one contact. Lyra variant 1 gets mode 2, and everything else gets 0.
              var mode = kind == "seltavik" && variant == 2 || kind == "lyra" && variant == 0 || move.contacts > 1 ? 1 : kind == "lyra" && variant == 1 ? 2 : 0;
              if (kind == "paladin" && variant == 1) mode = move.contacts > 1 ? 1 : 0;
              // maxContacts comes from the move only in mode 1 and is 1 otherwise. Angela variant
              // 1 shots are tagged frost with the ice element; other Angela shots use magic.
              var p = game.Shoot(game.world.Sweep(Position, Position + ad * 22, 0), ad, damage, false, mode, critical, kind); p.skillTag = kind == "angela" && variant == 1 ? "frost" : "sustained"; if (kind == "angela") p.SetStaffElement3458(variant == 1 ? "ice" : "magic"); p.maxContacts = mode == 1 ? move.contacts : 1; p.SetReach(move.reach); }
        }
        internal void QuietDefaultWithoutSave015(bool value)
        {
            // Works on a copy of AppearanceState001. It stores the result only when SetDefault
            // reports a change for this kind, and passes false to StoreAppearance001.
            var appearance = AppearanceState001;
            if (appearance.SetDefault(kind, value)) StoreAppearance001(appearance, false);
        }
    }
}
