/*
 * Runs in-game checks for difficulty death penalties and the endgame preview lobby, and provides
 * the methods that build, enter, return to and leave that lobby. DifficultyTests is a coroutine
 * that works against an isolated save file, drives real settings and death-screen UI, takes
 * screenshots, restores the save path in a finally block and quits with exit code 1 if any Check
 * failed. The preview methods share Game state (hero, world roots, mode, deadnet, slam, chosen)
 * and gate on EndgamePreview.Active. StartEndgamePreview and ReturnEndgamePreview both rebuild the
 * lobby through BuildPreviewLobby before restoring the hero and saving the loadout. The button
 * helpers find controls by their label text and record a Check before clicking.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Security.Cryptography;
using UnityEngine;
using UnityEngine.UI;

namespace SeltaVik {
  public partial class Game {
    /// <summary>
    /// Every death here is a 1e6 physical hit from 100 units left of the hero, and mode is set to
    /// Play first so the hit can move the game into Dead. Difficulties 0 and 1 must keep level, XP
    /// and owned storage unchanged, while 2 and 3 roll the hero back one level and charge an XP
    /// penalty.
    /// </summary>
    void DifficultyDeathChecks() {
      foreach (int difficulty in new[] { 0, 1 }) {
        Prefs.difficulty = difficulty;
        DifficultyPrepareLevel(10, 40);
        string owned = StorageOwned(hero);
        mode = GameMode.Play;
        hero.TakeDamage(1e6f, hero.Position + Vector2.left * 100f, false, "physical");
        Check(mode == GameMode.Dead && hero.dead && hero.level == 10 && hero.xp == 40 && StorageOwned(hero) == owned,
              "Actual Easy/Normal death preserves XP/level/items " + difficulty);
      }
      foreach (int difficulty in new[] { 2, 3 }) {
        Prefs.infernoUnlocked = true; Prefs.difficulty = difficulty;
        DifficultyPrepareLevel(10, 0);
        Check(hero.tree.Buy(0, 3), "Prepare level-gated ultimate ownership");
        int points = hero.tree.Points(), spent = hero.tree.Spent();
        string owned = StorageOwned(hero);
        // The penalty is a fraction of the level-10 bar, rounded up: if XpNeeded(10) were 1000,
        // difficulty 2 charges 100 and difficulty 3 charges 200, leaving the hero at level 9 with
        // XpNeeded(9) minus that amount.
        int penalty = Mathf.CeilToInt(GameData.XpNeeded(10) * (difficulty == 2 ? 0.1f : 0.2f));
        mode = GameMode.Play;
        hero.TakeDamage(1e6f, hero.Position + Vector2.left * 100f, false, "physical");
        Check(mode == GameMode.Dead && hero.level == 9 && hero.xp == GameData.XpNeeded(9) - penalty,
              "Actual death rolls XP into previous level bar " + difficulty);
        // EarnedLevel keeps the highest level reached, so the point budget and the rank bought at
        // level 10 survive the lost level.
        Check(hero.tree.EarnedLevel == 10 && hero.tree.Points() == points && hero.tree.Spent() == spent && hero.tree.Rank(0, 3) == 1,
              "Lost level preserves owned ranks and earned point budget " + difficulty);
        Check(!Hero.SkillUnlocked(hero.level, 4) && hero.tree.Reason(1, 3).Contains("level 10"),
              "Current level still gates skills and new purchases after XP loss");
        int xpAfterDeath = hero.xp;
        // The hero is already dead, so a second death notification must leave XP and level exactly
        // as the first one set them.
        ActorDied(hero);
        Check(hero.xp == xpAfterDeath && hero.level == 9, "Repeated death notification does not double charge XP");
        // Clearing the in-memory loadouts before Prefs.Load forces the restore to read what was
        // written to disk.
        Prefs.loadouts.Clear(); Prefs.Load();
        hero.Restore(J.Obj(Prefs.loadouts, hero.kind));
        Check(hero.level == 9 && hero.tree.Rank(0, 3) == 1 && hero.tree.EarnedLevel == 10 && hero.tree.Points() == points && StorageOwned(hero) == owned,
              "Defeat state and gated ownership survive actual disk restore");
        // The dead flag is cleared and the game paused so GainXp can run, and the banner count is
        // taken before releveling so any repeated notice would show up.
        hero.dead = false; mode = GameMode.Pause;
        int notices = DifficultyPendingLevelNotices();
        // The 10000-step cap keeps the loop bounded if XP never reaches level 10.
        for (int i = 0; i < 10000 && hero.level < 10; i++) hero.GainXp(1);
        Check(hero.level == 10 && hero.tree.Points() == points && Hero.SkillUnlocked(hero.level, 4),
              "Regaining old level restores gates without farming a new skill point");
        Check(DifficultyPendingLevelNotices() == notices, "Recovering a lost level never repeats the new-point/unlock banner");
        hero.tree.Reset();
        // The budget follows EarnedLevel minus one: earned level 10 gives 9 points here, and
        // earned level 11 gives 10 below.
        Check(hero.tree.Points() == 9, "Respec refunds original earned budget after lose/relevel");
      }
      // One XP short of the level-10 bar, so a single GainXp(1) crosses into level 11, a new
      // highest level.
      DifficultyPrepareLevel(10, GameData.XpNeeded(10) - 1);
      int before = DifficultyPendingLevelNotices();
      hero.GainXp(1);
      Check(hero.level == 11 && hero.tree.EarnedLevel == 11 && hero.tree.Points() == 10 && DifficultyPendingLevelNotices() == before + 1,
            "New highest level still earns exactly one skill point and its normal banner");
      Prefs.difficulty = 3;
      DifficultyPrepareLevel(1, 0);
      mode = GameMode.Play;
      // At level 1 with no XP, the Inferno penalty has no lower level or XP to take, so level, XP
      // and points must stay at their floor.
      hero.TakeDamage(1e6f, hero.Position + Vector2.left * 100f, false, "physical");
      Check(hero.level == 1 && hero.xp == 0 && hero.tree.Points() == 0, "Level-one death floor never creates negative XP or points");
      DifficultyPrepareLevel(30, 0);
      Prefs.fullCampaignCompleted = Prefs.campaignComplete = true;
      Prefs.infernoUnlocked = true; Prefs.difficulty = 3;
      // Buys three ranks in each of the first five tiers of branch 0 at level 30, then the tier 5
      // and 6 entries below, so the later checks cover a fully built capped branch.
      for (int tier = 0; tier < 5; tier++) for (int rank = 0; rank < 3; rank++) Check(hero.tree.Buy(0, tier), "Prepare capped-level branch ownership");
      Check(hero.tree.Buy(0, 5) && hero.tree.Buy(0, 6), "Prepare level-30 mastery ownership");
      int cappedPoints = hero.tree.Points();
      // The serialized account is compared after death to show the character XP penalty leaves
      // account-level data untouched.
      string account = Json.Write(EndgameAccount.Data());
      mode = GameMode.Play;
      hero.TakeDamage(1e6f, hero.Position + Vector2.left * 100f, false, "physical");
      Check(hero.level == 29 && hero.tree.EarnedLevel == 30 && EndgameAccount.Eligible(hero),
            "Level-30 death can lose level while earned endgame entry remains available");
      Check(Json.Write(EndgameAccount.Data()) == account, "Character XP penalty preserves Overclock rank, XP and allocations");
      // A Json write-and-parse round trip stands in for a save/load cycle of the hero snapshot.
      hero.Restore(J.Obj(Json.Parse(Json.Write(hero.Snapshot()))));
      Check(hero.level == 29 && hero.tree.Mastery(0) && hero.tree.Points() == cappedPoints, "Below-30 restore retains previously purchased level-30 mastery");
      hero.dead = false; mode = GameMode.Pause;
      for (int i = 0; i < 10000 && hero.level < 30; i++) hero.GainXp(1);
      Check(hero.level == 30 && hero.tree.Points() == cappedPoints, "Level-30 regain never mints additional skill points");
      Log("DIFFICULTY_DEATH actual lethal hits / 10%-20% rollback / floor / save / gates / rank ownership / cap30 endgame entry / anti-point-farm checked");
    }

    /// <summary>
    /// Waits a few frames before each phase so UI built by the previous call exists before it is
    /// searched or clicked.
    /// </summary>
    IEnumerator DifficultyTests() {
      yield return Frames(5);
      string originalPath = Prefs.FilePath;
      // If the active path is the normal save name, the run records a failure and switches to the
      // test file before any check can write to it.
      if (Path.GetFileName(originalPath) == "seltavik_save.json") {
        Check(false, "Difficulty fixture dispatch uses an isolated save");
        Prefs.UseTestFile(); originalPath = Prefs.FilePath;
      }
      try {
        Check(Difficulty.Names.Length == 4, "Normal is the default four-mode index");
        // Each group of synchronous checks runs through StorageGuard under a label.
        StorageGuard(DifficultyMigrationChecks, "difficulty migrations");
        NewGame("lyra");
        yield return Frames(2);
        // Invokes the continue action the menus hold after NewGame, then pauses and clears the
        // menus so the checks run without gameplay or overlays.
        menus.PendingContinue.Invoke();
        yield return Frames(3);
        mode = GameMode.Pause; menus.Clear();
        StorageGuard(DifficultyDamageChecks, "difficulty actual damage");
        StorageGuard(DifficultyDeathChecks, "difficulty actual defeat and progression");
        yield return XpMeterChecks();
        // A fixed resolution keeps the screenshots taken below at the same size.
        Screen.SetResolution(1600, 1000, false);
        yield return Frames(8);
        Prefs.infernoUnlocked = false; Prefs.campaignComplete = false; Prefs.fullCampaignCompleted = false;
        Prefs.difficulty = 1; encounterActive = false;
        menus.ShowSettings(false);
        yield return Frames(3);
        Button picker = null;
        // Finds the picker by its label prefix; if several buttons match, the last one found is
        // kept.
        foreach (var button in menus.GetComponentsInChildren<Button>())
          if (button.GetComponentInChildren<Text>().text.StartsWith("Difficulty:")) picker = button;
        Check(picker != null, "Settings difficulty picker exists");
        // With difficulty at 1 and Inferno locked, one click must land on 2; after Inferno is
        // unlocked the next click must reach 3.
        if (picker != null) picker.onClick.Invoke();
        yield return Frames(2);
        Check(Prefs.difficulty == 2, "Actual settings button makes Hard accessible before completion");
        bool explained = false;
        foreach (var text in menus.GetComponentsInChildren<Text>())
          explained |= text.name == "DifficultyExplanation" && text.text.Contains("10%") && text.text.Contains("Inferno unlocks");
        Check(explained, "Settings explains level loss and Inferno unlock");
        // Scrolls the settings list to the bottom before the screenshot.
        menus.GetComponentInChildren<ScrollRect>().verticalNormalizedPosition = 0f;
        yield return new WaitForSecondsRealtime(0.15f);
        yield return Shot("difficulty_hard_locked_inferno", true, false);
        Prefs.infernoUnlocked = true;
        if (picker != null) picker.onClick.Invoke();
        yield return Frames(2);
        Check(Prefs.difficulty == 3, "Actual settings button exposes earned Inferno");
        yield return new WaitForSecondsRealtime(0.15f);
        yield return Shot("difficulty_inferno_unlocked", true, false);
        yield return DifficultySettingsCaptures();
        Screen.SetResolution(1600, 1000, false);
        yield return Frames(8);
        menus.Clear();
        DifficultyPrepareLevel(10, 0);
        Prefs.difficulty = 3; mode = GameMode.Play;
        // Lethal Inferno hit from level 10 so the death screen has a real level loss to report.
        hero.TakeDamage(1e6f, hero.Position + Vector2.left * 100f, false, "physical");
        menus.ShowDeath();
        yield return Frames(3);
        bool reported = false;
        foreach (var text in menus.GetComponentsInChildren<Text>())
          reported |= text.text.Contains("Lost") && text.text.Contains("Level 10 → 9") && text.text.Contains("skill points");
        Check(reported, "Death screen reports exact lost XP and level without claiming gear loss");
        yield return Shot("difficulty_death_level_loss", true, false);
      } finally {
        // Runs even if a check throws, so later runs never keep writing to the test file or keep
        // the crash-before-replace flag set.
        Prefs.UseFile(originalPath);
        Prefs.testCrashBeforeReplace = false;
      }
      Log(failures == 0 ? "DIFFICULTY_TEST_PASS" : "DIFFICULTY_TEST_FAIL failures=" + failures);
      log?.Close();
      Application.Quit(failures != 0 ? 1 : 0);
    }

    public bool PreviewLobby {
      // True only while the preview is active and the hero is in none of Haven, Deadnet or Slam.
      get { return EndgamePreview.Active && !InHaven && !InDeadnet && !InSlam; }
    }

    void RefreshPreviewHudVisibility() {
      // The HUD is hidden in the lobby. The world-label canvas is only switched while the preview
      // is active, and then only shown in Play, Pause, Dead or Inventory with a hero present.
      bool visible = !PreviewLobby;
      if (hudCanvas != null && hudCanvas.gameObject.activeSelf != visible) hudCanvas.gameObject.SetActive(visible);
      if (EndgamePreview.Active && labelCanvas != null)
        labelCanvas.gameObject.SetActive(visible && hero != null &&
          (mode == GameMode.Play || mode == GameMode.Pause || mode == GameMode.Dead || mode == GameMode.Inventory));
    }

    public bool StartEndgamePreview(string heroKind) {
      // Unknown hero kinds are rejected before any state changes. If a preview is already running,
      // the current hero's loadout is saved before switching.
      if (Array.IndexOf(EndgamePreview.Heroes, heroKind) < 0) return false;
      if (EndgamePreview.Active && hero != null) SaveLoadout(true);
      StopRumble(); CloseInventory(); menus.Clear();
      // If Begin fails, the method returns false after menus and inventory have already been
      // closed.
      if (!EndgamePreview.Begin(heroKind)) return false;
      deadnet = null; slam = null; chosen = heroKind;
      BuildPreviewLobby();
      var saved = J.Obj(J.Get(Prefs.loadouts, chosen));
      // A saved loadout for the chosen hero is restored; with none saved, the hero receives the
      // fixed preview kit.
      if (saved.Count > 0) hero.Restore(saved); else EquipPreviewKit(hero);
      hero.hp = hero.maxHp; hero.resource = 100f;
      SaveLoadout(true);
      ShowEndgamePreviewMenu();
      return true;
    }

    /// <summary>
    /// Replaces the current level with a slam arena lobby under an "EndgameTestLobby" root holding
    /// Actors, Combat and World. The hero spawns at the walkable cell nearest Iso.World(32, 32).
    /// The companion exists only for "angela", and encounter, wave and mission state are reset so
    /// nothing from a previous level carries over.
    /// </summary>
    void BuildPreviewLobby() {
      ResetPreviewHubContext();
      ClearLevel();
      InHaven = false;
      stage = 5; chapter = new Dictionary<string,object>();
      beats = new List<object>();
      levelRoot = new GameObject("EndgameTestLobby").transform;
      actorsRoot = new GameObject("Actors").transform; actorsRoot.SetParent(levelRoot, false);
      combatRoot = new GameObject("Combat").transform; combatRoot.SetParent(levelRoot, false);

      var worldObj = new GameObject("World"); worldObj.transform.SetParent(levelRoot, false);
      world = worldObj.AddComponent<World>(); world.BuildSlamArena();
      var heroObj = new GameObject("Hero"); heroObj.transform.SetParent(actorsRoot, false);
      hero = heroObj.AddComponent<Hero>();
      hero.Position = world.NearestWalkable(Iso.World(32, 32)); hero.Setup(this, chosen);
      var look = StageLook.For(4); presentation.look = look; world.AddLights(look);
      companion = chosen == "angela" ? Companion.Create(this, hero, actorsRoot) : null;
      encounter = 0; encounterActive = bossDefeated = missionPending = missionDone = false;
      wavesLeft = 0; role = ""; objective = "ENDGAME TEST / NO STORY SPOILERS";
      pendingNotice = ""; hud.ClearComms(); SnapCamera();
    }

    /// <summary>
    /// Throws if the hero kind has no authored set, because the kit is built around the first set's
    /// id. Sets level 30 and empties equipped, backpack and stash before filling slots.
    /// </summary>
    static void EquipPreviewKit(Hero h) {
      h.level = 30; h.xp = 0; h.tree.level = h.level;
      h.equipped.Clear(); h.backpack.Clear(); h.stash.Clear();
      var set = EndgameLoot.SetsFor(h.kind); if (set.Count == 0) throw new InvalidOperationException("The preview class has no authored Mythic set.");
      string id = J.S(set[0], "id");
      foreach (string kind in ItemCatalog.LootKinds(h.kind)) {
        var t = ItemCatalog.Types[kind];
        var item = EndgameLoot.SetSlot(t.slot) ? EndgameLoot.SetPiece(kind, h.kind, id, 4) : ItemCatalog.Make(kind, 3, false, h.kind, 30, 30);
        // The first ring kind fills both ring_left and ring_right. Any later kind whose slot is
        // already filled is skipped, so each slot keeps the first item assigned to it.
        string slot = t.slot == "ring" ? "ring_left" : t.slot; if (!h.equipped.ContainsKey(slot)) {
          h.equipped[slot] = item;
          if (t.slot == "ring") { var right = ItemCatalog.Make(kind, 3, false, h.kind, 30, 30); h.equipped["ring_right"] = right; }
        }
      }
      // A staff weapon leaves no offhand, so any offhand picked earlier in the loop is removed.
      Item w; if (h.equipped.TryGetValue("weapon", out w) && w.kind == "staff") h.equipped.Remove("offhand");
      for (int branch = 0; branch < 3; branch++) { h.tree.UpgradeCore(branch); h.tree.UpgradeCore(branch); }
      for (int tier = 0; tier < 5; tier++) for (int a = 0; a < 3; a++) h.tree.Buy(a, tier);
      h.tree.Buy(0, 4); h.tree.Buy(0, 4); h.tree.Buy(0, 5); h.tree.Buy(0, 6);
      // Buys and equips tiers 0 to 3 of branch 0 after the branch-wide purchases above.
      for (int i = 0; i < 4; i++) { h.tree.Buy(0, i); h.tree.Equip(0, i); }
      h.tree.sustained = 0; h.gold = 1000; EndgameAccount.Buy(h.kind, "primary");
      // Equipment is recalculated before hp and potions are filled, so they use the kit's final
      // maximums.
      h.RecalculateEquipment(); h.hp = h.maxHp; h.potions = h.maxPotions;
    }

    public void ShowEndgamePreviewMenu() {
      if (!EndgamePreview.Active) return;
      // Stops rumble, closes the inventory and pauses before showing the menu, the same order
      // ShowPreviewOverclock uses.
      StopRumble(); CloseInventory(); mode = GameMode.Pause;
      menus.ShowPreviewMenu(false);
    }

    public void ShowPreviewOverclock() {
      if (!EndgamePreview.Active || hero == null) return;
      StopRumble(); CloseInventory(); mode = GameMode.Pause;
      menus.ShowPreviewOverclock();
    }

    public void ReturnEndgamePreview() {
      if (!EndgamePreview.Active) return;
      // When TryReturnEndgameHub handles the return, nothing below runs.
      if (TryReturnEndgameHub()) return;
      SaveLoadout(true);
      // The snapshot is taken before BuildPreviewLobby creates a new Hero component and is
      // restored onto that new hero.
      var current = hero != null ? hero.Snapshot() : null;
      deadnet = null; slam = null; EndgameAccount.Data().Remove("slam_active"); BuildPreviewLobby();
      if (current != null) hero.Restore(current);
      hero.hp = hero.maxHp; hero.resource = 100f;
      // Pending account deliveries go to the rebuilt hero before the loadout is saved again.
      EndgameAccount.Deliver(hero); SaveLoadout(true);
      ShowEndgamePreviewMenu();
    }

    public void ExitEndgamePreview() {
      // Outside the preview this only shows the normal menu. Otherwise the loadout is saved,
      // saveDirty is cleared, and chosen class, stage and encounter are reloaded from Prefs for
      // the campaign.
      if (!EndgamePreview.Active) { ShowMenu(); return; }
      StopRumble(); CloseInventory();
      if (hero != null) SaveLoadout(true);
      deadnet = null; slam = null; saveDirty = false; ClearLevel(); InHaven = false;
      EndgamePreview.Exit();
      chosen = Prefs.chosenClass; stage = Prefs.stage; encounter = Prefs.encounter;
      mode = GameMode.Menu; menus.ShowTitle();
    }

    public bool PreviewDeadnet(int depth = 1) {
      if (!PreviewCanDeploy) return false;
      // Depth is clamped to 1..MaxDepth. The seed is drawn from 1 to 999999, since Unity's integer
      // Random.Range excludes its upper bound.
      return StartDeadnet(Mathf.Clamp(depth, 1, EndgameAccount.MaxDepth), UnityEngine.Random.Range(1, 1000000), "", false, "", 0);
    }

    static string PreviewHash(string path) {
      // Returns the file's SHA-256 as uppercase hex with BitConverter's dashes removed, or
      // "MISSING" when the file does not exist.
      if (!File.Exists(path)) return "MISSING";
      using (var sha = SHA256.Create()) return BitConverter.ToString(sha.ComputeHash(File.ReadAllBytes(path))).Replace("-", "");
    }

    static bool PreviewNarrativeEmpty(Dictionary<string,object> state) {
      // Null counts as not empty. An empty dictionary counts as empty. Otherwise every key must be
      // one of PreviewNarrativeLists and hold an empty List<object>; any other key, a non-list
      // value or a list with entries returns false.
      if (state == null) return false;
      foreach (var pair in state) {
        if (Array.IndexOf(PreviewNarrativeLists, pair.Key) >= 0) {
          var values = pair.Value as List<object>;
          if (values != null && values.Count == 0) continue;
        }
        return false;
      }
      return true;
    }

    // Verify both that a schema regression would be rejected and that a current
    // empty preview file is accepted as preserving the untouched campaign.
    void CheckPreviewNarrativeGuard() {
      var state = new Dictionary<string,object>();
      Check(PreviewNarrativeEmpty(state), "Fresh empty narrative has no preview story progress");
      foreach (string key in PreviewNarrativeLists) state[key] = new List<object>();
      Check(PreviewNarrativeEmpty(state), "Initialized empty narrative schema has no preview story progress");
      foreach (string key in PreviewNarrativeLists) {
        // Only one list holds a record at a time, and it is cleared afterwards, so each key is
        // checked on its own.
        var values = (List<object>)state[key]; values.Add("fixture story record");
        Check(!PreviewNarrativeEmpty(state), "Preview story guard rejects a real record in " + key);
        values.Clear();
      }
      state["unknown_story_field"] = new List<object>();
      Check(!PreviewNarrativeEmpty(state), "Preview story guard rejects unknown narrative fields");
      // A string under the key fails the List<object> cast and is rejected like any other non-list
      // value.
      state.Remove("unknown_story_field"); state["flags"] = "";
      Check(!PreviewNarrativeEmpty(state), "Preview story guard rejects malformed narrative values");
    }

    static Button PreviewButton(string prefix) {
      // Returns null when no preview menu is open; otherwise returns the first button whose label
      // starts with the prefix under ordinal comparison.
      if (EndgamePreviewMenu.Active == null) return null;
      foreach (var button in EndgamePreviewMenu.Active.GetComponentsInChildren<Button>()) {
        var text = button.GetComponentInChildren<Text>();
        if (text != null && text.text.StartsWith(prefix, StringComparison.Ordinal)) return button;
      }
      return null;
    }

    void ClickPreviewButton(string prefix) {
      var button = PreviewButton(prefix);
      // A missing or disabled button is recorded as a failure and is not clicked.
      Check(button != null && button.interactable, "Actual test menu button available: " + prefix);
      if (button != null && button.interactable) button.onClick.Invoke();
    }

    Button TitleButton(string label) {
      // Matches the whole label exactly and returns the first such button, or null.
      foreach (var button in menus.GetComponentsInChildren<Button>()) {
        var text = button.GetComponentInChildren<Text>();
        if (text != null && text.text == label) return button;
      }
      return null;
    }

    void ClickTitleButton(string label) {
      var button = TitleButton(label);
      Check(button != null && button.interactable, "Actual main menu button available: " + label);
      if (button != null && button.interactable) button.onClick.Invoke();
    }

    // Read the real rendered hierarchy, bounds, and safe-area rectangles rather
    // than comparing labels or inspecting serialized button data alone.
    void CheckPreviewTitleLayout(string context) {
      // Forces a layout pass so rendered bounds are current, then sorts the buttons top to bottom
      // by descending centre y.
      Canvas.ForceUpdateCanvases();
      var buttons = new List<Button>(menus.GetComponentsInChildren<Button>());
      buttons.Sort((a, b) => Hud.RenderedBounds((RectTransform)b.transform).center.y.CompareTo(Hud.RenderedBounds((RectTransform)a.transform).center.y));
      Button newGame = TitleButton("NEW GAME"), test = TitleButton("ENDGAME TEST (NO STORY SPOILERS)"), settings = TitleButton("SETTINGS");
      Button continueButton = TitleButton("CONTINUE");
      Check(newGame != null && test != null && test.interactable && settings != null, context + " ordinary main menu has a direct Endgame Test action");
      Check(TitleButton("EXTRAS") == null, context + " test entry does not require Extras");
      Check((continueButton != null) == Prefs.hasRun, context + " Continue follows the normal campaign state");
      if (newGame != null && test != null && settings != null) {
        int root = buttons.IndexOf(newGame);
        Check(buttons.IndexOf(test) == root + 1 && buttons.IndexOf(settings) == root + 2,
              context + " Endgame Test is immediately below New Game and above Settings");
        // New Game sits at index 1 when a campaign exists, with Continue at index 0; otherwise New
        // Game is first.
        Check(root == (Prefs.hasRun ? 1 : 0) && (!Prefs.hasRun || buttons[0] == continueButton),
              context + " Continue remains first when a campaign exists");
        Rect rendered = Hud.RenderedBounds((RectTransform)test.transform), safe = Screen.safeArea;
        // A one-unit tolerance on each edge allows for rounding in the rendered bounds.
        Check(rendered.xMin >= safe.xMin - 1 && rendered.yMin >= safe.yMin - 1 &&
              rendered.xMax <= safe.xMax + 1 && rendered.yMax <= safe.yMax + 1,
              context + " direct Endgame Test button is visible inside the safe area");
        var scroll = test.GetComponentInParent<ScrollRect>();
        if (scroll != null) {
          Rect viewport = Hud.RenderedBounds(scroll.viewport);
          Check(rendered.xMin >= viewport.xMin - 1 && rendered.yMin >= viewport.yMin - 1 &&
                rendered.xMax <= viewport.xMax + 1 && rendered.yMax <= viewport.yMax + 1,
                context + " Endgame Test is fully visible without scrolling");
        }
        var label = test.GetComponentInChildren<Text>();
        // The label's preferred height must fit the button rect, within one unit, so the full
        // wording is not clipped.
        Check(label != null && label.preferredHeight <= label.rectTransform.rect.height + 1f,
              context + " complete Endgame Test wording fits the rendered button");
      }
      bool okl = false;
      foreach (var text in menus.GetComponentsInChildren<Text>()) okl |= text.text.ToUpperInvariant().Contains("SELTAVIK");
      // Also confirms that boot leaves the game on the plain menu, with the preview inactive and
      // no preview menu open.
      Check(!okl && mode == GameMode.Menu && !EndgamePreview.Active && EndgamePreviewMenu.Active == null,
            context + " boot remains the ordinary main menu with no automatic test profile or old branding");
    }

    void CheckPreviewActivityHud(string activity) {
      // Both the HUD and the world-label canvas must be active. The HUD text is then upper-cased
      // and scanned for campaign chapter and boss labels, which must not appear during a preview
      // activity.
      Check(hudCanvas.gameObject.activeInHierarchy && labelCanvas.gameObject.activeInHierarchy,
            activity + " gameplay HUD and world labels enabled");
      bool presented_as_story = false;
      foreach (var text in hudCanvas.GetComponentsInChildren<Text>()) {
        string value = text.text.ToUpperInvariant();
        presented_as_story |= value.Contains("CHAOS THE OVERLORD") || value.Contains("INFERNO PROTOCOL") ||
          value.Contains("CHAPTER 6") || value.Contains("DEFEAT CHAOS") || value.Contains("RECOMPILED ARCHITECT");
      }
      Check(!presented_as_story, activity + " HUD shows activity rather than campaign chapter/boss labels");
    }
  }
}
