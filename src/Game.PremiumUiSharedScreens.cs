/*
 * Coroutines and helpers that drive the game's real menus at several window sizes by queuing
 * synthetic InputSystem events for keyboard, gamepad, mouse and touch, then record pass/fail
 * checks, screenshots and metric rows. PremiumUiSharedScreens001 walks each size through pause,
 * settings, skill tree, a long confirmation panel, select and title. For each screen it opens the
 * screen, waits frames for layout, runs MenuScrollbarCaptureChecks003 and Shot, then calls Resume.
 * The smaller helpers press keys, tap targets, test rendered rectangles against Screen.safeArea,
 * inspect the mobile inventory and append to premiumMetrics001. They share premiumMetrics001, the
 * premiumTouchId001 counter, mode and menus.
 */
using System.Collections;
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.InputSystem;
using UnityEngine.InputSystem.LowLevel;
using UnityEngine.UI;

namespace SeltaVik
{
    public partial class Game : MonoBehaviour
    {
            /// <summary>
            /// The keyboard argument is only used on the wide layout, to press Enter on the focused
            /// Cancel button of the confirmation.
            /// </summary>
            IEnumerator PremiumUiSharedScreens001(Keyboard keyboard)
            {
                PremiumUi001.Enabled = true;
                // Sizes are checked in this order; the wide layout is checked first, then two
                // compact ones.
                foreach (var size in new[]{new Vector2Int(2560,1250), new Vector2Int(844,390), new Vector2Int(640,360)})
                {
                    // Widths under 1000 count as compact, so 2560 runs the desktop branch while
                    // 844 and 640 run the mobile branches below.
                    var compact = size.x < 1000;
                    Controls.SetBrowserMobile(compact);
                    Prefs.touchControls = compact ? 0 : 2;
                    Screen.SetResolution(size.x,size.y,false);
                    // Eight frames pass after the resolution change before any screen is opened
                    // and measured.
                    yield return Frames(8);
                    var suffix = size.x+"x"+size.y;
                    ShowPause(); yield return Frames(3);
                    MenuScrollbarCaptureChecks003(menus.transform,"shared/pause/"+suffix);
                    yield return Shot("premium_after_shared_pause_"+suffix,true);
                    menus.ShowSettings(true); yield return Frames(3);
                    MenuScrollbarCaptureChecks003(menus.transform,"shared/settings/"+suffix);
                    yield return Shot("premium_after_shared_settings_"+suffix,true);
                    Resume();
                    ShowSkills(); yield return Frames(3);
                    MenuScrollbarCaptureChecks003(skillScreen != null ? skillScreen.transform : null,"shared/skill_tree/"+suffix);
                    yield return Shot("premium_after_shared_skill_tree_"+suffix,true);
                    Check(skillScreen != null && skillScreen.transform.Find("SafeArea") != null,suffix+" real skill tree retains its safe container");
                    // The heading-in-mask test runs only on compact sizes when no physical pad is
                    // in use, since touch layout is what it measures.
                    if (compact && skillScreen != null && !Controls.UsingPhysicalPad)
                    {
                        var branch = skillScreen.TreeScroll.content.Find("Branch") as RectTransform;
                        // A missing Branch yields an empty Rect, so the metric row is still
                        // written while the Check below fails on branch != null.
                        var branchBounds = branch != null ? Hud.RenderedBounds(branch) : new Rect();
                        var viewBounds = Hud.RenderedBounds(skillScreen.TreeScroll.viewport);
                        // Half a pixel of tolerance on each edge absorbs rounding in rendered
                        // bounds.
                        Check(branch != null && branchBounds.yMax <= viewBounds.yMax+0.5f && branchBounds.yMin >= viewBounds.yMin-0.5f,suffix+" initial touch branch heading remains fully inside its scroll mask");
                        premiumMetrics001.Add(new Dictionary<string,object>{{"context",suffix+"/initial_skill_heading"},{"heading_top",branchBounds.yMax},{"heading_bottom",branchBounds.yMin},{"view_top",viewBounds.yMax},{"view_bottom",viewBounds.yMin},{"content_y",skillScreen.TreeScroll.content.anchoredPosition.y}});
                    }
                    Resume();
                    bool cancelled=false;
                    // Thirty-two appended sentences make the copy far taller than any viewport, so
                    // the panel must scroll.
                    var body="An Inferno commitment is permanent for this hero. Original equipment, learned skills and appearance are retained. Normal endgame access closes. ";
                    for(var x=0;x<32;x++) body+="This long confirmation fixture exercises readable scrolling without claiming a campaign transition. ";
                    // A virtual gamepad is added and given a near-zero right-stick reading and
                    // then a neutral state, so it has already delivered input before the
                    // navigation bindings are snapshotted.
                    var confirmPad=InputSystem.AddDevice<Gamepad>();
                    InputSystem.QueueStateEvent(confirmPad,new GamepadState{rightStick=new Vector2(0f,0.01f)},-1.0);
                    yield return Frames(2);
                    InputSystem.QueueStateEvent(confirmPad,new GamepadState(),-1.0);
                    yield return Frames(2);
                    // Both the override JSON and a copy of every binding of the UI move action are
                    // saved, so the panel's changes can be compared per binding and then checked
                    // for exact restoration.
                    var navigate=UnityEngine.EventSystems.EventSystem.current.GetComponent<UnityEngine.InputSystem.UI.InputSystemUIInputModule>().move.action;
                    var navigationBefore=navigate.SaveBindingOverridesAsJson();
                    var bindingsBefore=new List<InputBinding>(navigate.bindings);
                    // Cancel is listed first. Its callback sets cancelled and resumes, while
                    // Confirm's callback fails a check, so any accidental activation is reported.
                    menus.ShowPanel("ECHO / LONG CONFIRMATION",body,new List<(string,System.Action)>{("CANCEL / KEEP NORMAL ENDGAME",()=>{cancelled=true;Resume();}),("CONFIRM (FIXTURE ONLY)",()=>Check(false,"Confirmation should not be activated by scrolling"))},null,0,200f);
                    yield return Frames(4);
                    var readableCopyRightStickBindingRemoved=0;
                    // Before and after bindings are compared by index. While the panel is open,
                    // each right-stick binding must have an empty override path, and all others
                    // must keep path, processors and interactions unchanged.
                    for(var x=0;x<bindingsBefore.Count;x++)
                    {
                        var before=bindingsBefore[x];var after=navigate.bindings[x];
                        if(before.effectivePath!=null && before.effectivePath.StartsWith("<Gamepad>/rightStick/",System.StringComparison.OrdinalIgnoreCase))
                        {
                            readableCopyRightStickBindingRemoved++;
                            Check(after.overridePath=="",suffix+" readable-copy lease reserves only right-stick navigation "+x);
                        }
                        else Check(after.overridePath==before.overridePath && after.overrideProcessors==before.overrideProcessors && after.overrideInteractions==before.overrideInteractions,suffix+" readable-copy lease preserves other navigation binding "+x);
                    }
                    // At least one right-stick binding must have existed, or the per-binding test
                    // above proves nothing.
                    Check(readableCopyRightStickBindingRemoved>0,suffix+" default right-stick navigation was present for the conflict regression");
                    var selectedConfirmation=UnityEngine.EventSystems.EventSystem.current?.currentSelectedGameObject;
                    Check(selectedConfirmation!=null && selectedConfirmation.GetComponentInChildren<UnityEngine.UI.Text>().text.StartsWith("CANCEL"),suffix+" Cancel remains initial keyboard/controller focus");ScrollRect copyScroll=null;
                    // On wide layouts the ScrollRect named ServiceCopyView001 is chosen. On
                    // compact layouts the first ScrollRect found is taken whatever its name.
                    foreach(var scroll in menus.GetComponentsInChildren<ScrollRect>()){if(scroll.name=="ServiceCopyView001" || compact){copyScroll=scroll;break;}}
                    // Scrollable here means the content rectangle is taller than the viewport
                    // rectangle.
                    Check(copyScroll!=null && copyScroll.content.rect.height>copyScroll.viewport.rect.height,suffix+" long confirmation is scrollable");
                    if(copyScroll!=null)premiumMetrics001.Add(new Dictionary<string,object>{{"context",suffix+"/long_confirmation"},{"content_height",copyScroll.content.rect.height},{"viewport_height",copyScroll.viewport.rect.height},{"text_length",body.Length},{"normalized",copyScroll.verticalNormalizedPosition}});
                    MenuScrollbarCaptureChecks003(menus.transform,"shared/long_confirmation/"+suffix);
                    yield return Shot("premium_after_shared_long_confirmation_"+suffix,true);
                    if(compact && copyScroll!=null)
                    {
                        var cancelFocus=UnityEngine.EventSystems.EventSystem.current?.currentSelectedGameObject;
                        Check(cancelFocus!=null && Hud.RenderedBounds((RectTransform)cancelFocus.transform).yMin >= Screen.safeArea.yMin,suffix+" fixed Cancel is visible while copy begins at top");
                        // ScrollRect's vertical normalized position is 1 at the top, so above 0.99
                        // means the copy opens at its start.
                        Check(copyScroll.verticalNormalizedPosition>0.99f,suffix+" mobile confirmation starts at beginning of explanation");
                        var topPosition=copyScroll.verticalNormalizedPosition;
                        // The stick is held down at -0.8 for 18 frames and then released. The
                        // position must fall by more than 0.001 to count as reading further.
                        InputSystem.QueueStateEvent(confirmPad,new GamepadState{rightStick=new Vector2(0f,-0.8f)},-1.0);
                        yield return Frames(18);
                        InputSystem.QueueStateEvent(confirmPad,new GamepadState(),-1.0);
                        yield return Frames(2);
                        var lowerPosition=copyScroll.verticalNormalizedPosition;
                        Check(lowerPosition<topPosition-0.001f,suffix+" actual right stick reads later mobile confirmation copy");
                        // Pushing back up must raise the position while focus stays on the same
                        // Cancel object and no action fires.
                        InputSystem.QueueStateEvent(confirmPad,new GamepadState{rightStick=new Vector2(0f,0.8f)},-1.0);
                        yield return Frames(18);
                        InputSystem.QueueStateEvent(confirmPad,new GamepadState(),-1.0);
                        yield return Frames(2);
                        Check(copyScroll.verticalNormalizedPosition>lowerPosition+0.001f && UnityEngine.EventSystems.EventSystem.current?.currentSelectedGameObject==cancelFocus && !cancelled,suffix+" upward mobile reading retains Cancel focus without dispatching Confirm");
                        // A touchscreen is added while the pad stays attached, and the finally
                        // block removes it whether or not the drag completes.
                        var readingTouch=InputSystem.AddDevice<Touchscreen>();
                        try
                        {
                            var beforeSwipe=copyScroll.verticalNormalizedPosition;
                            yield return PremiumUiDrag001(readingTouch,copyScroll.viewport);
                            Check(copyScroll.verticalNormalizedPosition<beforeSwipe-0.001f && !cancelled,suffix+" actual touch reads mobile confirmation while physical controller remains connected");
                        }
                        finally{InputSystem.RemoveDevice(readingTouch);}
                    }
                    if(!compact && copyScroll!=null)
                    {
                        // Desktop path: a wheel delta of -120 is queued at the viewport centre,
                        // followed by a plain mouse state that clears the scroll.
                        var mouse=Mouse.current;var centre=Hud.RenderedBounds(copyScroll.viewport).center;var lowerPosition=copyScroll.verticalNormalizedPosition;
                        InputSystem.QueueStateEvent(mouse,new MouseState{position=centre,scroll=new Vector2(0,-120)},-1.0);yield return Frames(3);InputSystem.QueueStateEvent(mouse,new MouseState{position=centre},-1.0);yield return Frames(2);
                        Check(copyScroll.verticalNormalizedPosition<lowerPosition,"Desktop actual mouse wheel scrolls the complete confirmation copy");
                        var cancelFocus=UnityEngine.EventSystems.EventSystem.current?.currentSelectedGameObject;
                        Check(cancelFocus!=null && cancelFocus.GetComponentInChildren<UnityEngine.UI.Text>().text.StartsWith("CANCEL"),"Desktop wheel reading leaves Cancel selected before the pad conflict regression");
                        // The position is re-read after three frames. The stick check below also
                        // passes when the copy is already at the bottom (position 0 or less),
                        // since it cannot scroll further.
                        var pad=confirmPad;yield return Frames(3);lowerPosition=copyScroll.verticalNormalizedPosition;
                        InputSystem.QueueStateEvent(pad,new GamepadState{rightStick=new Vector2(0f,-0.8f)},-1.0);yield return Frames(6);InputSystem.QueueStateEvent(pad,new GamepadState(),-1.0);yield return Frames(2);
                        Check(copyScroll.verticalNormalizedPosition<lowerPosition || lowerPosition<=0f,"Desktop actual right stick scrolls confirmation without selecting Confirm");
                        Check(UnityEngine.EventSystems.EventSystem.current?.currentSelectedGameObject==cancelFocus && !cancelled,"Desktop right-stick reading retains exact Cancel focus and dispatches neither action");
                        yield return Shot("premium_after_shared_desktop_copy_reading_"+suffix,true);yield return Frames(2);
                    }
                    // Compact sizes close the panel by clicking the Cancel button. Desktop presses
                    // and releases Enter, relying on Cancel still being selected.
                    if(compact)StorageClick(StorageButton(menus.transform,"","CANCEL / KEEP NORMAL ENDGAME"));
                    else {InputSystem.QueueStateEvent(keyboard,new KeyboardState(Key.Enter),-1.0);yield return Frames(2);InputSystem.QueueStateEvent(keyboard,new KeyboardState(),-1.0);}
                    yield return Frames(3);
                    // Cancel's callback resumes play, so mode must be Play and cancelled true.
                    Check(cancelled && mode==GameMode.Play,suffix+" actual Cancel button leaves confirmation without mutation");
                    // Exact string equality of the override JSON proves the right-stick lease was
                    // fully released.
                    Check(navigate.SaveBindingOverridesAsJson()==navigationBefore,suffix+" closing confirmation restores exact prior navigation overrides");
                    // The pad is removed only after the restore check, so restoration is measured
                    // with the device still present.
                    InputSystem.RemoveDevice(confirmPad);yield return Frames(2);
                    Resume();
                    menus.ShowSelect();yield return Frames(3);
                    MenuScrollbarCaptureChecks003(menus.transform,"shared/select/"+suffix);yield return Shot("premium_after_shared_select_"+suffix,true);Resume();
                    // Mode is set to Menu before the title screen is shown, and the loop then
                    // repeats for the next size.
                    mode=GameMode.Menu;menus.ShowTitle();yield return Frames(3);
                    MenuScrollbarCaptureChecks003(menus.transform,"shared/title/"+suffix);yield return Shot("premium_after_shared_title_"+suffix,true);Resume();
                    copyScroll=null;
                }
            }
            /// <summary>
            /// Presses a key for two frames, then queues an empty keyboard state and waits three
            /// frames so the release is processed.
            /// </summary>
            IEnumerator PremiumUiKey001(Keyboard keyboard,Key key){InputSystem.QueueStateEvent(keyboard,new KeyboardState(key),-1.0);yield return Frames(2);InputSystem.QueueStateEvent(keyboard,new KeyboardState(),-1.0);yield return Frames(3);}
            /// <summary>
            /// A null target fails a check and ends the tap. Each tap takes a fresh id from
            /// premiumTouchId001 and sends Began at pressure 1 then Ended at the same rendered
            /// centre.
            /// </summary>
            IEnumerator PremiumUiTap001(Touchscreen touch,RectTransform target){Check(target!=null,"Premium actual touch target exists");if(target==null)yield break;var p=Hud.RenderedBounds(target).center;var id=++premiumTouchId001;InputSystem.QueueStateEvent(touch,new UnityEngine.InputSystem.LowLevel.TouchState{touchId=id,phase=UnityEngine.InputSystem.TouchPhase.Began,position=p,pressure=1f},-1.0);yield return Frames(2);InputSystem.QueueStateEvent(touch,new UnityEngine.InputSystem.LowLevel.TouchState{touchId=id,phase=UnityEngine.InputSystem.TouchPhase.Ended,position=p,pressure=0f},-1.0);yield return Frames(3);}
            /// <summary>
            /// First runs scrollbar checks on the enclosing canvas, then requires the rectangle to
            /// be active and within the safe area with 1px slack. When minimum is above 0, width
            /// and height must each reach minimum-0.5, so 44 accepts 43.5.
            /// </summary>
            void PremiumUiBounds001(RectTransform rt,string context,float minimum=0f){MenuScrollbarCaptureChecks003(rt!=null?rt.GetComponentInParent<Canvas>()?.transform:null,context);if(rt==null || !rt.gameObject.activeInHierarchy){Check(false,context+" active rectangle missing");return;}var b=Hud.RenderedBounds(rt);var s=Screen.safeArea;Check(b.xMin>=s.xMin-1f&&b.yMin>=s.yMin-1f&&b.xMax<=s.xMax+1f&&b.yMax<=s.yMax+1f,context+" rendered inside actual safe area "+b.ToString());if(minimum>0)Check(b.width>=minimum-0.5f&&b.height>=minimum-0.5f,context+" physical action at least "+minimum+"px "+b.ToString());}
            void PremiumUiMobileGeometry001(string context)
            {
                // Forcing a canvas update makes the rendered bounds below reflect the current
                // layout rather than the previous frame.
                Canvas.ForceUpdateCanvases();var m=mobileInventory;Check(m!=null,context+" actual mobile inventory exists");if(m==null)return;
                // Bag buttons whose centre lies outside the bag viewport are scrolled away and
                // skipped. Every other active, interactable button must be on-screen and at least
                // 44px on both sides.
                foreach(var b in m.GetComponentsInChildren<Button>()){if(b.IsActive()&&b.IsInteractable()){var rt=(RectTransform)b.transform;if(m.BagScroll!=null&&rt.IsChildOf(m.BagScroll.content)){var r=Hud.RenderedBounds(rt);var v=Hud.RenderedBounds(m.BagScroll.viewport);if(!v.Contains(r.center))continue;}PremiumUiBounds001(rt,context+" "+b.name,44f);}}
                if(PremiumUi001.Enabled){PremiumUiBounds001(m.PremiumEquipment001,context+" equipment panel");PremiumUiBounds001(m.PremiumBag001,context+" bag panel");Check(m.transform.Find("Surface/PremiumPortraitStage001/AcceptedPortrait001")!=null,context+" prominent accepted portrait exists");}
                // While inspecting, the stat body must sit at least 7px inside the details mask on
                // both sides and wrap horizontally. With premium UI enabled, the title and grouped
                // stats are also verified.
                if(m.Inspecting){var detail=m.DetailScroll;PremiumUiBounds001(detail.viewport,context+" details viewport");var bodyR=Hud.RenderedBounds(m.PremiumItemBody001.rectTransform);var viewR=Hud.RenderedBounds(detail.viewport);Check(bodyR.xMin>=viewR.xMin+7f&&bodyR.xMax<=viewR.xMax-7f,context+" full stat label padded within details mask");Check(m.PremiumItemBody001.horizontalOverflow==HorizontalWrapMode.Wrap,context+" stat labels wrap in scroll content");if(PremiumUi001.Enabled){Check(m.PremiumItemTitle001.text.Contains(hero.ItemById(m.SelectedId).name),context+" complete selected item name is displayed");Check(m.PremiumItemBody001.text.Contains("PRIMARY STATS") && m.PremiumItemBody001.text.Contains("REQUIREMENTS"),context+" grouped item stats and requirements are present");PremiumCommonDetailsFit004(detail,m.PremiumItemBody001,context);Check(m.PremiumItemTitle001.preferredHeight<=m.PremiumItemTitle001.rectTransform.rect.height+1f,context+" complete item title fits measured header without clipping");}}
            }
            void PremiumUiMetric001(string heroKind,string context,double buildMs)
            {
                // Metrics are counted from the mobile inventory when present, else the desktop
                // inventory, else the menu canvas.
                var root=mobileInventory!=null?(Transform)mobileInventory.transform:inventory!=null?inventory.transform:menuCanvas.transform;
                // GC.GetTotalMemory(false) reads managed memory without forcing a collection. The
                // graphic count covers every Graphic under the chosen root.
                premiumMetrics001.Add(new Dictionary<string,object>{{"hero",heroKind},{"context",context},{"screen",new List<object>{Screen.width,Screen.height}},{"safe_area",new List<object>{Screen.safeArea.x,Screen.safeArea.y,Screen.safeArea.width,Screen.safeArea.height}},{"construction_ms",buildMs},{"managed_bytes",System.GC.GetTotalMemory(false)},{"live_graphics",root.GetComponentsInChildren<UnityEngine.UI.Graphic>().Length},{"loaded_theme_count",PremiumUi001.LoadedThemeCount},{"texture_rgba32_upper_bound_bytes",PremiumUi001.EstimatedTextureBytes},{"fixture_scope","Actual instantiated Unity UI and queued InputSystem events; no physical hardware, browser acceptance or human clear."}});
            }
    }
}
