/*
 * Loads narrative JSON files from narrative/ once per name and caches them, then turns raw
 * dialogue rows into lines for the current hero. StoryArcs.Allowed filters each row on profile
 * flags and the seen list, and Resolve picks the hero's text and speaker. Event and Scene add the
 * lyra routing and the ending reaction on top. Profile state comes from Prefs.narrative through
 * State, which repairs missing list keys on every read; StoryArcs stores its flags in that same
 * list, so Set and Decide change the profile directly. ReplayFinaleDialogue004 rewrites finale
 * rows for a replayed finale, and SideOpRun holds the fields of one side-op run.
 */
using System;
using System.Collections.Generic;
using UnityEngine;

namespace SeltaVik
{
    public static class NarrativeCatalog
    {
        /// <summary>
        /// Keyed by the file name passed to Data, not the full path. Entries are never removed, so
        /// every caller shares one parsed object and must copy it before changing it, as Resolve
        /// does.
        /// </summary>
        static readonly Dictionary<string, object> cache = new Dictionary<string, object>();
        /// <summary>
        /// Display names for speaker keys, checked by Speaker after the miniboss table. sam,
        /// sam_bear and sam_human share one label, and a key missing here falls back to its
        /// upper-cased form.
        /// </summary>
        public static readonly Dictionary<string, string> Names = new Dictionary<string, string>{
            {"meridian","BLACK MERIDIAN / CONTROL"},{"eric","ERIC ATLAS"},{"paladin","DARIUS / NICK SKIBBER"},
            {"mara","MARA / ARTIST"},{"eli","ELI / ENGINEER"},{"codebreaker","CODEBREAKER / KAREN"},
            {"lyra","LYRA"},{"guardian","GUARDIAN / LYRA"},{"seltavik","NightFire"},{"angela","LIGHTSTORM"},
            {"carnage","CHAOS, THE SOVEREIGN"},{"sam","SAM / VOLUNTEER"},{"sam_bear","SAM / VOLUNTEER"},{"sam_human","SAM / VOLUNTEER"},
            {"narrator","NARRATOR"},{"fennoria","FENNORIA / SYSTEM"},{"medic","DR. VALE / CLINIC"},{"mix","MIX / STYLE ATELIER"},
            {"quartermaster","QUARTERMASTER / VAULT"}};

        /// <summary>
        /// Only the first call for a name reaches Json.LoadAny; every later call returns whatever
        /// that first load stored.
        /// </summary>
        public static object Data(string file)
        {
            // Field scenes and NPC visits ask for the same named beat many times.
            if (!cache.TryGetValue(file, out object data))
                cache[file] = data = Json.LoadAny("narrative/" + file);
            return data;
        }
        /// <summary>
        /// Obj, Comic and Objective all go through Data, so they share its cache.
        /// </summary>
        public static Dictionary<string, object> Obj(string file) => J.Obj(Data(file));
        // The rows of the comic and objective files.
        public static List<Dictionary<string, object>> Comic() => J.Arr(Data("comic")).ConvertAll(J.Obj);
        public static List<Dictionary<string, object>> Objective() => J.Arr(Data("objective")).ConvertAll(J.Obj);

