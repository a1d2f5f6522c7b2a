/*
 * Starts a campaign run, builds each stage's level, switches between play and the menu modes, and
 * runs the per-frame loop that simulates the world and places the camera. StartRun checks its
 * gates and saves the chosen hero and stage, shows the stage card, and then builds the level and
 * enters play from the card's callback. Update polls persistence and controls, handles menu input,
 * refreshes the HUD, and only in Play mode with a hero advances the world through TickWorld, which
 * ends by moving the camera and updating fades. Shared state such as mode, inputGuard, hero,
 * world, trauma and the rumble fields ties these steps together.
 */
using System;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Runtime.CompilerServices;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.UI;

namespace SeltaVik
{
    public partial class Game : MonoBehaviour
    {
        /// <summary>
        /// Any failed gate returns before anything is saved or changed; past the gates, prefs are
        /// written at once, but the level is built only when the stage card calls back.
        /// </summary>
        void StartRun(string heroKind, int fromStage, int fromEncounter = 0, bool keepLoadout = false)
        {
            if (LegacyCampaignEntryBlocked003(heroKind, false)) return;
            if (BrowserCampaignBlocked002()) return;
            if (BrowserCommitBusy002) return;
            // A refusal shows the notice that CanContinue supplies as a toast.
            if (!CampaignCommitmentJournal001.CanContinue(heroKind, out var commitONotice)) { Toast(commitONotice); return; }
            if (!ReplayRouteReady003(heroKind, CampaignProgression.HasFarmingRun(heroKind))) return;
            // The stage is clamped to 0..5, so fromStage 9 saves and plays stage 5;
            // Prefs.encounter keeps the raw fromEncounter, which is clamped against the beats only
            // after the stage exists.
            chosen = heroKind; Prefs.chosenClass = heroKind; Prefs.hasRun = true; Prefs.stage = stage = Mathf.Clamp(fromStage, 0, 5); Prefs.encounter = fromEncounter; Prefs.Save(false);
            // The carried loadout is only read when keepLoadout is set, and it is read here,
            // before the stage card callback runs.
            var carried = keepLoadout ? J.Obj(J.Get(Prefs.loadouts, heroKind)) : null;
            // Mode StageCard makes Update skip simulation until EnterPlay sets Play.
            CloseInventory(); mode = GameMode.StageCard;
            menus.ShowStageCard(stage, ChapterTitle(stage), () =>
            {
                BuildStage();
                // An empty carried loadout is not restored, so the hero keeps what Setup gave it.
                if (carried != null && carried.Count > 0) hero.Restore(carried);
                if (fromEncounter > 0)
                {
                    // With 4 beats, fromEncounter 9 resumes at encounter 3.
                    encounter = Mathf.Clamp(fromEncounter, 0, beats.Count - 1);
                    // The hero is placed 100 units left of the objective, moved to the nearest
                    // walkable point for its radius, and the camera snaps there so it does not
                    // glide in from the stage start.
                    hero.Position = world.NearestWalkable(ObjectivePosition() + new Vector2(-100, 0), hero.radius);
                    objective = Instruction(encounter); SnapCamera();
                }
                // Both resume hooks run after positioning and before EnterPlay switches to Play.
                ResumeCheckpoint2976();
                ResumeOwedBossDefeat3114();
                EnterPlay();
                // For a fresh stage 2 this reads "CHAPTER 3 • " followed by
                // GameData.StageNames[2].
                Toast(fromEncounter > 0 ? "JOURNEY RESUMED • " + objective : "CHAPTER " + (stage + 1) + " • " + GameData.StageNames[stage]);
                SaveLoadout(true);
                if (keepLoadout && J.B(Prefs.gateway, "hub_active", false)) EnterHaven(true, null);
                // The prologue plays only on a fresh, non-automated start at stage 0, encounter 0,
                // and prologueSeen is saved before it is shown.
                if (!keepLoadout && fromStage == 0 && fromEncounter == 0 && !automated) { Prefs.prologueSeen = true; Prefs.Save(false); ShowStory("prologue", null); }
                // A pending story is replayed only on a loadout resume, and only when it is not a
                // chapter story, not "surrender" and not a pending mission end scene.
                if (keepLoadout && Prefs.pendingStory.Length > 0 && Array.IndexOf(ChapterStories, Prefs.pendingStory) < 0 && Prefs.pendingStory != "surrender" && !MissionEndScenePending1634(Prefs.pendingStory))
                    ShowStory(Prefs.pendingStory, null);
                // The inferno debrief returns to play through Resume when it is dismissed.
                if (keepLoadout && CampaignProgression.IsInferno(chosen) && J.Has(CampaignProgression.Record(chosen), "pending_debrief"))
                    menus.ShowInfernoDebrief(J.I(CampaignProgression.Record(chosen), "pending_debrief", 0), Resume);
            });
        }
        /// <summary>
        /// An active alternate timeline supplies the title; otherwise an index past the loaded
        /// chapter list yields an empty title.
        /// </summary>
        string ChapterTitle(int s) { var chapters = J.Arr(Json.LoadAny("campaign/chapters")); if (AlternateTimeline.Active(chosen)) return AlternateTimeline.Title(s); return s < chapters.Count ? J.S(J.Obj(chapters[s]), "title", "") : ""; }
        /// <summary>
        /// Update decrements inputGuard before HandleMenuInput, so a guard of 2 blocks the menu
        /// hotkeys for one following frame only; a pending notice is sent once through Comms and
        /// kept if there is no hero yet.
        /// </summary>
        void EnterPlay() { menus.Clear(); mode = GameMode.Play; inputGuard = 2; hero?.ClearQueue(); if (pendingNotice.Length > 0 && hero != null) { Comms("eli", pendingNotice, 0f); pendingNotice = ""; } }
        public void Resume() { if (BrowserCommitBusy002) return; if (PreviewLobby) { ShowEndgamePreviewMenu(); return; } CloseInventory(); EnterPlay(); }
        /// <summary>
        /// Rumble is only allowed in Play, so the motors are stopped before switching to Pause.
        /// </summary>
        public void ShowPause() { if (BrowserCommitBusy002) return; if (EndgamePreview.Active) { ShowEndgamePreviewMenu(); return; } StopRumble(); mode = GameMode.Pause; menus.ShowPause(); }
        /// <summary>
        /// Only one inventory screen exists at a time: the mobile screen under a mobile touch
        /// layout, otherwise the desktop screen on the menu canvas.
        /// </summary>
        public void ShowInventory()
        {
            if (BrowserCommitBusy002) return;
            StopRumble();
            // Without a hero this returns after stopping rumble but before any menu is cleared.
            if (hero == null) return;
            FinishLookoutPractice(false);
            menus.Clear(); CloseInventory(); mode = GameMode.Inventory;
            if (TouchHud.Instance != null && TouchHud.Instance.MobileLayout) mobileInventory = MobileInventory.Create(this);
            else inventory = InventoryScreen.Create(this, menuCanvas.transform);
        }
        /// <summary>
        /// The map runs in Pause mode, so the world is not simulated while it is open.
        /// </summary>
        public void ShowMap() { if (BrowserCommitBusy002) return; if (hero == null || world == null) return; StopRumble(); CloseInventory(); mode = GameMode.Pause; menus.ShowMap(); }
        internal void InventoryAppearanceClosed001()
        {
            // Math.Max raises the guard to at least 2 without shortening a longer guard that is
            // already running.
            inputGuard = Math.Max(inputGuard, 2);
        }
        /// <summary>
        /// All three screen fields are nulled after their objects are destroyed, so later mode
        /// checks and repeated calls see no stale screen.
        /// </summary>
        void CloseInventory() { EquipmentAppearanceScreen001.Active?.Close(false); if (inventory != null) Destroy(inventory.gameObject); inventory = null; if (mobileInventory != null) Destroy(mobileInventory.gameObject); mobileInventory = null; if (skillScreen != null) Destroy(skillScreen.gameObject); skillScreen = null; }
        public void ShowSkills() { if (BrowserCommitBusy002) return; StopRumble(); if (hero == null) return; FinishLookoutPractice(false); menus.Clear(); CloseInventory(); mode = GameMode.Skills; skillScreen = SkillTreeScreen.Create(this, menuCanvas.transform); }

