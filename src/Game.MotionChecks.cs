/*
 * Self-checks on the Game partial class that test how the hero's animation looks on screen. They
 * read the hero's walk surface back from the GPU and render its body alone, compare arm pixels
 * between two captures, and confirm that pose-only updates leave gameplay values as they were.
 * They also time presentation decay across split and unsplit steps, follow gait phase across
 * direction changes and attacks, and audit every sprite set into a JSON catalog. All routines work
 * on the shared `hero` field, reaching its private members by string name through MotionGet and
 * MotionSet. MotionGameplaySnapshot is taken before a pose change, and MotionGameplayUnchanged
 * compares a fresh snapshot against it afterwards. The pixel routines save RenderTexture.active
 * and restore it, and destroy their temporary objects, inside finally blocks.
 */
using System;
using System.Collections.Generic;
using System.IO;
using UnityEngine;

namespace SeltaVik
{
    public partial class Game : MonoBehaviour
    {
        /// <summary>
        /// Runs three GPU checks on one human figure. It copies owner.Surface to the CPU and counts
        /// opaque pixels above and below a pivot-based row, then looks for painted sole pixels near
        /// the stance foot's contact point. Last, it renders only the hero's body renderer through
        /// a temporary camera and counts the visible pixels. When capture is non-null, both images
        /// are saved as PNGs.
        /// </summary>
        void MotionHumanPixels005(HumanWalkPresentation005 owner, string label, string capture = null)
        {
            // Without a visible surface there is nothing to read back, so a failing Check is
            // recorded and every later step is skipped.
            if (owner == null || !owner.Visible || !owner.Surface)
            {
                Check(false, label + " visible surface exists");
                return;
            }
            // The renderer comes from `hero`, not from owner, so owner must be the hero's own
            // presentation for the binding check below to pass.
            var body = MotionGet<SpriteRenderer>(hero, "body");
            var rendered = new MaterialPropertyBlock();
            body.GetPropertyBlock(rendered);
            // Checking the property block's _MainTex against owner.Surface shows that the renderer
            // draws the surface itself. An enabled sprite with near-zero alpha (0.05 or less) also
            // fails.
            Check(body.enabled && body.sprite == owner.Visual && body.color.a > 0.05f && rendered.GetTexture(Shader.PropertyToID("_MainTex")) == owner.Surface,
                  label + " final body renderer is enabled and bound to its complete figure");
            // Global GPU state and the body's layer are captured here so the finally block can put
            // them back even if a read, Check or file write throws.
            RenderTexture oldTexture = RenderTexture.active;
            bool oldSrgbWrite = GL.sRGBWrite;
            Texture2D read = null, render = null;
            RenderTexture target = null;
            GameObject cameraObject = null;
            int savedLayer = body.gameObject.layer;
            try
            {
                read = new Texture2D(owner.Surface.width, owner.Surface.height, TextureFormat.RGBA32, false);
                RenderTexture.active = owner.Surface;
                // ReadPixels copies from whatever RenderTexture.active is, which is why the
                // surface is made active first.
                read.ReadPixels(new Rect(0, 0, read.width, read.height), 0, 0);
                read.Apply();
                int upper = 0, lower = 0;
                Color32[] colors = read.GetPixels32();
                // Rows at or above this value count as upper. Example: with pivot.y = 40 the split
                // is 128, so rows 128 and higher are upper and rows 0–127 are lower.
                float authoredFigureCenter = owner.Visual.pivot.y + 88f;
                // GetPixels32 is row-major from the bottom row, so index y * width + x is row y
                // counted upward. Only pixels with alpha above 32 are counted.
                for (int y = 0; y < read.height; y++)
                    for (int x = 0; x < read.width; x++)
                        if (colors[y * read.width + x].a > 32)
                        {
                            if (y >= authoredFigureCenter) upper++; else lower++;
                        }
                // Both halves must hold real coverage: more than 300 opaque pixels above the split
                // and more than 150 below it.
                Check(upper > 300 && lower > 150, label + " GPU pixels retain torso and legs; upper=" + upper + " lower=" + lower);
                // The foot to test follows the current stance, so the sole is looked for under
                // whichever foot is bearing weight.
                Vector2 contact = owner.LeftStance ? owner.LeftFoot : owner.RightFoot;
                int painted = 0;
                // Converts the contact y into a texture row. Example: pivot.y 40 and contact.y 250
                // give row 22, and rows 18–26 are scanned. Columns span contact.x ±24, and both
                // ranges are clamped to the texture, so at most 9×49 pixels are examined.
                int footStart = Mathf.RoundToInt(owner.Visual.pivot.y + 232f - contact.y);
                for (int y = Mathf.Max(0, footStart - 4); y <= Mathf.Min(read.height - 1, footStart + 4); y++)
                    for (int x = Mathf.Max(0, Mathf.RoundToInt(contact.x) - 24); x <= Mathf.Min(read.width - 1, Mathf.RoundToInt(contact.x) + 24); x++)
                        if (colors[y * read.width + x].a > 24) painted++;
                // More than two pixels with alpha above 24 in that window are enough to count the
                // sole as painted.
                Check(painted > 2, label + " actual painted support sole is present near its contact target; pixels=" + painted);
                // An off-screen 256×320 colour target with a 16-bit depth buffer. It is created
                // before the camera draws into it.
                target = new RenderTexture(256, 320, 16, RenderTextureFormat.ARGB32);
                target.Create();
                cameraObject = new GameObject("Motion005 actual-body camera");
                var camera = cameraObject.AddComponent<Camera>();
                // The camera is disabled so it draws only when Render is called below, not during
                // normal frame rendering.
                camera.enabled = false;
                camera.orthographic = true;
                // orthographicSize is half the visible height, so 0.52 of the body's height leaves
                // about 4% margin overall. Example: bounds height 2 gives size 1.04 and a view
                // 2.08 units tall.
                camera.orthographicSize = body.bounds.size.y * 0.52f;
                camera.aspect = (float)target.width / target.height;
                camera.clearFlags = CameraClearFlags.SolidColor;
                camera.backgroundColor = Color.clear;
                // Only layer 31 is drawn. The body is moved onto that layer just before rendering,
                // so it is drawn without the rest of the scene, though anything else already on
                // layer 31 would also appear.
                camera.cullingMask = 1 << 31;
                // The camera is centred on the body's bounds and placed at z −20, inside the
                // 0.01–100 clip range set next.
                camera.transform.position = new Vector3(body.bounds.center.x, body.bounds.center.y, -20f);
                camera.nearClipPlane = 0.01f;
                camera.farClipPlane = 100f;
                camera.targetTexture = target;
                // This must happen before Render, otherwise the culling mask would exclude the
                // body. The finally block restores the saved layer.
                body.gameObject.layer = 31;
                camera.Render();
                render = new Texture2D(target.width, target.height, TextureFormat.RGBA32, false);
                RenderTexture.active = target;
                render.ReadPixels(new Rect(0, 0, target.width, target.height), 0, 0);
                render.Apply();
                int visible = 0;
                foreach (Color32 color in render.GetPixels32())
                    if (color.a > 32) visible++;
                // More than 500 of the 81,920 target pixels must have alpha above 32.
                Check(visible > 500, label + " actual body layer renders visible pixels=" + visible);
                if (capture != null)
                {
                    // The surface readback and the isolated body render are saved side by side
                    // under the capture name for inspection.
                    File.WriteAllBytes(Path.Combine(OutDir(), capture + "_surface.png"), read.EncodeToPNG());
                    File.WriteAllBytes(Path.Combine(OutDir(), capture + "_body.png"), render.EncodeToPNG());
                    Log("MOTION_PIXELS005 " + capture + " upper=" + upper + " lower=" + lower + " actual_body=" + visible);
                }
            }
            finally
            {
                // Runs even after a failure, so the body never stays on layer 31 and the previous
                // active render target returns.
                body.gameObject.layer = savedLayer;
                RenderTexture.active = oldTexture;
                GL.sRGBWrite = oldSrgbWrite;
                // Unity's implicit bool test is false for null and for destroyed objects, so
                // cleanup also covers objects that were never created because an earlier step
                // threw.
                if (cameraObject) UnityEngine.Object.Destroy(cameraObject);
                if (target)
                {
                    // Release frees the GPU buffers before the managed RenderTexture object is
                    // destroyed.
                    target.Release();
                    UnityEngine.Object.Destroy(target);
                }
                if (read) UnityEngine.Object.Destroy(read);
                if (render) UnityEngine.Object.Destroy(render);
            }
        }
        /// <summary>
        /// Returns a CPU copy of owner.Surface's pixels, bottom row first. owner and owner.Surface
        /// must be non-null. The temporary texture is destroyed in finally, and the returned array
        /// is a new array that remains valid after that.
        /// </summary>
        Color32[] MotionReadHumanSurface016(HumanWalkPresentation005 owner)
        {
            RenderTexture oldTexture = RenderTexture.active;
            Texture2D read = null;
            try
            {
                read = new Texture2D(owner.Surface.width, owner.Surface.height, TextureFormat.RGBA32, false);
                RenderTexture.active = owner.Surface;
                read.ReadPixels(new Rect(0, 0, read.width, read.height), 0, 0);
                read.Apply();
                return read.GetPixels32();
            }
            finally
            {
                RenderTexture.active = oldTexture;
                if (read) UnityEngine.Object.Destroy(read);
            }
        }
        /// <summary>
        /// Compares two surface readbacks, such as the two captures of opposite stride phases. A
        /// pixel counts as changed when its summed RGBA difference exceeds 24 and either alpha
        /// exceeds 40. Changes in top-down rows 20–71 are counted as face changes. Changes from row
        /// 94 down, outside columns 115–142, are counted as arm changes. Rows 72–93 and that
        /// central column band are ignored.
        /// </summary>
        void MotionHumanArmsPixels016(Color32[] first, Color32[] second, string label)
        {
            int changed = 0, faceChanged = 0;
            for (int y = 20; y < 144; y++)
                for (int x = 0; x < 256; x++)
                {
                    // Rows are counted from the top, and GetPixels32 starts at the bottom row, so
                    // the row index is flipped. Both arrays must be at least
                    // 256×320; the rows read stop at 144.
                    int i = (320 - 1 - y) * 256 + x;
                    Color32 a = first[i], b = second[i];
                    // The sum ranges from 0 to 1020. Example: (100,100,100,200) against
                    // (110,105,100,200) gives 15, which is skipped.
                    int difference = Mathf.Abs(a.r - b.r) + Mathf.Abs(a.g - b.g) + Mathf.Abs(a.b - b.b) + Mathf.Abs(a.a - b.a);
                    if (difference <= 24 || Mathf.Max(a.a, b.a) <= 40) continue;
                    if (y < 72) faceChanged++;
                    else if (y >= 94 && (x < 115 || x > 142)) changed++;
                }
            // The arms must visibly move (more than 60 changed pixels) while the face stays almost
            // fixed (fewer than 8).
            Check(changed > 60, label + " actual GPU painted arms move across opposite stride phases; changed=" + changed);
            Check(faceChanged < 8, label + " accepted face/head pixels remain stable; changed=" + faceChanged);
        }

