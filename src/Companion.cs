/*
 * Drives a dog companion that follows the hero, targets the nearest foe the hero can see, runs up
 * to it and bites it, and animates itself from an eight-direction sprite sheet. Create builds the
 * object, slices one frame clip per action and direction from a JSON-described sheet, lets
 * prototype clips replace matching ones, and adds shadow and art renderers; the owner then calls
 * Tick every frame. BasicAttack and Tick share the bite timers: a bite arms a 0.22 s windup whose
 * expiry may deal damage, while biteTime holds the 0.5 s lunge pose and stops walking. When
 * tracing is on, each stage is reported to AnimationCompanionPreview005, which may also supply the
 * drawn frame.
 */
using System.Collections.Generic;
using UnityEngine;

namespace SeltaVik {
    public class Companion : MonoBehaviour {
        private Hero hero;
        private Game game;
        private SpriteRenderer art, shadow;
        /// <summary>
        /// Clips keyed "action_DIR", such as "walk_SW"; Tick indexes this without checking, so
        /// every action and direction pair built in Create must be present.
        /// </summary>
        private readonly Dictionary<string, Sprite[]> clips = new Dictionary<string, Sprite[]>();
        /// <summary>
        /// World distance covered by one full gait cycle for a state; states without an entry use
        /// 85 units in Tick.
        /// </summary>
        private readonly Dictionary<string, float> visualStrides = new Dictionary<string, float>();
        private Foe target, biteTarget;
        /// <summary>
        /// think counts down to the next target search, windup to the bite landing, and biteTime
        /// through the lunge pose; clock is the time since the current action began, stride is the
        /// 0–1 gait phase, and pathClock limits how often the path is replanned.
        /// </summary>
        private float think, cooldown, windup, biteTime, clock, stride, pathClock;
        private bool moving, bitePreview005, biteTrace005;
        private Vector2 facing = Vector2.down, pathGoal;
        private string lastAction = "";
        /// <summary>
        /// Direction index kept between frames by V.StableDir; Tick maps it into Dirs through its
        /// own table.
        /// </summary>
        private int direction = 2;
        private readonly List<Vector2> path = new List<Vector2>();
        /// <summary>
        /// Clip key suffixes and Pose's dir argument both use this order.
        /// </summary>
        private static readonly string[] Dirs = { "S", "SW", "W", "NW", "N", "NE", "E", "SE" };

        /// <summary>
        /// Maps a sheet row (0 idle, 1–2 run, 3 bite) and a Dirs index to a cell, with x picking
        /// the poses entry and y the pose inside it, so some directions reuse a neighbour's pose:
        /// row 0 with SW gives (0,7), row 1 with S falls back to idle (0,0), and row 3 with NW
        /// gives (1,5).
        /// </summary>
        private static Vector2Int Pose(int row, int dir) {
            if (row == 0) return new Vector2Int(0, new[] { 0, 7, 2, 3, 4, 3, 6, 1 }[dir]);
            if (row == 1 || row == 2) return dir == 0 ? new Vector2Int(0, 0) : new Vector2Int(row, new[] { 0, 7, 6, 5, 4, 3, 1, 0 }[dir]);
            return dir == 3 || dir == 5 ? new Vector2Int(1, dir == 3 ? 5 : 3) : new Vector2Int(3, new[] { 0, 6, 5, 5, 4, 3, 2, 1 }[dir]);
        }

