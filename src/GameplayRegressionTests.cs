/*
 * Runs live regression checks on each hero's Core attacks at ranks 0 to 2, and on the rapid-fire
 * and single or held bow animations. It drives the real hero, projectile and zone code against
 * fixed target layouts. CorePrepare clears actors, rebuilds the skill tree with the chosen Core
 * upgraded, and resets transient action state. CoreTarget then places unkillable dummies, which
 * CoreHitCount counts as hit once they lose HP. CoreRelease activates and releases through
 * production and reflected calls while checking resource spending, and the cases step projectiles
 * by hand in fixed ticks. Game mode, auto-aim and bot input are shared Game state that these
 * methods overwrite and only partly restore.
 */
using System;
using System.Collections.Generic;
using UnityEngine;

namespace SeltaVik
{
    /// Live coverage for disjoint skill-tree choices, including rank-dependent
    /// rules that cannot be seen from a configuration-only checklist.
    public partial class Game
    {
        /// <summary>
        /// Runs one step so that an exception becomes a failed Check carrying the label, and later
        /// steps still run. It reports InnerException when there is one, such as the wrapper a
        /// reflected call throws, and otherwise the exception itself.
        /// </summary>
        void CoreGuarded(Action action, string label)
        {
            try { action(); }
            catch (Exception e) { Check(false, label + " exception: " + (e.InnerException ?? e)); }
        }

        /// <summary>
        /// Reads the hero's overclock dictionary through CoreGet. CorePrepare clears it so bonuses
        /// from an earlier case cannot change later damage or cost checks.
        /// </summary>
        Dictionary<string, float> CoreOverclock() =>
            CoreGet<Dictionary<string, float>>("overclock", hero);

        /// <summary>
        /// Destroys every enemy, projectile, zone, spark and hero field and empties their lists, so
        /// each case starts with no stray actors. Each object is deactivated before Destroy because
        /// Unity's Destroy is deferred to the end of the frame, and these checks run inside one
        /// frame. The `if (x)` tests use Unity's object truthiness, which skips entries that are
        /// already destroyed.
        /// </summary>
        void CoreClearActors()
        {
            foreach (var foe in foes) if (foe) { foe.gameObject.SetActive(false); Destroy(foe.gameObject); }
            foes.Clear(); coreTargets.Clear(); boss = null;
            enemyCache.Clear(); enemyCells.Clear(); enemyFrame = -1;
            // Projectiles are retired through their own Retire call, not just deactivated, before
            // being destroyed.
            foreach (var shot in projectiles) if (shot) { shot.Retire(); Destroy(shot.gameObject); }
            projectiles.Clear();
            foreach (var zone in zones) if (zone) { zone.gameObject.SetActive(false); Destroy(zone.gameObject); }
            zones.Clear();
            foreach (var spark in sparks) if (spark) { spark.gameObject.SetActive(false); Destroy(spark.gameObject); }
            // Spark.live is a static counter, so it is zeroed to match the emptied list.
            sparks.Clear(); Spark.live = 0;
            foreach (var field in hero.fields) if (field) { field.gameObject.SetActive(false); Destroy(field.gameObject); }
            hero.fields.Clear(); lastStruck = null;
        }

        /// Removes death/input/aim/queue/cast state while preserving prepared
        /// stats, resources, cores and their bounded upgrades.
        void CoreResetAction()
        {
            // Timers, invulnerability and facing return to neutral values. aimTarget is placed 600
            // along +x, the same direction the target layouts use.
            hero.ClearQueue(); hero.ClearPointerIntent();
            hero.attackTimer = hero.attackAnim = hero.dashTime = 0f;
            hero.dead = false; hero.godMode = false; hero.invincible = 0f;
            hero.facing = Vector2.right;
            hero.aimTarget = hero.Position + Vector2.right * 600f;
            // pending is replaced with a fresh instance of whatever type its field declares, so
            // the reset does not need to name that type.
            CoreSet("pending", hero, Activator.CreateInstance(CoreHeroField("pending").FieldType));
            CoreSet("releaseWait", hero, 0f);
            CoreSet("rapidLeft", hero, 0);
            CoreSet("rapidPose", hero, false);
            CoreSet("rapidPoseElapsed", hero, 0f);
            CoreSet("rapidClock", hero, 0f);
            CoreSet("cbMove", hero, "");
            CoreSet("guardRecovery", hero, 0f);
            CoreSet("guardTime", hero, 0f);
            // Clears the first five cooldown slots, indices 0 to 4, so the array must hold at
            // least five.
            for (int i = 0; i < 5; i++) hero.cooldowns[i] = 0f;
            inputGuard = 0;
            // The mode stays paused during setup; CoreIncomingWard switches to Play only around
            // its damage call and then restores the previous mode.
            mode = GameMode.Pause;
            // A new BotInput discards any move or attack input left over from the previous case.
            Controls.Bot = new BotInput();
        }

