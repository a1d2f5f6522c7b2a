/*
 * Runs a side operation, either a hub field request or the refuge's story job, from placing
 * interactive nodes through timed holds, kill rewards, death and revive, completion and the trip
 * back to the refuge. The shared state is the SideOpRun held in sideOp, and its mech object is
 * called back for nodes, finished holds, damage, kills, deaths and progress text. A provenance
 * value packs a release counter and a slot, and is passed to the mech with every damage event. The
 * second half plays story arc beats once each, offers or auto-resolves the decisions they unlock,
 * and feeds finale lines to the HUD.
 */
using System;
using System.Collections.Generic;
using UnityEngine;
namespace SeltaVik
{
    public partial class Game : MonoBehaviour
    {
        /// <summary>
        /// Registers the node in both the general pickups list and the run's objects, prefixes its
        /// key with "sideop:", and records its spot in placed only if that spot is not already
        /// listed.
        /// </summary>
        internal Pickup SideOpObject(Vector2 at, string title, int index, string key)
        { var room = Pickup.Create(this, actorsRoot, at, "node"); room.title = title; room.index = index; room.key = "sideop:" + key; pickups.Add(room); sideOp.objects.Add(room); if (!sideOp.placed.Contains(at)) sideOp.placed.Add(at); return room; }
        /// <summary>
        /// Tolerates a null run or pickup; also clears the hold if this node was being held, and
        /// marks the pickup opened before destroying it.
        /// </summary>
        internal void SideOpRemove(Pickup p)
        { if (sideOp != null) sideOp.objects.Remove(p); pickups.Remove(p); if (sideOp != null && sideOp.channel == p) sideOp.channel = null; if (p != null) { p.opened = true; Destroy(p.gameObject); } }
        internal Transform SideOpRoot => levelRoot;
        /// <summary>
        /// Returns true only when the mech accepts the node, and then takes the node out of both
        /// lists without destroying it. Nodes outside the run, a completed run, or any node touched
        /// during an active hold all return false.
        /// </summary>
        bool SideOpNode(Pickup node)
        {
            SideOpRun run = sideOp;
            if (run == null || node == null || run.complete || !run.objects.Contains(node)) return false;
            if (run.channel == node) { Toast("Hold position • " + run.channelLabel); return false; }
            if (run.channel != null) { Toast("Finish the current hold first"); sound.Play("denied"); return false; }
            bool ok = run.mech.Node(node);
            if (ok) { run.objects.Remove(node); pickups.Remove(node); }
            return ok;
        }
        /// <summary>
        /// The hold length is floored at 0.5 seconds, so a request of 0 still gives a half-second
        /// hold and SideOpChannelPercent never divides by zero.
        /// </summary>
        internal void SideOpBeginChannel(Pickup node, float seconds, string label)
        { var run = sideOp; run.channel = node; run.channelTime = 0; run.channelNeed = Mathf.Max(0.5f, seconds); run.channelLabel = label; sound.Play("spell"); }
        void TickSideOpChannel(float dt)
        {
            SideOpRun run = sideOp;
            // ReferenceEquals separates "no hold" from a held node whose Unity object was
            // destroyed; the latter equals null under == and is handled below as an interruption.
            if (ReferenceEquals(run.channel, null)) return;
            // A hold breaks if the node is gone or opened, or if the hero is more than 140 units
            // away; progress is lost, since a new hold starts again from zero.
            if (run.channel == null || run.channel.opened || Vector2.Distance(hero.Position, run.channel.Position) > 140.0f)
            { run.channel = null; Toast("HOLD INTERRUPTED • stay beside it until it completes"); return; }
            run.channelTime += dt; if (run.channelTime < run.channelNeed) return;
            // The hold is cleared before ChannelDone, so the mech may start another hold from
            // inside that callback.
            Pickup done = run.channel; run.channel = null; run.mech.ChannelDone(done);
        }
        /// <summary>
        /// For example, 1.3 of 2 seconds gives 65%; with no hold the text is empty.
        /// </summary>
        internal string SideOpChannelPercent() => sideOp.channel == null ? "" : (Mathf.FloorToInt(Mathf.Clamp01(sideOp.channelTime / sideOp.channelNeed) * 100f)) + "%";
        /// <summary>
        /// Without a run, mech or foe the damage passes through unchanged; otherwise the mech may
        /// change it, given the current provenance.
        /// </summary>
        public float SideOpIncoming(Foe foe, float amount, string damageType)
            => sideOp == null || sideOp.mech == null || foe == null ? amount : sideOp.mech.Incoming(foe, amount, damageType, sideOpProvenance);
        /// <summary>
        /// Only damage that actually landed, meaning a positive amount, is reported.
        /// </summary>
        public void SideOpLanded(Foe foe, float dealt, string damageType)
        { if (sideOp == null || sideOp.mech == null || foe == null || dealt <= 0) return; sideOp.mech.Landed(foe, dealt, damageType, sideOpProvenance); }
        internal void SideOpShieldNotice(Foe foe, string text, Color color)
        {
            // While toastClock is positive the notice is dropped; each one shown sets it to 2.5,
            // which limits how often these toasts and bursts appear.
            if (sideOp.toastClock > 0) return;
            sideOp.toastClock = 2.5f; Toast(text);
            Burst(foe.Position + new Vector2(0, 50), 60f, color, 0.3f, 3);
        }
        void SideOpKilled(Foe foe)
        {
            SideOpRun run = sideOp;
            // A foe already in credited fails the Add, so a second death report grants no more XP
            // or drops.
            if (run == null || foe == null || !run.credited.Add(foe)) return;
            run.kills++;
            bool elite = foe.elite;
            // Elites give half their profile XP, at least 20; others give 5 plus 2 per stage, so
            // stage 3 gives 11, and fodder halves that to 5 (never below 1).
            int xp = elite ? Mathf.Max(20, foe.profile.xp / 2) : (5 + run.returnStage * 2);
            hero.GainXp(KillXp(foe.fodder ? Mathf.Max(1, xp / 2) : xp, elite));
            Vector2 spot = foe.Position;
            // Picks a random direction and a distance between half and all of the given radius, so
            // 70 lands 35 to 70 units from the kill.
            Vector2 Scatter(float distance) => spot + V.FromAngle(UnityEngine.Random.value * Mathf.PI * 2.0f) * UnityEngine.Random.Range(distance * 0.5f, distance);
            // An elite always gets one gold pile here and four more below, plus a guaranteed
            // globe; other foes roll Density for gold and 12% for a globe.
            if (UnityEngine.Random.value < Density || elite) Drop(Scatter(70.0f), "gold", 0, null, spot);
            if (elite) for (int i = 0; i < 4; i++) Drop(Scatter(130.0f), "gold", 0, null, spot);
            if (UnityEngine.Random.value < (elite ? 1.0f : 0.12f)) Drop(Scatter(90.0f), "globe", 0, null, spot);
            // Fodder never drops health; every other foe has a 15% chance.
            if (!foe.fodder && UnityEngine.Random.value < 0.15f) Drop(Scatter(90.0f), "health", 0, null, spot);
            // The equipment chance grows with stage through the catalog, scales with Density and
            // is halved for fodder; an elite always drops equipment.
            float chance = ItemCatalog.EquipmentChance(run.returnStage) * Density * (foe.fodder ? 0.5f : 1.0f);
            if (UnityEngine.Random.value < chance || elite)
                Drop(Scatter(100f), "equipment", ItemCatalog.RollRarity(elite, false, run.returnStage, hero.level), null, spot);
            run.mech.Killed(foe);
        }
        void SideOpDied()
        {
            SideOpRun run = sideOp;
            if (run == null) return;
            // Dying cancels any hold in progress.
            run.deaths++; run.channel = null; run.mech.Died();
        }
        void SideOpRevive()
        {
            SideOpRun run = sideOp;
            // Without a run, hero or world there is nowhere to revive, so the menu is shown
            // instead.
            if (run == null || hero == null || world == null) { ShowMenu(); return; }
            run.channel = null; run.mech.Revive();
            // The hero comes back at the walkable point nearest the run's checkpoint, with full
            // resource and a cleared action queue.
            hero.Revive(world.NearestWalkable(run.checkpoint, hero.radius), 3.0f);
            hero.ClearQueue(); hero.resource = 100f; companion?.Teleport(hero.Position);
            // Hostile zones are expired so the revived hero does not return into lingering
            // hazards.
            foreach (var z in zones) if (z != null && z.hostile) z.Expire();
            SnapCamera(); EnterPlay();
        }
        internal void SideOpComplete()
        {
            SideOpRun run = sideOp;
            if (run == null || run.complete) return;
            run.complete = true; run.channel = null;
            // The enemy list is copied first because foes is changed while looping.
            foreach (Foe foe in new List<Foe>(Enemies())) { foes.Remove(foe); Destroy(foe.gameObject); }
            foreach (var z in zones) if (z != null && z.hostile) z.Expire();
            // The reward summary is built once here and kept for the toast and the later debrief.
            enemyFrame = -1; run.summary = SideOpRewards(run);
            Vector2 exitAt = world.NearestWalkable(hero.Position + new Vector2(-150, 40), hero.radius);
            // The exit is tried 150 units left of the hero; if the hero can't reach that point, a
            // spot to the right is used instead.
            if (!SideOpReachable(hero.Position, exitAt)) exitAt = world.NearestWalkable(hero.Position + new Vector2(120f, -40), hero.radius);
            run.exit = Drop(exitAt, "portal"); run.exit.key = "sideop";
            sound.Play("portal"); ImpactShake(0.4f);
            Toast((run.story ? "THE MILITARY NET IS DOWN • " : "FIELD REQUEST COMPLETE • ") + run.summary);
            Comms(chosen, SideOpVariant(J.Obj(run.mission, "reaction")));
        }
        string SideOpRewards(SideOpRun run)
        {
            // The rewarded flag makes the grant happen at most once per run, even if this is
            // called again.
            if (run.rewarded) return "";
            run.rewarded = true;
            // The refuge's story job ends differently from any other hub request:
            // it routes the campaign back onto the enemy network (the way one Hub
            // gate is down and the next is not, presented as a continuous scene).
            if (run.story) return MilitaryNetRewards2400(run);
            int banked = run.returnStage;
            // It counts as a first clear only when the run is not a replay and the id is not yet
            // in the ledger's done list.
            bool firstClear = !run.replay && !SideOpDone(run.id);
            // At stage 2, a first clear gives 300 + 280 = 580 XP and 80 + 90 = 170 gold times the
            // mech's bonus; a repeat gives half of each.
            int xp = (300 + banked * 140) / (firstClear ? 1 : 2);
            int gold = Mathf.RoundToInt((80 + banked * 45) / (firstClear ? 1.0f : 2.0f) * run.mech.GoldBonus());
            hero.GainXp(xp); hero.gold += gold;
            // Rarity is at least 2, then raised to the catalog minimum for the stage and hero
            // level, then limited by Eligible.
            int rarity = Mathf.Max(2, ItemCatalog.RollRarity(true, firstClear, banked, hero.level));
            rarity = ItemCatalog.Eligible(Mathf.Max(rarity, ItemCatalog.MinimumRarity(banked, hero.level)), hero.level);
            var kinds = ItemCatalog.LootKinds(chosen);
            Item reward = ItemCatalog.Make(kinds[run.rng.Next(kinds.Length)], rarity, false, chosen, LootLevel(), hero.level);
            bool took = hero.AddItem(reward);
            // If the inventory refuses the item, it drops beside the hero and the summary says so.
            if (!took) Drop(hero.Position + new Vector2(60f, -20), "equipment", reward.rarity, reward, hero.Position);
            // The clears count rises on every completion, replays included, while done only ever
            // gains an id once.
            var ledger = SideOpLedger(); var clears = (Dictionary<string, object>)ledger["clears"]; clears[run.id] = J.I(clears, run.id) + 1;
            string look = "";
            if (firstClear)
            {
                var done = (List<object>)ledger["done"];
                if (!done.Contains(run.id)) done.Add(run.id);
                if (StyleCatalog.UnlockFor(chosen, "side:" + run.id) > 0)
                { var found = SideOpLook(run.id); if (found != null) look = " • " + J.S(found, "name") + " look unlocked at the Atelier"; }
                // The request's authored dossier entry lands in the city archive too,
                // so its debrief line and what it files always agree.
                string lore = J.S(run.mission, "lore");
                if (lore.Length > 0 && !NarrativeCatalog.Has("lore", lore))
                { NarrativeCatalog.List("lore").Add(lore); Toast("ARCHIVE RECOVERED / " + J.S(J.Obj(NarrativeCatalog.Obj("lore"), lore), "title")); }
            }
            // A request is a short mission whose reward is the trip out; waiting for
            // the next normal hub save can lose both the reward and the return. A
            // storage rejection defers the LEDGER half too (see SaveLoadout).
            SaveLoadout(true);
            // When storage refuses the save, the player is told the rewards are kept; the summary
            // is still returned.
            if (!Prefs.LastSaveSucceeded) Toast("SAVE DEFERRED • your rewards are kept and save at the next checkpoint");
            return "+" + gold + " gold • " + reward.name + (took ? "" : " (on the ground)") + look;
        }
        public void EnterSideOpPortal()
        { if (sideOp != null && sideOp.complete && mode == GameMode.Play) { if (sideOp.story) MilitaryNetReturn2400(true); else SideOpReturnHub(true); } }
        public void AbandonSideOp()
        {
            var run = sideOp; if (run == null) return;
            // Leaving the story job goes back through the military-net route and does not reach
            // the hub restore below.
            if (run.story) { MilitaryNetReturn2400(false); Toast("YOU LEFT THE MILITARY NET • it resets when you go back in"); return; }
            SideOpReturnHub(false); Toast("SIDE MISSION ABANDONED • " + SideOpGiverName(run.giver) + " can send you again");
        }
        void SideOpReturnHub(bool completed)
        {
            var run = sideOp; if (run == null || hero == null) return;
            // Saving before the restore keeps what the hero carried during the mission; a second
            // save after the restore records the hub position.
            StopRumble(); CloseInventory(); SaveLoadout(true);
            RestoreSideOpHub(run, hero.Snapshot(), true);
            if (completed) SideOpDebrief(run);
        }
        void RestoreSideOpHub(SideOpRun run, Dictionary<string, object> carried, bool fullHealth)
        {
            // The run snapshot is creation provenance, not live authority. A permit
            // or gateway mutation inside the encounter must survive leaving it.
            if (Json.Write(J.Obj(Prefs.gateway, "hub_return")) != run.hubReturnJson)
            {
                // The live value is compared as serialized JSON against the copy taken when the
                // run was created, and the saved copy wins on any difference.
                Debug.LogWarning("Side op " + run.id + ": hub_return changed during the mission; restoring the saved campaign checkpoint");
                Prefs.gateway["hub_return"] = Json.Parse(run.hubReturnJson);
            }
            // Resume the same refuge site they left, never a generic city level 1.
            InHaven = true; HavenSite = run.site; stage = run.returnStage;
            Prefs.gateway["hub_site"] = run.site; Prefs.gateway["hub_active"] = true;
            // The haven stage is built before the hero snapshot is restored and the hero is placed
            // in it.
            BuildHavenStage(); hero.Restore(carried);
            if (fullHealth) { hero.hp = hero.maxHp; hero.resource = 100f; }
            hero.Position = world.NearestWalkable(run.hubPosition, hero.radius); companion?.Teleport(hero.Position);
            SnapCamera(); EnterPlay(); RefreshPreviewHudVisibility();
            SaveLoadout(true);
        }
        void SideOpDebrief(SideOpRun run)
        {
            var variants = J.Obj(run.mission, "debrief_variants");
            // A debrief written for the chosen hero wins over the default; leading spaces and
            // bullets are trimmed from the summary, and refuge news is added only for a non-replay
            // run whose id is in the done list.
            string body = (J.Has(variants, chosen) ? J.S(variants, chosen) : J.S(run.mission, "debrief"))
                + "\n\n" + run.summary.TrimStart(' ', '•')
                + (SideOpDone(run.id) && !run.replay ? "\n\nFROM THE REFUGE\n" + J.S(run.mission, "news") + "." : "");
            menus.ShowPanel("FIELD REQUEST COMPLETE / " + run.title.ToUpperInvariant(), body,
                new List<(string, Action)> { ("BACK TO " + HavenTitle.ToUpperInvariant(), Resume) },
                run.giver == chosen ? chosen : SideOpPortrait(run.giver), 0, 300f);
        }
        string SideOpTitle() => sideOp.story ? (sideOp.complete ? "Military Net Down" : "Chapter 6: " + sideOp.title) : (sideOp.complete ? "Field Request Complete" : "Side Mission: " + sideOp.title);
        /// <summary>
        /// Shows the portal hint once complete, the hold percentage during a hold, and otherwise
        /// the mech's own progress, always followed by the death count.
        /// </summary>
        string SideOpProgress() { var r = sideOp; return (r.complete ? (r.story ? "Take the portal back" : "Take the portal home") : (r.channel != null ? "Hold " + SideOpChannelPercent() : r.mech.Progress())) + "  •  deaths " + r.deaths; }
        /// <summary>
        /// The objective marker prefers the exit, then the held node, then the mech's target, then
        /// the nearest unvisited room (room 0 is skipped), and falls back to the hero.
        /// </summary>
        Vector2 SideOpPosition()
        {
            SideOpRun run = sideOp;
            if (run.complete) return run.exit != null ? run.exit.Position : hero.Position;
            if (run.channel != null) return run.channel.Position;
            var mechanic = run.mech.Target(); if (mechanic.HasValue) return mechanic.Value;
            Vector2? best = null; float bestD = float.MaxValue;
            for (int i = 1; i < run.layout.rooms.Count; i++)
                if (!run.visited.Contains(i))
                {
                    Vector2 p = Iso.World(run.layout.rooms[i].center); float d = (p - hero.Position).sqrMagnitude;
                    if (d < bestD) { bestD = d; best = p; }
                }
            return best ?? hero.Position;
        }
        internal int SideOpProvenance => sideOpProvenance;
        internal int SideOpReleasesMinted => sideOpReleases;
        internal int SideOpLastToken => sideOpLastToken;
        internal int SideOpNewRelease(int slot)
        {
            // The counter is masked to 27 bits and skips 0, so shifted left by 4 it stays a
            // positive int and a token is never 0.
            sideOpReleases = (sideOpReleases + 1) & 0x7FFFFFF;
            if (sideOpReleases == 0) sideOpReleases = 1;
            // Slot plus 4, clamped to 1..15, fills the low 4 bits; release 5 with slot 0 gives 84,
            // which ProvenanceSlot reads back as 0 and ProvenanceRelease as 5.
            sideOpLastToken = (sideOpReleases << 4) | Mathf.Clamp(slot + 4, 1, 15);
            return sideOpLastToken;
        }
        /// <summary>
        /// Returns the provenance that was current before, so the caller can restore it with
        /// SideOpProvenanceExit; calls can nest this way.
        /// </summary>
        internal int SideOpReleaseEnter(int slot) => SideOpProvenanceEnter(SideOpNewRelease(slot));
        internal int SideOpProvenanceEnter(int provenance)
        { int previous = sideOpProvenance; sideOpProvenance = provenance; return previous; }
        internal void SideOpProvenanceExit(int previous) { sideOpProvenance = previous; }
        /// <summary>
        /// A provenance of 0 carries no slot and maps to UnknownSlot.
        /// </summary>
        internal static int ProvenanceSlot(int provenance) => provenance != 0 ? (provenance & 15) - 4 : UnknownSlot;
        internal static int ProvenanceRelease(int provenance) => provenance >> 4;
        /// <summary>
        /// Arcs are off in an alternate timeline, for the codebreaker hero, during deadnet or slam,
        /// and in the haven.
        /// </summary>
        bool ArcsActive => !AlternateTimeline.Active(chosen) && chosen != "codebreaker" && deadnet == null && slam == null && !InHaven;
        void ArcBegin(Dictionary<string, object> beat) { EmitArc(StoryArcs.Key(beat, "begin")); }
        void ArcClear(Dictionary<string, object> beat) { EmitArc(StoryArcs.Key(beat, "clear")); }
        void ArcNode(Dictionary<string, object> beat, int ordinal) { EmitArc(StoryArcs.Key(beat, ordinal.ToString())); }
        public void EmitArc(string key)
        {
            // Every emission is traced, but its beats play only the first time the key is added to
            // the seen list.
            if (string.IsNullOrEmpty(key) || !ArcsActive) return;
            storyTrace.Add("arc:" + key);
            if (NarrativeCatalog.Has("seen", "arc:" + key)) return;
            NarrativeCatalog.List("seen").Add("arc:" + key);
            // Beats not allowed for the chosen hero are skipped; each played beat sets its listed
            // flags.
            foreach (object entry in J.Arr(StoryArcs.Beats, key))
            {
                var beat = J.Obj(entry);
                if (!StoryArcs.Allowed(beat, chosen)) continue;
                Narrate(NarrativeCatalog.Resolve(beat, chosen));
                foreach (string flag in J.Strings(J.Get(beat, "sets"))) StoryArcs.Set(flag);
            }
            Prefs.Save(false);
            string decision = StoryArcs.DecisionFor(key);
            // Any decision tied to this key is offered only after the seen mark has been saved.
            if (decision.Length > 0) OfferDecision(decision, key);
        }
        void OfferDecision(string id, string key)
        {
            // A decision that already has an answer is never offered again.
            if (StoryArcs.Decision(id).Length > 0) return;
            var decision = J.Obj(StoryArcs.Decisions, id);
            string forced = ForcedChoice(id);
            // A command-line forced choice, automated play, a decision meant for another hero, or
            // no hero resolves at once with the forced or default option.
            if (forced.Length > 0 || automated || J.S(decision, "hero") != chosen || hero == null)
            { ResolveDecision(id, key, forced.Length > 0 ? forced : J.S(decision, "default")); return; }
            var options = new List<(string, Action)>();
            foreach (object entry in J.Arr(decision, "options"))
            {
                var option = J.Obj(entry); string pick = J.S(option, "id");
                options.Add((J.S(option, "label"), () => { ResolveDecision(id, key, pick); Resume(); }));
            }
            // The seen mark is removed while the panel is open, so the arc is not recorded as seen
            // until an option is picked; ResolveDecision adds it back.
            NarrativeCatalog.List("seen").Remove("arc:" + key);
            Prefs.Save(false);
            menus.ShowPanel(J.S(decision, "title"), J.S(decision, "body"), options, chosen, 0, 200f);
        }
        void ResolveDecision(string id, string key, string option)
        {
            StoryArcs.Decide(id, option);
            if (!NarrativeCatalog.Has("seen", "arc:" + key)) NarrativeCatalog.List("seen").Add("arc:" + key);
            storyTrace.Add("decision:" + id + "=" + option);
            // Emitting key#option plays the follow-up beats written for the chosen option.
            EmitArc(key + "#" + option);
            Prefs.Save(false);
        }
        public List<(float, string, string)> FinaleSequence(string id)
        {
            storyTrace.Add("finale:" + id);
            var lines = StoryArcs.Finale(id, chosen);
            if (ReplayFinaleDialogue004.Applies(ReplayRemixActive, stage, boss != null && boss.IsFinale))
                lines = ReplayFinaleDialogue004.Transition(id, lines);
            hud.BeginFinaleComms(lines.Count);
            // The HUD is given the line count first, and the list is then returned last line
            // first.
            lines.Reverse();
            return lines;
        }
        public void FinalePriorityStory(string key) { hud.KeepFinalePresentation(() => PriorityStory(key)); }
        public void FinaleTransitionComplete() { hud.EndFinaleCommsProduction(); }
        public void FinaleNotice(string message, bool warning = false) { hud.FinaleNotice(EndgamePreview.DisplayText(message), warning); }
        public void FinaleLine(string who, string text)
        {
            var line = new Dictionary<string, object> { ["who"] = who, ["text"] = text };
            // Every finale line goes into the history list even when the preview hides it from the
            // HUD.
            NarrativeCatalog.List("history").Add(line);
            if (!EndgamePreview.Active && !string.IsNullOrEmpty(text)) hud.FinaleComms(who, text);
        }
        string ForcedChoice(string id)
        {
            string[] args = Environment.GetCommandLineArgs();
            // Looks for a pair such as "--story-choice fork=spare", which yields "spare" for id
            // fork; the first match wins.
            for (int i = 0; i + 1 < args.Length; i++)
                if (args[i] == "--story-choice" && args[i + 1].StartsWith(id + "=")) return args[i + 1].Substring(id.Length + 1);
            return "";
        }
    }
}
