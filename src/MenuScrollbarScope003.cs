/*
 * A scope component watches its hierarchy and the current hero identity, and when either changes
 * it gives every ScrollRect beneath it, inactive ones included, an installer carrying the matching
 * theme. The installer adopts a scrollbar already assigned to its ScrollRect, or builds its own
 * themed rail beside the viewport when there is none. Each late update it shows an owned rail only
 * while content overflows the viewport. It then sizes and places that rail from the viewport's
 * corners in canvas-scaled units and keeps it ordered after the viewport. The scope's installing
 * flag stops child additions made during installation from marking it dirty again.
 */
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.UI;

namespace SeltaVik {
public sealed class MenuScrollbarScope003 : MonoBehaviour {
    bool dirty=true;
    bool installing;
    string identity;
    /// <summary>
    /// True for sort order 20 or above unless the name is "LandscapeRequired"; for example order 25
    /// named "Shop" is true, order 10 is false.
    /// </summary>
    internal static bool IsMenuCanvas(string name,int order) => order>=20 && name!="LandscapeRequired";
    internal static void MarkDirty(Transform parent) {
        if (parent==null) return;
        // The search starts at the parent itself and includes inactive objects.
        var scope=parent.GetComponentInParent<MenuScrollbarScope003>(true);
        if (scope!=null && !scope.installing) scope.dirty=true;
    }
    void OnEnable()=>dirty=true;
    void OnTransformChildrenChanged() { if (!installing) dirty=true; }
    void LateUpdate() {
        // The live hero's kind is used when a game and hero exist, otherwise the stored chosen
        // class; any change re-themes every bar.
        var next=Game.I!=null && Game.I.hero!=null ? Game.I.hero.kind : Prefs.chosenClass;
        if (identity!=next) { identity=next; dirty=true; }
        if (!dirty) return;
        // Dirty is cleared before installing, and the finally block resets installing even if
        // Attach throws.
        dirty=false;
        installing=true;
        try {
            var theme=HeroUiTheme001.For(identity);
            var scrolls=GetComponentsInChildren<ScrollRect>(true);
            for (int i=0;i<scrolls.Length;i++) MenuScrollbars003.Attach(scrolls[i],theme);
        } finally { installing=false; }
    }
}

/// <summary>
/// A high execution order makes this LateUpdate run after default-order scripts, so rails are laid
/// out from final rects.
/// </summary>
[DefaultExecutionOrder(12000)]
public sealed class MenuScrollbars003 : MonoBehaviour {
    ScrollRect scroll;
    HeroUiTheme001 theme;
    Canvas canvas;
    Scrollbar vertical,horizontal;
    /// <summary>
    /// Set only for bars made by CreateBar; adopted bars are never hidden, moved or destroyed here.
    /// </summary>
    bool ownVertical,ownHorizontal;
    /// <summary>
    /// Reused for GetWorldCorners so no array is allocated per frame.
    /// </summary>
    readonly Vector3[] corners=new Vector3[4];
    internal static void Attach(ScrollRect target,HeroUiTheme001 identity) {
        if (target==null) return;
        var installer=target.GetComponent<MenuScrollbars003>();
        // One installer per ScrollRect; a repeat Attach reuses it and refreshes theme and canvas.
        if (installer==null) installer=target.gameObject.AddComponent<MenuScrollbars003>();
        installer.scroll=target;
        installer.theme=identity??HeroUiTheme001.For(null);
        installer.canvas=target.GetComponentInParent<Canvas>();
        installer.EnsureBars();
    }
    void EnsureBars() {
        if (scroll==null || scroll.viewport==null || scroll.content==null) return;
        // Reconciling first picks up a scrollbar swapped in or destroyed since the last pass.
        ReconcileBars();
        if (scroll.vertical && vertical==null) {
            vertical=scroll.verticalScrollbar;
            if (vertical==null) {
                vertical=CreateBar(true);
                ownVertical=true;
                scroll.verticalScrollbar=vertical;
                scroll.verticalScrollbarVisibility=ScrollRect.ScrollbarVisibility.AutoHide;
            }
        }
        if (scroll.horizontal && horizontal==null) {
            horizontal=scroll.horizontalScrollbar;
            if (horizontal==null) {
                horizontal=CreateBar(false);
                ownHorizontal=true;
                scroll.horizontalScrollbar=horizontal;
                scroll.horizontalScrollbarVisibility=ScrollRect.ScrollbarVisibility.AutoHide;
            }
        }
        if (ownVertical) {
            // Checking before assigning avoids writing an unchanged value every frame.
            var visibility=scroll.vertical ? ScrollRect.ScrollbarVisibility.AutoHide : ScrollRect.ScrollbarVisibility.Permanent;
            if (scroll.verticalScrollbarVisibility!=visibility) scroll.verticalScrollbarVisibility=visibility;
        }
        if (ownHorizontal) {
            var visibility=scroll.horizontal ? ScrollRect.ScrollbarVisibility.AutoHide : ScrollRect.ScrollbarVisibility.Permanent;
            if (scroll.horizontalScrollbarVisibility!=visibility) scroll.horizontalScrollbarVisibility=visibility;
        }
    }
    void ReconcileBars() {
        if (scroll==null) return;
        Reconcile(scroll.verticalScrollbar,ref vertical,ref ownVertical);
        Reconcile(scroll.horizontalScrollbar,ref horizontal,ref ownHorizontal);
    }
    static void Reconcile(Scrollbar current,ref Scrollbar remembered,ref bool owned) {
        // Nothing changes while the ScrollRect still holds the remembered bar and that bar is
        // adopted or still alive. If an owned bar was destroyed, both sides read as null and owned
        // is set. Reconcile retires it, adopts null, and EnsureBars then builds a new one.
        if (remembered==current && (!owned || remembered!=null)) return;
        if (owned) Retire(remembered);
        remembered=current;
        owned=false;
    }
    static void Retire(Scrollbar ownedBar) {
        if (ownedBar==null) return;
        // Deactivating hides the bar at once, because Destroy only takes effect at the end of the
        // frame.
        ownedBar.gameObject.SetActive(false);
        Destroy(ownedBar.gameObject);
    }
    Scrollbar CreateBar(bool isVertical) {
        // The rail becomes a sibling of the viewport, falling back to the ScrollRect itself.
        var parent=scroll.viewport.parent as RectTransform;
        if (parent==null) parent=(RectTransform)scroll.transform;
        var rail=UI.Image(parent,Art.Square,V.A(Color.Lerp(theme.Ink,theme.Edge,0.35f),0.85f),isVertical?"MenuVerticalScrollbar003":"MenuHorizontalScrollbar003",true);
        var area=UI.Rect(rail.transform,"SlidingArea003");
        UI.Fill(area,1f);
        var thumb=UI.Image(area,Art.Square,theme.Accent,"ScrollbarThumb003",false);
        UI.Fill(thumb.rectTransform,0f);
        var bar=rail.gameObject.AddComponent<Scrollbar>();
        bar.handleRect=thumb.rectTransform;
        bar.targetGraphic=thumb;
        bar.direction=isVertical?Scrollbar.Direction.BottomToTop:Scrollbar.Direction.LeftToRight;
        // Navigation is off so keyboard or gamepad focus skips the bar.
        bar.navigation=new Navigation{mode=Navigation.Mode.None};
        bar.interactable=true;
        // Created hidden; UpdateRail shows it only on overflow.
        rail.gameObject.SetActive(false);
        return bar;
    }
    void OnDisable() {
        ReconcileBars();
        if (ownVertical && vertical!=null) vertical.gameObject.SetActive(false);
        if (ownHorizontal && horizontal!=null) horizontal.gameObject.SetActive(false);
    }
    void OnDestroy() {
        ReconcileBars();
        // The ScrollRect is cleared only if it still points at this bar, so a bar assigned since
        // then is kept.
        if (ownVertical) { if (scroll!=null && scroll.verticalScrollbar==vertical) scroll.verticalScrollbar=null; Retire(vertical); }
        if (ownHorizontal) { if (scroll!=null && scroll.horizontalScrollbar==horizontal) scroll.horizontalScrollbar=null; Retire(horizontal); }
    }
    void LateUpdate() {
        if (scroll==null || scroll.viewport==null || scroll.content==null) return;
        EnsureBars();
        // The 0.01 tolerance ignores float noise when content and viewport are nearly equal.
        if (ownVertical) UpdateRail(vertical,true,scroll.vertical && scroll.content.rect.height>scroll.viewport.rect.height+0.01f);
        if (ownHorizontal) UpdateRail(horizontal,false,scroll.horizontal && scroll.content.rect.width>scroll.viewport.rect.width+0.01f);
        if (ownVertical) PlaceOwnedRailAfter(vertical,scroll.viewport);
        // Horizontal follows the owned vertical rail, giving the order viewport, vertical,
        // horizontal.
        if (ownHorizontal) PlaceOwnedRailAfter(horizontal,ownVertical && vertical!=null ? vertical.transform : scroll.viewport);
    }
    static void PlaceOwnedRailAfter(Scrollbar bar,Transform anchor) {
        if (bar==null || anchor==null || bar.transform.parent!=anchor.parent) return;
        int current=bar.transform.GetSiblingIndex(),wanted=anchor.GetSiblingIndex();
        // With anchor at 3, a bar at 5 goes to 4. A bar at 1 goes to 3, because removing it shifts
        // the anchor down to 2.
        int target=wanted+(current>=wanted?1:0);
        if (current!=target) bar.transform.SetSiblingIndex(target);
    }
    void UpdateRail(Scrollbar bar,bool isVertical,bool overflow) {
        if (bar==null) return;
        if (bar.gameObject.activeSelf!=overflow) bar.gameObject.SetActive(overflow);
        if (!overflow) return;
        var rail=(RectTransform)bar.transform;
        var outer=rail.parent as RectTransform;
        if (outer==null) return;
        scroll.viewport.GetWorldCorners(corners);
        Vector2 corner=new Vector2(float.PositiveInfinity,float.PositiveInfinity),max=new Vector2(float.NegativeInfinity,float.NegativeInfinity);
        // Corners are mapped into the parent's space; corner ends as the box minimum and max as
        // its maximum.
        for (int i=0;i<corners.Length;i++) { var p=(Vector2)outer.InverseTransformPoint(corners[i]); corner=Vector2.Min(corner,p); max=Vector2.Max(max,p); }
        // Realized is local units per screen pixel; a scaleFactor of 2 gives 0.5, so gap 1, inset
        // 5 and minimum thickness 2.
        float realized=1f/Mathf.Max(0.1f,canvas!=null ? canvas.scaleFactor : 1f),gap=2f*realized,inset=10f*realized;
        // This is the free space right of the viewport for a vertical rail, or below it for a
        // horizontal one.
        float along=isVertical ? outer.rect.xMax-max.x : corner.y-outer.rect.yMin;
        float thickness=Mathf.Min(inset,Mathf.Max(0f,along-gap-realized));
        // At scale 1, 14 free units give thickness 10 outside the viewport. 5 free units give 2,
        // which is under 4, so a 4-unit rail is drawn inside the viewport edge and its image stops
        // taking raycasts.
        bool touchable=thickness>=4f*realized; if (!touchable) thickness=4f*realized;
        if (isVertical) UI.Place(rail,Vector2.zero,new Vector2((touchable?max.x+gap:max.x-thickness)-outer.rect.xMin,corner.y+gap-outer.rect.yMin),new Vector2(thickness,Mathf.Max(1f,max.y-corner.y-gap*2)),Vector2.zero);
        else UI.Place(rail,Vector2.zero,new Vector2(corner.x+gap-outer.rect.xMin,(touchable?corner.y-gap-thickness:corner.y)-outer.rect.yMin),new Vector2(Mathf.Max(1f,max.x-corner.x-gap*2),thickness),Vector2.zero);
        var image=bar.GetComponent<Image>();
        if (image!=null) { image.color=V.A(Color.Lerp(theme.Ink,theme.Edge,0.35f),0.85f); image.raycastTarget=touchable; }
        if (bar.targetGraphic!=null) { bar.targetGraphic.color=theme.Accent; bar.targetGraphic.raycastTarget=true; }
        float railSpan=isVertical ? rail.rect.height : rail.rect.width;
        // This keeps the thumb at least 18 pixels long; a 360-unit rail at scale 1 gives a minimum
        // size of 0.05.
        bar.size=Mathf.Max(bar.size,Mathf.Min(1f,18f*realized/Mathf.Max(1f,railSpan)));
    }
}
}
