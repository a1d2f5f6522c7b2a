/*
 * Two test fixtures on the Game class drive the game through synthetic Input System devices and
 * report results through Check, Log and Shot. ControllerGlyphChecks009 is a coroutine that loops
 * over every hero class in GameData.Classes. For each class it starts a game, moves between
 * desktop and phone resolutions, switches input between gamepad and keyboard, and checks the HUD
 * button glyphs' text, style and placement, taking a screenshot at each stage.
 * CoreLightstormTapInputChecks3467 runs synchronously. It saves hero, preference, camera and input
 * state, adds its own keyboard, mouse, gamepad and touchscreen, and advances Hero.Tick by hand at
 * 1/60 s while counting Core starts and release frames. Both fixtures restore what they saved in
 * finally blocks, and small static helpers reach Hero's non-public members through reflection.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.InteropServices;
using UnityEngine;
using UnityEngine.InputSystem;
using UnityEngine.InputSystem.LowLevel;
using UnityEngine.InputSystem.Utilities;
using UnityEngine.UI;

namespace SeltaVik
{
    public partial class Game : MonoBehaviour
    {
        #region PC button glyphs 3458
        /// <summary>
        /// Every yield gives Unity frames for layout and resolution changes to settle before a
        /// check reads the HUD. Each Check records its result and does not stop the run, so every
        /// class and every size is always visited.
        /// </summary>
        private IEnumerator ControllerGlyphChecks009(Keyboard keyboard)
        {
            // The screen size and every preference or control setting the loop changes are
            // captured before the try block. The finally block can then put them back even when a
            // step throws partway through a class.
            int savedWidth = Screen.width;
            int savedHeight = Screen.height;
            int savedTouch = Prefs.touchControls;
            bool savedEnabled = enabled;
            bool savedMobile = Controls.CompactMobile;
            bool savedScheme = Prefs.clickToMove;
            bool savedCinematic = Prefs.cinematic;
            string savedStory = Prefs.pendingStory;
            Dictionary<string, object> savedBindings = Prefs.pcBindings;
            var savedBot = Controls.Bot;
            // One synthetic gamepad is shared by every class and size. It is removed in finally
            // only while it is still added to the Input System.
            var pad = InputSystem.AddDevice<Gamepad>();
            try
            {
                // Disabling this MonoBehaviour stops Unity from calling its per-frame methods, so
                // only the scripted steps below move the game. The bot is cleared, cinematic and
                // pending story are switched off, and an empty binding map puts the default
                // bindings in force.
                enabled = false;
                Controls.Bot = null;
                Prefs.cinematic = false;
                Prefs.pendingStory = "";
                Prefs.pcBindings = new Dictionary<string, object>();
                Prefs.clickToMove = false;
                foreach (string kind in GameData.Classes.Keys)
                {
                    // Desktop settings are set again at the top of each class, because the mobile
                    // pass at the end of the previous class leaves browser-mobile on and
                    // touchControls changed.
                    Controls.SetBrowserMobile(false);
                    Prefs.touchControls = 2;
                    NewGame(kind);
                    yield return Frames(2);
                    // Two frames after NewGame the pending continue step is taken. After three
                    // more frames the world is cleared and the hero is given level 30 and god
                    // mode. Combat therefore cannot change the HUD while it is inspected.
                    menus.PendingContinue();
                    yield return Frames(3);
                    KillAll();
                    hero.level = 30;
                    hero.RecalculateEquipment();
                    hero.godMode = true;
                    hero.tree.ResetHudOrder();
                    // inputGuard is set to 0, the same neutral value the Core fixture uses at the
                    // start of each scenario. The toast and comms panels are cleared as well.
                    inputGuard = 0;
                    hud.ClearToast();
                    hud.ClearComms();

                    // Each desktop size waits eight frames after SetResolution, so the HUD lays
                    // out at the new size before any glyph is read.
                    foreach (var size in new[] { new Vector2Int(2560, 1250), new Vector2Int(1600, 1000) })
                    {
                        Screen.SetResolution(size.x, size.y, false);
                        yield return Frames(8);
                        // A left-shoulder press placed between two neutral pad states makes the
                        // pad the latest input. The desktop check that follows is passed true and
                        // expects controller-style glyphs.
                        PadState(pad);
                        PadState(pad, new GamepadState().WithButton(GamepadButton.LeftShoulder, true));
                        PadState(pad);
                        hud.Refresh();
                        yield return Frames(2);
                        string context = kind + " desktop " + size.x + "x" + size.y;
                        DesktopGlyphChecks009(true, context + " pad");
                        yield return Shot("glyph009_" + kind + "_pc_pad_" +
                            size.x + "x" + size.y);

                        // Pressing and releasing Z, each with its own input update and
                        // Controls.Tick, hands input back to the keyboard.
                        // ButtonGlyph009.ControllerMode must then be false, and the keyboard-style
                        // glyph check runs.
                        InputSystem.QueueStateEvent(keyboard,
                            new KeyboardState(Key.Z));
                        InputSystem.Update();
                        Controls.Tick();
                        InputSystem.QueueStateEvent(keyboard, default(KeyboardState));
                        InputSystem.Update();
                        Controls.Tick();
                        hud.Refresh();
                        Check(!ButtonGlyph009.ControllerMode,
                            context + " keyboard takes ownership without changing saved bindings");
                        DesktopGlyphChecks009(false, context + " keys");
                        yield return Shot("glyph009_" + kind + "_pc_keys_" +
                            size.x + "x" + size.y);

                        // The Core key glyph in the bottom bar is given its full binding text
                        // directly. After two frames and a forced canvas update, its text
                        // generator must report one line at a best-fit size of 12 or more. The
                        // expected "RMB / E" holds two bindings joined by " / ", so it is the
                        // widest default text this glyph shows.
                        var coreAlias = hud.root.Find("Bottom/Core/Key")
                            .GetComponent<ButtonGlyph009>();
                        string primaryAlias = PcBindings.BindingText(Act.Core);
                        coreAlias.Desktop(primaryAlias);
                        yield return Frames(2);
                        Canvas.ForceUpdateCanvases();
                        Check(primaryAlias == "RMB / E" &&
                            coreAlias.Label.text == primaryAlias &&
                            coreAlias.Label.cachedTextGenerator.lineCount == 1 &&
                            coreAlias.Label.cachedTextGenerator.fontSizeUsedForBestFit >= 12,
                            context + " actual full Core primary/alternate text fits one line without shrinking below12");
                        // The HUD is refreshed after the direct Desktop call, so the next size
                        // starts from text the HUD computed itself and not from the alias set
                        // here.
                        hud.Refresh();
                    }

                    // Both rebinds must return true. MoveLeft is moved to LeftArrow before Skill1
                    // takes Key:A, and the chained && stops at the first failure.
                    Check(PcBindings.TrySet(Act.MoveLeft, false, "Key:LeftArrow", out _) &&
                        PcBindings.TrySet(Act.Skill1, false, "Key:A", out _),
                        kind + " accepts an actual A keyboard skill binding");
                    // A is pressed and stays held while the HUD refreshes, so the keyboard owns
                    // input when the Slot1 label is checked. It must read "A" in keyboard style at
                    // 16.
                    InputSystem.QueueStateEvent(keyboard, new KeyboardState(Key.A));
                    InputSystem.Update();
                    Controls.Tick();
                    hud.Refresh();
                    var skillLabel = hud.root.Find("Bottom/Slot1/Key").GetComponent<Text>();
                    GlyphStyleChecks009(skillLabel, "A", false,
                        kind + " custom keyboard A", 16f);
                    InputSystem.QueueStateEvent(keyboard, default(KeyboardState));
                    InputSystem.Update();
                    Controls.Tick();

                    // With bindings emptied again, Attack is placed in the Skill1 HUD slot, and a
                    // shoulder press hands input to the pad. The same label must now read "A" in
                    // controller style, while Attack's label stays "LT" and Confirm's pad label
                    // stays "A".
                    Prefs.pcBindings = new Dictionary<string, object>();
                    hero.tree.AssignHudAction(Act.Skill1, Act.Attack);
                    PadState(pad, new GamepadState().WithButton(GamepadButton.LeftShoulder, true));
                    PadState(pad);
                    hud.Refresh();
                    GlyphStyleChecks009(skillLabel, "A", true,
                        kind + " saved skill assigned to Xbox A", 16f);
                    Check(Controls.Label(Act.Attack) == "LT" &&
                        Controls.PadLabel(Act.Confirm) == "A",
                        kind + " skill swap keeps Basic/Confirm mapping distinct");
                    // The HUD order is reset before the next checks, so the swapped slot does not
                    // carry into the bot check or the mobile pass.
                    hero.tree.ResetHudOrder();

                    // A scripted BotInput with displayPad true, applied by one Controls.Tick, must
                    // by itself produce controller glyphs on desktop. The bot is cleared again
                    // before the mobile sizes.
                    Controls.Bot = new BotInput { displayPad = true };
                    Controls.Tick();
                    hud.Refresh();
                    DesktopGlyphChecks009(true, kind + " scripted display pad");
                    Controls.Bot = null;

                    // Each phone-sized landscape resolution is checked twice. With touchControls 0
                    // the touch HUD must be active without touch movement, and the compact
                    // controller panel must be hidden. With touchControls 2 that compact panel
                    // must appear.
                    foreach (var size in new[] { new Vector2Int(844, 390), new Vector2Int(640, 360) })
                    {
                        Screen.SetResolution(size.x, size.y, false);
                        yield return Frames(8);
                        Controls.SetBrowserMobile(true);
                        Prefs.touchControls = 0;
                        PadState(pad);
                        TouchHud.Instance.RefreshLayout();
                        hud.Refresh();
                        yield return Frames(2);
                        string context = kind + " mobile " + size.x + "x" + size.y;
                        MobileGlyphChecks009(context);
                        Check(TouchHud.Instance.Active &&
                            !TouchHud.Instance.TouchMovementAvailable &&
                            !hud.CompactControllerPanel.gameObject.activeInHierarchy,
                            context + " retains seven circles without duplicate controller rail");
                        yield return Shot("glyph009_" + kind + "_mobile_pad_" +
                            size.x + "x" + size.y);

                        Prefs.touchControls = 2;
                        TouchHud.Instance.RefreshLayout();
                        hud.Refresh();
                        Canvas.ForceUpdateCanvases();
                        Check(hud.CompactControllerPanel.gameObject.activeInHierarchy,
                            context + " explicit touch OFF retains the compact controller fallback");
                        // Only children named "Control" are checked. Each one's parent is named
                        // after an Act value, which Enum.Parse turns into the action; a parent
                        // name that is not an Act throws and ends the coroutine through finally.
                        foreach (var label in hud.CompactControllerPanel
                            .GetComponentsInChildren<Text>())
                        {
                            if (label.name != "Control") continue;
                            var action = (Act)Enum.Parse(typeof(Act),
                                label.transform.parent.name);
                            GlyphStyleChecks009(label, Controls.Label(action), true,
                                context + " fallback " + action, 12.5f);
                            // Hud.RenderedBounds gives the drawn rectangles of the badge
                            // background and the ability icon. The badge's top edge may sit at
                            // most 1 unit above the icon's bottom edge.
                            var icon = (RectTransform)label.transform.parent.Find("Icon");
                            var badge = Hud.RenderedBounds(
                                label.GetComponent<ButtonGlyph009>().Background.rectTransform);
                            var art = Hud.RenderedBounds(icon);
                            Check(badge.yMax <= art.yMin + 1f,
                                context + " fallback badge stays below ability artwork " +
                                action);
                        }
                        yield return Shot("glyph009_" + kind + "_mobile_fallback_" +
                            size.x + "x" + size.y);
                    }
                }
                Log("GLYPH009 actual five-hero uGUI labels: PC keys/Xbox pad at2560x1250+1600x1000, retained mobile/fallback at844x390+640x360; input-mode/customA/saved-control/contrast/cache/nonraycast/footprint assertions; synthetic devices, no physical-device or manual-clear claim");
            }
            finally
            {
                // Restoration reverses the setup: the pad is removed, then the bot, mobile flag,
                // preferences, resolution and enabled state are restored. Rumble is stopped, and a
                // final Tick, layout refresh and HUD refresh make the visible HUD match the
                // restored settings.
                if (pad.added) InputSystem.RemoveDevice(pad);
                Controls.Bot = savedBot;
                Controls.SetBrowserMobile(savedMobile);
                Prefs.touchControls = savedTouch;
                Prefs.pcBindings = savedBindings;
                Prefs.clickToMove = savedScheme;
                Prefs.cinematic = savedCinematic;
                Prefs.pendingStory = savedStory;
                Screen.SetResolution(savedWidth, savedHeight, false);
                enabled = savedEnabled;
                StopRumble();
                Controls.Tick();
                TouchHud.Instance.RefreshLayout();
                hud.Refresh();
            }
        }
        #endregion

        /// <summary>
        /// The argument must match exactly. A different spelling, or the flag with a value joined
        /// by "=", leaves this false.
        /// </summary>
        private bool LightstormTapRequested3467()
        {
            return Array.IndexOf(Environment.GetCommandLineArgs(),
                "--core-lightstorm-tap3467") >= 0;
        }
        /// <summary>
        /// Runs in one call without yielding. origin is the world point where each Core is
        /// prepared, and Point aims relative to it. The local functions below share the captured
        /// devices, the held-key list, the pointer position, the finger map and the start and
        /// release counters, so their order of calls matters.
        /// </summary>
        private void CoreLightstormTapInputChecks3467(Vector2 origin)
        {
            // Every value the scenarios or Reset change is saved here for cleanup. The overclock
            // table is copied into a new dictionary, because Reset clears the live one in place.
            var savedBot = Controls.Bot; var savedBindings = Prefs.pcBindings;
            var savedScheme = Prefs.clickToMove; var savedCapturing = PcBindings.Capturing;
            var savedMotion = Prefs.motionEffects; var savedMobile = Controls.CompactMobile;
            var savedRumble = Prefs.rumble; var savedTouch = Prefs.touchControls;
            int savedGuard = inputGuard;
            var savedMode = mode; var savedAim = autoAim;
            var savedPointer = PointerOverUI;
            bool savedDirty = saveDirty; float savedSaveTimer = saveTimer;
            float savedTouchTime = Controls.Touch.lastTouch;
            var savedLoadout = hero.Snapshot();
            var savedTree = hero.tree; var savedPosition = hero.Position;
            float savedHp = hero.hp; float savedResource = hero.resource;
            float savedCrit = hero.crit;
            var savedOverclock = new Dictionary<string, float>(CoreOverclock());
            var savedCameraPosition = cam.transform.position; float savedCameraSize = cam.orthographicSize;
            // The devices that are current before the run are recorded, so cleanup can make them
            // current again after the owned devices are removed.
            Keyboard oldKeyboard = Keyboard.current; Mouse oldMouse = Mouse.current;
            var oldPad = Gamepad.current;
            var oldScreen = Touchscreen.current;
            // The run later sets IgnoreFocus, so device events are processed whatever the
            // application's focus. The original policy is restored and checked in cleanup.
            var savedBackground = InputSystem.settings.backgroundBehavior;
            Keyboard keyboard = null; Mouse mouse = null; Gamepad pad = null;
            Touchscreen screen = null;
            // fingers maps a touch id to its last queued position. QueueTouch uses it for deltas,
            // and ReleaseInput uses it to cancel each finger.
            var fingers = new Dictionary<int, Vector2>();
            // frame counts StepFrame calls since the last JumpCore. startFrames and releaseFrames
            // hold the frame numbers at which StepFrame saw a Core start or a falling timer.
            int starts = 0; int frame = 0; bool pumped3467 = false;
            var startFrames = new List<int>(); var releaseFrames = new List<int>();
            // The keys held on the owned keyboard and the last pointer position queued to the
            // owned mouse; every state event replaces the whole device state.
            var keys3467 = new List<Key>();
            Vector2 inputPos = Vector2.zero;
            // Advances one 1/60 s frame: first the hero, then live projectiles, then effects. A
            // start is counted when the timer was zero or below before the tick and exceeds
            // Core.Cooldown after it. A frame goes into releaseFrames when the timer was positive
            // and went down during the tick. The pre-tick timer is returned.
            float StepFrame()
            {
                frame++;
                // pumped3467 keeps this to once for the whole fixture, on the tenth StepFrame of
                // the first scenario, not once per scenario.
                if (frame == 10 && !pumped3467)
                {
                    // GameLoop.Now is read through reflection with both public and non-public
                    // static flags, so the lookup finds it whichever way it is declared. If the
                    // property is missing, GetProperty returns null and the call throws.
                    float now = (float)typeof(GameLoop)
                        .GetProperty("Now", System.Reflection.BindingFlags.Public |
                            System.Reflection.BindingFlags.Static |
                            System.Reflection.BindingFlags.NonPublic)
                        .GetValue(null, null);
                    hero.slide(now, new Vector2(1f, 0f));
                    pumped3467 = true;
                }
                float before = hero.attackTimer;
                hero.Tick(0.016666668f); StunFrame();
                if (hero.attackTimer > Core.Cooldown && before <= 0f)
                {
                    starts++; startFrames.Add(frame);
                }
                if (before > 0f && hero.attackTimer < before) releaseFrames.Add(frame);
                // A copy of activeEffects is walked, so an effect that adds or removes entries
                // during its Tick does not break the enumeration.
                foreach (var effect in new List<Effect>(activeEffects))
                    effect.Tick(0.016666668f);
                return before;
            }
            // Counts the 1/60 s frames needed to bring startup to zero or below, and is always at
            // least 1 because of the do-while. Example: 0.11 falls to about 0.01 after six frames
            // and below zero on the seventh, giving 7. A startup of 0 gives 1.
            int ReleaseFrames3467(float startup)
            {
                float remaining = startup;
                int count = 0;
                do { remaining -= 1f / 60f; count++; } while (remaining > 0f);
                return count;
            }
            // Queues a zero-move mouse event that keeps the current button states. Track runs one
            // input update and tick, and then a second update and tick follow, so two updates pass
            // with the pointer unchanged.
            void PrimePhysical()
            {
                Track(QueueMouseDeltaEvent(mouse, Vector2.zero));
                InputSystem.Update(); Controls.Tick();
            }
            // The target is origin plus world, converted to screen pixels. Only the difference
            // from the last queued position is sent, multiplied by the scaleFactor of the canvas
            // above the HUD root. When that difference is zero, nothing is queued and no update
            // runs.
            void Point(Vector2 world)
            {
                var point = (Vector2)cam.WorldToScreenPoint(origin + world);
                var y = hud.root.GetComponentInParent<Canvas>();
                var delta = point - inputPos;
                if (delta == Vector2.zero) return;
                Track(QueueDeltaStateEvent(mouse, new MouseState(), delta * y.scaleFactor));
                InputSystem.Update(); Controls.Tick();
            }
            // Puts the given Core into a fixed start state. JumpCore runs first, then resource
            // 100, crit 0, an empty overclock table and recalculated equipment. Actors are then
            // cleared, health filled, releaseWait, dash, attack timer and every skill cooldown
            // zeroed, and level set to 40.
            void Reset(int core)
            {
                JumpCore(core); hero.resource = 100f;
                hero.crit = 0f; CoreOverclock().Clear();
                Rebuild(() => { });
                CoreClearActors();
                hero.Heal(hero.maxHp); CoreSet("releaseWait", hero, 0f); hero.dashTime = 0;
                hero.attackTimer = 0f;
                for (int i = 0; i < hero.cooldowns.Length; i++)
                    hero.cooldowns[i] = 0f;
                hero.level = 40;
            }
            // A queued event reaches Controls with one input update and tick. The owned device must
            // still be added and enabled, or the update drops the event.
            void Track(InputDevice device)
            {
                // device.added and device.enabled are checked before the update, so a device that
                // was removed or disabled shows up as a failed Check instead of a silent missing
                // press.
                Check(device.added && device.enabled, "owned " + device.name + " receives its state event");
                InputSystem.Update(); Controls.Tick();
            }
            // The whole keyboard state is sent with every key in keys3467, so keys held earlier
            // stay down. Pressing a key that is already held adds no duplicate. The device is
            // returned so the call can be wrapped in Track.
            InputDevice QueueKeyPress(Keyboard device, Key key)
            {
                if (!keys3467.Contains(key)) keys3467.Add(key);
                InputSystem.QueueStateEvent(device, new KeyboardState(keys3467.ToArray()));
                return device;
            }
            // Releasing a key that is not held leaves the list unchanged, because List.Remove only
            // returns false. The remaining keys are sent as still pressed.
            InputDevice QueueKeyRelease(Keyboard device, Key key)
            {
                keys3467.Remove(key);
                InputSystem.QueueStateEvent(device, new KeyboardState(keys3467.ToArray()));
                return device;
            }
            // The state carries both the delta and the absolute position inputPos plus delta.
            // inputPos then advances to that position, so later clicks and moves start from it.
            InputDevice QueueDeltaStateEvent(Mouse device, MouseState state, Vector2 delta)
            {
                state.delta = delta; state.position = inputPos + delta;
                inputPos = state.position;
                InputSystem.QueueStateEvent(device, state);
                return device;
            }
            InputDevice QueueMouseDeltaEvent(Mouse device, Vector2 delta)
            {
                // Buttons that are down stay down.
                var state = new MouseState().WithButton(MouseButton.Left, device.leftButton.isPressed)
                    .WithButton(MouseButton.Right, device.rightButton.isPressed);
                return QueueDeltaStateEvent(device, state, delta);
            }
            // A click is the button's press and release, both applied by the same update.
            InputDevice QueueClickState(Mouse device, int button)
            {
                // The button index is cast to MouseButton, so 1 is the right button. The second
                // state has no buttons pressed, which also releases any other button that was
                // held.
                InputSystem.QueueStateEvent(device,
                    new MouseState { position = inputPos }.WithButton((MouseButton)button, true));
                InputSystem.QueueStateEvent(device, new MouseState { position = inputPos });
                return device;
            }
            // The delta is measured from this id's last queued position and is zero for an id not
            // yet seen. Every event is sent with pressure 1. The phase defaults to Began.
            InputDevice QueueTouch(Touchscreen device, int id, Vector2 position,
                UnityEngine.InputSystem.TouchPhase phase = UnityEngine.InputSystem.TouchPhase.Began)
            {
                Vector2 last;
                var delta = fingers.TryGetValue(id, out last) ? position - last : Vector2.zero;
                InputSystem.QueueStateEvent(device, new UnityEngine.InputSystem.LowLevel.TouchState {
                    touchId = id, phase = phase, position = position, delta = delta, pressure = 1 });
                // Fingers still down are kept so ReleaseInput can cancel each at its last position.
                if (phase == UnityEngine.InputSystem.TouchPhase.Ended ||
                    phase == UnityEngine.InputSystem.TouchPhase.Canceled) fingers.Remove(id);
                else fingers[id] = position;
                return device;
            }
            // Sends neutral state to every owned device and runs one input update. The touchscreen
            // gets cancels, the keyboard gets no keys, and the mouse has no buttons at its last
            // position. The pad gets a neutral state only while it is still added, so this also
            // works during cleanup after the pad is gone.
            void ReleaseInput()
            {
                // A copy is walked, because QueueTouch removes cancelled fingers.
                foreach (var finger in new Dictionary<int, Vector2>(fingers))
                    QueueTouch(screen, finger.Key, finger.Value, UnityEngine.InputSystem.TouchPhase.Canceled);
                keys3467.Clear();
                InputSystem.QueueStateEvent(keyboard, new KeyboardState());
                InputSystem.QueueStateEvent(mouse, new MouseState { position = inputPos });
                if (pad.added) InputSystem.QueueStateEvent(pad, new GamepadState());
                InputSystem.Update();
                // The last touch is backdated so the mouse is read again at once.
                Controls.Touch.lastTouch = Time.unscaledTime - 10f;
                Controls.Tick();
            }
            // Remaining seconds of a Core press buffered while the shared timer runs.
            float BufferRemaining() { return CoreGet<float>("coreBuffer3459", hero); }
            // Pending is Hero's private struct; slot -2 marks a Core waiting for its release frame.
            bool CorePending()
            {
                // pending is read through reflection as a boxed copy of the struct, and its active
                // and slot fields are only read. If a field name does not exist, GetField returns
                // null and the call throws.
                object action = CoreHeroField("pending").GetValue(hero);
                return (bool)action.GetType().GetField("active").GetValue(action) &&
                    (int)action.GetType().GetField("slot").GetValue(action) == -2;
            }
            // Each scenario starts from neutral owned input, the Core prepared at origin, the
            // counters empty and production play taking device input.
            void JumpCore(int core)
            {
                // ReleaseInput runs before CorePrepare, so no key, button or finger from the
                // previous scenario is held while the Core is set up. The final Controls.Tick
                // reads the neutral devices under the reset preferences.
                ReleaseInput();
                CorePrepare(origin, core, 0);
                starts = 0; frame = 0; startFrames.Clear(); releaseFrames.Clear();
                Controls.Bot = null; mode = GameMode.Play; inputGuard = 0;
                PointerOverUI = false; autoAim = null; saveDirty = false;
                Prefs.clickToMove = false; Prefs.touchControls = 2;
                Prefs.pcBindings = new Dictionary<string, object>();
                Controls.SetBrowserMobile(false);
                menus.Clear(); SnapCamera(); Controls.Tick();
            }
            // Equipment, tree and overclock values are recalculated after the change.
            void Rebuild(Action change) { change(); hero.RecalculateEquipment(); }
            // Live shots advance by the same 1/60 s as the hero.
            void StunFrame()
            {
                // The projectile list is copied before walking it. The Unity null check skips
                // shots that have been destroyed, and inactive shots are not ticked.
                foreach (var shot in new List<Projectile>(projectiles))
                    if (shot && shot.active) shot.Tick(0.016666668f);
            }
            // Each pumped frame runs one input update and Controls tick before the hero frame.
            void Pump(int frames)
            {
                // One input update and one Controls.Tick come before each StepFrame, so a held key
                // or button is read anew on every pumped frame.
                for (int i = 0; i < frames; i++) { InputSystem.Update(); Controls.Tick(); StepFrame(); }
            }
            // A first tap starts the Core and its shared timer. A second tap lands lead seconds
            // before that timer runs out: inside Hero's 0.2 s buffer window it starts the Core on
            // the expiry frame; outside it the buffer lapses first and nothing starts.
            void Run(string label, Action press, Action release, float lead = .1f, bool inside = true)
            {
                // Each tap takes two frames: press then a frame, release then a frame. expiry is
                // the frame on which FrameCount predicts the timer will run out. Example: at frame
                // 20 with FrameCount giving 6, expiry is 26. The second tap ends at frame 22, and
                // Pump runs 26 − 22 + 4 = 8 more frames, so frame 30 is reached and a late start
                // would still be counted.
                press(); StepFrame(); release(); StepFrame();
                Check(starts == 1, label + " first tap starts the Core once (starts=" + starts + ")");
                while (hero.attackTimer > lead) StepFrame();
                int expiry = frame + FrameCount(hero.attackTimer);
                press(); StepFrame(); release(); StepFrame();
                Pump(expiry - frame + 4);
                if (inside)
                    Check(starts == 2 && startFrames[1] == expiry,
                        label + " buffered tap starts on the shared-timer expiry (starts=" + starts + ")");
                else
                    Check(starts == 1, label + " tap outside the window lapses without a start (starts=" + starts + ")");
                // Both branches also require the buffer to be empty, whether the buffered press
                // was used or lapsed.
                Check(BufferRemaining() == 0f, label + " leaves no buffered press");
            }
            try
            {
                // All four owned devices are added before any is used. Cleanup removes each one
                // only if its variable was set and the device is still added.
                keyboard = InputSystem.AddDevice<Keyboard>();
                mouse = InputSystem.AddDevice<Mouse>();
                pad = InputSystem.AddDevice<Gamepad>();
                screen = InputSystem.AddDevice<Touchscreen>();
                Log("LIGHTSTORM_TAP3467_BEGIN actual keyboard/mouse/gamepad/touch state events; synchronous production Hero.Tick");
                InputSystem.settings.backgroundBehavior =
                    InputSettings.BackgroundBehavior.IgnoreFocus;
                // Each device is enabled explicitly, and the Check confirms this before any state
                // event depends on it.
                InputSystem.EnableDevice(keyboard);
                InputSystem.EnableDevice(mouse);
                InputSystem.EnableDevice(pad);
                InputSystem.EnableDevice(screen);
                Check(keyboard.enabled && mouse.enabled && pad.enabled &&
                    screen.enabled, "owned synthetic devices enabled before state-event assertions");
                // Rumble and binding capture are switched off for the run, and both are restored
                // in the preferences cleanup step.
                Prefs.rumble = false;
                PcBindings.Capturing = false;
                Check(hero.kind == "angela", "fixture runs on Lightstorm");
                Vector2 point = (Vector2)cam.WorldToScreenPoint(
                    origin + Vector2.right * 400f);

                // Cores 0, 1 and 2 are each tapped with E, with the second tap 0.1 s before
                // expiry.
                for (int cycle = 0; cycle < 3; cycle++)
                {
                    Reset(cycle);
                    Run("Core" + cycle + " default E inside",
                        () => { Track(QueueKeyPress(keyboard, Key.E)); PrimePhysical(); },
                        () => Track(QueueKeyRelease(keyboard, Key.E)), 0.1f);
                }
                // For the right mouse button, the press step aims the pointer at origin plus (400,
                // 0), and the release step sends the whole click. On the second tap Point finds
                // the pointer already there and queues nothing, so only PrimePhysical runs.
                Reset(1);
                Run("default RMB inside", () => { Point(new Vector2(400f, 0f)); PrimePhysical(); },
                    () => Track(QueueClickState(mouse, 1)));
                Reset(1);
                Run("default X inside", () => { Track(QueueKeyPress(keyboard, Key.X)); PrimePhysical(); },
                    () => Track(QueueKeyRelease(keyboard, Key.X)));
                Reset(1);
                // touchControls is set to 1 after Reset and stays in force for both taps, because
                // Run does not reset preferences. Touch id 71 presses at the centre of the touch
                // HUD's Core button rectangle.
                Prefs.touchControls = 1;
                Vector2 corePoint = TouchHud.Instance.Buttons[Act.Core].rect.center;
                Run("touch Core inside", () => { Track(QueueTouch(screen, 71, corePoint)); PrimePhysical(); },
                    () => Track(QueueTouch(screen, 71, corePoint,
                        UnityEngine.InputSystem.TouchPhase.Ended)));
                Reset(2);
                // Core 2 is tapped with a lead of 0.25 and inside set to false, so only the first
                // start may be counted.
                Run("Core2 default E outside",
                    () => { Track(QueueKeyPress(keyboard, Key.E)); PrimePhysical(); },
                    () => Track(QueueKeyRelease(keyboard, Key.E)), 0.25f, false);

                // Held E keeps the Core cadence and its Lightstorm windup.
                Reset(1);
                // E is held down from a single press. firstStart is the timer one frame after the
                // first start, and windup is the releaseWait read at that moment. With E still
                // held, Pump runs three timer lengths plus two frames, and the key is released
                // only after that.
                Track(QueueKeyPress(keyboard, Key.E)); StepFrame();
                float firstStart = hero.attackTimer;
                float windup = CoreGet<float>("releaseWait", hero);
                Pump(FrameCount(firstStart) * 3 + 2);
                Track(QueueKeyRelease(keyboard, Key.E)); Pump(2);
                Check(starts == 4, "held E starts on each of four expiries (starts=" + starts + ")");
                // Each gap between starts must equal FrameCount(firstStart). Each release must
                // follow its start by ReleaseFrames3467(windup) frames. Pairs are compared only
                // while both lists have an entry.
                for (int i = 1; i < startFrames.Count; i++)
                    Check(startFrames[i] - startFrames[i - 1] == FrameCount(firstStart),
                        "held E interval " + i + " is exactly the shared-timer frames");
                for (int i = 0; i < startFrames.Count && i < releaseFrames.Count; i++)
                    Check(releaseFrames[i] - startFrames[i] == ReleaseFrames3467(windup),
                        "held E release " + i + " keeps the authored windup frames");
                Check(BufferRemaining() == 0f, "held input never leaves a buffered press");

                // Pause and Resume clear a buffered press; no stale Core starts afterward.
                Reset(1); Track(QueueKeyPress(keyboard, Key.E)); StepFrame(); Track(QueueKeyRelease(keyboard, Key.E));
                // The loop stops once the elapsed frames reach 0.1 s before the first Core's timer
                // runs out. The second E tap then falls inside the buffer window, and the check
                // confirms it is buffered.
                float keepStart = hero.attackTimer;
                while (frame * 0.016666668f < keepStart - 0.1f) StepFrame();
                Track(QueueKeyPress(keyboard, Key.E)); StepFrame(); Track(QueueKeyRelease(keyboard, Key.E));
                Check(BufferRemaining() > 0f, "menu fixture holds a buffered press");
                ShowPause();
                Check(mode == GameMode.Pause, "production pause opens");
                Resume();
                Check(BufferRemaining() == 0f,
                    "production Resume (EnterPlay -> ClearQueue) clears the buffered press");
                // inputGuard is put back to 0 after Resume, as JumpCore does, so the pumped frames
                // are not held back by it. Any start after this point would come from the cleared
                // buffer.
                inputGuard = 0;
                Pump(FrameCount(keepStart) + 4);
                Check(starts == 1, "no stale Core starts after resume (starts=" + starts + ")");

                // Defeat/revive clears a nonempty buffer. A held Core no
                // longer starts after revival.
                Reset(1); Track(QueueKeyPress(keyboard, Key.E)); StepFrame(); Track(QueueKeyRelease(keyboard, Key.E));
                float reviveStart = hero.attackTimer;
                while (frame * 0.016666668f < reviveStart - 0.1f) StepFrame();
                Track(QueueKeyPress(keyboard, Key.E)); StepFrame(); Track(QueueKeyRelease(keyboard, Key.E));
                Check(BufferRemaining() > 0f, "revive fixture holds a buffered press");
                // The hero is marked dead for three pumped frames, which must add no start. It is
                // then revived at its current position and its queue is cleared before the buffer
                // is checked.
                hero.dead = true; Pump(3);
                Check(starts == 1, "a defeated hero starts no buffered Core");
                hero.Revive(hero.Position, 0f);
                hero.ClearQueue();
                Check(BufferRemaining() == 0f, "revive with ClearQueue clears the buffered press");
                Pump(FrameCount(reviveStart) + 4);
                Check(starts == 1, "no stale Core starts after revive (starts=" + starts + ")");

                // A press the resource cannot pay is never buffered.
                Reset(1); Track(QueueKeyPress(keyboard, Key.E)); StepFrame(); Track(QueueKeyRelease(keyboard, Key.E));
                float unaffordableStart = hero.attackTimer;
                // The first Core's release frames run before the resource is lowered, so its own
                // release is not affected. The resource is then set to one below the Core 1 cost
                // before the second tap.
                Pump(ReleaseFrames3467(CoreGet<float>("releaseWait", hero)) + 1);
                while (frame * 0.016666668f < unaffordableStart - 0.1f) StepFrame();
                hero.resource = hero.CoreConfigured(1).cost - 1f;
                Track(QueueKeyPress(keyboard, Key.E)); StepFrame(); Track(QueueKeyRelease(keyboard, Key.E));
                Check(BufferRemaining() == 0f, "a press the resource cannot pay is never buffered");
                Pump(FrameCount(unaffordableStart) + 4);
                Check(starts == 1, "an unaffordable press never starts later (starts=" + starts + ")");

                // Exactly one Skill1 start is buffered before the same update.
                // Deterministic priority releases/starts the skill first; the
                // nonempty Core then waits its shared frames and starts once.
                Reset(1); Track(QueueKeyPress(keyboard, Key.E)); StepFrame(); Track(QueueKeyRelease(keyboard, Key.E));
                float corePriorityStart = hero.attackTimer;
                while (frame * 0.016666668f < corePriorityStart - 0.1f) StepFrame();
                Track(QueueKeyPress(keyboard, Key.E)); StepFrame(); Track(QueueKeyRelease(keyboard, Key.E));
                Track(QueueKeyPress(keyboard, Key.Digit1)); StepFrame(); Track(QueueKeyRelease(keyboard, Key.Digit1));
                // skillFrame is the current frame if Skill1's cooldown has begun, and -1
                // otherwise, which fails the check. The later check requires the second Core start
                // to come after that frame.
                int skillFrame = hero.cooldowns[0] > 0f ? frame : -1;
                Check(skillFrame > 0, "the queued Skill1 starts before the buffered Core");
                Pump(FrameCount(corePriorityStart) + 30);
                Check(starts == 2 && startFrames.Count == 2 && startFrames[1] > skillFrame,
                    "the buffered Core yields to the skill, then starts exactly once (starts="
                    + starts + ")");
                Check(BufferRemaining() == 0f, "skill-priority case leaves no buffered press");

                // Resource is revalidated at release. A shortage fizzles
                // without spending, and the normal 0.45 s denial gate holds.
                Reset(1);
                // The Core is tapped at full resource and must be pending. The resource is then
                // dropped to one below cost, and the spark and shot counts are recorded before the
                // release frames are pumped.
                float fizzleCost = hero.CoreConfigured(1).cost;
                Track(QueueKeyPress(keyboard, Key.E)); StepFrame(); Track(QueueKeyRelease(keyboard, Key.E));
                Check(CorePending(), "fizzle fixture Core is pending");
                hero.resource = fizzleCost - 1f;
                int sparkFizzle = sparks.Count;
                int shotFizzle = CoreActiveShots();
                Pump(ReleaseFrames3467(CoreGet<float>("releaseWait", hero)) + 1);
                Check(releaseFrames.Count == 1, "fizzle fixture reaches its release frame");
                Check(hero.deniedSlot == -2 && hero.deniedTime > 0 &&
                    hero.deniedText == "Not enough Arcane power",
                    "failed release shows the existing Core denial (slot " + hero.deniedSlot + ", text '" + hero.deniedText + "')");
                // The resource must stay below cost but above cost − 1.0001, which allows
                // regeneration of up to about one unit and rules out any spending.
                Check(hero.resource < fizzleCost &&
                    hero.resource > fizzleCost - 1.0001f,
                    "failed release spends nothing (regeneration only)");
                Check(CoreActiveShots() == shotFizzle,
                    "failed release launches no projectile");
                Check(sparks.Count == sparkFizzle,
                    "failed release adds no release cue");
                // The resource is restored so the next tap is accepted, and the loop waits until
                // the timer is zero. The resource is dropped again before release. The check
                // passes only if deniedTime has fallen from its first value and was not set again.
                float firstDenial = hero.deniedTime;
                hero.resource = 100f;
                while (hero.attackTimer > 0f) StepFrame();
                Track(QueueKeyPress(keyboard, Key.E)); StepFrame(); Track(QueueKeyRelease(keyboard, Key.E));
                hero.resource = fizzleCost - 1f;
                Pump(ReleaseFrames3467(CoreGet<float>("releaseWait", hero)) + 1);
                Check(hero.deniedTime > 0f && hero.deniedTime < firstDenial,
                    "the existing 0.45 s denial gate does not restart within its window");

                // Cue coupling follows the released choreography and honors
                // the existing motion setting.
                Reset(1);
                // Here Pump runs exactly ReleaseFrames3467 frames with no extra frame. A release
                // must be recorded and at least one spark added.
                Track(QueueKeyPress(keyboard, Key.E)); StepFrame(); Track(QueueKeyRelease(keyboard, Key.E));
                int sparkSuccess = sparks.Count;
                Pump(ReleaseFrames3467(CoreGet<float>("releaseWait", hero)));
                Check(releaseFrames.Count == 1 && sparks.Count > sparkSuccess,
                    "successful release adds the Lightstorm release cue");
                // With motion effects off, the same tap must release without adding a spark.
                // Motion effects are switched back on at once, and cleanup restores the saved
                // value as well.
                Reset(1); Prefs.motionEffects = false;
                Track(QueueKeyPress(keyboard, Key.E)); StepFrame(); Track(QueueKeyRelease(keyboard, Key.E));
                int sparkWithoutMotion = sparks.Count;
                Pump(ReleaseFrames3467(CoreGet<float>("releaseWait", hero)));
                Check(releaseFrames.Count == 1 && sparks.Count == sparkWithoutMotion,
                    "motion effects off: the Core release adds no 3458 cue");
                Prefs.motionEffects = true;
                Log("LIGHTSTORM_TAP3467_COMPLETE E/RMB/X/touch inside-window taps on all three Cores, outside-window expiry, held cadence/windup, pause/revive/resource clearing, skill priority, failed-release denial and cue coupling");
            }
            finally
            {
                // Step3480 runs each cleanup action inside its own try, so a failure in one step
                // does not skip the later ones. Every error is kept and reported after all steps
                // have run.
                var cleanupErrors3480 = new List<string>();
                void Step3480(string name, Action action)
                {
                    try { action(); }
                    catch (Exception e)
                    {
                        cleanupErrors3480.Add(name + ": " +
                            e.GetType().Name + ": " + e.Message);
                    }
                }
                // Input is made neutral while the owned devices still exist, and only then are the
                // devices removed.
                Step3480("neutral owned input", ReleaseInput);
                Step3480("clear actors", CoreClearActors);
                Step3480("remove owned touchscreen", () => {
                    if (screen != null && screen.added) InputSystem.RemoveDevice(screen);
                });
                Step3480("remove owned gamepad", () => {
                    if (pad != null && pad.added) InputSystem.RemoveDevice(pad);
                });
                Step3480("remove owned mouse", () => {
                    if (mouse != null && mouse.added) InputSystem.RemoveDevice(mouse);
                });
                Step3480("remove owned keyboard", () => {
                    if (keyboard != null && keyboard.added) InputSystem.RemoveDevice(keyboard);
                });
                // A saved device is made current again only while it is still added. For the
                // gamepad and touchscreen it is also skipped when it is the owned device that was
                // just removed.
                Step3480("current keyboard", () => { if (oldKeyboard != null && oldKeyboard.added) oldKeyboard.MakeCurrent(); });
                Step3480("current mouse", () => { if (oldMouse != null && oldMouse.added) oldMouse.MakeCurrent(); });
                Step3480("current gamepad", () => {
                    if (oldPad != null && oldPad.added && oldPad != pad)
                        oldPad.MakeCurrent();
                });
                Step3480("current touchscreen", () => {
                    if (oldScreen != null && oldScreen.added && oldScreen != screen)
                        oldScreen.MakeCurrent();
                });
                Step3480("reset action", CoreResetAction);
                Step3480("skill tree", () => hero.tree.ResetHudOrder());
                // The loadout is restored before the overclock values and the equipment rebuild,
                // and both come before the hero state. The health clamp reads maxHp only after
                // both are back.
                Step3480("loadout", () => hero.Restore(savedLoadout));
                Step3480("overclock", () => {
                    hero.crit = savedCrit;
                    var restoredOverclock = CoreOverclock();
                    restoredOverclock.Clear();
                    foreach (var valuePair in savedOverclock)
                        restoredOverclock[valuePair.Key] = valuePair.Value;
                    Rebuild(() => { });
                });
                Step3480("hero state", () => {
                    // Revive uses the saved position, and the saved skill tree object is put back
                    // after the revive.
                    hero.Revive(savedPosition, 0f); hero.tree = savedTree;
                    // maxHp is read after the loadout and overclock are restored, so savedHp is
                    // clamped to the restored maximum.
                    hero.hp = Mathf.Min(savedHp, hero.maxHp); hero.resource = savedResource;
                    hero.crit = savedCrit; CoreClearActors();
                });
                Step3480("preferences", () => {
                    Prefs.pcBindings = savedBindings; Prefs.clickToMove = savedScheme;
                    PcBindings.Capturing = savedCapturing; Prefs.motionEffects = savedMotion;
                    Prefs.rumble = savedRumble; Prefs.touchControls = savedTouch;
                });
                Step3480("controls", () => { Controls.Bot = savedBot; Controls.SetBrowserMobile(savedMobile); });
                Step3480("game state", () => {
                    inputGuard = savedGuard; mode = savedMode; autoAim = savedAim;
                    PointerOverUI = savedPointer;
                    saveDirty = savedDirty; saveTimer = savedSaveTimer;
                });
                Step3480("camera", () => { cam.transform.position = savedCameraPosition; cam.orthographicSize = savedCameraSize; });
                Step3480("menus and controls tick", () => { menus.Clear(); menus.Refresh(); Controls.Tick(); });
                Step3480("focus policy", () => { InputSystem.settings.backgroundBehavior = savedBackground; });
                // The focus policy is checked outside Step3480, so a restore that ran without an
                // exception but left a different value still fails.
                Check(InputSystem.settings.backgroundBehavior == savedBackground,
                    "fixture restores original input focus policy");
                // Each collected error is logged and also recorded as a failed Check, so a broken
                // cleanup counts as a failure of the run.
                foreach (string cleanupError in cleanupErrors3480)
                {
                    Log("LIGHTSTORM_TAP3480_CLEANUP_FAILURE " + cleanupError);
                    Check(false, "cleanup step failed: " + cleanupError);
                }
                // The focus policy actually in force after cleanup is logged.
                Log("LIGHTSTORM_TAP3467_FOCUS_RESTORED " + InputSystem.settings.backgroundBehavior);
            }
        }

        // Hero keeps these members non-public; they are reached through reflection.
        private static System.Reflection.FieldInfo CoreHeroField(string name) { return typeof(Hero).GetField(name, System.Reflection.BindingFlags.Instance | System.Reflection.BindingFlags.NonPublic); }
        /// <summary>
        /// Returns null when no non-public instance method of that name exists on Hero, and a later
        /// Invoke on it then throws.
        /// </summary>
        private static System.Reflection.MethodInfo CoreHeroMethod(string name) { return typeof(Hero).GetMethod(name, System.Reflection.BindingFlags.Instance | System.Reflection.BindingFlags.NonPublic); }
        /// <summary>
        /// The field is set on the given hero through reflection. The value is boxed and must be
        /// assignable to the field's type.
        /// </summary>
        private static void CoreSet(string name, Hero player, object value) { CoreHeroField(name).SetValue(player, value); }
        /// <summary>
        /// The cast unboxes the field's value, so T must be exactly the field's type: a float field
        /// read as double throws.
        /// </summary>
        private static T CoreGet<T>(string name, Hero player) { return (T)CoreHeroField(name).GetValue(player); }
        /// <summary>
        /// The arguments are passed as one array to the non-public method, which runs on the given
        /// hero.
        /// </summary>
        private static void CoreInvoke(string name, Hero player, params object[] args) { CoreHeroMethod(name).Invoke(player, args); }
        /// <summary>
        /// Passes when the absolute difference is at most tolerance, with the bound included and a
        /// default of 0.015. For example, 1.01 against 1.0 passes, while 1.02 does not. The label
        /// includes both values.
        /// </summary>
        private void CoreNear(float actual, float expected, string label, float tolerance = 0.015f)
        {
            Check(Mathf.Abs(actual - expected) <= tolerance, label + " actual=" +
                actual + " expected=" + expected);
        }
    }
}
