/*
 * Builds and runs a full-screen menu for an endgame test mode in one of four layouts: deadnet tier
 * selection, overclock point allocation, hero choice, or the in-test action list. Create stores
 * the mode flags and calls Build, which replaces the safe-area panel, the scrolling action list,
 * the scroll hint and the exit button. Most button actions call back into Game; the tier and
 * difficulty buttons change selectedDepth or preferences and call Build again. Update rebuilds
 * when the root size or safe area changes and, with a physical pad, scrolls the list so the
 * selected button stays in view. HandleMenuInput returns true when it has handled back or pause
 * input.
 */
using System;
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.SceneManagement;
using UnityEngine.InputSystem;
using UnityEngine.UI;
using Random = UnityEngine.Random;

namespace SeltaVik {
    public class EndgamePreviewMenu : MonoBehaviour {
        private Game game;
        /// <summary>
        /// Mode flags set once by Create. Deadnet selection takes priority over overclock, and
        /// overclock over choosing, both in Build and in Back.
        /// </summary>
        private bool choosing;
        private bool overclock;
        private bool deadnetSelection;
        /// <summary>
        /// Tier shown and deployed in deadnet selection. It survives rebuilds, so the tier buttons
        /// change it and then call Build to refresh their labels.
        /// </summary>
        private int selectedDepth;
        /// <summary>
        /// Buttons in the scrolling list, in creation order. The first one gets the initial
        /// selection, and the count names each new button.
        /// </summary>
        private readonly List<Button> actions = new List<Button>();
        private RectTransform root, safe, panel, content;
        private Text scrollHint;
        private ScrollRect scroll;
        /// <summary>
        /// Safe area and root size at the last Build. Update compares them to detect rotation or
        /// resizing.
        /// </summary>
        private Rect lastSafe;
        private Vector2 lastSize;
        /// <summary>
        /// Layout multiplier applied to every pixel size through S and Font. It is never below 1.
        /// </summary>
        private float unit = 1f;
        /// <summary>
        /// Most recently created menu, cleared by OnDestroy only if it still points at this
        /// instance.
        /// </summary>
        public static EndgamePreviewMenu Active { get; private set; }

        internal RectTransform SafePanel { get { return panel; } }

        internal int VisibleActionCount { get { return actions.Count; } }

        /// <summary>
        /// Scales a design-size value, so with unit 1.5 the usual button step S(64) becomes 96.
        /// </summary>
        private float S(float value) { return value * unit; }

        /// <summary>
        /// Scaled font size rounded to an integer, so Font(16) with unit 1.2 is 19.2, which rounds
        /// to 19.
        /// </summary>
        private int Font(float value) { return Mathf.RoundToInt(S(value)); }

        /// <summary>
        /// selectedDepth starts at the highest unlocked tier only for deadnet selection inside an
        /// active preview, and at 1 otherwise. Active is assigned before Build runs.
        /// </summary>
        public static EndgamePreviewMenu Create(Game game, Transform parent, bool choosing,
                                                bool overclock = false, bool deadnetSelection = false) {
            RectTransform root = UI.Rect(parent, "EndgamePreviewMenu");
            UI.Fill(root);
            EndgamePreviewMenu menu = root.gameObject.AddComponent<EndgamePreviewMenu>();
            menu.game = game;
            menu.choosing = choosing;
            menu.overclock = overclock;
            menu.root = root;
            menu.deadnetSelection = deadnetSelection;
            menu.selectedDepth = deadnetSelection && EndgamePreview.Active
                ? EndgameAccount.MaxDepth : 1;
            Active = menu;
            menu.Build();
            return menu;
        }

