/*
 * Loads one hero's pinned module bank, checks it against the original source atlas and frame
 * metadata, and builds per-sprite frame tables that TryFrame serves. LoadKnownBank checks
 * approval, pin shape and hero, then hashes the manifest text before parsing it and handing it to
 * the constructor. The constructor checks identity, scale, atlas and metadata, matches every live
 * clip Sprite to a metadata cell, and leases the page textures. It then resolves module trims into
 * atlas references, builds three erasure variants for each static and gait cell, and binds every
 * live Sprite to a root frame. Every check throws through Need; once leasing begins, any failure
 * disposes the partial instance before rethrowing.
 */
using System;
using System.Collections.Generic;
using System.Security.Cryptography;
using System.Text;
using UnityEngine;

namespace SeltaVik
{
    // The approved rectangular modification pass owns this decoder.  It reads
    // the repository-generated 005 bank, union sparse 16 px layers into one
    // column-major trim sheetlet per page, and exposes exact 256 px actual
    // atlas references.  Legacy extracted trims, collider/ring modules, and
    // the PaintedHero027 bank are forbidden.
    internal sealed class HumanGearModules005 : IDisposable
    {
        /// <summary>
        /// Order maps an atlas column to a facing: column index is x / 256, so x = 512 is "W". The
        /// same table validates cue views and names keys in NativeAddresses005.
        /// </summary>
        static readonly string[] Views = {"S","SW","W","NW","N","NE","E","SE"};
        internal readonly SpriteSet Source;
        internal readonly string Hero, WeaponKey, BodyKey;
        internal readonly Texture2D[] Pages;
        internal readonly HumanLowerGait016 LowerGait016;
        /// <summary>
        /// One lease per page; the Pages textures come from these leases and are released with them
        /// in Dispose.
        /// </summary>
        readonly GearResourceLease004[] leases;
        /// <summary>
        /// Sums 4 bytes per texel of each page plus the lower gait's own capacity; one 2048x2048
        /// page alone is 16777216 bytes.
        /// </summary>
        internal long CapacityBytes { get; private set; }
        /// <summary>
        /// Keyed by the live Sprite instance, so lookups need the exact Sprite object from the
        /// source clips, not an equal rect.
        /// </summary>
        readonly Dictionary<Sprite, GearFrame004> statics = new Dictionary<Sprite,GearFrame004>(),
            gaits = new Dictionary<Sprite,GearFrame004>();
        /// <summary>
        /// Keyed by Unity bottom-left cell rect; each array has four slots, where slot 0 stays null
        /// and slots 1..3 hold the erase-bit definitions.
        /// </summary>
        readonly Dictionary<Rect, GearFrame004[]> staticRows = new Dictionary<Rect,GearFrame004[]>(),
            gaitRows = new Dictionary<Rect,GearFrame004[]>();
        bool disposed;

