/*
 * Diagnostics and self-checks for the story campaign, on the shared Game state. When a story walk
 * stalls, one log line captures hero, objective, foes, exit and boss state. A coroutine samples
 * per-frame mode, hostile-zone distance and side-op clocks into a 1600-slot ring buffer on a
 * NetWatch4695, and a summary of that window is logged whenever the failures counter grows. The
 * other routines drive real HUD, menu, scene, hub and boss-clear code, record each outcome with
 * Check, and restore any state they changed in finally blocks.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.UI;

namespace SeltaVik
{
    // ---------------------------------------------------------------- Game
    public partial class Game : MonoBehaviour
    {
        /// <summary>
        /// Builds one log line describing a stalled story walk. frames and wall are the elapsed
        /// frame count and real seconds since the caller's frameStart and wallStart (frameStart 100
        /// at frame 460 gives frames=360), and guardUsed is printed against a fixed 900. Chapter
        /// numbers are shown one-based (s + 1).
        /// </summary>
        void StoryWalkStall4695(string heroKind, int s, int index, int guardUsed,
                                string exit, float wallStart, int frameStart)
        {
            // Every later field measures from the hero or queries the world, so without both a
            // reduced line with actor=none is logged instead.
            if (hero == null || world == null)
            {
                Log("STORY_WALK_STALL4695 hero=" + heroKind + " chapter=" + (s + 1) +
                    " beat=" + index + " exit=" + exit + " actor=none mode=" + mode +
                    StoryInputState4695() + " fixture_only=1");
                return;
            }
            // Finds the closest living foe. Null and dead entries are skipped, and with no live
            // foe nearestFoe stays null, so the log prints nearest_foe=none.
            Foe nearestFoe = null; float nearest = float.MaxValue; int liveFoes = 0;
            foreach (var f in foes)
            {
                if (f == null || f.dead) continue;
                liveFoes++;
                float d = Vector2.Distance(f.Position, hero.Position);
                if (d < nearest) { nearest = d; nearestFoe = f; }
            }
            // The first unopened pickup of kind mission or node stands in as the terminal.
            // List.Find returns null when none matches, which logs terminal=none.
            var exitPortal = pickups.Find(p => p != null && (p.kind == "mission"
                || p.kind == "node") && !p.opened);
            // Beat and ObjectivePosition are read once, so role, cells, distance, sight and
            // reachability all describe the same beat and target.
            var beat = Beat;
            var target = ObjectivePosition();
            Log("STORY_WALK_STALL4695 hero=" + heroKind + " chapter=" + (s + 1) +
                " beat=" + index + " encounter=" + encounter + "/" + beats.Count +
                " seed=" + chapterSeed +
                " exit=" + exit + " guard=" + guardUsed + "/900" +
                " frames=" + (Time.frameCount - frameStart) +
                " wall=" + (Time.realtimeSinceStartup - wallStart).ToString("0.00") +
                " mode=" + mode + " menus_open=" + menus.Open +
                " cutscene=" + (cutscene != null ? cutscene.SceneId : "none") +
                " input_guard=" + inputGuard +
                " time_scale=" + Time.timeScale.ToString("0.00") +
                " delta=" + Time.deltaTime.ToString("0.000") +
                " unscaled_delta=" + Time.unscaledDeltaTime.ToString("0.000") +
                " capture_fps=" + Time.captureFramerate +
                StoryInputState4695() +
                " encounter_active=" + encounterActive +
                " role=" + (beat != null ? J.S(beat, "role", "") : "none") +
                " in_side_op=" + InSideOp +
                " hero_cell=" + Cell4695(hero.Position) +
                " target_cell=" + Cell4695(target) +
                " objective_distance=" + Vector2.Distance(hero.Position, target).ToString("0") +
                " objective_sight=" + world.ClearSight(hero.Position, target) +
                " objective_reachable=" + world.Reachable(hero.Position, target) +
                StoryConvention4695(beat) +
                " live_foes=" + liveFoes +
                " nearest_foe=" + (nearestFoe != null ? nearestFoe.kind + "@" + nearest.ToString("0") +
                    " foe_sight=" + world.ClearSight(hero.Position, nearestFoe.Position) : "none") +
                " terminal=" + (exitPortal != null ? exitPortal.kind + "@" +
                    Vector2.Distance(hero.Position, exitPortal.Position).ToString("0") +
                    " terminal_sight=" + world.ClearSight(hero.Position, exitPortal.Position) : "none") +
                " boss=" + (boss != null ? boss.kind + (boss.dead ? "/dead" : "") +
                    " boss_hp=" + boss.hp.ToString("0") + "/" + boss.maxHp.ToString("0") : "none") +
                " hero_dead=" + hero.dead + " god=" + hero.godMode + " fixture_only=1");
        }

        /// <summary>
        /// Returns a fragment, starting with a space, that is appended to the stall line. It yields
        /// convention=none when the comic layer is inactive or the beat has no comic event name.
        /// </summary>
        string StoryConvention4695(Dictionary<string, object> beat)
        {
            string name = ComicEvent(beat);
            if (!ComicActive || name.Length == 0) return " convention=none";
            string detail = " convention=" + name + " convention_done=" + ComicDone(name)
                + " convention_waiting=" + (comicWaiting.Length > 0 ? comicWaiting : "none")
                + " convention_reveal=" + comicReveal.ToString("0.00");
            // The beat's zone index (default 0) is clamped into range, so zone 7 with 3 zones uses
            // index 2. The count test keeps the clamp and the indexing off an empty zone list. The
            // distance is printed against a fixed 420.
            if (world.zones.Count > 0)
            {
                var target = Iso.World(world.zones[Mathf.Clamp(J.I(beat, "zone", 0),
                    0, world.zones.Count - 1)].at);
                detail += " convention_distance=" + Vector2.Distance(hero.Position, target).ToString("0")
                    + "/420 convention_sight=" + world.ClearSight(hero.Position, target);
            }
            return detail;
        }

        /// <summary>
        /// Runs once per frame until watch.active is cleared, writing one sample per frame into the
        /// watch's parallel arrays.
        /// </summary>
        System.Collections.IEnumerator StoryNetObserver4695(NetWatch4695 watch)
        {
            while (watch.active)
            {
                // The summary runs before this frame's sample is written. It resets count, so this
                // sample becomes the first of a fresh window.
                if (failures != watch.seen) StoryNetContext4695(watch, false);
                var run = sideOp;
                var net = run != null ? run.mech as CommandNetOp : null;
                // float.MaxValue means no hostile zone was measured this frame, either because
                // there is none or because there is no hero. The summary skips such samples.
                float hostile = float.MaxValue;
                if (hero != null) foreach (var z in zones)
                {
                    if (z != null && z.hostile)
                        hostile = Mathf.Min(hostile,
                            Vector2.Distance(z.transform.position, hero.Position));
                }
                // Ring buffer write. head is the next slot, wraps at 1600 (slot 1599 moves head to
                // 0), and count stops growing at 1600 once the oldest samples are being
                // overwritten.
                int slot = watch.head;
                watch.modes[slot] = mode; watch.hostile[slot] = hostile;
                watch.walls[slot] = Time.realtimeSinceStartup;
                // With a fixed capture rate the step is exactly 1 / captureFramerate (60 gives
                // about 0.0167 s). Otherwise it is the real unscaled delta. Either way it is
                // capped at BotStep.
                watch.dts[slot] = Mathf.Min(Time.captureFramerate > 0
                    ? 1f / Time.captureFramerate : Time.unscaledDeltaTime, BotStep);
                // NaN marks frames with no command-net side op or no side-op run, so the summary
                // leaves them out of strike and op-second figures.
                watch.strike[slot] = net != null ? net.StrikeClock : float.NaN;
                watch.opSeconds[slot] = run != null ? run.seconds : float.NaN;
                watch.head = (slot + 1) % 1600;
                if (watch.count < 1600) watch.count++;
                yield return null;
            }
        }

        /// <summary>
        /// Does nothing for a null or already stopped watch, so calling it twice is harmless.
        /// Clearing active first also ends the observer loop when no Coroutine handle was passed. A
        /// final summary is logged only when new failures arrived since the last one.
        /// </summary>
        void StoryNetStop4695(NetWatch4695 watch, Coroutine routine)
        {
            if (watch == null || !watch.active) return;
            watch.active = false;
            if (routine != null) StopCoroutine(routine);
            if (failures != watch.seen) StoryNetContext4695(watch, true);
        }

        /// <summary>
        /// Replays the ring buffer from oldest to newest, tallies modes, mode changes, hostile
        /// proximity, estimated Play time and strike-clock rises, then logs them with the current
        /// side-op and hero state.
        /// </summary>
        void StoryNetContext4695(NetWatch4695 watch, bool final)
        {
            int capacity = 1600;
            int count = watch.count;
            int first = watch.head;
            var modes = new Dictionary<GameMode, int>();
            var changes = new List<string>();
            int hostileFrames = 0; int strikeResets = 0;
            float nearestHostile = float.MaxValue; float playHostile = float.MaxValue;
            float playSeconds = 0f; float firstWall = 0f; float lastWall = 0f;
            float beforeStrike = float.NaN; float firstOp = float.NaN; float lastOp = float.NaN;
            var previous = GameMode.Play;
            for (int i = 0; i < count; i++)
            {
                // head is where the next sample goes, so the oldest of count samples sits count
                // slots earlier. With head 5 and count 3 the loop visits slots 2, 3, 4. With head
                // 5 and count 1600 it starts at slot 5. Adding capacity keeps the index
                // non-negative because count never exceeds capacity.
                int slot = (first - count + i + capacity) % capacity;
                var mode = watch.modes[slot];
                int seen; modes[mode] = modes.TryGetValue(mode, out seen) ? seen + 1 : 1;
                // Only the first 8 mode changes are listed. Each is labeled by its offset from the
                // window's end (i - count), so a change at i = 1590 of 1600 reads @-10.
                if (i > 0 && mode != previous && changes.Count < 8)
                    changes.Add(previous + ">" + mode + "@" + (i - count));
                previous = mode;
                if (watch.hostile[slot] < float.MaxValue)
                {
                    hostileFrames++;
                    nearestHostile = Mathf.Min(nearestHostile, watch.hostile[slot]);
                    if (mode == GameMode.Play)
                        playHostile = Mathf.Min(playHostile, watch.hostile[slot]);
                }
                // Play seconds are estimated by summing the stored per-frame steps of Play
                // samples, which are already capped at BotStep.
                if (mode == GameMode.Play) playSeconds += watch.dts[slot];
                float strike = watch.strike[slot];
                // Counts a strike-clock rise of more than 0.0001 between consecutive samples as a
                // reset. A NaN on either side, meaning no net op on that frame, never counts.
                if (!float.IsNaN(strike) && !float.IsNaN(beforeStrike) && strike > beforeStrike + 0.0001f) strikeResets++;
                beforeStrike = strike;
                if (!float.IsNaN(watch.opSeconds[slot]))
                {
                    if (float.IsNaN(firstOp)) firstOp = watch.opSeconds[slot];
                    lastOp = watch.opSeconds[slot];
                }
                if (i == 0) firstWall = watch.walls[slot];
                lastWall = watch.walls[slot];
            }

            SideOpRun run = sideOp;
            var net = run != null ? run.mech as CommandNetOp : null;
            // Strike interval and radius come from the mission's params with defaults 7 and 110.
            // The interval is shown with a multiplier of 1 + Captured × 0.4, so 2 captured nodes
            // print x1.80.
            var p = run != null ? J.Obj(run.mission, "params") : null;
            Pickup nearestNode = null; float nearestNodeDistance = float.MaxValue;
            if (net != null && hero != null)
                foreach (var node in net.Nodes)
                {
                    if (node == null) continue;
                    float d = Vector2.Distance(node.Position, hero.Position);
                    if (d < nearestNodeDistance) { nearestNodeDistance = d; nearestNode = node; }
                }
            Log("STORY_NET_CONTEXT4695 final=" + (final ? 1 : 0) +
                " new_failures=" + (failures - watch.seen) +
                " total=" + failures + " window_frames=" + count +
                " modes=" + (modes.Count > 0 ? string.Join(",", modes.Select(pair => pair.Key + ":" + pair.Value)) : "none") +
                " changes=" + (changes.Count > 0 ? string.Join(",", changes) : "none") +
                " play_seconds_est=" + playSeconds.ToString("0.00") +
                " wall=" + (lastWall - firstWall).ToString("0.00") +
                " side_op_seconds=" + (run != null ? run.seconds.ToString("0.00") : "none") +
                " side_op_seconds_window=" + (float.IsNaN(firstOp) ? "none" : (lastOp - firstOp).ToString("0.00")) +
                " strike_clock=" + (net != null ? net.StrikeClock.ToString("0.00") : "none") +
                " strike_resets_window=" + strikeResets +
                " strike_interval=" + (p != null ? J.F(p, "strike_interval", 7f).ToString("0.00") + (net != null ? "x" + (1f + net.Captured * 0.4f).ToString("0.00") : "") : "none") +
                " strike_radius=" + (p != null ? J.F(p, "strike_radius", 110f).ToString("0") : "none") +
                " check_distance=140 hostile_frames=" + hostileFrames +
                " nearest_hostile=" + Dist4695(nearestHostile) +
                " nearest_hostile_in_play=" + Dist4695(playHostile) +
                " now_mode=" + mode + StoryInputState4695() + " in_side_op=" + InSideOp +
                " net=" + (net != null ? net.Captured + "/" + net.NodeTotal : "none") +
                " nearest_node=" + (nearestNode != null && world != null ? nearestNode.title + "@" + nearestNodeDistance.ToString("0") +
                    " node_sight=" + world.ClearSight(hero.Position, nearestNode.Position) : "none") +
                " hero_cell=" + (hero != null ? Cell4695(hero.Position) : "none") +
                " hero_hp=" + (hero != null ? hero.hp.ToString("0") + "/" + hero.maxHp.ToString("0") : "-") +
                " god=" + (hero != null && hero.godMode) + " fixture_only=1");
            // Marks the current failures as reported and empties the window, so the next summary
            // covers only later frames. head is left as is because the slot formula needs only
            // head and count.
            watch.seen = failures;
            watch.count = 0;
        }

        /// <summary>
        /// Reaches private Hud fields and methods by reflection to check that paused menus do not
        /// advance or consume the comms line queue, in both desktop and compact layouts. Every
        /// touched value is restored in finally.
        /// </summary>
        void PausedDialogueChecks3040()
        {
            var fields = new[] { "compact", "commsTime", "commsQueue", "commsText", "commsSpeaker",
                "commsPortrait", "toastTime", "bannerTime", "compactCommsChargeFrame",
                "compactToastChargeFrame", "compactBannerChargeFrame", "streakTime",
                "compactStreakChargeFrame" }.ToDictionary(name => name,
                name => typeof(Hud).GetField(name, BindingFlags.Instance | BindingFlags.NonPublic));
            var update = typeof(Hud).GetMethod("UpdateComms", BindingFlags.Instance | BindingFlags.NonPublic);
            var charge = typeof(Hud).GetMethod("TickCompactNoticeTimers", BindingFlags.Instance | BindingFlags.NonPublic);
            var finalePresentation = typeof(Hud).GetProperty("FinalePresentationActive",
                BindingFlags.Instance | BindingFlags.NonPublic);
            // All 13 fields, both methods and the finale property must resolve. Otherwise a failed
            // Check is recorded and the method returns before changing anything.
            bool fixturesPresent = fields.Values.All(field => field != null)
                && update != null && charge != null && finalePresentation != null;
            Check(fixturesPresent,
                "pause3040 actual private HUD clock observations exist");
            if (!fixturesPresent) return;
            // The fixture runs only with a hero, in ordinary Play, with no menu open and no finale
            // presentation active.
            bool protectedFixture = hero != null && mode == GameMode.Play && !menus.Open
                && !(bool)finalePresentation.GetValue(hud);
            Check(protectedFixture,
                "pause3040 fresh interruption fixture is ordinary Play without a finale or open menu");
            if (!protectedFixture) return;

            var queue = fields["commsQueue"].GetValue(hud) as Queue<(string, string, float)>;
            var line = fields["commsText"].GetValue(hud) as Text;
            var speaker = fields["commsSpeaker"].GetValue(hud) as Text;
            var portrait = fields["commsPortrait"].GetValue(hud) as Image;
            Check(queue != null && line != null && speaker != null && portrait != null,
                "pause3040 actual comms objects exist");
            if (queue == null || line == null || speaker == null || portrait == null) return;
            var panel = hud.CommsPanel;
            var panelBackdrop = panel.GetComponent<Image>();
            // Snapshots the pending queue entries and nine scalar HUD fields for restoration. The
            // queue, text, portrait and panel objects are restored one by one in finally.
            var pending = queue.ToArray();
            var retained = new[] { "compact", "commsTime", "toastTime", "bannerTime",
                "compactCommsChargeFrame", "compactToastChargeFrame", "compactBannerChargeFrame",
                "streakTime", "compactStreakChargeFrame" }
                .ToDictionary(name => name, name => fields[name].GetValue(hud));

            // Advances the comms display by the given seconds through the private UpdateComms.
            void Tick(float seconds)
            {
                update.Invoke(hud, new object[] { seconds });
            }

            // Advances the compact notice timers through the private TickCompactNoticeTimers.
            void Charge(float seconds)
            {
                charge.Invoke(hud, new object[] { seconds });
            }

            // Clicks the first active, enabled button whose child Text equals label and, when
            // objectName is given, whose object name matches. It returns false after a failed
            // Check so the caller can stop the sequence.
            bool Find(string label, string objectName)
            {
                var button = FindObjectsOfType<Button>().FirstOrDefault(b => b.isActiveAndEnabled
                    && (objectName == null || b.name == objectName)
                    && b.GetComponentInChildren<Text>() != null
                    && b.GetComponentInChildren<Text>().text == label);
                Check(button != null, "pause3040 " + label + " button exists");
                if (button == null) return false;
                button.onClick.Invoke();
                return true;
            }

            // Captures the visible comms state, mode, input guard, foes, EventSystem selection and
            // navigation flag, and the archive history JSON before anything is changed.
            string lineText = line.text, speakerText = speaker.text;
            var sprite = portrait.sprite; bool spriteVisible = portrait.enabled;
            bool panelVisible = panel.gameObject.activeSelf;
            var lineColor = line.color; var speakerColor = speaker.color; var panelColor = panelBackdrop.color;
            var originalMode = mode; int originalInputGuard = inputGuard;
            var originalFoes = foes.ToArray();
            var events = EventSystem.current;
            var originalSelected = events != null
                ? events.currentSelectedGameObject : null;
            bool originalNavigation = events != null
                && events.sendNavigationEvents;
            string originalHistory = Json.Write(NarrativeCatalog.List("history"));
            try
            {
                // Keep only ordinary paused menus; combat's separate timeout
                // pause must not turn an interruption fixture into a finale.
                foes.Clear();
                // Toast and banner clocks are zeroed so only the comms clock is under test.
                fields["toastTime"].SetValue(hud, 0f); fields["bannerTime"].SetValue(hud, 0f);
                // The same sequence runs twice: first with compact off, then on.
                foreach (bool compactCase in new[] { false, true })
                {
                    string context = "pause3040 " + (compactCase ? "compact" : "desktop") + " clock";
                    fields["compact"].SetValue(hud, compactCase);
                    queue.Clear(); fields["commsTime"].SetValue(hud, 0f);
                    mode = GameMode.Play;
                    // Line A gets only 0.05 s. After Tick(0) the check expects A on screen with
                    // exactly 0.05 s left, and B and C queued behind it.
                    hud.Comms("eli", "pause3040 A nearly expired", 0.05f);
                    Tick(0f);
                    hud.Comms("mara", "pause3040 B next", 0.3f);
                    hud.Comms("sam", "pause3040 C last", 0.4f);
                    float remaining = hud.CommsRemaining;
                    var currentLine = line.text; var currentSpeaker = speaker.text;
                    var currentPortrait = portrait.sprite;
                    var queued = queue.ToArray();
                    Check(remaining == 0.05f && currentLine == "pause3040 A nearly expired"
                          && queued.Length == 2, context + " primes real displayed A and queued B/C");

                    // Compares the live HUD against the snapshot taken just after priming, so
                    // every menu step must leave the remaining time, line, speaker, portrait and
                    // queue unchanged.
                    void Assert(string step)
                    {
                        Check(hud.CommsRemaining == remaining && line.text == currentLine
                              && speaker.text == currentSpeaker && portrait.sprite == currentPortrait
                              && queue.SequenceEqual(queued),
                              context + " " + step + " preserves the continuing current, queued, and lifecycle clocks");
                    }

                    // Walks pause, settings, controls, both Save & Back buttons, a reopened
                    // settings and its Back. Each step must keep the comms state frozen.
                    ShowPause(); Assert("pause");
                    menus.ShowSettings(true); Assert("settings");
                    menus.ShowControls(true, 0); Assert("controls");
                    // A missing button ends the method here. finally still restores state, but the
                    // closing TEST log line is then skipped.
                    if (!Find("SAVE & BACK", null)) return;
                    Assert("controls Save & Back to settings");
                    if (!Find("SAVE & BACK", "SettingsBack")) return;
                    Assert("settings Save & Back to pause");
                    menus.ShowSettings(true); Assert("settings reopened");
                    if (!Find("SAVE & BACK", "SettingsBack")) return;
                    Assert("settings Back still paused");

                    // Prove frame charging reaches zero without consuming the
                    // current rendered line or jumping to the queued B.
                    fields["commsTime"].SetValue(hud, 0f);
                    panel.gameObject.SetActive(true);
                    // The compact charge frame is stamped one frame back. Then 37 s of charge and
                    // ticks, far beyond A's 0.05 s, must drain the timer to exactly zero while
                    // paused, yet leave A, its speaker, portrait and queue in place.
                    fields["compactCommsChargeFrame"].SetValue(hud, Time.frameCount - 1);
                    Charge(37f); Tick(0f); Tick(37f);
                    Check(hud.CommsRemaining == 0f && line.text == currentLine
                          && speaker.text == currentSpeaker && portrait.sprite == currentPortrait
                          && queue.SequenceEqual(queued), context + " zero paused timer cannot dequeue or replace the current line");

                    // Resume adopts the preserved remaining seconds and scaled
                    // clock, then B waits its own displayed duration.
                    fields["commsTime"].SetValue(hud, remaining);
                    if (!Find("RESUME", null)) return;
                    Check(mode == GameMode.Play, context + " only explicit Resume returns to Play");
                    // In the compact layout the notice timers are charged before the comms tick.
                    // The desktop layout only ticks.
                    void Run(float seconds)
                    {
                        if (compactCase)
                        {
                            fields["compactCommsChargeFrame"].SetValue(hud, Time.frameCount - 1);
                            Charge(seconds);
                        }
                        Tick(seconds);
                    }
                    // 0.06 s exceeds A's restored 0.05 s, so A must expire and B take over with
                    // its full 0.3 s, leaving only C queued.
                    Run(0.06f);
                    Check(line.text == "pause3040 B next" && hud.CommsRemaining == 0.3f
                          && queue.Count == 1 && queue.Peek().Item2 == "pause3040 C last",
                          context + " resumed A expires into B exactly once");
                    Tick(0f);
                    Check(line.text == "pause3040 B next" && queue.Count == 1,
                          context + " repeated zero tick cannot skip B");
                    // 0.31 s exceeds B's 0.3 s, so C must become current with 0.4 s and the queue
                    // must empty.
                    Run(0.31f);
                    Check(line.text == "pause3040 C last" && hud.CommsRemaining == 0.4f
                          && queue.Count == 0, context + " resumed B expires into C exactly once");
                    // 0.41 s outlasts C's 0.4 s. The extra zero tick must not re-admit anything,
                    // and the panel is expected to be hidden.
                    Run(0.41f); Tick(0f);
                    Check(hud.CommsRemaining <= 0f && queue.Count == 0 && !panel.gameObject.activeSelf,
                          context + " final C completes without duplicate queue admission");
                }
                // Menu and display handling must leave the archive history byte-for-byte identical
                // when serialized.
                Check(Json.Write(NarrativeCatalog.List("history")) == originalHistory,
                    "pause3040 display/menu clock checks do not append or reorder archive history");
            }
            finally
            {
                // Restoration runs on success, on early return and on exception. Queue entries are
                // re-enqueued in their original order, and the selected EventSystem object and
                // navigation flag are put back.
                menus.Clear();
                foes.Clear(); foes.AddRange(originalFoes);
                foreach (var saved in retained) fields[saved.Key].SetValue(hud, saved.Value);
                queue.Clear();
                foreach (var entry in pending) queue.Enqueue(entry);
                line.text = lineText; speaker.text = speakerText;
                portrait.sprite = sprite; portrait.enabled = spriteVisible;
                line.color = lineColor; speaker.color = speakerColor; panelBackdrop.color = panelColor;
                panel.gameObject.SetActive(panelVisible);
                mode = originalMode; inputGuard = originalInputGuard;
                if (events != null)
                {
                    events.sendNavigationEvents = originalNavigation;
                    events.SetSelectedGameObject(originalSelected);
                }
            }
            Log("TEST: pause3040 synchronous dialogue/menu clock checks");
        }

        // ==========================================================
        //  STORY AUTOMATION
        // ==========================================================
        IEnumerator StoryInterruptionChecks()
        {
            // Starts a new game, confirms the continue prompt and runs the paused dialogue checks.
            // It then saves, reloads, continues and skips a story scene, and finally opens and
            // resolves an arc decision.
            NewGame("seltavik");
            yield return Frames(2);
            menus.PendingContinue.Invoke();
            yield return Frames(3);
            PausedDialogueChecks3040();
            // Automation is switched off for the scene and decision checks and restored in
            // finally, which also runs when the iterator ends early through yield break.
            bool was = automated; automated = false;
            try {
            ShowStory("nightfire_fate");
            Check(cutscene != null && mode == GameMode.Story, "a mid-chapter scene opens");
            cutscene?.Jump(2);
            Check(Prefs.pendingStory == "nightfire_fate" && Prefs.storyLine == 2,
                "the scene saves its line");
            Prefs.Save();
            // Quit: no skip. Launch afresh and continue.
            cutscene?.Abort(); cutscene = null;
            Prefs.Load();
            Check(Prefs.pendingStory == "nightfire_fate" && Prefs.storyLine == 2,
                "the saved line survives a reload");
            ContinueGame();
            yield return Frames(2);
            menus.PendingContinue.Invoke();
            yield return Frames(3);
            Check(cutscene != null && cutscene.Index == 2,
                "Continue resumes the scene at the saved line");
            // Skip: finite; nothing saved; a later continue is ordinary.
            cutscene?.Skip(); yield return Frames(2);
            Check(cutscene == null && mode == GameMode.Play && Prefs.pendingStory == "",
                "skipping returns to play and clears the pending scene");
            Prefs.Load();
            ContinueGame();
            yield return Frames(2);
            menus.PendingContinue.Invoke();
            yield return Frames(3);
            Check(cutscene == null && mode == GameMode.Play,
                "a finished scene does not replay after reload");
            // Only the pending scene resumes its own lines; a new scene
            // still starts from its first.
            Prefs.pendingStory = "surrender"; Prefs.storyLine = 4;
            ShowStory("build_farm");
            Check(cutscene != null && cutscene.Index == 0,
                "a different scene starts from its first line");
            cutscene?.Skip(); yield return Frames(2);
            // A forced-choice run skips the decision panel, so the check
            // stands down instead of failing.
            string forcedDecision = ForcedChoice("nf_console");
            if (forcedDecision.Length > 0)
            {
                Log("TEST: decision panel check skipped (forced choice)");
                yield break;
            }
            // Clearing the arc flags and the seen id lets EmitArc open the decision panel again,
            // which is expected to pause the game with no decision recorded.
            StoryArcs.Flags.Clear();
            NarrativeCatalog.List("seen").Remove("arc:1:0:clear:begin");
            EmitArc("1:0:clear:begin");
            Check(mode == GameMode.Pause && StoryArcs.Decision("nf_console") == ""
                  && !NarrativeCatalog.Has("seen", "arc:1:0:clear:begin"),
                  "an open decision is not marked seen");
            // Reloading Prefs must not mark the still-open decision as seen.
            Prefs.Load();
            Check(!NarrativeCatalog.Has("seen", "arc:1:0:clear:begin"),
                  "an open decision survives a reload unseen");
            // Resolving with hand and resuming is expected to record the decision and mark the arc
            // id seen.
            ResolveDecision("nf_console", "1:0:clear:begin", "hand");
            Resume();
            Check(StoryArcs.Decision("nf_console") == "hand"
                  && NarrativeCatalog.Has("seen", "arc:1:0:clear:begin"),
                  "resolving the decision records it");
            EmitArc("1:0:clear:begin"); // no second panel on a seen id
            Check(mode == GameMode.Play, "a resolved decision is not offered again");
            } finally { automated = was; }
            Log("TEST: story interruption checks");
        }

        IEnumerator StoryHubChecks()
        {
            // For every chosen hero, stage 3 to 6 and other partner, hub talk must be non-empty.
            // The codebreaker partner is skipped at stage 3, and stage 6 queries stage 5 with
            // codebreakerOriginalEntry set.
            var kinds = new[] { "seltavik", "angela", "paladin", "lyra", "codebreaker" };
            foreach (var chosen in kinds)
            {
                foreach (int entry in new[]{3,4,5,6})
                {
                    bool codebreakerOriginalEntry = entry==6;
                    foreach (var partner in kinds)
                        if (partner != chosen && (partner != "codebreaker" || entry >= 4 || codebreakerOriginalEntry))
                    {
                        var pairLines = StoryArcs.HubTalk(partner, Mathf.Min(entry, 5), codebreakerOriginalEntry, chosen);
                        Check(pairLines.Count > 0,
                            partner + " has lookout talk for " + chosen + " at stage " + entry);
                    }
                }
            }
            yield return null;
            // Refuge news at stage 4 must not mention Noor or a memorial.
            Check(StoryArcs.RefugeNews(4, false).TrueForAll(n =>
                !n.Contains("Noor") && !n.Contains("memorial")),
                "refuge news at the Build Farm stage stays in its time");
            Log("TEST: story hub checks");
        }

        // Clears the final chapter boss through the real encounter order and
        // checks that the encounter clear produces the exit portal.
        bool ReleaseBossClear1681()
        {
            // The campaign boss must be the last beat, with no endgame preview and the original
            // chapter scenes active. Each Check is followed by the same condition as an early
            // return, so later steps never run on a broken fixture.
            int finalBoss = beats.FindIndex(o => J.B(J.Obj(o), "campaign_boss", false));
            Check(finalBoss == beats.Count - 1 && finalBoss >= 0 && !EndgamePreview.Active
                && OriginalChapterScenes1634,
                "story1681 actual final original boss fixture preconditions");
            if (finalBoss < 0 || finalBoss != beats.Count - 1 || EndgamePreview.Active || !OriginalChapterScenes1634)
                return false;

            Check(Enemies().Count == 0,
                "story1681 boss checkpoint starts without an earlier encounter's live foes");
            if (Enemies().Count != 0) return false;

            // Points the encounter at the boss beat as not yet started. The hero is placed 100
            // units left of the objective, snapped to a walkable spot, and made invulnerable.
            encounter = finalBoss;
            encounterActive = false;
            hero.Position = world.NearestWalkable(
                ObjectivePosition() + new Vector2(-100f, 0f), hero.radius);
            hero.godMode = true;
            mode = GameMode.Play;

            // BeginEncounter must spawn a live boss, and KillAll must leave it dead with
            // bossDefeated set and no enemies remaining.
            BeginEncounter();
            Check(boss != null && !boss.dead && encounterActive,
                "story1681 real BeginEncounter created live chapter boss");
            if (boss == null || boss.dead || !encounterActive) return false;

            KillAll();
            Check(boss.dead && bossDefeated && Enemies().Count == 0,
                "story1681 real chapter boss death completed");
            if (!boss.dead || !bossDefeated || Enemies().Count != 0) return false;
            // With no waves or nodes pending, ClearEncounter should advance encounter past the
            // last beat and spawn the exit portal.
            Check(wavesLeft == 0 && nodesTotal == 0,
                "story1681 real final boss has no pending wave or interaction");
            if (wavesLeft != 0 || nodesTotal != 0) return false;

            ClearEncounter();
            Check(encounter == beats.Count && !encounterActive && PortalPickup() != null,
                "story1681 production encounter clear produced the actual exit portal");
            return encounter == beats.Count && !encounterActive && PortalPickup() != null;
        }

        void ReleaseStoryGuardChecks1681(Dictionary<string, object> beat)
        {
            // Saves farming mode, campaign completion, the chosen hero, and whether the campaign
            // record held inferno_committed and its value. Each scenario below must leave no
            // pending boss-defeat scene.
            var origFarm = FarmingActive;
            bool origCleared = Prefs.fullCampaignCompleted;
            string origChosen = chosen;
            var origRec = CampaignProgression.Record(chosen);
            bool hadCommit;
            object prevCommit;
            hadCommit = origRec.TryGetValue("inferno_committed", out prevCommit);
            string narrativeBefore = Json.Write(Prefs.narrative);
            try
            {
                // Pending scene and hero are cleared so any value found afterwards comes from the
                // call under test.
                bossDefeatPending1634 = bossDefeatHero1634 = "";

                // Farming replays do not queue the original boss defeat scene.
                FarmingActive = true;
                QueueBossDefeatScene1634(beat);
                Check(!OriginalChapterScenes1634 && bossDefeatPending1634 == ""
                      && Json.Write(Prefs.narrative) == narrativeBefore,
                    "story1681 farming/replay guard does not queue original boss defeat");
                FarmingActive = false;

                // A transient Inferno commitment neither queues the scene nor
                // writes narrative.
                origRec["inferno_committed"] = true;
                QueueBossDefeatScene1634(beat);
                Check(!OriginalChapterScenes1634 && bossDefeatPending1634 == ""
                      && Json.Write(Prefs.narrative) == narrativeBefore,
                    "story1681 transient Inferno fixture guard does not queue or write narrative");
                // The commitment flag is put back right away so the next scenario sees the
                // original record.
                if (hadCommit) origRec["inferno_committed"] = prevCommit;
                else origRec.Remove("inferno_committed");

                // A completed campaign played as codebreaker must not queue the original defeat
                // scene.
                chosen = "codebreaker"; Prefs.fullCampaignCompleted = true;
                QueueBossDefeatScene1634(beat);
                Check(!OriginalChapterScenes1634 && bossDefeatPending1634 == "",
                    "story1681 alternate-timeline guard keeps its own story");
                chosen = origChosen; Prefs.fullCampaignCompleted = origCleared;

                // An active preview suppresses the boss defeat scene.
                bool preview = EndgamePreview.Begin(chosen);
                Check(preview, "story1681 existing preview profile route opens");
                if (preview)
                {
                    QueueBossDefeatScene1634(beat);
                    Check(bossDefeatPending1634 == "",
                        "story1681 active preview suppresses boss defeat scene");
                }
            }
            finally
            {
                // Any open preview is closed first. The record is fetched again for the original
                // hero, since chosen was changed during the checks.
                if (EndgamePreview.Active) EndgamePreview.Exit();
                FarmingActive = origFarm; chosen = origChosen;
                Prefs.fullCampaignCompleted = origCleared;
                var after = CampaignProgression.Record(origChosen);
                if (hadCommit) after["inferno_committed"] = prevCommit;
                else after.Remove("inferno_committed");
                bossDefeatPending1634 = bossDefeatHero1634 = "";
            }
        }
    }

}
