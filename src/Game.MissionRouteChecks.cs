/*
 * Self-test routines for mission routing, run inside the game's partial Game class, with each
 * result recorded through Check and the aggregates written to Log. Data checks cover the military
 * net story mission's authored text and each generated campaign chapter: deterministic
 * composition, checkpoint identities, distinct district sequences and combat budgets. Fixture
 * coroutines force a chapter-6 play state so the branch checks can toggle campaign flags and
 * confirm when the net route applies. The physical, interaction and theme-capture routines then
 * walk the live stage, changing shared state such as encounter, hero position, foes, pickups and
 * Prefs.claimed, and putting the claims and fixture back where later checks rely on them.
 */
using System.Collections;
using System.Collections.Generic;
using System;
using System.Runtime.InteropServices;
using UnityEngine;
using UnityEngine.Rendering;
using UnityEngine.UI;
using UnityEngine.InputSystem;
namespace SeltaVik
{
    public partial class Game : MonoBehaviour
    {
        // -----------------------------------------------------------------------
        // The Military Net — data checks (P4)
        // -----------------------------------------------------------------------

        void MilitaryNetData2400()
        {
            var mission = MilitaryNetMission2400();
            // The mission must exist and carry the command_net mechanic, the atlas_titan lore key
            // and the codebreaker giver; all four conditions share one Check, so a failure does
            // not say which part broke.
            Check(mission != null && J.S(mission, "mechanic") == "command_net" && J.S(mission, "lore") == "atlas_titan"
                && J.S(mission, "giver") == "codebreaker", "P4 the military net is a story op (never a hub request) with the Titan's record");
            // The failure has already been recorded above; stopping here keeps every later lookup
            // from running against a missing mission.
            if (mission == null) return;

            // The net's id must not resolve as a side op, so it can only be reached through the
            // story route.
            Check(SideOpMission(MilitaryNetId2400) == null, "P4 no hub ever offers the military net");

            // every authored line has to fit the boxes it is drawn in
            void Box(string text, int limit, string where)
            {
                // Both bounds fail the check: an empty line fails, and so does one longer than
                // limit, e.g. with a limit of 120 a 121-character line fails.
                Check(text.Length > 0 && text.Length <= limit, where);
            }
            foreach (var paragraph in J.Strings(J.Get(mission, "brief"))) Box(paragraph, PanelLimit, "P4 brief paragraph fits the panel");
            // Unlike Box, this only bounds the length from above, so an empty route note or start
            // line still passes.
            Check(J.S(mission, "route_note").Length <= PanelLimit && J.S(mission, "start").Length <= CommsLimit, "P4 route note and start line fit");

            foreach (var moment in new[] { "strike", "titan", "down", "channel" })
            {
                // Each of the four named event moments needs its own non-empty line within the
                // comms box.
                var line = J.S(J.Obj(mission, "events"), moment);
                Box(line, CommsLimit, "P4 event " + moment + " fits");
            }
            // The number of node event lines must match the node count in params, giving one line
            // per fire-control node.
            Check(J.Arr(J.Obj(mission, "events"), "node").Count == J.I(J.Obj(mission, "params"), "nodes", 3),
                "P4 one line per fire-control node");

            // Two kinds times five speakers gives ten lines, each passed through Box against the
            // comms limit.
            foreach (var kind in new[] { "reply", "reaction" })
            {
                foreach (var id in new[] { "seltavik", "angela", "paladin", "lyra", "codebreaker" })
                {
                    var line = J.S(J.Obj(J.Obj(mission, kind), "variants"), id);
                    Box(line, CommsLimit, "P4 " + kind + " line for " + id);
                }
            }

            var record = J.Obj(NarrativeCatalog.Obj("lore"), "atlas_titan");
            // The lore record must be non-empty and its chapter must read -1, which this check
            // treats as not being tied to a terminal.
            Check(record.Count > 0 && J.I(record, "chapter", -1) == -1, "P4 the Titan's record is recovered by the net, never a terminal");
            // Only four heroes are listed here, while the reply loop above also covers
            // codebreaker; each hero needs a non-empty scene, and the scene must not be a field
            // scene.
            foreach (var id in new[] { "seltavik", "angela", "paladin", "lyra" })
            {
                Check(NarrativeCatalog.Scene(MilitaryNetScene2400, id).Count > 0
                    && !NarrativeCatalog.FieldScene(MilitaryNetScene2400), "P4 the authored pre-Chaos scene exists for " + id);
            }
        }

