/*
 * Styles key-prompt labels and runs a modal overlay for choosing a character's Echo on the skills
 * screen. ButtonGlyph009 attaches to a Text label, pairs it with a background image and outline,
 * and restyles them through Paint; Desktop, Row and Mobile each call Paint with their own sizes
 * and then lay out the background. CampaignEchoScreen001.Create builds its own canvas, disables
 * the skills panel's CanvasGroup and records itself in the static Active. Build lays out the whole
 * panel and runs again after each equip attempt and whenever the screen size, safe area or
 * equipped Echo changes. Close or OnDestroy restore the skills panel and clear Active.
 */
using UnityEngine;
using UnityEngine.SceneManagement;
using UnityEngine.UI;
using UnityEngine.EventSystems;
using UnityEngine.InputSystem;

namespace SeltaVik
{
    // Reusable keycap glyph: styles a text label and its background as a key
    // pill, or as a coloured face-button disc when a controller is in use.
    public sealed class ButtonGlyph009 : MonoBehaviour
    {
        internal static readonly Color KeyBackground = V.Hex("0b0e12",1f);
        internal static readonly Color KeyInk = V.Hex("f4f7ff",1f);
        internal static readonly Color KeyBorder = V.Hex("8996a8",1f);
        /// <summary>
        /// True when a physical pad is in use, or when Controls.Bot exists and has its displayPad
        /// flag set.
        /// </summary>
        internal static bool ControllerMode { get { return Controls.UsingPhysicalPad || (Controls.Bot != null && Controls.Bot.displayPad); } }
        internal Text Label { get; private set; }
        internal Image Background { get; private set; }
        internal bool IsController { get; private set; }
        internal bool IsXboxFace { get; private set; }
        internal int StyleUpdates { get; private set; }
        Outline rim;
        /// <summary>
        /// These fields cache the last styled state so Paint can skip restyling. measuredWidth
        /// holds the label's preferred width from the last full Paint and sets the pill width in
        /// Desktop and Row.
        /// </summary>
        string previousKey; int previousFont; bool previousPad, styled;
        float measuredWidth; Vector2 previousDesktopSize;