        // ---------------------------------------------------- motion contracts
        Dictionary<string, object> MotionGameplaySnapshot()
        {
            // Boxed values make object.Equals in MotionGameplayUnchanged an exact comparison. The
            // cooldown array is cloned so later changes to the hero's array do not alter the
            // snapshot.
            return new Dictionary<string, object>
            {
                {"hp", hero.hp}, {"resource", hero.resource}, {"attack_timer", hero.attackTimer},
                {"attack_anim", hero.attackAnim}, {"attack_length", hero.attackLength},
                {"release_fraction", hero.releaseFraction}, {"stagger", hero.stagger}, {"invincible", hero.invincible},
                {"position_x", hero.Position.x}, {"position_y", hero.Position.y},
                {"facing_x", hero.facing.x}, {"facing_y", hero.facing.y},
                {"aim_x", hero.attackFacing.x}, {"aim_y", hero.attackFacing.y}, {"radius", hero.radius},
                {"projectiles", projectiles.Count}, {"zones", zones.Count}, {"foes", foes.Count},
                {"pending", CoreGet<object>("pending", hero)}, {"release_wait", CoreGet<float>("releaseWait", hero)},
                {"cooldowns", (float[])hero.cooldowns.Clone()}
            };
        }

        /// <summary>
        /// Takes a new snapshot and checks each key in `before`. Cooldowns are compared element by
        /// element within 0.001, and every other value must be exactly equal. Callers may overwrite
        /// entries in `before` to state an expected new value, as the action loop does with
        /// attack_anim.
        /// </summary>
        void MotionGameplayUnchanged(Dictionary<string, object> before, string label)
        {
            var after = MotionGameplaySnapshot();
            foreach (var item in before)
            {
                if (item.Key == "cooldowns")
                {
                    var previous = (float[])item.Value;
                    var now = (float[])after[item.Key];
                    // Loops over the earlier array's length, so the current cooldown array must be
                    // at least that long.
                    for (int i = 0; i < previous.Length; i++) MotionNear(now[i], previous[i], label + " cooldown " + i, 0.001f);
                }
                else Check(object.Equals(item.Value, after[item.Key]), label + " authoritative " + item.Key + " unchanged");
            }
        }