        // -----------------------------------------------------------------------
        // The Military Net — fixtures and route branches (P4)
        // -----------------------------------------------------------------------

        IEnumerator MilitaryNetFixture2400(string heroKind, int beat)
        {
            // Builds a fresh game for the given hero, then forces stage 5 (chapter 6, as the
            // branch checks call it) at encounter 0 before moving to a chosen beat.
            NewGame(heroKind);
            yield return Frames(2);
            // A continue action left pending by NewGame runs before the stage is overwritten, so
            // it cannot fire later against the forced stage.
            if (menus.PendingContinue != null) menus.PendingContinue();
            stage = Prefs.stage = 5;
            Prefs.encounter = 0;
            BuildStage();
            mode = GameMode.Play;
            menus.Clear();
            yield return Frames(2);
            // Actors spawned by BuildStage are removed, so the hero reaches the chosen beat with
            // no live foes or node pickups.
            RouteClearActors();
            hero.level = 30;
            hero.RecalculateEquipment();
            hero.hp = hero.maxHp;
            hero.godMode = true;      // proving the route, never losing to it
            // A negative beat counts back from the end: with 52 beats, beat -1 gives encounter 51,
            // the final beat.
            encounter = beat >= 0 ? beat : beats.Count + beat;
            encounterActive = false;
            objective = Instruction(encounter);
            // The hero starts 400 units left and 200 up from the objective, moved to the nearest
            // cell its radius fits, so it must walk in rather than spawn on it.
            hero.Position = world.NearestWalkable(ObjectivePosition() + new Vector2(-400, 200), hero.radius);
            SnapCamera();
            EnterPlay();
        }

        // Relaunch and Continue, exactly as a player would: the save file already on disk is read, not constructed here.
        IEnumerator MilitaryNetContinue2400()
        {
            // The loadout is written first and Prefs reloaded from disk, so ContinueGame resumes
            // from the saved state rather than from values still in memory.
            SaveLoadout(true);
            Prefs.Load();
            ContinueGame();
            yield return Frames(2);
            if (menus.PendingContinue != null) menus.PendingContinue();
            yield return Frames(4);
            // God mode is set again after the continue has settled, and only when a hero exists.
            if (hero != null) hero.godMode = true;
        }

        IEnumerator MilitaryNetBranchChecks2400()
        {
            // The completed-campaign flag is set before either fixture, so both heroes are checked
            // in a post-campaign state.
            Prefs.fullCampaignCompleted = true;
            yield return MilitaryNetFixture2400("codebreaker", -1);
            Check(AlternateTimeline.Active(chosen) && !MilitaryNetRoute2400, "Karen's alternate timeline has no military net");
            // The codebreaker is placed 100 units left of the objective; the loop then waits up to
            // 120 frames for her final encounter to start by itself.
            hero.Position = world.NearestWalkable(ObjectivePosition() + new Vector2(-100, 0), hero.radius);
            for (int frame = 0; frame < 120 && !encounterActive; frame++) yield return Frames(1);
            // The final beat has to start with no net brief open and no side op active.
            Check(encounterActive && !MilitaryNetBriefOpen2400 && !InSideOp, "her final beat begins directly");

            yield return MilitaryNetFixture2400("angela", -1);
            Check(MilitaryNetRoute2400, "an ordinary Normal chapter 6 (NG-Normal included) takes the military net");
            // Farming is switched on only for one check and switched off straight after, so the
            // rest of the run sees normal play.
            FarmingActive = true;
            Check(!MilitaryNetRoute2400, "a farming run keeps the old route");
            FarmingActive = false;

            var progress = CampaignProgression.Record(chosen);
            // The existing inferno_committed entry is remembered so it can be put back exactly
            // after the check.
            bool hadCommitted = progress.TryGetValue("inferno_committed", out var committed);
            progress["inferno_committed"] = true;
            Check(!MilitaryNetRoute2400, "an Inferno campaign keeps the old route");
            // If the key was there before, its old value is restored; if not, the key is removed,
            // leaving the record as it was found.
            if (hadCommitted) progress["inferno_committed"] = committed;
            else progress.Remove("inferno_committed");

            // The net state is set to chaos-ready first, so the reset has something to clear and
            // the empty-string check below means something.
            MilitaryNetState2400 = MilitaryNetChaosReady2400;
            // A failed reset is recorded as a check failure instead of throwing, so the coroutine
            // still reaches the state check and the pause below.
            try { CampaignProgression.ResetNormalRun(chosen); }
            catch (InvalidOperationException error) { Check(false, "NG-Normal reset: " + error.Message); }
            Check(MilitaryNetState2400 == "", "a new Normal run (NG-Normal) starts with the net owed again");
            // The run ends paused with menus cleared, so the next test starts from a quiet screen.
            mode = GameMode.Pause;
            menus.Clear();
        }

