/*
 * Builds the data for one campaign chapter by copying an authored chapter, adding generated
 * mission steps to it, and then placing rooms and links with one seeded random generator. The JSON
 * tables sit in static fields that are filled on first use and shared by all calls. Compose is the
 * entry point. It calls Expand, which inserts the mission beats, reshapes stage 0 with
 * ComicConPacing and FrontloadXp, and spreads the XP again. For stages other than 0, ApplyRoutes
 * then lays out the mission rooms; stage 0 instead pins its beats to the venue layout zones. After
 * that, every generated beat's enemies are reshuffled, and from stage 2 on the mission rooms are
 * merged into the chapter's room list ahead of its last room. The random draws happen in a fixed
 * order, so the same data and seed give the same layout.
 */
using System;
using System.Collections.Generic;
using UnityEngine;

namespace SeltaVik
{
    public static class CampaignGen
    {
        /// <summary>
        /// Each field stays null until its property below first reads it, then keeps that table for
        /// every later call; nothing here reloads it.
        /// </summary>
        static List<object> chapters, missions;
        static Dictionary<string, object> routes, comic, flow, pacing;
        static List<object> Chapters => chapters ?? (chapters = J.Arr(Json.LoadAny("campaign/chapters")));
        /// <summary>
        /// One entry per stage, each a list of mission objects; Expand indexes it by raw stage,
        /// with no clamp.
        /// </summary>
        static List<object> Missions => missions ?? (missions = J.Arr(Json.LoadAny("campaign/mission_chains36")));
        static Dictionary<string, object> Routes => routes ?? (routes = Json.Load("campaign/procedural_routes58"));
        static Dictionary<string, object> Comic => comic ?? (comic = Json.Load("campaign/comic_con69"));
        static Dictionary<string, object> Flow => flow ?? (flow = Json.Load("campaign/mission_flow"));
        static Dictionary<string, object> Pacing => pacing ?? (pacing = Json.Load("campaign/campaign_pacing"));
        public static float ComicWardenHealth { get { return J.F(Comic, "warden_health", 6500f); } }
        /// <summary>
        /// Stage is clamped to 0..5, so any stage above 5 reads the sixth pacing entry and any
        /// negative stage reads the first.
        /// </summary>
        public static Dictionary<string, object> ChapterPacing(int stage)
        { return J.Obj(J.Arr(Pacing, "chapters")[Mathf.Clamp(stage, 0, 5)]); }
        /// <summary>
        /// Multiplies the chapter's ordinary_health_multiplier by this hero's entry in
        /// hero_health_budget, each with 1 passed as the fallback; for example 1.25 and 0.8 give
        /// 1.0.
        /// </summary>
        public static float ChapterHealthScale(int stage, string hero)
        {
            Dictionary<string, object> p = ChapterPacing(stage);
            return J.F(p, "ordinary_health_multiplier", 1f) * J.F(J.Obj(p, "hero_health_budget"), hero, 1f);
        }
        public static float ChapterMinSeconds(int stage) { return J.F(ChapterPacing(stage), "target_min_seconds", 0f); }
        public static float ChapterMaxSeconds(int stage) { return J.F(ChapterPacing(stage), "target_max_seconds", 0f); }
        /// <summary>
        /// Uses the same 0..5 clamp as ChapterPacing.
        /// </summary>
        public static Dictionary<string, object> Source(int stage) { return J.Obj(Chapters[Mathf.Clamp(stage, 0, 5)]); }
        /// <summary>
        /// L packs its arguments into a list, and P uses it to build the two-element [x, y] pairs
        /// stored under "at", "size", "route_cell" and "via".
        /// </summary>
        static List<object> L(params object[] items) { return new List<object>(items); }
        static List<object> P(float x, float y) { return L(x, y); }


        /// <summary>
        /// Returns the index of the last authored zone, which is the count minus one. Expand uses
        /// this value as the first zone number for generated missions. Stages 2 and up count the
        /// chapter's own rooms. Stage 0 reads the comic_con layout, and every other stage below 2
        /// reads the gaming_cafe layout; those two results are cached in venueZones, so each layout
        /// file is loaded once.
        /// </summary>
        public static int BaseZones(int stage)
        {
            if (stage >= 2) return J.Arr(Source(stage), "rooms").Count - 1;
            int value;
            if (venueZones.TryGetValue(stage, out value)) return value;
            string room = stage == 0 ? "comic_con" : "gaming_cafe";
            value = J.Arr(Json.Load("environments/" + room + "/reference/layout"), "zones").Count - 1;
            venueZones[stage] = value;
            return value;
        }