        public static Companion Create(Game g, Hero owner, Transform parent) {
            GameObject o = new GameObject("Bitsy"); o.transform.SetParent(parent, false);
            Companion c = o.AddComponent<Companion>(); c.game = g; c.hero = owner;
            // The companion is placed 42 units right and 22 down from the owner via world.Sweep
            // with radius 10; Teleport and Tick's long-range jump use the same placement.
            c.transform.position = g.world.Sweep(owner.Position, owner.Position + new Vector2(42f, -22f), 10f);
            Texture2D tex = Resources.Load<Texture2D>("companions/cast/bitsy");
            // The cast sheet is preferred; this flag also selects the matching frames file and
            // changes how cells are addressed below.
            bool cast = tex != null;
            if (tex == null) tex = Resources.Load<Texture2D>("companions/painted/bitsy");
            // Dog sheet: 8 directions × rows (0 idle, 1-2 run, 3 bite).
            Dictionary<string, object> sheet = Json.Load(cast ? "companions/cast/frames" : "companions/painted/frames");
            Dictionary<string, object> dog = J.Obj(J.Obj(sheet, "dogs"), "bitsy");
            List<object> glyphs = J.Arr(dog, "poses");
            Vector2 anchor = J.V2(J.Get(sheet, "anchor"));
            // Each action lists one sheet row per frame; the bite's six frames at 12 fps last 0.5
            // s, the same as biteTime.
            var rows = new Dictionary<string, int[]> { { "idle", new[] { 0 } }, { "walk", new[] { 1, 0, 1, 2 } }, { "run", new[] { 1, 2, 1, 2 } }, { "bite", new[] { 1, 2, 3, 3, 1, 0 } } };
            // Builds 4 actions × 8 directions = 32 clips.
            foreach (KeyValuePair<string, int[]> kv in rows) for (int d = 0; d < 8; d++) {
                Sprite[] set = new Sprite[kv.Value.Length];
                for (int i = 0; i < set.Length; i++) {
                    // On the cast sheet the cell is simply (row, direction), except for direction
                    // 2 (W), which goes through Pose as on the painted sheet.
                    Vector2Int cell = cast && d != 2 ? new Vector2Int(kv.Value[i], d) : Pose(kv.Value[i], d);
                    var pose = J.Obj(J.Arr(glyphs[cell.x])[cell.y]);
                    set[i] = SpriteLibrary.Frame(tex, J.R(J.Get(pose, "region")), J.R(J.Get(pose, "margin")), anchor);
                }
                c.clips[kv.Key + "_" + Dirs[d]] = set;
            }
            // Prototype clips replace only keys already built, so missing ones keep the sheet
            // frames; a positive strideWorld also replaces the 85-unit default.
            if (!AnimationCompanionPreview005.Requested) {
                SpriteSet prototype = new SpriteSet(); SpriteLibrary.ApplyAnimationPrototype(prototype, "bitsy");
                foreach (KeyValuePair<string, Clip> kv in prototype.clips) {
                    if (c.clips.ContainsKey(kv.Key)) {
                        c.clips[kv.Key] = kv.Value.frames;
                        if (kv.Value.strideWorld > 0f) c.visualStrides[kv.Key] = kv.Value.strideWorld;
                    }
                }
            }
            c.biteTrace005 = AnimationCompanionPreview005.TraceRequested || AnimationCompanionPreview005.Requested;
            // TryLoad receives the same clip table, scale and anchor, and its result decides
            // whether Tick asks for preview samples at all.
            c.bitePreview005 = AnimationCompanionPreview005.TryLoad(c, c.clips, tex, J.F(dog, "scale", 0.44f), anchor);
            c.shadow = Art.Renderer(o.transform, "Shadow", Art.Glow, Art.SpriteMat, -30990); c.shadow.color = new Color(0f, 0f, 0f, 0.7f);
            Art.Fit(c.shadow, new Vector2(56f, 22f));
            // "idle_S" always exists here because the loop above builds every key.
            c.art = Art.Renderer(o.transform, "Art", c.clips["idle_S"][0], Art.CharacterMat);
            var art = c.art.transform;
            art.localScale = Vector3.one * J.F(dog, "scale", 0.44f);
            return c;
        }

        void OnDestroy() {
            if (biteTrace005) AnimationCompanionPreview005.Forget(this);
        }

        public Vector2 Position => transform.position;
        CompanionCharacter001 characterModel;
        /// <summary>
        /// Created on first access and reused afterwards.
        /// </summary>
        public CompanionCharacter001 character => characterModel ??= new CompanionCharacter001();
        public int tintType => character.ThreeStateModel001().TintType;
        // The bite's lunge runs on biteTime.
        public float dashT => biteTime;

        /// <summary>Starts a bite at the current target, as Tick does once one is in reach.</summary>
        public void BasicAttack() {
            // Same bite start as Tick's; here there is no 52-unit reach check, so a distant bite
            // is begun and then misses at windup end.
            if (!Available(target) || cooldown > 0f) return;
            Vector2 pos = transform.position;
            facing = (target.Position - pos).normalized; windup = 0.22f; biteTime = 0.5f; cooldown = 1.25f; biteTarget = target; clock = 0f;
            if (biteTrace005) AnimationCompanionPreview005.NotifyBegin(this, pos, facing);
        }

        /// <summary>
        /// Only the target and path are cleared; cooldown, windup and biteTime carry on, so a bite
        /// already under way still resolves.
        /// </summary>
        public void Teleport(Vector2 near) {
            Vector2 spot = game.world.NearestWalkable(near, 10f);
            transform.position = game.world.Sweep(spot, spot + new Vector2(42f, -22f), 10f);
            target = null; path.Clear(); pathClock = 0f;
            if (biteTrace005) AnimationCompanionPreview005.NotifyUnavailable(this, "teleport; physical timers retained");
        }