        /// <summary>
        /// Tears down the current level so that BuildStage can start from empty.
        /// </summary>
        void ClearLevel()
        {
            sideOp = null;
            EquipmentAppearanceScreen001.Active?.Close(false);
            hero?.ReleaseLightstormOwner019(true);
            FinishLookoutPractice(false);
            // Destroying levelRoot removes every object parented under it, so the lists below are
            // cleared to drop references to those objects.
            if (levelRoot != null) Destroy(levelRoot.gameObject);
            // With hero and world null, Update stops simulating, since it returns when hero is
            // null.
            foes.Clear(); pickups.Clear(); projectiles.Clear(); zones.Clear(); sparks.Clear(); echoes.Clear(); enemyCache.Clear(); enemyCells.Clear(); enemyFrame = -1; Spark.live = 0; boss = null; hero = null; world = null;
        }

        void BuildStage()
        {
            // Each route schema is 1 unless its case applies: farming or inferno runs get a replay
            // schema, and plain campaign runs get an original schema, both skipped while the
            // endgame preview is active.
            int replayRoute = !EndgamePreview.Active && (FarmingActive || CampaignProgression.IsInferno(chosen))
                ? CampaignProgression.ReplayRouteSchema(chosen, FarmingActive)
                : 1;
            int originalRoute = !EndgamePreview.Active && !FarmingActive && !CampaignProgression.IsInferno(chosen)
                ? CampaignProgression.OriginalRouteSchema017(chosen)
                : 1;
            // If the forward stage is not ready, the current level is left untouched because
            // ClearLevel has not run yet.
            if (!ForwardStageReady024()) return;
            InHaven = false; ClearLevel();
            // Level is the root; Actors and Combat sit under it, so destroying Level in ClearLevel
            // removes both.
            levelRoot = new GameObject("Level").transform;
            actorsRoot = new GameObject("Actors").transform;
            actorsRoot.SetParent(levelRoot, false);
            combatRoot = new GameObject("Combat").transform;
            combatRoot.SetParent(levelRoot, false);
            BuildCampaignWorld(replayRoute, originalRoute);

            var heroObject = new GameObject("Hero");
            heroObject.transform.SetParent(actorsRoot, false);
            hero = heroObject.AddComponent<Hero>();
            // The hero starts at the walkable point nearest the first zone's centre, so
            // world.zones must have at least one entry.
            hero.Position = world.NearestWalkable(Iso.World(world.zones[0].at), hero.radius);
            hero.Setup(this, chosen);
            // One StageLook drives the presentation, the atmosphere, the world dressing and the
            // lights, so all four match the stage.
            var look = StageLook.For(stage); presentation.look = look;
            Atmosphere.Create(levelRoot, hero.transform, look);
            world.Dress(stage, chapterSeed, look, null); world.AddLights(look);
            // A companion is created only for "angela"; for any other hero it is null and
            // TickWorld skips it.
            companion = chosen == "angela" ? Companion.Create(this, hero, actorsRoot) : null;
            // Encounter and mission state is reset for the new stage, and the objective is taken
            // from beat 0.
            encounter = 0; encounterActive = false; bossDefeated = false; wavesLeft = 0; missionPending = missionDone = false; role = ""; objective = Instruction(0);
            // Chests go to zones 2, 3 and 6 on stage 0, zones 5, 6 and 11 on stage 1, and zones 1,
            // 2 and 3 on later stages.
            int[] furnished = stage == 0 ? new[]{2,3,6} : stage == 1 ? new[]{5,6,11} : new[]{1,2,3};
            // Zones past the world's zone count are skipped, so on stage 1 a world with 8 zones
            // gets chests only at zones 5 and 6; each chest sits 100 units right and 25 units down
            // from its zone centre.
            foreach (int zone in furnished) if (zone < world.zones.Count) Drop(Iso.World(world.zones[zone].at) + new Vector2(100f, -25), "chest", 0, null, null);
            if (stage > 0) Drop(hero.Position + new Vector2(80, -15), "health", 0, null, null);
            SetupCampaignExtras();
            hud.ClearComms();
            ConfigureReplayRemix();
            // ConfigureReplayRemix runs first, so ReplayRemixActive already reflects the current
            // stage when this decides whether the story starts.
            if (!ReplayRemixActive) StoryStageReady();
            SnapCamera();
        }
        /// <summary>
        /// Past the last beat the objective becomes the portal text; otherwise the beat's own
        /// "instruction" is used, falling back to a "Reach" label for its zone.
        /// </summary>
        string Instruction(int index) {
            if (index >= beats.Count) return stage == 0 ? "Go to Sweatbox Gaming Cafe. Enter the portal." : "The next descent awaits. Enter the portal.";
            var b = J.Obj(beats[index]);
            // The beat's zone is clamped to a valid zone index, so a bad zone value still names a
            // real zone.
            int zone = Mathf.Clamp(J.I(b, "zone", 0), 0, world.zones.Count - 1);
            string label = "Reach " + Capitalize(world.zones[zone].name);
            return J.S(b, "instruction", label);
        }
        /// <summary>
        /// Only the letters after the first are lowercased and the first is kept, so "OLD MILL"
        /// becomes "Old mill".
        /// </summary>
        static string Capitalize(string s) { return string.IsNullOrEmpty(s) ? s : s.Substring(0, 1) + s.Substring(1).ToLowerInvariant(); }
        /// <summary>
        /// The text is lowercased first because ToTitleCase leaves all-caps words alone; "DEEP
        /// VAULT" becomes "Deep Vault".
        /// </summary>
        static string TitleCase(string s) { return CultureInfo.InvariantCulture.TextInfo.ToTitleCase(s.ToLowerInvariant()); }

