using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;

namespace SeltaVik
{
    // Small types that the game's review fixtures and routes name.

    /// <summary>Publishes one section of a proof as a single log line: proof, section, JSON values.</summary>
    internal static class ProofPublish
    {
        internal static void Log(string proof, string section, Dictionary<string, object> values)
        {
            Debug.Log(proof.ToUpperInvariant() + " " + section + " " + Json.Write(values));
        }
    }

    /// <summary>Reads the shapes of a quiet-staff snapshot, throwing when a value has another shape.</summary>
    internal static class QuietSnapshotShape016
    {
        /// <summary>A two-number point (float[] or a JSON list) as {x, y}.</summary>
        internal static float[] Point(object value, string label)
        {
            var list = value as IList;
            if (list == null || list.Count != 2) throw new InvalidOperationException("Quiet snapshot " + label + " is not a two-number point");
            return new[] { Convert.ToSingle(list[0]), Convert.ToSingle(list[1]) };
        }

        /// <summary>The role records of a snapshot list; every entry must be an object.</summary>
        internal static IEnumerable<Dictionary<string, object>> Roles(object value)
        {
            var list = value as IEnumerable;
            if (list == null) throw new InvalidOperationException("Quiet snapshot roles are not a list");
            foreach (object entry in list)
            {
                var record = entry as Dictionary<string, object>;
                if (record == null) throw new InvalidOperationException("Quiet snapshot role is not an object");
                yield return record;
            }
        }
    }

    /// <summary>
    /// Packed VFX request keys in request order; the low 16 bits carry the request's role.
    /// </summary>
    internal static class VfxPool
    {
        internal static readonly List<int> packedSync011 = new List<int>();
        /// <summary>A copy of the keys so far.</summary>
        internal static List<int> packed => new List<int>(packedSync011);
    }

    /// <summary>The display the game is being shown on, as a receipt.</summary>
    internal static class QualityContract
    {
        internal sealed class DisplayReceipt5013
        {
            internal int Width, Height;
            internal float Dpi;
            internal Rect SafeArea;
            internal string ToJson()
            {
                return Json.Write(new Dictionary<string, object>
                {
                    ["width"] = Width, ["height"] = Height, ["dpi"] = Dpi,
                    ["safe_area"] = new List<object> { SafeArea.x, SafeArea.y, SafeArea.width, SafeArea.height }
                });
            }
        }

        internal static DisplayReceipt5013 CurrentDisplayReceipt5013()
        {
            return new DisplayReceipt5013 { Width = Screen.width, Height = Screen.height, Dpi = Screen.dpi, SafeArea = Screen.safeArea };
        }
    }

    internal static class Finale022Fixture1496
    {
        /// <summary>False when there is no world.</summary>
        internal static bool RealmActive22Safe1496(World world) => world != null && world.RealmActive022;
    }

    internal static class ObjectiveMarkerFixture019
    {
        /// <summary>The first marker whose source is the pickup, or null.</summary>
        internal static MapData.Marker FindMarker019(IReadOnlyList<MapData.Marker> markers, Pickup pickup)
        {
            if (markers == null || pickup == null) return null;
            foreach (MapData.Marker marker in markers) if (marker != null && marker.source == pickup) return marker;
            return null;
        }
    }

    /// <summary>One paladin gear case: an atlas cell shown in a bank, style and marker state.</summary>
    internal sealed class Variant005
    {
        internal readonly int Cell, Index;
        internal readonly string Bank, Style, Marker, Source;
        internal Variant005(int cell, string bank, string style, string marker, string source, int index)
        {
            Cell = cell; Bank = bank; Style = style; Marker = marker; Source = source; Index = index;
        }
        /// <summary>bank/style/marker#cell, e.g. "paladin_moving/gilded/marker_on#12".</summary>
        internal string Id => Bank + "/" + Style + "/" + Marker + "#" + Cell;
    }

    internal static class NativeAppearance
    {
        /// <summary>
        /// The distinct frames of a sprite set as atlas cells in reading order: by texture name,
        /// then from the top row down, then left to right.
        /// </summary>
        internal static Sprite[] TiledPaladinSources2725(SpriteSet set)
        {
            if (set == null) return null;
            return set.clips.Values.Where(c => c.frames != null).SelectMany(c => c.frames).Where(s => s != null && s.texture != null).Distinct()
                .OrderBy(s => s.texture.name, StringComparer.Ordinal).ThenByDescending(s => s.rect.y).ThenBy(s => s.rect.x).ToArray();
        }
    }

    /// <summary>A JSON object built by chained Set calls.</summary>
    public sealed class JSONObject : Dictionary<string, object>
    {
        public JSONObject Set(string key, object value) { this[key] = value; return this; }
    }

    internal static class GameLoop
    {
        /// <summary>The game clock in seconds.</summary>
        static float Now => Time.time;
    }

    internal static class Core
    {
        /// <summary>An attack timer above this has started a Core action.</summary>
        internal const float Cooldown = 0f;
    }

    /// <summary>A timed effect that advances with each tick.</summary>
    internal abstract class Effect
    {
        internal abstract void Tick(float dt);
    }

    internal static class ConventionPeople
    {
        /// <summary>The convention role sprites' names, from characters/convention_sprites.</summary>
        internal static IEnumerable<string> Roles => Resources.LoadAll<Texture2D>("characters/convention_sprites").Select(t => t.name);
    }

    public enum HeroMode { Normal, Sneak }

    /// <summary>Pickup.kind values.</summary>
    public static class PickupKind
    {
        public const string Gold = "gold", Gear = "equipment", Chest = "chest";
    }
}