        /// <summary>
        /// Range and sight are measured from the hero, not the companion; Tick uses this both to
        /// pick targets and to drop them.
        /// </summary>
        private bool Available(Foe foe) {
            return foe != null && !foe.dead && Vector2.Distance(foe.Position, hero.Position) < 300f && game.world.ClearSight(hero.Position, foe.Position);
        }

        public void Tick(float dt) {
            Vector2 pos = transform.position, before = pos;
            // While the hero is dead the art is hidden and Tick returns before any timer, so every
            // timer stays frozen.
            art.enabled = shadow.enabled = !hero.dead;
            if (hero.dead) {
                if (biteTrace005) AnimationCompanionPreview005.NotifyUnavailable(this, "owner_dead; art hidden; physical timers retained");
                return;
            }
            cooldown = Mathf.Max(0f, cooldown - dt);
            biteTime = Mathf.Max(0f, biteTime - dt);
            think -= dt;
            // Targets are searched every 0.25 s rather than every frame.
            if (think <= 0f) {
                think = 0.25f;
                if (!Available(target)) target = null;
                if (target == null) {
                    // The search radius is 260 but Available allows 300, so a foe stays targeted
                    // while drifting between 260 and 300; the closest to the hero wins, e.g. foes
                    // at 120 and 200 pick the one at 120.
                    float best = 260f;
                    foreach (Foe f in game.Enemies()) {
                        float dist = Vector2.Distance(f.Position, hero.Position);
                        if (dist < best && Available(f)) { target = f; best = dist; }
                    }
                }
            }
            // When windup crosses zero this tick, the bite lands only if biteTarget is still
            // available, within 62 units of the companion and in its sight; otherwise it misses
            // silently. windup then stays negative, so it cannot land twice.
            if (windup > 0f) {
                windup -= dt; bool crossed = false;
                if (windup <= 0f && Available(biteTarget) && Vector2.Distance(biteTarget.Position, pos) < 62f && game.world.ClearSight(pos, biteTarget.Position)) {
                    // Damage is 22% of the hero's power.
                    biteTarget.TakeDamage(hero.Power() * 0.22f, pos, false, "physical"); crossed = true;
                    if (biteTrace005) AnimationCompanionPreview005.NotifyDamage(this, pos, biteTarget.Position);
                    game.Burst(biteTarget.Position + new Vector2(0f, 22f), 35f, V.Hex("a6d4ff", 1f), 0.16f, 3, V.Angle(facing), false, false);
                    biteTarget = null;
                }
                if (windup <= 0f && biteTrace005)
                    AnimationCompanionPreview005.NotifyWindupCross(this, crossed);
            }
            if (!Available(target)) target = null;
            // When there is no foe, the companion heads for a point 58 units behind the hero and
            // 36 to one side.
            Vector2 seek = game.world.Sweep(hero.Position, hero.Position - hero.facing * 58f + V.Orthogonal(hero.facing) * 36f, 10f);
            if (target != null) seek = target.Position;
            float gap = Vector2.Distance(pos, seek);
            float stop = target != null ? 42f : 16f;
            // Bites start within 52 units but land out to 62, so the foe can move 10 units during
            // the windup and still be hit.
            if (target != null && gap < 52f && cooldown <= 0f && game.world.ClearSight(pos, target.Position)) {
                facing = (target.Position - pos).normalized; windup = 0.22f; biteTime = 0.5f; cooldown = 1.25f; biteTarget = target; clock = 0f;
                if (biteTrace005) AnimationCompanionPreview005.NotifyBegin(this, pos, facing);
            }
            moving = false;
            // No walking while biteTime runs; the lunge is only an art offset.
            if (gap > stop && biteTime <= 0f) {
                float speed = hero.stats.speed * (gap > 220f ? 1.45f : 1.1f);
                Vector2 aim = seek;
                pathClock -= dt;
                // The straight line is used whenever traversable; otherwise the path is replanned
                // at most every 0.3 s, or at once if the goal moved more than 60 units.
                if (!game.world.CanTraverse(pos, seek, 10f)) {
                    if (pathClock <= 0f || Vector2.Distance(pathGoal, seek) > 60f) {
                        path.Clear(); path.AddRange(game.world.FindPath(pos, seek, false, 10f));
                        pathGoal = seek; pathClock = 0.3f;
                    }
                    while (path.Count > 1 && Vector2.Distance(pos, path[0]) < 12f && game.world.CanTraverse(pos, path[1], 10f)) path.RemoveAt(0);
                    if (path.Count > 0) aim = path[0];
                } else path.Clear();
                // The step is the smallest of distance to the waypoint, distance left to the stop
                // ring, and speed·dt; with gap 44, stop 42 and speed·dt 5 it is 2.
                Vector2 next = (aim - pos).normalized * Mathf.Min(Vector2.Distance(pos, aim), Mathf.Min(gap - stop, speed * dt));
                // Beyond 900 units the companion jumps beside the hero with a burst at each end
                // instead of walking.
                if (gap > 900f) {
                    game.Burst(pos + new Vector2(0f, 18f), 30f, V.Hex("a6d4ff", 1f), 0.18f, 5, 0f, false, false);
                    pos = game.world.Sweep(hero.Position, hero.Position + new Vector2(42f, -22f), 10f);
                    game.Burst(pos + new Vector2(0f, 18f), 30f, V.Hex("a6d4ff", 1f), 0.18f, 5, 0f, false, false);
                    path.Clear(); pathClock = 0f;
                } else pos = game.world.Move(pos, next, 10f);
                facing = next.sqrMagnitude > 0.001f ? next.normalized : facing; moving = true;
            }
            transform.position = pos;
            // When idle with no target, the companion copies the hero's facing.
            if (!moving && biteTime <= 0f && target == null && hero.facing.sqrMagnitude > 0.001f)
                facing = hero.facing.normalized;
            direction = V.StableDir(direction, facing);
            // Converts StableDir's index into a Dirs index; e.g. direction 2 becomes 0, "S".
            int d = new[] { 6, 7, 0, 1, 2, 3, 4, 5 }[direction];
            float travelled = Vector2.Distance(before, pos);
            // Being blocked by walls (moving 0.1 units or less) shows idle instead of walking.
            moving = moving && travelled > 0.1f;
            string act = biteTime > 0f ? "bite" : moving ? (gap > 220f ? "run" : "walk") : "idle";
            string state = act + "_" + Dirs[d];
            Sprite[] frames = clips[state];
            float rowWorldStride = visualStrides.TryGetValue(state, out float s) ? s : 85f;
            // Single-tick jumps of 400 units or more do not advance the gait phase; e.g.
            // travelling 4.25 units with an 85-unit stride adds 0.05.
            if (travelled < 400f)
                stride = Mathf.Repeat(stride + travelled / rowWorldStride, 1f);
            // Resetting clock makes each new action start from its first frame.
            if (act != lastAction) { clock = 0f; lastAction = act; }
            clock += dt;
            // The bite plays at 12 fps and holds its last frame; walking and running pick the
            // frame from stride (0.6 with 4 frames gives frame 2); idle loops at 3 fps.
            int frame = act == "bite" ? Mathf.Min(frames.Length - 1, (int)(clock * 12f))
                : (moving ? (int)(stride * frames.Length) : (int)(clock * 3f)) % frames.Length;
            Sprite sample = null;
            int ledger = -1;
            bool preview = bitePreview005 && AnimationCompanionPreview005.TrySample(this, state, biteTime, out sample, out ledger);
            art.sprite = preview ? sample : frames[frame];
            float roam = moving ? 0f : Mathf.Sin(clock * 2.2f) * 0.6f;
            // pulse rises 0→1→0 over the 0.5 s bite; at biteTime 0.25 it is sin(π/2) = 1, pushing
            // the art 5 units along facing.
            float pulse = biteTime > 0f ? Mathf.Sin((1f - biteTime / 0.5f) * Mathf.PI) : 0f;
            // Preview frames are drawn with no bob or lunge offset.
            art.transform.localPosition = preview ? Vector3.zero : new Vector3(facing.x * pulse * 5f, roam + facing.y * pulse * 5f);
            art.transform.localRotation = Quaternion.identity;
            art.sortingOrder = Depth.Of(pos.y);
            if (biteTrace005)
                AnimationCompanionPreview005.NotifyRendered(this, art, state, biteTime, preview, ledger);
        }
    }

    // What the companion's appearance model reports: Bitsy has one tint, no moonlit hue, no muzzle
    // flash and wears no gear look.
    public sealed class CompanionCharacter001 {
        public sealed class Model001 { public int TintType; }
        public float BasicFlash => 0f;
        public bool CompanionUsesMoonlitHue001() => false;
        /// <summary>
        /// A new model is returned on every call; Companion reads only TintType.
        /// </summary>
        public Model001 ThreeStateModel001() => new Model001 { TintType = 0 };
        public string CompanionGearReplacementKey001() => "";
        public bool CompanionGearReplacementReady001() => false;
        public bool CompanionGearFactoryFallback001() => true;
    }
}
