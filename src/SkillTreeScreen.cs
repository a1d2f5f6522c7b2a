/*
 * Builds and runs a modal skill-tree screen under a canvas. Create builds a frame sized to the
 * safe area, and Rebuild then fills the tree's scroll content with a core card, a core upgrade
 * button and seven skill rows for each visible branch. Every layout change (a resize, a branch
 * switch, the respec toggle) runs in the same order: save the tree scroll offset and focused id,
 * call BuildFrame to replace the whole panel, then call Rebuild(false) to recreate the nodes and
 * restore scroll and selection. Clicks, controller presses and the detail pane's buttons all lead
 * to the same learn, equip and unlearn methods, which are keyed by the string ids "node:b:r",
 * "core:i" and "up:i". Every successful change recalculates equipment, saves the loadout and
 * rebuilds. The unlearn and refund-all confirmations share one prompt slot on the root.
 */
using System;
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.UI;

namespace SeltaVik
{
    // Responsive skill-tree frame. The three columns scale to the Canvas
    // safe area. Wide screens show the tree and details side by side;
    // portrait and constrained windows use three tabs plus a details drawer.
    public partial class SkillTreeScreen : MonoBehaviour
    {
        /// <summary>
        /// Set once in Create. Most methods read game for the mode check, sounds and saving the
        /// loadout.
        /// </summary>
        private Game game;
        /// <summary>
        /// Source of the tree, level, stats and core data read on every rebuild.
        /// </summary>
        private Hero hero;
        /// <summary>
        /// root is the full-canvas object made in Create and outlives rebuilds. safe and everything
        /// under it, including panel, columns and detailPane, are destroyed and recreated by each
        /// BuildFrame, so these references are only good until the next BuildFrame.
        /// </summary>
        private RectTransform root, safe, panel, columns, detailPane;
        private ScrollRect treeScroll;
        private ScrollRect detailScroll;
        private Text points, detailTitle, detailBody, detailState;
        /// <summary>
        /// firstButton is the button Rebuild selects after recreating the nodes. It is also the
        /// fallback target when a prompt or the drawer closes.
        /// </summary>
        private Button firstButton, detailUpgrade, detailEquip, detailBack, detailsButton;
        /// <summary>
        /// Every object Rebuild creates directly inside columns, so the next Rebuild can destroy
        /// them. Icons and labels are parented to the node buttons and go away with them.
        /// </summary>
        private readonly List<GameObject> built = new List<GameObject>();
        /// <summary>
        /// Maps each registered button object to its focus id. CaptureFocus reads it to remember
        /// which entry was selected before a rebuild.
        /// </summary>
        private readonly Dictionary<GameObject, string> ids = new Dictionary<GameObject, string>();
        /// <summary>
        /// Maps the same button objects to the action the gamepad's north button runs on them.
        /// Clicks use the buttons' own callbacks instead.
        /// </summary>
        private readonly Dictionary<GameObject, Action> learn = new Dictionary<GameObject, Action>();
        /// <summary>
        /// Id of the entry to reselect after the next rebuild. Register compares it with each new
        /// button's id.
        /// </summary>
        private string focus;
        /// <summary>
        /// Id of the entry shown in the detail pane. RefreshDetail redraws it after every rebuild
        /// so ranks and costs stay current.
        /// </summary>
        private string detailId;
        /// <summary>
        /// Index of the core shown in the details, or -1 when a skill node or the default text is
        /// shown. LearnDetailed and EquipDetailed check this field before they parse detailId.
        /// </summary>
        private int detailCore = -1;
        /// <summary>
        /// Branch 0..2 shown in the tabbed layout. It also decides which tab gets the highlighted
        /// color and which treePositions slot is used.
        /// </summary>
        private int activeBranch;
        /// <summary>
        /// Width of one branch column, computed in BuildFrame and used for every node and label
        /// that Rebuild places.
        /// </summary>
        private float columnWidth;
        /// <summary>
        /// BuildFrame computes this for the side-by-side layout, and BuildDetails then overwrites
        /// it with the pane's actual width. ShowDetail wraps its text to it.
        /// </summary>
        private float detailWidth;
        /// <summary>
        /// Multiplier set in BuildFrame that S and Font apply to every size. It is at least 1.
        /// </summary>
        private float unit = 1f;
        /// <summary>
        /// True when one branch is shown behind tabs. It is recomputed on every BuildFrame.
        /// </summary>
        private bool tabbed;
        /// <summary>
        /// True when the details live in a drawer that replaces the tree view, instead of a pane
        /// beside it.
        /// </summary>
        private bool drawer;
        /// <summary>
        /// Whether the drawer is showing. Update reopens it after a resize, and ChangeBranch clears
        /// it.
        /// </summary>
        private bool detailsOpen;
        /// <summary>
        /// Raised only while Rebuild selects firstButton on non-pad input. The Select trigger that
        /// this fires then leaves the restored scroll offset alone instead of jumping to the node.
        /// </summary>
        private bool restoringTreePosition;
        // Respec mode: selecting a learned skill or core offers unlearning it
        // (its dependents included) and refunding its skill points.
        private bool respecMode;
        /// <summary>
        /// Saved vertical scroll offsets: slots 0..2 hold one per tab in the tabbed layout, and
        /// slot 3 holds the wide layout that shows all branches.
        /// </summary>
        private float[] treePositions = new float[4];
        /// <summary>
        /// Root of the open confirmation modal, or null when none is open. The unlearn and
        /// refund-all prompts both use this slot, so only one can exist.
        /// </summary>
        private RectTransform unlearnPrompt;
        /// <summary>
        /// The open modal's cancel button. EnsureUnlearnFocus pulls the selection back to it.
        /// </summary>
        private Button unlearnCancel;
        /// <summary>
        /// Selection to restore in CloseUnlearnPrompt if that object is still active and
        /// interactable.
        /// </summary>
        private GameObject unlearnReturnFocus;
        /// <summary>
        /// Indexed by row in Node, so it needs an entry for each of the seven rows that Rebuild's
        /// loop draws.
        /// </summary>
        private static readonly string[] RowLabels = { "SKILL I", "SKILL II", "SKILL IV", "ULTIMATE", "PASSIVE", "KEYSTONE", "MASTERY" };
        /// <summary>
        /// Root size and safe area recorded by BuildFrame. Update compares them each frame to
        /// detect a resize or rotation.
        /// </summary>
        private Vector2 lastSize;
        private Rect lastSafeArea;

        // The campaign echo entry sits in the tree's title row.
        private void BuildEchoEntry001(float width)
        {
            // The button sits at the right of the title row: x = width - 174·unit with a width of
            // 156·unit leaves an 18·unit margin. The echo screen opens only while the game is in
            // skill mode and not blocked. Its close callback rebuilds only if this component still
            // exists, which is what Unity's `this != null` check on a destroyed object tests.
            At(UI.Button(panel, "INFERNO ECHO", () =>
            {
                if (game != null && game.mode == GameMode.Skills && !Controls.MobileLandscapeBlocked)
                    CampaignEchoScreen001.Create(game, root, () =>
                    {
                        if (this != null && game != null && game.mode == GameMode.Skills) Rebuild(true);
                    });
            }, Font(16f), "InfernoEcho001").transform as RectTransform, width - S(174f), S(12f), S(156f), S(44f));
        }

        /// <summary>
        /// Applies the hero's theme only when PremiumUi001 is enabled. It runs at the end of both
        /// BuildFrame and Rebuild, because each creates new objects under panel.
        /// </summary>
        private void StylePremium001()
        {
            if (!PremiumUi001.Enabled || panel == null) return;
            // The theme is chosen from hero.kind, the same key used for node and prompt styling
            // elsewhere in this class.
            HeroUiTheme001 theme = HeroUiTheme001.For(hero.kind);
            PremiumUi001.ApplyTree(panel, theme);
            PremiumUi001.ScrollAffordance(treeScroll, theme);
            PremiumUi001.ScrollAffordance(detailScroll, theme);
            if (detailTitle != null) detailTitle.color = theme.Paper;
            if (detailBody != null) detailBody.color = theme.Paper;
            if (points != null) points.color = theme.Accent;
        }

        /// <summary>
        /// BuildFrame must run before Rebuild, because Rebuild writes into the points label and the
        /// columns content that BuildFrame creates.
        /// </summary>
        public static SkillTreeScreen Create(Game g, Transform canvas)
        {
            var rt = UI.Rect(canvas, "SkillTree");
            UI.Fill(rt);
            var screen = rt.gameObject.AddComponent<SkillTreeScreen>();
            screen.game = g;
            screen.hero = g.hero;
            screen.root = rt;
            screen.BuildFrame();
            screen.Rebuild();
            return screen;
        }

