/*
 * Replaces the system pointer with a sprite arrow on its own top-sorted overlay canvas, themed per
 * hero, plus a ring shown over interactive targets and briefly after clicks. Create builds the
 * canvas and images and slices one arrow sprite per hero from a sheet. Each LateUpdate then
 * decides whether the custom cursor is active, hides the system cursor only while it is, and
 * places and animates both images at the mouse.
 */
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.InputSystem;
using UnityEngine.UI;
using static SeltaVik.UI;
namespace SeltaVik {
	/// <summary>Mouse cursor drawn in the current hero's theme, with a ring for hover and clicks.</summary>
	public class HeroCursor:MonoBehaviour {
		readonly List<RaycastResult> hits=new();
		/// <summary>
		/// Indexed in step with Heroes and with the sheet slices, so index 2 gives the third hero
		/// both its colour and its arrow.
		/// </summary>
		static readonly Color[] Colors={Color.red,Color.cyan,new(.8f,.1f,1),new(1,.7f,.1f),Color.green};
		static readonly string[]Heroes={"seltavik","angela","lyra","paladin","codebreaker"};
		Game game;
		Canvas canvas;
		RectTransform root,pointer;
		Image arrow,ring;
		Sprite[]themes;
		float clickTime;
		public static void Create(Game game) {
			GameObject o=new("HeroCursor",typeof(RectTransform),typeof(Canvas));
			o.transform.SetParent(game.transform,false);
			HeroCursor c=o.AddComponent<HeroCursor>();
			c.game=game;
			c.canvas=o.GetComponent<Canvas>();
			c.canvas.renderMode=RenderMode.ScreenSpaceOverlay;
			c.canvas.sortingOrder=1000;
			c.root=(RectTransform)o.transform;
			Texture2D sheet=Resources.Load<Texture2D>("ui/cursors/fennoria_cursors");
			// Without the sheet the whole cursor object is destroyed, and OnDestroy leaves the
			// system cursor visible.
			if(sheet==null) {
				Destroy(o);
				return;
			}
			c.themes=new Sprite[5];
			// Example: a 1000-pixel-wide sheet gives slices 200 wide, slice 3 starting at x 600;
			// each keeps the band from 23% to 78% of the sheet height, pivoted at its top-left.
			float width=sheet.width/5f;
			for(int i=0;i<5;i++)
				c.themes[i]=Sprite.Create(sheet,new(i*width,sheet.height*.23f,width,sheet.height*.55f),new Vector2(0,1));
			c.ring=Image(c.root,Art.Ring,Color.white,"State",false);
			c.pointer=Rect(c.root,"Pointer");
			c.arrow=Image(c.pointer,c.themes[0],Color.white,"Arrow",false);
			Fill(c.arrow.rectTransform,0);
			c.arrow.raycastTarget=c.ring.raycastTarget=false;
		}
		void LateUpdate() {
			Mouse m=Mouse.current;
			bool active=Prefs.heroCursors&&Application.isFocused&&m!=null&&!Controls.UsingPad&&!Controls.TouchRecent&&Controls.Bot==null;
			arrow.enabled=active;
			ring.enabled=false;
			Cursor.visible=!active;
			if(!active)
				return;
			string kind=game.hero!=null?game.hero.kind:Prefs.chosenClass;
			// Kinds not in Heroes fall back to theme 0.
			int theme=System.Array.IndexOf(Heroes,kind);
			if(theme<0)
				theme=0;
			arrow.sprite=themes[theme];
			Vector2 screen=m.position.ReadValue();
			RectTransformUtility.ScreenPointToLocalPointInRectangle(root,screen,null,out Vector2 at);
			float scale=Prefs.cursorSize;
			Place(pointer,new(.5f,.5f),at+new Vector2(-scale*.15f,scale*.04f),new(scale,scale*1.1f),new(0,1));
			bool hover=false;
			if(EventSystem.current!=null) {
				hits.Clear();
				EventSystem.current.RaycastAll(new(EventSystem.current){position=screen},hits);
				foreach(RaycastResult hit in hits) {
					Selectable sel=hit.gameObject.GetComponentInParent<Selectable>();
					if(sel!=null&&sel.IsInteractable()) {
						hover=true;
						break;
					}
				}
			}
			if(!hover&&game.mode==GameMode.Play&&!game.PointerOverUI)
				hover=game.HoverEnemy()!=null||game.HoverPickup()!=null;
			if(m.leftButton.wasPressedThisFrame||m.rightButton.wasPressedThisFrame)
				clickTime=.18f;
			clickTime=Mathf.Max(0,clickTime-Time.unscaledDeltaTime);
			ring.enabled=hover||clickTime>0;
			ring.color=Colors[theme].A(clickTime>0?.9f:.55f);
			// During a click the ring grows from scale to 1.5 times scale as clickTime runs down
			// from .18, so at .09 it is 1.25 times scale; otherwise it rests at .75 times scale.
			Place(ring.rectTransform,new(.5f,.5f),at,Vector2.one*(clickTime>0?scale*(1+.5f*(1-clickTime/.18f)):scale*.75f));
			arrow.color=clickTime>0?Color.white:hover?new Color(1,1,1,.9f):Color.white;
		}
		void OnDisable() { Cursor.visible=true; }
		void OnDestroy() {
			Cursor.visible=true;
			if(themes!=null)
				foreach(Sprite sprite in themes)
					if(sprite!=null)
						Destroy(sprite);
		}
	}
}