        /// <summary>
        /// Runs one check and turns any exception into a failed Check tagged with the given name,
        /// so a crashing check cannot stop later checks.
        /// </summary>
        void RouteGuard(Action check, string name)
        {
            try { check(); }
            catch (Exception error) { Check(false, name + " exception: " + error); }
        }

        /// <summary>
        /// Estimates a beat's combat load: enemies times waves, plus 1 for a relay, 3 for a breach,
        /// twice the interaction count for rescue_path or intercept, plus every node_pressure
        /// entry. For example, 4 enemies in 2 waves on a breach with node pressure [2, 3] gives 8 +
        /// 3 + 5 = 16.
        /// </summary>
        static int RouteThreatCount(Dictionary<string, object> beat)
        {
            string role = J.S(beat, "role");
            int threats = J.Arr(beat, "enemies").Count * J.I(beat, "waves", 1);
            if (role == "relay") threats += 1;
            if (role == "breach") threats += 3;
            if (role == "rescue_path" || role == "intercept") threats += J.I(beat, "interaction_count", 3) * 2;
            foreach (var value in J.Arr(beat, "node_pressure")) threats += J.I(value);
            return threats;
        }

        void RouteDataChecks(int chapterIndex)
        {
            // Three fixed seeds are each composed twice; the two results must serialise to
            // identical JSON, or a retry would not rebuild the same chapter.
            int[] seeds = { 1229, 8191, 65537 };
            foreach (int seed in seeds)
            {
                var first = CampaignGen.Compose(chapterIndex, seed);
                var retry = CampaignGen.Compose(chapterIndex, seed);
                Check(Json.Write(first) == Json.Write(retry), "chapter " + chapterIndex + " seed " + seed + " deterministic retry");

                var plannedBeats = J.Arr(first, "beats");
                // Expected beat counts are 20 for chapter 0, 50 for chapter 1 and 52 for every
                // later chapter.
                Check(plannedBeats.Count == (chapterIndex == 0 ? 20 : chapterIndex == 1 ? 50 : 52), "checkpoint indexes retained chapter " + chapterIndex);
                var visited = new HashSet<int>();
                int lastZone = -1;
                int forwardThreats = 0;
                var originalIds = new HashSet<string>();
                var districtPatterns = new Dictionary<string, string>();
                foreach (var value in plannedBeats)
                {
                    var beat = J.Obj(value);
                    int zone = J.I(beat, "zone");
                    // The zone is only checked when it changes, so several beats in a row in one
                    // zone pass; going 0, 0, 1, 0 fails on the return to zone 0.
                    if (zone != lastZone)
                    {
                        Check(!visited.Contains(zone), "required objective does not revisit cleared zone chapter " + chapterIndex + " zone " + zone);
                        visited.Add(zone);
                        lastZone = zone;
                    }
                    if (J.Has(beat, "expansion_id"))
                    {
                        // Add returns false on a repeat, so a duplicated expansion id fails the
                        // uniqueness check.
                        Check(originalIds.Add(J.S(beat, "expansion_id")), "unique original mission/checkpoint identity");
                        if (chapterIndex != 0)
                        {
                            var missionId = J.S(beat, "mission_id");
                            // Roles are appended per mission in beat order, e.g. relay then breach
                            // gives "relay/breach/", so each district gets one string describing
                            // its objective sequence.
                            districtPatterns[missionId] = (districtPatterns.TryGetValue(missionId, out var pattern) ? pattern : "") + J.S(beat, "role") + "/";
                            // Only expansion beats outside chapter 0 add to the forward threat
                            // total compared below.
                            forwardThreats += RouteThreatCount(beat);
                            Check(J.I(beat, "waves", 1) == 1, "forward districts do not repeat mandatory waves");
                            Check((J.S(beat, "story_role").Length > 0), "original arc role preserved " + J.S(beat, "expansion_id"));
                            if (J.Obj(beat, "record").Count > 0) Check(J.S(beat, "role") == "evidence", "original evidence remains interactive");
                        }
                    }
                }
                if (chapterIndex > 0)
                {
                    // Loads the source chains for this chapter, indexed by mission number, to
                    // compare story roles and records with the generated beats.
                    var source = J.Arr(J.Arr(Json.LoadAny("campaign/mission_chains36"))[chapterIndex]);
                    var expectedIds = new List<string>();
                    int authoredCount = J.Arr(CampaignGen.Source(chapterIndex), "beats").Count;
                    // Ten expansion ids are expected after authored indices 0, 2, 4 and
                    // authoredCount - 2. With 12 authored beats the order is authored:0, mission 0
                    // steps 0 to 9, authored:1, authored:2, mission 1 steps, and so on, giving 12
                    // + 40 = 52 ids.
                    int[] indexedStarts = { 0, 2, 4, authoredCount - 2 };
                    for (int index = 0; index < authoredCount; index++)
                    {
                        expectedIds.Add("authored:" + index);
                        int mission = Array.IndexOf(indexedStarts, index);
                        if (mission >= 0) for (int step = 0; step < 10; step++) expectedIds.Add("chapter_" + chapterIndex + "_mission_" + mission + ":" + step);
                    }
                    for (int index = 0; index < plannedBeats.Count; index++)
                    {
                        var beat = J.Obj(plannedBeats[index]);
                        // Each planned beat is matched to its expected id by position; an authored
                        // beat is compared as "authored:" plus its authored_index.
                        Check((J.Has(beat, "expansion_id") ? J.S(beat, "expansion_id") : "authored:" + J.I(beat, "authored_index")) == expectedIds[index], "original saved checkpoint index retains its exact identity");
                        if (J.Has(beat, "expansion_id"))
                        {
                            // The fourth underscore-separated part of the mission id is its
                            // number: "chapter_3_mission_2" gives 2, which indexes the source
                            // chain.
                            int mission = int.Parse(J.S(beat, "mission_id").Split('_')[3]);
                            var expected = J.Obj(J.Arr(J.Obj(source[mission]), "steps")[J.I(beat, "mission_step")]);
                            Check(J.S(beat, "story_role") == J.S(expected, "role"), "original arc key role retained at its original checkpoint");
                            Check(Json.Write(J.Obj(beat, "record")) == Json.Write(J.Obj(expected, "record")), "original evidence contents retained");
                        }
                    }
                    // Exactly four missions must appear, and their role sequences must all differ.
                    Check(districtPatterns.Count == 4 && new HashSet<string>(districtPatterns.Values).Count == 4, "four distinct district objective sequences chapter " + chapterIndex);
                    // Threat budgets are indexed by chapter; the 0 for chapter 0 is never read,
                    // since this block needs a chapter above 0.
                    int[] expectedThreats = { 0, 193, 200, 201, 193, 200 };
                    Check(forwardThreats == expectedThreats[chapterIndex], "original expansion combat budget retained chapter " + chapterIndex + " actual=" + forwardThreats);
                    Log("MISSION_ROUTE_DATA stage=" + chapterIndex + " seed=" + seed + " checkpoints=" + plannedBeats.Count + " required_revisits=0 district_patterns=" + new HashSet<string>(districtPatterns.Values).Count + " ordinary_expansion_foes=" + forwardThreats);
                }
            }
            // Times are in seconds: 600 to 900 is 10 to 15 minutes for chapters 1 to 4.
            if (chapterIndex >= 1 && chapterIndex <= 4) Check(CampaignGen.ChapterMinSeconds(chapterIndex) == 600f && CampaignGen.ChapterMaxSeconds(chapterIndex) == 900f, "chapter pacing target 10–15 minutes");
            // For the finale, 900 to 1500 seconds is 15 to 25 minutes, read from Foe's own
            // constants.
            if (chapterIndex == 5) Check(Foe.FinalChapterMinSeconds == 900f && Foe.FinalChapterMaxSeconds == 1500f, "finale remains 15–25 minutes and uses its own pacing data");
        }

