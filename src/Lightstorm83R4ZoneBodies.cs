/*
 * Gates and measures sprite effects on the FX layer, with all state held in static fields shared
 * by every caller. ZoneBodies1358 picks and places nova frames taken from the shared impact sheet.
 * FxEraser3310R4 stores each eraser's wish through Want, then on each Apply enables an eraser only
 * when its source still matches it and no guidance renderer overlaps it. FxGuidance3310R4 holds
 * that guidance set. FxCoverage3310R4 measures how much of an actor's body the FX sprites cover,
 * skipping guidance renderers and anything sorted at or above the eraser order.
 */
using System.Collections.Generic;
using UnityEngine;

namespace SeltaVik
{
    /// Frenzy zone body. The shared impact sheet is the base for the nova frames.
    public static class ZoneBodies1358
    {
        private const float NovaKx = 0.7854f, NovaKy = 0.8551f;
        private const float NovaDx = 0.0049f;
        private const float NovaDy = 0.0094f;
        public static Sprite[] Nova() { return ProjectileBodies1336.Impact(true); }
        /// <summary>
        /// Maps progress t to a frame index from 0 to 15. t is clamped to [0,1] first, so t=0.5
        /// gives floor(7.5)=7 and only t=1 reaches 15.
        /// </summary>
        public static int NovaFrame(float t) { return Mathf.Clamp(Mathf.FloorToInt(Mathf.Clamp01(t) * 15f), 0, 15); }
        public static Vector3 PlaceNova(SpriteRenderer r, Vector2 fit)
        {
            // Fits the renderer to a scaled-down box and returns an offset proportional to the
            // fit. For fit (100,100) the renderer is fitted to (78.54,85.51) and the method
            // returns (0.49,0.94,0).
            Art.Fit(r, new Vector2(fit.x * NovaKx, fit.y * NovaKy)); return new Vector3(fit.x * NovaDx, fit.y * NovaDy, 0);
        }
    }

    internal static class FxEraser3310R4
    {
        /// <summary>
        /// Sort order for eraser renderers. FxCoverage3310R4 also uses it as the exclusive upper
        /// bound of the orders it counts, so erasers never count as coverage.
        /// </summary>
        internal static readonly int Order = 29959;
        /// <summary>
        /// renderers, sources, wanted and gate are parallel lists: each registered renderer has one
        /// index in all four, and entries are added and removed together.
        /// </summary>
        private static readonly List<SpriteRenderer> renderers = new List<SpriteRenderer>();
        private static readonly List<SpriteRenderer> sources = new List<SpriteRenderer>();
        private static readonly List<bool> wanted = new List<bool>();
        private static readonly List<string> gate = new List<string>();
        /// <summary>
        /// Running totals of blocks for each reason, incremented on every Apply pass that blocks;
        /// nothing here resets them.
        /// </summary>
        internal static int LateGuidanceBlocks, LateSourceBlocks;

        internal static SpriteRenderer Create(Transform parent)
        {
            var r = Art.Renderer(parent, "FxEraser3310R4", null, Art.FxEraserMat3310R4, Order);
            // Starts hidden and registered as unwanted with no source, so it stays off until a
            // Want with on=true and a later Apply.
            r.transform.localPosition = new Vector3(0, 0, -0.03f); Lights.SetLayerRecursive(r.gameObject, Presentation.FxLayer); r.enabled = false; Want(r, false, null); return r;
        }

        /// The caller owns its desired state; Apply performs the final enforcement.
        internal static void Want(SpriteRenderer r, bool on, SpriteRenderer source)
        {
            if (r == null) return;
            int index = renderers.IndexOf(r);
            if (index < 0) { renderers.Add(r); sources.Add(source); wanted.Add(on); gate.Add(""); }
            else { sources[index] = source; wanted[index] = on; }
            // Turning off takes effect at once. Turning on waits for Apply, which checks the
            // source first.
            if (!on) r.enabled = false;
        }

        internal static void Apply(bool fxBuffer)
        {
            // Walks backward so that RemoveAt on a destroyed renderer does not skip the next
            // entry.
            for (int i = renderers.Count - 1; i >= 0; i--) {
                var r = renderers[i];
                if (r == null) { renderers.RemoveAt(i); sources.RemoveAt(i); wanted.RemoveAt(i); gate.RemoveAt(i); continue; }
                string block = "";
                if (fxBuffer && wanted[i]) {
                    var source = sources[i];
                    // Blocks when the source is gone, disabled or inactive, or no longer shows the
                    // same sprite and flips as the eraser. Only a source that passes this check is
                    // tested against guidance.
                    if (source == null || !source.enabled || !source.gameObject.activeInHierarchy
                        || source.sprite == null || source.sprite != r.sprite
                        || source.flipX != r.flipX || source.flipY != r.flipY) { block = "late_source"; LateSourceBlocks++; }
                    else if (FxGuidance3310R4.Overlaps(source.bounds)) { block = "late_guidance"; LateGuidanceBlocks++; }
                }
                // Records the reason, or an empty string when unblocked, for GateBlock. The
                // renderer is enabled only when the FX buffer is on, the wish is set and there is
                // no reason.
                gate[i] = block;
                r.enabled = fxBuffer && wanted[i] && block == "";
            }
        }

        internal static string GateBlock(SpriteRenderer r)
        {
            // Returns an empty string both for unregistered renderers and for ones Apply did not
            // block.
            int index = r == null ? -1 : renderers.IndexOf(r);
            return index >= 0 ? gate[index] : "";
        }
    }

