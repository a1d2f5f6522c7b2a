/*
 * Runs the campaign layer of a chapter: it builds the world from a per-stage seed, steps through
 * the chapter's beats one encounter at a time, and reports the objective title, progress text,
 * marker position and route to the HUD. Each frame Encounters starts the current beat near its
 * anchor, ticks waves, hazards and nodes, and clears it; BeginEncounter prepares the spawns and
 * roles that this ticking reads. Claim keys in Prefs.claimed, built from stage, beat index and
 * chapterSeed, record defeated packs, node guards and bosses. ResumeCheckpoint2976 and
 * BeginEncounter use those keys after a reload so a cleared pack is not spawned again. Short-con
 * travel credit is tracked in a set of grid cells that can be saved and loaded.
 */
using System;
using System.Collections.Generic;
using UnityEngine;

namespace SeltaVik
{
public partial class Game : MonoBehaviour
{
    /// <summary>
    /// Each axis is floored to a cell index, clamped to -2048..2047 and shifted to 0..4095, so keys
    /// stay in 0..4096*4096-1 and fit an int. Example: cell indices (3, -1) give x=2051, y=2047,
    /// key 2051*4096+2047 = 8402943.
    /// </summary>
    static int ConCellKey3034(Vector2 at)
    {
        int x = Mathf.Clamp(Mathf.FloorToInt(at.x / ConCellSize3034), -2048, 2047) + 2048;
        int y = Mathf.Clamp(Mathf.FloorToInt(at.y / ConCellSize3034), -2048, 2047) + 2048;
        return x * 4096 + y;
    }

    float ConGroundCredit3034(Vector2 at)
    {
        // Add reports true only for a cell not already in the set, so a full cell of credit is
        // paid the first time a cell is reached and revisiting it pays zero.
        return conCells3034.Add(ConCellKey3034(at)) ? ConCellSize3034 : 0f;
    }

    /// <summary>
    /// Boxes each key into a plain object list for the save data; ConCellsLoad3034 reads it back.
    /// </summary>
    List<object> ConCellsSave3034()
    {
        var saved = new List<object>();
        foreach (int key in conCells3034) saved.Add(key);
        return saved;
    }

    /// <summary>
    /// Clears first, so loading replaces the set. Keys may arrive as int, long or double. Longs and
    /// doubles outside 0..4096*4096-1, doubles with a fraction, and every other type are dropped.
    /// </summary>
    void ConCellsLoad3034(List<object> saved)
    {
        conCells3034.Clear();
        foreach (object item in saved)
        {
            if (item is int) conCells3034.Add((int)item);
            else if (item is long)
            {
                long key = (long)item;
                if (key >= 0L && key < 4096L * 4096L) conCells3034.Add((int)key);
            }
            else if (item is double)
            {
                double key = (double)item;
                if (key >= 0d && key < 4096d * 4096d
                    && key == Math.Truncate(key)) conCells3034.Add((int)key);
            }
        }
    }
    // A pack is Defeated only at zero Enemies after its activation.
    string PackKey2976(int index)
    {
        // Stage, beat index and chapterSeed are all part of the key, so a claim only matches the
        // same beat of the same seeded chapter.
        return "pack2976:" + stage + ":" + index + ":" + chapterSeed;
    }

    string BeatKey2976(int index)
    {
        return "beat2976:" + stage + ":" + index + ":" + chapterSeed;
    }

    string NodeGuardKey2976(int index, int node)
    {
        return "node2976:" + stage + ":" + index + ":" + node + ":" + chapterSeed;
    }

    /// <summary>
    /// Does nothing outside an active beat. Claims the pack and every node guard queued during the
    /// encounter, then empties the queue. It saves only when at least one key was new, so the
    /// repeated per-frame calls from Encounters cost nothing once claimed.
    /// </summary>
    void MarkPackDefeated2976()
    {
        if (!encounterActive || Beat == null) return;
        bool changed = Prefs.claimed.Add(PackKey2976(encounter));
        foreach (int node in nodeGuardsPending2976)
            changed |= Prefs.claimed.Add(NodeGuardKey2976(encounter, node));
        nodeGuardsPending2976.Clear();
        if (changed) SaveLoadout(false);
    }