        bool RouteHeroReachable(Vector2 from, Vector2 to, float radius)
        {
            // Both endpoints must fit the whole body first; the direct path is tried next, and the
            // route search runs only if that fails.
            if (!world.BodyClear(from, radius) || !world.BodyClear(to, radius)) return false;
            if (world.CanTraverse(from, to, radius)) return true;
            var route = world.FindRoute(from, to, radius);
            // The route must end on the target itself, within 0.001 units (squared distance
            // 0.000001); a route that stops short counts as unreachable.
            if (route.Count == 0 || (route[route.Count - 1] - to).sqrMagnitude > 0.000001f) return false;
            var prior = from;
            foreach (var point in route)
            {
                // Every leg of the route is checked again for body clearance and traversal from
                // the previous point, so the route is not trusted blindly.
                if (!world.BodyClear(point, radius) || !world.CanTraverse(prior, point, radius)) return false;
                prior = point;
            }
            return true;
        }

        bool RouteConnectedEdge(RectInt room, Vector2 corner, Vector2 departure, out Vector2 edge)
        {
            float radius = hero.radius;
            var requested = Iso.World(corner);
            var nearest = world.NearestWalkable(requested, 0f);
            // The edge starts at the requested corner, so when the method returns false the out
            // value still holds the corner's world point.
            edge = requested;

            // Enumerate the quadrant's own full-body sites, then choose the route-connected site nearest the real corner.
            float midx = (room.xMin + room.xMax - 1) * 0.5f;
            float midy = (room.yMin + room.yMax - 1) * 0.5f;
            // The quadrant is the half of the room on the corner's side on each axis. For example,
            // with xMin 10 and xMax 20 the midpoint is 14.5, so a corner at x 11 keeps cells 10 to
            // 14.
            bool right = corner.x < midx, up = corner.y < midy;
            var candidates = new List<Vector2>();
            for (int x = room.xMin; x < room.xMax; x++)
                for (int y = room.yMin; y < room.yMax; y++)
                    if ((right ? x < midx : x >= midx) && (up ? y < midy : y >= midy) && world.WalkableCell(x, y))
                    {
                        var candidate = Iso.World(x, y);
                        if (world.BodyClear(candidate, radius)) candidates.Add(candidate);
                    }
            // Candidates are sorted by squared distance to the corner, with ties broken by cell x
            // then y, so the same map always picks the same site.
            candidates.Sort((a, b) =>
            {
                int distance = (a - requested).sqrMagnitude.CompareTo((b - requested).sqrMagnitude);
                if (distance != 0) return distance;
                var ac = Iso.Cell(a);
                var bc = Iso.Cell(b);
                int cx = ac.x.CompareTo(bc.x);
                return cx != 0 ? cx : ac.y.CompareTo(bc.y);
            });
            foreach (var candidate in candidates)
            {
                // The first candidate, in sorted order, that the hero's body can reach from the
                // departure point becomes the edge.
                if (!RouteHeroReachable(departure, candidate, radius)) continue;
                edge = candidate;
                Log("MISSION_ROUTE_EDGE_SAMPLE stage=" + stage + " checkpoint=" + encounter + " corner=" + corner
                    + " point_nearest=" + Iso.Cell(nearest) + " point_body_clear=" + world.BodyClear(nearest, radius)
                    + " selected=" + Iso.Cell(edge) + " body_radius=" + radius
                    + " body_connected=True selection=room_corner");
                return true;
            }
            Log("MISSION_ROUTE_EDGE_SAMPLE stage=" + stage + " checkpoint=" + encounter + " corner=" + corner
                + " point_nearest=" + Iso.Cell(nearest) + " point_body_clear=" + world.BodyClear(nearest, radius)
                + " selected=none body_radius=" + radius + " body_connected=False selection=room_corner");
            return false;
        }

