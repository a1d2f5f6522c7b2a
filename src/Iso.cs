/*
 * Converts between isometric grid cells and world positions, and maps world height to sprite
 * sorting orders. Also bundles small vector, angle, direction and color helpers. Every member is
 * static and keeps no state.
 */
using UnityEngine;

namespace SeltaVik
{
    // =============================================================
    //  ISO CONVERSIONS
    // =============================================================
    public static class Iso
    {
        /// <summary>
        /// Each cell step moves 48 units sideways and 24 down, so cell (1, 0) maps to (48, -24) and
        /// cell (0, 1) maps to (-48, -24).
        /// </summary>
        public static Vector2 World(float cx, float cy) => new Vector2((cx - cy) * 48f, -(cx + cy) * 24f);
        public static Vector2 World(Vector2 cell) => World(cell.x, cell.y);
        public static Vector2 World(Vector2Int cell) => World(cell.x, cell.y);
        /// <summary>
        /// Inverts World and rounds to the nearest cell: world (48, -24) gives X/96 + Y/48 = 1 and
        /// Y/48 - X/96 = 0, so cell (1, 0).
        /// </summary>
        public static Vector2Int Cell(Vector2 world)
        {
            float X = world.x, Y = -world.y;
            return new Vector2Int(Mathf.RoundToInt(X / 96f + Y / 48f), Mathf.RoundToInt(Y / 48f - X / 96f));
        }
    }

    // Render sorting orders.
    public static class Depth
    {
        public const int Shell = -32500;
        public const int Floor = -32000;
        public const int Ground = -31000;
        public const int Combat = 26000;
        public const int Overlay = 30000;

        /// <summary>
        /// Lower world positions get higher orders. The ±20000 clamp keeps every result above
        /// Ground and below Combat.
        /// </summary>
        public static int Of(float worldY) => Mathf.Clamp(Mathf.RoundToInt(-worldY), -20000, 20000);
    }

    public static class V
    {
        public static Vector2 FromAngle(float a) => new Vector2(Mathf.Cos(a), Mathf.Sin(a));
        public static float Angle(this Vector2 v) => Mathf.Atan2(v.y, v.x);
        public static Vector2 Rotated(this Vector2 v, float a)
        {
            float c = Mathf.Cos(a), s = Mathf.Sin(a);
            return new Vector2(v.x * c - v.y * s, v.x * s + v.y * c);
        }
        public static Vector2 Orthogonal(this Vector2 v) => new Vector2(v.y, -v.x);
        public static Vector2 Limit(this Vector2 v, float length = 1f) => v.sqrMagnitude > length * length ? v.normalized * length : v;
        public static Vector2 DirTo(this Vector2 from, Vector2 to) => (to - from).normalized;
        /// <summary>
        /// Negating y makes index 0 E, with indices following the order of Dirs.Names: aim (0, -1)
        /// gives 90° / 45° = 2, which is "S". The double modulo turns a rounded -1 into 7.
        /// </summary>
        public static int DirIndex(Vector2 aim) => (Mathf.RoundToInt(Mathf.Atan2(-aim.y, aim.x) / (Mathf.PI / 4)) % 8 + 8) % 8;
        /// <summary>
        /// Keeps the previous index until the aim is more than 28° away from it, wider than the
        /// 22.5° half-sector, so jitter near a boundary does not flip facing. From E, an aim at 25°
        /// would round to 1 but stays 0.
        /// </summary>
        public static int StableDir(int previous, Vector2 aim)
        {
            if (aim.sqrMagnitude <= 0.001f) return previous;
            float current = Mathf.Atan2(-aim.y, aim.x) * Mathf.Rad2Deg;
            return Mathf.Abs(Mathf.DeltaAngle(current, previous * 45f)) > 28f ? DirIndex(aim) : previous;
        }
        public static Color Hex(string hex, float alpha = 1f)
        {
            if (!hex.StartsWith("#")) hex = "#" + hex;
            ColorUtility.TryParseHtmlString(hex, out Color c); c.a = alpha; return c;
        }
        public static Color A(this Color c, float alpha) { c.a = alpha; return c; }
        public static Color Lighten(this Color c, float amount) => new Color(c.r + (1 - c.r) * amount, c.g + (1 - c.g) * amount, c.b + (1 - c.b) * amount, c.a);
        public static Color Darken(this Color c, float amount) => new Color(c.r * (1 - amount), c.g * (1 - amount), c.b * (1 - amount), c.a);
        public static float MoveToward(float a, float b, float delta) => Mathf.MoveTowards(a, b, delta);
        public static float Smoothstep(float a, float b, float x) { float t = Mathf.Clamp01((x - a) / (b - a)); return t * t * (3f - 2f * t); }
        public static int PosMod(int a, int m) => ((a % m) + m) % m;
        public static Vector2 ClosestOnSegment(Vector2 p, Vector2 a, Vector2 b)
        {
            // A segment shorter than 0.01 returns a, which avoids dividing by almost zero.
            // Clamping t snaps points past either end to a or b.
            var ab = b - a; float sq = ab.sqrMagnitude; if (sq < 0.0001f) return a;
            float t = Mathf.Clamp01(Vector2.Dot(p - a, ab) / sq); return a + ab * t;
        }
    }

    public static class Dirs
    {
        public static readonly string[] Names = { "E", "SE", "S", "SW", "W", "NW", "N", "NE" };
    }
}
