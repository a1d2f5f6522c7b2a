/*
 * Chooses, for each of 104 staff modules, which sprite region to draw: the catalog default or a
 * replacement from a provider's body or weapon bank. The constructor builds the defaults, then
 * checks every provider bank and publishes coverage to GearRendererRegistry004 only after all
 * banks pass. Any exception during that setup falls back to the defaults. Refresh maps an
 * appearance plan to bank keys and rewrites the selected table, Resolve reads that table by index,
 * and Revision rises whenever the table may have changed. Two strict JSON readers parse bounded
 * text into dictionaries, lists, strings, doubles, booleans and nulls.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Text;
using System.Text.RegularExpressions;
using UnityEngine;

namespace SeltaVik
{
    internal sealed class LightstormRoleController029 : IDisposable
    {
        /// <summary>
        /// Holds the catalog modules, indexed by module id 0..103. Every bank array is a clone of
        /// this array, so all tables share the same indexing.
        /// </summary>
        internal readonly StaffRoleRef029[] Defaults;

        /// <summary>
        /// This is the live table that Resolve reads. Only Refresh and FailProvider write to it.
        /// </summary>
        private readonly StaffRoleRef029[] selected;
        /// <summary>
        /// Maps each appearance key to a full 104-entry table in which ids the bank does not cover
        /// keep their defaults.
        /// </summary>
        private readonly Dictionary<string, StaffRoleRef029[]> bodyBanks =
            new Dictionary<string, StaffRoleRef029[]>(StringComparer.Ordinal);
        private readonly Dictionary<string, StaffRoleRef029[]> weaponBanks =
            new Dictionary<string, StaffRoleRef029[]>(StringComparer.Ordinal);
        /// <summary>
        /// Holds the defaults plus every accepted bank module. It is reset to the defaults if setup
        /// fails and emptied by Dispose.
        /// </summary>
        private readonly List<StaffRoleRef029> all = new List<StaffRoleRef029>();
        private ILightstormRoleProvider029 provider;
        /// <summary>
        /// This stays null until the provider's identity passes its check, so FailProvider revokes
        /// coverage only when an owner was recorded.
        /// </summary>
        private string coverageOwner;
        private readonly Hero hero;
        private bool disposed;
        /// <summary>
        /// Once set, Refresh never selects a bank again, and it is never cleared.
        /// </summary>
        private bool failed;

        internal string BodyKey { get; private set; } = "";
        internal string WeaponKey { get; private set; } = "";
        /// <summary>
        /// Rises on every real selection change and on every failure, so callers can compare it
        /// with a saved value to detect a change.
        /// </summary>
        internal long Revision { get; private set; }
        internal long ExtraAtlasCapacity { get; private set; }
        internal IEnumerable<StaffRoleRef029> AllModules => all;

        internal LightstormRoleController029(Hero h, LightstormCompleteCatalog029 catalog)
        {
            hero = h;
            // The module count of 104 is fixed here and repeated by every loop, by Refresh and by
            // the range check in Resolve.
            Defaults = new StaffRoleRef029[104];
            selected = new StaffRoleRef029[104];
            for (int i = 0; i < 104; i++)
            {
                StaffModule029 m = catalog.Modules[i];
                // The logical array holds corner pairs (x0, y0, x1, y1), while the atlas array
                // holds x, y, width and height. For example, l = {10, 20, 42, 60} becomes Rect(10,
                // 20, 32, 40).
                int[] l = m.Logical, a = m.Atlas;
                StaffRoleRef029 r = new StaffRoleRef029(
                    m.Name, m.RgbaSha, m.RgbaSha, catalog.Texture,
                    new Rect(l[0], l[1], l[2] - l[0], l[3] - l[1]),
                    new Rect(a[0], a[1], a[2], a[3]));
                // The same catalog hash is passed as both the current and the default hash, so
                // checking a default against itself can only fail on its texture or rects.
                ValidateRef(r, r);
                Defaults[i] = selected[i] = r;
                all.Add(r);
            }
            try
            {
                // With no live hero, roles disallowed or no provider, the controller keeps the
                // defaults and publishes no coverage.
                if (!hero || !LightstormCompleteResourceGate029.RolesAllowed) return;
                provider = LightstormRoleProvider029.Create(hero, catalog);
                if (provider == null) return;
                string expected = provider.CoverageOwner;
                LightstormCompleteCatalog029.Need(!string.IsNullOrEmpty(expected) &&
                    expected.StartsWith("lightstorm.roles029/", StringComparison.Ordinal) &&
                    expected.Length <= 192, "Role provider coverage identity");
                coverageOwner = expected;
                // The provider must declare exactly these manifest and atlas hashes, which ties
                // its banks to this catalog's default layout.
                LightstormCompleteCatalog029.Need(provider.SourceManifestSha == "5d9dab16e8bf065a38d61b40ed0762be4f9553019bdbc04838a108e1173f731e" &&
                    provider.SourceAtlasSha == "111d19c8117a7e67f8458ac05cb75180c4bb1d956e93e4f28160b6c286d9c291",
                    "Role provider default source pair changed");
                IReadOnlyList<StaffRoleBank029> provided = provider.Banks;
                LightstormCompleteCatalog029.Need(provided != null && provided.Count > 0 && provided.Count <= 16,
                    "Role bank bound");
                HashSet<Texture2D> extraTextures = new HashSet<Texture2D>();
                Dictionary<string, string[]> coverage = new Dictionary<string, string[]>();
                foreach (StaffRoleBank029 b in provided)
                {
                    LightstormCompleteCatalog029.Need(b != null && (b.Slot == "body" || b.Slot == "weapon"), "Unsupported role slot");
                    AppearanceDesign001 design = EquipmentAppearanceCatalog001.Current.Find(b.AppearanceKey);
                    LightstormCompleteCatalog029.Need(design != null && design.Hero == "angela" && design.Slot == b.Slot,
                        "Role appearance design association");
                    bool body = b.Slot == "body";
                    // A body bank supplies 72 modules if it keeps the default arm and grip, or 96
                    // otherwise, and a weapon bank supplies 8. The count must match exactly, and
                    // weapon banks may not set the preserve flag.
                    int need = body ? (b.PreserveDefaultArmAndGrip ? 72 : 96) : 8;
                    LightstormCompleteCatalog029.Need(b.Modules != null && b.Modules.Length == need &&
                        (body || !b.PreserveDefaultArmAndGrip), "Incomplete role bank");
                    // Because each bank starts as a copy of the defaults, a bank that covers only
                    // some ids still yields a complete table.
                    StaffRoleRef029[] owned = (StaffRoleRef029[])Defaults.Clone();
                    HashSet<int> seen = new HashSet<int>();
                    foreach (StaffRoleRef029 r in b.Modules)
                    {
                        // Modules are matched by name, and a null entry compares with a null name.
                        // Adding to seen rejects a module that repeats within a bank.
                        int id = Array.FindIndex(Defaults, x => x.Name == r?.Name);
                        LightstormCompleteCatalog029.Need(id >= 0 && seen.Add(id), "Unknown/duplicate source role");
                        string n = Defaults[id].Name;
                        // Body banks may only replace ':body:' modules, and may also replace
                        // ':upper', ':fore' and ':grip' modules when they do not keep the default
                        // arm. Weapon banks may only replace ':weapon' modules.
                        LightstormCompleteCatalog029.Need(body ? (n.Contains(":body:") ||
                            (!b.PreserveDefaultArmAndGrip && (n.EndsWith(":upper") || n.EndsWith(":fore") || n.EndsWith(":grip")))) :
                            n.EndsWith(":weapon"), "Role crossed body/weapon ownership");
                        ValidateRef(r, Defaults[id]);
                        owned[id] = r;
                        all.Add(r);
                        // Distinct non-catalog textures are gathered in a set, so a texture shared
                        // by several modules or banks is counted once below.
                        if (r.Texture != catalog.Texture) extraTextures.Add(r.Texture);
                    }
                    var owner = body ? bodyBanks : weaponBanks;
                    LightstormCompleteCatalog029.Need(!owner.ContainsKey(b.AppearanceKey), "Duplicate appearance bank");
                    owner.Add(b.AppearanceKey, owned);
                    // Weapon banks always advertise the 'human' form. Body banks do so only while
                    // armour is allowed, which matches the check in Refresh.
                    if (!body || AngelaGearGate005.ArmorAllowed) coverage.Add(b.AppearanceKey, new[] { "human" });
                }
                // Capacity is estimated at 4 bytes per pixel. One 2048×2048 texture costs 16 MiB,
                // two cost exactly the 32 MiB limit, which still passes, and a third fails.
                foreach (Texture2D t in extraTextures) ExtraAtlasCapacity += (long)t.width * t.height * 4L;
                LightstormCompleteCatalog029.Need(ExtraAtlasCapacity <= 32L * 1024 * 1024,
                    "Role extra-atlas capacity bound");
                // Publishing happens only after every bank has passed, so a failed setup never
                // leaves partial coverage registered.
                GearRendererRegistry004.Publish(coverageOwner, coverage);
            }
            catch (Exception e)
            {
                // Banks may be partly filled when this runs. FailProvider clears them, and all is
                // rebuilt from the defaults only.
                FailProvider(e);
                all.Clear();
                all.AddRange(Defaults);
            }
        }

        /// <summary>
        /// Rejects NaN and infinity before comparing with Floor, because neither has a meaningful
        /// whole-number test.
        /// </summary>
        private static bool Integer(float x) { return !float.IsNaN(x) && !float.IsInfinity(x) && x == Mathf.Floor(x); }
        private static bool Hash(string x)
        {
            // Accepts exactly 64 lowercase hex characters, so an uppercase digest fails.
            if (x == null || x.Length != 64) return false;
            for (int i = 0; i < x.Length; i++)
            { char c = x[i]; if (!((c >= '0' && c <= '9') || (c >= 'a' && c <= 'f'))) return false; }
            return true;
        }
        private static void ValidateRef(StaffRoleRef029 r, StaffRoleRef029 original)
        {
            LightstormCompleteCatalog029.Need(r != null && r.Name == original.Name &&
                r.DefaultLogicalRgbaSha == original.LogicalRgbaSha && Hash(r.LogicalRgbaSha),
                "Role exact original module association");
            Texture2D t = r.Texture;
            Rect l = r.LogicalTopDown, a = r.AtlasTopDown;
            // Textures must be square-power-of-two-sized on each axis from 64 to 4096, single-mip,
            // RGBA32, not CPU-readable, bilinear, clamped and painted-sRGB. The test w & (w - 1)
            // gives 256 & 255 = 0, which passes, and 192 & 191 = 128, which fails.
            LightstormCompleteCatalog029.Need(t && t.width >= 64 && t.height >= 64 && t.width <= 4096 && t.height <= 4096 &&
                (t.width & (t.width - 1)) == 0 && (t.height & (t.height - 1)) == 0 && t.mipmapCount == 1 &&
                t.format == TextureFormat.RGBA32 && !t.isReadable && t.filterMode == FilterMode.Bilinear &&
                t.wrapMode == TextureWrapMode.Clamp && TextureDataColour014.PaintedSrgb(t),
                "Role atlas import contract: " + LightstormCompleteCatalog029.ImportDescriptor031(t));
            // Logical rects must be whole-numbered and lie inside a 256×256 space.
            LightstormCompleteCatalog029.Need(Integer(l.x) && Integer(l.y) && Integer(l.width) && Integer(l.height) &&
                l.x >= 0 && l.y >= 0 && l.width > 0 && l.height > 0 && l.xMax <= 256 && l.yMax <= 256,
                "Role logical root/bounds");
            // Atlas rects must match the logical size and keep a 2-pixel gutter on every edge. On
            // a 512-wide texture, x may span 2..510.
            LightstormCompleteCatalog029.Need(Integer(a.x) && Integer(a.y) && a.width == l.width && a.height == l.height &&
                a.x >= 2 && a.y >= 2 && a.xMax <= t.width - 2 && a.yMax <= t.height - 2,
                "Role atlas bounds/gutters");
        }

        internal bool Refresh(Dictionary<string, AppearanceSlot001> plan)
        {
            if (disposed) throw new ObjectDisposedException(nameof(LightstormRoleController029));
            string body = "", weapon = "";
            // A bank is chosen only for a live, non-failed hero in the 'human' form with a
            // non-default appearance. In every other case both keys become empty, which means
            // defaults.
            if (!failed && hero && hero.EquipmentAppearanceForm001 == "human" && !hero.EquipmentAppearanceDefault001 && plan != null)
            {
                if (AngelaGearGate005.ArmorAllowed && plan.TryGetValue("body", out AppearanceSlot001 b) &&
                    bodyBanks.ContainsKey(b.RenderableKey)) body = b.RenderableKey;
                if (plan.TryGetValue("weapon", out AppearanceSlot001 w) && weaponBanks.ContainsKey(w.RenderableKey)) weapon = w.RenderableKey;
            }
            // Returning false when nothing changed leaves Revision alone, so callers can skip a
            // rebuild.
            if (body == BodyKey && weapon == WeaponKey) return false;
            BodyKey = body; WeaponKey = weapon;
            for (int i = 0; i < 104; i++)
            {
                string n = Defaults[i].Name;
                // With a body key, the arm and grip ids also come from the body bank. A bank that
                // kept the defaults still holds them there from its clone. For example, with only
                // weapon key "x", ':weapon' ids come from weaponBanks["x"] and all other ids use
                // the defaults.
                selected[i] = body.Length > 0 && (n.Contains(":body:") || n.EndsWith(":upper") || n.EndsWith(":fore") || n.EndsWith(":grip"))
                    ? bodyBanks[body][i]
                    : (weapon.Length > 0 && n.EndsWith(":weapon") ? weaponBanks[weapon][i] : Defaults[i]);
            }
            Revision++;
            return true;
        }

        internal StaffRoleRef029 Resolve(int id)
        {
            // Valid ids are 0..103, and calls made after Dispose throw as well.
            if (disposed || id < 0 || id >= 104) throw new InvalidOperationException("Role controller invalid sample");
            return selected[id];
        }

        internal void EnsureCompletePose()
        {
            if (disposed) throw new ObjectDisposedException(nameof(LightstormRoleController029));
            // A destroyed catalog texture fails this check, while a destroyed bank texture instead
            // sends the controller back to the defaults.
            LightstormCompleteCatalog029.Need((bool)Defaults[0].Texture, "Complete staff default texture invalidated");
            foreach (StaffRoleRef029 r in selected)
                if (!(bool)r.Texture) { FailProvider(new InvalidOperationException("Role provider texture invalidated")); return; }
        }

        /// <summary>
        /// Lets outside code force the same fallback as a setup or texture failure.
        /// </summary>
        internal void Reject(Exception error) { FailProvider(error); }

        private void FailProvider(Exception e)
        {
            // Setting failed first stops any later Refresh from choosing a bank. Clearing the keys
            // means the next Refresh returns false, because selected is already the defaults here.
            failed = true;
            if (!string.IsNullOrEmpty(coverageOwner)) GearRendererRegistry004.Revoke(coverageOwner);
            bodyBanks.Clear(); weaponBanks.Clear(); BodyKey = WeaponKey = "";
            for (int i = 0; i < 104; i++) selected[i] = Defaults[i];
            // Revision rises even when the table held only defaults, so every failure is seen as a
            // change.
            Revision++; ExtraAtlasCapacity = 0;
            // A provider that throws while being disposed is only logged, and provider is cleared
            // either way.
            try { provider?.Dispose(); }
            catch (Exception c) { Debug.LogWarning("LIGHTSTORM_ROLES029_CLEANUP: " + c.Message); }
            finally { provider = null; }
            Debug.LogWarning("LIGHTSTORM_ROLES029_DEFAULT: " + e.Message);
        }

        public void Dispose()
        {
            // Repeated calls do nothing. Defaults and selected keep their contents, but Resolve
            // and Refresh reject use after this point.
            if (disposed) return;
            disposed = true;
            try { provider?.Dispose(); }
            catch (Exception e) { Debug.LogWarning("LIGHTSTORM_ROLES029_CLEANUP: " + e.Message); }
            finally { provider = null; bodyBanks.Clear(); weaponBanks.Clear(); all.Clear(); }
        }
    }

    /// <summary>
    /// Reads one JSON value with fixed limits on size, depth, node count, string length, keys,
    /// array items and number range. It throws InvalidDataException at the first violation.
    /// </summary>
    internal sealed class LightstormStrictJson019
    {
        private static readonly Regex numberGrammar = new Regex(
            @"^-?(0|[1-9][0-9]*)(\.[0-9]+)?([eE][+-]?[0-9]+)?$", RegexOptions.CultureInvariant);
        private readonly string text;
        /// <summary>
        /// at is the read cursor and nodes counts values across the whole parse. Neither is reset,
        /// so each instance supports one Read.
        /// </summary>
        private int at;
        private int nodes;
        /// <summary>
        /// The limit is counted in UTF-16 characters: 2,097,152 of them.
        /// </summary>
        internal LightstormStrictJson019(string source) { text = source; if (source.Length > 2097152) throw new InvalidDataException("JSON too large"); }
        private static void Need(bool test, string reason) { if (!test) throw new InvalidDataException(reason); }
        private void White() { while (at < text.Length && " \t\r\n".IndexOf(text[at]) >= 0) at++; }
        /// <summary>
        /// Skips whitespace before testing, so callers never need to call White first.
        /// </summary>
        private bool Take(char c) { White(); if (at >= text.Length || text[at] != c) return false; at++; return true; }
        private string Quoted()
        {
            Need(Take('"'), "Expected quoted string");
            StringBuilder sb = new StringBuilder();
            while (at < text.Length)
            {
                char c = text[at++];
                if (c == '"') return sb.ToString();
                // Raw control characters and raw surrogate halves are rejected, so strings hold
                // only non-surrogate BMP characters. The length test runs before each append,
                // which caps a string at 4096 characters.
                Need(c >= ' ' && !char.IsSurrogate(c) && sb.Length < 4096, "Invalid/oversized JSON string");
                if (c != '\\') { sb.Append(c); continue; }
                Need(at < text.Length, "Truncated escape"); c = text[at++];
                if (c == 'u')
                {
                    ushort value = 0;
                    Need(at + 4 <= text.Length && ushort.TryParse(text.Substring(at, 4), NumberStyles.HexNumber,
                        CultureInfo.InvariantCulture, out value), "Invalid unicode escape");
                    // Escaped surrogates are rejected too, which keeps the decoded text free of
                    // surrogates.
                    Need(value < 0xD800 || value > 0xDFFF, "Surrogate not allowed");
                    sb.Append((char)value); at += 4;
                }
                else
                {
                    int x = "\"\\/bfnrt".IndexOf(c); Need(x >= 0, "Invalid escape");
                    // The escape letter's index selects the character at the same index in the
                    // replacement string. For example, 'n' is at index 5 and yields a newline.
                    sb.Append("\"\\/\b\f\n\r\t"[x]);
                }
            }
            throw new InvalidDataException("Unterminated string");
        }
        private object Item(int depth)
        {
            Need(depth <= 16 && ++nodes <= 65536, "JSON depth/node limit");
            White(); Need(at < text.Length, "Truncated JSON");
            char c = text[at];
            if (c == '"') return Quoted();
            if (Take('{'))
            {
                var o = new Dictionary<string, object>();
                if (Take('}')) return o;
                do
                {
                    string k = Quoted();
                    // Keys must be unique, and objects may hold at most 64 of them.
                    Need(!o.ContainsKey(k) && o.Count < 64, "Duplicate/too many object keys");
                    Need(Take(':'), "Missing colon");
                    o.Add(k, Item(depth + 1));
                    if (Take('}')) return o;
                } while (Take(','));
                throw new InvalidDataException("Invalid object");
            }
            if (Take('['))
            {
                var a = new List<object>();
                if (Take(']')) return a;
                do
                {
                    // Arrays may hold at most 256 items.
                    Need(a.Count < 256, "Array limit");
                    a.Add(Item(depth + 1));
                    if (Take(']')) return a;
                } while (Take(','));
                throw new InvalidDataException("Invalid array");
            }
            foreach (string lit in new[] { "true", "false", "null" })
            {
                // Matching only checks the prefix, so 'trueX' reads as true and the leftover text
                // is rejected later by Read.
                if (at + lit.Length <= text.Length && text.Substring(at, lit.Length) == lit)
                {
                    at += lit.Length;
                    return lit == "null" ? (object)null : lit == "true";
                }
            }
            int start = at;
            while (at < text.Length && "+-0123456789.eE".IndexOf(text[at]) >= 0) at++;
            string token = text.Substring(start, at - start);
            double value = 0;
            Need(token.Length <= 64 && numberGrammar.IsMatch(token) && double.TryParse(token,
                NumberStyles.Float, CultureInfo.InvariantCulture, out value), "Invalid number");
            // Every number becomes a double within ±1,000,000, so '1e7' parses but is rejected.
            Need(!double.IsNaN(value) && !double.IsInfinity(value) && Math.Abs(value) <= 1000000.0,
                "Non-finite/out-of-range number");
            return value;
        }
        /// <summary>
        /// Only whitespace may follow the value.
        /// </summary>
        internal object Read() { object v = Item(0); White(); Need(at == text.Length, "Trailing JSON data"); return v; }
    }

    /// <summary>
    /// Applies the same grammar and limits as LightstormStrictJson019 and also supports only one
    /// Read per instance.
    /// </summary>
    internal sealed class LightstormStrictJson029
    {
        private static readonly Regex numberGrammar = new Regex(
            @"^-?(0|[1-9][0-9]*)(\.[0-9]+)?([eE][+-]?[0-9]+)?$", RegexOptions.CultureInvariant);
        private readonly string text;
        private int at;
        private int nodes;
        internal LightstormStrictJson029(string source) { text = source; if (source.Length > 2097152) throw new InvalidDataException("JSON too large"); }
        private static void Need(bool test, string reason) { if (!test) throw new InvalidDataException(reason); }
        private void White() { while (at < text.Length && " \t\r\n".IndexOf(text[at]) >= 0) at++; }
        private bool Take(char c) { White(); if (at >= text.Length || text[at] != c) return false; at++; return true; }
        private string Quoted()
        {
            Need(Take('"'), "Expected quoted string");
            StringBuilder sb = new StringBuilder();
            while (at < text.Length)
            {
                char c = text[at++];
                if (c == '"') return sb.ToString();
                // Characters below a space, such as a raw tab, must be written as escapes.
                Need(c >= ' ' && !char.IsSurrogate(c) && sb.Length < 4096, "Invalid/oversized JSON string");
                if (c != '\\') { sb.Append(c); continue; }
                Need(at < text.Length, "Truncated escape"); c = text[at++];
                if (c == 'u')
                {
                    ushort value = 0;
                    Need(at + 4 <= text.Length && ushort.TryParse(text.Substring(at, 4), NumberStyles.HexNumber,
                        CultureInfo.InvariantCulture, out value), "Invalid unicode escape");
                    Need(value < 0xD800 || value > 0xDFFF, "Surrogate not allowed");
                    sb.Append((char)value); at += 4;
                }
                else
                {
                    int x = "\"\\/bfnrt".IndexOf(c); Need(x >= 0, "Invalid escape");
                    sb.Append("\"\\/\b\f\n\r\t"[x]);
                }
            }
            throw new InvalidDataException("Unterminated string");
        }
        private object Item(int depth)
        {
            // Depth counts nesting from 0 at the root, so values nested 17 levels deep are
            // refused.
            Need(depth <= 16 && ++nodes <= 65536, "JSON depth/node limit");
            White(); Need(at < text.Length, "Truncated JSON");
            char c = text[at];
            if (c == '"') return Quoted();
            if (Take('{'))
            {
                var o = new Dictionary<string, object>();
                if (Take('}')) return o;
                do
                {
                    string k = Quoted();
                    // Duplicate keys fail instead of one value replacing another.
                    Need(!o.ContainsKey(k) && o.Count < 64, "Duplicate/too many object keys");
                    Need(Take(':'), "Missing colon");
                    o.Add(k, Item(depth + 1));
                    if (Take('}')) return o;
                } while (Take(','));
                throw new InvalidDataException("Invalid object");
            }
            if (Take('['))
            {
                var a = new List<object>();
                if (Take(']')) return a;
                do
                {
                    Need(a.Count < 256, "Array limit");
                    a.Add(Item(depth + 1));
                    if (Take(']')) return a;
                } while (Take(','));
                throw new InvalidDataException("Invalid array");
            }
            foreach (string lit in new[] { "true", "false", "null" })
            {
                if (at + lit.Length <= text.Length && text.Substring(at, lit.Length) == lit)
                {
                    at += lit.Length;
                    // true and false come back as boxed bools, and null as a null reference.
                    return lit == "null" ? (object)null : lit == "true";
                }
            }
            int start = at;
            while (at < text.Length && "+-0123456789.eE".IndexOf(text[at]) >= 0) at++;
            string token = text.Substring(start, at - start);
            double value = 0;
            // The 64-character limit is checked before the regex runs, so long tokens are rejected
            // cheaply.
            Need(token.Length <= 64 && numberGrammar.IsMatch(token) && double.TryParse(token,
                NumberStyles.Float, CultureInfo.InvariantCulture, out value), "Invalid number");
            Need(!double.IsNaN(value) && !double.IsInfinity(value) && Math.Abs(value) <= 1000000.0,
                "Non-finite/out-of-range number");
            return value;
        }
        /// <summary>
        /// Read requires the whole text to be exactly one value, so empty or whitespace-only input
        /// fails as truncated.
        /// </summary>
        internal object Read() { object v = Item(0); White(); Need(at == text.Length, "Trailing JSON data"); return v; }
    }
}
