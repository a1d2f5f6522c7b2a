using System.Collections.Generic;
using UnityEngine;

namespace SeltaVik
{
    /// <summary>
    /// The shared hostile-telegraph language. Every wind-up routes through here so the player learns one
    /// visual grammar:
    ///   region   = soft fill + the shape's own edge (additive, pulsed)
    ///   impact   = filling inner region + rune spin + pulse
    ///   FINAL    = a hard bright rim flash right before release
    /// Drawn with pooled SpriteRenderers that are reused from frame to frame.
    /// </summary>
    public class HostileTelegraphDrawer
    {
        /// <summary>
        /// Points at the holder when an owner is given, so Dispose and the guard act on the same
        /// subtree.
        /// </summary>
        readonly Transform parent;
        readonly List<SpriteRenderer> pool = new List<SpriteRenderer>();
        /// <summary>
        /// Number of pooled renderers handed out since the last Begin; everything at or past this
        /// index is spare.
        /// </summary>
        int used;
        readonly GameObject holder;

        /// parent = where the renderers live. owner = the Actor the attack is attributed to (the boss /
        /// miniboss): when given, the renderers live under a holder object whose guard hides them every frame
        /// once that actor is destroyed or dead.
        public HostileTelegraphDrawer(Transform parent, Actor owner = null)
        {
            this.parent = parent;
            // Without an owner there is no holder or guard, and renderers sit directly under the
            // given parent.
            if (owner == null) return;
            holder = new GameObject("HostileTelegraphs");
            // Parented under the original parent before this.parent is reassigned below; swapping
            // these lines would parent the holder to nothing.
            holder.transform.SetParent(parent, false);
            holder.AddComponent<HostileTelegraphGuard>().Watch(this, owner);
            this.parent = holder.transform;
        }

        SpriteRenderer Next(Sprite sprite, int order)
        {
            // The pool only grows. A frame that draws more pieces than any earlier frame adds
            // renderers, and they are kept for reuse.
            if (used >= pool.Count) pool.Add(Art.Renderer(parent, "HostileTelegraph", sprite, Art.AdditiveMat, order));
            var r = pool[used++];
            // A pooled renderer destroyed from outside compares equal to null in Unity, so a fresh
            // one takes its slot at the same index.
            if (r == null) { r = Art.Renderer(parent, "HostileTelegraph", sprite, Art.AdditiveMat, order); pool[used - 1] = r; }
            // Sprite, order and enabled are set again on every handout because a slot can serve a
            // different shape from one frame to the next.
            r.sprite = sprite; r.sortingOrder = order; r.enabled = true;
            // Reset because an earlier segment may have rotated this slot; unrotated shapes such
            // as rings would otherwise inherit that spin.
            r.transform.localRotation = Quaternion.identity;
            return r;
        }

        /// <summary>
        /// Call Begin, then the shape calls, then End each frame. Slots not requested between them
        /// get disabled by End.
        /// </summary>
        public void Begin() { used = 0; }
        /// <summary>
        /// A shape that returns early, such as Lane with a zero direction, requests no slots, so
        /// End hides whatever those slots showed before.
        /// </summary>
        public void End() { for (int i = used; i < pool.Count; i++) if (pool[i] != null) pool[i].enabled = false; }

        /// Hide every pooled telegraph this frame and force the next Begin() segment to start at index 0, so no
        /// renderer left enabled by a previously aborted segment survives. Safe to call every frame.
        public void Hide() { used = 0; End(); }

        public void Dispose()
        {
            // Destroying the holder would also take these renderers with it. They are destroyed
            // here as well because without an owner there is no holder.
            foreach (var r in pool) if (r != null) Object.Destroy(r.gameObject);
            pool.Clear(); used = 0;
            if (holder != null) Object.Destroy(holder);
        }

        /// <summary>
        /// Ease-out cubic: t = 0.5 gives 1 - 0.125 = 0.875, so growth is mostly done by mid-windup.
        /// </summary>
        static float Ease(float t) { return 1f - (1f - t) * (1f - t) * (1f - t); }  // ease-out-cubic