    /// <summary>
    /// Runs after a reload. If the final beat's claim already exists, it jumps straight to the
    /// post-boss state and drops the portal at the last zone when none is present. Otherwise it
    /// records the current beat so BeginEncounter can tell it is a resumed one.
    /// </summary>
    void ResumeCheckpoint2976()
    {
        resumeBeat2976 = -1;
        if (world == null || beats == null || beats.Count == 0) return;

        if (encounter == beats.Count - 1
            && Prefs.claimed.Contains(BeatKey2976(encounter)))
        {
            encounter = beats.Count;
            bossDefeated = true;
            objective = Instruction(encounter);
            if (PortalPickup() == null)
                Drop(Iso.World(world.zones[world.zones.Count - 1].at),
                     "portal");
            return;
        }

        resumeBeat2976 = encounter < beats.Count ? encounter : -1;
    }

    /// <summary>
    /// Re-grants a boss reward only when every beat is done, the boss is defeated, no encounter is
    /// running, the last beat is a campaign boss whose stage has a defeat scene that is still owed,
    /// and that scene is the pending story. It also requires the scene to be queued successfully.
    /// </summary>
    void ResumeOwedBossDefeat3114()
    {
        if (world == null || beats == null || beats.Count == 0
            || world.zones.Count == 0) return;
        if (encounter != beats.Count || !bossDefeated || encounterActive) return;
        var beat = J.Obj(beats[beats.Count - 1]);
        string story;
        if (!J.B(beat, "campaign_boss", false)
            || !BossDefeatScenes1634.TryGetValue(stage, out story)
            || !BossDefeatSceneOwed1634(story)) return;
        if (Prefs.pendingStory != story) return;
        QueueBossDefeatScene1634(beat);
        if (!BossDefeatScenePending1634) return;

        Vector2 origin = Iso.World(world.zones[world.zones.Count - 1].at);
        // Picks a random angle and a distance between half and all of the given value, so gold
        // lands 85 to 170 units from the final zone.
        Vector2 Scatter(float distance)
        {
            return origin + V.FromAngle(UnityEngine.Random.value * Mathf.PI * 2f)
                * UnityEngine.Random.Range(distance * 0.5f, distance);
        }

        for (int coin = 0; coin < 10; coin++)
            Drop(Scatter(170f), "gold", 0, null, origin);
        Drop(Scatter(120f), "equipment",
             ItemCatalog.RollRarity(false, true, stage, hero.level), null, origin);
        Drop(Scatter(150f), "equipment",
             ItemCatalog.RollRarity(true, false, stage, hero.level), null, origin);
        Drop(Scatter(150f), "equipment",
             ItemCatalog.RollRarity(true, false, stage, hero.level), null, origin);
        Drop(origin + new Vector2(60f, 0f), "chest");
    }

    /// <summary>
    /// Guard keys are claimed in MarkPackDefeated2976 from nodeGuardsPending2976.
    /// </summary>
    bool NodeGuardsDue2976(int node)
    {
        // The fresh start owns its initial guard. The first cycle in a reloaded
        // beat spawns the intact remainder; a freshly rebuilt node count must
        // not add a second copy to that same surviving set.
        return !beatResumed2976
            || !Prefs.claimed.Contains(NodeGuardKey2976(encounter, node));
    }

    /// <summary>
    /// Returns null once encounter reaches beats.Count; callers treat that as "all beats done".
    /// </summary>
    Dictionary<string,object> Beat { get {
        return encounter < beats.Count ? J.Obj(beats[encounter]) : null; } }
    float Density { get { return J.F(chapter, "reward_density", 1f); } }

    /// <summary>
    /// Seeds are stored per stage under the stage's string. An int is used as is. A double is
    /// converted only if it lies in 1..int.MaxValue. Anything else, or a value of zero or less,
    /// makes a new seed that is stored and saved at once, so a stage keeps its layout across
    /// sessions.
    /// </summary>
    public int SeedFor(int s)
    {
        string key = s.ToString();
        object saved;
        if (Prefs.seeds.TryGetValue(key, out saved))
        {
            int value = saved is int
                ? (int)saved
                : saved is double && (double)saved > 0
                    && (double)saved <= int.MaxValue
                    ? Convert.ToInt32((double)saved)
                    : 0;
            if (value > 0) return value;
        }
        int generated = CampaignGen.NewSeed();
        Prefs.seeds[key] = generated;
        Prefs.Save();
        return generated;
    }

    /// <summary>
    /// Checks that the route data for the hero can be composed before a run. Farming and Inferno
    /// check the replay schema, and other runs check the carried forward context unless the endgame
    /// preview is active. Only InvalidOperationException is turned into a toast and false; any
    /// other exception propagates.
    /// </summary>
    bool ReplayRouteReady003(string heroKind, bool farming)
    {
        try
        {
            if (farming || CampaignProgression.IsInferno(heroKind))
                CampaignProgression.ReplayRouteSchema(heroKind, farming);
            else if (!EndgamePreview.Active)
            {
                int schema = CampaignProgression.OriginalRouteSchema017(
                    heroKind);
                CampaignForwardCarry024.ValidateContext024(
                    J.Obj(CampaignProgression.Record(heroKind), "normal"),
                    heroKind, schema);
            }
            return true;
        }
        catch (InvalidOperationException exception)
        {
            Toast(exception.Message);
            return false;
        }
    }

