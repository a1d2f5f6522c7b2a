/*
 * Swaps a transient sprite's material for a cached copy that uses a motion shader, then writes
 * per-renderer phase, family, strength and sprite-rect values through a property block. Apply does
 * the core work. It resolves the renderer's base material, builds or reuses one variant per base
 * and slot, and attaches a phase texture where one applies. The ApplyX wrappers call Apply first
 * and then, under extra conditions, swap in a second variant copied from Apply's variant with a
 * specific phase texture. Every variant is registered in originals, so Reset and later calls can
 * trace back to the base material. Each phase texture is loaded at most once and is rejected
 * unless its size, filter, wrap and mip count match.
 */
using System.Collections.Generic;
using UnityEngine;

namespace SeltaVik
{
 /// <summary>Phase/flow shading for existing transient sprites through motion material variants.</summary>
 internal static class VfxMotion2400
 {
  /// <summary>Artwork family selects whether a phase/flow texture is eligible.</summary>
  internal enum Family { Glow, Ring, Beam, Crescent, Pillar, Smoke, Debris, Rune, Trail, Flare, Energy }
  /// <summary>
  /// Maps each created variant back to its base material, so a renderer that already holds a
  /// variant does not get a variant of a variant.
  /// </summary>
  static readonly Dictionary<Material, Material> originals=new Dictionary<Material, Material>();
  /// <summary>
  /// Keyed by base material, each array has 15 slots. Slots 0–10 follow the Family values, 11–13
  /// hold the Ring/Energy material roles 0–2, and slot 14 stores the base itself.
  /// </summary>
  static readonly Dictionary<Material, Material[]> variants=new Dictionary<Material, Material[]>();
  /// <summary>
  /// A single block is reused for every call. GetPropertyBlock is called before each write so the
  /// renderer's other per-renderer values are kept.
  /// </summary>
  static readonly MaterialPropertyBlock block=new MaterialPropertyBlock();
  static readonly int Phase=Shader.PropertyToID("_VfxPhase2400"),Style=Shader.PropertyToID("_VfxFamily2400"),RectUV=Shader.PropertyToID("_VfxSpriteRect2400"),Strength=Shader.PropertyToID("_VfxStrength2400");
  static readonly bool[] triedPhases3056=new bool[3];
  static readonly Texture2D[] phases3056=new Texture2D[3];
  static readonly string[] phasePaths3056={"vfx/shock_wide_motion3056","vfx/shock_thin_motion3056","vfx/swirl_motion3056"};

  /// <summary>
  /// Each tried flag is set before its load, so a missing texture is not searched for again.
  /// </summary>
  static bool triedPillar;
  static Texture2D pillar;
  static bool triedSparkGlow3787;
  static Texture2D sparkGlowPhaseTexture3787;
  static readonly Dictionary<Material, Material> sparkGlowVariants3787 = new Dictionary<Material, Material>();
  static readonly Dictionary<Material, Material> sparkRingVariants3934 = new Dictionary<Material, Material>();
  static readonly Dictionary<Material, Material> lightstormGravityVariants4020 = new Dictionary<Material, Material>();
  static bool triedSlamTrail4366;
  static Texture2D slamTrailPhaseTexture4366;
  static readonly Dictionary<Material, Material> slamTrailVariants4366 = new Dictionary<Material, Material>();
  static bool triedDariusMote4423;
  static Texture2D dariusMotePhaseTexture4423;
  static readonly Dictionary<Material, Material> dariusMoteVariants4423 = new Dictionary<Material, Material>();

