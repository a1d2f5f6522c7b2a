/*
 * Probes an enemy's walking, turning, stopping and action animations by driving a probe actor,
 * asserting through Check and recording one dictionary row per sample in enemyMotionRows015.
 * EnemyRenderedPose015 renders the actor's body hierarchy alone into an offscreen texture,
 * measures opaque and sole pixels, writes a PNG under OutDir() and returns the row that callers
 * extend with their own keys. EnemyOriginalBefore015 captures walking frames from the baseline
 * bank, and EnemyDirectionalTravel015 walks the actor through eight directions, eight frames and
 * four subticks, checking pose selection, stance, leg sources and planted-contact drift.
 * EnemyActionTransitions015 checks that attack, hurt and death show baseline frames with the
 * walking mesh released. Counters such as enemyMotionImages015 and enemyMotionPixels015 are shared
 * fields that these methods increment.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using UnityEngine;

namespace SeltaVik
{
    public partial class Game
    {
        /// <summary>
        /// Renders the actor's whole renderer hierarchy at two texture pixels per canvas pixel
        /// through a temporary disabled camera. It checks for painted pixels, counts alpha around
        /// the projected support point and finds an alpha-weighted sole patch, then writes the
        /// image and returns a row. With measureContact set, it also runs the support-pixel probe
        /// and asserts contact. On frames 0 and 4 at subtick 0 it additionally runs the shadow
        /// probe. Every temporary object and global render state is undone in the finally block.
        /// </summary>
        private Dictionary<string, object> EnemyRenderedPose015(
            EnemyMotionProbeFoe015 actor,
            string kind,
            string direction,
            int frame,
            int subtick,
            Vector2 supportLocal,
            bool measureContact = true,
            EnemyLocomotion015.Metadata reviewMetadata = null)
        {
            // A caller can pass metadata explicitly, as the before-capture does for the baseline
            // bank. Otherwise it is looked up from the actor's bank, and a missing entry throws
            // before any render state is touched.
            EnemyLocomotion015.Metadata metadata = reviewMetadata;
            if (metadata == null && !EnemyLocomotion015.TryMetadata(actor.Bank, out metadata))
                throw new InvalidOperationException("Owned render metadata missing: " + kind);
            SpriteRenderer body = actor.Body;
            // Stores each renderer's GameObject once with its current layer, since several
            // renderers can share one object. The finally block uses this map to put every layer
            // back after the temporary move to layer 31.
            var ownerLayers = new Dictionary<GameObject, int>();
            foreach (Renderer component in body.GetComponentsInChildren<Renderer>(true))
                if (!ownerLayers.ContainsKey(component.gameObject))
                    ownerLayers.Add(component.gameObject, component.gameObject.layer);
            // RenderTexture.active is overwritten before ReadPixels, so it and the sRGB write flag
            // are saved here and restored in the finally block.
            RenderTexture previous = RenderTexture.active;
            bool oldSrgb = GL.sRGBWrite;
            // Adds a 16-pixel margin to the canvas, then doubles it. For example, a 64-wide canvas
            // gives (64 + 16) * 2 = 160 texture pixels, which matches the pixels_per_source_pixel
            // value of 2 in the row.
            int size = (metadata.CanvasWidth + 16) * 2;
            int sizeY = (metadata.CanvasHeight + 16) * 2;
            var target = new RenderTexture(size, sizeY, 16, RenderTextureFormat.ARGB32);
            var cameraObject = new GameObject("Enemy015 actual body camera");
            Texture2D readback = null;
            try
            {
                // The texture is created before the try's first use; its release and destruction
                // happen in the finally block whether or not the probe succeeds.
                target.Create();
                Camera camera = cameraObject.AddComponent<Camera>();
                // Disabled so the camera never draws on its own; it renders only on the explicit
                // Render call below.
                camera.enabled = false;
                camera.orthographic = true;
                // Orthographic size is half the visible height. Half of (CanvasHeight + 16) *
                // Scale world units means the full padded canvas spans sizeY pixels, so each
                // actor.Scale of world distance covers two texture pixels.
                camera.orthographicSize = (metadata.CanvasHeight + 16) * actor.Scale * 0.5f;
                // Matches the horizontal extent to the texture's width-to-height ratio, so both
                // axes keep the same two-pixel mapping.
                camera.aspect = (float)size / sizeY;
                // Centres horizontally on the actor and shifts vertically by the scaled gap
                // between the canvas pivot row and the canvas mid-height. The camera sits at z =
                // -20, which the later ScreenToWorldPoint depth of 20 relies on.
                camera.transform.position = new Vector3(actor.Position.x,
                    actor.Position.y + (metadata.CanvasPivot.y - metadata.CanvasHeight * 0.5f) * actor.Scale, -20f);
                camera.nearClipPlane = 0.01f;
                camera.farClipPlane = 100f;
                camera.clearFlags = CameraClearFlags.SolidColor;
                camera.backgroundColor = Color.clear;
                // Draws only layer 31. The hierarchy is moved onto that layer just before
                // rendering, so the image contains the actor's renderers alone on a transparent
                // background.
                camera.cullingMask = 1 << 31;
                camera.targetTexture = target;
                foreach (KeyValuePair<GameObject, int> pair in ownerLayers) pair.Key.layer = 31;
                camera.Render();
                // ReadPixels copies from the active render texture, so the target must be made
                // active first.
                RenderTexture.active = target;
                readback = new Texture2D(size, sizeY, TextureFormat.RGBA32, false);
                readback.ReadPixels(new Rect(0, 0, size, sizeY), 0, 0);
                readback.Apply();
                // The pixel array is row-major from the bottom row. That is why later lookups use
                // yy * size + xx with yy taken straight from screen coordinates.
                Color32[] rendered = readback.GetPixels32();
                // The shadow probe runs only at stance boundaries (first subtick of frames 0 and
                // 4), and only when contact is being measured.
                if (measureContact && subtick == 0 && (frame == 0 || frame == 4))
                    EnemyShadowPixels016(actor, kind, direction, frame, camera, target);
                int opaque = 0;
                // A pixel counts as painted when its alpha exceeds 24 of 255. The same threshold
                // is used for the sole window below.
                foreach (Color32 pixel in rendered) if (pixel.a > 24) opaque++;
                Check(opaque > 100, "Enemy015 actual body renders opaque painted pixels: " + kind + "/" + direction + "/" + frame);
                // Converts the body-local support point to world space, then to pixel coordinates
                // of the target texture. These coordinates centre both sampling windows.
                Vector3 foot = camera.WorldToScreenPoint(body.transform.TransformPoint(supportLocal));
                int sole = 0;
                // Uses a 13 by 13 window (±6 pixels) clamped to the texture. If the projected
                // point falls far outside the texture, the clamped bounds leave no iterations and
                // sole stays 0.
                for (int yy = Mathf.Max(0, Mathf.RoundToInt(foot.y) - 6);
                    yy <= Mathf.Min(sizeY - 1, Mathf.RoundToInt(foot.y) + 6); yy++)
                    for (int xx = Mathf.Max(0, Mathf.RoundToInt(foot.x) - 6);
                        xx <= Mathf.Min(size - 1, Mathf.RoundToInt(foot.x) + 6); xx++)
                        if (rendered[yy * size + xx].a > 24) sole++;
                // Callers that skip contact measurement pass a zero support point, so this
                // assertion is skipped for them.
                if (measureContact)
                    Check(sole > 0, "Enemy015 actual visible hierarchy includes the continuous planted sole: "
                        + kind + "/" + direction + "/" + frame + "/" + subtick);

                // Alpha-weighted world center of the rendered sole patch around the projected support point.
                Vector2 soleSum = Vector2.zero;
                float soleWeight = 0f;
                int patchPixels = 0;
                // The patch window is asymmetric: 4 rows below to 10 rows above the support point,
                // and ±24 columns, giving up to 49 by 15 pixels.
                for (int yy = Mathf.Max(0, Mathf.RoundToInt(foot.y) - 4);
                    yy <= Mathf.Min(sizeY - 1, Mathf.RoundToInt(foot.y) + 10); yy++)
                    for (int xx = Mathf.Max(0, Mathf.RoundToInt(foot.x) - 24);
                        xx <= Mathf.Min(size - 1, Mathf.RoundToInt(foot.x) + 24); xx++)
                    {
                        // Weights each pixel by alpha / 255 and ignores weights at or below 0.10,
                        // so only alpha of 26 or more contributes. Pixel centres are taken at
                        // +0.5.
                        float weight = rendered[yy * size + xx].a / 255f;
                        if (weight <= 0.10f) continue;
                        soleSum += new Vector2(xx + 0.5f, yy + 0.5f) * weight;
                        soleWeight += weight;
                        patchPixels++;
                    }
                Vector2 patchWorld = Vector2.zero;
                // When no pixel qualifies, patchWorld stays at (0, 0), and that zero is what the
                // row records.
                if (soleWeight > 0f)
                {
                    Vector2 soleScreen = soleSum / soleWeight;
                    // A depth of 20 equals the camera's distance to the z = 0 plane, so the screen
                    // centroid converts to a point on that plane.
                    patchWorld = (Vector2)camera.ScreenToWorldPoint(new Vector3(soleScreen.x, soleScreen.y, 20f));
                }
                if (measureContact)
                    Check(patchPixels > 0, "Enemy015 actual rendered sole patch is present for motion measurement: "
                        + kind + "/" + direction + "/" + frame + "/" + subtick);

                byte[] png = readback.EncodeToPNG();
                // Builds a path such as enemy015_body/<kind>/<direction>_03_q2.png for frame 3,
                // subtick 2. A repeated kind, direction, frame and subtick overwrites the earlier
                // file.
                string relative = "enemy015_body/" + kind + "/" + direction + "_" + frame.ToString("D2") + "_q"
                    + subtick + ".png";
                string path = Path.Combine(OutDir(), relative);
                Directory.CreateDirectory(Path.GetDirectoryName(path));
                File.WriteAllBytes(path, png);
                enemyMotionImages015++;
                // Base row. Callers add their own identifying keys afterwards, and the contact
                // probe may add more below.
                var recorded = new Dictionary<string, object>
                {
                    ["image"] = relative,
                    ["image_sha256"] = EnemyHash015(png),
                    ["actual_body_opaque_pixels"] = opaque,
                    ["actual_body_sole_pixels"] = sole,
                    ["projected_support_x"] = foot.x,
                    ["projected_support_y"] = foot.y,
                    ["actual_sole_patch_pixels"] = patchPixels,
                    ["actual_sole_patch_world_x"] = patchWorld.x,
                    ["actual_sole_patch_world_y"] = patchWorld.y,
                    ["pixels_per_source_pixel"] = 2,
                    ["measured_continuous_contact"] = measureContact
                };
                // Merges the support-probe results with Dictionary.Add, which throws if any
                // returned key already exists in the row.
                if (measureContact)
                    foreach (var supportProof in EnemySupportPixels015(actor, kind, direction, frame, subtick,
                        camera, target, foot)) recorded.Add(supportProof.Key, supportProof.Value);
                return recorded;
            }
            finally
            {
                // Restores every layer recorded before rendering, then the render target and sRGB
                // flag. It destroys the camera object and texture, and the readback only if it was
                // created.
                foreach (KeyValuePair<GameObject, int> pair in ownerLayers) pair.Key.layer = pair.Value;
                RenderTexture.active = previous;
                GL.sRGBWrite = oldSrgb;
                UnityEngine.Object.Destroy(cameraObject);
                target.Release();
                UnityEngine.Object.Destroy(target);
                if (readback) UnityEngine.Object.Destroy(readback);
            }
        }

        // Captures the original walking frames with the unmodified bank for an original-versus-replacement comparison.
        private void EnemyOriginalBefore015(string kind, SpriteSet baseline,
            EnemyLocomotion015.Metadata metadata)
        {
            // Starts as null so the finally block can tell whether an actor was created.
            EnemyMotionProbeFoe015 original = null;
            try
            {
                original = EnemyCreate015(kind);
                // No probe actor for this kind means no before rows are recorded; the method
                // returns quietly.
                if (original == null)
                    return;
                original.UseOriginalBank015(baseline);
                // The before capture is valid only when the actor shows exactly the baseline bank
                // and that bank is not an owned locomotion bank.
                Check(original.Bank == baseline && !EnemyLocomotion015.IsOwned(original.Bank),
                    "Enemy015 before capture uses the original unmodified bank: " + kind);
                Vector2 origin = EnemyOpenOrigin015(original);
                // Directions are visited in Dirs.Names order. Each index turns the facing by a
                // further -45 degrees (angle -index * π/4).
                for (int directionIndex = 0; directionIndex < 8; directionIndex++)
                {
                    string direction = Dirs.Names[directionIndex];
                    Vector2 facing = V.FromAngle(-directionIndex * Mathf.PI / 4f);
                    Clip clip = baseline.Get("walk", direction);
                    for (int half = 0; half < 4; half++)
                    {
                        // Samples four phases per direction: (half + 0.02) / 4 gives 0.005, 0.255,
                        // 0.505 and 0.755, each just past a quarter boundary.
                        original.ResetPose(origin, facing, (half + 0.02f) / 4f);
                        // Takes a step of 0.2% of the cycle length so the resolved travel is
                        // non-zero and walking is active at the sampled phase.
                        Vector2 actualDelta = original.ResolveStep(facing * original.Cycle * 0.002f, 0.004f);
                        // Records which baseline walk frame is on screen, or -1 if the shown
                        // sprite is not in this direction's clip.
                        int expectedFrame = Array.IndexOf(clip.frames, original.Body.sprite);
                        Check(actualDelta.magnitude > 0f && expectedFrame >= 0 && original.WalkingPose,
                            "Enemy015 before capture samples actual original walking frame: "
                            + kind + "/" + direction + "/" + half);
                        // The replacement walking presentation must be hidden and the ordinary
                        // body renderer enabled, so the image shows baseline art only.
                        Check(!EnemyReview015<bool>(original, "EnemyWalkVisible015")
                            && original.Body.enabled,
                            "Enemy015 before capture has no replacement walking owner: "
                            + kind + "/" + direction + "/" + half);
                        // Renders without contact measurement, using the passed metadata because
                        // the actor's bank is the baseline one. The frame argument is the sample
                        // index, which only names the file; the row's frame is then overwritten
                        // with the displayed frame.
                        var row = EnemyRenderedPose015(original, kind, "before_" + direction,
                            half, 0, Vector2.zero, false, metadata);
                        row["kind"] = kind;
                        row["direction"] = direction;
                        row["frame"] = expectedFrame;
                        row["phase"] = original.Phase;
                        row["resolved_delta_x"] = actualDelta.x;
                        row["resolved_delta_y"] = actualDelta.y;
                        row["comparison_label"] = "BEFORE_ORIGINAL_BANK_SAME_COMPILED_BUILD";
                        row["old_binary_or_manual_clear"] = false;
                        enemyMotionRows015.Add(row);
                        enemyMotionBeforeImages015++;
                    }
                }
            }
            finally
            {
                // Runs even when a check or render throws, so the temporary actor never outlives
                // the capture.
                if (original) UnityEngine.Object.Destroy(original.gameObject);
            }
        }

        /// <summary>
        /// Core travel probe. Every direction is walked through one full stride in 32 resolved
        /// steps, checking at each step the selected frame, the stance foot, leg-source provenance,
        /// shadow alignment and how far the planted contact moves. After that it checks a 45-degree
        /// turn, a zero-delta update and a stop.
        /// </summary>
        private void EnemyDirectionalTravel015(EnemyMotionProbeFoe015 actor, string kind, Vector2 origin)
        {
            EnemyLocomotion015.Metadata metadata;
            // Returns without checks when the bank has no locomotion metadata.
            if (!EnemyLocomotion015.TryMetadata(actor.Bank, out metadata))
                return;
            // Stride converted from source pixels to world units.
            float stride = metadata.StridePixels * actor.Scale;
            // Caches atlas pixels per texture for the whole call, so each atlas is read once even
            // though many frames and legs share it.
            var pixelReads = new Dictionary<Texture2D, Color32[]>();
            var sourceMap = EnemySourceMapping015(metadata);
            // The actor's world cycle length must equal the scaled stride within 0.001.
            EnemyNear015(actor.Cycle, stride, kind + " measured pixel stride becomes scaled world cycle", 0.001f);
            for (int directionIndex = 0; directionIndex < 8; directionIndex++)
            {
                string direction = Dirs.Names[directionIndex];
                Vector2 facing = V.FromAngle(-directionIndex * Mathf.PI / 4f);
                Clip clip = actor.Bank.Get("walk", direction);
                // Collects one painted-pixel hash per frame in this direction; eight distinct
                // hashes are required after the loop.
                var directionalPoses = new HashSet<string>();
                Vector3 previousContact = Vector3.zero;
                bool hadPreviousContact = false;
                int previousStance = -1;
                // Eight walking frames; the pose is reset at the start of each half-cycle.
                for (int frame = 0; frame < 8; frame++)
                {
                    // Resets at the start of each half-cycle to phase (frame + 0.02) / 8, that is
                    // 0.0025 or 0.5025. Contact tracking is cleared because the pose jumps.
                    if (frame == 0 || frame == 4)
                    {
                        actor.ResetPose(origin, facing, (frame + 0.02f) / 8f);
                        hadPreviousContact = false;
                        previousStance = -1;
                    }
                    Vector2 atStart = Vector2.zero;
                    Vector2 replacementPatchAtStart = Vector2.zero;
                    for (int subtick = 0; subtick < 4; subtick++)
                    {
                        Vector2 before = actor.Position;
                        // The first subtick after a reset moves only 0.2% of a stride, keeping the
                        // phase near the reset point. Every other subtick moves stride / 32, so
                        // four subticks advance one eighth of a stride and the eight frames span
                        // one stride. With a stride of 40, each normal step is 1.25.
                        float moveSpeed = subtick == 0 && (frame == 0 || frame == 4) ? stride * 0.002f : stride / 32f;
                        // The second argument is the smaller of 0.015625 (0.25 / 16) and moveSpeed
                        // / 32.
                        Vector2 actualDelta = actor.ResolveStep(facing * moveSpeed,
                            Mathf.Min(0.25f / 16f, moveSpeed / 32f));
                        string label = kind + "/" + direction + "/" + frame + "/" + subtick;
                        Check(world.BodyClear(actor.Position, actor.radius)
                            && world.CanTraverse(before, actor.Position, actor.radius),
                            "Enemy015 actual resolved footprint/segment stays on floor: " + label);
                        Check(actualDelta.magnitude > 0.0001f && actor.WalkingPose,
                            "Enemy015 genuine resolved travel activates walking: " + label);
                        // The frame shown must be the loop's frame. If the sprite is not in the
                        // clip at all, the rest of this subtick is skipped and the contact chain
                        // is broken.
                        int observedFrame = Array.IndexOf(clip.frames, actor.Body.sprite);
                        Check(observedFrame == frame,
                            "Enemy015 production sampler selects expected distance-driven pose: "
                            + label + " actual=" + observedFrame);
                        if (observedFrame < 0) { hadPreviousContact = false; continue; }

                        EnemyQuietBody015(actor, label);
                        Check(EnemyReview015<bool>(actor, "EnemyWalkVisible015"),
                            "Enemy015 continuous lower-limb mesh is visibly owned: " + label);
                        // Reads the walking presentation from the enemyWalk015 field declared on
                        // Actor. Without it, none of the leg checks can run, so the probe throws.
                        EnemyWalkPresentation015 presentation =
                            EnemyField015<EnemyWalkPresentation015>(actor, typeof(Actor), "enemyWalk015");
                        if (presentation == null)
                            throw new InvalidOperationException("Enemy015 actual painted-limb owner missing: " + label);
                        // The floor shadow must be enabled and use its own mesh, separate from the
                        // limb mesh, with exactly 32 vertices.
                        MeshRenderer floorShadow = presentation.ShadowLimbRenderer;
                        Check(floorShadow && floorShadow.enabled
                            && floorShadow.GetComponent<MeshFilter>().sharedMesh
                                != presentation.LimbRenderer.GetComponent<MeshFilter>().sharedMesh
                            && floorShadow.GetComponent<MeshFilter>().sharedMesh.vertexCount == 32,
                            "Enemy015 floor-shadow has its separate bounded contact mesh: " + label);
                        // For both legs, the sole point on the limb and on the shadow must be
                        // within 0.015 world units of each other.
                        for (int persistentLeg = 0; persistentLeg < 2; persistentLeg++)
                        {
                            bool persistentOk = presentation.TryShadowSoleWorldForReview015(persistentLeg,
                                out Vector3 persistentLimb, out Vector3 persistentShadow);
                            Check(persistentOk && Vector3.Distance(persistentLimb, persistentShadow) <= 0.015f,
                                "Enemy015 actual source-UV sole reaches the same body and floor-shadow world point: "
                                + label + "/leg" + persistentLeg);
                        }
                        // The legs may take paint from other frames, but the body sprite must stay
                        // the clip frame selected for this distance.
                        Check(presentation.Frame == actor.Body.sprite && presentation.Frame == clip.frames[observedFrame],
                            "Enemy015 complete body retains its selected authored pose while legs choose source paint: " + label);
                        Vector2 supportLocal = EnemyReview015<Vector2>(actor, "EnemyWalkSupportLocal015");
                        // Frames 0 to 3 plant stance 0 and frames 4 to 7 plant stance 1.
                        int expectedStance = frame >= 4 ? 1 : 0;
                        int actualStance = EnemyReview015<int>(actor, "EnemyWalkStance015");
                        Check(actualStance == expectedStance,
                            "Enemy015 alternating planted foot owns this half-cycle: " + label);

                        string renderedHash = "";
                        int renderedPixels = -1;
                        int sourceSole = -1;
                        // Support-foot and source-frame metadata are both required. The stored
                        // source frame must equal the mapped pose's frame for the planted leg.
                        bool supportFootOk = metadata.TrySupportFoot(direction, observedFrame, out Vector2 storedSupportFoot);
                        Check(supportFootOk, "Enemy015 painted support metadata exists (pivot alone is insufficient): " + label);
                        bool sourceFrameOk = metadata.TrySupportSourceFrame(direction, observedFrame, out int sourceFrame);
                        Game.EnemySourcePose015 mappedPose = sourceMap[direction][observedFrame];
                        Check(sourceFrameOk && sourceFrame == mappedPose.Frames[actualStance],
                            "Enemy015 support provenance names the actual same-view stance source phase: " + label);
                        var legProvenance = new List<object>();
                        // Leg 0 uses the left source frame and foot, and leg 1 the right. Each
                        // must match both the precomputed source mapping and the presentation's
                        // own lookup.
                        for (int legIndex = 0; legIndex < 2; legIndex++)
                        {
                            Sprite legSource = legIndex == 0 ? presentation.LeftSourceFrame : presentation.RightSourceFrame;
                            Vector2 legFoot = legIndex == 0 ? presentation.LeftSourceFoot : presentation.RightSourceFoot;
                            int actualLegSource = Array.IndexOf(clip.frames, legSource);
                            Check(legSource != null && actualLegSource == mappedPose.Frames[legIndex]
                                && presentation.TrySourceLegFrame(direction, observedFrame,
                                    legIndex, out Sprite resolvedLegSource) && resolvedLegSource == legSource,
                                "Enemy015 actual leg paint samples the declared phase from this same directional clip: "
                                + label + "/leg" + legIndex);
                            Check(Vector2.Distance(legFoot, mappedPose.Feet[legIndex]) <= 0.001f
                                && presentation.TrySourceLegFoot(direction, observedFrame, legIndex,
                                    out Vector2 resolvedLegFoot) && Vector2.Distance(resolvedLegFoot, legFoot) <= 0.001f,
                                "Enemy015 actual leg source sole matches the admitted anatomical leg mapping: "
                                + label + "/leg" + legIndex);
                            // The check above does not stop on a null sprite, and the code below
                            // dereferences it, so a missing source sprite throws here.
                            if (legSource == null)
                                throw new InvalidOperationException("Enemy015 source Sprite missing: " + label
                                    + "/leg" + legIndex);
                            string legHash = "";
                            int legOpaque = -1, legSole = -1;
                            // Pixel work runs only at subtick 0, because the frame and its leg
                            // sources stay the same across a frame's four subticks. Later subticks
                            // record an empty hash and -1 counts.
                            if (subtick == 0)
                            {
                                Color32[] pixels;
                                if (!pixelReads.TryGetValue(legSource.texture, out pixels))
                                {
                                    pixels = EnemyAtlasPixels015(legSource.texture);
                                    pixelReads.Add(legSource.texture, pixels);
                                }
                                legHash = EnemyPaintedFrame015(legSource, pixels, out legOpaque);
                                legSole = EnemySolePixels015(legSource, pixels, legFoot);
                                Check(legOpaque > 100 && legSole > 0,
                                    "Enemy015 actual selected leg-source crop has opaque paint at its reviewed sole: "
                                    + label + "/leg" + legIndex + "/source" + actualLegSource);
                                enemyMotionLegSources015++;
                                // Counts legs whose paint comes from a frame other than the body
                                // frame.
                                if (actualLegSource != observedFrame) enemyMotionBorrowedLegSources015++;
                                if (legIndex == actualStance) sourceSole = legSole;
                            }
                            // The planted leg must be the presentation's support source. Its foot
                            // must be within 0.001 of the presentation's support foot and within
                            // 1.5 of the stored metadata foot.
                            if (legIndex == actualStance)
                                Check(legSource == presentation.SupportSourceFrame
                                    && Vector2.Distance(legFoot, presentation.SupportSourceFoot) <= 0.001f
                                    && supportFootOk && Vector2.Distance(legFoot, storedSupportFoot) <= 1.5f,
                                    "Enemy015 support foot and source tile match the actual selected stance paint: " + label);
                            legProvenance.Add(new Dictionary<string, object>
                            {
                                ["leg"] = legIndex,
                                ["source_frame"] = actualLegSource,
                                ["selected_body_frame"] = observedFrame,
                                ["reused_painted_leg_phase"] = actualLegSource != observedFrame,
                                ["source_sprite"] = legSource.name,
                                ["source_rect_x"] = legSource.rect.x,
                                ["source_rect_y"] = legSource.rect.y,
                                ["source_sole_x_top_origin"] = legFoot.x,
                                ["source_sole_y_top_origin"] = legFoot.y,
                                ["source_crop_sha256"] = legHash,
                                ["source_opaque_pixels"] = legOpaque,
                                ["source_sole_pixels"] = legSole
                            });
                        }
                        // Hashes the body sprite's painted crop once per frame. The hash feeds the
                        // eight-distinct-poses check.
                        if (subtick == 0)
                        {
                            Color32[] pixels;
                            if (!pixelReads.TryGetValue(actor.Body.sprite.texture, out pixels))
                            {
                                pixels = EnemyAtlasPixels015(actor.Body.sprite.texture);
                                pixelReads.Add(actor.Body.sprite.texture, pixels);
                            }
                            renderedHash = EnemyPaintedFrame015(actor.Body.sprite, pixels, out renderedPixels);
                            directionalPoses.Add(renderedHash);
                            enemyMotionPixels015++;
                            Check(renderedPixels > 100, "Enemy015 actual walking atlas includes an opaque figure: " + label);
                        }

                        Vector3 contact = actor.Body.transform.TransformPoint((Vector3)supportLocal);
                        float drift = -1f;
                        // Drift is measured only between consecutive subticks with the same
                        // planted leg. It must stay within 0.2 * Scale; -1 is recorded when it is
                        // not measured.
                        if (hadPreviousContact && previousStance == actualStance)
                        {
                            drift = Vector2.Distance(previousContact, contact);
                            enemyMotionContacts015++;
                            Check(drift <= actor.Scale * 0.2f,
                                "Enemy015 continuous planted support cancels actual world displacement on both axes: "
                                + label + " error=" + drift);
                        }
                        previousContact = contact;
                        previousStance = actualStance;
                        // A subtick without stored support metadata breaks the chain, so the next
                        // subtick does not measure drift.
                        hadPreviousContact = supportFootOk;
                        // Full render with contact measurement, so the row also carries the
                        // support-only patch values used below.
                        Dictionary<string, object> rendered = EnemyRenderedPose015(
                            actor, kind, direction, observedFrame, subtick, supportLocal);
                        Vector2 actualSolePatch = new Vector2(
                            J.F(rendered, "actual_sole_patch_world_x", 0f),
                            J.F(rendered, "actual_sole_patch_world_y", 0f));
                        Vector2 supportOnlyPatch = new Vector2(
                            J.F(rendered, "support_only_patch_world_x", 0f),
                            J.F(rendered, "support_only_patch_world_y", 0f));
                        // Subtick 0 fixes the reference patches for this frame; later subticks
                        // measure their cumulative distance from it.
                        if (subtick == 0)
                        {
                            replacementPatchAtStart = actualSolePatch;
                            atStart = supportOnlyPatch;
                        }
                        // Both patch distances are recorded. Only the support-only one is
                        // asserted, within 1.25 * Scale from subtick 1 on; the full-hierarchy one
                        // is only flagged when it exceeds the same bound.
                        float cumulative = Vector2.Distance(replacementPatchAtStart, actualSolePatch);
                        float supportCumulative = Vector2.Distance(atStart, supportOnlyPatch);
                        if (subtick > 0)
                            Check(supportCumulative <= actor.Scale * 1.25f,
                                "Enemy015 actual isolated composed stance paint stays planted between authored frames: "
                                + label + " cumulative_pixel_error=" + supportCumulative);
                        rendered["kind"] = kind;
                        rendered["direction"] = direction;
                        rendered["frame"] = observedFrame;
                        rendered["subtick"] = subtick;
                        rendered["phase"] = actor.Phase;
                        rendered["stance"] = actualStance;
                        rendered["world_x"] = actor.Position.x;
                        rendered["world_y"] = actor.Position.y;
                        rendered["resolved_delta_x"] = actualDelta.x;
                        rendered["resolved_delta_y"] = actualDelta.y;
                        rendered["source_painted_hash"] = renderedHash;
                        rendered["source_opaque_pixels"] = renderedPixels;
                        rendered["source_sole_pixels"] = sourceSole;
                        rendered["body_pose_provenance"] =
                            "Complete selected body Sprite; all 64 original admitted body poses are retained";
                        rendered["stance_source_frame"] = sourceFrameOk ? sourceFrame : -1;
                        rendered["leg_sources"] = legProvenance;
                        rendered["leg_source_provenance"] =
                            "Exact actual source Sprite.rect and reviewed source sole; optional same-view anatomical-leg phase reuse";
                        rendered["source_atlas_sha256_admission"] = presentation.SourceAtlasSha256;
                        rendered["world_support_x"] = contact.x;
                        rendered["world_support_y"] = contact.y;
                        rendered["world_contact_error"] = drift;
                        rendered["actual_sole_patch_cumulative_error"] = cumulative;
                        rendered["full_hierarchy_patch_above_contact_tolerance"] =
                            cumulative > actor.Scale * 1.25f;
                        rendered["support_only_patch_cumulative_error"] = supportCumulative;
                        rendered["support_only_patch_tolerance"] = actor.Scale * 1.25f;
                        // Marks the small first step after each half-cycle reset.
                        rendered["stance_boundary"] = subtick == 0 && (frame == 0 || frame == 4);
                        enemyMotionRows015.Add(rendered);
                    }
                }
                // Requires eight different painted crops for this direction's eight walking
                // frames.
                Check(directionalPoses.Count == 8,
                    "Enemy015 all eight slots contain distinct painted poses: " + kind + "/" + direction
                    + " hashes=" + directionalPoses.Count);

                // A sharp turn keeps advancing the distance-driven phase and switches to the new direction's artwork.
                float beforeTurn = actor.Phase;
                // Turns 45 degrees and steps stride / 64. The phase must then equal the previous
                // phase plus distance / stride, wrapped to [0, 1). For example, 0.99 + 0.015625 =
                // 1.005625 wraps to 0.005625.
                Vector2 turned = V.Rotated(facing, Mathf.PI / 4f);
                Vector2 turnDelta = actor.ResolveStep(turned * stride / 64f, 0.25f / 16f);
                EnemyNear015(actor.Phase, Mathf.Repeat(beforeTurn + turnDelta.magnitude / stride, 1f),
                    kind + " rapid turn retains the distance clock instead of resetting " + direction, 0.001f);
                // After the turn, the shown sprite must come from the walk clip of the new
                // facing's direction.
                Check(Array.IndexOf(actor.Bank.Get("walk", Dirs.Names[V.DirIndex(turned)]).frames, actor.Body.sprite) >= 0,
                    "Enemy015 genuine turn selects the new directional artwork: " + kind + "/" + direction);

                // Zero delta cannot advance either the displayed stance or the retained distance phase.
                float beforeZero = actor.Phase;
                // A zero time step must leave the phase unchanged within 0.001.
                actor.UpdateAnimation(0f);
                EnemyNear015(actor.Phase, beforeZero, kind + " zero-delta sample cannot advance gait " + direction, 0.001f);
                // A stopped body does not advance the gait either.
                actor.ResolveStep(Vector2.zero, 0.25f / 4f);
                EnemyNear015(actor.Phase, beforeZero, kind + " stopped body does not advance gait " + direction, 0.001f);
                // Stopping must leave the walking pose and show the idle atlas. It compares
                // textures only, so any sprite on the same idle atlas passes.
                Check(!actor.WalkingPose && actor.Bank.Get("idle", Dirs.Names[V.DirIndex(actor.facing)]).frames[0].texture
                            == actor.Body.sprite.texture,
                    "Enemy015 stopping restores original idle atlas: " + kind + "/" + direction);
                Check(!EnemyReview015<bool>(actor, "EnemyWalkVisible015")
                    && actor.Body.enabled,
                    "Enemy015 stopping releases owned mesh and enables original body: " + kind + "/" + direction);
            }
        }

        /// <summary>
        /// Checks, per direction, that attack, hurt and death show the baseline frames with the
        /// walking mesh released, recording one render row each. It then walks the actor again with
        /// motion effects off. Returns quietly when the bank has no metadata.
        /// </summary>
        private void EnemyActionTransitions015(EnemyMotionProbeFoe015 actor, string kind, Vector2 origin)
        {
            EnemyLocomotion015.Metadata metadata;
            if (!EnemyLocomotion015.TryMetadata(actor.Bank, out metadata))
                return;
            foreach (string direction in Dirs.Names)
            {
                Vector2 facing = V.FromAngle(-Array.IndexOf(Dirs.Names, direction) * Mathf.PI / 4f);
                // Starts at phase 0.13 and takes a walking step, so the attack begins from an
                // active walk.
                actor.ResetPose(origin, facing, 0.13f);
                actor.ResolveStep(facing * 2f, 0.02f);
                actor.BeginAttack(facing, 0.5f, 0.2f, false);
                // Takes the first word of the debug text and drops everything from its last
                // underscore. For example, "slash_2" becomes "slash"; with no underscore, or one
                // at position 0, the state falls back to "attack".
                string state = actor.AnimDebug.Split(' ')[0];
                int separator = state.LastIndexOf('_');
                state = separator > 0 ? state.Substring(0, separator) : "attack";
                Clip action = metadata.Baseline.Get(state, direction);
                for (int frame = 0; frame < 4; frame++)
                {
                    // Samples attack timers of 0.49, 0.37, 0.25 and 0.13. A zero-length update
                    // then reselects the sprite for each.
                    actor.attackAnim = 0.49f - frame * 0.12f;
                    actor.UpdateAnimation(0f);
                    Check(Array.IndexOf(action.frames, actor.Body.sprite) >= 0,
                        "Enemy015 attacks restore original authored action frames/contact path: "
                        + kind + "/" + direction + "/" + frame);
                    Check(!EnemyReview015<bool>(actor, "EnemyWalkVisible015")
                        && actor.Body.enabled,
                        "Enemy015 original attack body is enabled and walking mesh released: "
                        + kind + "/" + direction + "/" + frame);
                    // Only the second sample is rendered, without contact measurement.
                    if (frame == 1)
                    {
                        var row = EnemyRenderedPose015(actor, kind, "attack_" + direction, frame, 0, Vector2.zero, false);
                        row["kind"] = kind;
                        row["direction"] = direction;
                        row["state"] = state;
                        row["original_action_fixture"] = true;
                        enemyMotionRows015.Add(row);
                    }
                }
                // Clears the attack and sets a stagger so the next zero-length update selects the
                // hurt clip.
                actor.attackAnim = 0f;
                actor.stagger = 0.1f;
                actor.UpdateAnimation(0f);
                Check(Array.IndexOf(metadata.Baseline.Get("hurt", direction).frames, actor.Body.sprite) >= 0,
                    "Enemy015 hurt restores original frames: " + kind + "/" + direction);
                Check(!EnemyReview015<bool>(actor, "EnemyWalkVisible015")
                    && actor.Body.enabled,
                    "Enemy015 hurt releases owned mesh and enables original body: " + kind + "/" + direction);
                var hurtRow = EnemyRenderedPose015(actor, kind, "hurt_" + direction, 0, 0, Vector2.zero, false);
                hurtRow["kind"] = kind;
                hurtRow["direction"] = direction;
                hurtRow["state"] = "hurt";
                hurtRow["original_action_fixture"] = true;
                enemyMotionRows015.Add(hurtRow);
                // Clears the stagger and marks the actor dead so the update selects the death
                // clip.
                actor.stagger = 0f;
                actor.dead = true;
                actor.UpdateAnimation(0f);
                Check(Array.IndexOf(metadata.Baseline.Get("death", direction).frames, actor.Body.sprite) >= 0,
                    "Enemy015 death restores original frames: " + kind + "/" + direction);
                Check(!EnemyReview015<bool>(actor, "EnemyWalkVisible015")
                    && actor.Body.enabled,
                    "Enemy015 death releases owned mesh and enables original body: " + kind + "/" + direction);
                var deathRow = EnemyRenderedPose015(actor, kind, "death_" + direction, 0, 0, Vector2.zero, false);
                deathRow["kind"] = kind;
                deathRow["direction"] = direction;
                deathRow["state"] = "death";
                deathRow["original_action_fixture"] = true;
                enemyMotionRows015.Add(deathRow);

                // Recovery: reset, walk again and animate with motion effects turned off.
                actor.ResetPose(origin, facing, 0.23f);
                actor.ResolveStep(facing * 2f, 0.02f);
                // Motion effects are turned off only for this update and recovery check, then set
                // back to their previous value.
                bool priorMotion = Prefs.motionEffects;
                Prefs.motionEffects = false;
                actor.UpdateAnimation(0.02f);
                EnemyQuietBody015(actor, kind + " effects-off recovery " + direction);
                Prefs.motionEffects = priorMotion;
            }
        }
    }
}
