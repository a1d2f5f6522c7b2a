/*
 * Runs short-lived hostile visual effects. One runner per world hands out pooled sprite renderers
 * and lights as layers. Each LateUpdate in Play mode it advances every layer, and when a layer's
 * life ends its renderer goes back to the pool it came from. Callers create a layer with Layer,
 * Ghost or Light and shape it with L's chaining setters, which only set fields that later
 * LateUpdate passes read. MiniArena turns a room rectangle into a four-corner iso polygon, answers
 * containment and clamp queries, and shows its border only between Lock and Release.
 * PerfectedSignal is a standalone marker that animates for a fixed time and then destroys itself.
 */
using System;
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.Rendering;
using Object = UnityEngine.Object;

namespace SeltaVik
{
    /// <summary>
    /// Presentation-only runner for hostile/scenario telegraphs and impacts. It does not change damage, boss resources,
    /// targeting, or summon counts; every layer retires itself and returns pooled renderers/lights.
    /// </summary>
    public class HostileVfxRunner : MonoBehaviour
    {
        /// <summary>
        /// Live-layer limit used by Room. Ghost and Light check it themselves; Layer does not, so
        /// callers of Layer consult Room first.
        /// </summary>
        public const int Cap = 700;
        public float Clock4641 => clock;

        /// <summary>
        /// Shared runner; Get replaces it whenever it no longer sits under the current world's
        /// transform.
        /// </summary>
        static HostileVfxRunner instance;
        readonly List<L> live = new();
        readonly Stack<SpriteRenderer> worldPool = new();
        readonly Stack<SpriteRenderer> fxPool = new();
        /// <summary>
        /// Maps each key to the runner clock time at which Throttle last accepted it.
        /// </summary>
        readonly Dictionary<object, float> throttle = new();
        /// <summary>
        /// Advances only during Play mode, by at most 0.1 s per frame, so throttle intervals follow
        /// paused-aware game time.
        /// </summary>
        float clock;
        int peak;
        public static int LiveLayers => instance != null ? instance.live.Count : 0;
        public static int PeakLayers => instance != null ? instance.peak : 0;
        public static int GhostsMade { get; private set; }
        /// <summary>
        /// Returns null when there is no game or world, so callers must handle a missing runner.
        /// </summary>
        public static HostileVfxRunner Get()
        {
            var g = Game.I;
            if (g == null || g.world == null) return null;
            if (instance == null || instance.transform.parent != g.world.transform)
            {
                var go = new GameObject("HostileVfx");
                go.transform.SetParent(g.world.transform, false);
                instance = go.AddComponent<HostileVfxRunner>();
            }
            return instance;
        }

        /// <summary>
        /// With 699 live layers, Room(1) is true (700 &lt;= 700) but Room(2) is false.
        /// </summary>
        public bool Room(int layers) => live.Count + layers <= Cap;
        /// <summary>
        /// Returns true for a null key, or for a key not accepted within the last interval seconds.
        /// Example: accepted at 3.0 with interval 0.5, a call at 3.3 fails and one at 3.5 passes.
        /// </summary>
        public bool Throttle(object key, float interval)
        {
            if (key == null) return true;
            if (throttle.TryGetValue(key, out float last) && clock - last < interval) return false;
            throttle[key] = clock;
            // Past 256 keys the whole table is cleared, so every key becomes eligible again at
            // once.
            if (throttle.Count > 256) throttle.Clear();
            return true;
        }

        /// <summary>
        /// Pops from the pool matching fx, skipping entries whose objects were destroyed, and
        /// builds a new renderer only when that pool is empty.
        /// </summary>
        SpriteRenderer Take(bool fx)
        {
            var pool = fx ? fxPool : worldPool;
            while (pool.Count > 0)
            {
                var s = pool.Pop();
                if (s != null) { s.gameObject.SetActive(true); return s; }
            }
            var r = Art.Renderer(transform, fx ? "VfxFx" : "VfxGround", null, Art.AdditiveMat);
            // Only fx renderers move to the fx layer; ground ones keep their default layer.
            if (fx) r.gameObject.layer = Presentation.FxLayer;
            return r;
        }