        /// <summary>
        /// Each early return ends the frame: an orientation change, a busy commit, bot play, or a
        /// death countdown.
        /// </summary>
        void Update()
        {
            BrowserPersistence002.PollOrdinary();
            // The frame that sees an orientation change only refreshes the touch layout.
            if (RefreshMobileOrientation())
            {
                TouchHud.Instance?.RefreshLayout();
                return;
            }
            // Controls are ticked even while a commit is busy, so input state stays current.
            Controls.Tick();
            if (BrowserCommitBusy002) return;
            // A pad disconnect pauses only from Play, but the toast shows in any mode.
            if (Controls.PadDisconnected) { StopRumble(); if (mode == GameMode.Play) ShowPause(); Toast("Controller disconnected • reconnect or use keyboard / touch"); }
            // Under a bot the guard is zeroed and PlaytestFrame drives the frame; labels, HUD and
            // recording are refreshed only while recording or taking finale snapshots.
            if (bot != null) { inputGuard = 0; PlaytestFrame(); if (recording || finaleSnapshotsOnly964) { labels.Refresh(BotStep); hud.Refresh(); RecordFrame(); } return; }
            // With a capture frame rate of 30 every frame counts as exactly 1/30 s; otherwise
            // unscaled time is used, so the time scale does not slow menus, rumble or saves.
            float dt = Time.captureFramerate > 0 ? 1f / Time.captureFramerate : Time.unscaledDeltaTime;
            TickRumble(dt);
            if (inputGuard > 0) inputGuard--;
            // Read before menu input is handled; a map opened this frame still stops simulation
            // because ShowMap sets Pause.
            bool mapSim = MapScreen.Active != null && MapScreen.Active.isActiveAndEnabled;
            HandleMenuInput();
            // Label refresh is capped at 0.05 s, so a long frame does not jump the labels.
            labels.Refresh(Mathf.Min(dt, 0.05f));
            RefreshPreviewHudVisibility();
            hud.Refresh();
            // Saves are debounced: while saveDirty is set, saveTimer counts down and the save runs
            // once it reaches zero.
            if (saveDirty) { saveTimer -= dt; if (saveTimer <= 0) SaveLoadout(true); }
            // During the death countdown the world is ticked without simulation, so only
            // animation, effects and the camera advance; the death menu opens on the frame the
            // timer crosses zero.
            if (mode == GameMode.Dead && deathTimer > 0) { deathTimer -= dt; TickWorld(Mathf.Min(dt, BotStep), false); if (deathTimer <= 0) menus.ShowDeath(); return; }
            if (mapSim || mode != GameMode.Play || hero == null) return;
            // The simulation step is capped at BotStep, so a stalled frame cannot produce one huge
            // step.
            float step = Mathf.Min(dt, BotStep);
            // Read before TickWorld, so hovering is suppressed while the pointer is over a HUD
            // control.
            PointerOverUI = hud.PointerOverHudControl();
            TickWorld(step, true); TickReplayRemix(step); TickCampaignObservation(dt); Encounters(step);
            DiagnosticNgCampaignUpdate002(step, dt);
        }

