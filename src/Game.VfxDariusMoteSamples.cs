/*
 * Probes for Spark motes in the Darius mote role, plus a bank-capture test driver.
 * VfxMoteSample4440 recomputes one mote's expected position, scale, colour and rotation from its
 * Spark's fields and checks the renderer, material and property block against them exactly.
 * VfxDariusMoteCreationControls4440 builds Sparks through other factory paths and checks that none
 * gets the Darius tag. VfxDariusWorld4456 takes the five sample rows and the same motes, then
 * writes one screenshot and checks that nothing changed during the capture. All results go into
 * nested string-keyed dictionaries, and each pass or fail goes through Check. BankCaptureTests1496
 * runs a bank body under isolated prefs, writes a JSON report and quits with an exit code.
 */
using System; using System.Collections; using System.Collections.Generic; using System.IO; using System.Linq; using System.Reflection; using System.Security.Cryptography; using UnityEngine; using UnityEngine.Rendering; using UnityEngine.SceneManagement; using UnityEngine.UI;
namespace SeltaVik
{
    public partial class Game : MonoBehaviour
    {
        // Samples one live Darius mote and compares its stored geometry, material and
        // birth role against the values recomputed from the owning Spark.
        Dictionary<string, object> VfxMoteSample4440(Spark spark, SpriteRenderer mote, Vector2 direction, int index, Texture2D texture, Transform reference4530, Dictionary<string, object> referenceState4530, bool expectPaintedRing = true, bool expectAuthored = true)
        {
            // The Spark's age, duration, radius and colour are read by field name through
            // VfxMoteField4440. The names are strings, so renaming those Spark fields breaks this
            // probe at run time rather than at compile time.
            float age = VfxMoteField4440<float>(spark, "age");
            float duration = VfxMoteField4440<float>(spark, "duration");
            float radius = VfxMoteField4440<float>(spark, "radius");
            Color source = VfxMoteField4440<Color>(spark, "color");
            // Phase is the life fraction in [0,1]. The 0.01 floor stops a zero or negative
            // duration from dividing by zero. Clamp01 holds phase at 1 once age passes duration.
            // Example: age 0.175 and duration 0.35 give phase 0.5.
            float phase = Mathf.Clamp01(age / Mathf.Max(duration, 0.01f));
            // Both curves fall from 1 at birth to 0 at end of life. At phase 0.5, opacity is
            // 0.5^1.5, about 0.354, and falloff is 0.25.
            float opacity = Mathf.Pow(1f - phase, 1.5f);
            float falloff = Mathf.Pow(1f - phase, 2f);
            // Reach is a multiple of radius that cycles every four indices. (index % 4) * 0.19
            // added to 0.65 gives 0.65, 0.84, 1.03 and 1.22, then 0.65 again at index 4. Radius
            // 170 and index 1 give 142.8.
            float spread = radius * (0.65f + index % 4 * 0.19f);
            // Progress eases out: it is 0 at birth, 0.75 at phase 0.5 and 1 at the end.
            float progress = 1f - falloff;
            // The mote travels outward along direction and also drops by 28 * phase squared, so it
            // sags faster late in life. The Vector2 sum widens to a Vector3 with z 0. Continuing
            // the example, direction (1,0) gives (107.1, -7, 0).
            Vector3 local = direction * spread * progress + new Vector2(0f, -phase * phase * 28f);
            // The streak shrinks linearly from 14 to 3 units long and is 2.2 times as wide as it
            // is long. At phase 0.5, length is 8.5 and size is (18.7, 8.5).
            float length = Mathf.Lerp(14f, 3f, phase);
            Vector2 size = new Vector2(length * 2.2f, length);
            // Dividing by 358 and 333, the pixel size of the combat_atlas source sprite named in
            // the source binding written by VfxDariusWorld4456, turns the wanted size into a local
            // scale. Size (18.7, 8.5) gives about (0.0522, 0.0255, 1).
            Vector3 scale = new Vector3(size.x / 358f, size.y / 333f, 1f);
            // The expected tint passes the Spark colour through V.Lighten with 0.35, then through
            // V.A with opacity * 0.75. The renderer's colour must equal this value exactly.
            Color tint = V.A(V.Lighten(source, 0.35f), opacity * 0.75f);
            float degrees;
            Quaternion roundtrip;
            // VfxMoteProject4530 yields two candidate rotations from the reference transform. The
            // geometry check uses stored and the raw check uses roundtrip. The out value degrees
            // is reported only as the recomputed rotation argument.
            Quaternion stored = VfxMoteProject4530(reference4530, direction, local, scale, out degrees, out roundtrip);
            // The reference counts only when it is a separate, inactive child of the Spark and its
            // GameObject holds a single component. Every GameObject has a Transform, so that
            // single component is the Transform and the object carries no renderer.
            bool referenceValid = reference4530 != null && reference4530 != mote.transform && reference4530.parent == spark.transform && !reference4530.gameObject.activeSelf && reference4530.gameObject.GetComponents<Component>().Length == 1;
            // This flag is sticky across samples: once any sample sees stored differ from
            // roundtrip, it stays true. The key must already exist in referenceState4530, or the
            // indexer throws before the cast.
            referenceState4530["nonidentity_roundtrip_observed"] = (bool)referenceState4530["nonidentity_roundtrip_observed"] || !stored.Equals(roundtrip);
            Vector3 actualPosition = mote.transform.localPosition;
            Vector3 actualScale = mote.transform.localScale;
            Color actualColor = mote.color;
            Quaternion actualRotation = mote.transform.localRotation;
            // Per-renderer values live in the property block, not the shared material. Family,
            // strength, phase and sprite rect are therefore read from this block.
            MaterialPropertyBlock block = new MaterialPropertyBlock();
            mote.GetPropertyBlock(block);
            Vector4 spriteRect = block.GetVector("_VfxSpriteRect2400");
            Rect textureRect = mote.sprite.textureRect;
            Texture2D spriteTexture = mote.sprite.texture;
            // Unity's Vector3, Color and Quaternion Equals compare components exactly, unlike
            // their == operators, so no tolerance applies anywhere here. rawGeometry measures
            // rotation against roundtrip and ignores whether the reference is valid.
            bool rawGeometry = VfxMoteGeometry4530(actualPosition, local, actualScale, scale, actualColor, tint, actualRotation, roundtrip);
            // geometry is the value that gates the Check below and that VfxDariusWorld4456 later
            // requires. It also needs a valid reference and compares rotation with stored instead
            // of roundtrip.
            bool geometry = referenceValid && VfxMoteGeometry4530(actualPosition, local, actualScale, scale, actualColor, tint, actualRotation, stored);
            // Each conjunction_matches entry rebuilds its check from the separate comparisons. A
            // false there means VfxMoteGeometry4530 disagreed with the plain AND of its parts,
            // even when the individual field results look right.
            Dictionary<string, object> operands = new Dictionary<string, object>
            {
                ["scope"] = "Additive same-probe native observations; recomputed expectation, no normalization/tolerance or source setter-argument claim",
                ["raw_geometry_native_exact4530"] = rawGeometry,
                ["storage_domain4530"] = new Dictionary<string, object>
                {
                    ["schema"] = "independent_transform_storage4530",
                    ["reference_entity64"] = VfxMoteId4440(reference4530),
                    ["reference_owner64"] = VfxMoteId4440(spark),
                    ["actual_transform_entity64"] = VfxMoteId4440(mote.transform),
                    ["reference_component_count"] = reference4530.gameObject.GetComponents<Component>().Length,
                    ["reference_inactive_rendererless"] = !reference4530.gameObject.activeSelf && reference4530.gameObject.GetComponents<Component>().Length == 1,
                    ["reference_distinct"] = reference4530 != mote.transform,
                    ["reference_parent_exact"] = reference4530.parent == spark.transform,
                    ["storage_rotation_equals_native"] = actualRotation.Equals(stored),
                    ["corrected_conjunction_matches"] = geometry == (referenceValid && actualPosition.Equals(local) && actualScale.Equals(scale) && actualColor.Equals(tint) && actualRotation.Equals(stored)),
                    ["raw_roundtrip_nonidentity"] = !roundtrip.Equals(stored),
                    ["expected_stored_x"] = VfxMoteScalar4440(stored.x),
                    ["expected_stored_y"] = VfxMoteScalar4440(stored.y),
                    ["expected_stored_z"] = VfxMoteScalar4440(stored.z),
                    ["expected_stored_w"] = VfxMoteScalar4440(stored.w)
                },
                ["position_equals_native"] = actualPosition.Equals(local),
                ["scale_equals_native"] = actualScale.Equals(scale),
                ["color_equals_native"] = actualColor.Equals(tint),
                ["rotation_equals_native"] = actualRotation.Equals(roundtrip),
                ["component_conjunction_matches_original"] = rawGeometry == (actualPosition.Equals(local) && actualScale.Equals(scale) && actualColor.Equals(tint) && actualRotation.Equals(roundtrip)),
                ["expected_local_x"] = VfxMoteScalar4440(local.x),
                ["expected_local_y"] = VfxMoteScalar4440(local.y),
                ["expected_local_z"] = VfxMoteScalar4440(local.z),
                ["expected_scale_x"] = VfxMoteScalar4440(scale.x),
                ["expected_scale_y"] = VfxMoteScalar4440(scale.y),
                ["expected_scale_z"] = VfxMoteScalar4440(scale.z),
                ["expected_color_r"] = VfxMoteScalar4440(tint.r),
                ["expected_color_g"] = VfxMoteScalar4440(tint.g),
                ["expected_color_b"] = VfxMoteScalar4440(tint.b),
                ["expected_color_a"] = VfxMoteScalar4440(tint.a),
                ["recomputed_rotation_argument_degrees"] = VfxMoteScalar4440(degrees),
                ["actual_quaternion_x"] = VfxMoteScalar4440(actualRotation.x),
                ["actual_quaternion_y"] = VfxMoteScalar4440(actualRotation.y),
                ["actual_quaternion_z"] = VfxMoteScalar4440(actualRotation.z),
                ["actual_quaternion_w"] = VfxMoteScalar4440(actualRotation.w),
                ["expected_quaternion_x"] = VfxMoteScalar4440(roundtrip.x),
                ["expected_quaternion_y"] = VfxMoteScalar4440(roundtrip.y),
                ["expected_quaternion_z"] = VfxMoteScalar4440(roundtrip.z),
                ["expected_quaternion_w"] = VfxMoteScalar4440(roundtrip.w),
                ["quaternion_x_equals_native"] = actualRotation.x.Equals(roundtrip.x),
                ["quaternion_y_equals_native"] = actualRotation.y.Equals(roundtrip.y),
                ["quaternion_z_equals_native"] = actualRotation.z.Equals(roundtrip.z),
                ["quaternion_w_equals_native"] = actualRotation.w.Equals(roundtrip.w)
            };
            // The mote must use tile 7's sprite and a shared material whose shader has exactly
            // this name. _VfxPhaseOn2400 must be 1 for an authored birth and 0 otherwise, and the
            // phase texture is checked only when authored. Block phase and recomputed phase are
            // compared through VfxDariusMoteBits4440, not plain float equality. The block's sprite
            // rect must equal the texture rect divided by the texture size, so x 1088 on an atlas
            // W pixels wide must read 1088 / W.
            bool resourceBound = mote.sprite == Art.Tile(7)
                && mote.sharedMaterial != null
                && mote.sharedMaterial.shader != null
                && mote.sharedMaterial.shader.name == "Inferno/MotionAdditive2400"
                && mote.sharedMaterial.GetFloat("_VfxPhaseOn2400") == (expectAuthored ? 1 : 0)
                && (!expectAuthored || mote.sharedMaterial.GetTexture("_VfxPhaseTex2400") == texture)
                && block.GetFloat("_VfxFamily2400") == 9f
                && block.GetFloat("_VfxStrength2400") == 1f
                && VfxDariusMoteBits4440(block.GetFloat("_VfxPhase2400")) == VfxDariusMoteBits4440(phase)
                && spriteRect.Equals(new Vector4(textureRect.x / spriteTexture.width, textureRect.y / spriteTexture.height, textureRect.width / spriteTexture.width, textureRect.height / spriteTexture.height));
            // The Darius tag must equal expectAuthored, and the painted-ring flag must equal
            // expectPaintedRing. Tile must be 4, and the compact, charging, directional-staff and
            // arcane flags must all be off. The mote must be a direct child of the Spark on layer
            // 0 with sorting order -30697, and IsProtected must return false for it.
            bool sameBirthRole = VfxMoteField4440<bool>(spark, "dariusMote4423") == expectAuthored
                && VfxMoteField4440<bool>(spark, "paintedRing3934") == expectPaintedRing
                && VfxMoteField4440<int>(spark, "tile") == 4
                && !VfxMoteField4440<bool>(spark, "compact")
                && !VfxMoteField4440<bool>(spark, "charging")
                && !VfxMoteField4440<bool>(spark, "directionalStaff3458")
                && !VfxMoteField4440<bool>(spark, "arcane")
                && mote.transform.parent == spark.transform
                && mote.gameObject.layer == 0
                && mote.sortingOrder == -30697
                && !FxGuidance3310R4.IsProtected(mote);
            // One Check covers all three groups, so its message names only the index. The returned
            // row's three boolean entries show which group failed.
            Check(geometry && resourceBound && sameBirthRole, "4440 same live Spark mote source geometry/material/role " + index);
            // The row's phase is the block's value, not the recomputed one. The local, scale and
            // color entries are the renderer's actual values; the expected values sit inside
            // operands.
            return new Dictionary<string, object>
            {
                ["index"] = index,
                ["spark_entity64"] = VfxMoteId4440(spark),
                ["mote_entity64"] = VfxMoteId4440(mote),
                ["age"] = VfxMoteScalar4440(age),
                ["duration"] = VfxMoteScalar4440(duration),
                ["radius"] = VfxMoteScalar4440(radius),
                ["phase"] = VfxMoteScalar4440(block.GetFloat("_VfxPhase2400")),
                ["progress_pow_native"] = VfxMoteScalar4440(falloff),
                ["uv_x"] = VfxMoteScalar4440(spriteRect.x),
                ["uv_y"] = VfxMoteScalar4440(spriteRect.y),
                ["uv_w"] = VfxMoteScalar4440(spriteRect.z),
                ["uv_h"] = VfxMoteScalar4440(spriteRect.w),
                ["family"] = block.GetFloat("_VfxFamily2400"),
                ["strength"] = block.GetFloat("_VfxStrength2400"),
                ["phase_on"] = mote.sharedMaterial.GetFloat("_VfxPhaseOn2400"),
                ["direction_x"] = VfxMoteScalar4440(direction.x),
                ["direction_y"] = VfxMoteScalar4440(direction.y),
                ["spread"] = VfxMoteScalar4440(spread),
                ["progress"] = VfxMoteScalar4440(progress),
                ["opacity"] = VfxMoteScalar4440(opacity),
                ["length"] = VfxMoteScalar4440(length),
                ["local_x"] = VfxMoteScalar4440(actualPosition.x),
                ["local_y"] = VfxMoteScalar4440(actualPosition.y),
                ["local_z"] = VfxMoteScalar4440(actualPosition.z),
                ["scale_x"] = VfxMoteScalar4440(actualScale.x),
                ["scale_y"] = VfxMoteScalar4440(actualScale.y),
                ["scale_z"] = VfxMoteScalar4440(actualScale.z),
                ["color_r"] = VfxMoteScalar4440(actualColor.r),
                ["color_g"] = VfxMoteScalar4440(actualColor.g),
                ["color_b"] = VfxMoteScalar4440(actualColor.b),
                ["color_a"] = VfxMoteScalar4440(actualColor.a),
                ["source_r"] = VfxMoteScalar4440(source.r),
                ["source_g"] = VfxMoteScalar4440(source.g),
                ["source_b"] = VfxMoteScalar4440(source.b),
                ["source_a"] = VfxMoteScalar4440(source.a),
                ["geometry_component_operands4514"] = operands,
                ["geometry_native_exact"] = geometry,
                ["resource_bound"] = resourceBound,
                ["same_birth_role_exact"] = sameBirthRole,
                ["layer"] = mote.gameObject.layer,
                ["order"] = mote.sortingOrder,
                ["source_sprite"] = VfxSpriteKey1496(mote)
            };
        }

