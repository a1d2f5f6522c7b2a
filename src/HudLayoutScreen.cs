/*
 * Runs a modal Unity UI screen that shows which control each of the hero's seven HUD positions
 * holds and lets the player move an ability to another control. Create disables input on the
 * parent's CanvasGroup, registers the screen as Active and builds it. The screen has a layout list
 * and, while assigningAbility is set, a picker of target controls. Each action changes hero.tree,
 * saves, refreshes the HUD and rebuilds with a named focus. Update closes the screen when the hero
 * or mode changes, rebuilds on resize and keeps pad selection visible. Closing restores the parent
 * group and the earlier selection.
 */
using System.Linq;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.InputSystem;
using UnityEngine.UI;

namespace SeltaVik{
public class HudLayoutScreen:MonoBehaviour{
/// <summary>
/// Time.frameCount is never negative, so the starting value cannot match a frame before the first
/// close.
/// </summary>
static int closedFrame=-10;
public static HudLayoutScreen Active{get;private set;}
/// <summary>
/// Stays true for the frame in which the screen closed, so input read later in that frame still
/// counts as consumed.
/// </summary>
internal static bool ConsumesInput=>Active!=null||Time.frameCount==closedFrame;
/// <summary>
/// Shared corner buffer for GetWorldCorners, reused on each call instead of allocating.
/// </summary>
static readonly Vector3[] corners2017=new Vector3[4];
Game game;Hero hero;
RectTransform root,safe,panel;
ScrollRect scroll;
GameObject previousSelection;
Vector2 lastSize;Rect lastSafe;
float unit;
/// <summary>
/// Null means the layout list is shown; a value means the picker is choosing a control for that
/// ability.
/// </summary>
Act?assigningAbility;
/// <summary>
/// Each mode keeps its own scroll offset. rebuiltFrame blocks actions in the same frame as a
/// rebuild.
/// </summary>
float layoutScrollY,pickerScrollY;int rebuiltFrame;
/// <summary>
/// The parent group's original flags are kept for restoring. addedGroup marks a group this screen
/// created, which is destroyed on close.
/// </summary>
CanvasGroup underlying;bool oldInteractable,oldRaycasts,addedGroup;
Button fallbackFocus;

/// <summary>
/// Becomes false if the game switches hero or leaves Skills mode; Update then closes the screen.
/// </summary>
bool Live=>game!=null&&hero!=null&&game.hero==hero&&game.mode==GameMode.Skills;
bool ActionReady=>Live&&!Controls.MobileLandscapeBlocked&&Time.frameCount>rebuiltFrame;

public static HudLayoutScreen Create(Game game,Transform parent)
{
// Returns null when the screen does not apply, and returns the open instance rather than stacking
// a second one.
if(game==null||game.hero==null||game.mode!=GameMode.Skills||Controls.MobileLandscapeBlocked)return null;
if(Active)return Active;
var rt=UI.Rect(parent,"HudLayout");UI.Fill(rt);rt.SetAsLastSibling();
var screen=rt.gameObject.AddComponent<HudLayoutScreen>();
screen.game=game;screen.hero=game.hero;screen.root=rt;
screen.previousSelection=EventSystem.current?.currentSelectedGameObject;
screen.underlying=parent.GetComponent<CanvasGroup>();
if(!screen.underlying){screen.underlying=parent.gameObject.AddComponent<CanvasGroup>();screen.addedGroup=true;}
screen.oldInteractable=screen.underlying.interactable;screen.oldRaycasts=screen.underlying.blocksRaycasts;
screen.underlying.interactable=screen.underlying.blocksRaycasts=false;
// ignoreParentGroups keeps this screen's buttons usable while the parent group is
// non-interactable.
var group=rt.gameObject.AddComponent<CanvasGroup>();group.ignoreParentGroups=true;
Active=screen;screen.Build();return screen;
}

/// <summary>
/// unit is set in Build from the canvas scale factor.
/// </summary>
float S(float value)=>value*unit;
int Font(float value)=>Mathf.RoundToInt(S(value));
static RectTransform At(RectTransform rt,float x,float y,float width,float height)=>
UI.Place(rt,new Vector2(0,1),new Vector2(x,-y),new Vector2(width,height),new Vector2(0,1));
Text Label(Transform parent,string text,float x,float y,float width,float height,int size,Color color,string name,bool heading=false)
{
var label=UI.Text(parent,text,Font(size),color,TextAnchor.UpperLeft,heading,name);
At(label.rectTransform,x,y,width,height);return label;
}

void Update()
{
// Closes without restoring the earlier selection, because the screen it belonged to may no longer
// be current.
if(!Live){CloseLayout(false);return;}
if(Controls.MobileLandscapeBlocked){scroll?.StopMovement();return;}
// Saves the current mode's scroll offset before the rebuild replaces the scroll view.
if(lastSize!=root.rect.size||lastSafe!=Screen.safeArea){RememberScroll();Build();}
EnsureModalFocus();
if(!scroll||!Controls.UsingPhysicalPad)return;
var selected=EventSystem.current?.currentSelectedGameObject;
if(!selected||!selected.transform.IsChildOf(scroll.content))return;
Canvas.ForceUpdateCanvases();
var bounds=RectTransformUtility.CalculateRelativeRectTransformBounds(scroll.content,selected.transform);
// Negated so both values grow downward from the content top, matching the content's
// anchoredPosition.y.
float rowTop=-bounds.max.y,rowBottom=-bounds.min.y;
// Inside a layout row, the whole row's span is revealed, not only the selected button.
if(selected.transform.parent is RectTransform row&&row!=scroll.content&&row.name.StartsWith("LayoutRow_"))
ContentSpan2017(row,out rowTop,out rowBottom);
scroll.content.anchoredPosition=new Vector2(0,Reveal2017(scroll.content.anchoredPosition.y,scroll.viewport.rect.height,scroll.content.rect.height,S(4),rowTop,rowBottom,-bounds.max.y,-bounds.min.y));
}
void ContentSpan2017(RectTransform rt,out float top,out float bottom)
{
// Unity's corner order puts bottom-left at 0 and top-left at 1.
rt.GetWorldCorners(corners2017);
top=-scroll.content.InverseTransformPoint(corners2017[1]).y;
bottom=-scroll.content.InverseTransformPoint(corners2017[0]).y;
}
/// <summary>
/// Applies each edge check in turn, so the element's own edges override the row's. Example: y=0,
/// view=300, margin=4, row 280–380, button 300–350. Row bottom 384&gt;300 sets y=84; row top 276,
/// button top 296 and button bottom 354&lt;384 change nothing; the result is 84, clamped to
/// 0..content-view.
/// </summary>
static float Reveal2017(float y,float view,float content,float margin,float rowTop,float rowBottom,float top,float bottom)
{
if(rowBottom+margin>y+view)y=rowBottom+margin-view;
if(rowTop-margin<y)y=rowTop-margin;
if(top-margin<y)y=top-margin;
if(bottom+margin>y+view)y=bottom+margin-view;
return Mathf.Clamp(y,0,Mathf.Max(0,content-view));
}

public bool HandleControllerInput()
{
// Every path returns true, including when not ready, so input is always reported as taken while
// the screen exists.
if(!ActionReady)return true;
var pad=Controls.UsingPhysicalPad?Controls.ActivePad:null;
var kb=Keyboard.current;
if((pad!=null&&(pad.buttonEast.wasPressedThisFrame||pad.selectButton.wasPressedThisFrame))||(kb!=null&&(kb.escapeKey.wasPressedThisFrame||kb.kKey.wasPressedThisFrame))){
// In the picker, back only cancels the assignment; a second press closes the screen.
if(assigningAbility.HasValue)CancelAssignment();else Close();return true;}return true;
}

void Build(string focus=null)
{
float keepScroll=assigningAbility.HasValue?pickerScrollY:layoutScrollY;
// An explicit focus marks a rebuild caused by an action. Otherwise the current selection's name is
// kept so focus survives resize rebuilds.
bool hardRebuild=focus!=null;Button focusButton=null;float focusY=0,focusBottom=0,focusBY=0,focusBBottom=0;
if(focus==null&&EventSystem.current?.currentSelectedGameObject!=null)focus=EventSystem.current.currentSelectedGameObject.name;
var oldSafe=safe;
// Destroy is deferred to the end of the frame, so the old tree is hidden first to keep it from
// showing beside the new one.
if(oldSafe){oldSafe.gameObject.SetActive(false);Destroy(oldSafe.gameObject);}
lastSize=root.rect.size;lastSafe=Screen.safeArea;rebuiltFrame=Time.frameCount;
// Example: scaleFactor 0.5 gives 1.8; scaleFactor 2 gives 0.45, raised to the minimum of 1.
unit=Mathf.Max(1,.9f/Mathf.Max(.01f,GetComponentInParent<Canvas>().scaleFactor));
// The dim layer sits on root rather than on the safe area, so it is created once and survives
// rebuilds.
if(!root.Find("Dim"))UI.Fill(UI.Image(root,Art.Square,new Color(0,0,0,.9f),"Dim",true).rectTransform);
safe=UI.Rect(root,"SafeArea");UI.Fill(safe);
// Converts the safe-area pixel rect to anchor fractions; Max(1,...) avoids division by zero.
safe.anchorMin=new Vector2(lastSafe.xMin/Mathf.Max(1,Screen.width),lastSafe.yMin/Mathf.Max(1,Screen.height));
safe.anchorMax=new Vector2(lastSafe.xMax/Mathf.Max(1,Screen.width),lastSafe.yMax/Mathf.Max(1,Screen.height));
safe.offsetMin=safe.offsetMax=Vector2.zero;
// Forces layout so safe.rect holds the new size before the panel is sized from it.
Canvas.ForceUpdateCanvases();
float width=Mathf.Min(S(900),safe.rect.width-S(16)),height=Mathf.Min(S(760),safe.rect.height-S(16));
panel=UI.PanelBox(safe,name:"LayoutPanel").rectTransform;
UI.Place(panel,new Vector2(.5f,.5f),Vector2.zero,new Vector2(width,height));
float pad=S(12),innerWidth=width-pad*2,y=pad;
Label(panel,assigningAbility==null?"HUD & CONTROL LAYOUT":"CHOOSE A CONTROL",pad,y,innerWidth,S(30),22,UI.Gold,"LayoutTitle",true);
y=S(46);
string help=assigningAbility==null?
"Choose REASSIGN on any ability, then select its button. Occupied controls swap. Ranks, costs and cooldowns stay with each ability. Saved for this hero.":
SkillHudLayout.Name(hero,assigningAbility.Value)+": choose its button. The ability already on that button swaps to your previous control. Cancel keeps your layout.";
var helpText=Label(panel,help,pad,y,innerWidth,S(42),17,UI.Paper,"LayoutHelp");
float helpHeight=Mathf.Max(S(38),helpText.preferredHeight);
At(helpText.rectTransform,pad,y,innerWidth,helpHeight);
y=S(54)+helpHeight;
// On narrow panels the REASSIGN button goes below the text, so rows grow from 92 to 128 units.
bool stack=innerWidth<S(520);
float rowHeight=S(stack?128:92);int rows=7;
// Keeps room for the footer buttons while giving the list at least 50 units.
float footer=S(62),available=Mathf.Max(S(50),height-y-footer);
float viewportHeight=available;
var viewport=At(UI.Rect(panel,"LayoutScroll"),pad,y,innerWidth,viewportHeight);viewport.gameObject.AddComponent<RectMask2D>();
// A transparent image lets drags on empty areas reach the ScrollRect.
UI.Fill(UI.Image(viewport,Art.Square,Color.clear,"ScrollHit",true).rectTransform);
var content=UI.Rect(viewport,"Content");
// Top pivot makes a positive anchoredPosition.y scroll down, matching the stored offsets.
content.anchorMin=new Vector2(0,1);content.anchorMax=new Vector2(1,1);content.pivot=new Vector2(0,1);content.anchoredPosition=Vector2.zero;
scroll=viewport.gameObject.AddComponent<ScrollRect>();scroll.viewport=viewport;scroll.content=content;
scroll.horizontal=false;scroll.vertical=true;scroll.movementType=ScrollRect.MovementType.Clamped;scroll.scrollSensitivity=S(36);
float contentY=0;Button first=null,focused=null;
if(assigningAbility!=null){
for(int n=0;n<7;n++){
var control=SkillHudLayout.PositionControl(n);
var occupant=hero.tree.AbilityFor(control);
var target=control;
bool current=hero.tree.ControlFor(assigningAbility.Value)==control;
var b=UI.Button(content,"PC "+PcBindings.BindingText(control)+"  •  PAD "+Controls.PadLabel(control)+"\n"+(current?"CURRENT / ":"SWAP WITH / ")+SkillHudLayout.Name(hero,occupant),
()=>ChooseControl(target),Font(17),"AssignTarget_"+SkillHudLayout.Id(control));
At((RectTransform)b.transform,0,contentY,innerWidth-S(12),S(70));
var rowText=b.GetComponentInChildren<Text>();rowText.horizontalOverflow=HorizontalWrapMode.Wrap;
// Layout is forced so preferredHeight reflects wrapping at the button width. Rows are at least 70
// units, or the text plus 18.
Canvas.ForceUpdateCanvases();
float rowHeightMeasured=Mathf.Max(S(70),rowText.preferredHeight+S(18));
At((RectTransform)b.transform,0,contentY,innerWidth-S(12),rowHeightMeasured);
// Without a named focus, the button for the ability's current control gets focus.
if(first==null)first=b;if(b.name==focus||(focus==null&&current))focused=b;
if(focused==b){focusButton=b;focusY=focusBY=contentY;focusBottom=focusBBottom=contentY+rowHeightMeasured;}
contentY+=rowHeightMeasured+S(8);
}}
else for(int n=0;n<rows;n++){
var control=SkillHudLayout.PositionControl(n);
var ability=hero.tree.AbilityFor(control);
var row=At(UI.PanelBox(content,UI.Panel,name:"LayoutRow_"+SkillHudLayout.Id(control)).rectTransform,0,contentY,innerWidth,rowHeight-S(6));
var icon=UI.Image(row,SkillHudLayout.Icon(hero,ability),Color.white,"Icon");
At(icon.rectTransform,S(8),S(8),S(44),S(44));icon.preserveAspect=true;
float buttonHeight=S(50),buttonWidth=S(148),textX=S(62),textW=stack?innerWidth-S(72):innerWidth-S(84)-buttonWidth,buttonY=stack?S(72):S(22);
Label(row,SkillHudLayout.Name(hero,ability),textX,S(7),textW,S(28),17,UI.Paper,"AbilityName");
Label(row,"PC "+PcBindings.BindingText(control)+"  •  PAD "+Controls.PadLabel(control),textX,S(36),textW,S(28),17,V.Lighten(hero.stats.accent,.25f),"ControlName");
var pick=UI.Button(row,"REASSIGN",()=>BeginAssignment(ability),Font(17),"Reassign_"+SkillHudLayout.Id(ability));
At((RectTransform)pick.transform,stack?S(8):innerWidth-buttonWidth-S(12),buttonY,buttonWidth,buttonHeight);
if(first==null)first=pick;
// Records the row span and the button span so Reveal2017 shows the row and, above all, the button.
if(pick.name==focus){focused=pick;focusButton=pick;
focusY=contentY;focusBottom=contentY+rowHeight-S(6);
focusBY=contentY+buttonY;focusBBottom=contentY+buttonY+buttonHeight;}
contentY+=rowHeight;
}
content.sizeDelta=new Vector2(0,contentY);
var button=UI.Button(panel,assigningAbility==null?"RESET LAYOUT":"CANCEL",
()=>{if(assigningAbility!=null)CancelAssignment();else Reset();},Font(17),assigningAbility==null?"ResetHudLayout":"CancelAssignment");
var back=UI.Button(panel,"BACK TO SKILLS",()=>{if(ActionReady)Close();},Font(17),"BackToSkills");
float half=(innerWidth-S(8))*.5f;
At((RectTransform)button.transform,pad,height-S(54),half,S(50));At((RectTransform)back.transform,pad+half+S(8),height-S(54),half,S(50));
if(focus==button.name)focused=button;if(focus==back.name)focused=back;
Canvas.ForceUpdateCanvases();
PremiumUi001.ScrollAffordance(scroll,HeroUiTheme001.For(hero.kind),4f);
// Scrolls to the focused item only after an action and only for a list button, not a footer
// button.
if(hardRebuild&&focused!=null&&focused==focusButton)
keepScroll=Reveal2017(keepScroll,available,contentY,S(4),focusY,focusBottom,focusBY,focusBBottom);
content.anchoredPosition=new Vector2(0,Mathf.Clamp(keepScroll,0,Mathf.Max(0,contentY-available)));
EventSystem.current?.SetSelectedGameObject((focused??first).gameObject);
// EnsureModalFocus falls back to this button.
fallbackFocus=focused??first;
}

void EnsureModalFocus()
{
if(EventSystem.current==null||fallbackFocus==null)return;
var selected=EventSystem.current.currentSelectedGameObject;
var selectable=selected!=null?selected.GetComponent<Selectable>():null;
// Reselects when the selection is gone, inactive, outside this screen or not interactable, so pad
// focus cannot leave the modal.
if(!selected||!selected.activeInHierarchy||!selected.transform.IsChildOf(root)||!selectable||!selectable.IsInteractable())
EventSystem.current.SetSelectedGameObject(fallbackFocus.gameObject);
}
void RememberScroll(){if(!scroll)return;if(assigningAbility!=null)pickerScrollY=scroll.content.anchoredPosition.y;else layoutScrollY=scroll.content.anchoredPosition.y;}
/// <summary>
/// The picker starts at the top and focuses the ability's current control.
/// </summary>
void BeginAssignment(Act ability){if(!ActionReady)return;RememberScroll();assigningAbility=ability;pickerScrollY=0;Build("AssignTarget_"+SkillHudLayout.Id(hero.tree.ControlFor(ability)));}
void ChooseControl(Act control)
{
if(!ActionReady||assigningAbility==null)return;
var moved=assigningAbility.Value;
// Choosing the ability's own control acts as a cancel.
if(hero.tree.ControlFor(moved)==control){CancelAssignment();return;}
// If the assignment is refused the picker stays open. Otherwise the change is saved, the HUD
// refreshed, and focus returns to the moved ability's REASSIGN button.
if(!hero.tree.AssignHudAction(moved,control))return;game.SaveLoadout(true);game.hud.Refresh();assigningAbility=null;Build("Reassign_"+SkillHudLayout.Id(moved));
}
void CancelAssignment(){if(!ActionReady||assigningAbility==null)return;var old=assigningAbility.Value;assigningAbility=null;Build("Reassign_"+SkillHudLayout.Id(old));}
void Reset(){if(!ActionReady)return;RememberScroll();hero.tree.ResetHudOrder();game.SaveLoadout(true);game.hud.Refresh();Build("ResetHudLayout");}
void Close()=>CloseLayout(true);

void CloseLayout(bool restoreSelection)
{
// Clears Active and records the frame first so ConsumesInput covers the rest of this frame.
Active=null;closedFrame=Time.frameCount;RestoreUnderlying();
if(restoreSelection&&previousSelection)EventSystem.current?.SetSelectedGameObject(previousSelection);
root.gameObject.SetActive(false);Destroy(gameObject);
}
/// <summary>
/// Nulling underlying makes a second call do nothing, since both CloseLayout and OnDestroy call
/// this.
/// </summary>
void RestoreUnderlying(){if(!underlying)return;underlying.interactable=oldInteractable;underlying.blocksRaycasts=oldRaycasts;if(addedGroup)Destroy(underlying);underlying=null;}
/// <summary>
/// Handles destruction that skips CloseLayout, such as a destroyed parent, so Active never points
/// at a dead screen.
/// </summary>
void OnDestroy(){RestoreUnderlying();if(Active==this){Active=null;closedFrame=Time.frameCount;}}
}
}