        /// <summary>
        /// Each open overlay gets the input first, and the first one that consumes it ends handling
        /// for the frame; these handlers run even during inputGuard, which only blocks the hotkeys
        /// below.
        /// </summary>
        void HandleMenuInput()
        {
            if (EquipmentAppearanceScreen001.Active != null && EquipmentAppearanceScreen001.Active.HandleMenuInput()) return;
            if (HubGuideScreen.Active != null && HubGuideScreen.Active.HandleMenuInput()) return;
            if (EndgamePreviewMenu.Active != null && EndgamePreviewMenu.Active.HandleMenuInput()) return;
            if (StorageUpgradeScreen.Active != null && StorageUpgradeScreen.Active.HandleMenuInput()) return;
            if (MapScreen.Active != null && MapScreen.Active.HandleControllerInput()) return;
            if (menus != null) { if (menus.PollControlsPage() || menus.PollSettingsPage()) return; }
            if (mode == GameMode.Skills && skillScreen != null && skillScreen.HandleControllerInput()) return;
            if (mode == GameMode.Inventory && mobileInventory != null && mobileInventory.HandleControllerInput()) return;
            if (inputGuard > 0) return;
            // A map opened from Play is flagged to return to play when it closes.
            if (mode == GameMode.Play && Controls.Pressed(Act.Map)) { ShowMap(); if (MapScreen.Active != null) MapScreen.Active.ReturnToPlay = true; return; }
            if (Controls.Pressed(Act.Inventory)) { if (mode == GameMode.Inventory) Resume(); else if (mode == GameMode.Play || mode == GameMode.Pause || mode == GameMode.Skills) ShowInventory(); return; }
            // While the inventory is open, the skill-tree press is honoured only when
            // PcBindings.Check passes for that action.
            if (Controls.Pressed(Act.SkillTree) && (mode != GameMode.Inventory || PcBindings.Check(Act.SkillTree, true))) { if (mode == GameMode.Skills) Resume(); else if (mode == GameMode.Play || mode == GameMode.Pause || mode == GameMode.Inventory) ShowSkills(); return; }
            // If the inner check fails, nothing returns and the pad's east-button check below
            // still runs.
            if (Controls.Pressed(Act.Pause)) { if (mode != GameMode.Inventory || PcBindings.Check(Act.Pause, true) || (Controls.UsingPhysicalPad && Controls.ActivePad.selectButton.wasPressedThisFrame)) { if (mode == GameMode.Play) ShowPause(); else if (mode == GameMode.Pause || mode == GameMode.Inventory || mode == GameMode.Skills) Resume(); else if (mode == GameMode.Select || mode == GameMode.Settings) ShowMenu(); return; } }
            // On a physical pad the east button closes the inventory or the skill tree.
            if ((mode == GameMode.Inventory || mode == GameMode.Skills) && Controls.UsingPhysicalPad && Controls.ActivePad.buttonEast.wasPressedThisFrame) Resume();
        }