        void MotionClockChecks()
        {
            // State function purity: a quiescent repeated zero refresh, and later
            // quiescent samples before and after a positive interval, do not change
            // the visible scale/aim/presentation history. The positive interval does.
            hero.attackAnim = 0f; hero.stagger = 0f; MotionSet(hero, "poseRecovery", 0f);
            MotionSet(hero, "travelVelocity", Vector2.zero); hero.UpdateAnimation(0f);
            // Known non-zero values are set so that any change caused by a zero-length update can
            // be detected.
            MotionSet(hero, "presentationClock", 123f); MotionSet(hero, "impactPunch", 0.8f); MotionSet(hero, "hitSquash", 0.7f); MotionSet(hero, "leanAngle", 1.4f);
            hero.UpdateAnimation(0f);
            var body = MotionGet<SpriteRenderer>(hero, "body");
            Vector3 scale = body.transform.localScale;
            Quaternion rotation = body.transform.localRotation;
            var before = MotionGameplaySnapshot();
            // Sixteen zero-dt refreshes must behave like none: clock, punch, squash, transform and
            // gameplay values must all stay the same.
            for (int i = 0; i < 16; i++) hero.UpdateAnimation(0f);
            MotionNear(MotionGet<float>(hero, "presentationClock"), 123f, hero.kind + " zero-dt clock", 0.001f);
            MotionNear(MotionGet<float>(hero, "impactPunch"), 0.8f, hero.kind + " zero-dt punch", 0.001f);
            MotionNear(MotionGet<float>(hero, "hitSquash"), 0.7f, hero.kind + " zero-dt hit response", 0.001f);
            // When any of these presentation paths is active, lean is expected to be 0 after the
            // refresh. Otherwise the seeded 1.4 must survive.
            bool leanOwned = hero.CompleteStaff029Visible || hero.LightstormOwner019Visible || MotionGet<SpriteSet>(hero, "sprites").PaintedHero027;
            MotionNear(MotionGet<float>(hero, "leanAngle"), leanOwned ? 0f : 1.4f, hero.kind + " zero-dt lean", 0.001f);
            Check(body.transform.localScale == scale && body.transform.localRotation == rotation, hero.kind + " repeated zero-dt refresh has identical visible scale/rotation");
            MotionGameplayUnchanged(before, hero.kind + " zero-dt sampling");
            // One 0.04 s step must advance the clock by exactly 0.04, take punch from 0.8 to 0.52
            // and squash from 0.7 to 0.34, and leave gameplay values unchanged.
            hero.UpdateAnimation(0.04f);
            float expectedPunch = MotionGet<float>(hero, "impactPunch");
            float expectedSquash = MotionGet<float>(hero, "hitSquash");
            float expectedLean = MotionGet<float>(hero, "leanAngle");
            MotionNear(MotionGet<float>(hero, "presentationClock"), 123.04f, hero.kind + " simulation presentation clock", 0.001f);
            MotionNear(expectedPunch, 0.52f, hero.kind + " single-step reaction decay", 0.001f);
            MotionNear(expectedSquash, 0.34f, hero.kind + " single-step hit decay", 0.001f);
            MotionGameplayUnchanged(before, hero.kind + " positive-dt pose only");
            // Reseeds the same values and splits the 0.04 s step into 0.02 + 0 + 0.02. The results
            // must match the single-step ones, so decay depends on total elapsed time and not on
            // how it is divided. Lean is compared against its measured value, not a constant.
            MotionSet(hero, "presentationClock", 123f); MotionSet(hero, "impactPunch", 0.8f); MotionSet(hero, "hitSquash", 0.7f); MotionSet(hero, "leanAngle", 1.4f);
            hero.UpdateAnimation(0.020f); hero.UpdateAnimation(0f); hero.UpdateAnimation(0.020f);
            MotionNear(MotionGet<float>(hero, "presentationClock"), 123.04f, hero.kind + " partition clock", 0.001f);
            MotionNear(MotionGet<float>(hero, "impactPunch"), expectedPunch, hero.kind + " partition punch", 0.001f);
            MotionNear(MotionGet<float>(hero, "hitSquash"), expectedSquash, hero.kind + " partition hit response", 0.001f);
            MotionNear(MotionGet<float>(hero, "leanAngle"), expectedLean, hero.kind + " partition lean", 0.001f);
        }

