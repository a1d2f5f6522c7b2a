/*
 * Runs an encounter from spawn to clear. Spawning places each wave's foes in a formation around a
 * route cell or zone, may swap some recruits for bleed variants, may promote a champion pack, and
 * adds weakened fodder around the objective. Clearing grants XP and a carry bonus, moves the
 * encounter counter on, heals, settles district missions and saves. Node and bonus-cache pickups
 * gate on enemies and node order. Story keys become HUD comms lines. The collision diagnostics
 * read world internals through reflection handles and log JSON snapshots and route searches, and a
 * table maps command-line flags to diagnostic handlers.
 */
using System;
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.InputSystem;

namespace SeltaVik
{
    public partial class Game : MonoBehaviour
    {
        /// <summary>
        /// Picks where the index-th of count foes appears. Beats without spawn_room get a plain
        /// ring; beats with one get a formation pattern that is rotated and shrunk until a point
        /// lands on walkable floor inside the room.
        /// </summary>
        Vector2 SpawnPosition(Dictionary<string, object> beat, int index, int count, int wave)
        {
            // A route_cell wins over the zone; the zone index is clamped, so a missing or
            // out-of-range value falls to the first or last zone.
            Vector2 center = J.Has(beat, "route_cell") ? world.NearestWalkable(Iso.World(J.V2(J.Get(beat, "route_cell")))) : Iso.World(world.zones[Mathf.Clamp(J.I(beat, "zone", 0), 0, world.zones.Count - 1)].at);
            // Even ring of radius 115: with count 4, index 1 sits a quarter turn from index 0.
            // Max(1, count) keeps a zero count from dividing by zero.
            if (!J.Has(beat, "spawn_room"))
                return center + V.FromAngle(index * Mathf.PI * 2f / Mathf.Max(1, count)) * 115f;
            var room = J.Obj(beat, "spawn_room");
            // Radius grows 12 per foe and is capped at 280: count 5 gives 180, count 14 would give
            // 288 and is clamped.
            float radius = Mathf.Min(280, 120 + count * 12);
            // Default encircle pattern; wave * 0.65 turns each later wave's ring by 0.65 rad, so
            // successive waves start from different angles.
            Vector2 pattern = V.FromAngle(index * Mathf.PI * 2f / Mathf.Max(1, count) + wave * 0.65f) * radius;
            string formation = J.S(beat, "formation", "encircle");
            // Crossfire puts odd indices on the right and even on the left, in rows 80 apart
            // centred on the group; with count 4, index 0 lands at (-radius, 60) and index 3 at
            // (radius, -20). Wedge and staggered below use the same centring idea, with a 65-wide
            // V and a three-column grid.
            if (formation == "crossfire") pattern = new Vector2((index % 2 != 0 ? 1 : -1) * radius, -(index / 2 - (count - 1) / 4f) * 80f);
            else if (formation == "wedge") pattern = new Vector2((index - (count - 1) * .5f) * 65f, radius - Mathf.Abs(index - (count - 1) * .5f) * 36f);
            else if (formation == "staggered") pattern = new Vector2((index % 3 - 1) * 125, -(index / 3 - (count - 1) / 6f) * 100f);
            // Each retry turns the pattern by a further 2.39996 rad and scales it by 1 -
            // attempt/30. The last of the 24 tries uses about 23% of the original offset, so the
            // search spirals inward toward the center.
            for (int attempt = 0; attempt < 24; attempt++)
            {
                Vector2 p = center + V.Rotated(pattern, attempt * 2.39996f) * (1f - attempt / 30f);
                var cell = Iso.Cell(p);
                if (world.Walkable(p) && CampaignGen.Contains(room, cell.x, cell.y)) return p;
            }
            // If no try lands inside the room, the nearest walkable point to the center is used,
            // which may lie outside the room.
            return world.NearestWalkable(center);
        }