        /// <summary>
        /// Branch labels, points text and core meta text are tinted from this hero color.
        /// </summary>
        private Color Accent { get { return hero.stats.accent; } }
        /// <summary>
        /// Internal accessors expose the layout state, as in the lines below.
        /// </summary>
        internal bool CompactBranches { get { return tabbed; } }
        internal int VisibleBranch { get { return activeBranch; } }
        internal RectTransform SafePanel { get { return panel; } }
        internal ScrollRect TreeScroll { get { return treeScroll; } }
        /// <summary>
        /// Goes through the full ChangeBranch path, so the frame is rebuilt and the new branch's
        /// core is focused.
        /// </summary>
        internal void ShowBranch(int branch) { ChangeBranch(branch); }
        /// <summary>
        /// Indices outside 0..CoreCount-1 are ignored instead of being shown.
        /// </summary>
        internal void InspectCore(int index) { if (index >= 0 && index < SkillTree.CoreCount(hero.kind)) ShowCoreDetail(index); }
        /// <summary>
        /// Font rounds the scaled size: with unit 1.5, Font(15) = 22.5, which rounds to 22. S keeps
        /// fractions, so S(18) = 27.
        /// </summary>
        private int Font(float size) { return Mathf.RoundToInt(size * unit); }
        private float S(float size) { return size * unit; }

        /// <summary>
        /// Every caller passes top-down coordinates. At negates y and passes (0, 1) as both anchor
        /// and pivot, so a positive y means distance below the parent's top edge.
        /// </summary>
        private static RectTransform At(RectTransform rt, float x, float y, float width, float height)
        {
            return UI.Place(rt, new Vector2(0f, 1f), new Vector2(x, -y), new Vector2(width, height), new Vector2(0f, 1f));
        }

        /// <summary>
        /// size is in unscaled points and goes through Font, so callers pass design sizes such as
        /// 18 or 22.
        /// </summary>
        private Text Label(Transform parent, string text, float x, float y, float width, float height, int size, Color color, string name, bool heading = false)
        {
            var item = UI.Text(parent, text, Font(size), color, TextAnchor.UpperLeft, heading, name);
            At(item.rectTransform, x, y, width, height);
            return item;
        }

        /// <summary>
        /// Builds a clipped viewport (RectMask2D) with a transparent full-size image and a content
        /// rect that stretches across the top with zero height. Callers must set the content's
        /// sizeDelta.y, as Rebuild, ShowDetail and the prompts do, or there is nothing to scroll.
        /// Scrolling is vertical only and clamped, and the wheel step scales with unit.
        /// </summary>
        private ScrollRect Scroll(Transform parent, string name, float x, float y, float width, float height, out RectTransform content)
        {
            var view = At(UI.Rect(parent, name), x, y, width, height);
            view.gameObject.AddComponent<RectMask2D>();
            UI.Fill(UI.Image(view, Art.Square, Color.clear, "ScrollHit", true).rectTransform);
            content = UI.Rect(view, "Content");
            content.anchorMin = new Vector2(0f, 1f);
            content.anchorMax = new Vector2(1f, 1f);
            content.pivot = new Vector2(0f, 1f);
            content.anchoredPosition = Vector2.zero;
            content.sizeDelta = Vector2.zero;
            var scroll = view.gameObject.AddComponent<ScrollRect>();
            scroll.viewport = view;
            scroll.content = content;
            scroll.horizontal = false;
            scroll.vertical = true;
            scroll.movementType = ScrollRect.MovementType.Clamped;
            scroll.scrollSensitivity = S(36f);
            return scroll;
        }

        /// <summary>
        /// Replaces the whole panel: it measures the safe area, chooses the tabbed and drawer
        /// layout, builds the title, tabs, tree view, detail pane, navigation row and hint, and
        /// shows the default detail text. Node content is left to Rebuild.
        /// </summary>
        private void BuildFrame()
        {
            // Deactivating first hides the old frame at once, because Destroy only takes effect at
            // the end of the frame.
            if (safe != null)
            {
                safe.gameObject.SetActive(false);
                Destroy(safe.gameObject);
            }
            // A prompt open across the rebuild would keep references into the old panel, so it is
            // closed before anything is replaced.
            CloseUnlearnPrompt();
            lastSize = root.rect.size;
            lastSafeArea = Screen.safeArea;
            var canvas = root.GetComponentInParent<Canvas>();
            // unit grows only when the canvas scales below 0.9. A scale factor of 0.6 gives 0.9 /
            // 0.6 = 1.5, while 1.2 gives 0.75, which is clamped to 1. The inner Max keeps a zero
            // scale factor from dividing by zero.
            unit = Mathf.Max(1f, 0.9f / Mathf.Max(0.01f, canvas.scaleFactor));
            // root persists across BuildFrame calls, so the dimming backdrop is added only the
            // first time.
            if (root.Find("Dim") == null) UI.Fill(UI.Image(root, Art.Square, new Color(0f, 0f, 0f, 0.7f), "Dim", true).rectTransform);
            safe = UI.Rect(root, "SafeArea");
            UI.Fill(safe);
            // Turns the safe area in pixels into anchor fractions. On a 2400-pixel-wide screen, a
            // safe area starting at x = 96 gives anchorMin.x = 0.04. Max(1, ...) avoids dividing
            // by zero on a zero-sized screen.
            safe.anchorMin = new Vector2(lastSafeArea.xMin / Mathf.Max(1, Screen.width), lastSafeArea.yMin / Mathf.Max(1, Screen.height));
            safe.anchorMax = new Vector2(lastSafeArea.xMax / Mathf.Max(1, Screen.width), lastSafeArea.yMax / Mathf.Max(1, Screen.height));
            safe.offsetMin = safe.offsetMax = Vector2.zero;
            // Forces the layout so that safe.rect reflects the new anchors before its width and
            // height are read.
            Canvas.ForceUpdateCanvases();
            // The panel keeps an 8·unit margin on each side and is capped at 1360 × 930 units. For
            // a 1200-wide safe area at unit 1, width = 1184, which is at least 1060, so the layout
            // is not tabbed unless the screen itself is under 1000 pixels wide.
            float width = Mathf.Min(safe.rect.width - S(16f), S(1360f));
            float height = Mathf.Min(safe.rect.height - S(16f), S(930f));
            // Narrow screens or panels show one branch at a time behind three
            // tabs; wider ones keep all three columns side by side.
            tabbed = Screen.width < 1000 || width < S(1060f);
            // A short panel lets the details drawer cover the whole panel.
            bool frameCompact = height < S(480f);
            // A drawer is only used in the tabbed layout, and only when the screen is portrait or
            // the panel is short. The details then hide behind the DETAILS button instead of
            // sharing the width.
            drawer = tabbed && (Screen.height > Screen.width || frameCompact);
            var frame = UI.PanelBox(safe, new Color(0.03f, 0.025f, 0.028f, 0.98f), "Panel");
            panel = UI.Place(frame.rectTransform, new Vector2(.5f, .5f), Vector2.zero, new Vector2(width, height));
            // With premium styling the title is indented to at least 62 unscaled units. Its width
            // shrinks by the extra indent so its right edge stays clear of the echo button.
            float inset = PremiumUi001.Enabled ? Mathf.Max(S(18f), 62f) : S(18f);
            Label(panel, hero.stats.name.ToUpperInvariant() + (tabbed ? " / SKILLS" : " / SKILL TREE"), inset, S(12f),
                width - S(204f) - (inset - S(18f)), S(36f), tabbed ? 24 : 28, UI.Gold, "Title", true);
            BuildEchoEntry001(width);
            // Created empty. Rebuild fills in the point and level text.
            points = Label(panel, "", S(18f), S(50f), width - S(204f), S(30f), 18, Accent.Lighten(.3f), "Points");

            // Top of the tree view. The tabbed layout is taller so the tabs fit at 86..134 units
            // below the title.
            float branchHeight = S(tabbed ? 144 : 90);
            if (tabbed)
            {
                // Three tabs and two 4·unit gaps fill the width minus the 18·unit margins:
                // 3·tabWidth + 8 = width - 36, so tabWidth = (width - 44) / 3.
                float tabWidth = (width - S(44f)) / 3f;
                for (int branch = 0; branch < 3; branch++)
                {
                    // A `for` loop shares one variable across iterations, so each lambda needs its
                    // own copy or every tab would switch to branch 3.
                    int selected = branch;
                    var tab = UI.Button(panel, hero.tree.BranchName(branch), () => ChangeBranch(selected),
                        Font(15f), "BranchTab:" + branch);
                    At(tab.transform as RectTransform, S(18f) + branch * (tabWidth + S(4f)), S(86f), tabWidth, S(48f));
                    var colors = tab.colors;
                    // Only the active tab gets the highlighted normal color. The others keep the
                    // button defaults.
                    if (branch == activeBranch)
                        colors.normalColor = new Color(.2f, .12f, .05f, .98f);
                    tab.colors = colors;
                }
            }

            float top = branchHeight;

            float footerHeight = S(82f);
            // The tree fills the space between the branch header and the 82·unit footer, but never
            // drops below 120 units.
            float treeHeight = Mathf.Max(S(120f), height - top - footerHeight);
            float treeWidth;
            if (drawer)
            {
                treeWidth = width - S(36f);
            }
            else
            {
                // The side pane takes 28% of the width in the wide layout and 47% when tabbed,
                // clamped to 300..380 units. At width 1360 that is 380, and treeWidth = 1360 - 380
                // - 52 = 928, where 52 covers two 18·unit margins and a 16·unit gap.
                detailWidth = Mathf.Clamp(width * (tabbed ? .47f : .28f), S(300f), S(380f));
                treeWidth = width - detailWidth - S(52f);
            }
            // In the wide layout, three columns with 8·unit gaps and a 4·unit lead fill the tree:
            // at treeWidth 928, each column is (928 - 24) / 3 ≈ 301 units.
            columnWidth = tabbed ? treeWidth - S(8f) : (treeWidth - S(24f)) / 3f;
            treeScroll = Scroll(panel, "TreeView", S(18f), top, treeWidth, treeHeight, out columns);
            // A compact drawer covers almost the whole panel, from 10 units down to 10 units above
            // the bottom. Otherwise the pane starts level with the tree.
            float detailY = (drawer && frameCompact) ? S(10f) : top;
            BuildDetails(drawer ? S(18f) : width - detailWidth - S(18f), detailY,
                drawer ? width - S(36f) : detailWidth,
                drawer && frameCompact ? height - S(20f) : treeHeight);

            // Bottom navigation row.
            int buttons = drawer ? 4 : 3;
            float gap = S(4f);
            // Equal-width buttons with 4·unit gaps inside the 18·unit margins. At width 800 with
            // the drawer's four buttons, (800 - 36 - 12) / 4 = 188 units each.
            float buttonWidth = (width - S(36f) - gap * (buttons - 1)) / buttons;
            float navY = height - S(56f);
            // The first slot toggles respec mode. Its label and the frame's other respec-dependent
            // parts change only because SetRespecMode rebuilds the frame.
            At(UI.Button(panel, respecMode ? "DONE" : "RESPEC", () => SetRespecMode(!respecMode), Font(drawer ? 15 : 17), "Respec").transform as RectTransform,
                S(18f), navY, buttonWidth, S(46f));
            // The DETAILS button exists only with a drawer and takes the second slot.
            if (drawer)
            {
                detailsButton = UI.Button(panel, "DETAILS", OpenDetails, Font(15f), "DetailsButton");
                At(detailsButton.transform as RectTransform, S(18f) + buttonWidth + gap, navY, buttonWidth, S(46f));
            }
            // In respec mode this button refunds everything instead of opening
            // the HUD layout.
            Button respec = respecMode
                ? UI.Button(panel, drawer ? "REFUND\nALL" : "REFUND ALL", AskRefundAll2138, Font(drawer ? 15 : 17), "RefundAll")
                : UI.Button(panel, drawer ? "HUD\nLAYOUT" : "HUD LAYOUT", () => HudLayoutScreen.Create(game, root), Font(drawer ? 15 : 17), "HudLayout");
            // Refund-all stays disabled when no points are spent.
            if (respecMode) respec.interactable = hero.tree.Spent() > 0;
            // (buttons - 2) places this button in the third slot with a drawer (after DETAILS) and
            // in the second slot without one. CLOSE always takes the last slot at the right edge.
            At(respec.transform as RectTransform, S(18f) + (buttons - 2) * (buttonWidth + gap), navY, buttonWidth, S(46f));
            At(UI.Button(panel, "CLOSE", game.Resume, Font(drawer ? 15 : 17), "Close").transform as RectTransform,
                width - S(18f) - buttonWidth, navY, buttonWidth, S(46f));

            // The hint row's text depends on both respecMode and tabbed, and it is gold in respec
            // mode.
            Label(panel, respecMode
                ? (tabbed ? "Respec: tap a highlighted skill to unlearn it • DONE returns"
                          : "Respec: click / A a highlighted skill to unlearn it and refund its points • DONE or B returns")
                : (tabbed ? "Tap selects • UPGRADE spends 1 point • Swipe to scroll"
                          : "Click / A selects • UPGRADE, U or Y learns • Equip owned skills free"),
                S(18f), height - S(78f), width - S(36f), S(20f), 13,
                respecMode ? UI.Gold : UI.Muted, "Hint");
            // Placeholder detail text. Rebuild's RefreshDetail replaces it whenever detailId is
            // set.
            ShowDetail("Skill tree", "Select a node to inspect its ranks and effects. You earn one skill point per level. Core selection is free once unlocked.",
                "Core rank 1 unlocks at level 2; rank 2 unlocks at level 5.");
            StylePremium001();
        }

