/*
 * Turns a generated campaign stage into a shorter replay route for inferno or farming runs.
 * Compose validates the stage and hero, builds the baseline with CampaignGen.Compose and hands it
 * to FromBaseline, which picks the schema-1 or schema-2 rewrite. Both rewrites work on a
 * Json.Clone of the source and keep a subset of its beats. They reset each kept beat's story and
 * wave data and assign a role, instruction, enemy wave and formation. Both require the last kept
 * beat to be the only campaign boss and stamp replay metadata on the level.
 */
using System;
using System.Collections.Generic;
using UnityEngine;
using static SeltaVik.J;

namespace SeltaVik {
    // Representative-cast route suitable for repeated replay.
    public static class ReplayCampaignRemix {
        /// <summary>
        /// Replay titles per stage; Title clamps the stage into range, so an out-of-range value
        /// takes the first or last name.
        /// </summary>
        static readonly string[] Names = { "Comic-Con / Lockdown Circuit", "Sweatbox / Coolant Blackout",
            "Purge Route / Signal Hunt", "Arcade Crown / Broken Bracket",
            "Build Farm / Signing Fault", "Inferno Protocol / Anchor Collapse" };
        /// <summary>
        /// Schema-1 tables where Roles[s][p] and Instructions[s][p] describe the same stop, so both
        /// rows of a stage must keep equal length and order; stage 0 has seven entries, the others
        /// six.
        /// </summary>
        static readonly string[][] Roles = {
            new[] { "relay", "champion", "breach", "routing", "sabotage", "hazard", "advance" },
            new[] { "advance", "routing", "relay", "hazard", "champion", "sabotage" },
            new[] { "advance", "intercept", "relay", "sabotage", "champion", "routing" },
            new[] { "advance", "champion", "breach", "routing", "hazard", "intercept" },
            new[] { "advance", "sabotage", "relay", "champion", "breach", "routing" },
            new[] { "advance", "evidence", "breach", "hazard", "routing", "champion" }
        };
        static readonly string[][] Instructions = {
            new[] { "Cut the badge relay", "Break the corrupted vendor pack", "Destroy Artist Alley's isolation anchors",
                "Reconnect the photo-stage circuit in order", "Disable the tabletop lockdown nodes",
                "Cross the food-court signal storm", "Clear the backstage approach" },
            new[] { "Clear the abandoned queue", "Route the coolant bypass in order", "Cut the broadcast relay",
                "Cross the overheating service lane", "Defeat the ranked interruption team", "Disable the VIP lockdown" },
            new[] { "Open the evacuation lane", "Intercept the moving broadcast team", "Silence the searchlight relay",
                "Disable the street surveillance nodes", "Defeat the checkpoint commander", "Reconnect the shelter circuit in order" },
            new[] { "Open the deserted ticket hall", "Defeat the broken-bracket champions", "Destroy the tournament anchors",
                "Route the score circuit in order", "Cross the neon overload lane", "Intercept the blackout team" },
            new[] { "Open the freight approach", "Disable the signing machines", "Cut the replica relay",
                "Defeat the foundry commander", "Destroy the replacement anchors", "Reconnect the crew escape circuit in order" },
            new[] { "Open the memory breach", "Preserve the anchor records under pressure", "Destroy the false-world anchors",
                "Cross the unstable threshold", "Route the return channel in order", "Defeat the ritual guard" }
        };
        /// <summary>
        /// Roles that become mobile objectives with interaction counts and node pressure, and in
        /// schema 2 also node cells.
        /// </summary>
        static readonly HashSet<string> Nodes = new HashSet<string> {
            "routing", "sabotage", "intercept", "evidence" };
        public static string Title(int stage, bool inferno) {
            return (inferno ? "INFERNO / " : "REPLAY / ") + Names[Mathf.Clamp(stage, 0, Names.Length - 1)];
        }