        /// <summary>
        /// With simulate false, the hero and foes only update their animation, and zones,
        /// projectiles, pickups and hazards are not ticked.
        /// </summary>
        void TickWorld(float dt, bool simulate)
        {
            // Hover targeting applies only to mouse play, not to a pad, a bot, or a pointer over
            // the HUD.
            hoveredFoe = Controls.UsingPad || Controls.Bot != null || PointerOverUI ? null : HoverEnemy();
            if (simulate) { hero.Tick(dt); if (companion != null) companion.Tick(dt); }
            else hero.UpdateAnimation(dt);
            TickGuardianField027(dt);
            BeginTactics();
            // Iterating backwards lets RemoveAt drop entries without skipping any, and the bounds
            // check skips indices the list no longer has if ticks removed entries.
            for (int i = foes.Count - 1; i >= 0; i--)
            {
                if (i >= foes.Count) continue;
                var foe = foes[i];
                if (foe == null) { foes.RemoveAt(i); continue; }
                if (foe.dead)
                {
                    // A dead foe stays in the list while TickCorpse returns true, even when not
                    // simulating.
                    if (!foe.TickCorpse(dt)) foes.RemoveAt(i);
                    continue;
                }
                if (simulate) foe.Tick(dt);
                else foe.UpdateAnimation(0);
            }
            // Inactive projectiles are skipped rather than removed.
            if (simulate) for (int i = 0; i < projectiles.Count; i++) if (projectiles[i].active) projectiles[i].Tick(dt);
            if (simulate) for (int i = zones.Count - 1; i >= 0; i--) if (zones[i] == null || !zones[i].Tick(dt)) zones.RemoveAt(i);
            // Sparks and echoes tick whether or not the world is simulated, so effects finish
            // during the death countdown; a false from Tick or a null entry removes them.
            for (int i = sparks.Count - 1; i >= 0; i--) if (sparks[i] == null || !sparks[i].Tick(dt)) sparks.RemoveAt(i);
            for (int i = echoes.Count - 1; i >= 0; i--) if (echoes[i] == null || !echoes[i].Tick(dt)) echoes.RemoveAt(i);
            // Null pickups are removed every tick, but pickups are ticked and expired only while
            // simulating.
            for (int i = pickups.Count - 1; i >= 0; i--) { var p = pickups[i]; if (p == null) { pickups.RemoveAt(i); continue; } if (simulate && !p.Tick(dt)) pickups.RemoveAt(i); }
            if (simulate) { TickStreak(dt); TickStory(); TickLookoutPractice(dt); }
            if (simulate) for (int i = hazards.Count - 1; i >= 0; i--) { if (i >= hazards.Count) continue; if (hazards[i] == null || !hazards[i].Tick(dt)) hazards.RemoveAt(i); }
            // The camera moves after every actor has moved this tick, and reveal and fades then
            // use the same hero position.
            UpdateCamera(dt);
            world.Reveal(hero.Position);
            // The viewport's own bounded ray test decides whether the hovered
            // enemy should also expose a prop occluding THAT visible enemy.
            // The simulated fighter cannot prove that authority by itself.
            world.UpdateFades(hero.Position, dt, ForegroundTarget3642());
        }

