/*
 * Runs two pieces of the game's partial class: a coroutine that drives a scripted bot through
 * fixed walking scenarios for each hero kit and writes a walk log, and the Deadnet endgame run. A
 * run starts only after StartDeadnet validates depth and eligibility, builds a fresh stage with a
 * new hero, and then rolls modifiers from the run's seeded random source. Each frame TickDeadnet
 * counts down the 900-second clock and sends control either to TickNetwork, which activates rooms,
 * queues and pumps their enemy packs, reinforces and credits risk routes, or to TickCore, which
 * spawns the guardian after EnterCore. Both phases share the DeadnetRun state object and spawn
 * through SpawnDeadnet, which respects the enemy capacity and applies depth scaling.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using UnityEngine;
using UnityEngine.InputSystem;
using SeltaVik;

namespace SeltaVik {
    public partial class Game : MonoBehaviour {
        /// <summary>
        /// Coroutine run once per capture session; each kit in turn gets a new game, god mode and
        /// the shared BotInput, then walks scenarios E, A, F, B, C, optionally G, and D. Frame rate
        /// and zoom overrides are set before the loop and cleared after it.
        /// </summary>
        IEnumerator WalkCaptureBody030() {
            yield return Frames(5);
            CheckPaintedColourContract014();
            // Difficulty and motion effects are pinned so every kit records under the same
            // settings; F_motion_off turns motion effects off and sets them back to true
            // afterwards.
            Prefs.difficulty = 1;
            Prefs.motionEffects = true;
            // The log is overwritten (append false), and AutoFlush pushes each line out at once;
            // it is closed only after every kit finishes.
            walkLog = new System.IO.StreamWriter(System.IO.Path.Combine(OutDir(), "walk_log.txt"), false) { AutoFlush = true };
            // --hero X confines the roster pass to one kit.
            string[] clArgs = System.Environment.GetCommandLineArgs();
            // Example: launched with "--hero lyra", hi points at "--hero" and the roster becomes
            // just "lyra"; if "--hero" is the final argument, the bounds check fails and all five
            // kits run.
            int hi = System.Array.IndexOf(clArgs, "--hero");
            string[] allKits = hi >= 0 && hi + 1 < clArgs.Length
                ? new[] { clArgs[hi + 1] }
                : new[] { "seltavik", "angela", "paladin", "lyra", "codebreaker" };
            // A non-zero captureFramerate makes Unity advance game time by a fixed 1/30 s per
            // frame whatever the real render speed; it is set back to 0 at the end.
            Time.captureFramerate = 30; // true 30fps timelines on the recorded movies
            zoomOverride = 230f;
            var bot = new BotInput();
            foreach (string kindName in allKits) {
                NewGame(kindName);
                yield return Frames(2);
                menus.PendingContinue(); // leave the title
                yield return Frames(4);
                hero.godMode = true;
                // The counters reset per kit, so the groundedFrames check and the WALK log line
                // near the end of the loop cover only this kit's scenarios.
                walkFrame = 0; groundedFrames = 0; maxFootError = 0f;
                Controls.Bot = bot;
                // E_attack_move: attacks stream at a locked target while the hero walks 36 frames each way.
                autoAim = hero.Position + new Vector2(0f, 400f); // locked aim target
                bot.attack = true;
                walkScenario = "E_attack_move"; GlideBoundary3311R2();
                bot.move = Vector2.right; yield return WalkFrames(kindName, 36);
                bot.move = Vector2.left;  yield return WalkFrames(kindName, 36);
                bot.attack = false; bot.move = Vector2.zero;
                autoAim = null;
                yield return Frames(20);
                // the following verbs run in the capital haven.
                Prefs.gateway["capital_found"] = true;
                EnterHaven(true, "capital");
                yield return Frames(4);
                // Check records a pass or failure and does not stop the coroutine, so later
                // scenarios still run if the haven entry failed.
                Check(InHaven && HavenSite == "capital", kindName + " walk fixture entered the open refuge");
                Vector2 origin = WalkUnobstructedOrigin005();
                hero.Position = origin;
                SnapCamera(); // bring the camera onto the hero
                // A_eight_dirs: walk every compass direction from a fixed origin, 30 frames each.
                walkScenario = "A_eight_dirs"; GlideBoundary3311R2();
                // Angles i·π/4 give eight inputs 45° apart (0°, 45°, … 315°), 30 frames each.
                for (int i = 0; i < 8; i++) {
                    // Every direction restarts from the same origin with six idle frames, so each
                    // walk begins from rest in the same spot.
                    hero.Position = origin; SnapCamera();
                    GlideBoundary3311R2(); bot.move = Vector2.zero; yield return Frames(6);
                    bot.move = V.FromAngle(i * Mathf.PI / 4f);
                    yield return WalkFrames(kindName, 30);
                }
                // F_motion_off: the same eastward walk with motion effects switched off.
                hero.Position = origin; GlideBoundary3311R2(); bot.move = Vector2.zero; yield return Frames(6);
                walkScenario = "F_motion_off"; Prefs.motionEffects = false;
                hero.Position = origin; GlideBoundary3311R2();
                bot.move = Vector2.right; yield return WalkFrames(kindName, 36);
                // Twelve extra frames with zero input also record the stop after the motion-off
                // walk.
                bot.move = Vector2.zero; yield return WalkFrames(kindName, 12);
                Prefs.motionEffects = true;
                // B_start_stop: three 10-frame starts, each followed by 8 frames stopped.
                walkScenario = "B_start_stop"; hero.Position = origin; SnapCamera(); GlideBoundary3311R2();
                // Three cycles of 10 moving and 8 stopped frames, 54 frames in all.
                for (int i = 0; i < 3; i++) {
                    bot.move = Vector2.right; yield return WalkFrames(kindName, 10);
                    bot.move = Vector2.zero;  yield return WalkFrames(kindName, 8);
                }
                // C_turn_circle: one full turn in 90 steps.
                hero.Position = origin;
                walkScenario = "C_turn_circle"; GlideBoundary3311R2();
                // 90 one-frame steps of 2π/90 (4°) each sweep the input through one full circle.
                for (int i = 0; i < 90; i++) {
                    bot.move = V.FromAngle(i * Mathf.PI * 2f / 90f);
                    yield return WalkFrames(kindName, 1);
                }
                bot.move = Vector2.zero; yield return Frames(6);
                // G_transformed: the two transforming kits walk eight compass directions in their transformed form.
                if (kindName is "lyra" or "paladin") {
                    // Level 30, full resource and a zeroed slot-4 cooldown are set so that Cast(4)
                    // is able to start; the wait for Busy to clear comes before the cast.
                    hero.level = 30; hero.RecalculateEquipment();
                    hero.resource = 100f; hero.cooldowns[4] = 0f;
                    while (hero.Busy) yield return null;
                    Check(hero.Cast(4), kindName + " starts transformed walk fixture");
                    yield return Frames(18);
                    while (!hero.InMech && !hero.InProtocol && hero.Busy) yield return null;
                    Check(hero.InMech || hero.InProtocol, kindName + " form active");
                    walkScenario = "G_transformed";
                    for (int i = 0; i < 8; i++) {
                        hero.Position = origin; GlideBoundary3311R2();
                        bot.move = V.FromAngle(i * Mathf.PI / 4f);
                        yield return WalkFrames(kindName, 12);
                    }
                    bot.move = Vector2.zero;
                    Check(hero.InMech || hero.InProtocol, kindName + " form remains active through eight directions");
                    yield return Frames(12);
                }
                // D_click_path: the click-path walk runs at the lookout site.
                SwitchHaven("lookout");
                yield return Frames(4);
                Check(InHaven && HavenSite == "lookout", kindName + " click fixture entered the separate lookout");
                origin = hero.Position;
                // Removing the bot makes the walk come only from the click-move order, not from
                // leftover bot input.
                Controls.Bot = null;
                // The player's click-to-move preference is saved here and restored once the click
                // walk is done.
                bool scheme = Prefs.clickToMove;
                Prefs.clickToMove = true;
                hero.Position = origin; GlideBoundary3311R2();
                // ensure the click goal is OBSTRUCTED and REACHABLE beyond 900 world
                // points so the hero routes around a blocker instead of walking a clear
                // straight line: scan the room's decor zones for a candidate goal the
                // direct segment cannot see, falling back to a cell-level obstruction
                // hunt if no decor blocker separates the spawn.
                Vector2 clickGoal = origin;
                // First pass over the room's decor zones: the first zone whose nearest walkable
                // point is over 900 units away, hidden from the origin's line of sight, and still
                // reachable becomes the goal.
                for (int i = 0; i < world.zones.Count; i++) {
                    Vector2 c = world.NearestWalkable(Iso.World(world.zones[i].at));
                    if (Vector2.Distance(c, origin) > 900f && !world.ClearSight(origin, c)
                        && world.Reachable(origin, c)) { clickGoal = c; break; }
                }
                // Fallback grid scan over odd cell coordinates, skipping the border rows and
                // columns; both loop conditions also test clickGoal == origin, so the inner break
                // ends the outer loop too.
                if (clickGoal == origin) {
                    for (int gy = 1; gy < world.depth - 1 && clickGoal == origin; gy += 2) {
                        for (int gx = 1; gx < world.width - 1 && clickGoal == origin; gx += 2) {
                            if (!world.WalkableCell(gx, gy)) continue;
                            Vector2 c = Iso.World(gx, gy);
                            if (Vector2.Distance(c, origin) > 900f && !world.ClearSight(origin, c)
                                && world.Reachable(origin, c)) { clickGoal = c; break; }
                        }
                    }
                }
                // If neither pass found a goal, clickGoal still equals origin, the distance is 0
                // and this check fails, but the walk is still attempted.
                walkScenario = "D_click_path"; Check(Vector2.Distance(clickGoal, origin) > 900f, kindName + " obstructed click-path fixture found");
                hero.DebugClickMove(clickGoal);
                float beforeDist = Vector2.Distance(hero.Position, clickGoal);
                yield return WalkFrames(kindName, 150);
                // The hero must end at least 100 units closer than at the start; for example, a
                // 1000-unit start needs under 900 after the 150 frames.
                Check(Vector2.Distance(hero.Position, clickGoal) < beforeDist - 100f, kindName + " click path advances around obstacles");
                Prefs.clickToMove = scheme;
                hero.ClearPointerIntent();
                LeaveHaven();
                yield return Frames(3);
                // Requires more than 250 grounded frames across all of this kit's scenarios.
                Check(groundedFrames > 250, kindName + " sampled walking contact");
                Log($"WALK {kindName} frames {walkFrame} grounded {groundedFrames} maxFootError {maxFootError:0.000}");
                WalkGlideSummary3311R2(kindName);
            }
            // Clears the bot, the fixed frame rate and the zoom override set before the kit loop.
            Controls.Bot = null;
            Time.captureFramerate = 0;
            zoomOverride = 0f;
            walkLog.Close();
            Log("WALK_CAPTURE_BODY030_CLOSED visible=" + staffWalkVisible030 + " bound=" + staffWalkBound030);
        }

        /// <summary>
        /// Shows the entry panel; the two enter buttons differ only in the overload flag passed to
        /// StartDeadnet, and BACK returns to the endgame menu.
        /// </summary>
        public void ChooseDeadnetRisk(int depth, int seed, string targetSet) {
            menus.ShowPanel("THE DEADNET / DEPTH " + depth, "Fill the kill meter to summon the guardian: normal enemies +1%, elites +4%, nemeses +10%. Defeat the guardian before the 15-minute clock expires.\n\nClear your highest available depth to unlock more: +3 with 8 minutes left, +2 with 4 minutes left, otherwise +1. Depth cap: " + EndgameAccount.DeadnetTierCap(Difficulty.Current) + ".\n\nSTANDARD: the normal modifiers and rewards.\nOVERLOAD: one extra hostile modifier, +40% materials and one extra gear item from the boss.", new List<(string, Action)> {
                ("ENTER / STANDARD", () => StartDeadnet(depth, seed, targetSet, false)),
                ("ENTER / OVERLOAD (HARDER, BETTER REWARDS)", () => StartDeadnet(depth, seed, targetSet, true)),
                ("BACK", menus.ShowEndgame)}, "eli", 0, 200f);
        }

        /// <summary>
        /// A run exists exactly while deadnet is non-null.
        /// </summary>
        public bool InDeadnet => deadnet != null;

        /// Depth affects health and damage as well as enemy count: +3% and
        /// +0.6% per tier deliberately soften the otherwise steep early curve.
        public static float DeadnetHealthScale(int depth) => 1f + depth * .030f;
        /// <summary>
        /// Example: depth 10 gives health ×1.30 (line above) and damage ×1.06; depth 100 gives ×4.0
        /// and ×1.6.
        /// </summary>
        public static float DeadnetDamageScale(int depth) => 1f + depth * .006f;
        /// <summary>
        /// Returns false without touching game state when there is no hero, a run is active, InSlam
        /// is set, the hero is ineligible, the contract is unknown, or the depth is outside 1 to
        /// the tier cap. Normal runs must also be at most the highest unlocked depth, while
        /// contract runs skip that check. A null layout from the seed also aborts.
        /// </summary>
        public bool StartDeadnet(int depth, int seed, string targetSet = "", bool overload = false, string contract = "", int contractRank = 0) {
            if (hero == null || deadnet != null || InSlam || !EndgameAccount.Eligible(hero)) return false;
            bool contractRun = !string.IsNullOrEmpty(contract);
            if (contractRun && Array.IndexOf(ContractKinds, contract) < 0) return false;
            int highest = EndgameAccount.MaxDepthFor(chosen, Difficulty.Current);
            if (depth < 1 || depth > EndgameAccount.DeadnetTierCap(Difficulty.Current) || (!contractRun && depth > highest)) {
                Toast("That Deadnet depth has not been unlocked.");
                return false;
            }
            DeadnetLayout layout = DeadnetGen.Make(seed, Mathf.Max(1, depth));
            if (layout == null) { Toast("Layout rejected; try another seed."); return false; }
            CaptureEndgameHubReturn();
            SaveLoadout(true);
            // The snapshot is taken before BuildDeadnetStage replaces the Hero component with a
            // new one, and is restored onto that new hero afterwards.
            var snap = hero.Snapshot();
            InHaven = false; Prefs.gateway["hub_active"] = false;
            // The run's random source is seeded from the seed, so the modifier rolls and spawn
            // choices that use dn.rng follow the seed. remaining is 900 s (15 minutes); contract
            // runs clamp their rank into 1 to 3, and normal runs store rank 0.
            deadnet = new DeadnetRun { layout = layout, depth = Mathf.Max(1, depth),
                seed = seed, targetSet = targetSet, rng = new System.Random(seed),
                remaining = 900f, overload = overload,
                contract = contract ?? "", contractRank = contractRun ? Mathf.Clamp(contractRank, 1, 3) : 0,
                heroKind = chosen, difficulty = Difficulty.Current, highestAtEntry = contractRun ? 0 : highest };
            // deadnet must be assigned before this call, because the stage reads deadnet.layout
            // and deadnet.seed.
            BuildDeadnetStage();
            hero.Restore(snap); hero.hp = hero.maxHp; hero.resource = 100f;
            ChooseDeadnetModifiers();
            EnterPlay();
            Toast(contractRun ? "RECOVERY CONTRACT • " + ContractName(contract) + " • RANK " + contractRank : "THE DEADNET • DEPTH " + deadnet.depth + (overload ? " • OVERLOAD" : ""));
            SetupDeadnetObjective();
            return true;
        }

        /// <summary>
        /// Clears the current level and builds a fresh hierarchy: Level holding Actors, Combat and
        /// World, with a new Hero placed at the nearest walkable point to room 0's center before
        /// Setup.
        /// </summary>
        void BuildDeadnetStage() {
            ClearLevel(); stage = 5;
            levelRoot = new GameObject("Level").transform;
            actorsRoot = new GameObject("Actors").transform; actorsRoot.SetParent(levelRoot, false);
            combatRoot = new GameObject("Combat").transform; combatRoot.SetParent(levelRoot, false);
            chapter = new Dictionary<string, object> { ["reward_density"] = 0.6f };
            beats = new List<object>();
            var worldObject = new GameObject("World"); worldObject.transform.SetParent(levelRoot, false);
            world = worldObject.AddComponent<World>();
            world.BuildDeadnet(deadnet.layout);
            var heroObject = new GameObject("Hero"); heroObject.transform.SetParent(actorsRoot, false);
            hero = heroObject.AddComponent<Hero>();
            hero.Position = world.NearestWalkable(Iso.World(deadnet.layout.rooms[0].center));
            hero.Setup(this, chosen);
            // Biomes whose decor is "factory" use look 4; every other biome uses look 3.
            var look = StageLook.For(J.S(EndgameData.Named("biomes", deadnet.layout.biome), "decor") == "factory" ? 4 : 3);
            presentation.look = look;
            Atmosphere.Create(levelRoot, hero.transform, look);
            world.Dress(4, deadnet.seed, look);
            world.AddLights(look);
            // Only the "angela" kit gets a companion; any other kit leaves it null.
            companion = chosen == "angela" ? Companion.Create(this, hero, actorsRoot) : null;
            encounter = 0; encounterActive = true; bossDefeated = false; wavesLeft = 0;
            role = ""; objective = "Defeat enemies to fill the kill meter";
            hud.ClearComms();
            SnapCamera();
        }

        Vector2 RoomCenter(int index) => Iso.World(deadnet.layout.rooms[index].center);
        Vector2 CoreCenter => Iso.World(deadnet.layout.arenaCenter);

        /// <summary>
        /// Overload adds 25 to the modifier level; at depth 10, for example, the level becomes 35,
        /// which gives 3 modifiers instead of 1.
        /// </summary>
        void ChooseDeadnetModifiers() => ChooseModifiers(deadnet.modifiers, deadnet.depth + (deadnet.overload ? 25 : 0), deadnet.rng);

        public string DeadnetModifierText() {
            var names = new List<string>();
            foreach (string id in deadnet.modifiers) names.Add(J.S(EndgameData.Named("modifiers", id), "name"));
            return string.Join("  •  ", names);
        }
        /// <summary>
        /// Picks the point the run is steering toward, in priority order. After the boss falls,
        /// that is the portal once the run is a contract or the chest is open, otherwise the
        /// unopened Deadnet chest. In the core it is the living boss, and outside it the objective
        /// position, then the nearest enemy, then the nearest unvisited room. Each step falls back
        /// to the hero or the core center when its object is missing.
        /// </summary>
        public Vector2 DeadnetPosition() {
            var dn = deadnet;
            if (dn.bossDefeated && (dn.contract.Length > 0 || dn.chestOpened)) {
                var portal = pickups.Find(p => p != null && p.kind == "portal");
                return portal != null ? portal.Position : hero.Position;
            }
            if (dn.bossDefeated) {
                var chest = pickups.Find(p => p != null && p.kind == "chest" && p.key == "deadnet" && !p.opened);
                return chest != null ? chest.Position : CoreCenter;
            }
            if (dn.inCore) return boss != null && !boss.dead ? boss.Position : CoreCenter;
            var objectivePosition = DeadnetObjectivePosition();
            if (objectivePosition != null) return objectivePosition.Value;
            Foe near = null;
            // Compares squared distances, which keeps the same nearest enemy without square roots.
            foreach (var f in Enemies())
                if (near == null || (f.Position - hero.Position).sqrMagnitude < (near.Position - hero.Position).sqrMagnitude) near = f;
            if (near != null) return near.Position;
            Vector2? nearUnvisited = null;
            float nearest = float.MaxValue;
            // Starts at 1 because room 0 is the spawn room; if every other room is visited, the
            // last room is returned.
            for (int i = 1; i < dn.layout.rooms.Count; i++) {
                if (dn.visited.Contains(i)) continue;
                float d = (RoomCenter(i) - hero.Position).sqrMagnitude;
                if (d < nearest) { nearest = d; nearUnvisited = RoomCenter(i); }
            }
            return nearUnvisited ?? RoomCenter(dn.layout.rooms.Count - 1);
        }

        /// <summary>
        /// Returns null once the live enemy count reaches EndgameData.Capacity, so every caller has
        /// to handle a missing foe.
        /// </summary>
        Foe SpawnDeadnet(string kind, Vector2 at, bool elite, bool isBoss) {
            if (Enemies().Count >= EndgameData.Capacity) return null;
            var foe = SpawnEnemy(kind, at, isBoss);
            ConfigureEndgameFoe(foe, elite, deadnet.depth, deadnet.modifiers, true);
            if (isBoss) {
                // Default boss name, for example "RECOMPILED FOX MAGE" for kind "fox_mage"; a
                // bosses row with a matching kind overrides it, and if several rows match, the
                // last one wins.
                foe.displayName = "RECOMPILED " + kind.Replace("_", " ").ToUpperInvariant();
                foreach (object row in EndgameData.Rows("bosses"))
                    if (J.S(J.Obj(row), "kind") == kind) foe.displayName = J.S(J.Obj(row), "name");
            }
            return foe;
        }

        /// <summary>
        /// pit selects Deadnet scaling. With pit, level is 30 + min(70, threat/2) in integer
        /// division, so threat 40 gives 50; without it, 30 + min(10, threat/10) gives 34. Bosses
        /// are never made elite, and elites get 3 affixes at threat ≥50, 2 at ≥15, otherwise 1.
        /// </summary>
        void ConfigureEndgameFoe(Foe foe, bool elite, int threat, List<string> modifiers, bool pit) {
            var numbers = EndgameData.Obj("difficulty");
            string tier = foe.boss ? "boss" : elite ? "elite" : "normal";
            foe.level = 30 + Mathf.Min(pit ? 70 : 10, pit ? threat / 2 : threat / 10);
            if (elite && !foe.boss) foe.MakeElite(1, Foe.RollAffixes(threat >= 50 ? 3 : threat >= 15 ? 2 : 1),
                "ELITE " + foe.kind.Replace("_", " ").ToUpperInvariant());
            // Base health for the tier times the health curve; Deadnet foes also get
            // DeadnetHealthScale and an extra ×1.25 for bosses. hp is then refilled to this
            // maximum.
            foe.maxHp = J.F(J.Obj(numbers, "base_health"), tier) * EndgameData.Curve("health", threat)
                * (pit ? DeadnetHealthScale(threat) * (foe.boss ? 1.25f : 1f) : 1f);
            foe.hp = foe.maxHp;
            bool overclock = modifiers.Contains("overclocked");
            // The overclocked modifier multiplies movement by the configured value, or by 1.12 if
            // the key is missing.
            foe.moveSpeed *= EndgameData.Curve("movement", threat) * (overclock ? J.F(numbers, "overclocked_movement", 1.12f) : 1f);
            // Extra armor is threat/12 capped at 10: threat 60 adds 5, and threat 120 or more adds
            // 10.
            if (pit) foe.armor += Mathf.Min(10f, threat / 12f);
        }

        /// <summary>
        /// Fills into with modifier ids: 1 below level 11, 2 below 26, 3 below 51, 4 below 76, else
        /// 5. It may return fewer if the rows run out.
        /// </summary>
        static void ChooseModifiers(List<string> into, int level, System.Random rng) {
            into.Clear();
            int count = level < 11 ? 1 : level < 26 ? 2 : level < 51 ? 3 : level < 76 ? 4 : 5;
            var rows = new List<object>(EndgameData.Rows("modifiers"));
            // Fisher–Yates shuffle driven by the given random source, so the same seed and rows
            // give the same order.
            for (int index = rows.Count - 1; index > 0; index--) {
                int other = rng.Next(index + 1);
                (rows[index], rows[other]) = (rows[other], rows[index]);
            }
            foreach (object value in rows) {
                var row = J.Obj(value); string id = J.S(row, "id");
                // Rows are skipped if their minimum level is above level, if their excludes list
                // names an id already chosen, or if they would be a third hazard style.
                if (J.I(row, "min") > level) continue;
                bool inconsistent = false;
                foreach (string chosen in into)
                    if (J.Strings(J.Get(row, "excludes")).Contains(chosen)) inconsistent = true;
                if (inconsistent) continue;
                if (Array.IndexOf(HazardStyles, id) >= 0 && into.FindAll(style => Array.IndexOf(HazardStyles, style) >= 0).Count >= 2) continue;
                into.Add(id);
                if (into.Count >= count) return;
            }
        }

        /// <summary>
        /// The count is capped once by the free capacity; each foe is placed 80 to 240 units from
        /// center at a random angle, snapped to walkable ground. The first eliteCount foes are
        /// elite, and foes are tied to a room only when room ≥ 0.
        /// </summary>
        void SpawnPack(Vector2 center, int count, IList<string> pool, int eliteCount = 0, int room = -1) {
            int available = EndgameData.Capacity - Enemies().Count;
            for (int index = 0; index < Mathf.Min(count, available); index++) {
                var position = world.NearestWalkable(center + V.FromAngle((float)deadnet.rng.NextDouble() * Mathf.PI * 2f) * Mathf.Lerp(80f, 240f, (float)deadnet.rng.NextDouble()));
                var foe = SpawnDeadnet(pool[deadnet.rng.Next(pool.Count)], position, index < eliteCount, false);
                if (foe != null && room >= 0) deadnet.foeRoom[foe] = room;
            }
        }

        /// <summary>
        /// The biome's enemy pool with three "bleed_" kinds appended, so every biome's pool
        /// includes them.
        /// </summary>
        List<string> BiomePool() {
            var pool = J.Strings(J.Get(EndgameData.Named("biomes", deadnet.layout.biome), "pool"));
            pool.AddRange(new[] { "bleed_gamer", "bleed_trooper", "bleed_enforcer" });
            return pool;
        }

        /// <summary>
        /// Queues a room's pack only once per room index. Positions are rolled now, within 80 to
        /// 260 units of the room center, and expected records the full count for later branch
        /// crediting.
        /// </summary>
        void QueueRoom(int index, int count, List<string> pool, int eliteCount) {
            var dn = deadnet;
            if (dn.groups.ContainsKey(index)) return;
            var center = RoomCenter(index);
            var group = new DeadnetRun.RoomGroup();
            for (int n = 0; n < count; n++) {
                group.pending.Add(new DeadnetRun.Spawn {
                    kind = pool[dn.rng.Next(pool.Count)],
                    at = world.NearestWalkable(center + V.FromAngle((float)dn.rng.NextDouble() * Mathf.PI * 2f) * Mathf.Lerp(80f, 260f, (float)dn.rng.NextDouble())),
                    elite = n < eliteCount });
            }
            group.expected = group.pending.Count;
            dn.groups[index] = group;
            dn.spawnOrder.Add(index);
        }

        /// <summary>
        /// Iterates a copy because finished rooms are removed from spawnOrder. When SpawnDeadnet
        /// returns null at capacity, it returns at once and leaves the remaining spawns, and the
        /// rest of the order, for the next call, so rooms fill in the order they were queued.
        /// </summary>
        void PumpRoomSpawns() {
            var dn = deadnet;
            foreach (int index in new List<int>(dn.spawnOrder)) {
                var group = dn.groups[index];
                while (group.pending.Count > 0) {
                    var spawn = group.pending[0];
                    var foe = SpawnDeadnet(spawn.kind, spawn.at, spawn.elite, false);
                    if (foe == null) return;
                    dn.foeRoom[foe] = index;
                    group.pending.RemoveAt(0);
                    group.created++;
                }
                dn.spawnOrder.Remove(index);
            }
        }

        /// <summary>
        /// Credits a risk room once, only when its group exists, expected &gt; 0, every spawn was
        /// created, none are pending, and defeated has reached expected. The loot goes to
        /// pendingCache, which EnterCore moves into secured.
        /// </summary>
        bool CreditBranch(int index) {
            var dn = deadnet;
            if (dn.branchCredit.Contains(index) || !dn.groups.TryGetValue(index, out var group)) return false;
            if (group.expected <= 0 || group.created != group.expected || group.pending.Count > 0 || group.defeated < group.expected) return false;
            dn.branchCredit.Add(index);
            dn.pendingCache.Add(EndgameLoot.Make(chosen, dn.depth, dn.rng, dn.targetSet));
            Toast("RISK ROUTE CLEARED • bonus gear cache added to the boss chest (lost if the run fails)");
            return true;
        }

        /// <summary>
        /// Stops when there is no running run or the hero is gone or dead. When the clock reaches
        /// zero, the run fails with "TIME EXPIRED" before any other phase work runs that frame.
        /// </summary>
        void TickDeadnet(float dt) {
            var dn = deadnet; if (!dn.running || hero == null || hero.dead) return;
            dn.remaining = Mathf.Max(0f, dn.remaining - dt);
            if (dn.remaining <= 0f) { dn.failure = "TIME EXPIRED"; FinishDeadnet(false); return; }
            encounterActive = true;
            dn.seconds += dt;
            dn.xpClock -= dt;
            // Flushes the accumulated XP once per second rather than on every kill.
            if (dn.xpClock <= 0f) { dn.xpClock = 1f; FlushDeadnetXp(); }
            if (dn.inCore) TickCore(dt); else TickNetwork(dt);
            TickDeadnetModifiers(dt);
        }

        /// <summary>
        /// While the kill meter is full, only the transfer countdown runs before EnterCore; room
        /// activation, spawning and nemesis timers pause.
        /// </summary>
        void TickNetwork(float dt) {
            var dn = deadnet; var layout = dn.layout;
            if (dn.surgeFull) {
                dn.transferClock -= dt; objective = "Kill meter full • transferring to the guardian";
                if (dn.transferClock <= 0f) EnterCore();
                return;
            }
            var pool = BiomePool();
            for (int i = 1; i < layout.rooms.Count; i++) {
                // A room activates once, the first time the hero comes within 360 units of its
                // center; room 0 is never activated.
                if (dn.visited.Contains(i) || Vector2.Distance(hero.Position, RoomCenter(i)) > 360f) continue;
                dn.visited.Add(i);
                var room = layout.rooms[i];
                // Treasure and secret rooms, off-main-path rooms and risk-flagged rooms become
                // branch candidates that CreditBranch checks each tick.
                if (room.id == "treasure_room" || room.id == "secret_room" || !room.main || room.risk) {
                    dn.branchPending.Add(i); Toast("RISK ROUTE • bonus cache after clearing its pack");
                }
                bool elitePack = room.id == "elite_room" || room.id == "miniboss_room" || room.id == "boss_arena";
                // The pack is 8 + depth/10 capped at 18: depth 25 gives 10, and depth 100 or more
                // gives 18. Elite rooms get 2 elites, other rooms get 1 from depth 15, otherwise
                // none.
                int count = Mathf.Min(18, 8 + dn.depth / 10);
                QueueRoom(i, count, pool, elitePack ? 2 : dn.depth >= 15 ? 1 : 0);
                // A rarer unique enemy adds a named, roaming threat that escapes
                // if it is not defeated in time.
                if (dn.nemesisCount == 0 && dn.depth >= 5 && Enemies().Count < 40) {
                    var options = EndgameData.Rows("nemeses");
                    var option = J.Obj(options[dn.rng.Next(options.Count)]);
                    if (dn.rng.NextDouble() < J.F(option, "chance") * 2f) {
                        var nemesis = SpawnDeadnet(J.S(option, "kind"), RoomCenter(i), true, false);
                        if (nemesis != null) {
                            // A nemesis is spawned elite, then its health is doubled; its escape
                            // timer defaults to 50 s if the row has none.
                            nemesis.maxHp *= 2f; nemesis.hp = nemesis.maxHp;
                            nemesis.displayName = J.S(option, "name");
                            dn.nemesisEscape[nemesis] = J.F(option, "escape_seconds", 50f);
                            dn.nemesisCount++;
                            Toast("UNAUTHORIZED ENTITY DETECTED • " + nemesis.displayName);
                        }
                    }
                }
            }
            // Materialise the queued room packs up to the enemy cap.
            PumpRoomSpawns();
            dn.reinforceClock -= dt;
            // Every 5 s, if fewer than 6 enemies are within 700 units, a pack of 5 + depth/20
            // spawns 420 units away at a random angle. If that spot is unreachable, it spawns 300
            // units in the opposite direction instead. These packs have no room tag, so they do
            // not count toward branch credit.
            if (dn.reinforceClock <= 0f) {
                dn.reinforceClock = 5f;
                int nearby = 0;
                foreach (var enemy in Enemies()) if (Vector2.Distance(enemy.Position, hero.Position) < 700f) nearby++;
                if (nearby < 6) {
                    float angle = (float)dn.rng.NextDouble() * Mathf.PI * 2f;
                    var at = world.NearestWalkable(hero.Position + V.FromAngle(angle) * 420f);
                    if (!world.Reachable(hero.Position, at)) at = world.NearestWalkable(hero.Position + V.FromAngle(angle + Mathf.PI) * 300f);
                    SpawnPack(at, 5 + dn.depth / 20, pool, dn.depth >= 30 ? 1 : 0);
                }
            }
            // Iterates a copy because credited branches are removed from branchPending.
            foreach (var branch in new List<int>(dn.branchPending)) if (CreditBranch(branch)) dn.branchPending.Remove(branch);
            // Dead or destroyed nemeses drop out of the escape table; a live one whose timer runs
            // out is removed from foes and destroyed.
            foreach (var enemy in new List<Foe>(dn.nemesisEscape.Keys)) {
                if (enemy == null || enemy.dead) { dn.nemesisEscape.Remove(enemy); continue; }
                dn.nemesisEscape[enemy] -= dt;
                if (dn.nemesisEscape[enemy] <= 0f) {
                    dn.nemesisEscape.Remove(enemy); foes.Remove(enemy);
                    UnityEngine.Object.Destroy(enemy.gameObject); enemyFrame = -1;
                    Toast("Unauthorized entity escaped.");
                }
            }
            TickDeadnetObjective(dt);
            // The objective text is written again every frame after the objective tick.
            objective = "Defeat enemies to fill the kill meter";
        }

        /// <summary>
        /// Runs only once per run, with the meter full and time left. The branch caches earned so
        /// far move into secured, and every remaining enemy, hostile zone and tracking map is
        /// cleared. The hero then moves to the arena entry with at least 1.5 s of invincibility,
        /// and the companion follows.
        /// </summary>
        void EnterCore() {
            var dn = deadnet;
            if (dn == null || !dn.running || dn.finished || dn.inCore || dn.remaining <= 0f || !dn.surgeFull || dn.surge < SurgeTarget) return;
            dn.inCore = true; dn.bossDelay = 2.5f;
            dn.secured.AddRange(dn.pendingCache); dn.pendingCache.Clear();
            foreach (var leftover in new List<Foe>(Enemies())) { foes.Remove(leftover); UnityEngine.Object.Destroy(leftover.gameObject); }
            foreach (var zone in zones) if (zone != null && zone.hostile) zone.Expire();
            dn.foeRoom.Clear(); dn.nemesisEscape.Clear(); enemyFrame = -1;
            Burst(hero.Position, 120f, V.Hex("9b7bff"), 0.6f, 5);
            hero.Position = world.NearestWalkable(Iso.World(dn.layout.ArenaEntry));
            hero.invincible = Mathf.Max(hero.invincible, 1.5f);
            if (companion != null) companion.Teleport(hero.Position);
            SnapCamera(); Burst(hero.Position, 140f, V.Hex("9b7bff"), 0.7f, 5);
            ImpactShake(0.5f); sound.Play("portal");
            Toast("THE CORE • The guardian is compiling");
            objective = "Defeat the guardian before the clock expires";
        }

        /// <summary>
        /// The guardian spawns after the 2.5 s bossDelay, as a random kind from the biome's boss
        /// list. If the spawn returns null, bossSpawned stays false and the spawn is retried on the
        /// next tick.
        /// </summary>
        void TickCore(float dt) {
            var dn = deadnet;
            if (dn == null || !dn.running || dn.finished || !dn.inCore || !dn.surgeFull || dn.surge < SurgeTarget || dn.remaining <= 0f || dn.bossDefeated) return;
            if (!dn.bossSpawned) {
                dn.bossDelay -= dt; if (dn.bossDelay > 0f) return;
                var bosses = J.Strings(J.Get(EndgameData.Named("biomes", dn.layout.biome), "bosses"));
                dn.bossKind = bosses[dn.rng.Next(bosses.Count)];
                var foe = SpawnDeadnet(dn.bossKind, CoreCenter, false, true);
                if (foe == null) return;
                dn.bossSpawned = true;
                Comms("eli", foe.displayName + " is overclocked. Everything you built is for this. Break it.", 0f);
                return;
            }
            // reinforceClock carries over from the network phase, and EnterCore does not reset it.
            // The boss-spawn returns above stop it from counting down before the guardian exists.
            dn.bossSeconds += dt;
            dn.reinforceClock -= dt;
            if (dn.reinforceClock <= 0f) {
                // The interval is 16 − 0.08·depth with a floor of 7 s: depth 20 gives 14.4 s and
                // depth 100 gives 8 s. Packs of 2 + depth/25 appear only from depth 20 with under
                // 14 enemies, and one is elite from depth 60.
                dn.reinforceClock = Mathf.Max(7f, 16f - dn.depth * 0.08f);
                if (dn.depth >= 20 && Enemies().Count < 14)
                    SpawnPack(CoreCenter, 2 + dn.depth / 25, new[] { "fox_mage", "wolf", "bleed_trooper", "bleed_enforcer", "bleed_gamer", "broadcast_drone" }, dn.depth >= 60 ? 1 : 0);
            }
        }
    }
}
