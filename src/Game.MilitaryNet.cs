/*
 * Supplies the hub's help text, runs the lookout's target-range and build-simulator practice
 * sessions, drives the chapter-6 Military Net side operation, and sends story events to comms and
 * the narrative log. A practice session starts with StartLookoutPractice, which snapshots the
 * hero. TickLookoutPractice then counts it down each frame, and FinishLookoutPractice restores the
 * hero from that snapshot. The Military Net keeps a state string in Prefs.narrative. It starts
 * empty, rewards set it to TitanDown, and the end of the closing scene sets it to ChaosReady.
 * Until ChaosReady, MilitaryNetGate2400 holds back the boss entrance. Hub guides, practice records
 * and the return stage all live in Prefs.gateway.
 */
using System.Collections.Generic;
using UnityEngine;

namespace SeltaVik {
    public partial class Game {
        /// <summary>
        /// In the endgame preview only the lookout gets its own text, and every other site gets the
        /// city text. Outside the preview, lookout and capital have their own text and any other
        /// site falls through to the generic hub text.
        /// </summary>
        internal string HubPurpose() {
            if (EndgamePreview.Active) {
                if (HavenSite == "lookout") return "Use storage, the style workshop, the target range or the build simulator. Practice grants no XP or loot; your health, resource and potions return afterwards.";
                return "Walk between the marked services, buy and sell gear, recover at the clinic, and launch Deadnet or Server Slam from the city gates. Equipment and gold stay in your separate test save.";
            }
            if (HavenSite == "lookout") return "Use the armory vault and suit lab, talk with the team, or test builds at the range and simulator. Practice grants no XP, loot or mission progress; your health, resource and potions return afterwards. The break room offers a free refill.";
            if (HavenSite == "capital") return "Trade with Eli and Mara, recover for free at Dr. Vale's clinic, and enter the separate Breakline Lookout north of Freedom Plaza for storage and practice. The refuge is an open safe district.";
            return "Trade and sell spare gear, heal and refill for free, store equipment, and prepare skills without enemy pressure. Hubs are recovery stops; your campaign checkpoint stays where you left it.";
        }

        internal string HubNextStep() {
            if (EndgamePreview.Active) return "Choose a city gate or use hub transit to visit the other city or return to the test lobby.";
            if (Prefs.campaignComplete) return "Choose an available endgame gate, or use campaign transit to return to the saved location.";
            // The chapter comes from the saved hub_return stage, or the current stage if none is
            // saved, clamped to 0..5. A stored 7 becomes 5.
            int next = Mathf.Clamp(J.I(J.Obj(Prefs.gateway, "hub_return"), "stage", stage), 0, 5);
            return "Next: " + ChapterTitle(next) + ". Campaign transit returns to your saved position and objective. The next chapter opens through that mission's boss exit.";
        }

        /// <summary>
        /// In the preview only four keys are overridden, and any other key falls through to the
        /// campaign texts. Teammates match by the hub_hero_ prefix, and unknown keys get the
        /// generic line.
        /// </summary>
        internal static string HubServicePurpose(Pickup pickup) {
            if (EndgamePreview.Active) {
                switch (pickup.key) {
                    case "hub_travel": case "hub_relay": return "Visit either test hub or return to the test lobby. Your equipment and gold travel with you.";
                    case "hub_briefing": case "hub_intel": return "Choose an endgame test activity, prepare your build or arrange hub transit.";
                    case "hub_lookout": return "Enter the separate lookout map for storage, free rest and build practice.";
                    case "hub_lounge": return "Refill health and potions for free, or launch the target range and build simulator.";
                }
            }
            switch (pickup.key) {
                case "hub_weapons": return "Buy class-compatible equipment with gold or sell backpack items. Stock stays until the next chapter. Storage upgrades add backpack or stash space.";
                case "hub_supplies": return "Buy a potion-belt refill for 25 gold, sell backpack items, or purchase backpack and stash expansions. The clinic also refills potions for free.";
                case "hub_healer": return "Restore health, clear harmful effects and refill your potion belt for free.";
                case "hub_storage": return "Open inventory to move gear between your backpack and personal stash. Stored gear and purchased capacity follow this hero between hubs.";
                case "hub_style": return "Choose owned or purchasable attire, skill effects and trails. These change appearance; equipment stats stay the same.";
                case "hub_travel": return "Return to your saved campaign position, or transfer between available hubs. Hub travel never advances a mission objective.";
                case "hub_relay": return "Sam connects the refuge to Arlington. Review recovery news and contracts, or arrange campaign transit.";
                case "hub_lookout": return "Enter the separate Breakline Lookout map for the team, storage, free rest and build practice.";
                case "hub_capital": return "Leave the lookout through this entrance to the open Capital Refuge.";
                case "hub_briefing": return "Review the current mission and recovery news; campaign transit sends you back to the next objective.";
                case "hub_intel": return "Review tactics for the current approach and the team's roles before choosing your build.";
                case "hub_training": return "Run a 30-second damage benchmark against three targets. No XP, loot or campaign progress is awarded.";
                case "hub_simulation": return "Rehearse mixed enemy packs for 45 seconds with death protection. Your resources and loadout are restored when practice ends.";
                case "hub_lounge": return "Take a free coffee-break heal and potion refill, or compare your range and simulator records.";
                case "hub_deadnet": return "Launch a procedural endgame operation. Choose the available depth from its activity menu; reach level 30 to deploy.";
                case "hub_slam": return "Launch the Server Slam endgame arena. Reach level 30 to deploy and manage rewards through its activity menu.";
            }
            if (pickup.key.StartsWith("hub_hero_")) return "Talk with this teammate about the current mission and your story choices.";
            return "Use this marked service to prepare for your next operation.";
        }