  internal static bool Apply(SpriteRenderer r,float normalizedAge,Family family)
  {
   // Rejects non-finite ages and Family values cast from out-of-range integers.
   if(r==null||r.sprite==null||r.sprite.texture==null||float.IsNaN(normalizedAge)||float.IsInfinity(normalizedAge)||family<Family.Glow||family>Family.Energy)return false;
   int role=(family==Family.Ring||family==Family.Energy)?HostileVfx.MaterialPhaseRole3056(r.sprite):-1;
   int selectedRole=(family==Family.Ring&&role>=0&&role<2)||(family==Family.Energy&&role==2)?role:-1;
   // Examples: Ring with role 1 selects slot 12, and Energy with role 2 selects slot 13. Ring with
   // role 2 is not selected, so it falls back to slot 1.
   int slot=selectedRole<0?(int)family:11+selectedRole;
   var expected=r.sharedMaterial;if(expected==null)return false;if(originals.TryGetValue(expected,out Material original))expected=original;
   // Only the four listed Inferno shaders are accepted. A rejected material is not cached, so it
   // is checked again on every call.
   if(!variants.TryGetValue(expected,out Material[] list)){var currentShader=expected.shader;if(currentShader==null)return false;string currentName=currentShader.name;if(currentName!="Inferno/Additive"&&currentName!="Inferno/SurfaceAdditive2151"&&currentName!="Inferno/Sprite"&&currentName!="Inferno/SurfaceSprite2151")return false;list=new Material[15];list[14]=expected;variants.Add(expected,list);}
   Material variant=list[slot];
   if(variant==null)
   {
    string baseName=expected.shader.name;
    // The additive base shaders get the additive motion shader, and all others get the sprite
    // motion shader. _VfxHasSurface2400 is 1 only when the base has a non-null _SurfaceTex.
    Shader source=Resources.Load<Shader>(baseName=="Inferno/Additive"||baseName=="Inferno/SurfaceAdditive2151"?"Shaders/InfernoMotionAdditive2400":"Shaders/InfernoMotionSprite2400");if(source==null||!source.isSupported)return false;variant=new Material(expected);variant.shader=source;variant.SetFloat("_VfxHasSurface2400",expected.HasProperty("_SurfaceTex")&&expected.GetTexture("_SurfaceTex")!=null?1f:0f);
    if(family==Family.Pillar)
    {
     if(!triedPillar)
     {
      triedPillar=true;
      pillar=Resources.Load<Texture2D>("vfx/pillar_motion2404");
      // A pillar texture with the wrong size or import settings is treated as absent. The variant
      // is still built, just without a phase texture.
      if(pillar!=null&&(pillar.width!=1774||pillar.height!=887||pillar.filterMode!=FilterMode.Bilinear||pillar.wrapMode!=TextureWrapMode.Clamp||pillar.mipmapCount!=1))pillar=null;
     }
     if(pillar!=null)
     {
      variant.SetTexture("_VfxPhaseTex2400",pillar);
      variant.SetFloat("_VfxPhaseOn2400",1);
     }
    }else if(family==Family.Crescent)
    {
     Texture2D phase=HostileCrescentSurface2151.Phases2657(expected);
     if(phase!=null)
     {
      variant.SetTexture("_VfxPhaseTex2400",phase);
      variant.SetFloat("_VfxPhaseOn2400",1);
     }
    }else if(selectedRole>=0)
    {
     Texture2D materialPhase=MaterialPhases3056(selectedRole);if(materialPhase!=null){variant.SetTexture("_VfxPhaseTex2400",materialPhase);variant.SetFloat("_VfxPhaseOn2400",1);}
    }
    // The slot is filled only after the variant is fully set up, so a shader-load failure above
    // leaves the slot empty to retry later.
    list[slot]=variant;originals.Add(variant,expected);
   }
   Sprite sprite=r.sprite;Rect rect=sprite.textureRect;Texture2D texture=sprite.texture;
   r.sharedMaterial=variant;r.GetPropertyBlock(block);
   // Values above 1 are clamped, so an age of 1.3 becomes 1. RectUV is the sprite's rect in
   // normalized texture space. For example, a (256,0,128,64) rect in a 512x256 texture gives
   // (0.5,0,0.25,0.25).
   block.SetFloat(Phase,Mathf.Clamp01(normalizedAge));block.SetFloat(Style,(float)family);block.SetFloat(Strength,1f);block.SetVector(RectUV,new Vector4(rect.x/texture.width,rect.y/texture.height,rect.width/texture.width,rect.height/texture.height));r.SetPropertyBlock(block);return true;
  }
  static Texture2D MaterialPhases3056(int role)
  {
   if(role<0||role>=phases3056.Length)return null;
   if(!triedPhases3056[role])
   {
    triedPhases3056[role]=true;
    var phase=Resources.Load<Texture2D>(phasePaths3056[role]);
    // A texture that fails validation is cached as null, so later calls for that role return null
    // without reloading.
    if(phase!=null&&(phase.width!=1024||phase.height!=512||phase.filterMode!=FilterMode.Bilinear||phase.wrapMode!=TextureWrapMode.Clamp||phase.mipmapCount!=1))phase=null;
    phases3056[role]=phase;
   }
   return phases3056[role];
  }
  internal static void Reset(SpriteRenderer r)
  {
   if(r==null)return;
   // The base material is restored only when the current one is a registered variant. The rect is
   // reset to the full texture (0,0,1,1).
   if(r.sharedMaterial!=null&&originals.TryGetValue(r.sharedMaterial,out Material original))r.sharedMaterial=original;
   r.GetPropertyBlock(block);block.SetFloat(Phase,0);block.SetFloat(Style,0);block.SetFloat(Strength,0);block.SetVector(RectUV,new Vector4(0,0,1,1));r.SetPropertyBlock(block);
  }