        /// <summary>
        /// Anchors and pivots at the top-left, with y measured downward from the top, so At(rt, 16,
        /// 100, …) gives an anchored position of (16, -100).
        /// </summary>
        private static RectTransform At(RectTransform rt, float x, float y, float width, float height) {
            return UI.Place(rt, new Vector2(0, 1), new Vector2(x, -y),
                            new Vector2(width, height), new Vector2(0, 1));
        }
        /// <summary>
        /// Takes unscaled font sizes but already-scaled coordinates. The text wraps horizontally.
        /// </summary>
        private Text Label(Transform parent, string copy, float x, float y, float width, float height,
                           int size, Color color, string name, bool bold = false) {
            Text text = UI.Text(parent, copy, Font(size), color, TextAnchor.UpperLeft, bold, name);
            text.horizontalOverflow = HorizontalWrapMode.Wrap;
            At(text.rectTransform, x, y, width, height);
            return text;
        }
        /// <summary>
        /// Rebuilds the whole menu from the current mode and state, and is safe to call again from
        /// button callbacks and from Update.
        /// </summary>
        private void Build() {
            // Destroy only takes effect at the end of the frame, so the old panel is deactivated
            // first to keep it from drawing or being selected next to the new one.
            if (safe != null) { safe.gameObject.SetActive(false); Destroy(safe.gameObject); }
            actions.Clear();
            lastSafe = Screen.safeArea;
            lastSize = root.rect.size;
            // Keeps on-screen size roughly stable on small canvases: a scale factor of 0.5 gives
            // unit 1.8, while a factor of 2 gives 0.45, which is raised to 1. The 0.01 floor
            // prevents dividing by zero.
            unit = Mathf.Max(1f, 0.9f / Mathf.Max(0.01f,
                root.GetComponentInParent<Canvas>().scaleFactor));
            // The dim backdrop lives on root, not on the safe area, so it survives rebuilds and is
            // created only once.
            if (root.Find("Dim") == null)
                UI.Fill(UI.Image(root, Art.Square, new Color(0.008f, 0.013f, 0.025f, 0.96f),
                                 "Dim", true).rectTransform);
            safe = UI.Rect(root, "SafeArea");
            UI.Fill(safe);
            // Converts the safe area from pixels to normalized anchors. For example, an xMin of
            // 120 on a 2400-pixel screen gives 0.05. Max(1, …) guards against a zero screen size.
            safe.anchorMin = new Vector2(lastSafe.xMin / Mathf.Max(1, Screen.width),
                                          lastSafe.yMin / Mathf.Max(1, Screen.height));
            safe.anchorMax = new Vector2(lastSafe.xMax / Mathf.Max(1, Screen.width),
                                          lastSafe.yMax / Mathf.Max(1, Screen.height));
            safe.offsetMin = safe.offsetMax = Vector2.zero;
            // Forces a layout pass so safe.rect reflects the new anchors before the panel size is
            // measured from it.
            Canvas.ForceUpdateCanvases();
            // The panel is at most 760 by 820 scaled units and leaves an S(8) margin on each side
            // inside the safe area.
            float width = Mathf.Min(S(760), safe.rect.width - S(16));
            float height = Mathf.Min(S(820), safe.rect.height - S(16));
            panel = UI.PanelBox(safe, new Color(0.024f, 0.029f, 0.046f, 0.99f), "PreviewPanel").rectTransform;
            UI.Place(panel, new Vector2(0.5f, 0.5f), Vector2.zero, new Vector2(width, height));
            float contentWidth = width - S(32);
            Text title = Label(panel, deadnetSelection
                ? "DEADNET TEST\n(NO STORY SPOILERS)"
                : overclock
                ? "ENDGAME TEST / OVERCLOCK"
                : "ENDGAME TEST\n(NO STORY SPOILERS)",
                S(16), S(12), contentWidth, S(70), 24, UI.Gold, "PreviewTitle", true);
            // The title is placed first at a provisional height, then resized to its preferred
            // height, with a minimum of S(56). The intro below is handled the same way.
            float titleHeight = Mathf.Max(S(56), title.preferredHeight);
            At(title.rectTransform, S(16), S(12), contentWidth, titleHeight);
            string info = choosing
                ? "Choose one of the four original heroes. Start at level 30 / Overclock 1 with a Mythic class kit. Test rewards and loadouts use a separate save."
                : GameData.Classes[game.chosen].name + " • Level " + game.hero.level +
                  " / Overclock " + EndgameAccount.Rank +
                  "\nTest save • Campaign save untouched";
            if (deadnetSelection) {
                // Keeps the tier within 1..MaxDepth before it is displayed or used for deployment.
                selectedDepth = Mathf.Clamp(selectedDepth, 1, EndgameAccount.MaxDepth);
                info = Difficulty.Names[Difficulty.Current] + " • Tier " + selectedDepth +
                       " / " + EndgameAccount.MaxDepth +
                       " unlocked • Cap " +
                       EndgameAccount.DeadnetTierCap(Difficulty.Current) +
                       "\nFill the kill meter, then beat the guardian within 15:00.";
            }
            Text intro = Label(panel, info, S(16), S(20) + titleHeight, contentWidth, S(96),
                16, UI.Paper, "PreviewInfo");
            float introHeight = Mathf.Max(S(48), intro.preferredHeight);
            At(intro.rectTransform, S(16), S(20) + titleHeight, contentWidth, introHeight);
            // Stacks a top margin of S(12), the title, a gap of S(8), the intro and a gap of
            // S(12). With a title of 56, an intro of 48 and a height of 820, top is 136 and the
            // list view gets 820 − 136 − 148 = 536.
            float top = S(32) + titleHeight + introHeight;
            float footerHeight = S(148);
            float viewHeight = Mathf.Max(S(72), height - top - footerHeight);
            RectTransform view = At(UI.Image(panel, Art.Square, Color.clear, "ActionView", true)
                .rectTransform, S(16), top, contentWidth, viewHeight);
            // Clips buttons to the view so list items scrolled out of range are hidden.
            view.gameObject.AddComponent<RectMask2D>();
            scroll = view.gameObject.AddComponent<ScrollRect>();
            scroll.horizontal = false;
            scroll.vertical = true;
            scroll.movementType = ScrollRect.MovementType.Clamped;
            scroll.scrollSensitivity = S(30);
            scroll.viewport = view;
            content = UI.Rect(view, "Actions");
            // Content stretches across the view and grows downward from its top edge, so each At y
            // offset positions a button. Its height is set after all items are added.
            content.anchorMin = new Vector2(0, 1);
            content.anchorMax = new Vector2(1, 1);
            content.pivot = new Vector2(0.5f, 1);
            content.anchoredPosition = Vector2.zero;
            scroll.content = content;
            // Running offset down the list; each item adds its height plus an S(8) gap.
            float y = 0;
            if (deadnetSelection) {
                // The lambda reads selectedDepth when clicked. Every tier change rebuilds, so this
                // matches the label.
                Add("DEPLOY / TIER " + selectedDepth,
                    () => game.PreviewDeadnet(selectedDepth), contentWidth, y); y += S(64);
                Add("DIFFICULTY / " + Difficulty.Names[Difficulty.Current].ToUpperInvariant(),
                    () => { Prefs.difficulty = Difficulty.Cycle(Prefs.difficulty);
                            selectedDepth = EndgameAccount.MaxDepth;
                            game.SaveLoadout(true); Build(); }, contentWidth, y); y += S(64);
                Add("PREVIOUS TIER",
                    () => { selectedDepth = Mathf.Max(1, selectedDepth - 1); Build(); },
                    contentWidth, y); y += S(64);
                Add("NEXT TIER",
                    () => { selectedDepth = Mathf.Min(EndgameAccount.MaxDepth, selectedDepth + 1); Build(); },
                    contentWidth, y); y += S(64);
                Add("HIGHEST UNLOCKED TIER",
                    () => { selectedDepth = EndgameAccount.MaxDepth; Build(); },
                    contentWidth, y); y += S(64);
            } else if (overclock) {
                Add("RESPEC OVERCLOCK / FREE", () => {
                    EndgameAccount.Respec(game.chosen);
                    game.hero.RecalculateEquipment(); game.SaveLoadout(true);
                    game.ShowPreviewOverclock();
                }, contentWidth, y); y += S(64);
                // Each category gets a heading whose available points are that category's total
                // minus what the current hero has spent in it, followed by its stats. All stats
                // are scanned for every category.
                for (int category = 0; category < EndgameAccount.Categories.Length; category++) {
                    Label(content, EndgameAccount.Categories[category].ToUpperInvariant() + " / " +
                          (EndgameAccount.CategoryPoints(category) -
                           EndgameAccount.Spent(game.chosen, category)) + " POINTS AVAILABLE", S(4), y,
                          contentWidth - S(8), S(28), 15, UI.Gold, "Category" + category, true);
                    y += S(34);
                    foreach (var stat in EndgameAccount.Stats) {
                        if (stat.category != category) continue;
                        // An empty reason marks a stat shown as buyable, with the add prompt in
                        // normal colour. Any other reason is shown instead of the prompt, in muted
                        // colour, though the button still responds.
                        string reason = EndgameAccount.Reason(game.chosen, stat.id);
                        string text = stat.name + " • " +
                            EndgameAccount.RankOf(game.chosen, stat.id) + " / " +
                            (stat.max == 0 ? "NO CAP" : stat.max.ToString()) + "\n" +
                            stat.description + (reason.Length > 0 ? "\n" + reason : "\nA / SELECT: ADD ONE POINT");
                        Button button = Add(text, () => {
                            // If Buy refuses, nothing changes. On success, equipment is
                            // recalculated, the loadout is saved and the overclock screen is shown
                            // again.
                            if (!EndgameAccount.Buy(game.chosen, stat.id, 1)) return;
                            game.hero.RecalculateEquipment(); game.SaveLoadout(true);
                            game.ShowPreviewOverclock();
                        }, contentWidth, y, S(94));
                        // Stat buttons are S(94) tall with a smaller font to fit three or more
                        // lines. The step of S(102) keeps the S(8) gap.
                        button.GetComponentInChildren<Text>().fontSize = Font(14);
                        button.GetComponentInChildren<Text>().color = reason.Length == 0 ? UI.Paper : UI.Muted;
                        y += S(102);
                    }
                }
            } else if (choosing) {
                // Blurbs are indexed in parallel with EndgamePreview.Heroes, so that array must
                // not hold more than these four entries.
                string[] lines = {"Ranged fire / precision / evasion",
                                  "Lightning / arcane / frost",
                                  "Plasma / drones / defense",
                                  "Hammer / shields / holy tech"};
                for (int i = 0; i < EndgamePreview.Heroes.Length; i++) {
                    // Copied into a per-iteration local so each button's lambda starts its own
                    // hero.
                    string kind = EndgamePreview.Heroes[i];
                    Button button = Add(GameData.Classes[kind].name.ToUpperInvariant() + "\n" + lines[i],
                        () => game.StartEndgamePreview(kind), contentWidth, y, S(86));
                    Sprite portrait = NarrativeCatalog.Portrait(kind);
                    if (portrait != null) {
                        Image image = UI.Image(button.transform, portrait, Color.white, "HeroPortrait");
                        image.preserveAspect = true;
                        // The portrait spans x = 7 to 67 on the button's left edge. The caption is
                        // inset by 72 from the left to clear it, with 5 from top and bottom and 8
                        // from the right.
                        UI.Place(image.rectTransform, new Vector2(0, 0.5f), new Vector2(S(7), 0),
                                 new Vector2(S(60), S(70)), new Vector2(0, 0.5f));
                        Text heroText = button.GetComponentInChildren<Text>();
                        heroText.rectTransform.offsetMin = new Vector2(S(72), S(5));
                        heroText.rectTransform.offsetMax = new Vector2(-S(8), -S(5));
                        heroText.alignment = TextAnchor.MiddleLeft;
                    }
                    y += S(94);
                }
            } else {
                // During a deadnet or slam run, only resume and leave are offered before the
                // shared actions. Otherwise, haven and lobby entries appear when they apply.
                if (game.InDeadnet || game.InSlam) {
                    Add("RESUME TEST RUN", game.Resume, contentWidth, y); y += S(64);
                    Add("LEAVE RUN / RETURN", game.ReturnEndgamePreview, contentWidth, y); y += S(64);
                } else {
                    if (game.InHaven) {
                        Add("RESUME / EXPLORE " + game.HavenTitle.ToUpperInvariant(), game.Resume,
                            contentWidth, y); y += S(64);
                        Add("FULL HUB MAP", game.ShowMap,
                            contentWidth, y); y += S(64);
                        Add("HUB TRANSIT", game.ShowPreviewHubTransit,
                            contentWidth, y); y += S(64);
                    }
                    Add("DEADNET / CHOOSE TIER", game.menus.ShowPreviewDeadnet,
                        contentWidth, y); y += S(64);
                    Add("SERVER SLAM / ROUND 1", () => game.StartSlam(),
                        contentWidth, y); y += S(64);
                    if (game.PreviewLobby) {
                        Add("VISIT ARLINGTON HAVEN", () => game.VisitPreviewHub("arlington"),
                            contentWidth, y);
                        y += S(64);
                        Add("VISIT CAPITAL REFUGE", () => game.VisitPreviewHub("capital"),
                            contentWidth, y);
                        y += S(64);
                    }
                }
                // These five entries appear at the end in every in-test state.
                Add("FORGE", game.ShowForge, contentWidth, y); y += S(64);
                Add("INVENTORY", game.ShowInventory, contentWidth, y); y += S(64);
                Add("SKILLS / HUD LAYOUT", game.ShowSkills, contentWidth, y); y += S(64);
                Add("OVERCLOCK / ALLOCATE POINTS", game.ShowPreviewOverclock, contentWidth, y); y += S(64);
                // Returns to the lobby first, then reopens this menu in choosing mode.
                Add("CHANGE TEST HERO", () => { game.ReturnPreviewLobby(); game.menus.ShowPreviewMenu(true); },
                    contentWidth, y); y += S(64);
            }
            // Sets the content height to the final running offset. For example, eight standard
            // buttons give 8 × S(64), including the trailing gap.
            content.sizeDelta = new Vector2(0, y);
            // The hint sits at the top of the footer band, with the note below it and the exit
            // button at the bottom.
            scrollHint = Label(panel, "", S(16), height - footerHeight + S(2), contentWidth,
                               S(26), 14, UI.Gold, "ScrollHint", true);
            UpdateScrollHint();
            // Recomputes the hint on every scroll change, not only once after building.
            scroll.onValueChanged.AddListener(_ => UpdateScrollHint());
            Text note = Label(panel, deadnetSelection
                ? "Highest tier: 8+ min left unlocks +3 • 4+ min +2 • <4 min +1\nSeparate test save • Training guardian"
                : "Separate test save • Training bosses\nNo story unlocks. Reload opens your normal profile.",
                S(16), height - footerHeight + S(30), contentWidth, S(54), 14, UI.Muted, "PreviewNote");
            note.verticalOverflow = VerticalWrapMode.Truncate;
            // Chooses the label from the same conditions Back uses, so the button text matches
            // where it leads.
            string exit = deadnetSelection || overclock ||
                          (choosing && EndgamePreview.Active)
                ? "BACK TO TEST MENU"
                : choosing ? "BACK TO MAIN MENU" : "EXIT TEST / MAIN MENU";
            At(UI.Button(panel, exit, Back, Font(16), "PreviewExit").transform as RectTransform,
               S(16), height - S(58), contentWidth, S(50));
            // Gives keyboard and pad navigation an initial target in the new list.
            if (actions.Count > 0 && EventSystem.current != null)
                EventSystem.current.SetSelectedGameObject(actions[0].gameObject);
        }
        /// <summary>
        /// Adds a list button at the given y offset, with a default height of S(56). Callers step
        /// by S(64), which leaves an S(8) gap.
        /// </summary>
        private Button Add(string label, Action action, float width, float y, float height = 0) {
            Button button = UI.Button(content, label, action, Font(16),
                "PreviewAction" + actions.Count);
            At(button.transform as RectTransform, 0, y, width, height > 0 ? height : S(56));
            // Lets drags and wheel input that start on the button still scroll the list.
            button.gameObject.AddComponent<PreviewActionDrag>().scroll = scroll;
            actions.Add(button);
            return button;
        }
        /// <summary>
        /// Sub-screens and in-preview hero choice return to the test menu. Otherwise it leaves the
        /// preview if one is active, or opens the main menu.
        /// </summary>
        private void Back() {
            if (deadnetSelection || overclock || (choosing && EndgamePreview.Active))
                game.ShowEndgamePreviewMenu();
            else if (EndgamePreview.Active) game.ExitEndgamePreview();
            else game.ShowMenu();
        }
        private void UpdateScrollHint() {
            if (scrollHint == null || scroll == null) return;
            // Only overflow of more than S(4) counts. anchoredPosition.y runs from 0 at the top to
            // maxY at the bottom. For example, with content 800 and viewport 536, maxY is 264, so
            // y = 100 shows "below" and y = 262 shows "above".
            bool overflow = content.rect.height > scroll.viewport.rect.height + S(4);
            float maxY = Mathf.Max(0, content.rect.height - scroll.viewport.rect.height);
            scrollHint.text = !overflow ? ""
                : content.anchoredPosition.y < maxY - S(4)
                ? "MORE OPTIONS BELOW • SWIPE / SCROLL ↓"
                : "MORE OPTIONS ABOVE • SWIPE / SCROLL ↑";
        }

