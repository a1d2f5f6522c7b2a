using System;
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.UI;
#if ENABLE_INPUT_SYSTEM
using UnityEngine.InputSystem;
using UnityEngine.InputSystem.UI;
#endif
namespace SeltaVik{
/// <summary>Safe-area adaptive menu. Content scales proportionally and scrolls instead of clipping on narrow screens.</summary>
public class MobileMenuPanels:MonoBehaviour{
 Game game;RectTransform root,safe;Vector2 lastSize;Rect lastSafe;float unit;string title,description="";Action back;
 readonly List<(string text,Action action)> actions=new();readonly List<(string label,float value,Action<float>onChanged)> sliders=new();
 bool selectHeroes,heroCombatDetails3040;Sprite portrait;ScrollRect scroll;float scrollPosition=1;GameObject lastSelection;

 static bool RightStickPath001(string path)=>!string.IsNullOrEmpty(path)&&(path.Equals("<Gamepad>/rightStick",StringComparison.OrdinalIgnoreCase)||path.StartsWith("<Gamepad>/rightStick/",StringComparison.OrdinalIgnoreCase));
#if ENABLE_INPUT_SYSTEM
 InputAction readingNavigate001;readonly List<(Guid id,InputBinding original)>readingOverrides001=new();
#endif
 void AcquireReadingNavigation001(){
  if(description.Length==0||scroll==null||scroll.content.rect.height<=scroll.viewport.rect.height+.5f)return;
#if ENABLE_INPUT_SYSTEM
  var move=EventSystem.current?.GetComponent<InputSystemUIInputModule>()?.move?.action;if(move==null||readingNavigate001==move)return;ReleaseReadingNavigation001();readingNavigate001=move;
  for(int i=0;i<move.bindings.Count;i++){var binding=move.bindings[i];if(!RightStickPath001(binding.effectivePath))continue;readingOverrides001.Add((binding.id,binding));binding.overridePath="";move.ApplyBindingOverride(i,binding);}
#endif
 }
 void ReleaseReadingNavigation001(){
#if ENABLE_INPUT_SYSTEM
  if(readingNavigate001!=null)foreach(var(id,original)in readingOverrides001)for(int i=0;i<readingNavigate001.bindings.Count;i++){if(readingNavigate001.bindings[i].id==id){readingNavigate001.ApplyBindingOverride(i,original);break;}}
  readingOverrides001.Clear();readingNavigate001=null;
#endif
 }
 void OnEnable(){if(scroll!=null)AcquireReadingNavigation001();}void OnDisable()=>ReleaseReadingNavigation001();void OnDestroy()=>ReleaseReadingNavigation001();
 float S(float pixels)=>pixels*unit;int Font(float pixels)=>Mathf.RoundToInt(S(pixels));RectTransform At(RectTransform rect,float x,float y,float w,float h)=>UI.Place(rect,new Vector2(0,1),new Vector2(S(x),-S(y)),new Vector2(S(w),S(h)),new Vector2(0,1));

 public static MobileMenuPanels Heroes(Game game,Transform parent,bool combatDetails=false){var panels=Create(game,parent,"CHOOSE YOUR HERO",game.ShowMenu);panels.selectHeroes=true;panels.heroCombatDetails3040=combatDetails;panels.Build();return panels;}
 public static MobileMenuPanels List(Game game,Transform parent,string title,Action back,IEnumerable<(string,Action)> actions){var panels=Create(game,parent,title,back);panels.actions.AddRange(actions);panels.Build();return panels;}
 public static MobileMenuPanels Dialog(Game game,Transform parent,string title,string body,Action back,IEnumerable<(string,Action)> actions,Sprite portrait=null){var panels=Create(game,parent,title,back);panels.description=body;panels.portrait=portrait;panels.actions.AddRange(actions);panels.Build();return panels;}
 public static MobileMenuPanels Feedback(Game game,Transform parent,string title,string body,Action back,IEnumerable<(string,Action)> actions,IEnumerable<(string,float,Action<float>)> sliders){var panels=Create(game,parent,title,back);panels.description=body;panels.actions.AddRange(actions);panels.sliders.AddRange(sliders);panels.Build();return panels;}

