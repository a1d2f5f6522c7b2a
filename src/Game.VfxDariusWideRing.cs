/*
 * Checks one paladin wide-ring spark effect against a long chain of gates and, for the first
 * renderer that passes them all, saves a screenshot and a record of its live state; it also holds
 * helpers that wait for transient attack renderers to go away. VfxDariusWideRing4128 reads private
 * Spark fields and a static phase-texture cache by reflection, walks the renderers in seen, and
 * counts each failed gate through Reject in the optional rejections4167 tally. The ref attempted
 * flag is set once a renderer passes, so any later call with that flag rejects at the context
 * gate. VfxDrain1496 is a coroutine that keeps sampling until VfxTransientLive1496 reports zero or
 * 8 real seconds pass, then lists the surviving renderers whose owner is not transient.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Reflection;
using UnityEngine;
namespace SeltaVik {
public partial class Game : MonoBehaviour
{
        /// <summary>
        /// Returns null when the context, reflection or cache gate fails or no renderer passes;
        /// otherwise returns the record of the first passing renderer, from inside the loop, so at
        /// most one renderer is captured per call. "positive" in that record turns true only after
        /// capture, a byte-exact write-back and an unchanged post-capture state.
        /// </summary>
        private Dictionary<string, object> VfxDariusWideRing4128(Dictionary<string, VfxSeen1496> seen, HashSet<string> baseline, string route, bool accepted, string root, ref bool attempted, Dictionary<string, object> rejections4167)
        {
            // When the tally is given, it must already hold "invocations" as a boxed int: the
            // indexer throws on a missing key and the cast fails on any other type.
            if (rejections4167 != null) rejections4167["invocations"] = (int)rejections4167["invocations"] + 1;
            // attempted is checked first, so once a capture has been tried, every later call with
            // the same flag stops here.
            if (attempted || !accepted || route != "paladin/slot0_base" || hero == null || hero.kind != "paladin" || mode != GameMode.Play || !Prefs.motionEffects) { Reject("CONTEXT"); return null; }
            var flags = BindingFlags.Instance | BindingFlags.NonPublic;
            // GetField returns null for a name it can't find with these flags; every lookup is
            // null-checked together by the REFLECTION_FIELDS gate below.
            var artField = typeof(Spark).GetField("art", flags); var selectedField = typeof(Spark).GetField("paintedRing3934", flags); var tileField = typeof(Spark).GetField("tile", flags); var radiusField = typeof(Spark).GetField("radius", flags); var lifeField = typeof(Spark).GetField("duration", flags); var ageField = typeof(Spark).GetField("age", flags);
            var chargingField = typeof(Spark).GetField("charging", flags); var compactField = typeof(Spark).GetField("compact", flags); var directionalField = typeof(Spark).GetField("directionalStaff3458", flags);
            var cacheField = typeof(VfxMotion2400).GetField("phases3056", BindingFlags.Static | BindingFlags.NonPublic);
            if (artField == null || selectedField == null || tileField == null || radiusField == null || lifeField == null || ageField == null || chargingField == null || compactField == null || directionalField == null || cacheField == null) { Reject("REFLECTION_FIELDS"); return null; }
            // The cache must be exactly three textures; only the first is used as the phase
            // texture the material must reference.
            var cached = cacheField.GetValue(null) as Texture2D[]; var phases = cached != null && cached.Length == 3 ? cached[0] : null;
            // All metadata is compared exactly, so a texture of any other size, filter, wrap or
            // mip count rejects the whole call rather than one renderer.
            if (phases == null || phases.width != 1024 || phases.height != 512 || phases.filterMode != FilterMode.Bilinear || phases.wrapMode != TextureWrapMode.Clamp || phases.mipmapCount != 1) { Reject("CACHE_METADATA"); return null; }
            foreach (var observed in seen.Values)
            {
                var r = observed.r;
                // A renderer qualifies only if it is live, on this route, born exactly once and
                // never reused, seen in the current sample, still keyed by its current entity id,
                // and absent from the baseline of ids that existed beforehand.
                if (r == null || !r.enabled || !r.gameObject.activeInHierarchy || observed.route != route || observed.births != 1 || observed.reused || observed.lastSample != vfxSampleIndex1496 || observed.id != r.GetEntityId().ToString() || baseline.Contains(observed.id)) { Reject("SEEN_LIFETIME", r); continue; }
                var spark = r.GetComponentInParent<Spark>();
                // The renderer must be the art child of a registered, active spark that sits
                // directly under combatRoot.
                if (spark == null || !spark.enabled || !spark.gameObject.activeInHierarchy || !sparks.Contains(spark) || spark.transform.parent != combatRoot || r.transform.parent != spark.transform || (SpriteRenderer)artField.GetValue(spark) != r) { Reject("SPARK_OWNERSHIP", r); continue; }
                var selected = (bool)selectedField.GetValue(spark);
                var tile = (int)tileField.GetValue(spark);
                var radius = (float)radiusField.GetValue(spark);
                var life = (float)lifeField.GetValue(spark);
                var age = (float)ageField.GetValue(spark);
                var charging = (bool)chargingField.GetValue(spark);
                var compact = (bool)compactField.GetValue(spark);
                var directional = (bool)directionalField.GetValue(spark);
                // !(age > 0f) and !(age < life) also reject a NaN age, because every comparison
                // with NaN is false.
                if (!selected || tile != 4 || radius != 170f || life != 0.35f || !(age > 0f) || !(age < life) || charging || compact || directional || r.sprite != Art.Tile(4) || FxGuidance3310R4.IsProtected(r)) { Reject("SPARK_SELECTION", r, selected); continue; }
                var source = r.sprite; var sourceTexture = source.texture; var material = r.sharedMaterial;
                if (sourceTexture == null || sourceTexture.width <= 0 || sourceTexture.height <= 0 || material == null || material.shader == null || material.shader.name != "Inferno/MotionAdditive2400" || material.GetFloat("_VfxPhaseOn2400") != 1f || material.GetTexture("_VfxPhaseTex2400") != phases) { Reject("MATERIAL_SOURCE", r, selected); continue; }
                var block = new MaterialPropertyBlock(); r.GetPropertyBlock(block);
                var phase = block.GetFloat("_VfxPhase2400"); var family = block.GetFloat("_VfxFamily2400"); var strength = block.GetFloat("_VfxStrength2400");
                // Normalized age: with age 0.175 and life 0.35 this gives 0.5; the .01 floor only
                // guards the division when life is tiny.
                var localPhase = Mathf.Clamp01(age / Mathf.Max(life, .01f));
                // The shader phase must equal the locally computed value exactly and lie strictly
                // inside (0, 1), so the first and last instants of the effect never qualify.
                if (phase <= 0f || phase >= 1f || phase != localPhase || family != 1f || strength <= 0f || float.IsNaN(strength) || float.IsInfinity(strength)) { Reject("PHASE", r, selected); continue; }
                var textureRect = source.textureRect; var spriteRect = source.rect; var uv = block.GetVector("_VfxSpriteRect2400");
                // Expected UV is the sprite's texture rect divided by the texture size; an x of 64
                // on a 256-wide texture gives 0.25.
                var expectedUV = new Vector4(textureRect.x / sourceTexture.width, textureRect.y / sourceTexture.height, textureRect.width / sourceTexture.width, textureRect.height / sourceTexture.height);
                // Worked at phase 0.5: a = 0.5^1.5 ≈ 0.354, and outer = 170 × (0.38 + 0.90 × (1 −
                // 0.125)) = 170 × 1.1675 ≈ 198.48.
                var a = Mathf.Pow(1f-localPhase,1.5f); var outer = radius * (.38f+.90f*(1f-Mathf.Pow(1f-localPhase,3f)));
                // Continuing phase 0.5: expected alpha ≈ 0.354 × 0.75 ≈ 0.265, and size ≈ (396.95,
                // 208.40), each divided by the sprite rect to give the scale the renderer must
                // carry.
                var expectedTint = new Color(1f,1f,1f,a*.75f); var size = new Vector2(outer*2f,outer*1.05f); var expectedScale = new Vector3((float)(size.x/spriteRect.width),(float)(size.y/spriteRect.height),1f);
                var scale = r.transform.localScale; var world = r.transform.position; var localPosition = r.transform.localPosition; var rotation = r.transform.localRotation; var tint = r.color;
                // All of these are exact float comparisons, so any difference in rounding between
                // this formula and the values on the renderer rejects it.
                if (spriteRect.width <= 0f || spriteRect.height <= 0f || uv.x != expectedUV.x || uv.y != expectedUV.y || uv.z != expectedUV.z || uv.w != expectedUV.w || tint.r != 1f || tint.g != 1f || tint.b != 1f || tint.a != expectedTint.a || scale.x != expectedScale.x || scale.y != expectedScale.y || scale.z != 1f || localPosition.x != 0f || localPosition.y != 0f || localPosition.z != 0f || r.flipX || r.flipY) { Reject("SOURCE_GEOMETRY", r, selected); continue; }
                // attempted is set before any file work, so an existing PNG or a thrown exception
                // during capture still uses up the single attempt.
                if (rejections4167 != null) rejections4167["positive_gate_reached"] = true; attempted = true;
                // Formats an object's entity id as 16 uppercase hex digits with the invariant
                // culture; null gives an empty string.
                Func<UnityEngine.Object, string> id=(o)=>o==null?"":EntityId.ToULong(o.GetEntityId()).ToString("X16",System.Globalization.CultureInfo.InvariantCulture);
                // The record starts with positive false and is filled with every value the gates
                // checked, so a failed capture still documents the candidate.
                var expected = new Dictionary<string, object>{["schema"]="darius_wide_ring_production4128",["route"]=route,["accepted_cast"]=accepted,["positive"]=false,["capture_attempted"]=true,["unity_frame"]=Time.frameCount,["runtime_unity_version"]=Application.unityVersion,["renderer_is_visible_descriptive"]=r.isVisible,["renderer_entity64"]=id(r),["spark_entity64"]=id(spark),["renderer_key1496"]=observed.id,["sample_index"]=observed.lastSample,["birth_ordinal"]=observed.births,["renderer_reused"]=observed.reused,["private_flag"]=selected,["tile"]=tile,["radius"]=radius,["life"]=life,["age"]=age,["charging"]=charging,["compact"]=compact,["directional"]=directional,["motion_effects"]=Prefs.motionEffects,["protected"]=false,["phase"]=phase,["local_normalized_age"]=localPhase,["family"]=family,["strength"]=strength,["material_entity64"]=id(material),["shader"]=material.shader.name,["phase_on"]=material.GetFloat("_VfxPhaseOn2400"),["phase_texture_entity64"]=id(phases),["cached_phase0_entity64"]=id(cached[0]),["phase_texture_name"]=phases.name,["phase_width"]=phases.width,["phase_height"]=phases.height,["filter"]=phases.filterMode.ToString(),["wrap"]=phases.wrapMode.ToString(),["mips"]=phases.mipmapCount,["source_sprite_entity64"]=id(source),["source_texture_entity64"]=id(sourceTexture),["sprite_rect"]=new List<object>{spriteRect.x,spriteRect.y,spriteRect.width,spriteRect.height},["texture_rect"]=new List<object>{textureRect.x,textureRect.y,textureRect.width,textureRect.height},["uv"]=new List<object>{uv.x,uv.y,uv.z,uv.w},["expected_uv"]=new List<object>{expectedUV.x,expectedUV.y,expectedUV.z,expectedUV.w},["tint"]=new List<object>{tint.r,tint.g,tint.b,tint.a},["scale"]=new List<object>{scale.x,scale.y,scale.z},["local_position"]=new List<object>{localPosition.x,localPosition.y,localPosition.z},["world_position"]=new List<object>{world.x,world.y,world.z},["local_rotation"]=new List<object>{rotation.x,rotation.y,rotation.z,rotation.w},
                    // geometry/source proof is the exact same Art.Tile(4) sprite/texture/source rect and existing source-alpha additive material used by the live VFX; no separate CPU source-pixel statement is made
                    ["source_alpha_scope"]="Exact same Art.Tile4 sprite/texture/source rect and existing source-alpha shader path; no CPU source-pixel read or new per-pixel framebuffer-alpha theorem",
                    ["identity_scope"]="Opaque current-live GetEntityId raw full64 X16; same references/current observer birth, no creation-order, persistence, cross-session or bit-layout interpretation",["cache_scope"]="Read-only existing VfxMotion2400.phases3056[0]; no loader/helper invocation; earlier pipeline probes may have warmed the cache",["capture_scope"]="Synchronous unchanged RenderScreenshot includes existing RenderPreview/LateUpdate/UI routing and IO overhead; no added yield, forced phase, pose, lifetime, or camera setters; not FPS/nonperturbation proof"};
                // An existing PNG is never overwritten; the record comes back with capture_error
                // and positive still false.
                var path = System.IO.Path.Combine(root,"darius_wide_ring4128.png"); if (System.IO.File.Exists(path)) { expected["capture_error"]="fixed current-run PNG already exists; not overwritten"; return expected; }
                Texture2D captured = null;
                try
                {
                    // The captured texture is destroyed in the finally block whether the steps
                    // below finish or throw.
                    captured = RenderScreenshot(true);
                    // The file is read back and compared byte by byte with what was encoded; an
                    // empty encoding counts as not exact.
                    var bytes = captured.EncodeToPNG(); System.IO.File.WriteAllBytes(path,bytes); var written=System.IO.File.ReadAllBytes(path); var exact=written.Length==bytes.Length && written.Length>0; for(int i=0;exact && i<written.Length;i++) exact=written[i]==bytes[i];
                    // SHA-256 of the bytes actually read back, written as lowercase hex with no
                    // separators.
                    string h; using(var sha=System.Security.Cryptography.SHA256.Create()) h=BitConverter.ToString(sha.ComputeHash(written)).Replace("-","").ToLowerInvariant();
                    expected["png"]=new Dictionary<string,object>{["file"]="vfx1496/darius_wide_ring4128.png",["bytes"]=written.Length,["sha256"]=h,["width"]=captured.width,["height"]=captured.height};
                    // revalidate the same held objects and scalar IEEE tuple immediately after capture before recording positive
                    var afterBlock=new MaterialPropertyBlock(); r.GetPropertyBlock(afterBlock); var afterUV=afterBlock.GetVector("_VfxSpriteRect2400"); var afterScale=r.transform.localScale; var afterWorld=r.transform.position; var afterLocal=r.transform.localPosition; var afterRot=r.transform.localRotation; var afterTint=r.color;
                    // Every held object and scalar is read again and compared exactly with the
                    // values before capture; the frame-count check means the capture must finish
                    // within the same Unity frame.
                    var same=r!=null && r.enabled && r.gameObject.activeInHierarchy && spark!=null && spark.gameObject.activeInHierarchy && sparks.Contains(spark) && r.GetComponentInParent<Spark>()==spark && (SpriteRenderer)artField.GetValue(spark)==r && id(r)==(string)expected["renderer_entity64"] && id(spark)==(string)expected["spark_entity64"] && (float)ageField.GetValue(spark)==age && (float)lifeField.GetValue(spark)==life && (bool)selectedField.GetValue(spark) && r.sprite==source && r.sharedMaterial==material && (int)tileField.GetValue(spark)==4 && (float)radiusField.GetValue(spark)==170f && !(bool)chargingField.GetValue(spark) && !(bool)compactField.GetValue(spark) && !(bool)directionalField.GetValue(spark) && mode==GameMode.Play && Prefs.motionEffects && !FxGuidance3310R4.IsProtected(r) && material.GetFloat("_VfxPhaseOn2400")==1f && material.GetTexture("_VfxPhaseTex2400")==phases && afterBlock.GetFloat("_VfxPhase2400")==phase && afterBlock.GetFloat("_VfxFamily2400")==family && afterBlock.GetFloat("_VfxStrength2400")==strength && afterUV.x==uv.x && afterUV.y==uv.y && afterUV.z==uv.z && afterUV.w==uv.w && afterScale.x==scale.x && afterScale.y==scale.y && afterScale.z==scale.z && afterWorld.x==world.x && afterWorld.y==world.y && afterWorld.z==world.z && afterLocal.x==localPosition.x && afterLocal.y==localPosition.y && afterLocal.z==localPosition.z && afterRot.x==rotation.x && afterRot.y==rotation.y && afterRot.z==rotation.z && afterRot.w==rotation.w && afterTint.r==tint.r && afterTint.g==tint.g && afterTint.b==tint.b && afterTint.a==tint.a && Time.frameCount==(int)expected["unity_frame"];
                    expected["same_live_tuple_after_capture"]=same;
                    expected["png_write_bytes_exact"]=exact;
                    expected["capture_end_unity_frame"]=Time.frameCount;
                    // Positive needs an unchanged state, an exact write-back and a non-empty
                    // captured image.
                    expected["positive"]=same && exact && captured.width>0 && captured.height>0;
                    return expected;
                }
                finally { if(captured!=null) UnityEngine.Object.Destroy(captured); }
            }
            // Reached only when no renderer in seen passed every gate; the tally then says which
            // gates stopped them.
            return null;
            // Counts each rejection by gate name. A renderer rejection also keeps, per gate, the
            // 1496 key of the last renderer rejected there and the spark's private flag once it
            // was read (null before).
            void Reject(string gate, SpriteRenderer rejected = null, bool? privateFlag = null)
            {
                if (rejections4167 == null) return;
                // A gate seen for the first time starts from zero.
                rejections4167[gate] = (rejections4167.TryGetValue(gate, out var count) ? (int)count : 0) + 1;
                // The "_last" entry is replaced on every rejection, so it describes only the most
                // recent renderer rejected at that gate.
                if (rejected != null) rejections4167[gate + "_last"] = new Dictionary<string, object> { ["renderer_key1496"] = rejected.GetEntityId().ToString(), ["private_flag"] = privateFlag };
            }
        }
    /// <summary>
    /// Coroutine that records into row how the drain went and appends to persisting each renderer
    /// still live afterwards whose owner is not in TransientOwners1496.
    /// </summary>
    private IEnumerator VfxDrain1496(Dictionary<string, VfxSeen1496> seen, HashSet<string> baseline, string route, float start, float window, Dictionary<string, object> row, List<object> persisting) {
        // The wait uses real time, so time scale doesn't stretch it; each frame resamples with the
        // elapsed seconds since start before the live count is checked again.
        var end = Time.realtimeSinceStartup + 8f; while (Time.realtimeSinceStartup < end && VfxTransientLive1496(seen, window) > 0) { yield return null; VfxSample1496(seen, baseline, route, Time.realtimeSinceStartup - start, 0f); }
        var stillLive = VfxTransientLive1496(seen, window); row["transient_live_after_drain"] = stillLive; row["drained_at_s"] = Time.realtimeSinceStartup - start;
        // Fails the check when any transient renderer first seen within the window is still live
        // after the 8 s limit.
        Check(stillLive == 0, "1496 " + route + " transient attack layers from the window are released within 8 s; still live=" + stillLive);
        // This pass doesn't filter by first-seen time, so non-transient renderers first seen after
        // the window are listed as well.
        foreach (var observed in seen.Values) if (observed.r != null && observed.r.enabled && observed.r.gameObject.activeInHierarchy && Array.IndexOf(TransientOwners1496, observed.owner) < 0) persisting.Add(new Dictionary<string, object> { ["route"] = route, ["name"] = observed.name, ["owner"] = observed.owner, ["source"] = observed.detail, ["first_s"] = observed.first });
    }

    /// <summary>
    /// Counts seen renderers first seen at or before firstBy that are still enabled and active and
    /// whose owner is in TransientOwners1496; renderers first seen later are ignored.
    /// </summary>
    private static int VfxTransientLive1496(Dictionary<string, VfxSeen1496> seen, float firstBy) {
        var live = 0;
        foreach (var observed in seen.Values) if (observed.first <= firstBy && observed.r != null && observed.r.enabled && observed.r.gameObject.activeInHierarchy && Array.IndexOf(TransientOwners1496, observed.owner) >= 0) live++;
        return live;
    }
}
}