    // One designed path for campaign, boss, and Inferno-fresh districts.
    void BuildCampaignWorld(int replayRouteSchema = 1,
        int originalRouteSchema017 = 1)
    {
        // The seed is fixed before composing, so both composers build the same chapter for the
        // same stage and seed.
        chapterSeed = SeedFor(stage);
        chapter = ReplayRemixActive
            ? ReplayCampaignRemix.Compose(stage, chapterSeed,
                CampaignProgression.IsInferno(chosen), FarmingActive, chosen,
                replayRouteSchema)
            : CampaignForwardRoute017.Compose(stage, chapterSeed,
                originalRouteSchema017);
        if (AlternateTimeline.Active(chosen))
        {
            AlternateTimeline.Apply(chapter, stage);
            // Remix beats lose their radio line, which stops BeginEncounter from sending it
            // because it skips empty lines.
            if (ReplayRemixActive)
                foreach (object node in J.Arr(chapter, "beats"))
                    J.Obj(node)["line"] = "";
        }
        // Read after the timeline edits so the beats reflect them.
        beats = J.Arr(chapter, "beats");

        var wg = new GameObject("World");
        wg.transform.SetParent(levelRoot, false);
        world = wg.AddComponent<World>();
        // Stages 0 and 1 use the venue layout, with an annex added only on stage 1. Every later
        // stage builds a district from the chapter.
        if (stage < 2)
        {
            world.BuildVenue(stage == 1, chapterSeed);
            if (stage != 0)
                world.AddAnnex(chapter);
        }
        else
            world.BuildDistrict(chapter, stage);
        world.DecorateAnnex(chapter);

        // The narrative file is loaded once and kept for later chapters.
        story = story ?? Json.Load("narrative/boss_story70");
    }

    /// <summary>
    /// Resets per-chapter encounter, node and short-con state. The hero's starting cell is
    /// pre-claimed, so standing at the start earns no travel credit.
    /// </summary>
    void SetupCampaignExtras()
    {
        nodesDone.Clear(); nodesTotal = 0; sideActive = "";
        conTravel = conBeatTime = 0; conSpawns = 0;
        conCells3034.Clear();
        if (hero != null) conCells3034.Add(ConCellKey3034(hero.Position));
        resumeBeat2976 = -1;
        conLastPosition = hero != null ? hero.Position : Vector2.zero;

        var annexBonus = J.Arr(chapter, "annex_bonus");
        if (world.annexFirstZone >= 0)
        {
            // Plain optional cache key.
            foreach (object node in annexBonus)
            {
                var item = J.Obj(node);
                // The claim key is stage plus mission id, so a collected cache stays gone for that
                // stage. A cache whose room offset points past the last zone is skipped.
                string key = stage + ":bonus:" + J.I(item, "mission", 0);
                if (Prefs.claimed.Contains(key)) continue;
                int zone = world.annexFirstZone + J.I(item, "room", 0);
                if (zone >= world.zones.Count) continue;
                var p = Pickup.Create(this, actorsRoot, world.NearestWalkable(
                    Iso.World(world.zones[zone].at), 0f), "bonus", 0, null, null);
                p.title = "OPTIONAL / " + J.S(item, "name", "").ToUpperInvariant();
                p.key = key; p.mode = J.S(item, "mode", "");
                pickups.Add(p);
            }
        }
    }

    /// <summary>
    /// Has a side effect: forward-flow and comic69 beats write their mission id to
    /// Prefs.districtMission and never need a lift. Other expansion beats need one until that
    /// stored id matches theirs.
    /// </summary>
    bool NeedsEntry(Dictionary<string,object> beat)
    {
        if (beat == null || !J.Has(beat, "expansion_id")) return false;
        if (J.B(beat, "forward_flow", false))
        {
            // One carried, already-generated chain. Do not ask the hero to enter a
            // service lift here.
            Prefs.districtMission = J.S(beat, "mission_id", "");
            return false;
        }
        if (J.B(beat, "comic69", false)) { Prefs.districtMission = J.S(beat, "mission_id", ""); return false; }
        return Prefs.districtMission != J.S(beat, "mission_id", "");
    }

    Pickup Lift()
    {
        // Returns the first lift in pickups, or null; EnsureLift keeps at most one.
        foreach (var pickup in pickups) if (pickup != null && pickup.kind == "lift") return pickup;
        return null;
    }