        /// <summary>
        /// May replace an ordinary recruit with a bleed kind. Boss waves, bosses, wardens, relays,
        /// mini-bosses, unknown kinds and kinds with more than 330 hp always stay unchanged.
        /// </summary>
        string BleedRecruit(string kind, bool bossWave)
        {
            if (bossWave || kind == "boss" || kind == "warden" || kind == "signal_relay" || GameData.IsMiniBoss(kind)) return kind;
            // The ContainsKey test must run first, because Profile is only read after the kind is
            // known to exist.
            if (!GameData.Profiles.ContainsKey(kind) || GameData.Profile(kind).hp > 330f) return kind;
            // One roll decides every band below. At stage 0 it gives a 35% chance of bleed_gamer
            // and at stage 1 a 45% chance.
            float roll = UnityEngine.Random.value;
            if (stage < 2) return roll < (stage == 0 ? .35f : .45f) ? "bleed_gamer" : kind;
            // From stage 2: below 0.10 gives bleed_gamer, 0.10 to 0.42 gives the ranged or melee
            // bleed variant, and the remaining 58% keeps the kind.
            if (roll < .10f) return "bleed_gamer";
            if (roll < .42f) return GameData.Profile(kind).ranged ? "bleed_trooper" : "bleed_enforcer";
            return kind;
        }

        /// <summary>
        /// Stage 0 gives 1 affix, stages 1-2 give 2, and stage 3 and above gives 3 because of the
        /// clamp.
        /// </summary>
        int AffixCount() { return Mathf.Clamp(1 + (stage + 1) / 2, 1, 3); }

        /// <summary>
        /// Spawns one wave of a beat, then may upgrade it to a champion pack, then adds fodder
        /// unless the beat is a campaign boss.
        /// </summary>
        void SpawnWave(Dictionary<string, object> beat, int wave)
        {
            var rosters = J.Arr(beat, "wave_rosters");
            // Uses the roster for this wave index; once the wave runs past the authored rosters,
            // every later wave reuses the beat's enemies list.
            List<string> kinds = wave < rosters.Count ? J.Strings(rosters[wave]) : J.Strings(J.Get(beat, "enemies"));
            bool campaignBoss = J.B(beat, "campaign_boss");
            // Campaign-boss beats pass true as bossWave, so none of their recruits are swapped.
            for (int i = 0; i < kinds.Count; i++) kinds[i] = BleedRecruit(kinds[i], campaignBoss);
            // The objective is both the line-of-sight origin and the fallback spawn point.
            Vector2 objective = ObjectivePosition();
            for (int i = 0; i < kinds.Count; i++)
            {
                Vector2 p = SpawnPosition(beat, i, kinds.Count, wave);
                // A spawn that is not walkable or cannot see the objective is moved onto the
                // objective itself.
                if (!world.Walkable(p) || !world.ClearSight(objective, p)) p = objective;
                // The first foe of wave 0 in a campaign-boss beat is spawned as a boss even if its
                // kind is ordinary.
                bool asBoss = kinds[i] == "boss" || kinds[i] == "warden" || (campaignBoss && wave == 0 && i == 0);
                // Only one living boss is kept: while the current boss is alive, new boss
                // candidates spawn as normal foes.
                if (asBoss && boss != null && !boss.dead) asBoss = false;
                Foe foe = SpawnEnemy(kinds[i], p, asBoss);
                if (GameData.IsMiniBoss(foe.kind)) EmitStory(foe.kind + "_intro");
                // Only reinforcement waves get the arrival burst; the opening wave appears without
                // it.
                if (wave > 0) Burst(world.NearestWalkable(p), 70, new Color(1, .4f, .15f), .5f, 2);
            }
            // Champion pack roll: first wave only, at least three foes, no boss present, not an
            // elite or champion beat, and past stage 0 or encounter 8. The chance is 0.18 + 0.03
            // per stage, so stage 2 gives 24%.
            if (!campaignBoss && wave == 0 && kinds.Count >= 3 && boss == null && J.S(beat, "role", "") != "elite" && J.S(beat, "role", "") != "champion" && (stage > 0 || encounter >= 8) && UnityEngine.Random.value < .18f + stage * .03f)
            {
                // All promoted foes share one affix roll, so the toast can list a single set.
                var affixes = Foe.RollAffixes(AffixCount());
                int done = 0;
                // Walks a copy of the enemy list and promotes at most three foes, skipping bosses,
                // existing elites, relays and mini-bosses.
                foreach (var foe in new List<Foe>(Enemies()))
                {
                    if (done >= 3) break;
                    if (foe.boss || foe.elite || foe.kind == "signal_relay" || GameData.IsMiniBoss(foe.kind)) continue;
                    foe.MakeElite(1, affixes, "CHAMPION / " + foe.displayName);
                    done++;
                }
                // The toast appears only if at least one foe was promoted.
                if (done > 0) Toast("CHAMPION PACK  •  " + string.Join(" / ", affixes).ToUpperInvariant());
            }
            // Campaign-boss beats and empty waves get no fodder.
            if (campaignBoss || kinds.Count == 0) return;
            // Fodder draws from this wave's light kinds (known profile, 160 hp or less, not a
            // relay), plus one stage-dependent bleed kind.
            var fodderKinds = kinds.FindAll(k => GameData.Profiles.ContainsKey(k) && GameData.Profile(k).hp <= 160 && k != "signal_relay");
            fodderKinds.Add(stage < 2 ? "bleed_gamer" : (UnityEngine.Random.value < .5f ? "bleed_trooper" : "bleed_enforcer"));
            if (fodderKinds.Count == 0) return;
            // The extra count comes from the wave size and the stage.
            int extras = GameData.CampaignFodderCount(kinds.Count, stage);
            for (int i = 0; i < extras; i++)
            {
                // Fodder goes at a random angle 150 to 260 units from the objective, with the same
                // walkable and sight fallback as the main wave.
                Vector2 p = objective + V.FromAngle(UnityEngine.Random.value * Mathf.PI * 2f) * UnityEngine.Random.Range(150f, 260f);
                if (!world.Walkable(p) || !world.ClearSight(objective, p)) p = objective;
                // Kinds cycle round-robin, so with 3 fodder kinds and 5 extras the pattern is
                // 0,1,2,0,1.
                var foe = SpawnEnemy(fodderKinds[i % fodderKinds.Count], p);
                // Fodder has 70% of normal max hp; hp is set to the reduced max so it does not
                // spawn above its cap.
                foe.maxHp *= .7f; foe.hp = foe.maxHp; foe.fodder = true;
            }
        }