        /// <summary>
        /// Lays out the detail pane top-down: a scrolled text area, the UPGRADE button, then the
        /// EQUIP row along the bottom, with 106 units reserved for the two button rows. For height
        /// 600: the scroll view is 600 - 106 - 28 = 466 tall, UPGRADE sits at y 494, and EQUIP at
        /// 600 - 46 - 10 = 544.
        /// </summary>
        private void BuildDetails(float x, float y, float width, float height)
        {
            var detailFrame = UI.PanelBox(panel, new Color(.055f, .045f, .045f, .995f), "Detail");
            detailPane = At(detailFrame.rectTransform, x, y, width, height);
            // Overwrites BuildFrame's estimate with the real pane width, which in the drawer is
            // the full panel width minus margins.
            detailWidth = width;
            float edge = S(46f);
            float scrollHeight = S(106f);
            RectTransform content;
            detailScroll = Scroll(detailPane, "DetailView", S(14f), S(14f), width - S(28f),
                Mathf.Max(S(1f), height - scrollHeight - S(28f)), out content);
            // These starting positions are temporary. ShowDetail restacks all three labels by
            // their measured heights.
            detailTitle = Label(content, "", 0f, 0f, width - S(28f), S(50f), 22, UI.Gold, "DetailTitle", true);
            detailBody = Label(content, "", 0f, S(60f), width - S(28f), S(240f), 17, UI.Paper, "DetailBody");
            detailState = Label(content, "", 0f, S(310f), width - S(28f), S(60f), 16, Accent.Lighten(.25f), "DetailState");
            detailUpgrade = UI.Button(detailPane, "UPGRADE", LearnDetailed, Font(16f), "DetailUpgrade");
            At(detailUpgrade.transform as RectTransform, S(14f), height - scrollHeight, width - S(28f), edge);
            detailEquip = UI.Button(detailPane, "EQUIP", EquipDetailed, Font(16f), "DetailEquip");
            // With a drawer, EQUIP shares the bottom row with BACK TO TREE, each taking half of
            // the width minus 34 units.
            At(detailEquip.transform as RectTransform, S(14f), height - edge - S(10f), drawer ? (width - S(34f)) * .5f : width - S(28f), edge);
            if (drawer)
            {
                detailBack = UI.Button(detailPane, "BACK TO TREE", CloseDetails, Font(16f), "DetailBack");
                At(detailBack.transform as RectTransform, width * .5f + S(3f), height - edge - S(10f), (width - S(34f)) * .5f, edge);
                // The drawer pane's visibility follows detailsOpen, so a rebuilt frame comes back
                // hidden unless the drawer was open.
                detailPane.gameObject.SetActive(detailsOpen);
            }
        }

        /// <summary>
        /// Each frame: freezes scrolling while landscape input is blocked, does nothing while
        /// another screen owns input, keeps the prompt focus, and rebuilds the frame when the root
        /// size or safe area changes.
        /// </summary>
        private void Update()
        {
            if (Controls.MobileLandscapeBlocked)
            {
                // StopMovement cancels any inertia that is still moving the views while input is
                // blocked.
                if (treeScroll != null) treeScroll.StopMovement();
                if (detailScroll != null) detailScroll.StopMovement();
                return;
            }
            if (game == null || game.mode != GameMode.Skills || CampaignEchoScreen001.ConsumesInput || HudLayoutScreen.ConsumesInput) return;
            // Runs every frame so a prompt never loses its selection to a click elsewhere.
            EnsureUnlearnFocus();
            if (root.rect.size != lastSize || Screen.safeArea != lastSafeArea)
            {
                // The scroll offset and focus are saved before BuildFrame replaces the views they
                // are read from.
                SaveTreePosition();
                CaptureFocus();
                // Keep the focused entry's branch across a resize.
                if (!string.IsNullOrEmpty(focus))
                {
                    // Examples: "node:1:4" selects branch 1. "core:2" and "up:2" select the branch
                    // whose CoreForBranch is 2. A paladin's core 3 maps to branch 0, the branch
                    // where Rebuild draws it.
                    string[] parts = focus.Split(':');
                    int value;
                    if (parts.Length >= 2 && int.TryParse(parts[1], out value))
                    {
                        if (parts[0] == "node") activeBranch = Mathf.Clamp(value, 0, 2);
                        else if (hero.kind == "paladin" && value == 3) activeBranch = 0;
                        else for (int branch = 0; branch < 3; branch++) if (hero.tree.CoreForBranch(branch) == value) activeBranch = branch;
                    }
                }
                // State was already captured above, so Rebuild(false) keeps the values saved from
                // the old views.
                BuildFrame();
                Rebuild(false);
                // The drawer must survive the orientation change it was opened for.
                if (detailsOpen && drawer) OpenDetails();
            }
        }