        /// <summary>
        /// Returns a shallow copy of row with its final text and who for this hero. The order
        /// matters: variant text first, then the codebreaker postgame text, then the placeholder
        /// who hero becomes the hero key, then the lyra and codebreaker speaker swaps. Example:
        /// hero lyra, who guardian and shot guardian_room give who seltavik and shot city_uplink. A
        /// row with no who counts as eli.
        /// </summary>
        public static Dictionary<string, object> Resolve(Dictionary<string, object> row, string hero)
        {
            var result = new Dictionary<string, object>(row); // embedded rows stay unmodified
            var variants = J.Obj(row, "variants");
            // Same resolution applies where the heroine is actually speaking
            // and where someone is talking about only that heroine.
            result["text"] = variants.ContainsKey(hero) ? J.S(variants, hero, "") : J.S(row, "text", "");
            string who = J.S(row, "who", "eli");
            // Legacy player choice has one exact trace. Other heroes never
            // see the sealed codeword/countdown lead-in as if they heard it.
            if (hero == "codebreaker" && row.ContainsKey("postgame"))
            { result["text"] = J.S(row, "postgame", ""); who = hero; }
            else if (hero == "codebreaker" && who == "carnage")
                result["text"] = "[Archived transmission] " + J.S(result, "text", "");
            if (who == "hero")
                who = hero;
            // Lyra cannot receive a second copy of Guardian's first broadcast.
            if (hero == "lyra" && who == "guardian")
            {
                who = "seltavik";
                // Guardian's dedicated room is swapped for the city uplink.
                if (J.S(result, "shot", "") == "guardian_room") result["shot"] = "city_uplink";
            }
            // After the postgame branch, who is already codebreaker, so neither swap below
            // matches.
            if (hero == "codebreaker")
            {
                // Chaos never speaks to Codebreaker; the line goes to FENNORIA with a fixed text.
                if (who == "carnage") { who = "fennoria"; result["text"] = "CONSTRUCT CONTROL: EXIT REQUIRES PERFECT STABILITY."; }
                // She never hears a stale "Lyra" attachment around Guardian.
                if (who == "guardian") who = "lyra";
            }
            // who is written back even when unchanged, so the result always carries a speaker key.
            result["who"] = who;
            return result;
        }

        /// <summary>
        /// Filters and resolves the source rows. For hero lyra only, it also applies the route
        /// found under lyra_support, then section, then key: omit_guardian drops guardian rows,
        /// speakers renames the guardian rows that remain, and append adds extra rows at the end.
        /// For any other hero the route is an empty dictionary, so only Allowed and Resolve apply.
        /// </summary>
        private static List<Dictionary<string, object>> RouteRows(List<object> source, string hero,
                                                                  string section, string key)
        {
            var rows = new List<Dictionary<string, object>>();
            var route = hero == "lyra"
                ? J.Obj(J.Obj(Obj("lyra_support"), section), key)
                : new Dictionary<string, object>();
            var speakers = J.Strings(J.Get(route, "speakers"));
            int stand = 0;
            foreach (object raw in source)
            {
                var row = J.Obj(raw);
                // This tests the raw row's who, before Resolve swaps guardian for seltavik.
                if (J.S(row, "who", "") == "guardian" && J.B(route, "omit_guardian", false)) continue;
                if (!StoryArcs.Allowed(row, hero)) continue;
                var resolved = Resolve(row, hero);
                // Overrides the seltavik speaker that Resolve chose. stand walks the speakers list
                // and then stays on its last entry: with speakers a and b and three guardian rows,
                // the rows get a, b, b.
                if (hero == "lyra" && J.S(row, "who", "") == "guardian" && speakers.Count > 0)
                    resolved["who"] = speakers[Mathf.Min(stand++, speakers.Count - 1)];
                rows.Add(resolved);
            }
            // Appended rows are resolved but skip Allowed and the guardian handling.
            foreach (object raw in J.Arr(route, "append")) rows.Add(Resolve(J.Obj(raw), hero));
            return rows;
        }

