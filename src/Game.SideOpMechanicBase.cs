/*
 * Holds helpers for the game's diagnostic command-line modes and its side operations. The static
 * Parse methods check an argument array for one selector flag, reject duplicates, conflicting
 * modes and any hero other than angela, and return true only when no error text was set. The
 * Lightstorm plan also turns a frame number into a scripted input. Plain record classes hold
 * per-run diagnostic state, and DiagnosticRoute starts either a coroutine or a command for a
 * selector. SideOpMechanic is the base for side-operation rules: Create picks a subclass from the
 * run's mechanic string and wires in the game and run, and CommandNetOp captures fire-control
 * nodes under timed strikes before spawning a boss.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Globalization;
using UnityEngine;
using UnityEngine.Rendering;
using InputDevice = UnityEngine.InputSystem.InputDevice;
using Keyboard = UnityEngine.InputSystem.Keyboard;
using Key = UnityEngine.InputSystem.Key;
using Mouse = UnityEngine.InputSystem.Mouse;
using Pen = UnityEngine.InputSystem.Pen;
using Touchscreen = UnityEngine.InputSystem.Touchscreen;
using TouchPhase = UnityEngine.InputSystem.TouchPhase;
using Gamepad = UnityEngine.InputSystem.Gamepad;
using InputSystem = UnityEngine.InputSystem.InputSystem;
using PlayerInput = UnityEngine.InputSystem.PlayerInput;
using StandardButton = UnityEngine.InputSystem.LowLevel.GamepadButton;
using UnityEngine.InputSystem.HID;
using UnityEngine.InputSystem.LowLevel;
using UnityEngine.InputSystem.UI;
using UnityEngine.UI;

namespace SeltaVik {
public partial class Game : MonoBehaviour {
    internal static partial class BitsyClearSelection {
        /// <summary>
        /// Without the selector this returns true with requested false and no error. Otherwise each
        /// check runs only while error is still null, so the first failure's message is the one
        /// reported: a duplicate selector, then the first listed conflicting mode, then a bad hero.
        /// The hero check fails if --hero appears more than once, is the last argument, or is not
        /// followed by exactly "angela". Leaving --hero out is accepted.
        /// </summary>
        internal static bool Parse(string[] args, out bool requested, out string error) {
            requested = Count(args, "--diagnostic-bitsy-clear-only") > 0; error = null;
            if (!requested) return true;
            if (Count(args, "--diagnostic-bitsy-clear-only") != 1) error = "Duplicate Bitsy clear selector";
            foreach (var mode in new[] { "--diagnostic-lightstorm-owner-only", "--diagnostic-lightstorm-owner-rate", "--diagnostic-darius-boundaries-only", "--diagnostic-release-boundary-only", "--diagnostic-standing-directions", "--diagnostic-directions", "--diagnostic-cyclone", "--diagnostic-performance-only", "--diagnostic-combat-extra", "--diagnostic-combat-performance", "--diagnostic-capture-rate" })
                if (Count(args, mode) > 0 && error == null) error = "Bitsy clear selector conflicts with " + mode;
            int h = Array.IndexOf(args, "--hero");
            if (error == null && h >= 0 && (Count(args, "--hero") != 1 || h + 1 >= args.Length || args[h + 1] != "angela")) error = "Bitsy clear fixture requires hero angela (or omitted hero)";
            return error == null;
        }
    }

    /// <summary>
    /// Axis-aligned box math for checking the clear fixture's painted areas against a scene box.
    /// </summary>
    internal static class BitsyClearSceneBounds {
        internal struct Box {
            internal readonly double MinX, MinY, MaxX, MaxY;
            /// <summary>
            /// Rejects NaN, infinite or inverted corners with ArgumentException. Zero-width or
            /// zero-height boxes, where min equals max, are allowed.
            /// </summary>
            internal Box(double minX, double minY, double maxX, double maxY) { if (!Finite(minX) || !Finite(minY) || !Finite(maxX) || !Finite(maxY) || minX > maxX || minY > maxY) throw new ArgumentException("Invalid clear-fixture painted bounds"); MinX = minX; MinY = minY; MaxX = maxX; MaxY = maxY; }
            static bool Finite(double value) { return !double.IsNaN(value) && !double.IsInfinity(value); }
        }
        /// <summary>
        /// Builds the box a shape covers while it moves between two points. The shape is given by
        /// offsets relative to its position. Example: relative (-1,-2,1,2) moving from (10,0) to
        /// (4,5) gives (4-1, 0-2, 10+1, 5+2) = (3,-2,11,7). The endpoints may come in either order.
        /// </summary>
        internal static Box Sweep(Box relative, double x0, double y0, double x1, double y1) { return new Box(Math.Min(x0, x1) + relative.MinX, Math.Min(y0, y1) + relative.MinY, Math.Max(x0, x1) + relative.MaxX, Math.Max(y0, y1) + relative.MaxY); }
        /// <summary>
        /// The comparisons are inclusive, so boxes that only share an edge or a corner count as
        /// overlapping.
        /// </summary>
        internal static bool Overlaps(Box a, Box b) { return a.MinX <= b.MaxX && a.MaxX >= b.MinX && a.MinY <= b.MaxY && a.MaxY >= b.MinY; }
        /// <summary>
        /// Stops at the first painted box that touches the scene box. Returns false for an empty
        /// array.
        /// </summary>
        internal static bool AnyOverlap(Box[] painted, Box scene) { foreach (var box in painted) if (Overlaps(box, scene)) return true; return false; }
    }

    /// <summary>
    /// Plain settings record. The -1 in core and slot marks an unset value, and frames defaults to
    /// 90.
    /// </summary>
    sealed class DiagCombatRecipe { public string name; public int branch; public bool moving, guardCyclone, combo, guardCounter; public int core = -1, slot = -1, frames = 90; }

    internal static class LightstormFixturePlan019 {
        internal const string Selector = "--diagnostic-lightstorm-owner-only", RateFlag = "--diagnostic-lightstorm-owner-rate";
        static int Count(string[] a, string flag) { int c = 0; foreach (var x in a) if (x == flag) c++; return c; }
        /// <summary>
        /// Rate starts at 30 and changes only when a valid rate flag is given. A duplicate selector
        /// or rate flag, or a rate flag without the selector, stops parsing early. After that, only
        /// the conflict scan is guarded by error == null. The walk-capture, hero and rate checks
        /// assign error directly, so a later failing check replaces an earlier message.
        /// </summary>
        internal static bool Parse(string[] args, out bool requested, out int rate, out string error) {
            requested = Count(args, Selector) > 0; rate = 30; error = null;
            if (Count(args, Selector) > 1 || Count(args, RateFlag) > 1) error = "Duplicate Lightstorm owner fixture selector/rate"; else if (!requested && Count(args, RateFlag) > 0) error = "Lightstorm owner rate requires its only-selector";
            if (!requested || error != null) return error == null;
            if (Count(args, "--walk-capture") != 1 || Count(args, "--animation-diagnostic") != 1) error = "Lightstorm owner fixture requires explicit isolated walk-capture/animation-diagnostic";
            foreach (var f in new[] { "--diagnostic-lightstorm-staff-only", "--diagnostic-lightstorm-pool-only", "--diagnostic-staff-pool-hostile", "--diagnostic-darius-disruption-only", "--diagnostic-darius-disruption-rate", "--diagnostic-darius-animation-bench", "--diagnostic-darius-boundaries-only", "--diagnostic-darius-immediate-reversals", "--diagnostic-capture-rate", "--diagnostic-bitsy-clear-only", "--diagnostic-release-boundary-only", "--diagnostic-standing-directions", "--diagnostic-directions", "--diagnostic-cyclone", "--diagnostic-performance-only", "--diagnostic-performance-rate", "--diagnostic-capture-only", "--diagnostic-combat-extra", "--diagnostic-combat-performance", "--animation-standing-preview", "--animation-rig-preview", "--animation-darius-preview", "--animation-darius-locomotion-preview", "--animation-companion-preview", "--animation-trooper-preview", "--animation-trooper-flight-preview", "--animation-prototype" }) if (Count(args, f) > 0 && error == null) error = "Lightstorm owner fixture conflicts with " + f;
            int h = Array.IndexOf(args, "--hero"); if (h >= 0 && (Count(args, "--hero") != 1 || h + 1 >= args.Length || args[h + 1] != "angela")) error = "Lightstorm owner fixture requires hero angela or omitted hero";
            // The value after the rate flag must be the literal text 30, 60 or 120. A missing
            // value becomes "" and fails. Invariant-culture parsing keeps the accepted values
            // culture-independent.
            if (Count(args, RateFlag) == 1) { int i = Array.IndexOf(args, RateFlag); string r = i + 1 < args.Length ? args[i + 1] : ""; if (r != "30" && r != "60" && r != "120") error = "Lightstorm owner rate must be exactly30,60 or120"; else rate = int.Parse(r, CultureInfo.InvariantCulture); }
            return error == null;
        }
        /// <summary>
        /// Segment numbers the scripted phase, Move is the stick direction, and Pulse marks the
        /// single frame that carries a press.
        /// </summary>
        internal struct Input { internal int Segment; internal Vector2 Move; internal bool Pulse; internal Input(int segment, float x, float y, bool pulse = false) { Segment = segment; Move = new Vector2(x, y); Pulse = pulse; } }
        // Schedule at whole 30/60/120 hertz; deciseconds avoid drift.
        internal static Input For(int frame, int rate, bool moving, string boundary, int seconds = 4) { if (rate != 30 && rate != 60 && rate != 120 || frame < 0 || (seconds != 3 && seconds != 4 && seconds != 8) || frame >= seconds * rate) throw new ArgumentOutOfRangeException("frame"); int d = frame * 10 / rate; if (boundary == "quiet_start") return d < 12 ? new Input(0, 0, 0, frame == 4 * rate / 10) : (d < 20 ? new Input(1, -1, 0) : new Input(2, 0, 0)); if (boundary == "reversal") return d < 6 ? new Input(0, -1, 0) : (d < 9 ? new Input(1, 1, 0) : (d < 12 ? new Input(2, -1, 0) : new Input(3, 0, 0))); if (boundary == "off_axis") return d < 6 ? new Input(0, -1, 0) : (d < 9 ? new Input(1, 0, 1) : (d < 12 ? new Input(2, -1, 0) : new Input(3, 0, 0))); return new Input(d >= 12 ? 1 : 0, moving && d < 12 ? -1 : 0, 0, frame == 4 * rate / 10); }
    }
    /// <summary>
    /// Per-action Lightstorm recipe. Seconds defaults to 4, the same default For uses, and Branch,
    /// Row and Core start at -1 as unset.
    /// </summary>
    sealed class LightstormRecipe019 {
        internal string Name, Boundary;
        internal Act Action;
        internal bool Moving, Projectile, ExcludedAction;
        /// <summary>
        /// Attack maps to -1 and Core to -2. Skill1, Skill2 and Skill4 map to 0, 1 and 3, and any
        /// other action maps to 4.
        /// </summary>
        internal int Slot => Action == Act.Attack ? -1 : Action == Act.Core ? -2 : Action == Act.Skill1 ? 0 : Action == Act.Skill2 ? 1 : Action == Act.Skill4 ? 3 : 4;
        /// <summary>
        /// The -1 values mean unset.
        /// </summary>
        internal int Branch = -1, Row = -1, Core = -1, Seconds = 4; }

    /// <summary>
    /// Fixed values for the Staff017 fixture. MaxFrames 600 at Rate 30 is 20 seconds.
    /// </summary>
    internal static class Staff017Selection {
        internal const int Rate = 30, MaxFrames = 600, WarmFrames = 12;
        internal const string Selector = "--diagnostic-lightstorm-pool-only", Hostile = "--diagnostic-staff-pool-hostile";
        static int Count(string[] args, string flag) { int n = 0; foreach (var a in args) if (a == flag) n++; return n; }
        /// <summary>
        /// The hostile flag is only valid alongside the pool selector. The duplicate and conflict
        /// checks keep the first message. The hero check and then the
        /// walk-capture/animation-diagnostic check assign error directly, so the last failing of
        /// those two wins. The final check requires each dispatch flag exactly once.
        /// </summary>
        internal static bool Parse(string[] args, out bool requested, out bool hostile, out string error) {
            requested = Count(args, Selector) > 0; hostile = Count(args, Hostile) > 0; error = null;
            if (!requested) { if (hostile) error = "Staff017 hostile extension requires " + Selector; return error == null; }
            if (Count(args, Selector) != 1 || Count(args, Hostile) > 1) error = "Duplicate Staff017 selector";
            foreach (var f in new[] { "--diagnostic-lightstorm-owner-only", "--diagnostic-lightstorm-owner-rate", "--diagnostic-lightstorm-staff-only", "--diagnostic-bitsy-clear-only", "--diagnostic-darius-boundaries-only", "--diagnostic-darius-immediate-reversals", "--diagnostic-darius-disruption-only", "--diagnostic-darius-disruption-rate", "--diagnostic-release-boundary-only", "--diagnostic-standing-directions", "--diagnostic-directions", "--diagnostic-cyclone", "--diagnostic-performance-only", "--diagnostic-combat-extra", "--diagnostic-combat-performance", "--diagnostic-capture-rate", "--diagnostic-performance-rate", "--animation-rig-preview", "--animation-darius-preview", "--animation-darius-locomotion-preview", "--animation-companion-preview", "--animation-trooper-preview", "--animation-trooper-flight-preview", "--animation-prototype" }) if (Count(args, f) > 0 && error == null) error = "Staff017 conflicts with " + f;
            int h = Array.IndexOf(args, "--hero"); if (h >= 0 && (Count(args, "--hero") != 1 || h + 1 >= args.Length || args[h + 1] != "angela")) error = "Staff017 requires hero angela or omitted hero";
            if (Count(args, "--walk-capture") != 1 || Count(args, "--animation-diagnostic") != 1) error = "Staff017 requires one walk-capture and animation-diagnostic dispatch";
            return error == null;
        }
    }
    /// <summary>
    /// Expected and observed values for one scripted Staff017 action. The Press, Release and
    /// Neutral frames stay at -1 until they are recorded.
    /// </summary>
    sealed class Staff017Step { internal string Name; internal Act Action; internal int Variant, Launches, FirstTicks, Retires; internal string Instance;
        /// <summary>
        /// Unlike the recipes, any action other than Attack or Core maps to slot 0. Press, Release
        /// and Neutral start at -1.
        /// </summary>
        internal int Slot => Action == Act.Attack ? -1 : Action == Act.Core ? -2 : 0; internal int Press = -1, Release = -1, Neutral = -1; internal readonly List<object> Events = new List<object>();
        /// <summary>
        /// Flattens the step into snake_case keys for a report. The "events" entry holds the same
        /// Events list object, not a copy, so events added later also appear in a receipt that was
        /// built earlier.
        /// </summary>
        internal Dictionary<string, object> Receipt() { return new Dictionary<string, object> { ["name"] = Name, ["semantic_action"] = Action.ToString(), ["expected_variant"] = Variant, ["actual_instance"] = Instance, ["press_frame"] = Press, ["release_frame"] = Release, ["actual_launches"] = Launches, ["actual_first_ticks"] = FirstTicks, ["actual_retires"] = Retires, ["natural_neutral_frame"] = Neutral, ["events"] = Events }; }
    }
    /// <summary>
    /// Uses the same slot mapping as LightstormRecipe019, where Attack is -1, Core is -2,
    /// Skill1/2/4 are 0/1/3 and anything else is 4. Frames defaults to 90, and Branch, Row and Core
    /// use -1 for unset.
    /// </summary>
    internal sealed class Staff012Recipe { internal string Name; internal Act Action; internal int CoreRanks; internal bool Wall, Miss, Moving, Remap, Proc; internal int Slot => Action == Act.Attack ? -1 : Action == Act.Core ? -2 : Action == Act.Skill1 ? 0 : Action == Act.Skill2 ? 1 : Action == Act.Skill4 ? 3 : 4; internal int Frames = 90, Branch = -1, Row = -1, Core = -1; }

    /// <summary>
    /// Mutable gamepad-isolation state. The lists are readonly references whose contents are
    /// changed in place.
    /// </summary>
    sealed class PadIsolation2176 { internal Gamepad ActivePad; internal bool UsingPad, PadDisconnected, Recorded, DiscoveryPresent, DiscoveryEnabled; internal readonly List<InputDevice> Disabled = new List<InputDevice>(); internal readonly List<Gamepad> Prior = new List<Gamepad>(); internal readonly List<Action> Detached = new List<Action>(); }
    /// <summary>
    /// The two arrays are parallel: index i pairs a frame number with a foot position.
    /// </summary>
    sealed class EnemySourcePose015 { internal readonly int[] Frames = new int[2]; internal readonly Vector2[] Feet = new Vector2[2]; }
    /// <summary>
    /// Per-renderer tracking record. births starts at 1 for the first sighting, and lastFrame at -1
    /// means no frame has been recorded yet.
    /// </summary>
    sealed class VfxSeen1496 {
        internal SpriteRenderer r; internal string id, route, name, owner, cls, detail, shader; internal int order, samples; internal bool fxLayer, reused; internal float first, last, rotation, aimDelta; internal Color color;
        internal string lastKey; internal int lastSample, changes, skipped, opticalSamples2408, opticalChanges2408, opticalBands2419; internal float opticalLast2408; internal int births = 1, lastFrame = -1;
        internal readonly List<object> trace = new List<object>(), frames = new List<object>(), optical2408 = new List<object>(); }
    /// <summary>
    /// Exactly one of the two delegates is set, depending on the constructor used. HandlerName
    /// reads that delegate's method name. Start calls the coroutine factory on every start, so each
    /// run gets a fresh enumerator driven by the owner's StartCoroutine. A command instead runs
    /// immediately with the argument array.
    /// </summary>
    sealed class DiagnosticRoute { internal readonly string Selector; private readonly Func<IEnumerator> coroutine; private readonly Action<string[]> command; internal DiagnosticRoute(string selector, Func<IEnumerator> coroutine) { Selector = selector; this.coroutine = coroutine; } internal DiagnosticRoute(string selector, Action<string[]> command) { Selector = selector; this.command = command; } internal string HandlerName => coroutine != null ? coroutine.Method.Name : command.Method.Name; internal void Start(Game owner, string[] args) { if (coroutine != null) owner.StartCoroutine(coroutine()); else command(args); } }
    /// <summary>
    /// Playtest counters and clocks. openingClear and lastFinaleTier use -1 as not yet reached. The
    /// finale arrays hold three tier slots and two transition slots.
    /// </summary>
    class Playtest { public int deaths, stuckEvents, timeouts, chapters = 6; public float simTime, encounterTime, chapterTime, openingClear = -1, pathClock, stuckClock; public bool finalePacing, finaleFinished; public float finaleSeconds; public int offPlayFrames; public readonly bool[] finaleTiersSeen = new bool[3]; public readonly float[] finaleTierSeconds = new float[3], finaleTierHealth = new float[3], finaleTransitionSeconds = new float[2]; public int lastFinaleTier = -1; public Vector2 stuckAnchor, pathGoal; public List<Vector2> path = new List<Vector2>(); public int lastEncounter = -1, lastStage = -1; public bool done, captureFailed; }
    /// <summary>
    /// Public snake_case fields with the Serializable attribute let Unity's serializers write this
    /// record as-is. schema defaults to a fixed tag for the observation format.
    /// </summary>
    [Serializable]
    sealed class RecordedViewport809 {
        public string frame_name, boss_name, hero_kind; public int tier, recorded_frame, unity_frame, stage, render_width, render_height, screen_width, screen_height;
        public bool capture_wide, video_stream, orthographic, hud_root_active, compact; public float zoom_override, camera_half_height, camera_aspect, retained_nullwyrm_half_height, capture_framerate;
        public Vector3 camera_position, hero_anchor_world, boss_anchor_world, hero_anchor_screen, boss_anchor_screen; public Rect camera_pixel_rect, screen_safe_area, hero_screen_bounds, boss_screen_bounds; public Bounds hero_world_bounds, boss_world_bounds;
        public bool target_active, vitals_active, comms_active, minimap_active, objective_active; public Rect target_screen_bounds, vitals_screen_bounds, comms_screen_bounds, minimap_screen_bounds, objective_screen_bounds;
        public string schema = "recorded_viewport809_observation_only"; }
    /// <summary>
    /// Every per-sample array has Window (1600) entries and is read with the same index, so sample
    /// i's mode, timing and hostile values line up across the arrays.
    /// </summary>
    sealed class NetWatch4695 {
        public const int Window = 1600; public int count, head, seen;
        public readonly GameMode[] modes = new GameMode[Window]; public readonly float[] hostile = new float[Window], dts = new float[Window], walls = new float[Window], strike = new float[Window], opSeconds = new float[Window];
        public bool active = true; }

    /// <summary>
    /// All Total nodes must be channelled first. Each capture lengthens the strike interval, and
    /// the last capture opens the hangar and spawns the boss at the spot chosen in the boss room.
    /// </summary>
    internal sealed class CommandNetOp : SideOpMechanic {
        Vector2 hangarAt; Foe titan; int captured; float strikeClock; bool warned;
        int Total => J.I(P, "nodes", 3);
        /// <summary>
        /// Example: with the default 7 seconds and 2 captures, the interval is 7 × 1.8 = 12.6
        /// seconds, so strikes slow as nodes fall.
        /// </summary>
        float Interval => J.F(P, "strike_interval", 7f) * (1f + captured * 0.4f);
        internal IReadOnlyList<Pickup> Nodes => nodes; internal int Captured => captured; internal int NodeTotal => Total; internal Foe Titan => titan; internal Vector2 HangarAt => hangarAt; internal float StrikeClock => strikeClock;
        public override Foe Boss => titan;
        /// <summary>
        /// Fails if the hangar spot cannot be placed in the boss room, or if Total node points
        /// cannot be spread over the other rooms. Nodes get 1-based labels such as "FIRE CONTROL 1
        /// OF 3". The first strike is armed with the zero-capture interval.
        /// </summary>
        public override bool Setup() {
            if (!g.SideOpPlace(run.layout.boss, out hangarAt)) return false;
            var rooms = new List<int>(); var points = new List<Vector2>();
            if (!g.SideOpSpread(Total, new HashSet<int> { run.layout.boss }, rooms, points, false)) return false;
            for (int i = 0; i < Total; i++) nodes.Add(g.SideOpObject(points[i], "FIRE CONTROL " + (i + 1) + " OF " + Total, i, "fire" + i));
            strikeClock = Interval; return true;
        }
        /// <summary>
        /// Once every node is captured, strikes stop for good. When the clock runs out it is
        /// re-armed before the zone is placed, using the current capture count. The zone lands on
        /// the walkable point nearest the hero, and its third argument grows by 4 per Stage, e.g.
        /// 32 at stage 3. The warning toast shows only on the first strike.
        /// </summary>
        public override void Tick(float dt) {
            if (captured >= Total) return;
            strikeClock -= dt; if (strikeClock > 0f) return;
            strikeClock = Interval;
            g.Zone(g.world.NearestWalkable(g.hero.Position, 0f), J.F(P, "strike_radius", 110f), 20 + Stage * 4, 1.6f, 0.3f, true, "meteor", null);
            if (!warned) { warned = true; g.Toast(Line("strike")); }
        }
        /// <summary>
        /// Always returns false; the capture finishes later in ChannelDone. pressured.Add is true
        /// only the first time a node is used, so the three-foe pack spawns at most once per node,
        /// 160 to 280 units from it, and only if a spawn point is found.
        /// </summary>
        public override bool Node(Pickup node) {
            if (!nodes.Contains(node)) return false;
            g.SideOpBeginChannel(node, J.F(P, "channel", 3f), Line("channel"));
            if (pressured.Add(node) && g.SideOpSpawnPoint(node.Position, 160f, 280f, out var at)) g.SideOpPack(at, 3, null, 40f, 120f);
            return false;
        }
        /// <summary>
        /// The node is removed before captured is counted. Because of that, a repeated callback for
        /// the same node fails the Contains check and cannot count twice. The comms line uses index
        /// captured - 1, so the first capture reads entry 0 of the "node" list.
        /// </summary>
        public override void ChannelDone(Pickup node) {
            if (!nodes.Contains(node)) return;
            nodes.Remove(node); captured++; run.checkpoint = node.Position; g.SideOpRemove(node);
            g.sound.Play("portal");
            g.Burst(node.Position + new Vector2(0f, 40f), 90f, new Color(0.55f, 1f, 0.6f), 0.5f, 3, 0f, false, false);
            Say(Line("node", captured - 1));
            if (captured >= Total) OpenHangar();
        }
        /// <summary>
        /// The null check makes a second call do nothing. Hostile zones are expired before the boss
        /// appears, so leftover strikes do not hit the boss fight. Boss health is titan_health
        /// (default 5200) multiplied by the game's health scale.
        /// </summary>
        void OpenHangar() {
            if (titan != null) return;
            foreach (var zone in g.zones) if (zone != null && zone.hostile) zone.Expire();
            titan = g.SpawnEnemy("patchwork_titan", hangarAt, false);
            titan.MakeStoryBoss2400(J.S(run.mission, "boss_title", "PATCHWORK TITAN"), J.F(P, "titan_health", 5200f) * g.HealthScale());
            g.ImpactShake(0.6f); g.Toast("HANGAR OPEN • " + titan.displayName); Say(Line("titan"));
        }
        public override bool Critical(Foe foe) { return foe == titan; }
        public override void Killed(Foe foe) { if (foe != titan) return; Say(Line("down")); g.SideOpComplete(); }
        public override void Revive() { if (titan != null && !titan.dead) titan.ResetStoryBoss2400(hangarAt); }
        /// <summary>
        /// Normal packs are suppressed in the boss room only, leaving it to the titan.
        /// </summary>
        public override int PackSize(int room, int normal) { return room != run.layout.boss ? normal : 0; }
        public override string Objective() { if (captured >= Total) return titan != null && !titan.dead ? "Bring down the Patchwork Titan" : "Open the hangar"; return "Override the Army fire-control nodes"; }
        /// <summary>
        /// The percentage is rounded up, and the Max(1, …) keeps a zero maxHp from dividing by
        /// zero. Example: 2601 of 5200 gives 50.02, shown as 51%. After all captures, "Hangar"
        /// shows only when there is no live titan.
        /// </summary>
        public override string Progress() { if (captured >= Total) return titan != null && !titan.dead ? "Patchwork Titan " + Mathf.CeilToInt(titan.hp / Mathf.Max(1f, titan.maxHp) * 100f) + "%  •  phase " + titan.phase : "Hangar"; return "Fire control " + captured + "/" + Total; }
        /// <summary>
        /// While capturing, points at the nearest open node, or null when none is open. Afterwards
        /// it points at the live titan, otherwise at the hangar spot.
        /// </summary>
        public override Vector2? Target() { if (captured < Total) return Nearest(nodes)?.Position; return titan != null && !titan.dead ? titan.Position : hangarAt; }
        readonly List<Pickup> nodes = new List<Pickup>();
        readonly HashSet<Pickup> pressured = new HashSet<Pickup>();
    }

    /// <summary>
    /// Base for side-operation rules. The virtual hooks default to doing nothing, so a subclass
    /// overrides only the events it needs.
    /// </summary>
    internal abstract class SideOpMechanic {
        protected Game g; protected SideOpRun run;
        public abstract bool Setup(); public abstract string Objective(); public abstract string Progress();
        /// <summary>
        /// P, Stage and Line read run when accessed, so they only work after Create has assigned
        /// run.
        /// </summary>
        protected Dictionary<string, object> P => J.Obj(run.mission, "params");
        protected int Stage => run.returnStage;
        /// <summary>
        /// Reads the mission's "events" entry for key. A list entry returns the string at index, or
        /// "" when index is negative, out of range or not a string. A string entry returns itself.
        /// Anything else returns "".
        /// </summary>
        protected string Line(string key, int index = -1) {
            object entry = J.Get(J.Obj(run.mission, "events"), key);
            if (entry is List<object> list) return index < 0 || index >= list.Count ? "" : list[index] as string ?? "";
            return entry as string ?? "";
        }
        protected void Say(string text) { g.Comms(g.SideOpSpeaker(run), text, 0f); }
        /// <summary>
        /// Returns null for an unknown mechanic name. g and run are set only after construction, so
        /// subclass constructors and field initializers must not use them.
        /// </summary>
        public static SideOpMechanic Create(Game game, SideOpRun run) {
            SideOpMechanic mechanic;
            switch (run.mechanic) {
                case "heist": mechanic = new HeistOp(); break;
                case "pursuit": mechanic = new PursuitOp(); break;
                case "darkness": mechanic = new DarknessOp(); break;
                case "echoes": mechanic = new EchoesOp(); break;
                case "hunt": mechanic = new HuntOp(); break;
                case "escape": mechanic = new EscapeOp(); break;
                case "sequence": mechanic = new SequenceOp(); break;
                case "ward": mechanic = new WardOp(); break;
                case "mirror": mechanic = new MirrorOp(); break;
                case "command_net": mechanic = new CommandNetOp(); break;
                default: return null;
            }
            mechanic.g = game; mechanic.run = run; return mechanic;
        }
        public virtual void Look(ref StageLook look) { }
        public virtual void Tick(float dt) { }
        public virtual bool Node(Pickup node) { return false; }
        public virtual void ChannelDone(Pickup node) { }
        public virtual float Incoming(Foe foe, float amount) { return amount; }
        /// <summary>
        /// By default the detailed overload forwards to the two-argument one, so a subclass that
        /// overrides only the short form still changes damage arriving through this overload.
        /// </summary>
        public virtual float Incoming(Foe foe, float amount, string damageType, int provenance) { return Incoming(foe, amount); }
        public virtual void Landed(Foe foe, float dealt, string damageType, int provenance) { }
        public virtual bool Critical(Foe foe) { return false; }
        public virtual void Killed(Foe foe) { }
        public virtual void Died() { }
        public virtual void Revive() { }
        public virtual int PackSize(int room, int normal) { return normal; }
        public virtual float GoldBonus() { return 1f; }
        public virtual Vector2? Target() { return null; }
        public virtual Foe Boss => null;
        /// <summary>
        /// Skips null, opened, or no-longer-registered pickups. It compares squared distances,
        /// which picks the same winner without a square root. Returns null if nothing qualifies.
        /// </summary>
        protected Pickup Nearest(List<Pickup> list) {
            Pickup best = null; float bestDistance = float.MaxValue;
            foreach (var pickup in list) {
                if (pickup == null || pickup.opened || !run.objects.Contains(pickup)) continue;
                float distance = (pickup.Position - g.hero.Position).sqrMagnitude;
                if (distance < bestDistance) { bestDistance = distance; best = pickup; }
            }
            return best;
        }
        /// <summary>
        /// Tries 16 random points between the two radii, each snapped to walkable ground for the
        /// hero's size. A spot is rejected if snapping pulled it closer than 0.7 × minRadius (140
        /// for a minimum of 200) or if it is unreachable. The first spot out of the hero's sight
        /// wins. Otherwise the first acceptable visible spot is used. If none is found, it returns
        /// false with at at zero.
        /// </summary>
        protected bool Ambush(float minRadius, float maxRadius, out Vector2 at) {
            Vector2 fallback = Vector2.zero; bool found = false;
            for (int i = 0; i < 16; i++) {
                Vector2 probe = g.hero.Position + V.FromAngle((float)run.rng.NextDouble() * Mathf.PI * 2f) * Mathf.Lerp(minRadius, maxRadius, (float)run.rng.NextDouble());
                Vector2 spot = g.world.NearestWalkable(probe, g.hero.radius);
                if (Vector2.Distance(spot, g.hero.Position) < minRadius * 0.7f || !g.SideOpReachable(g.hero.Position, spot)) continue;
                if (!g.world.ClearSight(g.hero.Position, spot)) { at = spot; return true; }
                if (!found) { fallback = spot; found = true; }
            }
            at = fallback; return found;
        }
    }

    internal sealed partial class HeistOp : SideOpMechanic {
        /// <summary>
        /// Heist progress state. Count reads the "drives" parameter and defaults to 3.
        /// </summary>
        Pickup uplink; int taken, level; float alarm, lockdownClock;
        int Count => J.I(P, "drives", 3);
        internal IReadOnlyList<Pickup> Drives => drives; internal Pickup Uplink => uplink; internal int Taken => taken; internal int AlarmLevel => level; internal float Alarm => alarm; internal float Grace => grace;
        internal int SweepCount => sweeps.Count;
        internal Vector2 SweepPivot(int i) { return sweeps[i].pivot; }
        internal float SweepRadius(int i) { return sweeps[i].radius; }
        /// <summary>
        /// Gives a point along sweep i's beam. Fraction 0 is the pivot and 1 is the tip, so radius
        /// 300 with fraction 0.5 lies 150 units out along the sweep's angle.
        /// </summary>
        internal Vector2 SweepPoint(int i, float fraction) { return sweeps[i].pivot + V.FromAngle(sweeps[i].angle) * sweeps[i].radius * fraction; }
    }

}
}
