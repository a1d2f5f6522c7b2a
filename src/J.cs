using System;
using System.Collections;
using System.Collections.Generic;
using UnityEngine;

namespace SeltaVik
{
    // Lenient readers over parsed JSON (Dictionary<string, object>, List<object>). A null
    // receiver, a missing key or a value of the wrong type gives the default.
    public static class J
    {
        public static object Get(Dictionary<string, object> d, string key)
        {
            object value;
            return d != null && key != null && d.TryGetValue(key, out value) ? value : null;
        }
        public static bool Has(Dictionary<string, object> d, string key) => d != null && key != null && d.ContainsKey(key);

        /// <summary>
        /// A value that is not an object gives a new empty dictionary that nothing else holds.
        /// </summary>
        public static Dictionary<string, object> Obj(object value) => value as Dictionary<string, object> ?? new Dictionary<string, object>();
        public static Dictionary<string, object> Obj(Dictionary<string, object> d, string key) => Obj(Get(d, key));
        /// <summary>
        /// A value that is not a list gives a new empty list that nothing else holds.
        /// </summary>
        public static List<object> Arr(object value) => value as List<object> ?? new List<object>();
        public static List<object> Arr(Dictionary<string, object> d, string key) => Arr(Get(d, key));

        public static string S(object value, string fallback = "") => value as string ?? fallback;
        public static string S(Dictionary<string, object> d, string key, string fallback = "") => S(Get(d, key), fallback);
        public static string Str(object value) => S(value);

        /// <summary>
        /// Parsed numbers are doubles and code-built ones may be any numeric type. Fractions round
        /// to the nearest int; values outside the int range give the default.
        /// </summary>
        public static int I(object value, int fallback = 0)
        {
            if (value is int whole) return whole;
            double number;
            if (!Number(value, out number) || double.IsNaN(number) || number < int.MinValue || number > int.MaxValue) return fallback;
            return (int)Math.Round(number);
        }
        public static int I(Dictionary<string, object> d, string key, int fallback = 0) => I(Get(d, key), fallback);
        public static int Int(object value) => I(value);

        public static float F(object value, float fallback = 0f)
        {
            double number;
            return Number(value, out number) ? (float)number : fallback;
        }
        public static float F(Dictionary<string, object> d, string key, float fallback = 0f) => F(Get(d, key), fallback);

        public static bool B(Dictionary<string, object> d, string key, bool fallback = false)
        {
            object value = Get(d, key);
            return value is bool flag ? flag : fallback;
        }

        /// <summary>
        /// The string items of a list, in order; other items are skipped.
        /// </summary>
        public static List<string> Strings(object value)
        {
            var result = new List<string>();
            if (value is IEnumerable items && !(value is string))
                foreach (object item in items)
                    if (item is string text) result.Add(text);
            return result;
        }

        /// <summary>
        /// Reads [x, y]; anything else gives (0, 0).
        /// </summary>
        public static Vector2 V2(object value)
        {
            var list = value as List<object>;
            if (list == null || list.Count < 2) return Vector2.zero;
            return new Vector2(F(list[0]), F(list[1]));
        }

        /// <summary>
        /// Reads [x, y, width, height] as given; anything else gives an empty rect.
        /// </summary>
        public static Rect R(object value)
        {
            var list = value as List<object>;
            if (list == null || list.Count < 4) return new Rect();
            return new Rect(F(list[0]), F(list[1]), F(list[2]), F(list[3]));
        }

        static bool Number(object value, out double number)
        {
            switch (value)
            {
                case double d: number = d; return true;
                case float f: number = f; return true;
                case int i: number = i; return true;
                case long l: number = l; return true;
                case short s: number = s; return true;
                case byte b: number = b; return true;
                case sbyte sb: number = sb; return true;
                case ushort us: number = us; return true;
                case uint ui: number = ui; return true;
                case ulong ul: number = ul; return true;
                case decimal m: number = (double)m; return true;
                default: number = 0; return false;
            }
        }
    }
}
