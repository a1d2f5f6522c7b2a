/*
 * Builds a fixed Paladin weapon and body-armour overlay package, checks it hard, and drives it per
 * hero. It also holds two small visual-effect caches that have nothing to do with the gear.
 * PaladinGearModules002 checks the source sprite set, both atlases and two text assets whose
 * SHA-256 must match pinned values. It then leases four module pages and turns 1340 trim records
 * and 192 frame addresses into tables of GearFrame004, keyed by source cell rect.
 * PaladinGearOwner005 loads that package, publishes coverage, recomputes an erase-bit mask
 * whenever the hero's appearance plan changes, and renders the matching variant through a
 * GearSurface004; on failure it revokes coverage and keeps the baseline art. GroundBodies1343
 * slices eight-frame ground sheets, and HostileCrescentSurface2151 caches crescent materials and
 * their phase textures.
 */
using System;
using System.Collections.Generic;
using UnityEngine;
using System.Text;
using Object = UnityEngine.Object;

namespace SeltaVik
{
    // Source-composed Paladin weapon and body armour over the unchanged displayed atlas frame.
    internal sealed class PaladinGearModules002 : IDisposable
    {
        /// <summary>
        /// Lowercase hex SHA-256 of the selected-source frames metadata; the constructor throws if
        /// the loaded text hashes to anything else.
        /// </summary>
        internal const string CurrentSourceMetadataHash005 =
            "9a72d6ae557d42968c046c90a7a79fbd11eaf927bd063e525ed47361787afc1d";
        /// <summary>
        /// Lowercase hex SHA-256 of the module manifest text; LoadForNativeReview compares it
        /// before parsing.
        /// </summary>
        internal const string ManifestHash =
            "747a3f2513ecced6a9f04a4923fb7137c65313e07446df894ca0782327a5a22c";
        /// <summary>
        /// Must equal the manifest's weapon_key and is compared with the weapon slot's
        /// RenderableKey to set bit 1.
        /// </summary>
        internal const string WeaponKey = "gear-look.v1/paladin/weapon/energy_hammer/paladin";
        /// <summary>
        /// Must equal the manifest's body_key and is compared with the body slot's RenderableKey to
        /// set bit 2.
        /// </summary>
        internal const string BodyKey = "gear-look.v1/paladin/body/sanctum_plate/paladin";
        /// <summary>
        /// Side of one square source cell in pixels; source cells, trim boxes and the surface all
        /// use it.
        /// </summary>
        internal const int Canvas = 256;
        internal readonly SpriteSet Source;
        /// <summary>
        /// Sum of the uncompressed RGBA32 sizes of the four pages: 4 × 2048 × 2048 × 4 = 67,108,864
        /// bytes.
        /// </summary>
        internal long CapacityBytes { get; private set; }
        /// <summary>
        /// Slot i holds the page named modules_0i, so a module's page number indexes this array
        /// directly.
        /// </summary>
        internal readonly Texture2D[] Pages;
        /// <summary>
        /// Own the page textures; Dispose releases them.
        /// </summary>
        private readonly GearResourceLease004[] leases;
        private readonly Texture2D originalAtlas, movingAtlas;
        /// <summary>
        /// Frames whose source lies on the original atlas, keyed by the sprite rect in bottom-left
        /// pixel coordinates.
        /// </summary>
        private readonly Dictionary<Rect, GearFrame004> statics = new Dictionary<Rect, GearFrame004>();
        /// <summary>
        /// Frames whose source lies on the moving atlas; the same rect can also appear in statics,
        /// since the two tables cover different textures.
        /// </summary>
        private readonly Dictionary<Rect, GearFrame004> moving = new Dictionary<Rect, GearFrame004>();
        /// <summary>
        /// Sprites this instance created over the moving atlas; only these are destroyed on
        /// Dispose.
        /// </summary>
        private readonly List<Sprite> ownedMovingSources = new List<Sprite>();
        private bool disposed;

        /// <summary>
        /// UTF-8 bytes, SHA-256, then hex with the dashes removed and lowercased, which gives 64
        /// characters in the form of the two constants.
        /// </summary>
        private static string Hash(string s)
        {
            using (var sha = System.Security.Cryptography.SHA256.Create())
            {
                return System.BitConverter.ToString(sha.ComputeHash(Encoding.UTF8.GetBytes(s)))
                    .Replace("-", "").ToLowerInvariant();
            }
        }

        /// <summary>
        /// Every check in the package fails through here, so any mismatch becomes an
        /// InvalidOperationException with a shared prefix.
        /// </summary>
        private static void Require(bool ok, string why)
        {
            if (!ok) throw new InvalidOperationException("DariusGear002: " + why);
        }

        /// <summary>
        /// The number J.F yields must be finite, whole and within 0..8192 inclusive; for example
        /// 12.5, -1 or 9000 throw instead of being rounded or clamped.
        /// </summary>
        private static int Int(object value)
        {
            float number = J.F(value, 0f);
            Require(!float.IsNaN(number) && !float.IsInfinity(number) && number == Mathf.Round(number)
                && number >= 0f && number <= 8192f, "bounded integer");
            return (int)number;
        }