        void MotionGaitAndTransitionChecks()
        {
            // Gait is normalized by actual measured displacement, not speed or nominal dt.
            MotionSet(hero, "stridePhase", 0.37f);
            float mapLength = MotionGet<float>(hero, "strideLength");
            MotionTravel(hero, new Vector2(mapLength * 0.2f, 0f), 0.1f);
            MotionNear(MotionGet<float>(hero, "stridePhase"), 0.57f, hero.kind + " measured distance controls gait", 0.001f);
            MotionTravel(hero, Vector2.zero, 0.1f);
            MotionNear(MotionGet<float>(hero, "stridePhase"), 0.57f, hero.kind + " blocked/no displacement keeps gait phase", 0.001f);
            foreach (string direction in Dirs.Names)
            {
                // Direction index i maps to angle −i·π/4, so each successive name in Dirs.Names is
                // 45° further in the negative direction. Example: index 2 gives −π/2.
                Vector2 v = V.FromAngle(-Array.IndexOf(Dirs.Names, direction) * Mathf.PI / 4f);
                hero.attackAnim = 0f; hero.stagger = 0f; MotionSet(hero, "poseRecovery", 0f);
                // A non-zero velocity puts the pose in the moving state. Because the update uses
                // dt 0, the phase must still read 0.57 after the facing changes.
                MotionSet(hero, "travelVelocity", v * 120f);
                hero.facing = v;
                hero.UpdateAnimation(0f);
                MotionNear(MotionGet<float>(hero, "stridePhase"), 0.57f, hero.kind + " rapid view change keeps gait phase " + direction, 0.001f);
                MotionOneVisiblePose(hero, hero.kind + " moving " + direction);
                // Saved because BeginAttack starts a new action, and restored at the end of each
                // direction so later directions start from the same length.
                float actionLength = hero.attackLength;
                hero.BeginAttack(v, 0.4f, 0.12f, false);
                var beforeAction = MotionGameplaySnapshot();
                for (int phase = 0; phase < 5; phase++)
                {
                    // Samples attack_anim at 0.40, 0.32, 0.24, 0.16 and 0.08. The same value is
                    // written into the snapshot so the only allowed gameplay difference is the one
                    // this loop makes.
                    float time = 0.4f - phase * 0.08f;
                    hero.attackAnim = time;
                    beforeAction["attack_anim"] = time;
                    hero.UpdateAnimation(0f);
                    MotionOneVisiblePose(hero, hero.kind + " moving action " + direction + " phase " + phase);
                    MotionGameplayUnchanged(beforeAction, hero.kind + " action sampling " + direction + " phase " + phase);
                }
                // For paladin, the expected presentation depends on the sprite bank: without the
                // new-bank intent the moving composite frame must exist, and with it
                // MotionPaladinNewBank2725 applies the stricter rules.
                if (hero.kind == "paladin" && !Actor.PaladinNewBankIntent2743(MotionGet<SpriteSet>(hero, "sprites")))
                    Check(MotionGet<Sprite>(hero, "movingCompositeFrame") != null, "Darius keeps approved exact-pixel single-equipment compositor " + direction);
                else if (hero.kind == "paladin")
                    MotionPaladinNewBank2725(direction);
                // Each direction ends by checking that leaving the action gives one visible pose,
                // and that a 0.10 stagger also does. The state is then cleared for the next
                // direction.
                hero.attackAnim = 0f; MotionSet(hero, "poseRecovery", 0f); MotionSet(hero, "travelVelocity", Vector2.zero); hero.UpdateAnimation(0f);
                MotionOneVisiblePose(hero, hero.kind + " stop/action exit " + direction);
                hero.stagger = 0.10f; hero.UpdateAnimation(0f);
                MotionOneVisiblePose(hero, hero.kind + " hurt boundary " + direction);
                hero.stagger = 0f; hero.attackLength = actionLength;
            }
            hero.attackAnim = 0f; MotionSet(hero, "poseRecovery", 0f);
        }