        void Track()
        {
            if (live.Count > peak) peak = live.Count;
        }

        /// <summary>Plays one image layer after an optional delay.</summary>
        public L Layer(Sprite sprite, bool fx, bool additive, Vector2 at, float life, float delay = 0)
        {
            var r = Take(fx);
            // Pooled renderers keep their earlier sprite, flips, material and order, so each is
            // reassigned below before reuse.
            VfxMotion2400.Reset(r);
            r.sprite = sprite;
            r.flipX = r.flipY = false;
            r.sharedMaterial = additive ? Art.AdditiveMat : Art.SpriteMat;
            // Fx layers sort far above ground layers.
            r.sortingOrder = fx ? 26020 : -30744;
            // Stays hidden until LateUpdate has applied the layer's first frame, which happens
            // only after any delay runs out.
            r.enabled = false;
            // Life is floored at 0.02 s so the progress p = age / life in LateUpdate never divides
            // by zero.
            var l = new L { r = r, fx = fx, additive = additive, pos = at, life = Mathf.Max(0.02f, life), delay = delay };
            r.transform.position = at;
            live.Add(l);
            Track();
            return l;
        }

        /// <summary>Visible afterimage for boss dashes. Allocation still comes from the shared runner/capacity cap.</summary>
        public void Ghost(SpriteRenderer body, Color c, float life)
        {
            // Silently does nothing at the cap, and the ghost is not counted.
            if (!Room(1)) return;
            var r = Take(false);
            VfxMotion2400.Reset(r);
            r.sprite = body.sprite;
            r.flipX = body.flipX;
            r.flipY = body.flipY;
            r.sharedMaterial = Art.AdditiveMat;
            // One below the body so the afterimage draws behind it.
            r.sortingOrder = body.sortingOrder - 1;
            r.enabled = false;
            // The ghost's transform is set relative to the runner, so the body's world scale is
            // divided by the runner's world scale. Example: body 2 under a runner at 0.5 gives
            // local scale 4. The 0.0001 floor avoids a zero divisor.
            var hostScale = transform.lossyScale;
            var bodyScale = body.transform.lossyScale;
            // keepScale makes LateUpdate hold this fixed pose instead of fitting a size. The fade
            // runs from .55 to 0 with curve 1.2, and Tint sets both colour ends.
            var pose = new L
            {
                r = r,
                pos = body.transform.position,
                life = life,
                keepScale = true,
                rot0 = body.transform.eulerAngles.z,
                scale = new Vector3(
                    bodyScale.x / Mathf.Max(0.0001f, hostScale.x),
                    bodyScale.y / Mathf.Max(0.0001f, hostScale.y),
                    1),
            }.Fade(.55f, 0, 1.2f).Tint(c);
            r.transform.position = pose.pos;
            live.Add(pose);
            Track();
            GhostsMade++;
        }

        /// <summary>Bounded telegraph/flash light that disappears with its visual layer.</summary>
        public void Light(Vector2 at, Color c, float radius, float intensity, float life)
        {
            // Lights are not pooled: each call builds its own object, and Retire destroys the
            // parent of the light's transform.
            if (!Room(1)) return;
            var go = new GameObject("VfxLight");
            go.transform.SetParent(transform, false);
            go.transform.position = at;
            var r = Lights.Attach(go.transform, c, radius, intensity);
            live.Add(new L { r = r, isLight = true, pos = at, life = life, lightRadius = radius, lightIntensity = intensity, c0 = c, c1 = c });
            Track();
        }