        /// <summary>
        /// Exactly four entries, each passed through Int, returned in stored order.
        /// </summary>
        private static int[] Four(object value)
        {
            List<object> items = J.Arr(value);
            Require(items.Count == 4, "rect cardinality");
            return new[] { Int(items[0]), Int(items[1]), Int(items[2]), Int(items[3]) };
        }

        /// <summary>
        /// Turns a top-left-origin cell position into a Unity bottom-left rect on the 3072-high
        /// atlas. For example, [512, 256, 256, 256] gives y = 3072 − 256 − 256 = 2560, so the rect
        /// is (512, 2560, 256, 256). x must be a multiple of 256 up to 1792 (eight columns), and y
        /// a multiple of 256 up to 2816 (twelve rows).
        /// </summary>
        private static Rect SourceRect(Dictionary<string, object> s)
        {
            int[] r = Four(J.Get(s, "source_top_left"));
            Require(r[2] == Canvas && r[3] == Canvas && r[0] % Canvas == 0 && r[1] % Canvas == 0
                && r[0] <= 1792 && r[1] <= 2816,
                "exact source cell");
            return new Rect(r[0], 3072 - r[1] - Canvas, 256, 256);
        }

        /// <summary>
        /// Reached only through LoadForNativeReview after the manifest hash and identity checks.
        /// The order matters: the source and atlases are checked, then the metadata hash, then
        /// pages are leased, then trims and frames are built, and the final counts are checked
        /// last.
        /// </summary>
        private PaladinGearModules002(SpriteSet source, Dictionary<string, object> data, string root)
        {
            Source = source;
            // The sprite set's scale must match the pinned value within 1e-5.
            Require(source != null && Mathf.Abs(source.scale - 0.6725885f) < .00001f,
                "actual original source scale");
            originalAtlas = Resources.Load<Texture2D>("characters/rendered/paladin/atlas");
            movingAtlas = Resources.Load<Texture2D>("characters/compositor/paladin_moving");
            // Both atlases must be 2048 × 3072, an 8 × 12 grid of 256-pixel cells.
            Require(originalAtlas && movingAtlas && originalAtlas.width == 2048 && originalAtlas.height == 3072
                && movingAtlas.width == 2048 && movingAtlas.height == 3072,
                "original atlas registration");
            // Keyed by rect, so a cell shared by several clips counts once; the 80 checked below
            // is the number of distinct cells.
            var sourceByRect = new Dictionary<Rect, Sprite>();
            foreach (KeyValuePair<string, Clip> item in source.clips)
                foreach (Sprite frame in item.Value.frames)
                {
                    // Each clip frame must sit on the original atlas as a 256-pixel cell with
                    // pixel pivot (128, 24) and 1 pixel per unit, the same shape TryFrame accepts
                    // later.
                    Require(frame && frame.texture == originalAtlas && frame.rect.width == Canvas
                        && frame.rect.height == Canvas
                        && frame.pivot == new Vector2(128f, 24f)
                        && Mathf.Abs(frame.pixelsPerUnit - 1f) < .00001f,
                        "original clip identity/pivot");
                    sourceByRect[frame.rect] = frame;
                }
            Require(sourceByRect.Count == 80,
                "exact currently selected80 source cells; unused prone studies are not registered");
            // The metadata is only hashed, and it is unloaded in the finally block whether the
            // hash check passes or throws.
            TextAsset currentSourceMetadata = Resources.Load<TextAsset>("characters/rendered/paladin/frames");
            Require(currentSourceMetadata, "actual selected source metadata");
            try
            {
                Require(Hash(currentSourceMetadata.text) == CurrentSourceMetadataHash005,
                    "immutable current selected-source metadata");
            }
            finally
            {
                Resources.UnloadAsset(currentSourceMetadata);
            }
            // studyOnly counts static addresses with no clip frame; staticRows holds every static
            // rect so that a repeat is rejected.
            int studyOnly = 0;
            var staticRows = new HashSet<Rect>();
            List<object> pages = J.Arr(J.Get(data, "pages"));
            Require(pages.Count == 4, "four bounded module pages");
            // Allocated before the try, so that Dispose in the catch can walk the partly filled
            // lease array; empty slots are skipped.
            Pages = new Texture2D[4];
            leases = new GearResourceLease004[4];
            try
            {
                for (int i = 0; i < 4; i++)
                {
                    Dictionary<string, object> p = J.Obj(pages[i]);
                    // Gives modules_00 to modules_03, and the manifest must list the pages in that
                    // order.
                    string resource = "modules_" + i.ToString("00");
                    Require(J.S(p, "name", "") == resource, "module page order");
                    // Leased before validation; if a later check throws, the catch releases every
                    // lease taken so far.
                    leases[i] = GearResourceLease004.Acquire(root + "/" + resource);
                    Texture2D tex = Pages[i] = leases[i].Texture;
                    // Each page must be a 2048-square, uncompressed RGBA32, non-readable,
                    // single-mip, clamped, bilinear texture painted in sRGB, and its size must
                    // also match the manifest's width and height.
                    Require(tex && tex.width == 2048 && tex.height == 2048
                        && tex.width == J.I(p, "width", 0) && tex.height == J.I(p, "height", 0)
                        && tex.format == TextureFormat.RGBA32 && !tex.isReadable
                        && tex.mipmapCount == 1 && tex.wrapMode == TextureWrapMode.Clamp
                        && tex.filterMode == FilterMode.Bilinear
                        && TextureDataColour014.PaintedSrgb(tex),
                        "exact painted uncompressed import: " + TextureDataColour014.Describe(tex));
                    // The long cast keeps the product 64-bit.
                    CapacityBytes += (long)tex.width * tex.height * 4L;
                }
                List<object> modules = J.Arr(J.Get(data, "modules"));
                // Ids must equal their position, so a role index read later is both the module id
                // and the refs slot.
                Require(modules.Count == 1340, "pinned trim count");
                GearAtlasRef004[] refs = new GearAtlasRef004[modules.Count];
                for (int i = 0; i < refs.Length; i++)
                {
                    Dictionary<string, object> m = J.Obj(modules[i]);
                    Require(J.I(m, "id", 0) == i, "trim order");
                    int page = J.I(m, "page", 0);
                    Require(page >= 0 && page < 4, "trim page");
                    Texture2D tex = Pages[page];
                    // sb is the trimmed box inside a 256 cell as (x0, y0, x1, y1) from the
                    // top-left; ar is where it sits on the page as (x, y, width, height) from the
                    // top-left.
                    int[] sb = Four(J.Get(m, "source_box")), ar = Four(J.Get(m, "atlas_rect"));
                    Require(sb[0] < sb[2] && sb[1] < sb[3] && sb[2] <= Canvas && sb[3] <= Canvas,
                        "source trim bounds");
                    // Every trim keeps at least a 2-pixel gutter to the page edge and is exactly
                    // the size of its source box.
                    Require(ar[0] >= 2 && ar[1] >= 2 && ar[2] == sb[2] - sb[0] && ar[3] == sb[3] - sb[1]
                        && ar[0] + ar[2] <= tex.width - 2 && ar[1] + ar[3] <= tex.height - 2,
                        "atlas trim/gutters");
                    // The first vector maps cell UV to page UV: the scale is 256/2048 = 0.125, and
                    // the offset places the cell origin so that the trimmed box lands on ar. For
                    // example, sb (10, 20, 110, 220) with ar (2, 2, 100, 200) gives an x offset of
                    // (2 − 10)/2048 and a y offset of (2048 − 2 − 200 − 36)/2048 = 1810/2048. The
                    // second vector is the box in bottom-left cell UV: (10/256, 1 − 220/256,
                    // 110/256, 1 − 20/256).
                    refs[i] = new GearAtlasRef004(tex,
                        new Vector4(256f / tex.width, 256f / tex.height,
                            (ar[0] - sb[0]) / (float)tex.width,
                            (tex.height - ar[1] - ar[3] - (Canvas - sb[3])) / (float)tex.height),
                        new Vector4(sb[0] / 256f, 1f - sb[3] / 256f,
                            sb[2] / 256f, 1f - sb[1] / 256f));
                }
                // 96 static plus 96 moving addresses, a split that the final check enforces.
                List<object> addresses = J.Arr(J.Get(data, "frames"));
                Require(addresses.Count == 192, "full static/moving addresses");
                foreach (object item in addresses)
                {
                    Dictionary<string, object> d = J.Obj(item);
                    Dictionary<string, object> src = J.Obj(J.Get(d, "source"));
                    Rect rect = SourceRect(src);
                    string mode = J.S(d, "mode", ""), view = J.S(d, "view", "");
                    // The column comes from the view name through Views, not from any enum order;
                    // "W" is index 2, so x must be 512.
                    int index = Array.IndexOf(Views, view);
                    Require(index >= 0 && rect.x == index * Canvas, "source column order independent from Dirs enum");
                    Sprite original;
                    bool complete = true;
                    if (mode == "static")
                    {
                        // A second static address for the same cell throws here, whether or not
                        // the cell has a clip frame.
                        Require(staticRows.Add(rect), "unique complete static study row");
                        if (!sourceByRect.TryGetValue(rect, out original))
                        {
                            // Static cells without a clip frame are allowed only in the bottom two
                            // atlas rows (y 0 or 256, top-left rows 11 and 10); they are built but
                            // never registered.
                            Require(rect.y == 0f || rect.y == 256f,
                                "only known unused prone study rows");
                            studyOnly++;
                            complete = false;
                        }
                    }
                    else if (mode == "moving")
                    {
                        // The normalized pivot (0.5, 24/256) equals the pixel pivot (128, 24) on a
                        // 256 cell, so TryFrame's pivot check accepts these sprites. They are
                        // listed as owned at once, so a later throw still destroys them.
                        original = Sprite.Create(movingAtlas, rect, new Vector2(.5f, 24f / 256f), 1f);
                        ownedMovingSources.Add(original);
                    }
                    else throw new InvalidOperationException("DariusGear002: source mode");
                    // The manifest must name the atlas that the mode implies: the rendered atlas
                    // for static and the compositor atlas for moving.
                    Require(J.S(src, "resource", "")
                        == (mode == "static" ? "characters/rendered/paladin/atlas" : "characters/compositor/paladin_moving"),
                        "source resource authority");
                    // SourceUV is the cell size in atlas UV (256/2048 = 0.125, 256/3072 = 1/12)
                    // followed by the cell's bottom-left UV offset; the bounds cover the whole
                    // cell.
                    var frame = new GearFrame004
                    {
                        Source = original,
                        SourceUV = new Vector4(.125f, 1f / 12f, rect.x / 2048f, rect.y / 3072f),
                        SourceBounds = new Vector4(0f, 0f, 1f, 1f),
                        Variants = new GearFrame004[4]
                    };
                    // Slot 0 points back at the frame itself, so indexing Variants by the bit mask
                    // gives the plain frame for mask 0.
                    frame.Variants[0] = frame;
                    Dictionary<string, object> byBits = J.Obj(J.Get(d, "variants"));
                    // Exactly three records, keyed "1", "2" and "3".
                    Require(byBits.Count == 3, "independent bit records");
                    for (int bits = 1; bits <= 3; bits++)
                    {
                        Dictionary<string, object> given = J.Obj(J.Get(byBits, bits.ToString()));
                        Dictionary<string, object> roles = J.Obj(J.Get(given, "modules"));
                        var variant = new GearFrame004
                        {
                            Source = original,
                            SourceUV = frame.SourceUV,
                            SourceBounds = frame.SourceBounds,
                            EraseBits = bits,
                            ArmorUseEraseOccluder = false
                        };
                        // The record must agree with the fixed values set above: erase_bits equal
                        // to its key and no armour erase occluder.
                        Require(J.I(given, "erase_bits", 0) == bits
                            && !J.B(given, "armor_use_erase_occluder", false), "independent erasure");
                        // Each of the seven roles must be present; an index of -1 leaves that role
                        // empty.
                        variant.Erase = Read(refs, roles, "erase");
                        variant.Repair = Read(refs, roles, "repair");
                        variant.Armor = Read(refs, roles, "armor");
                        variant.ArmorOcclusion = Read(refs, roles, "armor_occlusion");
                        variant.Hand = Read(refs, roles, "hand");
                        variant.Tail = Read(refs, roles, "old_weapon_tail");
                        variant.Weapon = Read(refs, roles, "weapon");
                        frame.Variants[bits] = variant;
                    }
                    // Study-only static cells are dropped here; every moving frame counts as
                    // complete.
                    if (complete)
                    {
                        Dictionary<Rect, GearFrame004> target = mode == "static" ? statics : moving;
                        // Static duplicates were already stopped by staticRows; this check mainly
                        // guards the moving table.
                        Require(!target.ContainsKey(rect), "duplicate original address");
                        target.Add(rect, frame);
                    }
                }
                // 80 registered static cells = 96 static rows − 16 study-only rows; all 96 moving
                // addresses are registered.
                Require(statics.Count == 80 && moving.Count == 96 && staticRows.Count == 96
                    && studyOnly == 16,
                    "selected80 static+96 moving;16 unused study rows remain unregistered");
            }
            catch
            {
                // Releases the leases and created sprites before rethrowing; the half-built
                // instance is never returned.
                Dispose();
                throw;
            }
        }

