/*
 * Gathers diagnostic evidence about one spark visual effect, and flattens narrative catalogs into
 * named records. The coroutine records which sprite renderers already exist under combatRoot,
 * waits two frames, and asks ObservedVfxIdentity1540 for a representative renderer. It then reads
 * that renderer's parent Spark through reflection, a static texture cache, the renderer's property
 * block and its shared material. Several keyed records go to ProofPublish.Log, pairing observed
 * values with values derived from the same inputs. DialogueRecords lazily yields one named record
 * per catalog entry and marks which scene records count as existing scenes.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.UI;
using UnityEngine.InputSystem.UI;
using UnityEngine.EventSystems;
using UnityEngine.SceneManagement;
using UI = UnityEngine.UI;

namespace SeltaVik {
public partial class Game : MonoBehaviour {
    /// <summary>
    /// Runs as a coroutine over three frames. It only reads state and publishes logs, and never
    /// sets any reflected field or renderer value.
    /// </summary>
    System.Collections.IEnumerator Proof4167Visual(){
        // These names are looked up by reflection. A name that does not match leaves its FieldInfo
        // null, and the dependent value then falls back to false or 0.
        const string kArt="art",kSelected="selectedSeenBool1496",kTile="tileId1496",kRadius="radius1496",kLife="life1496",kAge="age1496",kCharging="charging1496",kCompact="compact1496",kDirectional="directional1496",kCache="cachedWordWhite";
        bool attemptedSnapshot4167=false,accepted=false;
        string route="not_observed";
        var hidden=System.Reflection.BindingFlags.Instance|System.Reflection.BindingFlags.NonPublic;
        var artField=typeof(Spark).GetField(kArt,hidden);
        var selectedField=typeof(Spark).GetField(kSelected,hidden);
        var tileField=typeof(Spark).GetField(kTile,hidden);
        var radiusField=typeof(Spark).GetField(kRadius,hidden);
        var lifeField=typeof(Spark).GetField(kLife,hidden);
        var ageField=typeof(Spark).GetField(kAge,hidden);
        var chargingField=typeof(Spark).GetField(kCharging,hidden);
        var compactField=typeof(Spark).GetField(kCompact,hidden);
        var directionalField=typeof(Spark).GetField(kDirectional,hidden);
        // The cache is a static non-public field, so it is read with a null target.
        var cacheField=typeof(VfxMotion2400).GetField(kCache,System.Reflection.BindingFlags.Static|System.Reflection.BindingFlags.NonPublic);
        // Only element 0 is used. A missing field or an empty array leaves phases null, and
        // TextureRecord then receives null.
        var cached=cacheField!=null?(Texture2D[])cacheField.GetValue(null):null;
        var phases=cached!=null&&cached.Length>0?cached[0]:null;
        var baseline=new HashSet<string>();
        // The baseline includes inactive renderers and is taken before any frame passes. A true
        // baseline_contains_key later means the observed renderer already existed before the
        // waits.
        if(combatRoot!=null) foreach(var existing in combatRoot.GetComponentsInChildren<SpriteRenderer>(true)) baseline.Add(existing.GetEntityId().ToString());
        // Two frames pass before the snapshot, so the observed renderer reflects state after two
        // updates.
        yield return null;
        yield return null;
        attemptedSnapshot4167=true;
        var observed=ObservedVfxIdentity1540();
        var r=observed.representative;
        // The spark is the renderer's parent component. With no representative renderer, spark
        // stays null and every later read uses its fallback.
        var spark=r!=null?r.transform.parent.GetComponent<Spark>():null;
        // One more frame passes after the renderer is chosen. Field values, the property block and
        // the transform are therefore sampled one frame later than the identity.
        yield return null;
        // Each read below yields false or 0 when either the spark or its FieldInfo is missing.
        bool selected=spark!=null&&selectedField!=null&&(bool)selectedField.GetValue(spark);
        int tile=spark!=null&&tileField!=null?(int)tileField.GetValue(spark):0;
        float radius=spark!=null&&radiusField!=null?(float)radiusField.GetValue(spark):0f;
        float life=spark!=null&&lifeField!=null?(float)lifeField.GetValue(spark):0f;
        float age=spark!=null&&ageField!=null?(float)ageField.GetValue(spark):0f;
        bool charging=spark!=null&&chargingField!=null&&(bool)chargingField.GetValue(spark);
        bool compact=spark!=null&&compactField!=null&&(bool)compactField.GetValue(spark);
        bool directional=spark!=null&&directionalField!=null&&(bool)directionalField.GetValue(spark);
        var source=r!=null?r.sprite:null;
        var sourceTexture=source!=null?source.texture:null;
        var material=r!=null?r.sharedMaterial:null;
        var block=new MaterialPropertyBlock();
        // With no renderer the block stays empty, so the GetFloat and GetVector reads return
        // zeros.
        if(r!=null) r.GetPropertyBlock(block);
        float phase=block.GetFloat("_VfxPhase2400");
        // Normalized age, clamped to 0..1. For example, age 0.175 with life 0.35 gives 0.5. A life
        // of 0 or less gives 0 instead of dividing.
        float localPhase=life>0f?Mathf.Clamp01(age/life):0f;
        float family=block.GetFloat("_VfxFamily2400");
        float strength=block.GetFloat("_VfxStrength2400");
        var spriteRect=source!=null?source.rect:default(Rect);
        var uv=block.GetVector("_VfxUV2400");
        // Sprite rect corners are divided by the texture size. A 64×64 rect at (64,0) on a 256×128
        // texture gives (0.25, 0, 0.5, 0.5).
        var expectedUV=sourceTexture!=null?new Vector4(spriteRect.x/sourceTexture.width,spriteRect.y/sourceTexture.height,spriteRect.xMax/sourceTexture.width,spriteRect.yMax/sourceTexture.height):Vector4.zero;
        var tint=r!=null?r.color:Color.clear;
        // Alpha falls linearly with localPhase. A localPhase of 0.5 expects alpha 0.5.
        var expectedTint=new Color(1f,1f,1f,1f-localPhase);
        var scale=r!=null?r.transform.localScale:Vector3.zero;
        // A radius of 170 maps to unit scale. A radius of 85 gives 0.5 on every axis.
        var expectedScale=Vector3.one*(radius/170f);
        var localPosition=r!=null?r.transform.localPosition:Vector3.zero;
        // Every record uses the channel "proof_visual_4167" with a distinct tag, in a fixed order.
        ProofPublish.Log("proof_visual_4167","surface_baseline",new Dictionary<string,object>{
            ["attempted"]=attemptedSnapshot4167,["accepted"]=accepted,["route"]=route,["hero_exists"]=hero!=null,["hero_kind"]=hero!=null?hero.kind:null,["mode"]=mode.ToString(),["motion_effects"]=Prefs.motionEffects});
        ProofPublish.Log("proof_visual_4167","operand_predicate",new Dictionary<string,object>{
            ["art"]=artField!=null,["selected"]=selectedField!=null,["tile"]=tileField!=null,["radius"]=radiusField!=null,["life"]=lifeField!=null,["age"]=ageField!=null,["charging"]=chargingField!=null,["compact"]=compactField!=null,["directional"]=directionalField!=null,["cache"]=cacheField!=null});
        // Only the existing static array is inspected. Nothing here loads or fills the cache.
        ProofPublish.Log("proof_visual_4167","phase_provenance",new Dictionary<string,object>{
            ["array_exists"]=cached!=null,["array_length"]=cached!=null?(object)cached.Length:null,["phase0"]=TextureRecord(phases),["qualification"]="Existing cache getter only; no load/warm/setter"});
        // key_matches is null without a renderer. Otherwise it compares the observed id with the
        // renderer's own entity id string.
        ProofPublish.Log("proof_visual_4167","object_binding",new Dictionary<string,object>{
            ["renderer_exists"]=r!=null,["enabled"]=r!=null?(object)r.enabled:null,["active"]=r!=null?(object)r.gameObject.activeInHierarchy:null,
            ["observed_route"]=observed.route,["expected_route"]=route,["births"]=observed.births,["reused"]=observed.reused,
            ["last_sample"]=observed.lastSample,["current_sample"]=vfxSampleIndex1496,["observed_key"]=observed.id,
            ["key_matches"]=r!=null?(object)(observed.id==r.GetEntityId().ToString()):null,["baseline_contains_key"]=baseline.Contains(observed.id)});
        ProofPublish.Log("proof_visual_4167","parent_binding",new Dictionary<string,object>{
            ["spark_exists"]=spark!=null,["spark_entity64"]=EntityHex(spark),["spark_enabled"]=spark!=null?(object)spark.enabled:null,["spark_active"]=spark!=null?(object)spark.gameObject.activeInHierarchy:null,
            ["in_sparks"]=sparks.Contains(spark),["spark_parent_is_combatRoot"]=spark!=null?(object)(spark.transform.parent==combatRoot):null,
            ["renderer_parent_is_spark"]=spark!=null?(object)(r.transform.parent==spark.transform):null,
            ["private_art_equals_renderer"]=spark!=null?(object)(((SpriteRenderer)artField.GetValue(spark))==r):null,
            ["renderer_parent_entity64"]=EntityHex(r!=null?r.transform.parent:null),["combat_root_entity64"]=EntityHex(combatRoot)});
        // The sprite comparison is gated on exact values: selected, tile 4, radius 170, life 0.35,
        // age strictly between 0 and life, and all three flags off. Age 0.1 passes, but age 0.35
        // fails. When the gate fails, sprite_is_ArtTile4 and protected are null and neither
        // Art.Tile nor IsProtected is called. IsProtected also requires the sprite to match.
        ProofPublish.Log("proof_visual_4167","sprite_operands",new Dictionary<string,object>{
            ["spark_entity64"]=EntityHex(spark),["private_flag"]=selected,["tile"]=tile,["radius"]=FloatRecord(radius),["life"]=FloatRecord(life),["age"]=FloatRecord(age),
            ["charging"]=charging,["compact"]=compact,["directional"]=directional,
            ["sprite_comparison_reached"]=selected&&tile==4&&radius==170f&&life==0.35f&&age>0f&&age<life&&!charging&&!compact&&!directional,
            ["sprite_is_ArtTile4"]=(selected&&tile==4&&radius==170f&&life==0.35f&&age>0f&&age<life&&!charging&&!compact&&!directional)?(object)(r.sprite==Art.Tile(4)):null,
            ["sprite_entity64"]=EntityHex(source),
            ["protected"]=(selected&&tile==4&&radius==170f&&life==0.35f&&age>0f&&age<life&&!charging&&!compact&&!directional&&r.sprite==Art.Tile(4))?(object)FxGuidance3310R4.IsProtected(r):null,
            ["operand_qualification"]="Tile/protection getters only re-read if their original short-circuit was reached; otherwise null, no resource warm"});
        // Material values come from sharedMaterial, separate from the per-renderer block values
        // read earlier.
        ProofPublish.Log("proof_visual_4167","proof_local_observations",new Dictionary<string,object>{
            ["source_sprite_entity64"]=EntityHex(source),["source_texture"]=TextureRecord(sourceTexture),["material_exists"]=material!=null,["material_entity64"]=EntityHex(material),
            ["shader"]=material!=null&&material.shader!=null?material.shader.name:null,["phase_on"]=material!=null?FloatRecord(material.GetFloat("_VfxPhaseOn2400")):null,
            ["bound_texture"]=material!=null?TextureRecord(material.GetTexture("_VfxPhaseTex2400")):null,
            ["cached_phase0"]=TextureRecord(phases),
            ["bound_equals_cached"]=material!=null?(object)(material.GetTexture("_VfxPhaseTex2400")==phases):null});
        // phase_equals_local uses exact float equality. expected_family is the constant 1 and is
        // not read from any source.
        ProofPublish.Log("proof_visual_4167","values",new Dictionary<string,object>{
            ["phase"]=FloatRecord(phase),["local_phase"]=FloatRecord(localPhase),["age"]=FloatRecord(age),["life"]=FloatRecord(life),
            ["phase_equals_local"]=phase==localPhase,["family"]=FloatRecord(family),["expected_family"]=1,
            ["strength"]=FloatRecord(strength)});
        // expected_scale logs z as 1 instead of expectedScale.z.
        ProofPublish.Log("proof_visual_4167","rect_uv_material",new Dictionary<string,object>{
            ["sprite_rect"]=new List<object>{FloatRecord(spriteRect.x),FloatRecord(spriteRect.y),FloatRecord(spriteRect.width),FloatRecord(spriteRect.height)},
            ["uv"]=new List<object>{FloatRecord(uv.x),FloatRecord(uv.y),FloatRecord(uv.z),FloatRecord(uv.w)},
            ["expected_uv"]=new List<object>{FloatRecord(expectedUV.x),FloatRecord(expectedUV.y),FloatRecord(expectedUV.z),FloatRecord(expectedUV.w)},
            ["tint"]=new List<object>{FloatRecord(tint.r),FloatRecord(tint.g),FloatRecord(tint.b),FloatRecord(tint.a)},
            ["expected_alpha"]=FloatRecord(expectedTint.a),
            ["scale"]=new List<object>{FloatRecord(scale.x),FloatRecord(scale.y),FloatRecord(scale.z)},
            ["expected_scale"]=new List<object>{FloatRecord(expectedScale.x),FloatRecord(expectedScale.y),FloatRecord(1f)},
            ["local_position"]=new List<object>{FloatRecord(localPosition.x),FloatRecord(localPosition.y),FloatRecord(localPosition.z)},
            ["flip_x"]=r!=null?(object)r.flipX:null,["flip_y"]=r!=null?(object)r.flipY:null,["source_sprite_entity64"]=EntityHex(source),["source_texture_entity64"]=EntityHex(sourceTexture)});
    }

    // Existing-scene preset order is dialogue events, dialogue scenes, postgame_scenes,
    // then boss.events and boss.postgame_events, then arc.
    static IEnumerable<(string name,Dictionary<string,object> value,bool existingScene4184)>
      DialogueRecords(){
        // The iterator is lazy, so no catalog is read until enumeration starts. Each array element
        // yields one tuple.
        var d=NarrativeCatalog.Obj("dialogue");
        foreach(string g in new[]{"events"}) foreach(var p in J.Obj(d,g))
          foreach(var r in J.Arr(p.Value)) yield return ("dialogue."+p.Key,J.Obj(r),false);
        // Scene names take their group as prefix, for example "postgame_scenes.key", not
        // "dialogue.". The flag is true exactly when FieldScene returns false for the key.
        foreach(string g in new[]{"scenes","postgame_scenes"}) foreach(var p in J.Obj(d,g))
          foreach(var r in J.Arr(p.Value)) yield return
            (g+"."+p.Key,J.Obj(r),!NarrativeCatalog.FieldScene(p.Key));
        var b=NarrativeCatalog.Obj("boss_story70");
        // Boss names omit the group. An events key and a postgame_events key with the same name
        // both yield "boss." plus that key.
        foreach(string g in new[]{"events","postgame_events"})
          foreach(var p in J.Obj(b,g)) foreach(var r in J.Arr(p.Value))
            yield return ("boss."+p.Key,J.Obj(r),false);
        // Arc beats come last. Their flag is always false.
        foreach(var p in StoryArcs.Beats) foreach(var r in J.Arr(p.Value))
          yield return ("arc."+p.Key,J.Obj(r),false);
    }
}

}