        /// <summary>
        /// Produces 64 lowercase hex characters from the UTF-8 bytes, the same shape IsHash
        /// accepts, so pins compare with plain string equality.
        /// </summary>
        static string Hash(string s)
        {
            using (var h = SHA256.Create()) {
                return BitConverter.ToString(h.ComputeHash(Encoding.UTF8.GetBytes(s))).Replace("-", "")
                    .ToLowerInvariant();
            }
        }
        /// <summary>
        /// Accepts exactly 64 lowercase hex digits; an uppercase pin is rejected even though it
        /// names the same digest.
        /// </summary>
        static bool IsHash(string s)
        {
            if (s == null || s.Length != 64) return false;
            foreach (char c in s) {
                bool digit = c >= '0' && c <= '9', lower = c >= 'a' && c <= 'f';
                if (!digit && !lower) return false;
            }
            return true;
        }
        /// <summary>
        /// Every validation in this class funnels through here, so any failed rule surfaces as an
        /// InvalidOperationException prefixed "HumanGear005: ".
        /// </summary>
        static void Need(bool value, string why)
        {
            if (!value) throw new InvalidOperationException("HumanGear005: " + why);
        }
        /// <summary>
        /// Accepts only finite whole numbers in [min, max]: 256.0 returns 256, while 3.5, NaN or
        /// 8193 (with the default max) throw.
        /// </summary>
        static int Int(object value, int min = 0, int max = 8192)
        {
            float f = J.F(value, 0f);
            Need(!float.IsNaN(f) && !float.IsInfinity(f) && f == Mathf.Floor(f) && f >= min && f <= max,
                "bounded integer");
            return (int)f;
        }
        /// <summary>
        /// Requires exactly four entries, each passing Int's default 0..8192 range.
        /// </summary>
        static int[] Four(object value)
        {
            List<object> a = J.Arr(value);
            Need(a.Count == 4, "rect cardinality");
            return new[] {Int(a[0]), Int(a[1]), Int(a[2]), Int(a[3])};
        }
        /// <summary>
        /// Collects the distinct 256 px cells used by clip frames, only "walk_" clips when walkOnly
        /// is set; the HashSet merges cells shared by several clips.
        /// </summary>
        static HashSet<Rect> MetadataRects(Dictionary<string, object> metadata, bool walkOnly)
        {
            HashSet<Rect> rects = new HashSet<Rect>();
            foreach (KeyValuePair<string, object> entry in J.Obj(J.Get(metadata, "clips"))) {
                if (walkOnly && !entry.Key.StartsWith("walk_", StringComparison.Ordinal)) continue;
                foreach (object row in J.Arr(J.Get(J.Obj(entry.Value), "frames"))) {
                    List<object> item = J.Arr(row);
                    Need(item.Count == 6, "source frame cardinality");
                    int x = Int(item[0]), top = Int(item[1]);
                    // Each row must read [x, top, 256, 256, 128, 232] with x and top on 256 px
                    // boundaries; x <= 1792 and top <= 2816 keep the cell inside the 2048x3072
                    // atlas.
                    Need(Int(item[2]) == 256 && Int(item[3]) == 256 && Int(item[4]) == 128 &&
                        Int(item[5]) == 232 && x % 256 == 0 && top % 256 == 0 && x <= 1792 &&
                        top <= 2816, "original source registration");
                    // Converts top-left rows into Unity's bottom-left origin: top 0 gives y 2816,
                    // and top 2816 gives y 0.
                    rects.Add(new Rect(x, 3072 - top - 256, 256, 256));
                }
            }
            return rects;
        }
        /// <summary>
        /// Approval, pin format and hero name are checked before any resource loads, and the
        /// manifest hash is checked before its text is parsed.
        /// </summary>
        internal static HumanGearModules005 LoadKnownBank(string hero, string immutableBankSha,
            SpriteSet source, bool reviewApproved)
        {
            Need(reviewApproved, "unapproved authored bank");
            Need(IsHash(immutableBankSha), "immutable bank pin");
            Need(hero == "lyra" || hero == "codebreaker", "supported source class");
            // Resource folder such as "equipment/lyra005"; the "modules" manifest and the
            // "modules_NN" pages are read beneath it.
            string root = "equipment/" + hero + "005";
            TextAsset asset = Resources.Load<TextAsset>(root + "/modules");
            Need(asset, "bank resource");
            Dictionary<string, object> data;
            // The finally unloads the manifest asset whether the hash check or the parse throws;
            // parsing completes before the unload.
            try {
                Need(Hash(asset.text) == immutableBankSha, "exact bank manifest");
                data = J.Obj(Json.Parse(asset.text));
            } finally {
                Resources.UnloadAsset(asset);
            }
            return new HumanGearModules005(hero, root, source, data, immutableBankSha);
        }