        /// <summary>
        /// The role key must exist. Index -1 returns default(GearAtlasRef004) as "no module",
        /// 0..1339 picks a trim, and anything else throws.
        /// </summary>
        private static GearAtlasRef004 Read(GearAtlasRef004[] refs, Dictionary<string, object> data, string key)
        {
            Require(J.Has(data, key), "missing role");
            int index = J.I(data, key, 0);
            Require(index >= -1 && index < refs.Length, "role reference");
            return index >= 0 ? refs[index] : default(GearAtlasRef004);
        }

        /// <summary>
        /// The only way to build a package. The flag must be true, the manifest text must hash to
        /// ManifestHash before it is parsed, and the asset is unloaded in the finally block even if
        /// the hash or parse throws.
        /// </summary>
        internal static PaladinGearModules002 LoadForNativeReview(
            string root, SpriteSet source, bool explicitNativeReview)
        {
            Require(explicitNativeReview,
                "native trial must be explicitly enabled; production readiness remains pending");
            TextAsset asset = Resources.Load<TextAsset>(root + "/modules");
            Require(asset, "module manifest");
            Dictionary<string, object> data;
            try
            {
                Require(Hash(asset.text) == ManifestHash, "immutable source manifest");
                data = J.Obj(Json.Parse(asset.text));
            }
            finally { Resources.UnloadAsset(asset); }
            Require(J.S(data, "schema", "") == "fennoria.gear.modules.variants.v1"
                && J.S(data, "hero", "") == "paladin" && J.S(data, "form", "") == "human"
                && J.S(data, "weapon_key", "") == WeaponKey && J.S(data, "body_key", "") == BodyKey,
                "class/design identity");
            return new PaladinGearModules002(source, data, root);
        }