        /// <summary>
        /// Nothing ages outside Play mode. dt is capped at 0.1 s so one long frame cannot skip most
        /// of a layer's life.
        /// </summary>
        void LateUpdate()
        {
            var g = Game.I;
            if (g == null || g.mode != GameMode.Play) return;
            float dt = Mathf.Min(Time.deltaTime, .1f);
            clock += dt;
            // Iterating backwards lets RemoveAt drop entries without shifting ones not yet
            // visited.
            for (int i = live.Count - 1; i >= 0; i--)
            {
                var l = live[i];
                // A renderer destroyed elsewhere drops its layer without returning anything to a
                // pool.
                if (l.r == null) { live.RemoveAt(i); continue; }
                // On the frame the delay runs out, the layer still ages by the full dt; the
                // leftover delay is not carried over.
                if (l.delay > 0) { l.delay -= dt; if (l.delay > 0) continue; }
                l.age += dt;
                if (l.age >= l.life) { Retire(l); live.RemoveAt(i); continue; }
                float p = l.age / l.life;
                if (l.isLight)
                {
                    // Intensity falls as (1 - p)^1.6, so at p = 0.5 it is about 33% of the start
                    // value.
                    Lights.Set(l.r, l.c0, l.lightRadius, l.lightIntensity * Mathf.Pow(1 - p, 1.6f));
                    continue;
                }
                // Frames are spread evenly over life. With 4 frames at p = 0.6 the index is 2, and
                // the Min keeps p near 1 on the last frame.
                if (l.frames1465 != null) l.r.sprite = l.frames1465[Mathf.Min(l.frames1465.Length - 1, (int)(p * l.frames1465.Length))];
                // Drag scales velocity down each frame, clamped at zero so a large drag * dt stops
                // the layer rather than reversing it.
                if (l.drag > 0) l.vel *= Mathf.Max(0, 1 - l.drag * dt);
                l.vel.y += l.gravity * dt;
                l.pos += l.vel * dt;
                var tr = l.r.transform;
                tr.position = l.pos;
                if (l.keepScale)
                {
                    tr.localScale = l.scale;
                    tr.localRotation = Quaternion.Euler(0, 0, l.rot0);
                }
                else if (l.stretch)
                {
                    float speed = l.vel.magnitude;
                    tr.localRotation = Quaternion.Euler(0, 0, Mathf.Atan2(l.vel.y, l.vel.x) * Mathf.Rad2Deg);
                    // Stretch layers point along their velocity and lengthen with speed. At 380
                    // units/s the length is 1.45 × stretchSize.x, and it halves by the end of life
                    // while the width stays fixed.
                    Art.Fit(l.r, new Vector2(l.stretchSize.x * (.45f + Mathf.Min(1.6f, speed / 380)) * (1 - p * .5f), l.stretchSize.y));
                }
                else
                {
                    tr.localRotation = Quaternion.Euler(0, 0, l.rot0 + l.spin * l.age);
                    // Ease-out size curve: at p = 0.5, e = 0.75, so most of the growth happens
                    // early.
                    float e = 1 - (1 - p) * (1 - p);
                    Art.Fit(l.r, Vector2.Lerp(l.s0, l.s1, e));
                }
                // Power above 1 keeps alpha near a0 longer before it drops. a1 defaults to 0, so
                // unconfigured layers fade out.
                float a = Mathf.Lerp(l.a0, l.a1, Mathf.Pow(p, l.power));
                // Optional linear fade-in over the first inTime seconds, multiplied on top of the
                // fade curve.
                if (l.inTime > 0 && l.age < l.inTime) a *= l.age / l.inTime;
                var col = Color.Lerp(l.c0, l.c1, p);
                l.r.color = new Color(col.r, col.g, col.b, a);
                // Motion surfaces skip keepScale layers such as ghosts. The slam-trail variant
                // runs only when the trail flag and the Trail family are both set.
                if (l.motionSurface2401 && !l.isLight && !l.keepScale)
                {
                    if (l.motionTrail4366 && l.motionFamily2401 == VfxMotion2400.Family.Trail) VfxMotion2400.ApplySlamTrail4366(l.r, p);
                    else VfxMotion2400.Apply(l.r, p, l.motionFamily2401);
                }
                // The renderer is enabled only after position, size and colour are all applied.
                if (!l.r.enabled) l.r.enabled = true;
            }
        }