        /// <summary>
        /// Finishes the current beat: rewards, story, counter advance, healing, district-mission
        /// wrap-up, the next objective or the final portal, then a save.
        /// </summary>
        void ClearEncounter()
        {
            var beat = Beat;
            // The carry is read once, added to the beat's XP, and the same value is passed to the
            // consume call at the end.
            int carry = OriginalForwardClearCarry024(beat);
            hero.GainXp(J.I(beat, "xp", 100) + carry);
            encounterActive = false;
            // Clearing the last beat marks its key as claimed.
            if (encounter == beats.Count - 1) Prefs.claimed.Add(BeatKey2976(encounter));
            // Forward-flow beats fire ArcNode for every node not yet secured, so story arcs still
            // see all story_node_count nodes.
            if (J.B(beat, "forward_flow")) for (int i = nodesDone.Count; i < J.I(beat, "story_node_count"); i++) ArcNode(beat, i);
            // Replay remix runs skip arc, story-clear and queued story hooks.
            if (!ReplayRemixActive)
            {
                ArcClear(beat); StoryCleared(beat, encounter);
                QueueOriginalStory017(beat);
            }
            // The counter moves on before saving. The saved index is clamped to the last beat:
            // with 10 beats, clearing the last sets encounter to 10 but saves 9.
            encounter++;
            Prefs.stage = stage;
            Prefs.encounter = Mathf.Min(encounter, beats.Count - 1);
            // Heals 65 hp (capped at maxHp) and sets the resource to 100, except on
            // advance beats and on traverse beats in short_con chapters.
            if (!J.B(chapter, "short_con", false) || J.S(beat, "role", "") != "traverse")
            {
                if (J.S(beat, "role", "") != "advance") { hero.hp = Mathf.Min(hero.maxHp, hero.hp + 65); hero.resource = 100f; }
            }
            // Role and node progress are reset here so the next beat's nodes start from zero.
            role = "";
            nodesTotal = 0; nodesDone.Clear();
            // District missions end on their final step. For comic69 beats this happens only in
            // comic_district 3.
            if (J.Has(beat, "expansion_id") && J.I(beat, "mission_step") == J.I(beat, "mission_steps") - 1 && (!J.B(beat, "comic69", false) || J.I(beat, "comic_district", 0) == 3))
            {
                Prefs.districtMission = ""; string outcome = J.S(beat, "mission_outcome", "");
                if (!J.B(beat, "comic69", false)) Comms("eli", "The district's clear. " + outcome + ". The main route's open.");
                // Outside short_con chapters and forward-flow beats, the hero is moved 90 units
                // right of the entry zone and the companion follows.
                if (!J.B(chapter, "short_con", false) && !J.B(beat, "forward_flow", false)) { hero.Position = world.NearestWalkable(Iso.World(world.zones[J.I(beat, "entry_zone")].at) + new Vector2(90, 0)); companion?.Teleport(hero.Position); }
                SnapCamera();
                Toast("DISTRICT SECURED • " + outcome);
            }
            // While beats remain, the next instruction becomes the objective. The cleared toast is
            // skipped when the next beat needs an entry step first.
            if (encounter < beats.Count) { objective = Instruction(encounter); if (!NeedsEntry(Beat)) Toast("ENCOUNTER CLEARED • " + objective); }
            else
            {
                // After the last beat, a portal drops at the final zone and a chest beside the
                // hero.
                objective = Instruction(encounter);
                Drop(Iso.World(world.zones[world.zones.Count - 1].at), "portal");
                Drop(hero.Position + new Vector2(60, 0), "chest");
                Toast("THE WAY IS OPEN");
            }
            // The carry is consumed only after XP, story and saves-state changes are done.
            ConsumeOriginalForwardClearCarry024(beat, carry);
            SaveLoadout(true);
        }