        /// <summary>
        /// A key present in the boss_story70 expansion table wins over the base table. Codebreaker
        /// reads postgame_events and alternate_events37; every other hero reads events and
        /// dialogue.events. Both tables are fetched before the key is checked.
        /// </summary>
        public static List<Dictionary<string, object>> Event(string key, string hero)
        {
            var alt = hero == "codebreaker" ? Obj("alternate_events37") : J.Obj(Obj("dialogue"), "events");
            var expansions = J.Obj(Obj("boss_story70"),
                                    hero == "codebreaker" ? "postgame_events" : "events");
            return RouteRows(expansions.ContainsKey(key) ? J.Arr(expansions, key) : J.Arr(alt, key), hero, "events", key);
        }
        public static Dictionary<string, object> SceneInfo(string key)
            => J.Obj(J.Obj(Obj("cinematics"), "scenes"), key);
        /// <summary>
        /// A scene whose info lists heroes returns no rows for any other hero; an empty heroes list
        /// allows everyone. Codebreaker reads postgame_scenes and falls back to scenes when that
        /// key has no rows there.
        /// </summary>
        public static List<Dictionary<string, object>> Scene(string key, string hero)
        {
            var heroes = J.Strings(J.Get(SceneInfo(key), "heroes"));
            if (heroes.Count > 0 && !heroes.Contains(hero)) return new List<Dictionary<string, object>>();
            var file = Obj("dialogue");
            var source = J.Arr(J.Obj(file, hero == "codebreaker" ? "postgame_scenes" : "scenes"), key);
            if (source.Count == 0) source = J.Arr(J.Obj(file, "scenes"), key);
            // ArcRows runs last, on copies made by Resolve, so the ending reaction it writes never
            // reaches the cached data.
            return ArcRows(key, hero, RouteRows(source, hero, "scenes", key));
        }
        // Ending is always the final campaign scene. Completions saved while it
        // is pending before the content revision was recorded have their line
        // mapped onto the current ending rows.
        public static int ResumeEndingContent(Dictionary<string, object> state, string hero,
                                              string pendingScene, int savedLine)
        {
            // Returns savedLine unchanged when there is no state, or when ending_content_revision
            // is already stored as something other than a numeric zero. Zero is tested as int,
            // long, double and float because a loaded number may arrive as any of these. A missing
            // key or a stored zero falls through to the remap.
            if (state == null || (state.TryGetValue("ending_content_revision", out var revision) &&
                !(revision is int current && current == 0 ||
                  revision is long lng && lng == 0 ||
                  revision is double number && number == 0 ||
                  revision is float floatNumber && floatNumber == 0))) return savedLine;
            // The remap happens only for these four heroes with ending pending, but the revision
            // is stamped to 1 either way, so each state is remapped at most once. Example:
            // savedLine 3 reads index 3 and becomes 5; 15 clamps to 10 and becomes 12; -2 clamps
            // to 0 and stays 0.
            if ((hero == "seltavik" || hero == "angela" || hero == "paladin" || hero == "lyra") &&
                pendingScene == "ending")
                savedLine = new[] { 0, 2, 4, 5, 6, 7, 8, 9, 10, 11, 12 }[Mathf.Clamp(savedLine, 0, 10)];
            state["ending_content_revision"] = 1;
            return savedLine;
        }
        public static int ResumeSceneContent(Dictionary<string, object> state, string scene,
                                             string pendingScene, int savedLine)
        {
            // A scene whose content_revision is missing, zero or negative leaves both the line and
            // the state alone.
            int revision = J.I(SceneInfo(scene), "content_revision", 0);
            if (state == null || revision <= 0) return savedLine;
            // Created on first use so that later calls find the per-scene record.
            var revisions = J.Get(state, "scene_revisions") as Dictionary<string, object>;
            if (revisions == null) state["scene_revisions"] = revisions = new Dictionary<string, object>();
            int seen = J.I(revisions, scene, 0);
            // Keep a profile's most recent side-op visit when loading an older
            // build; older revisions start the replaced scene on its new opening
            // line rather than mapping old beat numbers onto changed wording.
            if (seen > revision) return savedLine;
            // Example: revision 2, seen 1, this scene pending and savedLine 6 give 0, and 2 is
            // recorded. If another scene is pending, the line is kept but the record still moves
            // to 2.
            if (seen < revision && pendingScene == scene) savedLine = 0;
            revisions[scene] = revision;
            return savedLine;
        }
        private static List<Dictionary<string, object>> ArcRows(string key, string hero,
                                                                List<Dictionary<string, object>> rows)
        {
            // Only the ending scene, for heroes other than codebreaker, gets a reaction. Only the
            // first row spoken by the hero is rewritten, and an empty reaction leaves every row as
            // it is.
            if (hero == "codebreaker" || key != "ending") return rows;
            string reaction = StoryArcs.EndingReaction(hero);
            if (reaction.Length > 0)
                foreach (var row in rows)
                    if (J.S(row, "who", "") == hero) { row["text"] = reaction; break; }
            return rows;
        }
        /// <summary>
        /// A scene with no delivery value counts as cinematic, so only an explicit comms delivery
        /// makes this true.
        /// </summary>
        public static bool FieldScene(string key)
            => J.S(SceneInfo(key), "delivery", "cinematic") == "comms";
        /// <summary>
        /// The miniboss table is checked before Names, so a key in both shows the miniboss name. A
        /// miniboss entry without a name shows its key upper-cased.
        /// </summary>
        public static string Speaker(string who)
        {
            var minis = Obj("minibosses");
            if (minis.ContainsKey(who)) return J.S(J.Obj(minis, who), "name", who.ToUpperInvariant());
            return Names.TryGetValue(who, out var n) ? n : who.ToUpperInvariant();
        }
        /// <summary>
        /// Returns null for speakers that have no portrait. Fixed cast paths are tried first, then
        /// miniboss enemy art, then a second switch for story and hero art, and any other key maps
        /// to a campaign path built from the key. sam calls this method once more with sam_human or
        /// sam_bear, chosen by SamRestored.
        /// </summary>
        public static Sprite Portrait(string who)
        {
            if (who == "narrator" || who == "meridian" || who == "fennoria") return null;
            switch (who)
            {
                case "sam_human": return Art.Plain("characters/cast_portraits/sam_human_portrait");
                case "sam_bear": return Art.Plain("characters/cast_portraits/sam_warden69_portrait");
                case "sam": return Portrait(SamRestored ? "sam_human" : "sam_bear");
                case "architect": case "prize_maw": case "eli": case "mara":
                case "broadcast_drone": case "build_overseer": case "forge_crawler":
                case "purge_marshal": case "reality_shard": case "ranked_tyrant":
                case "stream_sniper": case "purge_hound": case "acquisition_warden":
                case "boardroom_reaper":
                    return Art.Plain("characters/cast_portraits/" + who + "_portrait");
                default:
                    if (Obj("minibosses").ContainsKey(who))
                        return Art.Plain("enemies/" + who + "/portrait");
                    switch (who)
                    {
                case "eric": return Art.Plain("story/eric_portrait_framed");
                case "carnage": return Art.Plain("story/carnage_portrait_framed");
                case "lyra": case "paladin": case "seltavik": case "angela":
                case "codebreaker": return Art.Portrait(who);
                case "guardian": return Art.Plain("ui/guardian_portrait_circular");
                        default: return Art.Plain("campaign/" + who + "_portrait");
                    }
            }
        }
        /// <summary>
        /// On each read, any listed key that is missing or not a List&lt;object&gt; is replaced
        /// with an empty list inside Prefs.narrative itself, so List can cast these keys without
        /// checking. Other keys are left untouched.
        /// </summary>
        public static Dictionary<string, object> State
        {
            get {
                Dictionary<string, object> n = Prefs.narrative;
                // Defensive normalization, even if a local profile is loaded by
                // an older or newer build between these global hook revisions.
                foreach (string key in new[]{"seen","completed","defeated","lore","enemy_files","history",
                                             "original_identities","rescued_groups","flags"})
                    if (!(J.Get(n, key) is List<object>)) n[key] = new List<object>();
                return n;
            }
        }
        /// <summary>
        /// A key outside State's normalized set that is missing throws from the dictionary indexer,
        /// and a value that is not a list fails the cast.
        /// </summary>
        public static List<object> List(string key) => (List<object>)State[key];
        /// <summary>
        /// List.Contains compares with Equals, so a stored string matches when its text is equal.
        /// </summary>
        public static bool Has(string list, string key) => List(list).Contains(key);
        // World state is one-way. Sam's bear legacy is unlearned only by the
        // campaign's explicit return; clearing finale history cannot roll the
        // volunteer back to bear in Sam's room or anywhere else.
        public static bool SamRestored =>
            Has("original_identities", "sam") || Prefs.stage >= 3 || Prefs.campaignComplete;
        /// <summary>Every fresh campaign forgets prior order completions and cast legacy.</summary>
        public static void NewRun()
        {
            // lore and enemy_files are not in this list, so they survive a new run.
            foreach (var k in new[]{"seen","completed","defeated","history","original_identities","rescued_groups","flags"})
                State[k] = new List<object>();
            // The new activation must show both boss-position beats, not merely
            // one of them. Remove only the pair's transient guards.
            State.Remove("mission_end_scenes1634");
            // Removing an absent key simply returns false, so a profile that never set these keys
            // is unaffected.
            State.Remove("boss_defeat_shown1634");
        }
    }

