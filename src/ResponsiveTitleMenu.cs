/*
 * Builds a title menu, or an extras menu, that fits the device safe area and scrolls vertically,
 * and a helper that wraps a hero's equipment appearance calls with labels for a menu. Create sets
 * the callbacks and calls Build, which lays out a logo, an optional heading, a clipped scroll view
 * of buttons and a hint line. Update rebuilds the whole layout when the root size or the safe area
 * changes, and keeps the button a gamepad has selected in view. Buttons pass their drag and
 * scroll-wheel events on to the scroll view.
 */
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.SceneManagement;
using UnityEngine.UI;

namespace SeltaVik
{
public class ResponsiveTitleMenu : MonoBehaviour
{
    Game game; System.Action newGame, settings; bool extras;
    RectTransform root, safe, content; ScrollRect scroll; Text cue; Rect lastSafe; Vector2 lastSize; float unit;
    public bool IsExtras => extras;

    float S(float value) => value * unit;
    int Font(float value) => Mathf.RoundToInt(S(value));
    public static ResponsiveTitleMenu Create(Game game, Transform parent, System.Action newGame, System.Action settings, bool extras = false)
    {
        var root = UI.Rect(parent, "ResponsiveTitle"); UI.Fill(root);
        var menu = root.gameObject.AddComponent<ResponsiveTitleMenu>();
        menu.game = game; menu.root = root; menu.newGame = newGame; menu.settings = settings; menu.extras = extras; menu.Build(); return menu;
    }