        /// <summary>
        /// Only registered tree buttons have ids. If something else is selected, focus keeps its
        /// previous value.
        /// </summary>
        private void CaptureFocus()
        {
            var selected = EventSystem.current?.currentSelectedGameObject;
            string value;
            if (selected != null && ids.TryGetValue(selected, out value)) focus = value;
        }

        /// <summary>
        /// Stores the offset in the current tab's slot, or in slot 3 for the wide layout, so each
        /// view returns to its own position.
        /// </summary>
        private void SaveTreePosition()
        {
            if (treeScroll != null)
                treePositions[tabbed ? activeBranch : 3] = treeScroll.content.anchoredPosition.y;
        }

        /// <summary>
        /// Switching branches closes the drawer and points both focus and detailId at the new
        /// branch's core. After the rebuild, that core is selected and its details are shown.
        /// </summary>
        private void ChangeBranch(int branch)
        {
            SaveTreePosition();
            // Out-of-range requests are clamped to 0..2 instead of being rejected.
            activeBranch = Mathf.Clamp(branch, 0, 2);
            detailsOpen = false;
            focus = "core:" + hero.tree.CoreForBranch(activeBranch);
            detailId = focus;
            BuildFrame();
            Rebuild(false);
        }

        /// <summary>
        /// The first registered button becomes the fallback selection. Any later button whose id
        /// equals focus replaces it. Rebuild registers each branch's core card, then its upgrade
        /// button, then its seven rows.
        /// </summary>
        private void Register(Button button, string id, Action action)
        {
            ids[button.gameObject] = id;
            learn[button.gameObject] = action;
            if (firstButton == null || focus == id) firstButton = button;
        }

        /// <summary>
        /// Returns true when it consumed this frame's controller input. The checks are ordered: the
        /// echo screen and HUD layout screens take precedence, an open prompt swallows everything,
        /// then come drawer back, respec back, the U key, shoulder tab switching, and the north
        /// button.
        /// </summary>
        public bool HandleControllerInput()
        {
            if (CampaignEchoScreen001.ConsumesInput)
                return CampaignEchoScreen001.Active == null || CampaignEchoScreen001.Active.HandleMenuInput();
            if (Controls.MobileLandscapeBlocked) return false;
            if (HudLayoutScreen.ConsumesInput)
                return HudLayoutScreen.Active == null || HudLayoutScreen.Active.HandleControllerInput();
            // pad is null without a physical pad, which skips every pad-only branch below.
            UnityEngine.InputSystem.Gamepad pad = Controls.UsingPhysicalPad ? Controls.ActivePad : null;
            bool back = Controls.Pressed(Act.Pause) || (pad != null && pad.buttonEast.wasPressedThisFrame);
            // While a prompt is open, all input is consumed here. Back acts as cancel, and nothing
            // reaches the tree behind the prompt.
            if (unlearnPrompt != null)
            {
                EnsureUnlearnFocus();
                if (back) CloseUnlearnPrompt();
                return true;
            }
            // East closes the drawer before the respec check, so in a drawer B first returns to
            // the tree.
            if (pad != null && drawer && detailsOpen && pad.buttonEast.wasPressedThisFrame)
            {
                CloseDetails();
                return true;
            }
            if (respecMode && back) { SetRespecMode(false); return true; }
            // The U key acts on whatever the detail pane shows, even when focus is elsewhere.
            if (LearnKey2138())
            {
                LearnDetailed();
                return true;
            }
            if (pad != null && tabbed && (pad.leftShoulder.wasPressedThisFrame || pad.rightShoulder.wasPressedThisFrame))
            {
                // Advance by (current + direction) % 3 so one press always moves to
                // the adjacent branch, including branch 2 back around to branch 0.
                ChangeBranch((activeBranch + (pad.rightShoulder.wasPressedThisFrame ? 1 : 2)) % 3);
                return true;
            }
            // Any other input returns false so the caller can handle it.
            if (pad == null || !pad.buttonNorth.wasPressedThisFrame) return false;
            var selected = EventSystem.current?.currentSelectedGameObject;
            // The detail pane's controls always act on its own shown target.
            if (selected == detailUpgrade.gameObject || selected == detailEquip.gameObject) { LearnDetailed(); return true; }
            Action action;
            // The north button runs the mapped action: a direct buy, core upgrade or unlearn,
            // rather than just showing details. It returns true even when the selection has no
            // action.
            if (selected != null && learn.TryGetValue(selected, out action)) action();
            return true;
        }

        /// <summary>
        /// Recreates every node and fills in the points text, content height, scroll offset,
        /// selection and detail pane. Callers that already saved state before a BuildFrame pass
        /// false: saving again would read the new view's zero offset and overwrite the stored
        /// position.
        /// </summary>
        private void Rebuild(bool capture = true)
        {
            if (capture)
            {
                SaveTreePosition();
                CaptureFocus();
            }
            // Selecting firstButton fires its Select trigger, which changes detailId. The previous
            // id is held here and put back afterwards so the pane keeps showing the same entry.
            var selectedDetail = detailId;
            ids.Clear();
            learn.Clear();
            // Deactivated first so the old nodes vanish this frame, before the deferred Destroy.
            foreach (var item in built)
            {
                item.SetActive(false);
                Destroy(item);
            }
            built.Clear();
            firstButton = null;
            var tree = hero.tree;
            // The tree's level is synced from the hero before Points() is read.
            tree.level = hero.level;
            // Example: "3 POINTS AVAILABLE • LEVEL 7". A count of exactly 1 drops the S. Respec
            // mode adds a "RESPEC • " prefix.
            points.text = (respecMode ? "RESPEC • " : "") + tree.Points() + " POINT" + (tree.Points() == 1 ? "" : "S")
                + " AVAILABLE • LEVEL " + hero.level;
            // Without a tree, only the points line is shown and columns stays empty.
            if (!tree.HasTree) return;
            for (int branch = 0; branch < 3; branch++)
            {
                if (tabbed && branch != activeBranch) continue;
                // Wide layout: branch b starts at 4 + b·(columnWidth + 8) units. Tabbed: the
                // single branch starts at 4.
                float x = S(4f) + (tabbed ? 0f : branch * (columnWidth + S(8f)));
                var title = Label(columns, tree.BranchName(branch).ToUpperInvariant(), x, 0, columnWidth, S(30f), 18, Accent.Lighten(.25f), "Branch", true);
                title.alignment = TextAnchor.MiddleCenter;
                built.Add(title.gameObject);
                var spent = Label(columns, tree.BranchSpent(branch) + " points" + (tree.keystone == branch ? " • KEYSTONE" : ""), x, S(30f), columnWidth, S(22f), 13, UI.Muted, "Spent");
                spent.alignment = TextAnchor.MiddleCenter;
                built.Add(spent.gameObject);
                // Vertical layout in units: the core card at 60, its upgrade button at 174, and
                // skill rows from 228 every 90 units. A paladin's branch 0 adds core 3 at 228 and
                // pushes the rows down by 168.
                CoreNode(tree.CoreForBranch(branch), x, S(60f));
                bool hasMasteryCore = hero.kind == "paladin" && branch == 0;
                if (hasMasteryCore) CoreNode(3, x, S(228f));
                for (int row = 0; row < 7; row++) Node(branch, row, x, S(228 + (hasMasteryCore ? 168 : 0) + row * 90));
            }
            // Content height: the last row ends at 228 + 6·90 + 82 = 850, giving 860. With the
            // paladin's extra core it ends at 396 + 540 + 82 = 1018, giving 1028.
            columns.sizeDelta = new Vector2(0, S((hero.kind == "paladin" && (!tabbed || activeBranch == 0)) ? 1028 : 860));
            // Forces the layout so the new heights are known before the saved offset is clamped to
            // 0..(content - viewport).
            Canvas.ForceUpdateCanvases();
            columns.anchoredPosition = new Vector2(0, Mathf.Clamp(treePositions[tabbed ? activeBranch : 3], 0f,
                Mathf.Max(0f, columns.rect.height - treeScroll.viewport.rect.height)));
            // Outside pad play, the selection below must not scroll the view away from the offset
            // just restored.
            restoringTreePosition = !Controls.UsingPhysicalPad;
            try
            {
                if (firstButton != null) EventSystem.current?.SetSelectedGameObject(firstButton.gameObject);
            }
            finally
            {
                restoringTreePosition = false;
            }
            // Restores the entry shown before rebuilding. See selectedDetail above.
            if (!string.IsNullOrEmpty(selectedDetail)) detailId = selectedDetail;
            // Redraws the detail pane from current data, since a learn or unlearn has just changed
            // ranks and points.
            RefreshDetail();
            StylePremium001();
        }