        /// <summary>
        /// Returns the position of the hovered living foe, or else the boss, only when it is
        /// explored, drawn and visible on screen from the hero; otherwise it returns null.
        /// </summary>
        Vector2? ForegroundTarget3642()
        {
            // A camera that renders into a texture counts only when the presentation owns it as
            // the screen world camera.
            if (mode != GameMode.Play || hero == null || hero.dead || world == null ||
                cam == null || !cam.isActiveAndEnabled ||
                (cam.targetTexture != null &&
                 (presentation == null ||
                  !presentation.OwnsScreenWorldCamera3646(cam))))
                return null;
            Foe target = hoveredFoe != null && !hoveredFoe.dead ? hoveredFoe : boss;
            // The target must still be in foes, so a foe that has been removed from the list is
            // never used.
            if (target == null || target.dead || !target.isActiveAndEnabled ||
                !foes.Contains(target)) return null;
            Vector2 pos = target.Position;
            if (float.IsNaN(pos.x) || float.IsInfinity(pos.x) ||
                float.IsNaN(pos.y) || float.IsInfinity(pos.y)) return null;
            // Never create a floor/prop occlusion fingerprint for a currently
            // unexplored region.
            Vector2Int doorCell = Iso.Cell(pos);
            if (world.explored == null || !world.IsExplored(doorCell.x, doorCell.y)) return null;
            // Only the primary visible body owns an occlusion fingerprint.
            // Never adopt a status/flash/projectile ancestor beneath a parent
            // that is already hidden: that turns an invisible render into an
            // unrelated continuous fingerprint.
            Transform foeBody = target.transform.Find("Body");
            var foeRenderer = foeBody == null ? null : foeBody.GetComponent<SpriteRenderer>();
            // The Body sprite must be enabled, active, have a sprite and nonzero alpha, and sit on
            // a layer in the camera's culling mask.
            if (foeRenderer == null || !foeRenderer.enabled ||
                !foeRenderer.gameObject.activeInHierarchy ||
                foeRenderer.sprite == null || foeRenderer.color.a <= 0f ||
                (cam.cullingMask & (1 << foeRenderer.gameObject.layer)) == 0)
                return null;
            // WorldToScreenPoint gives z as depth along the view, so it is tested against the clip
            // planes as well as against the screen and pixel rect.
            Vector3 screen = cam.WorldToScreenPoint((Vector3)pos);
            if (float.IsNaN(screen.x) || float.IsInfinity(screen.x) ||
                float.IsNaN(screen.y) || float.IsInfinity(screen.y) ||
                float.IsNaN(screen.z) || float.IsInfinity(screen.z) ||
                screen.z < cam.nearClipPlane || screen.z > cam.farClipPlane ||
                screen.x < 0f || screen.x >= Screen.width ||
                screen.y < 0f || screen.y >= Screen.height ||
                !cam.pixelRect.Contains(new Vector2(screen.x, screen.y)) ||
                !world.ClearSight(hero.Position, pos)) return null;
            return pos;
        }
        void UpdateCamera(float dt)
        {
            if (captureWide) return;
            // Max(1, width) keeps a zero width from dividing by zero; at 1920x1080 the ratio is
            // 0.5625.
            float ratio = (float)Screen.height / Mathf.Max(1, Screen.width);
            bool openHamlet = stage < 2;
            float cameraMargin = openHamlet ? 870f : 780f;
            float cameraLimit = (openHamlet ? 1500f : 1350f) * ratio;
            // At 1920x1080 on stage 0 the limit is 1500*0.5625 = 843.75, lower than the 870
            // margin, so the size is 421.875; a portrait screen lifts the limit, so the 870 margin
            // gives 435.
            cam.orthographicSize = zoomOverride > 0 ? zoomOverride : 0.5f * Mathf.Min(cameraMargin, cameraLimit);
            // Trauma decays at 2.6 per second, so a full 1 fades out in about 0.38 s.
            trauma = Mathf.Max(0, trauma - dt * 2.6f);
            // Shake grows with the square of trauma: trauma 0.5 gives a quarter of impactShake,
            // and the amplitude is 9 units times that value.
            float shakeScale = Prefs.impactShake * trauma * trauma;
            Vector2 shake = shakeScale > 0.002f
                ? new Vector2(Mathf.Sin(Time.time * 71), Mathf.Cos(Time.time * 59)) * 9 * shakeScale : Vector2.zero;
            // The view is centred 40 units above the hero, the same offset SnapCamera uses.
            Vector2 target = hero.Position + new Vector2(0, 40) + shake;
            FrameNullwyrmViewport786(ref target);
            cam.transform.position = new Vector3(target.x, target.y, -100);
            UpdateCharacterLighting();
        }