        /// <summary>
        /// Returns false rather than throwing on any mismatch. The displayed sprite's texture
        /// selects the table and its rect selects the frame. Frames are shared, so on a hit the
        /// frame and all three variants are repointed at the sprite passed in, and later calls for
        /// the same rect overwrite that.
        /// </summary>
        internal bool TryFrame(SpriteSet actual, Sprite original, out GearFrame004 frame)
        {
            frame = null;
            if (disposed || actual != Source || !original || original.pivot != new Vector2(128f, 24f)
                || Mathf.Abs(original.pixelsPerUnit - 1f) > .00001f) return false;
            Dictionary<Rect, GearFrame004> expected = original.texture == originalAtlas ? statics
                : original.texture == movingAtlas ? moving : null;
            if (expected == null || !expected.TryGetValue(original.rect, out frame)) return false;
            frame.Source = original;
            for (int i = 1; i <= 3; i++) frame.Variants[i].Source = original;
            return true;
        }

        /// <summary>
        /// Throws unless the fixture flag is set. Keys use top-left row and column: rect (512,
        /// 2560) gives row (3072 − 2560 − 256)/256 = 1 and column 2, so "static_row01_col02".
        /// </summary>
        internal Dictionary<string, Sprite> NativeAddresses005()
        {
            Require(PaladinGearGate005.NativeFixtureApproved && !disposed, "explicit native address observer");
            var result = new Dictionary<string, Sprite>();
            foreach (var pair in statics)
                result.Add("static_row" + ((3072 - pair.Key.y - 256) / 256).ToString("00")
                    + "_col" + (pair.Key.x / 256).ToString("00"), pair.Value.Source);
            foreach (var pair in moving)
                result.Add("moving_row" + ((3072 - pair.Key.y - 256) / 256).ToString("00")
                    + "_col" + (pair.Key.x / 256).ToString("00"), pair.Value.Source);
            return result;
        }