        void MotionCatalogChecks()
        {
            // Starts from a fixed list of actor sets and adds each profile's sprite name not
            // already listed, so every set appears once.
            var actorNames = new List<string>(new[] { "seltavik", "angela", "paladin", "lyra", "lyra_mech", "codebreaker", "sam_warden69", "patchwork_titan", "patchwork_fighter", "carnage_dragon", "carnage_fusion", "bleed_gamer", "bleed_enforcer", "bleed_trooper" });
            foreach (var profile in GameData.Profiles.Values)
                if (!actorNames.Contains(profile.sprite)) actorNames.Add(profile.sprite);
            var rows = new List<object>();
            foreach (string name in actorNames)
            {
                SpriteSet set = SpriteLibrary.Get(name);
                // Every set must resolve all twelve states in every direction. Only idle, walk,
                // attack, hurt and death must resolve to their exact clip. Other states may fall
                // back to a resolved direction or clip.
                foreach (string state in new[] { "idle", "walk", "attack", "hurt", "death", "cast", "dash", "parry", "stun", "spawn", "despawn", "transform" })
                    foreach (string requestedDirection in Dirs.Names)
                    {
                        string direction;
                        var resolved = set.Resolve(state, requestedDirection, out direction);
                        bool exact = set.TryGetExact(state, requestedDirection, out Clip exactClip);
                        Check(resolved != null && resolved.frames.Length > 0, name + " resolves " + state + "_" + requestedDirection);
                        if (resolved == null) continue;
                        if (state == "idle" || state == "walk" || state == "attack" || state == "hurt" || state == "death")
                            Check(exact && exactClip == resolved, name + " basic state exact resolution " + state + "_" + requestedDirection);
                        // Counts distinct painted crops. Each frame is compared with the crops
                        // kept so far through SamePaintedFrame, which makes the count quadratic in
                        // the number of frames.
                        var uniqueCrops = new List<Sprite>();
                        foreach (Sprite frame in resolved.frames)
                        {
                            Check(frame != null, name + " non-null frame " + direction);
                            if (frame == null) continue;
                            bool seen = false;
                            foreach (Sprite earlier in uniqueCrops) if (SpriteSet.SamePaintedFrame(earlier, frame)) { seen = true; break; }
                            if (!seen) uniqueCrops.Add(frame);
                        }
                        rows.Add(new Dictionary<string, object>
                        {
                            {"kind", name}, {"requested", state + "_" + requestedDirection}, {"resolved", direction},
                            {"exact", exact}, {"slots", resolved.frames.Length}, {"unique_source_crops", uniqueCrops.Count},
                            {"authored_articulated_pose_count", null}, {"contact", resolved.Contact},
                            {"fps_metadata", resolved.fps}, {"loop", resolved.loop}, {"stride_world_metadata", resolved.strideWorld}
                        });
                    }
            }
            // The catalog records one row per set, state and requested direction, together with
            // the resolved direction and clip metadata. authored_articulated_pose_count is left
            // null.
            File.WriteAllText(Path.Combine(OutDir(), "motion_clip_catalog.json"), Json.Write(new Dictionary<string, object>
            {
                {"method", "Actual current SpriteLibrary resolution/source rectangles; no pose-quality or new pixel-hash claim"},
                {"actor_sets", actorNames.Count}, {"clips", rows},
                {"companions_and_NPCs", "Separate renderers; not falsely counted as Actor clip states"}
            }));
            SpriteSet paladin = SpriteLibrary.Get("paladin");
            Check(paladin.TryGetExact("walk", "W", out Clip darius), "Repeated Darius source walk exists");
            // Without the new-bank intent, the walk clip must contain at least one pair of slots
            // with the same painted crop. With the intent, the full bank audit runs instead.
            if (darius != null && !Actor.PaladinNewBankIntent2743(paladin))
            {
                bool anyRepeat = false;
                for (int i = 0; i < darius.frames.Length; i++)
                    for (int j = i + 1; j < darius.frames.Length; j++)
                        anyRepeat |= SpriteSet.SamePaintedFrame(darius.frames[i], darius.frames[j]);
                Check(anyRepeat, "Repeated Darius slots recognized as the same painted crop, not new articulation");
            }
            else if (Actor.PaladinNewBankIntent2743(paladin)) MotionPaladinBankCatalog2725(paladin);
            foreach (string name in actorNames)
            {
                SpriteSet set = SpriteLibrary.Get(name);
                if (set.PaintedHero027) MotionPaintedBankCatalog027(name, set);
            }
            // Two nulls must not count as the same artwork, so a missing frame never matches
            // another missing frame.
            Check(!SpriteSet.SamePaintedFrame(null, null), "Null is not compatible artwork");
            Log("MOTION_CATALOG actor_sets=" + actorNames.Count + " resolved_rows=" + rows.Count + "; semantic fallback rows are probes, not newly authored usable clips");
        }

