using UnityEngine;
using System;
using System.Collections.Generic;
using UnityEngine.UI;

namespace SeltaVik
{
    /// <summary>Signature loot art cut from shared atlas pages.</summary>
    public static class SignatureItemArt005
    {
        public const string ResourceRoot = "items/unified/signature001/";
        static readonly string[] Heroes = { "seltavik", "angela", "lyra", "paladin", "codebreaker" };
        static readonly Dictionary<string, Texture2D> pages = new Dictionary<string, Texture2D>();
        static readonly Dictionary<string, Sprite> sprites = new Dictionary<string, Sprite>();
        static Dictionary<string, object> regions;
        internal static int CachedPageCount { get { return pages.Count; } }
        internal static bool PageCached(string atlas) { return pages.ContainsKey(atlas); }
        static bool Coordinate(object raw, out int value)
        {
            value = 0;
            if (raw is int) { value = (int)raw; return true; }
            // JSON numbers may arrive as double. Only finite whole values from 0 to 1024 are
            // taken, so 12.5 or 2000 fail.
            if (raw is double) { double number = (double)raw; if (!(double.IsNaN(number) || double.IsInfinity(number) || number < 0 || number > 1024d) && number == Math.Truncate(number)) { value = (int)number; return true; } }
            return false;
        }
        internal static bool ValidRegion(string key, Dictionary<string, object> row, out string atlas, out Rect rect)
        {
            atlas = "";
            rect = default(Rect);
            // A row must hold exactly two entries, and atlas must be a string.
            if (string.IsNullOrEmpty(key) || row.Count != 2 || !(J.Get(row, "atlas") is string exactAtlas)) return false;
            string hero = "";
            // The first hero whose name plus "_" prefixes the key wins. The comparison is ordinal,
            // so case matters.
            foreach (string candidate in Heroes) if (key.StartsWith(candidate + "_", StringComparison.Ordinal)) { hero = candidate; break; }
            // A key may only use its own hero's pages 0 to 2. For example, "lyra_x" may point at
            // "lyra_1" but not "angela_1".
            if (hero.Length == 0 || (exactAtlas != hero + "_0" && exactAtlas != hero + "_1" && exactAtlas != hero + "_2")) return false;
            List<object> r = J.Arr(row, "rect");
            int x, y, w, h;
            // Coordinate lets any boxed int through, so negative x and y are rejected here.
            if (r.Count != 4 || !Coordinate(r[0], out x) || !Coordinate(r[1], out y) || !Coordinate(r[2], out w) || !Coordinate(r[3], out h) || x < 0 || y < 0) return false;
            // Only whole 256-pixel tiles are accepted, so x and y must each be 0, 256, 512 or 768.
            // That gives 16 slots per 1024 page.
            if (x % 256 != 0 || y % 256 != 0 ||
                w != 256 || h != 256 ||
                x > 768 || y > 768)
                return false;
            atlas = exactAtlas;
            rect = new Rect(x, y, w, h);
            return true;
        }
        public static bool TryRegion(Item item, out string atlas, out Rect rect)
        {
            atlas = ""; rect = default(Rect);
            string key = SignatureArtworkKeys002.Key(item);
            if (key.Length == 0) return false;
            // Regions are loaded once and reused for every later lookup.
            if (regions == null) regions = J.Obj(Json.LoadAny(ResourceRoot + "regions"));
            return ValidRegion(key, J.Obj(regions, key), out atlas, out rect);
        }
        public static Sprite For(Item item)
        {
            string key = SignatureArtworkKeys002.Key(item);
            if (key.Length == 0) return null;
            // Only successful sprites are cached, so a failed key repeats the region lookup on
            // every call.
            Sprite sprite; if (sprites.TryGetValue(key, out sprite)) return sprite;
            string atlas; Rect rect; if (!TryRegion(item, out atlas, out rect)) return null;
            // A null result from Resources.Load is cached too, so a missing page is not loaded
            // again and every call returns null at the size check.
            Texture2D page; if (!pages.TryGetValue(atlas, out page)) pages[atlas] = page = Resources.Load<Texture2D>(ResourceRoot + atlas);
            if (page == null || page.width != 1024 || page.height != 1024) return null;
            // Region rects count y from the page top, but Unity texture rects count from the
            // bottom, so y is flipped. For example, y=0 with height 256 becomes 1024-256=768.
            // Pixels per unit is 1, so one world unit equals one pixel.
            sprite = Sprite.Create(page, new Rect(rect.x, page.height - rect.yMax, rect.width, rect.height), new Vector2(.5f, .5f), 1f, 0, SpriteMeshType.FullRect);
            sprite.name = "SignatureLoot " + key; sprites[key] = sprite; return sprite;
        }
    }