        /// A cast ring: region fill + growing inner fill + rune spin + pulse + final rim flash.
        /// progress 0..1 over the whole windup. The FINAL 22% is the critical flash when impact is imminent.
        public void Circle(Vector2 at, float radius, Color c, float progress, float time, float fillScale4641 = 1f)
        {
            progress = Mathf.Clamp01(progress);
            // 0 up to progress 0.78, then rising linearly: 0.89 gives 0.5 and 1.0 gives 1.
            float critical = Mathf.Clamp01((progress - 0.78f) / 0.22f);          // 0 until the final flash
            // Base sorting order for ground-level pieces; each layer above adds a small offset.
            int order = -30960;

            // region fill
            var shadow = Next(HostileVfx.Fill, order);
            shadow.transform.position = at;
            Art.Fit(shadow, HostileVfx.RingSize(radius, 0.96f));
            // fillScale4641 scales the alpha of the fill, core, runes and pulses, but not the rim.
            shadow.color = V.A(c, (0.07f + 0.05f * progress) * fillScale4641);

            // impact core: fill grows outward from the center as it charges
            var inner = Next(HostileVfx.Fill, order + 1);
            inner.transform.position = at;
            // The core starts at 18% of the ring: progress 0 gives 0.18, 0.5 gives 0.18 + 0.82 *
            // 0.875 ≈ 0.90, and 1 gives the full ring.
            var fr = HostileVfx.RingSize(radius, 0.96f) * (0.18f + 0.82f * Ease(progress));
            Art.Fit(inner, fr);
            inner.color = V.A(c, (0.16f + 0.26f * progress + 0.20f * critical) * fillScale4641);

            // rune spin
            var runes = Next(HostileVfx.Runes, order + 2);
            runes.transform.position = at;
            Art.Fit(runes, Vector2.one * radius * 2.02f);
            runes.transform.localRotation = Quaternion.Euler(0, 0, time * 38f);
            runes.color = V.A(V.Lighten(c, 0.25f) * 0.5f, (0.22f + 0.30f * progress) * fillScale4641);

            // telegraph pulse: two rings contracting toward the center
            for (int k = 0; k < 2; k++)
            {
                // The two rings are half a cycle apart, so one is always mid-contraction.
                float f = Mathf.Repeat(time * 1.7f + k * 0.5f, 1f);
                var pulse = Next(HostileVfx.Pulse, order + 3);
                pulse.transform.position = at;
                Art.Fit(pulse, HostileVfx.RingSize(radius, 0.955f) * (1f - f * 0.8f));
                // (1 - f) * f peaks at f = 0.5 (0.25 * 1.6 = 0.4), so each ring fades in and out
                // and is invisible at the wrap.
                pulse.color = V.A(V.Lighten(c, 0.30f), (1f - f) * f * 1.6f * (0.4f + 0.6f * progress) * fillScale4641);
            }

            // rim on top so the ring silhouette is crisp even over the fill
            float flash = critical > 0f ? (0.75f + 0.25f * Mathf.Sin(time * 60f)) : 1f;
            var rim = Next(HostileVfx.Rim, order + 4);
            rim.transform.position = at;
            // The rim starts 3% oversized and settles to the exact ring size by progress 0.8.
            Art.Fit(rim, HostileVfx.RingSize(radius, 0.935f) * (1.03f - 0.03f * Mathf.Clamp01(progress / 0.8f)));
            rim.color = V.A(V.Lighten(c, 0.4f + 0.3f * critical), (0.55f + 0.4f * progress) * flash);
        }