        /// <summary>
        /// Repeated calls do nothing. It handles a half-built instance from the constructor's
        /// catch, and the cleared tables make TryFrame and NativeAddresses005 fail afterwards.
        /// </summary>
        public void Dispose()
        {
            if (disposed) return;
            disposed = true;
            if (leases != null)
                foreach (GearResourceLease004 item in leases) item?.Dispose();
            foreach (Sprite s in ownedMovingSources) if (s) Object.Destroy(s);
            ownedMovingSources.Clear();
            statics.Clear(); moving.Clear();
        }

        /// <summary>
        /// The shared pivot (128, 24) raised by 208 pixels; the owner passes it to GearSurface004
        /// as the surface root.
        /// </summary>
        internal static readonly Vector2 RootTop = new Vector2(128f, 24f + 208f);
        /// <summary>
        /// Column order of the source atlas: a view's index times 256 is its cell x.
        /// </summary>
        private static readonly string[] Views = { "S", "SW", "W", "NW", "N", "NE", "E", "SE" };
    }

    /// <summary>
    /// Allowed reads the ProductionApproved constant, while weapon and armour permission both
    /// follow the runtime NativeFixtureApproved flag.
    /// </summary>
    internal static class PaladinGearGate005
    {
        internal const bool ProductionApproved = true;
        /// <summary>
        /// Mutable and false by default; it gates the weapon and armour bits, the provisional
        /// coverage, FixtureSample and NativeAddresses005.
        /// </summary>
        internal static bool NativeFixtureApproved;
        internal const bool WeaponProductionApproved = false;
        internal const bool ArmorProductionApproved = false;
        internal static bool Allowed {
            get { return ProductionApproved; }
        }
        internal static bool WeaponAllowed {
            get { return Fixture; }
        }
        internal static bool ArmorAllowed {
            get { return Fixture; }
        }
        private static bool Fixture {
            get { return NativeFixtureApproved; }
        }
    }