        /// <summary>
        /// Rebuilds the hero at origin at level 30 with a new tree whose sustained Core is index,
        /// then upgrades it rank times with each call checked; for example, rank 2 calls
        /// UpgradeCore twice. crit is zeroed after RecalculateEquipment so the recalculation cannot
        /// set it back, which keeps damage comparisons deterministic. Resource and action state are
        /// set last so nothing during setup spends or queues.
        /// </summary>
        void CorePrepare(Vector2 origin, int index, int rank)
        {
            CoreClearActors();
            hero.Position = origin;
            hero.level = 30;
            hero.tree = new SkillTree(hero.kind) { level = hero.level, sustained = index };
            hero.mechTime = hero.protocolTime = hero.wardTime = 0f;
            hero.ultimate = null;
            CoreSet("wardStrength", hero, 1f);
            hero.RecalculateEquipment();
            hero.crit = 0f;
            CoreOverclock().Clear();
            for (int level = 0; level < rank; level++)
                Check(hero.tree.UpgradeCore(index), hero.kind + " prepares Core " + index +
                    " rank " + rank);
            // A known starting resource of 100 is what CoreRelease's cost arithmetic relies on,
            // and every configured cost is checked to be below it.
            hero.resource = 100f;
            CoreResetAction();
        }

        /// <summary>
        /// Finds a spot where every probe offset is walkable and in clear sight of the candidate.
        /// It tries the hero's current position first, then each interior walkable cell row by row,
        /// and returns false with the hero's position if none fits. The probes cover the space the
        /// cases use; for example, the spread targets at distance 292 fall inside the fan probes
        /// that reach 340.
        /// </summary>
        bool CoreFindOpenOrigin(out Vector2 origin)
        {
            var takenProbes = new List<Vector2>();
            bool Free(Vector2 candidate)
            {
                foreach (var offset in takenProbes)
                    if (!world.Walkable(candidate + offset) ||
                        !world.ClearSight(candidate, candidate + offset)) return false;
                return true;
            }
            // Probes run along +x to 660, along V.Rotated offsets at ±0.04 to 660, and at ±0.19
            // and ±0.38 to 340, plus 100 to the left, up and down. All steps are 20 apart.
            for (float x = 0f; x <= 660f; x += 20f) takenProbes.Add(Vector2.right * x);
            foreach (float angle in new[] { -0.04f, 0.04f })
                for (float x = 20f; x <= 660f; x += 20f)
                    takenProbes.Add(V.Rotated(Vector2.right, angle) * x);
            foreach (float angle in new[] { -0.38f, -0.19f, 0.19f, 0.38f })
                for (float x = 20f; x <= 340f; x += 20f)
                    takenProbes.Add(V.Rotated(Vector2.right, angle) * x);
            foreach (var direction in new[] { Vector2.left, Vector2.up, Vector2.down })
                for (float x = 20f; x <= 100f; x += 20f) takenProbes.Add(direction * x);
            if (Free(hero.Position)) { origin = hero.Position; return true; }
            // Border rows and columns are skipped; only cells that WalkableCell reports walkable
            // are converted to world positions and probed.
            for (int y = 1; y < world.depth - 1; y++)
                for (int x = 1; x < world.width - 1; x++)
                    if (world.WalkableCell(x, y))
                    {
                        var candidate = Iso.World(x, y);
                        if (Free(candidate)) { origin = candidate; return true; }
                    }
            origin = hero.Position; return false;
        }