        /// <summary>
        /// Filled only by BaseZones, keyed by stage.
        /// </summary>
        static readonly Dictionary<int, int> venueZones = new Dictionary<int, int>();
        /// <summary>
        /// Beats with one of these roles are given enemies in Expand, as are mobile objectives and
        /// "advance" steps.
        /// </summary>
        static readonly HashSet<string> CombatRoles = new HashSet<string> { "clear", "hazard", "relay", "assault", "breach", "champion" };

        /// <summary>
        /// Works on a Json.Clone of the source chapter and keeps the source for two comparisons
        /// made later: the total XP and the enemy load behind reward_density.
        /// </summary>
        public static Dictionary<string, object> Expand(int stage)
        {
            Dictionary<string, object> source = Source(stage), chapter = (Dictionary<string, object>)Json.Clone(source);
            chapter["forward_flow"] = true;
            // Raises an exception if the mission list has no entry at this stage index.
            List<object> authoredMissions = J.Arr(Missions[stage]);
            int baseZones = BaseZones(stage);
            List<string> roster = J.Strings(J.Get(chapter, "roster"));
            chapter["expansion_rooms"] = new List<object>();
            chapter["expansion_missions"] = authoredMissions;
            List<object> rooms = J.Arr(chapter, "expansion_rooms"), beats = J.Arr(chapter, "beats"), expanded = new List<object>();
            // Authored beats 0, 2, 4 and the second-to-last are each followed by one mission. A
            // beat's position in this list is the mission index 0..3, so at least four authored
            // missions are needed.
            List<int> missionBeat = new List<int> { 0, 2, 4, beats.Count - 2 };
            for (int i = 0; i < beats.Count; i++)
            {
                Dictionary<string, object> beat = J.Obj(Json.Clone(beats[i]));
                beat["authored_index"] = i;
                // Zones baseZones through baseZones+11 are taken by the 4 missions × 3 sectors, so
                // an authored beat in zone baseZones moves to baseZones+12.
                if (J.I(beat, "zone", 0) == baseZones) beat["zone"] = baseZones + 12;
                expanded.Add(beat);
                int missionIndex = missionBeat.IndexOf(i);
                if (missionIndex < 0) continue;
                Dictionary<string, object> mission = J.Obj(authoredMissions[missionIndex]);
                List<string> areas = J.Strings(J.Get(mission, "areas"));
                // Each mission adds three placeholder rooms at (0,0), 13 by 13, so mission m's
                // area a becomes expansion room m*3+a. The mission's areas list needs at least
                // three names. ApplyRoutes positions these rooms later.
                for (int area = 0; area < 3; area++)
                    rooms.Add(new Dictionary<string, object> { { "name", areas[area] }, { "at", P(0f, 0f) }, { "size", P(13f, 13f) }, { "mission", J.S(mission, "id", "") }, { "sector", area }, { "kit", J.S(mission, "kit", "") } });
                List<object> steps = J.Arr(mission, "steps");
                for (int step = 0; step < steps.Count; step++)
                {
                    Dictionary<string, object> enrichedStep = J.Obj(Json.Clone(steps[step]));
                    // The authored role and node count are taken before the flow override below
                    // and are kept as story_role and story_node_count.
                    string authoredRole = J.S(enrichedStep, "role", ""); int authoredNodeCount = J.I(enrichedStep, "nodes", 0);
                    // From stage 1 on, every key of the matching step in mission_flow (chapter,
                    // then mission, then step) replaces the step's own value.
                    if (stage > 0)
                        foreach (KeyValuePair<string, object> item in J.Obj(J.Arr(J.Obj(J.Arr(J.Obj(J.Arr(Flow, "chapters")[stage]), "missions")[missionIndex]), "steps")[step])) enrichedStep[item.Key] = Json.Clone(item.Value);
                    // For example, stage 2 mission 3 gives 2*5+3+1 = 14; the result is kept within
                    // 1..30.
                    int level = Mathf.Clamp(stage * 5 + missionIndex + 1, 1, 30);
                    List<object> enemies = new List<object>(); string expandedRole = J.S(enrichedStep, "role", "");
                    if (CombatRoles.Contains(expandedRole) || J.B(enrichedStep, "mobile_objective", false) || expandedRole == "advance")
                        for (int enemy = 0; enemy < J.I(enrichedStep, "count", 5); enemy++) enemies.Add(roster[(enemy + missionIndex + step) % roster.Count]);
                    // The generated beat. Its zone is baseZones + missionIndex*3 + sector, and its
                    // authored_index of -1 is what the XP pass and ComicConPacing use to tell it
                    // from authored beats. The xp of 1 is overwritten below.
                    expanded.Add(new Dictionary<string, object> {
                        { "zone", baseZones + missionIndex * 3 + J.I(enrichedStep, "sector", 0) }, { "name", J.S(enrichedStep, "name", "") }, { "role", expandedRole },
                        { "variant", J.S(enrichedStep, "variant", "") }, { "record", J.Get(enrichedStep, "record") ?? new Dictionary<string, object>() },
                        { "enemies", enemies }, { "waves", J.I(enrichedStep, "waves", 1) }, { "campaign_boss", false }, { "enemy_level", level },
                        { "enemy_xp", J.I(beat, "enemy_xp", 0) }, { "boss_xp", J.I(beat, "boss_xp", 0) }, { "xp", 1 }, { "line", J.S(enrichedStep, "line", "") },
                        { "instruction", J.S(enrichedStep, "instruction", J.S(enrichedStep, "name", "")) }, { "expansion_id", J.S(mission, "id", "") + ":" + step }, { "mission_id", J.S(mission, "id", "") },
                        { "mission_name", J.S(mission, "name", "") }, { "mission_step", step }, { "mission_steps", steps.Count }, { "entry_zone", J.I(beat, "zone", 0) },
                        { "interaction_count", J.I(enrichedStep, "nodes", 3) }, { "mission_kit", J.S(mission, "kit", "") }, { "mission_outcome", J.S(mission, "outcome", "") },
                        { "brief", J.S(mission, "brief", "") }, { "authored_index", -1 } });
                    Dictionary<string, object> generated = J.Obj(expanded[expanded.Count - 1]);
                    generated["story_role"] = authoredRole; generated["story_node_count"] = authoredNodeCount;
                    generated["mobile_objective"] = J.B(enrichedStep, "mobile_objective", false);
                    generated["forward_flow"] = stage > 0;
                    generated["node_pressure"] = Json.Clone(J.Arr(enrichedStep, "node_pressure"));
                    // From stage 1 on, the instruction text becomes the displayed name, and the
                    // earlier name is kept as legacy_name.
                    if (stage > 0) { generated["legacy_name"] = generated["name"]; generated["name"] = generated["instruction"]; }
                }
            }
            chapter["beats"] = expanded;
            // For stage 0, ComicConPacing replaces the beat list, so the XP split below sees the
            // rebuilt list.
            if (stage == 0) ComicConPacing(chapter, baseZones);
            // The XP total comes from the untouched source beats, so expanding a chapter never
            // changes how much XP it gives in total.
            int baseXp = 0; foreach (object beat in J.Arr(source, "beats")) baseXp += J.I(J.Obj(beat), "xp", 0);
            expanded = J.Arr(chapter, "beats"); float denominator = 0f;
            // Authored beats weigh 2 and generated beats weigh 1. With 8 authored and 16 generated
            // beats the denominator is 32, so a base of 320 gives each authored beat 20 and each
            // generated beat 10.
            foreach (object item in expanded) denominator += J.I(J.Obj(item), "authored_index", 0) >= 0 ? 2 : 1;
            int assigned = 0;
            foreach (object item in expanded)
            {
                Dictionary<string, object> beat = J.Obj(item); int amount = Mathf.RoundToInt(baseXp * (J.I(beat, "authored_index", 0) >= 0 ? 2f : 1f) / denominator);
                beat["xp"] = amount; assigned += amount;
            }
            // Rounding leftovers go to the last beat so the sum matches baseXp exactly. For
            // example, 100 split over three equal weights gives 33, 33, 33, and the last beat then
            // gets 34.
            Dictionary<string, object> finalBeat = J.Obj(expanded[expanded.Count - 1]);
            finalBeat["xp"] = J.I(finalBeat, "xp", 0) + baseXp - assigned;
            if (stage == 0)
            {
                FrontloadXp(expanded);
            }
            // Stage 0 is fixed at 1. Otherwise this is the source load divided by the expanded
            // load; 40 against 160 gives 0.25. Max(1, …) keeps the divisor from being zero.
            chapter["reward_density"] = stage == 0 ? 1f : EnemyCount(source) / (float)Mathf.Max(1, EnemyCount(chapter));
            return chapter;
        }