        void HubArrival(bool restoring) {
            // Skipped in the preview and in automated runs. It is also skipped while a story scene
            // is pending, so no greeting or guide opens over that scene.
            if (!InHaven || EndgamePreview.Active || automated) return;
            if (Prefs.pendingStory.Length > 0) return;
            // The greeting is sent only on a fresh arrival, not when a save is being restored.
            if (!restoring) Comms("sam", HubArrivalReason() + " " + HubNextStep(), 0f);
            // The guide shows once per site. The marker is saved before the guide opens, so
            // quitting during the guide does not show it again.
            if (HubGuideSeen(HavenSite)) return;
            var seen = J.Obj(Prefs.gateway, "hub_guides_seen");
            seen[HavenSite] = true;
            // Writing the dictionary back keeps the gateway holding it under hub_guides_seen.
            Prefs.gateway["hub_guides_seen"] = seen;
            SaveLoadout(true);
            ShowHubGuide();
        }

        public void ShowHubGuide() {
            if (!InHaven) return;
            // The game is switched to Pause so play stops while the guide is read.
            StopRumble();
            mode = GameMode.Pause;
            menus.ShowHubGuide();
        }

        public bool LookoutPractice { get; private set; }

        public string LookoutPracticeProgress() {
            // Time is rounded up and damage to the nearest whole, so 12.3 s and 4499.6 damage read
            // "13s / 4500 damage".
            return Mathf.CeilToInt(practiceTime) + "s / " + Mathf.RoundToInt(practiceDamage) + " damage / " + practiceKills + " targets";
        }
        Dictionary<string, object> LookoutRecords {
            get {
                // The entry is created before it is read, so writes through the returned
                // dictionary stay in the gateway. Keys look like "<hero>:range" and
                // "<hero>:simulation".
                if (!Prefs.gateway.ContainsKey("lookout_records")) Prefs.gateway["lookout_records"] = new Dictionary<string, object>();
                return J.Obj(Prefs.gateway, "lookout_records");
            }
        }

        public void LookoutPracticeMenu(bool simulation) {
            string key = chosen + (simulation ? ":simulation" : ":range");
            string record = "Best: " + J.I(LookoutRecords, key) + (simulation ? " targets cleared" : " damage in 30s");
            var actions = new List<(string, System.Action)>();
            // A running session offers Stop instead of Start. Stopping passes false, so no record
            // is written.
            if (LookoutPractice) actions.Add(("STOP SESSION / RESTORE LOADOUT", () => { FinishLookoutPractice(false); Resume(); }));
            else actions.Add((simulation ? "START 45s COMBAT SIMULATION" : "START 30s DAMAGE BENCHMARK", () => StartLookoutPractice(simulation)));
            // The session is ended without completion before the skill tree opens, so a build
            // changed mid-session never counts toward a record.
            actions.Add(("SKILL TREE / CHANGE BUILD", () => { FinishLookoutPractice(false); ShowSkills(); }));
            actions.Add(("BACK", Resume));
            menus.ShowPanel(simulation ? "LYRA / BUILD SIMULATOR" : "DARIUS / TARGET RANGE", (simulation
                ? "Fight repeating mixed enemy packs with your current build. You are protected from death."
                : "Test your skills against three stationary targets. Compare damage totals as you change equipment and skill branches.") + "\n\n" + record + "\nNo experience, loot or campaign progress. Health, resource and potions are restored afterwards. Pause freezes the clock.", actions, simulation ? "lyra" : "paladin");
        }