        // Negative controls: every other real Spark factory path must stay untagged.
        IEnumerator VfxDariusMoteCreationControls4440(Dictionary<string, object> result)
        {
            // rows is stored in result before any control runs. Rows added before an exception
            // propagates therefore stay in the result.
            List<object> rows = new List<object>();
            result["creation_controls"] = rows;
            Color gold = V.Hex("f1c26d", 1f);
            // roles is indexed by control, so its six names must stay in the same order as the
            // cases below.
            string[] roles = { "old_default_shared_enemy_path", "narrow_compact", "small_impact", "charging", "Tile3_noncompact", "arcane" };
            for (int control = 0; control < 6; control++)
            {
                Spark spark = null;
                try
                {
                    if (control == 0)
                    {
                        // Control 0 goes through the general Spark.Create factory with radius 170
                        // and tile 4. The check below still requires this Spark's Darius tag to be
                        // false.
                        spark = Spark.Create(this, combatRoot, hero.Position, 170f, gold, 0.35f, 4, 0f, false, null, default(Vector2), false, true);
                    }
                    else
                    {
                        // Control 2 uses radius 34, control 1 uses 55, and controls 3 to 5 use
                        // 170. Controls 2 and 4 take tile 3, control 3 passes charging =
                        // true, and control 5 swaps gold for a blue colour.
                        float radius = control == 2 ? 34 : control == 1 ? 55 : 170;
                        Color color = control == 5 ? new Color(0.1f, 0.2f, 1f) : gold;
                        int tile = control == 2 || control == 4 ? 3 : 4;
                        // The twelfth argument is false here; the directional control below sets
                        // it to true.
                        spark = Spark.CreateDariusMotes4423(this, combatRoot, hero.Position, radius, color, 0.35f, tile, 0f, control == 3, null, default(Vector2), false, true, false);
                    }
                    // A null Spark makes untagged false, so a factory that returns null fails the
                    // check instead of throwing.
                    bool untagged = spark != null && !VfxMoteField4440<bool>(spark, "dariusMote4423");
                    Check(untagged, "4440 real default/narrow/small/charging/Tile3/arcane creator remains untagged " + control);
                    rows.Add(new Dictionary<string, object>
                    {
                        ["control"] = control,
                        ["role"] = roles[control],
                        ["untagged"] = untagged,
                        ["kind"] = hero.kind,
                        ["test_only_cleanup_tick_not_lifetime_proof"] = true
                    });
                }
                finally
                {
                    // Tick(2f) sits in finally, so each created Spark is advanced even if the
                    // check or the row building throws. The scope string below marks this tick as
                    // cleanup only.
                    if (spark != null)
                        spark.Tick(2f);
                }
            }
            // The directional control needs a hero of kind angela. A new game is started with that
            // kind, continued through the pending menu action, switched to Pause and cleared of
            // menus, with frame waits between steps. The directional Spark is therefore created
            // while paused.
            NewGame("angela");
            yield return Frames(2);
            menus.PendingContinue.Invoke();
            mode = GameMode.Pause;
            menus.Clear();
            yield return Frames(3);
            Spark directional = null;
            try
            {
                // This is the same factory call as controls 1 to 5, with radius 170, gold and tile
                // 4, except that the twelfth argument is true. The check requires the hero kind to
                // be angela, the directional-staff flag to be set and the Darius tag to be clear.
                directional = Spark.CreateDariusMotes4423(this, combatRoot, hero.Position, 170f, gold, 0.35f, 4, 0f, false, null, default(Vector2), true, true, false);
                bool untagged = directional != null && hero.kind == "angela" && VfxMoteField4440<bool>(directional, "directionalStaff3458") && !VfxMoteField4440<bool>(directional, "dariusMote4423");
                Check(untagged, "4440 actual nonpaladin directional staff factory cannot acquire Darius tag");
                rows.Add(new Dictionary<string, object>
                {
                    ["control"] = 6,
                    ["role"] = "nonpaladin_directional",
                    ["untagged"] = untagged,
                    ["kind"] = hero.kind,
                    ["test_only_cleanup_tick_not_lifetime_proof"] = true
                });
            }
            finally
            {
                if (directional != null)
                    directional.Tick(2f);
            }
            result["creation_control_scope"] = "Seven real owned negative factory creations; old-default covers the shared/enemy factory API, not a new enemy combat run. Their artificial Tick(2) cleanup is not retirement evidence; only the separate same-birth normal Cast(0) witness proves unforced lifetime/pause.";
        }