        /// <summary>
        /// Adds up, for each beat: enemies × waves, plus 1 for a relay, plus 3 for a breach, plus
        /// twice interaction_count for rescue_path or intercept, plus each node_pressure entry. For
        /// example, 5 enemies over 2 waves in a breach beat counts 13.
        /// </summary>
        static int EnemyCount(Dictionary<string, object> chapter)
        {
            int total = 0;
            foreach (object item in J.Arr(chapter, "beats")) { Dictionary<string, object> beat = J.Obj(item); total += J.Arr(beat, "enemies").Count * J.I(beat, "waves", 1); string role = J.S(beat, "role", ""); if (role == "relay") total += 1; if (role == "breach") total += 3; if (role == "rescue_path" || role == "intercept") total += J.I(beat, "interaction_count", 3) * 2; foreach (object load in J.Arr(beat, "node_pressure")) total += J.I(load, 0); }
            return total;
        }

        /// <summary>
        /// Rebuilds the stage 0 beat list. Authored beats become "traverse", except authored index
        /// 7, which becomes "boss" and is the only authored beat that keeps its enemies. A
        /// generated beat survives only if its mission_step is listed in kept_steps. Survivors are
        /// grouped and placed right after authored beat 2, whichever mission they came from.
        /// </summary>
        static void ComicConPacing(Dictionary<string, object> chapter, int baseZones)
        {
            Dictionary<string, object> comic = Comic;
            List<string> steps = J.Strings(J.Get(comic, "authored_labels"));
            List<object> kept = J.Arr(comic, "kept_steps");
            List<object> labels = J.Arr(comic, "district_labels");
            List<string> districts = J.Strings(J.Get(comic, "district_names"));
            List<object> front = new List<object>(), compactEncounter = new List<object>();
            List<object> beats = J.Arr(chapter, "beats");
            for (int i = 0; i < beats.Count; i++)
            {
                // legacy_index records the beat's position in the expanded list before reordering.
                Dictionary<string, object> beat = J.Obj(beats[i]); beat["legacy_index"] = i; beat["comic69"] = true; beat["combat_crawl"] = true;
                if (!J.Has(beat, "expansion_id"))
                {
                    int authored = J.I(beat, "authored_index", 0);
                    // authored_labels needs an entry for every authored index in the chapter.
                    beat["role"] = authored == 7 ? "boss" : "traverse"; beat["instruction"] = steps[authored]; beat["name"] = steps[authored];
                    beat["waves"] = 1; if (authored != 7) beat["enemies"] = new List<object>();
                    front.Add(beat);
                    continue;
                }
                int stepIndex = -1;
                // Finds the first kept_steps entry equal to this beat's step; that position
                // becomes comic_sector and selects the label.
                for (int kept_ = 0; kept_ < kept.Count; kept_++) if (J.I(kept[kept_], 0) == J.I(beat, "mission_step", 0)) { stepIndex = kept_; break; }
                if (stepIndex < 0) continue;
                // The district is the integer in the fourth '_'-separated part of the mission id.
                // An id with fewer parts, or with a non-number there, throws an exception.
                int district = int.Parse(J.S(beat, "mission_id", "").Split('_')[3]);
                // For stage 0, Compose later overwrites this zone with 3 + district.
                beat["zone"] = 2 + district; beat["entry_zone"] = 3; beat["role"] = "traverse"; beat["variant"] = ""; beat["interaction_count"] = 0;
                string label = J.S(J.Arr(labels[district])[stepIndex], "");
                beat["instruction"] = label; beat["name"] = label; beat["mission_name"] = districts[district]; beat["mission_outcome"] = "Exhibition route secured"; beat["line"] = "";
                beat["waves"] = 1;
                beat["enemies"] = new List<object>();
                beat["comic_district"] = district; beat["comic_sector"] = stepIndex; compactEncounter.Add(beat);
            }
            List<object> commission = new List<object>();
            // Keeps the authored order and inserts every surviving generated beat, in its existing
            // order, directly after authored beat 2.
            foreach (object item in front) { commission.Add(item); if (J.I(J.Obj(item), "authored_index", 0) == 2) commission.AddRange(compactEncounter); }
            // The revision is stored as pacing_revision, which ApplyRoutes checks before adding
            // extra front links.
            chapter["beats"] = commission; chapter["short_con"] = true; chapter["pacing_revision"] = J.I(comic, "revision", 0);
        }