        public bool StartLookoutPractice(bool simulation) {
            // Returns false anywhere but the lookout, without a hero, or when a session is already
            // running.
            if (!InHaven || HavenSite != "lookout" || hero == null || LookoutPractice) return false;
            // Loadout, health, resource, potions, position and god mode are saved here, and
            // FinishLookoutPractice puts each one back.
            practiceLoadout = hero.Snapshot();
            practiceHp = hero.hp; practiceResource = hero.resource; practicePotions = hero.potions;
            practiceReturn = hero.Position; practiceGodMode = hero.godMode; LookoutPractice = true; lookoutSimulation = simulation;
            // God mode stays on for the whole session. The timer is 45 s for the simulator and 30
            // s for the range.
            practiceTime = simulation ? 45f : 30f; practiceDamage = 0f; practiceKills = 0; hero.godMode = true;
            // The hero goes to grid cell (64,28) for the simulator or (43,10) for the range,
            // snapped to the nearest walkable point.
            hero.Position = world.NearestWalkable(Iso.World(simulation ? new Vector2(64, 28) : new Vector2(43, 10)));
            PracticePack(); EnterPlay(); SnapCamera(); objective = simulation ? "COMBAT SIMULATOR / Test your current build" : "TARGET RANGE / Deal damage for 30 seconds"; return true;
        }

        /// <summary>
        /// Always spawns three foes. On the range they are ushers at cells 38, 42 and 46 on row 10,
        /// with 1,000,000 health and no armor, so they never die. In the simulator they are mixed
        /// foes three cells apart on row 30, with health max(100, Power×5) and their own armor.
        /// Power 40 gives 200 health.
        /// </summary>
        void PracticePack() {
            var enemies = lookoutSimulation ? new[] { "wolf", "masked_usher", "fox_mage" } : new[] { "masked_usher", "masked_usher", "masked_usher" };
            for (int i = 0; i < 3; i++) {
                Vector2 cell = lookoutSimulation ? new Vector2(61 + i * 3, 30) : new Vector2(38 + i * 4, 10);
                var foe = SpawnEnemy(enemies[i], world.NearestWalkable(Iso.World(cell)), false);
                foe.practice = true; foe.trainingDummy = !lookoutSimulation;
                foe.displayName = lookoutSimulation ? "SIMULATED / " + foe.displayName : "RANGE TARGET " + (i + 1);
                foe.maxHp = foe.hp = lookoutSimulation ? Mathf.Max(100f, hero.Power() * 5f) : 1000000f;
                foe.armor = lookoutSimulation ? foe.armor : 0f;
            }
        }

        /// <summary>
        /// Damage counts only while a session is running. Kills count only in the simulator,
        /// because range targets cannot die.
        /// </summary>
        public void LookoutHit(float damage) { if (LookoutPractice) practiceDamage += damage; }
        void LookoutPracticeKill() { if (LookoutPractice && lookoutSimulation) practiceKills++; }

        void TickLookoutPractice(float dt) {
            if (!LookoutPractice) return;
            // Reaching zero completes the session and writes a record. The return skips the pack
            // check and bounds check for this frame.
            practiceTime -= dt;
            if (practiceTime <= 0f) { FinishLookoutPractice(true); return; }
            if (lookoutSimulation) {
                var alive = foes.FindAll(f => f != null && f.practice && !f.dead);
                // The simulator spawns a fresh pack once no practice foe is alive, so the
                // simulator keeps a pack of three in play until the timer ends.
                if (alive.Count == 0) PracticePack();
            }
            Vector2Int c = Iso.Cell(hero.Position);
            // Walking out of cells x 32–72, y 6–34 ends the session as not completed, so no record
            // is written.
            if (c.x < 32 || c.x > 72 || c.y < 6 || c.y > 34) FinishLookoutPractice(false);
        }

