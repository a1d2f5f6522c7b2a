/*
 * Loads an optional, hash-checked set of four frames for one companion's west-facing bite when the
 * process starts with a preview flag, and keeps per-companion diagnostics about bite timing. The
 * static constructor checks the command line once. TryLoad then checks the caller's existing
 * sprite clips against fixed geometry, reads and verifies a two-file package, and publishes a
 * shared Catalog only after every check passes. TrySample maps remaining bite time to one of four
 * poses. The Notify methods record begin, damage, wind-up and render events into a per-owner
 * State, and Diagnostic reports that state.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Security.Cryptography;
using System.Text;
using UnityEngine;

namespace SeltaVik
{
    internal static class AnimationCompanionPreview005
    {
        /// <summary>
        /// Expected lowercase SHA-256 hex digests, in the format Hash produces, of the manifest
        /// bytes and the atlas bytes. Any other content is rejected.
        /// </summary>
        private const string ManifestHash = "39d46e81df31fde0b42a554365e7eca1d93a47ab5dcf4023296dc1ab181c460c";
        private const string AtlasHash = "c7df45c3aae155651e13e65ff98dc41bda98b0114d99a45e84531572871362aa";
        /// <summary>
        /// The caller's scale and the manifest's runtime_scale must both match this within
        /// 0.000001.
        /// </summary>
        private const float Scale = 0.29539326f;
        /// <summary>
        /// Start times in seconds of the four bite poses, where index i is pose i. Each manifest
        /// frame's time_seconds must equal its entry here.
        /// </summary>
        private static readonly float[] Times = { 0f, .18f, .22f, .475f };
        /// <summary>
        /// status is the outcome text that Diagnostic reports. argumentError holds the first
        /// command-line problem, and while it is set every TryLoad fails with that message.
        /// </summary>
        private static string directory, argumentError, status = "not_requested";
        /// <summary>
        /// Set only once a load gets past the argument and baseline checks, so a package that
        /// failed to load is not read again in this process.
        /// </summary>
        private static bool attempted;
        /// <summary>
        /// Assigned only after a fully successful load. Applied and TrySample treat null as no
        /// package.
        /// </summary>
        private static Catalog catalog;
        private static readonly Dictionary<Companion, State> states = new Dictionary<Companion, State>();
        internal static bool Requested { get; private set; }
        internal static bool TraceRequested { get; private set; }
        internal static bool Applied { get { return catalog != null; } }

        /// <summary>
        /// Runs once, before first use. Tracing does not depend on the preview flag. A request is
        /// recorded even when its arguments are invalid, so the rejection can still be reported.
        /// </summary>
        static AnimationCompanionPreview005()
        {
            var args = Environment.GetCommandLineArgs();
            TraceRequested = Array.IndexOf(args, "--animation-diagnostic") >= 0;
            int i = Array.IndexOf(args, "--animation-companion-preview"); Requested = i >= 0;
            if (!Requested) return;
            status = "requested_not_loaded";
            if (Array.LastIndexOf(args, "--animation-companion-preview") != i) { argumentError = "duplicate companion preview flag"; return; }
            if (Array.IndexOf(args, "--animation-prototype") >= 0 || Array.IndexOf(args, "--animation-rig-preview") >= 0 ||
                Array.IndexOf(args, "--animation-standing-preview") >= 0 || Array.IndexOf(args, "--animation-darius-preview") >= 0 ||
                Array.IndexOf(args, "--animation-darius-locomotion-preview") >= 0 || Array.IndexOf(args, "--animation-trooper-preview") >= 0 ||
                Array.IndexOf(args, "--animation-lightstorm-owner-preview") >= 0 || Array.IndexOf(args, "--lightstorm-complete-staff-review029") >= 0)
            { argumentError = "conflicting animation preview flags"; return; }
            // The package directory is the argument right after the flag. A following flag counts
            // as a missing directory.
            if (i + 1 >= args.Length || args[i + 1].StartsWith("--")) { argumentError = "absolute package directory required"; return; }
            directory = args[i + 1];
            try {
                var root = Path.GetPathRoot(directory);
                // With Windows-style separators the root must be at least three characters long.
                // This rejects drive-relative paths such as "C:foo" (root "C:") and drive-less
                // rooted paths such as "\foo" (root "\").
                if (!Path.IsPathRooted(directory) || (Path.DirectorySeparatorChar == '\\' && (root == null || root.Length < 3)))
                    argumentError = "package path must be absolute";
            } catch (Exception e) { argumentError = "invalid package path: " + e.Message; }
        }

        /// <summary>
        /// Every validation failure goes through here as an InvalidDataException. TryLoad catches
        /// it and turns the message into the rejection status.
        /// </summary>
        private static void Require(bool condition, string error) { if (!condition) throw new InvalidDataException(error); }
        private static string Hash(byte[] value) { using (var sha = SHA256.Create()) return BitConverter.ToString(sha.ComputeHash(value)).Replace("-", "").ToLowerInvariant(); }
        /// <summary>
        /// Typed accessors over the parsed JSON tree. Each one demands the exact runtime type, so a
        /// wrong shape fails with a named message rather than a cast exception.
        /// </summary>
        private static Dictionary<string, object> Obj(object value) { Require(value is Dictionary<string, object>, "expected object"); return (Dictionary<string, object>)value; }
        private static List<object> List(object value) { Require(value is List<object>, "expected list"); return (List<object>)value; }
        private static object Value(Dictionary<string, object> map, string key) { object v; Require(map.TryGetValue(key, out v), "missing " + key); return v; }
        private static string Text(Dictionary<string, object> map, string key) { object v = Value(map, key); Require(v is string, "expected string " + key); return (string)v; }
        /// <summary>
        /// Only boxed doubles count as numbers. NaN and infinities are refused before the value is
        /// narrowed to float.
        /// </summary>
        private static float Number(object value) { Require(value is double, "expected JSON number"); double d = (double)value; Require(!double.IsInfinity(d) && !double.IsNaN(d), "non-finite number"); return (float)d; }
        private static Vector2 Point(object value) {
            var p = List(value); Require(p.Count == 2, "point needs two coordinates"); var v = new Vector2(Number(p[0]), Number(p[1]));
            // Both coordinates must be pixels within one 256-pixel cell, with 0 and 256 included.
            Require(v.x >= 0 && v.x <= 256 && v.y >= 0 && v.y <= 256, "point outside source cell"); return v;
        }
        /// <summary>
        /// Uses exact float equality, so a manifest value of 232 passes while 232.5 fails.
        /// </summary>
        private static void Pair(object value, float x, float y) { var p = List(value); Require(p.Count == 2 && Number(p[0]) == x && Number(p[1]) == y, "pair differs"); }
        private static byte[] Read(string name, int limit) {
            // Any name with a directory part is refused, so the read stays in the package
            // directory.
            Require(Path.GetFileName(name) == name, "basename required");
            using (var stream = new FileStream(Path.Combine(directory, name), FileMode.Open, FileAccess.Read, FileShare.Read)) {
                Require(stream.Length > 0 && stream.Length <= limit, "missing or oversized " + name);
                // The checked cast cannot overflow because limit is an int. The loop allows short
                // reads but treats a zero-byte read before the end as truncation.
                int total = checked((int)stream.Length), read = 0; byte[] bytes = new byte[total];
                while (read < total) { int n = stream.Read(bytes, read, total - read); Require(n > 0, "truncated file"); read += n; }
                // Length is checked again after the loop to catch a file that grew or shrank
                // during the read.
                Require(stream.Length == total, "file changed while reading"); return bytes;
            }
        }
        private static State StateFor(Companion owner) { State state; if (!states.TryGetValue(owner, out state)) states[owner] = state = new State(); return state; }
        private static void Event(State state, string type, Dictionary<string, object> fields = null) {
            // Keeps at most 128 events per owner by dropping the oldest. The caller's fields
            // dictionary itself becomes the row and gains the common keys.
            if (state.events.Count == 128) state.events.RemoveAt(0);
            var row = fields ?? new Dictionary<string, object>(); row["event"] = type; row["engine_frame"] = Time.frameCount;
            row["simulation_time"] = Time.time; row["episode"] = state.episode; state.events.Add(row);
        }
        private static object Vector(Vector2 p) { return new object[] { p.x, p.y }; }

        /// <summary>
        /// Requires the caller's current companion clips to match the expected layout before any
        /// frame is replaced. There must be 32 clips (4 actions times 8 directions), and every
        /// frame must be a 256-pixel cell of the 2048x1024 sheet with pivot (128,24) and one pixel
        /// per unit.
        /// </summary>
        private static void Baseline(Dictionary<string, Sprite[]> clips, Texture2D texture, float scale, Vector2 foot) {
            Require(texture != null && texture == Resources.Load<Texture2D>("companions/cast/bitsy") && texture.width == 2048 && texture.height == 1024,
                "approved cast companion Resource identity/dimensions differ");
            Require(Mathf.Abs(scale - Scale) < .000001f && foot == new Vector2(128, 232), "companion scale/root differ");
            Require(clips != null && clips.Count == 32, "baseline clip catalog differs");
            Sprite[] w; Require(clips.TryGetValue("idle_W", out w) && w != null && w.Length == 1, "baseline W idle differs");
            Require(w[0].texture == texture && w[0].rect == new Rect(512, 768, 256, 256) && w[0].pivot == new Vector2(128, 24) && w[0].pixelsPerUnit == 1f, "approved W idle identity differs");
            string[] dirs = { "S", "SW", "W", "NW", "N", "NE", "E", "SE" };
            string[] actions = { "idle", "walk", "run", "bite" };
            // For each action, the sheet row used by each frame: idle has one frame, walk and run
            // have four, and bite has six.
            int[][] rows = { new[] { 0 }, new[] { 1, 0, 1, 2 }, new[] { 1, 2, 1, 2 }, new[] { 1, 2, 3, 3, 1, 0 } };
            for (int a = 0; a < actions.Length; a++) for (int d = 0; d < dirs.Length; d++) { string key = actions[a] + "_" + dirs[d];
                Sprite[] frames; Require(clips.TryGetValue(key, out frames) && frames != null && frames.Length == rows[a].Length, "approved companion clip differs: " + key);
                // The column is the direction index, except for W (d == 2), which uses column 5, 2
                // or 6 depending on the row. Unity rects start at the bottom, so row r sits at y =
                // 1024 - (r+1)*256. For example, walk_W frame 0 has r = 1 and c = 6, giving
                // Rect(1536, 512, 256, 256).
                for (int i = 0; i < frames.Length; i++) { Sprite s = frames[i]; int r = rows[a][i]; int c = d == 2 ? (r == 3 ? 5 : (r == 0 ? 2 : 6)) : d;
                    Require(s != null && s.texture == texture && s.pixelsPerUnit == 1 && s.rect == new Rect(c * 256, 1024 - (r + 1) * 256, 256, 256) && s.pivot == new Vector2(128, 24), "approved companion source geometry differs: " + key + " frame " + i); } }
        }

        /// <summary>
        /// Returns true when this owner may use the preview frames. The baseline check runs on
        /// every call, so each owner is checked even after the catalog exists. Only the first call
        /// that passes it reads the package.
        /// </summary>
        internal static bool TryLoad(Companion owner, Dictionary<string, Sprite[]> baseline, Texture2D texture, float scale, Vector2 foot) {
            if (owner == null) return false;
            // State is created when only tracing was requested, so Diagnostic still has data for
            // this owner.
            if (TraceRequested || Requested) StateFor(owner);
            if (!Requested) return false;
            // Collects Unity objects made during this attempt so they can be destroyed if a later
            // check throws.
            var created = new List<UnityEngine.Object>();
            try {
                Require(argumentError == null, argumentError); Baseline(baseline, texture, scale, foot);
                if (catalog != null) { StateFor(owner).applied = true; return true; }
                // Allows one package attempt per process. After a rejection, later calls fail
                // here, and status is overwritten with this message.
                Require(!attempted, "previous request rejected"); attempted = true;
                // The directory must have no subdirectories and exactly two files. With only two
                // allowed names, each name must appear once.
                Require(Directory.Exists(directory) && Directory.GetDirectories(directory).Length == 0, "missing/non-flat package");
                string[] files = Directory.GetFiles(directory); Require(files.Length == 2, "package must contain exactly two files");
                foreach (string file in files) Require(Path.GetFileName(file) == "manifest.json" || Path.GetFileName(file) == "bite_W_4_atlas.png", "unknown package file");
                // The manifest is hashed before it is parsed, so only the exact expected bytes
                // reach the JSON parser.
                byte[] manifestBytes = Read("manifest.json", 65536); Require(Hash(manifestBytes) == ManifestHash, "manifest hash differs");
                var m = Obj(Json.Parse(Encoding.UTF8.GetString(manifestBytes)));
                Require(Text(m, "schema") == "fennoria.bitsy_raw_comparison005.v1" && Text(m, "actor") == "bitsy" && Text(m, "direction") == "W" && Text(m, "quality") == "RAW_COMPARISON_UNACCEPTED", "schema/actor/direction/quality differs");
                Pair(Value(m, "canvas"), 256, 256); Pair(Value(m, "fixed_canvas_root"), 128, 232);
                Require(Mathf.Abs(Number(Value(m, "runtime_scale")) - Scale) < .000001f, "runtime scale differs");
                Require(Text(m, "atlas_file") == "bite_W_4_atlas.png" && Text(m, "atlas_sha256") == AtlasHash, "atlas reference differs");
                byte[] atlasBytes = Read("bite_W_4_atlas.png", 1048576); Require(Hash(atlasBytes) == AtlasHash, "atlas hash differs");
                Texture2D atlas = new Texture2D(2, 2, TextureFormat.RGBA32, false); created.Add(atlas);
                // The decoded atlas must be 1024x256, which is four 256-pixel cells side by side,
                // one per pose.
                Require(ImageConversion.LoadImage(atlas, atlasBytes, false) && atlas.width == 1024 && atlas.height == 256, "PNG decode/dimensions differ");
                // Filtering is copied from the baseline texture so the new frames are sampled the
                // same way as the existing sprites.
                atlas.name = "ANIM005_Bitsy11_RAW_UNACCEPTED"; atlas.filterMode = texture.filterMode; atlas.wrapMode = TextureWrapMode.Clamp;
                var frames = List(Value(m, "frames")); Require(frames.Count == 4, "exactly four genuine keys required");
                // Frames are built into a local Catalog, so a failure partway through never leaves
                // a partial one in the static field.
                Color32[] pixels = atlas.GetPixels32(); var loaded = new Catalog { frames = new Sprite[4], mouths = new Vector2[4], soles = new Dictionary<string, Vector2>[4], texture = atlas };
                for (int i = 0; i < 4; i++) { var f = Obj(frames[i]); Require(Number(Value(f, "index")) == i && Mathf.Abs(Number(Value(f, "time_seconds")) - Times[i]) < .000001f, "key/timing differs");
                    Pair(Value(f, "canvas_root"), 128, 232); var rect = List(Value(f, "rect")); Require(rect.Count == 4 && Number(rect[0]) == i * 256 && Number(rect[1]) == 0 && Number(rect[2]) == 256 && Number(rect[3]) == 256, "cell bounds differ");
                    byte[] rgba = new byte[256 * 256 * 4]; int k = 0;
                    // GetPixels32 returns rows bottom-up, so reading row 255 - y gives top-down
                    // rows of cell i, offset i*256 in a 1024-wide row. For example, y = 0 reads
                    // the atlas's top row. The hash therefore covers the cell in top-down RGBA
                    // order.
                    for (int y = 0; y < 256; y++) for (int x = 0; x < 256; x++) { Color32 p = pixels[(255 - y) * 1024 + i * 256 + x]; rgba[k++] = p.r; rgba[k++] = p.g; rgba[k++] = p.b; rgba[k++] = p.a; }
                    Require(Hash(rgba) == Text(f, "source_rgba_sha256"), "decoded literal source RGBA differs");
                    Sprite sprite = SpriteLibrary.Frame(atlas, new Rect(i * 256, 0, 256, 256), Rect.zero, new Vector2(128, 232)); created.Add(sprite); loaded.frames[i] = sprite;
                    // The root (128,232) is measured from the top of the cell, so the pivot check
                    // expects its bottom-up form, 256 - 232 = 24.
                    loaded.mouths[i] = Point(Value(f, "mouth_observation")); Require(sprite.pivot == new Vector2(128, 24) && sprite.pixelsPerUnit == 1f && sprite.rect.width == 256 && sprite.rect.height == 256, "created sprite registration differs");
                    loaded.soles[i] = new Dictionary<string, Vector2>(); foreach (var pair in Obj(Value(f, "sole_observations"))) loaded.soles[i].Add(pair.Key, Point(pair.Value));
                    // Sole entries may use any names, but both hind paws must be among them.
                    Require(loaded.soles[i].ContainsKey("near_hind") && loaded.soles[i].ContainsKey("far_hind"), "both hind-paw observations required"); }
                // The catalog is published as the last step, after all four frames have passed.
                catalog = loaded; StateFor(owner).applied = true; status = "applied_raw_comparison_unaccepted";
                Debug.Log("COMPANION_PREVIEW005_APPLIED raw comparison, planting/AAA unaccepted");
                return true;
            } catch (Exception e) {
                // Destroys only this attempt's objects. Nothing was published, so catalog stays
                // null.
                foreach (var old in created) UnityEngine.Object.Destroy(old);
                status = "rejected: " + e.Message; Debug.LogError("COMPANION_PREVIEW005_REJECTED " + e.Message); return false;
            }
        }

        /// <summary>
        /// Picks a preview sprite only for bite_W on an owner whose TryLoad succeeded, while
        /// biteRemaining is above 0 and at most 0.5 (plus a small tolerance). The pose is the last
        /// one whose start time has been reached. Remaining 0.30 gives elapsed 0.20 and pose 1;
        /// remaining 0.28 gives 0.22 and pose 2; remaining 0.02 gives 0.48 and pose 3.
        /// </summary>
        internal static bool TrySample(Companion owner, string key, float biteRemaining, out Sprite sprite, out int pose) {
            sprite = null; pose = -1;
            // NaN fails both range comparisons, so it needs its own check.
            State state; if (owner == null || catalog == null || !states.TryGetValue(owner, out state) || !state.applied || key != "bite_W" || biteRemaining <= 0 || biteRemaining > 0.500001f || float.IsNaN(biteRemaining) || float.IsInfinity(biteRemaining)) return false;
            float elapsed = Mathf.Clamp(0.5f - biteRemaining, 0, 0.5f); pose = 0;
            for (int i = 1; i < Times.Length; i++) if (elapsed + .000001f >= Times[i]) pose = i;
            // On a frame with a recorded wind-up cross or damage call, the contact pose 2 is shown
            // whatever the elapsed time.
            if (state.contactFrame == Time.frameCount) pose = 2;
            sprite = catalog.frames[pose]; return true;
        }
        internal static void NotifyBegin(Companion owner, Vector2 position, Vector2 facing) {
            // Each begin starts a new episode and clears the contact and damage frames from the
            // previous bite.
            if (owner == null) return; var state = StateFor(owner); state.episode++; state.begins++; state.contactFrame = state.damageFrame = -1;
            Event(state, "real_bite_begin", new Dictionary<string, object> { { "root", Vector(position) }, { "facing", Vector(facing) } });
        }
        internal static void NotifyDamage(Companion owner, Vector2 origin, Vector2 targetPosition) {
            // Damage also marks this frame as a contact frame, which forces pose 2 in TrySample.
            if (owner == null) return; var state = StateFor(owner); state.hits++; state.damageFrame = state.contactFrame = Time.frameCount;
            Event(state, "real_take_damage_call", new Dictionary<string, object> { { "physical_origin", Vector(origin) }, { "target_position", Vector(targetPosition) } });
        }
        internal static void NotifyWindupCross(Companion owner, bool delivered) {
            // Marks contact for this frame even when no damage was delivered.
            if (owner == null) return; var state = StateFor(owner); state.crosses++; state.contactFrame = Time.frameCount;
            Event(state, "real_windup_cross", new Dictionary<string, object> { { "damage_delivered", delivered } });
        }
        internal static void NotifyUnavailable(Companion owner, string reason) {
            // Clears the last render snapshot, so Diagnostic reports no current render.
            if (owner == null) return; var state = StateFor(owner); state.rendered = null; Event(state, "presentation_unavailable", new Dictionary<string, object> { { "reason", reason } });
        }
        /// <summary>
        /// The cast to object compares the reference itself. An owner that equals null under an
        /// overloaded == operator is therefore still removed.
        /// </summary>
        internal static void Forget(Companion owner) { if ((object)owner != null) states.Remove(owner); }
        /// <summary>
        /// Converts a point in top-down cell pixels to world space via the sprite's pivot and
        /// scale. For a cell of height 256 with pivot (128,24) and one pixel per unit, source
        /// (128,232) maps to local (0,0), the renderer's origin.
        /// </summary>
        private static Vector2 VisiblePoint(SpriteRenderer art, Vector2 source) {
            Sprite s = art.sprite; Vector3 local = new Vector3((source.x - s.pivot.x) / s.pixelsPerUnit, (s.rect.height - source.y - s.pivot.y) / s.pixelsPerUnit, 0);
            return art.transform.TransformPoint(local);
        }
        /// <summary>
        /// Replaces the owner's last render snapshot rather than adding to the event list.
        /// </summary>
        internal static void NotifyRendered(Companion owner, SpriteRenderer art, string key, float biteRemaining, bool candidate, int pose) {
            if (owner == null) return; var state = StateFor(owner);
            // & binds tighter than ?:, so the match field is pose == 2 only on a damage frame with
            // a visible candidate, and null otherwise.
            var row = new Dictionary<string, object> { { "engine_frame", Time.frameCount }, { "episode", state.episode }, { "candidate_visible", candidate }, { "action_key", key }, { "pose", pose },
                { "physical_root", Vector(owner.transform.position) }, { "renderer_local_position", Vector(art.transform.localPosition) }, { "bite_elapsed", 0.5f - biteRemaining },
                { "actual_damage_this_frame", state.damageFrame == Time.frameCount }, { "windup_cross_this_frame", state.contactFrame == Time.frameCount },
                { "actual_damage_contact_render_matches", state.damageFrame == Time.frameCount & candidate ? (object)(pose == 2) : null },
                { "planting_accepted", false }, { "landmarks_are_cosmetic_not_hit_authority", true } };
            // Landmark positions are added only when a preview frame is visible with a valid pose.
            if (candidate && catalog != null && pose >= 0) { row["visible_mouth_world"] = Vector(VisiblePoint(art, catalog.mouths[pose]));
                var paws = new Dictionary<string, object>(); foreach (var p in catalog.soles[pose]) paws.Add(p.Key, Vector(VisiblePoint(art, p.Value))); row["visible_paw_contours_world"] = paws; }
            state.rendered = row;
        }
        internal static Dictionary<string, object> Diagnostic(Companion owner) {
            // Returns null for owners that have no state. The event list is copied, but the rows
            // and the rendered dictionary are shared, not copied.
            State state; if (owner == null || !states.TryGetValue(owner, out state)) return null;
            return new Dictionary<string, object> { { "requested", Requested }, { "package_loaded", Applied }, { "instance_applied", state.applied }, { "status", status }, { "scope", "raw W bite comparison; not planted/normal-rate/AAA/default accepted" }, { "manifest_sha256", ManifestHash },
                { "begins", state.begins }, { "windup_crosses", state.crosses }, { "actual_take_damage_calls", state.hits }, { "rendered", state.rendered }, { "events", new List<object>(state.events) } };
        }
        /// <summary>
        /// frames, mouths and soles are indexed by pose 0 to 3, and all frames are cut from the
        /// texture atlas.
        /// </summary>
        private sealed class Catalog { internal Sprite[] frames; internal Vector2[] mouths; internal Dictionary<string, Vector2>[] soles; internal Texture2D texture; }
        /// <summary>
        /// A frame value of -1 means no contact or damage has been recorded in the current episode.
        /// </summary>
        private sealed class State { internal bool applied; internal int episode, begins, crosses, hits; internal int contactFrame = -1, damageFrame = -1; internal readonly List<object> events = new List<object>(); internal Dictionary<string, object> rendered; }
    }
}