    /// <summary>
    /// Starts one cell diagonally off the entry zone and tries 96 spiral probes of radius
    /// sqrt(i)*38, about 370 units at most. It takes the first probe that is in clear sight and has
    /// no unopened pickup within 140 units. Probe 0 is the candidate itself, and if every probe
    /// fails the lift goes on the unmoved candidate.
    /// </summary>
    void EnsureLift(Dictionary<string,object> beat)
    {
        if (Lift() != null) return;
        int zone = Mathf.Clamp(J.I(beat, "entry_zone", 0), 0, world.zones.Count - 1);
        Vector2 candidate = world.NearestWalkable(Iso.World(world.zones[zone].at + new Vector2(1f, 1f)), 0f);
        for (int i = 0; i < 96; i++)
        {
            Vector2 probe = world.NearestWalkable(candidate + V.FromAngle(i * 2.39996f) * Mathf.Sqrt(i) * 38f, 0f);
            if (!world.ClearSight(candidate, probe)) continue;
            bool occupied = false;
            foreach (var pickup in pickups) if (pickup != null && !pickup.opened && Vector2.Distance(pickup.Position, probe) < 140f) { occupied = true; break; }
            if (!occupied) { candidate = probe; break; }
        }

        var lift = Pickup.Create(this, actorsRoot, candidate, "lift");
        lift.title = J.B(beat, "comic69", false)
            ? "EAST EXHIBITION WING"
            : "SERVICE LIFT / " + J.S(beat, "mission_name", "").ToUpperInvariant();
        pickups.Add(lift);
        objective = J.B(beat, "comic69", false) ? "Enter the east exhibition wing"
            : "Enter the service lift / " + J.S(beat, "mission_name", "");
    }

    /// <summary>
    /// Marks the district open and puts the hero and companion 150 units left of the beat's zone.
    /// It then removes and destroys the lift before setting the brief and objective.
    /// </summary>
    public void EnterDistrict(Pickup lift)
    {
        var beat = Beat;
        if (beat == null) return;
        Prefs.districtMission = J.S(beat, "mission_id", "");
        hero.Position = world.NearestWalkable(Iso.World(world.zones[J.I(beat, "zone", 0)].at) + new Vector2(-150f, 0f), 0f);
        companion?.Teleport(hero.Position);
        SnapCamera();
        lift.opened = true;
        pickups.Remove(lift);
        Destroy(lift.gameObject);
        sound.Play("portal");
        if (!J.B(beat, "comic69", false)) Comms("eli", J.S(beat, "brief", "Clear the district and keep the route open."), 0f);
        objective = J.S(beat, "instruction", "");
        Toast(J.S(beat, "mission_name", "").ToUpperInvariant() + " • " + objective);
        // Save only after the district genuinely opens. Saving in NeedsEntry would
        // mark every generic replacement as open while the hero is still in Carrow.
        SaveLoadout(true);
    }

    /// <summary>
    /// Checked in priority order: special modes, haven, an active cache, a finale boss tier, then
    /// the current beat.
    /// </summary>
    public string ObjectiveTitle()
    {
        if (deadnet != null) return DeadnetTitle();
        if (slam != null) return "Server Slam  •  Round " + slam.round;
        if (sideOp != null) return SideOpTitle();
        if (InHaven) return HavenTitle;
        if (!string.IsNullOrEmpty(sideActive)) return "Optional Cache";
        if (boss != null && boss.IsFinale && !boss.dead
            && boss.finaleTier > 0)
            return boss.FinaleHeader022;
        var beat = Beat;
        // With no beat left, the title depends on whether the boss has fallen.
        if (beat == null) return bossDefeated ? "The Way Is Open" : "Defeat " + (AlternateTimeline.Active(chosen) ? AlternateTimeline.BossName(stage) : GameData.BossNames[stage]);
        // Expansion steps are stored from zero, so step 0 of 3 shows as "1/3".
        if (J.Has(beat, "expansion_id") && !J.B(beat, "comic69", false)) return J.S(beat, "mission_name", "") + "  " + (J.I(beat, "mission_step", 0) + 1) + "/" + J.I(beat, "mission_steps", 0);
        return J.S(beat, "name", "Objective");
    }