        public void FinishLookoutPractice(bool completed) {
            // The flag is cleared first, so repeated calls from menus or ticks do nothing after
            // the first one.
            if (!LookoutPractice) return;
            LookoutPractice = false;
            if (completed) {
                string key = chosen + (lookoutSimulation ? ":simulation" : ":range");
                int value = lookoutSimulation ? practiceKills : Mathf.RoundToInt(practiceDamage);
                // Only a better result replaces the stored best. The simulator stores kills and
                // the range stores rounded damage.
                LookoutRecords[key] = Mathf.Max(J.I(LookoutRecords, key), value);
                // DPS is damage over the fixed 30 s range length, so 4500 damage shows 150 DPS.
                // The simulator toast shows only targets.
                Toast("SESSION COMPLETE / " + value + (lookoutSimulation ? " targets" : " damage / " + Mathf.RoundToInt(practiceDamage / 30f) + " DPS"));
            }
            // Loops over a copy because practice foes are removed from foes during the loop.
            foreach (var foe in new List<Foe>(foes)) if (foe != null && foe.practice) { foes.Remove(foe); Destroy(foe.gameObject); }
            enemyFrame = -1;
            // Every projectile and zone is destroyed, not only those made during practice.
            foreach (var projectile in projectiles) if (projectile != null) Destroy(projectile.gameObject);
            projectiles.Clear();
            foreach (var zone in zones) if (zone != null) Destroy(zone.gameObject);
            zones.Clear();
            if (hero != null) {
                hero.Restore(practiceLoadout); hero.godMode = practiceGodMode;
                // Health is clamped to maxHp because restoring the loadout can lower the maximum.
                hero.hp = Mathf.Min(practiceHp, hero.maxHp); hero.resource = practiceResource; hero.potions = practicePotions;
                // Burning, stagger, chill, knockback and velocity are cleared so no effect from
                // the arena carries over.
                hero.burning = hero.stagger = hero.chill = 0f; hero.knock = hero.velocity = Vector2.zero;
                hero.Position = world.NearestWalkable(practiceReturn);
                hero.ClearQueue(); companion?.Teleport(hero.Position); objective = HavenObjective(); SaveLoadout(true); SnapCamera();
            }
        }

        void LookoutIntel() {
            // The brief depends on the saved hub_return stage: 4 or later gets the build-farm
            // text, earlier stages the arcade text. A finished campaign replaces either one.
            string brief = J.I(J.Obj(Prefs.gateway, "hub_return"), "stage", stage) >= 4 ? "BUILD FARM / Expect dense ranged pressure, breach anchors and protected relay units. Keep moving, interrupt channels, and save your defensive skill for the committed attacks." : "ARCADE CROWN / Codebreaker controls the next sector. Watch breach lanes and reinforcement warnings; clear the humanoid fighters before committing to another damage window.";
            if (Prefs.campaignComplete) brief = "POST-CAMPAIGN / The Deadnet tests your damage window and route choices. Server Slam tests sustained pressure. Rehearse your set bonuses at the range before committing a run.";
            var actions = new List<(string, System.Action)> { ("REVIEW SKILL TREE", ShowSkills), ("CAMPAIGN TRANSIT", TravelMenu), ("BACK", Resume) };
            // SideOpOffers receives the action list and the "intel" tag, so it can add entries
            // before the panel opens.
            SideOpOffers(actions, "intel");
            menus.ShowPanel("BREAKLINE / TACTICAL INTEL", brief + "\n\nNightFire scouts routes, Lightstorm watches the signal, Darius holds evacuation corridors, and Lyra runs the simulation floor.", actions, "lyra");
        }

        void LookoutLounge() {
            // Shows both stored bests for the current hero. A missing record appears as whatever
            // J.I returns for an absent key.
            menus.ShowPanel("SWEATBOX / BREAK ROOM", "The rigs survived the move. Rest here before the next route, or compare your current hero's range and simulation records.\n\nRange best: " + J.I(LookoutRecords, chosen + ":range") + " damage / Simulation best: " + J.I(LookoutRecords, chosen + ":simulation") + " targets.", new List<(string, System.Action)> {
                ("COFFEE BREAK / REST AND REFILL", () => { HavenHeal(); Resume(); }), ("TARGET RANGE", () => LookoutPracticeMenu(false)), ("BUILD SIMULATOR", () => LookoutPracticeMenu(true)), ("BACK", Resume)
            }, "lyra");
        }

        // --- Chapter 6 "Military Net" side operation (C2400P4) -----------------
        // A procedural dungeon run offered at the boss beat of the original
        // campaign's final stage. The brief can be refused, and every exit
        // rebuilds the chapter from its recorded checkpoint.
        internal string MilitaryNetState2400 {
            // An empty value removes the key, so an empty state and an absent state mean the same
            // thing. The values move from empty to TitanDown to ChaosReady.
            get { return J.S(Prefs.narrative, MilitaryNetKey2400, ""); }
            set {
                if (string.IsNullOrEmpty(value)) Prefs.narrative.Remove(MilitaryNetKey2400);
                else Prefs.narrative[MilitaryNetKey2400] = value;
            }
        }