        /// A marked spot: a soft fill, a counter-rotating rune spin, a breathing center pulse and a rim that
        /// settles inward as the cast charges.
        public void Mark(Vector2 at, float radius, Color c, float progress, float time)
        {
            progress = Mathf.Clamp01(progress);
            // Order + 1 is left unused here; the rim still sits at + 4, the same as in Circle.
            int order = -30960;
            var fill = Next(HostileVfx.Fill, order);
            fill.transform.position = at;
            Art.Fit(fill, HostileVfx.RingSize(radius, 0.96f));
            fill.color = V.A(c, 0.05f + 0.08f * progress);
            var runes = Next(HostileVfx.Runes, order + 2);
            runes.transform.position = at;
            runes.transform.localRotation = Quaternion.Euler(0, 0, time * -30f);
            Art.Fit(runes, Vector2.one * radius * 2.02f);
            runes.color = V.A(V.Lighten(c, 0.25f) * 0.5f, 0.15f + 0.30f * progress);
            var pulse = Next(HostileVfx.Pulse, order + 3);
            pulse.transform.position = at;
            Art.Fit(pulse, Vector2.one * radius * 0.36f * (1f + 0.15f * Mathf.Sin(time * 9f)));
            pulse.color = V.A(V.Lighten(c, 0.4f), 0.25f + 0.45f * progress);
            var rim = Next(HostileVfx.Rim, order + 4);
            rim.transform.position = at;
            // The same settling as Circle's rim but 8% larger and eased, reaching full size at
            // progress 0.8.
            Art.Fit(rim, HostileVfx.RingSize(radius, 0.935f) * (1.08f - 0.08f * Ease(Mathf.Clamp01(progress / 0.8f))));
            rim.color = V.A(V.Lighten(c, 0.35f), 0.3f + 0.5f * progress);
        }

        /// A danger corridor pointing where the fire goes: an outlined channel + a charge that flows outward.
        public void Lane(Vector2 from, Vector2 dir, float length, float halfWidth, Color c, float progress, float time)
        {
            progress = Mathf.Clamp01(progress);
            // A near-zero direction has no angle, so nothing is drawn this frame.
            if (dir.sqrMagnitude < 1e-4f) return;
            dir.Normalize();
            float ang = Mathf.Atan2(dir.y, dir.x) * Mathf.Rad2Deg;
            var rot = Quaternion.Euler(0, 0, ang);
            var perp = new Vector2(-dir.y, dir.x);
            int order = -30960;

            // whole channel faintly tinted so the lane exists before it charges
            var lanebase = Next(Art.SoftSquare, order);
            lanebase.transform.position = from + dir * length * 0.5f;
            lanebase.transform.localRotation = rot;
            Art.Fit(lanebase, new Vector2(length, halfWidth * 2f));
            lanebase.color = V.A(c, 0.08f + 0.05f * progress);

            // the charge: a soft glowing slab that extends from the caster toward the end of the corridor
            float reach = length * (0.15f + 0.85f * Ease(progress));
            var slab = Next(Art.SoftSquare, order + 1);
            slab.transform.position = from + dir * reach * 0.5f;
            slab.transform.localRotation = rot;
            Art.Fit(slab, new Vector2(reach, halfWidth * 1.8f));
            slab.color = V.A(c, 0.12f + 0.22f * progress);

            // two bright corridor edges (additive beams)
            foreach (int side in new[] { -1, 1 })
            {
                var edge = Next(HostileVfx.Beam, order + 3);
                edge.transform.position = from + dir * length * 0.5f + perp * halfWidth * side;
                edge.transform.localRotation = rot;
                Art.Fit(edge, new Vector2(length, 7f));
                edge.color = V.A(V.Lighten(c, 0.45f), 0.55f + 0.4f * progress);
            }

            // marching chevrons sliding from the caster down the corridor
            int n = Mathf.Clamp(Mathf.RoundToInt(length / 55f), 3, 10);
            for (int i = 0; i < n; i++)
            {
                float t = Mathf.Repeat((float)i / n + time * 1.4f, 1f);
                var chev = Next(Art.Chevron, order + 2);
                chev.transform.position = from + dir * length * t;
                chev.transform.localRotation = rot;
                Art.Fit(chev, new Vector2(halfWidth * 0.9f, halfWidth * 1.2f));
                // sin(t * PI) is 0 at both ends, so chevrons fade out before wrapping back to the
                // caster.
                chev.color = V.A(V.Lighten(c, 0.35f), Mathf.Sin(t * Mathf.PI) * (0.25f + 0.55f * progress));
            }

            // aim point at the far end
            var aim = Next(HostileVfx.Pulse, order + 3);
            aim.transform.position = from + dir * length;
            Art.Fit(aim, HostileVfx.RingSize(halfWidth, 0.955f));
            aim.color = V.A(V.Lighten(c, 0.4f), 0.4f + 0.4f * progress);
        }