        /// <summary>
        /// Spawns a wolf at hero.Position plus offset and checks it landed there, because a target
        /// placed anywhere else would break the layout geometry. It becomes a 100000 HP training
        /// dummy with no armor, movement, knockback, block or invulnerability, so any hit shows as
        /// HP loss without a kill. Insertion order in coreTargets matters, because some cases index
        /// into it.
        /// </summary>
        Foe CoreTarget(Vector2 offset)
        {
            var position = hero.Position + offset;
            var target = SpawnEnemy("wolf", position, false);
            Check(Vector2.Distance(target.Position, position) < 0.01f,
                "Fixture target occupies an actual open floor position");
            target.maxHp = target.hp = 100000f;
            target.armor = target.invincible = target.blockTime = target.moveSpeed = 0f;
            target.dead = false; target.trainingDummy = true; target.practice = false;
            target.knock = target.recoil = Vector2.zero;
            coreTargets.Add(target);
            return target;
        }

        void CoreLine(int count)
        {
            // Targets start 80 along +x and are spaced 90 apart, e.g. three targets at
            // +0, +90 and +180 beyond it.
            for (int i = 0; i < count; i++) CoreTarget(Vector2.right * (80 + 90f * i));
        }

        /// <summary>
        /// Counts targets that lost more than 0.01 HP. Because targets start full and do not die,
        /// this gives the number of distinct targets struck, however many times each was hit.
        /// </summary>
        int CoreHitCount()
        {
            int hits = 0;
            foreach (var target in coreTargets)
                if (target.hp < target.maxHp - 0.01f) hits++;
            return hits;
        }

        /// <summary>
        /// Counts only active projectiles. Retired arrows stay in the list, which is why the
        /// cadence checks use projectiles.Count to count every emission.
        /// </summary>
        int CoreActiveShots()
        {
            int count = 0;
            foreach (var shot in projectiles) if (shot.active) count++;
            return count;
        }

        /// <summary>
        /// Applies a real 100-point physical hit from 80 units to the left and compares the HP lost
        /// against the expected multiplier within 0.05. For example, with both global scales at 1
        /// and a ward of 0.85, the hero should lose 85 HP. Armor, HP, max HP and mode are restored
        /// in finally even if a call throws.
        /// </summary>
        void CoreIncomingWard(float multiplier, string label)
        {
            float oldArmor = hero.armor, oldHp = hero.hp, oldMax = hero.maxHp;
            GameMode oldMode = mode;
            try
            {
                // With zero armor, the HP lost is 100 × DamageMultiplier × DamageScale() ×
                // multiplier.
                hero.armor = 0f; hero.hp = hero.maxHp = 10000f;
                hero.invincible = 0f; mode = GameMode.Play;
                hero.TakeDamage(100f, hero.Position + Vector2.left * 80f,
                    false, "physical");
                CoreNear(10000f - hero.hp, 100f * Prefs.DamageMultiplier *
                    DamageScale() * multiplier, label + " actually reduces incoming HP damage", 0.05f);
            }
            finally
            {
                hero.armor = oldArmor; hero.hp = oldHp; hero.maxHp = oldMax; mode = oldMode;
            }
        }

        /// <summary>
        /// Steps projectiles in 0.01 s increments, so the default 1.6 s gives 160 steps. Each step
        /// iterates over a copy so the list can change during a tick, and zones and enemies are not
        /// advanced here.
        /// </summary>
        void CoreTickShots(float seconds = 1.6f)
        {
            for (int i = 0; i < Mathf.CeilToInt(seconds / 0.01f); i++)
                foreach (var shot in new List<Projectile>(projectiles))
                    if (shot && shot.active) shot.Tick(0.01f);
        }

        /// <summary>
        /// Activates the Core through CoreAttack and checks the windup leaves resource unchanged.
        /// It then invokes ReleaseAction and expects exactly committed.cost to be spent, with 3
        /// returned when refund is true; for example, starting at 100 with cost 19.8 and a refund
        /// leaves 83.2. A second ReleaseAction must spend nothing and add no active shot.
        /// </summary>
        void CoreRelease(string label, Hero.CoreMove committed, bool refund = false)
        {
            float before = hero.resource;
            Check(hero.CoreAttack(), label + " activates through production CoreAttack");
            CoreNear(hero.resource, before, label + " windup does not spend twice", 0.015f);
            CoreInvoke("ReleaseAction", hero);
            float expected = before - committed.cost + (refund ? 3f : 0f);
            CoreNear(hero.resource, expected,
                label + " releases exact configured resource cost", 0.015f);
            float released = hero.resource;
            int shots = CoreActiveShots();
            CoreInvoke("ReleaseAction", hero);
            CoreNear(hero.resource, released, label + " duplicate release cannot charge again", 0.015f);
            Check(CoreActiveShots() == shots, label + " duplicate release cannot create another volley");
        }