        // Only the original campaign's final stage, with no endgame run, side
        // operation or hub in the way.
        internal bool MilitaryNetRoute2400 {
            // Every other mode blocks the route: endgame preview, farming, Inferno, alternate
            // timeline, replay remix, any Deadnet, Slam or side-op run, or the hero being in a
            // hub.
            get { return stage == 5 && !EndgamePreview.Active && !FarmingActive && !CampaignProgression.IsInferno(chosen)
                    && !AlternateTimeline.Active(chosen) && !ReplayRemixActive && deadnet == null && slam == null
                    && sideOp == null && !InHaven; }
        }

        // The chapter boss's encounter index, or -1.
        internal int MilitaryNetChaosBeat2400 {
            // Finds the first beat flagged campaign_boss. The result is -1 when beats is null or
            // no beat has the flag.
            get { return beats != null ? beats.FindIndex(o => J.B(J.Obj(o), "campaign_boss", false)) : -1; }
        }

        internal bool MilitaryNetOwed2400 {
            // True while the hero stands at the boss beat before it starts and the net has not
            // reached ChaosReady, which means the net still blocks the fight.
            get { return MilitaryNetRoute2400 && encounter >= 0 && encounter == MilitaryNetChaosBeat2400 && !encounterActive
                    && MilitaryNetState2400 != MilitaryNetChaosReady2400; }
        }

        /// <summary>
        /// The flag counts only while paused, so a brief closed by leaving Pause no longer reads as
        /// open.
        /// </summary>
        internal bool MilitaryNetBriefOpen2400 { get { return militaryNetBrief2400 && mode == GameMode.Pause; } }

        static Dictionary<string, object> MilitaryNetMission2400() {
            // Linear search of story_ops by id. A null result makes each caller back out.
            foreach (var item in J.Arr(SideOpCatalog, "story_ops")) if (J.S(J.Obj(item), "id", "") == MilitaryNetId2400) return J.Obj(item);
            return null;
        }

        // The gate over the chapter boss's pre-fight entrance. True while the
        // net has claimed the beat, so the plain entrance never plays underneath.
        bool MilitaryNetGate2400(Dictionary<string, object> beat) {
            // Returns false, letting the normal entrance play, for any beat that is not the boss,
            // off-route, or once the state is ChaosReady.
            if (!J.B(beat, "campaign_boss", false) || !MilitaryNetRoute2400) return false;
            string state = MilitaryNetState2400;
            if (state == MilitaryNetChaosReady2400) return false;
            // After the dungeon is cleared, the closing scene starts only if no cutscene is
            // already running. The entrance stays blocked until that scene ends.
            if (state == MilitaryNetTitanDown2400) { if (cutscene == null) ShowStory(MilitaryNetScene2400); return true; }
            // The brief opens only during Play, so calling this while it is already up does not
            // stack panels.
            if (mode == GameMode.Play) MilitaryNetBriefPanel2400();
            return true;
        }

        void MilitaryNetBriefPanel2400() {
            Dictionary<string, object> mission = MilitaryNetMission2400();
            // Without mission data the game just resumes and the brief flag stays false.
            if (mission == null) { Resume(); return; }
            // The brief paragraphs are joined by blank lines, then the route note is added after
            // one more blank line.
            string note = string.Join("\n\n", J.Strings(J.Get(mission, "brief"))) + "\n\n" + J.S(mission, "route_note", "");
            menus.ShowPanel(SideOpGiverName(J.S(mission, "giver", "")) + " / " + J.S(mission, "title", "").ToUpperInvariant(), note, new List<(string, System.Action)> {
                ("ENTER THE MILITARY NET", () => StartMilitaryNet2400()), ("NOT YET", MilitaryNetNotYet2400) }, SideOpPortrait(J.S(mission, "giver", "")), 0, 360f);
            militaryNetBrief2400 = true;
        }

        void MilitaryNetNotYet2400() {
            militaryNetBrief2400 = false;
            Resume();
            if (hero == null || world == null) return;
            // The hero is placed 430 units left of and 210 down from the objective, snapped to
            // walkable ground. Rebuild uses the same offset after a run that was not cleared.
            hero.Position = world.NearestWalkable(ObjectivePosition() + new Vector2(-430f, 210f), hero.radius);
            companion?.Teleport(hero.Position);
            SnapCamera();
        }

        internal bool MilitaryNetBotEnter2400() {
            // Enters only while the brief is open and paused, and otherwise reports false.
            if (!MilitaryNetBriefOpen2400) return false;
            StartMilitaryNet2400();
            return true;
        }

