/*
 * Two coroutines on the partial Game class drive the HUD experience meter and the Settings screen
 * through several window sizes, asserting with Check and requesting a named Shot at key states.
 * XpMeterChecks captures hero, account, loadout, campaign and control preferences, points Prefs at
 * a fixture file, and then, for each size, seeds XP states with XpSeed. It moves the presentation
 * forward with XpRender and compares the rendered fill and caption through XpRenderedCheck against
 * gameplay values that change at once. Its finally block puts back everything captured before the
 * try. DifficultySettingsCaptures opens Settings at each size and measures bounds, tap targets,
 * label sizes, focus scrolling and the Back callback.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.InputSystem.UI;
using UnityEngine.SceneManagement;
using UnityEngine.UI;

namespace SeltaVik
{
    public partial class Game : MonoBehaviour
    {
        /// <summary>
        /// The meter presentation is expected to lag gameplay: level, XP and OC rank update at once
        /// inside GainXp or EndgameAccount.Gain, while the bar first shows the old threshold full
        /// for at least one frame and only then the rolled remainder. Each block reseeds state
        /// first, so the blocks do not depend on each other's leftovers.
        /// </summary>
        private IEnumerator XpMeterChecks()
        {
            // The hero snapshot goes through Json.Write and Json.Parse, so it is a dictionary
            // built from text that later hero changes cannot alter. The account, loadout and
            // progression values are kept as the dictionaries assigned at this moment and are
            // reassigned in finally.
            string originalPath = Prefs.FilePath; Dictionary<string, object> originalHero = J.Obj(Json.Parse(Json.Write(hero.Snapshot()))); Dictionary<string, object> originalAccount = Prefs.endgame; Dictionary<string, object> originalLoadouts = Prefs.loadouts; Dictionary<string, object> originalProgression013 = Prefs.campaignProgression; bool wasEnabled = enabled, wasDead = hero.dead; bool campaign = Prefs.campaignComplete, fullCampaign = Prefs.fullCampaignCompleted; int originalTouch = Prefs.touchControls, originalDifficulty = Prefs.difficulty; bool originalInferno = Prefs.infernoUnlocked, originalMobile = Controls.CompactMobile;
            // The finally block runs when the iterator finishes or a check throws inside it, so
            // the fixture file, the touch setting and the hero state do not leak into the running
            // game.
            try
            {
                // Disabling the component stops its Unity Update calls. Menus, enemies, comms and
                // the toast are cleared so that leftover UI cannot satisfy or break the toast and
                // banner checks below.
                enabled = false; menus.Clear(); KillAll(); hud.ClearComms(); hud.ClearToast();
                // From here on every Prefs.Load and SaveLoadout reads and writes the fixture file
                // in OutDir rather than the profile that was active.
                Prefs.UseFile(Path.Combine(OutDir(), "xp_meter_fixture.json"));
                // The progression dictionary is replaced with a copy parsed from text, so changes
                // during the run cannot touch the saved original that finally reassigns.
                Prefs.campaignProgression = J.Obj(Json.Parse(Json.Write(originalProgression013)));
                // Starts from the non-mobile browser control state. The previous CompactMobile
                // value is restored in finally.
                Controls.SetBrowserMobile(false);
                // Wide desktop, landscape phone, small landscape and portrait phone sizes.
                foreach (Vector2Int size in new[] { new Vector2Int(2560, 1250), new Vector2Int(844, 390), new Vector2Int(640, 360), new Vector2Int(390, 844) })
                {
                    // Eight frames let the resize reach the canvas layout before anything is
                    // measured.
                    Screen.SetResolution(size.x, size.y, false); yield return Frames(8);
                    // Only the 2560-wide size counts as non-compact. The three phone sizes get
                    // touch setting 1 and the desktop size gets 2, and XpRenderedCheck receives
                    // the flag along with the spaced and short caption forms.
                    bool compact = size.x < 1000;
                    Prefs.touchControls = compact ? 1 : 2; TouchHud.Instance.RefreshLayout();
                    string context = "XP " + size;
                    // Level 1 with 72 XP, no endgame, rank 1 with no OC XP. A zero time step snaps
                    // the display, so the bar starts at 72 / 80 = 0.9.
                    XpSeed(1, 60 + 12, false, 1, 0); XpRender(0f);
                    XpRenderedCheck(72f / 80f, "XP 72 / 80", "XP 72/80", 1, null, context + " near full", compact);
                    yield return Shot("xp_level1_near_" + size.x + "x" + size.y, true);
                    hero.GainXp(10);
                    // The expected remainder of 6 comes from GainXp's own rate rules and not from
                    // 72 + 10 - 80 = 2.
                    Check(hero.level == 2 && hero.xp == 6 && hero.tree.EarnedLevel == 2, context + " gameplay level/reward rolls immediately with increased opening XP rate");
                    // With a 2 second step the display stops at the old level-1 threshold full.
                    // Repeating the render in the same frame must not advance it, so the full
                    // state lasts until a frame has passed.
                    XpRender(2f); XpRenderedCheck(1f, "XP 80 / 80", "XP 80/80", 1, null, context + " completed old threshold", compact);
                    XpRender(2f); XpRenderedCheck(1f, "XP 80 / 80", "XP 80/80", 1, null, context + " full survives repeated refresh in one frame", compact);
                    yield return Shot("xp_level1_full_" + size.x + "x" + size.y, true);
                    // After the Shot yield, frames have passed, so even a 0.02 second step moves
                    // on to level 2 showing 6 / 130.
                    XpRender(0.02f); XpRenderedCheck(6f / 130f, "XP 6 / 130", "XP 6/130", 2, null, context + " rolled remainder", compact);
                    yield return Shot("xp_level2_rolled_" + size.x + "x" + size.y, true);
                    XpSeed(1, 60 + 12, false, 1, 0); XpRender(0f);
                    // The two awards arrive while the bar is holding full within one frame.
                    // Gameplay reaches level 2 with 20 XP straight away, while the display must
                    // keep the held full frame.
                    hero.GainXp(10); XpRender(.2f); hero.GainXp(10); XpRender(.2f);
                    Check(hero.level == 2 && hero.xp == 20, context + " another award during full hold remains immediate");
                    XpRenderedCheck(1f, "XP 80 / 80", "XP 80/80", 1, null, context + " new award cannot consume the same full frame", compact);
                    // Only after real frames pass does the meter roll to 20 / 130. That shows the
                    // second award was added to the remainder and not dropped during the hold.
                    yield return Frames(1); XpRender(.2f); yield return Frames(1); XpRender(.2f);
                    XpRenderedCheck(20f / 130f, "XP 20 / 130", "XP 20/130", 2, null, context + " full-hold award retains both remainders", compact);
                    // The hero is seeded 4 XP short of the level-29 threshold, so a 10 XP gain
                    // reaches level 30. At the cap the hero holds 0 XP and the extra 6 is not
                    // kept.
                    int needed29 = GameData.XpNeeded(29); XpSeed(29, needed29 - 4, false, 1, 0); XpRender(0f);
                    hero.GainXp(10); Check(hero.level == 30 && hero.xp == 0, context + " real level-30 cap remains immediate");
                    XpRender(.2f); XpRenderedCheck(1f, "XP " + needed29 + " / " + needed29, "XP " + needed29 + "/" + needed29, 29, null, context + " level29 full", compact);
                    yield return Shot("xp_level29_full_" + size.x + "x" + size.y, true);
                    // At the cap the long caption reads "LEVEL 30 / MAX LEVEL" and the compact one
                    // reads "MAX LEVEL", with the bar full.
                    XpRender(.2f); XpRenderedCheck(1f, "LEVEL 30 / MAX LEVEL", "MAX LEVEL", 30, null, context + " capped", compact);
                    yield return Shot("xp_level30_max_" + size.x + "x" + size.y, true);
                    // Endgame rank 1 with 1240 of 1280 OC XP. Adding 80 gives 1320, which rolls to
                    // rank 2 with 1320 - 1280 = 40, against a rank-2 requirement of 1360.
                    XpSeed(30, 0, true, 1, 1240); XpRender(0f);
                    XpRenderedCheck(1240f / 1280f, "OC XP 1240 / 1280", "OC 1240/1280", 30, 1, context + " OC1 near full", compact);
                    yield return Shot("xp_oc1_near_" + size.x + "x" + size.y, true);
                    EndgameAccount.Gain(80, chosen); Check(EndgameAccount.Rank == 2 && EndgameAccount.Xp == 40, context + " authoritative OC rank/remainder updates immediately");
                    XpRender(.2f); XpRenderedCheck(1f, "OC XP 1280 / 1280", "OC 1280/1280", 30, 1, context + " OC1 full", compact);
                    yield return Shot("xp_oc1_full_" + size.x + "x" + size.y, true);
                    XpRender(.2f); XpRenderedCheck(40f / 1360f, "OC XP 40 / 1360", "OC 40/1360", 30, 2, context + " OC2 rolled", compact);
                    yield return Shot("xp_oc2_rolled_" + size.x + "x" + size.y, true);
                    XpSeed(30, 0, true, 2, 320); XpRender(0f);
                    // The account is serialized after the gain to 340, so the comparison further
                    // down can show that the death penalty left it unchanged.
                    EndgameAccount.Gain(20, chosen); XpRender(.02f); string confirmedAccount = Json.Write(EndgameAccount.Data());
                    // Difficulty state 3 (named Inferno in the check text) plus overwhelming
                    // damage drops the hero to level 29. The skill tree still remembers level 30,
                    // which keeps endgame eligibility.
                    DifficultyXpOwnState013(chosen, 3, true); hero.TakeDamage(1000000f, hero.Position + Vector2.left * 100f, false, "physical");
                    Check(hero.dead && hero.level == 29 && hero.tree.EarnedLevel == 30 && EndgameAccount.Eligible(hero), context + " real Inferno death retains earned endgame eligibility");
                    // recovery is whatever XP the death penalty left, and the meter must show it
                    // over the level-29 threshold.
                    int recovery = hero.xp; XpRender(.1f); XpRenderedCheck((float)recovery / (float)needed29, "XP " + recovery + " / " + needed29, "XP " + recovery + "/" + needed29, 29, null, context + " death recovery source", compact);
                    Check(Json.Write(EndgameAccount.Data()) == confirmedAccount, context + " presentation/character penalty does not change OC account");
                    yield return Shot("xp_death_recovery_" + size.x + "x" + size.y, true);
                    // Clearing the in-memory loadouts before Prefs.Load means the restored hero
                    // comes from the fixture file on disk. Pause mode plus a zero step renders the
                    // result without animation.
                    Prefs.loadouts = new Dictionary<string, object>(); Prefs.Load(); hero.Restore(J.Obj(Prefs.loadouts, chosen)); hero.dead = false;
                    mode = GameMode.Pause; XpRender(0f); XpRenderedCheck((float)recovery / (float)needed29, "XP " + recovery + " / " + needed29, "XP " + recovery + "/" + needed29, 29, null, context + " actual disk restore", compact);
                    DifficultyXpOwnState013(chosen, 1, true); mode = GameMode.Play; hero.GainXp(100); XpRender(.2f);
                    XpRenderedCheck((recovery + 100f) / (float)needed29, "XP " + (recovery + 100) + " / " + needed29, "XP " + (recovery + 100) + "/" + needed29, 29, null, context + " recovered XP visibly advances", compact);
                    // Setting XP in Pause and then gaining 1 in Play makes the meter animate a
                    // fresh arrival at level 30 rather than snapping to it.
                    mode = GameMode.Pause; hero.xp = needed29 - 1; XpRender(0f); mode = GameMode.Play; hero.GainXp(1); XpRender(.2f);
                    XpRenderedCheck(1f, "XP " + needed29 + " / " + needed29, "XP " + needed29 + "/" + needed29, 29, null, context + " recovered29 full before OC", compact);
                    // The recovery toast is held back while the display still shows level 29 full.
                    Check(!hud.ToastPanel.gameObject.activeInHierarchy, context + " recovery toast waits for the displayed level");
                    yield return Shot("xp_recovery_full_" + size.x + "x" + size.y, true);
                    // Once the display reaches level 30 it shows the account's real 340 of 1360 at
                    // rank 2, and only then does the recovery toast appear with its fixed text.
                    XpRender(.2f); XpRenderedCheck(340 / 1360f, "OC XP 340 / 1360", "OC 340/1360", 30, 2, context + " recovered30 returns to actual OC progress", compact);
                    Check(hud.ToastPanel.gameObject.activeInHierarchy && hud.ToastPanel.GetComponentInChildren<Text>().text == "LEVEL 30 RECOVERED • Earned skill points preserved", context + " recovered30 toast agrees with the presented OC transition");
                    // RememberLevel(30) recreates the "earned but lost" state, so reaching 30
                    // again queues recovery feedback. ClearToast between renders must cancel that
                    // queued toast, while the meter still moves on to the OC values.
                    XpSeed(29, needed29 - 1, true, 2, 340); hero.tree.RememberLevel(30); XpRender(0f);
                    hero.GainXp(1); XpRender(.2f); hud.ClearToast(); yield return Frames(1); XpRender(.2f);
                    XpRenderedCheck(340 / 1360f, "OC XP 340 / 1360", "OC 340/1360", 30, 2, context + " canceled recovery still presents actual OC", compact);
                    Check(!hud.ToastPanel.gameObject.activeInHierarchy, context + " ClearToast cancels deferred recovery feedback");
                    XpSeed(29, needed29 - 1, true, 2, 340); hero.tree.RememberLevel(30); XpRender(0f); hero.GainXp(1); XpRender(.2f);
                    // An ordinary Toast during the rollover shows at once, and the queued recovery
                    // toast must not overwrite it a frame later.
                    hud.Toast("Current reward notice"); XpRender(0f);
                    Check(hud.ToastPanel.gameObject.activeInHierarchy && hud.ToastPanel.GetComponentInChildren<Text>().text == "Current reward notice", context + " ordinary reward toast remains immediate during rollover");
                    yield return Frames(1); XpRender(.2f);
                    Check(hud.ToastPanel.gameObject.activeInHierarchy && hud.ToastPanel.GetComponentInChildren<Text>().text == "Current reward notice", context + " canceled recovery cannot replace a newer ordinary notice");
                    XpSeed(29, needed29 - 1, true, 2, 340); hero.tree.RememberLevel(30); XpRender(0f);
                    hero.GainXp(1); XpRender(.2f); DifficultyXpOwnState013(chosen, 3, true);
                    // A second death while recovery feedback is queued must discard it. After
                    // revival the hero stays at level 29 with no toast.
                    hero.TakeDamage(1000000f, hero.Position + Vector2.left * 100f, false, "physical"); XpRender(.01f);
                    hero.dead = false; mode = GameMode.Play; XpRender(0f);
                    Check(hero.level == 29 && !hud.ToastPanel.gameObject.activeInHierarchy, context + " another actual defeat cancels queued recovery feedback");
                    // One 100000 XP award from level 1 goes straight to the cap in gameplay. The
                    // display then has several thresholds to play through.
                    XpSeed(1, 10, false, 1, 0); XpRender(0f); hero.GainXp(100000);
                    bool fullSeen = false;
                    // Six uneven time steps, from 3 ms to 0.8 s, cycled twice over 12 frames, show
                    // that draining the queue does not depend on a steady frame rate.
                    float[] timesteps = new[] { .003f, .09f, .4f, .016f, .8f, .2f };
                    for (int frame = 0; frame < timesteps.Length * 2; ++frame)
                    {
                        XpRender(timesteps[frame % timesteps.Length]);
                        Image bar = hud.root.Find("Bottom/XP/Fill").GetComponent<Image>(); Text caption = hud.root.Find("Bottom/XpCaption").GetComponent<Text>();
                        // fullSeen only counts a full bar whose caption is not the max-level one,
                        // so it records an intermediate old threshold rendered full and not the
                        // final cap.
                        fullSeen |= bar.fillAmount == 1 && caption.text != "LEVEL 30 / MAX LEVEL"; yield return Frames(1);
                    }
                    Check(fullSeen && hero.level == 30, context + " multi-level award renders an old full threshold with no delayed gameplay level");
                    XpRenderedCheck(1f, "LEVEL 30 / MAX LEVEL", "MAX LEVEL", 30, null, context + " varied-dt large award drained", compact);
                    // Rank, XP and requirement are read straight after Gain. The later check that
                    // Rank still matches shows the animation does not hold back rank rewards.
                    XpSeed(30, 0, true, 1, 0); XpRender(0f); EndgameAccount.Gain(120000, chosen); int finalRank = EndgameAccount.Rank, finalXp = EndgameAccount.Xp, finalNeeded = EndgameAccount.Needed(); fullSeen = false;
                    for (int frame = 0; frame < timesteps.Length * 2; ++frame) { XpRender(timesteps[frame % timesteps.Length]); fullSeen |= hud.root.Find("Bottom/XP/Fill").GetComponent<Image>().fillAmount == 1; yield return Frames(1); }
                    Check(fullSeen && finalRank > 2 && EndgameAccount.Rank == finalRank, context + " multiple OC ranks render completion without delaying rank rewards");
                    XpRenderedCheck((float)finalXp / (float)finalNeeded, "OC XP " + finalXp + " / " + finalNeeded, "OC " + finalXp + "/" + finalNeeded, 30, finalRank, context + " multi-rank queue drained", compact);
                    // Rank 300 with 9195 of 9200. Adding 10 gives 9205, which shows full and then
                    // 5 / 9200 while the check expects the rank to stay at 300.
                    XpSeed(30, 0, true, 300, 9195); XpRender(0f);
                    EndgameAccount.Gain(10, chosen); XpRender(.2f);
                    XpRenderedCheck(1f, "OC XP 9200 / 9200", "OC 9200/9200", 30, 300, context + " capped OC prestige full", compact);
                    yield return Frames(1); XpRender(.2f);
                    XpRenderedCheck(5f / 9200f, "OC XP 5 / 9200", "OC 5/9200", 30, 300, context + " prestige remainder without rank301", compact);
                    XpSeed(1, 72, false, 1, 0); XpRender(0f); hero.GainXp(10); XpRender(.02f);
                    // The display is mid-way through the level-1 to level-2 gain when the death
                    // lands. Gameplay falls back to level 1 with 60 XP, and the meter must drop
                    // the pending rollover.
                    DifficultyXpOwnState013(chosen, 3, false); hero.TakeDamage(1000000f, hero.Position + Vector2.left * 100f, false, "physical"); XpRender(.01f);
                    Check(hero.dead && hero.level == 1 && hero.xp == 60, context + " actual Inferno death interrupts a pending level gain");
                    XpRenderedCheck(60 / 80f, "XP 60 / 80", "XP 60/80", 1, null, context + " losing XP/level clears gain queue", compact);
                    Check(DifficultyPendingLevelNotices() == 0, context + " actual death discards queued level notices");
                    // After revival the level-2 banner queued before death must not appear.
                    hero.dead = false; mode = GameMode.Play; XpRender(0f); Check(!hud.root.Find("LevelBanner").gameObject.activeInHierarchy, context + " queued old level cannot reappear after defeat");
                    // A 2 second step plus one frame lets the new gain finish, so its banner is
                    // legitimately active before the next death clears it.
                    XpSeed(1, 72, false, 1, 0); XpRender(0f); hero.GainXp(10); XpRender(2f); yield return Frames(1); XpRender(.2f);
                    Check(hud.root.Find("LevelBanner").gameObject.activeInHierarchy, context + " new level presents its legitimate banner");
                    DifficultyXpOwnState013(chosen, 3, false); hero.TakeDamage(1000000f, hero.Position + Vector2.left * 100f, false, "physical"); XpRender(.01f);
                    hero.dead = false; mode = GameMode.Play; XpRender(0f); XpRenderedCheck(60 / 80f, "XP 60 / 80", "XP 60/80", 1, null, context + " active banner loss returns to actual XP", compact);
                    Check(!hud.root.Find("LevelBanner").gameObject.activeInHierarchy && DifficultyPendingLevelNotices() == 0, context + " active old level banner stays cleared after defeat");
                    XpSeed(1, 72, false, 1, 0); XpRender(0f); hero.GainXp(10); XpRender(.02f);
                    // Rendering in Pause drops the unfinished gain animation and shows the true 6
                    // / 130. Passing through Menu and back to Play must not bring the old level
                    // back.
                    mode = GameMode.Pause; XpRender(0f);
                    XpRenderedCheck(6f / 130f, "XP 6 / 130", "XP 6/130", 2, null, context + " Pause clears unfinished gain animation", compact);
                    mode = GameMode.Menu; XpRender(0f); mode = GameMode.Play; XpRender(0f);
                    XpRenderedCheck(6f / 130f, "XP 6 / 130", "XP 6/130", 2, null, context + " hidden return has no fake old level", compact);
                    XpSeed(1, 72, false, 1, 0); XpRender(0f); hero.GainXp(10); XpRender(.02f);
                    // SaveLoadout writes the fixture file and Prefs.Load reads it back. A hero
                    // restored from disk must not continue the gain animation from before the
                    // reload.
                    SaveLoadout(true); Prefs.Load(); hero.Restore(J.Obj(Prefs.loadouts, chosen)); XpRender(0f);
                    XpRenderedCheck(6f / 130f, "XP 6 / 130", "XP 6/130", 2, null, context + " actual save reload clears unfinished gain queue", compact);
                    // Profile and hero switching run only at the desktop size, so these checks
                    // pass false for compact.
                    if (!compact)
                    {
                        XpSeed(29, needed29 - 1, true, 2, 340); hero.tree.RememberLevel(30); XpRender(0f);
                        // Switching Prefs to a sibling ".other" file while recovery feedback is
                        // queued must show the current OC state at once and drop the toast.
                        hero.GainXp(1); XpRender(.2f); string profilePath = Prefs.FilePath; Prefs.UseFile(profilePath + ".other");
                        XpRender(0f); XpRenderedCheck(340 / 1360f, "OC XP 340 / 1360", "OC 340/1360", 30, 2, context + " profile replacement presents current OC immediately", false);
                        Check(!hud.ToastPanel.gameObject.activeInHierarchy, context + " recovery feedback belongs to its original profile");
                        Prefs.UseFile(profilePath); XpSeed(1, 72, false, 1, 0); XpRender(0f); hero.GainXp(10); XpRender(0.02f);
                        // The fixture path is read again here because the profile checks above
                        // switched files and then switched back.
                        string fixturePath = Prefs.FilePath; Prefs.UseFile(fixturePath + ".other");
                        XpRender(0f); XpRenderedCheck(6f / 130f, "XP 6 / 130", "XP 6/130", 2, null, context + " profile switch clears gain queue", false);
                        Check(DifficultyPendingLevelNotices() == 0 && !hud.root.Find("LevelBanner").gameObject.activeInHierarchy, context + " profile switch discards queued notices from its previous profile");
                        Prefs.UseFile(fixturePath); XpSeed(1, 72, false, 1, 0); XpRender(0f); hero.GainXp(10); XpRender(2f); yield return Frames(1); XpRender(.2f);
                        Check(hud.root.Find("LevelBanner").gameObject.activeInHierarchy, context + " active banner exists before profile switch"); Prefs.UseFile(fixturePath + ".other"); XpRender(0f);
                        Check(!hud.root.Find("LevelBanner").gameObject.activeInHierarchy, context + " active banner belongs to its original profile");
                        Prefs.UseFile(fixturePath); XpRender(0f); XpSeed(1, 72, false, 1, 0); XpRender(0f); hero.GainXp(10); XpRender(2f); yield return Frames(1); XpRender(.2f);
                        Check(hud.root.Find("LevelBanner").gameObject.activeInHierarchy, context + " active banner exists before hero switch");
                        // A fresh Hero on its own GameObject stands in as a different meter
                        // source. The inner finally puts back the original hero and destroys the
                        // replacement even if a check throws.
                        Hero original = hero; Hero replacement = new GameObject("XpHeroSwitchFixture").AddComponent<Hero>();
                        try
                        {
                            // The replacement is placed at the original's position and set to 20
                            // XP at level 1. The meter must start from those values and not
                            // inherit the original's banner or pending notices.
                            replacement.Position = original.Position; replacement.Setup(this, "seltavik"); replacement.xp = 20; hero = replacement;
                            XpRender(0f); XpRenderedCheck(20f / 80f, "XP 20 / 80", "XP 20/80", 1, null, context + " hero switch starts from the new hero's real XP", false);
                            Check(!hud.root.Find("LevelBanner").gameObject.activeInHierarchy && DifficultyPendingLevelNotices() == 0, context + " replacement hero cannot inherit the old hero's active level banner");
                            // Rendering once with the original and then swapping back means the
                            // replacement's award arrives before the meter has refreshed with it
                            // as the source again.
                            hero = original; XpRender(0f);
                            hero = replacement; replacement.xp = 72; replacement.GainXp(10); XpRender(0f);
                            XpRenderedCheck(6f / 130f, "XP 6 / 130", "XP 6/130", 2, null, context + " new hero award before its first refresh retains its notice", false);
                            Check(hud.root.Find("LevelBanner").gameObject.activeInHierarchy, context + " source switch preserves a legitimate new hero announcement");
                        }
                        finally { hero = original; UnityEngine.Object.Destroy(replacement.gameObject); XpRender(0f); }
                    }
                }
            }
            finally
            {
                // Everything captured before the try is reassigned, including the hero from its
                // parsed snapshot. The HUD's experience delta override is cleared, and the touch
                // layout and HUD are refreshed for the restored settings.
                enabled = wasEnabled; Prefs.UseFile(originalPath); Prefs.endgame = originalAccount; Prefs.loadouts = originalLoadouts; Prefs.campaignProgression = originalProgression013; Prefs.campaignComplete = campaign; Prefs.fullCampaignCompleted = fullCampaign; Prefs.infernoUnlocked = originalInferno; Prefs.touchControls = originalTouch; Prefs.difficulty = originalDifficulty; Controls.SetBrowserMobile(originalMobile); hero.Restore(originalHero); hero.dead = wasDead; mode = GameMode.Pause; hud.ExperienceDeltaOverride = null; TouchHud.Instance.RefreshLayout(); hud.Refresh();
            }
            // The summary is logged only after the finally block has restored the game.
            Log("XP_METER_CHECKED actual gains/death/disk restore and rendered full-frame rollover / bounded multi-level and OC queues / max30 / rank300 / desktop+phone; synthetic presentation, no manual clear");
        }

        /// <summary>
        /// Opens Settings in Pause at each size, checks geometry, focus and Back behavior against
        /// the panel found by its hierarchy path, and requests a Shot per size.
        /// </summary>
        private IEnumerator DifficultySettingsCaptures()
        {
            // The list adds a 1600x1000 desktop size to the wide, landscape-phone and
            // portrait-phone sizes.
            foreach (Vector2Int size in new[] {
                new Vector2Int(2560,1250), new Vector2Int(1600,1000), new Vector2Int(844,390), new Vector2Int(390,844)
            })
            {
                Screen.SetResolution(size.x, size.y, false); yield return Frames(8);
                // The panel is opened from a paused, non-encounter state, and three frames let its
                // layout build before it is measured.
                mode = GameMode.Pause; encounterActive = false; menus.ShowSettings(true); yield return Frames(3);
                RectTransform panel = menus.transform.Find("Menu/SettingsSafeArea/SettingsPanel") as RectTransform;
                Check(panel != null, "Responsive Settings panel exists " + size);
                if (panel != null)
                {
                    // GetWorldCorners returns bottom-left, top-left, top-right and bottom-right,
                    // so corners 0 and 2 give the panel's min and max. These are compared with
                    // Screen.safeArea using a 1 unit tolerance.
                    Vector3[] corners = new Vector3[4]; panel.GetWorldCorners(corners); Rect sa = Screen.safeArea;
                    Check(corners[0].x >= sa.xMin - 1 && corners[0].y >= sa.yMin - 1 && corners[2].x <= sa.xMax + 1 && corners[2].y <= sa.yMax + 1, "Settings panel stays within safe area " + size);
                    ScrollRect scroll = panel.GetComponentInChildren<ScrollRect>(); Button picker = StorageButton(panel, "DifficultyPicker"), back = StorageButton(panel, "SettingsBack"), feedback = StorageButton(panel, "SettingsFeedback");
                    // Every button must be at least 44 units tall, and its label's font size times
                    // the canvas scale factor must be at least 15.
                    foreach (Button button in panel.GetComponentsInChildren<Button>())
                    {
                        ((RectTransform)button.transform).GetWorldCorners(corners); Check(corners[2].y - corners[0].y >= 44, "Settings tap target stays at least 44 pixels " + size + " " + button.name);
                        var label = button.GetComponentInChildren<Text>(); Check(label.fontSize * panel.GetComponentInParent<Canvas>().scaleFactor >= 15, "Settings control label stays legible " + size + " " + button.name);
                    }
                    // The viewport's bottom edge must sit at least 1 unit above the top of the
                    // feedback button, which keeps the footer outside the scrolling area.
                    Vector3[] viewport = new Vector3[4]; scroll.viewport.GetWorldCorners(viewport); ((RectTransform)feedback.transform).GetWorldCorners(corners);
                    Check(viewport[0].y >= corners[2].y + 1, "Settings scroll view does not overlap fixed footer " + size);
                    // Selecting the difficulty picker through the EventSystem should make the
                    // scroll view bring it inside the viewport within three frames, with 1 unit of
                    // slack.
                    EventSystem.current.SetSelectedGameObject(picker.gameObject); yield return Frames(3);
                    var pickerBounds = RectTransformUtility.CalculateRelativeRectTransformBounds(scroll.viewport, picker.transform);
                    Check(pickerBounds.min.y >= scroll.viewport.rect.yMin - 1 && pickerBounds.max.y <= scroll.viewport.rect.yMax + 1, "Keyboard/controller focus scrolls selected difficulty into view " + size);
                    // A normalized position of 0 scrolls to the bottom. The explanation's
                    // preferred height must fit its rect and its text must stay at least 15 scaled
                    // units.
                    scroll.verticalNormalizedPosition = 0; yield return Frames(2); Text explanation = scroll.content.Find("DifficultyExplanation").GetComponent<Text>();
                    Check(explanation.preferredHeight <= ((RectTransform)explanation.transform).rect.height + 1 && explanation.fontSize * panel.GetComponentInParent<Canvas>().scaleFactor >= 15, "Full difficulty explanation fits at readable size " + size);
                    // WaitForSecondsRealtime uses unscaled time, so the wait still ends if the
                    // game's time scale is changed.
                    yield return new WaitForSecondsRealtime(.15f); yield return Shot("difficulty_settings_" + size.x + "x" + size.y, true);
                    // Back is fired through its real onClick listeners and must leave the game
                    // paused with a hero present.
                    back.onClick.Invoke(); yield return Frames(2); Check(mode == GameMode.Pause && hero != null, "Actual Settings Back returns to paused game " + size);
                }
            }
            // Logged once after all four sizes have been checked.
            Log("DIFFICULTY_SETTINGS desktop / landscape / portrait safe areas, tap targets, focus scroll, copy and Back callbacks checked");
        }
    }
}