        /// <summary>
        /// Audits each direction's thirteen expected keys: idle, hurt, death, walk, attack and
        /// moving_attack0–7. It then counts every clip whose family is one of these. 104 is 13 keys
        /// × 8 directions. 664 slots is (1+1+1+8+8+8×8) = 83 per direction × 8.
        /// </summary>
        void MotionPaladinBankCatalog2725(SpriteSet bank)
        {
            foreach (string dir in Dirs.Names)
            {
                MotionPaladinClip2743(bank, "idle_" + dir, "0", 6f, true, false);
                MotionPaladinClip2743(bank, "hurt_" + dir, "0", 6f, false, false);
                MotionPaladinClip2743(bank, "death_" + dir, "0", 6f, false, false);
                MotionPaladinClip2743(bank, "walk_" + dir, "0,1,2,3,4,5,6,7", 14.8f, true, false);
                MotionPaladinClip2743(bank, "attack_" + dir, "0,0,1,1,1,1,2,2", 24f, false, true);
                for (int slot = 0; slot < 8; slot++)
                    MotionPaladinClip2743(bank, "moving_attack" + slot + "_" + dir, "0,0,1,1,1,1,2,2", 24f, false, true);
            }
            int bases = 0, slots = 0;
            foreach (var item in bank.clips)
            {
                // The family is the key up to its last underscore, so "moving_attack3_W" becomes
                // "moving_attack3", which matches the StartsWith test. A key with no underscore,
                // or one starting with an underscore, is used whole.
                int split = item.Key.LastIndexOf('_');
                string family = split > 0 ? item.Key.Substring(0, split) : item.Key;
                if (family == "idle" || family == "walk" || family == "attack" || family == "hurt" || family == "death" || family.StartsWith("moving_attack", StringComparison.Ordinal))
                {
                    bases++; slots += item.Value != null && item.Value.frames != null ? item.Value.frames.Length : 0;
                }
            }
            Check(bases == 104 && slots == 664, "Darius new bank has 104 basic+moving keys and 664 slots actual=" + bases + "/" + slots);
            Check(Actor.PaladinMovingBank2725(bank), "Darius new-intent bank is the complete validated bank (otherwise whole action frames and no legacy gear)");
        }

