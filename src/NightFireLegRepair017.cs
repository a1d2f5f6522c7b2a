/*
 * Adds lower-leg erase/repair atlas pieces to walk frames. Load checks a manifest by SHA-256,
 * leases a 512×512 page, and checks 64 modules as ordered erase/repair pairs. It also checks one
 * frame row per view and gait 0..3, then returns an instance holding those references. Attach is
 * then called once per view/gait key to place one pair on a GearFrame004, and ValidateComplete
 * checks that 32 keys and 64 modules were consumed. Dispose releases the lease once, after which
 * CapacityBytes reports 0 and Attach fails.
 */
using System;
using System.Collections.Generic;
using System.Security.Cryptography;
using System.Text;
using UnityEngine;

namespace SeltaVik
{
    internal sealed class NightFireLegRepair017 : IDisposable
    {
        internal const string ManifestHash = "f508998e43c7ebc9e4f7a4043d416b32ac8c1a14b83206a28319b0cb7472c264";
        /// <summary>
        /// One 512×512 RGBA32 page: 512 × 512 × 4 = 1048576 bytes.
        /// </summary>
        internal const long PageCapacity = 1048576L;
        const string Root = "equipment/nightfire_leg017";
        readonly GearResourceLease004 lease;
        readonly GearAtlasRef004[] refs;
        readonly Dictionary<string, Dictionary<string, object>> rows;
        /// <summary>
        /// Keys already attached, in the form view_gait; a repeat Attach for the same key fails.
        /// </summary>
        readonly HashSet<string> attached = new HashSet<string>();
        /// <summary>
        /// Module indices consumed by Attach, so no erase or repair module serves two frames.
        /// </summary>
        readonly HashSet<int> used = new HashSet<int>();
        bool disposed;
        NightFireLegRepair017(GearResourceLease004 owner, GearAtlasRef004[] modules,
            Dictionary<string, Dictionary<string, object>> frames) { lease = owner; refs = modules; rows = frames; }
        internal long CapacityBytes => disposed ? 0L : PageCapacity;
        static void Require(bool ok, string why)
        {
            if (!ok) throw new InvalidOperationException("NF017 source leg: " + why);
        }

        /// <summary>
        /// Returns the lowercase hex SHA-256 of the string's UTF-8 bytes, the same form as
        /// ManifestHash.
        /// </summary>
        static string Hash(string s)
        {
            using (SHA256 h = SHA256.Create())
                return BitConverter.ToString(h.ComputeHash(Encoding.UTF8.GetBytes(s))).Replace("-", "").ToLowerInvariant();
        }

        /// <summary>
        /// Accepts finite whole values only, with no range limit here; callers check the ranges.
        /// </summary>
        static int Int(object n)
        {
            float f = J.F(n, 0f);
            Require(!float.IsNaN(f) && !float.IsInfinity(f) && f == Mathf.Round(f), "finite integer");
            return (int)f;
        }

        static int[] Four(object o)
        {
            List<object> v = J.Arr(o);
            Require(v.Count == 4, "rectangle cardinality");
            return new int[] { Int(v[0]), Int(v[1]), Int(v[2]), Int(v[3]) };
        }

