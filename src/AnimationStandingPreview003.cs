/*
 * Loads an optional standing-attack animation package from a directory named on the command line.
 * The package is accepted only when its manifest and atlas digests match one of several fixed
 * SHA-256 pairs and every structural and per-pixel check passes; the matched pair picks which
 * manifest rules apply. The static constructor parses the flag once, and TryLoad runs once for the
 * "angela" sprite set, either publishing a Catalog of sprites, tips and carry clips or rolling
 * back everything it created. The query methods read that single catalog and answer false unless
 * Applied is set. NotifyRelease, BeginAction and ResolveReleaseMoving share a one-frame release
 * latch keyed on actor identity and Time.frameCount.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Security.Cryptography;
using System.Text;
using System.Text.RegularExpressions;
using UnityEngine;

namespace SeltaVik
{
    internal static class AnimationStandingPreview003
    {
        /// <summary>
        /// Status, file digests and the accepted package's facts, written by the static
        /// constructor, Read, TryLoad and ShutdownForReview; callers only ever receive a deep copy
        /// through Receipt.
        /// </summary>
        static readonly Dictionary<string, object> receipt = new Dictionary<string, object>();
        /// <summary>
        /// Lower-case hex SHA-256 digests matched against Hash output; TryLoad accepts only a
        /// manifest/atlas pair listed here, and the north-carry manifest is paired with
        /// CarryAtlasHash rather than an atlas digest of its own.
        /// </summary>
        const string ManifestHash = "a16fc46b47f83b290aeff313730c6c9951bef8a242689a3a17ae5931d1331bca";
        const string AtlasHash = "741e8fcb05637a52f0303ceec7ea73bb730e5d8e7af97c07b81ba3fefa2be598";
        const string PointingManifestHash = "1e163e8e8b50b9a5e757b7ae58211d715d007f6447a4c84a1627259af4d3216d";
        const string PointingAtlasHash = "925a3afb96fcc775f50f1a0cda64b0a67c043e4bf75c02ee807a8031738ec908";
        const string CarryManifestHash = "29f4228571fc5185e0eec04fcefb5cc0ecaf2cf6f7344bd18edd6fe64bf44eaa";
        const string CarryAtlasHash = "12cf5080c56a67a41b8dc3ac0d2fe1f142892d4a2647fe2e0a448a29fc7884e0";
        const string NorthCarryManifestHash = "86bf0472618c0e1b1a5542266db9b53894134983d75e9ec5763ab779d8252af1";
        const string AimedManifestHash = "943d592f8f5c3071b102aa6a6f7fefa8cf3856d73cb6fee700f4b8fc36139928";
        const string AimedAtlasHash = "fa9ec246633ee97fa7a322d5c04bd6ad56fdf7f4e8a4f215d999cf120440fbda";
        /// <summary>
        /// TryLoad rejects the baseline sprite set unless its scale is within 0.00001 of this
        /// value.
        /// </summary>
        const float Scale = 0.77158272f;
        /// <summary>
        /// View order used everywhere: the index is the atlas column, the manifest "directions"
        /// array must list the same order, and carry and clip dictionaries are keyed by these
        /// codes.
        /// </summary>
        static readonly string[] Views = new string[] { "S", "SW", "W", "NW", "N", "NE", "E", "SE" };
        /// <summary>
        /// Raw command-line path until TryLoad replaces it with Path.GetFullPath; Read combines
        /// every package file name with it.
        /// </summary>
        static string directory;
        /// <summary>
        /// Any non-null value set by the static constructor makes TryLoad fail on its first
        /// Require, so a malformed command line ends in rejection with the baseline kept.
        /// </summary>
        static string argumentError;
        /// <summary>
        /// Set before any check in TryLoad, so loading is attempted at most once per process even
        /// when that attempt fails.
        /// </summary>
        static bool attempted;
        /// <summary>
        /// The published catalog; readers copy it into a local before testing it, and it is only
        /// assigned after every check in TryLoad has passed.
        /// </summary>
        static Catalog active;
        /// <summary>
        /// Release latch: the actor, the Time.frameCount and the moving flag captured by
        /// NotifyRelease; a frame of -1 means nothing is latched.
        /// </summary>
        static Actor releaseActor;
        static int releaseFrame = -1;
        static bool releaseMoving;

        internal static bool Requested { get; private set; }
        internal static bool Applied { get; private set; }
        /// <summary>
        /// Returns a deep copy, so callers can change the result without touching the stored
        /// receipt.
        /// </summary>
        internal static Dictionary<string, object> Receipt
        {
            get { return (Dictionary<string, object>)Copy(receipt); }
        }

        /// <summary>
        /// Recurses only into Dictionary&lt;string, object&gt; and List&lt;object&gt;; any other
        /// value, such as a string, number or bool, is returned as the same reference.
        /// </summary>
        static object Copy(object value)
        {
            Dictionary<string, object> obj = value as Dictionary<string, object>;
            if (obj != null)
            {
                Dictionary<string, object> result = new Dictionary<string, object>();
                foreach (KeyValuePair<string, object> kvp in obj) result.Add(kvp.Key, Copy(kvp.Value));
                return result;
            }
            List<object> list = value as List<object>;
            if (list != null)
            {
                List<object> result = new List<object>();
                foreach (object item in list) result.Add(Copy(item));
                return result;
            }
            return value;
        }

        /// <summary>
        /// Runs once on first use of the class; when the flag is absent it leaves Requested false
        /// and writes nothing to the receipt.
        /// </summary>
        static AnimationStandingPreview003()
        {
            string[] arguments = Environment.GetCommandLineArgs();
            int flag = Array.IndexOf(arguments, "--animation-standing-preview");
            Requested = flag >= 0;
            if (!Requested) return;
            receipt["status"] = "requested_not_loaded";
            receipt["source"] = "ANIM003 frozen external all-eight standing-only package";
            // IndexOf and LastIndexOf differ only when the flag appears more than once.
            if (Array.LastIndexOf(arguments, "--animation-standing-preview") != flag)
            {
                argumentError = "duplicate preview flag";
                return;
            }
            // Any of these other preview flags on the same command line makes the request invalid.
            if (Array.IndexOf(arguments, "--animation-rig-preview") >= 0
                || Array.IndexOf(arguments, "--animation-prototype") >= 0
                || Array.IndexOf(arguments, "--animation-darius-preview") >= 0
                || Array.IndexOf(arguments, "--animation-companion-preview") >= 0
                || Array.IndexOf(arguments, "--animation-darius-locomotion-preview") >= 0
                || Array.IndexOf(arguments, "--animation-trooper-preview") >= 0
                || Array.IndexOf(arguments, "--animation-lightstorm-owner-preview") >= 0
                || Array.IndexOf(arguments, "--lightstorm-complete-staff-review029") >= 0)
            {
                argumentError = "conflicting animation prototype flags";
                return;
            }
            // The value must follow the flag directly; a missing value or another "--" option
            // counts as no directory.
            if (flag + 1 >= arguments.Length || arguments[flag + 1].StartsWith("--"))
            {
                argumentError = "requires an absolute package directory";
                return;
            }
            directory = arguments[flag + 1];
            try
            {
                string root = Path.GetPathRoot(directory);
                bool absolute = Path.IsPathRooted(directory);
                // With a backslash separator IsPathRooted also accepts drive-relative or
                // root-relative forms; requiring a root of at least three characters keeps
                // "C:\pkg" (root "C:\") and drops "C:pkg" (root "C:") and "\pkg" (root "\").
                if (Path.DirectorySeparatorChar == '\\') absolute = absolute && root != null && root.Length >= 3;
                if (!absolute) argumentError = "package directory must be absolute";
            }
            catch (Exception error) { argumentError = "invalid package path: " + error.Message; }
        }

        /// <summary>
        /// Every validation failure in this class becomes an InvalidDataException, which TryLoad
        /// catches and turns into a rejection receipt.
        /// </summary>
        static void Require(bool condition, string error)
        {
            if (!condition) throw new InvalidDataException(error);
        }

        /// <summary>
        /// Produces the same lower-case, dash-free hex form as the digest constants and the
        /// manifest's rgba_sha256 strings, so plain string equality compares them.
        /// </summary>
        static string Hash(byte[] bytes)
        {
            using (SHA256 algorithm = SHA256.Create())
                return BitConverter.ToString(algorithm.ComputeHash(bytes)).Replace("-", "").ToLowerInvariant();
        }

        /// <summary>
        /// StrictJson returns every JSON number as a double, so any other type, including a string
        /// holding digits, is rejected here.
        /// </summary>
        static double Number(object value)
        {
            Require(value is double, "expected JSON number");
            double result = (double)value;
            Require(!double.IsNaN(result) && !double.IsInfinity(result), "non-finite number");
            return result;
        }

        static int Integer(object value)
        {
            double number = Number(value);
            // Accepts only whole numbers within int range: 6.0 passes and returns 6, while 6.5 or
            // 3e10 throw.
            Require(number >= int.MinValue && number <= int.MaxValue && number == Math.Floor(number), "expected bounded integer");
            return (int)number;
        }

        static Dictionary<string, object> Object(object value)
        {
            Require(value is Dictionary<string, object>, "expected JSON object");
            return (Dictionary<string, object>)value;
        }

        static List<object> ArrayValue(object value)
        {
            Require(value is List<object>, "expected JSON array");
            return (List<object>)value;
        }

        static object Value(Dictionary<string, object> obj, string key)
        {
            object value;
            Require(obj.TryGetValue(key, out value), "missing " + key);
            return value;
        }

        static string Text(Dictionary<string, object> obj, string key)
        {
            object value = Value(obj, key);
            Require(value is string, "expected string " + key);
            return (string)value;
        }

        static void Bool(Dictionary<string, object> obj, string key, bool expected)
        {
            object value = Value(obj, key);
            Require(value is bool && (bool)value == expected, "invalid " + key);
        }

        /// <summary>
        /// Checks a two-element JSON array holding exactly the given integers, for example
        /// texture_size must be [2048, 3072].
        /// </summary>
        static void Pair(object value, int first, int second, string label)
        {
            List<object> values = ArrayValue(value);
            Require(values.Count == 2 && Integer(values[0]) == first && Integer(values[1]) == second, "invalid " + label);
        }

        /// <summary>
        /// Reads a normalized socket position with its origin at the cell's top-left, as the orb
        /// check in ValidateCell compares y against rows counted downward; both coordinates must
        /// lie in 0..1.
        /// </summary>
        static Vector2 Tip(object value)
        {
            List<object> values = ArrayValue(value);
            Require(values.Count == 2, "socket needs two coordinates");
            double x = Number(values[0]);
            double y = Number(values[1]);
            Require(x >= 0d && x <= 1d && y >= 0d && y <= 1d, "socket outside source cell");
            return new Vector2((float)x, (float)y);
        }

        /// <summary>
        /// A frame entry must be six integers: cell x and y in the 256-pixel grid, the 256 width
        /// and height, and the 128,232 source foot; for column 3, row 5 the expected array is [768,
        /// 1280, 256, 256, 128, 232].
        /// </summary>
        static Rect RectFor(object value, int column, int row)
        {
            List<object> values = ArrayValue(value);
            Require(values.Count == 6 && Integer(values[0]) == column * 256 && Integer(values[1]) == row * 256
                && Integer(values[2]) == 256 && Integer(values[3]) == 256 && Integer(values[4]) == 128 && Integer(values[5]) == 232, "frame bounds/index/pivot mismatch");
            return new Rect(column * 256, row * 256, 256, 256);
        }

        /// <summary>
        /// Accepts only a bare file name, so no separator or "." or ".." can point outside the
        /// package directory, and reads the whole file with a size cap; the digest of the bytes is
        /// written to the receipt under the file name.
        /// </summary>
        static byte[] Read(string name, int limit)
        {
            Require(Path.GetFileName(name) == name && name != "." && name != "..", "invalid package basename");
            using (FileStream stream = new FileStream(Path.Combine(directory, name), FileMode.Open, FileAccess.Read, FileShare.Read))
            {
                Require(stream.Length > 0 && stream.Length <= limit, "missing/oversized " + name);
                // The limit is an int and the length was just checked against it, so this
                // conversion cannot overflow.
                int length = checked((int)stream.Length);
                byte[] bytes = new byte[length];
                int offset = 0;
                // Stream.Read may return fewer bytes than requested, so the loop repeats until the
                // buffer is full; a zero return before that means the file ended early.
                while (offset < length)
                {
                    int count = stream.Read(bytes, offset, length - offset);
                    Require(count > 0, "truncated " + name);
                    offset += count;
                }
                // Compared again after reading so that a file whose length changed during the read
                // is rejected.
                Require(stream.Length == length, "file length changed " + name);
                receipt[name + "_sha256"] = Hash(bytes);
                return bytes;
            }
        }

        /// <summary>
        /// The aimed package checks its own schema, candidate, atlas digest and source fields and
        /// returns early; the others choose one schema by the carry flags, and carry packages must
        /// also list exactly SW and SE as changed views and the other six in fixed order as
        /// unchanged.
        /// </summary>
        static void ValidateIdentity(Dictionary<string, object> manifest, bool modernCarry, bool northCarry, bool aimedCarry)
        {
            if (aimedCarry)
            {
                Require(Text(manifest, "schema") == "fennoria.artreview.standing_aimed.v3"
                    && Text(manifest, "hero") == "Lightstorm"
                    && Text(manifest, "candidate") == "lightstorm_aimed_package012"
                    && Text(manifest, "atlas_sha256") == AimedAtlasHash
                    && Text(manifest, "source_study") == "lightstorm_aimed_pose011"
                    && Text(manifest, "source_inventory_sha256") == "0e26e232837621212ef4ba7cb0cd8b773fbd25f969f93cd285ff491b55cf47cf", "wrong aimed package identity/source");
                return;
            }
            Require(Text(manifest, "schema") == (modernCarry
                ? (northCarry ? "fennoria.artreview.standing_carry.v2" : "fennoria.artreview.standing_carry.v1")
                : "fennoria.artreview.standing_casts.v1")
                && Text(manifest, "hero") == "Lightstorm", "wrong schema/hero");
            if (modernCarry)
            {
                Require(Text(manifest, "candidate") == (northCarry ? "standing_all8_candidate07" : "standing_all8_candidate06")
                    && Text(manifest, "atlas_sha256") == CarryAtlasHash, "wrong carry package identity");
                List<object> changed = ArrayValue(Value(manifest, "changed_views_exact_source05"));
                Require(changed.Count == 2 && changed[0] as string == "SW" && changed[1] as string == "SE", "carry changed views differ");
                string[] original = new string[] { "S", "W", "NW", "N", "NE", "E" };
                List<object> unchanged = ArrayValue(Value(manifest, "unchanged_views_exact_source02"));
                Require(unchanged.Count == original.Length, "carry original view count differs");
                for (int i = 0; i < original.Length; i++) Require(unchanged[i] as string == original[i], "carry original view order differs");
            }
        }

        /// <summary>
        /// Returns the view-to-frame map used to build stationary carry clips: non-carry packages
        /// get an implicit N mapped to frame 0, a carry manifest without "carry_views" gets none,
        /// and otherwise the catalog must hold exactly the expected views (SW and SE, plus N for
        /// the north-carry pair, or all eight for aimed).
        /// </summary>
        static Dictionary<string, int> ValidateCarryViews(Dictionary<string, object> manifest, bool modernCarry, bool northCarry, bool aimedCarry)
        {
            if (!modernCarry) return new Dictionary<string, int> { { "N", 0 } };
            object value;
            if (!manifest.TryGetValue("carry_views", out value)) return new Dictionary<string, int>();
            Dictionary<string, object> views = Object(value);
            string[] expected = aimedCarry ? Views : (northCarry ? new string[] { "N", "SW", "SE" } : new string[] { "SW", "SE" });
            Require(views.Count == expected.Length && views.ContainsKey("SW") && views.ContainsKey("SE")
                && (!northCarry || views.ContainsKey("N")), "carry catalog differs from the exact reviewed view set");
            Dictionary<string, int> result = new Dictionary<string, int>();
            foreach (string view in expected)
            {
                Dictionary<string, object> record = Object(Value(views, view));
                // Each carry record must have exactly seven keys: these five plus the three
                // booleans checked below would be eight, so one of them must be a key here, and
                // source_index must be 0, which is the frame index stored in the result.
                Require(record.Count == 7 && Text(record, "attack_clip") == "attack_" + view && Integer(Value(record, "source_index")) == 0
                    && Integer(Value(record, "count")) == 1 && Text(record, "scope") == "stationary_idle_only", "invalid carry reference/scope");
                Bool(record, "loop", true);
                Bool(record, "uses_same_sprite_reference", true);
                Bool(record, "entry_exit_bridge_authored", false);
                result.Add(view, 0);
            }
            return result;
        }

        /// <summary>
        /// Copies one 256x256 atlas cell into a top-left-ordered RGBA buffer, compares its digest
        /// with the manifest, and checks that the median position of pixels passing a fixed colour
        /// test matches the recorded staff-tip socket.
        /// </summary>
        static void ValidateCell(Color32[] pixels, int column, int row, Dictionary<string, object> record, Vector2 socket)
        {
            int width = 2048;
            int height = 3072;
            byte[] contiguous = new byte[256 * 256 * 4];
            List<int> orbCenterX = new List<int>();
            List<int> orbCenterY = new List<int>();
            int next = 0;
            for (int y = 0; y < 256; y++)
                for (int x = 0; x < 256; x++)
                {
                    // GetPixels32 starts at the bottom-left, so cell rows are flipped: row 0, y 0
                    // reads texture row 3071, the top line of the atlas.
                    Color32 value = pixels[(height - 1 - (row * 256 + y)) * width + column * 256 + x];
                    contiguous[next++] = value.r; contiguous[next++] = value.g; contiguous[next++] = value.b; contiguous[next++] = value.a;
                    // A pixel joins the orb set only when all these channel thresholds hold; its
                    // cell-local coordinates are collected for the count and median checks.
                    if (value.a > 40 && value.g > 150 && value.b > 180 && value.r > 70 && value.b > value.r * 1.1f)
                    {
                        orbCenterX.Add(x);
                        orbCenterY.Add(y);
                    }
                }
            // The stored digest covers this exact byte layout, rows top to bottom and R, G, B, A
            // per pixel, so any change in decoding or ordering fails here.
            Require(Hash(contiguous) == Text(record, "rgba_sha256"), "stored cell RGBA hash differs");
            Require(orbCenterX.Count >= 4 && orbCenterX.Count == Integer(Value(record, "measured_orb_core_pixel_count")), "orb measurement pixels differ");
            // X and Y are sorted separately, so the medians are per axis and need not belong to
            // the same pixel.
            orbCenterX.Sort();
            orbCenterY.Sort();
            // For an odd count this takes the middle value; for an even count it averages the two
            // middle values, so [10, 11, 12, 13] gives 11.5.
            Func<List<int>, float> median = values => values.Count % 2 == 1
                ? values[values.Count / 2]
                : (values[values.Count / 2 - 1] + values[values.Count / 2]) * 0.5f;
            // The tolerance leaves room only for float error: a socket x of 0.5 requires the x
            // median to be 128, within 0.001.
            Require(Mathf.Abs(median(orbCenterX) - socket.x * 256f) <= 0.001f
                && Mathf.Abs(median(orbCenterY) - socket.y * 256f) <= 0.001f, "socket differs from actual visible orb");
        }

        /// <summary>
        /// Validates the baseline set, reads and digest-matches both files, parses and checks the
        /// manifest, decodes the atlas and checks all 96 cells, then builds sprites, carry clips
        /// and ground offsets and publishes the catalog; any failure jumps to the catch, which
        /// undoes every partial registration.
        /// </summary>
        internal static bool TryLoad(SpriteSet set, string kind)
        {
            // Only the first call for kind "angela" after the flag was requested gets past this
            // line.
            if (!Requested || kind != "angela" || attempted) return false;
            attempted = true;
            // Everything created or registered is tracked in these lists so the catch block, or
            // ShutdownForReview through the catalog, can remove it.
            List<UnityEngine.Object> resources = new List<UnityEngine.Object>();
            List<Sprite> groundKeys = new List<Sprite>();
            try
            {
                Require(argumentError == null, argumentError);
                Require(set != null && !set.rendered && Mathf.Abs(set.scale - Scale) < 0.00001f, "baseline expanded Lightstorm identity/scale mismatch");
                // Every view needs exact walk, attack and idle clips on the baseline set, walk
                // with at least two frames, and each frame must come from the expected source
                // sheet with its expected size and a pixels-per-unit of 1.
                foreach (string view in Views)
                    foreach (string baseClip in new string[] { "walk", "attack", "idle" })
                    {
                        Clip baseline;
                        Require(set.TryGetExact(baseClip, view, out baseline) && baseline.frames != null && baseline.frames.Length >= (baseClip == "walk" ? 2 : 1),
                            "baseline exact clip missing " + baseClip + "_" + view);
                        foreach (Sprite sprite in baseline.frames)
                        {
                            bool walk = baseClip == "walk";
                            Require(sprite != null && sprite.texture != null && Mathf.Abs(sprite.pixelsPerUnit - 1f) < 0.00001f
                                && sprite.texture.name == (walk ? "angela_walk" : "angela_attack")
                                && sprite.texture.width == (walk ? 1048 : 1592)
                                && sprite.texture.height == (walk ? 1240 : 1424), "baseline source sheet differs " + baseClip + "_" + view);
                        }
                    }
                receipt["baseline_route"] = "published expanded painted Lightstorm; rendered=false";
                directory = Path.GetFullPath(directory);
                receipt["package_directory"] = directory;
                byte[] manifestBytes = Read("frames.json", 2097152);
                byte[] atlasBytes = Read("atlas.png", 8388608);
                string manifestHash = Hash(manifestBytes);
                string atlasHash = Hash(atlasBytes);
                // The digest pair decides the package kind; both the aimed and north-carry pairs
                // also count as carry packages, so carryPackage is true for three of the five
                // accepted pairs.
                bool pointingPackage = manifestHash == PointingManifestHash && atlasHash == PointingAtlasHash;
                bool googleStudio2CarryPackage = manifestHash == NorthCarryManifestHash && atlasHash == CarryAtlasHash;
                bool aimedPackage = manifestHash == AimedManifestHash && atlasHash == AimedAtlasHash;
                bool carryPackage = aimedPackage || googleStudio2CarryPackage || (manifestHash == CarryManifestHash && atlasHash == CarryAtlasHash);
                Require(carryPackage || pointingPackage || (manifestHash == ManifestHash && atlasHash == AtlasHash), "package differs from independently reviewed frozen hash pairs");
                receipt["review_package"] = aimedPackage ? "lightstorm_aimed_package012"
                    : (googleStudio2CarryPackage ? "standing_all8_candidate07"
                        : (carryPackage ? "standing_all8_candidate06"
                            : (pointingPackage ? "standing_all8_candidate02" : "standing_all8_candidate01")));
                // The encoding is built with throwOnInvalidBytes set, so a manifest holding
                // invalid UTF-8 raises an exception instead of being decoded with replacement
                // characters.
                Dictionary<string, object> manifest = Object(new StrictJson(new UTF8Encoding(false, true).GetString(manifestBytes)).Read());
                ValidateIdentity(manifest, carryPackage, googleStudio2CarryPackage, aimedPackage);
                Dictionary<string, int> carryViewSources = ValidateCarryViews(manifest, carryPackage, googleStudio2CarryPackage, aimedPackage);
                Require(Text(manifest, "texture") == "atlas.png", "invalid atlas reference");
                Bool(manifest, "prototype_only", true);
                Bool(manifest, "authoritative_events_edited", false);
                Bool(manifest, "moving_lower_body_authored_for_all_views", false);
                Pair(Value(manifest, "texture_size"), 2048, 3072, "texture size");
                Pair(Value(manifest, "foot"), 128, 232, "source foot");
                Pair(Value(manifest, "unity_pivot_pixels_bottom_left"), 128, 24, "Unity pivot");
                Require(Number(Value(manifest, "pixels_per_unit")) == 1d && Math.Abs(Number(Value(manifest, "baseline_scale_retained")) - 0.77158272266387939d) < 0.00001d
                    && Number(Value(manifest, "preview_fps_requested")) == 36d, "PPU/scale/metadata cadence mismatch");
                List<object> directions = ArrayValue(Value(manifest, "directions"));
                Require(directions.Count == 8, "eight directions required");
                Dictionary<string, object> clipsMetadata = Object(Value(manifest, "clips"));
                Require(clipsMetadata.Count == 8, "exactly eight standing clips required");
                // Per view, the attack clip must describe 12 frames at 36 fps with contact 6, and
                // each frame entry, tip and pose record must agree with the cell at column
                // direction and row index.
                for (int direction = 0; direction < 8; direction++)
                {
                    Require(directions[direction] as string == Views[direction], "direction order differs");
                    Dictionary<string, object> metadata = Object(Value(clipsMetadata, "attack_" + Views[direction]));
                    Require(Integer(Value(metadata, "count")) == 12 && Number(Value(metadata, "fps")) == 36d
                        && Integer(Value(metadata, "contact")) == 6 && Text(metadata, "scope") == "standing_cast_only"
                        && Value(metadata, "moving_composite") == null, "standing clip metadata differs");
                    Bool(metadata, "loop", false);
                    List<object> frames = ArrayValue(Value(metadata, "frames"));
                    List<object> tips = ArrayValue(Value(metadata, "staff_tips"));
                    List<object> records = ArrayValue(Value(metadata, "pose_records"));
                    Require(frames.Count == 12 && tips.Count == 12 && records.Count == 12, "clip/records/socket count differs");
                    HashSet<string> hashes = new HashSet<string>();
                    for (int index = 0; index < 12; index++)
                    {
                        RectFor(frames[index], direction, index); Tip(tips[index]);
                        Dictionary<string, object> pose = Object(records[index]);
                        Require(Integer(Value(pose, "index")) == index, "record index mismatch");
                        RectFor(Value(pose, "frame"), direction, index);
                        Require(Vector2.Distance(Tip(Value(pose, "staff_tip")), Tip(tips[index])) < 0.000001f, "record/clip socket differs");
                        hashes.Add(Text(pose, "rgba_sha256"));
                    }
                    // Twelve poses with eleven distinct digests means exactly one repeated image,
                    // and the first and last poses must be that repeated pair.
                    Require(hashes.Count == 11 && Integer(Value(metadata, "stored_rgba_distinct_pose_count")) == 11
                        && Text(Object(records[0]), "rgba_sha256") == Text(Object(records[11]), "rgba_sha256"),
                        "carry/recovery or distinct state count differs");
                }
                // Checks the PNG signature and the IHDR chunk type before decoding; IHDR then
                // stores width and height as big-endian 32-bit integers at offsets 16 and 20.
                Require(atlasBytes.Length >= 24 && atlasBytes[0] == 137 && atlasBytes[1] == 80 && atlasBytes[2] == 78 && atlasBytes[3] == 71
                    && atlasBytes[4] == 13 && atlasBytes[5] == 10 && atlasBytes[6] == 26 && atlasBytes[7] == 10
                    && atlasBytes[12] == 73 && atlasBytes[13] == 72 && atlasBytes[14] == 68 && atlasBytes[15] == 82, "invalid PNG signature/header");
                int width = (atlasBytes[16] << 24) | (atlasBytes[17] << 16) | (atlasBytes[18] << 8) | atlasBytes[19];
                int height = (atlasBytes[20] << 24) | (atlasBytes[21] << 16) | (atlasBytes[22] << 8) | atlasBytes[23];
                Require(width == 2048 && height == 3072, "PNG header dimensions differ");
                // The 2x2 size is replaced by LoadImage; the texture joins the resources before
                // loading so it is destroyed if decoding fails.
                Texture2D atlas = new Texture2D(2, 2, TextureFormat.RGBA32, false);
                resources.Add(atlas);
                // Passing false keeps the pixels readable, which the GetPixels32 call and the cell
                // checks below depend on.
                Require(atlas.LoadImage(atlasBytes, false) && atlas.width == width && atlas.height == height, "PNG decode/dimensions differ");
                atlas.name = "ANIM003_standing_all8"; atlas.filterMode = FilterMode.Bilinear; atlas.wrapMode = TextureWrapMode.Clamp;
                Color32[] decoded = atlas.GetPixels32();
                Require(decoded.Length == 2048 * 3072, "decoded pixel count differs");
                // Checks all 96 cells, eight views by twelve poses, against their digests and
                // sockets before any sprite is created.
                for (int direction = 0; direction < 8; direction++)
                {
                    Dictionary<string, object> metadata = Object(clipsMetadata["attack_" + Views[direction]]);
                    List<object> records = ArrayValue(Value(metadata, "pose_records")); List<object> tips = ArrayValue(Value(metadata, "staff_tips"));
                    for (int index = 0; index < 12; index++)
                        ValidateCell(decoded, direction, index, Object(records[index]), Tip(tips[index]));
                }

                Dictionary<string, Clip> result = new Dictionary<string, Clip>();
                Dictionary<Sprite, Vector2> tipsBySprite = new Dictionary<Sprite, Vector2>();
                List<object> recordsMetadata = new List<object>();
                for (int direction = 0; direction < 8; direction++)
                {
                    Dictionary<string, object> metadata = Object(clipsMetadata["attack_" + Views[direction]]);
                    List<object> tips = ArrayValue(Value(metadata, "staff_tips"));
                    // Timing fields are fixed here rather than read from the manifest, whose
                    // values were already required to be 36 fps, contact 6 and no loop.
                    Clip clip = new Clip { frames = new Sprite[12], fps = 36f, contact = 6, loop = false };
                    for (int index = 0; index < 12; index++)
                    {
                        // The rect uses top-left rows, and the 128,232 source foot must come out
                        // as a bottom-left pivot of 128,24, since 256 - 232 = 24; the check below
                        // rejects any other anchor or a pixels-per-unit other than 1.
                        Sprite sprite = SpriteLibrary.Frame(atlas, new Rect(direction * 256, index * 256, 256, 256), Rect.zero, new Vector2(128, 232));
                        // Added before the Require so that a rejected sprite is still destroyed by
                        // the catch.
                        if (sprite != null) resources.Add(sprite);
                        Require(sprite != null && Mathf.Abs(sprite.pixelsPerUnit - 1f) < 0.00001f && Vector2.Distance(sprite.pivot, new Vector2(128, 24)) < 0.00001f, "created sprite anchor/PPU differs");
                        sprite.name = "ANIM003 attack_" + Views[direction] + " pose_" + index;
                        clip.frames[index] = sprite;
                        Vector2 tip = Tip(tips[index]);
                        // Tips are stored with a bottom-left origin: a manifest y of 0.25 is kept
                        // as 0.75.
                        tipsBySprite[sprite] = new Vector2(tip.x, 1f - tip.y);
                        Dictionary<string, object> pose = Object(ArrayValue(Value(metadata, "pose_records"))[index]);
                        recordsMetadata.Add(new Dictionary<string, object> {
                            { "direction", Views[direction] }, { "index", index }, { "sprite_name", sprite.name },
                            { "rect_top_left", new List<object> { direction * 256, index * 256, 256, 256 } },
                            { "pivot_bottom_left", new List<object> { sprite.pivot.x, sprite.pivot.y } },
                            { "pixels_per_unit", sprite.pixelsPerUnit }, { "rgba_sha256", Text(pose, "rgba_sha256") },
                            { "tip_top_left", new List<object> { tip.x, tip.y } },
                            { "tip_bottom_left", new List<object> { tip.x, 1 - tip.y } },
                            { "orb_core_pixels", Integer(Value(pose, "measured_orb_core_pixel_count")) }
                        });
                    }
                    result[Views[direction]] = clip;
                }
                // Each carry view becomes a single-frame looping clip reusing that view's attack
                // sprite at the mapped index, with contact -1.
                Dictionary<string, Clip> stationaryCarry = new Dictionary<string, Clip>();
                foreach (KeyValuePair<string, int> carry in carryViewSources)
                    stationaryCarry.Add(carry.Key, new Clip {
                        frames = new Sprite[] { result[carry.Key].frames[carry.Value] },
                        fps = 6f,
                        contact = -1,
                        loop = true
                    });
                // Uploads the texture and, through the makeNoLongerReadable argument, drops the
                // CPU copy; this comes after every pixel read and sprite creation above.
                atlas.Apply(false, true);
                // Each candidate sprite gets a zero ground offset; an existing key aborts the
                // load, and each added key is recorded at once so a later failure removes exactly
                // the keys that were added.
                foreach (Sprite key in tipsBySprite.Keys)
                {
                    Require(!set.groundOffsets.ContainsKey(key), "candidate ground key collision");
                    groundKeys.Add(key);
                    set.groundOffsets.Add(key, 0f);
                }
                Catalog catalog = new Catalog(set, result, stationaryCarry, tipsBySprite, recordsMetadata, resources, groundKeys);
                receipt["status"] = "applied_standing_only";
                receipt["directions"] = new List<object> { "S", "SW", "W", "NW", "N", "NE", "E", "SE" };
                receipt["attack_fps_metadata"] = 36; receipt["contact_pose"] = 6;
                receipt["timing_owner"] = "Actor attackAnim/attackLength/releaseFraction; metadata fps never drives attack events";
                receipt["baseline_clip_registration_mutated"] = false;
                receipt["candidate_ground_keys_registered"] = groundKeys.Count;
                receipt["ground_offset_basis"] = "authored source foot [128,232], offset0; not runtime sole pixel measurement";
                receipt["contact_latch"] = "actual Hero.ReleaseAction frame, pure repeated sample at contact6, reset on next BeginAttack";
                receipt["lifetime"] = "one process catalog; explicit ShutdownForReview after all actor references detached";
                receipt["validated_cells"] = 96; receipt["scale_retained"] = set.scale;
                receipt["scope"] = (aimedPackage
                    ? "own-view aimed standing attack all8 + explicitly cataloged stationary ready carry; baseline moving/actions/clocks retained"
                    : (carryPackage
                    ? (googleStudio2CarryPackage
                        ? "standing attack all8 + explicit stationary N/SW/SE carry; baseline moving/actions/clocks retained"
                        : "standing attack all8 + stationary SW/SE carry only; no implicit N carry; baseline moving/actions/clocks retained")
                    : "standing attack all8 + standing N carry only; baseline walks/moving attacks and authoritative clocks retained"));
                if (aimedPackage)
                    receipt["carry_views"] = new List<object>(carryViewSources.Keys);
                else if (carryPackage)
                    receipt["carry_views"] = googleStudio2CarryPackage
                        ? new List<object> { "N", "SW", "SE" }
                        : new List<object> { "SW", "SE" };
                receipt["transition_limit"] = carryPackage
                    ? "Upright baseline entry and movement/turn exits remain unbridged; actual flare/normal-rate review required"
                    : "N baseline walking art may still show the original orange object; native transition acceptance required";
                // Publishing happens last, so no query method sees a catalog before every check
                // and registration has finished.
                active = catalog; Applied = true;
                Debug.Log("ANIMATION_STANDING003_APPLIED cells=96 native opt-in standing-only; default/moving/event paths retained");
                return true;
            }
            catch (Exception error)
            {
                // Clears all published state and the latch, removes the ground keys added so far
                // and destroys created textures and sprites, leaving the baseline set as it was
                // before the call.
                Applied = false; active = null; releaseActor = null; releaseFrame = -1;
                if (set != null) foreach (Sprite key in groundKeys) set.groundOffsets.Remove(key);
                foreach (UnityEngine.Object resource in resources) if (resource != null) UnityEngine.Object.Destroy(resource);
                receipt["status"] = "rejected_baseline_retained";
                receipt["reason"] = error.GetType().Name + ": " + error.Message;
                Debug.LogWarning("ANIMATION_STANDING003_REJECT: " + error.Message + "; baseline retained");
                return false;
            }
        }

        /// <summary>
        /// Answers only for the sprite set that owns the catalog and only when not moving: "attack"
        /// maps to the view's standing clip and "idle" to a carry clip when that view has one; any
        /// other state returns false.
        /// </summary>
        internal static bool TryClip(SpriteSet set, string state, string dir, bool moving, out Clip clip)
        {
            clip = null;
            Catalog catalog = active;
            if (!Applied || catalog == null || !object.ReferenceEquals(set, catalog.owner) || moving || dir == null) return false;
            if (state == "attack") return catalog.clips.TryGetValue(dir, out clip);
            if (state == "idle") return catalog.carryViews.TryGetValue(dir, out clip);
            return false;
        }

        /// <summary>
        /// Returns the bottom-left normalized tip stored for one of this catalog's sprites.
        /// </summary>
        internal static bool TryTip(Sprite sprite, out Vector2 tip)
        {
            Catalog catalog = active;
            tip = Vector2.zero;
            return Applied && catalog != null && sprite != null && catalog.tips.TryGetValue(sprite, out tip);
        }

        internal static bool IsFrame(Sprite sprite)
        {
            Vector2 ignored;
            return TryTip(sprite, out ignored);
        }

        /// <summary>
        /// Finds a sprite's view and pose index by scanning every clip's frames; only sprites in
        /// the tip map, which are exactly the 96 attack frames, can match.
        /// </summary>
        internal static bool TryFrame(Sprite sprite, out string direction, out int index)
        {
            direction = null; index = -1;
            Catalog catalog = active;
            if (!Applied || catalog == null || sprite == null || !catalog.tips.ContainsKey(sprite)) return false;
            foreach (KeyValuePair<string, Clip> entry in catalog.clips)
                for (int i = 0; i < entry.Value.frames.Length; i++)
                    if (object.ReferenceEquals(entry.Value.frames[i], sprite)) { direction = entry.Key; index = i; return true; }
            return false;
        }

        /// <summary>
        /// Starting a new action on the latched actor clears the latch, so an old release never
        /// carries over into the next attack.
        /// </summary>
        internal static void BeginAction(Actor actor)
        {
            if (Applied && actor != null && object.ReferenceEquals(actor, releaseActor)) { releaseActor = null; releaseFrame = -1; }
        }

        /// <summary>
        /// Latches only the player actor of kind "angela", storing the current frame number and its
        /// movement state at the moment of release.
        /// </summary>
        internal static void NotifyRelease(Actor actor)
        {
            if (!Applied || actor == null || actor.kind != "angela" || !actor.isPlayer) return;
            releaseActor = actor;
            releaseFrame = Time.frameCount;
            releaseMoving = actor.PresentationMoving;
        }

        /// <summary>
        /// During the release frame, while the attack animation value is above zero and the actor
        /// is alive, returns the movement state captured at release; at any other time it returns
        /// the caller's current value.
        /// </summary>
        internal static bool ResolveReleaseMoving(Actor actor, bool current)
        {
            if (!Applied || actor == null || !object.ReferenceEquals(actor, releaseActor) || releaseFrame != Time.frameCount || actor.dead || !(actor.attackAnim > 0f))
                return current;
            return releaseMoving;
        }

        /// <summary>
        /// Succeeds only on the latched release frame for the latched player actor, and only when
        /// the caller's clip is the same object that TryClip selects for these arguments.
        /// </summary>
        internal static bool TryContactPosition(SpriteSet set, Actor actor, string state, string direction, bool moving, Clip selectedClip, out float position)
        {
            position = 0f;
            Clip selected;
            if (actor == null || !actor.isPlayer || actor.kind != "angela" || !object.ReferenceEquals(actor, releaseActor)
                || releaseFrame != Time.frameCount || state != "attack" || !TryClip(set, state, direction, moving, out selected)
                || !object.ReferenceEquals(selectedClip, selected)) return false;
            position = selected.Contact;
            return true;
        }

        internal static bool ReleasedThisFrame(Actor actor)
        { return Applied && actor != null && object.ReferenceEquals(actor, releaseActor) && releaseFrame == Time.frameCount; }

        /// <summary>
        /// Clears the published state first so queries fail at once, then removes the registered
        /// ground keys and destroys every texture and sprite the catalog owns.
        /// </summary>
        internal static void ShutdownForReview()
        {
            Catalog catalog = active; active = null; Applied = false; releaseActor = null; releaseFrame = -1;
            if (catalog == null) return;
            foreach (Sprite key in catalog.groundKeys) catalog.owner.groundOffsets.Remove(key);
            foreach (UnityEngine.Object resource in catalog.resources) if (resource != null) UnityEngine.Object.Destroy(resource);
            receipt["status"] = "review_shutdown";
        }

        /// <summary>
        /// Returns a deep copy of the per-sprite records, or an empty list when no catalog is
        /// applied.
        /// </summary>
        internal static List<object> FrameRecords
        {
            get
            {
                if (active == null || !Applied) return new List<object>();
                return (List<object>)Copy(active.records);
            }
        }

        /// <summary>
        /// Holds everything one successful load produced, including the lists needed to undo its
        /// ground-offset registration and destroy its resources.
        /// </summary>
        sealed class Catalog
        {
            internal readonly SpriteSet owner;
            internal readonly Dictionary<string, Clip> clips;
            internal readonly Dictionary<string, Clip> carryViews;
            internal readonly Dictionary<Sprite, Vector2> tips;
            internal readonly List<object> records;
            internal readonly List<UnityEngine.Object> resources;
            internal readonly List<Sprite> groundKeys;
            internal Catalog(SpriteSet owner, Dictionary<string, Clip> clips, Dictionary<string, Clip> carryViews,
                Dictionary<Sprite, Vector2> tips, List<object> records,
                List<UnityEngine.Object> resources, List<Sprite> groundKeys)
            { this.owner = owner; this.clips = clips; this.carryViews = carryViews; this.tips = tips; this.records = records; this.resources = resources; this.groundKeys = groundKeys; }
        }

        /// <summary>
        /// Recursive-descent JSON reader producing Dictionary&lt;string, object&gt;,
        /// List&lt;object&gt;, double, bool, string and null, with limits on depth, total nodes,
        /// string length and container size, and rejection of duplicate keys.
        /// </summary>
        sealed class StrictJson
        {
            readonly string text; int position; int nodes;
            internal StrictJson(string value) { text = value; }
            /// <summary>
            /// Only the four JSON whitespace characters are skipped.
            /// </summary>
            void White() { while (position < text.Length && " \t\r\n".IndexOf(text[position]) >= 0) position++; }
            /// <summary>
            /// Skips whitespace first, then consumes the character only when it matches.
            /// </summary>
            bool Take(char c) { White(); if (position >= text.Length || text[position] != c) return false; position++; return true; }
            string Quoted()
            {
                Require(Take('"'), "expected quoted JSON string");
                StringBuilder value = new StringBuilder();
                while (position < text.Length)
                {
                    Require(value.Length <= 65536, "JSON string too long");
                    char c = text[position++];
                    if (c == '"') return value.ToString();
                    Require(c >= 0x20, "control character in JSON string");
                    if (c != '\\') { value.Append(c); continue; }
                    Require(position < text.Length, "truncated JSON escape");
                    c = text[position++];
                    if (c == 'u')
                    {
                        ushort ignored;
                        Require(position + 4 <= text.Length && ushort.TryParse(text.Substring(position, 4), NumberStyles.HexNumber, CultureInfo.InvariantCulture, out ignored), "invalid unicode escape");
                        value.Append((char)Convert.ToInt32(text.Substring(position, 4), 16));
                        position += 4;
                    }
                    else
                    {
                        // The escape letter and its replacement share an index: 'n' is at index 5
                        // in both strings, giving a newline.
                        int index = "\"\\/bfnrt".IndexOf(c);
                        Require(index >= 0, "invalid JSON escape");
                        value.Append("\"\\/\b\f\n\r\t"[index]);
                    }
                }
                throw new InvalidDataException("unterminated JSON string");
            }
            object Item(int depth)
            {
                // Depth counts nesting and nodes counts every value in the whole document, so many
                // shallow values also exhaust the budget.
                Require(depth <= 32 && ++nodes <= 20000, "JSON depth/node budget exceeded");
                White(); Require(position < text.Length, "truncated JSON");
                if (text[position] == '"') return Quoted();
                if (Take('{'))
                {
                    Dictionary<string, object> result = new Dictionary<string, object>();
                    if (Take('}')) return result;
                    do
                    {
                        string key = Quoted();
                        // A repeated key is rejected instead of overwriting the earlier value.
                        Require(!result.ContainsKey(key) && Take(':'), "duplicate key or missing colon");
                        Require(result.Count < 4096, "JSON object too large");
                        result[key] = Item(depth + 1);
                        if (Take('}')) return result;
                    } while (Take(','));
                    throw new InvalidDataException("invalid JSON object");
                }
                if (Take('['))
                {
                    List<object> result = new List<object>();
                    if (Take(']')) return result;
                    do { Require(result.Count < 4096, "JSON array too large"); result.Add(Item(depth + 1)); if (Take(']')) return result; } while (Take(','));
                    throw new InvalidDataException("invalid JSON array");
                }
                foreach (string literal in new string[] { "true", "false", "null" })
                    if (position + literal.Length <= text.Length && text.Substring(position, literal.Length) == literal)
                    { position += literal.Length; return literal == "null" ? null : (object)(literal == "true"); }
                // Collects number-like characters first, then requires full JSON number syntax, so
                // "01", "1." and "+1" are rejected even though double.TryParse would accept some
                // of them.
                int start = position;
                while (position < text.Length && "+-0123456789.eE".IndexOf(text[position]) >= 0) position++;
                string token = text.Substring(start, position - start);
                double parsed;
                Require(token.Length <= 64 && Regex.IsMatch(token, @"^-?(0|[1-9][0-9]*)(\.[0-9]+)?([eE][+-]?[0-9]+)?$")
                    && double.TryParse(token, NumberStyles.Float, CultureInfo.InvariantCulture, out parsed) && !double.IsInfinity(parsed), "invalid JSON number");
                return double.Parse(token, CultureInfo.InvariantCulture);
            }
            /// <summary>
            /// The whole text must be one value with only whitespace after it.
            /// </summary>
            internal object Read() { object value = Item(0); White(); Require(position == text.Length, "trailing JSON data"); return value; }
        }
    }
}