        // The recovery checkpoint: the campaign's stage, encounter and chapter
        // seed, never the dungeon's own layout seed.
        string MilitaryNetCheckpoint2400() {
            // Records the stage, encounter and chapter seed. MilitaryNetReturn2400 compares this
            // string against the one stored in the run to detect changes made during the dungeon.
            return Json.Write(new Dictionary<string, object> { { "stage", Prefs.stage }, { "encounter", Prefs.encounter }, { "seed", SeedFor(5) } });
        }

        public bool StartMilitaryNet2400() {
            militaryNetBrief2400 = false;
            var mission = MilitaryNetMission2400(); int beat = MilitaryNetChaosBeat2400;
            // The saved stage and encounter must match the live ones at the boss beat. The state
            // must also be empty, so the dungeon cannot start again after it has been cleared.
            if (mission == null || hero == null || world == null || !MilitaryNetRoute2400 || beat < 0 || encounter != beat
                || encounterActive || Prefs.stage != 5 || Prefs.encounter != beat || MilitaryNetState2400.Length > 0 || Prefs.pendingStory.Length > 0) {
                Toast("The military net isn't open from here."); Resume(); return false; }
            StopRumble(); CloseInventory();
            string checkpoint = MilitaryNetCheckpoint2400();
            // The loadout is saved before any layout is built, so the save holds the chapter
            // position.
            int baseSeed = CampaignGen.NewSeed(); SaveLoadout(true);
            var before = hero.Snapshot(); bool built = false;
            // Up to four layouts are tried with seeds base + attempt×7919. A base of 1000 gives
            // 1000, 8919, 16838 and 24757. A null layout moves on to the next seed.
            for (int attempt = 0; attempt < 4; attempt++) {
                var layout = DeadnetGen.Make(baseSeed + attempt * 7919, 5);
                if (layout == null) continue;
                var run = new SideOpRun { id = MilitaryNetId2400, mission = mission, title = J.S(mission, "title", ""), giver = J.S(mission, "giver", ""), site = "", mechanic = J.S(mission, "mechanic", ""), biome = J.S(mission, "biome", ""), returnStage = 5, story = true, campaignJson = checkpoint, requestedSeed = layout.requestedSeed };
                // The mission's biome replaces the generated one only when EndgameData has a biome
                // entry with that id.
                if (J.S(EndgameData.Named("biomes", run.biome), "id", "") == run.biome) layout.biome = run.biome;
                run.layout = layout; run.acceptedSeed = layout.seed; run.rng = new System.Random(layout.seed);
                run.mech = SideOpMechanic.Create(this, run);
                // A missing mechanic stops all attempts, because another seed would not create
                // one.
                if (run.mech == null) break;
                BuildSideOpStage(run); built = true;
                // Every attempt starts from the same snapshot with full health and 100 resource,
                // so a failed Setup leaves no changes behind.
                hero.Restore(before); hero.hp = hero.maxHp; hero.resource = 100f;
                if (run.mech.Setup()) { BeginSideOp(run); return true; }
                Debug.LogWarning("Military net rejected layout " + layout.seed + ": its objects could not be placed on reachable floor");
            }
            // If a stage was already built, the chapter must be rebuilt around the hero. If
            // nothing was built, resuming is enough.
            if (built) MilitaryNetRebuild2400(before, false); else Resume();
            Toast("The military net wouldn't hold a route. Try again.");
            return false;
        }

        // Leaving the dungeon, cleared or not, rebuilds the chapter at the
        // recovery checkpoint.
        void MilitaryNetReturn2400(bool completed) {
            SideOpRun run = sideOp; if (run == null || hero == null) return;
            StopRumble(); CloseInventory();
            // If the checkpoint changed during the run, restore the recorded one.
            if (MilitaryNetCheckpoint2400() != run.campaignJson) {
                Debug.LogWarning("Military net: the chapter-6 checkpoint changed during the dungeon; restoring it");
                var cp = J.Obj(Json.Parse(run.campaignJson));
                // A missing field keeps stage 5 or the current saved encounter.
                Prefs.stage = J.I(cp, "stage", 5); Prefs.encounter = J.I(cp, "encounter", Prefs.encounter);
            }
            if (completed) Debug.Log("C2400P4 military net cleared in " + run.seconds.ToString("0.0") + "s, deaths " + run.deaths);
            // The hero's current snapshot is carried back, so gear and gold won in the dungeon are
            // kept.
            MilitaryNetRebuild2400(hero.Snapshot(), completed);
        }