        /// <summary>
        /// Prepares one hero, Core and rank, then checks the configured cost equals the base cost
        /// with a 10% discount at any rank above 0, so a base of 22 becomes 19.8. It checks the
        /// description mentions owned upgrades, then runs a layout picked by kind plus index.
        /// Expected hit counts differ only at rank 2, and an unknown combination fails rather than
        /// passing. Afterwards every target must still be alive.
        /// </summary>
        void CoreRankCombatCase(Vector2 origin, int index, int rank)
        {
            CorePrepare(origin, index, rank);
            string label = hero.kind + " Core " + index + " rank " + rank;
            var release = hero.CoreConfigured(index);
            float expectedCost = Hero.CoreOption(hero.kind, index).cost * (rank > 0 ? 0.9f : 1f);
            CoreNear(release.cost, expectedCost,
                label + " displayed/configured efficiency price", 0.015f);
            Check(release.cost > 0f && release.cost < 100f,
                label + " bounded positive cost");
            if (rank > 0) Check(hero.CoreDescription(index).Contains("10%"),
                label + " owned efficiency described");
            if (rank == 2) Check(hero.CoreDescription(index).Contains(
                    Hero.CoreUpgrades[hero.kind][index].Item1),
                label + " owned mechanical upgrade described");
            // Keys look like "paladin2"; stacked labels share one layout because those heroes are
            // expected to behave the same way in it.
            switch (hero.kind + index)
            {
                case "angela0":
                    // Four lined targets: the chain must hit 3 below rank 2 and 4 at rank 2,
                    // instantly and without creating any projectile.
                    CoreLine(4);
                    CoreRelease(label, release);
                    int chainHits = CoreHitCount();
                    Check(chainHits == (rank == 2 ? 4 : 3),
                        label + " direct chain damages correct distinct targets");
                    Check(CoreActiveShots() == 0, label + " chain stays instant instead of creating projectiles");
                    break;
                case "angela1":
                    CoreLine(3);
                    CoreRelease(label, release);
                    CoreTickShots();
                    // A target counts as chilled when its chill is above zero; one target is
                    // expected below rank 2 and two at rank 2, for both damage and chill.
                    int chilled = 0;
                    foreach (var bow in coreTargets) if (bow.chill > 0f) chilled++;
                    Check(CoreHitCount() == (rank == 2 ? 2 : 1) && chilled == (rank == 2 ? 2 : 1),
                        label + " glacial upgrade damages and chills two actual lined-up targets");
                    break;
                case "lyra0":
                case "seltavik2":
                    // A single projectile, once ticked, must have damaged 3 of the 5 lined targets
                    // below rank 2 and all 5 at rank 2.
                    CoreLine(5);
                    CoreRelease(label, release);
                    Check(CoreActiveShots() == 1, label + " remains one precision projectile");
                    CoreTickShots();
                    Check(CoreHitCount() == (rank == 2 ? 5 : 3),
                        label + " piercing stops after actual upgraded contact count");
                    break;
                case "lyra1":
                    // The second target sits 80 above the first, off the shot's path, so only the
                    // splash zone can reach it. The zone is ticked once by hand because
                    // CoreTickShots advances only projectiles.
                    var first = CoreTarget(Vector2.right * 180f);
                    var behind = CoreTarget(Vector2.right * 180f + Vector2.up * 80f);
                    CoreRelease(label, release);
                    Check(CoreActiveShots() == 1, label + " remains one explosive round");
                    CoreTickShots();
                    float firstLoss = first.maxHp - first.hp;
                    float power = hero.Power();
                    // Impact damage is 0.75 times Power, or 0.9 times at rank 2. The zone's damage
                    // must equal 0.45 times Power times release.damage.
                    CoreNear(firstLoss, power * (rank == 2 ? 0.9f : 0.75f),
                        label + " actual upgraded impact damage", 0.05f);
                    Check(behind.hp == behind.maxHp && zones.Count == 1,
                        label + " impact creates splash separately without piercing");
                    CoreNear(zones[0].damage, hero.Power() * release.damage * 0.45f,
                        label + " splash follows upgraded impact power", 0.05f);
                    zones[0].Tick(0.01f);
                    Check(behind.hp < behind.maxHp, label + " actual explosion reaches a nearby secondary target");
                    break;
                case "lyra2":
                    var marked = CoreTarget(Vector2.right * 180f);
                    CoreRelease(label, release);
                    int add = CoreActiveShots();
                    Check(add == (rank == 2 ? 3 : 2), label + " emits upgraded concentrated projectile count");
                    CoreTickShots();
                    float loss = marked.maxHp - marked.hp;
                    // Each connected shot is expected to deal 0.3 times Power, so 2 shots give 0.6
                    // times Power and 3 shots at rank 2 give 0.9 times Power.
                    CoreNear(loss, hero.Power() * 0.3f * (rank == 2 ? 3 : 2),
                        label + " additional shot actually increases connected damage", 0.05f);
                    break;
                case "codebreaker0":
                case "paladin0":
                    CoreTarget(Vector2.right * 80f);
                    // This target stands 41 past the base option's reach, for example 141 for a
                    // reach of 100, so only the rank-2 reach upgrade lets it be hit. Paladin
                    // passes refund, so 3 resource is expected back.
                    CoreTarget(Vector2.right * (Hero.CoreOption(hero.kind, index).reach + 41f));
                    CoreRelease(label, release, hero.kind == "paladin");
                    Check(CoreHitCount() == (rank == 2 ? 2 : 1),
                        label + " reach upgrade makes boundary enemy reachable");
                    break;
                case "codebreaker1":
                    // Three targets lie at 50, 100 and 150 along +x, and a flank target sits 100
                    // up; that flank is coreTargets[3] because of insertion order.
                    for (int i = 0; i < 3; i++) CoreTarget(Vector2.right * (50f + 50f * i));
                    CoreTarget(Vector2.up * 100f);
                    CoreRelease(label, release);
                    Check(CoreHitCount() == (rank == 2 ? 3 : 1),
                        label + " thrust upgrade hits the line while excluding a flank");
                    Check(coreTargets[3].hp == coreTargets[3].maxHp,
                        label + " flanking enemy remains outside narrow aim cone");
                    break;
                case "codebreaker2":
                case "paladin2":
                    var directions = new[] {
                        Vector2.right, Vector2.up, Vector2.down, Vector2.left };
                    foreach (var dir in directions) CoreTarget(dir * 80f);
                    CoreRelease(label, release, hero.kind == "paladin");
                    Check(CoreHitCount() == (hero.kind == "paladin" ? 4 : 3),
                        label + " preserves intended sweep coverage");
                    // Expected ward values: paladin gets 0.85 for 2 s at rank 2 and 0.55 s below
                    // it, while codebreaker gets 0.8 for 1 s at rank 2 and 0.82 for 0.7 s below
                    // it. CoreIncomingWard then confirms the strength in actual damage taken.
                    float ward = hero.kind == "paladin" ? .85f :
                        (rank == 2 ? .8f : .82f);
                    float duration = hero.kind == "paladin" ? (rank == 2 ? 2f : .55f) :
                        (rank == 2 ? 1f : .7f);
                    CoreNear(CoreGet<float>("wardStrength", hero), ward,
                        label + " actual connected ward strength", 0.015f);
                    CoreNear(hero.wardTime, duration,
                        label + " actual connected ward duration", 0.015f);
                    CoreIncomingWard(ward, label);
                    // The first three targets, to the right, up and down, must each have been
                    // knocked back by more than 200.
                    if (hero.kind == "codebreaker")
                        for (int i = 0; i < 3; i++)
                            Check(coreTargets[i].knock.magnitude > 200f,
                                label + " maintains ordinary-enemy pushback");
                    break;
                case "paladin1":
                    CoreLine(3);
                    CoreRelease(label, release);
                    CoreTickShots();
                    int pierced = CoreHitCount();
                    int wanted = rank == 2 ? 3 : 1;
                    Check(pierced == wanted, label + " actual Sunbolt pierces upgraded contact count");
                    break;
                case "seltavik0":
                    CoreLine(4);
                    CoreRelease(label, release);
                    // The release and seven TickRapidFire calls of 0.076 s must leave seven active
                    // arrows. All but the first active arrow are then retired, so the hit count
                    // measures one arrow's bounce chain: 3 targets below rank 2 and 4 at rank 2.
                    for (int tick = 0; tick < 7; tick++)
                        CoreInvoke("TickRapidFire", hero, 0.076f);
                    Check(CoreActiveShots() == 7, label + " emits seven actual arrows from one activation");
                    var volley = projectiles.Find(shot => shot.active);
                    foreach (var arrow in projectiles)
                    {
                        Check(arrow.ricochets == (rank == 2 ? 3 : 2),
                            label + " each emitted arrow has the upgraded bounce budget");
                        if (arrow != volley) arrow.Retire();
                    }
                    CoreTickShots();
                    Check(CoreHitCount() == (rank == 2 ? 4 : 3),
                        label + " actual ricochet chain reaches the correct distinct targets");
                    break;
                case "angela2":
                case "seltavik1":
                    // Five targets sit 292 away at the fan angles; rank 2 must release and land
                    // five shots, and lower ranks three.
                    var spread = new[] { -0.38f, -0.19f, 0f, 0.19f, 0.38f };
                    for (int i = 0; i < spread.Length; i++)
                        CoreTarget(V.Rotated(Vector2.right, spread[i]) * 292f);
                    CoreRelease(label, release);
                    Check(CoreActiveShots() == (rank == 2 ? 5 : 3),
                        label + " releases upgraded spread projectile count");
                    CoreTickShots();
                    Check(CoreHitCount() == (rank == 2 ? 5 : 3),
                        label + " spread actually hits independent fan targets");
                    break;
                default:
                    Check(false, label + " missing combat regression case");
                    break;
            }
            foreach (var target in coreTargets)
                Check(!target.dead, label + " targets survive without kill/XP side effects");
            Log("CORE_COMBAT " + label + " cost=" + Hero.CoreCostText(release.cost) +
                " hitActors=" + CoreHitCount());
        }

