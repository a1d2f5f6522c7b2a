/*
 * Two automated fixtures and the runtime helpers that move an original campaign onto its forward
 * route. ForwardRouteTests017 rebuilds six stages under three seeds in a throwaway save. For each
 * beat it walks the hero's body along FindForwardRoute paths using World.Move, then checks that
 * the queued story pauses at a pending decision and survives a save and reload.
 * QueueOriginalStory017 appends a beat's story actions to a narrative queue, and
 * TickOriginalStory017 drains that queue one head per call while play is unblocked.
 * ProtectOriginalForward024 saves the checkpoint, prepares and tries the conversion, and shows a
 * retry panel on failure; ForwardTransactionTests024 drives that hold-then-commit sequence against
 * real files.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using UnityEngine;
using UnityEngine.SceneManagement;

namespace SeltaVik
{
    public partial class Game : MonoBehaviour
    {
        // Preflight every original forward chain across isolated saves;
        // this fixture only asserts geometry and production source binding, never victory.
        private System.Collections.IEnumerator ForwardRouteTests017()
        {
            yield return Frames(5);
            automated = true;
            // Refuses to run against the default save name, so fixture writes can never reach the
            // player's own save; it logs a failure and exits with code 1.
            if (Path.GetFileName(Prefs.FilePath) == "seltavik_save.json")
            {
                Check(false, "017 requires isolated early test dispatch");
                log?.Close(); Application.Quit(1);
                yield break;
            }
            // Captured so the finally block can put every preference back, whatever fails in
            // between.
            var savedPrefs = NgCapturePrefs001();
            try
            {
                // A GUID-suffixed file in OutDir keeps runs apart, and the resets that follow
                // clear all progression, unlock and completion state so no earlier victory leaks
                // into the fixture.
                Prefs.UseFile(Path.Combine(OutDir(), "forward017_" + Guid.NewGuid().ToString("N") + ".json"));
                Prefs.campaignProgression = new Dictionary<string, object>(); Prefs.loadouts = new Dictionary<string, object>();
                Prefs.endgame = new Dictionary<string, object>(); Prefs.gateway = new Dictionary<string, object>();
                Prefs.seeds = new Dictionary<string, object>(); Prefs.narrative = new Dictionary<string, object>();
                Prefs.claimed = new HashSet<string>(); Prefs.infernoUnlocked = Prefs.fullCampaignCompleted = Prefs.campaignComplete = Prefs.hasRun = false;
                Prefs.loadedVersion = 4; Prefs.difficulty = 1;
                Log("FIXTURE017: actual World/body movement and objective placements; no victories or awards seeded");
                NewGame("seltavik"); yield return Frames(2);
                menus.PendingContinue(); yield return Frames(2);
                // Six stages times three seeds gives 18 builds; 2147483646 is int.MaxValue minus
                // one, which exercises the top of the seed range.
                for (int s = 0; s < 6; s++)
                {
                    foreach (int seed in new[] { 1229, 7341001, 2147483646 })
                    {
                        stage = Prefs.stage = s; Prefs.seeds[s.ToString()] = seed;
                        // Schema 2 is recorded for the chosen hero before BuildStage, and the
                        // check after the build confirms that the chapter really dispatched to
                        // original_schema 2.
                        CampaignProgression.Record(chosen)["normal_route_schema017"] = 2;
                        // Pause mode with menus cleared keeps the live game from moving actors
                        // while the fixture waits frames.
                        BuildStage(); mode = GameMode.Pause; menus.Clear();
                        yield return Frames(2);
                        Check(J.I(chapter, "original_schema", 0) == 2, "017 actual own Original V2 dispatch");
                        Check(world.ForwardArenaIntegrity, "017 protected authored arena aperture retained");
                        // Only stage 1 runs the optional café loop checks.
                        if (s == 1) ForwardOptionalCafeLoopChecks034();
                        // Zone 0 counts as completed from the start because the walk begins at
                        // that zone's centre. Each beat's zone is appended only after all its
                        // targets are reached, and this list is passed to FindForwardRoute.
                        var completed = new List<int> { 0 };
                        int current = 0;
                        Vector2 from = world.NearestWalkable(Iso.World(world.zones[0].at), hero.radius);
                        for (int i = 0; i < beats.Count; i++)
                        {
                            // The current encounter follows the beat index while targets are
                            // gathered, and each beat must not demand a service lift or annex
                            // entry.
                            encounter = i; var beat = J.Obj(beats[i]); int to = J.I(beat, "zone", 0);
                            Check(!NeedsEntry(beat), "017 no required service lift or annex entry");
                            var nodes = new List<Vector2>(); var list = J.Arr(beat, "node_cells");
                            // Each node cell becomes its own target, snapped to walkable ground
                            // without the hero radius. A beat with no cells falls back to the
                            // single ObjectivePosition.
                            if (list.Count > 0) foreach (var ncell in list) nodes.Add(world.NearestWalkable(Iso.World(J.V2(ncell))));
                            else nodes.Add(ObjectivePosition());
                            foreach (var target in nodes)
                            {
                                Check(world.BodyClear(target, hero.radius), "017 actual required target accepts real hero footprint");
                                // The route starts from the previous target and is told the
                                // completed zones, the zone the walk is in and the zone it heads
                                // for.
                                var path = world.FindForwardRoute(from, target, completed, current, to);
                                Check(path.Count > 0 && world.Reachable(from, target), "017 real forward route exists without older cleared centre");
                                var walker = from;
                                // The step counter resets for each target, so the 20000 cap bounds
                                // all waypoints of one target together.
                                int steps = 0;
                                foreach (var wayp in path)
                                {
                                    // Deliberately exercise the same impure Move path as motion.
                                    // Only a pure projection here can hide an impossible admission.
                                    while (Vector2.Distance(walker, wayp) > 9f && steps++ < 20000)
                                    {
                                        // Each step is at most 9 units toward the waypoint, so a
                                        // waypoint 30 units away takes four Move calls: 9, 9, 9,
                                        // then one that leaves the walker within 9.
                                        var next = world.Move(walker, (wayp - walker).normalized * 9f, hero.radius);
                                        Check(world.BodyClear(next, hero.radius), "017 swept ordinary movement remains body-clear");
                                        // A step shorter than about 0.03 units (the square root of
                                        // 0.001) means the body is blocked, so walking toward this
                                        // waypoint stops.
                                        if ((next - walker).sqrMagnitude < 0.001f) break;
                                        walker = next;
                                    }
                                    // A waypoint left more than 9 units away abandons the rest of
                                    // the path. The reach check below then fails unless the walker
                                    // already sits within 80 units of the target.
                                    if (Vector2.Distance(walker, wayp) > 9f) break;
                                }
                                // Reaching the target means being within 80 units with clear line
                                // of sight, not standing exactly on it.
                                Check(Vector2.Distance(walker, target) < 80f && world.ClearSight(walker, target), "017 body movement reaches actual required target in sight");
                                Log("FORWARD017_TOPOLOGY stage=" + s + " seed=" + seed + " ordinal=" + i + " from_zone=" + current + " to_zone=" + to + " target=" + Iso.Cell(target) + " path_cells=" + path.Count + " move_steps=" + steps + " reached=" + (Vector2.Distance(walker, target) < 80f) + " fixture_only=1");
                                // The next target's route starts from this target itself, not from
                                // where the walker actually stopped.
                                from = target; current = to;
                            }
                            // A zone revisited by several beats is listed only once.
                            if (!completed.Contains(to)) completed.Add(to);
                        }
                        // The last zone is the exit, and it must still be routable from the final
                        // target after all beats.
                        int exit = world.zones.Count - 1;
                        var terminus = world.NearestWalkable(Iso.World(world.zones[exit].at), hero.radius);
                        Check(world.FindForwardRoute(from, terminus, completed, current, exit).Count > 0, "017 required real exit remains reachable forward");
                        // Walking the route must leave the saved encounter at 0 and the hero's
                        // original campaign unfinished.
                        Check(Prefs.encounter == 0 && !CampaignProgression.OriginalComplete(chosen), "017 topology fixture awards no campaign completion");
                        yield return Frames(1);
                    }
                }
                // The second half checks the story queue on a fresh game at stage 1 with seed
                // 1229, with the automated flag off so the real choice panel can appear.
                NewGame("seltavik"); yield return Frames(2);
                menus.PendingContinue(); yield return Frames(2);
                stage = Prefs.stage = 1; Prefs.seeds["1"] = 1229; BuildStage(); menus.Clear();
                automated = false; mode = GameMode.Play; QueueOriginalStory017(J.Obj(beats[0]));
                // Ticks at most 100 frames; a pending choice that leaves Play mode ends the loop
                // early.
                for (int t = 0; t < 100 && mode == GameMode.Play; t++) { TickOriginalStory017(); yield return Frames(1); }
                var queued = J.Arr(Prefs.narrative, ForwardStoryQueue017);
                // The head must still be the unresolved "1:0:clear:begin" entry after the panel
                // pauses the game.
                Check(mode == GameMode.Pause && queued.Count > 0 && J.S(queued[0], "") == "1:0:clear:begin", "017 original NightFire choice pauses its queued forward narrative at the real panel");
                string before = Json.Write(queued);
                // While paused, each tick returns before touching the queue, so its serialized
                // form must stay identical and no decision is auto-made.
                for (int t = 0; t < 5; t++) TickOriginalStory017();
                Check(Json.Write(J.Arr(Prefs.narrative, ForwardStoryQueue017)) == before && StoryArcs.Decision("nf_console").Length == 0,
                    "017 no later story flags or canonical auto-choice behind a pending real choice");
                // A real save and reload follow by re-activation of the hero's progression; the
                // queue and route schema 2 must come back unchanged.
                SaveLoadout(true); Check(Prefs.LastSaveSucceeded, "017 private narrative queue save succeeds"); Prefs.Load();
                CampaignProgression.Activate(chosen);
                Check(Json.Write(J.Arr(Prefs.narrative, ForwardStoryQueue017)) == before && CampaignProgression.OriginalRouteSchema017(chosen) == 2, "017 actual private reload keeps own route version and unresolved decision queue");
                // An explicit "hand" choice followed by one tick in play must consume at least the
                // head, so the serialized queue differs from the snapshot.
                ResolveDecision("nf_console", "1:0:clear:begin", "hand"); Resume(); TickOriginalStory017();
                Check(StoryArcs.Decision("nf_console") == "hand" && Json.Write(J.Arr(Prefs.narrative, ForwardStoryQueue017)) != before, "017 actual explicit fixture choice resumes the same queued narrative");
                mode = GameMode.Pause; automated = true;
                Check(!CampaignProgression.OriginalComplete(chosen), "017 narrative fixture fabricates no campaign victory");
            }
            finally
            {
                // Runs on normal completion and on exceptions, returning to the menu with the
                // captured preferences restored.
                ClearLevel(); mode = GameMode.Menu; NgRestorePrefs001(savedPrefs);
            }
            // The pass/fail marker and the exit code (0 only with no failures) are what an outside
            // runner can read.
            Log(failures == 0 ? "FORWARD_ROUTE_TEST017_PASS" : "FORWARD_ROUTE_TEST017_FAIL " + failures);
            log?.Close(); Application.Quit(failures > 0 ? 1 : 0);
        }

        /// <summary>
        /// Skipped for replay remixes, chapters not on original_schema 2, or when arcs are
        /// inactive. Otherwise the queue list is created on first use under ForwardStoryQueue017
        /// and the beat's story actions are appended in order.
        /// </summary>
        void QueueOriginalStory017(Dictionary<string, object> beat)
        {
            if (ReplayRemixActive || J.I(chapter, "original_schema", 0) != 2 || !ArcsActive) return;
            var state = NarrativeCatalog.State;
            var queue = J.Get(state, ForwardStoryQueue017) as List<object>;
            if (queue == null) state[ForwardStoryQueue017] = queue = new List<object>();
            queue.AddRange(CampaignForwardRoute017.StoryActions(beat));
        }

        /// <summary>
        /// Returns false when there is nothing to run: a remix, another schema, an empty queue, or
        /// inactive arcs, where the queue is also cleared and saved. Returns true while entries
        /// remain, including when it is blocked outside Play or by a pending cinematic or story, in
        /// which case nothing is consumed.
        /// </summary>
        bool TickOriginalStory017()
        {
            if (ReplayRemixActive || J.I(chapter, "original_schema", 0) != 2) return false;
            var queue = J.Arr(Prefs.narrative, ForwardStoryQueue017);
            if (queue.Count == 0) return false;
            if (!ArcsActive) { queue.Clear(); Prefs.Save(); return false; }
            if (mode != GameMode.Play || cinematicPending.Length > 0 || Prefs.pendingStory.Length > 0) return true;
            var head = J.Obj(queue[0]);
            // A head carrying a non-empty record object is a comms message; it is shown and
            // removed in a single tick.
            var record = J.Obj(head, "record");
            if (record.Count > 0)
            {
                Comms("eli", J.S(record, "title") + " / " + J.S(record, "text"));
                queue.RemoveAt(0); Prefs.Save(); return true;
            }
            // Any other head is read as an arc key.
            string key = J.S(queue[0]);
            if (!NarrativeCatalog.Has("seen", "arc:" + key)) EmitArc(key);
            // The head is removed only once the catalog marks the arc seen. If EmitArc leaves it
            // unseen, for example while a decision is open, the same head is retried on a later
            // tick; each removal is saved at once.
            if (NarrativeCatalog.Has("seen", "arc:" + key)) { queue.RemoveAt(0); Prefs.Save(); }
            return true;
        }

        /// <summary>
        /// Acts only while a forward route is held, resuming the stored hero's conversion with
        /// ShowMenu as the continuation. Any exception becomes a recovery panel, and true tells the
        /// caller the screen was taken over.
        /// </summary>
        bool ProtectPendingForward024()
        {
            if (!Prefs.ForwardRouteHeld024) return false;
            try { return ProtectOriginalForward024(Prefs.ForwardPendingHero024, ShowMenu); }
            catch (Exception e)
            {
                mode = GameMode.Menu;
                menus.ShowPanel("ORIGINAL CHECKPOINT / RECOVERY REVIEW", "The original checkpoint is awaiting its protected forward-route save. Its build, account, choices and earned rewards are retained. No conversion XP or clear was granted. Retry completes the same source-bound transaction before play. " + e.Message,
                    new List<(string, Action)> { ("RETRY / CHECKPOINT UNCHANGED", ShowMenu) });
                return true;
            }
        }

        /// <summary>
        /// Returns true when a retry panel now owns the screen, and false when there was nothing to
        /// convert or the conversion succeeded. The retry button re-enters this method and calls
        /// after only once it returns false, so the continuation runs only after success. A normal
        /// original run on schema 1 saves its checkpoint first; a failed save aborts before
        /// preparing.
        /// </summary>
        bool ProtectOriginalForward024(string heroKind, Action after)
        {
            Prefs.ForwardPrepared024 pending;
            try
            {
                // An original campaign saves its current normal stage before routing.
                // Farming and Inferno runs have their own checkpoint doctrines and never
                // use this source as a conversion floor.
                if (!Prefs.ForwardRouteHeld024 && hero != null && chosen == heroKind
                    && mode != GameMode.Menu && mode != GameMode.Select
                    && !CampaignProgression.IsInferno(heroKind)
                    && !CampaignProgression.HasFarmingRun(heroKind)
                    && CampaignProgression.OriginalRouteSchema017(heroKind) == 1)
                { SaveLoadout(true); if (!Prefs.LastSaveSucceeded) throw new InvalidOperationException("The current earned build/checkpoint could not be saved; conversion did not begin."); }
                // A null preparation means the hero needs no conversion, and the method then
                // returns false below.
                pending = Prefs.PrepareForward024(heroKind);
            }
            catch (Exception e)
            {
                mode = GameMode.Menu;
                menus.ShowPanel("ORIGINAL CHECKPOINT / PROTECTION RETRY", "The original checkpoint is awaiting its protected forward-route save. Its build, account, choices and earned rewards are retained. No conversion XP or clear was granted. Retry completes the same source-bound transaction before play. " + e.Message,
                    new List<(string, Action)> { ("RETRY / CHECKPOINT UNCHANGED", () => { if (!ProtectOriginalForward024(heroKind, after)) after(); }) });
                return true;
            }
            if (pending == null) return false;
            // On success the notice is kept in pendingNotice for later display; on failure the
            // same notice text ends the retry panel.
            if (Prefs.TryForward024(heroKind, out string notice)) { pendingNotice = notice; return false; }
            mode = GameMode.Menu;
            menus.ShowPanel("ORIGINAL CHECKPOINT / PROTECTION RETRY", "The original checkpoint is awaiting its protected forward-route save. Its build, account, choices and earned rewards are retained. No conversion XP or clear was granted. Retry completes the same source-bound transaction before play. " + notice,
                new List<(string, Action)> { ("RETRY / CHECKPOINT UNCHANGED", () => { if (!ProtectOriginalForward024(heroKind, after)) after(); }) });
            return true;
        }

        /// <summary>
        /// A held route blocks stage entry with a toast. Endgame preview, farming and Inferno skip
        /// validation; any other run must pass ValidateContext024 for its schema, and a thrown
        /// message becomes the toast.
        /// </summary>
        bool ForwardStageReady024()
        {
            if (Prefs.ForwardRouteHeld024) { Toast("The original checkpoint is awaiting its protected forward-route save. Its build, account, choices and earned rewards are retained. No conversion XP or clear was granted. Retry completes the same source-bound transaction before play."); return false; }
            if (EndgamePreview.Active || FarmingActive || CampaignProgression.IsInferno(chosen)) return true;
            try
            {
                CampaignForwardCarry024.ValidateContext024(CampaignProgression.CaptureContext(), chosen, CampaignProgression.OriginalRouteSchema017(chosen));
                return true;
            }
            catch (Exception e) { Toast(e.Message); return false; }
        }

        private System.Collections.IEnumerator ForwardTransactionTests024()
        {
            yield return Frames(5);
            automated = true;
            if (Path.GetFileName(Prefs.FilePath) == "seltavik_save.json")
            { Check(false, "024 transaction requires isolated early test dispatch"); log?.Close(); Application.Quit(1); yield break; }
            // The random state is saved as well as the preferences, since CampaignGen.Compose runs
            // below; both are restored in finally.
            var before024 = NgCapturePrefs001(); var random024 = UnityEngine.Random.state;
            try
            {
                Prefs.UseFile(Path.Combine(OutDir(), "forward_transaction024_boot_" + Guid.NewGuid().ToString("N") + ".json"));
                Prefs.campaignProgression = new Dictionary<string, object>(); Prefs.loadouts = new Dictionary<string, object>();
                Prefs.endgame = new Dictionary<string, object>(); Prefs.gateway = new Dictionary<string, object>();
                Prefs.seeds = new Dictionary<string, object>(); Prefs.narrative = new Dictionary<string, object>();
                Prefs.claimed = new HashSet<string>(); Prefs.infernoUnlocked = Prefs.fullCampaignCompleted = Prefs.campaignComplete = Prefs.hasRun = false;
                Prefs.loadedVersion = 4; Prefs.difficulty = 1;
                NewGame("seltavik"); yield return Frames(2);
                // Saving here produces the on-disk template that each chapter's prior save is
                // cloned from.
                menus.PendingContinue(); mode = GameMode.Pause; menus.Clear(); SaveLoadout(true);
                var template = J.Obj(Json.Parse(File.ReadAllText(Prefs.FilePath)));
                for (int c = 0; c < 6; c++)
                {
                    // Stay on an original trunk beat, never the branch's one-beat rejoin
                    // transition, so this prepares the same kind of run as “Continue Adventure”.
                    int encounter = J.Arr(CampaignGen.Compose(c, 1229), "beats").FindIndex(x => J.Has(J.Obj(x), "expansion_id"));
                    // A chapter with no beat carrying expansion_id falls back to encounter 0.
                    if (encounter < 0) encounter = 0;
                    var prior = J.Obj(Json.Clone(template));
                    prior["stage"] = c; prior["encounter"] = encounter;
                    prior["campaign_seeds"] = new Dictionary<string, object> { { c.ToString(), 1229 } };
                    // An unknown key with mixed values must pass through conversion untouched, as
                    // checked after the commit.
                    prior["future_forward_extension024"] = new List<object> { c, "keep", true };
                    var record = J.Obj(J.Obj(J.Obj(prior, "campaign_progression"), "heroes"), "seltavik");
                    // Marks the hero as an unfinished normal campaign on schema 1, the state
                    // PrepareForward024 converts.
                    record["normal_route_schema017"] = 1; record["original_complete"] = false; record["state"] = "normal_campaign";
                    var normal = J.Obj(record, "normal"); normal["stage"] = c; normal["encounter"] = encounter;
                    normal["seeds"] = Json.Clone(prior["campaign_seeds"]); normal["campaign_completed"] = false;
                    string prepare = Path.Combine(OutDir(), "forward_transaction024_c" + c + "_" + Guid.NewGuid().ToString("N") + ".json");
                    string pristine = Json.Write(prior);
                    // Primary and .bak both start pristine; after the commit only the primary may
                    // change.
                    File.WriteAllText(prepare, pristine); File.WriteAllText(prepare + ".bak", pristine);
                    Prefs.UseFile(prepare); Prefs.Load();
                    var previousHero = hero; var previousWorld = world;
                    string beforePrepared = Json.Write(Prefs.loadouts), beforeEndgame = Json.Write(Prefs.endgame);
                    // Preparing sets the hold and computes the projected text without writing the
                    // primary file or replacing hero or world.
                    var prepared = Prefs.PrepareForward024("seltavik"); string projected = prepared.save.text;
                    Check(Prefs.ForwardRouteHeld024 && !prepared.save.primaryCommitted && File.ReadAllText(prepare) == pristine && hero == previousHero && world == previousWorld,
                        "024 actual intent precedes primary and changes no actors/world");
                    // While the hold is set, an ordinary save must fail and leave the file
                    // pristine.
                    Prefs.Save(false);
                    Check(!Prefs.LastSaveSucceeded && File.ReadAllText(prepare) == pristine, "024 ordinary Save cannot bypass route intent hold");
                    // An actual file boundary must retain the same exact source projection.
                    Prefs.Load(); var reloaded = Prefs.PrepareForward024("seltavik");
                    Check(reloaded.save.text == projected && reloaded.save.transaction == prepared.save.transaction, "024 actual reload retains exact source projection/IDs/carry payload");
                    if (c == 2)
                    {   // actual atomic-replacement refusal: the original file is kept
                        // Chapter 2 alone injects a crash before the file replacement; the
                        // original file must survive and the hold must remain.
                        Prefs.testCrashBeforeReplace = true;
                        Check(!Prefs.TryForward024("seltavik", out string injected) && File.ReadAllText(prepare) == pristine && Prefs.ForwardRouteHeld024, "024 injected original primary failure retains exact old source and holds actors");
                        Prefs.testCrashBeforeReplace = false; Prefs.Load();
                    }
                    // A successful commit writes the projection to the primary, keeps the pristine
                    // text in .bak and releases the hold.
                    Check(Prefs.TryForward024("seltavik", out string note) && Prefs.LastSaveFullyProtected && !Prefs.ForwardRouteHeld024 && File.ReadAllText(prepare) == projected && File.ReadAllText(prepare + ".bak") == pristine,
                        "024 actual atomic migration protects converted context before activation");
                    Check(hero == previousHero && world == previousWorld && Json.Write(Prefs.loadouts) == beforePrepared && Json.Write(Prefs.endgame) == beforeEndgame, "024 protected conversion grants no XP/gear/account reward and retains old actors until continuation");
                    var converted = J.Obj(Json.Parse(projected));
                    Check(Json.Write(converted["future_forward_extension024"]) == Json.Write(prior["future_forward_extension024"]) && CampaignProgression.OriginalRouteSchema017("seltavik") == 2 && !CampaignProgression.OriginalComplete("seltavik"), "024 own route metadata preserves opaque source values and invents no completion");
                    // After another reload, preparation must return null and the mapped encounter
                    // must hold, proving that a finished conversion is never written twice.
                    int mapped = Prefs.encounter; Prefs.Load(); Check(Prefs.PrepareForward024("seltavik") == null && File.ReadAllText(prepare) == projected && Prefs.encounter == mapped, "024 completed actual reload idempotent, no second conversion write");
                    Log("FORWARD_TRANSACTION024_IO_FIXTURE chapter=" + c + " old=" + encounter + " mapped=" + mapped + " atomic_before_actors=1 conversion_XP=0 real_combat_clear=0 browser_ACK=0");
                }
            }
            finally { Prefs.testCrashBeforeReplace = false; ClearLevel(); mode = GameMode.Menu; NgRestorePrefs001(before024); UnityEngine.Random.state = random024; }
            // Same pass/fail marker and exit-code contract as the route fixture.
            Log(failures == 0 ? "FORWARD_TRANSACTION024_PASS" : "FORWARD_TRANSACTION024_FAIL " + failures); log?.Close(); Application.Quit(failures > 0 ? 1 : 0);
        }
    }
}
