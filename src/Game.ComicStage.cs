/*
 * Drives the hub conversation panels, the stage-0 convention events and the deferred story scenes.
 * Hub talk picks a data-driven entry for the character and story stage, falling back to fixed
 * text. The convention flow runs as ComicStageReady, then ComicPrepare and ComicReady per beat,
 * then ComicDefeated for kills, and it shares the comicShutters, comicControl and comicWaiting
 * state. Story scenes are either queued as "stage:index:scene" strings and played in order at
 * mission end, or held as one pending boss-defeat entry that TickBossDefeatScene1634 starts once
 * the fight is fully over.
 */
using System;
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.UI;

namespace SeltaVik
{
    public partial class Game : MonoBehaviour
    {
        void LookoutTalk(string kind, int line = 0)
        {
            if (EndgamePreview.Active) { Resume(); return; }
            // The stage saved on the hub return record takes priority, and the current stage is
            // used only when no saved stage exists. Because && binds tighter than ||, the
            // codebreaker test only adds fullCampaignCompleted as a second way to count as done.
            int storyStage = J.I(J.Obj(Prefs.gateway, "hub_return"), "stage", stage);
            bool done = Prefs.campaignComplete || chosen == "codebreaker" && Prefs.fullCampaignCompleted;
            Dictionary<string, object> entry = LookoutEntry027(kind, storyStage, done, chosen);
            List<string> lines = entry != null ? J.Strings(J.Get(entry, "lines")) : new List<string>();
            if (lines.Count > 0) {
                line = Mathf.Clamp(line, 0, lines.Count - 1);
                storyTrace.Add("hub:" + kind + ":" + storyStage + ":" + line);
                string once = J.B(entry, "once") ? J.S(entry, "id", "") : "";
                // A one-time entry is marked seen only when its last line is shown. Leaving
                // partway through means the entry is offered again from the start.
                if (once.Length > 0 && line == lines.Count - 1 && !NarrativeCatalog.Has("seen", "hub:" + once)) { NarrativeCatalog.List("seen").Add("hub:" + once); Prefs.Save(false); }
                var talk = new List<(string, System.Action)>();
                // Each MORE press re-enters this method with the next index, so the entry is
                // looked up again every time.
                if (line + 1 < lines.Count) talk.Add(("MORE", delegate { LookoutTalk(kind, line + 1); }));
                SideOpOffers(talk, kind);
                talk.Add(("BACK TO THE LOOKOUT", Resume));
                menus.ShowPanel(NarrativeCatalog.Names[kind] + " / BREAKLINE LOOKOUT", lines[line], talk, kind, 0, 200f);
                return;
            }
            string text;
            // This fallback text is used only when no data entry matches, or when the matching
            // entry has no lines.
            switch (kind) {
                case "seltavik": text = done ? "Chaos is gone, but the network is still burning. We keep the bow ready and the city watch awake." : storyStage < 4 ? "We made it through the Purge Route. This lookout is our foothold. I'll scout the route to Arcade Crown." : "Karen's intel got us through Arcade Crown. The armory is ready for the Build Farm push."; break;
                case "angela": text = done ? "The Reality Bleed is quieter, not over. Bitsy and I are watching the city signals." : storyStage >= 4 ? "Arcade Crown left a trail of corrupted signals. I'll isolate the next breach before we move." : "DC's relay is stable. I'll keep our shields and the watch floor powered while we plan the next descent."; break;
                case "paladin": text = done ? "The city is safe enough to rebuild. I will keep the shelters protected while we contain the next assault." : storyStage >= 4 ? "The next approach is harsher. Check your armor here; no one goes into the Build Farm unprepared." : "The clinic and Shelter Nine are holding. We protect this refuge together, then open the way to Arcade Crown."; break;
                case "lyra": text = done ? "We can finally share a coffee without losing the uplink. The Deadnet and Slam gates still need a crew." : storyStage >= 4 ? "Karen's access is on the holo map. The rigs run the route simulations; take the clean line into the Build Farm." : "Welcome to our new command room. Arrow gear on the left, Sweatbox rigs on the right, watch floor straight ahead. Sam links us back to Arlington."; break;
                default: text = done ? "No more crowns. I use root access to free the profiles Fennoria still holds." : "Arcade Crown is behind us. I know its access routes, and I can help the team break the next layer."; break;
            }
            var options = new List<(string, System.Action)>();
            SideOpOffers(options, kind);
            options.Add(("BACK TO THE LOOKOUT", Resume));
            menus.ShowPanel(NarrativeCatalog.Names[kind] + " / BREAKLINE LOOKOUT", text, options, kind, 0, 200f);
        }
        /// <summary>
        /// Works in two passes, so an unseen one-time entry always beats a repeatable one. Within
        /// each pass, the first entry in data order that fits the stage, completion state and hero
        /// is returned. Null means nothing matched.
        /// </summary>
        static Dictionary<string, object> LookoutEntry027(string kind, int storyStage, bool done, string hero)
        {
            List<object> entries = J.Arr(J.Obj(StoryArcs.Data, "hub_talk"), kind);
            foreach (bool once in new[] { true, false })
                foreach (object raw in entries) {
                    Dictionary<string, object> entry = J.Obj(raw);
                    if (J.B(entry, "once") == once && InRange027(entry, storyStage, done) && StoryArcs.Allowed(entry, hero) && (!once || !NarrativeCatalog.Has("seen", "hub:" + J.S(entry, "id", "")))) return entry;
                }
            return null;
        }
        string SamRelayLine027(int storyStage, bool done)
        {
            foreach (object raw in J.Arr(StoryArcs.Data, "sam_relay")) { Dictionary<string, object> entry = J.Obj(raw); if (InRange027(entry, storyStage, done) && StoryArcs.Allowed(entry, chosen)) return J.S(entry, "text", ""); }
            return null;
        }
        /// <summary>
        /// An entry flagged "done" matches only after completion. When done is true, every other
        /// entry fails, either at the first check or at the "until" check. With from=2 and until=4
        /// and the campaign not done, stage 3 matches and stage 5 does not. An entry with neither
        /// bound matches at every stage until completion.
        /// </summary>
        static bool InRange027(Dictionary<string, object> entry, int storyStage, bool done)
        {
            if (J.B(entry, "done")) return done;
            if (done && !J.Has(entry, "until")) return false;
            if (J.Has(entry, "from") && storyStage < J.I(entry, "from", 0)) return false;
            if (J.Has(entry, "until") && (done || storyStage > J.I(entry, "until", 0))) return false;
            return true;
        }
        void CapitalRelayMenu()
        {
            if (EndgamePreview.Active) { ShowPreviewHubTransit(); return; }
            int storyStage = J.I(J.Obj(Prefs.gateway, "hub_return"), "stage", stage);
            // Unlike LookoutTalk, completion here counts only campaignComplete.
            bool done = Prefs.campaignComplete;
            List<string> news = StoryArcs.RefugeNews(storyStage, done);
            // The data-driven relay line wins, and the built-in text is used only when
            // SamRelayLine027 returns null.
            string text = SamRelayLine027(storyStage, done) ?? (done ? "Arlington is ours again. The ramp at the lookout is getting widened; I drew the plans. Contracts help the refuge rebuild faster." : "The relay connects Capital Refuge to Arlington Haven. The team is at the lookout. The leg slows me down. The radio doesn't.");
            if (news.Count > 0) text = text + "\n\nFROM THE REFUGE\n" + string.Join("\n", news);
            var options = new List<(string, System.Action)> {
                ("RECOVERY CONTRACTS", ShowContracts),
                ("TRAVEL TO ARLINGTON HAVEN", delegate { SwitchHaven("arlington"); }),
                ("CAMPAIGN TRANSIT", TravelMenu),
                ("HUB GUIDE / VENDORS & PURPOSE", ShowHubGuide),
                ("STAY IN CAPITAL REFUGE", Resume)
            };
            SideOpOffers(options, "sam");
            menus.ShowPanel("SAM / CAPITAL RELAY", text, options, "sam", 0, 200f);
        }
        public float ComicReveal { get { return comicReveal; } }
        /// <summary>
        /// Convention events run only on stage 0 in the main world, outside the haven and the side
        /// modes, and not in the alternate timeline.
        /// </summary>
        bool ComicActive { get { return stage == 0 && !InHaven && deadnet == null && slam == null && !AlternateTimeline.Active(chosen) && world != null; } }
        static bool ComicDone(string key) { return NarrativeCatalog.Has("seen", "comic69:" + key); }
        /// <summary>
        /// Saves the loadout on every call, even when the key was already recorded.
        /// </summary>
        void ComicMark(string key) { if (!ComicDone(key)) NarrativeCatalog.List("seen").Add("comic69:" + key); SaveLoadout(false); }
        static void Remember(string list, string key) { if (!NarrativeCatalog.Has(list, key)) NarrativeCatalog.List(list).Add(key); }
        void ComicStageReady()
        {
            // Clears all convention state first, so a world that fails the checks below leaves no
            // stale props or pending reveal.
            comicShutters.Clear(); comicControl = null; comicTransmission = null; comicWaiting = ""; comicReveal = 0;
            if (!ComicActive || world.zones.Count < 8) return;
            string[] plates = { "COMIC-CON / WELCOME", "REGISTRATION / BADGES", "VENDOR HALL / COLLECTIBLES", "ARTIST ALLEY / LIVE SKETCHES", "COSPLAY / PHOTO STAGE", "TABLETOP / OPEN DEMOS", "FOOD COURT / COMMUNITY", "MAIN STAGE / SAM", "BACKSTAGE / CREW" };
            // Nine plates are placed, one per zone, up to the number of zones. Even indices get
            // the warm colour and odd ones the cyan colour.
            for (int i = 0; i < plates.Length && i < world.zones.Count; i++) {
                GameObject sign = new GameObject("ConventionWayfinding_" + i); sign.transform.SetParent(world.transform, false);
                // Only the first plate goes through ComicFreePosition. The rest snap to the
                // walkable point nearest their zone centre.
                sign.transform.position = i == 0 ? (Vector3)ComicFreePosition(Iso.World(world.zones[0].at), new Vector2(230, -70)) : (Vector3)world.NearestWalkable(Iso.World(world.zones[i].at), 0);
                labels.AddPlate(sign.transform, new Vector2(0, 200), plates[i], V.Hex(i % 2 == 0 ? "ffc87a" : "73dded"), 14);
            }
            // Once the signal or the boss event is done, the console is rebuilt in zone 7 already
            // in its finished colour and label. ComicPrepare would not spawn it again, because it
            // skips finished events.
            if (ComicDone("signal") || ComicDone("sam")) {
                Vector2 center = Iso.World(world.zones[7].at);
                comicControl = ComicPropAt("objective_console", ComicFreePosition(center, new Vector2(180, -65)), 0.65f);
                if (comicControl != null) { comicControl.visual.color = V.Hex("72d7e1"); comicTransmission = labels.AddPlate(comicControl.transform, new Vector2(0, 175), "SWEATBOX / ACTIVE TEST TRANSFER", V.Hex("7be2ec"), 15); }
            }
        }
        static string ComicEvent(Dictionary<string, object> beat)
        {
            // Maps a convention beat to an event key: authored index 2 or 7, or sector 2 with
            // district 1 or 3. An empty string means the beat has no convention event.
            if (beat == null || !J.B(beat, "comic69")) return "";
            int index = J.I(beat, "authored_index", -1);
            if (index == 2) return "rescue";
            if (index == 7) return "signal";
            if (J.Has(beat, "comic_district") && J.I(beat, "comic_sector", 0) == 2) { int d = J.I(beat, "comic_district", 0); if (d == 1) return "attendees"; if (d == 3) return "exhibition"; }
            return "";
        }
        void ComicPrepare(Dictionary<string, object> beat)
        {
            if (!ComicActive) return;
            string evt = ComicEvent(beat); if (evt.Length == 0 || ComicDone(evt)) return;
            // A zone index past the end of the list skips the props entirely.
            int zone = J.I(beat, "zone", 0); if (zone >= world.zones.Count) return;
            Vector2 center = Iso.World(world.zones[zone].at);
            if (evt == "signal") {
                comicControl = ComicPropAt("objective_console", ComicFreePosition(center, new Vector2(180, -65)), 0.65f);
                if (comicControl != null) comicTransmission = labels.AddPlate(comicControl.transform, new Vector2(0, 175), "ATLAS / LOCKDOWN ACTIVE", V.Hex("ff6974"), 15);
                return;
            }
            // Each event other than the signal gets a blocking bulkhead, stored under its event
            // key so that ComicReady can open it later.
            ComicProp gate = ComicPropAt("service_bulkhead", ComicFreePosition(center, new Vector2(190, -45)), 0.7f);
            if (gate == null) return; comicShutters[evt] = gate;
            gate.curtain = CurtainMesh(gate.transform);
            // The status light sorts two above the gate and the curtain one above, so both draw
            // over the gate sprite.
            gate.statusLight = Art.Renderer(gate.transform, "StatusLight", Art.Glow, Art.AdditiveMat, Depth.Of(gate.transform.position.y) + 2);
            gate.statusLight.transform.localPosition = new Vector3(0, 15); Art.Fit(gate.statusLight, new Vector2(100, 48)); gate.statusLight.color = V.Hex("f2535e");
        }
        /// <summary>
        /// Returns true when the beat may continue. The first time the hero comes within 420 units,
        /// the event fires and the method returns false. Later calls count comicReveal down by dt
        /// and release the beat once it reaches zero, after about 1.15 seconds.
        /// </summary>
        bool ComicReady(Dictionary<string, object> beat, float dt)
        {
            if (!ComicActive) return true; string evt = ComicEvent(beat); if (evt.Length == 0) return true;
            // This check comes before ComicDone on purpose. The event is marked done in the same
            // call that starts the wait, so checking ComicDone first would release the beat on the
            // next frame and skip the reveal delay.
            if (comicWaiting == evt) { comicReveal = Mathf.Max(0, comicReveal - dt); return comicReveal <= 0; }
            if (ComicDone(evt)) return true;
            // The zone index is clamped here, unlike in ComicPrepare, so a bad index still
            // resolves to a real zone.
            Vector2 work = Iso.World(world.zones[Mathf.Clamp(J.I(beat, "zone", 0), 0, world.zones.Count - 1)].at);
            if (Vector2.Distance(hero.Position, work) > 420f) { objective = evt == "rescue" ? "Return to Artist Alley" : (evt == "signal" ? "Reach the stage control link" : "Reach the freed crossing"); return false; }
            comicWaiting = evt; comicReveal = 1.15f;
            if (evt == "signal") {
                if (comicControl != null) { comicControl.visual.color = V.Hex("72d7e1"); if (comicTransmission != null) { comicTransmission.text = "SWEATBOX / ACTIVE TEST TRANSFER"; comicTransmission.color = V.Hex("7be2ec"); } Burst(comicControl.transform.position, 145f, V.Hex("59d6e8"), .65f, 2, 0, false, false); }
                EmitStory("comic69_signal"); Remember("original_identities", "convention_remaining_attendees");
            } else {
                // A missing or destroyed gate only skips the visual change, and the story event
                // and progress record still go ahead.
                ComicProp gate; if (comicShutters.TryGetValue(evt, out gate) && gate != null) { OpenShutter(gate); if (gate.statusLight != null) gate.statusLight.color = V.Hex("64e4cb"); }
                EmitStory(evt == "rescue" ? "comic69_rescue" : "comic69_exhibition"); Remember("rescued_groups", "comic69:" + evt);
            }
            ComicMark(evt); return false;
        }
        void ComicDefeated(Foe foe)
        {
            if (!ComicActive) return;
            // The boss kill for this stage records its key once. It returns early whether or not
            // the key was new, so it never counts toward the human event.
            if (foe == boss && foe.kind == "bear") { if (!ComicDone("sam")) { Burst(foe.Position + new Vector2(0, 70), 100, V.Hex("72dfd2"), .65f, 2, 0, false, false); ComicMark("sam"); } return; }
            // Only the first non-boss kill after the event is enabled triggers the human event,
            // and later kills are ignored.
            if (foe.boss || ComicDone("human")) return;
            Vector2 at = world.NearestWalkable(foe.Position, 0); Burst(at, 90, V.Hex("66d4d1"), .5f, 2, 0, false, false); ComicMark("human"); EmitStory("comic69_human");
        }
        ComicProp ComicPropAt(string kind, Vector2 at, float factor)
        {
            // Returns null when the module entry is empty or its texture cannot be loaded, and
            // every caller checks for this.
            Dictionary<string, object> module = J.Obj(Json.Load("environments/expansion36/modules"), kind);
            Texture2D tex = Resources.Load<Texture2D>("environments/expansion36/" + J.S(module, "texture", kind + ".png").Replace(".png", "")); if (module.Count == 0 || tex == null) return null;
            GameObject root = new GameObject("Comic_" + kind); root.transform.SetParent(world.transform, false); root.transform.position = at;
            ComicProp prop = root.AddComponent<ComicProp>(); Vector2 anchor = J.V2(J.Get(module, "anchor"));
            // The anchor is in pixels measured from the top-left, while the sprite pivot is
            // normalised from the bottom-left, so y is flipped. An anchor of (100, 300) on a
            // 200×400 texture gives a pivot of (0.5, 0.25). One pixel per unit keeps world sizes
            // equal to pixel sizes.
            Sprite sprite = Sprite.Create(tex, new Rect(0, 0, tex.width, tex.height), new Vector2(anchor.x / tex.width, 1 - anchor.y / tex.height), 1, 0, SpriteMeshType.FullRect);
            prop.visual = Art.Renderer(root.transform, "Visual", sprite, Art.SpriteMat, Depth.Of(at.y));
            prop.visual.transform.localScale = Vector3.one * factor * J.F(module, "native_scale", 1f); prop.visual.color = new Color(0.82f, 0.77f, 0.7f);
            // Only modules with a collision list block cells. The blocked cells are kept on the
            // prop so OpenShutter can release them.
            if (J.Has(module, "collision")) prop.cells = world.BlockArea(at, J.Arr(module, "collision"), factor);
            return prop;
        }
        Vector2 ComicFreePosition(Vector2 center, Vector2 offset)
        {
            // Tries up to 24 rotations of the offset, stepped by about the golden angle so the
            // samples spread around the centre. It rejects spots under 110 units from the centre,
            // spots out of sight of it, and spots within 170 units of an existing gate or the
            // console.
            for (int i = 0; i < 24; i++) { Vector2 at = world.NearestWalkable(center + V.Rotated(offset, i * 2.39996f), 0); if (Vector2.Distance(at, center) < 110 || !world.ClearSight(center, at)) continue; bool clear = true; foreach (ComicProp other in comicShutters.Values) if (other != null && Vector2.Distance(other.transform.position, at) < 170) clear = false; if (comicControl != null && Vector2.Distance(comicControl.transform.position, at) < 170) clear = false; if (clear) return at; }
            // If every try fails, it falls back to the unrotated offset, and that spot may overlap
            // other props.
            return world.NearestWalkable(center + offset, 0);
        }
        /// <summary>
        /// Frees the gate's collision cells, then blocks two single cells at fixed offsets from the
        /// gate's position.
        /// </summary>
        void OpenShutter(ComicProp gate) { world.Unblock(gate.cells); gate.cells.Clear(); gate.open = true; foreach (Vector2 off in new[]{new Vector2(-34,28), new Vector2(35,-2)}) world.BlockCell((Vector2)gate.transform.position + off); }
        MeshRenderer CurtainMesh(Transform parent)
        {
            // Draws six parallel diagonal strokes, each 14 units lower than the one before, over a
            // quad drawn behind them.
            var lines = new List<(Vector2, Vector2)>(); for (int i = 0; i < 6; i++) lines.Add((new Vector2(-32, 120 - i * 14), new Vector2(35, 92 - i * 14)));
            return LineMesh(parent, "Curtain", lines, 1.5f, new Color(1,.5f,.5f,.85f), Depth.Of(parent.position.y) + 1, new[]{new Vector2(-32,126), new Vector2(35,98), new Vector2(35,14), new Vector2(-32,42)}, new Color(1,.16f,.24f,.68f));
        }
        /// <summary>
        /// Builds one mesh from coloured quads. The optional panel is emitted first, so its
        /// triangles come before the lines. Each line then becomes a quad of the given width.
        /// </summary>
        MeshRenderer LineMesh(Transform parent, string name, List<(Vector2 a, Vector2 b)> lines, float width, Color color, int order, Vector2[] panel = null, Color panelColor = default)
        {
            GameObject root = new GameObject(name); root.transform.SetParent(parent, false); var vertices = new List<Vector3>(); var colors = new List<Color>(); var triangles = new List<int>();
            void Quad(Vector2 p0, Vector2 p1, Vector2 p2, Vector2 p3, Color tint) { int b = vertices.Count; vertices.Add(p0); vertices.Add(p1); vertices.Add(p2); vertices.Add(p3); for (int k = 0; k < 4; k++) colors.Add(tint); triangles.AddRange(new[]{b,b+1,b+2,b,b+2,b+3}); }
            if (panel != null) Quad(panel[0], panel[1], panel[2], panel[3], panelColor);
            // Each line is widened by half its width on either side of its perpendicular. A line
            // from (0,0) to (10,0) with width 2 gets corners one unit above and one unit below
            // both ends.
            foreach (var line in lines) { Vector2 direction = (line.b - line.a).normalized; Vector2 offset = V.Orthogonal(direction) * width * .5f; Quad(line.a + offset, line.b + offset, line.b - offset, line.a - offset, color); }
            Mesh mesh = new Mesh { vertices = vertices.ToArray(), colors = colors.ToArray() }; mesh.SetTriangles(triangles, 0); root.AddComponent<MeshFilter>().sharedMesh = mesh; var renderer = root.AddComponent<MeshRenderer>(); renderer.sharedMaterial = Art.SpriteMat; renderer.sortingOrder = order; return renderer;
        }