        /// <summary>
        /// Converts the clip's frames into an alias string in which each frame is replaced by the
        /// index of the first painted-equivalent frame before it. Example: frames A,A,B,B,B,B,C,C
        /// give "0,0,1,1,1,1,2,2". The string must match `aliases` exactly, fps and loop must
        /// match, and the raw contact field must be −1. For action clips, the Contact property must
        /// also be 2.
        /// </summary>
        void MotionPaladinClip2743(SpriteSet bank, string key, string aliases, float fps, bool loop, bool action)
        {
            bool exists = bank.clips.TryGetValue(key, out Clip clip) && clip != null && clip.frames != null;
            bool complete = exists;
            var literal = new List<string>();
            var uniqueTextures = new List<Sprite>();
            // The `exists` guard stops the loop before clip.frames is read when the key is absent
            // or the clip is incomplete.
            for (int i = 0; exists && i < clip.frames.Length; i++)
            {
                Sprite frame = clip.frames[i];
                complete &= frame != null;
                int found = -1;
                for (int j = 0; j < uniqueTextures.Count && found < 0; j++) if (SpriteSet.SamePaintedFrame(uniqueTextures[j], frame)) found = j;
                if (found < 0) { found = uniqueTextures.Count; uniqueTextures.Add(frame); }
                literal.Add(found.ToString(System.Globalization.CultureInfo.InvariantCulture));
            }
            string actualAliases = string.Join(",", literal);
            Check(exists && complete && actualAliases == aliases && clip.fps == fps && clip.loop == loop && clip.contact == -1 && (!action || clip.Contact == 2),
                  "Darius new bank " + key + " literal aliases " + aliases + " fps " + fps.ToString(System.Globalization.CultureInfo.InvariantCulture)
                  + " loop " + loop + " no explicit contact; actual " + (exists ? actualAliases + " fps " + clip.fps.ToString(System.Globalization.CultureInfo.InvariantCulture) + " loop " + clip.loop + " contact " + clip.contact : "missing"));
        }