    internal static class FxCoverage3310R4
    {
        /// <summary>
        /// Dim is the coverage weight per unit of area for ordinary sprites; the Glow sprite is
        /// weighted 0.35 instead.
        /// </summary>
        public const float Threshold = 0.55f, Dim = 0.6f;

        public static float Measure(Actor actor, Bounds body)
        {
            // Bodies that are not more than 1 unit in both width and height give 0, which also
            // keeps the final division away from a zero probe area.
            if (actor == null || body.size.x <= 1f || body.size.y <= 1f) return 0f;
            float w = body.size.x, h = body.size.y;
            // The probe rectangle is the middle 60% of the width, from 10% to 85% of the height. A
            // 10x20 body gives a 6x15 probe with an area of 90.
            var min = new Vector2(body.center.x - w * 0.30f, body.min.y + h * 0.10f);
            var max = new Vector2(body.center.x + w * 0.30f, body.min.y + h * 0.85f);
            Transform combat = null;
            // Climbs from the actor's parent and stops at the first ancestor that has a direct
            // child named Combat.
            for (var p = actor.transform.parent; p != null && combat == null; p = p.parent)
                combat = p.Find("Combat");
            float area = Sum(actor, combat, min, max);
            var hostile = actor.game != null && actor.game.world != null ? actor.game.world.transform.Find("HostileVfx") : null;
            // HostileVfx is summed separately only when it is not under Combat, so its sprites are
            // not counted twice.
            if (hostile != null && (combat == null || !hostile.IsChildOf(combat))) area += Sum(actor, hostile, min, max);
            // Overlapping sprites add up, so the ratio can exceed 1. In the 10x20 example, one
            // opaque ordinary sprite covering the whole probe adds 90*0.6=54, a ratio of 0.6.
            return area / ((max.x - min.x) * (max.y - min.y));
        }

        /// <summary>
        /// Shared scratch list, filled by GetComponentsInChildren and cleared after each Sum, so no
        /// new list is built per call.
        /// </summary>
        private static readonly List<SpriteRenderer> scan = new List<SpriteRenderer>();
        private static float Sum(Actor actor, Transform root, Vector2 min, Vector2 max)
        {
            if (root == null) return 0f;
            root.GetComponentsInChildren<SpriteRenderer>(false, scan);
            float area = 0f;
            for (int i = 0; i < scan.Count; i++) {
                // Counts only enabled FX-layer sprites sorted in [25936, Order). It skips sprites
                // that are part of the actor itself and sprites that are guidance renderers.
                var r = scan[i]; if (r == null || !r.enabled || r.sprite == null || r.gameObject.layer != Presentation.FxLayer
                    || r.sortingOrder < 25936 || r.sortingOrder >= FxEraser3310R4.Order
                    || r.transform.IsChildOf(actor.transform) || FxGuidance3310R4.IsProtected(r)) continue;
                // Alpha is capped at 1, and near-invisible sprites below 0.05 are skipped.
                float alpha = Mathf.Min(r.color.a, 1f);
                if (alpha < 0.05f) continue;
                var b = r.bounds;
                // Width and height of the sprite's overlap with the probe; either one is zero or
                // negative when they do not intersect.
                float w = Mathf.Min(max.x, b.max.x) - Mathf.Max(min.x, b.min.x);
                float h = Mathf.Min(max.y, b.max.y) - Mathf.Max(min.y, b.min.y);
                if (w > 0 && h > 0) area += w * h * alpha * (r.sprite == Art.Glow ? 0.35f : Dim);
            }
            scan.Clear(); return area;
        }
    }

    internal static class FxGuidance3310R4
    {
        /// <summary>
        /// The list gives an order for pruning. The set makes Protect ignore duplicates and gives
        /// IsProtected a fast lookup.
        /// </summary>
        private static readonly List<Renderer> guidance = new List<Renderer>();
        private static readonly HashSet<Renderer> lookup = new HashSet<Renderer>();
        internal static void Protect(Renderer r)
        {
            if (r != null && lookup.Add(r)) guidance.Add(r);
        }
        internal static void ProtectAll(GameObject root)
        {
            if (root == null) return;
            // Includes inactive children, so they are protected before they are shown.
            foreach (var r in root.GetComponentsInChildren<Renderer>(true)) Protect(r);
        }
        internal static bool IsProtected(Renderer r) { return r != null && lookup.Contains(r); }
        internal static bool Overlaps(Bounds body)
        {
            bool found = false;
            // Walks backward to prune destroyed renderers. After a hit it keeps walking only to
            // prune, so the whole list is cleaned on every call.
            for (int i = guidance.Count - 1; i >= 0; i--) {
                var g = guidance[i]; if (g == null) { lookup.Remove(g); guidance.RemoveAt(i); continue; }
                if (found || !g.enabled || !g.gameObject.activeInHierarchy) continue;
                var b = g.bounds;
                // Edges that only touch count as an overlap.
                if (b.max.x >= body.min.x && b.min.x <= body.max.x && b.max.y >= body.min.y && b.min.y <= body.max.y) found = true;
            }
            return found;
        }
        /// <summary>
        /// May still include destroyed renderers until the next Overlaps prunes them.
        /// </summary>
        internal static int Count { get { return guidance.Count; } }
    }
}
