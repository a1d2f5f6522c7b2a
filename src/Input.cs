/*
 * Merges keyboard and mouse, gamepads, touch and a scripted bot into per-action queries. Tick, run
 * once a frame, picks the active device family (UsingPad and ActivePad) from the most recent
 * significant activity, then lets TouchHud refill touch state. Move, AimStick and Check then
 * consult the bot first, then touch, then physical devices. A portrait-blocking rule for mobile
 * and an orientation-release latch gate them, and the latch holds physical gameplay input until
 * every key, button and stick is neutral. The browser mobile and orientation flags are set from
 * outside through the two setters.
 */
using System;using System.Collections.Generic;using UnityEngine;using UnityEngine.InputSystem;using UnityEngine.InputSystem.Controls;
namespace SeltaVik{
/// <summary>
/// When installed as Controls.Bot it replaces all real and touch input; displayPad only decides
/// UsingPad and which labels are shown.
/// </summary>
public class BotInput{public bool displayPad;public Vector2 move;public bool attack;public readonly HashSet<Act>pressed=new HashSet<Act>(),held=new HashSet<Act>();}
/// <summary>
/// lastTouch starts at -10 so TouchRecent is false at startup.
/// </summary>
public class TouchState{public Vector2 move,aim;public bool attacking;public readonly HashSet<Act>pressed=new HashSet<Act>(),held=new HashSet<Act>();public float lastTouch=-10;}
public static class Controls{
/// <summary>
/// A non-null Bot short-circuits device detection in Tick and every query below.
/// </summary>
public static BotInput Bot;public static bool UsingPad{get;private set;}public static Gamepad ActivePad{get;private set;}
struct PadSample{public Vector2 move,aim,triggers;}
/// <summary>
/// Last accepted stick and trigger reading per pad, so a stick held still is not mistaken for new
/// activity each frame.
/// </summary>
static readonly Dictionary<Gamepad,PadSample>padSamples=new Dictionary<Gamepad,PadSample>();
public static bool PadDisconnected{get;private set;}
/// <summary>
/// False whenever a bot is installed, and also in touch mode, where UsingPad is true but ActivePad
/// is null.
/// </summary>
public static bool UsingPhysicalPad=>Bot==null&&UsingPad&&ActivePad!=null&&ActivePad.added&&ActivePad.enabled;
/// <summary>
/// Prefers the current ActivePad, then Gamepad.current, then the first added and enabled pad in
/// Gamepad.all.
/// </summary>
public static Gamepad ConnectedPad{get{if(ActivePad!=null&&ActivePad.added&&ActivePad.enabled)return ActivePad;if(Gamepad.current!=null&&Gamepad.current.added&&Gamepad.current.enabled)return Gamepad.current;foreach(var candidate in Gamepad.all)if(candidate.added&&candidate.enabled)return candidate;return null;}}
public static bool ControllerConnected=>ConnectedPad!=null;
public static bool CompactMobile=>Application.isMobilePlatform||browserMobile;
static bool browserMobile,browserPortrait,browserOrientationAuthoritative,orientationReleaseRequired;
/// <summary>
/// Leaving mobile mode also clears both orientation flags.
/// </summary>
public static void SetBrowserMobile(bool mobile){browserMobile=mobile;if(!mobile)browserPortrait=browserOrientationAuthoritative=false;}
/// <summary>
/// Only the exact strings "portrait" and "landscape" can be authoritative; any other string clears
/// the portrait flag.
/// </summary>
public static void SetBrowserOrientation(string orientation,bool authoritative=false){browserPortrait=orientation=="portrait";browserOrientationAuthoritative=authoritative&&(orientation=="portrait"||orientation=="landscape");}
/// <summary>
/// Without an authoritative orientation the screen shape decides, and a square screen counts as
/// portrait; a 1080×1920 screen is blocked, 1920×1080 is not.
/// </summary>
public static bool MobileLandscapeBlocked=>CompactMobile&&(browserPortrait||(!browserOrientationAuthoritative&&Screen.height>=Screen.width));
internal static bool BrowserOrientationAuthoritative=>browserOrientationAuthoritative;
internal static bool BrowserPortrait=>browserPortrait;
internal static bool OrientationReleaseRequired=>orientationReleaseRequired;
/// <summary>
/// The latch is cleared only in Tick, once PhysicalInputNeutral holds.
/// </summary>
internal static void RequireOrientationRelease(){orientationReleaseRequired=true;}
public static readonly TouchState Touch=new TouchState();
/// <summary>
/// Within 0.6 s of unscaled time after any touch, the mouse is ignored in Check and for device
/// switching.
/// </summary>
public static bool TouchRecent=>Time.unscaledTime-Touch.lastTouch<0.6f;
/// <summary>
/// Call once per frame before reading Pressed. Touch.pressed is cleared first and refilled by
/// TouchHud.Poll at the end, so reordering drops touch presses.
/// </summary>
// A tap on a named touch control: "sneak" switches the hero between Normal and Sneak.
public static void HandleTap(string control){Hero hero=Game.I!=null?Game.I.hero:null;if(control=="sneak"&&hero!=null)hero.mode=hero.mode==HeroMode.Sneak?HeroMode.Normal:HeroMode.Sneak;}
public static void Tick(){
 Touch.pressed.Clear();
 // Checked before device switching, so the latch can release on the same frame input goes neutral.
 if(orientationReleaseRequired&&PhysicalInputNeutral())orientationReleaseRequired=false;
 // PadDisconnected is true only for the Tick that drops the pad; on the next Tick ActivePad is
 // null and it reads false.
 PadDisconnected=ActivePad!=null&&(!ActivePad.added||!ActivePad.enabled);
 if(PadDisconnected){padSamples.Remove(ActivePad);ActivePad=null;UsingPad=false;}
 // Bot mode returns before device detection and before TouchHud polling.
 if(Bot!=null){UsingPad=Bot.displayPad;return;}
 var mouse=Mouse.current;var key=Keyboard.current;var touch=Touchscreen.current;
 // Any held or just-released touch refreshes lastTouch, but it counts as activity only when newly
 // pressed or dragged more than 1 pixel this frame.
 bool touched=false;if(touch!=null)foreach(var t in touch.touches){if(t.press.isPressed||t.press.wasReleasedThisFrame)Touch.lastTouch=Time.unscaledTime;touched|=t.press.isPressed&&(t.press.wasPressedThisFrame||t.delta.ReadValue().sqrMagnitude>1);}
 Gamepad padActivity=null;
 // A pad is significant on any button press, or when a stick leaves the 0.22 deadzone (triggers:
 // 0.3) or moves more than 0.05 from its stored sample. Samples are stored only when significant,
 // at rest, or on the active pad, so slow drift adds up: stored (0.3,0) against (0.34,0) is
 // 0.0016, not significant, but (0.36,0) gives 0.0036. Ties go to the latest lastUpdateTime.
 foreach(var candidate in Gamepad.all){if(!candidate.enabled)continue;var sample=new PadSample{move=candidate.leftStick.ReadValue(),aim=candidate.rightStick.ReadValue(),triggers=new Vector2(candidate.leftTrigger.ReadValue(),candidate.rightTrigger.ReadValue())};Controls.padSamples.TryGetValue(candidate,out var old);bool significant=PadButtonPressed(candidate)||(sample.move.magnitude>0.22f&&(old.move.magnitude<=0.22f||(sample.move-old.move).sqrMagnitude>0.0025f))||(sample.aim.magnitude>0.22f&&(old.aim.magnitude<=0.22f||(sample.aim-old.aim).sqrMagnitude>0.0025f))||(sample.triggers.magnitude>0.3f&&(old.triggers.magnitude<=0.3f||(sample.triggers-old.triggers).sqrMagnitude>0.0025f));if(significant||(UsingPhysicalPad&&ActivePad==candidate)||(sample.move.magnitude<=0.22f&&sample.aim.magnitude<=0.22f&&sample.triggers.magnitude<=0.3f))Controls.padSamples[candidate]=sample;if(significant&&(padActivity==null||candidate.lastUpdateTime>=padActivity.lastUpdateTime))padActivity=candidate;}
 var active=ConnectedPad;
 // On compact mobile a connected pad forces pad mode even when idle. Otherwise fresh touch beats
 // older pad activity, then pad activity wins, and last a key press, a mouse click or a mouse move
 // over 4 pixels returns to keyboard and mouse.
 if(CompactMobile&&active!=null){ActivePad=padActivity??active;UsingPad=true;}
 else if(touched&&(padActivity==null||touch.lastUpdateTime>=padActivity.lastUpdateTime)){ActivePad=null;UsingPad=true;}
 else if(padActivity!=null){ActivePad=padActivity;UsingPad=true;}
 else{bool k=key!=null&&key.anyKey.wasPressedThisFrame;if(mouse!=null&&!TouchRecent){var sp=mouse.position.ReadValue();k|=(sp-lastMouse).sqrMagnitude>16||mouse.leftButton.wasPressedThisFrame||mouse.rightButton.wasPressedThisFrame||mouse.middleButton.wasPressedThisFrame;}if(k){ActivePad=null;UsingPad=false;}}
 // Stored every frame, so the 4-pixel test measures movement since the previous Tick.
 if(mouse!=null)lastMouse=mouse.position.ReadValue();
 if(TouchHud.Instance!=null)TouchHud.Instance.Poll();
}
static Vector2 lastMouse;
/// <summary>
/// The bot's move skips the orientation latch. Keys count only in keyboard mode with click-to-move
/// off, and a diagonal gives (1,1) before V.Limit. The pad stick adds only beyond the 0.22
/// deadzone, and touch movement adds whenever no physical pad is active.
/// </summary>
public static Vector2 Move(){if(MobileLandscapeBlocked)return Vector2.zero;if(Bot!=null)return V.Limit(Bot.move,1);if(orientationReleaseRequired)return Vector2.zero;var v=Vector2.zero;if(Keyboard.current!=null&&!UsingPad&&!Prefs.clickToMove){if(PcBindings.Check(Act.MoveUp,false))v.y++;if(PcBindings.Check(Act.MoveDown,false))v.y--;if(PcBindings.Check(Act.MoveLeft,false))v.x--;if(PcBindings.Check(Act.MoveRight,false))v.x++;}var pad=UsingPhysicalPad?ActivePad:null;if(pad!=null){var p=pad.leftStick.ReadValue();if(p.magnitude>.22f)v+=p;}if(!UsingPhysicalPad)v+=Touch.move;return V.Limit(v,1);}
/// <summary>
/// Checks every ButtonControl on the pad, including triggers and d-pad directions.
/// </summary>
static bool PadButtonPressed(Gamepad pad){foreach(var candidate in pad.allControls)if(candidate is ButtonControl button&&button.wasPressedThisFrame)return true;return false;}
/// <summary>
/// Touch aim over 0.25 wins when no physical pad is active, or on compact mobile during a touch
/// attack. It is checked before the latch, so touch aim survives it.
/// </summary>
public static Vector2 AimStick(){if(MobileLandscapeBlocked)return Vector2.zero;if(Bot!=null)return Vector2.zero;if((!UsingPhysicalPad||(CompactMobile&&Touch.attacking))&&TouchRecent&&Touch.aim.magnitude>.25f)return Touch.aim;if(orientationReleaseRequired)return Vector2.zero;var pad=UsingPhysicalPad?ActivePad:null;if(pad==null)return Vector2.zero;var p=pad.rightStick.ReadValue();return p.magnitude>.22f?p:Vector2.zero;}
public static Vector2 MouseScreen(){return Mouse.current==null?Vector2.zero:Mouse.current.position.ReadValue();}
/// <summary>
/// Pressed is the edge this frame, Held the level; Raw variants below skip hero remapping.
/// </summary>
public static bool Held(Act a)=>Check(a,false);public static bool Pressed(Act a)=>Check(a,true);
public static bool RawHeld(Act a)=>Check(a,false,false);public static bool RawPressed(Act a)=>Check(a,true,false);
/// <summary>
/// Remaps through the hero's ControlFor whenever a hero exists, not only in Play mode as Check
/// does.
/// </summary>
public static string Label(Act a){a=(Game.I?.hero?.tree.ControlFor(a))??a;return UsingPhysicalPad||(Bot!=null&&Bot.displayPad)?PadLabel(a):PcBindings.Label(a,false);}
public static string PromptText(string text){return text.Replace("F / LB",Label(Act.Interact)).Replace("F/LB",Label(Act.Interact));}
/// <summary>
/// Actions not listed get an empty label.
/// </summary>
public static string PadLabel(Act a){switch(a){case Act.Attack:case Act.Confirm:return "A";case Act.Core:return "X";case Act.Skill1:return "LT";case Act.Skill2:return "RB";case Act.Skill3:case Act.Dash:case Act.Back:return "B";case Act.Skill4:return "Y";case Act.Ultimate:return "RT";case Act.Interact:return "A";case Act.Inventory:return "Start";case Act.Pause:return "View";case Act.Potion:return "D-pad ↑";case Act.SkillTree:return "D-pad →";}return "";}
static bool Key(KeyControl k,bool down)=>k!=null&&(down?k.wasPressedThisFrame:k.isPressed);
static bool Btn(ButtonControl b,bool down)=>b!=null&&(down?b.wasPressedThisFrame:b.isPressed);
static bool Check(Act a,bool down,bool assigned=true){
 if(MobileLandscapeBlocked)return false;
 // For the bot, held Attack is also true when Bot.attack is set.
 if(Bot!=null)return down?Bot.pressed.Contains(a):(a==Act.Attack&&Bot.attack||Bot.held.Contains(a));
 // A touch attack counts as held Attack unless a physical pad is active off mobile.
 if(a==Act.Attack&&!down&&(!UsingPhysicalPad||CompactMobile)&&Touch.attacking)return true;
 if(down&&Touch.pressed.Contains(a))return true;
 if(!down&&Touch.held.Contains(a))return true;
 // Touch has already returned above, so the latch only blocks physical input, and only for
 // gameplay actions.
 if(orientationReleaseRequired&&a!=Act.Pause&&a!=Act.Inventory&&a!=Act.SkillTree&&a!=Act.Map&&a!=Act.Confirm&&a!=Act.Back&&a!=Act.LootLabels)return false;
 var g=Game.I;
 // Remapping applies only when assigned, in Play mode, with a hero.
 bool assignedAction=assigned&&g!=null&&g.mode==GameMode.Play&&g.hero!=null;
 if(assignedAction)a=g.hero.tree.ControlFor(a);
 // The mouse is ignored right after touch, and the pad only counts in physical pad mode.
 var key=Keyboard.current;var mouse=TouchRecent?null:Mouse.current;var pad=UsingPhysicalPad?ActivePad:null;
 bool k=false,p=false;
 switch(a)
 {
  case Act.Attack:k=mouse!=null&&Btn(mouse.leftButton,down);p=pad!=null&&Btn(pad.buttonSouth,down);break;
  case Act.ForceAttack:k=key!=null&&Key(key.leftShiftKey,false)&&mouse!=null&&Btn(mouse.leftButton,down);break;
  case Act.Core:k=mouse!=null&&Btn(mouse.rightButton,down)||key!=null&&Key(key.eKey,down);p=pad!=null&&Btn(pad.buttonWest,down);break;
  case Act.SkillTree:k=key!=null&&Key(key.kKey,down);p=pad!=null&&Btn(pad.dpad.right,down);break;
  case Act.Skill1:k=key!=null&&Key(key.digit1Key,down);p=pad!=null&&Btn(pad.leftTrigger,down);break;
  case Act.Skill2:k=key!=null&&Key(key.digit2Key,down);p=pad!=null&&Btn(pad.rightShoulder,down);break;
  case Act.Skill3:k=key!=null&&Key(key.digit3Key,down);p=pad!=null&&Btn(pad.buttonEast,down);break;
  case Act.Skill4:k=key!=null&&Key(key.digit4Key,down);p=pad!=null&&Btn(pad.buttonNorth,down);break;
  case Act.Ultimate:k=key!=null&&Key(key.rKey,down);p=pad!=null&&Btn(pad.rightTrigger,down);break;
  case Act.Dash:k=key!=null&&Key(key.spaceKey,down);break;
  case Act.Interact:k=key!=null&&Key(key.fKey,down);p=pad!=null&&Btn(pad.leftShoulder,down);break;
  case Act.Inventory:k=key!=null&&Key(key.iKey,down);p=pad!=null&&Btn(pad.startButton,down);break;
  case Act.Pause:k=key!=null&&Key(key.escapeKey,down);p=pad!=null&&(Btn(pad.selectButton,down)||Btn(pad.dpad.down,down));break;
  case Act.Potion:k=key!=null&&Key(key.qKey,down);p=pad!=null&&Btn(pad.dpad.up,down);break;
  case Act.LootLabels:k=key!=null&&(Key(key.leftAltKey,down)||Key(key.rightAltKey,down));break;
  case Act.Confirm:k=key!=null&&(Key(key.enterKey,down)||Key(key.spaceKey,down));p=pad!=null&&Btn(pad.buttonSouth,down);break;
  case Act.Back:k=key!=null&&Key(key.escapeKey,down);p=pad!=null&&Btn(pad.buttonEast,down);break;
 }
 // For rebindable actions the keyboard result is replaced by PcBindings. ForceAttack needs its
 // binding held plus Attack at the requested edge or level.
 if(Array.IndexOf(PcBindings.Actions,a)>=0)k=a==Act.ForceAttack?PcBindings.Check(a,false)&&PcBindings.Check(Act.Attack,down):PcBindings.Check(a,down);
 // With click-to-move on, mouse and keyboard Attack counts only while the pointer attack is
 // active. Holding the pad loot control suppresses the pad's Attack.
 if(assignedAction&&a==Act.Attack){if(Prefs.clickToMove&&!UsingPad&&!g.hero.PointerAttackActive)k=false;if(g.hero.PadLootHeld)p=false;}
 return k||p;
}
/// <summary>
/// Neutral means no key, no mouse button, and on every enabled pad no stick past 0.22 and no button
/// (triggers included) pressed.
/// </summary>
static bool PhysicalInputNeutral(){if(Keyboard.current!=null&&Keyboard.current.anyKey.isPressed)return false;var mouse=Mouse.current;if(mouse!=null&&(mouse.leftButton.isPressed||mouse.rightButton.isPressed||mouse.middleButton.isPressed))return false;foreach(var candidate in Gamepad.all){if(!candidate.enabled)continue;if(candidate.leftStick.ReadValue().magnitude>.22f||candidate.rightStick.ReadValue().magnitude>.22f)return false;foreach(var control in candidate.allControls)if(control is ButtonControl b&&b.isPressed)return false;}return true;}
/// <summary>
/// Like every query here, returns false while portrait-blocked.
/// </summary>
public static bool ShiftHeld()=>!MobileLandscapeBlocked&&Keyboard.current!=null&&Keyboard.current.shiftKey.isPressed;
public static bool KeyDown(Key key)=>!MobileLandscapeBlocked&&Keyboard.current!=null&&Keyboard.current[key].wasPressedThisFrame;
}}
