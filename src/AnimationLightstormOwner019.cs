/*
 * When a command-line selector names an absolute package directory, this code supplies a
 * procedurally posed west-facing sprite for the current player's "angela" actor. The static bridge
 * parses the arguments and checks the published sprite set and atlases against exact expected
 * values. It then creates an owner, but only for the game's hero. On each frame, TrySample checks
 * scope and root motion, advances a walk phase, poses the rig in cycle, stop or quiet mode with an
 * attack blend, and renders a sprite; SyncBindings then binds or restores the renderers. Any
 * rejection calls Exit, which blocks sampling until Detach resets all state, and Dispose must
 * follow Detach.
 */
using System;
using System.IO;
using UnityEngine;
namespace SeltaVik
{
    /// <summary>
    /// Serves one actor, latched on the first accepted frame, and frames from any other actor are
    /// ignored until Detach clears the latch.
    /// </summary>
    internal sealed class AnimationLightstormOwner019 : IDisposable
    {
        internal const string Selector = "--animation-lightstorm-owner-preview";
        internal long ActualReleaseEvents;
        internal long PositiveAdvances;
        /// <summary>
        /// World-space velocities of the front sole, rear sole and tip, each taken from two
        /// consecutive positive frames.
        /// </summary>
        internal RigPoint019 MeasuredFrontWorldRate, MeasuredRearWorldRate, MeasuredTipWorldRate;
        /// <summary>
        /// Snapshot of the measured rates at the moment the cycle switches into a stop.
        /// </summary>
        internal RigPoint019 CapturedStopFrontWorldRate, CapturedStopRearWorldRate, CapturedStopTipWorldRate;
        internal bool HasMeasuredRates;
        internal readonly LightstormParts019 Package;
        private readonly Shader shader;
        private WholeFigureSurface019 renderer;
        private LightstormRigMath019.RigStop019 stop;
        private readonly LightstormRigMath019 math = new LightstormRigMath019();
        private object owner;
        /// <summary>
        /// "none" before the first accepted frame and after Detach; otherwise "cycle", "stop" or
        /// "quiet".
        /// </summary>
        private string mode = "none";
        /// <summary>
        /// stopAge is the number of seconds spent in the stop; lastRow holds the previous frame's
        /// releaseMix, which CaptureStop receives.
        /// </summary>
        private double stopAge, lastRow;
        /// <summary>
        /// A value of -1 means that no frame is recorded.
        /// </summary>
        private int lastPositiveFrame = -1, releaseFrame = -1;
        private RigPoint019 previousFrontWorld, previousRearWorld, previousTipWorld;
        /// <summary>
        /// blockedUntilNewScope is set by Exit and cleared only by Detach.
        /// </summary>
        private bool hasPreviousPositivePose, blockedUntilNewScope;
        internal bool OwnsVisibleFrame { get; private set; }
        internal bool NeedsExit { get; private set; }
        internal double Phase { get; private set; }
        internal string MotionMode { get { return mode; } }
        /// <summary>
        /// Always false; a stop does not carry over the incoming velocity.
        /// </summary>
        internal bool StopPreservesIncomingVelocity { get { return false; } }
        internal string Status { get; private set; } = "validated_not_visible";
        internal AnimationLightstormOwner019(string absolutePackage, Shader nativeShader)
        {
            Package = LightstormParts019.Load(absolutePackage); shader = nativeShader;
        }
        /// <summary>
        /// A new action on the owner clears any pending release frame, and an unsupported slot ends
        /// ownership.
        /// </summary>
        internal void NotifyActualBegin(object actor, int semanticSlot)
        { if (actor == owner) { releaseFrame = -1; if (!SupportedSlot(semanticSlot)) Exit("unsupported_action_slot"); } }
        /// <summary>
        /// Returns null when the selector is absent. It throws if the selector appears twice, if
        /// another preview selector is also present, or if the next argument is missing, starts
        /// with "--" or is not rooted. For example, ["--animation-lightstorm-owner-preview",
        /// "/pkg"] returns "/pkg".
        /// </summary>
        internal static string RequestedDirectory(string[] arguments)
        {
            int found = -1;
            for (int i = 0; i < arguments.Length; i++) if (arguments[i] == Selector) { if (found >= 0) throw new InvalidDataException("Duplicate owner selector"); found = i; }
            if (found < 0) return null;
            foreach (string other in new[] { "--animation-prototype", "--animation-rig-preview", "--animation-standing-preview",
                "--animation-darius-preview", "--animation-darius-locomotion-preview", "--animation-companion-preview", "--animation-trooper-preview", "--lightstorm-complete-staff-review029" })
                if (Array.IndexOf(arguments, other) >= 0) throw new InvalidDataException("Mixed preview selectors refused");
            // The length test comes first so that the index after the selector is never read past
            // the end of the array.
            if (found + 1 >= arguments.Length || arguments[found + 1].StartsWith("--") || !Path.IsPathRooted(arguments[found + 1])) throw new InvalidDataException("Explicit absolute package directory required");
            return arguments[found + 1];
        }
        /// <summary>
        /// Records the release frame only while ownership is not blocked; TrySample pins releaseMix
        /// to 6 on exactly that frame.
        /// </summary>
        internal void NotifyActualRelease(object actor, int semanticSlot, int frame)
        { if (actor == owner && SupportedSlot(semanticSlot) && !blockedUntilNewScope) { releaseFrame = frame; ActualReleaseEvents++; } }
        private static bool SupportedSlot(int slot)
        { return slot == -2 || slot == -1 || slot == 0 || slot == 1 || slot == 3 || slot == 4; }
        /// <summary>
        /// Returns null when every precondition holds; otherwise it returns the reason for the
        /// first failed check, in the order written.
        /// </summary>
        private static string Scope(LightstormOwnerFrame019 x)
        {
            if (x.ActorIdentity == null || !x.IsCurrentPlayer || x.Kind != "angela") return "outside_current_Lightstorm";
            if (x.View != "W") return "outside_own_W_view";
            if (x.Dead || x.Hurt || x.HitPaused || x.Dash || x.Form || x.Channel) return "unsupported_hurt_pause_dash_form_channel_or_death";
            if (x.State != "idle" && x.State != "walk" && !((x.State == "attack" || x.State == "cast") && x.OffensiveAction && SupportedSlot(x.SemanticSlot))) return "unsupported_skill_or_state";
            // These scale and stride constants are the same ones that World and the phase advance
            // in TrySample use.
            if (Math.Abs(x.Scale - 0.7715827338129496) > 0.000001 || Math.Abs(x.Stride - 90.09) > 0.00001) return "actor_scale_or_stride_changed";
            double length = Math.Sqrt(x.ProjectedAimX * x.ProjectedAimX + x.ProjectedAimY * x.ProjectedAimY);
            // The aim must point toward negative X with almost no Y. For example, (-1, 0) passes,
            // while (-1, 0.01) gives a Y ratio near 0.01 and fails.
            if (length < 0.001 || Math.Abs(x.ProjectedAimY / length) > 0.0001 || x.ProjectedAimX >= 0) return "off_cardinal_W_aim_not_authored";
            return null;
        }
        internal bool TrySample(LightstormOwnerFrame019 x, out Sprite visual)
        {
            // Maps rig pixels to world space: the rig point (128, 232) lands on the root, Y is
            // flipped, and the result is scaled. For example, (138, 232) maps to rootX + 7.7158.
            RigPoint019 World(RigPoint019 p) { return new RigPoint019(x.ActualRootX + (p.X - 128.0) * 0.7715827338129496, x.ActualRootY + (232.0 - p.Y) * 0.7715827338129496); }
            visual = null;
            // Frames that are not for the owner return here, before any state, including
            // OwnsVisibleFrame, is touched.
            if (owner == null && (x.ActorIdentity == null || !x.IsCurrentPlayer || x.Kind != "angela")) return false;
            if (owner != null && x.ActorIdentity != owner) return false;
            OwnsVisibleFrame = false;
            string reason = Scope(x);
            try {
                // Each value goes to Finite; any exception it raises reaches the catch below and
                // ends ownership.
                foreach (double value in new[] { x.DeltaSeconds, x.ActualDeltaX, x.ActualDeltaY, x.ActualPhaseAtEntry, x.ProjectedAimX, x.ProjectedAimY, x.Scale, x.Stride, x.ActualRootX, x.ActualRootY }) LightstormRigMath019.Finite(value);
                // The root may only hold still or move toward negative X along the axis, by at
                // most 22.5225 per frame, which is a quarter of the 90.09 stride, so the phase
                // advances by at most 0.25.
                if (x.DeltaSeconds < 0 || Math.Abs(x.ActualDeltaY) > 0.001 || x.ActualDeltaX > 0.000001 || Math.Abs(x.ActualDeltaX) > 22.5225) reason = "cross_axis_reversal_teleport_or_invalid_delta";
                if (reason != null) { Exit(reason); return false; }
                // Once blocked, later frames are refused even if they are back in scope.
                if (blockedUntilNewScope) { Status = "unsupported_boundary_baseline_until_explicit_detach"; return false; }
                if (owner != null && owner != x.ActorIdentity) { Exit("second_owner_refused"); return false; }
                bool created = owner == null;
                // On the first accepted frame, the owner is latched, the phase is taken from the
                // entry value, the mode is cycle if the root is already moving and quiet
                // otherwise, and the renderer is created.
                if (created) { owner = x.ActorIdentity; Phase = x.ActualPhaseAtEntry; mode = x.ActualDeltaX < -0.000001 ? "cycle" : "quiet"; Status = mode == "cycle" ? "initial_cycle_entry_unbridged_source_study" : "quiet_source_study"; renderer = new WholeFigureSurface019(Package, shader); }
                // Only one advance is made per frame number; sampling the same frame again poses
                // the rig without advancing the phase.
                bool positive = x.DeltaSeconds > 0 && lastPositiveFrame != x.Frame;
                if (positive) {
                    // Motion toward negative X raises the phase: a delta of -9.009 adds 0.1. The
                    // creating frame skips this step because the phase was just set.
                    if (!created) Phase -= x.ActualDeltaX / 90.09;
                    // Starting to move from quiet, or moving during a stop, ends ownership. A
                    // cycle whose root stops switches to stop, capturing the rates and the pose
                    // from the phase and lastRow.
                    if (mode == "quiet" && x.ActualDeltaX < -0.000001) { Exit("start_transfer_not_authored"); return false; }
                    if (mode == "stop" && Math.Abs(x.ActualDeltaX) > 0.000001) { Exit("moving_stop_or_reversal_not_authored"); return false; }
                    if (mode == "cycle" && Math.Abs(x.ActualDeltaX) <= 0.000001) { CapturedStopFrontWorldRate = MeasuredFrontWorldRate; CapturedStopRearWorldRate = MeasuredRearWorldRate; CapturedStopTipWorldRate = MeasuredTipWorldRate; stop = math.CaptureStop(Phase, lastRow); stopAge = 0; mode = "stop"; Status = "zero_root_stop_airborne_velocity_not_preserved"; }
                    else if (mode == "stop") stopAge += x.DeltaSeconds;
                    lastPositiveFrame = x.Frame; PositiveAdvances++;
                }
                // releaseMix runs from 0 to 11. During windup it eases in quadratically and stays
                // below 6; on the release frame it is exactly 6; during recovery it eases out and
                // is capped at 11. For example, with windup 0.4 and elapsed 0.2, it is 6 × 0.25 =
                // 1.5.
                double releaseMix = 0;
                if (x.OffensiveAction) {
                    LightstormRigMath019.Finite(x.ActionElapsed); LightstormRigMath019.Finite(x.ActualWindup); LightstormRigMath019.Finite(x.ActualRecovery);
                    // This exception lands in the catch, so a bad action clock ends ownership
                    // instead of crashing.
                    if (x.ActualWindup <= 0 || x.ActualRecovery <= 0 || x.ActionElapsed < 0) throw new InvalidOperationException("Missing actual offensive action clock");
                    if (releaseFrame == x.Frame) releaseMix = 6.0;
                    else if (x.ActionElapsed < x.ActualWindup) releaseMix = Math.Min(6.0 * Math.Pow(x.ActionElapsed / x.ActualWindup, 2.0), 5.999);
                    else releaseMix = Math.Min(6.0 + 6.0 * (1.0 - Math.Pow(1.0 - LightstormRigMath019.Unit((x.ActionElapsed - x.ActualWindup) / x.ActualRecovery), 2.0)), 11.0);
                }
                // A stop plays for 0.52 s and then becomes quiet, releasing the captured stop.
                if (mode == "cycle") math.Cycle(Phase, releaseMix, renderer.Pose);
                else if (mode == "stop") { stop.Sample(stopAge, releaseMix, renderer.Pose); if (stopAge >= 0.52) { mode = "quiet"; stop = null; Status = "quiet_after_zero_root_stop"; } }
                else math.Quiet(releaseMix, renderer.Pose);
                // Rates are measured from the pose just built; the first positive frame only seeds
                // the previous points.
                if (positive) {
                    RigPoint019 fw = World(renderer.Pose.Front.Sole), rw = World(renderer.Pose.Rear.Sole), tw = World(renderer.Pose.Tip);
                    if (hasPreviousPositivePose) { MeasuredFrontWorldRate = (fw - previousFrontWorld) * (1.0 / x.DeltaSeconds); MeasuredRearWorldRate = (rw - previousRearWorld) * (1.0 / x.DeltaSeconds); MeasuredTipWorldRate = (tw - previousTipWorld) * (1.0 / x.DeltaSeconds); HasMeasuredRates = true; }
                    previousFrontWorld = fw; previousRearWorld = rw; previousTipWorld = tw; hasPreviousPositivePose = true;
                }
                // The blend is kept so that a later stop capture starts from the last blend shown.
                lastRow = releaseMix; renderer.Render(); visual = renderer.Visual; OwnsVisibleFrame = true; return true;
            } catch (Exception exception) { Exit("rejected_baseline_retained:" + exception.Message); return false; }
        }
        /// <summary>
        /// NeedsExit is set only when a renderer exists, so that SyncBindings has something to
        /// restore and dispose.
        /// </summary>
        private void Exit(string reason) { Status = reason; OwnsVisibleFrame = false; NeedsExit = renderer != null; blockedUntilNewScope = true; }
        internal bool IsFrame(Sprite sprite) { return OwnsVisibleFrame && renderer != null && sprite == renderer.Visual; }
        internal bool TryLocalTip(object actor, out Vector3 local) { local = Vector3.zero; if (actor != owner || !OwnsVisibleFrame || renderer == null) return false; local = renderer.LocalTip; return true; }
        internal bool TryDeclaredLocalSoles(object actor, out Vector3 front, out Vector3 rear)
        {
            front = rear = Vector3.zero; if (actor != owner || !OwnsVisibleFrame || renderer == null) return false;
            // Unlike World, these sole offsets are relative to (128, 232) with Y flipped, but they
            // are not scaled.
            RigPose019 p = renderer.Pose; front = new Vector3((float)(p.Front.Sole.X - 128.0), (float)(232.0 - p.Front.Sole.Y), 0); rear = new Vector3((float)(p.Rear.Sole.X - 128.0), (float)(232.0 - p.Rear.Sole.Y), 0); return true;
        }
        /// <summary>
        /// If binding fails, Exit sets NeedsExit and the same call falls through to the restore
        /// step. The renderer is disposed even if Restore throws, but the owner stays latched and
        /// blocked.
        /// </summary>
        internal bool SyncBindings(SpriteRenderer body, Sprite freshBody, SpriteRenderer outline, Sprite freshOutline, SpriteRenderer shadow, Sprite freshShadow)
        {
            if (renderer == null) return false;
            if (OwnsVisibleFrame) { try { renderer.Bind(body, outline, shadow); return true; } catch (Exception exception) { Exit("binding_failed_baseline_required:" + exception.Message); } }
            if (NeedsExit) { try { renderer.Restore(body, freshBody, outline, freshOutline, shadow, freshShadow); } finally { renderer.Dispose(); renderer = null; stop = null; NeedsExit = false; } }
            return false;
        }
        /// <summary>
        /// This is the only path that clears the owner and the block, returning everything to the
        /// state after construction.
        /// </summary>
        internal void Detach(SpriteRenderer body, Sprite freshBody, SpriteRenderer outline, Sprite freshOutline, SpriteRenderer shadow, Sprite freshShadow)
        {
            OwnsVisibleFrame = false;
            try { if (renderer != null) renderer.Restore(body, freshBody, outline, freshOutline, shadow, freshShadow); }
            finally { if (renderer != null) renderer.Dispose(); renderer = null; owner = null; stop = null; mode = "none"; NeedsExit = false; blockedUntilNewScope = false; lastPositiveFrame = releaseFrame = -1; Phase = stopAge = lastRow = 0; HasMeasuredRates = hasPreviousPositivePose = false; }
        }
        /// <summary>
        /// Disposing the package while a renderer is alive throws, so Detach has to come first.
        /// </summary>
        public void Dispose() { if (renderer != null) throw new InvalidOperationException("Detach current renderers before package disposal"); Package.Dispose(); }
    }