        /// <summary>
        /// Creates a pill background under the label's parent when none is passed, and adds an
        /// Outline to that background when no border is given.
        /// </summary>
        internal static ButtonGlyph009 Attach(Text label, Image background = null, Outline border = null)
        {
            var k = label.gameObject.AddComponent<ButtonGlyph009>();
            k.Label = label;
            k.Background = background ?? UI.Image(label.transform.parent, Art.Pill, KeyBackground, "Keycap009", false);
            k.rim = border ?? k.Background.gameObject.AddComponent<Outline>();
            int old = label.transform.GetSiblingIndex();
            // Places the background directly before the label so it draws behind it. With the
            // label at 3 and a new background appended at 5, the background goes to 3 and the
            // label to 4. With the background at 1, it moves to 2, because removing it first
            // shifts the label down to 2.
            k.Background.transform.SetSiblingIndex(old - (k.Background.transform.GetSiblingIndex() < old ? 1 : 0));
            k.Background.raycastTarget = label.raycastTarget = false;
            return k;
        }
        /// <summary>
        /// Only in controller mode, and only for the four single letters.
        /// </summary>
        internal static bool Face(string key, bool controller) { return controller && (key == "A" || key == "B" || key == "X" || key == "Y"); }
        internal static string Display(string key)
        {
            switch (key)
            {
                case "↑": return "UP";
                case "D-pad ↑": return "D-pad UP";
                case "D-pad →": return "D-pad >";
                default: return key;
            }
        }
        /// <summary>
        /// Outside controller mode every key gets KeyInk; in controller mode the four face letters
        /// get their own colours and everything else gets KeyInk.
        /// </summary>
        internal static Color Ink(string key, bool controller)
        {
            if (!controller) return KeyInk;
            switch (key)
            {
                case "A": return V.Hex("8eee5f",1f);
                case "B": return V.Hex("ff6863",1f);
                case "X": return V.Hex("67bfff",1f);
                case "Y": return V.Hex("ffe15e",1f);
                default: return KeyInk;
            }
        }
        // Reapplies only when the key, platform, or font size changes.
        internal void Paint(string key, bool controller, int font)
        {
            Label.text = key;
            // The text is set before the early return, so it is always current. The extra
            // Label.fontSize check forces a restyle if something else changed the label's size
            // since the last paint.
            if (styled && previousKey == key && previousPad == controller && previousFont == font && Label.fontSize == font) return;
            styled = true; previousKey = key; previousPad = controller; previousFont = font;
            IsController = controller; IsXboxFace = Face(key, controller);
            Label.font = Art.Body; Label.fontStyle = FontStyle.Bold; Label.fontSize = font; Label.resizeTextForBestFit = false;
            Label.alignment = TextAnchor.MiddleCenter;
            Label.horizontalOverflow = HorizontalWrapMode.Overflow;
            Label.verticalOverflow = VerticalWrapMode.Overflow;
            Label.color = Ink(key, controller);
            // Read after the font and overflow settings are applied, so the width reflects the new
            // style on a single line.
            measuredWidth = Label.preferredWidth;
            Background.sprite = IsXboxFace ? Art.Disc : Art.Pill;
            Background.type = IsXboxFace ? Image.Type.Simple : Image.Type.Sliced;
            Background.color = KeyBackground;
            // Face discs get an outline in their letter colour at 0.72 alpha; pills get the fixed
            // border colour.
            rim.effectColor = IsXboxFace ? V.A(Label.color, 0.72f) : KeyBorder;
            Label.raycastTarget = Background.raycastTarget = false;
            // Counts full restyles only; calls that return early are not counted.
            StyleUpdates++;
        }
        void FinishSize(float height, float outline)
        {
            rim.effectDistance = new Vector2(outline, -outline);
            // For sliced pills, scales the sprite border to the given height. With height 22 and
            // pixelsPerUnit 100: 127 / 11 = 11.545, / 100 ≈ 0.115. Mathf.Max guards against a zero
            // pixelsPerUnit.
            if (!IsXboxFace) Background.pixelsPerUnitMultiplier = (127f / (height * 0.5f)) / Mathf.Max(0.0001f, Background.pixelsPerUnit);
        }
        internal void Desktop(string key)
        {
            key = Display(key);
            bool controller = ControllerMode;
            Vector2 size = ((RectTransform)Label.transform.parent).rect.size;
            // Worked out before Paint, because Paint overwrites the previous values it compares
            // against. A change in parent size alone also counts.
            bool changedLayout = !styled || previousKey != key || previousPad != controller || previousFont != 16 || previousDesktopSize != size;
            Paint(key, controller, 16);
            if (!changedLayout) return;
            previousDesktopSize = size;
            // Discs are 22 square. Pills are the measured width + 10, clamped to at least 22 and
            // at most the parent width - 8. A width of 40 in a 100-wide parent gives 50; in a
            // 40-wide parent the cap is 32.
            float x = IsXboxFace ? 22 : Mathf.Clamp(measuredWidth + 10, 22, Mathf.Max(22, size.x - 8));
            var d = new Vector2(x, 22);
            // The label and background share one rect, anchored 4 units in from the parent's
            // bottom-right corner.
            UI.Place(Label.rectTransform, new Vector2(1,0), new Vector2(-4,4), d, new Vector2(1,0));
            UI.Place(Background.rectTransform, new Vector2(1,0), new Vector2(-4,4), d, new Vector2(1,0));
            // These override Paint's overflow settings: the text wraps and best-fits between 12
            // and 16. They are reapplied on every layout change, even when Paint returned early.
            Label.horizontalOverflow = HorizontalWrapMode.Wrap;
            Label.verticalOverflow = VerticalWrapMode.Truncate;
            Label.resizeTextForBestFit = true; Label.resizeTextMinSize = 12; Label.resizeTextMaxSize = 16;
            FinishSize(22, 0.75f);
        }
        internal void Row(string key, int font, float unitsPerPixel)
        {
            key = Display(key);
            Paint(key, ControllerMode, font);
            var t = Label.rectTransform; float h = t.rect.height;
            // Uses the label's current height. A disc is h square; a pill is the measured width
            // plus 8 scaled units, clamped between h and the label's width.
            float x = IsXboxFace ? h : Mathf.Clamp(measuredWidth + 8 * unitsPerPixel, h, t.rect.width);
            UI.Place(Background.rectTransform, t.anchorMin, t.anchoredPosition, new Vector2(x, h), t.pivot);
            // Shifts the background right by half the leftover width. A 100-wide label with a
            // 60-wide pill shifts it 20, which centres it when the pivot is on the left.
            Background.rectTransform.anchoredPosition += new Vector2((t.rect.width - x) * 0.5f, 0);
            FinishSize(h, 0.7f * unitsPerPixel);
        }
        /// <summary>
        /// Skips Display mapping and layout; it only styles the glyph and sizes the outline and
        /// slicing for a 20-unit height.
        /// </summary>
        internal void Mobile(string key, int font, float unitsPerPixel)
        {
            Paint(key, ControllerMode, font); FinishSize(20 * unitsPerPixel, 0.7f * unitsPerPixel);
        }
    }