        void RoutePhysicalChecks(int chapterIndex)
        {
            // The forward connections must not open a new entrance into a boss or miniboss arena.
            Check(world.ForwardArenaIntegrity, "forward connections do not create a new boss or miniboss arena entrance");
            int from = 0;
            int transitions = 0;

            // Actual walkable collision-cell path with no cross-chapter return.
            var departure = world.NearestWalkable(Iso.World(world.zones[0].at), 0f);
            // Zones already left behind are collected here and passed to the forward route search
            // on each later leg.
            var visitedOriginals = new List<int>();
            for (int index = 0; index < beats.Count; index++)
            {
                var beat = J.Obj(beats[index]);
                encounter = index;
                Check(!NeedsEntry(beat) && Lift() == null, "forward objective requires no service lift");
                int zone = J.I(beat, "zone");
                // A beat's route_cell is used as the target when present; otherwise the target is
                // the zone anchor, moved to the nearest walkable cell.
                Vector2 target = world.NearestWalkable(J.Has(beat, "route_cell") ? Iso.World(J.V2(J.Get(beat, "route_cell"))) : Iso.World(world.zones[zone].at), 0f);
                Check(world.BodyClear(departure, hero.radius), "actual departure endpoint is hero-occupiable stage=" + chapterIndex + " checkpoint=" + encounter);
                Check(world.BodyClear(target, hero.radius), "actual objective endpoint is hero-occupiable stage=" + chapterIndex + " checkpoint=" + encounter);
                Log("MISSION_ROUTE_ENDPOINT_SAMPLE stage=" + chapterIndex + " checkpoint=" + encounter + " from=" + Iso.Cell(departure)
                    + " from_body_clear=" + world.BodyClear(departure, hero.radius) + " to=" + Iso.Cell(target)
                    + " to_body_clear=" + world.BodyClear(target, hero.radius) + " body_radius=" + hero.radius);
                // The forward route is searched from the previous target to this one, given the
                // zones already visited and the zone transition.
                var leg = world.FindForwardRoute(departure, target, visitedOriginals, from, zone);
                Check(leg.Count > 0, "actual walkable forward path stage=" + chapterIndex + " from=" + from + " to=" + zone + " id=" + J.S(beat, "expansion_id", J.S(beat, "name")));
                var guide = ForwardObjectiveRoute(departure, target);
                // An empty guide is accepted only when the start is already within 100 of
                // the target.
                Check(guide.Count > 0 || Vector2.Distance(departure, target) < 100f, "production mission guide has a forward path at checkpoint " + encounter);
                foreach (var walkable in leg) Check(world.Walkable(walkable), "forward path uses actual walkable collision cells");
                // Every generated node cell has to be reachable from the beat's target point.
                foreach (var nodeValue in J.Arr(beat, "node_cells")) Check(world.Reachable(target, world.NearestWalkable(Iso.World(J.V2(nodeValue)), 0f)), "generated objective node reachable");

                // Corner coverage is checked only when the beat moves to a new zone, for rooms
                // that contain the zone being left.
                if (zone != from)
                {
                    int edges = 0;
                    int connected = 0;
                    foreach (var room in world.RoomRects)
                    {
                        if (!room.Contains(Vector2Int.RoundToInt(world.zones[from].at))) continue;
                        // The corners sit one cell in from each wall; xMax and yMax are exclusive,
                        // so the last cell inside is at xMax - 2.
                        foreach (var corner in new[] { new Vector2(room.xMin + 1, room.yMin + 1), new Vector2(room.xMax - 2, room.yMin + 1),
                                                      new Vector2(room.xMin + 1, room.yMax - 2), new Vector2(room.xMax - 2, room.yMax - 2) })
                        {
                            edges++;
                            bool found = RouteConnectedEdge(room, corner, departure, out var edge);
                            Check(found, "actual hero-body departure-edge coverage stage=" + chapterIndex + " checkpoint=" + encounter + " corner=" + corner);
                            if (!found) continue;
                            connected++;
                            // Production starts at this proven departure boundary and still reaches the mission target.
                            var observed = ForwardObjectiveRoute(edge, target);
                            Check(observed.Count > 0 || Vector2.Distance(edge, target) < 100f,
                                "production guide exits actual departure-room edge stage=" + chapterIndex + " checkpoint=" + encounter + " from=" + Iso.Cell(edge));
                        }
                    }
                    Check(connected == edges, "every requested departure-room corner has an actual connected hero-body sample stage=" + chapterIndex + " checkpoint=" + encounter);
                    // If no room contains the anchor, edges stays 0 and the equality check above
                    // passes on its own; this check makes that case fail.
                    Check(connected > 0, "at least one actual connected departure-room boundary checked stage=" + chapterIndex + " checkpoint=" + encounter);
                    if (!visitedOriginals.Contains(from)) visitedOriginals.Add(from);
                    transitions++;
                }
                // Each target becomes the next departure, so the legs form one continuous walk
                // through the chapter.
                departure = target;
                from = zone;
            }
            Log("MISSION_ROUTE_PATH stage=" + chapterIndex + " seed=" + chapterSeed + " transitions=" + transitions + " collision_aware=1 no_entry_lifts=1");
        }

