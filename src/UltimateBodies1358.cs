/*
 * Maps six effect keys to sprite frame arrays and applies them to a SpriteRenderer, scaled and
 * offset by a per-key footprint. Frames borrows two sheets from ProjectileBodies1336 and one from
 * GroundBodies1343, and loads the other three from Resources. Loaded sheets are cached in sheets
 * by family name. A failed load is recorded in missing, so each family is attempted once. Use
 * picks a frame, sets the shared material, fits the renderer to the fit size times the footprint
 * scale, and returns the offset the caller should apply.
 */
using System.Collections.Generic;
using UnityEngine;

namespace SeltaVik
{
 /// <summary>Authored footprints and frame sheets for the ultimate projectile/ground bodies.</summary>
 public static class UltimateBodies1358
 {
  /// <summary>
  /// kx and ky scale the fit size, and dx and dy give an offset as a fraction of it. For example,
  /// "icepillar7" with fit (2,3) is fitted to (2.2302,3.3453) and shifted by (-0.0328,0.1518,0).
  /// </summary>
  static readonly Dictionary<string,Footprint> footprints=new Dictionary<string,Footprint>{
   {"phoenix0",new Footprint(.9979f,1.0213f,.0034f,-.0018f)},{"phoenixfire0",new Footprint(.9225f,.9565f,.0016f,-.0165f)},
   {"orb4",new Footprint(1.1103f,1.0523f,.0070f,.0019f)},{"vortex4",new Footprint(.9107f,.9107f,.0064f,-.0005f)},
   {"markstar6",new Footprint(.7616f,.7616f,0,-.0004f)},{"icepillar7",new Footprint(1.1151f,1.1151f,-.0164f,.0506f)}};
  static readonly Dictionary<string,Sprite[]> sheets=new Dictionary<string,Sprite[]>();
  static readonly HashSet<string> missing=new HashSet<string>();
  public static Sprite[] Frames(string key)
  {
   switch(key)
   {
    case "phoenix0": return ProjectileBodies1336.Body("phoenix");
    case "orb4": return ProjectileBodies1336.Body("orb");
    case "vortex4": return GroundBodies1343.For(6);
    case "markstar6": return Load("markstar");
    case "icepillar7": return Load("icepillar");
    case "phoenixfire0": return LoadFire1411();
    default: return null;
   }
  }
  static Sprite[] LoadFire1411()
  {
   Sprite[] cached; if(sheets.TryGetValue("phoenixfire",out cached)) return cached; if(missing.Contains("phoenixfire")) return null;
   var textures=new Texture2D[8];
   for(int i=0;i<textures.Length;i++)
   { textures[i]=Resources.Load<Texture2D>("vfx/ultimate1411_phoenixfire_"+i); if(textures[i]==null||textures[i].width!=256||textures[i].height!=256){missing.Add("phoenixfire");return null;}}
   var result=new Sprite[8]; for(int i=0;i<result.Length;i++) result[i]=Sprite.Create(textures[i],new Rect(0,0,256,256),new Vector2(.5f,.5f),1f,0,SpriteMeshType.FullRect);
   sheets["phoenixfire"]=result; return result;
  }
  static Sprite[] Load(string family,string path=null)
  {
   Sprite[] cached; if(sheets.TryGetValue(family,out cached)) return cached; if(missing.Contains(family)) return null;
   var texture=Resources.Load<Texture2D>(path??("vfx/ultimate1358_"+family)); if(texture==null){missing.Add(family);return null;}
   // The sheet is a 4-column by 2-row grid, and each cell is inset by one pixel on every side.
   var result=new Sprite[8]; float cellWidth=texture.width/4f,cellHeight=texture.height/2f;
   for(int i=0;i<8;i++)
   {
    // Rows count down from the top because texture rects start at the bottom-left. For example,
    // i=5 in a 512x256 texture gives c=1 and r=1, so the rect is (129,1,126,126).
    int c=i%4,r=i/4;
    result[i]=Sprite.Create(texture,new Rect(c*cellWidth+1,texture.height-(r+1)*cellHeight+1,cellWidth-2,cellHeight-2),new Vector2(.5f,.5f),1f,0,SpriteMeshType.FullRect);
   }
   sheets[family]=result; return result;
  }
  public static int Frame(float age,int phase=0){return (GroundBodies1343.Loop(age)+phase)%8;}
  public static bool Use(SpriteRenderer r,string key,int frame,Vector2 fit,out Vector3 shift)
  {
   // An unknown key makes Frames return null, so the footprints lookup is only reached for keys
   // that have entries. On failure shift stays zero and the renderer is untouched.
   shift=Vector3.zero; var frames=Frames(key); if(r==null||frames==null)return false; var footprint=footprints[key];
   r.sprite=frames[frame%frames.Length];
   r.sharedMaterial=Art.SpriteMat;
   Art.Fit(r,new Vector2(fit.x*footprint.kx,fit.y*footprint.ky)); shift=new Vector3(fit.x*footprint.dx,fit.y*footprint.dy,0); return true;
  }
  struct Footprint
  {
   public readonly float kx,ky,dx,dy;
   public Footprint(float kx,float ky,float dx,float dy){this.kx=kx;this.ky=ky;this.dx=dx;this.dy=dy;}
  }
 }
}