        /// <summary>
        /// Raises the first beat to opening_clear_xp (78 is passed as the fallback), then pays that
        /// back by taking 1 XP from each later beat above 1, pass after pass. For example, a first
        /// beat of 30 needs 48 more, which is taken from later beats without leaving any beat below
        /// 1. The loop stops early if no beat can give, and the total then stays higher.
        /// </summary>
        static void FrontloadXp(List<object> beats)
        {
            int target = J.I(Comic, "opening_clear_xp", 78);
            Dictionary<string, object> first = J.Obj(beats[0]); int extra = Mathf.Max(0, target - J.I(first, "xp", 0));
            first["xp"] = J.I(first, "xp", 0) + extra;
            while (extra > 0) { int moved = 0; for (int i = 1; i < beats.Count && extra > 0; i++) { Dictionary<string, object> beat = J.Obj(beats[i]); if (J.I(beat, "xp", 0) <= 1) continue; beat["xp"] = J.I(beat, "xp", 0) - 1; extra--; moved++; } if (moved == 0) break; }
        }

        /// <summary>
        /// Places the 12 mission rooms (4 missions × 3 areas) and appends bonus rooms at indices
        /// 12..15. Links use room indices local to expansion_rooms, which Compose shifts later.
        /// Every dice call here adds to the seed's fixed draw sequence.
        /// </summary>
        static void ApplyRoutes(int stage, Dictionary<string, object> chapter, System.Random dice)
        {
            Dictionary<string, object> routeData = Routes;
            Dictionary<string, object> route = J.Obj(J.Arr(routeData, "chapters")[stage]);
            List<object> links = new List<object>(), annex = new List<object>();
            chapter["annex_links"] = links; chapter["annex_bonus"] = annex; chapter["expansion_theme"] = J.S(route, "theme", "");
            List<object> rooms = J.Arr(chapter, "expansion_rooms"), centres = J.Arr(routeData, "center_x");
            List<string> shapes = J.Strings(J.Get(routeData, "shapes"));
            List<object> sizes = J.Arr(route, "sizes");
            List<string> bonusKits = J.Strings(J.Get(route, "kits"));
            List<string> bonusNames = J.Strings(J.Get(route, "bonus"));
            for (int mission = 0; mission < 4; mission++)
            {
                // Each mission sits on its own row: for example, mission_y 20 with spacing 30 puts
                // mission 2 at y 80.
                int centre = J.I(routeData, "mission_y", 0) + mission * J.I(routeData, "mission_spacing", 0);
                // The jog is −5, 0 or 5. Area 1 moves by +jog, area 2 by −jog, and the bonus room
                // sits at centre − jog.
                int jog = dice.Next(-1, 2) * 5;
                for (int area = 0; area < 3; area++)
                {
                    Dictionary<string, object> room = J.Obj(rooms[mission * 3 + area]);
                    // x is the area's center_x plus −1, 0 or 1.
                    room["at"] = P(J.I(centres[area], 0) + dice.Next(-1, 2), centre + (area == 2 ? -jog : area == 1 ? jog : 0));
                    List<object> size = J.Arr(sizes[area]);
                    // Width grows by 0 or 2; depth is taken as given.
                    room["size"] = P(J.I(size[0], 0) + dice.Next(0, 2) * 2, J.I(size[1], 0));
                    room["shape"] = shapes[dice.Next(0, shapes.Count)];
                    room["scenery_variant"] = dice.Next(0, 3);
                }
                Dictionary<string, object> bonus = new Dictionary<string, object> { { "name", bonusNames[mission] }, { "at", P(J.I(routeData, "bonus_x", 0), centre - jog) }, { "size", P(15f, 15f) }, { "shape", "court" }, { "kit", bonusKits[mission % 3] }, { "mission", J.S(J.Obj(rooms[mission * 3]), "mission", "") }, { "sector", 3 }, { "bonus", true }, { "scenery_variant", mission % 3 } };
                rooms.Add(bonus);
                // The annex points at room 12+mission. Modes alternate: missions 0 and 2 are
                // "supply", 1 and 3 are "champion". bonusNames needs four entries and bonusKits
                // three.
                annex.Add(new Dictionary<string, object> { { "room", 12 + mission }, { "name", bonusNames[mission] }, { "mission", mission }, { "mode", mission % 2 == 0 ? "supply" : "champion" } });
                // Chains area 0 → area 1 → area 2 within the mission.
                AddLink(rooms, links, mission * 3, mission * 3 + 1, dice); AddLink(rooms, links, mission * 3 + 1, mission * 3 + 2, dice);
                // With 65% chance, adds an optional loop from area 0 to area 2 through a corridor
                // 16 units below the row, turning at each room's x.
                if (dice.NextDouble() < 0.65)
                {
                    Vector2 first = J.V2(J.Get(J.Obj(rooms[mission * 3]), "at")), fourth = J.V2(J.Get(J.Obj(rooms[mission * 3 + 2]), "at"));
                    int corridorY = centre - 16;
                    links.Add(new Dictionary<string, object> { { "a", mission * 3 }, { "b", mission * 3 + 2 }, { "width", 5 }, { "via", L(P(first.x, corridorY), P(fourth.x, corridorY)) }, { "optional_loop", true } });
                }
                AddLink(rooms, links, mission * 3 + 2, 12 + mission, dice);
            }
            // Joins missions in order: area 2 of mission m leads to area 0 of mission m+1.
            for (int mission = 0; mission < 3; mission++) AddLink(rooms, links, mission * 3 + 2, (mission + 1) * 3, dice);
            // Adds links from area 2 of mission 0 to area 2 of mission 1, and from mission 2 to
            // mission 3. This happens only for stage 0 at revision 69 or later.
            if (stage == 0 && J.I(chapter, "pacing_revision", 0) >= 69)
                foreach (int front in new[] { 0, 2 }) AddLink(rooms, links, front * 3 + 2, (front + 1) * 3 + 2, dice);
            int baseZones = BaseZones(stage), bonusZone = baseZones + 12;
            List<string> formations = J.Strings(J.Get(routeData, "formations"));
            foreach (object item in J.Arr(chapter, "beats"))
            {
                Dictionary<string, object> beat = J.Obj(item);
                if (!J.Has(beat, "expansion_id"))
                {
                    // Authored beats moved to baseZones+12 in Expand move 4 further, past the
                    // zones of the four bonus rooms.
                    if (J.I(beat, "zone", 0) == bonusZone) beat["zone"] = bonusZone + 4;
                    continue;
                }
                // Since the zone is baseZones + mission*3 + sector, the modulo recovers the
                // sector; the fourth id part is taken as the mission index.
                int authoredIndex = int.Parse(J.S(beat, "mission_id", "").Split('_')[3]) * 3 + (J.I(beat, "zone", 0) - baseZones) % 3;
                beat["formation"] = formations[dice.Next(0, formations.Count)];
                beat["spawn_room"] = Json.Clone(rooms[authoredIndex]);
                Vector2 anchor = J.V2(J.Get(J.Obj(rooms[authoredIndex]), "at"));
                // Steps 0..7 spread over 4 columns at x offsets −6, −2, 2 and 6, and steps 8 and 9
                // over 2 columns at −4 and 4. Because Lerp clamps, step 10 and later all sit at
                // +8.
                int step = J.I(beat, "mission_step", 0), column = step < 8 ? step % 4 : step - 8, columns = step < 8 ? 4 : 2;
                float lateral = Mathf.Lerp(-8f, 8f, (column + .5f) / columns);
                beat["route_cell"] = P(anchor.x + lateral, anchor.y);
                List<object> nodes = new List<object>(); int count = J.I(beat, "interaction_count", 0);
                // Nodes spread evenly over ±1.25 around the route cell; a single node sits on it.
                for (int node = 0; node < count; node++) nodes.Add(P(anchor.x + lateral + (count <= 1 ? 0f : Mathf.Lerp(-1.25f, 1.25f, node / (float)(count - 1))), anchor.y));
                beat["node_cells"] = nodes;
            }
            // Width only grows to the route width, while depth is replaced outright.
            chapter["width"] = Mathf.Max(J.I(chapter, "width", 0), J.I(routeData, "width", 0));
            chapter["depth"] = J.I(routeData, "depth", 0);
        }