    /// <summary>
    /// Encounter is capped at the beat count so a finished chapter shows "n / n". The wave and node
    /// parts appear only during an active encounter.
    /// </summary>
    public string ProgressText()
    {
        if (deadnet != null) return DeadnetProgress();
        if (slam != null) return slam.kills + " kills  •  " + slam.lives + " lives";
        if (sideOp != null) return SideOpProgress();
        if (InHaven) return LookoutPractice ? LookoutPracticeProgress() : "Safe district";
        int total = beats.Count;
        string waves = encounterActive && wavesLeft > 0 ? "  •  " + wavesLeft + " wave" + (wavesLeft > 1 ? "s" : "") + " incoming" : "";
        string secured = encounterActive && nodesTotal > 0 ? "  •  " + nodesDone.Count + "/" + nodesTotal + " secured" : "";
        return (Mathf.Min(encounter, total) + " / " + total + " objectives") + waves + secured;
    }

    /// <summary>
    /// Gives the marker position in priority order; the last fallback after all beats is the final
    /// zone, where the portal is dropped.
    /// </summary>
    public Vector2 ObjectivePosition()
    {
        if (world == null) return Vector2.zero;
        if (deadnet != null) return DeadnetPosition();
        if (slam != null) return SlamPosition();
        if (sideOp != null) return SideOpPosition();
        if (InHaven) return Iso.World(HavenSite == "arlington" ? new Vector2(35f, 59f) : new Vector2(52f, 20f));
        if (world.RealmActive022 && boss != null && boss.IsFinale
            && !boss.dead)
            return boss.Position;
        var beat = Beat;
        if (beat != null)
        {
            // NeedsEntry may write Prefs.districtMission here too. The marker shows the lift once
            // it exists, or the clamped entry zone until then.
            if (NeedsEntry(beat)) { var lift = Lift(); int zone = Mathf.Clamp(J.I(beat, "entry_zone", 0), 0, world.zones.Count - 1); return lift != null ? lift.Position : Iso.World(world.zones[zone].at); }
            if (encounterActive && nodesTotal > 0)
            {
                // Dungeon activation waves must not show the next node while they are alive.
                // A node appears only after its Enemies group is defeated.
                if (Enemies().Count == 0
                    || J.B(beat, "mobile_objective", false))
                {
                Pickup next = null; float best = float.MaxValue;
                foreach (var p in pickups)
                {
                    if (p == null || p.kind!="node" || p.opened || hero == null) continue;
                    // In routing and forward-flow beats only the node whose index equals the
                    // number done may be shown, so nodes go in order. Otherwise the nearest
                    // unopened node wins.
                    if ((role == "routing" || J.B(beat, "forward_flow", false)) && p.index != nodesDone.Count) continue;
                    if (Vector2.Distance(p.Position, hero.Position) < best) { best = Vector2.Distance(p.Position, hero.Position); next = p; }
                }
                if (next != null) return next.Position;
                }
            }
            int z=Mathf.Clamp(J.I(beat,"zone",0),0,world.zones.Count-1);
            // A route_cell, when present, overrides the zone centre.
            if (J.Has(beat, "route_cell")) return world.NearestWalkable(Iso.World(J.V2(J.Get(beat, "route_cell"))), 0f);
            return Iso.World(world.zones[z].at);
        }
        return Iso.World(world.zones[world.zones.Count-1].at);
    }

    /// <summary>
    /// Outside forward-flow chapters, and in special modes, this is a plain route. Otherwise travel
    /// is limited to zone 0 and the zones of finished beats, with the current beat's zone as the
    /// frontier.
    /// </summary>
    public List<Vector2> ForwardObjectiveRoute(Vector2 from, Vector2 to)
    {
        if (world == null) return new List<Vector2>();
        if (deadnet != null || slam != null || sideOp != null || InHaven || !J.B(chapter, "forward_flow", false))
            return world.FindRoute(from, to);

        var allowed = new List<int> { 0 };
        for (int i = 0; i < Mathf.Min(encounter, beats.Count); i++)
        {
            int z = J.I(J.Obj(beats[i]), "zone", 0);
            if (!allowed.Contains(z)) allowed.Add(z);
        }
        int frontier = Beat == null ? world.zones.Count - 1 : J.I(Beat, "zone", 0);
        int entrance = encounter > 0 ? J.I(J.Obj(beats[Mathf.Min(encounter, beats.Count) - 1]), "zone", 0) : -1;
        int home = frontier;
        // The starting area is the previous beat's zone if the hero is in it, otherwise the first
        // allowed zone holding them, and by default the frontier.
        if (world.InForwardArea(entrance, from)) home = entrance;
        else foreach (int z in allowed) if (world.InForwardArea(z, from)) { home = z; break; }
        List<Vector2> route = world.FindForwardRoute(from, to, allowed, home, frontier);
        // When no route is found and the hero is neither on a connector nor in the frontier, it
        // retries without the home zone, starting from the entrance.
        if (route.Count == 0 && encounter > 0 && !world.OnForwardConnector(from) && !world.InForwardArea(frontier, from))
        {
            var returnUsing = new List<int>(allowed);
            returnUsing.Remove(home);
            route = world.FindForwardRoute(from, to, returnUsing, entrance, frontier);
        }
        // The first waypoint of the route is dropped.
        if (route.Count > 0) route.RemoveAt(0);
        return route;
    }

