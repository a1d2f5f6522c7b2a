/*
 * Test-fixture helpers on the Game partial class drive the skill-tree screen with synthetic
 * pointer, Submit and keyboard input and record each outcome through Check.
 * CoreUiSkillPointActions2020 saves the hero, screen and browser-control state, then, at a desktop
 * and a phone resolution, spends a point, cancels and confirms an unlearn, and re-spends the
 * refund, restoring everything in its finally block. The 2147 helpers check that text and buttons
 * fit their rects and lie inside the screen safe area or the refund prompt box. The 2176 and 2185
 * helpers isolate gamepads by disabling them and detaching a fallback input callback, keeping the
 * state in a PadIsolation2176 that CoreUiRestorePads2176 later reads, so isolation must run before
 * restore.
 */
using System.Collections.Generic;
using UnityEngine.InputSystem;
using UnityEngine.InputSystem.LowLevel;

namespace SeltaVik {
public partial class Game : UnityEngine.MonoBehaviour {
	private System.Collections.IEnumerator CoreUiSkillPointActions2020(string kind) {
		// Everything the fixture changes is captured first: the tree object and a snapshot of its
		// contents, the hero level and the screen size.
		SkillTree originalTree=hero.tree; Dictionary<string,object> original=originalTree.Snapshot(); int originalLevel=hero.level; var originalSize=new UnityEngine.Vector2Int(UnityEngine.Screen.width,UnityEngine.Screen.height);
		// The browser-mobile flag has no public getter in this code, so it is read from the
		// private static field browserMobile through reflection.
		bool originalMobile=(bool)typeof(Controls).GetField("browserMobile",System.Reflection.BindingFlags.Static|System.Reflection.BindingFlags.NonPublic).GetValue(null); bool originalPortrait=Controls.BrowserPortrait; bool originalAuthority=Controls.BrowserOrientationAuthoritative; int originalTouch=Prefs.touchControls;
		// The finally block puts back the original tree object and then applies its snapshot,
		// saves the loadout, restores browser mode, orientation, resolution and HUD layout, and
		// leaves the game paused, even when a step throws or the coroutine is stopped.
		try {
			// Width below 1000 selects the phone case: 844x390 gets touchControls 1 and mobile
			// mode, and 1600x1000 gets touchControls 2 and desktop mode.
			foreach(UnityEngine.Vector2Int size in new UnityEngine.Vector2Int[]{new UnityEngine.Vector2Int(1600,1000),new UnityEngine.Vector2Int(844,390)}){
				Prefs.touchControls=size.x<1000?1:2; Controls.SetBrowserMobile(size.x<1000); Controls.SetBrowserOrientation("landscape",false); UnityEngine.Screen.SetResolution(size.x,size.y,false); yield return Frames(8); TouchHud.Instance.RefreshLayout(); Check(TouchHud.Instance.MobileLayout==(size.x<1000),kind+" explicit current HUD role "+size.ToString());
				// A new tree at level 2 should hold exactly one unspent point, which the check
				// below confirms before anything is spent.
				hero.level=2; hero.tree=new SkillTree(kind){level=2}; hero.RecalculateEquipment(); ShowSkills(); yield return Frames(4); string context=kind+" manual-point "+size.ToString();
				// When compact branches are used, branch 0 is shown first so that node 0,0 exists
				// to be found.
				if(skillScreen.CompactBranches){skillScreen.ShowBranch(0);yield return Frames(2);} UnityEngine.UI.Button node=CoreUiNode2020(0,0); Check(node!=null,context+" intended node exists");
				if(node!=null){
					// The private EnsureVisible is called by name to scroll the node into view
					// before any pointer event is aimed at it.
					CoreUiInvoke(skillScreen,"EnsureVisible",new object[]{(UnityEngine.RectTransform)node.transform});yield return Frames(2); int pointsBefore=hero.tree.Points(); string title=hero.tree.Title(0,0); Check(pointsBefore==1,context+" fresh level-two point is unspent");
					CoreUiPointNotice2020(1,context+" before allocation"); yield return Shot("skill_points_available_"+kind+"_"+size.x+"x"+size.y,true,false);
					yield return CoreUiPointer2020(node,context+" select"); Check(hero.tree.Points()==pointsBefore && hero.tree.Rank(0,0)==0,context+" card selection spends nothing");
					// Without a DetailBack button the detail panel is reached by cross-hovering
					// the title. The upgrade check traces 1 point to 0, with rank 0,0 raised to 1
					// while rank 0,1 and core rank 0 stay at 0.
					if(CoreUiButton("DetailBack")==null){CoreUiCrossHover2020(title,context+" upgrade");} Check(CoreUiText(skillScreen.transform,"DetailTitle")?.text==title,context+" selected title before upgrade"); yield return CoreUiPointer2020(CoreUiButton("DetailUpgrade"),context+" upgrade"); Check(hero.tree.Rank(0,0)==1 && hero.tree.Rank(0,1)==0 && hero.tree.CoreRank(0)==0 && hero.tree.Points()==pointsBefore-1,context+" exactly intended rank consumes one point"); CoreUiPointNotice2020(0,context+" after final point allocation"); yield return Shot("skill_points_spent_"+kind+"_"+size.x+"x"+size.y,true,false);
					// In respec mode the JSON of the tree snapshot is compared before and after
					// Cancel so that any change at all fails. The unlearn is then requested again
					// with Submit instead of a pointer and confirmed, which should return points
					// from 0 to 1. The check is repeated after RecalculateEquipment and three
					// frames.
					UnityEngine.UI.Button back=CoreUiButton("DetailBack"); if(back!=null) yield return CoreUiPointer2020(back,context+" back to tree"); yield return CoreUiPointer2020(CoreUiButton("Respec"),context+" respec mode"); UnityEngine.UI.Button details=CoreUiButton("DetailsButton"); if(details!=null) yield return CoreUiPointer2020(details,context+" respec details"); if(CoreUiButton("DetailBack")==null){CoreUiCrossHover2020(title,context+" unlearn");} string beforeCancel=Json.Write(hero.tree.Snapshot()); yield return CoreUiPointer2020(CoreUiButton("DetailUpgrade"),context+" request unlearn"); yield return CoreUiPointer2020(CoreUiButton("UnlearnCancel"),context+" cancel unlearn"); Check(Json.Write(hero.tree.Snapshot())==beforeCancel,context+" Cancel preserves exact tree"); yield return CoreUiSubmit2020(CoreUiButton("DetailUpgrade"),context+" Submit unlearn"); yield return CoreUiPointer2020(CoreUiButton("UnlearnConfirm"),context+" confirm unlearn"); Check(hero.tree.Rank(0,0)==0 && hero.tree.Points()==pointsBefore,context+" confirmed selected rank refunds one point"); hero.RecalculateEquipment(); yield return Frames(3); Check(hero.tree.Rank(0,0)==0 && hero.tree.Points()==pointsBefore,context+" refund remains unspent after recalculation and frames"); CoreUiPointNotice2020(1,context+" refund remains available"); yield return Shot("skill_points_refunded_"+kind+"_"+size.x+"x"+size.y,true,false);
					// Respec mode is left before the refunded point is spent again through Submit,
					// and that spend must land only on rank 0,0.
					back=CoreUiButton("DetailBack"); if(back!=null) yield return CoreUiPointer2020(back,context+" back after refund"); yield return CoreUiPointer2020(CoreUiButton("Respec"),context+" leave respec"); details=CoreUiButton("DetailsButton"); if(details!=null) yield return CoreUiPointer2020(details,context+" spend refunded point details"); yield return CoreUiSubmit2020(CoreUiButton("DetailUpgrade"),context+" Submit re-spend"); Check(hero.tree.Rank(0,0)==1 && hero.tree.Rank(0,1)==0 && hero.tree.CoreRank(0)==0 && hero.tree.Points()==pointsBefore-1,context+" Submit spends refunded point only on intended rank"); CoreUiPointNotice2020(0,context+" refunded point spent");
					Log("SKILL_POINTS_UI2020 "+context+" synthetic raycast/pointer/Submit checks completed; inspect failures for outcome"); Resume(); yield return Frames(2);
				}
			}
		} finally { Prefs.touchControls=originalTouch; CloseInventory(); hero.level=originalLevel; hero.tree=originalTree; hero.tree.Restore(original); hero.RecalculateEquipment(); SaveLoadout(true); Controls.SetBrowserMobile(originalMobile); Controls.SetBrowserOrientation(originalPortrait?"portrait":"landscape",originalAuthority); UnityEngine.Screen.SetResolution(originalSize.x,originalSize.y,false); TouchHud.Instance.RefreshLayout(); mode=GameMode.Pause; }
	}