        /// A fan cone with the default 58-degree half-angle.
        public void Wedge(Vector2 at, Vector2 dir, float reach, Color c, float progress, float time)
        {
            Wedge(at, dir, reach, 58f, c, progress, time);
        }

        /// A fan cone: filled region out to `reach` + growing inner wedge + outer rim with the final flash.
        public void Wedge(Vector2 at, Vector2 dir, float reach, float halfDeg, Color c, float progress, float time)
        {
            progress = Mathf.Clamp01(progress);
            // Only the angle of dir is used, so it is not normalized here.
            if (dir.sqrMagnitude < 1e-4f) return;
            float ang = Mathf.Atan2(dir.y, dir.x) * Mathf.Rad2Deg;
            var rot = Quaternion.Euler(0, 0, ang);
            int order = -30960;

            // region fill
            var shadow = Next(HostileVfx.WedgeFor(halfDeg), order);
            shadow.transform.position = at;
            shadow.transform.localRotation = rot;
            Art.Fit(shadow, HostileVfx.RingSize(reach, 0.96f));
            shadow.color = V.A(c, 0.08f + 0.04f * progress);

            // inner wedge growing outward as it charges
            var outer = Next(HostileVfx.WedgeFor(halfDeg), order + 1);
            outer.transform.position = at;
            outer.transform.localRotation = rot;
            Art.Fit(outer, HostileVfx.RingSize(reach, 0.96f) * (0.2f + 0.8f * Ease(progress)));
            outer.color = V.A(c, 0.18f + 0.30f * progress);

            // outer rim wedge with the final flash
            float critical = Mathf.Clamp01((progress - 0.8f) / 0.2f);
            var rim = Next(HostileVfx.WedgeRimFor(halfDeg), order + 2);
            rim.transform.position = at;
            rim.transform.localRotation = rot;
            Art.Fit(rim, HostileVfx.RingSize(reach, 0.955f));
            rim.color = V.A(V.Lighten(c, 0.4f + 0.3f * critical), (0.45f + 0.45f * progress) * (critical > 0f ? 0.75f + 0.25f * Mathf.Sin(time * 60f) : 1f));
        }