        void FrameNullwyrmViewport786(ref Vector2 target)
        {
            // Outside the on-screen finale tiers 0..2 of stage 5 with a full HUD, the latched size
            // and tier are reset so the next finale starts fresh.
            if (mode != GameMode.Play || stage != 5 || InHaven || InDeadnet ||
                InSlam || zoomOverride > 0 || boss == null || !boss.IsFinale ||
                boss.dead || boss.finaleTier < 0 || boss.finaleTier > 2 ||
                hud == null || hud.minimap == null || hud.minimap.IsCompact ||
                !hud.root.gameObject.activeInHierarchy)
            {
                nullwyrmCameraHalfHeight786 = 0;
                finaleCameraBoss834 = null; finaleCameraTier834 = -1;
                return;
            }

            // Each finale tier owns a separate actor and HUD. The static
            // framing state must describe the current tier, not the previous
            // tier; otherwise phase-2/3 keeps the smaller phase-1 aperture.
            if (finaleCameraBoss834 != boss || finaleCameraTier834 != boss.finaleTier)
            {
                nullwyrmCameraHalfHeight786 = 0;
                finaleCameraBoss834 = boss; finaleCameraTier834 = boss.finaleTier;
            }

            // The edges are kept as fractions of the view: by default 16 px in from each side, so
            // on a 1920 px width the left edge is 16/1920.
            Rect view = cam.pixelRect;
            if (view.width <= 0 || view.height <= 0) return;
            float bossUvLeft = 16f / view.width;
            float bossUvRight = 1f - bossUvLeft;
            float arenaUvTop = 1f - 16f / view.height;
            float heroUvBottom = 16f / view.height;

            Rect panel;
            // Each visible HUD panel pulls its edge inward, plus FinaleHudGap786; a comms panel
            // ending at x 400 moves the left edge to (400+gap)/1920.
            if (NullwyrmPanelBounds786(hud.TargetPanel, out panel))
                arenaUvTop = Mathf.Min(arenaUvTop, (panel.yMin - view.yMin - FinaleHudGap786) / view.height);
            if (NullwyrmPanelBounds786(hud.VitalsPanel, out panel))
                heroUvBottom = Mathf.Max(heroUvBottom, (panel.yMax - view.yMin + FinaleHudGap786) / view.height);
            if (NullwyrmPanelBounds786(hud.CommsPanel, out panel))
                bossUvLeft = Mathf.Max(bossUvLeft, (panel.xMax - view.xMin + FinaleHudGap786) / view.width);
            if (NullwyrmPanelBounds786(hud.minimap.FrameBounds, out panel))
                bossUvRight = Mathf.Min(bossUvRight, (panel.xMin - view.xMin - FinaleHudGap786) / view.width);
            if (NullwyrmPanelBounds786(hud.ObjectivePanel, out panel))
                bossUvRight = Mathf.Min(bossUvRight, (panel.xMin - view.xMin - FinaleHudGap786) / view.width);

            // If less than a quarter of the width or height is left, the size and target are not
            // changed this frame and the latch is kept.
            if (bossUvRight - bossUvLeft < 0.25f || arenaUvTop - heroUvBottom < 0.25f)
                return;

            Bounds bounds = boss.FinalVisualBounds834;
            bounds.Encapsulate(hero.VisualBounds);
            bounds.Encapsulate(hero.Position);
            bounds.Encapsulate(boss.Position);
            // The frame covers the boss's visual bounds, the hero's visual bounds and both
            // positions, with 40 units of padding.
            bounds.Expand(40);

            float ratio = view.width / view.height;
            // Fits both axes: a 600-unit-tall bound between edges 0.2 and 0.9 needs 600/(2*0.7) ≈
            // 428.6 half-height; the width term divides by the aspect ratio as well.
            float requiredHalf = Mathf.Max(
                bounds.size.y / (2 * (arenaUvTop - heroUvBottom)),
                bounds.size.x / (2 * ratio * (bossUvRight - bossUvLeft)));
            // Written as !(x > 0) so that NaN is rejected too.
            if (!(requiredHalf > 0) || float.IsInfinity(requiredHalf)) return;

            // Phase transitions may buffer an underscan frame. Once the widest
            // established framing appears, keep that aperture rather than
            // zooming back into the stale underscanned one on the next frame.
            nullwyrmCameraHalfHeight786 = Mathf.Max(nullwyrmCameraHalfHeight786, Mathf.Max(cam.orthographicSize, requiredHalf));
            cam.orthographicSize = nullwyrmCameraHalfHeight786;

            float half = cam.orthographicSize;
            float halfWidth = half * ratio;
            // A right edge at world x target.x + (2*uvRight-1)*halfWidth must reach bounds.max.x,
            // and the left edge must stay at or below bounds.min.x, which gives these two limits.
            target.x = Mathf.Clamp(target.x,
                bounds.max.x - (2 * bossUvRight - 1) * halfWidth,
                bounds.min.x - (2 * bossUvLeft - 1) * halfWidth);
            target.y = Mathf.Clamp(target.y,
                bounds.max.y - (2 * arenaUvTop - 1) * half,
                bounds.min.y - (2 * heroUvBottom - 1) * half);
        }

        /// <summary>
        /// Returns the screen-space rect covering the active root and all its active descendants;
        /// corners are mapped with no camera, as on an overlay canvas.
        /// </summary>
        static bool NullwyrmPanelBounds786(RectTransform root, out Rect result)
        {
            result = default;
            if (root == null || !root.gameObject.activeInHierarchy) return false;

            Vector2 low = new Vector2(float.PositiveInfinity, float.PositiveInfinity);
            Vector2 high = new Vector2(float.NegativeInfinity, float.NegativeInfinity);
            var corners = new Vector3[4];
            foreach (RectTransform rect in root.GetComponentsInChildren<RectTransform>())
            {
                if (!rect.gameObject.activeInHierarchy) continue;
                rect.GetWorldCorners(corners);
                foreach (Vector3 corner in corners)
                {
                    Vector2 screen = RectTransformUtility.WorldToScreenPoint(null, corner);
                    low = Vector2.Min(low, screen); high = Vector2.Max(high, screen);
                }
            }
            result = Rect.MinMaxRect(low.x, low.y, high.x, high.y);
            // An inactive or null root, or a rect with zero area, returns false, and the caller
            // then keeps its default edge.
            return result.width > 0 && result.height > 0;
        }