    /// <summary>
    /// Per-hero owner of one package and one surface. It turns the hero's appearance plan into an
    /// erase-bit mask and renders the matching variant, falling back to baseline art on any
    /// failure.
    /// </summary>
    internal sealed class PaladinGearOwner005 : IDisposable
    {
        /// <summary>
        /// Identity under which coverage is published and revoked in the registry.
        /// </summary>
        internal const string CoverageOwner = "paladin.modular005/747a3f25";
        internal readonly PaladinGearModules002 Package;
        internal readonly GearSurface004 Surface;
        /// <summary>
        /// Reset at the start of every Sample and set only after a render succeeds.
        /// </summary>
        internal bool Visible;
        /// <summary>
        /// Set before Bind is attempted, so Restore still runs if Bind throws partway.
        /// </summary>
        internal bool EverBound;
        /// <summary>
        /// Bit 1 is the weapon and bit 2 the body armour; the value also indexes
        /// GearFrame004.Variants, and 0 means baseline art.
        /// </summary>
        internal int Bits { get; private set; }
        private readonly Hero hero;
        private bool disposed;

        /// <summary>
        /// Rejects a hero of the wrong kind, an unapproved gate or a conflicting preview before
        /// loading anything. A new-intent bank revokes coverage and throws as well. Otherwise it
        /// loads the package, creates the surface, publishes coverage, subscribes and computes the
        /// first mask; any exception revokes, disposes and rethrows.
        /// </summary>
        internal PaladinGearOwner005(Hero h, SpriteSet source)
        {
            hero = h ?? throw new ArgumentNullException("h");
            if (h.kind != "paladin" || !PaladinGearGate005.Allowed
                || AnimationDariusPreview004.Requested) throw new InvalidOperationException(
                    "PaladinGear005 unapproved or conflicting visible owner");
            if (Actor.PaladinNewBankIntent2743(source))
            {
                GearRendererRegistry004.Revoke(CoverageOwner);
                throw new InvalidOperationException(
                    "PaladinGear005 legacy modules do not cover a new-intent paladin bank (complete="
                    + Actor.PaladinMovingBank2725(source)
                    + "); default whole-body art retained");
            }
            try
            {
                Package = PaladinGearModules002.LoadForNativeReview(
                    "equipment/paladin005", source, PaladinGearGate005.Allowed);
                // The surface uses the 256 canvas, the shared root, and page 0 as its starting
                // texture.
                Surface = new GearSurface004(256, PaladinGearModules002.RootTop, Package.Pages[0],
                    Resources.Load<Shader>("equipment/GearComposite004"));
                // Lists only the looks the gate currently allows, so with the fixture flag off an
                // empty map is published.
                var provisional = new Dictionary<string, string[]>();
                if (PaladinGearGate005.ArmorAllowed)
                    provisional.Add("gear-look.v1/paladin/body/sanctum_plate/paladin",
                        new[] { "human" });
                if (PaladinGearGate005.WeaponAllowed)
                    provisional.Add("gear-look.v1/paladin/weapon/energy_hammer/paladin",
                        new[] { "human" });
                GearRendererRegistry004.Publish(CoverageOwner, provisional);
                // Subscribes before the direct call, so that later plan changes recompute Bits.
                hero.EquipmentAppearanceChanged001 += PlanChanged;
                PlanChanged();
            }
            catch { GearRendererRegistry004.Revoke(CoverageOwner); Dispose(); throw; }
        }

        /// <summary>
        /// Starts from 0 and sets a bit only when its gate is open and the planned slot's key
        /// matches the package. For example, a matching weapon and a non-matching body give 1. The
        /// hero is refreshed even when the result is 0.
        /// </summary>
        private void PlanChanged()
        {
            Bits = 0;
            if (!disposed && hero && hero.kind == "paladin" && hero.EquipmentAppearanceForm001 == "human"
                && !hero.EquipmentAppearanceDefault001)
            {
                Dictionary<string, AppearanceSlot001> plan = hero.EquipmentAppearancePlan001();
                AppearanceSlot001 weapon, armor;
                if (PaladinGearGate005.WeaponAllowed && plan.TryGetValue("weapon", out weapon)
                    && weapon.RenderableKey == PaladinGearModules002.WeaponKey) Bits |= 1;
                if (PaladinGearGate005.ArmorAllowed && plan.TryGetValue("body", out armor)
                    && armor.RenderableKey == PaladinGearModules002.BodyKey) Bits |= 2;
            }
            if (hero) hero.RefreshPaladinGear005();
        }

        /// <summary>
        /// With Bits at 0 or the hero out of the human paladin form, it returns false without side
        /// effects. An unsupported sprite or a render error goes to Fail, which zeroes Bits, so
        /// later calls return false until PlanChanged sets bits again.
        /// </summary>
        internal bool Sample(SpriteSet actual, Sprite display)
        {
            Visible = false;
            if (disposed || Bits == 0 || !hero || hero.kind != "paladin" || hero.EquipmentAppearanceForm001 != "human") return false;
            GearFrame004 frame;
            if (!Package.TryFrame(actual, display, out frame))
            { Fail(new InvalidOperationException("Unsupported exact displayed source; retain baseline")); return false; }
            try { Surface.Render(frame, null, 0f, Bits); Visible = true; return true; }
            catch (Exception e) { Fail(e); return false; }
        }