        void Retire(L l)
        {
            // Lights are destroyed with their host object. Image renderers are hidden, deactivated
            // and pushed back to the pool matching their fx flag.
            if (l.isLight) { if (l.r != null) Object.Destroy(l.r.transform.parent.gameObject); return; }
            l.r.enabled = false;
            l.r.gameObject.SetActive(false);
            (l.fx ? fxPool : worldPool).Push(l.r);
        }

        /// <summary>One generic troupe VFX instance.</summary>
        public class L
        {
            /// <summary>
            /// For light layers this holds what Lights.Attach returned, and isLight routes it away
            /// from sprite handling and pooling.
            /// </summary>
            public SpriteRenderer r;
            public bool fx, additive, isLight, stretch, keepScale;
            public float life, delay, age, gravity, drag, inTime, rot0, spin, lightRadius, lightIntensity, a1;
            public Vector2 pos, vel, stretchSize;
            public float power = 1;
            public float a0 = 1;
            public Vector2 s0 = Vector2.one * 64, s1 = Vector2.one * 64;
            public Vector3 scale = Vector3.one;
            public Color c0 = Color.white, c1 = Color.white;
            /// <summary>
            /// Records that TintTo was called, so a later Tint keeps the end colour. This makes the
            /// two setters order-independent.
            /// </summary>
            bool tintTo;
            public Sprite[] frames1465;
            internal bool motionTrail4366, motionSurface2401;
            internal VfxMotion2400.Family motionFamily2401;
            internal L MotionSurface2400(VfxMotion2400.Family family) { motionSurface2401 = true; motionFamily2401 = family; return this; }
            internal L MotionTrail4366() { motionTrail4366 = true; return MotionSurface2400(VfxMotion2400.Family.Trail); }
            public L Size(float from, float to) { s0 = Vector2.one * from; s1 = Vector2.one * to; return this; }
            public L Size(Vector2 from, Vector2 to) { s0 = from; s1 = to; return this; }
            public L Fade(float from, float to, float curve = 1) { a0 = from; a1 = to; power = curve; return this; }
            public L In(float t) { inTime = t; return this; }
            public L Tint(Color c) { c0 = c; if (!tintTo) c1 = c; return this; }
            public L TintTo(Color c) { c1 = c; tintTo = true; return this; }
            public L Spin(float startDeg, float degPerSecond) { rot0 = startDeg; spin = degPerSecond; return this; }
            public L Move(Vector2 velocity, float gravityY, float dragPerSecond) { vel = velocity; gravity = gravityY; drag = dragPerSecond; return this; }
            public L Stretch(float length, float width) { stretch = true; stretchSize = new Vector2(length, width); return this; }
            /// <summary>
            /// Overrides the sorting order Layer assigned; it does nothing if the renderer is gone.
            /// </summary>
            public L Order(int order) { if (r) r.sortingOrder = order; return this; }
            public L Frames(Sprite[] frames) { frames1465 = frames; return this; }
            public L CrescentSurface2151(bool core)
            {
                // Keeps the current material when no crescent material is returned. The choice
                // uses the additive flag recorded by Layer.
                if (r) { var m = HostileCrescentSurface2151.Material(core, additive); if (m) r.sharedMaterial = m; }
                return this;
            }
        }
    }

    /// <summary>On-floor mini-arena for three-beat minibosses. Activation/release lifecycle stays in MiniBoss.</summary>
    public class MiniArena : MonoBehaviour
    {
        /// <summary>
        /// World-space corners in order: origin, +width, far corner, +height. Contains and the edge
        /// loops rely on this winding.
        /// </summary>
        readonly Vector2[] polygon = new Vector2[4];
        readonly SpriteRenderer[] edges = new SpriteRenderer[4];
        public bool locked;

