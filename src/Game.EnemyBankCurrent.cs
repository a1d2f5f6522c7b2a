/*
 * Verifies, for each enemy kind in a fixed list, that its rendered sprite bank matches a pinned
 * frame manifest, then drives real foe objects through every animation state and records what they
 * show. BankBody1496 builds a paused stage with a fixed seed and runs each kind in turn, appending
 * one result row per kind to the caller's list before that kind runs. BankCurrentKind3447 first
 * calls BankCurrentStatic3447, which hashes the manifest, compares atlas pages and every sprite
 * rect and pivot against it, and returns the loaded bank or null. With a bank, the coroutine walks
 * a probe foe along an open lane in eight directions, poses eight probes on a board for a capture
 * of each state and frame, plays out the corpse hold, and writes the row as JSON under root.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Security.Cryptography;
using UnityEngine;
using UnityEngine.Profiling;

namespace SeltaVik
{
    public partial class Game : MonoBehaviour
    {
        /// <summary>
        /// Returns null only for an unknown kind, a missing manifest, a hash mismatch or an
        /// incomplete bank; no later Check is followed by a branch, so the caller still gets the
        /// bank and the row holds whatever was observed.
        /// </summary>
        SpriteSet BankCurrentStatic3447(string kind, Dictionary<string, object> row)
        {
            // Each case pins the manifest digest plus the clip total, the frame-slot total over
            // all clips and the atlas page total that the checks at the end compare against.
            string expectedHash;
            int clipCount, slotCount, pageCount;
            switch (kind)
            {
                case "bleed_enforcer":
                    expectedHash = "ace5bcb716d08ff2886077909943b20388cb4765c6824726652e55c4bb15f31a";
                    clipCount = 48; slotCount = 234; pageCount = 3;
                    break;
                case "courier":
                    expectedHash = "1212cf862f0f288467969783a5d4120b682ced023b9b6ca459f9c6e7fe37d429";
                    clipCount = 40; slotCount = 128; pageCount = 9;
                    break;
                case "operative":
                    expectedHash = "2a420fd96ae704676bdfa9d097324d48b45abac085a5376dcfc108ca3e4b6ed6";
                    clipCount = 40; slotCount = 128; pageCount = 8;
                    break;
                case "fox_mage":
                    expectedHash = "1bb285214e66c75c160a7b0cdde94ca3e18bdc430e1c6a5401e0b7065ffabda7";
                    clipCount = 40; slotCount = 88; pageCount = 7;
                    break;
                case "patchwork_fighter":
                    expectedHash = "bfae854bb185aba4714c6aac9b19aa1347f0ccf9c81fb6c5261d7a1e7e6e0035";
                    clipCount = 40; slotCount = 176; pageCount = 8;
                    break;
                case "forge_crawler":
                    expectedHash = "784e825786b84cf5abc0aad9701819e70d1d68cf296ee64f5034d13e2e736dac";
                    clipCount = 40; slotCount = 96; pageCount = 11;
                    break;
                case "build_overseer":
                    expectedHash = "7e0b992e0d6e64455a5a9d336c768c3bd6458ae22dfe9f891dbb1747bd15d676";
                    clipCount = 40; slotCount = 96; pageCount = 10;
                    break;
                case "purge_marshal":
                    expectedHash = "51989145e4aa671f60c14d7043f29d11596260181ea3c2125f6a58189cbe5924";
                    clipCount = 40; slotCount = 128; pageCount = 9;
                    break;
                case "patchwork_titan":
                    expectedHash = "0718de23caef6d402da97074cdcbdce8d33ef65e5f3f0c90397813c66e4bab7f";
                    clipCount = 40; slotCount = 200; pageCount = 17;
                    break;
                default:
                    // A kind without a pinned case gets no further checks, so adding a kind to the
                    // current pass needs a new case here.
                    Check(false, "3447 unreviewed NPC kind " + kind);
                    return null;
            }

            // Resource path is characters/rendered/<kind>/frames; the page textures are loaded
            // from the same folder below.
            TextAsset manifest = Resources.Load<TextAsset>("characters/rendered/" + kind + "/frames");
            if (manifest == null)
            {
                Check(false, "3447 " + kind + " current manifest exists");
                return null;
            }

            string observedHash;
            // The digest is built as lowercase hex with no dashes so it compares as text with the
            // literals above; both values go into the row before the comparison, so a mismatch
            // still records the digest that was seen.
            using (SHA256 sha = SHA256.Create())
                observedHash = BitConverter.ToString(sha.ComputeHash(manifest.bytes)).Replace("-", "").ToLowerInvariant();
            row["expected_manifest_sha256"] = expectedHash;
            row["observed_manifest_sha256"] = observedHash;
            Check(observedHash == expectedHash, "3447 " + kind + " manifest equals the literal reviewed current contract");
            if (observedHash != expectedHash) return null;

            Dictionary<string, object> doc = J.Obj(Json.Parse(manifest.text));
            Dictionary<string, object> clips = J.Obj(doc, "clips");
            List<object> pageList = J.Arr(doc, "atlas_pages");
            SpriteSet bank = SpriteLibrary.Get(kind);
            // The bank must carry every flag listed here; any one missing stops the method before
            // reflection or page loading.
            bool complete = bank != null && bank.rendered && bank.renderedPages2743 && !bank.lumaKey
                && !bank.PaintedHero027 && bank.authoredEnemyDeath3401;
            Check(complete, "3447 " + kind + " publishes the complete PPU2 authored-death NPC bank");
            if (!complete) return null;

            // Reads SpriteLibrary's private static cache by reflection to show that Get returned
            // the cached instance rather than a fresh build; if the field is absent the lookup
            // yields null and the check fails instead of throwing.
            var cache = typeof(SpriteLibrary).GetField("cache", System.Reflection.BindingFlags.Static | System.Reflection.BindingFlags.NonPublic)
                ?.GetValue(null) as Dictionary<string, SpriteSet>;
            SpriteSet cached;
            Check(cache != null && cache.TryGetValue(kind, out cached) && ReferenceEquals(cached, bank),
                "3447 " + kind + " cached production bank is sampled without flushing");
            // Checks that the manifest declares 2 pixels per unit and authored death, and that its
            // scale equals the bank's exactly.
            Check(J.I(doc, "pixels_per_unit", 0) == 2 && J.B(doc, "authored_death", false) && bank.scale == J.F(doc, "scale", 0f),
                "3447 " + kind + " PPU2/authored death/scale equal the pinned contract");
            Check(clips.Count == clipCount && bank.clips.Count == clipCount && pageList.Count == pageCount,
                "3447 " + kind + " literal clip/page counts");

            List<Texture2D> pages = new List<Texture2D>();
            List<object> pageRows = new List<object>();
            long textureBytes = 0L;
            // Pages keep manifest order so that the page index stored in each frame vector selects
            // the matching texture.
            for (int p = 0; p < pageList.Count; p++)
            {
                Dictionary<string, object> page = J.Obj(pageList[p]);
                Texture2D tex = Resources.Load<Texture2D>("characters/rendered/" + kind + "/" + J.S(page, "name", ""));
                // The texture is added before the null test, so a missing page leaves a null gap
                // rather than shifting later indices; frames pointing at it then fail their exists
                // check.
                pages.Add(tex);
                Check(tex != null && tex.width == J.I(page, "width", 0) && tex.height == J.I(page, "height", 0),
                    "3447 " + kind + " page " + p + " actual declared dimensions");
                if (tex == null) continue;
                Check(tex.format == TextureFormat.RGBA32 && tex.filterMode == FilterMode.Bilinear && tex.mipmapCount == 1
                    && tex.wrapMode == TextureWrapMode.Clamp && !tex.isReadable,
                    "3447 " + kind + " page " + p + " exact selected RGBA32/bilinear/one-mip/clamp/not-readable policy");
                // Only positive sizes are summed, so a page whose size can't be derived adds
                // nothing to the total.
                long bytes = BankTextureBytes1496(tex);
                if (bytes > 0L) textureBytes += bytes;
                pageRows.Add(new Dictionary<string, object>
                {
                    ["name"] = J.S(page, "name", ""),
                    ["width"] = tex.width,
                    ["height"] = tex.height,
                    ["format"] = tex.format.ToString(),
                    ["filter"] = tex.filterMode.ToString(),
                    ["wrap"] = tex.wrapMode.ToString(),
                    ["mips"] = tex.mipmapCount,
                    ["aniso"] = tex.anisoLevel,
                    ["readable"] = tex.isReadable,
                    ["bytes_from_format"] = bytes,
                    ["profiler_supported"] = Profiler.supported,
                    ["profiler_runtime_bytes"] = Profiler.supported ? Profiler.GetRuntimeMemorySizeLong(tex) : -1L
                });
            }

            // Distinct textures seen across all frames; compared with the page count at the end to
            // show that every declared page is used.
            HashSet<Texture2D> usedPages = new HashSet<Texture2D>();
            int slots = 0;
            // Maps each serialized frame vector to the first sprite that used it, so later frames
            // with the same vector can be checked as aliases of one painted frame.
            Dictionary<string, Sprite> vectors = new Dictionary<string, Sprite>();
            foreach (KeyValuePair<string, object> entry in clips)
            {
                Dictionary<string, object> clipDoc = J.Obj(entry.Value);
                List<object> frames = J.Arr(clipDoc, "frames");
                Clip clip;
                // A clip named in the manifest but missing from the bank, or lacking frames, is
                // reported and skipped without counting its slots.
                bool present = bank.clips.TryGetValue(entry.Key, out clip) && clip != null && clip.frames != null;
                Check(present, "3447 " + kind + " exact authored clip " + entry.Key);
                if (!present) continue;
                // fps, loop and contact are compared against manifest values, with defaults of 8,
                // false and -1 when a key is absent.
                Check(clip.frames.Length == frames.Count && clip.fps == J.F(clipDoc, "fps", 8f)
                    && clip.loop == J.B(clipDoc, "loop", false) && clip.contact == J.I(clipDoc, "contact", -1),
                    "3447 " + kind + " " + entry.Key + " pinned count/fps/loop/contact");
                // Bounded by both frame counts so a count mismatch reported above can't index past
                // either list.
                for (int f = 0; f < frames.Count && f < clip.frames.Length; f++)
                {
                    // Each frame is a seven-entry vector: x, top, width, height, pivot x, pivot
                    // top, page index, with top and pivot top measured down from the page top.
                    List<object> vec = J.Arr(frames[f]);
                    int pageIndex = J.I(vec[6], 0);
                    Sprite sprite = clip.frames[f];
                    // Slots are counted before the exists test, so a broken frame still counts
                    // toward the slot total.
                    slots++;
                    bool exists = sprite != null && pageIndex >= 0 && pageIndex < pages.Count && pages[pageIndex] != null;
                    Check(exists, "3447 " + kind + " " + entry.Key + " slot " + f + " exists");
                    if (!exists) continue;
                    float x = J.F(vec[0], 0f);
                    float top = J.F(vec[1], 0f);
                    float w = J.F(vec[2], 0f);
                    float h = J.F(vec[3], 0f);
                    float pivotX = J.F(vec[4], 0f);
                    float pivotTop = J.F(vec[5], 0f);
                    // Converts top-down manifest coordinates to Unity's bottom-up rect and pivot:
                    // on a 1024-high page with top 100 and height 64 the rect y is 1024 - 100 - 64
                    // = 860, and a pivot top of 60 gives pivot y 64 - 60 = 4.
                    Check(sprite.texture == pages[pageIndex]
                        && sprite.rect == new Rect(x, pages[pageIndex].height - top - h, w, h)
                        && Vector2.Distance(sprite.pivot, new Vector2(pivotX, h - pivotTop)) < 0.01f
                        && sprite.pixelsPerUnit == 2f,
                        "3447 " + kind + " " + entry.Key + " slot " + f + " page/rect/source-authored pivot/PPU");
                    float groundOffset;
                    // A frame with no ground-offset entry fails here the same as a nonzero one.
                    Check(bank.groundOffsets.TryGetValue(sprite, out groundOffset) && groundOffset == 0f,
                        "3447 declared ground-offset metadata is zero (not a painted sole/contact measurement)");
                    // The key is the whole vector, page index included, so two frames match only
                    // when they cut the same rectangle with the same pivot from the same page.
                    string key = Json.Write(vec);
                    Sprite first;
                    if (vectors.TryGetValue(key, out first))
                        Check(SpriteSet.SamePaintedFrame(first, sprite), "3447 " + kind + " pinned repeated-vector alias " + entry.Key + " " + f);
                    else
                        vectors.Add(key, sprite);
                    usedPages.Add(sprite.texture);
                }
            }
            // Both totals come from the case at the top; courier, for example, must reach 128
            // slots drawn from all 9 of its pages.
            Check(slots == slotCount && usedPages.Count == pageCount, "3447 " + kind + " literal total slots and every declared page used");
            row["pages"] = pageRows;
            row["frames_checked"] = slots;
            row["clip_count"] = bank.clips.Count;
            row["unique_vectors"] = vectors.Count;
            row["texture_bytes_from_format"] = textureBytes;
            row["memory_qualification"] = "Per-texture format and supported Profiler observations, not measured peak GPU/process memory.";
            return bank;
        }

        /// <summary>
        /// Ends early with a failed check whenever a needed piece is absent and writes its JSON
        /// file only on reaching the end of the try block, though the row it was given keeps
        /// whatever was recorded before stopping.
        /// </summary>
        IEnumerator BankCurrentKind3447(string kind, string root, Dictionary<string, object> row)
        {
            row["fixture_scope"] = "3447 current NPC opt-in: assigned poses and World.Move probe, not real attack/ability events or continuous gameplay; source pivots are not physical contact.";
            SpriteSet set = null;
            // Runs the static checks under CoreGuarded, so an exception there leaves set null and
            // the coroutine stops here.
            CoreGuarded(() => { set = BankCurrentStatic3447(kind, row); }, "3447 " + kind + " current contract");
            if (set == null) yield break;

            string profile = null;
            // Takes the first profile whose sprite names this kind, in the dictionary's
            // enumeration order.
            foreach (KeyValuePair<string, FoeProfile> pair in GameData.Profiles)
            {
                if (pair.Value.sprite == kind) { profile = pair.Key; break; }
            }
            Check(profile != null, "3447 " + kind + " has an actual production Foe profile");
            if (profile == null) yield break;
            row["profile"] = profile;

            Vector2[] dirs = new Vector2[8];
            string[] views = new string[8];
            for (int d = 0; d < 8; d++)
            {
                dirs[d] = BankDirection1496(d);
                views[d] = Dirs.Names[V.DirIndex(dirs[d])];
            }
            // The clip lookups below use these view names, so two directions collapsing onto one
            // name would sample the same clip twice.
            Check(new HashSet<string>(views).Count == 8, "3447 " + kind + " eight distinct production directions");

            BankProbeFoe1496 lane = null;
            BankProbeFoe1496[] probes = new BankProbeFoe1496[8];
            List<object> samples = new List<object>();
            List<object> shots = new List<object>();
            row["body_samples"] = samples;
            row["boards"] = shots;
            // The finally block destroys the lane and any spawned probes however the coroutine
            // leaves, including each early yield break.
            try
            {
                lane = BankProbe1496(profile, hero.Position);
                if (lane == null) yield break;
                // The probe must draw with the exact bank verified above and not be owned by
                // EnemyLocomotion015.
                Check(ReferenceEquals(lane.Bank, set) && !EnemyLocomotion015.IsOwned(lane.Bank) && lane.Body.enabled,
                    "3447 " + kind + " actual production Foe uses the selected body bank, not a legacy walk owner");
                Check(Mathf.Abs(lane.Cycle - 104f) < 0.001f, "3447 " + kind + " current production stride cycle remains 104 world units");
                row["body_scale"] = lane.Scale;
                row["stride_world"] = lane.Cycle;

                Vector2 laneStart;
                // Needs an unobstructed start for the probe's radius; without one no walk samples
                // can be taken, so the kind stops.
                if (!BankLane1496(lane.radius, hero.Position, out laneStart))
                {
                    Check(false, "3447 " + kind + " real unobstructed numeric lane exists");
                    yield break;
                }
                for (int d = 0; d < 8; d++)
                {
                    Clip walk = set.Get("walk", views[d]);
                    // Clears the probe attack state before every pose reset so a previous state
                    // can't carry into the walk.
                    lane.ProbeAttackState3447 = null;
                    lane.ResetPose(laneStart, dirs[d], 0f);
                    List<object> sequence = new List<object>();
                    // Each step covers one frame's share of the 104-unit stride plus 0.001,
                    // landing just past a frame boundary: with 8 frames a step is 13.001 units and
                    // each step should show the next slot.
                    float step = lane.Cycle / walk.frames.Length + 0.001f;
                    float travel = 0f;
                    for (int t = 1; t <= walk.frames.Length; t++)
                    {
                        Vector2 moved = lane.ResolveStep(dirs[d] * step, 1f / walk.fps);
                        travel += moved.magnitude;
                        // After step t the body should show slot t mod n, so the last step wraps
                        // back to slot 0.
                        int slot = t % walk.frames.Length;
                        Check(lane.Body.sprite == walk.frames[slot] && lane.AnimDebug.StartsWith("walk_" + views[d] + " ", StringComparison.Ordinal),
                            "3447 " + kind + " actual World.Move walk " + views[d] + " slot " + slot);
                        sequence.Add(slot);
                    }
                    // Travel must equal the requested steps within 0.05, which fails if the lane
                    // blocked movement, and the phase must end near zero after a full stride.
                    Check(Mathf.Abs(travel - step * walk.frames.Length) < 0.05f && lane.Phase < 0.001f,
                        "3447 " + kind + " actual travel wraps its unmodified stride clock " + views[d]);
                    samples.Add(new Dictionary<string, object>
                    {
                        ["state"] = "World.Move walk",
                        ["view"] = views[d],
                        ["sequence"] = sequence,
                        ["travel"] = travel,
                        ["phase"] = lane.Phase
                    });
                }

                // The titan gets a board 2.1 times larger, spaced by its lane radius, while other
                // kinds use scale 1 and radius 16; the camera height and size below differ for it
                // too.
                float boardScale3491 = kind == "patchwork_titan" ? 2.1f : 1f;
                float boardRadius = kind == "patchwork_titan" ? lane.radius : 16f;
                // The lane probe is destroyed and nulled before the board probes spawn, so the
                // finally block won't destroy it a second time.
                Destroy(lane.gameObject);
                lane = null;
                Vector2 board;
                if (!BankBoard1496(boardRadius, hero.Position, dirs, out board, boardScale3491))
                {
                    Check(false, "3447 " + kind + " real visual board floor exists");
                    yield break;
                }
                for (int d = 0; d < 8; d++)
                {
                    probes[d] = BankProbe1496(profile, board + BankSlot1496(d, boardScale3491));
                    if (probes[d] == null) yield break;
                }
                cam.transform.position = new Vector3(board.x, board.y + (kind == "patchwork_titan" ? 200 : 140), -100f);
                cam.orthographicSize = kind == "patchwork_titan" ? 850 : 470;

                List<string> states = new List<string>(BankStates1496);
                // Only bleed_enforcer also samples its ability clip.
                if (kind == "bleed_enforcer") states.Add("ability");
                foreach (string state in states)
                {
                    int count = 0;
                    // Frames to sample follow the longest view's count; shorter views repeat their
                    // last slot, flagged as repeat_for_shorter_view in the sample.
                    foreach (string view in views)
                        count = Mathf.Max(count, set.Get(state, view).frames.Length);
                    for (int f = 0; f < count; f++)
                    {
                        for (int d = 0; d < 8; d++)
                        {
                            BankProbeFoe1496 probe = probes[d];
                            Clip clip = set.Get(state, views[d]);
                            int slot = Mathf.Min(f, clip.frames.Length - 1);
                            probe.ProbeAttackState3447 = null;
                            probe.PresentHurt(0.1f);
                            // Walk poses start one eighth into the slot's share of the stride;
                            // other states start at phase 0.
                            probe.ResetPose(board + BankSlot1496(d, boardScale3491), dirs[d],
                                state == "walk" ? (slot + 0.125f) / clip.frames.Length : 0f);
                            // The sample time sits one eighth into the slot: slot 2 at 8 fps gives
                            // 0.265625 seconds.
                            float time = (slot + 0.125f) / clip.fps;
                            if (state == "walk")
                            {
                                probe.ResolveStep(dirs[d] * 0.25f, 0.01f);
                            }
                            else if (state == "attack" || state == "ability")
                            {
                                probe.ProbeAttackState3447 = state;
                                probe.BeginAttack(dirs[d], 1.31f, 0.95f, false);
                                // Samples a quarter into the slot, capped at the last frame, and
                                // turns that frame into attack progress: a square-root rise to the
                                // release fraction at the contact frame, then a complementary
                                // curve to 1 at clip end. With release fraction 0.5, contact 4 and
                                // frame 1.25, progress is 0.5 × √(1.25/4) ≈ 0.28, so attackAnim is
                                // set to 72% of attackLength.
                                float frame = Mathf.Min(slot + 0.25f, clip.frames.Length - 1);
                                int contact = clip.Contact;
                                float progress = frame < contact
                                    ? probe.releaseFraction * Mathf.Sqrt(frame / contact)
                                    : probe.releaseFraction + (1f - probe.releaseFraction) * (1f - Mathf.Sqrt(1f - (frame - contact) / (clip.frames.Length - contact)));
                                probe.attackAnim = probe.attackLength * (1f - progress);
                                probe.UpdateAnimation(0f);
                            }
                            else if (state == "hurt")
                            {
                                probe.PresentHurt(1f);
                                probe.UpdateAnimation(time);
                            }
                            else if (state == "death")
                            {
                                probe.PresentDeath();
                                Check(probe.TickCorpse(time), "3447 " + kind + " corpse remains during actual clip sample");
                            }
                            else
                            {
                                probe.UpdateAnimation(time);
                            }
                            bool shown = probe.Body.enabled && probe.Body.sprite == clip.frames[slot]
                                && probe.AnimDebug.StartsWith(state + "_" + views[d] + " ", StringComparison.Ordinal);
                            Check(shown, "3447 " + kind + " production body " + state + "_" + views[d] + " slot " + slot);
                            Transform body = probe.Body.transform;
                            // Death frames must come from the authored clip alone, so the body
                            // child must keep zero offset, no rotation and the probe's plain
                            // scale.
                            if (state == "death")
                            {
                                Vector3 local = body.localPosition;
                                Check(local.sqrMagnitude < 1e-06f && Quaternion.Angle(body.localRotation, Quaternion.identity) < 0.001f
                                    && Vector3.Distance(body.localScale, new Vector3(probe.Scale, probe.Scale, 1f)) < 0.001f,
                                    "3447 " + kind + " authored corpse has no generic whole-body topple/lift/squash");
                            }
                            samples.Add(new Dictionary<string, object>
                            {
                                ["state"] = state,
                                ["view"] = views[d],
                                ["slot"] = slot,
                                ["repeat_for_shorter_view"] = f != slot,
                                ["shown"] = shown,
                                ["anim_debug"] = probe.AnimDebug,
                                ["body_alpha"] = probe.Body.color.a,
                                ["local_x"] = body.localPosition.x,
                                ["local_y"] = body.localPosition.y,
                                ["scale_x"] = body.localScale.x,
                                ["scale_y"] = body.localScale.y,
                                ["pivot_x"] = probe.Body.sprite.pivot.x,
                                ["pivot_y"] = probe.Body.sprite.pivot.y
                            });
                        }
                        // One capture per frame index, taken after all eight directions are posed,
                        // so each board shows the same state and index in every view.
                        yield return BankShot1496("current3447_" + kind + "_" + state + "_slot" + f, shots);
                    }
                }

                // Restarts death on every probe from phase 0 at its current position before the
                // timeline steps run.
                foreach (BankProbeFoe1496 probe in probes)
                {
                    probe.ProbeAttackState3447 = null;
                    probe.ResetPose(probe.Position, probe.facing, 0f);
                    probe.PresentDeath();
                }
                List<object> timeline = new List<object>();
                row["death_timeline"] = timeline;
                float hold = probes[0].CorpseHold3573;
                // Expected hold is 2.4 seconds for the titan and 1 second for every other kind.
                float expectedHold = kind == "patchwork_titan" ? 2.4f : 1f;
                Check(hold == expectedHold, "3573 " + kind + " actual production DeathHold equals the unchanged kind policy");
                foreach (BankProbeFoe1496 probe in probes)
                    Check(probe.CorpseHold3573 == hold, "3573 " + kind + " all eight probes share the actual hold");
                row["death_hold"] = hold;
                BankCurrentDeathStep3573(kind, set, probes, views, 0, 0f, hold, timeline);
                float lastSample = 0f;
                foreach (string view in views)
                {
                    Clip death = set.Get("death", view);
                    // The latest death sample sits a quarter frame before a clip's end: 10 frames
                    // at 12 fps gives 9.25 / 12 ≈ 0.77 seconds, which must fall inside the hold.
                    lastSample = Mathf.Max(lastSample, (death.frames.Length - 0.75f) / death.fps);
                }
                Check(lastSample < hold, "3447 " + kind + " pinned last death sample is inside unchanged actual DeathHold");
                // The time values passed for steps 1 and 2 add up to the hold; steps 3 and 4 then
                // pass 0.5 and 0.51.
                BankCurrentDeathStep3573(kind, set, probes, views, 1, lastSample, hold, timeline);
                BankCurrentDeathStep3573(kind, set, probes, views, 2, hold - lastSample, hold, timeline);
                BankCurrentDeathStep3573(kind, set, probes, views, 3, 0.5f, hold, timeline);
                BankCurrentDeathStep3573(kind, set, probes, views, 4, 0.51f, hold, timeline);
                // Waits two frames before the null checks, since Unity destroys objects after the
                // current frame's update and a destroyed object then compares equal to null.
                yield return Frames(2);
                foreach (BankProbeFoe1496 probe in probes)
                    Check(probe == null, "3447 " + kind + " production corpse object released");
                row["status"] = "MEASURED_ASSIGNED_STATE_FIXTURE_NOT_PHYSICAL_OR_REAL_EVENT_ACCEPTANCE";
                // The file is named bank1496_current3447_<kind>.json inside root.
                File.WriteAllText(Path.Combine(root, "bank1496_current3447_" + kind + ".json"), Json.Write(row));
            }
            finally
            {
                if (lane != null) Destroy(lane.gameObject);
                foreach (BankProbeFoe1496 probe in probes)
                {
                    if (probe != null) Destroy(probe.gameObject);
                }
            }
        }

        /// <summary>
        /// Sets up one fixed game state before any kind runs: a new game, continued through the
        /// menu, then stage 1 built with seed 1229 and held in pause with menus cleared.
        /// </summary>
        IEnumerator BankBody1496(string root, List<object> kinds)
        {
            NewGame("seltavik");
            yield return Frames(2);
            menus.PendingContinue.Invoke();
            mode = GameMode.Pause;
            menus.Clear();
            stage = Prefs.stage = 1;
            Prefs.seeds["1"] = 1229;
            BuildStage();
            mode = GameMode.Pause;
            menus.Clear();
            yield return Frames(3);
            // Each row is added to kinds before its coroutine runs, so a kind that stops early
            // still leaves a partly filled row.
            foreach (string kind in BankKinds1496)
            {
                var kindRow = new Dictionary<string, object> { ["kind"] = kind };
                kinds.Add(kindRow);
                yield return BankKind1496(kind, root, kindRow);
            }
            // The current-kind pass runs only when BankCurrentRequested3447 returns true.
            if (BankCurrentRequested3447())
            {
                foreach (string kind in BankCurrentKinds3447)
                {
                    var kindRow = new Dictionary<string, object> { ["kind"] = kind };
                    kinds.Add(kindRow);
                    yield return BankCurrentKind3447(kind, root, kindRow);
                }
            }
        }

        /// <summary>
        /// Index i gives angle -i·π/4: 0 gives 0 and 2 gives -π/2, so the eight indices step 45
        /// degrees apart in the negative direction.
        /// </summary>
        static Vector2 BankDirection1496(int index)
        {
            return V.FromAngle(-index * 3.1415927f / 4f);
        }

        /// <summary>
        /// Lays eight slots in two rows of four: x is -405, -135, 135, 405 and y is 170 for indices
        /// 0–3 and -170 for 4–7, all multiplied by the board scale, so index 0 sits at x -850.5 on
        /// the titan's 2.1 board.
        /// </summary>
        static Vector2 BankSlot1496(int index, float boardScale3491 = 1f)
        {
            return new Vector2((index % 4 - 1.5f) * 270f * boardScale3491, (index < 4 ? 170f : -170f) * boardScale3491);
        }
    }
}