    // Inferno Echo selection shown over the skill tree. It blocks the skill
    // screen underneath while open, lets the character equip its unlocked Echo
    // or revert to the original skills, and restores the skill screen on close.
    public sealed class CampaignEchoScreen001 : MonoBehaviour
    {
        /// <summary>
        /// At most one instance is open; Create returns the existing one instead of building a
        /// second.
        /// </summary>
        public static CampaignEchoScreen001 Active { get; private set; }
        /// <summary>
        /// Starts at -10 so it cannot match any frame before the first close.
        /// </summary>
        static int closedFrame = -10;
        Game game; Hero hero;
        RectTransform root, safe;
        CanvasGroup underlying;
        bool oldInteractable, oldRaycast, addedGroup;
        GameObject previousSelection, lastFocused;
        System.Action afterClose;
        ScrollRect scroll;
        Vector2 lastSize; Rect lastSafe;
        int openedFrame = -1;
        string notice = "";
        // The screen rebuilds when the equipped Echo changes behind it.
        string lastEcho;
        /// <summary>
        /// Also true on the frame the screen closed, so callers checking this flag still treat the
        /// press that closed it as consumed.
        /// </summary>
        internal static bool ConsumesInput { get { return Active != null || Time.frameCount == closedFrame; } }
        /// <summary>
        /// If any part fails (different hero, or no longer Skills mode), Build, Update and
        /// HandleMenuInput close the screen.
        /// </summary>
        bool Live { get { return game != null && hero != null && game.hero == hero && game.mode == GameMode.Skills; } }
        /// <summary>
        /// Excludes the opening frame, so the press that opened the screen cannot also trigger a
        /// button or close it.
        /// </summary>
        bool ActionReady { get { return Live && !Controls.MobileLandscapeBlocked && Time.frameCount > openedFrame; } }
        public static CampaignEchoScreen001 Create(Game game, RectTransform skills, System.Action onClose = null)
        {
            // Returns null when any precondition fails, including while the HUD layout screen is
            // open.
            if (game == null || game.hero == null || game.mode != GameMode.Skills || Controls.MobileLandscapeBlocked || HudLayoutScreen.Active != null) return null;
            if (Active != null) return Active;
            var canvas = UI.Canvas("InfernoEcho", 41);
            var scaler = canvas.GetComponent<CanvasScaler>();
            // Constant pixel size at scale 1 makes every layout number below equal screen pixels.
            scaler.uiScaleMode = CanvasScaler.ScaleMode.ConstantPixelSize; scaler.scaleFactor = 1;
            var c = canvas.gameObject.AddComponent<CampaignEchoScreen001>();
            c.game = game; c.hero = game.hero; c.root = (RectTransform)canvas.transform;
            c.afterClose = onClose; c.openedFrame = Time.frameCount;
            c.previousSelection = EventSystem.current?.currentSelectedGameObject;
            if (skills != null)
            {
                // Adds a CanvasGroup when the skills panel has none, and sets addedGroup so
                // Restore removes it again.
                c.underlying = skills.GetComponent<CanvasGroup>(); if (c.underlying == null) { c.underlying = skills.gameObject.AddComponent<CanvasGroup>(); c.addedGroup = true; }
                c.oldInteractable = c.underlying.interactable; c.oldRaycast = c.underlying.blocksRaycasts;
                c.underlying.interactable = c.underlying.blocksRaycasts = false;
            }
            // Active is set before Build because Build may call Close, and Close does nothing
            // unless Active is this instance.
            Active = c; c.Build(); return c;
        }
        static RectTransform At(RectTransform rect, float x, float y, float w, float h)
        {
            // Authoring y is measured downward from the parent's top edge.
            return UI.Place(rect, new Vector2(0,1), new Vector2(x,-y), new Vector2(w,h), new Vector2(0,1));
        }
        /// <summary>
        /// Lays the text out 1000 tall and forces a canvas update so preferredHeight reflects
        /// wrapping at this width. It then shrinks it to max(font + 8, preferred + 6): font 18 with
        /// preferred 40 gives 46. Returns that height for stacking.
        /// </summary>
        float Text(Transform parent, string value, float y, float width, int font, string name, Color color)
        {
            var t = UI.Text(parent, value, font, color, TextAnchor.UpperLeft, false, name);
            t.horizontalOverflow = HorizontalWrapMode.Wrap; t.verticalOverflow = VerticalWrapMode.Overflow;
            At(t.rectTransform, 0, y, width, 1000); Canvas.ForceUpdateCanvases();
            float h = Mathf.Max(font + 8, t.preferredHeight + 6); At(t.rectTransform, 0, y, width, h); return h;
        }
        Button Button(Transform parent, string value, string name, float y, float width, System.Action action, bool enabled = true)
        {
            // Every click is gated by ActionReady. The height is at least 44, or the wrapped text
            // height + 16.
            var b = UI.Button(parent, value, () => { if (ActionReady) action(); }, 18, name); b.interactable = enabled;
            At((RectTransform)b.transform, 0, y, width, 44); var text = b.GetComponentInChildren<Text>(); text.horizontalOverflow = HorizontalWrapMode.Wrap; Canvas.ForceUpdateCanvases(); At((RectTransform)b.transform, 0, y, width, Mathf.Max(44, text.preferredHeight + 16)); return b;
        }
        void Build()
        {
            if (!Live) { Close(false); return; }
            // A changed display/safe area is a fresh full rebuild.
            float scrollPosition = scroll != null ? scroll.verticalNormalizedPosition : 1;
            // Destroy, rather than keeping an inactive viewing frame around,
            // so rotation or safe-area changes cannot leave the original area
            // visible behind or beside the replacement panel.
            if (safe != null) { safe.gameObject.SetActive(false); Destroy(safe.gameObject); }
            // These snapshots are what Update compares to decide when to rebuild.
            lastSize = root.rect.size; lastSafe = Screen.safeArea; lastEcho = CampaignProgression.EquippedEcho(hero.kind);
            // The dim layer hangs off root, not the destroyed safe rect, so it is created only
            // once.
            if (root.Find("Dim") == null) UI.Fill(UI.Image(root, Art.Square, new Color(0,0,0,.86f), "Dim").rectTransform);
            safe = UI.Rect(root, "EchoSafeArea"); UI.Fill(safe);
            // Turns the safe area into anchor fractions, and Mathf.Max avoids dividing by zero. A
            // safe xMin of 120 on a 2400-wide screen gives 0.05.
            safe.anchorMin = new Vector2(lastSafe.xMin / Mathf.Max(1, Screen.width), lastSafe.yMin / Mathf.Max(1, Screen.height));
            safe.anchorMax = new Vector2(lastSafe.xMax / Mathf.Max(1, Screen.width), lastSafe.yMax / Mathf.Max(1, Screen.height));
            safe.offsetMin = safe.offsetMax = Vector2.zero;
            Canvas.ForceUpdateCanvases();
            // The panel fills the safe area up to a maximum size.
            const float panelMaxW = 820, panelMaxH = 760;
            // Keeps an 8 px margin each side: a 600-wide safe area gives a 584-wide panel.
            float width = Mathf.Min(panelMaxW, safe.rect.width - 16), height = Mathf.Min(panelMaxH, safe.rect.height - 16);
            var panel = UI.Place(UI.PanelBox(safe, UI.Panel, "EchoPanel").rectTransform, new Vector2(.5f,.5f), Vector2.zero, new Vector2(width,height));
            var heading = UI.Rect(panel, "Heading"); At(heading, 12, 10, width - 24, 44);
            Text(heading, hero.stats.name.ToUpperInvariant() + " / INFERNO ECHO", 0, width - 24, 22, "EchoTitle", UI.Gold);
            const float viewportY = 60, footerH = 52;
            // The space between the heading and the footer, at least 44. A panel 760 tall gives
            // 760 - 60 - 52 - 12 = 636.
            float viewportH = Mathf.Max(44, height - viewportY - footerH - 12);
            var viewport = At(UI.Rect(panel, "EchoViewport"), 12, viewportY, width - 36, viewportH);
            viewport.gameObject.AddComponent<RectMask2D>(); UI.Fill(UI.Image(viewport, Art.Square, Color.clear, "ScrollHit").rectTransform);
            var content = UI.Rect(viewport, "EchoContent"); content.anchorMin = new Vector2(0,1); content.anchorMax = new Vector2(1,1); content.pivot = new Vector2(0,1);
            scroll = viewport.gameObject.AddComponent<ScrollRect>(); scroll.viewport = viewport; scroll.content = content; scroll.horizontal = false; scroll.vertical = true; scroll.movementType = ScrollRect.MovementType.Clamped; scroll.scrollSensitivity = 42;
            var track = UI.Image(panel, Art.Square, V.A(UI.Gold,.15f), "EchoScrollTrack"); At(track.rectTransform, width - 20, viewportY, 8, viewportH);
            var slide = UI.Rect(track.transform, "Slide"); UI.Fill(slide); var thumb = UI.Image(slide, Art.Square, V.A(UI.Gold,.65f), "Thumb"); UI.Fill(thumb.rectTransform);
            // Navigation is off so controller focus never stops on the scrollbar.
            var bar = track.gameObject.AddComponent<Scrollbar>(); bar.handleRect = thumb.rectTransform; bar.targetGraphic = thumb; bar.direction = Scrollbar.Direction.BottomToTop; bar.navigation = new Navigation { mode = Navigation.Mode.None }; scroll.verticalScrollbar = bar; scroll.verticalScrollbarVisibility = ScrollRect.ScrollbarVisibility.AutoHide;

            float y = 0; float w = width - 36;
            // y is the running content height; each block adds its height plus a gap.
            y += Text(content, "One Echo can be active for this character. Earn it by clearing the first Inferno chapter. Change or revert it outside combat; skill points and equipment stay intact.", y, w, 18, "EchoExplanation", UI.Muted) + 12;

            Button selectionButton = null;
            var echo = CampaignEchoCatalog001.ForHero(hero.kind);
            if (echo != null)
            {
                // EndgamePreview forces locked no matter what progress is saved.
                bool unlocked = !EndgamePreview.Active && CampaignProgression.EchoUnlocked(hero.kind, echo.Id);
                bool active = unlocked && lastEcho == echo.Id;
                y += Text(content, echo.Name, y, w, 22, "EchoName", UI.Gold) + 6;
                y += Text(content, echo.Description, y, w, 18, "EchoDescription", UI.Paper) + 8;
                // Checked in order: preview profile, not in Inferno, not unlocked, active, then
                // plain unlocked.
                string status = EndgamePreview.Active ? "Campaign-only reward / the endgame test profile cannot activate Echoes." : !CampaignProgression.IsInferno(hero.kind) ? "Locked / complete this character's original story and commit to Inferno." : !unlocked ? "Locked / clear this character's first Inferno chapter." : active ? "ACTIVE / " + echo.Ability : "UNLOCKED / select its affected ability in your normal skill loadout.";
                y += Text(content, status, y, w, 18, "EchoState", V.Lighten(hero.stats.accent, .3f)) + 10;
                // Enabled only when unlocked and not already active. The height is read back
                // because Button may have grown it for wrapped text.
                var equip = Button(content, active ? "ECHO ACTIVE" : "EQUIP ECHO", "EchoEquip001", y, w, () => Select(echo.Id), unlocked && !active); selectionButton = equip; y += equip.GetComponent<RectTransform>().rect.height + 8;
            }
            // An empty id means revert. It is enabled only when an Echo is equipped and the
            // preview profile is off.
            var revert = Button(content, "REVERT TO ORIGINAL SKILLS", "EchoRevert001", y, w, () => Select(""), !EndgamePreview.Active && !string.IsNullOrEmpty(lastEcho)); y += revert.GetComponent<RectTransform>().rect.height + 8;
            // The notice from the last Select persists across rebuilds until the next Select.
            if (notice.Length > 0) y += Text(content, notice, y, w, 18, "EchoNotice", UI.Paper) + 8;
            content.sizeDelta = new Vector2(0, y + 8);
            // The scroll track is shown only when the content is taller than the viewport.
            track.gameObject.SetActive(y > viewportH);

            // Footer pins a single Back button at the panel's bottom edge,
            // below the scroll viewport.
            var footer = At(UI.Rect(panel, "Footer"), 12, height - 52, width - 24, 44);
            var back = Button(footer, "BACK TO SKILLS", "EchoBack001", 0, width - 24, () => Close(true));
            // Layout is forced first so the content size is known before the saved position is
            // applied.
            Canvas.ForceUpdateCanvases(); scroll.verticalNormalizedPosition = scrollPosition;
            // Focus goes to the equip button when it can be clicked, otherwise to Back.
            EventSystem.current?.SetSelectedGameObject(selectionButton != null && selectionButton.IsInteractable() ? selectionButton.gameObject : back.gameObject);
            // Recorded so Update does not treat the initial focus as a new focus and scroll to it.
            lastFocused = EventSystem.current?.currentSelectedGameObject;
        }
        void Select(string id)
        {
            if (!ActionReady) return;
            bool ok = CampaignProgression.TryEquipEcho(game, id, out notice);
            // On success the notice becomes a fixed message; on failure it keeps the text
            // TryEquipEcho wrote.
            notice = ok ? (id.Length == 0 ? "Original skill behavior restored." : "Echo equipped. Its affected ability keeps the same cost and timing.") : notice;
            Build();
        }
        void Update()
        {
            if (!Live) { Close(false); return; }
            // While blocked, it stops scroll inertia and skips rebuilds and focus tracking.
            if (Controls.MobileLandscapeBlocked) { scroll?.StopMovement(); return; }
            if (root.rect.size != lastSize || Screen.safeArea != lastSafe || CampaignProgression.EquippedEcho(hero.kind) != lastEcho) Build();
            // Keep a newly focused button inside the scroll viewport.
            var focused = EventSystem.current?.currentSelectedGameObject;
            // Reacts only when focus moves to something inside the scroll content.
            if (focused != lastFocused && focused != null && focused.transform.IsChildOf(scroll.content))
            {
                Canvas.ForceUpdateCanvases();
                var bounds = RectTransformUtility.CalculateRelativeRectTransformBounds(scroll.viewport, focused.transform);
                var viewportRect = scroll.viewport.rect;
                float y = scroll.content.anchoredPosition.y;
                // Keeps a 4 px margin. A viewport yMax of 0 with the item's top at 10 lowers y by
                // 14. The result is clamped between 0 and the content height minus the viewport
                // height.
                if (bounds.max.y > viewportRect.yMax - 4) y -= bounds.max.y - viewportRect.yMax + 4;
                if (bounds.min.y < viewportRect.yMin + 4) y += viewportRect.yMin + 4 - bounds.min.y;
                scroll.content.anchoredPosition = new Vector2(0, Mathf.Clamp(y, 0, Mathf.Max(0, scroll.content.rect.height - viewportRect.height)));
            }
            lastFocused = focused;
        }
        /// <summary>
        /// Always returns true, so input counts as handled while the screen exists. Nothing closes
        /// on the opening frame.
        /// </summary>
        public bool HandleMenuInput()
        {
            if (!Live) { Close(false); return true; }
            if (!ActionReady) return true;
            // Pause comes from the PC binding or a physical pad's select button.
            bool pressedPause = PcBindings.Check(Act.Pause, true) || (Controls.UsingPhysicalPad && Controls.ActivePad != null && Controls.ActivePad.selectButton.wasPressedThisFrame);
            if (Controls.RawPressed(Act.Back) || Controls.RawPressed(Act.SkillTree) || Controls.RawPressed(Act.Inventory) || pressedPause) Close();
            return true;
        }
        // Closing restores the skill screen underneath; with restore set, it
        // also returns the previous selection and invokes the close callback.
        public void Close(bool restore = true)
        {
            // Makes repeated Close calls and the Close inside Build harmless.
            if (Active != this) return;
            // Restore runs before reselecting, so the skills panel is interactable again when its
            // previous selection is reapplied.
            Active = null; closedFrame = Time.frameCount; root.gameObject.SetActive(false); Restore();
            // When the game has left Skills mode, neither the selection nor the callback is
            // restored.
            if (restore && Live) { if (previousSelection != null) EventSystem.current?.SetSelectedGameObject(previousSelection); afterClose?.Invoke(); }
            Destroy(root.gameObject);
        }
        void Restore()
        {
            // Clearing underlying makes a second call do nothing.
            if (underlying != null) { underlying.interactable = oldInteractable; underlying.blocksRaycasts = oldRaycast; if (addedGroup) Destroy(underlying); underlying = null; }
        }
        void OnDestroy()
        {
            // Covers destruction without Close. After a Close, Active is already null and Restore
            // does nothing, so only the references are cleared.
            Restore(); if (Active == this) { Active = null; closedFrame = Time.frameCount; } afterClose = null; previousSelection = lastFocused = null;
        }
    }

}
