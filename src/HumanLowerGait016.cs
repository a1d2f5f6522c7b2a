/*
 * Loads a per-hero lower-body manifest, checks it against a pinned SHA-256 digest, and validates
 * every module, frame, action, join, registration and moving-upper entry against fixed counts,
 * coordinates and hash formats. Records that pass go into lookup tables keyed by the source
 * sprite's rect. The constructor throws on the first violated rule and releases the page lease, so
 * a returned instance is complete. Afterwards Attach and AttachAction copy the per-variant atlas
 * references onto each of a frame's four selected variants, and the Describe methods and Snapshot
 * report the stored manifest records. Dispose clears every table and releases the page.
 */
using System;
using System.Collections.Generic;
using System.Security.Cryptography;
using System.Text;
using UnityEngine;
namespace SeltaVik
{
    /// <summary>
    /// Holds one hero's lower-body atlas page and the validated lookup tables built from its
    /// manifest; instances come only from LoadKnown.
    /// </summary>
    internal sealed class HumanLowerGait016 : IDisposable
    {
        /// <summary>
        /// Expected SHA-256 of each hero's manifest text, compared in LoadKnown before the JSON is
        /// parsed; a hero with no pin fails the IsHash check.
        /// </summary>
        internal const string LyraPin = "0d94eeeed5c672126eda500152e0d741a97cd1245f91fef0f16597dac110d614";
        internal const string CodebreakerPin = "7686896d7ca5a80f84c25dc0de01e9038168a81c7c6f26d1dd17f2ab21900936";
        /// <summary>
        /// Column order of the sprite sheet: a view's index times 256 gives its x origin, so "NE"
        /// at index 5 starts at x 1280.
        /// </summary>
        static readonly string[] Views = { "S", "SW", "W", "NW", "N", "NE", "E", "SE" };
        internal readonly string ResourcePath, ManifestSha256;
        internal readonly long CapacityBytes;
        readonly GearResourceLease004 lease;
        readonly Texture2D page;
        /// <summary>
        /// Gait sheet rect to four variant pairs, indexed by the variant bits 0..3, each pair being
        /// {erase, repair}, where repair may be the default reference.
        /// </summary>
        readonly Dictionary<Rect, GearAtlasRef004[][]> rows = new Dictionary<Rect, GearAtlasRef004[][]>();
        /// <summary>
        /// Action sheet rect to one continuation reference per variant, default when the manifest
        /// gives -1.
        /// </summary>
        readonly Dictionary<Rect, GearAtlasRef004[]> actions = new Dictionary<Rect, GearAtlasRef004[]>();
        /// <summary>
        /// Raw gait and action manifest objects kept per rect for the Describe methods and for the
        /// hash comparisons done by joins, registrations and upper owners.
        /// </summary>
        readonly Dictionary<Rect, Dictionary<string, object>> descriptors = new Dictionary<Rect, Dictionary<string, object>>();
        readonly Dictionary<Rect, Dictionary<string, object>> actionDescriptors =
            new Dictionary<Rect, Dictionary<string, object>>();
        /// <summary>
        /// Action rect, then gait rect, to four body-join references; filled only for the hero
        /// whose manifest must carry 18 joins.
        /// </summary>
        readonly Dictionary<Rect, Dictionary<Rect, GearAtlasRef004[]>> bodyJoins018 =
            new Dictionary<Rect, Dictionary<Rect, GearAtlasRef004[]>>();
        readonly Dictionary<Rect, Dictionary<Rect, Dictionary<string, object>>> bodyJoinDescriptors018 =
            new Dictionary<Rect, Dictionary<Rect, Dictionary<string, object>>>();
        /// <summary>
        /// Action rect to {retirement, garment} references for the moving upper-body owners.
        /// </summary>
        readonly Dictionary<Rect, GearAtlasRef004[]> movingUpper019 =
            new Dictionary<Rect, GearAtlasRef004[]>();
        readonly Dictionary<Rect, Dictionary<string, object>> movingUpperDescriptors019 =
            new Dictionary<Rect, Dictionary<string, object>>();
        /// <summary>
        /// Action rect to its horizontal presentation offset; only the single NE row-6 registration
        /// adds an entry, with value 30.
        /// </summary>
        readonly Dictionary<Rect, int> movingOffsets018 = new Dictionary<Rect, int>();
        readonly Dictionary<Rect, Dictionary<string, object>> registrationDescriptors018 =
            new Dictionary<Rect, Dictionary<string, object>>();
        bool disposed;
        /// <summary>
        /// Counts join pairs as they are added, so the final completeness check can compare it with
        /// the required 18 or 0.
        /// </summary>
        int bodyJoinCount018;
        internal int RecordCount { get { return rows.Count; } }
        internal int ActionRecordCount { get { return actions.Count; } }
        /// <summary>
        /// Every validation failure goes through here, so all rejections raise
        /// InvalidOperationException with a prefixed reason.
        /// </summary>
        static void Need(bool value, string why)
        {
            if (!value) throw new InvalidOperationException("LowerGait016: " + why);
        }
        /// <summary>
        /// Accepts only 64 lowercase hex characters, the shape Hash produces; uppercase or null
        /// fails.
        /// </summary>
        static bool IsHash(string value)
        {
            if (value == null || value.Length != 64) return false;
            foreach (var c in value)
                if ((c < '0' || c > '9') && (c < 'a' || c > 'f')) return false;
            return true;
        }
        /// <summary>
        /// Hex-encodes the SHA-256 of the UTF-8 text and strips the dashes BitConverter inserts,
        /// giving the same lowercase 64-character form the pins use.
        /// </summary>
        static string Hash(string value)
        {
            using (var sha = SHA256.Create())
                return BitConverter.ToString(sha.ComputeHash(Encoding.UTF8.GetBytes(value)))
                    .Replace("-", "").ToLowerInvariant();
        }
        /// <summary>
        /// The value must be a finite whole number inside min..max: 3.0 passes as 3, while 3.5, NaN
        /// or 8193 with default bounds throw.
        /// </summary>
        static int Int(object value, int min = 0, int max = 8192)
        {
            float f = J.F(value, 0f);
            Need(!float.IsNaN(f) && !float.IsInfinity(f) && f == Mathf.Floor(f) && f >= min && f <= max,
                "bounded integer");
            return (int)f;
        }
        /// <summary>
        /// Reads exactly four bounded integers; boxes here are (x0, y0, x1, y1), while atlas rects
        /// and sheet addresses are (x, y, width, height).
        /// </summary>
        static int[] Four(object value)
        {
            List<object> values = J.Arr(value);
            Need(values.Count == 4, "exact rect cardinality");
            return new[] { Int(values[0]), Int(values[1]), Int(values[2]), Int(values[3]) };
        }
        /// <summary>
        /// Checks that a module's source box lies between the given top and bottom rows of the 256
        /// canvas; an index of -1 means no module and is skipped.
        /// </summary>
        static void Domain(int[][] boxes, int index, int top, int bottom)
        {
            if (index < 0) return;
            int[] b = boxes[index];
            Need(b[1] >= top && b[3] <= bottom, "reference-specific admitted owner domain");
        }
        /// <summary>
        /// Entry point: checks that the hero is allowed and known, loads and hash-checks its
        /// manifest text, parses it, and hands the data to the constructor, which does the
        /// remaining validation.
        /// </summary>
        internal static HumanLowerGait016 LoadKnown(
            string hero, string metadataSha, string atlasSha, string authoredBankSha,
            HashSet<Rect> expected, HashSet<Rect> expectedActions)
        {
            Need(HumanGearGate005.AllowedFor(hero), "same explicit human review owner");
            // Only two hero names map to a pin; any other name yields null, which the next check
            // rejects.
            string pin = hero == "lyra" ? LyraPin :
                hero == "codebreaker" ? CodebreakerPin : null;
            Need(IsHash(pin), "exact authored split-owner pin");
            string root = "equipment/" + hero + "_lower016";
            TextAsset text = Resources.Load<TextAsset>(root + "/lower");
            Need(text != null, "fixed source manifest");
            Dictionary<string, object> data;
            try
            {
                // The raw text is hashed before parsing, so a manifest that differs by even one
                // byte is rejected before any field is read; the finally block unloads the asset
                // whether this passes or throws.
                Need(Hash(text.text) == pin, "immutable manifest");
                data = J.Obj(Json.Parse(text.text));
            }
            finally { Resources.UnloadAsset(text); }
            return new HumanLowerGait016(
                hero, root, pin, metadataSha, atlasSha, authoredBankSha, expected, expectedActions, data);
        }
        /// <summary>
        /// Validates the parsed manifest section by section in a fixed order: header, page,
        /// modules, gait frames, actions, joins, registrations, then upper owners. Later sections
        /// look up records added by earlier ones, so that order must hold.
        /// </summary>
        HumanLowerGait016(string hero, string root, string pin, string metadataSha,
            string atlasSha, string authoredBankSha, HashSet<Rect> expected,
            HashSet<Rect> expectedActions, Dictionary<string, object> data)
        {
            ResourcePath = root + "/lower_00"; ManifestSha256 = pin;
            // The caller's expected sets must hold exactly 32 gait rects (8 views by 4 gait rows)
            // and 24 action rects (8 views by 3 action rows), and the manifest header must name
            // the same hero and source digests.
            Need(expected != null && expected.Count == 32 && expectedActions != null &&
                 expectedActions.Count == 24 &&
                 J.S(data, "schema", "") == "fennoria.gear.lower_gait.v2" &&
                 J.S(data, "hero", "") == hero && J.I(data, "canvas", 0) == 256 && J.I(data, "ppu", 0) == 1 &&
                 J.S(data, "source_metadata_sha256", "") == metadataSha && J.S(data, "source_atlas_sha256", "") == atlasSha &&
                 J.S(data, "authored_bank_sha256", "") == authoredBankSha, "exact original source and authored bank association");
            var rootValues = J.Arr(J.Get(data, "root"));
            // The logical root must be (128, 232) on the 256 canvas with one pixel per unit.
            Need(rootValues.Count == 2 && Int(rootValues[0]) == 128 && Int(rootValues[1]) == 232, "unchanged logical root");
            var pages = J.Arr(J.Get(data, "pages")); Need(pages.Count == 1, "one extra accounted page");
            var meta = J.Obj(pages[0]);
            Need(J.S(meta, "name", "") == "lower_00" && IsHash(J.S(meta, "png_sha256", "")) &&
                 IsHash(J.S(meta, "rgba_sha256", "")), "page identity/pixel pins");
            // Everything after the lease is acquired runs inside this try, so any failed check
            // disposes the lease before the exception propagates.
            try
            {
                lease = GearResourceLease004.Acquire(ResourcePath);
                page = lease.Texture;
                // The page must be exactly 1024 by 512 RGBA32 with one mip, clamp wrap, bilinear
                // filtering, not CPU-readable, and it must pass the painted-sRGB check; the
                // message includes the texture's actual description.
                Need(page != null && page.width == J.I(meta, "width", 0) && page.height == J.I(meta, "height", 0) &&
                    page.width == 1024 && page.height == 512 && page.format == TextureFormat.RGBA32 &&
                    !page.isReadable && page.mipmapCount == 1 && page.wrapMode == TextureWrapMode.Clamp &&
                    page.filterMode == FilterMode.Bilinear && TextureDataColour014.PaintedSrgb(page),
                    "exact strict painted import: " + TextureDataColour014.Describe(page));
                // 1024 times 512 times 4 bytes is 2,097,152, the figure the next check demands.
                CapacityBytes = (long)page.width * page.height * 4;
                Need(CapacityBytes == 2097152L, "exact two MiB split-owner page");
                // These names hold for both heroes: the non-lyra hero gets the lower limits 193
                // and 197.
                int lyraGaitBottom = hero == "lyra" ? 168 : 193;
                int lyraActionBottom = hero == "lyra" ? 170 : 197;
                var modules = J.Arr(J.Get(data, "modules"));
                // Module count is fixed per hero: 71 for lyra and 151 for the other. Each module's
                // id must equal its position in the array.
                Need(modules.Count == (hero == "lyra" ? 71 : 151), "exact sparse reference count");
                var refs = new GearAtlasRef004[modules.Count];
                var boxes = new int[modules.Count][];
                var used = new List<Rect>();
                for (int i = 0; i < refs.Length; i++)
                {
                    var module = J.Obj(modules[i]);
                    Need(Int(J.Get(module, "id")) == i && Int(J.Get(module, "page")) == 0 && IsHash(J.S(module, "rgba_sha256", "")) &&
                         IsHash(J.S(module, "logical_rgba_sha256", "")), "exact trim identity/hash");
                    int[] box = boxes[i] = Four(J.Get(module, "source_box"));
                    int[] rect = Four(J.Get(module, "atlas_rect"));
                    // A box must have positive size, start at or below row 119 or 125, and end
                    // within the larger bottom limit. Its atlas rect must match the box size and
                    // keep a 2-pixel margin from every page edge.
                    Need(box[0] < box[2] && box[1] >= (hero == "codebreaker" ? 119 : 125) && box[1] < box[3] &&
                         box[2] <= 256 && box[3] <= Mathf.Max(lyraGaitBottom, lyraActionBottom) &&
                         rect[0] >= 2 && rect[1] >= 2 && rect[2] == box[2] - box[0] && rect[3] == box[3] - box[1] &&
                         rect[0] + rect[2] <= page.width - 2 && rect[1] + rect[3] <= page.height - 2,
                        "admitted source domain and two-pixel padding");
                    // Grows the atlas rect by 2 pixels on each side; rejecting overlaps among
                    // these grown rects keeps a clear gutter between packed modules.
                    var padded = new Rect(rect[0] - 2, rect[1] - 2, rect[2] + 4, rect[3] + 4);
                    foreach (var other in used) Need(!padded.Overlaps(other), "non-overlapping clear atlas gutters");
                    used.Add(padded);
                    // The first vector scales and offsets canvas UVs into page UVs, with page rows
                    // flipped to bottom-up. Example: box (100,130,140,160) at rect (2,2,40,30)
                    // gives (0.25, 0.5, -98/1024, 384/512), so canvas x 100 lands on page x 2. The
                    // second vector is the box in bottom-up canvas units: (0.390625, 0.375,
                    // 0.546875, 0.4921875).
                    refs[i] = new GearAtlasRef004(page,
                        new Vector4(256f / page.width, 256f / page.height,
                            (rect[0] - box[0]) / (float)page.width,
                            (page.height - rect[1] - rect[3] - (256 - box[3])) / (float)page.height),
                        new Vector4(box[0] / 256f, 1f - box[3] / 256f, box[2] / 256f, 1f - box[1] / 256f));
                }
                // 32 frames must cover every view and gait row once; duplicates and any rect
                // outside the expected set are rejected below.
                var frames = J.Arr(J.Get(data, "frames")); Need(frames.Count == 32, "all own-view gait addresses");
                foreach (var value in frames)
                {
                    var frame = J.Obj(value); string view = J.S(frame, "view", "");
                    // The gait row is limited to 1..4, so a frame's top-left must be
                    // (viewIndex*256, row*256) with size 256.
                    int xIndex = Array.IndexOf(Views, view), row = Int(J.Get(frame, "gait"), 1, 4);
                    int[] top = Four(J.Get(frame, "source_top_left"));
                    Need(xIndex >= 0 && top[0] == xIndex * 256 && top[1] == row * 256 && top[2] == 256 &&
                         top[3] == 256 && IsHash(J.S(frame, "source_logical_rgba_sha256", "")) &&
                        IsHash(J.S(frame, "admitted_mask_sha256", "")),
                        "literal original gait/address/mask association");
                    // Converts the top-down sheet address to a bottom-up rect on a 3072-tall
                    // sheet: top-left (1280, 1536) becomes Rect(1280, 1280, 256, 256), matching a
                    // sprite's rect.
                    var source = new Rect(top[0], 3072 - top[1] - 256, 256, 256);
                    Need(expected.Contains(source) && !rows.ContainsKey(source),
                        "actual original gait only, no duplicate");
                    // The variants object must have exactly four entries; each of the keys "0" to
                    // "3" is then read.
                    var variants = J.Obj(J.Get(frame, "variants")); Need(variants.Count == 4, "four independent gait combinations including default");
                    var byBits = new GearAtlasRef004[4][];
                    for (int bits = 0; bits < 4; bits++)
                    {
                        var cfg = J.Obj(J.Get(variants, bits.ToString()));
                        int index = Int(J.Get(cfg, "erase"), 0, refs.Length - 1);
                        // Erase must name a module, but repair may be -1, which stores a default
                        // reference in the pair's second slot.
                        int support = Int(J.Get(cfg, "repair"), -1, refs.Length - 1);
                        Need(IsHash(J.S(cfg, "corrected_logical_rgba_sha256", "")), "corrected gait pixel identity");
                        Domain(boxes, index, 125, lyraGaitBottom);
                        Domain(boxes, support, 125, lyraGaitBottom);
                        byBits[bits] = new[] { refs[index], support >= 0 ? refs[support] : default(GearAtlasRef004) };
                    }
                    rows.Add(source, byBits); descriptors.Add(source, frame);
                }
                var actionFrames = J.Arr(J.Get(data, "actions"));
                Need(actionFrames.Count == 24, "all own-view moving action/guard/recovery addresses");
                foreach (var value in actionFrames)
                {
                    var frame = J.Obj(value); string view = J.S(frame, "view", "");
                    // Action rows are 5..7, below the four gait rows on the same sheet.
                    int xIndex = Array.IndexOf(Views, view), row = Int(J.Get(frame, "row"), 5, 7);
                    int[] top = Four(J.Get(frame, "source_top_left"));
                    Need(xIndex >= 0 && top[0] == xIndex * 256 && top[1] == row * 256 && top[2] == 256 &&
                         top[3] == 256 && IsHash(J.S(frame, "source_logical_rgba_sha256", "")) &&
                         IsHash(J.S(frame, "admitted_mask_sha256", "")) && IsHash(J.S(frame, "admitted_mask_png_sha256", "")),
                        "literal original ACTION/address/mask association");
                    var source = new Rect(top[0], 3072 - top[1] - 256, 256, 256);
                    Need(expectedActions.Contains(source) && !actions.ContainsKey(source),
                        "actual original ACTION only, no duplicate");
                    var variants = J.Obj(J.Get(frame, "variants")); Need(variants.Count == 4, "four independent selected ACTION continuations");
                    var byBits = new GearAtlasRef004[4];
                    for (int bits = 0; bits < 4; bits++)
                    {
                        var cfg = J.Obj(J.Get(variants, bits.ToString()));
                        // A continuation of -1 is allowed and stores a default reference for that
                        // variant.
                        int index = Int(J.Get(cfg, "continuation"), -1, refs.Length - 1);
                        Domain(boxes, index, 133, lyraActionBottom);
                        Need(IsHash(J.S(cfg, "continuation_logical_rgba_sha256", "")) &&
                            IsHash(J.S(cfg, "selected_static_logical_rgba_sha256", "")),
                            "selected STATIC and continuation pixel identities");
                        byBits[bits] = index >= 0 ? refs[index] : default(GearAtlasRef004);
                    }
                    actions.Add(source, byBits); actionDescriptors.Add(source, frame);
                }
                var joins = J.Arr(J.Get(data, "joins"));
                // Only the codebreaker manifest has joins. The view and row filter below admits E
                // with row 5 or 7 (8 pairs) or row 6 with gait 1 or 2 (2 pairs), plus NE with row
                // 5 or 7 (8 pairs), exactly 18.
                Need(joins.Count == (hero == "codebreaker" ? 18 : 0), "exact bounded garment pair count");
                foreach (var value in joins)
                {
                    var join = J.Obj(value); string view = J.S(join, "view", "");
                    int xIndex = Array.IndexOf(Views, view), row = Int(J.Get(join, "row"), 5, 7);
                    int gait = Int(J.Get(join, "gait"), 1, 4);
                    int[] action = Four(J.Get(join, "action_top_left"));
                    int[] gaitTop = Four(J.Get(join, "gait_top_left"));
                    Need(hero == "codebreaker" && ((view == "E" && (row == 5 || row == 7 || gait <= 2)) ||
                        (view == "NE" && (row == 5 || row == 7))) &&
                        xIndex >= 0 && action[0] == xIndex * 256 && action[1] == row * 256 && action[2] == 256 &&
                        action[3] == 256 && gaitTop[0] == xIndex * 256 && gaitTop[1] == gait * 256 && gaitTop[2] == 256 &&
                        gaitTop[3] == 256 && IsHash(J.S(join, "body_owner_sha256", "")),
                        "literal own-view garment ACTION/GAIT pair");
                    var actionSource = new Rect(action[0], 3072 - action[1] - 256, 256, 256);
                    var gaitSource = new Rect(gaitTop[0], 3072 - gaitTop[1] - 256, 256, 256);
                    // Both halves of a pair must be records already loaded above, with unchanged
                    // source hashes, so joins must come after frames and actions.
                    Need(expectedActions.Contains(actionSource) && expected.Contains(gaitSource) &&
                        actionDescriptors.ContainsKey(actionSource) && descriptors.ContainsKey(gaitSource) &&
                        J.S(join, "action_source_logical_rgba_sha256", "") ==
                        J.S(actionDescriptors[actionSource], "source_logical_rgba_sha256", "") &&
                        J.S(join, "gait_source_logical_rgba_sha256", "") ==
                        J.S(descriptors[gaitSource], "source_logical_rgba_sha256", ""),
                        "exact unchanged original garment source association");
                    Dictionary<Rect, GearAtlasRef004[]> byGait;
                    // Creates the per-action inner tables on first use, keeping the two join
                    // tables keyed by the same action rects.
                    if (!bodyJoins018.TryGetValue(actionSource, out byGait))
                    {
                        byGait = new Dictionary<Rect, GearAtlasRef004[]>();
                        bodyJoins018.Add(actionSource, byGait);
                        bodyJoinDescriptors018.Add(
                            actionSource, new Dictionary<Rect, Dictionary<string, object>>());
                    }
                    Need(!byGait.ContainsKey(gaitSource), "no duplicate garment pair");
                    var selections = J.Obj(J.Get(join, "variants")); Need(selections.Count == 4, "four independent selected garment hole combinations");
                    var bySelection = new GearAtlasRef004[4];
                    for (int bits = 0; bits < 4; bits++)
                    {
                        var cfg = J.Obj(J.Get(selections, bits.ToString()));
                        // Body-join modules must lie between canvas rows 134 and 156, and unlike
                        // continuations none may be omitted.
                        int index = Int(J.Get(cfg, "body_join"), 0, refs.Length - 1);
                        Domain(boxes, index, 134, 156);
                        Need(IsHash(J.S(cfg, "body_join_logical_rgba_sha256", "")) &&
                             IsHash(J.S(cfg, "selected_static_logical_rgba_sha256", "")) &&
                             IsHash(J.S(cfg, "exposed_mask_sha256", "")) &&
                             IsHash(J.S(cfg, "exposed_mask_png_sha256", "")) &&
                             IsHash(J.S(cfg, "base_pair_logical_rgba_sha256", "")) &&
                             Int(J.Get(cfg, "source_mask_pixels"), 1, 4096) > 0,
                            "exact source/pair exposed-hole pixel identities");
                        bySelection[bits] = refs[index];
                    }
                    byGait.Add(gaitSource, bySelection);
                    bodyJoinDescriptors018[actionSource].Add(gaitSource, join);
                    bodyJoinCount018++;
                }
                var registrations = J.Arr(J.Get(data, "registrations"));
                // Only the codebreaker manifest carries a registration, and the literals below pin
                // it to NE row 6, address (1280, 1536), offset 30.
                Need(registrations.Count == (hero == "codebreaker" ? 1 : 0), "exact moving registration count");
                foreach (var value in registrations)
                {
                    var registration = J.Obj(value);
                    int[] top = Four(J.Get(registration, "source_top_left"));
                    Need(hero == "codebreaker" &&
                        J.S(registration, "view", "") == "NE" &&
                        Int(J.Get(registration, "row"), 6, 6) == 6 &&
                        top[0] == 1280 && top[1] == 1536 && top[2] == 256 && top[3] == 256 &&
                        Int(J.Get(registration, "offset_x"), 30, 30) == 30 &&
                        Int(J.Get(registration, "offset_y"), 0, 0) == 0 &&
                        J.B(registration, "moving_only") &&
                        Int(J.Get(registration, "transparent_right_columns_min"), 2, 2) == 2,
                        "literal NE6 moving-only source registration");
                    var source = new Rect(top[0], 3072 - top[1] - 256, 256, 256);
                    Need(expectedActions.Contains(source) && actionDescriptors.ContainsKey(source) &&
                        !movingOffsets018.ContainsKey(source) &&
                        J.S(registration, "source_logical_rgba_sha256", "") ==
                        J.S(actionDescriptors[source], "source_logical_rgba_sha256", ""),
                        "unchanged registration source identity");
                    var variants = J.Arr(J.Get(registration, "variants"));
                    Need(variants.Count == 4, "four independent registration variants");
                    for (int i = 0; i < 4; i++)
                    {
                        var variant = J.Obj(variants[i]);
                        // Variants must come in bit order 0..3. The rightmost opaque column is at
                        // most 223, so after the shift of 30 it is at most 253, leaving columns
                        // 254 and 255 clear.
                        Need(Int(J.Get(variant, "bits"), 0, 3) == i &&
                             Int(J.Get(variant, "rightmost_nonzero_source_x"), 0, 223) + 30 <= 253 &&
                             Int(J.Get(variant, "leftmost_nonzero_source_x"), 0, 223) + 30 >= 0 &&
                             Int(J.Get(variant, "clipped_source_alpha_pixels"), 0, 0) == 0 &&
                             Int(J.Get(variant, "transparent_right_columns_after_offset"), 2, 255) >= 2 &&
                             Int(J.Get(variant, "source_alpha_pixels"), 1, 65536) > 0 &&
                             IsHash(J.S(variant, "selected_static_logical_rgba_sha256", "")),
                            "whole source retained with two clear right columns");
                    }
                    // Stores the offset the check above fixed at 30, not the manifest value.
                    movingOffsets018.Add(source, 30);
                    registrationDescriptors018.Add(source, registration);
                }
                // Two upper owners for codebreaker (E rows 5 and 7, x 1536 = index 6 times 256),
                // none for lyra.
                var upperOwners = J.Arr(J.Get(data, "moving_upper_owners019"));
                Need(upperOwners.Count == (hero == "codebreaker" ? 2 : 0),
                    "exact root-reviewed moving garment owner count");
                foreach (var value in upperOwners)
                {
                    var owner = J.Obj(value);
                    int row = Int(J.Get(owner, "row"), 5, 7);
                    int[] top = Four(J.Get(owner, "source_top_left"));
                    Need(hero == "codebreaker" && J.S(owner, "view", "") == "E" &&
                        (row == 5 || row == 7) && top[0] == 1536 && top[1] == row * 256 &&
                        top[2] == 256 && top[3] == 256,
                        "literal E5/E7 moving upper source");
                    var source = new Rect(top[0], 3072 - top[1] - 256, 256, 256);
                    Need(expectedActions.Contains(source) && actionDescriptors.ContainsKey(source) &&
                        !movingUpper019.ContainsKey(source) &&
                        J.S(owner, "source_logical_rgba_sha256", "") ==
                        J.S(actionDescriptors[source], "source_logical_rgba_sha256", ""),
                        "unchanged original moving upper source identity");
                    // Both modules must fall within canvas rows 119..158 and must carry the same
                    // logical hash as the module entry they point to.
                    int retirement = Int(J.Get(owner, "retirement"), 0, refs.Length - 1);
                    int garment = Int(J.Get(owner, "garment"), 0, refs.Length - 1);
                    Domain(boxes, retirement, 119, 158);
                    Domain(boxes, garment, 119, 158);
                    Need(IsHash(J.S(owner, "retirement_logical_rgba_sha256", "")) &&
                        IsHash(J.S(owner, "garment_logical_rgba_sha256", "")) &&
                        IsHash(J.S(owner, "retirement_source_mask_png_sha256", "")) &&
                        IsHash(J.S(owner, "garment_source_png_sha256", "")) &&
                        IsHash(J.S(owner, "raw_generated_sha256", "")) &&
                        IsHash(J.S(owner, "normalized_generated_sha256", "")),
                        "root-reviewed mask/extraction provenance pins");
                    Need(J.S(owner, "retirement_logical_rgba_sha256", "") ==
                        J.S(J.Obj(modules[retirement]), "logical_rgba_sha256", "") &&
                        J.S(owner, "garment_logical_rgba_sha256", "") ==
                        J.S(J.Obj(modules[garment]), "logical_rgba_sha256", ""),
                        "exact packed retirement and garment references");
                    var registration = J.Obj(J.Get(owner, "source_registration"));
                    var scale = J.Arr(J.Get(registration, "scale"));
                    var translation = J.Arr(J.Get(registration, "translation"));
                    // Scale must match the literal within 1e-7 on both axes, with zero translation
                    // and the no-crop flag set.
                    Need(scale.Count == 2 && translation.Count == 2 &&
                        Mathf.Abs(J.F(scale[0], 0f) - 0.2041467322f) < 0.0000001f &&
                        Mathf.Abs(J.F(scale[1], 0f) - 0.2041467322f) < 0.0000001f &&
                        Int(translation[0], 0, 0) == 0 && Int(translation[1], 0, 0) == 0 &&
                        J.B(registration, "no_crop_or_warp"),
                        "literal whole-canvas donor registration");
                    movingUpper019.Add(source, new[] { refs[retirement], refs[garment] });
                    movingUpperDescriptors019.Add(source, owner);
                }
                // Every expected gait and action rect must now have a record. Because duplicates
                // were refused, equal counts mean each expected rect is covered exactly once.
                Need(rows.Count == expected.Count && actions.Count == expectedActions.Count &&
                    bodyJoinCount018 == (hero == "codebreaker" ? 18 : 0),
                    "complete split repair and garment join before publication");
            }
            catch { Dispose(); throw; }
        }
        /// <summary>
        /// Throws unless the sprite's rect is a loaded gait record. It then writes erase and repair
        /// for each of the frame's four selected variants, indexed by the same bits as the
        /// manifest.
        /// </summary>
        internal void Attach(Sprite original, GearFrame004 frame)
        {
            GearAtlasRef004[][] variants = null;
            Need(!disposed && original != null && frame != null && ReferenceEquals(frame.Source, original) &&
                frame.Variants != null && frame.Variants.Length == 4 &&
                rows.TryGetValue(original.rect, out variants), "only actual bound gait gets lower roles");
            for (int bits = 0; bits < 4; bits++)
            {
                GearFrame004 selected = frame.Select(bits);
                selected.LowerErase016 = variants[bits][0];
                selected.LowerRepair016 = variants[bits][1];
            }
        }
        /// <summary>
        /// Unlike Attach, a sprite with no action record returns without changes; only a missing
        /// frame, a wrong source or a disposed instance throws.
        /// </summary>
        internal void AttachAction(Sprite original, GearFrame004 frame)
        {
            Need(!disposed && original != null && frame != null && ReferenceEquals(frame.Source, original) &&
                frame.Variants != null && frame.Variants.Length == 4, "actual bound static source required");
            GearAtlasRef004[] variants;
            if (!actions.TryGetValue(original.rect, out variants)) return;
            // TryGetValue leaves the offset at 0 for sprites without a registration, so every
            // action variant still gets MovingOffsetX018 written.
            int offset; movingOffsets018.TryGetValue(original.rect, out offset);
            Dictionary<Rect, GearAtlasRef004[]> joins;
            bodyJoins018.TryGetValue(original.rect, out joins);
            GearAtlasRef004[] movingUpper;
            movingUpper019.TryGetValue(original.rect, out movingUpper);
            for (int bits = 0; bits < 4; bits++)
            {
                GearFrame004 selected = frame.Select(bits);
                selected.SplitActionOwner016 = true; selected.ActionContinuation016 = variants[bits];
                selected.MovingOffsetX018 = offset;
                if (movingUpper != null)
                {
                    selected.MovingUpperRetirement019 = movingUpper[0];
                    selected.MovingGarment019 = movingUpper[1];
                }
                if (joins != null)
                {
                    // Each variant gets its own dictionary keyed by gait rect, holding that
                    // variant's join reference for every paired gait.
                    selected.BodyJoins018 = new Dictionary<Rect, GearAtlasRef004>();
                    foreach (var pair in joins)
                        selected.BodyJoins018.Add(pair.Key, pair.Value[bits]);
                }
            }
        }
        /// <summary>
        /// Builds a report from the stored manifest record for one variant. It returns null instead
        /// of throwing on disposal, a null sprite, bits outside 0..3 or an unknown rect, and the
        /// action flag picks the table and the row key.
        /// </summary>
        Dictionary<string, object> Describe(Sprite original, int bits, bool action)
        {
            Dictionary<string, object> source;
            if (disposed || original == null || bits < 0 || bits > 3 ||
                !(action ? actionDescriptors : descriptors).TryGetValue(original.rect, out source)) return null;
            return new Dictionary<string, object> {
                {"view", J.S(source, "view", "")}, {(action ? "action_row" : "gait"), J.I(source, action ? "row" : "gait", 0)},
                {"source_top_left", J.Get(source, "source_top_left")},
                {"source_logical_rgba_sha256", J.S(source, "source_logical_rgba_sha256", "")},
                {"admitted_mask_sha256", J.S(source, "admitted_mask_sha256", "")},
                {"variant", J.Get(J.Obj(J.Get(source, "variants")), bits.ToString())},
                {"manifest_sha256", ManifestSha256}, {"resource", ResourcePath}
            };
        }
        /// <summary>
        /// Gait-frame report; null for sprites that are not loaded gait records.
        /// </summary>
        internal Dictionary<string, object> DescribeFrame(Sprite original, int bits) { return Describe(original, bits, false); }
        internal Dictionary<string, object> DescribeAction(Sprite original, int bits)
        {
            Dictionary<string, object> source = Describe(original, bits, true);
            // Adds the registration and upper-owner records to the action report; they are null,
            // with offset 0, for actions that have none.
            if (source == null) return null; int offset; movingOffsets018.TryGetValue(original.rect, out offset);
            Dictionary<string, object> registration; registrationDescriptors018.TryGetValue(original.rect, out registration);
            Dictionary<string, object> upper; movingUpperDescriptors019.TryGetValue(original.rect, out upper);
            source["moving_upper_owner019"] = upper;
            source["moving_only_presentation_offset_x018"] = offset; source["registration018"] = registration; return source;
        }
        /// <summary>
        /// Looks up the join by action rect, then gait rect, and returns null when either sprite is
        /// missing or the pair was never loaded.
        /// </summary>
        internal Dictionary<string, object> DescribeJoin018(Sprite action, Sprite gait, int bits)
        {
            Dictionary<Rect, Dictionary<string, object>> byGait;
            Dictionary<string, object> source;
            if (disposed || action == null || gait == null || bits < 0 || bits > 3 ||
                !bodyJoinDescriptors018.TryGetValue(action.rect, out byGait) ||
                !byGait.TryGetValue(gait.rect, out source)) return null;
            return new Dictionary<string, object> {
                {"view", J.S(source, "view", "")}, {"action_row", J.I(source, "row", 0)},
                {"gait", J.I(source, "gait", 0)}, {"action_top_left", J.Get(source, "action_top_left")},
                {"gait_top_left", J.Get(source, "gait_top_left")},
                {"action_source_logical_rgba_sha256", J.S(source, "action_source_logical_rgba_sha256", "")},
                {"gait_source_logical_rgba_sha256", J.S(source, "gait_source_logical_rgba_sha256", "")},
                {"body_owner_sha256", J.S(source, "body_owner_sha256", "")},
                {"variant", J.Get(J.Obj(J.Get(source, "variants")), bits.ToString())},
                {"manifest_sha256", ManifestSha256}, {"resource", ResourcePath},
                {"draw_order", "before GAIT and ACTION; only exposed garment source holes"}
            };
        }
        /// <summary>
        /// Still callable after Dispose: present is then false, capacity reads 0 and the cleared
        /// tables give zero counts.
        /// </summary>
        internal Dictionary<string, object> Snapshot()
        {
            return new Dictionary<string, object> {
                {"present", !disposed}, {"resource", ResourcePath}, {"manifest_sha256", ManifestSha256},
                {"records", rows.Count}, {"action_records", actions.Count},
                {"body_join_pairs018", bodyJoinCount018}, {"moving_action_registrations018", movingOffsets018.Count},
                {"moving_upper_owners019", movingUpper019.Count},
                {"capacity", disposed ? 0L : CapacityBytes},
                {"width", page != null ? page.width : 0}, {"height", page != null ? page.height : 0},
                {"format", page != null ? page.format.ToString() : null},
                {"graphics_format", page != null ? page.graphicsFormat.ToString() : null},
                {"is_data_srgb", page != null && page.isDataSRGB}, {"readable", page != null && page.isReadable},
                {"mips", page != null ? page.mipmapCount : 0}, {"filter", page != null ? page.filterMode.ToString() : null},
                {"wrap", page != null ? page.wrapMode.ToString() : null}
            };
        }
        /// <summary>
        /// Also called from the constructor's catch, where lease may not be assigned yet, hence the
        /// null-conditional call.
        /// </summary>
        public void Dispose()
        {
            // A second call does nothing, so the lease is released at most once.
            if (disposed) return;
            disposed = true; rows.Clear(); actions.Clear(); descriptors.Clear(); actionDescriptors.Clear();
            bodyJoins018.Clear(); bodyJoinDescriptors018.Clear(); bodyJoinCount018 = 0;
            movingOffsets018.Clear(); registrationDescriptors018.Clear();
            movingUpper019.Clear(); movingUpperDescriptors019.Clear(); lease?.Dispose();
        }
    }
}