        /// <summary>
        /// Draws one skill row as a button holding an icon, a title and a meta line. The node
        /// counts as eligible when Reason returns an empty string.
        /// </summary>
        private void Node(int branch, int row, float x, float y)
        {
            var tree = hero.tree;
            int rank = tree.Rank(branch, row);
            bool eligible = tree.Reason(branch, row).Length == 0;
            int slot = SkillTree.SlotOf(row);
            // Rows with a slot count as equipped when learned and equipped from this branch. Rows
            // without a slot count only at rows 5 and 6, when learned and this branch holds the
            // keystone.
            bool equipped = slot >= 0 ? tree.EquippedBranch(slot) == branch && rank > 0 : row >= 5 && tree.keystone == branch && rank > 0;
            // A click in respec mode on a learned node asks to unlearn it. Otherwise it shows the
            // details and, with a drawer, opens them. rank is captured at build time, which stays
            // correct because every change rebuilds the nodes.
            var button = UI.Button(columns, "", () =>
            {
                if (respecMode && rank > 0) { AskUnlearn(branch, row); return; }
                ShowNodeDetail(branch, row);
                if (drawer) OpenDetails();
            }, Font(14f), "Node");
            var rt = At(button.transform as RectTransform, x, y, columnWidth, S(82f));
            var colors = button.colors;
            // Background color by state: equipped first, then learned, then eligible, else locked.
            colors.normalColor = equipped ? new Color(.2f, .12f, .05f, .98f)
                : (rank > 0 ? new Color(.12f, .08f, .05f, .96f) : (eligible ? new Color(.08f, .065f, .05f, .96f) : new Color(.045f, .04f, .04f, .9f)));
            button.colors = colors;
            PremiumUi001.SkillNode(button, HeroUiTheme001.For(hero.kind), eligible, rank > 0, equipped);
            RespecHighlight(button, rank > 0);
            built.Add(button.gameObject);
            // Unlike a click, the controller's north action buys or unlearns directly.
            Register(button, "node:" + branch + ":" + row, () => { if (respecMode) AskUnlearn(branch, row); else LearnNode(branch, row); });
            // Icon index 6 + branch·7 + row: branch 1, row 0 gives 13. Learned icons are white,
            // eligible ones grey, and locked ones darker.
            var icon = UI.Image(rt, Art.Ability(hero.kind, 6 + branch * 7 + row), rank > 0 ? Color.white : (eligible ? new Color(.75f, .72f, .7f) : new Color(.35f, .33f, .33f)), "Icon");
            icon.preserveAspect = true;
            At(icon.rectTransform, S(6f), S(11f), S(60f), S(60f));
            Label(rt, tree.Title(branch, row), S(74f), S(7f), columnWidth - S(82f), S(44f), tabbed ? 18 : 16, rank > 0 ? UI.Gold : UI.Paper, "Name");
            // Example shape: "PASSIVE • RANK 0/" followed by MaxRank(4). " • ON" is added only for
            // an equipped slot skill.
            string meta = RowLabels[row] + " • RANK " + rank + "/" + SkillTree.MaxRank(row) + (equipped && slot >= 0 ? " • ON" : "");
            Label(rt, meta, S(74f), S(53f), columnWidth - S(82f), S(26f), tabbed ? 15 : 13, equipped ? Accent.Lighten(.3f) : UI.Muted, "Meta");
            // Drags that start on a node scroll the tree; selecting a node shows
            // its detail and brings it into view.
            var fx = button.gameObject.AddComponent<EventTrigger>();
            ForwardScrollDrag(fx, treeScroll);
            AddTrigger(fx, EventTriggerType.Select, () => { ShowNodeDetail(branch, row); EnsureVisible(rt); });
        }

        /// <summary>
        /// Draws one core card plus its upgrade button below it. A core is unlocked once the hero
        /// reaches SustainedLevels[index], and it counts as selected only when it is unlocked.
        /// </summary>
        private void CoreNode(int index, float x, float y)
        {
            var tree = hero.tree;
            var core = hero.CoreConfigured(index);
            bool unlocked = hero.level >= SkillTree.SustainedLevels[index];
            bool selected = hero.CoreSelected == index && unlocked;
            int rank = tree.CoreRank(index);
            var button = UI.Button(columns, "", () =>
            {
                if (respecMode && rank > 0) { AskUnlearn(index, -1); return; }
                // Selecting an unlocked core outside respec is free: it sets tree.sustained and
                // saves through Changed, which rebuilds before the details are shown.
                if (unlocked && !respecMode) { tree.sustained = index; Changed(); }
                ShowCoreDetail(index);
                if (drawer) OpenDetails();
            }, Font(14f), "Core");
            var rt = At(button.transform as RectTransform, x, y, columnWidth, S(108f));
            var colors = button.colors;
            colors.normalColor = selected ? new Color(.2f, .12f, .05f, .98f) : (unlocked ? new Color(.08f, .065f, .05f, .96f) : new Color(.045f, .04f, .04f, .9f));
            button.colors = colors;
            PremiumUi001.SkillNode(button, HeroUiTheme001.For(hero.kind), unlocked, unlocked, selected);
            RespecHighlight(button, rank > 0);
            built.Add(button.gameObject);
            Register(button, "core:" + index, () => { if (respecMode) AskUnlearn(index, -1); else LearnCore(index); });
            var icon = UI.Image(rt, Art.CoreIcon(hero.kind, index), unlocked ? Color.white : new Color(.35f, .33f, .33f), "Icon");
            icon.preserveAspect = true;
            At(icon.rectTransform, S(6f), S(16f), S(56f), S(56f));
            Label(rt, core.name, S(70f), S(7f), columnWidth - S(78f), S(42f), tabbed ? 20 : 18, selected ? UI.Gold : UI.Paper, "Name");
            string state = unlocked ? (selected ? "SELECTED" : "SELECT TO EQUIP") : "UNLOCKS AT LEVEL " + SkillTree.SustainedLevels[index];
            // Channelled cores show a per-second price, as in "RANK 1/2 • 12 mana/s". Other cores
            // show the flat price after "CORE RANK".
            string meta = (core.channel ? "RANK " : "CORE RANK ") + rank + "/2 • " + Hero.CorePrice(core) + " " + hero.stats.resource + (core.channel ? "/s" : "");
            Label(rt, meta + "\n" + state, S(70f), S(51f), columnWidth - S(78f), S(50f), tabbed ? 15 : 13, selected ? Accent.Lighten(.3f) : UI.Muted, "Meta");
            var cx = button.gameObject.AddComponent<EventTrigger>();
            ForwardScrollDrag(cx, treeScroll);
            AddTrigger(cx, EventTriggerType.Select, () => { ShowCoreDetail(index); EnsureVisible(rt); });

            // Respec mode shows the refund for the learned upgrades. Otherwise the label shows the
            // progress toward the two-rank cap.
            string upgradeText = respecMode
                ? (rank > 0 ? "UNLEARN UPGRADES • +" + rank + " POINT" + (rank == 1 ? "" : "S") : "NO CORE UPGRADES LEARNED")
                : (rank >= 2 ? "CORE MAX • 2/2" : "UPGRADE CORE • " + rank + "/2 • 1 POINT");
            var upgrade = UI.Button(columns, upgradeText, () => { if (respecMode) AskUnlearn(index, -1); else { LearnCore(index); if (drawer) OpenDetails(); } },
                Font(tabbed ? 17 : 15), "CoreUp");
            // The upgrade button sits 114 units below the card's top: the 108-unit card plus a
            // 6-unit gap.
            var upgradeRect = At(upgrade.transform as RectTransform, x, y + S(114f), columnWidth, S(46f));
            // Disabled in respec mode when there is nothing to unlearn.
            if (respecMode && rank == 0) upgrade.interactable = false;
            built.Add(upgrade.gameObject);
            // The separate "up:" id lets focus return to the upgrade button itself rather than to
            // the card.
            Register(upgrade, "up:" + index, () => { if (respecMode) AskUnlearn(index, -1); else LearnCore(index); });
            var ux = upgrade.gameObject.AddComponent<EventTrigger>();
            ForwardScrollDrag(ux, treeScroll);
            AddTrigger(ux, EventTriggerType.Select, () => { ShowCoreDetail(index); EnsureVisible(upgradeRect); });
        }