        /// <summary>
        /// Escape, pad east or select triggers Back. Pause resumes the game only outside hero
        /// choice and the lobby, but is reported as handled in every case.
        /// </summary>
        public bool HandleMenuInput() {
            if (Controls.MobileLandscapeBlocked) return false;
            if (!isActiveAndEnabled) return false;
            var pad = Controls.UsingPhysicalPad ? Controls.ActivePad : null;
            if ((Keyboard.current != null && Keyboard.current.escapeKey.wasPressedThisFrame) ||
                (pad != null && (pad.buttonEast.wasPressedThisFrame ||
                                 pad.selectButton.wasPressedThisFrame))) { Back(); return true; }
            if (Controls.Pressed(Act.Pause)) {
                if (!choosing && !game.PreviewLobby) game.Resume();
                return true;
            }
            return false;
        }

        private void Update() {
            // Freezes any scroll inertia while input is blocked.
            if (Controls.MobileLandscapeBlocked) { scroll?.StopMovement(); return; }
            // A size or safe-area change rebuilds the layout and skips auto-scrolling on this
            // frame.
            if (lastSize != root.rect.size || lastSafe != Screen.safeArea) {
                Build(); return;
            }
            if (!Controls.UsingPhysicalPad || EventSystem.current == null) return;
            GameObject selected = EventSystem.current.currentSelectedGameObject;
            if (selected == null || !selected.transform.IsChildOf(content)) return;
            RectTransform selection = selected.transform as RectTransform;
            // Buttons sit at negative anchored y, so negating gives the distance from the content
            // top, in the same units as content.anchoredPosition.y.
            float selectionTop = -selection.anchoredPosition.y;
            float selectionBottom = selectionTop + selection.rect.height;
            float viewTop = content.anchoredPosition.y;
            float viewBottom = viewTop + scroll.viewport.rect.height;
            // Scrolls just enough to reveal the selection. With a viewport of 536, a view top of 0
            // and a button at 512 of height 94, the bottom is 606, which is past 536, so the
            // target is 70.
            float target = selectionBottom > viewBottom ? selectionBottom - scroll.viewport.rect.height :
                           selectionTop < viewTop ? selectionTop : viewTop;
            // Clamps to the valid range, so the target never shows space past either end. While a
            // list button is selected, this sets the position every frame.
            content.anchoredPosition = new Vector2(0, Mathf.Clamp(
                target, 0, Mathf.Max(0, content.rect.height - scroll.viewport.rect.height)));
        }
        /// <summary>
        /// Clears only its own registration, so destroying an older menu does not clear a newer
        /// one.
        /// </summary>
        private void OnDestroy() { if (Active == this) Active = null; }
        /// <summary>
        /// Forwards drag and scroll events from a button to the list's ScrollRect.
        /// </summary>
        private sealed class PreviewActionDrag : MonoBehaviour, IBeginDragHandler, IDragHandler,
                                                 IEndDragHandler, IScrollHandler {
            public ScrollRect scroll;
            public void OnBeginDrag(PointerEventData e) {
                // Marks the press as a drag so releasing it does not also click the button.
                e.eligibleForClick = false;
                scroll.OnBeginDrag(e);
            }
            public void OnDrag(PointerEventData e) { scroll.OnDrag(e); }
            public void OnEndDrag(PointerEventData e) { scroll.OnEndDrag(e); }
            public void OnScroll(PointerEventData e) { scroll.OnScroll(e); }
        }
    }
}