        void RouteClearActors()
        {
            foreach (var foe in foes)
                if (foe != null)
                {
                    // Only foes are removed here, plus node pickups below; other pickups stay.
                    foe.gameObject.SetActive(false);  // Destroy is deferred; a stale actor could still act this frame
                    Destroy(foe.gameObject);
                }
            foes.Clear();
            boss = null;
            enemyCache.Clear();
            enemyCells.Clear();
            // The enemy cache is emptied and enemyFrame reset to -1; the interaction checks do the
            // same before counting Enemies() again after foes change.
            enemyFrame = -1;
            foreach (var pickup in pickups)
                if (pickup != null && pickup.kind == "node")
                {
                    pickup.gameObject.SetActive(false);
                    Destroy(pickup.gameObject);
                }
            // Node pickups and null entries are removed from the list after their objects are
            // destroyed.
            pickups.RemoveAll(p => p == null || p.kind == "node");
            encounterActive = false;
            nodesDone.Clear();
            nodesTotal = 0;
        }

        // The mobile objective is tested against its own generated combat schedule.
        // It must spawn only on production nodes, advance only in the live frame
        // loop, and never reward the same node batch twice.
        void RouteInteractionChecks()
        {
            // Finds the first beat with the routing role that is marked as a mobile objective.
            int routing = beats.FindIndex(row => J.S(J.Obj(row), "role") == "routing" && J.B(J.Obj(row), "mobile_objective"));
            Check(routing >= 0, "mobile routing objective exists");
            if (routing < 0)
            {
                return;
            }
            RouteClearActors();
            encounter = routing;
            hero.Position = ObjectivePosition();
            Check(!NeedsEntry(Beat), "fresh checkpoint does not require a return to an entry lift");
            BeginEncounter();
            Check(Enemies().Count > 0 && nodesTotal >= 2, "route circuit uses live combat pressure and multiple ordered nodes");
            var node0 = pickups.Find(p => p != null && p.kind == "node" && p.index == 0);
            var node1 = pickups.Find(p => p != null && p.kind == "node" && p.index == 1);
            Check(node0 != null && node1 != null, "production nodes spawn on the route");
            if (node0 == null || node1 == null) return;
            // Using node 1 before node 0 must fail and leave nodesDone empty.
            Check(!UseNode(node1) && nodesDone.Count == 0, "out of order forward circuit is rejected without consuming progress");
            int before = Enemies().Count;
            Check(UseNode(node0) && nodesDone.Count == 1, "forward node can be secured under live enemy pressure");
            enemyFrame = -1;
            int pressure = J.I(J.Arr(Beat, "node_pressure")[0]);
            // Securing node 0 must add exactly its node_pressure entry in guards, e.g. 3 more
            // enemies for a pressure of 3.
            Check(Enemies().Count == before + pressure, "production node triggers its allocated pressure guards exactly once");
            Check(!UseNode(node0), "already secured node cannot mint guards or duplicate rewards");
            enemyFrame = -1;
            Check(Enemies().Count == before + pressure, "duplicate node leaves combat budget unchanged");

            // Remove every live enemy, then record the pack as defeated.
            foreach (var foe in new List<Foe>(Enemies())) { foes.Remove(foe); Destroy(foe.gameObject); }
            enemyFrame = -1;

            // The pack is recorded as defeated only after every live enemy has been removed.
            MarkPackDefeated2976();
            Check(Prefs.claimed.Contains(PackKey2976(encounter)) && Prefs.claimed.Contains(NodeGuardKey2976(encounter, 0))
                && !Prefs.claimed.Contains(NodeGuardKey2976(encounter, 1)),
                "C2976 records the defeated pack and node 0 guards, not unfought node 1");

            // Without ResumeCheckpoint2976 the recorded claims are not applied, so the pack must
            // spawn again.
            RouteClearActors();
            hero.Position = ObjectivePosition();
            BeginEncounter();
            enemyFrame = -1;
            Check(encounterActive && Enemies().Count > 0,
                "C2976 a plain BeginEncounter without a resume still fields the pack");

            RouteClearActors();
            hero.Position = ObjectivePosition();
            // Resuming before BeginEncounter applies the claims, so the defeated pack and node 0
            // guards stay absent while both nodes remain.
            ResumeCheckpoint2976();
            BeginEncounter();
            enemyFrame = -1;
            Check(encounterActive && Enemies().Count == 0 && nodesTotal >= 2,
                "C2976 a resumed checkpoint does not respawn the pack this run defeated");

            node0 = pickups.Find(p => p != null && p.kind == "node" && p.index == 0);
            node1 = pickups.Find(p => p != null && p.kind == "node" && p.index == 1);
            var pressures = J.Arr(Beat, "node_pressure");
            // With only one pressure entry, node 1 is expected to add no guards.
            int pressure1 = pressures.Count > 1 ? J.I(pressures[1]) : 0;
            Check(node0 != null && UseNode(node0), "C2976 resumed node 0 can still be secured");
            enemyFrame = -1;
            Check(Enemies().Count == 0, "C2976 resumed node 0, whose guards were defeated, mints no guards");
            Check(node1 != null && UseNode(node1), "C2976 resumed node 1 can still be secured");
            enemyFrame = -1;
            Check(Enemies().Count == pressure1,
                "C2976 resumed node 1, never fought, still fields its " + pressure1 + " pressure guards");

            // Undo the recorded claims so later checks do not start from a battle that reads as fought.
            Prefs.claimed.Remove(PackKey2976(encounter));
            Prefs.claimed.Remove(NodeGuardKey2976(encounter, 0));
            Prefs.claimed.Remove(NodeGuardKey2976(encounter, 1));
            RouteClearActors();
            // Step 9 is the last of a mission's ten expansion steps, so this is a district's final
            // checkpoint.
            encounter = beats.FindIndex(row => J.Has(J.Obj(row), "expansion_id") && J.I(J.Obj(row), "mission_step") == 9);
            hero.Position = world.NearestWalkable(ObjectivePosition());
            var beforeClear = hero.Position;
            // The district mission is set to this beat's mission before the encounter is cleared.
            Prefs.districtMission = J.S(Beat, "mission_id");
            ClearEncounter();
            // Clearing the encounter may move the hero by less than 0.01 units at most.
            Check(Vector2.Distance(hero.Position, beforeClear) < 0.01f, "district completion keeps the player at the forward exit");
            Check(!NeedsEntry(Beat), "next authored checkpoint is reached on foot without returning to an old entry");
            Log("MISSION_ROUTE_INTERACTION stage=" + stage + " ordered_nodes=1 live_pressure=1 duplicate_guard=1 no_return_teleport=1");

            // A claimed final beat must resume at its portal, not at the boss.
            int lastBeat = beats.Count - 1;
            RouteClearActors();
            encounter = lastBeat;
            bossDefeated = false;
            // Claims the final beat by key, then resumes; the check expects encounter to move past
            // the last beat with the boss marked defeated and a portal present.
            Prefs.claimed.Add(BeatKey2976(lastBeat));
            ResumeCheckpoint2976();
            Check(encounter == beats.Count && bossDefeated && PortalPickup() != null,
                "C2976 a cleared final beat resumes at its portal, not its boss");
            Prefs.claimed.Remove(BeatKey2976(lastBeat));
            encounter = lastBeat; // put the fixture back the way it found it
            // The boss flag goes back to false along with the encounter, so later checks see the
            // final beat unfought.
            bossDefeated = false;
        }