    void Encounters(float dt)
    {
        if (deadnet != null) { TickDeadnet(dt); return; }
        if (slam != null) { TickSlam(dt); return; }
        if (sideOp != null) { TickSideOp(dt); return; }
        if (InHaven)
        {
            return;
        }

        // A story sequence may take the whole frame.
        if (TickOriginalStory017()) return;

        TickConTraversal(dt);

        // A cache is complete once its room has no enemies left. It is claimed, and the hero gains
        // 250+60*stage XP (430 at stage 3) plus an equipment drop.
        if (!string.IsNullOrEmpty(sideActive) && Enemies().Count == 0)
        {
            Prefs.claimed.Add(sideActive); sideActive = "";
            hero.GainXp(250 + stage * 60);
            Drop(hero.Position + new Vector2(45f, 0f), "equipment", stage < 2 ? 2 : 3);
            Comms("eli", "Cache secured. That warden was guarding more than supplies.", 0f);
            objective = Instruction(encounter);
            SaveLoadout(true);
        }
        var beat = Beat;
        if (beat == null) return;
        Vector2 objectivePos = ObjectivePosition();

        if (!encounterActive)
        {
            if (NeedsEntry(beat)) { EnsureLift(beat); return; }
            if (!string.IsNullOrEmpty(sideActive)) return; // locked while the optional room is hot.
            // An encounter starts when the hero is within 310 units of the anchor with clear
            // sight, unless the military-net gate holds it.
            if (Vector2.Distance(hero.Position, objectivePos) < 310f && world.ClearSight(hero.Position, objectivePos)
                && !MilitaryNetGate2400(beat))
                BeginEncounter();
            return;
        }

        if (role == "traverse")
        {
            conBeatTime += dt;
            // The 0.2 s grace lets spawns register before an empty enemy list counts as a defeated
            // pack.
            if (conBeatTime >= 0.2f && Enemies().Count == 0) MarkPackDefeated2976();
            // In the second comic sector the clear waits while enemies remain
            // near the anchor; it fires there once they are defeated.
            if (J.Has(beat, "comic_sector") && J.I(beat, "comic_sector", 0) == 2)
                foreach (var foe in Enemies())
                    if (Vector2.Distance(foe.Position, objectivePos) < 520f)
                        return;
            // A traverse beat clears only when the hero reaches within 150 units of the anchor and
            // the comic gate allows it.
            if (conBeatTime >= 0.2f
                && Vector2.Distance(hero.Position, objectivePos) < 150f
                && world.ClearSight(hero.Position, objectivePos)
                && ComicReady(beat, dt)) ClearEncounter();
            return;
        }

        if (role == "advance")
        {
            conBeatTime += dt;
            if (conBeatTime >= 0.2f && Enemies().Count == 0) MarkPackDefeated2976();
            // Unlike traverse, an advance beat needs every enemy dead and the hero within 100
            // units.
            if (conBeatTime >= 0.2f && Enemies().Count == 0 && Vector2.Distance(hero.Position, objectivePos) < 100f && world.ClearSight(hero.Position, objectivePos))
                ClearEncounter();
            return;
        }

        // Hazards fire every 4.5 s, with the first after 3.5 s (set in BeginEncounter). Damage
        // grows per stage: a hazard at stage 4 deals 18+8 = 26.
        hazardClock -= dt;
        if (hazardClock <= 0f)
        {
            hazardClock = 4.5f;
            if (role == "hazard") Zone(hero.Position, 72f, 18 + stage * 2, 1.2f, 0.35f, true, "rift");
            if (role == "sabotage" && nodesDone.Count < nodesTotal) Zone(hero.Position, 65f, 12 + stage * 2, 1.3f, 0.25f, true, "rift");
            if (role == "champion") { foreach (var f in Enemies()) if (f.elite) { Zone(hero.Position, 80f, 15 + stage * 3, 1.4f, 0.25f, true, "nova"); break; } }
        }

        // While enemies live the delay is reset, so each new wave comes 1.2 s after the last kill.
        if (Enemies().Count > 0) { waveDelay = 1.2f; return; }
        if (wavesLeft > 0)
        {
            waveDelay -= dt;
            if (waveDelay <= 0f)
            {
                // Example with waves=3: BeginEncounter spawns wave 0 and leaves wavesLeft=2. Here
                // wave 1 spawns, wavesLeft becomes 1, and the toast reads "Wave 2 of 3".
                int total = Mathf.Max(1, J.I(beat,"waves",1));
                SpawnWave(beat, total - wavesLeft);
                wavesLeft--;
                Toast("REINFORCEMENTS • Wave " + (total - wavesLeft) + " of " + total);
            }
            return;
        }

        // Reached only with no enemies and no waves left, so the pack counts as defeated.
        MarkPackDefeated2976();
        if (nodesTotal > 0 && nodesDone.Count < nodesTotal) return;
        // Mission roles without an expansion spawn one confirm pickup, and the beat waits here
        // until missionDone is true.
        if (MissionRoles.Contains(role) && !J.Has(beat, "expansion_id") && !missionDone)
        {
            if (!missionPending)
            {
                missionPending = true;
                string done = J.S(beat, "instruction", "Secure the area");
                var pickup = Pickup.Create(this, actorsRoot, world.NearestWalkable(objectivePos, 0f), "mission");
                pickup.title = done.ToUpperInvariant();
                pickups.Add(pickup);
                objective = done + " • F / LB";
                Toast("AREA SECURE • " + done);
            }
            return;
        }
        if (!ComicReady(beat, dt)) return;
        ClearEncounter();
    }

