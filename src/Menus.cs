/*
 * Builds the game's full-screen menu pages as children of one root RectTransform on the canvas.
 * These include the title, hero select, pause, settings, keybinds, death, completion, story
 * archive, endgame, and the campaign and Inferno pages. Most page methods start with Clear, which
 * destroys the current page and resets keybind and settings state, then lay out widgets whose
 * button closures call into game or re-invoke a page method, so a page rebuilds itself to show
 * each change. On compact mobile or narrow screens most pages hand the same text and options to
 * MobileMenuPanels instead. PollControlsPage and PollSettingsPage read this frame's presses, so
 * they act only when polled each frame, and return true while their page owns input. Instances
 * come from Create, which sets game and root.
 */
using System;
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.InputSystem;
using UnityEngine.UI;
namespace SeltaVik
{
    public class Menus : MonoBehaviour
    {
        /// <summary>
        /// Status line under the keybind list; it survives page rebuilds and is overwritten by
        /// TrySet's out message, by scheme changes and by reset.
        /// </summary>
        private string controlsNotice = "Click a binding, then press a key or mouse button. Esc cancels. Conflicts are reported.";
        /// <summary>
        /// True from ShowControls until CloseControlsPage; while false, PollControlsPage returns
        /// false and leaves input to others.
        /// </summary>
        private bool controlsOpen;
        /// <summary>
        /// Remembers whether the keybind page was opened from pause, so cancel and back rebuild the
        /// right settings variant.
        /// </summary>
        private bool controlsFromPause;
        /// <summary>
        /// Slot the captured input goes to: false is the primary column, true the alternate one.
        /// </summary>
        private bool bindingAlternate;
        /// <summary>
        /// Zero-based page of the keybind list, eight actions per page, reused when the page
        /// rebuilds after an edit.
        /// </summary>
        private int controlsPage;
        /// <summary>
        /// Capture ignores input while Time.frameCount is at or below this value, so the click that
        /// started binding cannot bind itself.
        /// </summary>
        private int captureFrame;
        /// <summary>
        /// First frame on which PollControlsPage turns UI navigation back on after ShowControls
        /// disabled it.
        /// </summary>
        private int navigationFrame;
        /// <summary>
        /// Action waiting for a new input; null means the page is in browse mode rather than
        /// capture mode.
        /// </summary>
        private Act? bindingAction;
        /// <summary>
        /// Kept so a rejected capture can update both texts in place without rebuilding the page
        /// and losing capture mode.
        /// </summary>
        private Text bindingNotice, capturePrompt;
        /// <summary>
        /// The WASD scheme button, selected for a gamepad user when nothing is selected on the
        /// keybind page.
        /// </summary>
        private Button controlsFocus;
        /// <summary>
        /// Full-screen overlay made by BeginBinding; CloseControlsPage destroys it, and Clear calls
        /// that on every page change.
        /// </summary>
        private GameObject captureBlocker;
        /// <summary>
        /// Parent of every page this component builds; Open is true while it has any child.
        /// </summary>
        private RectTransform root;
        /// <summary>
        /// Fullscreen toggle of the settings page, kept for RefreshBrowserFullscreenLabel; Clear
        /// nulls it so stale buttons are never relabelled.
        /// </summary>
        private Button browserFullscreenButton;
        /// <summary>
        /// Deadnet target choice: 0 means any class set and n means sets[n - 1]; cycled modulo the
        /// set count plus one.
        /// </summary>
        private int endgameSet;
        /// <summary>
        /// Does nothing outside the haven; otherwise replaces the current page with the hub guide.
        /// </summary>
        public void ShowHubGuide() { if (!game.InHaven) return; Clear(); HubGuideScreen.Create(game, root); }
        /// <summary>
        /// Set by Create; every page reads hero, mode and campaign state through it.
        /// </summary>
        Game game;
        /// <summary>
        /// Builds the campaign status page for the chosen class: a body text and an option list
        /// chosen by the class's campaign state, shown through ShowPanel. With no hero it shows the
        /// pause page instead.
        /// </summary>
        public void ShowCampaignProgression()
        {
            if (game.hero == null)
            {
                ShowPause();
                return;
            }
            string className = game.chosen;
            Dictionary<string, object> record = CampaignProgression.Record(className);
            bool inferno = CampaignProgression.IsInferno(className);
            // Maps each campaign state to a heading; any state not named here, including the plain
            // campaign, shows NORMAL CAMPAIGN.
            string state = CampaignProgression.State(className) == CampaignState.NormalEndgame ? "NORMAL ENDGAME" : CampaignProgression.State(className) == CampaignState.InfernoCampaign ? "INFERNO CAMPAIGN" : CampaignProgression.State(className) == CampaignState.InfernoEndgame ? "INFERNO ENDGAME" : CampaignProgression.State(className) == CampaignState.LegacyReview ? "LEGACY SAVE REVIEW" : "NORMAL CAMPAIGN";
            // BACK is always the first option and resumes play.
            var options = new List<(string, Action)> { ("BACK", game.Resume) };
            string body = GameData.Classes[className].name + " / " + state + "\n";
            // A save needing legacy review takes precedence over the Inferno branch and adds no
            // state-specific options.
            if (CampaignProgression.NeedsLegacyReview(className)) body += "Your older Inferno checkpoint, build and account records are preserved. Its global completion flag cannot identify this character's remixed campaign progress. Migration requires an explicit decision; no conversion or reset has been performed.";
            else if (inferno)
            {
                if (J.B(record, "legacy_inferno_access_exception", false)) body += "LEGACY ACCESS EXCEPTION / Existing Inferno access and checkpoint retained. This is not proof of remixed clears; new Echo, first-clear rewards and mastery still require their actual milestones.\n";
                // InfernoChapter is zero-based, so a value of 2 displays as "Chapter 3 of 6".
                body += "Permanent Inferno commitment. Chapter " + (CampaignProgression.InfernoChapter(className) + 1) + " of 6.\n";
                // Shows either the unlock line or the gate explanation, never both.
                body += CampaignProgression.CanAccessEndgame(className) ? "Inferno endgame is unlocked for this character.\n" : CampaignProgression.GateExplanation(className) + "\n";
                // The reward chooser appears only while the record still flags a pending
                // first-clear reward.
                if (J.B(record, "first_reward_pending", false)) options.Add(("CHOOSE FIRST-CLEAR MYTHIC REWARD", ShowInfernoRewardChoice));
                if (CampaignProgression.CanAccessEndgame(className)) options.Add(("REPLAY INFERNO WITH THIS BUILD", game.ReplayCampaign));
                // The label shows the opposite of the current hidden flag; the page is rebuilt
                // only when the toggle call reports success, so a failed toggle leaves the old
                // label.
                if (InfernoMastery001.Earned(className)) { body += "INFERNO MASTERY EMBLEM / " + InfernoMastery001.Name(className) + " floor-seal cosmetic earned.\n"; options.Add(((J.B(record, "mastery_hidden", false) ? "SHOW" : "HIDE") + " MASTERY COSMETIC", () => { if (game.ToggleInfernoMasteryCosmetic()) ShowCampaignProgression(); })); }
            }
            else
            {
                // An empty entry reason means the character may begin Inferno; any other text is
                // shown as the reason it cannot.
                string reason = CampaignProgression.EntryReason(className);
                body += reason.Length == 0 ? "Your original victory stands. Normal endgame remains available until you choose the permanent Inferno transition.\n" : reason + "\n";
                // The begin option is offered only when there is no blocking reason, and leads to
                // a confirmation page rather than committing.
                if (reason.Length == 0) options.Add(("BEGIN INFERNO NEW GAME PLUS", ShowInfernoConfirmation));
            }
            // These three options are added in every branch, each gated on its own check.
            if (EndgameAccount.Eligible(game.hero)) options.Add(("CAMPAIGN FARMING / CORRUPTED BOSSES", ShowCampaignFarming));
            if (CampaignProgression.CanUseEarnedBuild(className)) options.Add(("CRAFTING / GEAR UPGRADES / OVERCLOCK", game.ShowForge));
            if (game.FarmingActive) options.Add(("LEAVE FARMING RUN / KEEP FOUND LOOT", game.LeaveCampaignFarm));
            // ShowPanel splits the options into pages of eight if there are more.
            ShowPanel("CAMPAIGN / BREAKLINE", body, options);
        }
        /// <summary>
        /// Confirmation step before the permanent Inferno switch. It re-checks that a transition is
        /// safe and that no entry reason blocks it; either failure toasts the message and returns
        /// to the campaign page. Only the third option commits.
        /// </summary>
        public void ShowInfernoConfirmation()
        {
            if (!game.CampaignTransitionSafe(out string warning)) { game.Toast(warning); ShowCampaignProgression(); return; }
            string blocked = CampaignProgression.EntryReason(game.chosen);
            if (blocked.Length > 0) { game.Toast(blocked); ShowCampaignProgression(); return; }
            // Cancel and preview return or move away without touching save data; only CONFIRM
            // calls BeginInfernoNewGamePlus.
            ShowPanel("BEGIN INFERNO NEW GAME PLUS?", "Your level, gear, inventory, skills and earned Overclock build carry over.\nPlay a shorter campaign with remixed missions and bosses. Chapter 1 earns " + CampaignEchoCatalog001.ForHero(game.chosen).Name + "; first completion earns the " + InfernoMastery001.Name(game.chosen) + " floor-seal cosmetic, Inferno mastery emblem and a Tier 0 Mythic class-set choice.\nDeadnet, Server Slam and farming are temporarily locked until THIS character completes Inferno. Crafting and earned build bonuses remain.\nThis character can never return to Normal, Easy or Hard. Other heroes keep their own progression.\nCancel to keep Normal endgame unchanged.", new List<(string, Action)> { ("CANCEL / KEEP NORMAL ENDGAME", ShowCampaignProgression), ("PREVIEW ECHO / FIRST-CLEAR REWARDS", ShowInfernoRewardsPreview), ("CONFIRM / PERMANENTLY BEGIN INFERNO", () => game.BeginInfernoNewGamePlus()) });
        }
        /// <summary>
        /// Read-only preview of Inferno rewards: the class's Echo and one option per class set,
        /// each opening a sub-panel of that set's bonuses. Back links lead from a set page to this
        /// page and from here to the confirmation page.
        /// </summary>
        public void ShowInfernoRewardsPreview()
        {
            CampaignEchoDefinition001 echo = CampaignEchoCatalog001.ForHero(game.chosen);
            var options = new List<(string, Action)> { ("BACK / NOTHING COMMITTED", ShowInfernoConfirmation) };
            // The loop value is copied into selected for the lambda. Each bonus key is a piece
            // count printed as "N pieces"; the sub-panel passes 280 as its minimum copy height.
            foreach (Dictionary<string, object> set in EndgameLoot.SetsFor(game.chosen)) { var selected = set; options.Add(("PREVIEW " + J.S(set, "name", "").ToUpperInvariant(), () => { string body = "FIRST CLEAR / ITEM LEVEL 30 / MYTHIC / TIER 0\n"; foreach (var bonus in J.Obj(selected, "bonuses")) body += bonus.Key + " pieces: " + J.S(bonus.Value, "") + "\n"; body += "Choose one compatible head, body, hands, feet or belt piece after completion. Your existing collection still matters; no Perfected perk, Transcendent rarity or guaranteed best roll is granted. The item waits in the reward vault if your bag is full."; ShowPanel(J.S(selected, "name", "").ToUpperInvariant() + " / REWARD PREVIEW", body, new List<(string, Action)> { ("BACK / NOTHING COMMITTED", ShowInfernoRewardsPreview) }, null, 0, 280f); })); }
            // Uses the same 280 minimum copy height so the longer description is not squeezed.
            ShowPanel("INFERNO / REWARD PREVIEW", "CHAPTER 1 / " + echo.Name + "\n" + echo.Description + "\n\nFIRST COMPLETION / Inferno mastery emblem and " + InfernoMastery001.Name(game.chosen) + " decorative floor seal. You can hide it or use Default Look. Choose one Tier 0 Mythic class-set armor piece; claims are once per character.\nRepeat clears retain ordinary encounter loot. These previews change no save data.", options, null, 0, 280f);
        }
        /// <summary>
        /// Lists corrupted boss replays for the six chapters. Ineligible or heroless players are
        /// sent back to the campaign page.
        /// </summary>
        public void ShowCampaignFarming()
        {
            if (game.hero == null || !EndgameAccount.Eligible(game.hero)) { ShowCampaignProgression(); return; }
            var options = new List<(string, Action)> { ("BACK", ShowCampaignProgression) };
            // chosen copies the loop index because a for loop has one shared variable; capturing
            // chapter directly would make every button start chapter 6 after the loop ends.
            for (int chapter = 0; chapter < 6; chapter++) { int chosen = chapter; if (CampaignProgression.NormalChapterUnlocked(game.chosen, chapter)) options.Add((GameData.StageNames[chapter].ToUpperInvariant() + " / CORRUPTED REPLAY", () => game.BeginCampaignFarm(chosen))); }
            ShowPanel("CAMPAIGN FARMING", "Short forward routes through cleared locations, with corrupted combat recordings of their bosses. No tutorials or long dialogue. Your original victory is unchanged.\nClear and extract for a Legendary vault item and 12–22 materials. Mythic targeting and deeper exclusive rewards remain in endgame modes. These runs never start or complete Inferno.", options);
        }
        /// <summary>
        /// Lets the player claim the first-clear reward. It builds one option per class set and
        /// armor kind, and returns to the campaign page only when the claim succeeds.
        /// </summary>
        public void ShowInfernoRewardChoice()
        {
            var options = new List<(string, Action)> { ("CHOOSE LATER", ShowCampaignProgression) };
            foreach (Dictionary<string, object> set in EndgameLoot.SetsFor(game.chosen))
            {
                string setId = J.S(set, "id", "");
                foreach (string kind in ItemCatalog.LootKinds(game.chosen))
                {
                    // Keeps only head, body, hands, feet and belt kinds. With 3 sets and 5 such
                    // kinds this gives 15 options plus CHOOSE LATER, which ShowPanel splits over
                    // two pages.
                    string slot = ItemCatalog.Types[kind].slot; if (!(slot == "head" || slot == "body" || slot == "hands" || slot == "feet" || slot == "belt")) continue;
                    string selectedKind = kind;
                    // A failed claim leaves this page open so another piece can be picked.
                    options.Add((J.S(set, "name", "") + " / " + ItemCatalog.Types[kind].name, () => { if (game.ClaimInfernoLoot(setId, selectedKind)) ShowCampaignProgression(); }));
                }
            }
            ShowPanel("INFERNO MASTERY / BUILD REWARD", "Choose one class-set piece at item level 30, Mythic rarity, Tier 0. It is a starting build option, not a guaranteed best roll or Transcendent item.\nYour choice waits safely after reloads and with a full backpack. The chosen item is secured in the vault. First-clear rewards are once per character; repeat clears retain ordinary loot and earned unlocks.", options);
        }
        /// <summary>
        /// Closing page after an Inferno clear; the coda text differs for the codebreaker class.
        /// </summary>
        public void ShowInfernoFinale()
        {
            string coda = game.chosen == "codebreaker" ? "Codebreaker: I won't replace the world to make it obey. We keep the real return channel open together." : "The Breakline seals another unstable connection. The original victory still stands; Fennoria's remaining network is still dangerous, and the team chooses to protect what they rebuilt.";
            // ENTER THE SAFEHOUSE moves the hero to the haven and resumes play in one click.
            ShowPanel("INFERNO / THE CHANNEL HOLDS", coda + "\n\nThis character's Inferno endgame is unlocked. Your first-clear reward choice is saved and can be claimed later.", new List<(string, Action)> { ("CONTINUE / REWARD & PROGRESS", ShowCampaignProgression), ("ENTER THE SAFEHOUSE", () => { game.EnterHaven(false, "capital"); game.Resume(); }), ("SKIP / MAIN MENU", game.ShowMenu) });
        }
        /// <summary>
        /// Post-chapter conversation that must be saved before the caller's continuation runs.
        /// CONTINUE and SKIP run the same commit, so skipping still clears the pending flag.
        /// </summary>
        public void ShowInfernoDebrief(int chapter, Action after)
        {
            // Even chapters use the first speaker and odd chapters the second; a negative chapter
            // gives a remainder of -1 and so takes the second.
            string source = chapter % 2 == 0 ? "Lightstorm" : "NightFire";
            // Five lines indexed by chapter through a clamp to 0–4, so chapter 5 or later reuses
            // the last line and a negative chapter uses the first.
            string[] dialogue = { "The original rescue still matters. These lockdowns are hostile copies left in the network; clearing them keeps the real city safe.", "The cafe's coolant route is open. We can keep the refuge supplied without sending people through a corrupted queue.", "Arlington needs a quiet relay, not another victory speech. We hold that line together.", "The Crown's old control pattern is contained. Nobody has to become the person the network remembers.", "The foundry can serve the rebuilding cities. We break the signing locks without replacing the world." };
            string partner = game.chosen == "seltavik" ? "NightFire: Then we keep the route open. One real connection at a time." : game.chosen == "angela" ? "Lightstorm: I'll hold the return channel. Nobody gets left behind for a cleaner result." : game.chosen == "lyra" ? "Lyra: These copies don't get to speak for us. I'm keeping the real team's signal." : game.chosen == "paladin" ? "Darius: The refuge is the promise. Our power means something only if it protects it." : "Codebreaker: I can help without rewriting anyone. Keep me on the real channel.";
            // Snapshots prefs, removes pending_debrief and saves. If the save failed, the snapshot
            // is restored so the flag comes back, a toast asks for a retry, the page stays open
            // and after is not run.
            Action commit = () => { var saved = CampaignProgression.CapturePrefs(); var record = CampaignProgression.Record(game.chosen); record.Remove("pending_debrief"); game.SaveLoadout(true); if (!Prefs.LastSaveSucceeded) { CampaignProgression.RestorePrefs(saved); game.Toast("Conversation checkpoint could not be saved; retry when ready."); return; } after?.Invoke(); };
            ShowPanel("BREAKLINE / CHANNEL CHECK", source + ": " + dialogue[Mathf.Clamp(chapter, 0, 4)] + "\n\n" + partner, new List<(string, Action)> { ("CONTINUE", commit), ("SKIP CONVERSATION", commit) });
        }
        /// <summary>
        /// Second line of the difficulty note on the settings page. It reads Prefs.chosenClass
        /// rather than game.chosen and yields one of four texts: Inferno with the legacy exception,
        /// Inferno, legacy review, or the default.
        /// </summary>
        private string DifficultyCommitmentNote()
        {
            if (CampaignProgression.IsInferno(Prefs.chosenClass)) return J.B(CampaignProgression.Record(Prefs.chosenClass), "legacy_inferno_access_exception", false) ? "Permanent Inferno. Documented legacy exception retains prior access and checkpoint; new Echo, first-clear rewards and mastery require their actual milestones." : "This character is permanently committed to Inferno. Campaign progress controls its endgame access.";
            return CampaignProgression.NeedsLegacyReview(Prefs.chosenClass) ? "Legacy Inferno save preserved; protected migration or ownership recovery review required." : "Easy, Normal and Hard are selectable. Inferno begins through Campaign / Begin Inferno New Game Plus after this character's original victory.";
        }
        /// <summary>
        /// Resets all keybind-capture state: removes the overlay, clears the pending action and the
        /// capture flag, and re-enables UI navigation. Clear calls it, so leaving the page by any
        /// route ends capture.
        /// </summary>
        void CloseControlsPage() { if (captureBlocker != null) Destroy(captureBlocker); controlsOpen = false; bindingAction = null; PcBindings.Capturing = false; if (EventSystem.current != null) EventSystem.current.sendNavigationEvents = true; }
        /// <summary>
        /// Switches between the keyboard and point-and-click schemes. It drops any pending pointer
        /// target of the hero, saves, and rebuilds the page at its first page.
        /// </summary>
        void ChooseScheme(bool pointClick) { Prefs.clickToMove = pointClick; game.hero?.ClearPointerIntent(); Prefs.Save(false); controlsNotice = "Editing " + PcBindings.SchemeName + ". The other scheme keeps its own keybinds."; ShowControls(controlsFromPause); }
        /// <summary>
        /// Builds the keybind page for the active scheme: scheme and cursor buttons, eight action
        /// rows per page with primary and alternate slots, paging, reset and back. Every edit saves
        /// and calls this method again, so the page always reflects PcBindings.
        /// </summary>
        public void ShowControls(bool fromPause, int page = 0)
        {
            // Clear runs CloseControlsPage, so controlsOpen must be set after it. The page is
            // clamped to 0..(count - 1) / 8; for 17 actions the highest page index is 2.
            Clear(); controlsOpen = true; controlsFromPause = fromPause; var actions = PcBindings.ActiveActions; controlsPage = Mathf.Clamp(page, 0, (actions.Length - 1) / 8);
            // Opened from pause, the game mode stays unchanged.
            if (!fromPause) game.mode = GameMode.Settings;
            UI.Fill(UI.Image(root, Art.Square, new Color(0, 0, 0, .7f), "Dim").rectTransform);
            var card = Card(new Vector2(880, 810), Vector2.zero); Title(card.transform, "PC CONTROLS", -34, 34);
            // A leading bullet marks the active scheme.
            var wasd = UI.Button(card.transform, (Prefs.clickToMove ? "" : "● ") + "WASD / KEYBOARD", () => ChooseScheme(false), 18); UI.Place(wasd.transform, new Vector2(.5f, 1), new Vector2(-202, -96), new Vector2(384, 42)); controlsFocus = wasd;
            UI.Place(UI.Button(card.transform, (Prefs.clickToMove ? "● " : "") + "POINT & CLICK", () => ChooseScheme(true), 18).transform, new Vector2(.5f, 1), new Vector2(202, -96), new Vector2(384, 42));
            UI.Place(UI.Button(card.transform, "Hero cursor: " + (Prefs.heroCursors ? "ON" : "OFF"), () => { Prefs.heroCursors = !Prefs.heroCursors; Prefs.Save(false); ShowControls(fromPause, controlsPage); }, 16).transform, new Vector2(.5f, 1), new Vector2(-202, -148), new Vector2(384, 38));
            // Cycles the size 32 → 48 → 64 → 32: below 48 becomes 48, 48 to 63 becomes 64,
            // anything else becomes 32.
            UI.Place(UI.Button(card.transform, "Cursor size: " + Prefs.cursorSize + " px", () => { Prefs.cursorSize = Prefs.cursorSize < 48 ? 48 : Prefs.cursorSize < 64 ? 64 : 32; Prefs.Save(false); ShowControls(fromPause, controlsPage); }, 16).transform, new Vector2(.5f, 1), new Vector2(202, -148), new Vector2(384, 38));
            UI.Place(UI.Text(card.transform, PcBindings.MovementHelp, 13, UI.Paper, TextAnchor.MiddleCenter).rectTransform, new Vector2(.5f, 1), new Vector2(0, -172), new Vector2(790, 30));
            void Header(string name, float x, float width) { UI.Place(UI.Text(card.transform, name, 14, UI.Gold, TextAnchor.MiddleLeft).rectTransform, new Vector2(0, 1), new Vector2(x, -204), new Vector2(width, 26)); }
            Header(PcBindings.SchemeName, 44, 350); Header("PRIMARY", 410, 174); Header("ALTERNATE", 612, 174);
            // Rows are placed by i % 8. On page 1 the ninth action, i = 8, lands on row 0 at y =
            // -236, and each later row is 46 lower.
            for (int i = controlsPage * 8; i < Mathf.Min(actions.Length, (controlsPage + 1) * 8); i++)
            {
                Act action = actions[i]; float y = -236 - ((i % 8) * 46); string actionName = PcBindings.ActionName(action);
                // When the hero's skill tree puts another ability on this control slot, the row
                // shows the replacement after an arrow.
                if (game.hero != null && SkillHudLayout.ControlIndex(action) >= 0) { Act replacement = game.hero.tree.AbilityFor(action); if (replacement != action) actionName += " → " + PcBindings.ActionName(replacement); }
                UI.Place(UI.Text(card.transform, actionName, 17, UI.Paper, TextAnchor.MiddleLeft).rectTransform, new Vector2(0, 1), new Vector2(44, y - 5), new Vector2(346, 30));
                for (int alt = 0; alt < 2; alt++)
                {
                    // Primary slots sit at x 410 and alternate slots at 612, each followed by its
                    // clear button 154 to the right.
                    bool alternate = alt == 1; float x = 410 + alt * 202;
                    UI.Place(UI.Button(card.transform, PcBindings.Label(action, alternate), () => BeginBinding(action, alternate), 15).transform, new Vector2(0, 1), new Vector2(x, y), new Vector2(148, 36));
                    // Clearing sets the binding to an empty string; TrySet's message becomes the
                    // status line shown after the rebuild.
                    UI.Place(UI.Button(card.transform, "×", () => { PcBindings.TrySet(action, alternate, "", out controlsNotice); Prefs.Save(false); ShowControls(fromPause, controlsPage); }, 17).transform, new Vector2(0, 1), new Vector2(x + 154, y), new Vector2(32, 36));
                }
            }
            // Page count rounds up: 17 actions give (17 + 7) / 8 = 3 pages. current is copied so
            // the paging closures keep this page's number.
            int current = controlsPage, pages = (actions.Length + 7) / 8;
            { var prev = UI.Button(card.transform, "‹ PREVIOUS", () => ShowControls(fromPause, current - 1), 15); UI.Place(prev.transform, new Vector2(.5f, 1), new Vector2(-270, -622), new Vector2(220, 36)); prev.interactable = current > 0; }
            { var next = UI.Button(card.transform, "NEXT ›", () => ShowControls(fromPause, current + 1), 15); UI.Place(next.transform, new Vector2(.5f, 1), new Vector2(270, -622), new Vector2(220, 36)); next.interactable = current + 1 < pages; }
            UI.Place(UI.Text(card.transform, (current + 1) + " / " + pages, 15, UI.Muted, TextAnchor.MiddleCenter).rectTransform, new Vector2(.5f, 1), new Vector2(0, -622), new Vector2(140, 36));
            // bindingNotice is recreated on each build; BeginBinding and PollControlsPage write to
            // this instance.
            bindingNotice = UI.Text(card.transform, controlsNotice, 14, UI.Paper, TextAnchor.UpperCenter); UI.Place(bindingNotice.rectTransform, new Vector2(.5f, 1), new Vector2(0, -668), new Vector2(790, 48));
            UI.Place(UI.Button(card.transform, "RESET THIS SCHEME", () => { PcBindings.ResetActive(); Prefs.Save(false); controlsNotice = "Default keybinds restored for " + PcBindings.SchemeName + "."; ShowControls(fromPause, current); }, 17).transform, new Vector2(.5f, 0), new Vector2(-202, 24), new Vector2(384, 44));
            UI.Place(UI.Button(card.transform, "SAVE & BACK", () => { Prefs.Save(false); ShowSettings(fromPause); }, 18).transform, new Vector2(.5f, 0), new Vector2(202, 24), new Vector2(384, 44));
            // Deselects everything and turns navigation off. It stays off until navigationFrame,
            // two frames later, when PollControlsPage re-enables it and selects the WASD button
            // for a gamepad.
            if (EventSystem.current != null) { EventSystem.current.SetSelectedGameObject(null); EventSystem.current.sendNavigationEvents = false; }
            navigationFrame = Time.frameCount + 2;
        }
        /// <summary>
        /// Enters capture mode for one action slot. It covers the page with a dim overlay and
        /// prompt, and leaves the rest to PollControlsPage; the overlay goes away when the page is
        /// rebuilt or closed.
        /// </summary>
        void BeginBinding(Act action, bool alternate)
        {
            var blocker = UI.Image(root, Art.Square, new Color(0, 0, 0, .65f), "CaptureBlocker"); UI.Fill(blocker.rectTransform); captureBlocker = blocker.gameObject;
            capturePrompt = UI.Text(blocker.transform, "PRESS A KEY OR MOUSE BUTTON\nEsc cancels", 28, UI.Gold, TextAnchor.MiddleCenter); UI.Fill(capturePrompt.rectTransform);
            // Started on frame 100, captureFrame becomes 101, so presses are read from frame 102
            // on.
            bindingAction = action; bindingAlternate = alternate; captureFrame = Time.frameCount + 1; PcBindings.Capturing = true;
            // Navigation is off during capture so keys pressed to bind do not also move the UI
            // selection.
            if (EventSystem.current != null) { EventSystem.current.SetSelectedGameObject(null); EventSystem.current.sendNavigationEvents = false; }
            bindingNotice.text = "Binding " + PcBindings.ActionName(action) + ". Press a keyboard key or mouse button; Esc cancels.";
        }
        /// <summary>
        /// Per-frame input handler of the keybind page. It returns false when the page is closed
        /// and true otherwise, including while blocked on mobile landscape. In browse mode it
        /// restores navigation; in capture mode it turns the first key or mouse press into a
        /// binding string.
        /// </summary>
        public bool PollControlsPage()
        {
            if (!controlsOpen) return false;
            if (Controls.MobileLandscapeBlocked) return true;
            var keyboard = Keyboard.current;
            // Esc or the pad's east button cancels a capture by rebuilding the page, or leaves to
            // settings when not capturing. Because this runs before capture, Esc can never be
            // bound.
            if ((keyboard != null && keyboard.escapeKey.wasPressedThisFrame) || (Controls.UsingPhysicalPad && Controls.ActivePad.buttonEast.wasPressedThisFrame)) { if (bindingAction.HasValue) { controlsNotice = "Binding cancelled."; ShowControls(controlsFromPause, controlsPage); } else ShowSettings(controlsFromPause); return true; }
            // In browse mode nothing is captured; it only re-enables navigation once
            // navigationFrame is reached.
            if (!bindingAction.HasValue) { if (Time.frameCount >= navigationFrame && EventSystem.current != null) { EventSystem.current.sendNavigationEvents = true; if (Controls.UsingPhysicalPad && EventSystem.current.currentSelectedGameObject == null && controlsFocus != null) EventSystem.current.SetSelectedGameObject(controlsFocus.gameObject); } return true; }
            if (Time.frameCount <= captureFrame) return true;
            string capture = null;
            // Takes the first key in allKeys order pressed this frame, stored as "Key:" plus its
            // key code name.
            if (keyboard != null) foreach (var key in keyboard.allKeys) if (key.wasPressedThisFrame) { capture = "Key:" + key.keyCode; break; }
            var mouse = Mouse.current;
            // Mouse buttons are skipped after recent touch input. They are checked left, right,
            // middle, forward, back, and only the first pressed one counts.
            if (capture == null && mouse != null && !Controls.TouchRecent)
            {
                if (mouse.leftButton.wasPressedThisFrame) capture = "Mouse:Left"; else if (mouse.rightButton.wasPressedThisFrame) capture = "Mouse:Right"; else if (mouse.middleButton.wasPressedThisFrame) capture = "Mouse:Middle"; else if (mouse.forwardButton.wasPressedThisFrame) capture = "Mouse:Forward"; else if (mouse.backButton.wasPressedThisFrame) capture = "Mouse:Back";
            }
            if (capture != null)
            {
                // On success it saves and rebuilds, which ends capture. On failure bindingAction
                // stays set, so the player can try another input right away while both texts show
                // the reason.
                if (PcBindings.TrySet(bindingAction.Value, bindingAlternate, capture, out controlsNotice)) { Prefs.Save(false); ShowControls(controlsFromPause, controlsPage); }
                else { bindingNotice.text = controlsNotice + " Press another key, or Esc to cancel."; capturePrompt.text = controlsNotice + "\nPress another key, or Esc to cancel."; }
            }
            return true;
        }
        /// <summary>
        /// Deadnet tier chosen on the endgame pages, kept across rebuilds and clamped to
        /// 1..MaxDepth whenever those pages are built.
        /// </summary>
        int endgameDepth = 1;
        public void ShowExtras() { game.mode = GameMode.Menu; Clear(); Backdrop(.45f); ResponsiveTitleMenu.Create(game, root, null, null, true); }
        public void ShowPreviewDeadnet()
        {
            // Does nothing unless the preview can deploy.
            if (!game.PreviewCanDeploy) return;
            // Any existing preview menu is hidden before Clear and a new one is created; the three
            // preview methods differ only in their guard, game mode and the flags passed to
            // Create.
            if (EndgamePreviewMenu.Active != null) EndgamePreviewMenu.Active.gameObject.SetActive(false);
            Clear(); game.mode = GameMode.Pause;
            EndgamePreviewMenu.Create(game, root, false, false, true);
        }
        public void ShowPreviewMenu(bool choosing = true)
        {
            if (EndgamePreviewMenu.Active != null) EndgamePreviewMenu.Active.gameObject.SetActive(false);
            // Uses Menu mode only when choosing outside an active preview; otherwise Pause.
            Clear(); game.mode = choosing && !EndgamePreview.Active ? GameMode.Menu : GameMode.Pause;
            EndgamePreviewMenu.Create(game, root, choosing, false, false);
        }
        public void ShowPreviewOverclock()
        {
            if (!EndgamePreview.Active) return;
            if (EndgamePreviewMenu.Active != null) EndgamePreviewMenu.Active.gameObject.SetActive(false);
            Clear(); game.mode = GameMode.Pause;
            EndgamePreviewMenu.Create(game, root, false, true, false);
        }
        /// <summary>
        /// Clear detaches children as it destroys them, so this turns false at once instead of at
        /// the end of the frame.
        /// </summary>
        public bool Open => root.childCount > 0;
        /// <summary>
        /// Adds the component to the canvas object, creates the full-size "Menu" root and installs
        /// the premium UI scope; game and root are set only here.
        /// </summary>
        public static Menus Create(Game g, Canvas canvas) { var m = canvas.gameObject.AddComponent<Menus>(); m.game = g; m.root = UI.Rect(canvas.transform, "Menu"); UI.Fill(m.root); m.InstallPremium001(); return m; }
        /// <summary>
        /// Hides each child at once, since Destroy takes effect later, then detaches them all so
        /// root is empty immediately. Resetting settingsPage3040 to 0 stops PollSettingsPage until
        /// a settings page is built again.
        /// </summary>
        public void Clear() { browserFullscreenButton = null; CloseControlsPage(); settingsPage3040 = 0; for (int i = root.childCount - 1; i >= 0; i--) { var child = root.GetChild(i).gameObject; child.SetActive(false); Destroy(child); } root.DetachChildren(); }
        void Focus(Selectable s)
        {
            // A null selectable or a missing EventSystem leaves the selection as it is.
            if (s == null || EventSystem.current == null) return;
            // Clearing first makes the EventSystem send select events even when s was already
            // selected, because selecting the current object again does nothing.
            EventSystem.current.SetSelectedGameObject(null);
            EventSystem.current.SetSelectedGameObject(s.gameObject);
        }
        /// <summary>
        /// Draws an optional full-screen art plate plus a dark shade of the given opacity. If the
        /// art does not load, only the shade is drawn.
        /// </summary>
        private void Backdrop(float shade = .62f, string art = "ui/title/fennoria_heroes_final")
        {
            // The EnvelopeParent fitter with the sprite's own aspect ratio makes the art cover the
            // whole screen, cropping edges instead of stretching.
            var plate = Art.Plain(art); if (plate != null) { var bg = UI.Image(root, plate, new Color(.3f, .28f, .28f), "Backdrop"); UI.Fill(bg.rectTransform); var fit = bg.gameObject.AddComponent<AspectRatioFitter>(); fit.aspectMode = AspectRatioFitter.AspectMode.EnvelopeParent; fit.aspectRatio = plate.rect.width / plate.rect.height; }
            UI.Fill(UI.Image(root, Art.Square, new Color(.015f, .02f, .035f, shade), "Shade").rectTransform);
        }
        /// <summary>
        /// Generic dialog used by the campaign, Inferno and other pages. It takes a title, a
        /// scrollable body, up to eight option buttons per page and an optional portrait. On
        /// compact or narrow screens it defers to MobileMenuPanels.Dialog with Resume as the close
        /// action.
        /// </summary>
        public void ShowPanel(string title, string body, List<(string label, Action onClick)> options, string portrait = null, int page = 0, float desktopCopyHeight008 = 200f)
        {
            // In preview mode the portrait is dropped and every text passes through DisplayText.
            // Options go into a new list so the caller's list is left as it was.
            if (EndgamePreview.Active)
            {
                portrait = null;
                title = EndgamePreview.DisplayText(title); body = EndgamePreview.DisplayText(body);
                var previewed = new List<(string label, Action onClick)>(); foreach (var option in options) previewed.Add((EndgamePreview.DisplayText(option.label), option.onClick)); options = previewed;
            }
            // Always switches to Pause mode, even when called from the title or settings flow.
            game.mode = GameMode.Pause; Clear(); UI.Fill(UI.Image(root, Art.Square, new Color(0, 0, 0, .55f), "Dim").rectTransform);
            if (Controls.CompactMobile || Screen.width < 1000) { MobileMenuPanels.Dialog(game, root, title, body, game.Resume, options, string.IsNullOrEmpty(portrait) ? null : NarrativeCatalog.Portrait(portrait)); return; }
            var card = Card(new Vector2(920, 780), Vector2.zero);
            Sprite image = string.IsNullOrEmpty(portrait) ? null : NarrativeCatalog.Portrait(portrait);
            // A portrait pushes the text column from x 40 to x 172 and narrows it by the same
            // amount.
            float titleX = 40; if (image != null) { var p = UI.Image(card.transform, image, Color.white, "Portrait", false); p.preserveAspect = true; UI.Place(p.rectTransform, new Vector2(0, 1), new Vector2(34, -34), new Vector2(116, 116), new Vector2(0, 1)); UI.Outlined(p, UI.Gold.A(.7f), 1.5f); titleX = 172; }
            var titleText = UI.Text(card.transform, title, 26, UI.Gold, TextAnchor.UpperLeft, true); UI.Place(titleText.rectTransform, new Vector2(0, 1), new Vector2(titleX, -34), new Vector2(880 - titleX, 36), new Vector2(0, 1)); UI.Shadowed(titleText);
            // Pages round up with a minimum of one. With 10 options, page 1 shows 10 - 8 = 2
            // buttons.
            int pages = Mathf.Max(1, (options.Count + 8 - 1) / 8); page = Mathf.Clamp(page, 0, pages - 1); int visible = Mathf.Min(8, options.Count - page * 8);
            float titleHeight = Mathf.Max(36, titleText.preferredHeight); titleText.rectTransform.sizeDelta = new Vector2(880 - titleX, titleHeight);
            // Copy starts at least 78 below the card top, or 8 below a title that wrapped taller.
            float copyY = Mathf.Max(78, 34 + titleHeight + 8);
            var copy = UI.Text(card.transform, body, 17, UI.Paper, TextAnchor.UpperLeft); UI.Place(copy.rectTransform, new Vector2(0, 1), new Vector2(titleX, -copyY), new Vector2(880 - titleX, 200), new Vector2(0, 1)); copy.horizontalOverflow = HorizontalWrapMode.Wrap;
            // Forces a layout pass so the title's preferred height and the text generator reflect
            // the new text before measuring.
            Canvas.ForceUpdateCanvases();
            // Each button is 46 tall with 6 between buttons; 3 buttons need 150.
            float actionsHeight = visible * 46 + Mathf.Max(0, visible - 1) * 6;
            // The room left for the body in the 780-tall card, with 70 reserved for the paging row
            // or 32 without. Example: copyY 78 and 8 buttons (410) give 780 - 78 - 14 - 410 - 32 =
            // 246.
            float availableCopy = Mathf.Max(40, 780 - copyY - 14 - actionsHeight - (pages > 1 ? 70 : 32));
            // Measures the wrapped body at the text width minus 18 and converts it from pixels
            // back to canvas units.
            float preferredCopy = copy.cachedTextGeneratorForLayout.GetPreferredHeight(body, copy.GetGenerationSettings(new Vector2(862 - titleX, 0))) / copy.pixelsPerUnit;
            float regularCopy = Mathf.Max(desktopCopyHeight008, preferredCopy + 16);
            // Height is at least 200, or the caller's minimum or the text plus 16 if larger, but
            // never more than the space left. Example: text 120 with the default 200 and 246
            // available gives 200.
            float copyHeight = Mathf.Min(availableCopy, Mathf.Max(200, regularCopy));
            copy.rectTransform.sizeDelta = new Vector2(880 - titleX, copyHeight);
            // Text longer than copyHeight becomes scrollable instead of overlapping the buttons.
            MakePanelCopyScrollable001(copy);
            Button first = null;
            // The first button's centre sits 14 below the copy plus half a button height, 23; each
            // next button is 52 lower, one button plus one gap.
            float y = -(copyY + copyHeight + 14 + 23); for (int i = page * 8; i < Mathf.Min(options.Count, (page + 1) * 8); i++)
            {
                // option is declared inside the loop, so each closure keeps its own entry.
                var option = options[i]; var b = UI.Button(card.transform, option.label, () => option.onClick(), 16); UI.Place(b.transform, new Vector2(.5f, 1), new Vector2(0, y), new Vector2(820, 46));
                if (first == null) first = b;
                y -= 52;
            }
            if (pages > 1)
            {
                int current = page;
                // Paging rebuilds the whole panel with the same arguments and page ±1; the clamp
                // above keeps the index in range.
                if (page > 0) UI.Place(UI.Button(card.transform, "PREVIOUS", () => ShowPanel(title, body, options, portrait, current - 1, desktopCopyHeight008), 15).transform, new Vector2(.5f, 0), new Vector2(-220, 30), new Vector2(260, 40));
                if (page < pages - 1) UI.Place(UI.Button(card.transform, "NEXT PAGE", () => ShowPanel(title, body, options, portrait, current + 1, desktopCopyHeight008), 15).transform, new Vector2(.5f, 0), new Vector2(220, 30), new Vector2(260, 40));
                UI.Place(UI.Text(card.transform, (page + 1) + " / " + pages, 14, UI.Muted, TextAnchor.MiddleCenter).rectTransform, new Vector2(.5f, 0), new Vector2(0, 30), new Vector2(120, 30));
            }
            // With no options first stays null and Focus returns without selecting anything.
            Focus(first);
        }
        /// <summary>
        /// Dark panel of the given size centred on root and offset by position.
        /// </summary>
        private Image Card(Vector2 size, Vector2 position)
        {
            var card = UI.PanelBox(root, new Color(.035f, .03f, .035f, .95f), "Card");
            UI.Place(card.rectTransform, new Vector2(.5f, .5f), position, size); return card;
        }
        private Text Title(Transform parent, string text, float y, int size = 34)
        {
            // The text box is 800 wide and 16 taller than the font size.
            var t = UI.Text(parent, text, size, UI.Gold, TextAnchor.MiddleCenter, true); UI.Place(t.rectTransform, new Vector2(.5f, 1), new Vector2(0, y), new Vector2(800, size + 16)); UI.Shadowed(t); return t;
        }
        /// <summary>
        /// Centred, top-anchored body text in a fixed 80-tall box; longer text spills past it.
        /// </summary>
        private Text Copy(Transform parent, string text, float y, int size = 18, Color? color = null, float width = 640) { var t = UI.Text(parent, text, size, color ?? UI.Paper, TextAnchor.UpperCenter); UI.Place(t.rectTransform, new Vector2(.5f, 1), new Vector2(0, y), new Vector2(width, 80)); UI.Shadowed(t, 1.5f); return t; }
        /// <summary>
        /// Large menu button, 54 tall, styled by the theme of the current hero or, with no hero, of
        /// the last chosen class.
        /// </summary>
        private Button Choice(Transform parent, string label, float y, Action onClick, float width = 380)
        {
            var b = UI.Button(parent, label, onClick, 22); UI.Place(b.transform, new Vector2(.5f, 1), new Vector2(0, y), new Vector2(width, 54));
            PremiumUi001.MajorButton002(b, HeroUiTheme001.For(game.hero != null ? game.hero.kind : Prefs.chosenClass));
            return b;
        }
        // Shows the menu page of a mode; modes without one clear the menus.
        public void Show(GameMode mode)
        {
            switch (mode)
            {
                case GameMode.Menu: ShowTitle(); break;
                case GameMode.Select: ShowSelect(); break;
                // Settings reached this way always use the title-menu variant with its backdrop.
                case GameMode.Settings: ShowSettings(false); break;
                case GameMode.Pause: ShowPause(); break;
                case GameMode.Dead: ShowDeath(); break;
                case GameMode.Complete: ShowComplete(); break;
                default: Clear(); break;
            }
        }
        // Rebuilds the page of the game's current mode.
        public void Refresh() { Show(game.mode); }

