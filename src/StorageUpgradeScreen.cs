/*
 * Builds a modal overlay where the player can buy the next backpack or personal stash tier for the
 * game's hero. Create keeps a single static Active screen, remembers the current UI selection and
 * builds the layout. Update rebuilds everything when the root size or safe area changes, and
 * scrolls the selected button into view. Each Build destroys and recreates the SafeArea subtree,
 * restoring focus by GameObject name. Buy passes the purchase to StorageUpgrades.TryBuy and
 * rebuilds. Close restores the earlier selection and runs the caller's callback.
 */
using System; using UnityEngine; using UnityEngine.UI; using UnityEngine.InputSystem;
namespace SeltaVik {
/// <summary>Compact modal for irreversible personal storage upgrades.</summary>
public class StorageUpgradeScreen : MonoBehaviour {
    public static StorageUpgradeScreen? Active { get; private set; }
    Game game = null!; Hero hero = null!; RectTransform root = null!, safe = null!; string message = "";
    ScrollRect? upgradeScroll; GameObject? previousSelection; Action? afterClose; Vector2 lastSize; Rect lastSafe; float unit;
    public static StorageUpgradeScreen Create(Game game, Transform parent, Action? onClose = null) {
        // A second call returns the open screen and ignores the new parent and onClose.
        if (Active != null) return Active;
        var root=UI.Rect(parent,"StorageUpgradeScreen"); UI.Fill(root); root.SetAsLastSibling();
        var s=root.gameObject.AddComponent<StorageUpgradeScreen>(); s.game=game; s.hero=game.hero; s.root=root; s.afterClose=onClose;
        // The selection is captured before Build selects a button here, so Close can restore it.
        s.previousSelection=UnityEngine.EventSystems.EventSystem.current?.currentSelectedGameObject; Active=s; s.Build(); return s;
    }
    float S(float size)=>size*unit;
    /// <summary>
    /// For example, with unit 1.8 a size of 17 becomes 30.6, which rounds to 31.
    /// </summary>
    int Font(int size)=>Mathf.RoundToInt(S(size));
    /// <summary>
    /// Anchor and pivot sit at the top-left, so y counts downward from the parent's top: y=10
    /// becomes an offset of -10.
    /// </summary>
    static RectTransform At(RectTransform rt,float x,float y,float w,float h)=>UI.Place(rt,new Vector2(0,1),new Vector2(x,-y),new Vector2(w,h),new Vector2(0,1));
    Text Label(Transform parent,string text,float x,float y,float w,float h,int size,Color color,string name,bool title=false){
        var t=UI.Text(parent,text,Font(size),color,title:title,name:name); At(t.rectTransform,x,y,w,h); return t;
    }
    void Update(){
        // While blocked, resizing and auto-scroll are skipped and any scroll inertia is halted.
        if(Controls.MobileLandscapeBlocked){upgradeScroll?.StopMovement();return;}
        // Build stores both values, so a change triggers exactly one rebuild.
        if(lastSize!=root.rect.size || lastSafe!=Screen.safeArea) Build();
        var selected=UnityEngine.EventSystems.EventSystem.current?.currentSelectedGameObject;
        // Only a selection inside the scroll content whose parent is a RectTransform (a buy button
        // inside its row) drives scrolling.
        if(upgradeScroll==null || selected==null || !selected.transform.IsChildOf(upgradeScroll.content) || selected.transform.parent is not RectTransform parent) return;
        var row=(RectTransform)selected.transform;
        // Both offsets are negative from top anchors, so they are negated: a stacked second row at
        // -262 with its button at -190 gives top 452.
        float top=-parent.anchoredPosition.y-row.anchoredPosition.y, height=row.rect.height;
        float currentTop=upgradeScroll.content.anchoredPosition.y, viewport=upgradeScroll.viewport.rect.height;
        // With top 452, height 50, viewport 300 and content at 0, the bottom check fires and
        // content moves to 202.
        if(top<currentTop) upgradeScroll.content.anchoredPosition=new Vector2(0,top);
        else if(top+height>currentTop+viewport) upgradeScroll.content.anchoredPosition=new Vector2(0,top+height-viewport);
    }
    public bool HandleMenuInput() {
        if (Controls.MobileLandscapeBlocked) return false;
        Gamepad? p = Controls.UsingPhysicalPad ? Controls.ActivePad : null; Keyboard? k = Keyboard.current;
        // Returning true tells the caller the input was used.
        if (p != null && (p.buttonEast.wasPressedThisFrame || p.startButton.wasPressedThisFrame || p.selectButton.wasPressedThisFrame) ||
            k != null && (k.escapeKey.wasPressedThisFrame || k.iKey.wasPressedThisFrame)) { Close(); return true; } return false;
    }
    void Build(string? focus=null){
        var current=UnityEngine.EventSystems.EventSystem.current?.currentSelectedGameObject;
        // Without an explicit focus, the current selection's name is kept so a resize rebuild
        // keeps focus.
        if(focus==null && current!=null) focus=current.name;
        // Destroy is deferred to the end of the frame, so the old subtree is hidden first to avoid
        // showing two panels.
        if(safe!=null){safe.gameObject.SetActive(false); UnityEngine.Object.Destroy(safe.gameObject);}
        // A canvas scale of 0.5 gives unit 1.8, while a scale of 2 gives 0.45, which is raised to
        // 1. The 0.01 floor avoids dividing by zero.
        lastSize=root.rect.size; lastSafe=Screen.safeArea; float canvasUnit=root.GetComponentInParent<Canvas>().scaleFactor; unit=Mathf.Max(1,0.9f/Mathf.Max(0.01f,canvasUnit));
        // Dim lives outside SafeArea, so it is created once and survives rebuilds.
        if(root.Find("Dim")==null)UI.Fill(UI.Image(root,Art.Square,new Color(0,0,0,.92f),"Dim").rectTransform);
        // The safe area becomes fractional anchors; the Max(1) guards avoid division by zero on a
        // zero-sized screen.
        safe=UI.Rect(root,"SafeArea"); UI.Fill(safe,0); safe.anchorMin=new Vector2(lastSafe.xMin/Mathf.Max(1,Screen.width),lastSafe.yMin/Mathf.Max(1,Screen.height));
        safe.anchorMax=new Vector2(lastSafe.xMax/Mathf.Max(1,Screen.width),lastSafe.yMax/Mathf.Max(1,Screen.height));
        // Forcing a canvas update makes safe.rect reflect the new anchors before the panel size is
        // computed.
        safe.offsetMin=safe.offsetMax=Vector2.zero; Canvas.ForceUpdateCanvases();
        float width=Mathf.Min(S(920),safe.rect.width-S(16)), height=Mathf.Min(S(620),safe.rect.height-S(16));
        var panel=UI.PanelBox(safe,null,"StoragePanel").rectTransform; UI.Place(panel,new Vector2(.5f,.5f),Vector2.zero,new Vector2(width,height));
        float pad=S(12), inner=width-2*pad;
        Label(panel,"STORAGE UPGRADES",pad,S(10),inner,S(32),24,UI.Gold,"StorageTitle",true);
        Label(panel,$"{hero.stats.name} • {hero.gold} GOLD",pad,S(48),inner,S(28),18,hero.stats.accent.Lighten(.25f),"StorageGold");
        var help=Label(panel,"Personal upgrades for this hero. Each purchase adds space without moving or consuming your gear.",pad,S(82),inner,S(46),17,UI.Paper,"StorageHelp");
        // The help text may wrap past its box, so the list starts below its preferred height.
        float scrollY=S(92)+Mathf.Max(S(38),help.preferredHeight);
        // 104 units stay free at the bottom for the notice and the BACK button.
        var scroll=At(UI.Rect(panel,"UpgradeScroll"),pad,scrollY,inner,Mathf.Max(S(80),height-scrollY-S(104)));
        scroll.gameObject.AddComponent<RectMask2D>(); UI.Fill(UI.Image(scroll,Art.Square,Color.clear,"ScrollHit").rectTransform);
        var content=UI.Rect(scroll,"Content"); content.anchorMin=new Vector2(0,1);content.anchorMax=new Vector2(1,1);content.pivot=new Vector2(0,1);content.sizeDelta=Vector2.zero;
        var sr=scroll.gameObject.AddComponent<ScrollRect>(); upgradeScroll=sr; sr.content=content;sr.viewport=scroll;sr.horizontal=false;sr.vertical=true;sr.movementType=ScrollRect.MovementType.Clamped;sr.scrollSensitivity=S(42);
        // When the inner width is below 660 units, the rows stack vertically.
        bool stack=inner<S(660); float rowW=stack?inner:(inner-S(12))/2f, rowH=S(250);
        Button? first=null,focused=null;
        for(int which=0;which<2;++which){
            bool stash=which==1; int tier=StorageUpgrades.Tier(hero,stash), cost=StorageUpgrades.Cost(hero,stash), capacity=StorageUpgrades.Capacity(hero,stash);
            var row=At(UI.PanelBox(content,UI.Panel,stash?"StashUpgrade":"BackpackUpgrade").rectTransform,stack?0:which*(rowW+S(12)),stack?which*(rowH+S(12)):0,rowW,rowH);
            float rp=rowW-S(24);
            Label(row,stash?"PERSONAL STASH":"BACKPACK",S(12),S(10),rp,S(28),22,UI.Gold,"UpgradeName",true);
            string nextGain=stash?"+20":"+10";
            string state=$"TIER {tier}/3  •  {capacity} CELLS\n{(tier<3?$"Next: {nextGain} cells / {cost} gold":"Fully expanded")}";
            // Each recovery row counts as 10 cells.
            if(stash && hero.storageRecoveryRows>0)state+=$"\nIncludes {hero.storageRecoveryRows*10} recovery cells.";
            Label(row,state,S(12),S(48),rp,S(64),17,UI.Paper,"UpgradeState");
            string schedule=stash?$"Tier 1: 120 cells / 1,000 gold\nTier 2: 140 cells / 3,000 gold\nTier 3: 160 cells / 6,000 gold":
                $"Tier 1: 50 cells / 500 gold\nTier 2: 60 cells / 1,500 gold\nTier 3: 70 cells / 3,500 gold";
            Label(row,schedule,S(12),S(116),rp,S(66),17,UI.Muted,"UpgradeTiers");
            // A for loop shares one variable across iterations, so without this copy both
            // callbacks would see 2.
            int capturedWhich=which;
            var button=UI.Button(row,tier>=3?"MAXIMUM TIER":$"BUY TIER {tier+1} / {cost} GOLD",()=>Buy(capturedWhich==1),Font(17),stash?"BuyStashUpgrade":"BuyBackpackUpgrade");
            At((RectTransform)button.transform,S(12),S(190),rp,S(50));
            // The button is only enabled when Reason returns an empty string.
            button.interactable=StorageUpgrades.Reason(hero,stash).Length==0;
            if(first==null && button.interactable)first=button;
            // Focus only returns to a button that is still enabled, so after buying tier 3 it
            // falls back to another button.
            if(button.name==focus && button.interactable)focused=button;
        }
        // Content height lets the ScrollRect scroll; side-by-side rows need one row's height.
        content.sizeDelta=new Vector2(0,stack?2*rowH+S(12):rowH);
        // The message from the last purchase stays here until the next purchase replaces it.
        Label(panel,message.Length>0?message:"Gold purchases are permanent; gear and combat stats are unchanged.",pad,height-S(98),inner,S(36),17,UI.Paper,"StorageNotice");
        var back=UI.Button(panel,"BACK",Close,Font(18),"StorageBack");At((RectTransform)back.transform,pad,height-S(54),inner,S(50));
        if(focus=="StorageBack")focused=back;
        Canvas.ForceUpdateCanvases(); UnityEngine.EventSystems.EventSystem.current?.SetSelectedGameObject((focused??first??back).gameObject);
    }
    /// <summary>
    /// Build is given the button's name so focus returns to it after the rebuild.
    /// </summary>
    void Buy(bool stash){bool ok=StorageUpgrades.TryBuy(hero,stash,out message);game.sound.Play(ok?"portal":"denied");game.hud.Refresh();Build(stash?"BuyStashUpgrade":"BuyBackpackUpgrade");}
    /// <summary>
    /// Active is cleared first so the callback can open a new screen. The root is hidden at once
    /// because Destroy is deferred.
    /// </summary>
    void Close(){Active=null;root.gameObject.SetActive(false);if(previousSelection!=null)UnityEngine.EventSystems.EventSystem.current?.SetSelectedGameObject(previousSelection);Destroy(gameObject);afterClose?.Invoke();}
    /// <summary>
    /// Clears Active only if it still points here, for when the object is destroyed without Close.
    /// </summary>
    void OnDestroy(){if(Active==this)Active=null;}
}
}