        /// <summary>
        /// Every link is 5 wide. Rooms that differ on both axes get one elbow, chosen by a coin
        /// flip between (second.x, first.y) and (first.x, second.y); aligned rooms get no bends.
        /// </summary>
        static void AddLink(List<object> rooms, List<object> links, int a, int b, System.Random dice)
        {
            Vector2 first = J.V2(J.Get(J.Obj(rooms[a]), "at")), second = J.V2(J.Get(J.Obj(rooms[b]), "at"));
            List<object> via = new List<object>();
            if (first.x != second.x && first.y != second.y) via.Add(dice.Next(2) == 0 ? P(second.x, first.y) : P(first.x, second.y));
            links.Add(new Dictionary<string, object> { { "a", a }, { "b", b }, { "width", 5 }, { "via", via } });
        }

        public static bool Contains(Dictionary<string, object> room, int x, int y)
        {
            // Centre and size are truncated to integers, and halving uses integer division, so a
            // size of 13 gives a half-extent of 6.
            Vector2 at = J.V2(J.Get(room, "at")), size = J.V2(J.Get(room, "size")); int dx = Mathf.Abs(x - (int)at.x), dy = Mathf.Abs(y - (int)at.y), hw = (int)size.x / 2, hh = (int)size.y / 2;
            if (dx > hw || dy > hh) return false;
            // Shaped rooms lose corner squares: 4 for cross, 3 for gallery, 2 for court. A hall or
            // any unknown shape is a full rectangle. In a 15-wide court, hw is 7, so dx 6 with dy
            // 6 is outside because dy must be ≤ 5.
            switch (J.S(room, "shape", "hall"))
            {
                case "cross": if (dx > hw - 4) return dy <= hh - 4; break;
                case "gallery": if (dx > hw - 3) return dy <= hh - 3; break;
                case "court": if (dx > hw - 2) return dy <= hh - 2; break;
            }
            return true;
        }