        void UpdateCharacterLighting()
        {
            // Without a presentation a fixed warm tint is used.
            Color look = presentation != null ? presentation.look.highlightTint : new Color(1f, 0.75f, 0.5f);
            Shader.SetGlobalVector("_InfernoKeyDir", new Vector4(-0.45f, 0.55f, 0.7f, 0));
            // The rim colour is the tint moved halfway to white with alpha 0.22, so the default
            // (1, 0.75, 0.5) becomes (1, 0.875, 0.75).
            Shader.SetGlobalVector("_InfernoRimColor", new Vector4(
                Mathf.Lerp(look.r, 1f, 0.5f), Mathf.Lerp(look.g, 1f, 0.5f), Mathf.Lerp(look.b, 1f, 0.5f), 0.22f));
            // The lamp follows the hero, raised 50 units, and is set every camera update.
            Shader.SetGlobalVector("_InfernoLamp", new Vector4(hero.Position.x, hero.Position.y + 50, 430, 0.6f));
            Shader.SetGlobalColor("_InfernoLampColor", new Color(1f, 0.82f, 0.6f));
            Shader.SetGlobalFloat("_InfernoVolume", 1);
        }

        /// <summary>
        /// Uses the same 40-unit offset as UpdateCamera, but without shake or finale framing, so
        /// the next update does not jump.
        /// </summary>
        void SnapCamera() { if (hero == null) return; cam.transform.position = new Vector3(hero.Position.x, hero.Position.y + 40, -100); }
        /// <summary>
        /// Trauma is capped at 1, so stacked hits cannot push the shake past its full strength.
        /// </summary>
        public void ImpactShake(float amount) { trauma = Mathf.Min(1, trauma + amount); }

        // Short pad haptics. Priority stops a glancing hit from cutting a
        // death buzz, a stopped pad never buzzes, and quitting the game or
        // menu always stops the motors (they'd otherwise hum forever).
        internal int RumbleCount { get; private set; }   // test-visible: proves rumble was ordered
        public void Rumble(float weak, float strong, float duration, int priority = 0)
        {
            var pad = Controls.ActivePad;
            if (mode != GameMode.Play || !Controls.UsingPhysicalPad || pad == null || !Prefs.rumble) return;
            // While a buzz is running, a lower priority is refused; an equal or higher one
            // replaces it.
            if (rumbleTime > 0 && priority < rumblePriority) return;
            // Switching pads stops the old pad first, so it does not keep buzzing unattended.
            if (rumblePad != null && rumblePad != pad) StopRumble();
            // The duration is clamped to 0.01..0.6 s, so a request for 2 s lasts 0.6 s.
            rumblePad = pad; rumbleTime = Mathf.Clamp(duration, 0.01f, 0.6f); rumblePriority = priority;
            RumbleCount++;
            // SetMotorSpeeds takes the low-frequency motor first, so strong drives the
            // low-frequency motor and weak drives the high-frequency one.
            pad.SetMotorSpeeds(Mathf.Clamp01(strong), Mathf.Clamp01(weak));
        }
        public void StopRumble()
        {
            if (rumblePad != null && rumblePad.added) rumblePad.ResetHaptics();
            // A priority of -1 lets any later request through, since priorities default to 0.
            rumblePad = null; rumbleTime = 0; rumblePriority = -1;
        }
        void TickRumble(float dt)
        {
            if (rumbleTime <= 0) return;
            rumbleTime -= dt;
            // The buzz stops when its time runs out, on leaving Play, on a pad change or removal,
            // or when rumble is turned off in prefs.
            if (rumbleTime <= 0 || mode != GameMode.Play || !Controls.UsingPhysicalPad || !Prefs.rumble || rumblePad == null || !rumblePad.added || rumblePad != Controls.ActivePad)
                StopRumble();
        }

        /// <summary>
        /// The viewport is inset 3% on the left, right and top and 4% at the bottom, so a point at
        /// viewport x 0.98 counts as off screen.
        /// </summary>
        public bool OnScreen(Vector2 pos) { Vector3 v = cam.WorldToViewportPoint(pos); return v.x > 0.03f && v.x < 0.97f && v.y > 0.04f && v.y < 0.97f; }
        public Vector2 MouseWorld() { return cam.ScreenToWorldPoint(Controls.MouseScreen()); }
        // What a mouse click actually ARCS to: the exact enemy under the
        // cursor when there is one, so the aim is truly on them (the
        // cursor floor-plane point can land a pixel or two off and read
        // as "didn't lock on"); otherwise the floor point itself.
        public Vector2 ResolveMouseAim()
        {
            var target = HoverEnemy();
            return target != null ? target.Position : MouseWorld();
        }
    }
}