        /// <summary>
        /// Advances the hero, then each active projectile, by dt, iterating over a copy of the
        /// list. With tickFx it also ticks sparks and echoes, walking backwards so that RemoveAt of
        /// destroyed or finished entries skips nothing.
        /// </summary>
        void CoreRapidTick(float dt, bool tickFx = false)
        {
            hero.Tick(dt);
            foreach (var shot in new List<Projectile>(projectiles))
                if (shot && shot.active) shot.Tick(dt);
            if (!tickFx) return;
            for (int i = sparks.Count - 1; i >= 0; i--)
                if (!sparks[i] || !sparks[i].Tick(dt)) sparks.RemoveAt(i);
            for (int i = echoes.Count - 1; i >= 0; i--)
                if (!echoes[i] || !echoes[i].Tick(dt)) echoes.RemoveAt(i);
        }

        /// <summary>
        /// Reads the frame from the debug animation tag; for example, a rapid_fire_ tag containing
        /// " f2 " is frame 2. The spaces on both sides keep f2 from matching f21.
        /// </summary>
        bool CoreRapidFrame(int frame) =>
            hero.AnimDebug.StartsWith("rapid_fire_") &&
            hero.AnimDebug.Contains(" f" + frame + " ");

        /// <summary>
        /// Fires the index-0 Core at step dt and checks arrow timing against interval = 0.075 /
        /// AttackSpeed. For example, at speed 1.25 the interval is 0.06, so arrow i, counted from
        /// 0, must leave between i × 0.06 and i × 0.06 + dt, and the seventh by 0.36 + dt. haste
        /// adds 0.4 to the weapon's haste; haste and autoAim are restored in finally.
        /// </summary>
        void CoreRapidCadence(Vector2 origin, float dt, int rank, bool haste = false)
        {
            CorePrepare(origin, 0, rank);
            Item weapon = hero.equipped["weapon"];
            float oldHaste = weapon.haste;
            Vector2? oldAim = autoAim;
            try
            {
                if (haste) weapon.haste += 0.4f;
                autoAim = origin + Vector2.right * 600f;
                float speed = (float)CoreHeroMethod("AttackSpeed")
                    .Invoke(hero, null);
                float interval = 0.075f / speed;
                string label = "RapidFire " + (1f / dt).ToString("0.#") + "Hz rank=" +
                    rank + " haste=" + haste;
                CoreNear(Hero.CoreOption(hero.kind, 0).cost, 22f,
                    "RapidFire retains approved base Focus cost", 0.015f);
                CoreRelease(label, hero.CoreConfigured(0));
                Check(projectiles.Count == 1 && CoreRapidFrame(2),
                    label + " first arrow immediately displays the imported contact pose");
                Check(!hero.BasicAttack() && !hero.Cast(0) && !hero.CoreAttack(),
                    label + " ordinary attacks cannot truncate the remaining burst");
                // Time 0 records the arrow emitted at release. Each tick adds the elapsed time
                // once per new projectile, stopping after 100 ticks or seven emissions.
                var releaseTimes = new List<float> { 0f };
                float elapsedTime = 0f;
                for (int tick = 0; tick < 100 && releaseTimes.Count < 7; tick++)
                {
                    int active = projectiles.Count;
                    elapsedTime += dt;
                    CoreRapidTick(dt);
                    int created = projectiles.Count - active;
                    for (int i = 0; i < created; i++) releaseTimes.Add(elapsedTime);
                    // The contact-pose check applies only to emissions before the burst's
                    // scheduled end at seven intervals.
                    if (created > 0 && elapsedTime < interval * 7f - 0.0001f)
                        Check(CoreRapidFrame(2),
                            label + " each visible emission restarts the contact pose");
                }
                Check(releaseTimes.Count == 7, label + " emits exactly seven live arrows through Hero.Tick");
                for (int i = 1; i < releaseTimes.Count; i++)
                    Check(releaseTimes[i] >= i * interval - 0.0001f &&
                        releaseTimes[i] <= i * interval + dt + 0.0001f,
                        label + " arrow " + (i + 1) + " releases within one simulation tick of its scheduled time");
                if (releaseTimes.Count == 7)
                    Check(releaseTimes[6] <= 0.45f / speed + dt + 0.0001f,
                        label + " seven-arrow burst finishes without per-shot frame-rate drift");
                float damage = projectiles[0].Damage;
                foreach (var arrow in projectiles)
                {
                    CoreNear(arrow.Damage, damage, label + " every arrow retains the committed damage", 0.0001f);
                    Check(arrow.ricochets == (rank == 2 ? 3 : 2), label + " cadence keeps rank-dependent ricochets");
                }
                // One further step of two intervals must add no arrow. rapidLeft at 0 and
                // rapidPose false show the burst has ended.
                CoreRapidTick(interval * 2f);
                Check(projectiles.Count == 7 && CoreGet<int>("rapidLeft", hero) == 0 &&
                    !CoreGet<bool>("rapidPose", hero),
                    label + " ends once, without an eighth arrow or a stuck firing state");
                Log("RAPID_CADENCE " + label + " speed=" + speed.ToString("0.###") +
                    " interval=" + interval.ToString("0.00000") + " emissions=" +
                    string.Join(",", releaseTimes.ConvertAll(time => time.ToString("0.00000"))));
            }
            finally { weapon.haste = oldHaste; autoAim = oldAim; }
        }