 static MobileMenuPanels Create(Game game,Transform parent,string title,Action back){
  var root=UI.Rect(parent,"MobileMenu");UI.Fill(root,0);var panels=root.gameObject.AddComponent<MobileMenuPanels>();panels.game=game;panels.root=root;panels.title=title;panels.back=back;PremiumUi001.InstallScope(root,()=>game.hero!=null?game.hero.kind:Prefs.chosenClass);return panels;
 }
 Text Label(Transform parent,string copy,float x,float y,float w,float h,int size,Color color,string name,bool heading=false){var label=UI.Text(parent,copy,Font(size),color,TextAnchor.UpperLeft,heading,name);At(label.rectTransform,x,y,w,h);return label;}
 void Build(){
  ReleaseReadingNavigation001();
  if(scroll!=null)scrollPosition=scroll.verticalNormalizedPosition;
  if(safe!=null){safe.gameObject.SetActive(false);Destroy(safe.gameObject);}
  lastSize=root.rect.size;lastSafe=Screen.safeArea;unit=1/Mathf.Max(.01f,root.GetComponentInParent<Canvas>().scaleFactor);safe=UI.Rect(root,"SafeArea");UI.Fill(safe,0);
  safe.anchorMin=new Vector2(lastSafe.xMin/Mathf.Max(1,Screen.width),lastSafe.yMin/Mathf.Max(1,Screen.height));safe.anchorMax=new Vector2(lastSafe.xMax/Mathf.Max(1,Screen.width),lastSafe.yMax/Mathf.Max(1,Screen.height));safe.offsetMin=safe.offsetMax=Vector2.zero;Canvas.ForceUpdateCanvases();
  float screenWidth=safe.rect.width/unit,screenHeight=safe.rect.height/unit;
  float width=Mathf.Min(screenWidth-16,selectHeroes?1000:580),height=screenHeight-16;
  var panel=UI.PanelBox(safe,new Color(.025f,.032f,.052f,.98f),"Panel").rectTransform;UI.Place(panel,new Vector2(.5f,.5f),Vector2.zero,new Vector2(S(width),S(height)));
  var titleText=Label(panel,title,16,12,width-32,56,24,UI.Gold,"Title",true);float titleHeight=Mathf.Max(32,titleText.preferredHeight/unit);At(titleText.rectTransform,16,12,width-32,titleHeight);float top=20+titleHeight;float bottom=58;
  if(selectHeroes){Label(panel,heroCombatDetails3040?"SCROLL TO BROWSE ALL HEROES":"SWIPE TO BROWSE ALL HEROES",16,top,width-32,24,16,UI.Muted,"ScrollHint");top+=28;}
  var scrollRect=At(UI.Rect(panel,"Scroll"),12,top,width-24,Mathf.Max(44,height-top-bottom));scrollRect.gameObject.AddComponent<RectMask2D>();UI.Fill(UI.Image(scrollRect,Art.Square,Color.clear,"ScrollHit",true).rectTransform,0);
  var content=UI.Rect(scrollRect,"Content");content.anchorMin=new Vector2(0,1);content.anchorMax=new Vector2(1,1);content.pivot=new Vector2(0,1);content.anchoredPosition=Vector2.zero;content.sizeDelta=Vector2.zero;
  scroll=scrollRect.gameObject.AddComponent<ScrollRect>();scroll.content=content;scroll.viewport=scrollRect;scroll.horizontal=false;scroll.movementType=ScrollRect.MovementType.Clamped;scroll.scrollSensitivity=S(38);
  bool cancelBody=!selectHeroes&&description.Length>0&&actions.Count>0&&actions[0].text.StartsWith("CANCEL",StringComparison.OrdinalIgnoreCase);
  Button first=null;float contentWidth=width-24,contentHeight=0;
  if(selectHeroes){
   int columns=contentWidth>=690?2:1;float cardWidth=(contentWidth-(columns-1)*12)/columns;string[] ids={"seltavik","angela","lyra","paladin","codebreaker"};float[] rowHeights=new float[Mathf.CeilToInt(ids.Length/(float)columns)];var cards=new List<RectTransform>();
   for(int i=0;i<ids.Length;i++){string key=ids[i];var data=GameData.Classes[key];var card=UI.PanelBox(content,new Color(.055f,.052f,.067f,.98f),"Hero:"+key).rectTransform;cards.Add(card);
    var art=UI.Image(card,Art.Portrait(key),Color.white,"Portrait",false);art.preserveAspect=true;art.raycastTarget=false;At(art.rectTransform,12,12,86,86);
    var name=Label(card,data.name.ToUpperInvariant(),110,12,cardWidth-122,55,22,UI.Gold,"Name",true);float nameH=Mathf.Max(27,name.preferredHeight/unit);At(name.rectTransform,110,12,cardWidth-122,nameH);
    var role=Label(card,data.role+" • "+data.tag,110,16+nameH,cardWidth-122,64,16,V.Lighten(data.accent,.25f),"Role");float y=Mathf.Max(106,20+nameH+role.preferredHeight/unit);
    bool locked=key=="codebreaker"&&!Prefs.fullCampaignCompleted&&!Prefs.campaignComplete;
    var choose=UI.Button(card,locked?"FINISH STORY TO UNLOCK":"PLAY "+data.name.ToUpperInvariant(),()=>{if(!locked)game.NewGame(key);},Font(18),"Select:"+key);At((RectTransform)choose.transform,12,y,cardWidth-24,48);choose.interactable=!locked;if(first==null||key==Prefs.chosenClass&&!locked)first=choose;y+=58;
    var copy=Label(card,data.description,12,y,cardWidth-24,80,16,UI.Paper,"Description");float desc=Mathf.Max(22,copy.preferredHeight/unit);At(copy.rectTransform,12,y,cardWidth-24,desc);y+=desc+10;
    var stats=Label(card,$"Life {data.health} • {(data.usesAttack?"Attack "+data.attack:"Spell "+data.spell)} • Armor {data.armor}\n{data.resource} • Speed {data.speed}{(heroCombatDetails3040?" • Critical "+Mathf.RoundToInt(data.crit*100)+"%":"")}",12,y,cardWidth-24,54,16,UI.Paper,"Stats");float statH=Mathf.Max(38,stats.preferredHeight/unit);At(stats.rectTransform,12,y,cardWidth-24,statH);y+=statH+10;
    if(heroCombatDetails3040){string abilities="";for(int a=0;a<5;a++)abilities+=(a==4?"<color=#ffb35c>":"")+data.skills[a]+(a==4?"</color>":"")+(a<4?"  •  ":"");var names=Label(card,abilities,12,y,cardWidth-24,64,16,UI.Paper,"AbilityNames3040");float nh=Mathf.Max(22,names.preferredHeight/unit);At(names.rectTransform,12,y,cardWidth-24,nh);y+=nh+10;
     float icon=(cardWidth-24)/6,size=Mathf.Min(44,icon-4);
     for(int slot=0;slot<6;slot++){var image=UI.Image(card,Art.Ability(key,slot),Color.white,"Ability3040_"+slot,false);image.preserveAspect=true;At(image.rectTransform,12+slot*icon+(icon-size)*.5f,y,size,size);}
     y+=size+10;}
    rowHeights[i/columns]=Mathf.Max(rowHeights[i/columns],y+12);
   }
   for(int row=0;row<rowHeights.Length;row++){for(int column=0;column<columns;column++){int id=row*columns+column;if(id>=cards.Count)break;At(cards[id],column*(cardWidth+12),contentHeight,cardWidth,rowHeights[row]);}contentHeight+=rowHeights[row]+12;}
  }else{
   if(portrait!=null){var art=UI.Image(content,portrait,Color.white,"Portrait",false);art.preserveAspect=true;art.raycastTarget=false;At(art.rectTransform,0,contentHeight,76,76);contentHeight+=86;}
   if(description.Length>0){var copy=Label(content,description,4,contentHeight,contentWidth-8,300,18,UI.Paper,"Body");float h=Mathf.Max(24,copy.preferredHeight/unit);At(copy.rectTransform,4,contentHeight,contentWidth-8,h);contentHeight+=h+16;}
   int actionIndex=0;
   foreach(var action in actions){if(cancelBody&&actionIndex++==0)continue;var button=UI.Button(content,action.text,action.action,Font(18),"Action:"+action.text);var buttonLabel=button.GetComponentInChildren<Text>();At((RectTransform)button.transform,0,contentHeight,contentWidth,48);Canvas.ForceUpdateCanvases();float h=Mathf.Max(48,buttonLabel.preferredHeight/unit+20);At((RectTransform)button.transform,0,contentHeight,contentWidth,h);if(first==null)first=button;contentHeight+=h+8;}
   foreach(var slider in sliders){Label(content,slider.label,4,contentHeight,contentWidth-8,28,18,UI.Gold,"SliderTitle:"+slider.label);var control=UI.Slider(content,slider.value,slider.onChanged,"Slider");At((RectTransform)control.transform,4,contentHeight+32,contentWidth-8,44);if(first==null)EventSystem.current?.SetSelectedGameObject(control.gameObject);contentHeight+=88;}
  }
  content.sizeDelta=new Vector2(0,S(contentHeight));
  var backButton=UI.Button(panel,cancelBody?actions[0].text:"BACK",cancelBody?actions[0].action:back,Font(18),"Back");if(cancelBody)first=backButton;At((RectTransform)backButton.transform,12,height-52,width-24,44);
  Canvas.ForceUpdateCanvases();scroll.verticalNormalizedPosition=scrollPosition;
  if(Controls.UsingPhysicalPad&&first!=null)EventSystem.current?.SetSelectedGameObject(first.gameObject);lastSelection=cancelBody?EventSystem.current?.currentSelectedGameObject:null;
  AcquireReadingNavigation001();
 }