        // One ordinary world screenshot of a tagged mid-life birth, with its state checked
        // before and after the capture.
        void VfxDariusWorld4456(string directory, Dictionary<string, object> result, Spark birth, List<SpriteRenderer> motes, List<Dictionary<string, object>> samples)
        {
            // result must already hold a world_preview dictionary, and every field below is
            // written into it. The caller keeps the partial output even when the capture is
            // skipped or throws.
            Dictionary<string, object> preview = (Dictionary<string, object>)result["world_preview"];
            preview["attempted"] = true;
            preview["method"] = "unchanged RenderScreenshot() ordinary world plus UI; no magnification";
            preview["scope"] = "One current source-bound sample only. Capture includes existing RenderPreview/LateUpdate/UI and PNG IO overhead; subsequent normal clocks may advance. No FPS, pixel-owner, all-mote visibility or useful-detail acceptance.";
            // The capture goes ahead only if the birth is still in sparks and still tagged, and
            // the game is in Play mode. There must be exactly five motes and five samples, and
            // each sample must have passed all three checks in VfxMoteSample4440.
            bool sampled = birth != null && sparks.Contains(birth) && VfxMoteField4440<bool>(birth, "dariusMote4423") && motes.Count == 5 && samples.Count == 5 && mode == GameMode.Play;
            foreach (Dictionary<string, object> sample in samples)
                sampled &= sample != null && (bool)sample["geometry_native_exact"] && (bool)sample["resource_bound"] && (bool)sample["same_birth_role_exact"];
            // A sample's phase entry is a dictionary whose value key holds the float. Mote 0's
            // block phase stands for the whole birth. Mid-life is the half-open range [0.25,
            // 0.75), so a phase of exactly 0.75 is rejected.
            float phase = (float)((Dictionary<string, object>)samples[0]["phase"])["value"];
            bool midLife = phase >= 0.25f && phase < 0.75f;
            // The viewport must be exactly 1600 by 1000, and the finished shot is later held to
            // the same size.
            bool nativeViewport = Screen.width == 1600 && Screen.height == 1000;
            Check(sampled && midLife && nativeViewport, "4456 actual tagged mid-life five-mote sample and fixed native1600x1000 viewport");
            // A failed precondition is recorded by the Check above and returns before any file is
            // written.
            if (!sampled || !midLife || !nativeViewport)
                return;
            List<object> moteIds = new List<object>();
            // Each mote's optical state is saved as JSON joined to its source key. After the
            // capture the same string is rebuilt and compared, so any change to the mote shows up.
            string[] states = new string[5];
            for (int i = 0; i < 5; i++)
            {
                moteIds.Add(VfxMoteId4440(motes[i]));
                states[i] = Json.Write(VfxOpticalState2408(motes[i])) + "|" + VfxDariusMoteSource4440(motes[i]);
            }
            string sparkId = VfxMoteId4440(birth);
            float ageBefore = VfxMoteField4440<float>(birth, "age");
            // Frame count and real time are taken before the capture. An unchanged frame count
            // afterwards shows that the capture finished within one frame, and the real-time
            // difference is reported as elapsed seconds.
            int frameBefore = Time.frameCount;
            float realtimeBefore = Time.realtimeSinceStartup;
            preview["sample_frame"] = frameBefore;
            preview["frame_before"] = frameBefore;
            preview["spark_entity64"] = sparkId;
            preview["mote_entities64"] = moteIds;
            preview["phase"] = VfxMoteScalar4440(phase);
            preview["age_before"] = VfxMoteScalar4440(ageBefore);
            preview["samples"] = samples;
            preview["screen_width_before"] = Screen.width;
            preview["screen_height_before"] = Screen.height;
            preview["source_binding"] = new Dictionary<string, object>
            {
                ["group"] = "darius_mote4440",
                ["resource"] = result["resource"],
                ["raw_art_sha256"] = result["raw_art_sha256"],
                ["source_sprite"] = "combat_atlas@1088,415,358x333",
                ["family"] = 9
            };
            string path = Path.Combine(directory, "darius_mote_world4456.png");
            // An existing PNG raises IOException rather than being overwritten, so each run needs
            // a fresh directory. The preview fields written so far stay in place, but png and
            // captured are never set.
            if (File.Exists(path))
                throw new IOException("4456 current-world PNG already exists; not overwritten");
            Texture2D shot = null;
            try
            {
                shot = RenderScreenshot(true);
                byte[] encoded = ImageConversion.EncodeToPNG(shot);
                File.WriteAllBytes(path, encoded);
                // The file is read back and compared byte by byte with the encoded buffer, and an
                // empty encode counts as a mismatch. The hash is taken over the read-back bytes
                // and written as lowercase hex without dashes.
                byte[] readback = File.ReadAllBytes(path);
                bool readbackExact = readback.Length == encoded.Length && readback.Length != 0;
                for (int i = 0; readbackExact && i < readback.Length; i++)
                    readbackExact = readback[i] == encoded[i];
                string sha256;
                using (SHA256 hash = SHA256.Create())
                    sha256 = BitConverter.ToString(hash.ComputeHash(readback)).Replace("-", "").ToLowerInvariant();
                // The recorded file entry is a fixed relative string and does not follow the
                // directory argument.
                preview["png"] = new Dictionary<string, object>
                {
                    ["file"] = "vfx1496/darius_mote4440/darius_mote_world4456.png",
                    ["bytes"] = readback.Length,
                    ["sha256"] = sha256,
                    ["width"] = shot.width,
                    ["height"] = shot.height
                };
                // retained starts from the birth still being live with the same id and tag. The
                // mote loop can only turn it false: a destroyed mote, or a changed id, parent,
                // optical state or source, clears it.
                bool retained = birth != null && sparks.Contains(birth) && VfxMoteId4440(birth) == sparkId && VfxMoteField4440<bool>(birth, "dariusMote4423");
                // An age of -1 marks a birth that could no longer be read.
                float ageAfter = retained ? VfxMoteField4440<float>(birth, "age") : -1f;
                List<object> idsAfter = new List<object>();
                List<object> phasesAfter = new List<object>();
                for (int i = 0; i < 5; i++)
                {
                    SpriteRenderer mote = motes[i];
                    idsAfter.Add(VfxMoteId4440(mote));
                    if (mote == null)
                    {
                        retained = false;
                        // A phase of -1 stands in for a mote that no longer exists.
                        phasesAfter.Add(VfxMoteScalar4440(-1f));
                    }
                    else
                    {
                        MaterialPropertyBlock block = new MaterialPropertyBlock();
                        mote.GetPropertyBlock(block);
                        phasesAfter.Add(VfxMoteScalar4440(block.GetFloat("_VfxPhase2400")));
                        retained &= birth != null && (string)moteIds[i] == VfxMoteId4440(mote) && mote.transform.parent == birth.transform && states[i] == Json.Write(VfxOpticalState2408(mote)) + "|" + VfxDariusMoteSource4440(mote);
                    }
                }
                int frameAfter = Time.frameCount;
                float realtimeAfter = Time.realtimeSinceStartup;
                preview["frame_after"] = frameAfter;
                preview["age_after"] = VfxMoteScalar4440(ageAfter);
                preview["phase_after"] = phasesAfter;
                preview["mote_entities64_after"] = idsAfter;
                preview["realtime_before"] = VfxMoteScalar4440(realtimeBefore);
                preview["realtime_after"] = VfxMoteScalar4440(realtimeAfter);
                preview["capture_elapsed_seconds"] = VfxMoteScalar4440(realtimeAfter - realtimeBefore);
                preview["readback_bytes_exact"] = readbackExact;
                preview["sample_state_retained_after_capture"] = retained;
                // captured needs a byte-exact readback, retained state, no frame advance, an age
                // bitwise equal before and after, and a 1600 by 1000 shot. An age that moved
                // during the capture fails here.
                bool captured = readbackExact && retained && frameAfter == frameBefore && VfxDariusMoteBits4440(ageAfter) == VfxDariusMoteBits4440(ageBefore) && shot.width == 1600 && shot.height == 1000;
                preview["captured"] = captured;
                Check(captured, "4456 full-world current PNG bytes/dimensions/same birth/frame/source state exact; no forced clock");
            }
            finally
            {
                // The screenshot texture is destroyed in finally, whether or not an IO step or a
                // check throws.
                if (shot != null)
                    Destroy(shot);
            }
        }