        /// A locked aim line: tinted corridor + side edges + core beam + travelling glows + launch glow +
        /// a target pulse at the far end that tightens as the charge completes.
        public void Aim(Vector2 origin, Vector2 dir, float length, float lift, float corridor, Color c, float progress, float time)
        {
            progress = Mathf.Clamp01(progress);
            // Lines shorter than 1 unit are skipped along with zero directions.
            if (dir.sqrMagnitude < 1e-4f || length < 1f) return;
            dir.Normalize();
            float ang = Mathf.Atan2(dir.y, dir.x) * Mathf.Rad2Deg;
            var rot = Quaternion.Euler(0, 0, ang);
            // The line starts `lift` above the origin so it leaves from the caster's body rather
            // than its feet.
            Vector2 src = origin + new Vector2(0, lift);
            Vector2 mid = src + dir * length * 0.5f;
            // Beam, glow and target pieces sort high, above actors. The corridor pieces below use
            // ground orders instead.
            int order = 26004;
            float critical = Mathf.Clamp01((progress - 0.8f) / 0.2f);
            float flash = critical > 0f ? (0.7f + 0.3f * Mathf.Sin(time * 70f)) : 1f;

            var tint = Next(Art.SoftSquare, -30960);
            tint.transform.position = mid;
            tint.transform.localRotation = rot;
            Art.Fit(tint, new Vector2(length, corridor * 2f));
            tint.color = V.A(c, 0.05f + 0.09f * progress);

            var perp = new Vector2(-dir.y, dir.x);
            foreach (int s in new[] { -1, 1 })
            {
                var side = Next(HostileVfx.Beam, -30959);
                side.transform.position = mid + perp * corridor * s;
                side.transform.localRotation = rot;
                Art.Fit(side, new Vector2(length, 6f));
                side.color = V.A(V.Lighten(c, 0.3f), 0.2f + 0.35f * progress);
            }

            var glow = Next(HostileVfx.Beam, -30958);
            glow.transform.position = mid;
            glow.transform.localRotation = rot;
            // The glow narrows from 24 to 12 and the core from 8 to 4 as the charge completes,
            // tightening the line.
            Art.Fit(glow, new Vector2(length, Mathf.Lerp(24f, 12f, progress)));
            glow.color = V.A(c * 0.5f, 0.16f + 0.24f * progress);

            var core = Next(HostileVfx.Beam, order);
            core.transform.position = mid;
            core.transform.localRotation = rot;
            Art.Fit(core, new Vector2(length, Mathf.Lerp(8f, 4f, progress)));
            core.color = V.A(V.Lighten(c, 0.35f + 0.45f * critical), (0.45f + 0.55f * progress) * flash);

            for (int k = 0; k < 3; k++)
            {
                // Three glows spaced a third of a cycle apart travel from src to the far end.
                float t = Mathf.Repeat(time * 2.2f + k / 3f, 1f);
                var travel = Next(HostileVfx.Glow, order + 1);
                travel.transform.position = src + dir * length * t;
                Art.Fit(travel, Vector2.one * Mathf.Lerp(12f, 18f, progress));
                travel.color = V.A(V.Lighten(c, 0.5f) * 0.5f, Mathf.Sin(Mathf.PI * t) * (0.3f + 0.6f * progress));
            }

            var launch = Next(HostileVfx.Glow, order);
            launch.transform.position = src;
            Art.Fit(launch, Vector2.one * Mathf.Lerp(16f, 36f, progress));
            launch.color = V.A(V.Lighten(c, 0.5f) * 0.5f, 0.3f + 0.6f * progress);

            var aim = Next(HostileVfx.Pulse, order);
            aim.transform.position = src + dir * length;
            // The target pulse shrinks from 40 to 20 along the eased curve, so most of the
            // tightening happens early.
            Art.Fit(aim, Vector2.one * Mathf.Lerp(40f, 20f, Ease(progress)));
            aim.color = V.A(V.Lighten(c, 0.4f), (0.3f + 0.55f * progress) * flash);
        }

        /// A lingering danger zone (two counter-rotating swirls + pulsing rim + rune ring), faded by `fade`.
        public void Hazard(Vector2 at, float radius, Color c, float fade, float time)
        {
            int order = -30960;
            var swirl = Next(HostileVfx.Swirl, order);
            swirl.transform.position = at;
            swirl.transform.localRotation = Quaternion.Euler(0, 0, time * -55f);
            Art.Fit(swirl, Vector2.one * radius * 2f);
            swirl.color = V.A(c, 0.35f * fade);

            var swirl2 = Next(HostileVfx.Swirl, order + 1);
            swirl2.transform.position = at;
            swirl2.transform.localRotation = Quaternion.Euler(0, 0, time * 35f + 60f);
            Art.Fit(swirl2, Vector2.one * radius * 1.6f);
            swirl2.color = V.A(V.Lighten(c, 0.3f), 0.22f * fade);

            var rim = Next(HostileVfx.Rim, order + 2);
            rim.transform.position = at;
            Art.Fit(rim, HostileVfx.RingSize(radius, 0.935f));
            rim.color = V.A(V.Lighten(c, 0.3f), (0.45f + 0.05f * Mathf.Sin(time * 5f)) * fade);

            var runes = Next(HostileVfx.Runes, order + 3);
            runes.transform.position = at;
            runes.transform.localRotation = Quaternion.Euler(0, 0, time * 20f);
            Art.Fit(runes, Vector2.one * radius * 2f);
            runes.color = V.A(c, 0.2f * fade);
        }