    // Short-con spawns follow travel, not clock time.
    void TickConTraversal(float dt)
    {
        // Runs only on stage 0 in short-con chapters while a beat remains, the hero is alive and
        // no boss is alive.
        if (stage != 0 || !J.B(chapter, "short_con", false) || hero == null
            || hero.dead || encounter >= beats.Count
            || (boss != null && !boss.dead)) return;
        // Only the hero's own ground track counts; a jump of a cell or more
        // adds no travel.
        float steps = Vector2.Distance(hero.Position, conLastPosition);
        conLastPosition = hero.Position;
        // Only steps shorter than a cell earn credit, and only when they enter a new cell.
        if (steps < ConCellSize3034)
            conTravel += ConGroundCredit3034(hero.Position);
        // Spawns at most 38 times per chapter and never while 7 or more enemies are alive.
        if (conTravel < 240f || conSpawns >= 38 || Enemies().Count >= 7) return;

        Vector2 toward = (ObjectivePosition() - hero.Position).normalized;
        Vector2 side = V.Orthogonal(toward) * (conSpawns % 2 == 0 ? 110 : -110);
        // The spawn point is 290 units ahead toward the objective and 110 units to alternating
        // sides.
        Vector2 p = world.NearestWalkable(hero.Position + toward * 290f + side, 0f);
        // A rejected point keeps the credit, so the next frame tries again.
        if (Vector2.Distance(p, hero.Position) < 150f || !world.ClearSight(hero.Position, p)) return;

        conTravel = 0;
        var roster = J.Strings(J.Get(chapter, "roster"));
        // The roster index is rotated by the seed; Abs keeps a negative seed remainder from giving
        // a negative index.
        var f = SpawnEnemy(roster[(conSpawns + Mathf.Abs(chapterSeed % roster.Count)) % roster.Count], p, false);
        f.maxHp = Mathf.Clamp(f.maxHp, 350f, 450f); f.hp = f.maxHp; conSpawns++;
    }

