/*
 * Runs a scripted self-check of the held Core skill using synthetic Input System devices, and
 * restores the game afterwards. It first copies game, hero, preference, camera and input state
 * into locals. It then adds its own keyboard, mouse, gamepad and touchscreen and groups them with
 * a finger map and the origin in one fixture, which every helper receives by ref. Local functions
 * wrap those helpers so each scenario step reads as queue input, tick, assert. The scenarios run
 * in a fixed order on one hero and one set of devices, and each opens with Hostile to prepare a
 * target. A finally block removes the added devices, makes the earlier devices current again and
 * writes the captured values back, and an inner finally restores the focus policy even if that
 * cleanup throws.
 */
using System;
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.InputSystem;
using UnityEngine.InputSystem.LowLevel;
using UnityEngine.SceneManagement;
using UnityEngine.UI;

namespace SeltaVik
{
    public partial class Game : MonoBehaviour
    {
        /// <summary>
        /// origin is the world point the scenarios measure from; screen points for mouse clicks are
        /// derived from it through cam, so cam and hero must already exist.
        /// </summary>
        void CoreWhirlwindInputChecks(Vector2 origin)
        {
            // Everything the scenarios change is read here, before any device is added or any
            // preference is touched, so the finally block can write the original values back.
            var bot = Controls.Bot; var binds = Prefs.pcBindings; bool click = Prefs.clickToMove;
            bool capturing = PcBindings.Capturing; bool compact = Controls.CompactMobile;
            bool rumble = Prefs.rumble; var touch = Prefs.touchControls;
            int input = inputGuard; var stage = mode; var aim = autoAim; bool ui = PointerOverUI;
            bool dirty = saveDirty; float save = saveTimer;
            // The hero snapshot and tree are put back in the finally block, with tree assigned
            // before Restore(snapshot) runs.
            float touchClock = Controls.Touch.lastTouch; var snapshot = hero.Snapshot();
            var tree = hero.tree; Vector2 position = hero.Position;
            float hp = hero.hp, heroResource = hero.resource, critical = hero.crit;
            // The dictionary is copied with new Dictionary rather than kept as a reference,
            // because cleanup clears CoreOverclock() in place and then refills it from this copy.
            var overclock = new Dictionary<string, float>(CoreOverclock());
            Vector3 cameraPosition = cam.transform.position; float size = cam.orthographicSize;
            // The devices that were current before the check are kept so they can be made current
            // again once the synthetic ones are removed.
            var previousKeyboard = Keyboard.current; var previousMouse = Mouse.current;
            var previousPad = Gamepad.current; var previousTouch = Touchscreen.current;
            // The focus policy is overridden below and restored in the innermost finally.
            var background = InputSystem.settings.backgroundBehavior;
            // These four devices belong to this method. Cleanup removes each one only if it is
            // still added, because scenario L removes the pad itself.
            var keyboard = InputSystem.AddDevice<Keyboard>(); var mouse = InputSystem.AddDevice<Mouse>();
            var pad = InputSystem.AddDevice<Gamepad>(); var screen = InputSystem.AddDevice<Touchscreen>();
            // Fingers are tracked through this map, and every scenario uses its own finger ids
            // (710 to 742), so each Began starts a touch that is not already known.
            var fingers = new Dictionary<int, Vector2>();
            // The fixture is passed by ref to every helper, so whatever a helper updates in it is
            // what the next step sees.
            var whirlwind = new WhirlwindInputFixture { keyboard = keyboard, mouse = mouse, pad = pad, screen = screen, fingers = fingers, origin = origin };
            // The scenario steps below share the fixture through these local names.
            void Assert(bool condition, string label) => CheckWhirlwind(condition, label, ref whirlwind);
            void AssertHeld(Foe target, string label) => CheckHeld(target, label, ref whirlwind);
            void AssertReleased(Foe target, string label) => CheckReleased(target, label, ref whirlwind);
            // Calling Keys() with no arguments is used as the release step after a held key, as in
            // E then Keys() in scenario A.
            void Keys(params Key[] keys) => QueueKeys(keys, ref whirlwind);
            void MouseButtons(Vector2 point, params MouseButton[] buttons) => QueueMouse(point, buttons, ref whirlwind);
            Foe Hostile(int index) => PrepareWhirlwind(index, ref whirlwind);
            Vector2 CoreTouchCenter() => CoreButtonPoint(ref whirlwind);
            void SetGamepadCoreButton() => MoveCoreToSkill1(ref whirlwind);
            void SetTouchCoreButton() => PrepareMobilePad(ref whirlwind);
            // Gives the expected resource after dt seconds of regeneration starting from before,
            // for example 100f + Xp(0f, .6f) minus four step costs in scenario C.
            float Xp(float before, float dt) => RegenFrom(before, dt, ref whirlwind);
            // Label compares the Core button's displayed word (SPIN, HOLD, CORE). LabelText
            // compares the binding text shown on it (X, LT).
            bool Label(string expected) => CoreShows(expected);
            bool LabelText(string expected) => CoreShowsBinding(expected);
            try
            {
                Log("WHIRLWIND_INPUT_BEGIN actual keyboard/mouse/gamepad/touch state events; synchronous production Hero.Tick");
                // Logs the focus and device state as found, before the guard below changes the
                // background policy.
                Log("WHIRLWIND_INPUT_PRE_GUARD focused=" + Application.isFocused + " background=" + background + " keyboard=" + keyboard.enabled + " mouse=" + mouse.enabled + " pad=" + pad.enabled + " touch=" + screen.enabled);
                // IgnoreFocus lets the synthetic devices keep receiving events while the
                // application is not focused, so the checks do not depend on window focus.
                InputSystem.settings.backgroundBehavior = InputSettings.BackgroundBehavior.IgnoreFocus;
                InputSystem.EnableDevice(keyboard); InputSystem.EnableDevice(mouse);
                InputSystem.EnableDevice(pad); InputSystem.EnableDevice(screen);
                // Precondition for every later assertion: each synthetic device is enabled before
                // any state event is queued.
                Assert(keyboard.enabled && mouse.enabled && pad.enabled && screen.enabled,
                    "owned synthetic devices enabled before state-event assertions");
                // Rumble and binding capture both start off. Scenario C turns rumble on only for
                // its own checks.
                Prefs.rumble = false; PcBindings.Capturing = false;

                // A: default E/RMB mapping.
                var key = Hostile(3);
                // Records the context the first press runs under, including whether landscape
                // blocking, a bot or capture could interfere.
                Log("WHIRLWIND_INPUT_CONTEXT focused=" + Application.isFocused +
                    " background=" + InputSystem.settings.backgroundBehavior + " keyboard=" + keyboard.enabled +
                    " mouse=" + mouse.enabled + " pad=" + pad.enabled + " touch=" + screen.enabled +
                    " blocked=" + Controls.MobileLandscapeBlocked + " bot=" + (Controls.Bot != null) + " capturing=" + PcBindings.Capturing);
                Keys(Key.E); AssertHeld(key, "default E"); Keys();
                AssertReleased(key, "default E");
                key = Hostile(3);
                // A screen point 400 world units right of origin. The press and the release are
                // sent at the same point.
                Vector2 rightTouch = cam.WorldToScreenPoint(origin + Vector2.right * 400f);
                MouseButtons(rightTouch, MouseButton.Right); AssertHeld(key, "default RMB");
                MouseButtons(rightTouch); AssertReleased(key, "default RMB");

                // B: default controller X.
                key = Hostile(3);
                // PadState sends a whole gamepad state, so a fresh GamepadState() with no buttons
                // set is the release.
                PadState(pad, new GamepadState().WithButton(GamepadButton.X, true));
                AssertHeld(key, "default X");
                PadState(pad, new GamepadState());
                AssertReleased(key, "default X");

                // C: rumble feedback follows connected paid steps and keeps exact damage.
                key = Hostile(3);
                // With the target from Hostile(3), these three extra targets placed 80 units left,
                // right and below make the four enemies the assertion label counts.
                CoreTarget(Vector2.left * 80f); CoreTarget(Vector2.right * 80f); CoreTarget(Vector2.down * 80f);
                // Stopping any pulse first and then reading RumbleCount makes the later counts
                // relative to an idle motor.
                Prefs.rumble = true; StopRumble();
                int feedbackCount = RumbleCount;
                // Expected damage of one paid contact is Power times the configured damage of Core
                // 3. It is multiplied by three at the end of this scenario.
                float feedbackDamage = hero.Power() * hero.CoreConfigured(3).damage;
                PadState(pad, new GamepadState().WithButton(GamepadButton.X, true));
                // A zero-length tick handles the press, and the assertion below expects the first
                // paid step and its pulse at time 0.
                CoreRapidTick(0f);
                Assert(RumbleCount == feedbackCount + 1 && rumblePad == pad && rumblePriority == 0,
                    "one connected paid step requests one Core pulse for four enemies on its actual pad");
                CoreNear(rumbleTime, .035f, "WHIRLWIND_INPUT connected Core pulse lasts 35ms", .0001f);
                // Timing trace: pulse at 0, then .03 later it is still running and the count is
                // unchanged.
                CoreRapidTick(.03f); TickRumble(.03f);
                Assert(RumbleCount == feedbackCount + 1 && rumblePad == pad,
                    "render/update frames between contacts do not restart the Core pulse");
                // After .01 more (0.04 in total, past the 0.035 pulse length) the motor must be
                // stopped.
                CoreRapidTick(.01f); TickRumble(.01f);
                Assert(rumblePad == null, "Core motors stop before the next 200ms paid contact");
                // .16 more reaches 0.20 in total, which is when the second scheduled contact lands
                // with its pulse.
                CoreRapidTick(.16f);
                Assert(RumbleCount == feedbackCount + 2 && rumblePad == pad,
                    "the next scheduled connected paid step requests exactly one additional pulse");
                // TickRumble(.035f) ends the second pulse. With rumble off, the tick to 0.40
                // produces the third contact and no pulse, so the target has taken three contacts:
                // at 0, .2 and .4.
                TickRumble(.035f); Prefs.rumble = false; CoreRapidTick(.2f);
                Assert(RumbleCount == feedbackCount + 2 && rumblePad == null,
                    "rumble preference suppresses channel pulses while connected damage continues");
                CoreNear(key.maxHp - key.hp, feedbackDamage * 3f,
                    "WHIRLWIND_INPUT disabled feedback retains three exact paid contacts", .05f);

                // Impact feedback: a weaker Core pulse does not override a stronger one.
                Prefs.rumble = true; Rumble(.3f, .8f, .4f, 3); int priorityCount = RumbleCount;
                // The tick to 0.60 makes a fourth contact while the impact pulse runs. The count,
                // priority and pad must all stay unchanged.
                TickRumble(.2f); CoreRapidTick(.2f);
                Assert(RumbleCount == priorityCount && rumblePriority == 3 && rumblePad == pad,
                    "a weak channel contact does not override independent stronger impact feedback");
                // Channel time so far is .03+.01+.16+.2+.2 = .6 s, with four paid steps at 0, .2,
                // .4 and .6. Resource is therefore 100 plus .6 s of regeneration minus four costs.
                CoreNear(hero.resource, 100f + Xp(0f, .6f) - hero.CoreConfigured(3).cost * 4f,
                    "WHIRLWIND_INPUT feedback routing retains four exact step spends", .015f);
                float hpBeforeRelease = key.hp;
                // After release, a full .2 s tick would normally land a contact. An unchanged hp
                // and pulse count show that release stopped the channel first.
                PadState(pad, new GamepadState()); CoreRapidTick(.2f);
                Assert(RumbleCount == priorityCount && key.hp == hpBeforeRelease && !hero.WhirlwindChanneling,
                    "release causes neither another contact nor another Core pulse");
                // This brings the time since the impact pulse started to .4 s, and its own
                // duration must end it.
                TickRumble(.2f); Assert(rumblePad == null, "independent impact feedback stops at its own duration");

                // D: missed steps charge but request no feedback; pause cancels the channel.
                key = Hostile(3); key.Position = origin + Vector2.up * 300f;
                StopRumble(); int missCount = RumbleCount;
                PadState(pad, new GamepadState().WithButton(GamepadButton.X, true));
                // Two steps, at 0 and .2, so the expected resource below is two costs and .2 s of
                // regeneration.
                CoreRapidTick(0f); CoreRapidTick(.2f);
                Assert(RumbleCount == missCount && rumblePad == null,
                    "paid missed channel steps do not buzz without a connected enemy");
                CoreNear(hero.resource, 100f + Xp(0f, .2f) - hero.CoreConfigured(3).cost * 2f,
                    "WHIRLWIND_INPUT silent misses still pay both exact step costs", .015f);
                key = Hostile(3);
                PadState(pad, new GamepadState().WithButton(GamepadButton.X, true));
                CoreRapidTick(0f); Assert(rumblePad == pad, "pause feedback fixture begins a connected Core pulse");
                // ValidateWhirlwind is invoked right after ShowPause rather than waiting for a
                // frame, so the assertion sees the result of validation alone.
                ShowPause(); CoreInvoke("ValidateWhirlwind", hero);
                Assert(rumblePad == null && !hero.WhirlwindChanneling,
                    "production pause stops channel feedback and channel state immediately");
                Prefs.rumble = false;
                Log("WHIRLWIND_RUMBLE_CHECKED connected-step request count, 35ms duration/gap, preference, exact paid damage/spend, impact priority, misses, release and pause on InputSystem test pad");

                // E: the saved assignment ignores the old key; rebound Z holds while W moves.
                key = Hostile(3); SetGamepadCoreButton();
                Assert(PcBindings.TrySet(Act.Skill1, false, "Key:Z", out var assignErr), "assigned Core slot accepts rebound Z");
                Keys(Key.E); Assert(!Controls.Pressed(Act.Core), "original E does not press Core after saved assignment"); Keys();
                Keys(Key.Z); AssertHeld(key, "assigned/rebound Z");
                var assignedStart = hero.Position;
                // Z and W are held together. W must raise the hero's y by more than one unit while
                // the channel continues.
                Keys(Key.Z, Key.W); CoreRapidTick(.1f);
                Assert(hero.WhirlwindChanneling && hero.Position.y > assignedStart.y + 1f,
                    "assigned keyboard Core continues while Z is held and actual W moves");
                Keys(); AssertReleased(key, "assigned/rebound Z");

                // F: original X no longer casts; assigned LT holds while the left stick moves.
                key = Hostile(3); SetGamepadCoreButton();
                // The original X is checked as a press only and then released, so no Core press
                // carries into the LT step.
                PadState(pad, new GamepadState().WithButton(GamepadButton.X, true));
                Assert(!Controls.Pressed(Act.Core), "original X does not press Core after saved assignment");
                PadState(pad, new GamepadState());
                // A full left trigger is what the assigned-LT steps below hold.
                PadState(pad, new GamepadState { leftTrigger = 1f }); AssertHeld(key, "assigned LT");
                var padStart = hero.Position;
                PadState(pad, new GamepadState { leftTrigger = 1f, leftStick = Vector2.right }); CoreRapidTick(.1f);
                Assert(hero.WhirlwindChanneling && hero.Position.x > padStart.x + 1f,
                    "assigned controller Core continues while LT is held and actual left stick moves");
                PadState(pad, new GamepadState()); AssertReleased(key, "assigned LT");

                // G: touch-held Core stays independent of controller movement;
                // release restores the label and a saved assignment changes it.
                key = Hostile(3); SetTouchCoreButton(); var core = CoreTouchCenter();
                QueueFinger(740, UnityEngine.InputSystem.TouchPhase.Began, core, value: ref whirlwind); AssertHeld(key, "neutral mobile AUTO touch Core");
                // Per the label, the touch press must not take ownership away from the physical
                // pad, and the label must read SPIN while channeling.
                Assert(Controls.ActivePad == pad && Controls.UsingPhysicalPad && Label("SPIN"),
                    "touch-held Core keeps neutral controller ownership and displays SPIN");
                var auto = hero.Position;
                // A stick value of .6 to the right over a .1 s tick must move the hero right while
                // the finger keeps Core held.
                PadState(pad, new GamepadState { leftStick = new Vector2(.6f, 0f) });
                CoreRapidTick(.1f);
                Assert(hero.WhirlwindChanneling && hero.Position.x > auto.x + 1f && Controls.Touch.held.Contains(Act.Core),
                    "neutral AUTO touch-held Cyclone continues while the physical left stick moves");
                PadState(pad, new GamepadState());
                // With the stick released the pad is still active, and Core stays held without a
                // new press, because the finger owns it.
                Assert(Controls.ActivePad == pad && Controls.Held(Act.Core) && !Controls.Pressed(Act.Core),
                    "releasing controller movement does not release the separately owned Core finger");
                QueueFinger(740, UnityEngine.InputSystem.TouchPhase.Ended, core, value: ref whirlwind); AssertReleased(key, "neutral mobile AUTO touch Ended");
                // After release the button reads HOLD again, and its binding text is still X.
                Assert(Label("HOLD") && LabelText("X"), "mobile touch release restores HOLD without changing the controller binding");

                // Both setup calls run here, so the touch circle now shows the remapped binding
                // text LT.
                key = Hostile(3); SetGamepadCoreButton(); SetTouchCoreButton();
                core = CoreTouchCenter(); Assert(LabelText("LT"), "saved mobile Core remap labels the retained circle LT");
                QueueFinger(741, UnityEngine.InputSystem.TouchPhase.Began, core, value: ref whirlwind); AssertHeld(key, "assigned neutral AUTO touch Core");
                auto = hero.Position; PadState(pad, new GamepadState { leftStick = new Vector2(.6f, 0f) }); CoreRapidTick(.1f);
                Assert(hero.WhirlwindChanneling && hero.Position.x > auto.x + 1f && Controls.ActivePad == pad,
                    "remapped semantic touch Core coexists with physical movement without pressing LT");
                PadState(pad, new GamepadState());
                // This scenario ends with Canceled rather than Ended, so both touch end phases are
                // covered.
                QueueFinger(741, UnityEngine.InputSystem.TouchPhase.Canceled, core, value: ref whirlwind);
                AssertReleased(key, "assigned neutral mobile AUTO touch Canceled");
                key = Hostile(3); SetTouchCoreButton();
                core = CoreTouchCenter(); QueueFinger(742, UnityEngine.InputSystem.TouchPhase.Began, core, value: ref whirlwind);
                // The zero tick lands the first paid contact before the values are read, so any
                // change after the pause would be an extra contact or cost.
                CoreRapidTick(0f);
                float pauseHp = key.hp, pauseResource = hero.resource;
                // Controls.Tick runs between the pause and validation so the paused input state is
                // applied before the channel is checked.
                ShowPause(); Controls.Tick(); CoreInvoke("ValidateWhirlwind", hero);
                Assert(mode == GameMode.Pause && Controls.ActivePad == pad && !Controls.Touch.held.Contains(Act.Core) &&
                    !hero.WhirlwindChanneling && !CoreGet<bool>("whirlwindActive", hero),
                    "production pause cancels neutral AUTO touch-held Cyclone and its finger while preserving pad ownership");
                CoreNear(key.hp, pauseHp, "WHIRLWIND_INPUT mobile AUTO pause causes no extra contact", .001f);
                CoreNear(hero.resource, pauseResource, "WHIRLWIND_INPUT mobile AUTO pause causes no extra cost", .001f);

                // G2: Point & Click mode walks on LMB ground events while RMB holds Core.
                key = Hostile(3); Prefs.clickToMove = true;
                // The ground target is 440 units right of origin, and its screen point is used for
                // every click in this scenario.
                var core2Target = origin + Vector2.right * 440f;
                Vector2 core2Touch = cam.WorldToScreenPoint(core2Target);
                // Left button alone: the hero must start walking right without channeling.
                MouseButtons(core2Touch, MouseButton.Left);
                CoreRapidTick(.02f); Assert(hero.Position.x > origin.x + 1f && !hero.WhirlwindChanneling,
                    "Point & Click actual LMB ground event starts its walking route");
                // The left button is released and the hero ticks on, so the position taken next is
                // already on the route.
                MouseButtons(core2Touch); CoreRapidTick(.02f);
                auto = hero.Position;
                MouseButtons(core2Touch, MouseButton.Right); AssertHeld(key, "Point & Click RMB");
                Assert(hero.WhirlwindChanneling && hero.Position.x > auto.x + 1f,
                    "Point & Click ground route continues while RMB remains held");
                auto = hero.Position;
                // A second left click while right is still held must refresh the route without
                // stopping the spin.
                MouseButtons(core2Touch, MouseButton.Left, MouseButton.Right);
                CoreRapidTick(.02f);
                Assert(hero.WhirlwindChanneling && hero.Position.x > auto.x + 1f,
                    "new Point & Click LMB ground event updates its route without stopping held Core");
                // Left is released while right stays down. Walking continues from auto.
                MouseButtons(core2Touch, MouseButton.Right); CoreRapidTick(.02f);
                auto = hero.Position;
                // Releasing everything ends the spin, but the hero must still be moving along the
                // route.
                MouseButtons(core2Touch); AssertReleased(key, "Point & Click RMB");
                Assert(hero.Position.x > auto.x + 1f,
                    "Point & Click ground route continues after RMB release stops spinning");

                // H: a basic attack press cancels held Core.
                key = Hostile(3); Keys(Key.E); AssertHeld(key, "primary attack cancellation");
                float attackHp = key.hp, attackResource = hero.resource;
                // The tick below lasts exactly one contact interval, so without cancellation the
                // next spin contact would land. An unchanged hp shows the attack cancelled first.
                float attackInterval = hero.CoreConfigured(3).rate;
                Vector2 attackTouch = cam.WorldToScreenPoint(origin + Vector2.right * 400f);
                MouseButtons(attackTouch, MouseButton.Left);
                CoreRapidTick(attackInterval);
                Assert(!hero.WhirlwindChanneling && !CoreGet<bool>("whirlwindActive", hero),
                    "actual WASD-mode LMB attack press cancels held Core");
                CoreNear(key.hp, attackHp, "WHIRLWIND_INPUT LMB cancellation precedes the next spin contact", .001f);
                // Only regeneration over the interval is expected, with no step cost.
                CoreNear(hero.resource, Xp(attackResource, attackInterval),
                    "WHIRLWIND_INPUT LMB cancellation causes no extra spin cost", .001f);
                // E has not been released since this scenario's press, so this checks that the
                // running basic action keeps Core from resuming.
                SettleInput(); CoreRapidTick(.025f);
                Assert(hero.Busy && !hero.WhirlwindChanneling, "ongoing basic action keeps the still-pressed E Core interrupted");

                // I: a separate joystick finger moves while the Core finger holds.
                key = Hostile(3); Prefs.touchControls = 1;
                var stick = CoreTouchCenter();
                // Finger 710 starts near the bottom-left (10% of width, 14% of height) and drags
                // right by 18% of screen height; for a screen 1080 pixels tall that is 194.4
                // pixels. Finger 711 goes on the point from CoreTouchCenter.
                var core3 = new Vector2(Screen.width * .1f, Screen.height * .14f);
                var core3End = core3 + Vector2.right * Screen.height * .18f;
                QueueFinger(710, UnityEngine.InputSystem.TouchPhase.Began, core3, value: ref whirlwind); QueueFinger(710, UnityEngine.InputSystem.TouchPhase.Moved, core3End, core3End - core3, value: ref whirlwind);
                // Only the drag finger is down so far, so the Core button must still read HOLD.
                Assert(Label("HOLD"), "inactive channel touch Core displays HOLD");
                QueueFinger(711, UnityEngine.InputSystem.TouchPhase.Began, stick, value: ref whirlwind);
                AssertHeld(key, "touch Core finger");
                var touchStart = hero.Position;
                // A Stationary phase keeps finger 711 down without producing a new press.
                QueueFinger(711, UnityEngine.InputSystem.TouchPhase.Stationary, stick, value: ref whirlwind);
                CoreRapidTick(.1f);
                Assert(hero.WhirlwindChanneling && hero.Position.x > touchStart.x + 1f,
                    "stationary held Core finger continues while the separate touch joystick moves");
                Assert(Controls.Held(Act.Core) && !Controls.Pressed(Act.Core),
                    "stationary Core touch preserves held state without another press");
                Assert(Label("SPIN"), "active held touch Core displays SPIN");
                // Finger 711 slides 90 pixels right, and Core must stay held even off the button.
                QueueFinger(711, UnityEngine.InputSystem.TouchPhase.Moved, stick + Vector2.right * 90f,
                    Vector2.right * 90f, value: ref whirlwind);
                Assert(Controls.Held(Act.Core), "dragging outside the Core button preserves the finger's held ownership");
                QueueFinger(711, UnityEngine.InputSystem.TouchPhase.Ended, stick + Vector2.right * 90f, value: ref whirlwind);
                AssertReleased(key, "touch Ended"); Assert(Label("HOLD"), "released channel touch Core restores HOLD");
                // Finger 710 is ended so no finger stays down into the next scenario.
                QueueFinger(710, UnityEngine.InputSystem.TouchPhase.Ended, core3End, value: ref whirlwind);

                // Touch Canceled releases the held Core.
                key = Hostile(3); Prefs.touchControls = 1; stick = CoreTouchCenter();
                // A single finger on the Core point, then Canceled, must release the hold just as
                // Ended does.
                QueueFinger(712, UnityEngine.InputSystem.TouchPhase.Began, stick, value: ref whirlwind); AssertHeld(key, "touch cancel fixture finger");
                QueueFinger(712, UnityEngine.InputSystem.TouchPhase.Canceled, stick, value: ref whirlwind); AssertReleased(key, "touch Canceled");

                // I2: pause clears the held Core finger and performs
                // no contact or resource-spending tick.
                key = Hostile(3); Prefs.touchControls = 1; stick = CoreTouchCenter();
                // The zero tick lands the first contact before the hp and resource values are
                // read.
                QueueFinger(713, UnityEngine.InputSystem.TouchPhase.Began, stick, value: ref whirlwind); CoreRapidTick(0f);
                float touchPauseHp = key.hp, touchPauseResource = hero.resource;
                ShowPause(); Controls.Tick(); CoreInvoke("ValidateWhirlwind", hero);
                Assert(!Controls.Touch.held.Contains(Act.Core) && !Controls.Pressed(Act.Core) &&
                    !CoreGet<bool>("whirlwindActive", hero), "pause hides touch controls and validates cancellation without a simulation tick");
                CoreNear(key.hp, touchPauseHp, "WHIRLWIND_INPUT pause causes no extra contact", .001f);
                CoreNear(hero.resource, touchPauseResource, "WHIRLWIND_INPUT pause causes no extra cost", .001f);

                // J: other Core skills stay tap-only on touch.
                for (int legacy = 0; legacy < 3; legacy++)
                {
                    Hostile(legacy); Prefs.touchControls = 1; stick = CoreTouchCenter();
                    QueueFinger(720 + legacy, UnityEngine.InputSystem.TouchPhase.Began, stick, value: ref whirlwind);
                    Assert(Controls.Pressed(Act.Core) && !Controls.Held(Act.Core), "existing Core " + legacy + " touch stays press-only");
                    Assert(Label("CORE"), "existing Core " + legacy + " retains its CORE touch label");
                    QueueFinger(720 + legacy, UnityEngine.InputSystem.TouchPhase.Stationary, stick, Vector2.zero, value: ref whirlwind);
                    Assert(!Controls.Pressed(Act.Core) && !Controls.Held(Act.Core), "existing Core " + legacy + " stationary touch does not gain held recasting");
                }

                // K: entering a pause validates/cancels the keyboard channel.
                key = Hostile(3); Keys(Key.E); CoreRapidTick(0f);
                float pauseChargeHp = key.hp, pauseChargeResource = hero.resource;
                Assert(hero.WhirlwindChanneling, "keyboard channel begins before menu cancellation");
                ShowPause(); CoreInvoke("ValidateWhirlwind", hero);
                // After validation, the channel flag read through CoreGet must be false while the
                // game is paused.
                Assert(mode == GameMode.Pause && !CoreGet<bool>("whirlwindActive", hero), "production pause plus LateUpdate validation cancels the keyboard channel");
                CoreNear(key.hp, pauseChargeHp, "WHIRLWIND_INPUT keyboard pause causes no extra contact", .001f);
                CoreNear(hero.resource, pauseChargeResource, "WHIRLWIND_INPUT keyboard pause causes no extra cost", .001f);

                // L: removing the channel-owning pad pauses and clears touch-held Core.
                key = Hostile(3);
                // X starts the channel, and the zero tick makes this pad the active,
                // channel-owning one.
                PadState(pad, new GamepadState().WithButton(GamepadButton.X, true));
                CoreRapidTick(0f); Assert(hero.WhirlwindChanneling && Controls.ActivePad == pad,
                    "disconnect fixture has the actual channel-owning pad");
                // SetBrowserMobile(true) is undone in cleanup using the captured compact value.
                Prefs.touchControls = 1; Controls.SetBrowserMobile(true); stick = CoreTouchCenter();
                QueueFinger(730, UnityEngine.InputSystem.TouchPhase.Began, stick, value: ref whirlwind);
                Assert(Controls.ActivePad == pad && Controls.UsingPhysicalPad && Controls.Touch.held.Contains(Act.Core),
                    "explicit mobile touch ON retains pad ownership on the first Core finger press");
                // X is released and pressed again while finger 730 holds Core. Both the pad
                // ownership and the touch hold must survive.
                PadState(pad, new GamepadState());
                PadState(pad, new GamepadState().WithButton(GamepadButton.X, true));
                Assert(Controls.ActivePad == pad && Controls.Touch.held.Contains(Act.Core),
                    "forced touch Core can coexist with the attached mobile controller");
                // Switching to AUTO and then releasing X must leave Core held only through the
                // finger.
                Prefs.touchControls = 0; PadState(pad, new GamepadState());
                Assert(Controls.ActivePad == pad && Controls.Touch.held.Contains(Act.Core) && Controls.Held(Act.Core),
                    "returning to mobile AUTO preserves the held Core finger without physical X");
                var disconnectHp = key.hp; var disconnectResource = hero.resource;
                // The game's own Update runs after the pad is removed, so the pause and
                // cancellation come from the normal frame path. Because the pad is no longer
                // added, cleanup skips removing it.
                InputSystem.RemoveDevice(pad); Update(); CoreInvoke("ValidateWhirlwind", hero);
                Assert(mode == GameMode.Pause && Controls.PadDisconnected && Controls.ActivePad == null &&
                    !CoreGet<bool>("whirlwindActive", hero) && !Controls.Touch.held.Contains(Act.Core),
                    "actual Game.Update pauses, cancels and clears touch ownership on active-pad disconnect");
                // Touch movement must be offered again once the mobile controller is gone.
                Assert(TouchHud.Instance.TouchMovementAvailable, "mobile controller disconnect restores joystick availability");
                CoreNear(key.hp, disconnectHp, "WHIRLWIND_INPUT disconnect causes no extra contact", .001f);
                CoreNear(hero.resource, disconnectResource, "WHIRLWIND_INPUT disconnect causes no extra cost", .001f);
                Log("WHIRLWIND_INPUT_COMPLETE default/rebound/assigned hold-release, neutral mobile AUTO touch Core plus physical movement, saved LT circle label, ON/AUTO ownership, release-before-contact, walking, ground click route, two-finger touch/drag/Ended/Canceled, attack/pause/disconnect cancellation");
            }
            finally
            {
                try
                {
                    // Stops the channel and clears actions and actors while the synthetic devices
                    // still exist, before any device is removed.
                    hero.StopWhirlwind(); CoreResetAction(); CoreClearActors();
                    // The added checks matter: scenario L has already removed the pad, and
                    // removing it a second time is skipped.
                    if (screen.added) InputSystem.RemoveDevice(screen);
                    if (pad.added) InputSystem.RemoveDevice(pad);
                    if (mouse.added) InputSystem.RemoveDevice(mouse);
                    if (keyboard.added) InputSystem.RemoveDevice(keyboard);
                    // An earlier device is made current only if it is still added.
                    if (previousKeyboard != null && previousKeyboard.added) previousKeyboard.MakeCurrent();
                    if (previousMouse != null && previousMouse.added) previousMouse.MakeCurrent();
                    if (previousPad != null && previousPad.added) previousPad.MakeCurrent();
                    if (previousTouch != null && previousTouch.added) previousTouch.MakeCurrent();
                    // Controls.Bot holds a fresh BotInput during the second CoreResetAction and
                    // gets its captured value back a few lines below.
                    Controls.Bot = new BotInput(); CoreResetAction(); hero.tree = tree; hero.Restore(snapshot);
                    // The overclock table is cleared and refilled from the copy taken at the
                    // start, so entries added during the check do not remain.
                    CoreOverclock().Clear();
                    foreach (var entry in overclock) CoreOverclock()[entry.Key] = entry.Value;
                    // These assignments come after Restore(snapshot), so the captured position,
                    // hp, resource and crit are the values that remain.
                    hero.Position = position; hero.hp = hp; hero.resource = heroResource; hero.crit = critical;
                    Prefs.pcBindings = binds; Prefs.clickToMove = click; Prefs.touchControls = touch;
                    Prefs.rumble = rumble; PcBindings.Capturing = capturing; Controls.SetBrowserMobile(compact);
                    Controls.Touch.lastTouch = touchClock;
                    // Touch aim, move, attack and the pressed and held sets are cleared to empty
                    // rather than set back to captured values.
                    Controls.Touch.aim = Controls.Touch.move = Vector2.zero; Controls.Touch.attacking = false;
                    Controls.Touch.pressed.Clear(); Controls.Touch.held.Clear();
                    Controls.Bot = bot; mode = stage; inputGuard = input; autoAim = aim; PointerOverUI = ui;
                    saveDirty = dirty; saveTimer = save;
                    cam.transform.position = cameraPosition; cam.orthographicSize = size;
                    // Clearing menus removes the pause the scenarios opened, and Controls.Tick
                    // then applies the restored input state.
                    menus.Clear(); Controls.Tick();
                }
                finally
                {
                    // This sits in an inner finally so the focus policy is restored even if the
                    // cleanup above throws.
                    InputSystem.settings.backgroundBehavior = background;
                    Assert(InputSystem.settings.backgroundBehavior == background, "fixture restores original input focus policy");
                    Log("WHIRLWIND_INPUT_FOCUS_RESTORED " + InputSystem.settings.backgroundBehavior);
                }
            }
        }
    }
}