        public static MiniArena Create(Foe foe)
        {
            var g = Game.I;
            var go = new GameObject("MiniBossArena");
            go.transform.SetParent(g.world.transform, false);
            var arena = go.AddComponent<MiniArena>();
            // Looks up the foe kind's room as four numbers (x, y, width, height) and insets it by
            // .55 on every side.
            var id = J.Obj(Json.Load("narrative/minibosses"), foe.kind);
            var room = J.Arr(id, "room");
            Rect bounds = room.Count == 4
                // The arena sits strictly inside the room so the outer room border remains visible beyond the barrier.
                ? new Rect(Convert.ToSingle(room[0]) + .55f, Convert.ToSingle(room[1]) + .55f,
                    Convert.ToSingle(room[2]) - 1.1f, Convert.ToSingle(room[3]) - 1.1f)
                : default;
            arena.SetBounds(bounds);
            // Falls back when the room entry is missing or the foe stands outside it. It uses the
            // world room holding the foe's cell, or else a 13×13 square from cell-6 to cell+6,
            // with the same inset.
            if (room.Count != 4 || !arena.Contains(foe.Position))
            {
                var cell = Iso.Cell(foe.Position);
                RectInt? roomRect = null;
                foreach (var candidate in g.world.RoomRects)
                    if (candidate.Contains(new Vector2Int(cell.x, cell.y))) { roomRect = candidate; break; }
                var rr = roomRect ?? new RectInt(cell.x - 6, cell.y - 6, 13, 13);
                arena.SetBounds(new Rect(rr.x + .55f, rr.y + .55f, rr.width - 1.1f, rr.height - 1.1f));
            }
            for (int i = 0; i < 4; i++)
            {
                // Edges start hidden and appear only once Lock positions them.
                arena.edges[i] = Art.Renderer(go.transform, "Edge", Art.Square, Art.AdditiveMat, -30950);
                arena.edges[i].enabled = false;
            }
            return arena;
        }

        void SetBounds(Rect bounds)
        {
            polygon[0] = Iso.World(bounds.position);
            polygon[1] = Iso.World(bounds.position + new Vector2(bounds.width, 0));
            polygon[2] = Iso.World(bounds.max);
            polygon[3] = Iso.World(bounds.position + new Vector2(0, bounds.height));
        }

        /// <summary>
        /// Even-odd ray test: each polygon edge crossed by a rightward ray from the point flips
        /// inside. The strict y comparison skips horizontal edges, so their zero height is never
        /// divided by.
        /// </summary>
        public bool Contains(Vector2 point)
        {
            bool inside = false;
            for (int i = 0, j = 3; i < 4; j = i++)
                if ((polygon[i].y > point.y) != (polygon[j].y > point.y)
                    && point.x < (polygon[j].x - polygon[i].x) * (point.y - polygon[i].y) / (polygon[j].y - polygon[i].y) + polygon[i].x)
                    inside = !inside;
            return inside;
        }

        /// <summary>
        /// Points already inside are returned unchanged. Otherwise the point is projected onto each
        /// edge segment, the nearest projection is kept, and that projection is pushed 6 units
        /// toward the centre so it lands inside rather than on the border.
        /// </summary>
        public Vector2 ClampInside(Vector2 point)
        {
            if (Contains(point)) return point;
            var center = (polygon[0] + polygon[1] + polygon[2] + polygon[3]) * .25f;
            var nearest = point;
            float best = float.MaxValue;
            for (int i = 0; i < 4; i++)
            {
                var a = polygon[i];
                var ab = polygon[(i + 1) % 4] - a;
                float t = Mathf.Clamp01(Vector2.Dot(point - a, ab) / ab.sqrMagnitude);
                var projected = a + ab * t;
                float distance = Vector2.Distance(point, projected);
                if (distance < best) { best = distance; nearest = projected; }
            }
            return nearest + (center - nearest).normalized * 6;
        }