	/// <summary>
	/// A null key queues an empty keyboard state, releasing every key. InputSystem.Update applies
	/// the event immediately, and Controls.Tick lets the game read it in the same call.
	/// </summary>
	private void CoreUiKey2147(Keyboard keyboard,Key? key){ InputSystem.QueueStateEvent(keyboard,key.HasValue?new KeyboardState(key.Value):default(KeyboardState)); InputSystem.Update(); Controls.Tick(); }
	/// <summary>
	/// ForceUpdateCanvases runs before rects are read so layout is current. A 1-pixel tolerance
	/// applies both to the label's preferred size against its rect and to the rendered bounds
	/// against Screen.safeArea.
	/// </summary>
	private void CoreUiFit2147(UnityEngine.UI.Button button,string context) {
		UnityEngine.UI.Text label=button!=null?button.GetComponentInChildren<UnityEngine.UI.Text>():null; Check(label!=null,context+" label exists");
		if(label==null) return;
		UnityEngine.Canvas.ForceUpdateCanvases(); UnityEngine.Rect bounds=label.rectTransform.rect; Check(label.preferredWidth<=bounds.width+1f && label.preferredHeight<=bounds.height+1f,context+" preferred text fits "+label.preferredWidth.ToString("0")+"x"+label.preferredHeight.ToString("0")+" in "+bounds.width.ToString("0")+"x"+bounds.height.ToString("0"));
		UnityEngine.Rect rendered=Hud.RenderedBounds((UnityEngine.RectTransform)button.transform); UnityEngine.Rect safe=UnityEngine.Screen.safeArea; Check(rendered.xMin>=safe.xMin-1f && rendered.yMin>=safe.yMin-1f && rendered.xMax<=safe.xMax+1f && rendered.yMax<=safe.yMax+1f,context+" control inside the safe area");
	}
	/// <summary>
	/// Returns null when the prompt is missing or inactive in the hierarchy, so callers can treat
	/// null as closed.
	/// </summary>
	private UnityEngine.RectTransform CoreUiRefundPrompt2147() { var prompt=skillScreen.transform.Find("RefundAllPrompt") as UnityEngine.RectTransform; return prompt!=null && prompt.gameObject.activeInHierarchy?prompt:null; }
	private bool CoreUiUnlearnPromptOpen2147() { var prompt=skillScreen.transform.Find("UnlearnPrompt"); return prompt!=null && prompt.gameObject.activeInHierarchy; }
	private void CoreUiRefundPromptFit2147(string context) {
		UnityEngine.RectTransform prompt=CoreUiRefundPrompt2147(); Check(prompt!=null,context+" refund prompt open");
		if(prompt==null) return; UnityEngine.RectTransform box=prompt.Find("Box") as UnityEngine.RectTransform; Check(box!=null,context+" refund prompt box"); if(box==null) return;
		UnityEngine.Canvas.ForceUpdateCanvases(); UnityEngine.Rect boxBounds=Hud.RenderedBounds(box); UnityEngine.Rect safe=UnityEngine.Screen.safeArea; Check(boxBounds.xMin>=safe.xMin-1f && boxBounds.yMin>=safe.yMin-1f && boxBounds.xMax<=safe.xMax+1f && boxBounds.yMax<=safe.yMax+1f,context+" refund prompt inside the safe area");
		UnityEngine.UI.Text title=CoreUiText(box,"Title"); Check(title!=null && title.preferredWidth<=title.rectTransform.rect.width+1f && title.preferredHeight<=title.rectTransform.rect.height+1f,context+" refund title fits");
		// The body must contain the spent count as text (for example "3" when Spent() is 3), and
		// its rect must be at least as tall as its preferred height.
		UnityEngine.UI.Text body=CoreUiText(box,"Body"); Check(body!=null && body.text.Contains(hero.tree.Spent().ToString()) && body.rectTransform.rect.height+1f>=body.preferredHeight,context+" refund body names the spent count and is fully laid out");
		// Each button is checked for label fit and safe area, then for lying within the rendered
		// box bounds.
		foreach(string name in new[]{"RefundAllConfirm","RefundAllCancel"}){ UnityEngine.UI.Button button=CoreUiButton(name); CoreUiFit2147(button,context+" "+name); if(button!=null){ UnityEngine.Rect bounds=Hud.RenderedBounds((UnityEngine.RectTransform)button.transform); Check(bounds.xMin>=boxBounds.xMin-1f && bounds.yMin>=boxBounds.yMin-1f && bounds.xMax<=boxBounds.xMax+1f && bounds.yMax<=boxBounds.yMax+1f,context+" "+name+" inside the prompt box"); } }
		Check(UnityEngine.EventSystems.EventSystem.current?.currentSelectedGameObject==CoreUiButton("RefundAllCancel")?.gameObject,context+" Cancel is the safe default focus");
	}
	/// <summary>
	/// The private parameterless BeforeInput method is found by reflection, and for each active
	/// fallback a delegate bound to that instance is built. Delegates with the same target and
	/// method compare equal, which lets -= remove the handler registered elsewhere. Each removed
	/// delegate is stored in s.Detached for reattachment.
	/// </summary>
	private void CoreUiDetachDiscovery2185(PadIsolation2176 s){ var disabled=typeof(WindowsXInputFallback002).GetMethod("BeforeInput",System.Reflection.BindingFlags.Instance|System.Reflection.BindingFlags.NonPublic,null,System.Type.EmptyTypes,null); Check(disabled!=null && disabled.ReturnType==typeof(void),"skill fixture2185 fallback BeforeInput is the private void() callback"); if(disabled==null) return; foreach(WindowsXInputFallback002 d in UnityEngine.Object.FindObjectsByType<WindowsXInputFallback002>(UnityEngine.FindObjectsSortMode.None)){ bool active=d.isActiveAndEnabled; Log("SKILL_FIXTURE2185_DISCOVERY "+d.name+" active_and_enabled="+active.ToString()); if(active){ var callback=(System.Action)System.Delegate.CreateDelegate(typeof(System.Action),d,disabled); InputSystem.onBeforeUpdate-=callback; s.Detached.Add(callback); } } }
	/// <summary>
	/// The list is copied and cleared first, so a second call re-adds nothing. A callback is
	/// re-added only when its target behaviour is still active and enabled.
	/// </summary>
	private void CoreUiReattach2185(PadIsolation2176 s){ var callbacks=new System.Collections.Generic.List<System.Action>(s.Detached); s.Detached.Clear(); foreach(var callback in callbacks){ var behavior=((System.Delegate)callback).Target as UnityEngine.Behaviour; bool active=behavior!=null && behavior.isActiveAndEnabled; if(active) InputSystem.onBeforeUpdate+=callback; Check(active,"skill fixture2185 fallback discovery callback reattached exactly once"); } }
	/// <summary>
	/// Callbacks are detached first, then the Controls pad state and the fallback's presence and
	/// enabled flag are recorded. Pads are disabled rather than removed, so the same device objects
	/// can be enabled again later.
	/// </summary>
	private void CoreUiIsolatePads2176(PadIsolation2176 s) {
		CoreUiDetachDiscovery2185(s);
		s.ActivePad=Controls.ActivePad; s.UsingPad=Controls.UsingPad; s.PadDisconnected=Controls.PadDisconnected; s.Recorded=true;
		var discovery=UnityEngine.Object.FindFirstObjectByType<WindowsXInputFallback002>(); s.DiscoveryPresent=discovery!=null; s.DiscoveryEnabled=discovery!=null && discovery.enabled; s.Prior.AddRange(Gamepad.all);
		foreach(var pad in new System.Collections.Generic.List<Gamepad>(Gamepad.all)){ Log("SKILL_FIXTURE2176_PRIOR_PAD "+pad.name+" type="+pad.GetType().Name+" enabled="+pad.enabled.ToString()); if(pad.added && pad.enabled){ InputSystem.DisableDevice(pad,false); s.Disabled.Add(pad); } }
		Controls.Tick(); Check(Controls.ConnectedPad==null && !Controls.UsingPhysicalPad,"skill fixture2176 every prior controller isolated ("+s.Disabled.Count+" disabled, none removed)");
	}
	/// <summary>
	/// Tick runs first so ConnectedPad and UsingPhysicalPad reflect any device change since the
	/// last frame.
	/// </summary>
	private void CoreUiKeyboardOwner2176(Keyboard keyboard,string context) {
		Controls.Tick();
		bool active=false; foreach(Gamepad pad in Gamepad.all) active |= pad.added && pad.enabled;
		Check(!active && Controls.ConnectedPad==null,context+" no enabled controller (none hot-plugged mid-fixture)");
		Check(!Controls.UsingPhysicalPad && Keyboard.current==keyboard,context+" the fixture keyboard owns UI routing");
	}
	/// <summary>
	/// Reads the private detailCore and detailId fields. A correct target has core -1 and id
	/// "node:branch:row", for example "node:0:0" for branch 0, row 0.
	/// </summary>
	private void CoreUiIntendedNode2176(int branch,int row,string context) {
		var flags=System.Reflection.BindingFlags.Instance|System.Reflection.BindingFlags.NonPublic;
		int core=(int)typeof(SkillTreeScreen).GetField("detailCore",flags).GetValue(skillScreen); string node=(string)typeof(SkillTreeScreen).GetField("detailId",flags).GetValue(skillScreen);
		Check(core==-1 && node=="node:"+branch+":"+row,context+" LearnDetailed targets the intended node "+branch+":"+row+" (detail "+node+", core "+core+")");
	}
	/// <summary>
	/// A null state is ignored. The finally block reattaches the fallback callbacks even when a
	/// check or a reflection call throws.
	/// </summary>
	private void CoreUiRestorePads2176(PadIsolation2176 s) {
		if(s==null) return;
		try {
			foreach(Gamepad pad in s.Prior) Check(pad.added,"skill fixture2185 prior controller object kept "+pad.name);
			foreach(Gamepad pad in Gamepad.all) Check(s.Prior.Contains(pad),"skill fixture2185 no controller created during the fixture "+pad.name);
			// Only devices that are still added and still disabled are re-enabled.
			foreach(InputDevice device in s.Disabled) if(device.added && !device.enabled) InputSystem.EnableDevice(device);
			var discovery=UnityEngine.Object.FindFirstObjectByType<WindowsXInputFallback002>(); Check((discovery!=null)==s.DiscoveryPresent && (discovery==null || discovery.enabled==s.DiscoveryEnabled),"skill fixture2176 XInput fallback discovery state unchanged");
			// Controls values are written back only when isolation got as far as recording them.
			// The private setters are reached through reflection.
			if(!s.Recorded) return; System.Action<string,object> write=(name,value)=>typeof(Controls).GetProperty(name).GetSetMethod(true).Invoke(null,new[]{value});
			// A saved active pad that is no longer added is restored as null.
			write("ActivePad",s.ActivePad!=null && s.ActivePad.added?s.ActivePad:(Gamepad)null); write("UsingPad",s.UsingPad); write("PadDisconnected",s.PadDisconnected);
		} finally { CoreUiReattach2185(s); }
	}
}
}