        /// A sigil circle resting under a boss: breathing rim + spinning runes, a halo and glow around the body
        /// and one spark rising up it.
        public void Ward(Vector2 feet, float height, Color c, float time)
        {
            int order = -30960;
            var rim = Next(HostileVfx.Rim, order + 4);
            rim.transform.position = feet;
            // The ring is a fixed 150 units, breathing by ±3%, independent of the body height.
            Art.Fit(rim, new Vector2(150, 150) * (1f + 0.03f * Mathf.Sin(time * 6f)));
            rim.color = V.A(V.Lighten(c, 0.3f), 0.7f);
            var runes = Next(HostileVfx.Runes, order + 3);
            runes.transform.position = feet;
            runes.transform.localRotation = Quaternion.Euler(0, 0, time * 60f);
            Art.Fit(runes, new Vector2(156, 156));
            runes.color = V.A(c, 0.55f);
            // Body pieces use the high orders 26001–26003: glow under halo under spark.
            var halo = Next(HostileVfx.Pulse, 26002);
            halo.transform.position = feet + new Vector2(0, height * 0.5f);
            Art.Fit(halo, new Vector2(height * 0.78f, height * 1.08f));
            halo.color = V.A(V.Lighten(c, 0.35f), 0.35f + 0.12f * Mathf.Sin(time * 7f));
            var glow = Next(HostileVfx.Glow, 26001);
            glow.transform.position = feet + new Vector2(0, height * 0.5f);
            Art.Fit(glow, new Vector2(height * 0.8f, height * 1.1f));
            glow.color = V.A(c, 0.10f + 0.04f * Mathf.Sin(time * 5f));
            // one travelling spark up the body
            float rise = Mathf.Repeat(time * 0.9f, 1f);
            var spark = Next(HostileVfx.Spark, 26003);
            spark.transform.position = feet + new Vector2(0, height * (0.05f + 0.95f * rise));
            // Width follows sin over 0.15..0.85 of a half turn. That gives about 0.45 * 0.7h at
            // the feet and at the top, and the full 0.7h at mid-body.
            Art.Fit(spark, new Vector2(height * 0.7f * Mathf.Sin(Mathf.PI * (0.15f + 0.7f * rise)), 6));
            spark.color = V.A(V.Lighten(c, 0.5f), 0.5f * Mathf.Sin(Mathf.PI * rise));
        }
    }

    /// Hides a drawer's entire pooled telegraph set every frame once its owner (the boss actor) is destroyed
    /// or dead, so a dying boss never leaves an enabled telegraph sprite behind.
    public class HostileTelegraphGuard : MonoBehaviour
    {
        HostileTelegraphDrawer drawer;
        Actor owner;
        /// <summary>
        /// Stays false until Watch is called, so LateUpdate never touches an unset drawer.
        /// </summary>
        bool watching;
        public void Watch(HostileTelegraphDrawer d, Actor a) { drawer = d; owner = a; watching = true; }
        /// <summary>
        /// LateUpdate runs after the frame's Update calls, so any telegraph drawn during Update is
        /// hidden again in the same frame.
        /// </summary>
        void LateUpdate()
        {
            if (!watching) return;
            // A destroyed Actor compares equal to null in Unity, so both a destroyed and a dead
            // owner trigger hiding.
            if (owner == null || owner.dead)
                drawer.Hide();
        }
    }
}