        /// <summary>
        /// Schema-2 authored stop indices kept per stage, in route order; position i of a row lines
        /// up with V2Roles[stage][i] and V2Copy[stage][i], and the end check in FromBaselineV2
        /// requires the last one to be the campaign boss.
        /// </summary>
        static readonly int[][] V2Authored = {
            new[] { 0, 2, 4, 6, 7 }, new[] { 0, 1, 2, 3, 6, 9 },
            new[] { 0, 2, 6, 10, 11 }, new[] { 0, 3, 5, 8, 10, 11 },
            new[] { 0, 2, 5, 9, 10, 11 }, new[] { 0, 3, 5, 8, 10, 11 }
        };
        static readonly string[][] V2Roles = {
            new[] { "relay", "breach", "routing", "advance", "boss" },
            new[] { "advance", "routing", "relay", "clear", "clear", "boss" },
            new[] { "advance", "champion", "relay", "intercept", "boss" },
            new[] { "advance", "champion", "clear", "routing", "advance", "boss" },
            new[] { "advance", "champion", "sabotage", "clear", "advance", "boss" },
            new[] { "advance", "champion", "relay", "breach", "routing", "boss" }
        };
        static readonly string[][] V2Copy = {
            new[] { "Cut the registration badge relay", "Break Artist Alley's isolation anchors",
                "Reconnect the tabletop circuit in order", "Secure the backstage approach", "" },
            new[] { "Clear the abandoned console queue", "Route the coffee-bar coolant bypass in order",
                "Cut the PC-area broadcast relay", "", "", "" },
            new[] { "Open the evacuation access", "Break the searchlight interception team",
                "Cut the rooftop broadcast relay", "Intercept the quiet-tunnel broadcast team", "" },
            new[] { "Open the deserted ticket hall", "Defeat the fighter-pit champions", "",
                "Reconnect the Crown Concourse score circuit", "Secure the duel approach", "" },
            new[] { "Open the freight entrance", "Defeat the armor-foundry commander",
                "Disable the testing-chamber signing machines", "", "Secure the quarantine bridge", "" },
            new[] { "Open the memory breach", "Defeat the fractured-street guard",
                "Sever the anchor-array relay", "Break the last-uplink isolation anchors",
                "Route the executive return channel", "" }
        };
        /// <summary>
        /// Returns the "at" position of the given zone index for a stage. Stages 0 and 1 read zones
        /// from a fixed environment layout file and ignore source; later stages read the level's
        /// own "rooms" list. An index outside the list throws, so a retained beat must point at a
        /// real zone.
        /// </summary>
        static Vector2 V2Zone(Dictionary<string, object> source, int stage, int zone) {
            List<object> zones = stage < 2
                ? Arr(Json.Load("environments/" + (stage == 0 ? "comic_con" : "gaming_cafe")
                    + "/reference/layout"), "zones")
                : Arr(source, "rooms");
            if (zone < 0 || zone >= zones.Count) {
                throw new ArgumentException("Replay retained an invalid source zone.");
            }
            return V2(Get(Obj(zones[zone]), "at"));
        }