    /// <summary>
    /// Static gate that decides whether an owner may be built at all; once rejected is set, it is
    /// never cleared.
    /// </summary>
    internal static class AnimationLightstormOwnerBridge019
    {
        private static string directory;
        private static SpriteSet validatedSet;
        private static bool rejected;
        internal static bool Requested { get; private set; }
        internal static string Status { get; private set; } = "not_requested";
        internal static void Configure(string[] arguments)
        {
            // Requested becomes true when the selector is present, even if its arguments are later
            // rejected.
            Requested = Array.IndexOf(arguments, AnimationLightstormOwner019.Selector) >= 0;
            if (!Requested) return;
            try { directory = AnimationLightstormOwner019.RequestedDirectory(arguments); Status = "requested_not_loaded"; }
            catch (Exception exception) { rejected = true; Status = "arguments_rejected_baseline_retained:" + exception.Message; Debug.LogWarning("LIGHTSTORM_OWNER019_REJECT: " + exception.Message); }
        }
        internal static void ValidateBaseline(SpriteSet set, string kind)
        {
            if (!Requested || rejected || kind != "angela") return;
            // Keeps this exact set so that Create accepts only the same instance.
            try { ValidateExactBaseline(set); validatedSet = set; Status = "baseline_W_validated_not_loaded"; }
            catch (Exception exception) { rejected = true; Status = "baseline_rejected:" + exception.Message; Debug.LogWarning("LIGHTSTORM_OWNER019_REJECT: " + exception.Message); }
        }
        private static void Need(bool value, string reason) { if (!value) throw new InvalidOperationException(reason); }
        private static void ValidateExactBaseline(SpriteSet set)
        {
            // The scale check uses a float tolerance against the same scale constant the owner
            // uses.
            Need(set != null && !set.rendered && !set.lumaKey && Mathf.Abs(set.scale - 0.7715827f) < 0.00001f, "Published expanded Lightstorm route/scale changed");
            Texture2D walk = Resources.Load<Texture2D>("characters/locomotion34/angela_walk");
            Texture2D attack = Resources.Load<Texture2D>("characters/expanded26/angela_attack");
            Need(walk != null && walk.width == 1048 && walk.height == 1240 && attack != null && attack.width == 1592 && attack.height == 1424, "Published own-W atlas dimensions changed");
            ValidateFrames019(set, walk, attack);
        }
        private static void ValidateFrames019(SpriteSet set, Texture2D walk, Texture2D attack)
        {
            Need(!SpriteLibrary.DisableFixes, "The published pivot-fix route is required");
            Clip walkClip, attackClip, quiet;
            Need(set.TryGetExact("walk", "W", out walkClip) && walkClip.frames.Length == 8 && walkClip.loop, "Own-W walk catalogue changed");
            Need(set.TryGetExact("attack", "W", out attackClip) && attackClip.frames.Length == 5 && attackClip.Contact == 2, "Own-W action catalogue changed");
            // Each walk and attack frame must sit at a fixed rectangle and pivot in its atlas, at
            // 1 pixel per unit.
            Frame(set, "walk", 0, walk, new Rect(2, 793, 108, 135), new Vector2(65, 1)); Frame(set, "walk", 1, walk, new Rect(133, 796, 115, 132), new Vector2(64, 0));
            Frame(set, "walk", 2, walk, new Rect(264, 795, 126, 133), new Vector2(69, 1)); Frame(set, "walk", 3, walk, new Rect(395, 794, 118, 134), new Vector2(67, 0));
            Frame(set, "walk", 4, walk, new Rect(526, 795, 114, 133), new Vector2(68, 1)); Frame(set, "walk", 5, walk, new Rect(657, 794, 109, 134), new Vector2(66, 1));
            Frame(set, "walk", 6, walk, new Rect(788, 798, 108, 130), new Vector2(69, 0)); Frame(set, "walk", 7, walk, new Rect(919, 796, 107, 132), new Vector2(69, 1));
            Frame(set, "attack", 0, attack, new Rect(2, 919, 125, 147), new Vector2(77, 1)); Frame(set, "attack", 1, attack, new Rect(2, 919, 125, 147), new Vector2(77, 1));
            Frame(set, "attack", 2, attack, new Rect(1395, 919, 115, 147), new Vector2(66, 1)); Frame(set, "attack", 3, attack, new Rect(1395, 919, 115, 147), new Vector2(66, 1)); Frame(set, "attack", 4, attack, new Rect(1395, 919, 115, 147), new Vector2(66, 1));
            // Idle, hurt and death must each be a single frame painted the same as the last attack
            // frame.
            foreach (string state in new[] { "idle", "hurt", "death" }) Need(set.TryGetExact(state, "W", out quiet) && quiet.frames.Length == 1 && SpriteSet.SamePaintedFrame(quiet.frames[0], attackClip.frames[4]), "Own-W quiet/fallback source changed");
        }
        private static void Frame(SpriteSet set, string state, int index, Texture2D texture, Rect rect, Vector2 pivot) { Sprite sprite = set.Get(state, "W").frames[index]; Need(sprite != null && sprite.texture == texture && sprite.rect == rect && sprite.pivot == pivot && sprite.pixelsPerUnit == 1, "Published own-W frame differs: " + state + "/" + index); }
        internal static AnimationLightstormOwner019 Create(Actor actor, SpriteSet set)
        {
            // Serves only the game's hero when it is a player "angela" and uses the validated
            // sprite set.
            if (!Requested || rejected || actor == null || !actor.isPlayer || actor.kind != "angela" || actor.game == null || actor.game.hero != actor || set != validatedSet) return null;
            // A missing or unsupported shader, or a package that fails to load, marks the bridge
            // as rejected, and Create returns null for every later call.
            try { Shader shader = Resources.Load<Shader>("animation_review004/DariusContinuous004"); Need(shader != null && shader.isSupported, "Existing two-pass compositor unavailable"); AnimationLightstormOwner019 owner = new AnimationLightstormOwner019(directory, shader); Status = "exact017_loaded_native_actor_not_yet_visible"; return owner; }
            catch (Exception exception) { rejected = true; Status = "package_rejected_baseline_retained:" + exception.Message; Debug.LogWarning("LIGHTSTORM_OWNER019_REJECT: " + exception.Message); return null; }
        }
    }
}