 void Update(){
  // Portrait is a suspended physical state, not a Build mode. Returning must not
  // reset the reader's exact offset or replace an intentional focused control.
  if(Controls.MobileLandscapeBlocked){scroll?.StopMovement();return;}
  if(root.rect.size!=lastSize||Screen.safeArea!=lastSafe)Build();
  if(!Controls.UsingPhysicalPad||scroll==null)return;
  var selected=EventSystem.current?.currentSelectedGameObject;
  if(selected!=lastSelection){
   lastSelection=selected;
   if(selected!=null&&selected.transform.IsChildOf(scroll.content)){
    var itemBounds=Hud.RenderedBounds((RectTransform)selected.transform);var viewBounds=Hud.RenderedBounds(scroll.viewport);
    float correction=itemBounds.yMin<viewBounds.yMin?viewBounds.yMin-itemBounds.yMin:itemBounds.yMax>viewBounds.yMax?viewBounds.yMax-itemBounds.yMax:0;
    if(Mathf.Abs(correction)>1){float max=Mathf.Max(0,scroll.content.rect.height-scroll.viewport.rect.height);scroll.content.anchoredPosition=new Vector2(0,Mathf.Clamp(scroll.content.anchoredPosition.y+S(correction),0,max));scroll.StopMovement();}
   }
  }
#if ENABLE_INPUT_SYSTEM
  var pad=Controls.ActivePad;float stick=pad!=null?pad.rightStick.ReadValue().y:0;
  if(Mathf.Abs(stick)>.22f){float max=Mathf.Max(0,scroll.content.rect.height-scroll.viewport.rect.height);scroll.content.anchoredPosition=new Vector2(scroll.content.anchoredPosition.x,Mathf.Clamp(scroll.content.anchoredPosition.y-stick*S(320)*Time.unscaledDeltaTime,0,max));scroll.StopMovement();}
#endif
 }
}

/// <summary>Full-screen portrait interruption. It owns no game simulation state.</summary>
public class MobileOrientationGate:MonoBehaviour{
 Canvas canvas;Text title,hint;Image device;Vector2 size;Rect lastSafe;
 internal static MobileOrientationGate Create(){
  var canvas=UI.Canvas("LandscapeRequired",100);var gate=canvas.gameObject.AddComponent<MobileOrientationGate>();gate.canvas=canvas;
  UI.Fill(UI.Image(canvas.transform,Art.Square,new Color(.018f,.026f,.043f,1),"OrientationBlock",true).rectTransform,0);
  gate.device=UI.Image(canvas.transform,Art.Square,UI.Gold,"LandscapeDevice",false);gate.device.raycastTarget=false;
  var inner=UI.Image(gate.device.transform,Art.Square,new Color(.018f,.026f,.043f,1),"DeviceScreen",false);UI.Fill(inner.rectTransform,0);inner.rectTransform.offsetMin=new Vector2(5,5);inner.rectTransform.offsetMax=new Vector2(-5,-5);
  gate.title=UI.Text(canvas.transform,"ROTATE YOUR DEVICE",24,UI.Gold,TextAnchor.MiddleCenter,true,"RotateTitle");
  gate.hint=UI.Text(canvas.transform,"Fennoria plays in landscape.\nTurn your phone sideways to continue.\n\nYour game is paused while you rotate.",18,UI.Paper,TextAnchor.MiddleCenter,false,"RotateHint");gate.Layout();gate.Show(false);
  return gate;
 }
 void Layout(){
  size=new Vector2(Screen.width,Screen.height);float scale=1/Mathf.Max(.01f,canvas.scaleFactor);var safe=Screen.safeArea;lastSafe=safe;Vector2 origin=safe.center-size/2;float w=Mathf.Max(180,Mathf.Min(420,safe.width-32));
  UI.Place(device.rectTransform,Vector2.one*.5f,(origin+new Vector2(0,112))*scale,new Vector2(96,54)*scale);
  title.fontSize=Mathf.RoundToInt(24*scale);UI.Place(title.rectTransform,Vector2.one*.5f,(origin+new Vector2(0,40))*scale,new Vector2(w,72)*scale);
  hint.fontSize=Mathf.RoundToInt(18*scale);UI.Place(hint.rectTransform,Vector2.one*.5f,(origin+new Vector2(0,-65))*scale,new Vector2(w,130)*scale);
 }
 internal void Show(bool blocked){canvas.enabled=blocked;if(blocked&&(size!=new Vector2(Screen.width,Screen.height)||lastSafe!=Screen.safeArea))Layout();}
}
}
