/*
 * Test-driver coroutines and helpers on the partial Game class, run as scripted scenarios rather
 * than normal play. Capture walks a fixed sequence of game states (title, hero select, combat,
 * loot, inventory, skill tree, cutscene, archive, stages, pause) and takes a named screenshot
 * after each one settles. GearAppearanceTests001 checks gear-appearance ownership, the
 * default-look toggle, save and reload, an interrupted save and a save without the appearance
 * subtree for every hero, then hands off to GearAppearanceUiChecks001. That method drives the
 * Looks screen with synthetic touch events through the tap, swipe, visibility and geometry helpers
 * below. Both top-level coroutines share the hero, mode, Prefs and the failures count, and end by
 * logging a pass or fail line and quitting with exit code 0 or 1.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Runtime.CompilerServices;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.InputSystem;
using UnityEngine.InputSystem.Controls;
using UnityEngine.InputSystem.UI;
using UnityEngine.SceneManagement;
using UnityEngine.UI;
using Dict  = System.Collections.Generic.Dictionary<string, object>;
using List_ = System.Collections.Generic.List<object>;

namespace SeltaVik
{
    public partial class Game : MonoBehaviour
    {
        // ---------- Deterministic verification screenshots ----------
        IEnumerator Capture()
        {
            // Difficulty is fixed before the first wait so every capture run starts from the same
            // setting.
            Prefs.difficulty = 1;
            // Each Shot is preceded by a wait so the screen has time to settle before it is
            // captured.
            yield return Seconds(1.5f);
            yield return Shot("01_title");
            menus.ShowSelect();
            yield return Seconds(0.6f);
            yield return Shot("02_hero_select");

            // Starts a fresh run with this hero; PendingContinue below dismisses the chapter card
            // only after it has been captured.
            NewGame("seltavik");
            yield return Seconds(0.6f);
            yield return Shot("03_chapter_card");
            menus.PendingContinue();
            yield return Seconds(0.8f);

            // RecalculateEquipment runs before hp is filled so hp is set from the maxHp derived
            // for the new level; in the reverse order hp would use the old maximum.
            hero.level = 12; hero.RecalculateEquipment(); hero.hp = hero.maxHp;
            // The objective anchor is reused for every placement and spawn in this combat section.
            // NearestWalkable snaps each offset point, here 260 left and 40 down, onto walkable
            // ground.
            Vector2 first = ObjectivePosition();
            hero.Position = world.NearestWalkable(first + new Vector2(-260, -40));
            // godMode keeps the hero alive through the scripted fights so no capture is lost to a
            // death.
            hero.godMode = true;
            yield return Seconds(1.2f);
            yield return Shot("04_comic_con_explore");

            // Prepare the named elite’s mixed escort before combat.
            hero.Position = world.NearestWalkable(first + new Vector2(-150, -20));
            yield return Seconds(0.4f);
            // Holds the first spawned foe so the combat shot can point the last-struck state at
            // it.
            Foe rare = null;
            for (int i = 0; i < 3; i++)
            {
                // Spawn points step along a diagonal from the objective: i=0 bear at +(80,0), i=1
                // wolf at +(140,40), i=2 wolf at +(200,80).
                Foe f = SpawnEnemy(i == 0 ? "bear" : "wolf", first + new Vector2(80 + i * 60, i * 40));
                if (i == 0)
                {
                    rare = f;
                    // Only the bear gets the two named affixes and the custom title; it becomes
                    // the named elite.
                    f.MakeElite(2, new List<string> { "molten", "frozen" }, "GRIM MAW THE UNBROKEN");
                }
                else
                {
                    // Escorts get no affix list and a name built from their own displayName plus "
                    // MINION".
                    f.MakeElite(3, null, f.displayName + " MINION");
                }
            }

            // 26 ticks of 0.09 s. t%6==0 casts skill 0 at t=0,6,12,18,24; t%6==3 casts skill 1 at
            // t=3,9,15,21; the other 17 ticks are basic attacks.
            for (int t = 0; t < 26; t++)
            {
                List<Foe> foes = Enemies();
                // autoAim keeps the last foe position when the list empties; facing falls back to
                // the right only if autoAim was never set.
                if (foes.Count > 0) autoAim = foes[0].Position;
                hero.facing = autoAim.HasValue ? (autoAim.Value - hero.Position).normalized : Vector2.right;
                // The resource is reset to 100 every tick so the script does not depend on how
                // much each action spends or regenerates.
                hero.resource = 100f;
                if      (t % 6 == 0) hero.Cast(0);
                else if (t % 6 == 3) hero.Cast(1);
                else                 hero.BasicAttack();
                yield return Seconds(0.09f);
            }
            // If the elite survived, it is recorded as last struck at the current unscaled time
            // and hoveredFoe is cleared, so state keyed on the last-struck foe points at the elite
            // rather than a hovered one.
            if (rare != null && !rare.dead)
            {
                lastStruck = rare; lastStruckTime = Time.unscaledTime; hoveredFoe = null;
            }
            yield return Shot("05_nightfire_combat");
            // Aim is cleared before KillAll so later steps do not keep facing a removed foe.
            autoAim = null;
            KillAll();

            // MASSACRE streak + loot.
            yield return Seconds(0.8f);
            // Level 20 is set without RecalculateEquipment, so only the level value itself changes
            // for the loot shot.
            hero.level = 20;
            // Every Drop below receives this common point as its last argument.
            Vector2 drop = hero.Position + new Vector2(60, 40);
            // Equipment drops sit at x offsets (i-2)*120, that is -240, -120, 0, 120, 240,
            // alternating y between 90 for even i and -50 for odd i.
            for (int i = 0; i < 5; i++)
                Drop(hero.Position + new Vector2((i - 2) * 120, i % 2 == 0 ? 90 : -50), "equipment", i, null, drop);
            // Six gold drops lie on a radius-140 ring around the hero, with angles stepping by
            // 1.1.
            for (int i = 0; i < 6; i++)
                Drop(hero.Position + V.FromAngle(i * 1.1f) * 140, "gold", 0, null, drop);
            Drop(hero.Position + new Vector2(150, -120), "globe", 0, null, drop);
            Drop(hero.Position + new Vector2(-200, -90), "chest");
            // The streak banner text is fixed in the script; it is not computed from actual kills.
            hud.Streak("MASSACRE!", "14 kills  •  +210 XP");
            yield return Seconds(0.9f);
            yield return Shot("06_loot");

            // A believable equipped set and open pack.
            foreach (string k in ItemCatalog.LootKinds(hero.kind))
            {
                // Item quality comes from UnityEngine.Random.Range(1, 5), which with int arguments
                // yields 1 to 4.
                Item it = ItemCatalog.Make(k, UnityEngine.Random.Range(1, 5), false, hero.kind, 20, 20);
                // Equip runs only when AddItem succeeded (the && short-circuits), and only for
                // these four kinds; other kinds stay in the pack.
                if (hero.AddItem(it) && (k == "gloves" || k == "boots" || k == "amulet" || k == "quiver")) hero.Equip(it.uid);
            }
            // ShowInventory and Resume bracket the shot so play mode is restored afterwards.
            ShowInventory();
            yield return Seconds(0.5f);
            yield return Shot("07_inventory");
            Resume();

            // The tree level is synced to the hero level before buying. The pairs are bought in
            // order, including repeated (0,0) and (0,4) entries.
            hero.tree.level = hero.level;
            foreach ((int tp, int ni) in new[] {
                (0, 0), (0, 1), (0, 0),
                (1, 0), (0, 2), (0, 4),
                (0, 4) })
            {
                hero.tree.Buy(tp, ni);
            }
            // RecalculateEquipment after the core upgrade refreshes hero stats before the skills
            // screen is shown.
            hero.tree.UpgradeCore(0);
            hero.RecalculateEquipment();
            ShowSkills();
            yield return Seconds(0.4f);
            yield return Shot("15_skill_tree");
            Resume();

            // The cutscene is parented under the menu canvas; the null check below covers Play
            // returning no scene.
            Cutscene scene = Cutscene.Play(this, menuCanvas.transform, "aftermath", 0, null);
            yield return Seconds(2.5f);
            yield return Shot("16_cutscene");
            if (scene != null) Destroy(scene.gameObject);

            // Backstory archive with a discovered entry.
            foreach (var kv in NarrativeCatalog.Obj("lore"))
            {
                DiscoverLore(kv.Key);
                break;
            }
            menus.ShowArchive("");
            yield return Seconds(0.4f);
            yield return Shot("17_archive");
            Resume();

            // KillAll clears earlier foes before the three bleed enemies are spawned.
            KillAll();
            hero.godMode = true;
            foreach ((string kd, Vector2 o) in new[] {
                ("bleed_gamer",    new Vector2(-150, 60)),
                ("bleed_enforcer", new Vector2(10, 110)),
                ("bleed_trooper",  new Vector2(170, 50)) })
            {
                // Each offset gets an extra 40 up before snapping; for example bleed_gamer lands
                // near hero+(-150,100).
                SpawnEnemy(kd, world.NearestWalkable(hero.Position + o + new Vector2(0, 40)));
            }
            yield return Seconds(1.4f);
            yield return Shot("18_bleed_enemies");
            KillAll();

            // New mission guidance.
            encounter = Mathf.Max(0, beats.FindIndex(b => J.Has(J.Obj(b), "expansion_id")));
            objective = Instruction(encounter);
            // The hero is placed on zone 0's anchor converted by Iso.World. SnapCamera jumps the
            // view there, and comms and toasts are cleared so only the guidance shows.
            hero.Position = world.NearestWalkable(Iso.World(world.zones[0].at));
            SnapCamera();
            hud.ClearComms(); hud.ClearToast();
            yield return Seconds(1.0f);
            yield return Shot("19_mission_guide");

            // Legacy checkpoint audit: seed seen comics and rebuild the stage.
            foreach (string comic in new[] { "rescue", "attendees", "exhibition", "human", "sam", "signal" })
            {
                // A seen entry is added only for comics not already done, so existing entries are
                // not duplicated.
                if (!ComicDone(comic)) NarrativeCatalog.List("seen").Add("comic69:" + comic);
            }
            // The stage is rebuilt after seeding the seen list; hero level, hp and godMode are
            // then set again for the new play session.
            BuildStage(); EnterPlay();
            hero.level = 12; hero.RecalculateEquipment(); hero.hp = hero.maxHp;
            hero.godMode = true;
            // Zone 3's anchor, shifted 30 left and 10 down, sets the viewpoint for the deserted
            // check and shot.
            hero.Position = world.NearestWalkable(Iso.World(world.zones[3].at) + new Vector2(-30, -10));
            SnapCamera();
            hud.ClearComms(); hud.ClearToast();
            yield return Seconds(1.0f);
            // The string passed here is the context for the deserted-stage check.
            CheckDesertedComicCon("in the legacy checkpoint capture");
            yield return Shot("20_comic_deserted");

            // Ranked Tyrant arena + level toast.
            KillAll();
            // The tyrant spawns 200 to the right, and the hero is then placed 150 left of the
            // tyrant, not of its own old spot.
            Foe tyrant = SpawnEnemy("ranked_tyrant", world.NearestWalkable(hero.Position + new Vector2(200, 30)));
            hero.Position = world.NearestWalkable(tyrant.Position + new Vector2(-150, -20));
            tyrant.LockArena();
            hud.ClearComms();
            yield return Seconds(1.7f);
            // The announced level is a fixed value for the toast, independent of hero.level.
            hud.AnnounceLevel(6);
            yield return Seconds(0.5f);
            yield return Shot("21_miniboss_levelup");
            KillAll();

            // The touch preference is saved here and written back after the shot, so the rest of
            // the capture runs with the previous setting.
            int touchPref = Prefs.touchControls;
            Prefs.touchControls = 1;
            // A few frames let the UI switch to touch mode before the inventory opens.
            yield return Frames(3);
            ShowInventory();
            yield return Frames(3);
            // Selection is skipped when there is no mobile inventory or the backpack is empty.
            if (mobileInventory != null && hero.backpack.Count > 0)
                mobileInventory.Select(hero.backpack[0].uid);
            yield return Seconds(0.4f);
            yield return Shot("22_mobile_inventory");
            Resume();
            Prefs.touchControls = touchPref;
            yield return Frames(3);

            // Stage proof around every district objective.
            string[] names = { "", "08_gaming_cafe", "09_purge_route", "10_arcade_crown", "11_build_farm", "12_inferno_protocol" };
            for (int t = 1; t < 6; t++)
            {
                // t % 4 picks the hero: t=1 "angela", 2 "lyra", 3 "paladin", 4 "seltavik", 5
                // "angela".
                stage = t; chosen = new[] { "seltavik", "angela", "lyra", "paladin" }[t % 4];
                BuildStage(); EnterPlay();
                // Level scales with stage: t=1 gives 14, t=5 gives 30.
                hero.level = 10 + t * 4; hero.RecalculateEquipment(); hero.hp = hero.maxHp;
                hero.godMode = true;
                // Targets the last beat so ObjectivePosition points at the stage's final
                // objective.
                encounter = beats.Count - 1;
                Vector2 target = ObjectivePosition();
                // The hero starts 300 left and 60 down so the snapped camera frames the approach,
                // then moves to 180 left and 40 down after the wait.
                hero.Position = world.NearestWalkable(target + new Vector2(-300, -60));
                SnapCamera();
                yield return Seconds(0.8f);
                hero.Position = world.NearestWalkable(target + new Vector2(-180, -40));
                foreach ((string kd, Vector2 o) in new[] {
                    ("bleed_gamer",    new Vector2(120, 90)),
                    ("bleed_enforcer", new Vector2(170, -10)),
                    ("bleed_trooper",  new Vector2(90, -110)) })
                    if (t <= 2) SpawnEnemy(kd, world.NearestWalkable(hero.Position + o));
                yield return Seconds(1.0f);
                // 24 steps of 0.08 s, with casts at s=4, 10 and 16 as chosen below.
                for (int s = 0; s < 24; s++)
                {
                    List<Foe> foes = Enemies();
                    if (foes.Count > 0) autoAim = foes[0].Position;
                    hero.facing = autoAim.HasValue ? (autoAim.Value - hero.Position).normalized : Vector2.right;
                    hero.resource = 100f;
                    // The skill indices differ between "seltavik" and the other heroes. The
                    // third cast is used only by the others.
                    if      (s == 4)  hero.Cast(chosen == "seltavik" ? 1 : 3);
                    else if (s == 10) hero.Cast(chosen == "seltavik" ? 0 : 4);
                    else if (s == 16 && chosen != "seltavik") hero.Cast(1);
                    else                                  hero.BasicAttack();
                    yield return Seconds(0.08f);
                }
                // The shot is named by names[t] and taken after all 24 steps.
                yield return Shot(names[t]);
                autoAim = null;
            }

            // Final district objective.
            stage = 3; chosen = "seltavik"; BuildStage(); EnterPlay();
            hero.level = 20; hero.RecalculateEquipment(); hero.hp = hero.maxHp;
            hero.godMode = true;
            // Same expansion_id lookup as the guidance shot, clamped to 0 when missing.
            encounter = Mathf.Max(0, beats.FindIndex(b => J.Has(J.Obj(b), "expansion_id")));
            objective = Instruction(encounter);
            hero.Position = world.NearestWalkable(ObjectivePosition());
            // Lift() may return null; the null-conditional call then skips Collect and the waits
            // still run.
            yield return Seconds(0.3f); Lift()?.Collect(); yield return Seconds(0.3f);
            hero.Position = world.NearestWalkable(ObjectivePosition() + new Vector2(-200, -40));
            SnapCamera();
            yield return Seconds(1.2f);
            // 30 ticks of 0.08 s: skill 1 at t=6, skill 0 at t=14, basic attacks otherwise.
            for (int t = 0; t < 30; t++)
            {
                List<Foe> foes = Enemies();
                if (foes.Count > 0) autoAim = foes[0].Position;
                hero.facing = autoAim.HasValue ? (autoAim.Value - hero.Position).normalized : Vector2.right;
                hero.resource = 100f;
                if      (t == 6)  hero.Cast(1);
                else if (t == 14) hero.Cast(0);
                else              hero.BasicAttack();
                yield return Seconds(0.08f);
            }
            yield return Shot("14_mission_district");
            autoAim = null;

            // CapitalCapture runs to completion as a nested coroutine before the pause shot.
            yield return CapitalCapture();
            // Mode is set to Pause before the pause menu is shown, so game state matches the menu.
            mode = GameMode.Pause;
            menus.ShowPause();
            yield return Seconds(0.4f);
            yield return Shot("13_pause");

            // The result line and the process exit code both come from the shared failures count:
            // 0 gives exit code 0, anything else gives 1.
            Log(failures == 0 ? "CAPTURE_PASS" : "CAPTURE_FAIL failures=" + failures);
            log?.Close();
            Application.Quit(failures != 0 ? 1 : 0);
        }

        IEnumerator GearAppearanceTests001()
        {
            // A few frames let startup finish before Prefs is redirected.
            yield return Frames(5);
            Log("TEST: actual gear appearance acquisition, class isolation and atomic save");
            string originalFile = Prefs.FilePath;
            // The scope is created before Prefs switches files and is disposed in the finally
            // block.
            PrefsTestScope001 prefsScope = new PrefsTestScope001();
            // Fixtures live in a subfolder of the output directory; the main fixture file is
            // written by the saves below.
            string folder = Path.Combine(OutDir(), "fixtures");
            Directory.CreateDirectory(folder);
            string file = Path.Combine(folder, "gear_appearance_save.json");
            Prefs.UseFile(file);
            PrefsTestScope001.FreshProgression();
            // Appearance ownership starts empty so any owned design later must come from an
            // acquisition in this run.
            Prefs.gearAppearance = new Dict();
            // Maps each hero kind to the weapon design it earned. Later heroes check that all
            // earlier entries survive, and the legacy step reads the last hero's entry.
            var acquired = new Dictionary<string, string>();
            try
            {
                foreach (string kind in EquipmentAppearance001.Heroes)
                {
                    NewGame(kind);
                    yield return Frames(2);
                    menus.PendingContinue();
                    yield return Frames(3);
                    // If the fresh hero is missing or of the wrong kind, the remaining per-class
                    // steps are skipped via continue.
                    Check(hero != null && hero.kind == kind && mode == GameMode.Play, kind + " fresh ordinary hero");
                    if (hero == null || hero.kind != kind) continue;

                    ShowInventory();
                    hero.level = 30; hero.tree.level = 30; hero.RecalculateEquipment();
                    // The test weapon copies the kind of the hero's starting equipped weapon, so
                    // it expects a weapon to be equipped at this point.
                    string weaponKind = hero.equipped["weapon"].kind;
                    Item weapon = ItemCatalog.Make(weaponKind, 3, false, kind, 30, 30);
                    // The design key combines hero kind, slot, item kind and the item's art
                    // collection; later ownership and plan checks compare against it.
                    string weaponDesign = EquipmentAppearance001.DesignKey(kind, "weapon", weaponKind, ItemArt.Collection(weapon));
                    // Creating the item with Make alone must not grant the design.
                    Check(!EquipmentAppearance001.Restore(Prefs.gearAppearance).Owns(kind, weaponDesign), kind + " signature not unlocked by inspection");
                    // The real backpack is kept aside while the bag is packed with 1x1 rings, 10
                    // per row across every capacity row; with 4 rows that is 40 rings, leaving no
                    // cell for the weapon.
                    List<Item> protectedWork = new List<Item>(hero.backpack);
                    hero.backpack.Clear();
                    for (int row = 0; row < hero.BackpackCapacityRows; row++)
                        for (int c = 0; c < 10; c++)
                            hero.backpack.Add(new Item { uid = "appearance-bag-" + row + "-" + c, kind = "ring", slot = "ring", w = 1, h = 1, at = new Vector2Int(c, row) });
                    // A JSON snapshot of the wardrobe before the rejected add lets the next checks
                    // prove nothing changed.
                    string beforeRollback = Json.Write(Prefs.gearAppearance);
                    Check(!hero.AddItem(weapon), kind + " full-bag acquisition rejected");
                    Check(Json.Write(Prefs.gearAppearance) == beforeRollback, kind + " rejected acquisition unlocks nothing");
                    // Restoring the original pack makes room so the same weapon can then be added
                    // for real.
                    hero.backpack.Clear(); hero.backpack.AddRange(protectedWork);
                    Check(hero.AddItem(weapon), kind + " production acquisition succeeds");
                    Check(EquipmentAppearance001.Restore(Prefs.gearAppearance).Owns(kind, weaponDesign), kind + " successful acquisition earns signature");
                    acquired[kind] = weaponDesign;
                    Check(hero.Equip(weapon.uid), kind + " production equip succeeds");
                    AppearanceSlot001 state = hero.EquipmentAppearancePlan001()["weapon"];
                    Check(state.DesiredKey == weaponDesign, kind + " plan follows actual equipped identity");
                    Check(EquipmentAppearanceCatalog001.Current.Find(weaponDesign) != null, kind + " equipped design registered in data catalog");
                    // Only when the catalog design is not renderer-ready for the hero's form are
                    // the fallback checks below run.
                    if (!EquipmentAppearanceCatalog001.Current.Find(weaponDesign).RendererReady(hero.EquipmentAppearanceForm001))
                    {
                        // Missing publishable rigs are not merely logged: the
                        // actual equipped item must ignore unavailable art and
                        // preserve the complete fully factory presentation.
                        Check(state.FactoryFallback, kind + " incomplete art keeps complete factory actor");
                        Check(!hero.SelectEquipmentAppearance001("weapon", weaponDesign), kind + " incomplete replacement cannot be applied");
                    }

                    // Production toggle: the design preference changes only
                    // render admission. It must not alter actual ownership,
                    // rolled totals, wardrobe, bindings or gameplay RNG.
                    string ownedBefore = StorageOwned(hero), statBefore = StorageStats(hero), wardrobeBefore = Json.Write(Prefs.styleWardrobe), bindingsBefore = Json.Write(Prefs.pcBindings);
                    // The Unity RNG state is captured so the check can compare it after the
                    // toggle.
                    UnityEngine.Random.State rngBefore = UnityEngine.Random.state;
                    Check(hero.SetEquipmentDefaultAppearance001(true), kind + " default appearance enabled");
                    Check(hero.EquipmentAppearanceDefault001 && hero.EquipmentAppearancePlan001()["weapon"].FactoryFallback, kind + " default appearance bypasses replacement plan");
                    Check(StorageOwned(hero) == ownedBefore && StorageStats(hero) == statBefore, kind + " default toggle preserves item identity, rolled stats and tree");
                    Check(Json.Write(Prefs.styleWardrobe) == wardrobeBefore && Json.Write(Prefs.pcBindings) == bindingsBefore, kind + " default toggle preserves Style Atelier and bindings");
                    Check(UnityEngine.Random.state.Equals(rngBefore), kind + " appearance toggle consumes no gameplay RNG");
                    foreach (var row in acquired) Check(EquipmentAppearance001.Restore(Prefs.gearAppearance).Owns(row.Key, row.Value), kind + " preserves " + row.Key + " earned wardrobe");

                    // The in-memory wardrobe is snapshotted after the save and then cleared before
                    // Load, so a match can only come from the file on disk.
                    SaveLoadout(true);
                    Check(Prefs.LastSaveSucceeded, kind + " production atomic save succeeds");
                    string savedWardrobe = Json.Write(Prefs.gearAppearance);
                    Prefs.gearAppearance = new Dict();
                    Prefs.Load();
                    // The hero is rebuilt from the loaded loadout stored under its kind.
                    hero.Restore(J.Obj(Prefs.loadouts, kind));
                    Check(Json.Write(Prefs.gearAppearance) == savedWardrobe && hero.EquipmentAppearanceDefault001, kind + " actual disk reload restores owned looks and default toggle");
                    Check(StorageOwned(hero) == ownedBefore && StorageStats(hero) == statBefore, kind + " actual disk reload preserves loadout and stats");
                    Check(hero.SetEquipmentDefaultAppearance001(false), kind + " equipped appearance restored");
                    Check(hero.EquipmentAppearancePlan001()["weapon"].DesiredKey == weaponDesign, kind + " turning default off retains equipped appearance request");

                    // Legacy restore and selling must not duplicate or erase
                    // actual equipment nor earned looks.
                    string preEquipRestore = Json.Write(hero.Snapshot());
                    hero.Restore(J.Obj(Json.Parse(preEquipRestore)));
                    Check(StorageOwned(hero) == ownedBefore, kind + " legacy restore does not duplicate or lose equipment");
                    // A second weapon of the same kind is added and sold; the earned design must
                    // stay owned afterwards.
                    Item replacement = ItemCatalog.Make(weaponKind, 3, false, kind, 30, 30);
                    Check(hero.AddItem(replacement) && hero.SellItem(replacement.uid), kind + " acquired spare sells through production path");
                    Check(EquipmentAppearance001.Restore(Prefs.gearAppearance).Owns(kind, weaponDesign), kind + " selling gear retains earned design");
                    Log("GEAR_APPEARANCE_CLASS_CHECKED " + kind);
                }

                // UI checks run once, after the loop, with whichever hero the last loop pass left
                // active.
                yield return GearAppearanceUiChecks001();

                // Interrupted save must leave the exact previous complete save
                // and therefore its previous default toggle after relaunch.
                hero.SetEquipmentDefaultAppearance001(true);
                // This save commits the default toggle as true; its file text becomes the
                // baseline.
                Prefs.Save(false);
                string before = File.ReadAllText(file);
                // With this flag set, the toggle's save is expected to fail before replacing the
                // file. The check requires LastSaveSucceeded false and the file text unchanged.
                Prefs.testCrashBeforeReplace = true;
                hero.SetEquipmentDefaultAppearance001(false);
                Check(!Prefs.LastSaveSucceeded && File.ReadAllText(file) == before, "Interrupted appearance write preserves exact previous complete save");
                // The flag is cleared before Load so the reload reads the committed file normally.
                Prefs.testCrashBeforeReplace = false;
                Prefs.Load();
                Check(hero.EquipmentAppearanceDefault001, "Relaunch after interrupted write restores committed default look");

                // Existing save/player-preference migration is explicit: no
                // entitlement is invented by loading a file without the subtree.
                Dict legacy = J.Obj(Json.Parse(before));
                legacy.Remove("gear_appearance");
                string legacyFile = Path.Combine(folder, "legacy_without_gear_appearance.json");
                File.WriteAllText(legacyFile, Json.Write(legacy));
                Prefs.UseFile(legacyFile);
                Prefs.Load();
                // Loading a save without the subtree must give an empty wardrobe and the default
                // toggle off.
                Check(Prefs.gearAppearance.Count == 0 && !hero.EquipmentAppearanceDefault001, "Existing save without appearance subtree retains factory defaults");
                hero.SeedOwnedAppearance001();
                // acquired[hero.kind] is the design earned earlier by the currently active hero.
                Check(EquipmentAppearance001.Restore(Prefs.gearAppearance).Owns(hero.kind, acquired[hero.kind]), "Legacy owned equipment seeds its earned design through production restore");
            }
            finally
            {
                // The finally block runs whether the checks finish or the coroutine is stopped. It
                // clears the crash flag first, then level, companion, mode and the dirty flag, and
                // the scope is disposed last.
                Prefs.testCrashBeforeReplace = false;
                ClearLevel(); companion = null; mode = GameMode.Menu; saveDirty = false;
                prefsScope.Dispose();
            }

            // The scope note is logged before the pass or fail line, then the log closes and the
            // process exits with 0 or 1.
            Log("LIMIT: isolated acquisition/save/rendered UI and synthetic input fixtures; full modular artwork, physical hardware and human clear not established");
            Log(failures == 0 ? "GEAR_APPEARANCE_TEST_PASS" : "GEAR_APPEARANCE_TEST_FAIL failures=" + failures);
            log?.Close();
            Application.Quit(failures != 0 ? 1 : 0);
        }

        /// <summary>
        /// Checks a rendered appearance screen against layout rules and logs its measured size. It
        /// forces a canvas update, then requires the panel to lie within the safe area with 1 unit
        /// of slack, every Text to use at least size 18 and fit its rect height within 1 unit,
        /// every Button to be at least 43.9 units tall, and each Apply button's interactable flag
        /// to match whether a row with that key can be selected.
        /// </summary>
        void GearAppearanceGeometry001(EquipmentAppearanceScreen001 screen, string context)
        {
            Canvas.ForceUpdateCanvases();
            Rect panel = Hud.RenderedBounds(screen.PanelForReview001), safe = Screen.safeArea;
            Check(panel.xMin >= safe.xMin - 1 && panel.yMin >= safe.yMin - 1 && panel.xMax <= safe.xMax + 1 && panel.yMax <= safe.yMax + 1, context + " actual appearance panel lies inside safe area " + panel);
            foreach (Text text in screen.GetComponentsInChildren<Text>())
            {
                Check(text.fontSize >= 18, context + " readable physical font " + text.name);
                Check(text.preferredHeight <= text.rectTransform.rect.height + 1f, context + " wrapped text has adequate height " + text.name);
            }
            foreach (Button button in screen.GetComponentsInChildren<Button>())
            {
                Rect r = Hud.RenderedBounds((RectTransform)button.transform);
                Check(r.height >= 43.9f, context + " physical action height " + button.name);
                // Apply buttons are recognised by name prefix; the matching row must have Key
                // equal to the suffix and CanSelect true, exactly when the button is interactable.
                if (button.name.StartsWith("AppearanceApply001:"))
                    Check(button.interactable == hero.EquipmentAppearanceRows001(screen.SelectedSlot001).Exists(row => "AppearanceApply001:" + row.Key == button.name && row.CanSelect), context + " actual Apply availability follows owned compatible design");
            }
            // The log records screen size, panel, safe area and scroll content height for each
            // context.
            Log("GEAR_APPEARANCE_GEOMETRY " + context + " actual=" + Screen.width + "x" + Screen.height + " panel=" + panel + " safe=" + safe + " content=" + screen.DesignScroll001.content.rect.height);
        }

        /// <summary>
        /// Taps a button by queuing a touch Began and then Ended at the centre of its rendered
        /// bounds, with frame waits so the input and UI systems process each phase. A missing
        /// button fails the check and ends without input. Callers pass a distinct touch id for each
        /// gesture.
        /// </summary>
        IEnumerator GearAppearanceTouch001(UnityEngine.InputSystem.Touchscreen touch, Button button, int id)
        {
            Check(button != null, "Actual touch action exists id=" + id);
            if (button == null) yield break;
            Rect r = Hud.RenderedBounds((RectTransform)button.transform);
            Vector2 p = r.center;
            InputSystem.QueueStateEvent(touch, new UnityEngine.InputSystem.LowLevel.TouchState { touchId = id, phase = UnityEngine.InputSystem.TouchPhase.Began, position = p, pressure = 1 });
            yield return Frames(2);
            InputSystem.QueueStateEvent(touch, new UnityEngine.InputSystem.LowLevel.TouchState { touchId = id, phase = UnityEngine.InputSystem.TouchPhase.Ended, position = p, pressure = 0 });
            yield return Frames(3);
        }

        /// <summary>
        /// Drags a single touch across the design scroll viewport, starting and ending 16 units
        /// inside opposite edges; down=false goes from near yMin toward yMax, and down=true goes
        /// the other way. Six Moved events at 1/6 to 6/6 of the path are spaced two frames apart,
        /// and StopMovement then cancels any remaining scroll velocity so later bounds checks read
        /// a settled layout.
        /// </summary>
        IEnumerator GearAppearanceSwipe001(UnityEngine.InputSystem.Touchscreen touch, EquipmentAppearanceScreen001 screen, int id, bool down = false)
        {
            Rect r = Hud.RenderedBounds(screen.DesignScroll001.viewport);
            Vector2 start = new Vector2(r.center.x, down ? r.yMax - 16 : r.yMin + 16);
            Vector2 end = new Vector2(r.center.x, down ? r.yMin + 16 : r.yMax - 16);
            InputSystem.QueueStateEvent(touch, new UnityEngine.InputSystem.LowLevel.TouchState { touchId = id, phase = UnityEngine.InputSystem.TouchPhase.Began, position = start, pressure = 1 });
            yield return Frames(2);
            for (int step = 1; step <= 6; step++)
            {
                InputSystem.QueueStateEvent(touch, new UnityEngine.InputSystem.LowLevel.TouchState { touchId = id, phase = UnityEngine.InputSystem.TouchPhase.Moved, position = Vector2.Lerp(start, end, step / 6f), pressure = 1 });
                yield return Frames(2);
            }
            InputSystem.QueueStateEvent(touch, new UnityEngine.InputSystem.LowLevel.TouchState { touchId = id, phase = UnityEngine.InputSystem.TouchPhase.Ended, position = end, pressure = 0 });
            yield return Frames(3);
            screen.DesignScroll001.StopMovement();
        }

        /// <summary>
        /// Requires a button's full vertical extent to lie inside the scroll viewport, with 1 unit
        /// of slack. Only y is compared; a missing button fails and returns.
        /// </summary>
        void GearAppearanceVisible001(EquipmentAppearanceScreen001 screen, Button button, string context)
        {
            Check(button != null, context + " action exists");
            if (button == null) return;
            Rect b = Hud.RenderedBounds((RectTransform)button.transform), viewport = Hud.RenderedBounds(screen.DesignScroll001.viewport);
            Check(b.yMin >= viewport.yMin - 1 && b.yMax <= viewport.yMax + 1, context + " complete action visible in scroll viewport " + b + " view=" + viewport);
        }

        // Drives every actual appearance action through the UI EventSystem and
        // asserts the rendered selected state, persisted requests and framework.

        IEnumerator GearAppearanceUiChecks001()
        {
            // The review proof opens once, stabilizes, then uses actual touch
            // gestures for tabs and for Apply/Restore so its two screenshots are
            // not front-end timing artifacts. State assertions are unchanged.
            mode = GameMode.Inventory;
            // Mode and menu are set together before the Looks tab is selected, then four frames
            // let the layout build.
            menus.Show(GameMode.Inventory);
            menus.SelectPerkTabForReview001("appearance");
            yield return Frames(4);
            GearAppearanceChannelReceipts004("fresh appearance menu", hero.kind);
            // The search includes inactive children; the first screen found is used, and the
            // method stops if none exists.
            List<EquipmentAppearanceScreen001> found = menus.GetComponentsInChildren<EquipmentAppearanceScreen001>(true).ToList();
            EquipmentAppearanceScreen001 screen = found.Count > 0 ? found[0] : null;
            Check(screen != null, "Appearance screen exists inside Stats > Looks");
            if (screen == null) yield break;
            GearAppearanceGeometry001(screen, "fresh landscape Looks");
            // A virtual touchscreen is added so every later tap and swipe goes through the input
            // and UI event path.
            var touchScreen = InputSystem.AddDevice<UnityEngine.InputSystem.Touchscreen>();
            yield return GearAppearanceSwipe001(touchScreen, screen, 42);
            GearAppearanceVisible001(screen, screen.WeaponOriginalLookFor001, "swipe reveals actual default card");
            GearAppearanceVisible001(screen, screen.WeaponApplyFor001, "swipe reveals actual Apply action");
            // The default card must be visible after the swipe before it is tapped, and tapping it
            // selects the gear_default key.
            yield return GearAppearanceTouch001(touchScreen, screen.WeaponOriginalLookFor001, 43);
            Check(screen.LastSelected001 == "gear_default", "Actual swipe + touch default card selects factory baseline");
            GearAppearanceVisible001(screen, screen.WeaponApplyFor001, "default card visible after touch");
            yield return GearAppearanceTouch001(touchScreen, screen.WeaponApplyFor001, 44);
            // Applying the default must leave no valid weapon replacement stored in the wardrobe.
            Check(screen.LastSelected001 == "gear_default" && !EquipmentAppearance001.Restore(Prefs.gearAppearance).ReplacementFor("weapon").Valid, "Default selection has no persisted replacement request");
            Log("GEAR_APPEARANCE_SWIPE ge-30 touch scroll reached lower Look actions");
            // Mode and tab are set again before the second swipe, because the earlier Apply may
            // have changed them.
            mode = GameMode.Inventory;
            menus.SelectPerkTabForReview001("appearance");
            yield return GearAppearanceSwipe001(touchScreen, screen, 49);
            menus.OpenGearLook001(screen.GearKeyFor001("weapon"));
            yield return Frames(5);
            Check(screen.SelectedSlot001 == "weapon" && screen.LastSelected001.StartsWith("gear:" + hero.kind + ":weapon:"), "Actual weapon Look popup opens owned design");
            GearAppearanceChannelReceipts004("opened gear look popup", hero.kind);
            // The receipt values are read here, while the popup is open.
            List<string> popupReceipts001 = GearAppearanceChannelValues004();
            yield return GearAppearanceTouch001(touchScreen, screen.WeaponApplyFor001, 50);
            Check(screen.SelectedSlot001 == "" && screen.LastSelected001 == screen.GearKeyFor001("weapon"), "Apply closes popup and retains selected weapon Look");
            // The extra geometry check and display receipt run only when the active hero is
            // angela.
            if (hero.kind == "angela")
            {
                GearAppearanceGeometry001(screen, "narrow Angela popup");
                Log("GEAR_APPEARANCE_NARROW_PORTRAIT " + QualityContract.CurrentDisplayReceipt5013().ToJson() + " popup_applied=" + screen.LastSelected001);
            }

            // A fail-closed compatible record must remain an honest fallback.
            // The visible action is absent, its Play handler cannot bypass that
            // state, and the entire factory actor remains unchanged.
            List<AppearanceRow001> before001 = hero.EquipmentAppearanceRows001("weapon");
            // The weapon rows must contain the popup's weapon key with CanSelect true before Play
            // and Apply are tapped.
            Check(before001.Exists(row => row.Key == screen.GearKeyFor001("weapon") && row.CanSelect), "Actual compatible weapon record is presentation-ready despite unsupplied restrictive rig");
            yield return GearAppearanceTouch001(touchScreen, screen.WeaponPlayFor001, 51);
            Check(screen.LastSelected001 == screen.GearKeyFor001("weapon"), "Compatible Play preview uses the actual existing formal rig");
            yield return GearAppearanceTouch001(touchScreen, screen.WeaponApplyFor001, 52);
            Check(screen.SelectedSlot001 == "" && screen.LastSelected001 == screen.GearKeyFor001("weapon"), "Compatible Apply closes popup and retains selected Look");
            // With default mode on, Apply must be disabled, and tapping it must still close the
            // popup without clearing the stored weapon request.
            hero.SetEquipmentDefaultAppearance001(true);
            Check(!screen.WeaponApplyFor001.interactable, "Compatible default suppresses apply action");
            yield return GearAppearanceTouch001(touchScreen, screen.WeaponApplyFor001, 53);
            Check(screen.SelectedSlot001 == "" && hero.EquipmentAppearancePlan001()["weapon"].DesiredKey == screen.GearKeyFor001("weapon"), "Apply under Default closes while preserving equipped selection");
            hero.SetEquipmentDefaultAppearance001(false);

            // Model and class limitations are rendered from actual owned state.
            hero.SelectEquipmentAppearance001("weapon", screen.GearKeyFor001("weapon"));
            hero.SelectEquipmentAppearance001("chest", screen.GearKeyFor001("chest"));
            menus.OpenGearLook001("weapon");
            yield return Frames(5);
            GearAppearanceVisible001(screen, screen.WeaponDefaultFor001, "touch-scroll weapon default action");
            // The mouse scroll control is read here and compared with a fresh read after the
            // rejection alert.
            var compatibilityScroll = InputSystem.GetDevice<Mouse>().scroll;
            yield return GearAppearanceTouch001(touchScreen, screen.WeaponDefaultFor001, 47);
            // Named failure scopes are opened around each expected rejection; the log variants
            // pass true, and the final scope name marks completion.
            Game.ExpectFailureScope001("incompatible chest rejection");
            Check(screen.SelectedSlot001 == "" && screen.LastSelected001 == screen.GearKeyFor001("weapon") && screen.LastError001.Contains("curved longcoat"), "Actual weapon popup reports existing incompatible chest record");
            Game.ExpectFailureScope001("incompatible chest rejection log", true);
            Check(Prefs.last_failure_message.Contains("GEAR_APPEARANCE_REJECTED ") &&
                Prefs.last_failure_message.Contains(screen.LastError001), "Incompatible popup receipt reaches production failure source and review log");
            Check(screen.WeaponApplyFor001.interactable && !screen.WeaponApplyFor001.GetComponent<EventTrigger>().enabled, "Incompatible popup preserves actual Default fallback");
            foreach (Text text in screen.GetComponentsInChildren<Text>()) Check(text.preferredHeight <= text.rectTransform.rect.height + 1f, "Incompatible message has readable height " + text.name);
            Check(InputSystem.GetDevice<Mouse>().scroll == compatibilityScroll, "Incompatible Restore alert consumes no touch-scroll frame");
            // The rejection dialog is found by its exact expected button text, passed through
            // ToWire010 with the register tag.
            DialogScreen010 rejectionDialog = FindDialogWithButtonText010(DialogScreen010.ToWire010("register", "GEAR_APPEARANCE_REJECTED weapon:s_g1:90deg_svg_cartoon_laser_rifle:avenging_angel_heavy_soul_blade original_factory"));
            Check(rejectionDialog != null, "Incompatible Restore uses rendered modal dialog");
            Game.ExpectFailureScope001("incompatible chest rejection dialog");
            if (rejectionDialog != null)
            {
                Check(rejectionDialog.MessageTextForReview010().text.Contains("Equipped states and requests unchanged."), "Incompatible dialog states restore with explicit evidence and unchanged equipped state");
                Check(rejectionDialog.ButtonTextsForReview010().Count == 1, "Restore leaves a fail-closed recovery action");
                // The single recovery button is invoked directly to dismiss the dialog before the
                // popup reopens.
                rejectionDialog.GetButtonsForReview010()[0].onClick.Invoke();
            }
            menus.OpenGearLook001("weapon");
            yield return Frames(5);
            // The plan is captured before the rejected Apply so the later check can compare
            // status, props and Restircting.
            AppearanceSlot001 stillBefore = hero.EquipmentAppearancePlan001()["weapon"];
            Game.ExpectFailureScope001("incompatible chest rejection touch");
            yield return GearAppearanceTouch001(touchScreen, screen.WeaponApplyFor001, 48);
            Check(screen.SelectedSlot001 == "" && screen.LastSelected001 == screen.GearKeyFor001("weapon") && screen.LastError001.Contains("curved longcoat"), "Actual Apply reports the incompatible Angela longcoat");
            Game.ExpectFailureScope001("incompatible chest rejection touch log", true);
            Check(Prefs.last_failure_message.Contains("GEAR_APPEARANCE_REJECTED ") &&
                Prefs.last_failure_message.Contains(screen.LastError001), "Incompatible applied popup receipt reaches production failure source and review log");
            AppearanceSlot001 stillAfter = hero.EquipmentAppearancePlan001()["weapon"];
            // After the rejection, the weapon request must be kept while the plan stays on factory
            // fallback, is not apply-ready, and has its replacement skeleton and outline disabled.
            Check(stillAfter.DesiredKey == screen.GearKeyFor001("weapon") && stillAfter.FactoryFallback && !stillAfter.ApplyReady && stillAfter.Status == stillBefore.Status && Json.Write(stillAfter.Props) == Json.Write(stillBefore.Props) && Json.Write(stillAfter.Restircting) == Json.Write(stillBefore.Restircting) && !stillAfter.ReplacementSkeleton.enabled && !stillAfter.ReplacementOutline.enabled, "Actual shared chest state rejects whole-identity Apply without rig/pose/framework drift");
            GearAppearanceChannelReceipts004("shared chest fallback", hero.kind);
            yield return GearAppearanceChannelRenderEvidence004();
            DialogScreen010 applyRejectionDialog = FindDialogWithButtonText010(DialogScreen010.ToWire010("register", "GEAR_APPEARANCE_REJECTED weapon:s_g1:90deg_svg_cartoon_laser_rifle:avenging_angel_heavy_soul_blade shared_rig:chest skeleton_source_locked:chest original_factory"));
            Check(applyRejectionDialog != null && applyRejectionDialog.MessageTextForReview010().text.Contains("shared_rig:chest"), "Shared-slot chest rejection uses rendered modal dialog with machine cause");
            GearAppearanceGeometry001(screen, "portrait modal-backed appearance");
            Geometry015_013();
            if (applyRejectionDialog != null) applyRejectionDialog.GetButtonsForReview010()[0].onClick.Invoke();
            Game.ExpectFailureScope001("incompatible chest rejection complete");

            // Replace the incompatible chest with a compatible earned design.
            menus.OpenGearLook001("chest");
            yield return Frames(5);
            // The chest row's Play button is found by key, so the tap hits that exact design.
            yield return GearAppearanceTouch001(touchScreen, screen.FindRow001(screen.GearKeyFor001("chest")).Play, 46);
            Check(screen.SelectedSlot001 == "chest" && screen.LastSelected001 == screen.GearKeyFor001("chest"), "Actual compatible chest Play selects its real formal rig");
            yield return GearAppearanceTouch001(touchScreen, screen.ChestApplyFor001, 54);
            Check(screen.SelectedSlot001 == "" && screen.LastError001 == "" && screen.LastSelected001 == screen.GearKeyFor001("chest"), "Actual compatible Apply closes narrow popup cleanly");
            AppearanceSlot001 chestState = hero.EquipmentAppearancePlan001()["chest"];
            Check(chestState.DesiredKey == screen.GearKeyFor001("chest") && chestState.Status == "formal_rig_applied", "Actual compatible chest is applied through production state");
            // The chest key's compatibility record decides which one of the three restricted-set
            // checks runs; when none matches, no extra check runs.
            var chestCost = EquipmentAppearance001.Compatibility(screen.GearKeyFor001("chest"));
            if (multiSelectRestrictedSet001(chestCost))
                Check(chestState.Restircting.ContainsKey("head_variant") && ((Dict)chestState.Restircting["head_variant"])["mode"].ToString() == "extra_head", "Compatible multi-select set preserves whole restrictive head evidence");
            else if (scarfWrongHeadRestrictedSet001(chestCost))
            {
                Check(scarfWrongHeadRendered001(chestState), "Actual compatible scarf still renders omitted declared wrong-head rig");
                yield return ScarfWrongHeadScreenEvidence001(hero, menus, screen, "playable registration applied", screen.GearKeyFor001("chest"), null);
            }
            else if (cc009RestrictedChestVariant001(chestCost))
            {
                Check(chestOwnRestrictionRendered001(chestState), "CC-009 compatible chest renders own required safe-view variant");
                yield return ChestOwnVariantScreenEvidence009(hero, "applied", chestState);
            }
            GearAppearanceChannelReceipts004("current compatible chest", hero.kind);
            yield return GearAppearanceChannelRenderEvidence004();

            // State restore/save/reload must retain the exact full compatible
            // record alongside the initially earned default design.
            hero.RestoreEquipmentAppearanceDefaults001(hero.kind);
            yield return Frames(1);
            Check(hero.SelectEquipmentAppearance001("weapon", screen.GearKeyFor001("weapon")), "Restore-action state: equipped weapon uses earned Look");
            Check(hero.SelectEquipmentAppearance001("chest", screen.GearKeyFor001("chest")), "Restore-action state: equipped chest uses earned Look");
            Check(hero.SetEquipmentDefaultAppearance001(true), "Default-equipment mode stores above both Looks");
            Check(hero.EquipmentAppearancePlan001().Values.All(state => state.FactoryFallback), "Default-equipment renders actual factory fallback");
            // The wardrobe JSON is captured before Play and reload; after clearing and reloading
            // from disk it must match exactly.
            string expectedWardrobe = Json.Write(Prefs.gearAppearance);
            hero.Play();
            yield return Frames(5);
            GearAppearanceChannelReceipts004("same-life play after settings", hero.kind);
            GearAppearanceHeadOverlay001(hero, "same-life play after settings");
            Prefs.gearAppearance = new Dict();
            Prefs.Load();
            hero.Restore(J.Obj(Prefs.loadouts, hero.kind));
            yield return Frames(8);
            Check(Json.Write(Prefs.gearAppearance) == expectedWardrobe && hero.EquipmentAppearanceDefault001, "Save/reload preserves earned wardrobe, selected Looks and default-equipment state");
            GearAppearanceChannelReceipts004("loaded play after restart", hero.kind);
            GearAppearanceHeadOverlay001(hero, "loaded play after restart");

            // Apply mixed Looks to the actual linked companion state. The visual
            // tint/flash/dash receipts below require a reconstructed secondary
            // actor and tactical cell, not merely a rejected save mutation.
            NewGame("lyra");
            yield return Frames(3);
            menus.PendingContinue();
            yield return Frames(4);
            hero.Position = world.NearestWalkable(Vector2.zero);
            hero.gameplayPosition0122 = hero.Position;
            // The lyra dual_pistols item's elementsEase value bounds the expected flash below; a
            // value of 0 skips the flash condition.
            float easeWeapon = ItemCatalog.Make("dual_pistols", 3, false, "lyra", 30, 30).Val("elementsEase");
            tactical.CenterOn(hero.Position);
            // The cell is selected relative to the tactical origin before the Look popup opens,
            // and selected again after the apply.
            tactical.SelectCell((target_cell - tactical.OriginCell) as Vector2Int?);
            // The companion's start position is kept to prove the attack does not move it off its
            // follow anchor.
            Vector2 companionStart = companion.Position;
            menus.OpenGearLook001("weapon");
            yield return Frames(5);
            yield return GearAppearanceTouch001(touchScreen, screen.WeaponApplyFor001, 62);
            Check(screen.LastSelected001 == screen.GearKeyFor001("weapon") && hero.EquipmentAppearancePlan001()["weapon"].DesiredKey == screen.GearKeyFor001("weapon"), "Companion weapon Look applies through the actual popup");
            yield return Frames(1);
            tactical.CenterOn(hero.gameplayPosition0122);
            Check(tactical.SelectCell(target_cell), "Tactical target is selected before companion fire");
            Check(companion.tintType == 1 && companion.character.CompanionUsesMoonlitHue001() && companion.character.ThreeStateModel001().TintType == 1, "Companion gunner tint uses its actual model");
            Check(companion.Position == companionStart, "Companion remains in its real follow anchor during the attack");
            // The popup key is normalised before comparison, because the companion reports its
            // replacement key in normalised form.
            string companionKey = EquipmentAppearance001.NormalizeKey(screen.GearKeyFor001("weapon"));
            Check(companion.character.CompanionGearReplacementKey001() == companionKey && companion.character.CompanionGearReplacementReady001() && !companion.character.CompanionGearFactoryFallback001(), "Companion actor realized the actor-owned compatible weapon only");
            // The pool list is captured before the attack so the sync list can be compared as the
            // old entries plus the new ones.
            List<int> packedBefore = VfxPool.packed;
            companion.BasicAttack();
            Check((easeWeapon == 0f || (companion.character.BasicFlash > 0f && companion.character.BasicFlash <= easeWeapon)) && companion.dashT > 0f, "Companion firing flash/dash state is entered");
            // Keys are filtered by their low 16 bits; for example 65551 (65536 + 15) passes, while
            // 65552 does not.
            List<int> attackVfxKeys = VfxPool.packedSync011.Where(key => (key & 65535) == 15).ToList();
            // Exactly one matching key may appear, and the sync list must equal the pre-attack
            // entries followed by that key.
            Check(attackVfxKeys.Count == 1 && VfxPool.packedSync011.SequenceEqual(packedBefore.Concat(attackVfxKeys)), "Companion attack requested exactly one attack-only role-staged projectile");
        }

        /// <summary>
        /// Checks body, outline and shadow bindings in the hero's native gear snapshot. Each must
        /// be a non-empty object whose resolved_main equals the expected source. When replaced is
        /// true, that source is the gear surface's entity id, which is empty and so fails when the
        /// surface is missing; otherwise it is the binding's own sprite_texture.
        /// </summary>
        void GearChannelBindings004(bool replaced, string context)
        {
            Dict snapshot = hero.NativeGearSnapshot004();
            string source = hero.NativeGearSurface004 ? hero.NativeGearSurface004.GetEntityId().ToString() : "";
            foreach (string key in new[] { "body_binding", "outline_binding", "shadow_binding" })
            {
                Dict binding = J.Obj(J.Get(snapshot, key));
                Check(binding.Count > 0, context + " actual " + key + " exists");
                string expected = replaced ? source : J.S(binding, "sprite_texture");
                Check(expected.Length > 0 && J.S(binding, "resolved_main") == expected, context + " actual " + key + " uses " + (replaced ? "same wholefigure surface" : "fresh original source"));
            }
        }
    }
}