        static bool MajorFight1634(Dictionary<string, object> beat) { return J.B(beat, "campaign_boss") || J.B(beat, "identity_echo"); }
        bool OriginalChapterScenes1634 { get { return !FarmingActive && !CampaignProgression.IsInferno(chosen) && !AlternateTimeline.Active(chosen) && !ReplayRemixActive; } }
        /// <summary>
        /// Returns the live list for the key, creating it if needed. If the key holds something
        /// that is not a List&lt;object&gt;, it is replaced with an empty list.
        /// </summary>
        static List<object> NarrativeList1634(string key) { Dictionary<string, object> data = NarrativeCatalog.State; object raw; List<object> values = data.TryGetValue(key, out raw) ? raw as List<object> : null; if (values == null) data[key] = values = new List<object>(); return values; }
        static bool Recorded1634(string key, string entry) { List<object> values = J.Get(Prefs.narrative, key) as List<object>; return values != null && values.Contains(entry); }
        /// <summary>
        /// A pending entry counts only for the hero who queued it and only while its "stage:"
        /// prefix matches the current stage.
        /// </summary>
        internal bool BossDefeatScenePending1634 { get { return bossDefeatPending1634.Length > 0 && bossDefeated && bossDefeatHero1634 == chosen && bossDefeatPending1634.StartsWith(stage + ":", StringComparison.Ordinal); } }
        internal string ContinueLabel1634(string id) { return labelText1634.Length > 0 && id == labelScene1634 ? labelText1634 : null; }
        bool DeferToMissionEnd1634(Dictionary<string, object> beat, int index, string scene)
        {
            // Returning false means the scene plays now: in preview, for boss or echo fights, or
            // for stage:index pairs kept mid-mission. Otherwise the scene is queued once as
            // "stage:index:scene".
            if (EndgamePreview.Active || MajorFight1634(beat) || KeepMidMission1634.Contains(stage + ":" + index)) return false;
            List<object> queue = NarrativeList1634(MissionEndScenes1634); string entry = stage + ":" + index + ":" + scene; if (!queue.Contains(entry)) queue.Add(entry); return true;
        }
        bool MissionEndScenePending1634(string scene) { List<object> values = J.Get(Prefs.narrative, MissionEndScenes1634) as List<object>; if (values == null) return false; foreach (object raw in values) { string entry = raw as string; if (entry != null && entry.EndsWith(":" + scene, StringComparison.Ordinal)) return true; } return false; }
        void QueueBossDefeatScene1634(Dictionary<string, object> beat)
        {
            // Only campaign-boss beats in the original chapter flow queue a scene. The stage must
            // also have a scene with content for the hero, and the scene must not be recorded as
            // shown already.
            if (EndgamePreview.Active || !J.B(beat, "campaign_boss") || !OriginalChapterScenes1634) return; string scene;
            if (!BossDefeatScenes1634.TryGetValue(stage, out scene) || NarrativeCatalog.Scene(scene, chosen).Count == 0) return;
            string entry = stage + ":" + scene; if (Recorded1634(BossDefeatShown1634, entry)) return; bossDefeatPending1634 = entry; bossDefeatHero1634 = chosen;
        }
        void StartBossDefeatScene1634(string entry)
        {
            // Clears the pending entry before showing the scene, so TickBossDefeatScene1634 cannot
            // start it a second time. The override label lasts until the scene closes.
            string scene = entry.Substring(entry.IndexOf(':') + 1); bossDefeatPending1634 = ""; labelScene1634 = scene; labelText1634 = "RETURN TO GAME";
            ShowStory(scene, delegate {
                // The scene is recorded as shown only when it finishes, and play resumes only if
                // the game is still in Story mode.
                List<object> shown = NarrativeList1634(BossDefeatShown1634); if (!shown.Contains(entry)) shown.Add(entry); Prefs.Save(false); labelScene1634 = labelText1634 = "";
                if (mode == GameMode.Story) EnterPlay();
            });
        }
        bool TickBossDefeatScene1634()
        {
            // A pending entry left by another hero or another stage is dropped rather than kept.
            if (bossDefeatPending1634.Length == 0) return false; if (bossDefeatHero1634 != chosen || !bossDefeatPending1634.StartsWith(stage + ":", StringComparison.Ordinal)) { bossDefeatPending1634 = ""; return false; }
            // Waits until play is running in the main world with the boss down, every beat
            // consumed and no encounter active.
            if (mode != GameMode.Play || InHaven || deadnet != null || slam != null || !bossDefeated || encounter < beats.Count || encounterActive) return false;
            StartBossDefeatScene1634(bossDefeatPending1634); return true;
        }
        bool BossDefeatSceneOwed1634(string scene) { return OriginalChapterScenes1634 && NarrativeCatalog.Scene(scene, chosen).Count > 0 && !Recorded1634(BossDefeatShown1634, stage + ":" + scene); }
        void PlayOwedBossDefeatScene1634(string scene) { StartBossDefeatScene1634(stage + ":" + scene); }
        bool BossDefeatSceneDone1634(string scene)
        {
            if (!OriginalChapterScenes1634 || NarrativeCatalog.Scene(scene, chosen).Count == 0) return false;
            // Removing the record consumes it. The result is true only if a "stage:scene" record
            // existed and was removed.
            List<object> shown = J.Get(Prefs.narrative, BossDefeatShown1634) as List<object>; return shown != null && shown.Remove(stage + ":" + scene);
        }
        void PlayMissionEndScenes1634(System.Action then)
        {
            // Replay remix skips every queued scene and goes straight to the continuation.
            labelScene1634 = labelText1634 = ""; if (ReplayRemixActive) { then(); return; }
            List<object> queue = J.Get(Prefs.narrative, MissionEndScenes1634) as List<object>; int best = -1, bestStage = int.MaxValue, bestIndex = int.MaxValue; string bestScene = "";
            // Picks the entry with the lowest stage no higher than the current one, breaking ties
            // by the lowest beat index. Malformed entries and entries from later stages are
            // skipped and left in the queue.
            if (queue != null) for (int i = 0; i < queue.Count; i++) { string[] parts = (queue[i] as string ?? "").Split(':'); int stageValue, eventValue; if (parts.Length == 3 && int.TryParse(parts[0], out stageValue) && int.TryParse(parts[1], out eventValue) && stageValue <= stage && (stageValue < bestStage || (stageValue == bestStage && eventValue < bestIndex))) { best = i; bestStage = stageValue; bestIndex = eventValue; bestScene = parts[2]; } }
            // Each scene removes its own entry from a freshly read list, saves, then recurses.
            // With queue ["2:5:a", "1:9:b", "1:3:c"] at stage 2, the order is c, then b, then a,
            // and then the continuation runs.
            if (best < 0) { then(); return; } string entry = (string)queue[best]; labelScene1634 = bestScene; labelText1634 = "CONTINUE"; ShowStory(bestScene, delegate {
                List<object> latest = J.Get(Prefs.narrative, MissionEndScenes1634) as List<object>; if (latest != null) latest.Remove(entry); Prefs.Save(false); PlayMissionEndScenes1634(then);
            });
        }
        /// <summary>
        /// The field is wanted only on stage 1 while the architect boss is alive. The other
        /// conditions are a living hero outside menus and death, a hero other than lyra or
        /// codebreaker, the main world, and a story trace that already records the begin_1_9 event.
        /// </summary>
        bool GuardianFieldWanted027 { get { return hero != null && !hero.dead && world != null && stage == 1 && mode != GameMode.Menu && mode != GameMode.Dead && boss != null && !boss.dead && boss.kind == "architect" && chosen != "lyra" && chosen != "codebreaker" && !AlternateTimeline.Active(chosen) && !EndgamePreview.Active && deadnet == null && slam == null && !InHaven && storyTrace.Contains("event:begin_1_9"); } }
        internal bool GuardianFieldActive027 { get { return guardianRoot027 != null; } }
        internal Vector2 GuardianFieldPosition027 { get { return guardianAt027; } }
    }
}