        void MilitaryNetRebuild2400(Dictionary<string, object> carried, bool completed) {
            stage = 5; InHaven = false; BuildStage();
            // Stops if BuildStage left a side operation active or produced no world or hero.
            if (sideOp != null || world == null || hero == null) return;
            hero.Restore(carried); hero.hp = hero.maxHp; hero.resource = 100f;
            // The saved encounter is clamped to the chapter's beats, so 9 with six beats becomes
            // 5.
            encounter = Mathf.Clamp(Prefs.encounter, 0, beats.Count - 1);
            // Cleared: near the objective; otherwise back at the fight's entrance.
            hero.Position = world.NearestWalkable(ObjectivePosition() + (completed ? new Vector2(-100f, 0f) : new Vector2(-430f, 210f)), hero.radius);
            objective = Instruction(encounter); companion?.Teleport(hero.Position); SnapCamera(); EnterPlay(); SaveLoadout(true);
        }

        string MilitaryNetRewards2400(SideOpRun run) {
            int xp = 1000;
            // Grants a fixed 1000 XP and 305 gold. The rolled rarity is at least 2, then raised to
            // the stage minimum for the hero's level, then passed through Eligible.
            hero.GainXp(xp); int gold = 305, rarity = Mathf.Max(2, ItemCatalog.RollRarity(true, true, 5, hero.level));
            rarity = ItemCatalog.Eligible(Mathf.Max(rarity, ItemCatalog.MinimumRarity(5, hero.level)), hero.level);
            // The item kind is drawn from the run's seeded random generator, among the kinds
            // allowed for the chosen hero.
            var kinds = ItemCatalog.LootKinds(chosen); string kind = kinds[run.rng.Next(kinds.Length)];
            var trophy = ItemCatalog.Make(kind, rarity, false, chosen, LootLevel(), hero.level); bool stored = hero.AddItem(trophy);
            // When the backpack has no room, the item drops 60 units right of and 20 up from the
            // hero.
            if (!stored) Drop(hero.Position + new Vector2(60f, -20f), "equipment", trophy.rarity, trophy, hero.Position);
            hero.gold += gold;
            string lore = J.S(run.mission, "lore", "");
            // A lore entry is added and announced only once.
            if (lore.Length > 0 && !NarrativeCatalog.Has("lore", lore)) {
                NarrativeCatalog.List("lore").Add(lore);
                Toast("ARCHIVE RECOVERED / " + J.S(J.Obj(NarrativeCatalog.Obj("lore"), lore), "title", ""));
            }
            // Mark the dungeon cleared; its closing scene plays at the chapter's boss beat.
            MilitaryNetState2400 = MilitaryNetTitanDown2400;
            SaveLoadout(true);
            // The state change and rewards stay in memory even if this save fails.
            if (!Prefs.LastSaveSucceeded) Toast("SAVE DEFERRED • your rewards are kept and save at the next checkpoint");
            return "+" + gold + " gold • " + trophy.name + (stored ? "" : " (on the ground)");
        }

        bool MilitaryNetSceneEnded2400(string id) {
            // Handles only the net's own scene while in TitanDown. Moving to ChaosReady opens the
            // boss entrance, and true tells the caller the scene was handled.
            if (id != MilitaryNetScene2400 || MilitaryNetState2400 != MilitaryNetTitanDown2400) return false;
            MilitaryNetState2400 = MilitaryNetChaosReady2400;
            return true;
        }
        internal Foe SideOpBoss2400 {
            // Null once the boss has died or when any link in the chain is missing.
            get { return sideOp != null && sideOp.mech != null && sideOp.mech.Boss != null && !sideOp.mech.Boss.dead ? sideOp.mech.Boss : null; }
        }
        /// <summary>
        /// Story runs use chapter-6 wording and every other side operation uses generic wording.
        /// The same split applies to the pause title and the abandon label below.
        /// </summary>
        public string SideOpKindLabel { get { return sideOp != null && sideOp.story ? "CHAPTER 6" : "SIDE MISSION"; } }
        public string SideOpPauseTitle { get { return sideOp != null && sideOp.story ? sideOp.title.ToUpperInvariant() : "SIDE MISSION"; } }
        public string SideOpAbandonLabel { get { return sideOp != null && sideOp.story ? "LEAVE THE MILITARY NET" : "ABANDON SIDE MISSION"; } }

        bool FinishSamRestoration(string scene) {
            // Runs once, for the sam_reckoning scene at stage 2 outside the alternate timeline,
            // and records Sam's identity.
            if (scene != "sam_reckoning" || stage != 2 || AlternateTimeline.Active(chosen) || NarrativeCatalog.Has("original_identities", "sam")) return false;
            Remember("original_identities", "sam"); return true;
        }