        // Scrolls the tree just enough to bring a selected entry into view,
        // except while the saved tree position is being restored.
        private void EnsureVisible(RectTransform target)
        {
            // Targets outside the tree content, such as the detail pane's buttons, are ignored.
            if (restoringTreePosition || treeScroll == null || target == null
                || !target.IsChildOf(columns)) return;
            Canvas.ForceUpdateCanvases();
            // Bounds are taken in viewport space, with a 4-unit margin. If the target's top is 30
            // units above the viewport's top, position drops by 34 units. If its bottom is below
            // the viewport, position rises by the overlap.
            Bounds local = RectTransformUtility.CalculateRelativeRectTransformBounds(treeScroll.viewport, target);
            Rect view = treeScroll.viewport.rect;
            float position = columns.anchoredPosition.y;
            if (local.max.y > view.yMax - S(4f)) position -= local.max.y - view.yMax + S(4f);
            if (local.min.y < view.yMin + S(4f)) position += view.yMin + S(4f) - local.min.y;
            columns.anchoredPosition = new Vector2(0f, Mathf.Clamp(position, 0f,
                Mathf.Max(0f, columns.rect.height - view.height)));
            // Clears any inertia that would carry the view past the computed offset.
            treeScroll.StopMovement();
        }

        /// <summary>
        /// Shows the core's description, upgrade summary, price and status. UPGRADE is enabled only
        /// when CoreReason is empty. EQUIP is enabled when the level is reached and the core is not
        /// already selected. RespecDetail runs last so that in respec mode it overrides both
        /// buttons.
        /// </summary>
        private void ShowCoreDetail(int index)
        {
            detailCore = index;
            detailId = "core:" + index;
            var core = hero.CoreConfigured(index);
            int rank = hero.tree.CoreRank(index);
            string why = hero.tree.CoreReason(index);
            string state = "CORE RANK " + rank + "/2 • CURRENT COST " + Hero.CorePrice(core) + " " + hero.stats.resource + Hero.CorePriceUnit(core) + "\n";
            // Shows "Both upgrades owned." at rank 2, the next-upgrade cost when allowed, and
            // otherwise the blocking reason followed by a period.
            state += rank >= 2 ? "Both upgrades owned." : (why.Length == 0 ? "Next upgrade: 1 skill point." : why + ".");
            ShowDetail(core.name, hero.CoreDescription(index) + "\n\n" + hero.CoreUpgradeSummary(index), state);
            detailUpgrade.gameObject.SetActive(true);
            detailUpgrade.interactable = why.Length == 0;
            UI.SetLabel(detailUpgrade, rank >= 2 ? "CORE MAX • 2/2" : "UPGRADE TO " + (rank + 1) + "/2 • 1 POINT");
            bool selected = hero.CoreUnlocked && hero.CoreSelected == index;
            detailEquip.gameObject.SetActive(true);
            detailEquip.interactable = hero.level >= SkillTree.SustainedLevels[index] && !selected;
            UI.SetLabel(detailEquip, selected ? "CORE EQUIPPED" : "EQUIP CORE • FREE");
            RespecDetail(rank, "UPGRADES");
        }

        /// <summary>
        /// Shows a skill's description, and for slot rows also its current cost and cooldown, then
        /// sets the UPGRADE label for the next rank or for max rank.
        /// </summary>
        private void ShowNodeDetail(int branch, int row)
        {
            detailCore = -1;
            detailId = "node:" + branch + ":" + row;
            var tree = hero.tree;
            int rank = tree.Rank(branch, row);
            int slot = SkillTree.SlotOf(row);
            string why = tree.Reason(branch, row);
            bool equipped = slot >= 0 && tree.EquippedBranch(slot) == branch && rank > 0;
            // Cost and cooldown appear only for rows with a slot. The cooldown is multiplied by
            // the hero's cooldownFactor before formatting.
            string cost = slot >= 0 ? "\n\nCURRENT SKILL COST: " + Hero.CoreCostText(hero.CostOf(slot)) + " " + hero.stats.resource + "\nCOOLDOWN: " + Hero.CoreCostText(hero.stats.cooldowns[slot] * hero.cooldownFactor) + " seconds." : "";
            ShowDetail(tree.Title(branch, row), tree.Description(branch, row) + cost,
                "RANK " + rank + "/" + SkillTree.MaxRank(row) + " • UNLOCK LEVEL " + SkillTree.MinimumLevel(row)
                + "\n" + (why.Length == 0 ? "Next rank costs 1 skill point." : why + ".") + (rank > 0 && slot >= 0 && !equipped ? " Equip this owned skill free." : ""));
            detailUpgrade.gameObject.SetActive(true);
            detailUpgrade.interactable = why.Length == 0;
            UI.SetLabel(detailUpgrade, rank >= SkillTree.MaxRank(row) ? "SKILL MAX • " + rank + "/" + SkillTree.MaxRank(row) : "UPGRADE TO " + (rank + 1) + "/" + SkillTree.MaxRank(row) + " • 1 POINT");
            // EQUIP is hidden for rows without a slot and enabled only for a learned skill that is
            // not equipped.
            detailEquip.gameObject.SetActive(slot >= 0);
            detailEquip.interactable = rank > 0 && !equipped;
            UI.SetLabel(detailEquip, equipped ? "SKILL EQUIPPED" : (rank > 0 ? "EQUIP SKILL • FREE" : "LEARN TO EQUIP"));
            RespecDetail(rank, "SKILL");
        }

        // In respec mode the main detail action becomes the unlearn.
        private void RespecDetail(int rank, string what)
        {
            // Outside respec mode the buttons set by the caller are kept as they are.
            if (!respecMode) return;
            detailUpgrade.gameObject.SetActive(true);
            detailUpgrade.interactable = rank > 0;
            // Example: a rank-2 skill reads "UNLEARN SKILL • +2 POINTS", and a core with one
            // upgrade reads "UNLEARN UPGRADES • +1 POINT".
            UI.SetLabel(detailUpgrade, rank > 0 ? "UNLEARN " + what + " • +" + rank + " POINT" + (rank == 1 ? "" : "S") : "NOT LEARNED");
            detailEquip.gameObject.SetActive(false);
        }

        // Respec mode highlights owned skills (gold outline) and fades the rest.
        private void RespecHighlight(Button button, bool learned)
        {
            // Entries are only restyled in respec mode. Unlearned ones are dimmed to 40% alpha
            // through a CanvasGroup.
            if (!respecMode) return;
            if (learned)
            {
                UI.Outlined(button.image, UI.Gold, S(3f));
            }
            else
            {
                var group = button.gameObject.AddComponent<CanvasGroup>();
                group.alpha = .4f;
            }
        }

        /// <summary>
        /// The buttons, hint, points text and node callbacks all depend on respecMode, so the whole
        /// frame is rebuilt after state is saved.
        /// </summary>
        private void SetRespecMode(bool on)
        {
            respecMode = on;
            game.sound.Play("click");
            SaveTreePosition();
            CaptureFocus();
            BuildFrame();
            Rebuild(false);
        }

        // Human name for one focus id ("node:b:r", "core:i"), for prompts.
        private string PlanName(string entry)
        {
            // "core:2" becomes the core's name plus " upgrades". "node:1:4" becomes that skill's
            // title. Any other id is returned unchanged.
            var parts = entry.Split(':');
            int id;
            if (parts[0] == "core" && int.TryParse(parts[1], out id)) return hero.CoreConfigured(id).name + " upgrades";
            int branch, row;
            if (parts.Length != 3 || !int.TryParse(parts[1], out branch) || !int.TryParse(parts[2], out row)) return entry;
            return hero.tree.Title(branch, row);
        }

