/*
 * Builds a full-screen guide overlay with two pages: page 0 shows the game's arrival, purpose and
 * next-step text, page 1 lists open service pickups with their purposes. Build tears down and
 * recreates the layout inside a safe-area rect, so SetPage and any change of root size or safe
 * area just call it again. Sizes pass through S and Font, scaled by a unit taken from the canvas
 * scale factor. The static Active names the shown instance and is cleared on close, map, disable
 * or destroy.
 */
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.InputSystem;
using UnityEngine.UI;
using static SeltaVik.Art;
using static SeltaVik.UI;
namespace SeltaVik {
	/// <summary>One readable first-stop screen; fonts stay physically legible from phone to desktop.</summary>
	public class HubGuideScreen:MonoBehaviour {
		public static HubGuideScreen Active { get; private set; }
		Game game; RectTransform root,safe; ScrollRect scroll; Vector2 lastSize; Rect lastSafe; float unit; int page;
		internal RectTransform SafePanel { get; private set; }
		internal string Copy { get; private set; }
		internal int ServiceRows { get; private set; }
		internal ScrollRect Scroll => scroll;
		float S(float size)=>size*unit;
		int Font(int size)=>Mathf.RoundToInt(S(size));
		public static HubGuideScreen Create(Game game,Transform parent) {
			RectTransform rt=Rect(parent,"HubGuide"); Fill(rt);
			HubGuideScreen screen=rt.gameObject.AddComponent<HubGuideScreen>();
			screen.root=rt; screen.game=game; Active=screen; screen.Build(); return screen;
		}
		static RectTransform At(RectTransform rt,float x,float y,float width,float height)=>Place(rt,new(0,1),new(x,-y),new(width,height),new(0,1));
		Text Label(Transform parent,string text,float x,float y,float width,float height,int size,Color color,string name,bool heading=false) {
			Text label=Text(parent,text,Font(size),color,TextAnchor.UpperLeft,heading,name);
			At(label.rectTransform,x,y,width,height); return label;
		}
		void Build() {
			// Deactivating first hides the old layout at once, since Destroy only takes effect at
			// the end of the frame.
			if(safe!=null) { safe.gameObject.SetActive(false); Destroy(safe.gameObject); }
			lastSize=root.rect.size; lastSafe=Screen.safeArea;
			// unit counteracts canvas scaling but never drops below 1: scaleFactor .5 gives 1.9,
			// so S(20) is 38, while scaleFactor 2 gives .475, raised to 1.
			unit=Mathf.Max(1,.95f/Mathf.Max(.01f,GetComponentInParent<Canvas>().scaleFactor));
			// The dim backdrop survives rebuilds, so it is added only when missing.
			if(root.Find("Dim")==null) Fill(Image(root,Square,new Color(.005f,.009f,.018f,.94f),"Dim",true).rectTransform);
			safe=Rect(root,"SafeArea"); Fill(safe);
			// Turns the pixel safe area into anchors as fractions of the screen; Max(1,…) avoids
			// dividing by zero.
			safe.anchorMin=new(lastSafe.xMin/Mathf.Max(1,Screen.width),lastSafe.yMin/Mathf.Max(1,Screen.height));
			safe.anchorMax=new(lastSafe.xMax/Mathf.Max(1,Screen.width),lastSafe.yMax/Mathf.Max(1,Screen.height));
			safe.offsetMin=safe.offsetMax=Vector2.zero;
			// Forces layout so safe.rect reflects the new anchors before the panel is sized from
			// it.
			Canvas.ForceUpdateCanvases();
			float width=Mathf.Min(S(950),safe.rect.width-S(16)),height=Mathf.Min(S(700),safe.rect.height-S(16));
			SafePanel=PanelBox(safe,new Color(.024f,.033f,.048f,.99f),"HubGuidePanel").rectTransform;
			Place(SafePanel,Vector2.one*.5f,Vector2.zero,new(width,height));
			float x=S(14),inner=width-x*2;
			// Size the title to its text so the subtitle and guide sit below it.
			Text title=Label(SafePanel,game.HavenTitle.ToUpperInvariant(),x,S(12),inner,S(62),25,Gold,"HubGuideTitle",true);
			float titleH=Mathf.Max(S(30), title.preferredHeight);
			At(title.rectTransform,x,S(12),inner,titleH);
			Label(SafePanel,page==0 ? "WHY WE'RE HERE  •  QUICK GUIDE" : "VENDORS & SERVICES  •  QUICK GUIDE",x,S(20)+titleH,inner,S(28),16,Muted,"HubGuideSubtitle");
			// The viewport starts below the subtitle and leaves S(80) at the bottom for the hint
			// and buttons, but is never shorter than S(72).
			float viewY=S(60)+titleH; RectTransform viewport=At(UI.Rect(SafePanel,"GuideView"),x,viewY,inner,Mathf.Max(S(72),height-viewY-S(80)));
			viewport.gameObject.AddComponent<RectMask2D>();
			Fill(Image(viewport,Square,Color.clear,"ScrollHit",true).rectTransform);
			RectTransform content=UI.Rect(viewport,"Content"); content.anchorMin=new(0,1); content.anchorMax=new(1,1); content.pivot=new(0,1); content.anchoredPosition=Vector2.zero;
			scroll=viewport.gameObject.AddComponent<ScrollRect>(); scroll.content=content; scroll.viewport=viewport; scroll.horizontal=false; scroll.vertical=true;
			scroll.movementType=ScrollRect.MovementType.Clamped; scroll.scrollSensitivity=S(42);
			// y accumulates content height and ends as the content's sizeDelta, so the scroll
			// range matches the laid-out rows.
			float y=0; ServiceRows=0;
			List<string> entries=new();
			if(page==0) {
				Copy=game.HubArrivalReason()+"\n\n"+game.HubPurpose()+"\n\n"+game.HubNextStep();
				Text label=Label(content,Copy,S(4),0,inner-S(8),S(300),19,Paper,"GuideCopy"); y=label.preferredHeight+S(8);
				label.rectTransform.sizeDelta=new(inner-S(8),y);
			} else {
				foreach(Pickup pickup in game.pickups)
					if(pickup!=null&&pickup.kind=="service"&&!pickup.opened&&pickup.gameObject.activeInHierarchy) {
						MapData.Style style=MapData.ServiceStyle(pickup); string serviceTitle=style.glyph+"  "+MapData.ServiceTitle(pickup);
						Text label=Label(content,serviceTitle,S(4),y,inner-S(8),S(56),19,style.color,"GuideService:"+pickup.key,true); float rowHeight=Mathf.Max(S(28), label.preferredHeight);
						label.rectTransform.sizeDelta=new(inner-S(8),rowHeight);
						y+=rowHeight+S(6);
						string purpose=Game.HubServicePurpose(pickup);
						Text copy=Label(content,purpose,S(4),y,inner-S(8),S(100),17,Paper,"GuidePurpose:"+pickup.key); float purposeHeight=Mathf.Max(S(24), copy.preferredHeight);
						copy.rectTransform.sizeDelta=new(inner-S(8),purposeHeight);
						y+=purposeHeight+S(24); ServiceRows++; entries.Add(serviceTitle+"\n"+purpose);
					}
				Copy=string.Join("\n\n",entries);
			}
			content.sizeDelta=new(0,y);
			Label(SafePanel,"Scroll for more • Replay this guide from hub transit",x,height-S(78),inner,S(22),13,Muted,"GuideScrollHint");
			// Consistent widths, gaps, and full clearance from the hub bottom edge.
			string[] labels=page==0?new[]{"SERVICES","SKIP GUIDE"}:new[]{"WHY HERE","MAP","EXPLORE"};
			System.Action[] actions=page==0?new System.Action[]{()=>SetPage(1),Close}:new System.Action[]{()=>SetPage(0),OpenMap,Close};
			// Buttons share the inner width equally: with unit 1, inner 922 and three buttons,
			// each is (922-16)/3 = 302 wide.
			float top=height-S(54),gap=S(8),buttonW=(inner-(labels.Length-1)*gap)/labels.Length; Button first=null;
			for(int i=0;i<labels.Length;i++) {
				Button button=Button(SafePanel,labels[i],actions[i],Font(16),"HubGuide:"+labels[i]);
				At(button.transform as RectTransform,x+i*(buttonW+gap),top,buttonW,S(48));
				if(first==null) first=button;
			}
			Canvas.ForceUpdateCanvases();
			// The first button gets focus on a physical pad so the pad can navigate without
			// pointing.
			if(Controls.UsingPhysicalPad) EventSystem.current?.SetSelectedGameObject(first.gameObject);
		}
		internal void SetPage(int value) { page=Mathf.Clamp(value,0,1); Build(); }
		void Update() {
			if(Controls.MobileLandscapeBlocked) { scroll?.StopMovement(); return; }
			if(lastSize!=root.rect.size || lastSafe!=Screen.safeArea) Build();
			Gamepad pad=Controls.UsingPhysicalPad?Controls.ActivePad:null;
			// The right stick scrolls past a .15 dead zone at up to S(360) per second, clamped
			// between the top and the overflow height; pushing up lowers y, moving toward the top.
			if(pad!=null&&scroll!=null) { float axis=pad.rightStick.ReadValue().y; if(Mathf.Abs(axis)>.15f) { float max=Mathf.Max(0,scroll.content.rect.height-scroll.viewport.rect.height); scroll.content.anchoredPosition=new(0,Mathf.Clamp(scroll.content.anchoredPosition.y-axis*S(360)*Time.unscaledDeltaTime,0,max)); } }
		}
		/// <summary>
		/// Returns true when escape or a pad east, start or select press closed the guide, so the
		/// caller can treat the input as consumed.
		/// </summary>
		public bool HandleMenuInput() {
			if(Controls.MobileLandscapeBlocked) return false;
			Gamepad pad=Controls.UsingPhysicalPad?Controls.ActivePad:null;
			Keyboard keyboard=Keyboard.current;
			if((pad!=null&&(pad.buttonEast.wasPressedThisFrame||pad.startButton.wasPressedThisFrame||pad.selectButton.wasPressedThisFrame))||(keyboard!=null&&keyboard.escapeKey.wasPressedThisFrame)) { Close(); return true; }
			return false;
		}
		void OpenMap() { Active=null; root.gameObject.SetActive(false); game.ShowMap(); }
		internal void Close() { Active=null; root.gameObject.SetActive(false); game.Resume(); }
		/// <summary>
		/// Clears Active only while it still refers to this instance, so a newer guide stays
		/// registered.
		/// </summary>
		void OnDisable() { if(Active==this) Active=null; }
		void OnDestroy() { if(Active==this) Active=null; }
	}
}