        public static Dictionary<string, object> Compose(int stage, int seed)
        {
            // chapter is the source, whose rooms serve as the placement templates below; rules is
            // the expanded copy that gets returned.
            Dictionary<string, object> chapter = Source(stage), rules = Expand(stage);
            System.Random dice = new System.Random(seed);
            if (stage != 0) ApplyRoutes(stage, rules, dice);
            else
            {
                // Stage 0 gets no expansion rooms; instead its beats are pinned to zones of the
                // comic_con layout.
                rules["expansion_rooms"] = new List<object>(); rules["annex_links"] = new List<object>(); rules["annex_bonus"] = new List<object>();
                List<object> venueRooms = J.Arr(Json.Load("environments/comic_con/reference/layout"), "zones");
                foreach (object item in J.Arr(rules, "beats"))
                {
                    Dictionary<string, object> beat = J.Obj(item);
                    // District beats go to zone 3+district, and authored beats 3..5 share zone 6
                    // with fixed labels.
                    if (J.Has(beat, "comic_district")) beat["zone"] = 3 + J.I(beat, "comic_district", 0);
                    else if (J.I(beat, "authored_index", 0) >= 3 && J.I(beat, "authored_index", 0) <= 5)
                    {
                        beat["zone"] = 6;
                        string[] labels = { "Follow the freed food court crossing", "Secure the food court exit", "Leave the convention catering area" };
                        beat["instruction"] = beat["name"] = labels[J.I(beat, "authored_index", 0) - 3];
                    }
                    // Zones past the layout are clamped to its last zone.
                    int zone = Mathf.Clamp(J.I(beat, "zone", 0), 0, venueRooms.Count - 1); beat["zone"] = zone;
                    Vector2 targetRoom = J.V2(J.Get(J.Obj(venueRooms[zone]), "at"));
                    // Sectors 0, 1 and 2 shift x by −3, 0 and +3, while authored beats 3..5 shift
                    // by 4, 6 and 8.
                    if (J.Has(beat, "expansion_id")) targetRoom += new Vector2((J.I(beat, "comic_sector", 0) - 1) * 3f, 0f);
                    else if (J.I(beat, "authored_index", 0) >= 3 && J.I(beat, "authored_index", 0) <= 5) targetRoom += new Vector2(4 + (J.I(beat, "authored_index", 0) - 3) * 2, 0f);
                    beat["route_cell"] = P(targetRoom.x, targetRoom.y);
                }
            }
            // For each generated beat that has enemies, the roster gets a fresh Fisher-Yates
            // shuffle, and each wave is rotated by its index. For example, a shuffle of [C, A, B]
            // with 2 enemies and 2 waves gives wave 0 [C, A] and wave 1 [A, B]. Skipped beats use
            // no draws.
            List<object> roster = J.Arr(rules, "roster");
            foreach (object item in J.Arr(rules, "beats"))
            {
                Dictionary<string, object> beat = J.Obj(item);
                if (!J.Has(beat, "expansion_id") || J.Arr(beat, "enemies").Count == 0) continue;
                List<object> shuffled = new List<object>(roster);
                for (int i = shuffled.Count - 1; i > 0; i--) { int j = dice.Next(0, i + 1); object t = shuffled[i]; shuffled[i] = shuffled[j]; shuffled[j] = t; }
                List<object> enemies = J.Arr(beat, "enemies");
                for (int enemy = 0; enemy < enemies.Count; enemy++) enemies[enemy] = shuffled[enemy % shuffled.Count];
                List<object> waves = new List<object>(); int waveCount = J.I(beat, "waves", 1);
                for (int wave = 0; wave < waveCount; wave++) { List<object> rotation = new List<object>(); for (int enemy = 0; enemy < enemies.Count; enemy++) rotation.Add(shuffled[(enemy + wave) % shuffled.Count]); waves.Add(rotation); }
                beat["wave_rosters"] = waves;
            }
            rules["generation_seed"] = seed;
            // Stages 0 and 1 return here without merging rooms.
            if (stage < 2) return rules;
            List<object> rooms = J.Arr(rules, "rooms"), links = J.Arr(rules, "links");
            // The last room is lifted out, the mission rooms are appended, and that last room is
            // re-added at the end. Expansion room i therefore lands at expandedBoss+i, and links
            // to the old last index are repointed.
            int expandedBoss = rooms.Count - 1; object boss = rooms[expandedBoss];
            rooms.RemoveAt(expandedBoss); rooms.AddRange(J.Arr(rules, "expansion_rooms").ConvertAll(Json.Clone)); rooms.Add(boss);
            foreach (object item in links)
            {
                Dictionary<string, object> link = J.Obj(item);
                if (J.I(link, "a", 0) == expandedBoss) link["a"] = rooms.Count - 1;
                if (J.I(link, "b", 0) == expandedBoss) link["b"] = rooms.Count - 1;
            }
            foreach (object item in J.Arr(rules, "annex_links"))
            {
                Dictionary<string, object> link = J.Obj(Json.Clone(item));
                link["a"] = J.I(link, "a", 0) + expandedBoss; link["b"] = J.I(link, "b", 0) + expandedBoss;
                link["expansion_route"] = true; links.Add(link);
            }
            // Links room 5 to the first merged mission room, so the chapter needs at least six
            // rooms.
            links.Add(new Dictionary<string, object> { { "a", 5 }, { "b", expandedBoss }, { "width", 5 }, { "via", new List<object>() } });
            // A missing width reads as 124, which is then raised to 132.
            rules["width"] = Mathf.Max(J.I(rules, "width", 124), 132);
            rules["depth"] = 288;
            List<Vector2> positions = new List<Vector2>(); foreach (object item in rooms) positions.Add(J.V2(J.Get(J.Obj(item), "at")));
            // Room 0 and the zones of authored boss or miniboss beats keep their size and link
            // width.
            HashSet<int> protectedRooms = new HashSet<int> { 0 };
            foreach (object item in J.Arr(rules, "beats")) { Dictionary<string, object> beat = J.Obj(item); if (!J.Has(beat, "expansion_id") && (J.Has(beat, "miniboss") || J.B(beat, "campaign_boss", false) || J.S(beat, "role", "") == "boss")) protectedRooms.Add(J.I(beat, "zone", 0)); }
            HashSet<string> campaignRooms = new HashSet<string> { "ARRIVAL", "THE FINAL BOARDROOM", "BUILD OVERSEER", "CODEBREAKER", "MARSHAL PLATFORM", "EXIT UPLINK" };
            for (int i = 0; i < rooms.Count; i++)
            {
                Dictionary<string, object> room = J.Obj(rooms[i]);
                // Mission rooms and the named campaign rooms also keep their sizes.
                if (protectedRooms.Contains(i) || J.Has(room, "mission") || campaignRooms.Contains(J.S(room, "name", ""))) continue;
                Vector2 size = J.V2(J.Get(room, "size"));
                // Each side changes by −2, 0 or +2 but never drops below 9.
                room["size"] = P(Mathf.Max(9, (int)size.x + dice.Next(-1, 2) * 2), Mathf.Max(9, (int)size.y + dice.Next(-1, 2) * 2));
            }
            foreach (object item in links)
            {
                // ApplyRoutes keeps its own routing for the mission links; every other link gets
                // new bends, and a random width of 4..6 unless it touches a protected room.
                Dictionary<string, object> link = J.Obj(item); if (J.B(link, "expansion_route", false)) continue;
                Vector2 first = J.V2(J.Get(J.Obj(rooms[J.I(link, "a", 0)]), "at")), second = J.V2(J.Get(J.Obj(rooms[J.I(link, "b", 0)]), "at"));
                if (!protectedRooms.Contains(J.I(link, "a", 0)) && !protectedRooms.Contains(J.I(link, "b", 0))) link["width"] = dice.Next(4, 7);
                List<object> joints = new List<object>();
                // An elbow is added only when the rooms differ by more than 1 unit on both axes.
                if (Mathf.Abs(first.x - second.x) > 1f && Mathf.Abs(first.y - second.y) > 1f)
                    joints.Add(dice.Next(2) == 0 ? P(second.x, first.y) : P(first.x, second.y));
                link["via"] = joints;
            }
            List<object> templates = J.Arr(chapter, "rooms");
            // Each placement goes to the closest room among indices 1..10 whose template footprint
            // contains it. That room's offset, from the stored positions to its current "at", is
            // then added to the placement.
            foreach (object item in J.Arr(rules, "placements"))
            {
                Dictionary<string, object> placement = J.Obj(item); Vector2 at = J.V2(J.Get(placement, "at")); int selected = -1; float bestDistance = float.MaxValue;
                for (int i = 1; i < Mathf.Min(11, rooms.Count) && i < templates.Count; i++)
                {
                    Vector2 half = J.V2(J.Get(J.Obj(templates[i]), "size")), centre = positions[i];
                    // half holds the template's full size, which is halved here.
                    if (Mathf.Abs(at.x - centre.x) > half.x * .5f || Mathf.Abs(at.y - centre.y) > half.y * .5f) continue;
                    float distance = (at - centre).sqrMagnitude;
                    if (distance < bestDistance) { bestDistance = distance; selected = i; }
                }
                if (selected >= 0) { Vector2 offset = J.V2(J.Get(J.Obj(rooms[selected]), "at")) - positions[selected]; placement["at"] = P(at.x + offset.x, at.y + offset.y); }
            }
            return rules;
        }
        /// <summary>
        /// Range's upper bound is exclusive for ints, so seeds run from 1 to int.MaxValue − 1 and
        /// are never 0.
        /// </summary>
        public static int NewSeed() { return UnityEngine.Random.Range(1, int.MaxValue); }
    }
}