    /// <summary>
    /// Rewrites finale dialogue as recorded transmissions. Applies requires remix mode, stage 5 and
    /// a real carnage finale. Transition and Priority return their input list itself for any id or
    /// key they do not handle.
    /// </summary>
    internal static class ReplayFinaleDialogue004
    {
        internal static bool Applies(bool remix, int stage, bool actualCarnageFinale)
            => remix && stage == 5 && actualCarnageFinale;

        /// <summary>
        /// Keeps each row's time and speaker and replaces the text by speaker. A speaker with no
        /// fixed line gets its old text after a Recorded transmission prefix; in transition_2, for
        /// example, lyra has no case and gets that prefix plus the old text.
        /// </summary>
        internal static List<(float, string, string)> Transition(
            string id, List<(float, string, string)> original)
        {
            if (id != "transition_1" && id != "transition_2") return original;
            // Builds a new list, so the caller's list is not modified.
            var rows = new List<(float, string, string)>(original.Count);
            foreach (var row in original)
            {
                string replacement;
                replacement = id == "transition_1" ? row.Item2 switch
                {
                    "carnage" => "Recorded command: deploy Nullwyrm. That failed order is all this trace can repeat.",
                    "codebreaker" => "The founder keys were revoked. This is a hostile recording; the original victory stands.",
                    "fennoria" => "ARCHIVED EXTINCTION ENGINE. LOADING NULLWYRM TRACE.",
                    "lyra" => "The real recovery channel stays private. We contain this copy without rewriting anyone.",
                    _ => "Recorded transmission: " + row.Item3
                } : row.Item2 switch
                {
                    "carnage" => "Recorded command: disconnect. The network is replaying the old collapse.",
                    "fennoria" => "ARCHIVED HOST PATTERN. LOADING FUSION TRACE.",
                    "angela" => "The real city is safe. Hold this return channel while we sever the copied host.",
                    "paladin" => "The refuge remains protected. We finish the trace here; nobody returns to the core.",
                    "seltavik" => "Every real door stays open. Break the copy, keep what we rebuilt.",
                    _ => "Recorded transmission: " + row.Item3
                };
                rows.Add((row.Item1, row.Item2, replacement));
            }
            return rows;
        }

