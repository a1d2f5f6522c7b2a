/*
 * Exercises the skill screen's REFUND ALL prompt and the U learn key through simulated pointer,
 * Submit, keyboard and gamepad input. It then runs a capture pass over every class and several
 * window sizes, buying Core ranks through the detail UI and taking screenshots. CoreSkillCapture
 * calls CoreUiRefundLearnKey2147 once per class, after the hero has been set to level 30 with a
 * reset tree. The refund coroutine saves hero, screen, browser and preference state before it
 * starts and puts all of it back in nested finally blocks. The capture pass finishes by quitting
 * with exit code 1 when any check has failed.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using UnityEngine;
using UnityEngine.UI;
using UnityEngine.SceneManagement;
using UnityEngine.Rendering;
using UnityEngine.InputSystem;
using UnityEngine.InputSystem.Controls;
using UnityEngine.InputSystem.LowLevel;
using UnityEngine.EventSystems;
using UnityEngine.InputSystem.UI;
using Random  = UnityEngine.Random;
using Object  = UnityEngine.Object;
using Debug   = UnityEngine.Debug;
using Delegate = System.MulticastDelegate;

namespace SeltaVik {
    public partial class Game : MonoBehaviour {
        /// <summary>
        /// Runs once per window size. It builds a level-5 tree, spends three points, and then
        /// checks that each way of cancelling the refund prompt leaves the tree exactly as it was.
        /// After that it confirms the refund and checks the saved loadout. It then switches to a
        /// level-2 tree to test the U key on the tree, in respec, and when U is bound to a menu
        /// action. Everything captured before the try is restored in finally.
        /// </summary>
        IEnumerator CoreUiRefundLearnKey2147(string kind) {
            SkillTree originalTree = hero.tree;
            var original = originalTree.Snapshot();
            int originalLevel = hero.level;
            Vector2Int originalSize = new Vector2Int(Screen.width, Screen.height);
            // The private static flag is read through reflection so that the finally block can
            // hand the exact original value back to SetBrowserMobile.
            FieldInfo mobileField = typeof(Controls).GetField("browserMobile",
                BindingFlags.Static | BindingFlags.NonPublic);
            bool originalMobile = (bool)mobileField.GetValue(null);
            bool originalPortrait = Controls.BrowserPortrait;
            bool originalAuthority = Controls.BrowserOrientationAuthoritative;
            int originalTouch = Prefs.touchControls;
            // This keeps a reference to the current bindings dictionary. The test only ever
            // assigns new dictionaries, so assigning this reference back in finally restores the
            // player's bindings.
            var bindings = Prefs.pcBindings;
            bool savedScheme = Prefs.clickToMove;
            // A virtual keyboard that CoreUiKey2147 presses and releases. It is removed in finally
            // only if it is still added.
            Keyboard keyboard = InputSystem.AddDevice<Keyboard>();
            PadIsolation2176 pads2176 = new PadIsolation2176();
            try {
                // The matching CoreUiRestorePads2176 call sits in the innermost finally, so pads
                // are restored even if another restore step throws.
                CoreUiIsolatePads2176(pads2176);
                // Every size starts with an empty binding table, so a U-key check cannot be
                // affected by a leftover binding.
                Prefs.pcBindings = new Dictionary<string, object>();
                Prefs.clickToMove = false;
                foreach (Vector2Int size in new[] { new Vector2Int(1600, 1000), new Vector2Int(844, 390),
                                                     new Vector2Int(640, 360) }) {
                    // Widths below 1000 count as mobile. 1600x1000 gives touchControls 2 and a
                    // desktop browser. 844x390 and 640x360 give touchControls 1 and a mobile
                    // browser.
                    Prefs.touchControls = size.x < 1000 ? 1 : 2;
                    Controls.SetBrowserMobile(size.x < 1000);
                    Controls.SetBrowserOrientation("landscape", false);
                    Screen.SetResolution(size.x, size.y, false);
                    // Eight frames pass so the new resolution is applied before the touch HUD
                    // recomputes its layout.
                    yield return Frames(8);
                    TouchHud.Instance.RefreshLayout();
                    string context = kind + " refund/learn-key2147 " + size;
                    CoreUiKeyboardOwner2176(keyboard, context + " size start");
                    hero.level = 5;
                    hero.tree = new SkillTree(kind) { level = 5 };
                    hero.RecalculateEquipment();
                    ShowSkills();
                    yield return Frames(4);

                    // With nothing spent, entering respec must show a disabled REFUND ALL in the
                    // slot where HUD LAYOUT normally sits. Toggling Respec again must bring HUD
                    // LAYOUT back.
                    yield return CoreUiPointer2020(CoreUiButton("Respec"),
                        context + " respec with nothing spent");
                    Button noPoints = CoreUiButton("RefundAll");
                    Check(noPoints != null && !noPoints.IsInteractable()
                            && CoreUiButton("HudLayout") == null,
                        context + " zero-spent REFUND ALL is disabled in the HUD LAYOUT slot");
                    CoreUiFit2147(noPoints, context + " REFUND ALL");
                    yield return CoreUiPointer2020(CoreUiButton("Respec"),
                        context + " leave zero-spent respec");
                    Check(CoreUiButton("HudLayout") != null
                            && CoreUiButton("RefundAll") == null,
                        context + " HUD LAYOUT returns outside respec");

                    // Two ranks of node (0,0) plus one Core upgrade make three points. Because of
                    // the && chain, a failed Buy skips the remaining purchases.
                    Check(hero.tree.Buy(0, 0) && hero.tree.Buy(0, 0)
                            && hero.tree.UpgradeCore(0),
                        context + " fixture spends three points");
                    // The selected Core is 1 only when the class has more than one Core and level
                    // 5 reaches SustainedLevels[1]. Otherwise it is 0. The refund must leave this
                    // choice unchanged.
                    int core = SkillTree.CoreCount(kind) > 1
                        && hero.level >= SkillTree.SustainedLevels[1] ? 1 : 0;
                    hero.tree.sustained = core;
                    // Assigning Core to the Skill1 slot makes the HUD order differ from the
                    // default. The JSON snapshot taken next is compared after the refund.
                    Check(hero.tree.AssignHudAction(Act.Core, Act.Skill1),
                        context + " non-default HUD order");
                    string hudBefore = Json.Write(SkillHudLayout.Snapshot(hero.tree.HudOrder));
                    // This is the budget the refund must return. For example, if EarnedLevel is 5,
                    // earned is 4, and after three spends Points() must be 1.
                    int earned = hero.tree.EarnedLevel - 1;
                    // The tree was changed directly rather than through the UI, so the screen is
                    // told to redraw before its buttons are read.
                    CoreUiInvoke(skillScreen, "Changed");
                    yield return Frames(2);
                    Check(hero.tree.Spent() == 3 && hero.tree.Points() == earned - 3,
                        context + " three of " + earned + " points spent");
                    yield return CoreUiPointer2020(CoreUiButton("Respec"), context + " respec");
                    Button refund = CoreUiButton("RefundAll");
                    Check(refund != null && refund.IsInteractable(),
                        context + " REFUND ALL enabled when points are spent");
                    // This serialized tree is the exact baseline. Every cancel path below must
                    // leave it byte-for-byte equal.
                    string before = Json.Write(hero.tree.Snapshot());
                    yield return CoreUiPointer2020(refund, context + " open refund");
                    CoreUiRefundPromptFit2147(context);
                    yield return Shot("skill_refund_all_prompt_" + kind + "_" + size.x + "x"
                        + size.y, true, false);

                    // U is pressed while the refund prompt is open. HandleControllerInput must
                    // report the key as handled, the prompt must stay open and the tree must stay
                    // the same. Passing null releases the key.
                    CoreUiKey2147(keyboard, Key.U);
                    bool learnNoop = skillScreen.HandleControllerInput();
                    CoreUiKey2147(keyboard, null);
                    Check(learnNoop && CoreUiRefundPrompt2147() != null
                            && Json.Write(hero.tree.Snapshot()) == before,
                        context + " U during the refund prompt changes nothing");
                    // The prompt is cancelled by pointer here, then reopened and cancelled by
                    // Submit, Escape and gamepad B. Each path must keep respec mode and the tree.
                    yield return CoreUiPointer2020(CoreUiButton("RefundAllCancel"),
                        context + " cancel refund");
                    Check(CoreUiRefundPrompt2147() == null
                            && Json.Write(hero.tree.Snapshot()) == before
                            && CoreUiButton("RefundAll") != null,
                        context + " pointer Cancel keeps the exact tree and respec");
                    yield return CoreUiPointer2020(CoreUiButton("RefundAll"),
                        context + " reopen refund");
                    yield return CoreUiSubmit2020(CoreUiButton("RefundAllCancel"),
                        context + " Submit cancel refund");
                    Check(CoreUiRefundPrompt2147() == null
                            && Json.Write(hero.tree.Snapshot()) == before,
                        context + " Submit Cancel keeps the exact tree");

                    yield return CoreUiPointer2020(CoreUiButton("RefundAll"), context + " refund for Escape");
                    // Escape must close only the prompt. mode stays Skills, so the skill screen
                    // itself is not closed.
                    CoreUiKey2147(keyboard, Key.Escape);
                    bool escaped = skillScreen.HandleControllerInput();
                    CoreUiKey2147(keyboard, null);
                    Check(escaped && CoreUiRefundPrompt2147() == null
                            && CoreUiButton("RefundAll") != null
                            && mode == GameMode.Skills
                            && Json.Write(hero.tree.Snapshot()) == before,
                        context + " Escape cancels only the refund prompt");

                    yield return CoreUiPointer2020(CoreUiButton("RefundAll"), context + " refund for B");
                    // A temporary pad presses B. The check confirms that Controls treats it as the
                    // active physical pad, so the B press does not come from another device.
                    Gamepad pad = InputSystem.AddDevice<Gamepad>();
                    bool padHandled = false;
                    try {
                        PadState(pad, new GamepadState().WithButton(GamepadButton.B, true));
                        Check(Controls.UsingPhysicalPad && ReferenceEquals(Controls.ActivePad, pad),
                            context + " B is routed through the temporary pad only");
                        padHandled = skillScreen.HandleControllerInput();
                        PadState(pad, new GamepadState());
                    } finally {
                        // The pad is removed and Controls ticked even if a check throws, so the
                        // temporary pad cannot stay the active device.
                        InputSystem.RemoveDevice(pad);
                        Controls.Tick();
                    }
                    Check(padHandled && CoreUiRefundPrompt2147() == null
                            && CoreUiButton("RefundAll") != null
                            && mode == GameMode.Skills
                            && Json.Write(hero.tree.Snapshot()) == before,
                        context + " B cancels only the refund prompt");
                    // A keyboard press and release after the pad is gone is followed by the
                    // keyboard-owner check before the pointer steps continue.
                    CoreUiKey2147(keyboard, Key.LeftAlt);
                    CoreUiKey2147(keyboard, null);
                    yield return Frames(2);
                    CoreUiKeyboardOwner2176(keyboard, context + " after temporary B pad");

                    yield return CoreUiPointer2020(CoreUiButton("RefundAll"), context + " refund to confirm");
                    yield return CoreUiPointer2020(CoreUiButton("RefundAllConfirm"),
                        context + " confirm refund all");
                    // Confirming must clear every spent point and return exactly earned. The
                    // selected Core and the HUD order snapshot must survive the refund.
                    Check(CoreUiRefundPrompt2147() == null && hero.tree.Spent() == 0
                            && hero.tree.Points() == earned,
                        context + " confirm refunds exactly the earned budget " + earned);
                    Check(hero.tree.sustained == core
                            && Json.Write(SkillHudLayout.Snapshot(hero.tree.HudOrder)) == hudBefore,
                        context + " selected Core and HUD order stay after refund all");
                    // The label is read only when the Respec button exists. RESPEC text together
                    // with a visible HUD LAYOUT shows the screen has left respec mode.
                    Text respecLabel = CoreUiButton("Respec") != null
                        ? CoreUiButton("Respec").GetComponentInChildren<Text>() : null;
                    Check(CoreUiButton("RefundAll") == null
                            && CoreUiButton("HudLayout") != null
                            && respecLabel != null && respecLabel.text == "RESPEC",
                        context + " confirm returns from respec to spending");
                    CoreUiPointNotice2020(earned, context + " refunded budget notice");
                    // The saved tree is read from the loadout entry for chosen and must match the
                    // live tree. It is then restored into a fresh tree at the same level to check
                    // that the refund reloads.
                    var saved = J.Obj(J.Obj(Prefs.loadouts, chosen), "tree");
                    Check(Json.Write(saved) == Json.Write(hero.tree.Snapshot()),
                        context + " refund saved through the existing loadout path");
                    SkillTree rebuilt = new SkillTree(kind) { level = hero.level };
                    rebuilt.Restore(saved);
                    Check(rebuilt.Points() == earned && rebuilt.Spent() == 0
                            && rebuilt.sustained == core,
                        context + " saved refund reloads with every earned point");
                    // A level-2 tree has exactly one point. That is why Points() is expected to be
                    // 0 after a single U press and 1 in the collision loop.
                    hero.level = 2;
                    hero.tree = new SkillTree(kind) { level = 2 };
                    hero.RecalculateEquipment();
                    CoreUiInvoke(skillScreen, "Changed");
                    yield return Frames(2);
                    // Compact layouts show one branch at a time, so branch 0 is shown before node
                    // (0,0) is looked up.
                    if (skillScreen.CompactBranches) { skillScreen.ShowBranch(0); yield return Frames(2); }
                    Button node = CoreUiNode2020(0, 0);
                    Check(node != null, context + " U target node exists");
                    if (node != null) {
                        CoreUiInvoke(skillScreen, "EnsureVisible", node.transform as RectTransform);
                        yield return Frames(2);
                        yield return CoreUiPointer2020(node, context + " inspect for U");
                        // If inspecting the node opened a detail view, Back returns to the tree
                        // first, so U is tested from the tree with (0,0) as the intended node.
                        Button back = CoreUiButton("DetailBack");
                        if (back != null) yield return CoreUiPointer2020(back, context + " back to tree before U");
                        CoreUiKeyboardOwner2176(keyboard, context + " U point");
                        CoreUiIntendedNode2176(0, 0, context + " U point");
                        CoreUiKey2147(keyboard, Key.U);
                        bool learned = skillScreen.HandleControllerInput();
                        CoreUiKey2147(keyboard, null);
                        Check(learned && hero.tree.Rank(0, 0) == 1 && hero.tree.Points() == 0,
                            context + " U learns the inspected rank once");
                        // Three more frames with the key released must not buy a second rank.
                        yield return Frames(3);
                        Check(hero.tree.Rank(0, 0) == 1 && hero.tree.Points() == 0,
                            context + " released U does not repeat");
                        CoreUiPointNotice2020(0, context + " U spent the last point");
                        // With zero points, a second U press must leave rank 1 and one spent
                        // point.
                        CoreUiKey2147(keyboard, Key.U);
                        skillScreen.HandleControllerInput();
                        CoreUiKey2147(keyboard, null);
                        Check(hero.tree.Rank(0, 0) == 1 && hero.tree.Spent() == 1,
                            context + " U without a point changes nothing");

                        // U is tree-only, not direct respec.
                        yield return CoreUiPointer2020(CoreUiButton("Respec"), context + " respec for U");
                        // Baseline for the respec U checks. In respec, U may only open the unlearn
                        // prompt. A second U must do nothing, and Escape must close just the
                        // prompt.
                        string owned = Json.Write(hero.tree.Snapshot());
                        CoreUiKey2147(keyboard, Key.U);
                        skillScreen.HandleControllerInput();
                        CoreUiKey2147(keyboard, null);
                        Check(CoreUiUnlearnPromptOpen2147()
                                && Json.Write(hero.tree.Snapshot()) == owned,
                            context + " U in respec only asks to unlearn");
                        CoreUiKey2147(keyboard, Key.U);
                        skillScreen.HandleControllerInput();
                        CoreUiKey2147(keyboard, null);
                        Check(CoreUiUnlearnPromptOpen2147()
                                && Json.Write(hero.tree.Snapshot()) == owned,
                            context + " U during the unlearn prompt changes nothing");
                        CoreUiKey2147(keyboard, Key.Escape);
                        skillScreen.HandleControllerInput();
                        CoreUiKey2147(keyboard, null);
                        yield return Frames(1);
                        Check(!CoreUiUnlearnPromptOpen2147()
                                && Json.Write(hero.tree.Snapshot()) == owned
                                && mode == GameMode.Skills,
                            context + " Escape cancels only the unlearn prompt");
                        yield return CoreUiPointer2020(CoreUiButton("Respec"), context + " leave respec after U");

                        // A fresh level-2 tree with one point and node (0,0) in detail sets up the
                        // binding-collision cases.
                        hero.tree = new SkillTree(kind) { level = 2 };
                        hero.RecalculateEquipment();
                        CoreUiInvoke(skillScreen, "Changed");
                        yield return Frames(2);
                        CoreUiInvoke(skillScreen, "ShowNodeDetail", 0, 0);
                        CoreUiKeyboardOwner2176(keyboard, context + " collision U point");
                        CoreUiIntendedNode2176(0, 0, context + " collision U point");
                        // Three actions times primary and alternate gives six cases. Each case
                        // resets the bindings and binds U to one slot. The menu action must
                        // register the press, the skill screen must not consume it, and the tree
                        // must keep rank 0 with 1 point.
                        foreach (Act act in new[] { Act.Inventory, Act.SkillTree, Act.Pause }) {
                            foreach (bool alternate in new[] { false, true }) {
                                string label = act + (alternate ? " alternate" : " primary");
                                Prefs.pcBindings = new Dictionary<string, object>();
                                string reject;
                                Check(PcBindings.TrySet(act, alternate, "Key:U", out reject),
                                    context + " bind U to " + label + ": " + reject);
                                CoreUiKey2147(keyboard, Key.U);
                                bool menuKey = Controls.Pressed(act);
                                bool refundWon = skillScreen.HandleControllerInput();
                                CoreUiKey2147(keyboard, null);
                                Check(menuKey && !refundWon && hero.tree.Rank(0, 0) == 0
                                        && hero.tree.Points() == 1,
                                    context + " U bound to " + label + " keeps the menu key and learns nothing");
                            }
                        }
                        // The last collision binding is cleared so it does not carry into the next
                        // size.
                        Prefs.pcBindings = new Dictionary<string, object>();
                        Log("SKILL_REFUND_LEARNKEY2147 " + context
                            + " synthetic pointer/Submit/keyboard/pad checks completed; inspect failures for outcome");
                        // Resume leaves the skill screen before the next size repeats the whole
                        // sequence.
                        Resume();
                        yield return Frames(2);
                    }
                }
            } finally {
                // Hero and preference state is restored first. Pads are restored in the inner
                // finally so they come back whatever happens here.
                try {
                    Prefs.touchControls = originalTouch;
                    Prefs.pcBindings = bindings;
                    Prefs.clickToMove = savedScheme;
                    if (keyboard.added) InputSystem.RemoveDevice(keyboard);
                    CloseInventory();
                    hero.level = originalLevel;
                    hero.tree = originalTree;
                    // The original tree object is put back and its content reset from the snapshot
                    // taken at the start.
                    hero.tree.Restore(original);
                    hero.RecalculateEquipment();
                    // The refund test wrote test trees into the loadout, so the restored tree is
                    // saved again.
                    SaveLoadout(true);
                    Controls.SetBrowserMobile(originalMobile);
                    Controls.SetBrowserOrientation(originalPortrait ? "portrait" : "landscape",
                        originalAuthority);
                    Screen.SetResolution(originalSize.x, originalSize.y, false);
                    TouchHud.Instance.RefreshLayout();
                    Controls.Tick();
                    // The coroutine ends with mode forced to Pause.
                    mode = GameMode.Pause;
                } finally {
                    CoreUiRestorePads2176(pads2176);
                }
            }
        }

        /// <summary>
        /// For each class, this starts a new game, raises the hero to level 30 with a reset tree,
        /// and runs the skill-point and refund/learn-key coroutines. It then buys every Core to
        /// rank 2 through the detail button, equips a mixed build, and checks and captures the
        /// skill screen at four sizes. It quits with an exit code that reflects whether any check
        /// failed.
        /// </summary>
        IEnumerator CoreSkillCapture() {
            yield return Frames(5);
            Prefs.difficulty = 1;
            Prefs.touchControls = 0;
            foreach (string kind in GameData.Classes.Keys) {
                NewGame(kind); yield return Frames(2);
                menus.PendingContinue();
                yield return Frames(3); KillAll();
                // Level 30 with a reset tree gives a full unspent budget for the Core purchases
                // and node buys below.
                hero.level = 30; hero.RecalculateEquipment(); hero.tree.Reset();
                yield return CoreUiSkillPointActions2020(kind);
                yield return CoreUiRefundLearnKey2147(kind);
                ShowSkills();
                yield return Frames(3);
                // Each Core is upgraded twice through the DetailUpgrade button. With p points
                // before the first click, the checks expect p-1 and then p-2, and Core ranks 1 and
                // 2.
                for (int c = 0; c < SkillTree.CoreCount(kind); c++) {
                    skillScreen.InspectCore(c);
                    CoreUiInvoke(skillScreen, "OpenDetails");
                    int points = hero.tree.Points();
                    CoreUiButton("DetailUpgrade").onClick.Invoke();
                    Check(hero.tree.CoreRank(c) == 1 && hero.tree.Points() == points - 1,
                        kind + " Core UI rank1 " + c);
                    CoreUiButton("DetailUpgrade").onClick.Invoke();
                    Check(hero.tree.CoreRank(c) == 2 && hero.tree.Points() == points - 2,
                        kind + " Core UI rank2 " + c);
                }
                // Real mixed-build equip through the allocation UI.
                hero.tree.Buy(0, 0); hero.tree.Buy(1, 1); hero.tree.Buy(2, 2);
                // Together with the three buys above, this covers nodes in three branches.
                // Equipping from node (0,0) must then fill slots 0, 1 and 3 with branches 0, 1 and
                // 2.
                hero.tree.Buy(2, 0);
                CoreUiInvoke(skillScreen, "ShowNodeDetail", 0, 0);
                // Equipping must not buy a rank. The point count taken here must be unchanged
                // afterwards, and node (0,0) must stay at rank 1.
                int pointsBeforeEquip = hero.tree.Points();
                CoreUiButton("DetailEquip").onClick.Invoke();
                Check(hero.tree.EquippedBranch(0) == 0 && hero.tree.EquippedBranch(1) == 1
                        && hero.tree.EquippedBranch(3) == 2,
                    kind + " mixed tree loadout equips");
                Check(hero.tree.Rank(0, 0) == 1 && hero.tree.Points() == pointsBeforeEquip,
                    kind + " equip does not buy/spend rank");
                Resume();
                // The HUD assignment data checks and Core assignment checks run only for the
                // seltavik class.
                if (kind == "seltavik") { HudDirectAssignmentDataChecks004(); CoreAssignmentChecks(); }
                // One large desktop size, the 1600x1000 desktop size, and the two mobile landscape
                // sizes from the refund test.
                foreach (Vector2Int size in new[] { new Vector2Int(2560, 1250),
                                                     new Vector2Int(1600, 1000),
                                                     new Vector2Int(844, 390),
                                                     new Vector2Int(640, 360) }) {
                    Screen.SetResolution(size.x, size.y, false);
                    yield return Frames(8);
                    ShowSkills();
                    yield return Frames(4); yield return Seconds(.15f);
                    Canvas.ForceUpdateCanvases();
                    // Bounds are checked after forcing a canvas update, so they reflect the new
                    // resolution.
                    CoreUiPanelBounds(skillScreen.SafePanel, kind + " " + size);
                    for (int b = 0; b < 3; b++) {
                        // In compact layout each branch is shown before its Core is inspected. A
                        // branch passes only if some active Text contains CORE RANK 2/2.
                        if (skillScreen.CompactBranches) skillScreen.ShowBranch(b);
                        int c = hero.tree.CoreForBranch(b);
                        skillScreen.InspectCore(c);
                        yield return Seconds(.15f); Canvas.ForceUpdateCanvases();
                        bool max = false;
                        foreach (var txt in skillScreen.GetComponentsInChildren<Text>(true))
                            if (txt.gameObject.activeInHierarchy &&
                                txt.text.Contains("CORE RANK 2/2")) max = true;
                        Check(max, kind + " visible Core max rank " + size + " branch " + b);
                        // Only branch 0 is captured at each size.
                        if (b == 0) yield return Shot("skills_" + kind + "_" + size.x + "x" + size.y, true, false);
                    }
                    if (kind == "paladin") { yield return CoreUiCycloneDetails(size); }
                    // A vertical normalized position of 0 scrolls the tree to its bottom for the
                    // tree_bottom shot.
                    skillScreen.TreeScroll.verticalNormalizedPosition = 0;
                    yield return Frames(2);
                    if (kind == "seltavik") yield return Shot("tree_bottom_" + size.x + "x" + size.y, true, false);
                    skillScreen.InspectCore(0); CoreUiInvoke(skillScreen, "OpenDetails");
                    yield return Frames(2); yield return Seconds(.15f);
                    if (kind == "seltavik") yield return Shot("core_details_" + size.x + "x" + size.y, true, false);
                    // The HUD layout overlay is created under the skill screen's transform and
                    // must become the active overlay before the direct-assignment UI checks run.
                    HudLayoutScreen overlay = HudLayoutScreen.Create(this, skillScreen.transform);
                    yield return Frames(3); yield return Seconds(.15f);
                    Check(HudLayoutScreen.Active == overlay, "HUD layout opens above skills " + size);
                    yield return HudDirectAssignmentUiChecks004(overlay, size);
                    if (kind == "seltavik") yield return Shot("hud_layout_" + size.x + "x" + size.y, true, false);
                    // The overlay is closed through its private Close method before Resume, and
                    // the Cyclone HUD checks run only for paladin.
                    CoreUiInvoke(overlay, "Close"); Resume(); yield return Frames(2);
                    if (kind == "paladin") yield return CoreUiCycloneHud(size);
                }
                Log("CORE_UI " + kind + " all Cores purchased, free mixed-style equip, desktop and two mobile landscape sizes checked");
            }
            // The pass/fail line is logged and the log disposed before Application.Quit, which
            // exits with 1 when failures is non-zero.
            Log(failures == 0 ? "CORE_SKILL_CAPTURE_PASS" : "CORE_SKILL_CAPTURE_FAIL (" + failures + ")");
            log?.Dispose();
            Application.Quit(failures != 0 ? 1 : 0);
        }
    }
}