        /// <summary>
        /// The body runs under isolated prefs and a JSON report is written. The application then
        /// quits with exit code 0 when failures is zero and 1 otherwise.
        /// </summary>
        IEnumerator BankCaptureTests1496()
        {
            yield return Frames(5);
            automated = true;
            // The run is refused if Prefs still point at a file named seltavik_save.json, quitting
            // with code 1 before any of the resets below can touch that file.
            if (Path.GetFileName(Prefs.FilePath) == "seltavik_save.json")
            {
                Check(false, "1496 requires isolated early test dispatch");
                log?.Close();
                Application.Quit(1);
                yield break;
            }
            string root1496 = Path.Combine(OutDir(), "bank1496");
            Directory.CreateDirectory(root1496);
            // Prefs fields, random state, bot input and zoom are saved before any change so that
            // the finally block can put them back.
            Dictionary<FieldInfo, object> savedPrefs1496 = NgCapturePrefs001();
            UnityEngine.Random.State savedRandom1496 = UnityEngine.Random.state;
            BotInput savedBot1496 = Controls.Bot;
            float savedZoom1496 = zoomOverride;
            List<object> kinds1496 = new List<object>();
            Dictionary<string, object> report1496 = new Dictionary<string, object>
            {
                ["schema"] = "bank_capture1496",
                ["build_guid"] = Application.buildGUID,
                ["kinds"] = kinds1496,
                ["fixture_kind"] = "paused production-probe state fixture (1520): cast progress is assigned through attackAnim and death through TickCorpse, so cast frames do not prove a real Foe release event; numeric registration is not sole/head/grip proof; texture format, bytes and Profiler values are observations (the 1489 32 MiB was an RGBA upper bound)",
                ["manual_gates"] = new List<object>
                {
                    "cast boards: the head and torso read toward the target in all 8 views",
                    "cast boards: the staff stays rigid and gripped through all 4 cast frames",
                    "floor/shadow boards: painted soles sit on the floor (no float, no sink) in every view and walk phase",
                    "death boards: the staff is released and the body settles on the floor before the fade"
                },
                ["limits"] = "Registration, clip, page, filter, memory and timing values are measured. Pixel contact, head axis and grip are not."
            };
            try
            {
                // A new GUID-named prefs file under the output directory, plus empty collections
                // and fixed flags, gives the bank body a blank save with version 4 and difficulty
                // 1. Clearing Controls.Bot means no bot input drives the fixture.
                Prefs.UseFile(Path.Combine(OutDir(), "bank1496_" + Guid.NewGuid().ToString("N") + ".json"));
                Prefs.campaignProgression = new Dictionary<string, object>();
                Prefs.loadouts = new Dictionary<string, object>();
                Prefs.endgame = new Dictionary<string, object>();
                Prefs.gateway = new Dictionary<string, object>();
                Prefs.seeds = new Dictionary<string, object>();
                Prefs.narrative = new Dictionary<string, object>();
                Prefs.claimed = new HashSet<string>();
                Prefs.infernoUnlocked = false;
                Prefs.fullCampaignCompleted = false;
                Prefs.campaignComplete = false;
                Prefs.hasRun = false;
                Prefs.loadedVersion = 4;
                Prefs.difficulty = 1;
                Controls.Bot = null;
                // The callback given to PreviewPump033 takes an exception, records a failed Check
                // with its message and logs the full exception text.
                yield return PreviewPump033(BankBody1496(root1496, kinds1496), error1496 =>
                {
                    Check(false, "1496 bank fixture exception: " + error1496.Message);
                    Log("BANK1496_EXCEPTION " + error1496);
                });
            }
            finally
            {
                // This finally sits in an iterator, so it runs when the body finishes or the
                // enumerator is disposed. It clears the level and returns to Menu mode before
                // restoring the saved values.
                ClearLevel();
                mode = GameMode.Menu;
                zoomOverride = savedZoom1496;
                NgRestorePrefs001(savedPrefs1496);
                UnityEngine.Random.state = savedRandom1496;
                Controls.Bot = savedBot1496;
            }
            // failures is read after the body and restore have run. It is written into the report
            // and chooses both the log line and the exit code.
            report1496["failures"] = failures;
            File.WriteAllText(Path.Combine(root1496, "bank_capture1496.json"), Json.Write(report1496));
            Log(failures == 0 ? "BANK_CAPTURE1496_PASS kinds=" + kinds1496.Count : "BANK_CAPTURE1496_FAIL failures=" + failures);
            log?.Close();
            Application.Quit(failures != 0 ? 1 : 0);
        }

        bool BankCurrentRequested3447()
        {
            // The argument must match this flag exactly, so a flag written in a different case or
            // joined to a value with = is not recognised.
            return Array.IndexOf(Environment.GetCommandLineArgs(), "--bank-current-npc3447") >= 0;
        }
    }
}