        /// <summary>
        /// Builds the title menu. Small screens use the responsive title menu; larger ones get the
        /// logo, CONTINUE when a run exists, and the fixed button column.
        /// </summary>
        public void ShowTitle()
        {
            Clear(); Backdrop(.45f);
            if (Screen.width < 1000 || Screen.height < 640) { ResponsiveTitleMenu.Create(game, root, ShowSelect, () => ShowSettings(false)); return; }
            var logo = Art.Plain("ui/title/fennoria_logo");
            // The logo is drawn 250 tall with its width taken from the sprite's aspect ratio.
            if (logo != null) { var img = UI.Image(root, logo, Color.white, "Logo", false); float h = 250; float w = h * logo.rect.width / logo.rect.height; UI.Place(img.rectTransform, new Vector2(.5f, 1), new Vector2(0, -30), new Vector2(w, h)); }
            float y = -310; Button first = null;
            // CONTINUE and its checkpoint note show only when a run exists; y moves down 92 so
            // later buttons clear the note.
            if (Prefs.hasRun)
            {
                string cls = GameData.Classes[Prefs.chosenClass].name;
                first = Choice(root, "CONTINUE", y, game.ContinueGame);
                var note = UI.Text(root, cls + "  /  " + GameData.StageNames[Prefs.stage] + "  /  Checkpoint saved", 15, UI.Muted, TextAnchor.MiddleCenter); UI.Place(note.rectTransform, new Vector2(.5f, 1), new Vector2(0, y - 58), new Vector2(600, 20)); UI.Shadowed(note, 1.5f); y -= 92;
            }
            var newGame = Choice(root, "NEW GAME", y, ShowSelect);
            // Focus goes to CONTINUE when present, otherwise to NEW GAME.
            first = first ?? newGame;
            float gap = 0;
            // gap is always 66, so buttons fall at y, y - 66, y - 132 and y - 198. The longer
            // label of the test button gets a smaller font.
            Choice(root, "ENDGAME TEST (NO STORY SPOILERS)", y - 66, () => ShowPreviewMenu()).GetComponentInChildren<Text>().fontSize = 17; gap = 66;
            Choice(root, "SETTINGS", y - 66 - gap, () => ShowSettings(false));
            Choice(root, "QUIT", y - 132 - gap, () => Application.Quit());
            var footer = UI.Text(root, "Fennoria: Burn the System  •  Unity edition", 13, UI.Muted, TextAnchor.LowerCenter); UI.Place(footer.rectTransform, new Vector2(.5f, 0), new Vector2(0, 14), new Vector2(600, 20));
            Focus(first);
        }
        /// <summary>
        /// Builds hero select. Compact or screens under 1400 × 800 use the mobile hero list; larger
        /// screens get five cards scaled to fit.
        /// </summary>
        public void ShowSelect()
        {
            game.mode = GameMode.Select; Clear(); Backdrop(.72f);
            if (Controls.CompactMobile || Screen.width < 1400 || Screen.height < 800) { MobileMenuPanels.Heroes(game, root, !Controls.CompactMobile); return; }
            Title(root, "CHOOSE YOUR HERO", -40, 40);
            // The order of this array sets the card order left to right.
            Button first = null; int index = 0; string[] classes = { "seltavik", "angela", "lyra", "paladin", "codebreaker" };
            Canvas.ForceUpdateCanvases();
            float rootWidth = root.rect.width;
            // Shrinks cards when the root is narrower than 1968: at 1600 wide the scale is (1600 -
            // 40) / 1928 ≈ 0.81. It never scales up.
            float scale = Mathf.Min(1f, (rootWidth - 40f) / 1928);
            foreach (string key in classes)
            {
                // (index - 2) centres the third card; neighbours are 388 × scale apart.
                var c = GameData.Classes[key]; var card = Card(new Vector2(372, 640), new Vector2((index - 2) * 388 * scale, -30));
                // The codebreaker card stays locked until either campaign completion flag is set.
                bool locked = key == "codebreaker" && !Prefs.fullCampaignCompleted && !Prefs.campaignComplete;
                card.rectTransform.localScale = Vector3.one * scale;
                var portrait = UI.Image(card.transform, Art.Portrait(key), Color.white, "Portrait", false); portrait.preserveAspect = true; UI.Place(portrait.rectTransform, new Vector2(.5f, 1), new Vector2(0, -20), new Vector2(190, 190));
                UI.Place(UI.Text(card.transform, c.name.ToUpperInvariant(), 34, UI.Gold, TextAnchor.MiddleCenter, true).rectTransform, new Vector2(.5f, 1), new Vector2(0, -226), new Vector2(350, 44));
                UI.Place(UI.Text(card.transform, c.role + "\n" + c.tag, 14, c.accent, TextAnchor.UpperCenter).rectTransform, new Vector2(.5f, 1), new Vector2(0, -262), new Vector2(350, 38));
                UI.Place(UI.Text(card.transform, c.description, 15, UI.Paper, TextAnchor.UpperCenter).rectTransform, new Vector2(.5f, 1), new Vector2(0, -306), new Vector2(350, 56));
                string primary = c.usesAttack ? "Attack " + c.attack : "Spell " + c.spell;
                UI.Place(UI.Text(card.transform, "Life " + c.health + "   •   " + primary + "   •   Speed " + c.speed + "\nArmor " + c.armor + "   •   Critical " + Mathf.RoundToInt(c.crit * 100) + "%   •   " + Title(c.resource), 15, UI.Muted, TextAnchor.UpperCenter).rectTransform, new Vector2(.5f, 1), new Vector2(0, -368), new Vector2(350, 44));
                // Needs at least five skills; the fifth is wrapped in a colour tag, and the first
                // four are followed by separators.
                string skills = ""; for (int i = 0; i < 5; i++) skills += (i == 4 ? "<color=#ffb35c>" : "") + c.skills[i] + (i == 4 ? "</color>" : "") + (i < 4 ? "  •  " : "");
                UI.Place(UI.Text(card.transform, skills, 15, UI.Paper, TextAnchor.UpperCenter).rectTransform, new Vector2(.5f, 1), new Vector2(0, -420), new Vector2(340, 56));
                // Six icons spaced 58 apart, centred from x -145 to +145.
                for (int i = 0; i < 6; i++) { var icon = UI.Image(card.transform, Art.Ability(key, i), Color.white, "Icon", false); icon.preserveAspect = true; UI.Place(icon.rectTransform, new Vector2(.5f, 1), new Vector2(-145 + i * 58, -484), new Vector2(50, 50)); }
                string chosenKey = key; var play = UI.Button(card.transform, locked ? "FINISH THE CAMPAIGN" : "PLAY " + c.name.ToUpperInvariant(), () => { if (!locked) game.NewGame(chosenKey); }, locked ? 18 : 22);
                // The dim overlay is added after the play button; moving it to childCount - 2 puts
                // it just before that button, so the button still draws on top of it.
                if (locked) { play.interactable = false; var lock01 = UI.Image(card.transform, Art.Square, new Color(0, 0, 0, .55f), "Locked", false); UI.Fill(lock01.rectTransform); lock01.transform.SetSiblingIndex(card.transform.childCount - 2); }
                UI.Place(play.transform, new Vector2(.5f, 0), new Vector2(0, 24), new Vector2(320, 56));
                // Focus defaults to the first card's button, replaced by the card of the last
                // chosen class when that class is in the list.
                if (first == null || key == Prefs.chosenClass) first = play; index++;
            }
            // BACK is re-placed at the bottom centre, overriding Choice's own position.
            UI.Place(Choice(root, "BACK", -830, game.ShowMenu, 240).transform, new Vector2(.5f, 0), new Vector2(0, 20), new Vector2(240, 48)); Focus(first);
        }
        /// <summary>
        /// Capitalises only the first letter, "MANA" → "Mana"; it needs a non-empty string, since
        /// Substring(0, 1) throws on "".
        /// </summary>
        static string Title(string s) => s.Substring(0, 1) + s.Substring(1).ToLowerInvariant();
        /// <summary>
        /// The continuation of the most recent stage card, exposed for code outside this class.
        /// </summary>
        public Action PendingContinue { get; private set; }
        /// <summary>
        /// Chapter intro card with art, chapter number (stage + 1), names and a short brief; ENTER
        /// runs onContinue. The mobile path uses the same brief, with the main menu as its close
        /// action.
        /// </summary>
        public void ShowStageCard(int stage, string chapterTitle, Action onContinue)
        {
            Clear(); PendingContinue = onContinue;
            // Falls back to the title art when the stage has none.
            string art = GameData.StageArt[stage]; Backdrop(.55f, string.IsNullOrEmpty(art) ? "ui/title/fennoria_heroes_final" : art);
            if (Controls.CompactMobile || Screen.width < 1000) { string brief = stage == 0 ? "The convention is deserted. Everyone inside was changed by Reality Bleed. Clear the halls and break the Ashen Warden." : "Boss: " + GameData.BossNames[stage] + ". Follow the orange objective marker and clear each marked arena."; MobileMenuPanels.Dialog(game, root, "CHAPTER " + (stage + 1) + " • " + GameData.StageNames[stage].ToUpperInvariant(), chapterTitle + "\n\n" + brief, game.ShowMenu, new[] { ("ENTER", onContinue) }); return; }
            var n = UI.Text(root, "CHAPTER " + (stage + 1), 22, UI.Muted, TextAnchor.MiddleCenter, true); UI.Place(n.rectTransform, new Vector2(.5f, .5f), new Vector2(0, 150), new Vector2(800, 30)); UI.Shadowed(n, 2);
            var title = UI.Text(root, GameData.StageNames[stage].ToUpperInvariant(), 58, UI.Gold, TextAnchor.MiddleCenter, true); UI.Place(title.rectTransform, new Vector2(.5f, .5f), new Vector2(0, 90), new Vector2(1200, 80)); UI.Shadowed(title, 3f);
            var sub = UI.Text(root, chapterTitle, 26, UI.Paper, TextAnchor.MiddleCenter); UI.Place(sub.rectTransform, new Vector2(.5f, .5f), new Vector2(0, 30), new Vector2(1000, 40)); UI.Shadowed(sub, 2f);
            string body = stage == 0 ? "The convention is deserted. Everyone inside was changed by Reality Bleed. Clear the halls and break the Ashen Warden." : "Boss: " + GameData.BossNames[stage] + ". Follow the orange objective marker and clear each marked arena.";
            var copy = UI.Text(root, body, 18, UI.Muted, TextAnchor.MiddleCenter); UI.Place(copy.rectTransform, new Vector2(.5f, .5f), new Vector2(0, -20), new Vector2(900, 50)); UI.Shadowed(copy, 1.5f);
            var b = UI.Button(root, "ENTER", () => onContinue(), 24); UI.Place(b.transform, new Vector2(.5f, .5f), new Vector2(0, -110), new Vector2(320, 58)); Focus(b);
        }
        /// <summary>
        /// Pause menu. The title and the abandon and restart labels change inside the Deadnet,
        /// Server Slam, a side operation or the haven.
        /// </summary>
        public void ShowPause()
        {
            Clear(); UI.Fill(UI.Image(root, Art.Square, new Color(0, 0, 0, .45f), "Dim").rectTransform);
            // The abandon action checks side op, then Deadnet, then Slam, and otherwise opens the
            // endgame page; desktop uses the same order.
            if (Controls.CompactMobile || Screen.width < 1000) { bool logistics = game.InDeadnet || game.InSlam || game.InSideOp; MobileMenuPanels.List(game, root, game.InDeadnet ? "THE DEADNET" : game.InSlam ? "SERVER SLAM" : game.InSideOp ? game.SideOpPauseTitle : game.InHaven ? game.HavenTitle.ToUpperInvariant() : "PAUSED", game.Resume, new (string, Action)[] { ("RESUME", game.Resume), ("INVENTORY", game.ShowInventory), ("SKILLS / HUD LAYOUT", game.ShowSkills), ("MAP", game.ShowMap), (game.InSideOp ? game.SideOpAbandonLabel : logistics ? "ABANDON RUN" : "ENDGAME / DEADNET", () => { if (game.InSideOp) game.AbandonSideOp(); else if (game.InDeadnet) game.LeaveDeadnet(); else if (game.InSlam) game.FinishSlam(false); else ShowEndgame(); }), ("SAFEHOUSE TRANSIT", game.HavenTransit), ("CAMPAIGN / NEW GAME PLUS", ShowCampaignProgression), ("STORY ARCHIVE", () => ShowArchive("")), ("SETTINGS", () => ShowSettings(true)), (logistics ? "RETURN TO CHECKPOINT" : "RESTART ENCOUNTER", game.RestartEncounter), ("MAIN MENU", game.ShowMenu) }); return; }
            var card = Card(new Vector2(520, 840), Vector2.zero);
            bool inDeadnet = game.InDeadnet || game.InSlam || game.InSideOp;
            Title(card.transform, game.InDeadnet ? "THE DEADNET" : game.InSlam ? "SERVER SLAM" : game.InSideOp ? game.SideOpPauseTitle : game.InHaven ? game.HavenTitle.ToUpperInvariant() : "THE FLAME WAITS", -50, 34);
            var first = Choice(card.transform, "RESUME", -120, game.Resume);
            Choice(card.transform, "INVENTORY", -186, game.ShowInventory);
            Choice(card.transform, "SKILL TREE", -252, game.ShowSkills);
            Choice(card.transform, "MAP", -318, game.ShowMap);
            Choice(card.transform, game.InSideOp ? game.SideOpAbandonLabel : inDeadnet ? "ABANDON RUN" : "ENDGAME / DEADNET", -384, () => { if (game.InSideOp) game.AbandonSideOp(); else if (game.InDeadnet) game.LeaveDeadnet(); else if (game.InSlam) game.FinishSlam(false); else ShowEndgame(); });
            // Both labels run HavenTransit; only the wording depends on being in the haven.
            if (game.InHaven) Choice(card.transform, "SAFEHOUSE TRANSIT", -450, game.HavenTransit);
            else Choice(card.transform, "TRAVEL TO SAFEHOUSE", -450, game.HavenTransit);
            // Archive and campaign share one row, shifted left 80 and right 135 from centre.
            var archive = Choice(card.transform, "STORY ARCHIVE", -516, () => ShowArchive(""), 250); ((RectTransform)archive.transform).anchoredPosition += new Vector2(-80, 0);
            var campaign = Choice(card.transform, "CAMPAIGN", -516, ShowCampaignProgression, 170); ((RectTransform)campaign.transform).anchoredPosition += new Vector2(135, 0);
            Choice(card.transform, "SETTINGS", -582, () => ShowSettings(true));
            Choice(card.transform, inDeadnet ? "RETURN TO CHECKPOINT" : "RESTART ENCOUNTER", -648, game.RestartEncounter);
            Choice(card.transform, "MAIN MENU", -714, game.ShowMenu);
            Focus(first);
        }
        public void ShowMap() { Clear(); MapScreen.Create(game, root); }
        /// <summary>
        /// Does not call Clear, so the storage screen is built over whatever page is open.
        /// </summary>
        public void ShowStorageUpgrades(Action afterClose = null) { StorageUpgradeScreen.Create(game, root, afterClose); }
        // Looks live in the inventory: the "appearance" tab opens the appearance screen there.
        internal void SelectPerkTabForReview001(string tab) { if (tab == "appearance") EquipmentAppearanceScreen001.Create(game, null); }
        /// <summary>Opens the appearance screen on a slot, given the slot or one of its design keys.</summary>
        internal void OpenGearLook001(string slotOrKey)
        {
            // Reuses an open appearance screen or creates one; if neither yields a screen, nothing
            // more happens.
            var screen = EquipmentAppearanceScreen001.Active ?? EquipmentAppearanceScreen001.Create(game, null);
            // A plain slot name has no '/', so it is used whole; a design key yields its third
            // part.
            string[] parts = slotOrKey.Split('/');
            // Design keys read "gear-look.v1/hero/slot/kind/collection".
            screen?.ShowSlot001(parts.Length >= 3 ? parts[2] : slotOrKey);
        }
        /// <summary>
        /// Story archive: the current chapter's title and theme, a list of recovered records,
        /// completed objectives, and either the selected record or a character summary with recent
        /// transcript lines. Choosing a record calls this method again with its id.
        /// </summary>
        public void ShowArchive(string selected)
        {
            game.mode = GameMode.Pause; Clear(); UI.Fill(UI.Image(root, Art.Square, new Color(0, 0, 0, .7f), "Dim").rectTransform);
            var card = Card(new Vector2(1180, 820), Vector2.zero);
            // game.stage is clamped into the chapter list, so any stage shows some chapter.
            var chapters = J.Arr(NarrativeCatalog.Data("chapters")); var active = J.Obj(chapters[Mathf.Clamp(game.stage, 0, chapters.Count - 1)]);
            Title(card.transform, "STORY / ARCHIVE", -42, 34);
            UI.Place(UI.Text(card.transform, J.S(active, "title", "") + "\n<color=#a59c8b>" + J.S(active, "theme", "") + "</color>", 20, UI.Paper, TextAnchor.UpperLeft, true).rectTransform, new Vector2(0, 1), new Vector2(40, -90), new Vector2(700, 60), new Vector2(0, 1));
            var logs = NarrativeCatalog.Obj("lore"); var ids = NarrativeCatalog.List("lore");
            UI.Place(UI.Text(card.transform, "RECOVERED RECORDS", 18, UI.Gold, TextAnchor.UpperLeft, true).rectTransform, new Vector2(0, 1), new Vector2(40, -170), new Vector2(360, 28), new Vector2(0, 1));
            Button first = null; float y = -206;
            foreach (var value in ids)
            {
                // Ids without a matching record are skipped.
                string id = value.ToString(); if (!logs.ContainsKey(id)) continue;
                var b = UI.Button(card.transform, J.S(J.Obj(logs, id), "title", ""), () => ShowArchive(id), 15);
                UI.Place(b.transform, new Vector2(0, 1), new Vector2(40, y), new Vector2(360, 38), new Vector2(0, 1)); if (first == null) first = b; y -= 44;
                // Starting at -206 and stepping 44, the ninth button lands at -558 and y then
                // drops to -602, so desktop lists at most nine records.
                if (y < -560) break;
            }
            // The hint shows only when the id list is empty, not when every id lacked a record.
            if (ids.Count == 0) UI.Place(UI.Text(card.transform, "Recover records from terminals marked ARCHIVE.", 15, UI.Muted, TextAnchor.UpperLeft).rectTransform, new Vector2(0, 1), new Vector2(40, -206), new Vector2(360, 60), new Vector2(0, 1));
            // Each enemy file is named from its miniboss entry, falling back to the id itself.
            var completed = new List<string>(); var bosses = NarrativeCatalog.Obj("minibosses"); foreach (var id in NarrativeCatalog.List("enemy_files")) completed.Add("ENEMY FILE / " + J.S(J.Obj(bosses, id.ToString()), "name", id.ToString()));
            UI.Place(UI.Text(card.transform, "OBJECTIVES COMPLETED / " + NarrativeCatalog.List("completed").Count + "\n" + string.Join("\n", completed), 15, UI.Muted, TextAnchor.UpperLeft).rectTransform, new Vector2(0, 0), new Vector2(40, 110), new Vector2(360, 150), new Vector2(0, 0));
            string body;
            // Only an id present in the records shows that record; anything else shows the
            // summary.
            if (selected.Length > 0 && logs.ContainsKey(selected)) { var log = J.Obj(logs, selected); body = "<size=24><color=#e0b46b>" + J.S(log, "title", "") + "</color></size>\n\n" + J.S(log, "text", ""); }
            else
            {
                body = "<size=20><color=#e0b46b>CHARACTERS</color></size>\nNightFire / Ellis Varga: acts fast when people are in danger. The Bleed made his arrows burn.\nLightstorm / Angela: imagination became lightning. She is learning what else it can become.\nDarius / Tom Hollis: armor, a hammer, and a promise to get people home.\nLyra: drones, a blaster, and a talent for finding the rigged part of a system.\n" + (Prefs.fullCampaignCompleted ? "Codebreaker / Karen: built Atlas's physical interface. She keeps the evidence of her part in it while helping recover the people it hurt.\n" : "Chaos, the Sovereign: Atlas's armored ruler. His containment orders keep people trapped while Fennoria rewrites them.\n") + "\n<size=20><color=#e0b46b>FIELD TRANSCRIPT</color></size>\n";
                var history = NarrativeCatalog.List("history");
                // Starts at count - 9, floored at 0, so at most the nine newest transcript lines
                // appear.
                for (int i = Mathf.Max(0, history.Count - 9); i < history.Count; i++) { var line = J.Obj(history[i]); body += "<color=#c9a46a>" + NarrativeCatalog.Speaker(J.S(line, "who", "")) + ":</color> " + J.S(line, "text", "") + "\n"; }
            }
            if (Controls.CompactMobile || Screen.width < 1000)
            {
                // The mobile path throws away the desktop card built above and lists every record
                // title, with no nine-item limit.
                Clear(); var archiveOptions = new List<(string, Action)>();
                foreach (var value in ids) { string id = value.ToString(); if (logs.ContainsKey(id)) archiveOptions.Add((J.S(J.Obj(logs, id), "title", ""), () => ShowArchive(id))); }
                archiveOptions.Add((game.chosen == "lyra" ? "TEAM CHANNEL / REPLAY PROLOGUE" : "GUARDIAN'S CHANNEL / REPLAY PROLOGUE", () => game.ShowStory("prologue", () => ShowArchive(""))));
                archiveOptions.Add(("FIELD COMMS: " + (Prefs.guardianComms ? "ON" : "OFF"), () => { Prefs.guardianComms = !Prefs.guardianComms; Prefs.Save(false); ShowArchive(selected); }));
                // Strips size tags, which the mobile dialog text would otherwise show at desktop
                // sizes, and keeps colour tags.
                string mobileBody = System.Text.RegularExpressions.Regex.Replace(body, "</?size(?:=[^>]+)?>", "");
                // Closing goes back to the archive index while a record is open, and resumes play
                // from the index.
                MobileMenuPanels.Dialog(game, root, "STORY / ARCHIVE", J.S(active, "title", "") + "\n" + J.S(active, "theme", "") + "\n\n" + mobileBody + "\nOBJECTIVES COMPLETED / " + NarrativeCatalog.List("completed").Count + "\n" + string.Join("\n", completed), selected.Length > 0 ? () => ShowArchive("") : game.Resume, archiveOptions);
                return;
            }
            // Long bodies are cut at the 560-tall box rather than scrolled.
            var copy = UI.Text(card.transform, body, 17, UI.Paper, TextAnchor.UpperLeft); UI.Place(copy.rectTransform, new Vector2(0, 1), new Vector2(440, -170), new Vector2(700, 560), new Vector2(0, 1)); copy.verticalOverflow = VerticalWrapMode.Truncate;
            var close = Choice(card.transform, selected.Length > 0 ? "BACK TO ARCHIVE" : "RETURN TO GAME", -760, selected.Length > 0 ? () => ShowArchive("") : game.Resume, 320);
            UI.Place(UI.Button(card.transform, game.chosen == "lyra" ? "TEAM CHANNEL / REPLAY PROLOGUE" : "GUARDIAN'S CHANNEL / REPLAY PROLOGUE", () => game.ShowStory("prologue", () => ShowArchive("")), 15).transform, new Vector2(.5f, 1), new Vector2(-330, -760), new Vector2(330, 46));
            UI.Place(UI.Button(card.transform, "FIELD COMMS: " + (Prefs.guardianComms ? "ON" : "OFF"), () => { Prefs.guardianComms = !Prefs.guardianComms; Prefs.Save(false); ShowArchive(selected); }, 15).transform, new Vector2(.5f, 1), new Vector2(330, -760), new Vector2(260, 46));
            // Focuses the first record, or the close button when none was listed.
            Focus(first ?? close);
        }
        public void RefreshBrowserFullscreenLabel()
        {
            // Does nothing unless the settings page is built, since Clear nulls the button.
            if (browserFullscreenButton != null) UI.SetLabel(browserFullscreenButton, "Fullscreen: " + (Prefs.fullscreen ? "ON" : "OFF"));
        }
        /// <summary>
        /// 0 when no settings page is open, 1 for main settings, 2 for combat feedback; only Clear
        /// and the two settings builders write it.
        /// </summary>
        private int settingsPage3040;
        private bool settingsFromPause3040;
        /// <summary>
        /// Back handling for the settings pages. It returns false when none is open and otherwise
        /// consumes input. Esc or the pad's east button saves, then goes from combat feedback back
        /// to settings, and from settings to pause or the main menu.
        /// </summary>
        public bool PollSettingsPage()
        {
            if (settingsPage3040 == 0) return false;
            if (Controls.MobileLandscapeBlocked) return true;
            var keyboard = Keyboard.current; var pad = Controls.UsingPhysicalPad ? Controls.ActivePad : null;
            if ((keyboard != null && keyboard.escapeKey.wasPressedThisFrame) || (pad != null && pad.buttonEast.wasPressedThisFrame))
            {
                bool fromPause = settingsFromPause3040; Prefs.Save(true);
                if (settingsPage3040 == 2) ShowSettings(fromPause); else if (fromPause) ShowPause(); else game.ShowMenu();
            }
            return true;
        }
        /// <summary>
        /// Builds the settings page inside the screen's safe area: a scrollable list of sliders and
        /// toggles, a difficulty picker with its note, and two fixed bottom buttons. SettingsLayout
        /// rebuilds it when the screen changes.
        /// </summary>
        public void ShowSettings(bool fromPause)
        {
            if (!fromPause) game.mode = GameMode.Settings;
            Clear(); settingsPage3040 = 1; settingsFromPause3040 = fromPause;
            if (fromPause) UI.Fill(UI.Image(root, Art.Square, new Color(0, 0, 0, .55f), "Dim").rectTransform); else Backdrop(.7f);
            // Grows widgets when the canvas scale factor is below 0.9 and never shrinks them. A
            // factor of 0.5 gives 1.8; a factor of 2 would give 0.45 and is raised to 1.
            float unit = Mathf.Max(1, 0.9f / Mathf.Max(.01f, root.GetComponentInParent<Canvas>().scaleFactor));
            float U(float size) => size * unit; int T(int size) => Mathf.RoundToInt(U(size));
            var safe = UI.Rect(root, "SettingsSafeArea"); UI.Fill(safe);
            // Turns Screen.safeArea into normalised anchors; Max(1, …) avoids dividing by zero on
            // a zero-sized screen.
            Rect area = Screen.safeArea; safe.anchorMin = new Vector2(area.xMin / Mathf.Max(1, Screen.width), area.yMin / Mathf.Max(1, Screen.height));
            safe.anchorMax = new Vector2(area.xMax / Mathf.Max(1, Screen.width), area.yMax / Mathf.Max(1, Screen.height));
            safe.offsetMin = safe.offsetMax = Vector2.zero;
            // The safe rect must be laid out before its size is read for the panel.
            Canvas.ForceUpdateCanvases();
            // At most 640 × 870 units, shrunk to the safe area minus 16.
            float panelWidth = Mathf.Min(U(640), safe.rect.width - U(16)), panelHeight = Mathf.Min(U(870), safe.rect.height - U(16));
            var card = UI.PanelBox(safe, name: "SettingsPanel");
            UI.Place(card.rectTransform, new Vector2(.5f, .5f), Vector2.zero, new Vector2(panelWidth, panelHeight));
            float margin = U(16), inner = panelWidth - margin * 2;
            UI.Place(UI.Text(card.transform, "SETTINGS", T(34), UI.Gold, TextAnchor.MiddleCenter, true).rectTransform, new Vector2(.5f, 1), new Vector2(0, -U(12)), new Vector2(inner, U(48)), new Vector2(.5f, 1));
            // The scroll area begins 76 below the top and is 202 shorter than the panel, which
            // leaves room for the title and the two bottom buttons.
            var scrollArea = UI.Place(UI.Rect(card.transform, "SettingsScroll"), new Vector2(0, 1), new Vector2(margin, -U(76)), new Vector2(inner, panelHeight - U(202)), new Vector2(0, 1));
            scrollArea.gameObject.AddComponent<RectMask2D>();
            // A clear image makes empty parts of the list receive drag and scroll events.
            var scrollHit = UI.Image(scrollArea, Art.Square, Color.clear, "ScrollHit"); UI.Fill(scrollHit.rectTransform);
            // Content hangs from the top and stretches across; its height is set once all rows are
            // placed.
            var content = UI.Rect(scrollArea, "SettingsContent"); content.anchorMin = new Vector2(0, 1); content.anchorMax = new Vector2(1, 1); content.pivot = new Vector2(0, 1); content.anchoredPosition = Vector2.zero;
            var scroll = scrollArea.gameObject.AddComponent<ScrollRect>(); scroll.content = content; scroll.viewport = scrollArea; scroll.horizontal = false; scroll.vertical = true; scroll.movementType = ScrollRect.MovementType.Clamped; scroll.scrollSensitivity = U(42);
            // Snapshots screen size and safe area, and keeps the selected control scrolled into
            // view.
            card.gameObject.AddComponent<SettingsLayout>().Init(this, fromPause, scroll);
            // Below 520 units of width each slider's label sits above it instead of beside it.
            float y = 0; bool stackedSliders = inner < U(520);
            void Slider(string label, float value, Action<float> set)
            {
                float x = stackedSliders ? inner : Mathf.Min(U(240), inner * .43f);
                UI.Place(UI.Text(content, label, T(18), UI.Gold, TextAnchor.MiddleLeft).rectTransform, new Vector2(0, 1), new Vector2(0, -y), new Vector2(x, U(stackedSliders ? 30 : 50)), new Vector2(0, 1));
                // Rows advance 94 when stacked and 58 side by side.
                UI.Place(UI.Slider(content, value, set).transform, new Vector2(0, 1), new Vector2(stackedSliders ? 0 : x + U(16), -y - U(stackedSliders ? 34 : 0)), new Vector2(stackedSliders ? inner : inner - x - U(16), U(50)), new Vector2(0, 1)); y += U(stackedSliders ? 94 : 58);
            }
            // Master volume saves with true while music and effects save with false.
            Slider("MASTER VOLUME", Prefs.master, v => { Prefs.master = v; Prefs.Save(true); }); Slider("MUSIC VOLUME", Prefs.music, v => { Prefs.music = v; Prefs.Save(false); }); Slider("EFFECTS VOLUME", Prefs.sfx, v => { Prefs.sfx = v; Prefs.Save(false); });
            // Flips the value, saves and relabels the same button in place without rebuilding; b
            // is captured before it is assigned, which is valid because the click runs later.
            Button Toggle(string label, Func<bool> get, Action<bool> set) { Button b = null; b = UI.Button(content, label + ": " + (get() ? "ON" : "OFF"), () => { set(!get()); Prefs.Save(true); UI.SetLabel(b, label + ": " + (get() ? "ON" : "OFF")); }, T(18)); UI.Place(b.transform, new Vector2(0, 1), new Vector2(0, -y), new Vector2(inner, U(50)), new Vector2(0, 1)); y += U(58); return b; }
            var browserFullscreen = Toggle("Fullscreen", () => Prefs.fullscreen, v => Prefs.fullscreen = v);
            // Kept so RefreshBrowserFullscreenLabel can update the label when fullscreen changes
            // elsewhere.
            browserFullscreenButton = browserFullscreen;
            Toggle("Damage numbers", () => Prefs.numbers, v => Prefs.numbers = v); Toggle("Controller rumble", () => Prefs.rumble, v => Prefs.rumble = v); Toggle("Cinematic lighting & bloom", () => Prefs.cinematic, v => Prefs.cinematic = v);
            UI.Place(UI.Button(content, "CONTROLS / KEYBINDS — " + PcBindings.SchemeName, () => ShowControls(fromPause, 0), T(17)).transform, new Vector2(0, 1), new Vector2(0, -y), new Vector2(inner, U(50)), new Vector2(0, 1)); y += U(58);
            // Steps through TouchModes and wraps to the first after the last.
            Button touch = null; touch = UI.Button(content, "Touch controls: " + Prefs.TouchModes[Prefs.touchControls], () => { Prefs.touchControls = (Prefs.touchControls + 1) % Prefs.TouchModes.Length; Prefs.Save(false); UI.SetLabel(touch, "Touch controls: " + Prefs.TouchModes[Prefs.touchControls]); }, T(18)); UI.Place(touch.transform, new Vector2(0, 1), new Vector2(0, -y), new Vector2(inner, U(50)), new Vector2(0, 1)); y += U(58);
            Toggle("Optional team field comms", () => Prefs.guardianComms, v => Prefs.guardianComms = v);
            // Difficulty is fixed for Inferno or legacy-review characters, and while opened from
            // pause during an encounter, Deadnet or Slam.
            bool locked = CampaignProgression.IsInferno(Prefs.chosenClass) || CampaignProgression.NeedsLegacyReview(Prefs.chosenClass) || (fromPause && (game.encounterActive || game.InDeadnet || game.InSlam));
            Button difficulty = null; Text difficultyNote = null;
            // Only the first matching reason is shown: permanent, then legacy review, then combat.
            string lock01 = CampaignProgression.IsInferno(Prefs.chosenClass) ? " (permanent)" : CampaignProgression.NeedsLegacyReview(Prefs.chosenClass) ? " (legacy review)" : locked ? " (combat locked)" : "";
            // A locked click does nothing. Otherwise it cycles and saves, then updates the label
            // and note in place; difficultyNote is assigned below, before any click can happen.
            difficulty = UI.Button(content, "Difficulty: " + Prefs.Difficulties[Difficulty.Current] + lock01, () => { if (locked) return; CampaignProgression.SetNormalDifficulty(Prefs.chosenClass, Difficulty.Cycle(Prefs.difficulty)); Prefs.Save(false); UI.SetLabel(difficulty, "Difficulty: " + Prefs.Difficulties[Prefs.difficulty]); difficultyNote.text = Difficulty.Description(Prefs.difficulty) + "\n" + DifficultyCommitmentNote(); }, T(18), "DifficultyPicker");
            UI.Place(difficulty.transform, new Vector2(0, 1), new Vector2(0, -y), new Vector2(inner, U(54)), new Vector2(0, 1)); y += U(62);
            difficultyNote = UI.Text(content, Difficulty.Description(Prefs.difficulty) + "\n" + DifficultyCommitmentNote(), T(17), UI.Muted, TextAnchor.UpperLeft, false, "DifficultyExplanation");
            UI.Place(difficultyNote.rectTransform, new Vector2(0, 1), new Vector2(0, -y), new Vector2(inner, U(20)), new Vector2(0, 1));
            string originalDifficultyCopy = difficultyNote.text; float difficultyHeight = U(80); string commitmentNote = DifficultyCommitmentNote();
            // Measures the note for each of the four modes 0–3 and keeps the tallest height plus
            // 14, at least 80, so the layout does not jump while cycling.
            for (int mode = 0; mode <= 3; mode++) { difficultyNote.text = Difficulty.Description(mode) + "\n" + commitmentNote; difficultyHeight = Mathf.Max(difficultyHeight, difficultyNote.preferredHeight + U(14)); }
            // Restores the current text after measuring.
            difficultyNote.text = originalDifficultyCopy; difficultyNote.rectTransform.sizeDelta = new Vector2(inner, difficultyHeight);
            // Content height covers every row plus the note and 8 of padding, which sets how far
            // the list scrolls.
            content.sizeDelta = new Vector2(0, y + difficultyHeight + U(8));
            UI.Place(UI.Button(card.transform, "COMBAT FEEDBACK / AIM", () => ShowCombatSettings(fromPause), T(18), "SettingsFeedback").transform, new Vector2(.5f,0), new Vector2(0, U(72)), new Vector2(inner, U(50)));
            UI.Place(UI.Button(card.transform, "SAVE & BACK", () => { Prefs.Save(true); if (fromPause) ShowPause(); else game.ShowMenu(); }, T(20), "SettingsBack").transform, new Vector2(.5f, 0), new Vector2(0, U(12)), new Vector2(inner, U(50)));
            // Lays out once more before focusing the fullscreen toggle, the first toggle under the
            // sliders.
            Canvas.ForceUpdateCanvases(); Focus(browserFullscreen);
        }
        /// <summary>
        /// Combat feedback settings: two sliders and three toggles. Mobile toggles go through
        /// Change, which rebuilds the whole page; desktop toggles relabel in place.
        /// </summary>
        public void ShowCombatSettings(bool fromPause)
        {
            Clear(); settingsPage3040 = 2; settingsFromPause3040 = fromPause;
            if (fromPause) UI.Fill(UI.Image(root, Art.Square, new Color(0, 0, 0, .55f), "Dim").rectTransform); else Backdrop(.7f);
            void Change(Action change) { change(); Prefs.Save(false); ShowCombatSettings(fromPause); }
            if (Controls.CompactMobile || Screen.width < 1000) { MobileMenuPanels.Feedback(game, root, "COMBAT FEEDBACK", "The camera only shakes briefly on heavy hits, shattering kills and boss slams. Set the slider to zero for a steady camera.", () => { Prefs.Save(true); ShowSettings(fromPause); }, new (string, Action)[] { ("Hit flashes: " + (Prefs.screenFlash ? "ON" : "OFF"), () => { Change(() => Prefs.screenFlash = !Prefs.screenFlash); }), ("Dash afterimages: " + (Prefs.motionEffects ? "ON" : "OFF"), () => { Change(() => Prefs.motionEffects = !Prefs.motionEffects); }), ("Controller aim assistance: " + (Prefs.aimAssist ? "ON" : "OFF"), () => { Change(() => Prefs.aimAssist = !Prefs.aimAssist); }) }, new (string, float, Action<float>)[] { ("LOCAL IMPACT PAUSE", Prefs.hitstop, v => { Prefs.hitstop = v; Prefs.Save(false); }), ("HEAVY IMPACT SHAKE", Prefs.impactShake, v => { Prefs.impactShake = v; Prefs.Save(false); }) }); return; }
            var card = Card(new Vector2(640, 640), Vector2.zero); Title(card.transform, "COMBAT FEEDBACK", -46, 34);
            float y = -110;
            // Each slider row sits 52 below the last, label at x 40 and slider at x 290.
            void Slider(string label, float value, Action<float> set) { UI.Place(UI.Text(card.transform, label, 18, UI.Gold, TextAnchor.MiddleLeft).rectTransform, new Vector2(0, 1), new Vector2(40, y), new Vector2(240, 30)); UI.Place(UI.Slider(card.transform, value, set).transform, new Vector2(0, 1), new Vector2(290, y - 2), new Vector2(300, 28)); y -= 52; }
            Slider("LOCAL IMPACT PAUSE", Prefs.hitstop, v => { Prefs.hitstop = v; Prefs.Save(false); });
            Slider("HEAVY IMPACT SHAKE", Prefs.impactShake, v => { Prefs.impactShake = v; Prefs.Save(false); });
            Button Toggle(string label, Func<bool> get, Action<bool> set) { Button b = null; b = UI.Button(card.transform, label + ": " + (get() ? "ON" : "OFF"), () => { set(!get()); Prefs.Save(true); UI.SetLabel(b, label + ": " + (get() ? "ON" : "OFF")); }, 18); UI.Place(b.transform, new Vector2(.5f, 1), new Vector2(0, y), new Vector2(560, 42)); y -= 50; return b; }
            var flash = Toggle("Hit flashes", () => Prefs.screenFlash, v => Prefs.screenFlash = v); Toggle("Dash afterimages", () => Prefs.motionEffects, v => Prefs.motionEffects = v); Toggle("Controller aim assistance", () => Prefs.aimAssist, v => Prefs.aimAssist = v);
            UI.Place(UI.Text(card.transform, "The camera only shakes briefly on heavy hits, shattering kills and boss slams. Set the slider to zero for a steady camera.", 15, UI.Muted, TextAnchor.UpperCenter).rectTransform, new Vector2(.5f, 1), new Vector2(0, y - 6), new Vector2(560, 60));
            // BACK saves and returns to main settings in the same variant.
            UI.Place(UI.Button(card.transform, "BACK", () => { Prefs.Save(true); ShowSettings(fromPause); }, 20).transform, new Vector2(.5f, 0), new Vector2(0, 26), new Vector2(560, 50)); Focus(flash);
        }
        /// <summary>
        /// Death screen. In the Deadnet it shows the remaining clock after the penalty; both
        /// layouts append the experience notice and offer retry or main menu.
        /// </summary>
        public void ShowDeath()
        {
            Clear(); UI.Fill(UI.Image(root, Art.Square, new Color(.06f, .01f, .015f, .82f), "Dim").rectTransform);
            if (Controls.CompactMobile || Screen.width < 1000) { string body = game.InDeadnet ? "Death penalty applied • " + Game.FormatClock(game.deadnet.remaining) + " remaining. Kill meter and guardian progress are kept; return to the nearest cleared room." : "Return to the current encounter with your flame restored."; MobileMenuPanels.Dialog(game, root, "EVEN EMBERS CAN RISE", body + "\n" + game.DeathExperienceNotice, game.ShowMenu, new (string, Action)[] { ("TRY AGAIN", game.RestartEncounter), ("MAIN MENU", game.ShowMenu) }); return; }
            var title = UI.Text(root, "EVEN EMBERS CAN RISE", 48, UI.Gold, TextAnchor.MiddleCenter, true); UI.Place(title.rectTransform, new Vector2(.5f, .5f), new Vector2(0, 150), new Vector2(1000, 70)); UI.Shadowed(title, 3f);
            var copy = UI.Text(root, game.InDeadnet ? "Death penalty applied • " + Game.FormatClock(game.deadnet.remaining) + " remaining. Kill meter and guardian progress are kept; return to the nearest cleared room." : "Return to the current encounter with your flame restored.", 20, UI.Paper, TextAnchor.MiddleCenter); copy.text += "\n" + game.DeathExperienceNotice; UI.Place(copy.rectTransform, new Vector2(.5f, .5f), new Vector2(0, 55), new Vector2(900, 84));
            var retry = UI.Button(root, "TRY AGAIN", game.RestartEncounter, 24); UI.Place(retry.transform, new Vector2(.5f, .5f), new Vector2(0, -30), new Vector2(340, 56));
            UI.Place(UI.Button(root, "MAIN MENU", game.ShowMenu, 20).transform, new Vector2(.5f, .5f), new Vector2(0, -100), new Vector2(340, 48));
            Focus(retry);
        }
        /// <summary>
        /// Endgame hub. Inferno or legacy-review characters without endgame access go to the
        /// campaign page, an active preview opens the preview menu, and compact screens use
        /// ShowMobileEndgame. Otherwise it builds the Overclock stat grid, the Deadnet tier and
        /// target pickers, and links to other modes.
        /// </summary>
        public void ShowEndgame()
        {
            if (game.hero != null && (CampaignProgression.IsInferno(game.chosen) || CampaignProgression.NeedsLegacyReview(game.chosen)) && !CampaignProgression.CanAccessEndgame(game.chosen)) { ShowCampaignProgression(); return; }
            if (EndgamePreview.Active) { game.ShowEndgamePreviewMenu(); return; }
            game.mode = GameMode.Pause; Clear(); UI.Fill(UI.Image(root, Art.Square, new Color(0, 0, 0, .72f), "Dim").rectTransform);
            if (Controls.CompactMobile || Screen.width < 1000) { ShowMobileEndgame(); return; }
            var card = Card(new Vector2(1180, 820), Vector2.zero); Title(card.transform, "ENDGAME / BREAK THE LIMIT", -42, 34);
            var hero = game.hero; var data = EndgameAccount.Data();
            // Without an eligible hero it shows only the unlock requirement and BACK.
            if (hero == null || !EndgameAccount.Eligible(hero))
            {
                Copy(card.transform, "Complete all six chapters and reach level 30 to unlock Overclock and the Deadnet.\nYour progress and equipment stay with your hero.", -140, 20, null, 640);
                Focus(Choice(card.transform, "BACK", -700, ShowPause, 380)); return;
            }
            Copy(card.transform, "OVERCLOCK " + EndgameAccount.Rank + "  •  " + EndgameAccount.Materials + " materials  •  Highest depth " + J.I(data, "completed_depth") + "  •  Prestige " + J.I(data, "prestige"), -92, 18, UI.Gold, 1000);
            for (int c = 0; c < 4; c++)
            {
                // Four category columns 290 apart, at x -435, -145, 145 and 435; free points are
                // earned minus spent for this hero kind.
                float x = -435 + c * 290; int free = EndgameAccount.CategoryPoints(c) - EndgameAccount.Spent(hero.kind, c);
                UI.Place(UI.Text(card.transform, EndgameAccount.Categories[c].ToUpperInvariant() + "  (" + free + " free)", 17, UI.Gold, TextAnchor.MiddleCenter, true).rectTransform, new Vector2(.5f, 1), new Vector2(x, -140), new Vector2(280, 28));
                float row = -180;
                foreach (var stat in EndgameAccount.Stats)
                {
                    if (stat.category != c) continue;
                    int rank = EndgameAccount.RankOf(hero.kind, stat.id);
                    // Buys 10 ranks while ForceAttack is held, otherwise 1. Success recalculates
                    // equipment and saves, failure toasts the reason, and the page is rebuilt
                    // either way.
                    UI.Place(UI.Button(card.transform, stat.name + "  " + rank + (stat.max > 0 ? "/" + stat.max : ""), () => { if (EndgameAccount.Buy(hero.kind, stat.id, Controls.Held(Act.ForceAttack) ? 10 : 1)) { hero.RecalculateEquipment(); Prefs.Save(false); } else game.Toast(EndgameAccount.Reason(hero.kind, stat.id)); ShowEndgame(); }, 15).transform, new Vector2(.5f, 1), new Vector2(x, row), new Vector2(270, 40));
                    row -= 46;
                }
            }
            Copy(card.transform, "Click a stat for +1 (Shift: +10). Two stats per category. Respec is free.", -372, 15, UI.Muted, 900);
            UI.Place(UI.Button(card.transform, "RESPEC OVERCLOCK", () => { EndgameAccount.Respec(hero.kind); hero.RecalculateEquipment(); Prefs.Save(false); ShowEndgame(); }, 16).transform, new Vector2(.5f, 1), new Vector2(-180, -410), new Vector2(260, 44));
            UI.Place(UI.Button(card.transform, "CAMPAIGN / NEW GAME PLUS", ShowCampaignProgression, 16).transform, new Vector2(.5f, 1), new Vector2(180, -410), new Vector2(330, 44));
            Copy(card.transform, "THE DEADNET  •  Fill the kill meter, then defeat the guardian before 15:00. Highest-tier clears unlock +3 with 8+ minutes left, +2 with 4+ minutes left, otherwise +1. " + Difficulty.Names[Difficulty.Current] + " tier cap: " + EndgameAccount.DeadnetTierCap(Difficulty.Current) + ". Deaths cost 30 / 60 / 90 seconds. Risk routes add boss-chest gear; target sets guarantee a Mythic piece at tier 25+.", -470, 16, UI.Paper, 1000);
            endgameDepth = Mathf.Clamp(endgameDepth, 1, EndgameAccount.MaxDepth);
            // 0 or an index past the set count means any set with an empty target id.
            var sets = EndgameLoot.SetsFor(hero.kind); string target = endgameSet == 0 || endgameSet > sets.Count ? "Any class set" : J.S(sets[endgameSet - 1], "name", ""); string targetId = endgameSet == 0 || endgameSet > sets.Count ? "" : J.S(sets[endgameSet - 1], "id", "");
            // Steps of 1, or 10 with ForceAttack held, clamped to 1..MaxDepth.
            UI.Place(UI.Button(card.transform, "-", () => { endgameDepth = Mathf.Max(1, endgameDepth - (Controls.Held(Act.ForceAttack) ? 10 : 1)); ShowEndgame(); }, 24).transform, new Vector2(.5f, 1), new Vector2(-250, -545), new Vector2(56, 48));
            UI.Place(UI.Text(card.transform, "DEPTH " + endgameDepth + " / " + EndgameAccount.MaxDepth, 22, UI.Gold, TextAnchor.MiddleCenter, true).rectTransform, new Vector2(.5f, 1), new Vector2(-130, -545), new Vector2(180, 48));
            UI.Place(UI.Button(card.transform, "+", () => { endgameDepth = Mathf.Min(EndgameAccount.MaxDepth, endgameDepth + (Controls.Held(Act.ForceAttack) ? 10 : 1)); ShowEndgame(); }, 24).transform, new Vector2(.5f, 1), new Vector2(-10, -545), new Vector2(56, 48));
            // Cycles 0..Count: with 3 sets it goes 0 → 1 → 2 → 3 → 0.
            UI.Place(UI.Button(card.transform, "TARGET: " + target, () => { endgameSet = (endgameSet + 1) % (sets.Count + 1); ShowEndgame(); }, 16).transform, new Vector2(.5f, 1), new Vector2(220, -545), new Vector2(330, 48));
            // The seed is drawn when the button is clicked, from 1 to 999999 because Random.Range
            // excludes its upper bound for ints.
            var enter = Choice(card.transform, "ENTER THE DEADNET", -612, () => game.ChooseDeadnetRisk(endgameDepth, UnityEngine.Random.Range(1, 1000000), targetId), 420);
            string[] labels = { "SERVER SLAM", "CONTRACTS", "THE FORGE", "RECORDS", "VAULT (" + EndgameAccount.Inbox.Count + ")" };
            // Paired with labels by index; both arrays must keep the same order and length.
            Action[] actions = { game.ShowSlamMenu, game.ShowContracts, game.ShowForge, game.ShowRecords, game.CollectVault };
            // Five buttons 220 apart from x -440 to +440.
            for (int i = 0; i < labels.Length; i++) { var smallButton = UI.Button(card.transform, labels[i], actions[i], 15); UI.Place(smallButton.transform, new Vector2(.5f, 1), new Vector2(-440 + i * 220, -680), new Vector2(208, 46)); }
            // BACK resumes in the haven and otherwise returns to pause.
            Choice(card.transform, "BACK", -748, game.InHaven ? game.Resume : ShowPause, 300); Focus(enter);
        }
        /// <summary>
        /// Campaign-complete screen with hero select, campaign, replay and main menu; the endgame
        /// option appears only for an eligible hero.
        /// </summary>
        public void ShowComplete()
        {
            Clear(); Backdrop(.6f);
            if (Controls.CompactMobile || Screen.width < 1000)
            {
                var options = new List<(string, Action)> { ("PLAY ANOTHER HERO", ShowSelect), ("CAMPAIGN / NEW GAME PLUS", ShowCampaignProgression), ("REPLAY WITH THIS BUILD", game.ReplayCampaign), ("MAIN MENU", game.ShowMenu) };
                if (game.hero != null && EndgameAccount.Eligible(game.hero)) options.Add(("ENDGAME / THE DEADNET", ShowEndgame));
                MobileMenuPanels.Dialog(game, root, "CAMPAIGN COMPLETE", "Inferno Protocol sealed • All six levels cleared", game.ShowMenu, options);
                return;
            }
            var heading = UI.Text(root, "D E A D C O D E", 52, UI.Gold, TextAnchor.MiddleCenter, true); UI.Place(heading.rectTransform, new Vector2(.5f, .5f), new Vector2(0, 220), new Vector2(1000, 70)); UI.Shadowed(heading, 3f);
            UI.Place(UI.Text(root, "CAMPAIGN COMPLETE", 36, UI.Paper, TextAnchor.MiddleCenter, true).rectTransform, new Vector2(.5f, .5f), new Vector2(0, 150), new Vector2(1000, 50));
            UI.Place(UI.Text(root, "Inferno Protocol sealed • All six levels cleared", 24, UI.Gold, TextAnchor.MiddleCenter).rectTransform, new Vector2(.5f, .5f), new Vector2(0, 95), new Vector2(1000, 36));
            var another = UI.Button(root, "PLAY ANOTHER HERO", ShowSelect, 22); UI.Place(another.transform, new Vector2(.5f, .5f), new Vector2(0, 0), new Vector2(400, 56));
            UI.Place(UI.Button(root, "REPLAY WITH THIS BUILD", game.ReplayCampaign, 22).transform, new Vector2(.5f, .5f), new Vector2(0, -70), new Vector2(400, 56));
            UI.Place(UI.Button(root, "MAIN MENU", game.ShowMenu, 20).transform, new Vector2(.5f, .5f), new Vector2(0, -140), new Vector2(400, 48));
            if (game.hero != null && EndgameAccount.Eligible(game.hero)) UI.Place(UI.Button(root, "ENDGAME / THE DEADNET", ShowEndgame, 22).transform, new Vector2(.5f, .5f), new Vector2(-210, -205), new Vector2(400, 56));
            UI.Place(UI.Button(root, "CAMPAIGN / NEW GAME PLUS", ShowCampaignProgression, 20).transform, new Vector2(.5f, .5f), new Vector2(210, -205), new Vector2(400, 56));
            Focus(another);
        }
        /// <summary>
        /// Mobile version of the endgame hub, reached from ShowEndgame after its guards, Clear and
        /// dim. Tier changes step by 1 only, and each change calls ShowEndgame again so the guards
        /// run again.
        /// </summary>
        private void ShowMobileEndgame()
        {
            var hero = game.hero;
            // Ineligible heroes get the requirement text with no options; closing returns to
            // pause.
            if (hero == null || !EndgameAccount.Eligible(hero)) { MobileMenuPanels.Dialog(game, root, "ENDGAME / BREAK THE LIMIT", "Complete all six chapters and reach level 30 to unlock Overclock and the Deadnet.\nYour progress and equipment stay with your hero.", ShowPause, Array.Empty<(string, Action)>()); return; }
            var data = EndgameAccount.Data();
            endgameDepth = Mathf.Clamp(endgameDepth, 1, EndgameAccount.MaxDepth);
            var sets = EndgameLoot.SetsFor(hero.kind);
            string target = endgameSet == 0 || endgameSet > sets.Count ? "Any class set" : J.S(sets[endgameSet - 1], "name", "");
            string targetId = endgameSet == 0 || endgameSet > sets.Count ? "" : J.S(sets[endgameSet - 1], "id", "");
            var options = new List<(string, Action)> { ("CAMPAIGN / NEW GAME PLUS", ShowCampaignProgression), ("ENTER THE DEADNET • TIER " + endgameDepth, () => game.ChooseDeadnetRisk(endgameDepth, UnityEngine.Random.Range(1, 1000000), targetId)), ("LOWER TIER", () => { endgameDepth = Mathf.Max(1, endgameDepth - 1); ShowEndgame(); }), ("RAISE TIER", () => { endgameDepth = Mathf.Min(EndgameAccount.MaxDepth, endgameDepth + 1); ShowEndgame(); }), ("TARGET: " + target, () => { endgameSet = (endgameSet + 1) % (sets.Count + 1); ShowEndgame(); }), ("SERVER SLAM", game.ShowSlamMenu), ("CONTRACTS", game.ShowContracts), ("THE FORGE", game.ShowForge), ("RECORDS", game.ShowRecords), ("VAULT (" + EndgameAccount.Inbox.Count + ")", game.CollectVault) };
            // Stat options are grouped by category in order 0–3, each label showing rank, any
            // maximum and free points; captured keeps each stat for its closure.
            for (int c = 0; c < 4; c++) foreach (var stat in EndgameAccount.Stats) { if (stat.category != c) continue; var captured = stat; int rank = EndgameAccount.RankOf(hero.kind, captured.id); int free = EndgameAccount.CategoryPoints(c) - EndgameAccount.Spent(hero.kind, c); options.Add((EndgameAccount.Categories[c] + " • " + captured.name + " " + rank + (captured.max > 0 ? "/" + captured.max : "") + " • " + free + " free", () => { if (EndgameAccount.Buy(hero.kind, captured.id, 1)) { hero.RecalculateEquipment(); Prefs.Save(false); } else game.Toast(EndgameAccount.Reason(hero.kind, captured.id)); ShowEndgame(); })); }
            options.Add(("RESPEC OVERCLOCK", () => { EndgameAccount.Respec(hero.kind); hero.RecalculateEquipment(); Prefs.Save(false); ShowEndgame(); }));
            MobileMenuPanels.Dialog(game, root, "ENDGAME / BREAK THE LIMIT", "OVERCLOCK " + EndgameAccount.Rank + " • " + EndgameAccount.Materials + " materials • Highest tier " + J.I(data, "completed_depth") + "\n\nFill the kill meter, then defeat the guardian before 15:00. Highest-tier clears unlock +3 tiers with 8+ minutes left, +2 with 4+ minutes left, otherwise +1. " + Difficulty.Names[Difficulty.Current] + " tier cap: " + EndgameAccount.DeadnetTierCap(Difficulty.Current) + ". Deaths cost 30 / 60 / 90 seconds. Risk routes add boss-chest gear; target sets guarantee a Mythic piece at tier 25+.\n\nTap a stat for +1. Two stats per category. Respec is free.", game.InHaven ? game.Resume : ShowPause, options);
        }
        private void InstallPremium001()
        {
            // The theme key is read through a callback each time it is needed: the hero's kind
            // while a hero exists, otherwise the last chosen class.
            PremiumUi001.InstallScope(root, () => game != null && game.hero != null ? game.hero.kind : Prefs.chosenClass);
        }
        /// <summary>
        /// Wraps a placed body text in a clipped scroll view. A new viewport takes over the text's
        /// layout, the text becomes its scroll content, and the text grows to its full preferred
        /// height.
        /// </summary>
        void MakePanelCopyScrollable001(Text copy)
        {
            var original = copy.rectTransform;
            // The viewport copies the text's anchors, pivot, position and size, so it fills the
            // box ShowPanel computed.
            var viewport = UI.Rect(original.parent, "ServiceCopyView001");
            viewport.anchorMin = original.anchorMin; viewport.anchorMax = original.anchorMax;
            viewport.pivot = original.pivot; viewport.anchoredPosition = original.anchoredPosition; viewport.sizeDelta = original.sizeDelta;
            viewport.gameObject.AddComponent<RectMask2D>();
            // A clear image makes the whole viewport receive scroll and drag input.
            var hit = UI.Image(viewport, Art.Square, Color.clear, "ServiceCopyHit001"); UI.Fill(hit.rectTransform);
            copy.transform.SetParent(viewport, false);
            copy.verticalOverflow = VerticalWrapMode.Overflow;
            // Content sits 6 in and 4 down, 18 narrower than the viewport.
            UI.Place(original, new Vector2(0, 1), new Vector2(6, -4), new Vector2(viewport.rect.width - 18, 200), new Vector2(0, 1));
            Canvas.ForceUpdateCanvases();
            // Content is the text's height plus 12, at least 192: a 400-tall text gives 412 and a
            // 150-tall one 192.
            original.sizeDelta = new Vector2(viewport.rect.width - 18, Mathf.Max(192, copy.preferredHeight + 12));
            var scroll = viewport.gameObject.AddComponent<ScrollRect>();
            scroll.viewport = viewport; scroll.content = original; scroll.horizontal = false;
            scroll.movementType = ScrollRect.MovementType.Clamped; scroll.scrollSensitivity = 38;
            PremiumUi001.ScrollAffordance(scroll, HeroUiTheme001.For(game.hero != null ? game.hero.kind : Prefs.chosenClass), 4);
            viewport.gameObject.AddComponent<PremiumScrollInput001>().Scroll = scroll;
        }
        /// <summary>
        /// Helper on the settings panel. It rebuilds settings when the screen size or safe area
        /// changes, and scrolls so the selected control stays visible.
        /// </summary>
        private sealed class SettingsLayout : MonoBehaviour
        {
            private Menus menus; private bool fromPause; private ScrollRect scroll; private GameObject lastSelection; private int width, height; private Rect area;
            /// <summary>
            /// Snapshots screen size and safe area at build time for Update to compare against.
            /// </summary>
            public void Init(Menus owner, bool pause, ScrollRect view) { menus = owner; fromPause = pause; scroll = view; width = Screen.width; height = Screen.height; area = Screen.safeArea; }
            void Update()
            {
                // The object is deactivated before the rebuild, whose Clear destroys this panel.
                if (width != Screen.width || height != Screen.height || area != Screen.safeArea) { gameObject.SetActive(false); menus.ShowSettings(fromPause); return; }
                var current = EventSystem.current?.currentSelectedGameObject;
                // A selection outside the scroll content resets tracking and leaves the scroll
                // position alone.
                if (current == null || !current.transform.IsChildOf(scroll.content)) { lastSelection = null; return; }
                // Acts only when the selection changes, so mouse or wheel scrolling is not undone
                // every frame.
                if (current == lastSelection) return; lastSelection = current; Canvas.ForceUpdateCanvases();
                // Measures the selected control in the viewport's space and reads the current
                // content offset.
                var bounds = RectTransformUtility.CalculateRelativeRectTransformBounds(scroll.viewport, current.transform); var visible = scroll.viewport.rect; float y = scroll.content.anchoredPosition.y;
                if (bounds.max.y > visible.yMax) y -= bounds.max.y - visible.yMax;
                // If the control's bottom is at -540 and the viewport ends at -500, y grows by 40
                // and the content moves up so the control shows.
                if (bounds.min.y < visible.yMin) y += visible.yMin - bounds.min.y;
                // Clamps y between 0 and the overflow height so the list cannot scroll past either
                // end, and stops inertia so it does not drift back.
                scroll.content.anchoredPosition = new Vector2(0, Mathf.Clamp(y, 0, Mathf.Max(0, scroll.content.rect.height - visible.height))); scroll.StopMovement();
            }
        }
    }
}