        internal static NightFireLegRepair017 Load()
        {
            Require(GearReviewGate004.Allowed, "existing NightFire gate");
            TextAsset manifest = Resources.Load<TextAsset>(Root + "/leg");
            Require(manifest != null, "fixed manifest resource");
            Dictionary<string, object> data;
            try
            {
                // The hash is checked before parsing, and the finally block unloads the manifest
                // asset on both success and failure.
                Require(Hash(manifest.text) == ManifestHash, "immutable literal leg manifest");
                data = J.Obj(Json.Parse(manifest.text));
            }
            finally { Resources.UnloadAsset(manifest); }
            Require(J.S(data, "schema", "") == "fennoria.nightfire.actual_gait_lower.v2" &&
                J.S(data, "hero", "") == "seltavik" && J.I(data, "canvas", 0) == 256 &&
                J.I(data, "ppu", 0) == 1, "identity/density");
            List<object> root = J.Arr(data, "root"); Require(root.Count == 2 && Int(root[0]) == 128 && Int(root[1]) == 232, "exact source root");
            Require(J.S(data, "base_manifest_sha256", "") == "136993998e516314e3c18e7f314dd5c0e82697308606c8c7133df355c9559e88" &&
                J.S(data, "fixes_sha256", "") == "2005e41ce84c5ce5507aeac720b9cdf2a75c04327a8a435176a911d47c3c3309",
                "unchanged accepted source association");
            List<object> pages = J.Arr(data, "pages"); Require(pages.Count == 1, "one bounded lower page");
            Dictionary<string, object> page = J.Obj(pages[0]);
            Require(J.S(page, "name", "") == "leg_00" && J.I(page, "width", 0) == 512 && J.I(page, "height", 0) == 512, "page descriptor");
            // Kept null until Acquire succeeds, so the catch block disposes only a lease that
            // actually exists.
            GearResourceLease004 owner = null;
            try
            {
                owner = GearResourceLease004.Acquire(Root + "/leg_00");
                Texture2D texture = owner.Texture;
                Require(texture != null && texture.width == 512 && texture.height == 512 && texture.mipmapCount == 1 &&
                    texture.format == TextureFormat.RGBA32 && !texture.isReadable && texture.wrapMode == TextureWrapMode.Clamp &&
                    texture.filterMode == FilterMode.Bilinear && TextureDataColour014.PaintedSrgb(texture), "painted unreadable RGBA32 import: " + TextureDataColour014.Describe(texture));
                List<object> modules = J.Arr(data, "modules"); Require(modules.Count == 64, "complete32 lower erase/repair pairs");
                GearAtlasRef004[] refs = new GearAtlasRef004[64];
                List<int[]> rects = new List<int[]>();
                for (int index = 0; index < modules.Count; index++)
                {
                    Dictionary<string, object> row = J.Obj(modules[index]);
                    // Each module's id must equal its position, which lets frame rows use module
                    // numbers as array indices.
                    Require(J.I(row, "id", 0) == index && J.I(row, "page", 0) == 0, "ordered single page modules");
                    int[] source = Four(J.Get(row, "source_box")), rect = Four(J.Get(row, "atlas_rect"));
                    // Source boxes must lie in x 59..199 and y 145..206 and have positive width
                    // and height.
                    Require(source[0] >= 59 && source[2] <= 199 && source[1] >= 145 && source[3] <= 206 &&
                        source[0] < source[2] && source[1] < source[3], "literal source leg bounds");
                    // The atlas rectangle copies the source size, starts at least 2 pixels in, and
                    // leaves 2 pixels before the 512 edge.
                    Require(rect[0] >= 2 && rect[1] >= 2 && rect[2] == source[2] - source[0] &&
                        rect[3] == source[3] - source[1] && rect[0] + rect[2] + 2 <= 512 && rect[1] + rect[3] + 2 <= 512,
                        "bounded two-pixel padding");
                    // Checks the new rectangle against every earlier one. Expanded by 2 pixels on
                    // each side, the two must not touch. Example: a rect at x=2 with width 10
                    // forces the other to start at x ≥ 16 if it lies to the right.
                    foreach (int[] other in rects)
                        Require(rect[0] + rect[2] + 2 <= other[0] - 2 || other[0] + other[2] + 2 <= rect[0] - 2 ||
                            rect[1] + rect[3] + 2 <= other[1] - 2 || other[1] + other[3] + 2 <= rect[1] - 2,
                            "disjoint padded modules");
                    rects.Add(rect);
                    // The first vector scales by 256/512 = 0.5 and offsets by the atlas position
                    // minus the source position, flipping top-down y to bottom-up. Example: source
                    // (60,150,100,200) at rect (2,2,40,50) gives an x offset of -58/512 and a y
                    // offset of (512-2-50-56)/512 = 404/512. The second vector is the source box
                    // normalized to 0..1 with y flipped.
                    refs[index] = new GearAtlasRef004(texture,
                        new Vector4(256f / texture.width, 256f / texture.height, (float)(rect[0] - source[0]) / texture.width,
                            (float)(texture.height - rect[1] - rect[3] - (256 - source[3])) / texture.height),
                        new Vector4(source[0] / 256f, 1f - source[3] / 256f, source[2] / 256f, 1f - source[1] / 256f));
                }
                Dictionary<string, Dictionary<string, object>> frames = new Dictionary<string, Dictionary<string, object>>();
                List<object> sourceFrames = J.Arr(data, "frames"); Require(sourceFrames.Count == 32, "all original walk addresses");
                int lower = 0, generated = 0;
                foreach (object candidate in sourceFrames)
                {
                    Dictionary<string, object> row = J.Obj(candidate);
                    string view = J.S(row, "view", ""); int gait = J.I(row, "gait", 0);
                    int erase = J.I(row, "erase_module", 0), repair = J.I(row, "repair_module", 0);
                    // Requires a known view, gait 0..3, and repair == erase + 1 below 64, so erase
                    // is at most 62.
                    Require(Array.IndexOf(Dirs.Names, view) >= 0 && gait >= 0 && gait < 4 && erase >= 0 && erase < 64 &&
                        repair == erase + 1 && repair < 64, "literal gait/lower pair identity");
                    Require(J.S(J.Obj(modules[erase]), "role", "") == "erase" && J.S(J.Obj(modules[repair]), "role", "") == "repair",
                        "ordered role association");
                    // Frames are keyed as view_gait, for example "N_2"; a repeated key fails the
                    // load.
                    string key = view + "_" + gait; Require(!frames.ContainsKey(key), "duplicate gait"); frames.Add(key, row);
                    lower += J.I(row, "visible_source_pixels", 0); generated += J.I(row, "generated_admitted_pixels", 0);
                }
                // Per-frame pixel totals must add up to 27057 visible and 9507 generated, and must
                // match the manifest's own top-level totals.
                Require(lower == 27057 && generated == 9507 && J.I(data, "visible_source_pixels", 0) == lower &&
                    J.I(data, "generated_admitted_pixels", 0) == generated && J.B(data, "no_idle_leg_donor", false) &&
                    J.B(data, "standing_roles_unchanged", false), "literal visible gait and bounded donor budgets");
                // Every view in Dirs.Names needs all four gaits, so no key that Attach may ask for
                // is missing.
                foreach (string view in Dirs.Names)
                    for (int gait = 0; gait < 4; gait++)
                        Require(frames.ContainsKey(view + "_" + gait), "missing gait address");
                return new NightFireLegRepair017(owner, refs, frames);
            }
            catch { if (owner != null) owner.Dispose(); throw; }
        }