        /// <summary>
        /// Marks the mission done and no longer pending, then plays the portal sound and burst at
        /// the terminal.
        /// </summary>
        public void CompleteMission(Pickup terminal)
        {
            missionDone = true; missionPending = false;
            sound.Play("portal");
            Burst(terminal.Position + new Vector2(0, 40), 90, new Color(1, .7f, .35f), .6f, 5);
        }

        /// <summary>
        /// Handles securing an objective node and returns whether it was used. Deadnet and side-op
        /// modes take over first. A rejected use returns false with no progress.
        /// </summary>
        public bool UseNode(Pickup node)
        {
            if (deadnet != null) return DeadnetTerminal(node);
            if (sideOp != null) return SideOpNode(node);
            var beat = Beat;
            if (beat == null || !encounterActive) return false;
            // Nodes stay locked while enemies remain, unless the beat has a mobile objective.
            if (Enemies().Count > 0 && !J.B(beat, "mobile_objective", false)) { Toast("Clear the interception team before securing this node"); return false; }
            // Routing and forward-flow beats demand nodes in order: with two secured, only index 2
            // is accepted, and the toast names node 3.
            if (role == "routing" || J.B(beat, "forward_flow")) { if (node.index != nodesDone.Count) { Toast("NEXT CIRCUIT NODE / " + (nodesDone.Count + 1) + " / no charge consumed"); sound.Play("denied"); return false; } }
            // A node index that is already secured returns false and changes nothing.
            if (!nodesDone.Add(node.index)) return false;
            // ArcNode receives the zero-based ordinal of this node within the securing order.
            ArcNode(beat, nodesDone.Count - 1);
            sound.Play("portal");
            Burst(node.Position + new Vector2(0, 40), 80, new Color(.45f, .85f, 1f), .55f, 3);
            if (role == "evidence")
            {
                var record = J.Obj(beat, "record");
                // Evidence nodes show the beat's record title and text when a record exists, or
                // else its line.
                Comms("eli", record.Count > 0 ? J.S(record, "title") + " / " + J.S(record, "text") : J.S(beat, "line", "Original record preserved."));
            }
            // Guard spawns below fire only when NodeGuardsDue2976 allows them for this index; the
            // index is then recorded as pending.
            bool guarded = NodeGuardsDue2976(node.index);
            if ((role == "rescue_path" || role == "intercept") && guarded)
            {
                nodeGuardsPending2976.Add(node.index);
                var kinds = J.Strings(J.Get(chapter, "roster"));
                // Two guards come from the chapter roster, starting at the node index and
                // wrapping: with a roster of 3 and node 2, kinds 2 and 0.
                for (int i = 0; i < 2; i++)
                    SpawnEnemy(kinds[(node.index + i) % kinds.Count], world.NearestWalkable(node.Position + new Vector2(100 + i * 80, 90)));
            }
            var pressure = J.Arr(beat, "node_pressure");
            // node_pressure gives extra guards per node index; missing entries mean none.
            int extra = node.index < pressure.Count ? J.I(pressure[node.index]) : 0;
            if (extra > 0 && guarded)
            {
                nodeGuardsPending2976.Add(node.index);
                var kinds = J.Strings(J.Get(chapter, "roster"));
                for (int i = 0; i < extra; i++)
                {
                    Vector2 p = world.NearestWalkable(node.Position + new Vector2(150, 90 + i * 75));
                    // The roster index also shifts by mission_step, so the same node can draw
                    // different kinds on different steps.
                    SpawnEnemy(kinds[(J.I(beat, "mission_step") + node.index + i) % kinds.Count], p);
                    Burst(p, 55, new Color(1, .4f, .15f), .5f, 2);
                }
            }
            // The objective text shows progress, such as "... / 2 OF 5".
            objective = J.S(beat, "instruction", "") + " / " + nodesDone.Count + " OF " + nodesTotal;
            Toast("SECURED / " + nodesDone.Count + " OF " + nodesTotal);
            SaveLoadout(false);
            return true;
        }