        IEnumerator RouteThemeCapture(int chapterIndex)
        {
            // Chapter index 1 captures sectors 1, 0 and 2 in that order; every other chapter
            // captures sector 1 only.
            int[] sectors = chapterIndex == 1 ? new[] { 1, 0, 2 } : new[] { 1 };
            foreach (int sector in sectors)
            {
                // The sector's first mission step is its capture checkpoint.
                int checkpoint = beats.FindIndex(row => J.Has(J.Obj(row), "expansion_id")
                    && J.I(J.Obj(row), "mission_step") == sector * 4);
                // Chapter 0, or a sector with no such step, falls back to beat 2, or to the last
                // beat if the chapter is shorter.
                if (chapterIndex == 0 || checkpoint < 0) checkpoint = Mathf.Min(2, beats.Count - 1);
                encounter = checkpoint;
                var beat = Beat;
                hero.Position = world.NearestWalkable(Iso.World(world.zones[J.I(beat, "zone")].at));
                objective = Instruction(encounter);
                // A fixed zoom of 600 is applied for the shot and reset to 0 once every sector has
                // been captured.
                zoomOverride = 600f;
                SnapCamera();
                UpdateCamera(0f);
                world.Reveal(hero.Position);
                world.UpdateFades(hero.Position, 1f);
                hud.Refresh();
                Toast("CHAPTER " + (chapterIndex + 1) + " • " + J.S(chapter, "title"));
                // The short wait lets the refreshed HUD and toast be drawn before the screenshot.
                yield return Seconds(0.2f);
                // Sector 1 gets the plain name, e.g. "mission_theme_chapter_2"; other sectors add
                // a suffix, e.g. "mission_theme_chapter_2_sector_0".
                string name = "mission_theme_chapter_" + (chapterIndex + 1) + (sector == 1 ? "" : "_sector_" + sector);
                yield return Shot(name);
                Log("MISSION_THEME_CAPTURE stage=" + chapterIndex + " sector=" + sector + " checkpoint=" + checkpoint + " image=" + name + " fixture_only=1");
            }
            zoomOverride = 0f;
        }
    }
}