        /// <summary>
        /// Copies each row and sets its text to the prefixed original unless the key and speaker
        /// have a fixed line. In finale_escalate_2, the row spoken by the current hero gets a
        /// hero-specific answer, and heroes not listed get a general line.
        /// </summary>
        internal static List<Dictionary<string, object>> Priority(
            string key, List<Dictionary<string, object>> original, string hero)
        {
            if (key != "finale_system_conflict" && key != "finale_escalate_2" &&
                key != "finale_escalate_3") return original;
            var rows = new List<Dictionary<string, object>>(original.Count);
            foreach (var source in original)
            {
                var row = new Dictionary<string, object>(source);
                // A who that is not a string gives a null speaker, which matches none of the cases
                // below.
                string speaker = source.TryGetValue("who", out var w) ? w as string : "";
                string text = "Recorded transmission: " +
                              (source.TryGetValue("text", out var t) ? t as string : "");
                if (key == "finale_system_conflict")
                {
                    if (speaker == "carnage")
                        text = "Recorded command conflict: the old orders cannot control the real channel.";
                    if (speaker == "fennoria")
                        text = "ARCHIVED TARGETING FAILURE. NULLWYRM TRACE OVERRIDE ACTIVE.";
                }
                else if (key == "finale_escalate_2")
                {
                    if (speaker == "fennoria")
                        text = "REPLAY THE OLD CHOICE. REPLACE THE RETURN CHANNEL WITH THE MODEL.";
                    if (speaker == hero)
                        text = hero switch
                        {
                            "seltavik" => "I already chose the open door. Your recording doesn't change it.",
                            "angela" => "We checked the real bridge together. Your old model cannot replace it.",
                            "lyra" => "Those profiles stay private. The real team's channel is not yours.",
                            "paladin" => "They chose their own route. The refuge still stands; I protect it.",
                            _ => "I choose the real return channel. I won't rewrite anyone to make this copy obey."
                        };
                }
                else
                {
                    if (speaker == "codebreaker")
                        text = "The copied nodes are exposed. Break those links while it recovers; stay off the marked ground.";
                    if (speaker == "carnage")
                        text = "Recorded identity fragment: Eric. The original collapse is over; this is its hostile trace.";
                    if (speaker == "fennoria")
                        text = "ARCHIVED IDENTITY PATTERN. LIVE CONTROL NOT REQUIRED.";
                }
                row["text"] = text;
                rows.Add(row);
            }
            return rows;
        }
    }