        /// <summary>
        /// Opens an optional cache, but only outside encounters with no enemies nearby. Supply
        /// caches pay out at once; any other mode starts a guard fight.
        /// </summary>
        public bool UseBonus(Pickup cache)
        {
            if (encounterActive || Enemies().Count > 0) { Toast("Clear the nearby encounter first"); return false; }
            if (cache.mode == "supply")
            {
                Prefs.claimed.Add(cache.key);
                // Gold is 120 + 40 per stage (200 at stage 2). Potions rise by two but never above
                // the maximum.
                hero.gold += 120 + stage * 40;
                hero.potions = Mathf.Min(hero.maxPotions, hero.potions + 2);
                Drop(cache.Position + new Vector2(40, 0), "equipment", stage < 2 ? 2 : 3, null, cache.Position);
                Toast("SIDE CACHE SECURED / Gold, gear and two potions");
                SaveLoadout(true);
                return true;
            }
            // The cache key is stored as the active side objective while its guards live.
            sideActive = cache.key;
            objective = "Clear the optional cache guards";
            var kinds = J.Strings(J.Get(chapter, "roster"));
            for (int i = 0; i < 4 + stage; i++)
            {
                // 4 + stage guards are spread evenly on a 190-unit ring, so at stage 1 five guards
                // sit 72 degrees apart. The first is made the elite warden.
                Foe f = SpawnEnemy(kinds[i % kinds.Count], cache.Position + V.FromAngle(i * Mathf.PI * 2 / (4 + stage)) * 190f);
                if (i == 0) f.MakeElite(2, Foe.RollAffixes(AffixCount()), "CACHE WARDEN / " + Foe.RareName().ToUpperInvariant());
            }
            Toast("OPTIONAL CACHE / Defeat the warden and its guards");
            return true;
        }

        /// <summary>
        /// Scales kill XP by Density and keeps the fraction for later kills. With Density 0.4 and
        /// raw 3: 1.2 grants 1 and keeps 0.2, then 1.4 grants 1 and keeps 0.4. Boss kills skip the
        /// scaling.
        /// </summary>
        int KillXp(int raw, bool bossKill)
        {
            if (bossKill) return raw;
            killXpCredit += raw * Density;
            int granted = Mathf.FloorToInt(killXpCredit);
            killXpCredit -= granted;
            return granted;
        }

        void StoryEvent(string key)
        {
            if (story == null) return;
            // Keys absent from the story's events are ignored.
            if (!J.Obj(story, "events").TryGetValue(key, out object value)) return;
            // An event value may be a list of lines or a single line object.
            if (value is List<object> lines) foreach (var line in lines) StoryLine(J.Obj(line));
            else StoryLine(J.Obj(value));
        }

        void StoryLine(Dictionary<string, object> line)
        {
            string who = J.S(line, "who", "eli");
            // The speaker "hero" is replaced by the chosen character.
            if (who == "hero") who = chosen;
            Comms(who, J.S(line, "text", ""), 0f);
        }

        public void Comms(string who, string text, float duration = 0f)
        {
            // Comms are dropped during the endgame preview and for empty text.
            if (EndgamePreview.Active || string.IsNullOrEmpty(text)) return;
            hud.Comms(who, text, duration);
        }