        // Confirmation modal: a dimming backdrop with a centered warning box.
        // unlearnReturnFocus is remembered so closing returns to the node.
        // Dependent skills that are unlearned along with it are listed.
        private void AskUnlearn(int branch, int row)
        {
            // A row of -1 means branch holds a core index, as the core callers pass it.
            // UnlearnPlan lists the target first and its dependents after it, which is why the
            // title uses names[0] and the body lists the rest. An empty plan only plays the denied
            // sound.
            int refund;
            List<string> plan = hero.tree.UnlearnPlan(branch, row, out refund);
            if (plan.Count == 0) { game.sound.Play("denied"); return; }
            // Read before CloseUnlearnPrompt, because closing an existing prompt restores a
            // selection and would change what is current.
            var returnFocus = EventSystem.current?.currentSelectedGameObject;
            CloseUnlearnPrompt();
            unlearnReturnFocus = returnFocus;
            var names = new List<string>();
            foreach (var entry in plan) names.Add(PlanName(entry));

            // The modal is parented to root, above the panel, and dims the whole screen.
            var dim = UI.Image(root, Art.Square, new Color(0, 0, 0, .6f), "UnlearnPrompt", true);
            UI.Fill(dim.rectTransform);
            unlearnPrompt = dim.rectTransform;

            // The card is at most 560 × 248 units, or 340 units tall when dependents are listed,
            // and shrinks to fit the panel with 12 units to spare on each side.
            float w = Mathf.Min(S(560f), panel.rect.width - S(24f));
            float baseH = S(plan.Count > 1 ? 340 : 248);
            float h = Mathf.Min(baseH, panel.rect.height - S(24f));
            var box = UI.PanelBox(unlearnPrompt, new Color(.05f, .04f, .04f, .99f), "Box");
            var card = UI.Place(box.rectTransform, new Vector2(.5f, .5f), Vector2.zero, new Vector2(w, h));
            string skillPoints = refund + " skill point" + (refund == 1 ? "" : "s");
            var title = Label(card, "UNLEARN " + names[0].ToUpperInvariant() + "?", S(20f), S(16f), w - S(40f), S(44f), 22, UI.Gold, "Title", true);
            Canvas.ForceUpdateCanvases();
            // The title grows to fit wrapped text but is capped so at least 164 units remain for
            // the body and buttons. With h = 340 and a preferred height of 80, titleHeight = 84.
            float titleHeight = Mathf.Min(Mathf.Max(S(44f), title.preferredHeight + S(4f)), Mathf.Max(S(44f), h - S(164f)));
            At(title.rectTransform, S(20f), S(16f), w - S(40f), titleHeight);
            string body = "Would you like to unlearn this skill and refund " + skillPoints + "?";
            if (plan.Count > 1)
                body += "\n\nTo keep the tree valid this also unlearns " + string.Join(" and ", names.GetRange(1, names.Count - 1))
                    + " (a keystone needs eight points in its branch; a mastery needs its keystone).";
            float bodyY = S(24f) + titleHeight;
            // The body fills the space between the title and the 80-unit button strip, with at
            // least 40 units, and scrolls when the text is longer.
            float bodyHeight = Mathf.Max(S(40f), h - bodyY - S(80f));
            RectTransform bodyContent;
            var bodyScroll = Scroll(card, "UnlearnBodyView", S(20f), bodyY,
                w - S(40f), bodyHeight, out bodyContent);
            var message = Label(bodyContent, body, 0f, 0f, w - S(40f), bodyHeight, 17, UI.Paper, "Body");
            Canvas.ForceUpdateCanvases();
            // The content is at least as tall as the view and otherwise as tall as the measured
            // text plus 8 units, which gives the scroll its range.
            float contentHeight = Mathf.Max(bodyHeight, message.preferredHeight + S(8f));
            At(message.rectTransform, 0f, 0f, w - S(40f), contentHeight);
            bodyContent.sizeDelta = new Vector2(0f, contentHeight);
            bodyScroll.verticalNormalizedPosition = 1f;
            // Mouse wheel and touch drag scroll the body.
            bodyScroll.gameObject.AddComponent<PremiumScrollInput001>().Scroll = bodyScroll;
            // Two buttons with an 8-unit gap between 20-unit margins: 20 + half + 8 + half + 20 =
            // w, so half = (w - 48) / 2.
            float half = (w - S(48f)) * .5f;
            var confirm = UI.Button(card, "UNLEARN • +" + refund, () => ConfirmUnlearn(branch, row), Font(16f), "UnlearnConfirm");
            At(confirm.transform as RectTransform, S(20f), h - S(66f), half, S(46f));
            var cancel = UI.Button(card, "CANCEL", CloseUnlearnPrompt, Font(16f), "UnlearnCancel");
            At(cancel.transform as RectTransform, S(28f) + half, h - S(66f), half, S(46f));
            var theme = HeroUiTheme001.For(hero.kind);
            PremiumUi001.Panel(box, theme);
            PremiumUi001.Button(confirm, theme, true);
            PremiumUi001.Button(cancel, theme);
            // Side navigation too: one group, so neither button can escape it.
            confirm.navigation = new Navigation { mode = Navigation.Mode.Explicit, selectOnRight = cancel, selectOnLeft = cancel };
            cancel.navigation = new Navigation { mode = Navigation.Mode.Explicit, selectOnRight = confirm, selectOnLeft = confirm };
            unlearnCancel = cancel;
            // Cancel starts selected, so a stray confirm press only closes the prompt.
            EventSystem.current?.SetSelectedGameObject(cancel.gameObject);
        }

        private void EnsureUnlearnFocus()
        {
            // Called from Update and HandleControllerInput. It does nothing when no prompt is open
            // or when input is blocked.
            if (unlearnPrompt == null || unlearnCancel == null || Controls.MobileLandscapeBlocked) return;
            var current = EventSystem.current;
            if (current == null) return;
            var selected = current.currentSelectedGameObject;
            // A stale prompt selection would make one A/Enter press confirm the
            // destructive unlearn instead of merely closing the prompt.
            if (selected == null || !selected.activeInHierarchy
                || !selected.transform.IsChildOf(unlearnPrompt))
                current.SetSelectedGameObject(unlearnCancel.gameObject);
        }

        /// <summary>
        /// The prompt closes first. The tree reports how many points it refunded, and only a
        /// nonzero refund saves and rebuilds.
        /// </summary>
        private void ConfirmUnlearn(int branch, int row)
        {
            CloseUnlearnPrompt();
            int refunded = hero.tree.Unlearn(branch, row);
            game.sound.Play(refunded > 0 ? "click" : "denied");
            if (refunded > 0) Changed();
        }

        /// <summary>
        /// Does nothing when no prompt is open. Otherwise it destroys the modal and returns focus
        /// to the remembered object if it is still active and interactable, falling back to
        /// firstButton.
        /// </summary>
        private void CloseUnlearnPrompt()
        {
            if (unlearnPrompt == null) return;
            unlearnPrompt.gameObject.SetActive(false);
            Destroy(unlearnPrompt.gameObject);
            unlearnPrompt = null;
            unlearnCancel = null;
            var prior = unlearnReturnFocus;
            unlearnReturnFocus = null;
            var priorSelectable = prior != null ? prior.GetComponent<Selectable>() : null;
            if (prior != null && prior.activeInHierarchy && priorSelectable != null && priorSelectable.IsInteractable())
                EventSystem.current?.SetSelectedGameObject(prior);
            else if (firstButton != null && firstButton.gameObject.activeInHierarchy && firstButton.IsInteractable())
                EventSystem.current?.SetSelectedGameObject(firstButton.gameObject);
        }

        /// <summary>
        /// Redraws "core:i" with ShowCoreDetail and any three-part "x:b:r" id with ShowNodeDetail.
        /// Other ids leave the pane as it is.
        /// </summary>
        private void RefreshDetail()
        {
            if (string.IsNullOrEmpty(detailId)) return;
            string[] parts = detailId.Split(':');
            int a; int b;
            if (parts.Length == 2 && parts[0] == "core" && int.TryParse(parts[1], out a)) ShowCoreDetail(a);
            else if (parts.Length == 3 && int.TryParse(parts[1], out a) && int.TryParse(parts[2], out b)) ShowNodeDetail(a, b);
        }

        /// <summary>
        /// Only used with a drawer. The tree view is hidden while the pane shows, and the pane
        /// scrolls back to the top. A pad gets UPGRADE selected when it is usable, otherwise BACK
        /// TO TREE.
        /// </summary>
        private void OpenDetails()
        {
            if (!drawer) return;
            detailsOpen = true;
            detailPane.gameObject.SetActive(true);
            detailPane.SetAsLastSibling();
            treeScroll.gameObject.SetActive(false);
            detailScroll.verticalNormalizedPosition = 1f;
            if (Controls.UsingPhysicalPad)
                EventSystem.current?.SetSelectedGameObject(detailUpgrade.gameObject.activeSelf && detailUpgrade.interactable ? detailUpgrade.gameObject : detailBack.gameObject);
        }

        /// <summary>
        /// Shows the tree again and, for pad users, reselects the rebuild's focus target.
        /// </summary>
        private void CloseDetails()
        {
            detailsOpen = false;
            detailPane.gameObject.SetActive(false);
            treeScroll.gameObject.SetActive(true);
            if (firstButton != null && Controls.UsingPhysicalPad)
                EventSystem.current?.SetSelectedGameObject(firstButton.gameObject);
        }

        /// <summary>
        /// A shown core takes priority through detailCore. Otherwise detailId is parsed as a node.
        /// Respec mode asks to unlearn instead of buying.
        /// </summary>
        private void LearnDetailed()
        {
            if (detailCore >= 0) { if (respecMode) AskUnlearn(detailCore, -1); else LearnCore(detailCore); return; }
            if (string.IsNullOrEmpty(detailId)) return;
            string[] parts = detailId.Split(':');
            int branch; int row;
            if (parts.Length == 3 && int.TryParse(parts[1], out branch) && int.TryParse(parts[2], out row))
            {
                if (respecMode) AskUnlearn(branch, row); else LearnNode(branch, row);
            }
        }