    /// <summary>
    /// Holds the state of one side-op run. The collections are readonly fields, so a run empties
    /// them with Clear instead of replacing them; the other fields are public values that callers
    /// set.
    /// </summary>
    public class SideOpRun
    {
        /// <summary>
        /// site starts as arlington; the other strings start empty rather than null.
        /// </summary>
        public string id = "", title = "", giver = "", site = "arlington", mechanic = "", biome = "",
            summary = "", hubReturnJson = "", campaignJson = "";
        public Dictionary<string, object> mission;
        public DeadnetLayout layout; public System.Random rng;
        public int requestedSeed, acceptedSeed, returnStage, deaths, kills;
        public readonly HashSet<int> visited = new HashSet<int>();
        public readonly HashSet<Foe> credited = new HashSet<Foe>();
        public readonly HashSet<Pickup> objects = new HashSet<Pickup>();
        public readonly List<Vector2> placed = new List<Vector2>();
        public bool replay, complete, rewarded, story;
        internal Game.SideOpMechanic mech;
        public Pickup exit, channel;
        public float seconds, channelTime, channelNeed, toastClock;
        public string channelLabel = "";
        public Vector2 hubPosition, start, checkpoint;
    }

    /// <summary>
    /// Reads the story_arcs file through the catalog cache. Plain flags are stored as they are, and
    /// decisions as id=option entries, in the same profile flags list, which State guarantees
    /// exists.
    /// </summary>
    public static class StoryArcs
    {
        public static Dictionary<string, object> Data => NarrativeCatalog.Obj("story_arcs");
        public static Dictionary<string, object> Beats => J.Obj(Data, "beats");
        public static Dictionary<string, object> Decisions => J.Obj(Data, "decisions");
        public static List<object> Flags => NarrativeCatalog.List("flags");