        void MotionPaladinNewBank2725(string dir)
        {
            SpriteSet bank = MotionGet<SpriteSet>(hero, "sprites");
            // An incomplete bank must fall back to the whole action frame: no composite frame, no
            // separate legs sprite, and the body showing fullFrame.
            if (!Actor.PaladinMovingBank2725(bank))
            {
                Check(MotionGet<Sprite>(hero, "movingCompositeFrame") == null && MotionGet<Sprite>(hero, "legsSprite") == null
                      && MotionGet<SpriteRenderer>(hero, "body").sprite == MotionGet<Sprite>(hero, "fullFrame"),
                      "Darius incomplete new-intent bank keeps the whole action frame " + dir + ", no legacy compositor or crop");
                return;
            }
            // Forward uses the live stride phase; when stepping back the alias
            // row is read with the stride phase reversed.
            float gait = MotionGet<float>(hero, "stridePhase");
            // Phase × 8 is floored and clamped to 0–7. Example: gait 0.57 gives alias 4 forward,
            // and 1 − 0.57 = 0.43 gives alias 3 when stepping back.
            int alias = Mathf.Clamp(Mathf.FloorToInt((MotionGet<bool>(hero, "backstep") ? 1f - gait : gait) * 8f), 0, 7);
            // The displayed slot comes from debugFrame and is clamped to the clip's frame range
            // before the shown sprite is compared with it.
            int slot = MotionGet<int>(hero, "debugFrame");
            bool exact = bank.TryGetExact("moving_attack" + alias, dir, out Clip owner) && owner.frames.Length > 0;
            Sprite shown = MotionGet<Sprite>(hero, "movingCompositeFrame");
            Check(exact && shown != null && shown == owner.frames[Mathf.Clamp(slot, 0, owner.frames.Length - 1)]
                  && MotionGet<Sprite>(hero, "legsSprite") == null,
                  "Darius new bank shows exact authored moving_attack" + alias + "_" + dir + " slot " + slot + ", no legacy compositor or crop");
        }
    }
}