        /// <summary>
        /// Points and cells are written as two-element lists so Json.Write can serialise them.
        /// </summary>
        static object Point030(Vector2 p) { return new List<object> { p.x, p.y }; }
        static object Cell030(Vector2Int p) { return new List<object> { p.x, p.y }; }
        static List<object> Points030(List<Vector2> points) { var result = new List<object>(); foreach (var point in points) result.Add(Point030(point)); return result; }
        /// <summary>
        /// Calls the world's anchor method through a reflection handle. The out parameter comes
        /// back in args[2], so the argument array layout must match that method's signature.
        /// </summary>
        static bool Anchor030(World target, Vector2 point, float radius, bool destination, out Vector2Int anchor)
        {
            if (collisionAnchor030 == null) throw new MissingMethodException("Actual anchor020 method is missing");
            object[] args = { point, radius, default(Vector2Int), destination, null };
            bool found = (bool)collisionAnchor030.Invoke(target, args);
            anchor = (Vector2Int)args[2];
            return found;
        }
        /// <summary>
        /// Runs one search and reports its budget, length, tail cell and whether the last cell
        /// equals the end anchor.
        /// </summary>
        static Dictionary<string, object> Search030(Pathfinder finder, Vector2Int start, Vector2Int end, int budget, bool partial, Func<Vector2Int, Vector2Int, bool> edge)
        {
            var path = finder.Find(start, end, budget, partial, edge);
            var cells = new List<object>();
            foreach (var cell in path) cells.Add(Cell030(cell));
            return new Dictionary<string, object>
            {
                ["budget"] = budget, ["allow_partial"] = partial, ["count"] = path.Count,
                ["reaches_end_anchor"] = path.Count > 0 && path[path.Count - 1] == end,
                ["tail"] = path.Count > 0 ? Cell030(path[path.Count - 1]) : null, ["cells"] = cells
            };
        }
        /// <summary>
        /// Logs the world's grid, props, zones and beats once per world. The long multiply checks
        /// the 200000-cell limit without int overflow.
        /// </summary>
        void CollisionWorldSnapshot030(World target, int chapterIndex)
        {
            if (collisionWorldsReported030.Contains(target)) return;
            if ((long)target.width * target.depth > 200000) throw new InvalidOperationException("030 diagnostic snapshot exceeds its fixed grid limit");
            var rows = new List<object>();
            var floors = new List<object>();
            // Each z row becomes two strings of '1'/'0', one for solid cells and one for floor
            // cells.
            for (int z = 0; z < target.depth; z++)
            {
                var solid = new char[target.width];
                var walkable = new char[target.width];
                for (int x = 0; x < target.width; x++)
                {
                    solid[x] = target.IsSolid(x, z) ? '1' : '0';
                    walkable[x] = target.IsFloor(x, z) ? '1' : '0';
                }
                rows.Add(new string(solid));
                floors.Add(new string(walkable));
            }
            var zones = new List<object>();
            for (int i = 0; i < target.zones.Count; i++) zones.Add(
                new Dictionary<string, object> { ["index"] = i, ["name"] = target.zones[i].name, ["cell"] = Point030(target.zones[i].at), ["world"] = Point030(Iso.World(target.zones[i].at)) });
            if (collisionProps030 == null) throw new MissingFieldException("Actual prop volumes018 are missing");
            var props = new List<object>();
            // Prop volumes are read from a private field through reflection and written as point
            // quads.
            foreach (var quad in (List<List<Vector2>>)collisionProps030.GetValue(target)) props.Add(Points030(quad));
            var beatZones = new List<object>();
            for (int i = 0; i < beats.Count; i++)
            {
                var beat = J.Obj(beats[i]);
                beatZones.Add(new Dictionary<string, object>
                {
                    ["ordinal"] = i, ["zone"] = J.I(beat, "zone", -1), ["role"] = J.S(beat, "role", ""),
                    ["authored_index"] = J.I(beat, "authored_index", -1), ["nodes"] = J.Arr(beat, "nodes"),
                    ["expansion_id"] = J.Get(beat, "expansion_id"), ["optional"] = J.Get(beat, "optional")
                });
            }
            Log("COLLISION_WORLD030 " + Json.Write(new Dictionary<string, object>
            {
                ["scope"] = "actual generated world read-only native fixture snapshot; not a human clear",
                ["stage"] = chapterIndex, ["seed"] = chapterSeed, ["width"] = target.width, ["depth"] = target.depth,
                ["cafe"] = target.cafe, ["district"] = target.district, ["annex_first_zone"] = target.annexFirstZone,
                ["solid_rows"] = rows, ["floor_rows"] = floors, ["prop_volumes_collision_space"] = props,
                ["collision_space_transform"] = "qx=(worldX-2*worldY)*0.707106781; qy=(-worldX-2*worldY)*0.707106781; body radius is circular in this space",
                ["zones"] = zones, ["beat_zone_summary"] = beatZones, ["current_beats"] = Json.Clone(beats), ["original_schema"] = J.I(chapter, "original_schema", 0),
                ["expansion_rooms"] = J.Arr(chapter, "expansion_rooms"), ["annex_links"] = J.Arr(chapter, "annex_links")
            }));
            // The world is recorded only after a successful log, so a throw above leaves it to be
            // tried again.
            collisionWorldsReported030.Add(target);
        }
        /// <summary>
        /// Logs how a route toward a zone ended, plus fresh searches between anchors, following
        /// whichever branch production uses for this world.
        /// </summary>
        void CollisionRouteObservation030(World target, int chapterIndex, int goalIndex, float radius, Vector2 originalStart, Vector2 goal, Vector2 actual, List<Vector2> route, bool waypointsReached)
        {
            CollisionWorldSnapshot030(target, chapterIndex);
            var goalCell = Iso.Cell(goal); var zone = target.zones[goalIndex];
            var search = new Dictionary<string, object> { 
                ["stage"] = chapterIndex, ["seed"] = chapterSeed, ["radius"] = radius, ["zone"] = goalIndex, ["zone_name"] = zone.name,
                ["zone_cell"] = Point030(zone.at), ["zone_world"] = Point030(Iso.World(zone.at)), ["annex_first_zone"] = target.annexFirstZone,
                ["generated_annex_zone"] = target.annexFirstZone >= 0 && goalIndex >= target.annexFirstZone && goalIndex < target.zones.Count - 1,
                ["start"] = Point030(originalStart), ["goal"] = Point030(goal), ["actual_tail"] = Point030(actual),
                ["goal_adjustment_distance"] = Vector2.Distance(goal, Iso.World(zone.at)), ["remaining"] = Vector2.Distance(actual, goal),
                ["waypoints_reached"] = waypointsReached, ["route_count"] = route.Count, ["route"] = Points030(route),
                ["goal_in_bounds"] = target.InBounds(goalCell.x, goalCell.y), ["goal_floor"] = target.IsFloor(goalCell.x, goalCell.y),
                ["goal_solid"] = target.IsSolid(goalCell.x, goalCell.y), ["start_body_clear"] = target.BodyClear(originalStart, radius),
                ["goal_body_clear"] = target.BodyClear(goal, radius), ["tail_body_clear"] = target.BodyClear(actual, radius),
                ["tail_to_goal_body_traverse"] = target.CanTraverse(actual, goal, radius), ["has_precise_props"] = target.HasSolidProps018
            };
            Vector2Int start, end; bool startOk, endOk;
            // Worlds with precise props anchor both ends through the reflected method. Others snap
            // both ends to the nearest walkable cell, which always counts as valid.
            if (target.HasSolidProps018)
            {
                startOk = Anchor030(target, originalStart, radius, false, out start); endOk = Anchor030(target, goal, radius, true, out end);
                search["production_branch"] = "AnchoredPath020_precise_props";
            }
            else
            {
                start = Iso.Cell(target.NearestWalkable(originalStart)); end = Iso.Cell(target.NearestWalkable(goal));
                startOk = endOk = true; search["production_branch"] = "FindRoute_grid_only";
            }
            search["start_anchor_valid"] = startOk; search["end_anchor_valid"] = endOk;
            search["start_anchor"] = startOk ? Cell030(start) : null; search["end_anchor"] = endOk ? Cell030(end) : null;
            if (startOk && endOk)
            {
                if (collisionFinder030 == null || collisionOpen030 == null) throw new MissingFieldException("Actual Pathfinder/open callback is missing");
                var finder = (Pathfinder)collisionFinder030.GetValue(target); var open = (Func<int, int, bool>)collisionOpen030.GetValue(finder);
                if (open == null) throw new InvalidOperationException("Actual Pathfinder open callback is missing");
                // A separate Pathfinder is built over the world's own open callback for these
                // searches.
                var diagnostics = new Pathfinder(target.width, target.depth, open);
                // The edge test applies only with precise props, checking body-radius traversal
                // between cell centres.
                Func<Vector2Int, Vector2Int, bool> edge = target.HasSolidProps018 ? new Func<Vector2Int, Vector2Int, bool>((a, b) => target.CanTraverse(Iso.World(a), Iso.World(b), radius)) : null;
                // Partial and complete searches share the 40000 budget. A third search uses the
                // whole grid as its budget, refused above 200000 cells; the checked multiply
                // throws on overflow.
                search["partial_40000"] = Search030(diagnostics, start, end, 40000, true, edge);
                search["complete_40000"] = Search030(diagnostics, start, end, 40000, false, edge);
                int full = checked(target.width * target.depth);
                search["complete_full_grid"] = full <= 200000 ? Search030(diagnostics, start, end, full, false, edge) : (object)"REFUSED_above_fixed_200000_cell_limit";
            }
            Log("COLLISION_ROUTE030 " + Json.Write(search));
        }
        /// <summary>
        /// Internal wrappers expose companion teleport and camera snap.
        /// </summary>
        internal void TeleportCompanion022(Vector2 near) { if (companion != null) companion.Teleport(near); }
        internal void SnapCamera022() { SnapCamera(); }
        /// <summary>
        /// Pairs each command-line flag with the handler it runs.
        /// </summary>
        Game.DiagnosticRoute[] CreateDiagnosticRoutes()
        {
            return new Game.DiagnosticRoute[]
            {
                new Game.DiagnosticRoute("--ngplus-earned-", NgEarnedRestart019),
                new Game.DiagnosticRoute("--normal-endgame-combat-capture", NormalEndgameBenchmark011),
                new Game.DiagnosticRoute("--ngplus-combat-capture", NgCampaignCombatCapture002),
                new Game.DiagnosticRoute("--premium-ui-test", PremiumUiTests001),
                new Game.DiagnosticRoute("--ngplus-test", InfernoProgressionTests001),
                new Game.DiagnosticRoute("--gear-renderer-test", GearRendererTests004),
                new Game.DiagnosticRoute("--forward-carry-test024", ForwardCarryTests024),
                new Game.DiagnosticRoute("--forward-transaction-test024", ForwardTransactionTests024),
                new Game.DiagnosticRoute("--gear-appearance-test", GearAppearanceTests001),
                new Game.DiagnosticRoute("--animation-motion-test", AnimationMotionTests),
                new Game.DiagnosticRoute("--collision-test", CollisionTest),
                new Game.DiagnosticRoute("--loot-access-test", LootAccessTest),
                new Game.DiagnosticRoute("--item-art-test", ItemArtTest),
                new Game.DiagnosticRoute("--objective-marker-test019", ObjectiveMarkerTests019),
                new Game.DiagnosticRoute("--core-test", CoreSkillTest),
                new Game.DiagnosticRoute("--core-capture", CoreSkillCapture),
                new Game.DiagnosticRoute("--storage-test", StorageUpgradeTests),
                new Game.DiagnosticRoute("--mission-route-test", MissionRouteTest),
                new Game.DiagnosticRoute("--forward-route-test017", ForwardRouteTests017),
                new Game.DiagnosticRoute("--difficulty-xp-test013", DifficultyXpTests013),
                new Game.DiagnosticRoute("--difficulty-test", DifficultyTests),
                new Game.DiagnosticRoute("--loot-map-test", LootMapTests),
                new Game.DiagnosticRoute("--preview-test", PreviewTest),
                new Game.DiagnosticRoute("--hub-guide-test", HubGuideTests),
                new Game.DiagnosticRoute("--deadnet-meter-test", DeadnetMeterTests),
                new Game.DiagnosticRoute("--touch-layout-test", TouchLayoutTests),
                new Game.DiagnosticRoute("--polish-capture", PolishCapture),
                new Game.DiagnosticRoute("--controller-test", ControllerTest),
                new Game.DiagnosticRoute("--sprite-audit", SpriteAudit),
                new Game.DiagnosticRoute("--walk-capture", WalkCapture),
                new Game.DiagnosticRoute("--story-test", StoryTest),
                new Game.DiagnosticRoute("--story-capture", StoryCapture),
                new Game.DiagnosticRoute("--endgame-capture", EndgameCapture),
                new Game.DiagnosticRoute("--endgame-test", EndgameTest),
                new Game.DiagnosticRoute("--hub-test", HubTest),
                new Game.DiagnosticRoute("--hub-capture", HubCapture),
                new Game.DiagnosticRoute("--capture", Capture),
                new Game.DiagnosticRoute("--smoke-test", SmokeTest),
                new Game.DiagnosticRoute("--playtest", StartPlaytest),
                new Game.DiagnosticRoute("--refactor-test", RefactorTests001),
                new Game.DiagnosticRoute("--enemy-motion-test015", EnemyMotionTests015),
                new Game.DiagnosticRoute("--bank-capture-test1496", BankCaptureTests1496),
                new Game.DiagnosticRoute("--finale022-state-test1496", Finale022StateTests1496),
                new Game.DiagnosticRoute("--attack-vfx-capture1496", AttackVfxCapture1496)
            };
        }
    }
}