        public void Lock()
        {
            // Repeated Lock calls do nothing until Release clears locked.
            if (locked) return;
            locked = true;
            for (int i = 0; i < 4; i++)
            {
                var a = polygon[i];
                var b = polygon[(i + 1) % 4];
                var edge = edges[i];
                edge.enabled = true;
                edge.transform.position = (a + b) * .5f;
                edge.transform.localRotation = Quaternion.Euler(0, 0, V.Angle(b - a) * Mathf.Rad2Deg);
                // Each edge is centred on its side, rotated along it, and fitted to the side's
                // length by 3 units thick.
                Art.Fit(edge, new Vector2((b - a).magnitude, 3));
                edge.color = new Color(.80f, .16f, .25f, .55f);
            }
        }

        public void Release()
        {
            locked = false;
            // Works even if Lock was never called; edges that were destroyed are skipped.
            foreach (var edge in edges) if (edge) edge.enabled = false;
        }
    }

    /// <summary>Bounded story/reward signal. It animates only; no drops or progression choices live here.</summary>
    public class PerfectedSignal : MonoBehaviour
    {
        /// <summary>
        /// Total lifetime in seconds before the object destroys itself.
        /// </summary>
        const float Life = 2.4f;
        Color tint = new Color(1, .09f, .20f, 1);
        float age;
        SpriteRenderer glow, core, ring;
        readonly SpriteRenderer[] diamonds = new SpriteRenderer[4];

        public static void Play(Game game, Transform parent, Vector2 at, int rarity = 5)
        {
            var go = new GameObject("PerfectedSignal");
            go.transform.SetParent(parent, false);
            go.transform.position = at;
            var signal = go.AddComponent<PerfectedSignal>();
            // Rarity is clamped to at least 5, so lower rarities use the colour at index 5.
            signal.tint = ItemCatalog.Colors[Mathf.Clamp(rarity, 5, ItemCatalog.Colors.Length - 1)];
            int depth = Depth.Of(at.y) + 400;
            signal.glow = Art.Renderer(go.transform, "Glow", Art.Square, Art.AdditiveMat, depth);
            signal.glow.transform.localPosition = new Vector3(0, 210);
            // The glow is centred 210 up and 420 tall, so it rises from the anchor point.
            Art.Fit(signal.glow, new Vector2(30, 420));
            signal.core = Art.Renderer(go.transform, "Core", Art.Square, Art.AdditiveMat, depth + 1);
            signal.core.transform.localPosition = new Vector3(0, 210);
            Art.Fit(signal.core, new Vector2(4, 420));
            signal.ring = Art.Renderer(go.transform, "Ring", Art.Ring, Art.AdditiveMat, depth);
            for (int i = 0; i < 4; i++)
            {
                signal.diamonds[i] = Art.Renderer(go.transform, "Diamond", Art.Square, Art.AdditiveMat, depth + 2);
                signal.diamonds[i].transform.localRotation = Quaternion.Euler(0, 0, 45);
            }
            // Applied after all children exist, so every child renderer lands on the fx layer.
            Lights.SetLayerRecursive(go, Presentation.FxLayer);
            FxGuidance3310R4.ProtectAll(go);
            game.sound.Play("perfected");
        }

        void Update()
        {
            age += Time.deltaTime;
            if (age >= Life) { Destroy(gameObject); return; }
            // Fade stays 1 until the last 0.667 s (from age 1.733), then falls linearly to 0 at
            // Life.
            float fade = Mathf.Min(1, (Life - age) * 1.5f);
            var c = V.A(tint, fade);
            glow.color = V.A(c, .18f * fade);
            core.color = c;
            // The ring radius pulses between 30 and 40.
            float radius = 35 + Mathf.Sin(age * 5) * 5;
            Art.Fit(ring, new Vector2(radius * 2, radius * 2));
            ring.color = c;
            for (int i = 0; i < 4; i++)
            {
                // Diamonds rise at 40 units/s and wrap every 72 units (1.8 s). Spaced 72 apart,
                // the four together cover heights 70 to 358 with no gap.
                float y = 70 + i * 72 + Mathf.Repeat(age * 40, 72);
                diamonds[i].transform.localPosition = new Vector3(0, y);
                Art.Fit(diamonds[i], new Vector2(12, 12));
                diamonds[i].color = c;
            }
        }
    }
}
