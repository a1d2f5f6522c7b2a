/*
 * Checks humanoid enemy sprite banks and records the results in a per-kind JSON row; a few
 * browser-persistence hooks follow. BankKind1496 is a coroutine that first confirms the rendered
 * manifest is paged. It then has BankStatic1496 compare the SpriteLibrary bank against the
 * manifest and spawns probe foes through BankProbe1496. It finds open floor with BankLane1496 and
 * BankBoard1496, runs the per-view walk, cast and hurt checks in BankLaneView1496, and photographs
 * an eight-probe board through BankShot1496 while BankDeathStep1496 ages the corpses. Failed
 * expectations go to Check, and the row file is written only when the coroutine runs to its end;
 * any early exit leaves no file.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using KeyCode = UnityEngine.KeyCode;
using Mathf = UnityEngine.Mathf;
using UnityEngine;

namespace SeltaVik {
    public partial class Game : MonoBehaviour {

        // ------------------------------------------------------------------
        // Humanoid enemy bank checks.  Walk, attack and hurt share the same
        // 104-world-unit stride owned by EnemyLocomotion015.  The installed
        // rendered-bank candidates are two-page banks; a kind that is not yet a
        // paged bank is reported pending.

        IEnumerator BankKind1496(string kind, string root, Dictionary<string, object> row) {
            // Only the ritualist kind must already be a paged bank. Any other kind without pages
            // is reported pending rather than failed.
            bool required = kind == "ritualist";
            var manifestAsset = Resources.Load<TextAsset>("characters/rendered/" + kind + "/frames");
            Dictionary<string, object> manifest = null;
            // A missing asset, or a manifest that does not parse to a JSON object, leaves manifest
            // null, and that counts as not paged.
            CoreGuarded(() => manifest = manifestAsset != null
                ? Json.Parse(manifestAsset.text) as Dictionary<string, object> : null, "1496 " + kind + " manifest parse");
            // The manifest is taken as paged when it has the atlas_pages key; how many pages there
            // are is checked later in BankStatic1496.
            bool paged = manifest != null && J.Has(manifest, "atlas_pages");
            row["paged_bank_installed"] = paged;
            if (!paged) {
                if (required) Check(false, "1496 " + kind + " installed candidate is a two-page rendered bank");
                row["status"] = required ? "FAIL_missing_paged_bank" : "PENDING_not_yet_a_paged_bank";
                Log("BANK1496_PENDING " + kind + " is not a paged rendered bank yet (pending Root art selection and rebind)");
                yield break;
            }
            SpriteSet set = null;
            CoreGuarded(() => set = BankStatic1496(kind, manifest, row), "1496 " + kind + " static bank checks");
            // A null set means SpriteLibrary gave no bank, so nothing further can be probed for
            // this kind.
            if (set == null) yield break;

            // The probe uses the kind's actual enemy profile.
            string profile = null;
            // Takes the first profile whose sprite equals the kind. If several match, the
            // dictionary's enumeration order decides which one is used.
            foreach (var kv in GameData.Profiles)
                if (kv.Value.sprite == kind) { profile = kv.Key; break; }
            Check(profile != null, "1496 " + kind + " has an actual enemy profile");
            if (profile == null) yield break;
            row["profile"] = profile;
            var dirs = new Vector2[8];
            var views = new string[8];
            var names = new HashSet<string>();
            for (int d = 0; d < 8; d++) {
                dirs[d] = BankDirection1496(d);
                views[d] = Dirs.Names[V.DirIndex(dirs[d])];
                names.Add(views[d]);
            }
            // Every view needs its own probe direction, otherwise two lanes or board slots would
            // test the same clip.
            Check(names.Count == 8, "1496 the eight probe directions resolve to eight distinct views");
            // This first probe is spawned at the hero only to read its stride, scale and bank. It
            // is moved to the lane origin before any motion.
            var lane = BankProbe1496(profile, hero.Position);
            if (lane == null) yield break;
            row["stride_world"] = lane.Cycle;
            row["body_scale"] = lane.Scale;
            row["walk_owned_by_enemy_walk015"] = EnemyLocomotion015.IsOwned(lane.Bank);
            // The probe may hold the very set built by SpriteLibrary, or a bank that
            // EnemyLocomotion015 claims as its own; either one passes.
            Check(ReferenceEquals(lane.Bank, set) || EnemyLocomotion015.IsOwned(lane.Bank), "1496 " + kind + " production Foe setup uses the SpriteLibrary bank");
            Check(Mathf.Abs(lane.Cycle - 104f) < 0.001f, "1496 " + kind + " walk cycle is the 104 world-unit stride actual=" + lane.Cycle);

            var origin = default(Vector2);
            // On failure the probe is destroyed here because the coroutine ends without reaching
            // the Destroy further down.
            if (!BankLane1496(lane.radius, hero.Position, out origin)) {
                Check(false, "1496 " + kind + " an open 8-direction walking lane exists on the actual floor");
                Destroy(lane.gameObject);
                yield break;
            }
            row["lane_origin"] = new List<object> { origin.x, origin.y };
            var views3491 = new List<object>();
            row["views"] = views3491;
            for (int d = 0; d < 8; d++) {
                var viewRow = new Dictionary<string, object> { ["view"] = views[d] };
                views3491.Add(viewRow);
                // Copies d so the lambda sees this iteration's value, not the shared loop
                // variable.
                int index = d;
                CoreGuarded(() => BankLaneView1496(kind, set, lane, origin, dirs[index], views[index], viewRow), "1496 " + kind + " lane " + views[d]);
            }
            // Unity destroys the object at the end of the frame; the one-frame wait below lets it
            // go before the board area is searched.
            Destroy(lane.gameObject);

            // One pose board: idle + a full stepping cycle, cast frames and hurt
            // toward eight viewing directions, then every death view released.
            yield return Frames(1);
            var board = default(Vector2);
            if (!BankBoard1496(16f, hero.Position, dirs, out board)) {
                Check(false, "1496 " + kind + " an open two-row board area exists on the actual floor");
                yield break;
            }
            row["board_origin"] = new List<object> { board.x, board.y };
            // One probe per view, each in its own board slot and facing its own probe direction.
            var probes = new BankProbeFoe1496[8];
            for (int d = 0; d < 8; d++) {
                probes[d] = BankProbe1496(profile, board + BankSlot1496(d));
                if (probes[d] == null) yield break;
                // A null probe ends the run; probes already spawned for earlier slots stay in
                // place.
                probes[d].ResetPose(board + BankSlot1496(d), dirs[d], 0f);
            }
            // Places the camera above the board so one screenshot frames all eight slots.
            cam.transform.position = new Vector3(board.x, board.y + 140f, -100f);
            cam.orthographicSize = 470f;
            var boards = new List<object>();
            row["boards"] = boards;
            yield return BankShot1496(kind + "_idle", boards);
            // Walk: phase i after i*13.001 world units.
            for (int i = 1; i <= 8; i++) {
                for (int d = 0; d < 8; d++)
                    probes[d].ResolveStep(dirs[d] * BankStep1496, 0.13333334f);
                // The eighth step wraps to phase 0 and is tagged, e.g. i = 8 gives
                // walk_phase0_cycle.
                yield return BankShot1496(kind + "_walk_phase" + i % 8 + (i == 8 ? "_cycle" : ""), boards);
            }
            // Attack: four samples along the cast, each showing its own frame.
            var castSamples = new[] { (at: 0.2f, frame: 0), (at: 0.6f, frame: 1), (at: 0.74f, frame: 2), (at: 0.995f, frame: 3) };
            foreach (var sample in castSamples) {
                for (int d = 0; d < 8; d++) {
                    probes[d].ResetPose(board + BankSlot1496(d), dirs[d], 0f);
                    probes[d].BeginAttack(dirs[d], 1.31f, 0.95f, false);
                    // attackAnim counts down the time left in the cast, so sample.at = 0.2 leaves
                    // 80 % of attackLength remaining. UpdateAnimation(0) then picks the frame
                    // without advancing time.
                    probes[d].attackAnim = probes[d].attackLength * (1f - sample.at);
                    probes[d].UpdateAnimation(0f);
                }
                yield return BankShot1496(kind + "_cast_frame" + sample.frame, boards);
            }
            for (int d = 0; d < 8; d++) {
                probes[d].ResetPose(board + BankSlot1496(d), dirs[d], 0f);
                probes[d].PresentHurt(0.25f);
            }
            yield return BankShot1496(kind + "_hurt", boards);
            var deaths = new List<object>();
            row["death"] = deaths;
            for (int d = 0; d < 8; d++) {
                probes[d].ResetPose(board + BankSlot1496(d), dirs[d], 0f);
                probes[d].PresentDeath();
            }
            // The dt values passed here add up to corpse ticks of 0, 0.16766667, 0.66766667,
            // 1.16766667 and 2.16766667 s. The release step is the first one past the 2 s of a
            // one-second hold plus a one-second fade.
            CoreGuarded(() => BankDeathStep1496(kind, set, probes, views, 0, 0f, deaths), "1496 " + kind + " death frame 0");
            yield return BankShot1496(kind + "_death_frame0", boards);
            CoreGuarded(() => BankDeathStep1496(kind, set, probes, views, 1, 0.16766667f, deaths), "1496 " + kind + " death last frame");
            yield return BankShot1496(kind + "_death_last", boards);
            CoreGuarded(() => BankDeathStep1496(kind, set, probes, views, 2, 0.5f, deaths), "1496 " + kind + " death hold");
            CoreGuarded(() => BankDeathStep1496(kind, set, probes, views, 3, 0.5f, deaths), "1496 " + kind + " death fade");
            yield return BankShot1496(kind + "_death_fade", boards);
            CoreGuarded(() => BankDeathStep1496(kind, set, probes, views, 4, 1f, deaths), "1496 " + kind + " death release");
            // Released corpses are destroyed by Unity at the end of a frame. Waiting two frames
            // lets Unity's overloaded == report them as null.
            yield return Frames(2);
            foreach (var corpse in probes)
                Check(corpse == null, "1496 " + kind + " every released corpse is destroyed");
            row["status"] = "MEASURED";
            // The file is named per kind under root, so each kind keeps its own report.
            File.WriteAllText(Path.Combine(root, "bank1496_" + kind + ".json"), Json.Write(row));
        }

        SpriteSet BankStatic1496(string kind, Dictionary<string, object> manifest, Dictionary<string, object> row) {
            // Record whether the SpriteLibrary cache already held this kind
            // before this row's first Get().
            var cacheField = typeof(SpriteLibrary).GetField("cache", System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Static);
            var cache = cacheField != null ? cacheField.GetValue(null) as Dictionary<string, SpriteSet> : null;
            row["cache_field_found"] = cache != null;
            row["cached_before_first_get"] = cache != null && cache.ContainsKey(kind);
            var set = SpriteLibrary.Get(kind);
            Check(set != null && set.rendered && !set.lumaKey, "1496 " + kind + " SpriteLibrary builds the rendered bank");
            if (set == null) return null;
            SpriteSet cached;
            Check(cache != null && cache.TryGetValue(kind, out cached) && ReferenceEquals(cached, set), "1496 " + kind + " the built bank is the cached runtime bank");
            // Atlas pages: declared size/name, settled import settings, total size.
            int ppu = J.I(manifest, "pixels_per_unit", 1);
            var pages = J.Arr(manifest, "atlas_pages");
            var textures = new List<Texture2D>();
            var pageRows = new List<object>();
            long bytes = 0;
            for (int p = 0; p < pages.Count; p++) {
                var page = J.Obj(pages[p]);
                // Each page texture is loaded by the name the manifest declares, beside the frames
                // manifest; a null texture is still added so page indices stay aligned.
                var t = Resources.Load<Texture2D>("characters/rendered/" + kind + "/" + J.S(page, "name", ""));
                textures.Add(t);
                Check(t != null && t.width == J.I(page, "width", 0) && t.height == J.I(page, "height", 0), "1496 " + kind + " page " + p + " loads at its declared size");
                if (t == null) continue;
                // Bilinear, single mip, clamp and not CPU-readable is the import setup every page
                // must have.
                Check(t.filterMode == FilterMode.Bilinear && t.mipmapCount == 1 && t.wrapMode == TextureWrapMode.Clamp && !t.isReadable, "1496 " + kind + " page " + p + " imports bilinear, one mip, clamp, not CPU-readable");
                long estimated = BankTextureBytes1496(t);
                // BankTextureBytes1496 returns -1 for formats it does not list, so only positive
                // estimates are summed.
                if (estimated > 0) bytes += estimated;
                pageRows.Add(new Dictionary<string, object> { ["name"] = t.name, ["width"] = t.width, ["height"] = t.height,
                    ["format"] = t.format.ToString(), ["filter"] = t.filterMode.ToString(), ["wrap"] = t.wrapMode.ToString(),
                    ["mips"] = t.mipmapCount, ["aniso"] = t.anisoLevel, ["readable"] = t.isReadable,
                    ["bytes_from_format"] = estimated, ["profiler_supported"] = UnityEngine.Profiling.Profiler.supported,
                    ["profiler_runtime_bytes"] = UnityEngine.Profiling.Profiler.supported ? UnityEngine.Profiling.Profiler.GetRuntimeMemorySizeLong(t) : -1L });
            }
            Check(pages.Count == 2, "1496 " + kind + " is a two-page bank");
            Check(ppu == 1, "1496 " + kind + " declares pixels_per_unit 1");
            row["pages"] = pageRows; row["texture_bytes_from_format"] = bytes; row["pixels_per_unit"] = ppu;
            row["bank_scale"] = set.scale;
            // Every authored clip stays reachable through the exact-view namespace.
            var clips = J.Obj(manifest, "clips");
            int frames = 0;
            var pagesUsed = new HashSet<Texture2D>();
            // Every state is checked against every named view, so a missing state_view clip fails
            // even if other views exist.
            foreach (var state in BankStates1496)
                foreach (var view in Dirs.Names) {
                    var name = state + "_" + view;
                    var rowClip = J.Obj(clips, name);
                    Clip clip;
                    bool has = set.TryGetExact(state, view, out clip);
                    Check(has && clip.frames != null && clip.frames.Length > 0 && J.Has(clips, name), "1496 " + kind + " authored clip " + name);
                    if (!has || clip.frames == null) continue;
                    var manifestFrames = J.Arr(rowClip, "frames");
                    Check(clip.frames.Length == manifestFrames.Count && clip.fps == J.F(rowClip, "fps", 8f) && clip.loop == J.B(rowClip, "loop", false) && clip.contact == J.I(rowClip, "contact", -1), "1496 " + kind + " " + name + " fps/loop/contact/count equal the manifest");
                    for (int i = 0; i < clip.frames.Length && i < manifestFrames.Count; i++) {
                        var sprite = clip.frames[i];
                        var f = J.Arr(manifestFrames[i]);
                        // A frame entry is [x, y, width, height, pivotX, footY, page]; the page
                        // element is optional and defaults to page 0.
                        int page = f.Count > 6 ? J.I(f[6], 0) : 0;
                        if (sprite == null || page >= textures.Count || textures[page] == null) { Check(false, "1496 " + kind + " " + name + " frame " + i + " exists"); continue; }
                        var x = J.F(f[0], 0f); var y = J.F(f[1], 0f); var width = J.F(f[2], 0f);
                        var height = J.F(f[3], 0f); var pivotX = J.F(f[4], 0f); var footY = J.F(f[5], 0f);
                        // Manifest y is measured from the texture top, but Unity rects start at
                        // the bottom. For a 2048-high page, y = 0 and height = 256 give rect y =
                        // 1792.
                        var expected = new Rect(x, textures[page].height - y - height, width, height);
                        // The foot height is measured down from the frame's top, so the bottom-up
                        // pivot is height minus footY; for height 256 and footY 240 the pivot y is
                        // 16.
                        Check(ReferenceEquals(sprite.texture, textures[page]) && sprite.rect == expected
                            && Vector2.Distance(sprite.pivot, new Vector2(pivotX, height - footY)) < 0.01f
                            && Mathf.Abs(sprite.pixelsPerUnit - ppu) < 0.0001f,
                            "1496 " + kind + " " + name + " frame " + i + " page/rect/foot pivot/PPU equal the manifest");
                        float offset;
                        // A zero ground offset means the sprite pivot itself sits on the floor
                        // line with no extra lift.
                        Check(set.groundOffsets.TryGetValue(sprite, out offset) && offset == 0f, "1496 " + kind + " " + name + " frame " + i + " registers on the floor (ground offset 0)");
                        pagesUsed.Add(sprite.texture); frames++;
                    }
                    // These clip shapes are what the lane and board tests rely on: eight looping
                    // walk phases, a four-frame cast hitting at frame 2, and a death that stops on
                    // its last frame.
                    if (state == "walk") Check(clip.frames.Length == 8 && clip.loop, "1496 " + kind + " " + name + " is an 8-phase loop");
                    if (state == "attack") Check(clip.frames.Length == 4 && clip.Contact == 2, "1496 " + kind + " " + name + " is a 4-frame cast with contact 2");
                    if (state == "death") Check(!clip.loop && clip.frames.Length >= 2, "1496 " + kind + " " + name + " is a non-looping release");
                }
            // A page that no frame references counts as a failure, as does a frame that points at
            // a page outside the list.
            Check(pagesUsed.Count == textures.Count, "1496 " + kind + " every declared page is used by frames");
            row["frames_checked"] = frames; row["clip_count"] = set.clips.Count;
            return set;
        }

        /// <summary>
        /// Estimates texture memory from width, height and bits per pixel of the top mip only.
        /// </summary>
        static long BankTextureBytes1496(Texture2D t) {
            // Bits per pixel for the uncompressed and the common block-compressed formats.
            float bits;
            switch (t.format) {
                case TextureFormat.RGBA32: case TextureFormat.ARGB32: case TextureFormat.BGRA32: bits = 32f; break;
                case TextureFormat.RGB24: bits = 24f; break;
                case TextureFormat.DXT5: case TextureFormat.BC6H: case TextureFormat.BC7: case TextureFormat.BC5:
                case TextureFormat.ETC2_RGBA8: case TextureFormat.ASTC_4x4: bits = 8f; break;
                case TextureFormat.DXT1: case TextureFormat.BC4: case TextureFormat.ETC2_RGB: bits = 4f; break;
                case TextureFormat.ASTC_8x8: bits = 2f; break;
                default: return -1L;
            }
            // Width times height is multiplied as long. For example, a 2048 × 2048 DXT5 page gives
            // 2048 · 2048 · 8 / 8 = 4,194,304 bytes.
            return (long)((long)t.width * t.height * bits / 8f);
        }

        BankProbeFoe1496 BankProbe1496(string profile, Vector2 at) {
            var go = new GameObject("BankProbe1496_" + profile);
            // Parents under actorsRoot with local coordinates kept, like other actors.
            go.transform.SetParent(actorsRoot, false);
            var probe = go.AddComponent<BankProbeFoe1496>();
            probe.Position = at;
            // A setup exception is reported through Check, the half-built object is removed, and
            // null tells callers to stop.
            try { probe.Setup(this, profile, false, 1); } catch (Exception e) { Check(false, "1496 probe setup " + profile + ": " + e.Message); Destroy(go); return null; }
            return probe;
        }

        bool BankLane1496(float radius, Vector2 avoid, out Vector2 origin) {
            // Scans every second cell, row by row, four cells in from each edge, and returns the
            // first match, so the same floor always gives the same origin.
            for (int row = 4; row < world.depth - 4; row += 2)
                for (int col = 4; col < world.width - 4; col += 2) {
                    if (!world.WalkableCell(col, row)) continue;
                    var candidate = Iso.World(col, row);
                    // Candidates within 600 units of the hero, or without room for the probe body,
                    // are skipped.
                    if (Vector2.Distance(candidate, avoid) < 600f || !world.BodyClear(candidate, radius)) continue;
                    bool open = true;
                    for (int d = 0; d < 8 && open; d++)
                        open = world.CanTraverse(candidate, candidate + BankDirection1496(d) * 110f, radius);
                    if (open) { origin = candidate; return true; }
                }
            origin = Vector2.zero;
            return false;
        }

        /// <summary>
        /// Unlike the lane search, the candidate cell itself need not be walkable; only the eight
        /// slots around it are tested.
        /// </summary>
        bool BankBoard1496(float radius, Vector2 avoid, Vector2[] dirs, out Vector2 origin, float boardScale3491 = 1f) {
            for (int row = 4; row < world.depth - 4; row += 2)
                for (int col = 4; col < world.width - 4; col += 2) {
                    var candidate = Iso.World(col, row);
                    // The board keeps 1200 units from the hero, twice the lane distance.
                    if (Vector2.Distance(candidate, avoid) < 1200f) continue;
                    bool open = true;
                    for (int d = 0; d < 8 && open; d++) {
                        var slot = candidate + BankSlot1496(d, boardScale3491);
                        // Each slot must be walkable, body-clear, and open for 106 units along its
                        // own direction, enough for one walk cycle.
                        open = world.Walkable(slot) && world.BodyClear(slot, radius) && world.CanTraverse(slot, slot + dirs[d] * 106f, radius);
                    }
                    if (open) { origin = candidate; return true; }
                }
            origin = Vector2.zero;
            return false;
        }

        void BankLaneView1496(string kind, SpriteSet set, BankProbeFoe1496 probe, Vector2 origin, Vector2 dir, string view, Dictionary<string, object> row) {
            Clip walk;
            bool hasWalk = set.TryGetExact("walk", view, out walk);
            // The walk clip must have exactly eight frames, since the phase check below expects
            // indices 0 to 7.
            Check(hasWalk && walk.frames.Length == 8, "1496 " + kind + " walk_" + view + " present");
            probe.ResetPose(origin, dir, 0f);
            bool phases = true, stride = true, flat = true;
            float travel = 0f;
            var sequence = new List<object>();
            for (int i = 1; i <= 8; i++) {
                // ResolveStep returns the displacement it actually applied, so any blocked
                // movement shortens the total travel.
                travel += probe.ResolveStep(dir * BankStep1496, 0.13333334f).magnitude;
                // An index of -1 means the shown sprite is not from this view's walk clip.
                int index = Array.IndexOf(walk.frames, probe.Body.sprite);
                sequence.Add(index);
                phases &= index == i % 8;
                // Compares Phase with the expected i·step/104 as a wrapped signed difference.
                // After eight steps the expected 1.00008 wraps to 0.00008, so a Phase near zero
                // still passes.
                stride &= Mathf.Abs(Mathf.Repeat(probe.Phase - i * BankStep1496 / 104f + 0.5f, 1f) - 0.5f) < 0.0005f;
                float foot = probe.VisualFootHeight;
                // The visual foot must stay within half a unit of the floor line on every step.
                flat &= !float.IsNaN(foot) && Mathf.Abs(foot) < 0.5f;
            }
            row["walk_sequence"] = sequence; row["walk_travel"] = travel; row["walk_phase_after_cycle"] = probe.Phase;
            // 104.008 is eight steps of the 13.001 units named in the walk comment above.
            Check(Mathf.Abs(travel - 104.008f) < 0.05f, "1496 " + kind + " " + view + " lane travel is unobstructed actual=" + travel);
            Check(phases, "1496 " + kind + " " + view + " walk shows phases 1..7 then 0 over one 104-unit cycle: " + string.Join(",", sequence.Select(o => o.ToString()).ToArray()));
            Check(stride && probe.Phase < 0.001f, "1496 " + kind + " " + view + " stride phase advances 1/104 per unit and wraps after the cycle");
            Check(flat, "1496 " + kind + " " + view + " walk keeps the registered foot on the floor line (numeric registration only)");

            // Attack: four samples along the cast show frames 0,1, contact 2, then 3.
            Clip attack;
            Check(set.TryGetExact("attack", view, out attack) && attack.frames.Length == 4, "1496 " + kind + " attack_" + view + " present");
            // Every state test starts from a fresh pose at the lane origin so earlier walking does
            // not leak into the cast.
            probe.ResetPose(origin, dir, 0f);
            probe.BeginAttack(dir, 1.31f, 0.95f, false);
            var cast = new List<object>();
            bool contact = true;
            var expected = new[] { (at: 0.2f, frame: 0), (at: 0.6f, frame: 1), (at: 0.74f, frame: 2), (at: 0.995f, frame: 3) };
            foreach (var sample in expected) {
                // Sets the remaining cast time directly instead of ticking, so each sample lands
                // exactly at its fraction.
                probe.attackAnim = probe.attackLength * (1f - sample.at);
                probe.UpdateAnimation(0f);
                int index = Array.IndexOf(attack.frames, probe.Body.sprite);
                cast.Add(index);
                contact &= index == sample.frame;
                // The debug text must name this view's own attack clip, not a clip borrowed from
                // another view.
                Check(probe.AnimDebug.StartsWith("attack_" + view + " ", StringComparison.Ordinal), "1496 " + kind + " cast toward " + view + " plays attack_" + view + " (enemy axis)");
            }
            row["cast_frames"] = cast; row["cast_contact"] = attack.Contact;
            Check(contact && attack.Contact == 2, "1496 " + kind + " " + view + " cast frames 0,1 -> contact 2 at release -> 3: " + string.Join(",", cast.Select(o => o.ToString()).ToArray()));

            Clip hurt;
            Check(set.TryGetExact("hurt", view, out hurt), "1496 " + kind + " hurt_" + view + " present");
            probe.ResetPose(origin, dir, 0f);
            probe.PresentHurt(0.25f);
            // Hurt must show the first frame of this view's own hurt clip.
            Check(hurt != null && ReferenceEquals(probe.Body.sprite, hurt.frames[0]) && probe.AnimDebug.StartsWith("hurt_" + view + " ", StringComparison.Ordinal), "1496 " + kind + " " + view + " hurt plays its own authored frame");
            // Leaves the probe in a neutral pose for the next view's lane.
            probe.ResetPose(origin, dir, 0f);
        }

        /// <summary>
        /// Same steps as BankDeathStep1496, except the hold length is the hold3573 argument instead
        /// of a fixed one second.
        /// </summary>
        void BankCurrentDeathStep3573(string kind, SpriteSet set, BankProbeFoe1496[] probes, string[] views, int step, float dt, float hold3573, List<object> rows) {
            for (int d = 0; d < probes.Length; d++) {
                var probe = probes[d];
                if (probe == null) continue;
                Clip death;
                Check(set.TryGetExact("death", views[d], out death), "1496 " + kind + " death_" + views[d] + " present");
                if (death == null) continue;
                // A dt of zero skips TickCorpse, so step 0 reads the pose right after
                // PresentDeath. A false result from TickCorpse means the corpse was released.
                bool alive = dt <= 0f || probe.TickCorpse(dt);
                float age = alive ? probe.CorpseAge : -1f;
                var row = new Dictionary<string, object> { ["view"] = views[d], ["step"] = step, ["age"] = age, ["alive"] = alive };
                rows.Add(row);
                // Step 4 only has to confirm release; the released probe gives no pose to read.
                if (step == 4) { Check(!alive, "1496 " + kind + " " + views[d] + " corpse is released after DeathHold + 1 s"); continue; }
                if (!alive) { Check(false, "1496 " + kind + " " + views[d] + " corpse released too early at step " + step); continue; }
                int index = Array.IndexOf(death.frames, probe.Body.sprite);
                float alpha = probe.Body.color.a;
                float castAlpha = probe.CastShadowBody != null ? probe.CastShadowBody.color.a : -1f;
                row["frame"] = index; row["body_alpha"] = alpha; row["cast_shadow_alpha"] = castAlpha; row["floor_shadow"] = probe.FloorShadow.enabled;
                // Step 0 expects the first death frame; every later step expects the clip to rest
                // on its last frame.
                int wanted = step == 0 ? 0 : death.frames.Length - 1;
                Check(index == wanted, "1496 " + kind + " " + views[d] + " death step " + step + " shows frame " + wanted + " actual " + index);
                Check(probe.AnimDebug.StartsWith("death_" + views[d] + " ", StringComparison.Ordinal), "1496 " + kind + " " + views[d] + " death plays its own clip");
                // Alpha stays 1 until age reaches the hold, then falls linearly over one second.
                // With a one-second hold, age 1.16766667 expects 0.8323.
                float expectedAlpha = Mathf.Clamp01(1f - Mathf.Max(0f, age - hold3573) / 1f);
                Check(Mathf.Abs(alpha - expectedAlpha) < 0.01f, "1496 " + kind + " " + views[d] + " death body alpha holds then fades actual=" + alpha);
                // The floor shadow is on only while age is below the hold.
                Check(probe.FloorShadow.enabled == (age < hold3573), "1496 " + kind + " " + views[d] + " floor shadow lasts exactly DeathHold");
                // A cast-shadow alpha of -1 marks a probe without a cast shadow, and that case is
                // not tested. Otherwise the expected value is 0.34 times the body alpha, scaled
                // down to zero over the first second.
                Check(castAlpha < 0f || Mathf.Abs(castAlpha - 0.34f * alpha * Mathf.Clamp01(1f - age)) < 0.01f, "1496 " + kind + " " + views[d] + " cast shadow fades with the corpse actual=" + castAlpha);
            }
        }

        void BankDeathStep1496(string kind, SpriteSet set, BankProbeFoe1496[] probes, string[] views, int step, float dt, List<object> rows) {
            for (int d = 0; d < probes.Length; d++) {
                var probe = probes[d];
                if (probe == null) continue;
                Clip death;
                Check(set.TryGetExact("death", views[d], out death), "1496 " + kind + " death_" + views[d] + " present");
                if (death == null) continue;
                bool alive = dt <= 0f || probe.TickCorpse(dt);
                float age = alive ? probe.CorpseAge : -1f;
                var row = new Dictionary<string, object> { ["view"] = views[d], ["step"] = step, ["age"] = age, ["alive"] = alive };
                rows.Add(row);
                if (step == 4) { Check(!alive, "1496 " + kind + " " + views[d] + " corpse is released after DeathHold + 1 s"); continue; }
                if (!alive) { Check(false, "1496 " + kind + " " + views[d] + " corpse released too early at step " + step); continue; }
                int index = Array.IndexOf(death.frames, probe.Body.sprite);
                float alpha = probe.Body.color.a;
                float castAlpha = probe.CastShadowBody != null ? probe.CastShadowBody.color.a : -1f;
                row["frame"] = index; row["body_alpha"] = alpha; row["cast_shadow_alpha"] = castAlpha; row["floor_shadow"] = probe.FloorShadow.enabled;
                int wanted = step == 0 ? 0 : death.frames.Length - 1;
                Check(index == wanted, "1496 " + kind + " " + views[d] + " death step " + step + " shows frame " + wanted + " actual " + index);
                Check(probe.AnimDebug.StartsWith("death_" + views[d] + " ", StringComparison.Ordinal), "1496 " + kind + " " + views[d] + " death plays its own clip");
                // The hold is fixed at one second here, so alpha starts to fade once the corpse
                // age passes 1.
                float expectedAlpha = Mathf.Clamp01(1f - Mathf.Max(0f, age - 1f) / 1f);
                Check(Mathf.Abs(alpha - expectedAlpha) < 0.01f, "1496 " + kind + " " + views[d] + " death body alpha holds then fades actual=" + alpha);
                Check(probe.FloorShadow.enabled == (age < 1f), "1496 " + kind + " " + views[d] + " floor shadow lasts exactly DeathHold");
                Check(castAlpha < 0f || Mathf.Abs(castAlpha - 0.34f * alpha * Mathf.Clamp01(1f - age)) < 0.01f, "1496 " + kind + " " + views[d] + " cast shadow fades with the corpse actual=" + castAlpha);
            }
        }

        /// <summary>
        /// Records the PNG name in the row before the shot, so the list follows the order of the
        /// screenshots.
        /// </summary>
        IEnumerator BankShot1496(string name, List<object> boards) {
            boards.Add("bank1496_" + name + ".png");
            yield return Shot("bank1496_" + name, false, false);
        }

        // ------------------------------------------------------------------
        // Browser-backed persistence commit.
        public bool BrowserCommitBusy002 { get { return BrowserPersistence002.CriticalBusy; } }

        // A hard storage failure blocks starting a new campaign; the notice is
        // shown instead.
        bool BrowserCampaignBlocked002() {
            // Nothing is blocked while storage is available.
            if (!BrowserPersistence002.StorageUnavailable) return false;
            pendingNotice = BrowserPersistence002.Notice;
            Toast(pendingNotice);
            return true;
        }

        // Message entry from the browser bridge.
        [UnityEngine.Scripting.Preserve]
        public void BrowserPersistenceAck002(string message) {
            // Receive runs first so Status reflects this message.
            BrowserPersistence002.Receive(message);
            // A failed sync while no critical commit is busy surfaces the notice.
            if (!BrowserCommitBusy002 && BrowserPersistence002.Status == "sync_failed") {
                pendingNotice = BrowserPersistence002.Notice;
                // The notice is stored even without a HUD; it is only shown as a toast when the
                // HUD exists.
                if (hud != null) Toast(pendingNotice);
            }
        }
        // Explicit retry: saves again unless a critical commit is busy.
        public void RetryBrowserSavePersistence002() {
            // A retry while a critical commit is in progress is ignored rather than queued.
            if (BrowserCommitBusy002) return;
            Prefs.Save(false);
        }

        internal void BrowserGearStart016() { }

        internal void BrowserGearSeed016() { }

        internal void BrowserGearObserve016() { }

        internal void BrowserGearClose016() { }

        /// <summary>
        /// Preserve keeps Unity's code stripping from removing this method, so it can still be
        /// called by name from outside.
        /// </summary>
        [UnityEngine.Scripting.Preserve]
        public void BrowserLegacyFixtureObserve026(string request) { }

        [UnityEngine.Scripting.Preserve]
        public void BrowserNgFixtureSetup003(string request) { }

        [UnityEngine.Scripting.Preserve]
        public void BrowserNgFixtureObserve003(string request) { }
    }
}