        // U learns the shown entry unless a custom binding for inventory,
        // skill tree or pause already uses it.
        private static bool LearnKey2138()
        {
            // The key is checked against both binding variants of inventory, skill tree and pause,
            // so a U bound to any of them is not also used as learn.
            if (!Controls.KeyDown(UnityEngine.InputSystem.Key.U)) return false;
            foreach (Act action in new[] { Act.Inventory, Act.SkillTree, Act.Pause })
            {
                if (PcBindings.Get(action, false) == "Key:U" || PcBindings.Get(action, true) == "Key:U") return false;
            }
            return true;
        }

        // Confirmation modal for refunding every spent skill point.
        private void AskRefundAll2138()
        {
            // With nothing spent it only plays the denied sound. Otherwise the prompt follows the
            // same pattern as AskUnlearn, with a fixed title and a body that states the total.
            int spent = hero.tree.Spent();
            if (spent == 0) { game.sound.Play("denied"); return; }
            var returnFocus = EventSystem.current?.currentSelectedGameObject;
            CloseUnlearnPrompt();
            unlearnReturnFocus = returnFocus;
            var dim = UI.Image(root, Art.Square, new Color(0, 0, 0, .6f), "RefundAllPrompt", true);
            UI.Fill(dim.rectTransform);
            unlearnPrompt = dim.rectTransform;
            float w = Mathf.Min(S(560f), panel.rect.width - S(24f));
            float h = Mathf.Min(S(260f), panel.rect.height - S(24f));
            var box = UI.PanelBox(unlearnPrompt, new Color(.05f, .04f, .04f, .99f), "Box");
            var card = UI.Place(box.rectTransform, new Vector2(.5f, .5f), Vector2.zero, new Vector2(w, h));
            Label(card, "REFUND ALL SKILLS?", S(20f), S(16f), w - S(40f), S(44f), 22, UI.Gold, "Title", true);
            string body = "Unlearn every skill and Core upgrade and refund all " + spent
                + " skill point" + (spent == 1 ? "" : "s")
                + "? Your HUD layout and selected Core stay, and you can spend the points again right away.";
            float bodyY = S(68f);
            float bodyHeight = Mathf.Max(S(40f), h - bodyY - S(80f));
            RectTransform bodyContent;
            var bodyScroll = Scroll(card, "RefundAllBodyView", S(20f), bodyY,
                w - S(40f), bodyHeight, out bodyContent);
            var message = Label(bodyContent, body, 0f, 0f, w - S(40f), bodyHeight, 17, UI.Paper, "Body");
            Canvas.ForceUpdateCanvases();
            // As in AskUnlearn, the content grows to the measured text so a long body scrolls.
            float contentHeight = Mathf.Max(bodyHeight, message.preferredHeight + S(8f));
            At(message.rectTransform, 0f, 0f, w - S(40f), contentHeight);
            bodyContent.sizeDelta = new Vector2(0f, contentHeight);
            bodyScroll.verticalNormalizedPosition = 1f;
            bodyScroll.gameObject.AddComponent<PremiumScrollInput001>().Scroll = bodyScroll;
            float half = (w - S(48f)) * .5f;
            var confirm = UI.Button(card, "REFUND ALL • +" + spent, ConfirmRefundAll2138, Font(16f), "RefundAllConfirm");
            At(confirm.transform as RectTransform, S(20f), h - S(66f), half, S(46f));
            var cancel = UI.Button(card, "CANCEL", CloseUnlearnPrompt, Font(16f), "RefundAllCancel");
            At(cancel.transform as RectTransform, S(28f) + half, h - S(66f), half, S(46f));
            var theme = HeroUiTheme001.For(hero.kind);
            PremiumUi001.Panel(box, theme);
            PremiumUi001.Button(confirm, theme, true);
            PremiumUi001.Button(cancel, theme);
            confirm.navigation = new Navigation { mode = Navigation.Mode.Explicit, selectOnRight = cancel, selectOnLeft = cancel };
            cancel.navigation = new Navigation { mode = Navigation.Mode.Explicit, selectOnRight = confirm, selectOnLeft = confirm };
            unlearnCancel = cancel;
            EventSystem.current?.SetSelectedGameObject(cancel.gameObject);
        }

        /// <summary>
        /// Spent is checked again because the tree may have changed while the prompt was open.
        /// SetRespecMode(false) already rebuilds the frame, so Changed is not called.
        /// </summary>
        private void ConfirmRefundAll2138()
        {
            CloseUnlearnPrompt();
            if (hero.tree.Spent() == 0) { game.sound.Play("denied"); return; }
            hero.tree.Reset();
            hero.RecalculateEquipment();
            game.SaveLoadout(true);
            SetRespecMode(false);
        }

        /// <summary>
        /// A core needs the level threshold and is equipped by setting tree.sustained. A skill must
        /// have at least one rank. Either case plays the click sound and saves through Changed.
        /// </summary>
        private void EquipDetailed()
        {
            if (detailCore >= 0)
            {
                if (hero.level < SkillTree.SustainedLevels[detailCore]) return;
                hero.tree.sustained = detailCore;
            }
            else
            {
                if (string.IsNullOrEmpty(detailId)) return;
                string[] parts = detailId.Split(':');
                int branch; int row;
                if (parts.Length != 3 || !int.TryParse(parts[1], out branch) || !int.TryParse(parts[2], out row)
                    || hero.tree.Rank(branch, row) == 0) return;
                hero.tree.Equip(branch, row);
            }
            game.sound.Play("click");
            Changed();
        }

        /// <summary>
        /// On success, Changed rebuilds and RefreshDetail shows the new rank. On failure the
        /// details are redrawn so the blocking reason is current.
        /// </summary>
        private void LearnNode(int branch, int row)
        {
            if (hero.tree.Buy(branch, row))
            {
                game.sound.Play("portal");
                Changed();
            }
            else
            {
                game.sound.Play("denied");
                ShowNodeDetail(branch, row);
            }
        }

        /// <summary>
        /// The core details are redrawn after either outcome, including after Changed's rebuild.
        /// </summary>
        private void LearnCore(int index)
        {
            if (hero.tree.UpgradeCore(index)) { game.sound.Play("portal"); Changed(); }
            else game.sound.Play("denied");
            ShowCoreDetail(index);
        }

        /// <summary>
        /// The event data is dropped. The action only needs to know that the event fired.
        /// </summary>
        private static void AddTrigger(EventTrigger trigger, EventTriggerType type, Action action)
        {
            var entry = new EventTrigger.Entry { eventID = type };
            entry.callback.AddListener(_ => action());
            trigger.triggers.Add(entry);
        }

        /// <summary>
        /// A node's EventTrigger takes drag and wheel events for itself, so they are handed on to
        /// the tree's ScrollRect. A drag that starts on a node is not released as a click.
        /// </summary>
        private static void ForwardScrollDrag(EventTrigger trigger, ScrollRect scroll)
        {
            AddForward(trigger, EventTriggerType.BeginDrag, e => { e.eligibleForClick = false; scroll.OnBeginDrag(e); });
            AddForward(trigger, EventTriggerType.Drag, scroll.OnDrag);
            AddForward(trigger, EventTriggerType.EndDrag, scroll.OnEndDrag);
            AddForward(trigger, EventTriggerType.Scroll, scroll.OnScroll);
        }

        private static void AddForward(EventTrigger trigger, EventTriggerType type, Action<PointerEventData> forward)
        {
            var entry = new EventTrigger.Entry { eventID = type };
            // Only pointer event types are registered through this method, so the cast always
            // receives pointer data.
            entry.callback.AddListener(data => forward((PointerEventData)data));
            trigger.triggers.Add(entry);
        }

        /// <summary>
        /// Equipment is recalculated before saving so the saved loadout reflects the new tree, then
        /// Rebuild captures the focus and scroll offset and redraws.
        /// </summary>
        private void Changed()
        {
            hero.RecalculateEquipment();
            game.SaveLoadout(true);
            Rebuild();
        }

        /// <summary>
        /// Each label first gets a 20-unit height at the pane's width so its wrapped
        /// preferredHeight can be read, then is resized to that height plus 4 units (at least 26).
        /// The labels stack with 14-unit gaps: a title measuring 30 becomes 34 tall and puts the
        /// body at y = 48.
        /// </summary>
        private void ShowDetail(string title, string body, string state)
        {
            detailTitle.text = title;
            detailBody.text = body;
            detailState.text = state;
            float width = detailWidth - S(28f);
            float y = 0f;
            foreach (var item in new[] { detailTitle, detailBody, detailState })
            {
                At(item.rectTransform, 0f, y, width, S(20f));
                float height = Mathf.Max(S(26f), item.preferredHeight + S(4f));
                At(item.rectTransform, 0f, y, width, height);
                y += height + S(14f);
            }
            // The final y, including the trailing gap, is the scroll content height.
            detailScroll.content.sizeDelta = new Vector2(0f, y);
            Canvas.ForceUpdateCanvases();
            // The layout is forced so the new content height applies before the pane is scrolled
            // back to the top.
            detailScroll.verticalNormalizedPosition = 1f;
        }
    }
}