  static Texture2D SparkGlowPhases3787()
  {
   if(!triedSparkGlow3787)
   {
    triedSparkGlow3787=true;
    sparkGlowPhaseTexture3787=Resources.Load<Texture2D>("vfx/spark_glow_motion3787");
   }
   var phase=sparkGlowPhaseTexture3787;
   // Validation runs on every call against the cached texture, so a bad texture keeps returning
   // null.
   if(phase!=null&&(phase.width!=1774||phase.height!=887||phase.filterMode!=FilterMode.Bilinear||phase.wrapMode!=TextureWrapMode.Clamp||phase.mipmapCount!=1))return null;
   return phase;
  }
  internal static bool ApplySparkGlow3787(SpriteRenderer r,float normalizedAge)
  {
   bool applied=Apply(r,normalizedAge,Family.Glow);
   // The return value is always Apply's result. The extra variant is swapped in only when Apply
   // succeeded and the sprite is Art.Glow.
   if(!applied||r.sprite!=Art.Glow)return applied;
   var phase=SparkGlowPhases3787();if(phase==null)return applied;
   var active=r.sharedMaterial;Material expected;
   // The active material must be a registered variant, which is normally the one Apply just set.
   if(active==null||!originals.TryGetValue(active,out expected))return applied;
   if(!sparkGlowVariants3787.TryGetValue(expected,out Material variant)||variant==null)
   {
    // The copy is taken from Apply's Glow variant and keeps its shader, while the cache is keyed
    // by the base material.
    variant=new Material(active);
    variant.SetTexture("_VfxPhaseTex2400",phase);
    variant.SetFloat("_VfxPhaseOn2400",1);
    sparkGlowVariants3787[expected]=variant;
    originals.Add(variant,expected);
   }
   r.sharedMaterial=variant;
   return applied;
  }
  internal static bool ApplySparkRing3934(SpriteRenderer r,float normalizedAge)
  {
   // Requires Art.Tile(4) and a renderer that FxGuidance3310R4 does not mark protected. It uses
   // the role-0 material phase texture.
   bool applied=Apply(r,normalizedAge,Family.Ring);if(!applied||r.sprite!=Art.Tile(4)||FxGuidance3310R4.IsProtected(r))return applied;
   var phase=MaterialPhases3056(0);if(phase==null||phase.width!=1024||phase.height!=512||phase.filterMode!=FilterMode.Bilinear||phase.wrapMode!=TextureWrapMode.Clamp||phase.mipmapCount!=1)return applied;
   var active=r.sharedMaterial;Material expected;if(active==null||!originals.TryGetValue(active,out expected))return applied;
   if(!sparkRingVariants3934.TryGetValue(expected,out Material variant)||variant==null)
   {
    variant=new Material(active);variant.SetTexture("_VfxPhaseTex2400",phase);variant.SetFloat("_VfxPhaseOn2400",1);sparkRingVariants3934[expected]=variant;originals.Add(variant,expected);
   }
   r.sharedMaterial=variant;return applied;
  }
  internal static bool ApplyLightstormGravity4020(SpriteRenderer r,float normalizedAge,bool selected,string ownerKind,string mode)
  {
   // The gravity variant needs all of the following: selected is true, ownerKind is "angela", mode
   // is "gravity", the sprite is Art.Tile(6), and the renderer is not protected.
   bool applied=Apply(r,normalizedAge,Family.Rune);if(!applied||!selected||ownerKind!="angela"||mode!="gravity"||r.sprite!=Art.Tile(6)||FxGuidance3310R4.IsProtected(r))return applied;
   // Uses the role-2 material phase texture with the same size and import checks.
   var phase=MaterialPhases3056(2);if(phase==null||phase.width!=1024||phase.height!=512||phase.filterMode!=FilterMode.Bilinear||phase.wrapMode!=TextureWrapMode.Clamp||phase.mipmapCount!=1)return applied;
   var active=r.sharedMaterial;Material expected;if(active==null||!originals.TryGetValue(active,out expected))return applied;
   if(!lightstormGravityVariants4020.TryGetValue(expected,out Material variant)||variant==null)
   {
    variant=new Material(active);variant.SetTexture("_VfxPhaseTex2400",phase);variant.SetFloat("_VfxPhaseOn2400",1);lightstormGravityVariants4020[expected]=variant;originals.Add(variant,expected);
   }
   r.sharedMaterial=variant;return applied;
  }
  static Texture2D SlamTrailPhases4366()
  {
   if(!triedSlamTrail4366)
   {
    triedSlamTrail4366=true;
    slamTrailPhaseTexture4366=Resources.Load<Texture2D>("vfx/slam_spark_trail_motion4366");
   }
   var phase=slamTrailPhaseTexture4366;
   if(phase!=null&&(phase.width!=1774||phase.height!=887||phase.filterMode!=FilterMode.Bilinear||phase.wrapMode!=TextureWrapMode.Clamp||phase.mipmapCount!=1))return null;
   return phase;
  }
  internal static bool ApplySlamTrail4366(SpriteRenderer r,float normalizedAge)
  {
   bool applied=Apply(r,normalizedAge,Family.Trail);
   // Applies only to HostileVfx.Spark sprites on renderers that are not protected.
   if(!applied||r.sprite!=HostileVfx.Spark||FxGuidance3310R4.IsProtected(r))return applied;
   var phase=SlamTrailPhases4366();
   if(phase==null)return applied;
   var active=r.sharedMaterial;
   Material expected;
   if(active==null||!originals.TryGetValue(active,out expected))return applied;
   if(!slamTrailVariants4366.TryGetValue(expected,out Material variant)||variant==null)
   {
    variant=new Material(active);
    variant.SetTexture("_VfxPhaseTex2400",phase);
    variant.SetFloat("_VfxPhaseOn2400",1);
    slamTrailVariants4366[expected]=variant;
    originals.Add(variant,expected);
   }
   r.sharedMaterial=variant;
   return applied;
  }

