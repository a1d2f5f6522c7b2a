using System;
using System.Collections.Generic;
using UnityEngine;

namespace SeltaVik
{
    /// Lazy access to the generated combat bible. Balance edits stay JSON-only, but every system reads
    /// the Deadnet-era values through these small cached accessors instead of inventing a second
    /// table format or a second set of defaults.
    public static class EndgameData
    {
        static readonly Dictionary<string, object> cache = new Dictionary<string, object>();

        public static object Table(string key)
        {
            object v;
            // Each table is loaded on first use and cached for the rest of the session, so later
            // edits to the file are not picked up.
            if (!cache.TryGetValue(key, out v)) cache[key] = v = Json.LoadAny("endgame/" + key);
            return v;
        }
        public static List<object> Rows(string key) { return J.Arr(Table(key)); }
        public static Dictionary<string, object> Obj(string key) { return J.Obj(Table(key)); }
        public static Dictionary<string, object> Named(string table, string id)
        {
            foreach (var r in Rows(table)) { var d = J.Obj(r); if (J.S(d, "id", "") == id) return d; }
            // An unknown id gives an empty object, so the caller's defaults apply instead of an
            // exception.
            return new Dictionary<string, object>();
        }
        public static float Curve(string key, int tier)
        {
            var root = Obj("difficulty");
            var points = J.Arr(root, key);
            // Tiers below 1 read as 1. Between two points [x, y] the value is interpolated
            // linearly.
            float x = Mathf.Max(1, tier);
            for (int i = 1; i < points.Count; i++)
            {
                var a = J.Arr(points[i - 1]); var b = J.Arr(points[i]);
                if (x <= J.F(b[0], 0)) return Mathf.Lerp(J.F(a[1], 0), J.F(b[1], 0), Mathf.InverseLerp(J.F(a[0], 0), J.F(b[0], 0), x));
            }
            var last = J.Arr(points[points.Count - 1]);
            // Past the last point it grows logarithmically. With a last point of (100, 2.0) and
            // growth 0.5, tier 200 gives 2.0 + ln(2) * 0.5 ≈ 2.35.
            return J.F(last[1], 0) + Mathf.Log(1 + (x - J.F(last[0], 0)) / 100f) * J.F(root, "post_curve_" + key + "_growth", 0);
        }
        public static int Capacity { get { return J.I(Obj("difficulty"), "maximum_active_enemies", 48); } }
    }
}
