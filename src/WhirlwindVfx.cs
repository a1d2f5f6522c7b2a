/*
 * Draws a hammer-swing effect around a hero: a bright leading sweep, a fainter wake on the
 * opposite side, a ground rim, a contact pulse and sparks. Create builds every renderer as a child
 * of the hero and leaves the effect hidden. Begin shows it, Contact records the swing age and hit
 * result, and Draw must be called each frame with the swing age. Each arc lies on a flattened
 * ellipse around height Lift and is split where it crosses that height, so its far half sorts
 * behind the hero and its near half in front.
 */
using UnityEngine;

namespace SeltaVik {
    public sealed class WhirlwindVfx : MonoBehaviour {
        const int Samples = 28, SparkCount = 10;
        /// <summary>
        /// Lift is the ellipse's centre height, Ellipse the vertical squash of arc and spark paths,
        /// and ContactLife the seconds a contact flash lasts.
        /// </summary>
        const float Lift = 54f, Ellipse = 0.4f, ContactLife = 0.16f;
        static readonly Color Gold = V.Hex("ffb83b"), HotGold = V.Hex("fff1b2");
        Hero owner; LineRenderer sweepBack, sweepFront, wakeBack, wakeFront;
        SpriteRenderer rim, pulse; readonly SpriteRenderer[] sparks = new SpriteRenderer[SparkCount];
        /// <summary>
        /// The extra slots hold the boundary point added when an arc crosses the Lift height.
        /// </summary>
        readonly Vector3[] backPoints = new Vector3[Samples + 2], frontPoints = new Vector3[Samples + 2];
        float contactAge; bool connected;
        public static WhirlwindVfx Create(Hero hero) {
            var root = new GameObject("WhirlwindVfx"); root.transform.SetParent(hero.transform, false);
            var e = root.AddComponent<WhirlwindVfx>(); e.owner = hero;
            e.sweepBack = e.Line("HammerSweepBack"); e.sweepFront = e.Line("HammerSweepFront");
            e.wakeBack = e.Line("HammerWakeBack"); e.wakeFront = e.Line("HammerWakeFront");
            e.rim = Art.Renderer(root.transform, "GroundRim", Art.Ring, Art.AdditiveMat, -30700);
            e.pulse = Art.Renderer(root.transform, "ContactRim", Art.Ring, Art.AdditiveMat, -30699);
            for (int i = 0; i < SparkCount; i++) e.sparks[i] = Art.Renderer(root.transform, "HammerSpark", Art.SoftSquare, Art.AdditiveMat, 0);
            e.Hide(); return e;
        }
        /// <summary>
        /// Local-space positions make the lines move with the hero's transform.
        /// </summary>
        LineRenderer Line(string name) {
            var child = new GameObject(name); child.transform.SetParent(transform, false);
            var line = child.AddComponent<LineRenderer>(); line.sharedMaterial = Art.GlowMat;
            line.useWorldSpace = false; line.numCornerVertices = 2; line.numCapVertices = 2; line.positionCount = 0; return line;
        }
        public void Begin() { contactAge = 0f; connected = false; gameObject.SetActive(true); }
        public void Contact(float age, bool hit) { contactAge = age; connected = hit; }
        public void Hide() { contactAge = 0f; connected = false; gameObject.SetActive(false); }
        public void Draw(float age, float angle, float reach) {
            if (!gameObject.activeSelf || owner == null) return;
            // flash falls linearly from 1 at contact to 0 after ContactLife. With contactAge 0.5
            // and age 0.58, contact is 0.08 and flash is 0.5. Before any Contact call, contactAge
            // is 0, so contact equals age.
            float contact = Mathf.Max(0f, age - contactAge);
            float flash = Mathf.Clamp01(1f - contact / ContactLife);
            // Radius is capped at 145; at full flash, hot reaches 0.88 on a hit and 0.76 on a
            // miss.
            float radius = Mathf.Min(145f, reach), hot = .68f + flash * (connected ? .2f : .08f);
            int order = Depth.Of(owner.Position.y);
            Arc(sweepBack, sweepFront, angle, radius * .8f, 155f, 10f + flash * 3f, hot, order);
            // The wake trails half a turn behind the sweep's head.
            Arc(wakeBack, wakeFront, angle - Mathf.PI, radius * .72f, 95f, 4f, .25f, order);
            rim.transform.localPosition = new Vector3(0f, 8f, 0f); Art.Fit(rim, new Vector2(radius * 2f, radius));
            rim.color = V.A(Gold, .07f); pulse.transform.localPosition = rim.transform.localPosition;
            // The pulse grows from 76% to full size over ContactLife, and stays at full size when
            // motion effects are off.
            float pulseScale = Prefs.motionEffects ? .76f + .24f * Mathf.Clamp01(contact / ContactLife) : 1f;
            Art.Fit(pulse, new Vector2(radius * 2f, radius) * pulseScale);
            pulse.color = V.A(Gold, flash * (connected ? .28f : .12f));
            for (int i = 0; i < sparks.Length; i++) {
                var spark = sparks[i]; spark.enabled = flash > 0f && Prefs.motionEffects; if (!spark.enabled) continue;
                // Each spark is offset from the previous one by a fixed angle step, and the whole
                // group turns back by 7 radians per second since contact.
                Vector2 dir = V.FromAngle(angle - contact * 7f + i * 2.399963f);
                float distance = radius * Mathf.Lerp(.7f, .94f, 1f - flash);
                Vector2 p = new Vector2(dir.x * distance, Lift + dir.y * distance * Ellipse);
                // Rotation follows the squashed direction so each spark lies along the ellipse.
                spark.transform.localPosition = p; spark.transform.localRotation = Quaternion.Euler(0f, 0f, Mathf.Atan2(dir.y * Ellipse, dir.x) * Mathf.Rad2Deg);
                Art.Fit(spark, new Vector2(9f + flash * 8f, 1.5f + flash)); spark.color = V.A(HotGold, flash * flash * (connected ? .8f : Ellipse));
                // Sparks on the far half sort behind the owner and the rest sort in front.
                spark.sortingOrder = order + (dir.y > 0f ? -2 : 2);
            }
        }
        /// <summary>
        /// Takes Samples + 1 points from head minus degrees up to head, so along runs from 0 at the
        /// tail to 1 at the head. A span under 180 degrees, as both callers use, crosses the Lift
        /// height at most once, which keeps each half within its buffer.
        /// </summary>
        void Arc(LineRenderer back, LineRenderer front, float head, float radius, float degrees, float width, float alpha, int order) {
            int backCount = 0, frontCount = 0; float backStart = 1f, backEnd = 0f, frontStart = 1f, frontEnd = 0f;
            Vector3 prev = Vector3.zero; float prevAlong = 0f; bool prevAbove = false;
            for (int i = 0; i <= Samples; i++) {
                float along = i / (float)Samples, angle = head - degrees * Mathf.Deg2Rad * (1f - along);
                Vector3 point = new Vector3(Mathf.Cos(angle) * radius, Lift + Mathf.Sin(angle) * radius * Ellipse, 0f);
                bool above = point.y > Lift;
                if (i > 0 && above != prevAbove) {
                    // t locates the crossing between the previous and current sample. The boundary
                    // point goes into both halves so they meet without a gap.
                    float t = (Lift - prev.y) / (point.y - prev.y); Vector3 boundary = Vector3.Lerp(prev, point, t); float a = Mathf.Lerp(prevAlong, along, t);
                    backPoints[backCount++] = boundary; frontPoints[frontCount++] = boundary;
                    backStart = Mathf.Min(backStart, a); backEnd = Mathf.Max(backEnd, a); frontStart = Mathf.Min(frontStart, a); frontEnd = Mathf.Max(frontEnd, a);
                }
                if (above) { backPoints[backCount++] = point; backStart = Mathf.Min(backStart, along); backEnd = Mathf.Max(backEnd, along); }
                else { frontPoints[frontCount++] = point; frontStart = Mathf.Min(frontStart, along); frontEnd = Mathf.Max(frontEnd, along); }
                prev = point; prevAlong = along; prevAbove = above;
            }
            DrawLine(back, backPoints, backCount, backStart, backEnd, width, alpha, order - 2);
            DrawLine(front, frontPoints, frontCount, frontStart, frontEnd, width, alpha, order + 2);
        }
        /// <summary>
        /// Hidden when a half has fewer than two points or motion effects are off. Width grows from
        /// 0.5, and alpha scales with the square of along, so the tail fades out: at along 0.5,
        /// alpha is a quarter of the full value.
        /// </summary>
        static void DrawLine(LineRenderer line, Vector3[] points, int count, float start, float end, float width, float alpha, int order) {
            line.enabled = count > 1 && Prefs.motionEffects; if (!line.enabled) return;
            line.positionCount = count;
            for (int i = 0; i < count; i++) line.SetPosition(i, points[i]);
            line.startWidth = Mathf.Lerp(.5f, width, start); line.endWidth = Mathf.Lerp(.5f, width, end);
            line.startColor = V.A(Color.Lerp(Gold, HotGold, start), alpha * start * start);
            line.endColor = V.A(Color.Lerp(Gold, HotGold, end), alpha * end * end);
            line.sortingOrder = order;
        }
    }
}