        /// <summary>
        /// Three fresh runs of the rank-0 Core. Casting slot 2 followed by 0.04 s, and death
        /// followed by 0.2 s, must each leave only the first arrow and cleared burst state. Walking
        /// right while firing for 24 ticks at 60 Hz must keep the walking pose, cover more than 25
        /// units and keep the foot error under 1.75.
        /// </summary>
        void CoreRapidInterruptions(Vector2 origin)
        {
            CorePrepare(origin, 0, 0);
            CoreRelease("RapidFire dodge interruption", hero.CoreConfigured(0));
            Check(hero.Cast(2), "Dodge remains responsive during the RapidFire burst");
            CoreRapidTick(0.04f);
            Check(projectiles.Count == 1 && CoreGet<int>("rapidLeft", hero) == 0 &&
                !CoreGet<bool>("rapidPose", hero),
                "Dodge cancels unfired arrows and their firing pose without a delayed extra shot");
            CorePrepare(origin, 0, 0);
            CoreRelease("RapidFire death interruption", hero.CoreConfigured(0));
            hero.dead = true;
            CoreRapidTick(0.2f);
            Check(projectiles.Count == 1 && CoreGet<int>("rapidLeft", hero) == 0 &&
                !CoreGet<bool>("rapidPose", hero),
                "Defeated NightFire cannot continue firing a pending burst");
            CorePrepare(origin, 0, 0);
            autoAim = origin + Vector2.right * 600f;
            Controls.Bot.move = Vector2.right;
            CoreRelease("RapidFire moving torso", hero.CoreConfigured(0));
            // foot keeps the largest absolute VisualFootHeight, and a NaN reading fails the
            // walking check.
            float foot = 0f; bool walkingUniformStayed = true;
            for (int tick = 0; tick < 24; tick++)
            {
                CoreRapidTick(1f / 60f);
                walkingUniformStayed &= hero.WalkingPose;
                float error = hero.VisualFootHeight;
                if (float.IsNaN(error)) { walkingUniformStayed = false; continue; }
                foot = Mathf.Max(foot, Mathf.Abs(error));
            }
            Check(walkingUniformStayed && Vector2.Distance(hero.Position, origin) > 25f && foot < 1.75f,
                "Repeated RapidFire torso keeps the actual distance-driven walking legs planted, foot error=" + foot);
            Log("RAPID_MOVING_ANIMATION " + hero.AnimDebug + " maxFootError=" + foot);
            Controls.Bot.move = Vector2.zero;
            autoAim = null;
        }