    /// <summary>One animation bank. Clips are keyed "state_dir" e.g. "run_right".</summary>
    public class Clip
    {
        public Sprite[] frames;
        public float fps = 6f;
        public bool loop;
        public float strideWorld;
        /// <summary>Contact frame index; when negative, a frame near the middle of the clip is used.</summary>
        public int contact = -1;
        /// <summary>
        /// With no explicit index, clips of 4 or more frames use frame 2 and shorter clips use
        /// frame 1. The result is clamped, so an empty clip gives 0.
        /// </summary>
        public int Contact { get { return Mathf.Clamp(contact >= 0 ? contact : (frames.Length >= 4 ? 2 : 1), 0, Mathf.Max(0, frames.Length - 1)); } }
    }

    /// <summary>All clips for one character, plus the selection scale.</summary>
    public class SpriteSet
    {
        public readonly Dictionary<string, Clip> clips = new Dictionary<string, Clip>();
        public float scale = 1f;
        public bool lumaKey;
        public bool rendered;
        internal bool renderedPages2743;
        internal string paintedHeroBank027;
        internal bool authoredEnemyDeath3401;
        internal bool PaintedHero027 { get { return paintedHeroBank027 != null; } }
        internal bool PaintedHero027For(string kind) { return paintedHeroBank027 == "hero_art027/" + kind; }

        public Clip Get(string state, string dir)
        {
            string resolved;
            return Resolve(state, dir, out resolved);
        }

        /// <summary>Resolve a clip, falling back to idle_[dir], then to any clip at all, so a character missing a bank still animates.</summary>
        public Clip Resolve(string state, string dir, out string resolvedName)
        {
            resolvedName = state + "_" + dir;
            Clip c;
            if (clips.TryGetValue(resolvedName, out c)) return c;
            resolvedName = "idle_" + dir;
            if (clips.TryGetValue(resolvedName, out c)) return c;
            // The "any clip" fallback takes whichever entry the dictionary enumerates first.
            foreach (KeyValuePair<string, Clip> kv in clips)
            {
                resolvedName = kv.Key;
                return kv.Value;
            }
            // An empty name paired with null means the set has no clips.
            resolvedName = "";
            return null;
        }

        /// <summary>Exact state and direction, without any fallback.</summary>
        public bool TryGetExact(string state, string dir, out Clip clip)
        {
            return clips.TryGetValue(state + "_" + dir, out clip);
        }

        /// <summary>True for the same sprite, or for sprites showing the same texture region with equal pivot and scale.</summary>
        internal static bool SamePaintedFrame(Sprite left, Sprite right)
        {
            return left != null && right != null &&
                   (left == right || left.texture == right.texture && left.rect == right.rect &&
                    left.pivot == right.pivot && left.pixelsPerUnit == right.pixelsPerUnit);
        }

        public bool Has(string name) { return clips.ContainsKey(name); }

        /// <summary>The additive glow twin of a body frame, or null if this set has no emissive art.</summary>
        public readonly Dictionary<Sprite, Sprite> emissive = new Dictionary<Sprite, Sprite>();

        /// <summary>Vertical offset per frame, in source pixels, lifting the art so its feet meet the ground.</summary>
        public readonly Dictionary<Sprite, float> groundOffsets = new Dictionary<Sprite, float>();
        /// <summary>Painted hip height per frame.</summary>
        public readonly Dictionary<Sprite, float> hipPixels = new Dictionary<Sprite, float>();

        /// <summary>Emissive twin of a frame, or null.</summary>
        public Sprite Emissive(Sprite frame)
        {
            // Dictionary throws on a null key, so null is handled before the lookup.
            if (frame == null) return null;
            Sprite e;
            return emissive.TryGetValue(frame, out e) ? e : null;
        }
    }
}
