/*
 * Test-fixture helpers that drive the Core whirlwind channel through synthetic keyboard, mouse,
 * touch and gamepad input in the Unity Input System, then assert how the hero's channel, resource
 * and target hit points respond. Every input helper queues device state and then runs TickInput,
 * which updates the Input System before Controls.Tick so that Controls reads the freshly processed
 * state. PrepareWhirlwind resets input and game flags and returns a target. CheckHeld and
 * CheckReleased then walk one press-hold-release cycle, using RegenFrom to predict the resource
 * exactly. The WhirlwindInputFixture passed by ref carries the devices and the set of live fingers
 * between calls.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Runtime.InteropServices;
using System.Globalization;
using UnityEngine;
using UnityEngine.InputSystem;
using UnityEngine.SceneManagement;
using UnityEngine.EventSystems;
using UnityEngine.UI;

namespace SeltaVik {
public partial class Game : MonoBehaviour {
    public string chosen = "seltavik";
    public readonly List<Foe> foes = new List<Foe>();
    public readonly List<Pickup> pickups = new List<Pickup>();
    readonly List<Projectile> projectiles = new List<Projectile>();
    readonly List<DamageZone> zones = new List<DamageZone>();
    readonly List<Spark> sparks = new List<Spark>();
    readonly List<Afterimage> echoes = new List<Afterimage>();
    readonly List<Foe> enemyCache = new List<Foe>();
    readonly Dictionary<Vector2Int, List<Foe>> enemyCells = new Dictionary<Vector2Int, List<Foe>>();
    int enemyFrame = -1;
    List<object> beats = new List<object>();
    string role = "";
    public string objective = "";
    public string DeathExperienceNotice { get; private set; } = "";
    public string HavenSite { get; private set; } = "arlington";
    public Vector2 lastPadAim = Vector2.right;
    public string pendingNotice = "";
    readonly List<FinaleHazard> hazards = new List<FinaleHazard>();
    readonly Dictionary<string, VfxSeen1496> vfxEver1496 = new Dictionary<string, VfxSeen1496>();
    readonly Dictionary<string, List<string>> vfxFamilyRoutes1496 = new Dictionary<string, List<string>>();
    readonly Dictionary<string, List<string>> vfxPending1496 = new Dictionary<string, List<string>>();
    readonly HashSet<string> vfxAmbient1496 = new HashSet<string>();
    public string cinematicPending = "";
    int finaleCameraTier834 = -1;
    readonly List<object> darius009Animation = new List<object>();
    readonly List<object> darius009Damage = new List<object>();
    readonly List<object> darius009Receipts = new List<object>();
    readonly FrameTiming[] diagTimings = new FrameTiming[1];
    readonly List<object> diagPhases = new List<object>();
    readonly List<object> diagCommands = new List<object>();
    readonly List<object> diagResolvedSets = new List<object>();
    int diagDariusBoundaryRate = 30;
    int diagReleaseEngineFrame = -1;
    readonly List<object> owner019Events = new List<object>();
    readonly List<object> owner019Receipts = new List<object>();
    readonly Dictionary<Projectile, int> owner019Launches = new Dictionary<Projectile, int>();
    int staff017ExpectedOriginCalls = 2;
    readonly List<object> staff012Events = new List<object>();
    readonly Dictionary<Projectile, int> staff012Shots = new Dictionary<Projectile, int>();
    readonly Dictionary<Projectile, int> staff012Origins = new Dictionary<Projectile, int>();
    readonly List<Foe> staff012Targets = new List<Foe>();
    readonly Stack<int> staff012Arcs = new Stack<int>();
    readonly List<object> staff012Receipts = new List<object>();
    readonly List<Foe> coreTargets = new List<Foe>();
    readonly List<object> enemyMotionRows015 = new List<object>();
    readonly List<object> enemyMotionBanks015 = new List<object>();
    readonly List<string> enemyMotionWorldKinds015 = new List<string>();
    readonly List<string> enemyHeldOriginalBanks015 = new List<string>();
    int rumblePriority = -1;
    readonly List<Foe> nearby = new List<Foe>();
    readonly HashSet<int> nodesDone = new HashSet<int>();
    string sideActive = "";
    readonly HashSet<int> conCells3034 = new HashSet<int>();
    int resumeBeat2976 = -1;
    readonly HashSet<int> nodeGuardsPending2976 = new HashSet<int>();
    readonly HashSet<World> collisionWorldsReported030 = new HashSet<World>();
    readonly List<object> ngCases001 = new List<object>();
    readonly List<object> ngFixturePaths001 = new List<object>();
    readonly List<object> ngPresentation001 = new List<object>();
    readonly List<object> ngCollectorCleanupErrors018 = new List<object>();
    List<Vector2> ngPath002 = new List<Vector2>();
    readonly List<object> ngEarnedLoadRows017 = new List<object>();
    readonly List<object> ngEchoImages003 = new List<object>();
    readonly List<object> ngEchoTransactions003 = new List<object>();
    readonly List<object> ngEchoCoreJournal007 = new List<object>();
    readonly List<(Foe, string, float, int, float)> ngEchoPendingHp007 = new List<(Foe, string, float, int, float)>();
    readonly List<object> ngEchoRosterImages010 = new List<object>();
    readonly List<object> ngEchoRosterTransactions010 = new List<object>();
    readonly List<object> ngEchoRosterEvents010 = new List<object>();
    readonly List<object> ngEchoRosterSinceEof010 = new List<object>();
    string ngWalkingReason016 = "inactive";
    readonly Dictionary<string, int> refactorAssertionCounts001 = new Dictionary<string, int>();
    int replayBossTier = -1;
    readonly HashSet<string> replayBossWaves = new HashSet<string>();
    readonly Dictionary<Texture2D, Color32[]> itemArtPixels = new Dictionary<Texture2D, Color32[]>();
    readonly HashSet<string> checkedMenuScrollbars003 = new HashSet<string>();
    readonly List<Dictionary<string, object>> premiumMetrics001 = new List<Dictionary<string, object>>();
    int premiumTouchId001 = 9700;
    string storyCaptureInput016 = "";
    readonly Dictionary<string, object> touchGeometry = new Dictionary<string, object>();
    string walkScenario = "";
    readonly List<Vector2> glidePrev3311R2 = new List<Vector2>();
    readonly List<float> glideRatios3311R2 = new List<float>();
    readonly SortedDictionary<string, int> glideStates3311R2 = new SortedDictionary<string, int>();
    string glidePrevKey3311R2 = "";
    int glidePrevRenderFrame3311R2 = -10;
    int contractRank = 1;
    readonly Dictionary<string, ComicProp> comicShutters = new Dictionary<string, ComicProp>();
    string comicWaiting = "";
    string labelScene1634 = "";
    string labelText1634 = "";
    string bossDefeatPending1634 = "";
    string bossDefeatHero1634 = "";
    readonly List<Pickup> loreTerminals = new List<Pickup>();
    public readonly HashSet<string> storyTrace = new HashSet<string>();

    /// <summary>
    /// Folds one [x, y] sample into running min/max extents for a segment, stored as key_min_x,
    /// key_max_x, key_min_y and key_max_y. Input that is not a two-element list is ignored
    /// silently, and a non-finite coordinate fails a check without touching the bounds. For
    /// example, key "heel" with (3, 5) and then (1, 7) leaves heel_min_x=1, heel_max_x=3,
    /// heel_min_y=5, heel_max_y=7.
    /// </summary>
    void RecordSoleBounds(int segmentIndex, string key, object raw, ref DariusReversalCapture value) {
        var point = raw as List<object>;
        if (point == null || point.Count != 2) return;
        double x = Convert.ToDouble(point[0]);
        double y = Convert.ToDouble(point[1]);
        if (double.IsNaN(x) || double.IsInfinity(x) || double.IsNaN(y) || double.IsInfinity(y)) {
            Check(false, "Darius reversal source sole bounds finite");
            return;
        }
        // The per-segment dictionary is created on first use, so value.soleBounds must already
        // have an entry slot at segmentIndex.
        if (value.soleBounds[segmentIndex] == null)
            value.soleBounds[segmentIndex] = new Dictionary<string, object>();
        Dictionary<string, object> bounds = value.soleBounds[segmentIndex];
        var extents = new[] {
            new KeyValuePair<string, double>(key + "_min_x", x),
            new KeyValuePair<string, double>(key + "_max_x", x),
            new KeyValuePair<string, double>(key + "_min_y", y),
            new KeyValuePair<string, double>(key + "_max_y", y)};
        foreach (var extent in extents) {
            object previous;
            // A key not seen before takes the sample as it is. Otherwise Min or Max is chosen by
            // whether the composed key contains "_min_".
            bounds[extent.Key] = !bounds.TryGetValue(extent.Key, out previous) ? extent.Value
                : extent.Key.Contains("_min_") ? Math.Min(Convert.ToDouble(previous), extent.Value)
                : Math.Max(Convert.ToDouble(previous), extent.Value);
        }
    }
    void CheckWhirlwind(bool condition, string label, ref WhirlwindInputFixture value) {
        Check(condition, "WHIRLWIND_INPUT " + label);
    }
    /// <summary>
    /// Presses whatever the player's saved PC binding is for the control that Core is assigned to,
    /// by adding it to the fixture's key list or setting a mouse button. "Key:Q" becomes Key.Q. A
    /// "Key:" suffix that is not a Key name falls through to the mouse tests and ends in the
    /// exception.
    /// </summary>
    void PressSavedBinding(Act action, ref bo value) {
        string saved = PcBindings.Get(hero.tree.ControlFor(action));
        Key key;
        if (saved.StartsWith("Key:") &&
            Enum.TryParse(saved.Substring(4), out key))
            value.keys.Add(key);
        else if (saved == "Mouse:Left")
            value.mouse = value.mouse.WithButton(UnityEngine.InputSystem.LowLevel.MouseButton.Left,
                true);
        else if (saved == "Mouse:Right")
            value.mouse = value.mouse.WithButton(UnityEngine.InputSystem.LowLevel.MouseButton.Right,
                true);
        else throw new InvalidOperationException(
            "Unsupported actual saved fixture binding: " + saved);
    }
    /// <summary>
    /// Must run after any queued state event, because Controls.Tick only sees events that
    /// InputSystem.Update has already processed.
    /// </summary>
    internal static void SettleInput() {
        InputSystem.Update();
        Controls.Tick();
    }
    /// <summary>
    /// Counts the 1/60 s steps needed to use up duration, clamping the last partial step to zero.
    /// For example, 0.02 s gives 2 frames: one step leaves about 0.0033 and the second clamps to
    /// zero. Zero or negative durations give 0.
    /// </summary>
    internal static int FrameCount(float duration) {
        float remaining = duration;
        int frames = 0;
        while (remaining > 0f) {
            remaining = Mathf.Max(0f, remaining - 1f / 60f);
            frames++;
        }
        return frames;
    }
    /// <summary>
    /// Returns the first Text under any visible "Core" button whose text matches value exactly, or
    /// null if there is none.
    /// </summary>
    internal static Text CoreText(string value) {
        foreach (RectTransform button in TouchHud.Instance.VisibleControlRects) {
            if (button.name != "Core") continue;
            Text[] labels = button.GetComponentsInChildren<Text>();
            foreach (Text label in labels)
                if (label.text == value) return label;
        }
        return null;
    }
    internal static void TickInput() {
        InputSystem.Update();
        Controls.Tick();
    }
    /// <summary>
    /// Queues a whole keyboard state, so only the listed keys end up down and any others are
    /// released. An empty array releases everything and skips the diagnostic log.
    /// </summary>
    void QueueKeys(UnityEngine.InputSystem.Key[] keys, ref WhirlwindInputFixture value) {
        InputSystem.QueueStateEvent(value.keyboard,
            new UnityEngine.InputSystem.LowLevel.KeyboardState(keys));
        TickInput();
        if (keys.Length > 0)
            Log("WHIRLWIND_INPUT_KEY_CONTEXT key=" + keys[0] + " focused=" +
                UnityEngine.Application.isFocused + " enabled=" + value.keyboard.enabled +
                " actualPressed=" + value.keyboard[keys[0]].isPressed + " current=" +
                (Keyboard.current == value.keyboard) + " blocked=" +
                Controls.MobileLandscapeBlocked + " background=" +
                InputSystem.settings.backgroundBehavior);
    }
    /// <summary>
    /// Like QueueKeys, the state replaces the previous one: buttons left out of the array are
    /// released, and the pointer moves to point.
    /// </summary>
    void QueueMouse(Vector2 point, UnityEngine.InputSystem.LowLevel.MouseButton[] buttons,
            ref WhirlwindInputFixture value) {
        var state = new UnityEngine.InputSystem.LowLevel.MouseState { position = point };
        foreach (var button in buttons) state = state.WithButton(button, true);
        InputSystem.QueueStateEvent(value.mouse, state);
        TickInput();
    }
    /// <summary>
    /// Besides sending the touch, keeps value.fingers in step with it: a live finger is stored at
    /// its latest point, and an ended or canceled finger is dropped.
    /// </summary>
    void QueueFinger(int id, UnityEngine.InputSystem.TouchPhase phase, Vector2 point,
            [Optional] Vector2 delta, ref WhirlwindInputFixture value) {
        FingerState(value.screen, id, phase, point, delta);
        if (phase == UnityEngine.InputSystem.TouchPhase.Ended ||
            phase == UnityEngine.InputSystem.TouchPhase.Canceled)
            value.fingers.Remove(id);
        else value.fingers[id] = point;
    }
    void ClearInput(ref WhirlwindInputFixture value) {
        // Iterates a copy because QueueFinger removes each canceled id from value.fingers during
        // the loop.
        foreach (var entry in new Dictionary<int, Vector2>(value.fingers))
            QueueFinger(entry.Key, UnityEngine.InputSystem.TouchPhase.Canceled, entry.Value, default(Vector2),
                ref value);
        InputSystem.QueueStateEvent(value.keyboard,
            new UnityEngine.InputSystem.LowLevel.KeyboardState());
        InputSystem.QueueStateEvent(value.mouse,
            new UnityEngine.InputSystem.LowLevel.MouseState());
        // The gamepad is only reset once it has been added, because queuing state for a device
        // that is not present would be invalid.
        if (value.pad.added)
            InputSystem.QueueStateEvent(value.pad, new UnityEngine.InputSystem.LowLevel.GamepadState());
        TickInput();
        InputSystem.Update();
        // Moves lastTouch ten seconds into the past before the final Controls.Tick, so that this
        // tick sees no recent touch.
        Controls.Touch.lastTouch = Time.unscaledTime - 10f;
        Controls.Tick();
    }
    /// <summary>
    /// The default index 3 matches the CoreConfigured(3) slot read by CheckHeld and CheckReleased.
    /// Clears input first, then forces play mode with desktop controls and empty PC bindings, so
    /// that earlier fixtures cannot leak bot control, menus, pointer-over-UI or click-to-move.
    /// </summary>
    Foe PrepareWhirlwind([Optional, DefaultParameterValue(3)] int index, ref WhirlwindInputFixture value) {
        ClearInput(ref value);
        CorePrepare(value.origin, index, 0);
        Controls.Bot = null;
        mode = GameMode.Play;
        inputGuard = 0;
        PointerOverUI = false;
        autoAim = null;
        saveDirty = false;
        Prefs.clickToMove = false;
        Prefs.touchControls = 2;
        Prefs.pcBindings = new Dictionary<string, object>();
        Controls.SetBrowserMobile(false);
        Controls.Touch.lastTouch = Time.unscaledTime - 10f;
        TickInput();
        menus.Clear();
        SnapCamera();
        // Passes an 80-unit upward offset to CoreTarget and returns its foe as the contact target.
        return CoreTarget(Vector2.up * 80f);
    }
    /// <summary>
    /// Predicts the resource after dt seconds of regeneration: base regen, plus TreeRegen (invoked
    /// by reflection), plus 0.025 per intelligence point above base, plus the overclock bonus,
    /// capped at 100. A missing intelligence attribute counts as 0, and Max clamps a below-base
    /// value to no bonus. For example, before=90 with a total regen of 2 over dt=0.5 gives 91.
    /// </summary>
    float RegenFrom(float before, float dt, ref WhirlwindInputFixture value) {
        int amount;
        int intelligence = hero.attributes.TryGetValue("intelligence", out amount) ? amount : 0;
        float treeRegen = (float)CoreHeroMethod("TreeRegen").Invoke(hero, null);
        float regen = hero.stats.regen + treeRegen +
                      0.025f * Mathf.Max(0, intelligence - hero.BaseAttribute("intelligence")) +
                      hero.OverclockValue("regen");
        return Mathf.Min(100f, before + regen * dt);
    }
    /// <summary>
    /// Expects Core to have just been pressed with the resource at 100. A zero-length tick starts
    /// the channel and pays one step, so with cost 5 the resource must read 95.
    /// </summary>
    void CheckHeld(Foe target, string label, ref WhirlwindInputFixture value) {
        CheckWhirlwind(Controls.Pressed(Act.Core) && Controls.Held(Act.Core), label + " press reaches Core as a held input",
            ref value);
        CoreRapidTick(0f);
        CheckWhirlwind(hero.WhirlwindChanneling,
            label + " starts through Hero.Tick", ref value);
        CoreNear(hero.resource, 100f - hero.CoreConfigured(3).cost,
            "WHIRLWIND_INPUT " + label + " pays initial step exactly", 0.015f);
        float hp = target.hp;
        float resource = hero.resource;
        // The second input tick clears the one-frame Pressed edge while Held stays true, which
        // proves that the channel continues on hold alone.
        TickInput();
        CheckWhirlwind(!Controls.Pressed(Act.Core) && Controls.Held(Act.Core), label + " remains held after its press event clears",
            ref value);
        // Stepping one rate plus a millisecond puts exactly one scheduled contact inside the tick.
        // The expected resource is therefore the regen over dt minus a single cost.
        float dt = hero.CoreConfigured(3).rate + 0.001f;
        CoreRapidTick(dt);
        CheckWhirlwind(hero.WhirlwindChanneling && target.hp < hp,
            label + " continues paid contacts while held", ref value);
        CoreNear(hero.resource, RegenFrom(resource, dt, ref value) - hero.CoreConfigured(3).cost,
            "WHIRLWIND_INPUT " + label + " continued hold pays exactly one step");
    }
    /// <summary>
    /// Expects the caller to have already queued a release. A tick of exactly one rate must stop
    /// the channel before its next contact: hit points stay unchanged and the resource only
    /// regenerates.
    /// </summary>
    void CheckReleased(Foe target, string label, ref WhirlwindInputFixture value) {
        CheckWhirlwind(!Controls.Pressed(Act.Core) && !Controls.Held(Act.Core),
            label + " clears its pressed and held inputs", ref value);
        float hp = target.hp;
        float resource = hero.resource;
        float releaseDt = hero.CoreConfigured(3).rate;
        CoreRapidTick(releaseDt);
        CheckWhirlwind(!hero.WhirlwindChanneling && !CoreGet<bool>("whirlwindActive", hero),
            label + " release stops the channel", ref value);
        CoreNear(target.hp, hp,
            "WHIRLWIND_INPUT " + label + " release precedes the next scheduled contact");
        CoreNear(hero.resource, RegenFrom(resource, releaseDt, ref value),
            "WHIRLWIND_INPUT " + label + " release causes no extra cost");
        TickInput();
        resource = hero.resource;
        // Two further rates with no input check that nothing restarts the channel or lands a late
        // hit, so only regeneration changes the resource.
        float neutralDt = hero.CoreConfigured(3).rate * 2f;
        CoreRapidTick(neutralDt);
        CheckWhirlwind(!hero.WhirlwindChanneling,
            label + " neutral frames do not restart the channel", ref value);
        CoreNear(target.hp, hp,
            "WHIRLWIND_INPUT " + label + " release causes no delayed contact");
        CoreNear(hero.resource, RegenFrom(resource, neutralDt, ref value),
            "WHIRLWIND_INPUT " + label + " neutral frames only regenerate");
    }
    /// <summary>
    /// Shifts Core one HUD slot left per call until its control is Skill1. The post-increment
    /// allows at most seven attempts, and each move must succeed.
    /// </summary>
    void MoveCoreToSkill1(ref WhirlwindInputFixture value) {
        int moves = 0;
        while (hero.tree.ControlFor(Act.Core) != Act.Skill1 && moves++ < 7)
            CheckWhirlwind(hero.tree.MoveHudAction(Act.Core, -1),
                "saved layout moves Core left toward Skill1", ref value);
        CheckWhirlwind(hero.tree.ControlFor(Act.Core) == Act.Skill1,
            "saved layout assigns Core to Skill1 control", ref value);
    }
    Vector2 CoreButtonPoint(ref WhirlwindInputFixture value) {
        // The layout is refreshed, the canvases are rebuilt, and the layout is refreshed again, so
        // that button.position reflects the updated canvas before it is read.
        TouchHud.Instance.RefreshLayout();
        Canvas.ForceUpdateCanvases();
        TouchHud.Instance.RefreshLayout();
        foreach (RectTransform button in TouchHud.Instance.VisibleControlRects)
            if (button.name == "Core")
                return RectTransformUtility.WorldToScreenPoint(null, button.position);
        CheckWhirlwind(false, "visible touch Core button exists", ref value);
        // When no visible Core button exists, returns zero after the failed check.
        return Vector2.zero;
    }
    internal static bool CoreShows(string expected) {
        TouchHud.Instance.RefreshLayout();
        foreach (RectTransform button in TouchHud.Instance.VisibleControlRects) {
            if (button.name != "Core") continue;
            Text[] labels = button.GetComponentsInChildren<Text>();
            foreach (Text label in labels)
                if (label.text == expected) return true;
        }
        return false;
    }
    /// <summary>
    /// Unlike CoreShows, only the first visible Core button is examined. Its "ControllerBinding"
    /// child must exist, be active in the hierarchy and match exactly.
    /// </summary>
    internal static bool CoreShowsBinding(string expected) {
        TouchHud.Instance.RefreshLayout();
        foreach (RectTransform button in TouchHud.Instance.VisibleControlRects) {
            if (button.name != "Core") continue;
            Text label = button.Find("ControllerBinding")?.GetComponent<Text>();
            return label != null && label.gameObject.activeInHierarchy && label.text == expected;
        }
        return false;
    }
    /// <summary>
    /// Switches to mobile browser mode with touch controls at 0 and a neutral gamepad state, then
    /// refreshes both HUDs before asserting. The fixture must be a paladin with the channelled Core
    /// in slot 3, and the Core button must show the pad label for its control alongside a separate
    /// "HOLD" label.
    /// </summary>
    void PrepareMobilePad(ref WhirlwindInputFixture value) {
        Prefs.touchControls = 0;
        Controls.SetBrowserMobile(true);
        PadState(value.pad, default(UnityEngine.InputSystem.LowLevel.GamepadState));
        TouchHud.Instance.RefreshLayout();
        hud.Refresh();
        CheckWhirlwind(hero.kind == "paladin" && hero.CoreSelected == 3 && hero.CoreConfigured(3).channel,
            "mobile fixture uses unlocked Darius Cyclone", ref value);
        CheckWhirlwind(Controls.ActivePad == value.pad && Controls.UsingPhysicalPad &&
           TouchHud.Instance.Active && !TouchHud.Instance.TouchMovementAvailable,
            "neutral mobile AUTO controller retains combat buttons and hides movement joystick", ref value);
        CheckWhirlwind(CoreShowsBinding(Controls.PadLabel(hero.tree.ControlFor(Act.Core))) && CoreShows("HOLD"),
            "retained Core shows its saved controller binding separately from HOLD status", ref value);
    }
    /// <summary>
    /// Returns an empty string for a null or destroyed object. Otherwise it returns the entity id
    /// as 16 uppercase, zero-padded hex digits, so 255 becomes "00000000000000FF".
    /// </summary>
    internal static string EntityHex(UnityEngine.Object value) {
        return value == null ? "" : EntityId.ToULong(value.GetEntityId())
            .ToString("X16", CultureInfo.InvariantCulture);
    }
}

}