        /// <summary>
        /// Runs only when PaintedHero027For("seltavik") holds, and logs a skip otherwise. A single
        /// BasicAttack over 40 ticks must begin at frame 0 or 1, include 2 and end on 3. Holding
        /// attack for 66 ticks must show only frames 0 to 2. Releasing for 30 ticks must never show
        /// frame 4 and must end the attack animation. The finally block clears attack input,
        /// restores aim and resets action state.
        /// </summary>
        void CoreNightFireShots2975(Vector2 origin)
        {
            if (!SpriteLibrary.Get("seltavik").PaintedHero027For("seltavik"))
            { Log("NIGHTFIRE_SHOTS2975 skipped, not the 027 bank"); return; }
            CorePrepare(origin, 0, 0);
            Vector2? oldAim = autoAim;
            try
            {
                autoAim = origin + Vector2.right * 600f;
                var single = new List<int>();
                Check(hero.BasicAttack(), "NightFire single shot starts through production BasicAttack");
                for (int tick = 0; tick < 40; tick++)
                {
                    CoreRapidTick(1f / 60f); CoreNoteFrame2975(single);
                }
                Check(single.Count >= 3 && single[0] <= 1 &&
                    single.Contains(2) && single[single.Count - 1] == 3 && !single.Contains(4),
                    "NightFire single shot winds up, releases and settles on the lowered bow, sequence " +
                    string.Join(",", single));
                CoreResetAction();
                var held = new List<int>();
                // Held-fire arrows are counted relative to this starting count, so arrows from the
                // single shot are excluded.
                int heldStart = projectiles.Count;
                Controls.Bot.attack = true;
                for (int tick = 0; tick < 66; tick++)
                {
                    CoreRapidTick(1f / 60f); hero.BasicAttack(); hero.UpdateAnimation(0f);
                    CoreNoteFrame2975(held);
                }
                Controls.Bot.attack = false;
                Check(projectiles.Count - heldStart >= 3,
                    "NightFire held fire releases repeated arrows, shots=" + (projectiles.Count - heldStart));
                Check(held.Contains(0) && held.Contains(1) && held.Contains(2) && !held.Contains(3) && !held.Contains(4),
                    "NightFire held fire keeps the bow raised and never shows the rest slot, sequence " + string.Join(",", held));
                var stop = new List<int>();
                for (int tick = 0; tick < 30; tick++)
                {
                    CoreRapidTick(1f / 60f); CoreNoteFrame2975(stop);
                }
                Check(!stop.Contains(4) && hero.attackAnim <= 0f,
                    "NightFire stops firing without the rest slot, sequence " + string.Join(",", stop));
                Log("NIGHTFIRE_SHOTS2975 single=" + string.Join(",", single) +
                    " held=" + string.Join(",", held) + " stop=" + string.Join(",", stop));
            }
            finally { Controls.Bot.attack = false; autoAim = oldAim; CoreResetAction(); }
        }

        /// <summary>
        /// Parses the number between " f" and the next space in an attack_ tag. It appends the
        /// number only when it differs from the last entry, so ticks showing 0, 0, 1, 1, 2 record
        /// 0, 1, 2. Tags without the prefix or without a parsable number are ignored.
        /// </summary>
        void CoreNoteFrame2975(List<int> sequence)
        {
            string tag = hero.AnimDebug;
            if (!tag.StartsWith("attack_", StringComparison.Ordinal)) return;
            int marker = tag.IndexOf(" f", StringComparison.Ordinal);
            int end = marker < 0 ? -1 : tag.IndexOf(' ', marker + 2);
            if (marker < 0 || end <= marker || !int.TryParse(tag.Substring(marker + 2, end - marker - 2), out int frame)) return;
            if (sequence.Count == 0 || sequence[sequence.Count - 1] != frame) sequence.Add(frame);
        }
    }
}