        internal bool Bind(SpriteRenderer body, SpriteRenderer outline, SpriteRenderer shadow)
        {
            EverBound = true;
            try { Surface.Bind(body, outline, shadow); return true; }
            catch (Exception e) { Fail(e); return false; }
        }

        /// <summary>
        /// Zeroing Bits and revoking coverage make the hero fall back to baseline art until the
        /// plan changes again.
        /// </summary>
        private void Fail(Exception e)
        {
            Visible = false; Bits = 0;
            GearRendererRegistry004.Revoke(CoverageOwner);
            Debug.LogWarning("PaladinGear005 presentation fallback: " + e.Message);
        }

        /// <summary>
        /// Passes each renderer's current sprite along, and only if Bind was ever tried.
        /// </summary>
        internal void Restore(SpriteRenderer body, SpriteRenderer outline, SpriteRenderer shadow)
        { if (EverBound) Surface.Restore(body, body ? body.sprite : null, outline, outline ? outline.sprite : null, shadow, shadow ? shadow.sprite : null); }

        /// <summary>
        /// Renders an explicit 0..3 mask and ignores Bits and the hero's state; exceptions from
        /// Render reach the caller and are not routed through Fail.
        /// </summary>
        internal bool FixtureSample(SpriteSet actual, Sprite display, int bits)
        {
            GearFrame004 frame;
            if (!PaladinGearGate005.NativeFixtureApproved || disposed || bits < 0 || bits > 3 || !Package.TryFrame(actual, display, out frame)) return false;
            Surface.Render(frame, null, 0f, bits); return true;
        }

        /// <summary>
        /// Unsubscribes first, so no plan change can arrive mid-teardown; the package is disposed
        /// in the finally block even if the surface throws.
        /// </summary>
        public void Dispose()
        {
            if (disposed) return;
            disposed = true; Visible = false; Bits = 0;
            if (hero) hero.EquipmentAppearanceChanged001 -= PlanChanged;
            try { Surface?.Dispose(); } finally { Package?.Dispose(); }
        }
    }

    // Animated compositor ground bodies.  No mechanics.
    public static class GroundBodies1343
    {
        /// <summary>
        /// Each ground sheet has eight frames played at 12 per second.
        /// </summary>
        public const float Fps = 12f; public const int Frames = 8;
        /// <summary>
        /// Only these tile ids have ground bodies; For returns null for every other tile.
        /// </summary>
        private static readonly Dictionary<int, string> families = new Dictionary<int, string> {
            {5, "sigil"}, {6, "vortex"}, {7, "flame"}, {10, "slash"}
        };
        /// <summary>
        /// Size multipliers and offsets per tile, read by Place; a tile missing here makes Place
        /// throw.
        /// </summary>
        private static readonly Dictionary<int, Footprint> footprints = new Dictionary<int, Footprint> {
            {5, new Footprint(1.0009f, 1.0009f, 0f, 0f)},
            {6, new Footprint(0.8441f, 0.8441f, 0f, 0f)},
            {7, new Footprint(0.9022f, 1.0656f, -0.0076f, 0.0306f)},
            {10, new Footprint(1.0919f, 1.0155f, -0.011f, 0.0681f)}
        };
        /// <summary>
        /// Holds sliced sheets; missing holds tiles whose texture failed to load, so Resources.Load
        /// is not retried for them.
        /// </summary>
        private static readonly Dictionary<int, Sprite[]> sheets = new Dictionary<int, Sprite[]>();
        private static readonly HashSet<int> missing = new HashSet<int>();
        /// <summary>
        /// A sheet is a 4 × 2 grid, with frames 0–3 on the top row and 4–7 on the bottom, each
        /// inset 1 pixel per side. On a 1024 × 512 texture, frame 5 starts at x = 256 + 1 = 257, y
        /// = 512 − 512 + 1 = 1 and is 254 × 254.
        /// </summary>
        public static Sprite[] For(int tile)
        {
            string family; if (!families.TryGetValue(tile, out family)) return null;
            Sprite[] cached; if (sheets.TryGetValue(tile, out cached)) return cached;
            if (missing.Contains(tile)) return null;
            Texture2D tex = Resources.Load<Texture2D>("vfx/ground1343_" + family);
            if (tex == null) { missing.Add(tile); return null; }
            var frames = new Sprite[8];
            float w = tex.width / 4f, h = tex.height / 2f;
            for (int i = 0; i < 8; i++)
                frames[i] = Sprite.Create(tex, new Rect((i % 4) * w + 1f,
                    tex.height - ((i / 4) + 1) * h + 1f, w - 2f, h - 2f), new Vector2(.5f, .5f));
            sheets[tile] = frames; return frames;
        }
        /// <summary>
        /// The clock wraps into [0, 1000) before scaling; a clock of 2.5 gives 30, and 30 % 8 = 6.
        /// </summary>
        public static int Loop(float clock) { return (int)(Mathf.Repeat(clock, 1000f) * Fps) % Frames; }
        /// <summary>
        /// A t of 1 would give 8, so the clamp holds the last frame at 7.
        /// </summary>
        public static int Once(float t) { return Mathf.Clamp(Mathf.FloorToInt(Mathf.Clamp01(t) * Frames), 0, 7); }
        /// <summary>
        /// Tile 10 plays once over normalized t; the other tiles loop on the clock.
        /// </summary>
        public static int Frame(int tile, float clock, float t) { return tile == 10 ? Once(t) : Loop(clock); }
        /// <summary>
        /// Scales the fit by the tile's footprint, turns it about z, and rotates the footprint
        /// offset by the same angle, so the offset follows the turned body.
        /// </summary>
        public static void Place(SpriteRenderer r, int tile, Vector2 fit, Vector3 basePos, float angle)
        {
            Footprint fp = footprints[tile];
            Art.Fit(r, new Vector2(fit.x * fp.kx, fit.y * fp.ky));
            r.transform.localRotation = Quaternion.Euler(0f, 0f, angle);
            r.transform.localPosition = basePos + Quaternion.Euler(0f, 0f, angle)
                * new Vector3(fit.x * fp.dx, fit.y * fp.dy, 0f);
        }
        /// <summary>
        /// kx and ky scale the fit; dx and dy offset the body in units of the fit.
        /// </summary>
        private struct Footprint
        {
            public readonly float kx, ky, dx, dy;
            public Footprint(float kx, float ky, float dx, float dy)
            { this.kx = kx; this.ky = ky; this.dx = dx; this.dy = dy; }
        }
    }