        public static bool Flag(string flag) => Flags.Contains(flag);
        /// <summary>
        /// Returns the text after the first entry that begins with id=, or an empty string when
        /// there is none. The = in the prefix keeps id route from matching routes=x; with flag
        /// route=north, Decision of route returns north.
        /// </summary>
        public static string Decision(string id)
        {
            foreach (object raw in Flags)
            {
                string flag = J.S(raw, "");
                if (flag.StartsWith(id + "=")) return flag.Substring(id.Length + 1);
            }
            return "";
        }
        /// <summary>
        /// Adds a flag only once, so repeated calls do not create duplicates.
        /// </summary>
        public static void Set(string flag) { if (!Flag(flag)) Flags.Add(flag); }
        /// <summary>
        /// Removing every earlier id= entry before adding the new one keeps at most one option per
        /// decision, so deciding route twice leaves only the latest choice.
        /// </summary>
        public static void Decide(string id, string option)
        {
            Flags.RemoveAll(f => J.S(f, "").StartsWith(id + "="));
            Flags.Add(id + "=" + option);
        }
        /// <summary>
        /// A seen: prefix checks the seen list for the rest of the string. Any other condition is
        /// looked up as a flag, so a decision can be tested as id=option.
        /// </summary>
        static bool Holds(string condition)
        {
            if (condition.StartsWith("seen:")) return NarrativeCatalog.Has("seen", condition.Substring(5));
            return Flag(condition);
        }
        /// <summary>
        /// A row passes only when every requires condition holds, no unless condition holds, and
        /// unless_hero is empty or names a different hero. A row with none of these keys always
        /// passes.
        /// </summary>
        public static bool Allowed(Dictionary<string, object> row, string hero)
        {
            foreach (string condition in J.Strings(J.Get(row, "requires")))
                if (!Holds(condition)) return false;
            foreach (string condition in J.Strings(J.Get(row, "unless"))) if (Holds(condition)) return false;
            string excluded = J.S(row, "unless_hero", "");
            return excluded.Length == 0 || excluded != hero;
        }
        /// <summary>Returns "cycle:color:role:suffix" for a side op or
        /// "0:district:p#:suffix" for a comic-node op, or "" for non-additive beats.</summary>
        public static string Key(Dictionary<string, object> beat, string suffix)
        {
            // A beat with no expansion_id, or with a mission_id of fewer than four
            // underscore-separated parts, gets no key. Example: mission_id op_2_east_blue,
            // story_role giver and suffix intro give 2:blue:giver:intro. story_role falls back to
            // role, then to empty.
            if (beat == null || !J.Has(beat, "expansion_id")) return "";
            var parts = J.S(beat, "mission_id", "").Split('_');
            if (parts.Length < 4) return "";
            if (J.B(beat, "comic69", false))
            {
                // District, node and suffix together are the unique identity.
                if (!J.Has(beat, "comic_district")) return "";
                // The comic form uses mission_id only for the length check: district 4, sector 7
                // and suffix intro give 0:4:p7:intro.
                return "0:" + J.I(beat, "comic_district", 0) + ":p" +
                       J.I(beat, "comic_sector", 0) + ":" + suffix;
            }
            return parts[1] + ":" + parts[3] + ":" + J.S(beat, "story_role",
                                                        J.S(beat, "role", "")) + ":" + suffix;
        }
        /// <summary>
        /// Applies the same filter and Resolve as catalog events, but without the lyra routing or
        /// the ending reaction.
        /// </summary>
        public static List<Dictionary<string, object>> Rows(string key, string hero)
        {
            var rows = new List<Dictionary<string, object>>();
            foreach (object raw in J.Arr(Beats, key))
            {
                var row = J.Obj(raw); if (!Allowed(row, hero)) continue;
                rows.Add(NarrativeCatalog.Resolve(row, hero));
            }
            return rows;
        }
        public static string DecisionFor(string key)
        {
            // Returns the id of the first decision whose key field matches, in the dictionary's
            // enumeration order, or an empty string.
            foreach (var d in Decisions) if (J.S(J.Obj(d.Value), "key", "") == key) return d.Key;
            return "";
        }
        /// <summary>
        /// A set flag that names an entry in ending_reaction_variants with text for this hero
        /// overrides the default from ending_reactions. The first such entry in enumeration order
        /// wins, and the default lookup passes an empty string as its fallback.
        /// </summary>
        public static string EndingReaction(string hero)
        {
            foreach (var decision in J.Obj(Data, "ending_reaction_variants"))
                if (Flag(decision.Key) && J.Obj(decision.Value).ContainsKey(hero))
                    return J.S(J.Obj(decision.Value), hero, "");
            return J.S(J.Obj(Data, "ending_reactions"), hero, "");
        }