        /// <summary>
        /// The frame must have a source sprite and empty lower slots, and the key must exist and
        /// not have been attached yet.
        /// </summary>
        internal void Attach(string view, int index, GearFrame004 frame, Vector2 offset)
        {
            Require(!disposed && frame != null && frame.Source != null && frame.LowerErase016.Empty && frame.LowerRepair016.Empty,
                "single existing source-role owner");
            string key = view + "_" + index; Dictionary<string, object> row;
            Require(rows.TryGetValue(key, out row) && attached.Add(key), "exact single gait association");
            Dictionary<string, object> original = J.Obj(row, "source_original");
            List<object> sizeV = J.Arr(original, "texture_size"); int[] source = Four(J.Get(original, "region")), margins = Four(J.Get(original, "margin"));
            Sprite sprite = frame.Source;
            Require(sizeV.Count == 2 && sprite.texture != null && sprite.texture.width == Int(sizeV[0]) && sprite.texture.height == Int(sizeV[1]) &&
                Mathf.Abs(sprite.pixelsPerUnit - 1f) < .00001f, "unchanged original atlas/ppu");
            // Converts the top-down region to a bottom-up sprite rect: on a 1024-high texture,
            // y=100 with height 50 becomes y=874.
            Rect file = new Rect(source[0], sprite.texture.height - source[1] - source[3], source[2], source[3]);
            // The expected pivot puts the root (128,232) into region space through the margins,
            // then adds offset. Example: margins (20,30) and region height 200 give (108,-2) plus
            // offset.
            Vector2 pivot = new Vector2(128 - margins[0], source[3] - (232 - margins[1])) + offset;
            Require(sprite.rect == file && (sprite.pivot - pivot).sqrMagnitude <= .00000001f, "exact original corrected registration");
            int erase = J.I(row, "erase_module", 0), repair = J.I(row, "repair_module", 0);
            // Both modules must be unused, so each erase/repair pair belongs to exactly one frame.
            Require(used.Add(erase) && used.Add(repair), "one complete pair per literal source");
            frame.LowerErase016 = Correct(refs[erase], offset); frame.LowerRepair016 = Correct(refs[repair], offset);
        }

        /// <summary>
        /// A zero offset returns the same reference. Otherwise the UV offset moves by offset in
        /// texels of the page, and the bounds move the opposite way by offset/256 on both edges.
        /// </summary>
        static GearAtlasRef004 Correct(GearAtlasRef004 r, Vector2 offset)
        {
            if (offset == Vector2.zero) return r;
            Vector4 uv = r.UV;
            uv.z += offset.x / r.Texture.width;
            uv.w += offset.y / r.Texture.height;
            Vector4 bounds = r.Bounds;
            bounds.x -= offset.x / 256f; bounds.z -= offset.x / 256f;
            bounds.y -= offset.y / 256f; bounds.w -= offset.y / 256f;
            return new GearAtlasRef004(r.Texture, uv, bounds);
        }

        /// <summary>
        /// Publication needs all 32 frame keys attached and all 64 modules consumed.
        /// </summary>
        internal void ValidateComplete() { Require(!disposed && attached.Count == 32 && used.Count == 64, "complete setup before publication"); }
        internal Dictionary<string, object> Snapshot()
        {
            // After disposal the page is reported as "released" and the capacity as 0; the pixel
            // totals and flags are reported as fixed literals.
            Texture2D texture = disposed ? null : lease.Texture;
            return new Dictionary<string, object>
            {
                {"manifest_sha256", ManifestHash}, {"addresses", attached.Count}, {"nonempty_modules", used.Count},
                {"capacity", CapacityBytes}, {"page", texture == null ? "released" : TextureDataColour014.Describe(texture)},
                {"source_domain_top_down_exclusive", new object[] { 59, 145, 199, 206 }}, {"source_pixels", 27057},
                {"generated_admitted_pixels", 9507}, {"no_new_erase", false}, {"no_idle_leg_donor", true},
                {"complete_lower_pairs", true}, {"standing_roles_unchanged", true}, {"main_pages_exclude_this_tiny_lease", true}
            };
        }
        /// <summary>
        /// Idempotent; the lease is disposed once only.
        /// </summary>
        public void Dispose() { if (disposed) return; disposed = true; lease.Dispose(); }
    }
}