    // Transient hostile-crescent sources.
    internal static class HostileCrescentSurface2151
    {
        /// <summary>
        /// A load is attempted once; a texture that fails the checks stays null for good, and
        /// Material then always returns null.
        /// </summary>
        private static bool tried;
        private static Texture2D surface;
        /// <summary>
        /// Indexed [core, additive]; Phases2657 uses the first index as its group.
        /// </summary>
        private static readonly Material[,] materials = new Material[2, 2];
        /// <summary>
        /// One try flag per group, so each phase texture is loaded at most once.
        /// </summary>
        private static readonly bool[] triedPhases2657 = new bool[2];
        private static readonly Texture2D[] phases2657 = new Texture2D[2];

        // Returns the phase companion texture for the given slab material, or null
        // when the material is not one of the registered crescent materials.
        internal static Texture2D Phases2657(Material source)
        {
            if (source == null) return null;
            // Matches only materials that Material has already created, so this returns null
            // before any are built.
            int group = -1;
            for (int b = 0; b < 2; b++)
                for (int a = 0; a < 2; a++)
                    if (materials[b, a] != null && source == materials[b, a]) group = b;
            if (group < 0) return null;
            if (!triedPhases2657[group])
            {
                triedPhases2657[group] = true;
                Texture2D tex = Resources.Load<Texture2D>(
                    group == 0 ? "vfx/slash_body_motion2655" : "vfx/slash_core_motion2655");
                // A texture with the wrong size or sampling is cached as null and not reloaded.
                if (tex != null && (tex.width != 1024 || tex.height != 512
                    || tex.filterMode != FilterMode.Bilinear
                    || tex.wrapMode != TextureWrapMode.Clamp || tex.mipmapCount != 1)) tex = null;
                phases2657[group] = tex;
            }
            return phases2657[group];
        }

        // core: selects the right half of the crescent surface.
        internal static Material Material(bool core, bool additive)
        {
            if (!tried)
            {
                tried = true;
                surface = Resources.Load<Texture2D>("vfx/hostile_crescent2146");
                if (surface != null && (surface.width != 1774 || surface.height != 887
                    || surface.filterMode != FilterMode.Bilinear
                    || surface.wrapMode != TextureWrapMode.Clamp || surface.mipmapCount != 1))
                    surface = null;
            }
            // Nothing is cached for this outcome beyond the null surface.
            if (surface == null) return null;
            int ci = core ? 1 : 0, ai = additive ? 1 : 0;
            Material mat = materials[ci, ai];
            if (mat == null)
            {
                Shader shader = Resources.Load<Shader>(
                    additive ? "Shaders/InfernoSurfaceAdditive2151" : "Shaders/InfernoSurfaceSprite2151");
                // A missing or unsupported shader returns null without caching, so the next call
                // tries again.
                if (shader == null || !shader.isSupported) return null;
                mat = new Material(shader);
                mat.SetTexture("_SurfaceTex", surface);
                // The region is the left half for the body and the right half for the core, at
                // full height.
                mat.SetVector("_SurfaceRegion",
                    new Vector4(ci * 0.5f, 0f, 0.5f, 1f));
                materials[ci, ai] = mat;
            }
            return mat;
        }
    }
}