        /// <summary>
        /// Validation here covers the hero for both schemas, although FromBaselineV1 on its own
        /// does not check it.
        /// </summary>
        public static Dictionary<string, object> Compose(int stage, int seed, bool inferno, bool farming,
                                                         string hero, int routeSchema = 1) {
            if (stage < 0 || stage > 5 || !GameData.Classes.ContainsKey(hero)) {
                throw new ArgumentException("Replay chapter/hero is invalid");
            }
            return FromBaseline(CampaignGen.Compose(stage, seed), stage, seed, inferno,
                farming, hero, routeSchema);
        }
        /// <summary>
        /// Dispatches on routeSchema; any value other than 1 or 2 throws instead of falling back to
        /// another layout.
        /// </summary>
        public static Dictionary<string, object> FromBaseline(Dictionary<string, object> source, int stage, int seed,
                                                              bool inferno, bool farming, string hero,
                                                              int routeSchema = 1) {
            if (routeSchema == 1) return FromBaselineV1(source, stage, seed, inferno, farming, hero);
            if (routeSchema == 2) {
                return FromBaselineV2(source, stage, seed, inferno, farming, hero);
            }
            throw new ArgumentException("This replay route version is not supported; its checkpoint was not reinterpreted.");
        }
        static Dictionary<string, object> FromBaselineV1(Dictionary<string, object> source, int stage, int seed,
                                                         bool inferno, bool farming, string hero) {
            // At least one of inferno or farming must be set, because the remix id and wave sizes
            // below only distinguish those two modes.
            if (source == null || stage < 0 || stage > 5 || (!inferno && !farming)) throw new ArgumentException("Replay context is invalid");
            Dictionary<string, object> level = Obj(Json.Clone(source));
            List<object> beats = Arr(level, "beats");
            if (beats.Count == 0) throw new ArgumentException("Replay source has no route");
            List<object> selected = new List<object>();
            // Stage 0 keeps authored stops 0 through 7 in that order, taking the first
            // non-expansion beat for each index and throwing if any is absent.
            if (stage == 0) {
                for (int authored = 0; authored < 8; authored++) {
                    Dictionary<string, object> found = null;
                    foreach (object raw in beats) {
                        Dictionary<string, object> beat = Obj(raw);
                        if (!Has(beat, "expansion_id") && I(beat, "authored_index", -1) == authored) {
                            found = beat; break;
                        }
                    }
                    if (found == null) throw new ArgumentException("Comic-Con is missing authored stop " + authored);
                    selected.Add(found);
                }
            } else {
                // For other stages, expansion beats are grouped by mission_id and the list index
                // of each mission's first and last step is recorded, so only those two survive; a
                // one-step mission is kept once because both indices are equal.
                Dictionary<string, int> firstStep = new Dictionary<string, int>();
                Dictionary<string, int> finalStep = new Dictionary<string, int>();
                for (int i = 0; i < beats.Count; i++) {
                    Dictionary<string, object> beat = Obj(beats[i]);
                    if (Has(beat, "expansion_id")) {
                        string mission = S(beat, "mission_id", "");
                        if (!firstStep.ContainsKey(mission)) firstStep[mission] = i;
                        finalStep[mission] = i;
                    }
                }
                for (int i = 0; i < beats.Count; i++) {
                    Dictionary<string, object> beat = Obj(beats[i]);
                    bool represented;
                    if (Has(beat, "expansion_id")) {
                        string mission = S(beat, "mission_id", "");
                        represented = firstStep[mission] == i || finalStep[mission] == i;
                    } else represented = B(beat, "campaign_boss", false) || Has(beat, "miniboss")
                        || I(beat, "authored_index", -1) % 2 == 0;
                    if (represented) selected.Add(beat);
                }
            }
            // role counts every kept beat, bosses and minibosses included, so it is the beat's
            // position in the new route and drives the remix id, table pattern, enemy rotation and
            // formation.
            int role = 0, bosses = 0;
            foreach (object raw in selected) {
                Dictionary<string, object> beat = Obj(raw);
                int sourceStop = I(beat, "authored_index", -1);
                // The original stop and mission are stored first so the beat's origin stays
                // readable after authored_index and the mission keys are cleared below.
                beat["remix_source_authored_index"] = sourceStop;
                beat["remix_source_mission"] = S(beat, "expansion_id", "");
                beat["remix_id"] = hero + ":" + (inferno ? "inferno" : "farm") + ":" + stage + ":" + role;
                beat["authored_index"] = -1;
                foreach (string removed in new[] {
                    "expansion_id", "mission_id", "mission_step", "mission_steps", "comic69",
                    "comic_sector", "comic_district", "record", "variant", "story_role",
                    "story_node_count", "node_cells"
                }) beat.Remove(removed);
                // Story lines, extra waves and node data are reset so each kept beat starts as a
                // single plain wave; only node roles below refill interaction_count and
                // node_pressure.
                beat["line"] = "";
                beat["forward_flow"] = true;
                beat["waves"] = 1;
                beat["wave_rosters"] = new List<object>();
                beat["node_pressure"] = new List<object>();
                beat["interaction_count"] = 0;
                if (B(beat, "campaign_boss", false)) {
                    bosses++;
                    beat["role"] = "boss"; beat["remix_boss"] = stage;
                    beat["name"] = beat["instruction"] = "Defeat " + GameData.BossNames[stage];
                } else if (Has(beat, "miniboss")) {
                    beat["role"] = "clear";
                    beat["name"] = beat["instruction"] = "Defeat " + GameData.Profile(S(beat, "miniboss", "")).name;
                } else {
                    // Stage 0 uses the position itself as pattern, while other stages wrap it by
                    // the row length; for example stage 2 at position 7 gives 7 % 6 = 1, role
                    // intercept.
                    int pattern = stage == 0 ? role : role % Roles[stage].Length;
                    string r = Roles[stage][pattern];
                    // Outside inferno the first stage 0 beat becomes a clear with its own
                    // instruction, while remix_pattern still records pattern 0.
                    if (!inferno && stage == 0 && role == 0) r = "clear";
                    beat["role"] = r;
                    string instruction = !inferno && stage == 0 && role == 0
                        ? "Clear the registration lockdown" : Instructions[stage][pattern];
                    beat["name"] = beat["instruction"] = instruction;
                    beat["remix_pattern"] = pattern;
                    beat["mobile_objective"] = Nodes.Contains(r);
                    if (Nodes.Contains(r)) {
                        beat["interaction_count"] = inferno ? 3 : 2;
                        beat["node_pressure"] = inferno ? L(2, 2, 2) : L(1, 1);
                    }
                    int combat = inferno ? 5 : 3;
                    if (r == "champion") combat += 1;
                    List<string> roster = Strings(Get(level, "roster"));
                    if (roster.Count == 0) throw new ArgumentException("Replay source roster is empty");
                    List<object> wave = new List<object>();
                    // The seed picks a start in the roster, shifted by position, and members are
                    // taken cyclically. With a roster of 4, seed 10, position 2 and three enemies,
                    // the offset is 2 and the indices are 0, 1 and 2. The uint cast keeps negative
                    // seeds usable: seed -1 gives 4294967295 % 4 = 3.
                    int offset = (int)((uint)seed % (uint)roster.Count);
                    for (int i = 0; i < combat; i++) wave.Add(roster[(offset + role + i) % roster.Count]);
                    beat["enemies"] = wave;
                    beat["formation"] = role % 2 == 0 ? "crossfire" : "wedge";
                }
                role++;
            }
            // Checked after the rewrite: there must be exactly one boss among the kept beats and
            // it must be the last, so a source whose boss is not its final kept beat is rejected.
            if (bosses != 1 || !B(Obj(selected[selected.Count - 1]), "campaign_boss", false)) {
                throw new ArgumentException("Replay must end at exactly one existing campaign boss");
            }
            // Only the selected beats remain; the replay_ keys mark the level as a remix and
            // record the mode, schema, hero and seed it was built from.
            level["beats"] = selected;
            level["title"] = Title(stage, inferno);
            level["replay_remix"] = true;
            level["replay_inferno"] = inferno;
            level["replay_farming"] = farming;
            level["replay_schema"] = 1;
            level["replay_hero"] = hero;
            level["generation_seed"] = seed;
            level["short_con"] = false;
            level["annex_bonus"] = new List<object>();
            return level;
        }
        static Dictionary<string, object> FromBaselineV2(Dictionary<string, object> source, int stage, int seed,
                                                         bool inferno, bool farming, string hero) {
            // Unlike schema 1, the hero is validated here too, and there is no empty-route check
            // because every stop in V2Authored must be found below.
            if (source == null || stage < 0 || stage > 5 || (!inferno && !farming)
                || !GameData.Classes.ContainsKey(hero)) throw new ArgumentException("Replay context is invalid.");
            Dictionary<string, object> level = Obj(Json.Clone(source));
            List<object> beats = Arr(level, "beats");
            List<object> selected = new List<object>();
            // Each listed authored id must match exactly one non-expansion beat; a second match
            // throws, since the id is the beat's identity in schema 2.
            foreach (int id in V2Authored[stage]) {
                Dictionary<string, object> found = null;
                foreach (object raw in beats) {
                    Dictionary<string, object> beat = Obj(raw);
                    if (!Has(beat, "expansion_id") && I(beat, "authored_index", -1) == id) {
                        if (found != null) throw new ArgumentException("Replay source has duplicate authored identities.");
                        found = beat;
                    }
                }
                if (found == null) throw new ArgumentException("Replay source lacks retained authored stop " + id);
                selected.Add(found);
            }
            // Cloned here, before any selected beat is edited, so replay_geometry_beats holds
            // every source beat and not only the kept ones.
            level["replay_geometry_beats"] = Json.Clone(beats);
            List<string> roster = Strings(Get(level, "roster"));
            // Checked once up front because every non-boss stop draws its wave from this roster.
            if (roster.Count == 0) throw new ArgumentException("Replay source roster is empty.");
            int boss = 0;
            for (int i = 0; i < selected.Count; i++) {
                Dictionary<string, object> beat = Obj(selected[i]);
                int sourceStop = V2Authored[stage][i];
                // Stage 0 replaces each kept beat's zone with a fixed zone per position, which
                // V2Zone then resolves against the stage's layout file.
                if (stage == 0) beat["zone"] = new[] { 1, 3, 5, 8, 7 }[i];
                beat["remix_source_authored_index"] = sourceStop;
                beat["remix_source_mission"] = "";
                // Schema-2 ids embed v2 and the source stop, for example angela:farm:3:v2:8 for
                // stage 3's fourth stop, so they differ from schema-1 ids, which end in a
                // position.
                beat["remix_id"] = hero + ":" + (inferno ? "inferno" : "farm")
                    + ":" + stage + ":v2:" + sourceStop;
                beat["authored_index"] = -1;
                foreach (string removed in new[] {
                    "expansion_id", "mission_id", "mission_step", "mission_steps", "comic69",
                    "comic_sector", "comic_district", "record", "variant", "story_role",
                    "story_node_count", "node_cells", "spawn_room"
                }) beat.Remove(removed);
                beat["line"] = "";
                beat["forward_flow"] = true;
                beat["waves"] = 1;
                beat["wave_rosters"] = new List<object>();
                beat["node_pressure"] = new List<object>();
                beat["interaction_count"] = 0;
                // The role comes from V2Roles by position, but the boss, a miniboss and stage 0's
                // first beat outside inferno override it.
                string role = V2Roles[stage][i];
                if (B(beat, "campaign_boss", false)) {
                    boss++; role = "boss"; beat["remix_boss"] = stage;
                    beat["name"] = beat["instruction"] = "Defeat " + GameData.BossNames[stage];
                } else if (Has(beat, "miniboss")) {
                    role = "clear";
                    beat["name"] = beat["instruction"] = "Defeat " + GameData.Profile(S(beat, "miniboss", "")).name;
                } else {
                    if (!inferno && stage == 0 && i == 0) role = "clear";
                    beat["name"] = beat["instruction"] = !inferno && stage == 0 && i == 0
                        ? "Clear the registration lockdown" : V2Copy[stage][i];
                    beat["remix_pattern"] = i;
                    // Waves use the same seed rotation as schema 1 with position i; for example an
                    // inferno champion at i = 1 takes six consecutive roster members starting at
                    // offset + 1.
                    int combat = (inferno ? 5 : 3) + (role == "champion" ? 1 : 0);
                    List<object> wave = new List<object>();
                    int offset = (int)((uint)seed % (uint)roster.Count);
                    for (int k = 0; k < combat; k++) wave.Add(roster[(offset + i + k) % roster.Count]);
                    beat["enemies"] = wave;
                    beat["formation"] = i % 2 == 0 ? "crossfire" : "wedge";
                }
                beat["role"] = role;
                beat["mobile_objective"] = Nodes.Contains(role);
                // Every beat gets route_cell at its zone's "at" position; node roles overwrite it
                // below with their first node cell.
                Vector2 at = V2Zone(level, stage, I(beat, "zone", 0));
                beat["route_cell"] = L(at.x, at.y);
                if (Nodes.Contains(role)) {
                    int count = inferno ? 3 : 2;
                    beat["interaction_count"] = count;
                    beat["node_pressure"] = inferno ? L(2, 2, 2) : L(1, 1);
                    // Node beats read the next kept beat's zone, and the step to it must cover at
                    // least 4 units of |dx| + |dy| or the route is rejected.
                    Vector2 next = V2Zone(level, stage, I(Obj(selected[i + 1]), "zone", 0));
                    float dx = next.x - at.x, dy = next.y - at.y;
                    if (Mathf.Abs(dx) + Mathf.Abs(dy) < 4) throw new ArgumentException("Replay node route lacks a forward departure.");
                    // Nodes lie along the dominant axis of that step, pointing toward the next
                    // beat; a tie goes to the x axis.
                    float sx = Mathf.Abs(dx) >= Mathf.Abs(dy) ? Mathf.Sign(dx) : 0f;
                    float sy = sx == 0f ? Mathf.Sign(dy) : 0f;
                    List<object> cells = new List<object>();
                    for (int k = 0; k < count; k++) {
                        // along spreads count cells evenly from -2 to +2 around the zone: two
                        // cells sit at -2 and 2, three at -2, 0 and 2. For at (10, 5) and next
                        // (20, 7) in inferno, sx is 1 and the cells are (8, 5), (10, 5) and (12,
                        // 5), so route_cell becomes (8, 5).
                        float along = -2f + (4f * k) / (count - 1);
                        cells.Add(L(at.x + sx * along, at.y + sy * along));
                    }
                    beat["node_cells"] = cells;
                    beat["route_cell"] = Json.Clone(cells[0]);
                }
            }
            // Same end rule as schema 1: one boss, and it must be the final kept stop.
            if (boss != 1 || !B(Obj(selected[selected.Count - 1]), "campaign_boss", false)) {
                throw new ArgumentException("Replay must retain exactly one original final campaign boss.");
            }
            level["beats"] = selected;
            level["title"] = Title(stage, inferno);
            level["replay_remix"] = true;
            level["replay_inferno"] = inferno;
            level["replay_farming"] = farming;
            level["replay_schema"] = 2;
            level["replay_hero"] = hero;
            level["generation_seed"] = seed;
            level["short_con"] = false;
            level["annex_bonus"] = new List<object>();
            return level;
        }
        /// <summary>
        /// Wraps its arguments in a new List&lt;object&gt;, boxing numbers so they fit the
        /// JSON-style level data.
        /// </summary>
        static List<object> L(params object[] values) { return new List<object>(values); }
    }
}