        /// <summary>
        /// A done row is in range exactly when the campaign is done. Once the campaign is done,
        /// every other row is out of range. Before that, from is a lower bound and until an
        /// inclusive upper bound on the stage: from 2 and until 4 pass for stages 2 to 4 and fail
        /// at 5, and a row with neither bound passes at any stage.
        /// </summary>
        static bool InRange(Dictionary<string, object> entry, int storyStage, bool done)
        {
            if (J.B(entry, "done", false)) return done;       // post-campaign refuge
            if (done && !J.Has(entry, "until")) return false;
            if (J.Has(entry, "from") && storyStage < J.I(entry, "from", 0)) return false;
            // A later high stage can no longer resurrect the old ask. Only the
            // dedicated done row speaks without an upper stage bound.
            return !J.Has(entry, "until") || (!done && storyStage <= J.I(entry, "until", 0));
        }
        /// <summary>
        /// Returns the lines of the first row that is both in range and allowed for the hero, so
        /// row order in the file sets priority. Returns an empty list when no row matches.
        /// </summary>
        public static List<string> HubTalk(string kind, int storyStage, bool done, string hero)
        {
            foreach (object raw in J.Arr(J.Obj(Data, "hub_talk"), kind))
            {
                var row = J.Obj(raw);
                if (InRange(row, storyStage, done) && Allowed(row, hero))
                    return J.Strings(J.Get(row, "lines"));
            }
            return new List<string>();
        }
        public static List<string> RefugeNews(int storyStage, bool done)
        {
            var lines = new List<string>();
            foreach (object raw in J.Arr(Data, "refuge_news"))
            {
                var row = J.Obj(raw);
                // A done row shows only after completion. Any other row shows once storyStage
                // reaches its from value, with a missing from counting as 0, and every such row
                // also shows after completion. Unlike HubTalk, every matching row adds its line.
                if ((J.B(row, "done", false) ? done : done || storyStage >= J.I(row, "from", 0)))
                    lines.Add(J.S(row, "text", ""));
            }
            // Include the active side-op category here so the visible feed
            // remains one story surface.
            lines.AddRange(Game.SideOpNewsLines());
            return lines;
        }
        /// <summary>
        /// Each row is an array of time, speaker and text, with an optional fourth marker. Rows
        /// with fewer than three values are skipped, and the time is read as a float with 0 passed
        /// as its default.
        /// </summary>
        public static List<(float, string, string)> Finale(string id, string hero)
        {
            var rows = new List<(float, string, string)>();
            foreach (object raw in J.Arr(J.Obj(Data, "finale"), id))
            {
                var row = J.Arr(raw);
                if (row.Count < 3) continue;
                // Optional fourth value "unless_hero" drops the line when the
                // speaker is the hero being played.
                string who = J.S(row[1], "");
                if (row.Count > 3 && J.S(row[3], "") == "unless_hero" && who == hero) continue;
                rows.Add((J.F(row[0], 0), who, J.S(row[2], "")));
            }
            return rows;
        }
    }
}