  static Texture2D DariusMotePhases4423()
  {
   if(!triedDariusMote4423)
   {
    triedDariusMote4423=true;
    dariusMotePhaseTexture4423=Resources.Load<Texture2D>("vfx/attack_mote_flare_motion4423");
   }
   var phase=dariusMotePhaseTexture4423;
   if(phase!=null&&(phase.width!=1774||phase.height!=887||phase.filterMode!=FilterMode.Bilinear||phase.wrapMode!=TextureWrapMode.Clamp||phase.mipmapCount!=1))return null;
   return phase;
  }
  internal static bool ApplyDariusMote4423(SpriteRenderer r,float normalizedAge,bool selected)
  {
   bool applied=Apply(r,normalizedAge,Family.Flare);
   // Also requires Prefs.motionEffects to be on, a selected owner, and the Art.Tile(7) sprite.
   if(!applied||!selected||!Prefs.motionEffects||r.sprite!=Art.Tile(7)||FxGuidance3310R4.IsProtected(r))return applied;
   var phase=DariusMotePhases4423();
   if(phase==null)return applied;
   var active=r.sharedMaterial;
   Material expected;
   if(active==null||!originals.TryGetValue(active,out expected))return applied;
   // A null cached entry is rebuilt, and the fresh variant overwrites it through the indexer.
   if(!dariusMoteVariants4423.TryGetValue(expected,out Material variant)||variant==null)
   {
    variant=new Material(active);
    variant.SetTexture("_VfxPhaseTex2400",phase);
    variant.SetFloat("_VfxPhaseOn2400",1);
    dariusMoteVariants4423[expected]=variant;
    originals.Add(variant,expected);
   }
   r.sharedMaterial=variant;
   return applied;
  }
 }
}