    void BeginEncounter()
    {
        var beat = Beat;
        encounterActive = true;
        // encounter still points at this beat.
        beatResumed2976 = resumeBeat2976 == encounter;
        resumeBeat2976 = -1;
        role = J.S(beat, "role", "clear");
        // At least one wave; wave 0 is spawned here, so only the rest stay queued.
        int total = Mathf.Max(1, J.I(beat, "waves", 1));
        wavesLeft = total - 1;
        waveDelay = 1.2f; hazardClock = 3.5f;
        missionPending = missionDone = false;
        nodesDone.Clear(); nodesTotal = 0;
        conBeatTime = 0;
        nodeGuardsPending2976.Clear();

        // A defeated pack is already Claimed.
        packResumed2976 = beatResumed2976 && Prefs.claimed.Contains(PackKey2976(encounter));
        if (packResumed2976) wavesLeft = 0;

        // Traverse beats and resumed packs get no wave spawn.
        if (role != "traverse" && !packResumed2976) SpawnWave(beat, 0);
        // nodesTotal is already zero, so the anchor is the beat's zone or route cell, not a node.
        Vector2 anchor = ObjectivePosition();

        // Comic sector 0 adds four guards at 160 units in the four axis directions, with health
        // clamped to 550–650.
        if (role == "traverse" && !packResumed2976 && J.Has(beat, "comic_sector")
            && J.I(beat, "comic_sector", 0) == 0)
        {
            var roster = J.Strings(J.Get(chapter, "roster"));
            for (int i = 0; i < 4; i++)
            {
                Vector2 direction = V.FromAngle(i * Mathf.PI * 2f / 4f);
                Vector2 p = world.NearestWalkable(anchor + direction * 160f, 0f);
                var f = SpawnEnemy(roster[(i + J.I(beat, "comic_district", 0)) % roster.Count], p, false);
                f.maxHp = Mathf.Clamp(f.maxHp, 550f, 650f);
                f.hp = f.maxHp;
            }
        }
        int z = Mathf.Clamp(J.I(beat, "zone", 0), 0, world.zones.Count - 1);
        Vector2 zone = world.zones[z].at;

        if (role == "relay" && !packResumed2976)
        {
            var relay = SpawnEnemy("signal_relay", anchor + new Vector2(0f, 100f), false);
            relay.displayName = "GATEWAY RELAY";
            Toast("RELAY DETECTED • Destroy it to cut off reinforcements");
        }
        // Three relays spread 120 degrees apart at 175 units from the anchor.
        if (role == "isolation" || role == "breach")
        {
            if (!packResumed2976)
            {
                for (int i = 0; i < 3; i++)
                {
                    var relay = SpawnEnemy("signal_relay", anchor + V.FromAngle(i * Mathf.PI * 2f / 3f) * 175f, false);
                    relay.displayName = (role == "breach" ? "ISOLATION ANCHOR / " : "UPLINK RELAY / ") + (i + 1);
                }
                Toast(role == "breach" ? "BREACH • Destroy the three isolation anchors" : "ISOLATE THE CITY • Destroy all three uplink relays");
            }
        }
        if (role == "elite" || role == "champion")
        {
            Foe commander = null;
            int minions = 0;
            // Iterates over a copy of the enemy list. The first non-boss, non-relay enemy becomes
            // the commander, and up to three non-fodder enemies after it become minions.
            foreach (var foe in new List<Foe>(Enemies()))
            {
                if (foe.boss || foe.kind == "signal_relay") continue;
                // One genuinely powerful oversized encounter, never a Rare card around a basic
                // red bar: archetype 2, three affixes, and an unmistakable four-row banner.
                if (commander == null)
                {
                    commander = foe;
                    foe.MakeElite(2, Foe.RollAffixes(AffixCount()), role == "champion" ? J.S(beat,"mission_name","").ToUpperInvariant() + " / FIELD COMMANDER" : Foe.RareName().ToUpperInvariant());
                }
                else if (minions < 3 && !foe.fodder) { foe.MakeElite(3, null, foe.displayName + " MINION"); minions++; }
            }
        }
        if (NodeRoles.Contains(role))
        {
            // At least one node, defaulting to 3. Listed node_cells are used first, and any extra
            // nodes cycle through three offsets around the zone.
            nodesTotal = Mathf.Max(1, J.I(beat, "interaction_count", 3));
            Vector2[] dirs = { new Vector2(-3f, 2f), new Vector2(3f, 2f), new Vector2(0f, -3f) };
            for (int i = 0; i < nodesTotal; i++)
            {
                var cell = J.Arr(beat, "node_cells");
                Vector2 nodeAt = i < cell.Count ? J.V2(cell[i]) : zone + dirs[i % dirs.Length];
                var p = Pickup.Create(this, actorsRoot, world.NearestWalkable(Iso.World(nodeAt), 0f), "node");
                p.index = i;
                p.title = (role == "routing" ? "CIRCUIT NODE " : "") + J.S(beat, "instruction", "").ToUpperInvariant() + " / " + (i + 1);
                pickups.Add(p);
            }
            objective = J.S(beat, "instruction", "") + " / 0 OF " + nodesTotal;
        }
        else objective = J.S(beat, "instruction", objective);

        string line = J.S(beat, "line", "");
        // The line is sent only when the beat has no record entry.
        if (line.Length > 0 && J.Obj(beat,"record").Count == 0) Comms("eli", line, 0f);
        StoryBegin(beat);
        ArcBegin(beat);

        // A living boss seals the arena and replaces the objective.
        if (boss != null && !boss.dead)
        {
            world.SealArena(true);
            objective = "Defeat " + TitleCase(boss.displayName);
            sound.Play("boss");
            ImpactShake(0.5f);
            Toast(boss.displayName);
        }
        else Toast(J.S(beat, "name", world.zones[z].name) + (packResumed2976
            ? " • Already cleared" : " • Corruption detected"));
    }

}
}