        /// <summary>
        /// Checks made before the try block below acquire no leases, so an early throw leaves
        /// nothing to release.
        /// </summary>
        HumanGearModules005(string hero, string root, SpriteSet source, Dictionary<string, object> data,
            string immutableBankSha)
        {
            Hero = hero;
            Source = source;
            string sourceRoot = "characters/rendered/" + hero;
            // These constants bind the on-disk prerequisite to the ORIGINAL
            // checked-in source bank.  Do not substitute dimensions, pivot,
            // scale, or native Sprite rectangles from the equal-sized 005 bank.
            const string LyraMetadataSourceSha256 =
                "6fae412b5a57782bdb80d3ff1b598b87338ba71f919b58625058f3056ce5a54d";
            const string LyraAtlasSourceSha256 =
                "7179c3cfb91f234269eb700cb6944ac8d90818183b37cc6f7f779b0335d0f9ae";
            const string CodebreakerMetadataSourceSha256 =
                "8d52ba2ee6f065147d54ce0ec26e42d22698a4949e948d0a65cf3cf2f0e5778d";
            const string CodebreakerAtlasSourceSha256 =
                "f17f6aa67f01c1c46d30a81e1f02e50a7d02faa95927cf27f0c7610c436dfee8";
            string MetadataSourceSha256 = hero == "lyra" ? LyraMetadataSourceSha256 :
                CodebreakerMetadataSourceSha256;
            string AtlasSourceSha256 = hero == "lyra" ? LyraAtlasSourceSha256 :
                CodebreakerAtlasSourceSha256;
            // Both keys must equal the manifest's weapon_key and body_key, e.g.
            // "gear-look.v1/lyra/weapon/blaster/lyra" for lyra.
            WeaponKey = "gear-look.v1/" + hero + "/weapon/" + (hero == "lyra" ? "blaster" : "baton") +
                "/" + hero;
            BodyKey = "gear-look.v1/" + hero + "/body/" + (hero == "lyra" ? "tech_jacket" : "armor") +
                "/" + hero;
            // Requires a SpriteSet with an empty emissive collection; the later source.scale and
            // source.clips reads rely on this non-null check.
            Need(source != null && source.emissive.Count == 0, "actual source owner");
            Need(J.S(data,"schema","") == "fennoria.gear.modules.variants.v1" &&
                J.S(data,"hero","") == hero && J.S(data,"form","") == "human" &&
                J.I(data,"canvas",0) == 256 && J.I(data,"ppu",0) == 1 &&
                J.S(data,"weapon_key","") == WeaponKey && J.S(data,"body_key","") == BodyKey,
                "class/design identity");
            Need(J.S(data, "source_metadata_sha256", "") == MetadataSourceSha256 &&
                J.S(data, "source_atlas_sha256", "") == AtlasSourceSha256, "exact original source pair");
            List<object> root2 = J.Arr(J.Get(data,"root"));
            Need(root2.Count == 2 && Int(root2[0]) == 128 && Int(root2[1]) == 232, "original root");
            // Deliberately per-hero, because the accepted original banks do NOT
            // share one scale.
            float sourceScale = hero == "lyra" ? 0.51978225f : 0.5789051f;
            // The live SpriteSet and the manifest must both match the hero's scale within 0.00001.
            Need(Mathf.Abs(source.scale - sourceScale) < 0.00001f &&
                Mathf.Abs(J.F(data,"scale",0f) - sourceScale) < 0.00001f, "source density");
            Texture2D atlas = Resources.Load<Texture2D>(sourceRoot + "/atlas");
            // The atlas must be 2048x3072, eight 256 px view columns by twelve 256 px rows, which
            // the rect arithmetic below assumes.
            Need(atlas && atlas.width == 2048 && atlas.height == 3072, "actual source atlas dimensions");
            TextAsset metadata = Resources.Load<TextAsset>(sourceRoot + "/frames");
            Need(metadata, "actual source metadata");
            Dictionary<string,object> sourceMetadata;
            try {
                // Metadata is hash-checked before parsing and unloaded in finally, mirroring the
                // manifest handling.
                Need(Hash(metadata.text) == MetadataSourceSha256, "immutable original metadata");
                sourceMetadata = J.Obj(Json.Parse(metadata.text));
            } finally {
                Resources.UnloadAsset(metadata);
            }
            HashSet<Rect> all = MetadataRects(sourceMetadata, false), gait = MetadataRects(sourceMetadata,
                true);
            // Lyra needs 80 distinct cells and codebreaker 96; both need exactly 32 walk cells.
            Need(all.Count == (hero == "lyra" ? 80 : 96) && gait.Count == 32,
                "actual unique static/gait cardinalities");
            Dictionary<Rect, List<Sprite>> sourceSprites = new Dictionary<Rect,List<Sprite>>();
            // Every frame of every clip must come from this atlas, at a metadata cell, with pivot
            // (128, 24) and 1 pixel per unit; Sprites sharing a rect are kept once each.
            foreach (Clip clip in source.clips.Values) foreach (Sprite sprite in clip.frames) {
                Need(sprite && sprite.texture == atlas && all.Contains(sprite.rect) &&
                    sprite.pivot == new Vector2(128f,24f) && Mathf.Abs(sprite.pixelsPerUnit-1f)<0.00001f,
                    "actual source Sprite identity/rect/pivot");
                List<Sprite> list; if (!sourceSprites.TryGetValue(sprite.rect, out list)) {
                    list = new List<Sprite>(); sourceSprites.Add(sprite.rect, list);
                }
                if (!list.Contains(sprite)) list.Add(sprite);
            }
            // Every live rect already lies in the metadata set, so equal counts mean each metadata
            // cell has at least one live Sprite.
            Need(sourceSprites.Count == all.Count, "complete live original catalog");
            List<object> pages = J.Arr(J.Get(data, "pages"));
            // Allows one or two pages, so the leases and Pages arrays hold at most two entries.
            Need(pages.Count >= 1 && pages.Count <= 2, "bounded page count");
            Pages = new Texture2D[pages.Count];
            leases = new GearResourceLease004[pages.Count];
            try {
            // Pages must be named modules_00 then modules_01 in order, and each must be a
            // power-of-two size from 256 to 2048, RGBA32, unreadable, single-mip, clamped,
            // point-filtered and sRGB.
            for (int i = 0; i < Pages.Length; i++) {
                Dictionary<string, object> page = J.Obj(pages[i]);
                string asset = "modules_" + i.ToString("00");
                Need(J.S(page,"name","") == asset, "strict page order");
                leases[i] = GearResourceLease004.Acquire(root + "/" + asset);
                Texture2D p = Pages[i] = leases[i].Texture;
                Need(p && p.width == J.I(page,"width",0) && p.height == J.I(page,"height",0) &&
                    p.width >= 256 && p.height >= 256 && p.width <= 2048 && p.height <= 2048 &&
                    (p.width & (p.width - 1)) == 0 && (p.height & (p.height - 1)) == 0 &&
                    p.format == TextureFormat.RGBA32 && !p.isReadable && p.mipmapCount == 1 &&
                    p.wrapMode == TextureWrapMode.Clamp && p.filterMode == FilterMode.Point &&
                    TextureDataColour014.PaintedSrgb(p), "exact RGBA/sRGB unreadable import: " +
                    TextureDataColour014.Describe(p));
                CapacityBytes += (long)p.width * p.height * 4;
            }
            // Cap is 33554432 bytes; two 2048x2048 pages total exactly that and still pass.
            Need(CapacityBytes <= 33554432L, "active extra-page capacity");
            List<object> modules = J.Arr(J.Get(data, "modules"));
            Need(modules.Count > 0 && modules.Count <= 4096, "trim bound");
            GearAtlasRef004[] refs = new GearAtlasRef004[modules.Count];
            // Module ids must equal their array index, so role ids in variants index refs
            // directly.
            for (int i = 0; i < refs.Length; i++) {
                Dictionary<string, object> module = J.Obj(modules[i]);
                Need(Int(J.Get(module,"id")) == i && IsHash(J.S(module,"rgba_sha256","")),
                    "trim order/hash association");
                // Page index is bounded by Int to an existing page; with one page only 0 is
                // accepted.
                int page = Int(J.Get(module,"page"), 0, Pages.Length - 1);
                Texture2D atlas2 = Pages[page];
                int[] box = Four(J.Get(module,"source_box")), place = Four(J.Get(module,"atlas_rect"));
                // box is [x0, y0, x1, y1] on the 256 canvas from its top-left; place is [x, y, w,
                // h] on the page with the same size and a 2 px gutter on each side.
                Need(box[0]<box[2] && box[1]<box[3] && box[2]<=256 && box[3]<=256 &&
                    place[0]>=2 && place[1]>=2 && place[2]==box[2]-box[0] && place[3]==box[3]-box[1] &&
                    place[0]+place[2]<=atlas2.width-2 && place[1]+place[3]<=atlas2.height-2,
                    "logical trim/atlas/gutters");
                // The first vector maps canvas UV into page UV as u * scale + offset. For box [10,
                // 20, 110, 220] placed at [2, 2, 100, 200] on a 1024 page, the scale is 0.25, the
                // x offset (2 - 10) / 1024 and the y offset 786 / 1024. The second vector gives
                // the bounds (0.039, 0.141, 0.430, 0.922).
                refs[i] = new GearAtlasRef004(atlas2,
                    new Vector4(256f / atlas2.width, 256f / atlas2.height,
                        (float)(place[0]-box[0])/atlas2.width,
                        (float)(atlas2.height-place[1]-place[3]-(256-box[3]))/atlas2.height),
                    new Vector4(box[0]/256f, 1f-box[3]/256f, box[2]/256f, 1f-box[1]/256f));
            }
            List<object> cues = J.Arr(J.Get(data, "frames"));
            // Needs one static row per metadata cell plus 32 gait rows, e.g. 80 + 32 = 112 for
            // lyra.
            Need(cues.Count == all.Count + 32, "complete static plus separate gait rows");
            foreach (object raw in cues) {
                Dictionary<string,object> entry = J.Obj(raw);
                string mode = J.S(entry,"mode",""), view = J.S(entry,"view","");
                Need(mode == "static" || mode == "gait", "strict source mode");
                Dictionary<string,object> src = J.Obj(J.Get(entry,"source"));
                int[] atlasCell = Four(J.Get(src,"source_top_left"));
                // IndexOf returns -1 for an unknown view, which the check below rejects; a known
                // view pins the cell column, so "W" requires x = 512.
                int viewIndex = Array.IndexOf(Views, view);
                List<object> textureSize = J.Arr(J.Get(src,"texture_size"));
                List<object> pivot = J.Arr(J.Get(src,"pivot_pixels"));
                List<object> rootTopLeft = J.Arr(J.Get(src,"root_top_left"));
                int[] unityRect = Four(J.Get(src,"unity_rect"));
                // source_top_left is top-left based; unity_rect must be the same cell flipped to y
                // = 3072 - top - 256, matching the Sprite rects.
                Need(viewIndex >= 0 && atlasCell[0] == viewIndex*256 && atlasCell[1] % 256 == 0 &&
                    atlasCell[1] <= 2816 && atlasCell[2] == 256 && atlasCell[3] == 256 &&
                    J.S(src,"resource","") == sourceRoot + "/atlas" && textureSize.Count == 2 &&
                    Int(textureSize[0]) == 2048 && Int(textureSize[1]) == 3072 && pivot.Count == 2 &&
                    Int(pivot[0]) == 128 && Int(pivot[1]) == 24 && rootTopLeft.Count == 2 &&
                    Int(rootTopLeft[0]) == 128 && Int(rootTopLeft[1]) == 232 && J.I(src,"ppu",0) == 1 &&
                    Mathf.Abs(J.F(src,"scale",0f)-sourceScale) < 0.00001f &&
                    unityRect[0] == atlasCell[0] && unityRect[1] == 3072-atlasCell[1]-256 &&
                    unityRect[2] == 256 && unityRect[3] == 256,
                    "exact own-view source address/rect/pivot/root");
                Rect address = new Rect(atlasCell[0], 3072-atlasCell[1]-256, 256, 256);
                bool gaitRow = mode == "gait";
                // A gait row must address a walk cell; a static row may address any metadata cell.
                Need(gaitRow ? gait.Contains(address) : all.Contains(address),
                    "selected original source address only");
                // Slot 0 is left null because BindOriginal reads only definitions 1..3.
                GearFrame004[] frameDefinitions = new GearFrame004[4];
                Dictionary<string,object> variants = J.Obj(J.Get(entry,"variants"));
                Need(variants.Count == 3, "complete independent variants");
                // Exactly three variants keyed "1", "2" and "3", each declaring its own erase_bits
                // and not using the erase occluder.
                for (int bits = 1; bits <= 3; bits++) {
                    Dictionary<string,object> variant = J.Obj(J.Get(variants,bits.ToString()));
                    Need(Int(J.Get(variant,"erase_bits")) == bits &&
                        !J.B(variant,"armor_use_erase_occluder",false),
                        "independent erasure identity");
                    Dictionary<string,object> roles = J.Obj(J.Get(variant,"modules"));
                    // Each variant must list exactly seven roles; Read below requires each named
                    // one.
                    Need(roles.Count == 7, "seven exact sparse roles");
                    GearFrame004 frame = new GearFrame004 {
                        EraseBits = bits,
                        ArmorUseEraseOccluder = false,
                        Erase = Read(refs,roles,"erase"), Repair = Read(refs,roles,"repair"),
                        Armor = Read(refs,roles,"armor"), ArmorOcclusion = Read(refs,roles,"armor_occlusion"),
                        Hand = Read(refs,roles,"hand"), Tail = Read(refs,roles,"old_weapon_tail"),
                        Weapon = Read(refs,roles,"weapon")
                    };
                    // Gait rows may fill only the erase, repair and armor_occlusion roles, and a
                    // static bits-2 variant may not add a weapon trim.
                    Need(!gaitRow || (frame.Armor.Empty && frame.Weapon.Empty && frame.Hand.Empty &&
                        frame.Tail.Empty), "gait body-only roles");
                    Need(gaitRow || bits != 2 || frame.Weapon.Empty,
                        "armor-only static cannot add new weapon");
                    frameDefinitions[bits] = frame;
                }
                Dictionary<Rect,GearFrame004[]> rows = gaitRow ? gaitRows : staticRows;
                // The 256 px bank is a window into one 256x352 authored body
                // source of truth.  Different windows overlap, so duplicate
                // source addresses are not independent lookup keys.
                Need(!rows.ContainsKey(address), "duplicate source address within mode");
                rows.Add(address, frameDefinitions);
            }
            Need(staticRows.Count == all.Count && gaitRows.Count == 32,
                "complete selected bank before publication");
            // The neutral pair is inside the walk_* windows, while the
            // directional static rows are in the non-gait half of the atlas.
            HashSet<Rect> actionRows = new HashSet<Rect>();
            foreach (Rect actionAddress in staticRows.Keys) {
                // Converts back to a top-based row, so y = 0 gives row 11; rows 5..7 across eight
                // views give the 24 addresses required.
                int atlasRow = (int)((3072f - actionAddress.y - 256f) / 256f);
                if (atlasRow >= 5 && atlasRow <= 7) actionRows.Add(actionAddress);
            }
            Need(actionRows.Count == 24, "all actual own-view moving action/guard/recovery addresses");
            // LowerGait016 may be null, and later uses check for it; when present, its capacity
            // joins the pages under the same cap.
            LowerGait016 = HumanLowerGait016.LoadKnown(Hero, MetadataSourceSha256, AtlasSourceSha256,
                immutableBankSha, gait, actionRows);
            if (LowerGait016 != null) CapacityBytes += LowerGait016.CapacityBytes;
            Need(CapacityBytes <= 33554432L, "original plus sparse lower active capacity");
            // Every live Sprite gets a static frame, and it gets a gait frame only when its cell
            // is also a walk cell.
            foreach (KeyValuePair<Rect, List<Sprite>> entry in sourceSprites)
                foreach (Sprite sprite in entry.Value) {
                GearFrame004 frame = BindOriginal(sprite, staticRows[entry.Key]);
                if (LowerGait016 != null) LowerGait016.AttachAction(sprite, frame);
                statics.Add(sprite, frame);
                GearFrame004[] movement;
                if (gaitRows.TryGetValue(entry.Key, out movement)) {
                    GearFrame004 row = BindOriginal(sprite, movement);
                    if (LowerGait016 != null) LowerGait016.Attach(sprite, row);
                    gaits.Add(sprite, row);
                }
            }
            } catch { Dispose(); throw; }
        }
        /// <summary>
        /// A missing role key throws; id -1 yields the default reference, and ids above refs.Length
        /// - 1 throw, e.g. id 5 with four refs.
        /// </summary>
        static GearAtlasRef004 Read(GearAtlasRef004[] refs, Dictionary<string,object> roles, string key)
        {
            Need(J.Has(roles, key), "required sparse role");
            // Every role is required; a negative id is a meaningful
            // zero-coverage role.  Bounds are still fail-closed by Int.
            int id = Int(J.Get(roles,key), -1, refs.Length - 1);
            return id < 0 ? default(GearAtlasRef004) : refs[id];
        }
        /// <summary>
        /// Builds a root frame whose Variants[0] is itself and carries no gear roles;
        /// Variants[1..3] copy the roles but point at this Sprite.
        /// </summary>
        static GearFrame004 BindOriginal(Sprite sprite, GearFrame004[] definitions)
        {
            Texture2D atlas = sprite.texture;
            Rect r = sprite.rect;
            // For rect (512, 2816) on the 2048x3072 atlas this gives (0.125, 0.0833, 0.25,
            // 0.9167).
            Vector4 source = new Vector4(256f / atlas.width, 256f / atlas.height,
                r.x / atlas.width, r.y / atlas.height);
            GearFrame004 variant = new GearFrame004 {
                Source = sprite,
                SourceUV = source,
                SourceBounds = new Vector4(0f, 0f, 1f, 1f),
                Variants = new GearFrame004[4]
            };
            variant.Variants[0] = variant;
            for (int i = 1; i <= 3; i++) {
                GearFrame004 d = definitions[i];
                variant.Variants[i] = new GearFrame004 {
                    Source = sprite,
                    SourceUV = source,
                    SourceBounds = variant.SourceBounds,
                    EraseBits = d.EraseBits,
                    ArmorUseEraseOccluder = d.ArmorUseEraseOccluder,
                    Erase = d.Erase,
                    Repair = d.Repair,
                    Armor = d.Armor,
                    ArmorOcclusion = d.ArmorOcclusion,
                    Hand = d.Hand,
                    Tail = d.Tail,
                    Weapon = d.Weapon
                };
            }
            return variant;
        }
        /// <summary>
        /// Succeeds only while undisposed, for the same SpriteSet object given at load, a live
        /// Sprite, and a match in the chosen table; otherwise frame stays null.
        /// </summary>
        internal bool TryFrame(SpriteSet actual, Sprite original, bool gait, out GearFrame004 frame)
        {
            frame = null;
            return !disposed && ReferenceEquals(actual, Source) && original &&
                (gait ? gaits : statics).TryGetValue(original, out frame);
        }
        // Explicit fixture seam for the native conformance gate only; no
        // production path, setting, or asset selects this.
        internal Dictionary<string,Sprite> NativeAddresses005(bool gait)
        {
            // Throws unless the static NativeFixtureApproved flag is set, and also after disposal.
            Need(HumanGearGate005.NativeFixtureApproved && !disposed, "explicit native address observer");
            Dictionary<string,Sprite> value = new Dictionary<string,Sprite>();
            foreach (KeyValuePair<Sprite,GearFrame004> entry in (gait ? gaits : statics)) {
                Rect r = entry.Key.rect;
                // The key is the view plus a two-digit top-based row, so rect (512, 2816) gives
                // "W_r00"; the first enumerated Sprite per key is kept.
                string key = Views[(int)(r.x / 256f)] + "_r" + ((int)((3072f - r.y - 256f)/256f)).ToString("00");
                // Several view windows overlap one source body; two atlas
                // cells are not two independent pixels.
                if (!value.ContainsKey(key)) value.Add(key, entry.Key);
            }
            return value;
        }
        /// <summary>
        /// A second call returns at once. Leases are released in finally even when the lower gait's
        /// Dispose throws, and the tables are cleared so no frames remain reachable.
        /// </summary>
        public void Dispose()
        {
            if (disposed) return;
            disposed = true;
            try { if (LowerGait016 != null) LowerGait016.Dispose(); }
            finally {
                if (leases != null) foreach (GearResourceLease004 lease in leases) if (lease != null) lease.Dispose();
                statics.Clear(); gaits.Clear(); staticRows.Clear(); gaitRows.Clear();
            }
        }
    }
}