        void Narrate(Dictionary<string, object> row) {
            Comms(J.S(row, "who", "eli"), J.S(row, "text", ""));
            var history = NarrativeCatalog.List("history");
            history.Add(new Dictionary<string, object> { { "who", J.S(row, "who", "") }, { "text", J.S(row, "text", "") } });
            // Only the newest 140 history rows are kept, so at 150 rows the first 10 are dropped.
            if (history.Count > 140) history.RemoveRange(0, history.Count - 140);
        }

        public void EmitStory(string key) {
            if (EndgamePreview.Active) return;
            // The trace records every call, repeats included. Narration and the save happen only
            // for keys not yet seen.
            storyTrace.Add("event:" + key);
            if (NarrativeCatalog.Has("seen", key)) return;
            NarrativeCatalog.List("seen").Add(key);
            foreach (var row in NarrativeCatalog.Event(key, chosen)) Narrate(row);
            Prefs.Save();
        }

        /// <summary>
        /// Plays even if the key was seen before, after clearing comms, and saves only the first
        /// time. At the replay-remix finale the rows are replaced.
        /// </summary>
        public void PriorityStory(string key) {
            hud.ClearComms();
            storyTrace.Add("event:" + key);
            bool first = !NarrativeCatalog.Has("seen", key);
            if (first) NarrativeCatalog.List("seen").Add(key);
            var rows = NarrativeCatalog.Event(key, chosen);
            if (ReplayFinaleDialogue004.Applies(ReplayRemixActive, stage, boss != null && boss.IsFinale))
                rows = ReplayFinaleDialogue004.Priority(key, rows, chosen);
            foreach (var row in rows) Narrate(row);
            if (first) Prefs.Save();
        }

        void StoryStageReady() {
            ComicStageReady();
            // The stage intro plays only at encounter 0.
            if (encounter == 0) EmitStory("stage_" + stage);
            SpawnLoreTerminals();
        }

        void StoryBegin(Dictionary<string, object> beat) {
            ComicPrepare(beat);
            // authored_index falls back to the live encounter. A negative value skips all story
            // here, including miniboss lines and the echo.
            int idx = J.I(beat, "authored_index", encounter); if (idx < 0) return;
            string key = "begin_" + stage + "_" + idx;
            // Boss, miniboss and identity-echo beats use the priority path, so their lines play
            // even when they were already seen.
            if (J.B(beat, "campaign_boss", false) || J.Has(beat, "miniboss") || J.B(beat, "identity_echo", false)) PriorityStory(key); else EmitStory(key);
            if (J.Has(beat, "miniboss")) { EmitStory(J.S(beat, "miniboss") + "_intro"); EmitStory(J.S(beat, "miniboss") + "_reply"); }
            // The echo spawns 50 units right of and 60 up from the objective, at the hero's level.
            if (J.B(beat, "identity_echo", false) && hero != null) SpawnEnemy("identity_echo", world.NearestWalkable(ObjectivePosition() + new Vector2(50f, -60f)), false).level = hero.level;
        }

        void StoryCleared(Dictionary<string, object> beat, int clearedIndex) {
            var _ = NarrativeCatalog.State;
            // Completion is recorded by stage and cleared index, for example "5:3", even when the
            // beat has no authored story.
            string encounterKey = stage + ":" + clearedIndex;
            if (!NarrativeCatalog.Has("completed", encounterKey)) NarrativeCatalog.List("completed").Add(encounterKey);
            int authored = J.I(beat, "authored_index", clearedIndex);
            if (authored < 0) return;
            EmitStory("clear_" + stage + "_" + authored);
            var triggers = J.Obj(NarrativeCatalog.Obj("cinematics"), "triggers");
            // Cinematic triggers are keyed by stage and authored index, so this lookup can differ
            // from the completion key.
            string scene = J.S(triggers, stage + ":" + authored, "");
            if (scene.Length == 0 || NarrativeCatalog.Has("seen", "cinema:" + scene)) return;
            // A scene with no lines for the chosen hero is skipped rather than queued.
            if (NarrativeCatalog.Scene(scene, chosen).Count == 0) return;
            if (NarrativeCatalog.FieldScene(scene)) PlayFieldScene(scene);
            else if (!DeferToMissionEnd1634(beat, authored, scene)) { cinematicPending = scene; Prefs.pendingStory = scene; Prefs.storyLine = 0; }
            Prefs.Save();
        }
    }
}
