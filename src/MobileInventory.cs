/*
 * Builds and runs a full-screen gear overlay on its own canvas: an equipped-slot panel, a bag,
 * stash and stats tab area, an action row and an item inspector modal. The whole widget tree under
 * one surface is destroyed and rebuilt by Refresh whenever the screen size, safe area, storage
 * rows or pad-versus-touch mode change, and after every gear action. Refresh picks the premium or
 * the legacy layout, and each ends with UpdateDetails, ModalNavigation and EnsureFocus in that
 * order. Selection is kept as an item uid string and controller focus as string keys, so both
 * survive a rebuild that replaces every button. Update drives stick scrolling, focus repair and
 * the hover highlight, while HandleControllerInput handles shoulder and face buttons and reports
 * whether it consumed them.
 */
using System;
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.InputSystem;
using UnityEngine.UI;
namespace SeltaVik
{
 public partial class MobileInventory:MonoBehaviour
 {
  /// <summary>
  /// lastSize starts at -9999 and the row counts at -1, so the first Update never matches the
  /// snapshot and performs the initial build. Nothing is drawn before that.
  /// </summary>
  Game game;Hero hero;RectTransform root,surface,inspector,premiumInspectorShade003;Vector2 lastSize=new Vector2(-9999,-9999);Rect lastSafeArea;int backpackRows=-1,stashRows=-1;
  /// <summary>
  /// selected and destination hold an item uid and a ring slot key, with an empty string meaning
  /// none. bagScroll is a normalized position where 1 is the top, carried from the old scroll view
  /// into each rebuilt one.
  /// </summary>
  string selected="",notice="",destination="";float bagScroll=1f;ScrollRect detailScroll;
  /// <summary>
  /// focus holds a key such as "tab:1", "item:&lt;uid&gt;", "equip" or "detail:close". focusKeys
  /// maps the live button objects back to those keys, and it is cleared and refilled on every
  /// rebuild together with the uid-to-tile and uid-to-outline maps.
  /// </summary>
  string focus="";readonly Dictionary<GameObject,string> focusKeys=new Dictionary<GameObject,string>();readonly Dictionary<string,Button> itemButtons=new Dictionary<string,Button>();readonly Dictionary<string,Outline> frames=new Dictionary<string,Outline>();
  /// <summary>
  /// tab is 0 for the bag, 1 for the stash and 2 for stats. The tab bar, the list choice in Refresh
  /// and the shoulder cycling all use this numbering.
  /// </summary>
  int tab;bool inspecting;ScrollRect bag;Text selectionLabel,details;Button equipButton,transferButton,inspectButton,inspectorEquip,inspectorTransfer,ringLeft,ringRight,closeButton,inspectorClose,firstTile;
  /// <summary>
  /// This is the selected object as last seen by Update. EnsureVisible runs only when the selection
  /// changes, not on every frame.
  /// </summary>
  GameObject lastFocus;
  // 017/018 focus ownership isolates the item for a hover, tap or stick move without changing sorting.
  string pointerItem018="";
  /// <summary>
  /// Holds the uid whose tile currently carries the highlight, or an empty string when no tile is
  /// highlighted.
  /// </summary>
  internal string HighlightedItemUid018{get;private set;}="";
  internal InventoryFocusHighlight018 Highlight018=>itemHighlight018;
  /// <summary>
  /// Each entry gives a slot key, a rectangle measured from the equipped panel's top-left with y
  /// growing downward, and the label shown while the slot is empty. Only the legacy layout reads
  /// this table.
  /// </summary>
  static readonly (string,Rect,string)[] Slots={("head",new Rect(104,0,44,44),"HEAD"),("amulet",new Rect(156,0,44,44),"AMU"),("weapon",new Rect(0,48,52,88),"MAIN"),("body",new Rect(96,48,60,82),"BODY"),("offhand",new Rect(200,48,52,88),"OFF"),("hands",new Rect(0,144,44,44),"HAND"),("ring_left",new Rect(52,144,44,44),"L"),("belt",new Rect(104,144,44,44),"BELT"),("ring_right",new Rect(156,144,44,44),"R"),("feet",new Rect(208,144,44,44),"FEET")};
  bool padHints;InventoryFocusHighlight018 itemHighlight018;
  Text premiumItemName001,premiumItemGrade001;Image premiumItemIcon001;float premiumInspectorHeader001;
  static readonly Color Selected=V.Hex("ffcf6a");
  internal bool Inspecting=>inspecting;
  internal string SelectedId=>selected;
  internal ScrollRect BagScroll=>bag;
  internal ScrollRect DetailScroll=>detailScroll;
  /// <summary>
  /// Constant pixel size with a scale of 1 makes every coordinate in the layout code a screen
  /// pixel. The overlay is only attached here; its widgets appear on the first Update.
  /// </summary>
  public static MobileInventory Create(Game g)
  {
   var canvas=UI.Canvas("MobileInventory",30);var scaler=canvas.GetComponent<CanvasScaler>();
   scaler.uiScaleMode=CanvasScaler.ScaleMode.ConstantPixelSize;scaler.scaleFactor=1f;
   var overlay=canvas.gameObject.AddComponent<MobileInventory>();overlay.game=g;overlay.hero=g.hero;overlay.root=(RectTransform)canvas.transform;
   return overlay;
  }
  /// <summary>
  /// Anchors and pivots the rect at its parent's top-left and turns a downward y into Unity's
  /// upward axis. For example, At(rt,10,20,w,h) sets anchoredPosition to (10,-20).
  /// </summary>
  static RectTransform At(RectTransform rt,float x,float y,float w,float h)
  {rt.anchorMin=rt.anchorMax=new Vector2(0,1);rt.pivot=new Vector2(0,1);rt.anchoredPosition=new Vector2(x,-y);rt.sizeDelta=new Vector2(w,h);return rt;}
  static Text Label(Transform parent,string value,float x,float y,float w,float h,int size,Color color,bool heading=false)
  {var text=UI.Text(parent,value,size,color,TextAnchor.MiddleLeft,heading);At(text.rectTransform,x,y,w,h);text.horizontalOverflow=HorizontalWrapMode.Wrap;return text;}
  static Button Btn(Transform parent,string label,float x,float y,float w,float h,Action click,int size=18)
  {var button=UI.Button(parent,label,click,size);At((RectTransform)button.transform,x,y,w,h);return button;}
  /// <summary>
  /// Runs only while the game is in inventory mode and no other screen owns input. It rebuilds on
  /// any layout change, then updates the highlight, and on a pad also repairs focus and scrolls.
  /// </summary>
  void Update()
  {
   // While the landscape block is active, inertia is stopped so neither list keeps drifting behind
   // it.
   if(Controls.MobileLandscapeBlocked){ClearItemHighlight018();bag?.StopMovement();detailScroll?.StopMovement();return;}
   if(game.mode!=GameMode.Inventory||EquipmentAppearanceScreen001.ConsumesInventoryInput||StorageUpgradeScreen.Active!=null){ClearItemHighlight018();return;}
   // Compares the current state against the snapshot Refresh stores. A single difference, such as
   // a new storage row or a pad being connected, causes a full rebuild.
   if(root.rect.size!=lastSize||Screen.safeArea!=lastSafeArea||backpackRows!=hero.BackpackCapacityRows||stashRows!=hero.StashCapacityRows||padHints!=Controls.UsingPhysicalPad)Refresh();
   UpdateItemHighlight018();
   // Touch and mouse input stop here; focus repair and stick scrolling apply only to a physical
   // pad.
   if(!Controls.UsingPhysicalPad)return;
   EnsureFocus();
   var pad=Controls.ActivePad;if(pad==null||!pad.added)return;
   // Navigation can move the selected cell over the edge. Bring that cell in, not merely the viewport.
   var now=EventSystem.current?.currentSelectedGameObject;if(now!=lastFocus){lastFocus=now;if(now!=null)EnsureVisible(now.transform as RectTransform);}
   // The right stick scrolls the detail view while inspecting, and the bag only on the stats tab.
   // Item tabs scroll by moving focus, which EnsureVisible follows.
   var stickY=pad.rightStick.ReadValue().y;
   var scroll=inspecting?detailScroll:(tab==2?bag:null);
   // A dead zone of 0.22 applies, and the view must be taller than its viewport. Full deflection
   // moves 320 px per second of unscaled time, so about 5.1 px at 0.016 s. Pushing up lowers the
   // offset toward the top, clamped to the range 0 to content height minus viewport height.
   if(scroll!=null&&Mathf.Abs(stickY)>.22f&&scroll.content.rect.height>scroll.viewport.rect.height)
   {var range=scroll.content.rect.height-scroll.viewport.rect.height;scroll.content.anchoredPosition=new Vector2(0,Mathf.Clamp(scroll.content.anchoredPosition.y-stickY*320*Time.unscaledDeltaTime,0,range));scroll.StopMovement();}
  }
  /// <summary>
  /// Also drops any pointer override, because the tile it named may be about to be destroyed.
  /// </summary>
  void ClearItemHighlight018()
  {
   pointerItem018=HighlightedItemUid018="";itemHighlight018?.Clear();
  }
  void UpdateItemHighlight018()
  {
   // A hovered tile overrides the selection only outside the inspector and only without a pad.
   // Otherwise the selected item is highlighted.
   var uid=!inspecting&&!Controls.UsingPhysicalPad&&pointerItem018.Length>0?pointerItem018:selected;
   // The highlight is cleared when the uid has no tile in this build or its tile is hidden, for
   // example when the item sits on a tab that is not shown.
   if(uid.Length==0||!itemButtons.TryGetValue(uid,out var button)||button==null||!button.gameObject.activeInHierarchy)
   {HighlightedItemUid018="";itemHighlight018?.Clear();return;}
   // The highlight component is added on first use and then reused across rebuilds, since it lives
   // on the overlay object and not under the surface.
   if(itemHighlight018==null)itemHighlight018=gameObject.AddComponent<InventoryFocusHighlight018>();
   HighlightedItemUid018=uid;itemHighlight018.Show((RectTransform)button.transform);
  }
  /// <summary>
  /// Returns true when the press was consumed. The appearance screen swallows all input. East
  /// closes the inspector before anything else is checked. Shoulders cycle tabs only outside the
  /// inspector, while West equips and North transfers in either state.
  /// </summary>
  public bool HandleControllerInput()
  {
   if(EquipmentAppearanceScreen001.ConsumesInventoryInput)return true;
   if(Controls.MobileLandscapeBlocked)return false;
   if(!Controls.UsingPhysicalPad)return false;var pad=Controls.ActivePad;if(pad==null||!pad.added||surface==null)return false;
   if(pad.buttonEast.wasPressedThisFrame&&inspecting){CloseDetails();return true;}
   if(!inspecting&&(pad.leftShoulder.wasPressedThisFrame||pad.rightShoulder.wasPressedThisFrame))
   {tab=(tab+(pad.rightShoulder.wasPressedThisFrame?1:2))%3;notice="";focus="tab:"+tab;Refresh(false);return true;}
   if(pad.buttonWest.wasPressedThisFrame){EquipSelected();return true;}
   if(pad.buttonNorth.wasPressedThisFrame){TransferSelected();return true;}
   return false;
  }
  /// <summary>
  /// Records the button's focus key and names the object after it, so the key can be found again
  /// after the next rebuild.
  /// </summary>
  Button Track(Button button,string id)
  {focusKeys[button.gameObject]=id;button.name="Inventory:"+id;return button;}
  /// <summary>
  /// Only a selected object that has a tracked key updates focus; otherwise the previous key is
  /// kept.
  /// </summary>
  void CaptureFocus(){var selected=EventSystem.current?.currentSelectedGameObject;if(selected!=null&&focusKeys.TryGetValue(selected,out var id))focus=id;}
  /// <summary>
  /// Keeps a valid current selection. Otherwise it moves selection to the remembered key, then the
  /// selected item's tile, then the first item tile, then Close. While inspecting it chooses Equip
  /// if interactable and Close if not.
  /// </summary>
  void EnsureFocus()
  {
   if(!Controls.UsingPhysicalPad||surface==null||EventSystem.current==null)return;
   // Preserve valid modal navigation, even when it legally starts in the hidden close cell.
   var current=EventSystem.current.currentSelectedGameObject;var selectable=current!=null?current.GetComponent<Selectable>():null;
   // The current selection is kept only if it is active, interactable, under this surface, and on
   // the right layer: inside the inspector while inspecting, outside it otherwise.
   if(selectable!=null&&selectable.IsActive()&&selectable.IsInteractable()&&current.transform.IsChildOf(surface)&&(inspecting?current.transform.IsChildOf(inspector):!current.transform.IsChildOf(inspector)))return;
   Button target=null;
   if(inspecting)target=inspectorEquip.interactable?inspectorEquip:inspectorClose;
   else
   {
    // Takes the first button whose key matches. If that button is hidden or disabled the search
    // stops without a target, which lets the fallbacks below decide.
    foreach(var pair in focusKeys){if(pair.Value==focus&&pair.Key!=null&&!pair.Key.transform.IsChildOf(inspector)){var button=pair.Key.GetComponent<Button>();if(!button.IsActive()||!button.IsInteractable())break;target=button;break;}}
    if(target==null&&selected.Length>0)itemButtons.TryGetValue(selected,out target);
    // firstTile is null when every slot and list on screen is empty, so the Close button receives
    // focus.
    if(target==null)target=firstTile??closeButton;
   }
   if(target!=null){EventSystem.current.SetSelectedGameObject(target.gameObject);EnsureVisible((RectTransform)target.transform);}
  }
  /// <summary>
  /// Scrolls the bag just enough to put the target tile inside the viewport with a 4 px margin.
  /// Targets outside the bag content are ignored.
  /// </summary>
  void EnsureVisible(RectTransform target)
  {
   if(bag==null||target==null||!target.IsChildOf(bag.content))return;
   // Forces a canvas update so a freshly built tile reports real bounds before they are measured.
   Canvas.ForceUpdateCanvases();
   var bounds=RectTransformUtility.CalculateRelativeRectTransformBounds(bag.viewport,target);
   var view=bag.viewport.rect;var position=bag.content.anchoredPosition.y;
   // If the tile's top is above the viewport top, the offset falls by the excess. With yMax 200
   // and a tile top of 230, the excess is 230-196=34, so the content moves down by 34 px.
   if(bounds.max.y>view.yMax-4)position-=bounds.max.y-(view.yMax-4);
   if(bounds.min.y<view.yMin+4)position+=(view.yMin+4)-bounds.min.y;
   // Clamped to the range 0 to content height minus view height. Stopping movement keeps inertia
   // from undoing the jump.
   bag.content.anchoredPosition=new Vector2(0,Mathf.Clamp(position,0,Mathf.Max(0,bag.content.rect.height-view.height)));bag.StopMovement();
  }
  /// <summary>
  /// Shows the backdrop only while the inspector is open, and raises it and then the inspector to
  /// the top. It also sets every button's navigation so that only the active layer can be reached.
  /// </summary>
  void ModalNavigation()
  {
   if(premiumInspectorShade003!=null){var shadeActive=inspecting&&inspector!=null&&inspector.gameObject.activeSelf;premiumInspectorShade003.gameObject.SetActive(shadeActive);if(shadeActive){premiumInspectorShade003.SetAsLastSibling();inspector.SetAsLastSibling();}}
   // Keep the inspector as a real controller modal; no adjacent selection can route while it is open.
   foreach(var button in surface.GetComponentsInChildren<Button>(true))
   {
    // Navigation is Automatic when the button's layer matches the inspecting state and None
    // otherwise. Inactive children are included so that hidden inspector buttons are set too.
    var modal=button.transform.IsChildOf(inspector);var navigation=button.navigation;
    navigation.mode=inspecting==modal?Navigation.Mode.Automatic:Navigation.Mode.None;button.navigation=navigation;
   }
  }
  /// <summary>
  /// Builds the legacy layout. It follows the same stages as the premium Refresh: snapshot,
  /// teardown, safe-area surface, equipment, tabs, list, action row, inspector.
  /// </summary>
  void RefreshLegacy001(bool capture=true)
  {
   if(capture)CaptureFocus();
   // Stores the values that Update compares each frame to decide on a rebuild.
   lastSize=root.rect.size;lastSafeArea=Screen.safeArea;padHints=Controls.UsingPhysicalPad;backpackRows=hero.BackpackCapacityRows;stashRows=hero.StashCapacityRows;
   // The scroll position is read before the old bag is destroyed, so the rebuilt bag opens at the
   // same place.
   if(bag!=null)bagScroll=bag.verticalNormalizedPosition;
   // Destroy only takes effect at the end of the frame, so the old surface is hidden first to keep
   // it from drawing or taking input beside the new one.
   if(surface!=null){surface.gameObject.SetActive(false);Destroy(surface.gameObject);}
   // Every map entry points into the old surface, so the maps are emptied before new widgets
   // register themselves.
   frames.Clear();focusKeys.Clear();itemButtons.Clear();firstTile=null;lastFocus=null;
   surface=UI.Rect(root,"Surface");UI.Fill(surface,0);
   // Anchors are the safe area as fractions of the screen. A 44 px left inset on a 2400 px wide
   // screen gives xMin of about 0.018.
   surface.anchorMin=new Vector2(lastSafeArea.xMin/Screen.width,lastSafeArea.yMin/Screen.height);
   surface.anchorMax=new Vector2(lastSafeArea.xMax/Screen.width,lastSafeArea.yMax/Screen.height);surface.offsetMin=surface.offsetMax=Vector2.zero;
   // Forces a layout pass so surface.rect holds real dimensions for w and h.
   Canvas.ForceUpdateCanvases();
   UI.Fill(UI.Image(surface,Art.Square,new Color(.031f,.043f,.075f,.98f),"Shade",true).rectTransform);
   // landscape is true when the surface is taller than wide. In that case the bag panel goes below
   // the equipment at y 300, otherwise it goes to its right at x 292.
   float w=surface.rect.width,h=surface.rect.height;bool landscape=h>w;
   Label(surface,hero.stats.name.ToUpperInvariant()+" / GEAR",14,8,w-250,38,24,UI.Gold,true);
   Track(Btn(surface,"LOOKS",w-224,4,112,44,OpenAppearance001),"appearance");
   closeButton=Track(Btn(surface,padHints?"B CLOSE":"CLOSE",w-104,4,96,44,game.Resume),"close");
   float rightX=16,top=82;At(UI.PanelBox(surface,null,"Equipped").rectTransform,rightX-6,top-28,264,216);Label(surface,"EQUIPPED / LV "+hero.level,rightX,top-28,258,28,18,UI.Paper);
   foreach(var (slot,rect,label)in Slots){hero.equipped.TryGetValue(slot,out var item);Tile(surface,item,label,rightX+rect.x,top+rect.y,rect.width,rect.height);}
   float x=landscape?16:292,y=landscape?300:54,tabW=w-x-20;
   At(UI.PanelBox(surface,null,"BagPanel").rectTransform,x,y,tabW,Mathf.Max(150,h-y-84));
   // Tab labels show capacity as rows times 10, so 3 backpack rows give "BAG 30".
   foreach(var item in new[]{"BAG "+(backpackRows*10),"STASH "+(stashRows*10),"STATS"})
   {
    // The index is copied per iteration so each click lambda keeps its own tab number.
    int index=Array.IndexOf(new[]{"BAG "+(backpackRows*10),"STASH "+(stashRows*10),"STATS"},item);
    // Pad hints add LB to the first label and RB to the last, matching the shoulder buttons that
    // cycle tabs.
    string tabLabel=padHints?(index==0?"LB ":"")+item+(index==2?" RB":""):item;
    var choice=Track(Btn(surface,tabLabel,x+index*tabW/3,y,tabW/3-4,44,()=>{tab=index;notice="";focus="tab:"+index;Refresh(false);}),"tab:"+index);
    if(index==tab)choice.GetComponent<Image>().GetComponent<Outline>().effectColor=Selected;
   }
   // The viewport is the panel minus the 48 px tab row and a margin, and is never shorter than 150
   // px minus 52.
   var viewport=At(UI.Rect(surface,"BagView"),x+4,y+48,tabW-8,Mathf.Max(150,h-y-84)-52);viewport.gameObject.AddComponent<RectMask2D>();
   UI.Fill(UI.Image(viewport,Art.Square,Color.clear,"Hit",true).rectTransform);
   var content=UI.Rect(viewport,"Content");content.anchorMin=new Vector2(0,1);content.anchorMax=new Vector2(1,1);
   content.pivot=new Vector2(.5f,1);content.anchoredPosition=Vector2.zero;content.sizeDelta=Vector2.zero;
   bag=viewport.gameObject.AddComponent<ScrollRect>();bag.content=content;bag.viewport=viewport;bag.horizontal=false;bag.movementType=ScrollRect.MovementType.Clamped;bag.scrollSensitivity=30;
   float height=0;
   if(tab<2)
   {
    // Columns are the panel width minus 20, divided by 66 px and floored, with a minimum of 2.
    // Cells are capped at 72 px. For tabW 400: floor(380/66)=5 columns, and the cell is min(72,
    // (380-24)/5)=71.2.
    var list=tab==0?hero.backpack:hero.stash;int columns=Mathf.Max(2,Mathf.FloorToInt((tabW-20)/66));float cell=Mathf.Min(72,((tabW-20-(columns-1)*6)/columns));
    // Item i goes to column i%columns and row i/columns, with a step of cell plus a 6 px gap.
    for(int i=0;i<list.Count;i++)Tile(content,list[i],"",4+i%columns*(cell+6),4+i/columns*(cell+6),cell,cell);
    // Content height is 8 px plus the row count times the step. Twelve items in 5 columns make 3
    // rows, giving 8+3*77.2=239.6.
    height=8+Mathf.CeilToInt(list.Count/(float)columns)*(cell+6);
    if(list.Count==0){Label(content,tab==0?"Your bag is empty.":"Your stash is empty.",8,4,tabW-24,32,20,UI.Muted);height=40;}
   }
   else
   {
    var stats=hero.attributes;Label(content,
     $"Life {Mathf.CeilToInt(hero.hp)} / {Mathf.CeilToInt(hero.maxHp)}\nArmor {hero.armor:0.0}  /  {(hero.stats.usesAttack?"Attack":"Spell")} {hero.Power():0}\nCritical {hero.crit*100:0.0}%\nSTR {stats["strength"]}   DEX {stats["dexterity"]}\nINT {stats["intelligence"]}   VIT {stats["vitality"]}\nMovement {hero.stats.speed:0}\nCooldown reduction {(1-hero.cooldownFactor)*100:0}%",8,4,tabW-24,230,20,UI.Paper).alignment=TextAnchor.UpperLeft;height=240;
   }
   // The saved normalized scroll is applied only after the content has its height, so it maps onto
   // the new range.
   content.sizeDelta=new Vector2(0,height);bag.verticalNormalizedPosition=bagScroll;
   selectionLabel=Label(surface,"",12,h-80,w-24,28,18,UI.Paper);
   selectionLabel.horizontalOverflow=HorizontalWrapMode.Wrap;
   // Four equal buttons with 8 px gaps: each is (w-40)/4 wide and button i starts at
   // 8+i*(pairW+8).
   float bottom=h-50,pairW=(w-40)/4;
   equipButton=Track(Btn(surface,"EQUIP",8,bottom,pairW,44,EquipSelected,padHints?16:18),"equip");
   transferButton=Track(Btn(surface,"STASH",16+pairW,bottom,pairW,44,TransferSelected,padHints?16:18),"transfer");
   inspectButton=Track(Btn(surface,"DETAILS",24+2*pairW,bottom,pairW,44,OpenDetails),"details");
   Track(Btn(surface,"EXPAND",32+3*pairW,bottom,pairW,44,()=>StorageUpgradeScreen.Create(game,root)),"expand");
   // The inspector must exist before UpdateDetails writes to its buttons, and the canvas update
   // lets EnsureFocus measure real bounds.
   BuildInspector(w,h);UpdateDetails();ModalNavigation();Canvas.ForceUpdateCanvases();EnsureFocus();
  }
  /// <summary>
  /// Builds one equipment or bag cell. Empty cells show the slot label, are disabled and are never
  /// tracked, so focus can never land on them.
  /// </summary>
  void Tile(Transform parent,Item item,string emptyLabel,float x,float y,float w,float h,string category="")
  {
   var uid=item?.uid??"";
   // The HAND label is shortened to HND, presumably to fit the narrow slot.
   string displayLabel=emptyLabel=="HAND"?"HND":emptyLabel;
   var button=Btn(parent,item==null?displayLabel:"",x,y,w,h,()=>Select(uid),14);
   if(item==null)foreach(var text in button.GetComponentsInChildren<Text>())text.horizontalOverflow=HorizontalWrapMode.Overflow;
   var outline=button.GetComponent<Outline>();
   // The premium layout passes the slot key as the category. Legacy passes none, so an item's own
   // slot is used instead.
   PremiumUi001.Cell(button.GetComponent<Image>(),HeroUiTheme001.For(hero.kind),item,string.IsNullOrEmpty(category)&&item!=null?item.slot:category);
   if(item==null){button.interactable=false;return;}
   // Equipment tiles are built before the bag, so firstTile is the first occupied slot in layout
   // order, or the first bag item when nothing is equipped.
   Track(button,"item:"+uid);itemButtons[uid]=button;
   if(firstTile==null)firstTile=button;
   var trigger=button.gameObject.AddComponent<EventTrigger>();
   // When pad navigation lands on a tile, the tile selects its item and scrolls itself into view.
   var select=new EventTrigger.Entry{eventID=EventTriggerType.Select};select.callback.AddListener(_=>{Select(uid);EnsureVisible((RectTransform)button.transform);});trigger.triggers.Add(select);
   // Hover moves no layout and changes no selected item; pointer-exit returns to the controller/tap owner.
   var hover=new EventTrigger.Entry{eventID=EventTriggerType.PointerEnter};hover.callback.AddListener(_=>{pointerItem018=uid;UpdateItemHighlight018();});trigger.triggers.Add(hover);
   // Exit clears the override only if it still names this tile. When the pointer enters the next
   // tile before leaving this one, the newer hover is kept.
   var clear=new EventTrigger.Entry{eventID=EventTriggerType.PointerExit};clear.callback.AddListener(_=>{if(pointerItem018==uid)pointerItem018="";UpdateItemHighlight018();});trigger.triggers.Add(clear);
   // Forwarding applies only to tiles inside the bag content; equipment tiles do not scroll.
   if(bag!=null&&button.transform.IsChildOf(bag.content))ForwardBagScroll001(trigger,bag);
   InventoryRarityTint1630.Apply(button.GetComponent<Image>(),item,outline);
   // Items that are not compatible with the hero's kind draw their icon in a dull red.
   var icon=UI.Image(button.transform,ItemArt.Icon(item),ItemCatalog.Compatible(item,hero.kind)?Color.white:new Color(.6f,.3f,.3f),"Icon");
   icon.preserveAspect=true;UI.Fill(icon.rectTransform,4);
   ItemArt.AddGradeCrest(button.transform,item);
   // A "+" marker is drawn green and any other marker pale gold. An empty marker draws nothing.
   var marker=GearCompare.Marker(hero,item);if(marker.Length>0){var text=UI.Text(button.transform,marker,16,marker=="+"?V.Hex("7fe08a"):V.Hex("f0d49b"),TextAnchor.UpperRight,true,"Marker");UI.Fill(text.rectTransform,2);UI.Outlined(text,new Color(0,0,0,.9f),1.5f);}
   // Tiers above 0 show a numeral, clamped to III, in the lower-left corner.
   if(item.tier>0){var text=UI.Text(button.transform,new[]{"","I","II","III"}[Mathf.Clamp(item.tier,0,3)],12,V.Hex("ffcf6a"),TextAnchor.LowerLeft,true,"Tier");UI.Fill(text.rectTransform,2);UI.Outlined(text,new Color(0,0,0,.9f),1.5f);}
   frames[uid]=outline;
  }
  // Hands the tile's drag and wheel events to the bag, so a swipe that starts on a tile scrolls it
  // and is not released as a click.
  static void ForwardBagScroll001(EventTrigger trigger,ScrollRect scroll)
  {
   // Marking the press as not eligible for a click keeps a drag that starts on a tile from
   // selecting that tile when released.
   var begin=new EventTrigger.Entry{eventID=EventTriggerType.BeginDrag};begin.callback.AddListener(e=>{var p=(PointerEventData)e;p.eligibleForClick=false;scroll.OnBeginDrag(p);});trigger.triggers.Add(begin);
   var drag=new EventTrigger.Entry{eventID=EventTriggerType.Drag};drag.callback.AddListener(e=>scroll.OnDrag((PointerEventData)e));trigger.triggers.Add(drag);
   var end=new EventTrigger.Entry{eventID=EventTriggerType.EndDrag};end.callback.AddListener(e=>scroll.OnEndDrag((PointerEventData)e));trigger.triggers.Add(end);
   var wheel=new EventTrigger.Entry{eventID=EventTriggerType.Scroll};wheel.callback.AddListener(e=>scroll.OnScroll((PointerEventData)e));trigger.triggers.Add(wheel);
  }
  /// <summary>
  /// Centers a panel capped at 860 px wide. Width is then reset to the panel width plus 24, so the
  /// following offsets land inside the panel; Close, for example, sits at w-104.
  /// </summary>
  void BuildInspector(float width,float height)
  {
   float w=Mathf.Min(width-24,860);var panel=UI.PanelBox(surface,new Color(.035f,.04f,.06f,.99f),"Inspector");inspector=At(panel.rectTransform,(width-w)*.5f,12,w,height-24);width=w+24;
   Label(inspector,"ITEM DETAILS",12,6,width-160,40,22,UI.Gold,true);
   inspectorClose=Track(Btn(inspector,padHints?"B CLOSE":"CLOSE",width-24-104,4,96,44,CloseDetails),"detail:close");
   // The viewport leaves 52 px for the header and 104 px for the ring row and the action row.
   float viewH=height-24;var viewport=At(UI.Rect(inspector,"DetailView"),12,52,width-48,viewH-52-104);viewport.gameObject.AddComponent<RectMask2D>();
   UI.Fill(UI.Image(viewport,Art.Square,Color.clear,"Hit",true).rectTransform);
   var content=UI.Rect(viewport,"Content");content.anchorMin=new Vector2(0,1);content.anchorMax=new Vector2(1,1);
   content.pivot=new Vector2(.5f,1);content.anchoredPosition=Vector2.zero;content.sizeDelta=Vector2.zero;
   detailScroll=viewport.gameObject.AddComponent<ScrollRect>();detailScroll.content=content;detailScroll.viewport=viewport;detailScroll.horizontal=false;detailScroll.movementType=ScrollRect.MovementType.Clamped;detailScroll.scrollSensitivity=30;
   details=UI.Text(content,"",19,UI.Paper,TextAnchor.UpperLeft);details.rectTransform.anchorMin=new Vector2(0,1);details.rectTransform.anchorMax=new Vector2(1,1);
   details.rectTransform.pivot=new Vector2(.5f,1);details.rectTransform.anchoredPosition=Vector2.zero;
   details.horizontalOverflow=HorizontalWrapMode.Wrap;details.verticalOverflow=VerticalWrapMode.Overflow;
   // The layout group and size fitter make the content as tall as the text, so the scroll range
   // follows the length of the details.
   var layout=content.gameObject.AddComponent<VerticalLayoutGroup>();layout.childControlHeight=true;layout.childControlWidth=true;layout.childForceExpandHeight=false;layout.childForceExpandWidth=true;layout.padding=new RectOffset(12,12,8,12);
   content.gameObject.AddComponent<ContentSizeFitter>().verticalFit=ContentSizeFitter.FitMode.PreferredSize;
   // Choosing a ring side only records the destination and redraws. The ring is moved when Equip
   // is pressed.
   float ringW=(width-56)/2;ringLeft=Track(Btn(inspector,"Replace LEFT ring",12,viewH-100,ringW,44,()=>{destination="ring_left";UpdateDetails();},16),"detail:ring_left");ringRight=Track(Btn(inspector,"Replace RIGHT ring",20+ringW,viewH-100,ringW,44,()=>{destination="ring_right";UpdateDetails();},16),"detail:ring_right");
   float dW=(width-64)/3;inspectorEquip=Track(Btn(inspector,"EQUIP",12,viewH-52,dW,44,EquipSelected,padHints?16:18),"detail:equip");inspectorTransfer=Track(Btn(inspector,"STASH",20+dW,viewH-52,dW,44,TransferSelected,padHints?16:18),"detail:transfer");Track(Btn(inspector,"DROP",28+2*dW,viewH-52,dW,44,DropSelected),"detail:drop");
   // After a rebuild the inspector reopens only if the selected item still exists.
   inspector.gameObject.SetActive(inspecting&&hero.ItemById(selected)!=null);
  }
  /// <summary>
  /// The ring destination is reset only when a different item is chosen. Selecting the same item
  /// again keeps the side the player picked.
  /// </summary>
  public void Select(string uid){if(selected!=uid)destination="";selected=uid;notice="";UpdateDetails();}
  /// <summary>
  /// Syncs every selection-dependent widget: button states, tile outlines, the highlight, the ring
  /// pair, labels and the detail text.
  /// </summary>
  void UpdateDetails()
  {
   if(details==null)return;var item=hero.ItemById(selected);
   transferButton.interactable=inspectButton.interactable=item!=null;equipButton.interactable=item!=null;
   // The selected tile gets the selection color and a 3 px outline, other item tiles get their
   // rarity color at 2.5 px, and a uid that no longer resolves gets faint gold at 1.5 px.
   foreach(var pair in frames){var selectedItem=hero.ItemById(pair.Key);pair.Value.effectColor=pair.Key==selected?Selected:selectedItem!=null?InventoryRarityTint1630.Of(selectedItem):UI.Gold.A(.55f);pair.Value.effectDistance=new Vector2(pair.Key==selected?3:(selectedItem!=null?2.5f:1.5f),pair.Key==selected?-3:-(selectedItem!=null?2.5f:1.5f));}
   UpdateItemHighlight018();
   bool ring=item!=null&&item.slot=="ring";
   ringLeft.gameObject.SetActive(ring);ringRight.gameObject.SetActive(ring);
   // With no choice made, a ring goes to the left slot if it is free and to the right one
   // otherwise.
   if(ring){if(destination.Length==0)destination=!hero.equipped.ContainsKey("ring_left")?"ring_left":"ring_right";ringLeft.GetComponent<Outline>().effectColor=destination=="ring_left"?Selected:UI.Gold.A(.55f);ringRight.GetComponent<Outline>().effectColor=destination=="ring_right"?Selected:UI.Gold.A(.55f);}
   if(item==null)
   {
    selectionLabel.text=hero.gold+" GOLD  /  Select gear to equip or inspect.";details.text="Select an item from your equipment, bag or stash.";
    UpdatePremiumItemDetails001(null,false);return;
   }
   // Any source other than backpack or stash counts as worn, which flips Equip to Unequip.
   var source=hero.Source(selected);var worn=source!="backpack"&&source!="stash";
   string equip=worn?"UNEQUIP":"EQUIP",move=source=="stash"?"TO BAG":"STASH";
   UI.SetLabel(equipButton,(padHints?"X ":"")+equip);UI.SetLabel(inspectorEquip,(padHints?"X ":"")+equip);UI.SetLabel(transferButton,(padHints?"Y ":"")+move);UI.SetLabel(inspectorTransfer,(padHints?"Y ":"")+move);
   // A pending notice replaces the item name until Select or a tab change clears it.
   selectionLabel.text=notice.Length>0?notice:item.name+" / "+ItemCatalog.RarityNames[item.rarity];string color="#"+ColorUtility.ToHtmlStringRGB(ItemCatalog.Colors[item.rarity]);
   string body="<color="+color+"><size=19>"+item.name+" / LV "+item.itemLevel+"</size>\n"+ItemCatalog.RarityNames[item.rarity]+" / "+item.slot.Replace('_',' ')+"</color>";
   if(item.tier>0||GearTiers.Eligible(item))body+="\n<color=#ffcf6a>"+GearTiers.TierName(item.tier)+(item.tier>0?" (+"+Mathf.RoundToInt(GearTiers.Bonus(item.tier)*100)+"% base stats)":" (forge upgradable)")+"</color>";
   body+=$"\nLife +{item.EffHealth}   Armor +{item.EffArmor:0.0}   Power +{item.EffPower*100:0.0}%";
   // Attribute keys are capitalized, so "strength" becomes "Strength".
   body+=$"\nCooldown +{item.EffHaste*100:0.0}% / {ItemCatalog.Requirement(item)}";foreach(var nav in ItemCatalog.Attributes(item))body+="\n"+char.ToUpperInvariant(nav.Key[0])+nav.Key.Substring(1)+" +"+nav.Value;
   var perk=ItemCatalog.PerkOf(item,hero.kind);if(perk!=null)body+="\n<color=#ff9234>"+perk.name+"</color>: "+string.Join(" / ",perk.lines);
   foreach(var line in EndgameLoot.Lines(item))body+="\n<color=#cc73ff>"+line+"</color>";
   // Comparison remains in details only, avoiding layout reorder of the inventory cells.
   if(!worn)body+="\n\n"+GearCompare.RichSummary(hero,item,ring?destination:"");
   // Forces a layout rebuild so the size fitter sets the new content height in this frame, before
   // any scroll is applied.
   details.text=body;UpdatePremiumItemDetails001(item,ring);LayoutRebuilder.ForceRebuildLayoutImmediate((RectTransform)details.transform.parent);
  }
  /// <summary>
  /// Does nothing without a resolvable item. It saves the grid focus, opens at the top, and
  /// switches navigation to the modal.
  /// </summary>
  public void OpenDetails(){if(hero.ItemById(selected)==null)return;inspecting=true;CaptureFocus();inspector.gameObject.SetActive(true);inspector.SetAsLastSibling();Canvas.ForceUpdateCanvases();detailScroll.verticalNormalizedPosition=1;ModalNavigation();EnsureFocus();}
  void OpenAppearance001()
  {
   // The callback checks whether the overlay still exists, since it may have been destroyed while
   // the appearance screen was open.
   CaptureFocus();EquipmentAppearanceScreen001.Create(game,root,()=>{if(this!=null)EnsureFocus();});
  }
  void CloseDetails(){inspecting=false;inspector.gameObject.SetActive(false);ModalNavigation();EnsureFocus();}
  /// <summary>
  /// Worn items are unequipped and stored items equipped into the chosen destination. The result
  /// becomes the notice, and a full rebuild shows the new placement.
  /// </summary>
  void EquipSelected(){if(selected.Length==0)return;var source=hero.Source(selected);bool ok=source!="backpack"&&source!="stash"?hero.Unequip(selected):hero.Equip(selected,destination);notice=ok?"Gear updated.":"Check class, bag space and weapon requirements.";Refresh();}
  void TransferSelected(){if(selected.Length==0)return;notice=hero.QuickTransfer(selected)?"Item moved.":"No free space for this item.";game.SaveLoadout(false);Refresh();}
  /// <summary>
  /// The selection and inspector are cleared only when the discard succeeds. A refused drop just
  /// rebuilds.
  /// </summary>
  void DropSelected(){if(selected.Length==0)return;if(hero.Discard(selected)){selected="";inspecting=false;notice="Item dropped on the ground.";game.SaveLoadout(false);}Refresh();}
  #region Premium experiment 004 (touch/static coexistence)
  HeroUiTheme001 Theme001=>HeroUiTheme001.For(hero.kind);
  /// <summary>
  /// Clears the highlight first because its tile is about to be destroyed, then builds the legacy
  /// layout when premium UI is off.
  /// </summary>
  void Refresh(bool capture=true)
  {
   ClearItemHighlight018();
   if(!PremiumUi001.Enabled){RefreshLegacy001(capture);return;}
   if(capture)CaptureFocus();
   lastSize=root.rect.size;lastSafeArea=Screen.safeArea;padHints=Controls.UsingPhysicalPad;backpackRows=hero.BackpackCapacityRows;stashRows=hero.StashCapacityRows;
   if(bag!=null)bagScroll=bag.verticalNormalizedPosition;
   if(surface!=null){surface.gameObject.SetActive(false);Destroy(surface.gameObject);}
   frames.Clear();focusKeys.Clear();itemButtons.Clear();firstTile=null;lastFocus=null;
   surface=UI.Rect(root,"Surface");UI.Fill(surface,0);
   surface.anchorMin=new Vector2(lastSafeArea.xMin/Screen.width,lastSafeArea.yMin/Screen.height);
   surface.anchorMax=new Vector2(lastSafeArea.xMax/Screen.width,lastSafeArea.yMax/Screen.height);surface.offsetMin=surface.offsetMax=Vector2.zero;
   Canvas.ForceUpdateCanvases();
   var theme=Theme001;
   UI.Fill(UI.Image(surface,Art.Square,theme.Ink.A(.995f),"Shade",true).rectTransform);
   float w=surface.rect.width,h=surface.rect.height;bool landscape=h>w;
   // The name uses a 20 px font on surfaces narrower than 480 px, and 24 px otherwise.
   Label(surface,hero.stats.name.ToUpperInvariant(),14,4,w-246,34,w<480?20:24,theme.Paper,true);Label(surface,theme.Identity,14,35,w-28,18,12,theme.Accent);
   var statsButton=Track(Btn(surface,"LOOKS",w-224,4,112,44,OpenAppearance001),"appearance");
   closeButton=Track(Btn(surface,padHints?"B CLOSE":"CLOSE",w-104,4,96,44,game.Resume),"close");
   PremiumUi001.Button(statsButton,theme,false);PremiumUi001.Button(closeButton,theme,false);
   // When the surface is taller than wide, the 244 px equipment block is centered horizontally.
   float rightX=landscape?(w-244)*.5f:16,top=58;
   var equipped=UI.PanelBox(surface,theme.Ink,"Equipped");At(equipped.rectTransform,rightX-6,top-4,256,230);PremiumUi001.Panel(equipped,theme);
   ((RectTransform)InventoryFigureStage017.Create(surface,hero,new Vector2(148,124),new Vector2(0,1),new Vector2(rightX+48,-top-48),Vector2.one*44,new Vector2(0,1),new Vector2(rightX,-top),.06f).transform.parent).pivot=new Vector2(0,1);
   foreach(var (slot,rect,label)in PremiumEquipmentLayout001.MobileSlots){hero.equipped.TryGetValue(slot,out var item);Tile(surface,item,label,rightX+rect.x,top+rect.y,rect.width,rect.height,slot);}
   float x=landscape?12:282,y=landscape?302:54,tabW=w-x-12;
   var bagPanel=UI.PanelBox(surface,theme.Ink,"BagPanel");At(bagPanel.rectTransform,x,y,tabW,h-y-84);PremiumUi001.Panel(bagPanel,theme);
   foreach(var item in new[]{"BAG "+(backpackRows*10),"STASH "+(stashRows*10),"STATS"})
   {
    int index=Array.IndexOf(new[]{"BAG "+(backpackRows*10),"STASH "+(stashRows*10),"STATS"},item);
    string tabLabel=padHints?(index==0?"LB ":"")+item+(index==2?" RB":""):item;
    var choice=Track(Btn(surface,tabLabel,x+index*tabW/3,y,tabW/3-4,44,()=>{tab=index;notice="";focus="tab:"+index;Refresh(false);},16),"tab:"+index);
    PremiumUi001.Button(choice,theme,index==tab);
    if(index==tab)choice.GetComponent<Outline>().effectColor=Selected;
   }
   // The viewport height, h-y-138, is the panel height h-y-84 minus 54 px for the tab row and
   // margins.
   var viewport=At(UI.Rect(surface,"BagView"),x+6,y+48,tabW-12,h-y-138);viewport.gameObject.AddComponent<RectMask2D>();
   UI.Fill(UI.Image(viewport,Art.Square,Color.clear,"Hit",true).rectTransform);
   var content=UI.Rect(viewport,"Content");content.anchorMin=new Vector2(0,1);content.anchorMax=new Vector2(1,1);
   content.pivot=new Vector2(.5f,1);content.anchoredPosition=Vector2.zero;content.sizeDelta=Vector2.zero;
   bag=viewport.gameObject.AddComponent<ScrollRect>();bag.content=content;bag.viewport=viewport;bag.horizontal=false;bag.movementType=ScrollRect.MovementType.Clamped;bag.scrollSensitivity=32;
   PremiumUi001.ScrollAffordance(bag,theme,4);
   float height=0;
   if(tab<2)
   {
    // Columns are the width minus 22, divided by 72 px and floored, with a minimum of 2, and cells
    // are capped at 76 px. For tabW 400: 5 columns of min(76, (378-24)/5)=70.8 px.
    var list=tab==0?hero.backpack:hero.stash;int columns=Mathf.Max(2,Mathf.FloorToInt((tabW-22)/72));float cell=Mathf.Min(76,((tabW-22-(columns-1)*6)/columns));
    for(int i=0;i<list.Count;i++)Tile(content,list[i],"",4+i%columns*(cell+6),4+i/columns*(cell+6),cell,cell);
    height=8+Mathf.CeilToInt(list.Count/(float)columns)*(cell+6);
    if(list.Count==0){Label(content,tab==0?"Your bag is empty.":"Your stash is empty.",8,4,tabW-24,32,19,theme.Muted);height=40;}
   }
   else
   {
    var stats=hero.attributes;
    string statPage=$"<color=#{ColorUtility.ToHtmlStringRGB(theme.Accent)}>SURVIVABILITY</color>\nLife {Mathf.CeilToInt(hero.hp)} / {Mathf.CeilToInt(hero.maxHp)}\nArmor {hero.armor:0.0}\n\n<color=#{ColorUtility.ToHtmlStringRGB(theme.Accent)}>OFFENSE</color>\n{(hero.stats.usesAttack?"Attack":"Spell")} {hero.Power():0}\nCritical {hero.crit*100:0.0}%\nCooldown reduction {(1-hero.cooldownFactor)*100:0}%\n\n<color=#{ColorUtility.ToHtmlStringRGB(theme.Accent)}>ATTRIBUTES</color>\nSTR {stats["strength"]}   DEX {stats["dexterity"]}\nINT {stats["intelligence"]}   VIT {stats["vitality"]}\nMovement {hero.stats.speed:0}";
    Label(content,statPage,8,4,tabW-28,370,18,theme.Paper).alignment=TextAnchor.UpperLeft;height=380;
   }
   content.sizeDelta=new Vector2(0,height);bag.verticalNormalizedPosition=bagScroll;
   selectionLabel=Label(surface,"",12,h-80,w-24,28,17,theme.Paper);
   float bottom=h-50,pairW=(w-40)/4;
   equipButton=Track(Btn(surface,"EQUIP",8,bottom,pairW,44,EquipSelected,17),"equip");
   transferButton=Track(Btn(surface,"STASH",16+pairW,bottom,pairW,44,TransferSelected,17),"transfer");
   inspectButton=Track(Btn(surface,"DETAILS",24+2*pairW,bottom,pairW,44,OpenDetails,17),"details");
   var expand=Track(Btn(surface,"EXPAND",32+3*pairW,bottom,pairW,44,()=>StorageUpgradeScreen.Create(game,root),17),"expand");
   PremiumUi001.Button(equipButton,theme,true);PremiumUi001.Button(transferButton,theme,false);PremiumUi001.Button(inspectButton,theme,false);PremiumUi001.Button(expand,theme,false);
   BuildPremiumInspector001(w,h);UpdateDetails();ModalNavigation();Canvas.ForceUpdateCanvases();EnsureFocus();
  }
  /// <summary>
  /// Builds the premium modal and a full-surface backdrop behind it, which ModalNavigation hides
  /// unless inspecting. The header sizes here are provisional; UpdatePremiumItemDetails001
  /// recomputes them for each item.
  /// </summary>
  void BuildPremiumInspector001(float width,float height)
  {
   var theme=Theme001;float w=Mathf.Min(width-24,940),viewH=height-24;
   var shade=UI.Image(surface,Art.Square,theme.Ink,"InventoryInspectorBackdrop003",true);premiumInspectorShade003=shade.rectTransform;UI.Fill(premiumInspectorShade003);
   var panel=UI.PanelBox(surface,theme.Ink,"Inspector");inspector=At(panel.rectTransform,(width-w)*.5f,12,w,viewH);
   PremiumUi001.Panel(panel,theme);
   premiumItemIcon001=UI.Image(inspector,Art.Square,Color.white,"PremiumItemIcon001");premiumItemIcon001.preserveAspect=true;At(premiumItemIcon001.rectTransform,16,8,44,44);
   premiumItemName001=Label(inspector,"ITEM DETAILS",70,6,w-192,48,23,theme.Paper,true);premiumItemGrade001=Label(inspector,"",16,56,w-32,22,15,theme.Accent);
   premiumItemName001.alignment=premiumItemGrade001.alignment=TextAnchor.UpperLeft;
   inspectorClose=Track(Btn(inspector,padHints?"B CLOSE":"CLOSE",w-104,6,96,44,CloseDetails),"detail:close");
   PremiumUi001.Button(inspectorClose,theme);
   // The viewport starts at y 84, but its top and height are reset once the real header height is
   // known.
   float viewportY=84;var viewport=At(UI.Rect(inspector,"DetailView"),12,viewportY,w-24,viewH-viewportY-104);viewport.gameObject.AddComponent<RectMask2D>();
   UI.Fill(UI.Image(viewport,Art.Square,Color.clear,"Hit",true).rectTransform);
   var content=UI.Rect(viewport,"Content");content.anchorMin=new Vector2(0,1);content.anchorMax=new Vector2(1,1);
   content.pivot=new Vector2(.5f,1);content.anchoredPosition=Vector2.zero;content.sizeDelta=Vector2.zero;
   detailScroll=viewport.gameObject.AddComponent<ScrollRect>();detailScroll.content=content;detailScroll.viewport=viewport;detailScroll.horizontal=false;detailScroll.movementType=ScrollRect.MovementType.Clamped;detailScroll.scrollSensitivity=32;
   PremiumUi001.ScrollAffordance(detailScroll,theme,4);
   details=UI.Text(content,"",18,theme.Paper,TextAnchor.UpperLeft,false,"GroupedItemDetails001");
   details.horizontalOverflow=HorizontalWrapMode.Wrap;details.verticalOverflow=VerticalWrapMode.Overflow;
   var layout=content.gameObject.AddComponent<VerticalLayoutGroup>();layout.childControlHeight=layout.childControlWidth=true;layout.childForceExpandHeight=false;layout.childForceExpandWidth=true;layout.padding=new RectOffset(10,10,4,8);
   content.gameObject.AddComponent<ContentSizeFitter>().verticalFit=ContentSizeFitter.FitMode.PreferredSize;
   float ringW=(w-32)/2;ringLeft=Track(Btn(inspector,"Replace LEFT ring",12,viewH-100,ringW,44,()=>{destination="ring_left";UpdateDetails();},16),"detail:ring_left");ringRight=Track(Btn(inspector,"Replace RIGHT ring",20+ringW,viewH-100,ringW,44,()=>{destination="ring_right";UpdateDetails();},16),"detail:ring_right");
   float dW=(w-40)/3;inspectorEquip=Track(Btn(inspector,"EQUIP",12,viewH-52,dW,44,EquipSelected,17),"detail:equip");inspectorTransfer=Track(Btn(inspector,"STASH",20+dW,viewH-52,dW,44,TransferSelected,17),"detail:transfer");var dropButton=Track(Btn(inspector,"DROP",28+2*dW,viewH-52,dW,44,DropSelected,17),"detail:drop");
   PremiumUi001.Button(ringLeft,theme);PremiumUi001.Button(ringRight,theme);PremiumUi001.Button(inspectorEquip,theme,true);PremiumUi001.Button(inspectorTransfer,theme);PremiumUi001.Button(dropButton,theme);
   inspector.gameObject.SetActive(inspecting&&hero.ItemById(selected)!=null);
  }
  /// <summary>
  /// Used only in premium mode. It fills the header and body for the item, then stacks the name and
  /// grade and fits the scroll viewport into the space left below them.
  /// </summary>
  void UpdatePremiumItemDetails001(Item item,bool ring)
  {
   if(!PremiumUi001.Enabled||premiumItemName001==null)return;
   premiumItemName001.text=PremiumItemDetails001.Header(item);premiumItemGrade001.text=PremiumItemDetails001.Grade(item);
   premiumItemIcon001.sprite=item!=null?ItemArt.Icon(item):Art.Square;premiumItemIcon001.color=item!=null?Color.white:Color.clear;
   // For an item, this replaces the body text that UpdateDetails wrote just before.
   if(item!=null)details.text=PremiumItemDetails001.Build(hero,item,ring?destination:"");
   // A zero height first lets the name and grade report their preferred heights at the modal's width.
   float innerW=inspector.rect.width,textW=Mathf.Max(1,innerW-192);At(premiumItemName001.rectTransform,70,6,textW,0);
   float nameH=Mathf.Max(28,Mathf.Ceil(premiumItemName001.preferredHeight));At(premiumItemName001.rectTransform,70,6,textW,nameH);
   // A grade line that starts at y 50 or lower clears the close button and may span innerW-86.
   // Higher up it shares that row and stops 192 px short. nameH 28 gives gradeY 36 and the narrow
   // width; nameH 56 gives 64 and the wide one.
   float gradeY=6+nameH+2,gradeW=Mathf.Max(1,innerW-(gradeY>=50?86:192));At(premiumItemGrade001.rectTransform,70,gradeY,gradeW,0);
   float gradeH=Mathf.Max(18,Mathf.Ceil(premiumItemGrade001.preferredHeight));At(premiumItemGrade001.rectTransform,70,gradeY,gradeW,gradeH);
   // The header is at least 52 px plus an 8 px gap: a grade at 36 with a height of 18 gives
   // max(52,54)+8=62. The viewport leaves 104 px below it for the ring row and action row, or 56
   // px when there is no ring row.
   premiumInspectorHeader001=Mathf.Max(52,gradeY+gradeH)+8;At(detailScroll.viewport,12,premiumInspectorHeader001,innerW-24,Mathf.Max(1,inspector.rect.height-premiumInspectorHeader001-(ring?104:56)));
  }
  /// <summary>
  /// Both lookups search the current surface by object name, so they return the panels of the
  /// latest build.
  /// </summary>
  internal RectTransform PremiumEquipment001=>surface.Find("Equipped") as RectTransform;
  internal RectTransform PremiumBag001=>surface.Find("BagPanel") as RectTransform;
  internal Text PremiumItemTitle001=>premiumItemName001;internal Text PremiumItemGrade001=>premiumItemGrade001;internal float PremiumInspectorHeader001=>premiumInspectorHeader001;internal Text PremiumItemBody001=>details;
  #endregion
 }
}