    static RectTransform At(RectTransform rt, float x, float y, float width, float height) =>
        UI.Place(rt, new Vector2(0, 1), new Vector2(x, -y), new Vector2(width, height), new Vector2(0, 1));
    void Build()
    {
        // Build also runs after a resize. Destroy only takes effect at the end of the frame, so
        // the old layout is hidden first to stop it drawing over the new one for that frame.
        if (safe != null) { safe.gameObject.SetActive(false); Destroy(safe.gameObject); }
        lastSafe = Screen.safeArea; lastSize = root.rect.size;
        // Sizes scale up only on canvases scaled below .95: a scale factor of 2 gives .475, which
        // is raised to 1, while .5 gives 1.9. The .01 floor keeps a zero scale factor from
        // dividing by zero.
        unit = Mathf.Max(1f, .95f / Mathf.Max(.01f, root.GetComponentInParent<Canvas>().scaleFactor));
        safe = UI.Rect(root, "SafeArea"); UI.Fill(safe);
        // Turns the safe area from pixels into anchor fractions: a 1000-pixel-wide screen with
        // xMin 40 gives .04. The floor of 1 keeps a zero-sized screen from dividing by zero.
        safe.anchorMin = new Vector2(lastSafe.xMin / Mathf.Max(1, Screen.width), lastSafe.yMin / Mathf.Max(1, Screen.height));
        safe.anchorMax = new Vector2(lastSafe.xMax / Mathf.Max(1, Screen.width), lastSafe.yMax / Mathf.Max(1, Screen.height));
        safe.offsetMin = safe.offsetMax = Vector2.zero;
        // Forces a layout pass so that safe.rect already reflects the new anchors when width and
        // height are read below.
        Canvas.ForceUpdateCanvases();
        float width = Mathf.Min(S(520), safe.rect.width - S(24)), height = safe.rect.height - S(16);
        var actions = UI.Rect(safe, "TitleActions");
        UI.Place(actions, new Vector2(.5f, .5f), Vector2.zero, new Vector2(width, height));
        // Use the supplied title logo when the asset is present.
        var logoSprite = Art.Plain("ui/title/fennoria_logo");
        float logoHeight = Mathf.Min(S(140), height * .19f);
        if (logoSprite) { var logo = UI.Image(actions, logoSprite, Color.white, "Logo"); logo.preserveAspect = true; At(logo.rectTransform, S(6), 0, width - S(12), logoHeight); }
        else At(UI.Text(actions, "FENNORIA", Font(32), UI.Gold, TextAnchor.MiddleCenter, true, "LogoText").rectTransform, 0, 0, width, logoHeight);
        if (extras) At(UI.Text(actions, "EXTRAS", Font(19), UI.Gold, TextAnchor.MiddleCenter, true, "ExtrasHeading").rectTransform, 0, logoHeight, width, S(28));
        // Space below the logo is 34 units when the extras heading is shown and 8 otherwise. The
        // bottom 34 units are kept for the hint line.
        float top = logoHeight + S(extras ? 34 : 8), bottom = S(34), viewHeight = height - top - bottom;
        var viewportImage = UI.Image(actions, Art.Square, Color.clear, "TitleView", true);
        var viewport = At(viewportImage.rectTransform, 0, top, width, viewHeight);
        viewport.gameObject.AddComponent<RectMask2D>();
        scroll = viewport.gameObject.AddComponent<ScrollRect>(); scroll.viewport = viewport; scroll.horizontal = false; scroll.vertical = true;
        scroll.movementType = ScrollRect.MovementType.Clamped; scroll.scrollSensitivity = S(32);
        content = UI.Rect(viewport, "Actions"); content.anchorMin = new Vector2(0, 1); content.anchorMax = new Vector2(1, 1); content.pivot = new Vector2(.5f, 1); content.anchoredPosition = Vector2.zero;
        scroll.content = content; float y = 0; Button first = null;
        // Each call stacks a button at the running y and then moves y down. Test buttons are 68
        // units tall with a step of 76, and normal buttons are 54 with a step of 62, so each gap
        // is 8 units.
        Button Add(string label, System.Action action, bool test = false)
        {
            var b = UI.Button(content, label, action, Font(test ? 17 : 19), test ? "EndgameTestLauncher" : "TitleChoice"); At(b.transform as RectTransform, S(2), y, width - S(4), S(test ? 68 : 54));
            PremiumUi001.MajorButton002(b, HeroUiTheme001.For(game.hero != null ? game.hero.kind : Prefs.chosenClass), false);
            // Without this forwarder a button would take the drag itself, and a swipe that starts
            // on a button would not scroll the list.
            var drag = b.gameObject.AddComponent<TitleActionDrag>(); drag.scroll = scroll; if (first == null) first = b;
            y += S(test ? 76 : 62);
            return b;
        }
        if (extras)
        {
            Add("ENDGAME TEST (NO STORY SPOILERS)", () => game.menus.ShowPreviewMenu(true), true);
            Add("BACK TO MAIN MENU", game.ShowMenu);
        }
        else
        {
            if (Prefs.hasRun) Add("CONTINUE", game.ContinueGame);
            Add("NEW GAME", newGame);
Add("ENDGAME TEST (NO STORY SPOILERS)", () => game.menus.ShowPreviewMenu(true), true);
            Add("SETTINGS", settings); Add("QUIT", Application.Quit);
        }
        // Content height is the sum of the steps, which sets how far the ScrollRect can move.
        content.sizeDelta = new Vector2(0, y);
        cue = UI.Text(actions, "", Font(14), UI.Muted, TextAnchor.MiddleCenter, false, "TitleScrollHint"); At(cue.rectTransform, 0, height - bottom, width, S(30)); UpdateCue();
        scroll.onValueChanged.AddListener(_ => UpdateCue());
        if (EventSystem.current != null && first != null) EventSystem.current.SetSelectedGameObject(first.gameObject);
    }
    void UpdateCue()
    {
        if (cue == null || scroll == null) return;
        // The content offset runs from 0 at the top to the overflow at the bottom. With content
        // 400 and viewport 300 the overflow is 100, so the hint reads "below" until the offset
        // reaches 96 and "above" after that.
        float overflow = Mathf.Max(0, content.rect.height - scroll.viewport.rect.height);
        cue.text = overflow > S(4)
            ? (content.anchoredPosition.y < overflow - S(4) ? "MORE OPTIONS BELOW • SWIPE / SCROLL ↓" : "MORE OPTIONS ABOVE • SWIPE / SCROLL ↑")
            : "Fennoria: Burn the System • Unity edition";
    }
    void Update()
    {
        if (Controls.MobileLandscapeBlocked) { scroll?.StopMovement(); return; }
        // Returns right after rebuilding so that no input is handled against the layout that was
        // just replaced.
        if (lastSize != root.rect.size || lastSafe != Screen.safeArea) { Build(); return; }
        if (extras && (Controls.Pressed(Act.Pause) || (Controls.UsingPhysicalPad && Controls.ActivePad.buttonEast.wasPressedThisFrame))) { game.ShowMenu(); return; }
        if (!Controls.UsingPhysicalPad || EventSystem.current == null) return;
        var selected = EventSystem.current.currentSelectedGameObject; if (selected == null || !selected.transform.IsChildOf(content)) return;
        // Buttons hang down from the content's top edge, so the negated y is each button's
        // distance from that edge.
        var item = selected.transform as RectTransform; float itemTop = -item.anchoredPosition.y, itemBottom = itemTop + item.rect.height;
        // Scrolls only as far as needed to show the button. With a 300 viewport at offset 0, a
        // button whose top is at 310 and whose height is 54 ends at 364, so the target becomes 64.
        float target = itemBottom > content.anchoredPosition.y + scroll.viewport.rect.height ? itemBottom - scroll.viewport.rect.height
            : itemTop < content.anchoredPosition.y ? itemTop : content.anchoredPosition.y;
        // The clamp keeps the offset between the top and the bottom of the overflow.
        content.anchoredPosition = new Vector2(0, Mathf.Clamp(target, 0, Mathf.Max(0, content.rect.height - scroll.viewport.rect.height)));
        UpdateCue();
    }
    sealed class TitleActionDrag : MonoBehaviour, IBeginDragHandler, IDragHandler, IEndDragHandler, IScrollHandler
    {
        public ScrollRect scroll;
        /// <summary>
        /// A drag is no longer treated as a click, so lifting the finger after a swipe does not
        /// press the button.
        /// </summary>
        public void OnBeginDrag(PointerEventData e) { e.eligibleForClick = false; scroll.OnBeginDrag(e); }
        public void OnDrag(PointerEventData e) => scroll.OnDrag(e);
        public void OnEndDrag(PointerEventData e) => scroll.OnEndDrag(e);
        public void OnScroll(PointerEventData e) => scroll.OnScroll(e);
    }
}
public sealed class EquipmentAppearanceInventory001
{
    readonly Hero hero;
    public const string EntryLabel = "APPEARANCE / TRANSMOG";
    public const string UseEquippedLabel = "USE EQUIPPED DESIGN";
    /// <summary>
    /// Owned appearances are seeded here, before any rows are asked for.
    /// </summary>
    public EquipmentAppearanceInventory001(Hero hero) { this.hero = hero; hero.SeedOwnedAppearance001(); }
    public string ToggleLabel => hero.EquipmentAppearanceDefault001 ? "DEFAULT CHARACTER APPEARANCE: ON" : "DEFAULT CHARACTER APPEARANCE: OFF";
    public string Explanation => "Equipment still grants its normal stats. Default appearance keeps your saved transmog and Style Atelier choices. Skill and trail styles remain active.";
    public string FormLabel => hero.EquipmentAppearanceForm001 == "mech" ? "MECH FORM" : hero.EquipmentAppearanceForm001 == "protocol" ? "PROTOCOL FORM" : "CHARACTER";
    public bool ToggleDefault() => hero.SetEquipmentDefaultAppearance001(!hero.EquipmentAppearanceDefault001);
    public System.Collections.Generic.List<AppearanceRow001> Rows(string slot) => hero.EquipmentAppearanceRows001(slot);
    /// <summary>
    /// A null row, or one that cannot be selected, is turned down before the hero is called.
    /// </summary>
    public bool Select(string slot, AppearanceRow001 row) => row != null && row.CanSelect && hero.SelectEquipmentAppearance001(slot, row.Key);
    public bool UseEquipped(string slot) => hero.UseEquippedAppearance001(slot);
    public bool CanUseEquipped(string slot) => hero.HasEquipmentTransmogSelection001(slot);
    /// <summary>
    /// Returns null when the slot is not in the hero's appearance plan.
    /// </summary>
    public AppearanceSlot001 SlotStatus(string slot) { AppearanceSlot001 status; return hero.EquipmentAppearancePlan001().TryGetValue(slot, out status) ? status : null; }
}
}
