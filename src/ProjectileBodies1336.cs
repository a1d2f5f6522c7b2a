using System.Collections.Generic;
using UnityEngine;

namespace SeltaVik
{
    /// <summary>
    /// The *travelling* bodies (and their arrival impacts) for spells. Each is a separate
    /// 8-frame sequence, cut cell-by-cell from a 4x2 sheet - so a frame still contains the whole body,
    /// and the caller can point its long axis along the travel vector while the frames play.
    /// </summary>
    public static class ProjectileBodies1336
    {
        /// <summary>
        /// 8 frames at 12 fps loop every 0.67 s.
        /// </summary>
        public const float Fps = 12f;
        public const int Frames = 8;

        public static Sprite[] Body(string family) => Load(family, "vfx/body1336_" + family, 4, 2);

        /// <summary>Impact frames for the fire and arcane arrivals, cut from a 4x4 sheet.</summary>
        public static Sprite[] Impact(bool arcane) => Load(arcane ? "arcane_impact" : "fire_impact",
            "vfx/impact1330_" + (arcane ? "arcane" : "fire"), 4, 4);

        public static Sprite[] Muzzle1447() => Load("muzzle1447", "vfx/hostile1447_muzzle", 4, 2);
        public static Sprite[] Smoke1494() => Load("smoke1494", "vfx/hostile1494_smoke", 4, 2);

        /// <summary>
        /// kx, ky scale the fit size; dx, dy are offsets as fractions of the fit, along the travel
        /// direction; axis is extra rotation in degrees.
        /// </summary>
        struct Footprint
        {
            public readonly float kx;
            public readonly float ky;
            public readonly float dx;
            public readonly float dy;
            public readonly float axis;

            public Footprint(float kx, float ky, float dx, float dy, float axis = 0f)
            {
                this.kx = kx;
                this.ky = ky;
                this.dx = dx;
                this.dy = dy;
                this.axis = axis;
            }
        }

        /// <summary>
        /// Place throws for any family not listed here.
        /// </summary>
        static readonly Dictionary<string, Footprint> footprints =
            new Dictionary<string, Footprint>
        {
            ["arrow"] = new Footprint(0.9718f, 0.6595f, 0.0249f, 0.0328f, 0), ["bolt"] = new Footprint(0.9494f, 0.7036f, 0.0359f, 0.0327f, 0),
            ["orb"] = new Footprint(0.9679f, 1.0356f, 0.0110f, -0.0019f, 0), ["phoenix"] = new Footprint(1.0677f, 1.0771f, -0.0014f, 0.0499f, 0),
            ["meteor"] = new Footprint(0.9889f, 0.9889f, 0.0489f, 0.0367f, 22.75f),
            ["fire_impact"] = new Footprint(1.0199f, 0.9864f, 0.0165f, 0.0164f, 0),
            ["arcane_impact"] = new Footprint(0.9915f, 0.9729f, 0.0130f, 0.0103f, 0),
            ["staff_orb6"] = new Footprint(1.0045f, 1.0045f, -0.0059f, 0.0115f, 0),
            ["zone_orb3"] = new Footprint(0.9761f, 1.0636f, -0.0086f, 0.0102f, 0),
            ["zone_meteor9"] = new Footprint(0.9889f, 0.9889f, 0.0489f, 0.0367f, 31.66f),
        };

        static readonly Dictionary<string, Sprite[]> sheets = new Dictionary<string, Sprite[]>();
        /// <summary>
        /// Failed loads are remembered, so a missing sheet returns null without retrying
        /// Resources.Load.
        /// </summary>
        static readonly HashSet<string> missing = new HashSet<string>();

        static Sprite[] Load(string key, string path, int cols, int rows)
        {
            // Cached by key, not path.
            if (sheets.TryGetValue(key, out var hit)) return hit;
            if (missing.Contains(key)) return null;
            var tex = Resources.Load<Texture2D>(path);
            if (tex == null) { missing.Add(key); return null; }
            var frames = new Sprite[cols * rows];
            // The 1 px inset on each side keeps bilinear sampling from picking up neighbouring
            // cells. A 1024x512 sheet at 4x2 gives 256 px cells and 254 px sprites.
            float cw = tex.width / (float)cols, ch = tex.height / (float)rows, inset = 1f;
            for (int i = 0; i < frames.Length; i++)
            {
                int c = i % cols, r = i / cols;
                // Row 0 is the top of the sheet, while texture y counts from the bottom.
                var rect = new Rect(c * cw + inset, tex.height - (r + 1) * ch + inset, cw - 2 * inset, ch - 2 * inset);
                // pivot (0.5,0.5) = sprite centre, so the body rotates and scales around Transform.position.
                frames[i] = Sprite.Create(tex, rect, new Vector2(0.5f, 0.5f), 1f, 0, SpriteMeshType.FullRect);
            }
            sheets[key] = frames;
            return frames;
        }

        /// <summary>
        /// Negative ages give frame 0. Age 1.0 s gives 12 % 8 = frame 4.
        /// </summary>
        public static int Frame(float age) => (int)(Mathf.Max(0f, age) * Fps) % Frames;

        public static void Place(SpriteRenderer r, string family, Vector2 fit, Vector3 basePos, float angle)
        {
            var fp = footprints[family];
            Art.Fit(r, new Vector2(fit.x * fp.kx, fit.y * fp.ky));
            // Meteor adds 22.75° on top of the travel angle.
            r.transform.localRotation = Quaternion.Euler(0, 0, angle + fp.axis);
            // The offset turns with the travel angle only, not axis. Arrow at fit (100, 40) is
            // offset (2.49, 1.31) before rotation.
            r.transform.localPosition = basePos + Quaternion.Euler(0, 0, angle) * new Vector3(fit.x * fp.dx, fit.y * fp.dy, 0);
        }

        /// <summary>Lifts the element colour toward white by <paramref name="lift"/> and makes it opaque.</summary>
        public static Color Tint(Color element, float lift)
        {
            // lift 0 keeps the element colour, 1 gives white; alpha is 1 either way.
            var c = Color.Lerp(element, Color.white, lift);
            c.a = 1f;
            return c;
        }
    }
}
