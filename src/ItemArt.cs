/*
 * Turns items into sprites: it cuts icons from per-collection texture atlases loaded from
 * Resources and draws rarity crests in code, caching both. An item is assigned a hero class from
 * its perk class, its set's hero or its catalog owner. Only items of rarity 3 or more whose kind
 * is on that hero's signature list use the hero atlas; all others use "base". Icon tries a
 * signature override first, then the atlas sprite, then a generic item sprite. Two plain data
 * holders for staff modules and poses follow.
 */
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.UI;
namespace SeltaVik{public static class ItemArt
{
 static readonly string[]BaseOrder={"bow","staff","wand","hood","armor","gloves","boots","belt","ring","amulet","focus","quiver","blaster","battery","headset","tech_jacket","control_gloves","jet_boots","utility_belt","circuit_ring","neural_link","mech_reactor","energy_hammer","aegis_shield","oath_visor","sanctum_plate","oath_gauntlets","sanctum_greaves","reactor_belt","oath_signet","faith_amulet","baton","counter_bracer"};
 static readonly string[]SuppliesOrder={"potion","gold","cache","cache_open"};
 /// <summary>
 /// List position matters: in Load a kind's index picks its grid cell when no valid region is
 /// listed.
 /// </summary>
 static readonly Dictionary<string,string[]>SignatureOrder=new Dictionary<string,string[]>{
  {"seltavik",new[]{"bow","quiver","hood","armor","gloves","boots","ring","amulet","belt"}},
  {"angela",new[]{"staff","wand","focus","hood","armor","gloves","boots","ring","amulet","belt"}},
  {"lyra",new[]{"blaster","battery","headset","tech_jacket","control_gloves","jet_boots","utility_belt","circuit_ring","neural_link","mech_reactor"}},
  {"paladin",new[]{"energy_hammer","aegis_shield","oath_visor","sanctum_plate","oath_gauntlets","sanctum_greaves","reactor_belt","oath_signet","faith_amulet"}},
  {"codebreaker",new[]{"baton","counter_bracer","hood","armor","gloves","boots","belt","ring","amulet"}}
 };
 public static IReadOnlyList<string> BaseKinds=>BaseOrder;
 public static IReadOnlyList<string> SuppliesKinds=>SuppliesOrder;
 public static IEnumerable<string> Classes=>SignatureOrder.Keys;
 /// <summary>
 /// An unknown hero gets an empty list, so Load finds no index and returns null.
 /// </summary>
 public static IReadOnlyList<string> SignatureKinds(string hero)=>SignatureOrder.TryGetValue(hero,out string[] k)?k:System.Array.Empty<string>();
 static readonly Dictionary<string,Sprite> sprites=new Dictionary<string,Sprite>();
 static readonly Dictionary<int,Sprite> crests=new Dictionary<int,Sprite>();
 /// <summary>
 /// Parsed lazily on the first RegionGroup call and kept from then on.
 /// </summary>
 static Dictionary<string,object> regions;
 /// <summary>
 /// Built once as a copy of Art.CharacterMat with its own relief value, so the shared character
 /// material keeps its setting.
 /// </summary>
 static Material worldMaterial; public static Material WorldMaterial{get{if(worldMaterial==null){worldMaterial=new Material(Art.CharacterMat);worldMaterial.SetFloat("_PaintRelief",.8f);}return worldMaterial;}}
 /// <summary>
 /// Checks the perk class, then the set's hero, then the catalog owner, and keeps the first that is
 /// a known class; returns "" if none is.
 /// </summary>
 public static string ClassOf(Item item){if(item==null)return "";if(SignatureOrder.ContainsKey(item.perkClass??""))return item.perkClass;if(!string.IsNullOrEmpty(item.setId)){string h=J.S(EndgameData.Named("sets",item.setId),"hero","");if(SignatureOrder.ContainsKey(h))return h;}var v=ItemCatalog.Owner(item.kind);return SignatureOrder.ContainsKey(v)?v:"";}
 /// <summary>
 /// For example, a rarity 3 "bow" owned by seltavik uses the seltavik atlas, a rarity 2 bow uses
 /// base, and a rarity 3 "hood" classed paladin uses base because hood is not on the paladin list.
 /// </summary>
 public static string Collection(Item item){string c=ClassOf(item);return item!=null && item.rarity>=3 && SignatureOrder.TryGetValue(c,out string[]k) && System.Array.IndexOf(k,item.kind)>=0?c:"base";}
 public static string AtlasPath(string collection)=>"items/unified/"+collection+"_atlas";
 public static string AtlasPath(Item item)=>AtlasPath(Collection(item));
 public static Sprite Icon(Item item){return item==null?null:(SignatureItemArt005.For(item)??Load(Collection(item),item.kind)??Art.Item(item.kind));}
 public static Sprite Drop(Item item)=>Icon(item);
 public static Sprite Base(string kindOrDrop)
 {
  if(string.IsNullOrEmpty(kindOrDrop))return null;
  // "ring_drop" becomes "ring".
  string k=kindOrDrop.EndsWith("_drop")?kindOrDrop.Substring(0,kindOrDrop.Length-5):kindOrDrop;
  if(System.Array.IndexOf(BaseOrder,k)>=0)return Load("base",k);
  return System.Array.IndexOf(SuppliesOrder,k)>=0?Load("supplies",k):null;
 }
 static IReadOnlyList<string> Order(string collection)=>collection=="base"?BaseOrder:collection=="supplies"?SuppliesOrder:SignatureKinds(collection);
 static Dictionary<string,object> RegionGroup(string collection)
 {
  if(regions==null)regions=J.Obj(Json.LoadAny("items/unified/regions"));
  // Base and supplies regions sit at the top level; hero regions sit under "classes".
  if(collection=="base"||collection=="supplies")return J.Obj(regions,collection);
  return J.Obj(J.Obj(regions,"classes"),collection);
 }
 public static bool HasRegion(string collection,string kind)
 {
  Texture2D t=Resources.Load<Texture2D>(AtlasPath(collection));
  var entry=J.Arr(J.Get(RegionGroup(collection),kind));
  // A region entry must hold exactly four numbers.
  if(t==null||entry.Count!=4)return false;
  Rect r=J.R(entry);
  // The region must have a positive size and lie fully inside the atlas texture.
  return r.width>0&&r.height>0&&r.x>=0&&r.y>=0&&r.xMax<=t.width&&r.yMax<=t.height;
 }
 static Sprite Load(string collection,string kind)
 {
  string key=collection+":"+kind;
  // Only successful loads are cached; a miss loads the atlas again on every call.
  if(sprites.TryGetValue(key,out Sprite cached))return cached;
  Texture2D atlas=Resources.Load<Texture2D>(AtlasPath(collection));if(atlas==null)return null;
  IReadOnlyList<string> order=Order(collection);int index=-1;
  for(int i=0;i<order.Count;i++)if(order[i]==kind){index=i;break;}
  if(index<0)return null;
  // Grids are 6x6 for base (33 kinds), 2x2 for supplies and 4x3 for a hero list of up to 10 kinds.
  int basecols=collection=="base"?6:collection=="supplies"?2:4, rows=collection=="base"?6:collection=="supplies"?2:3;
  float w=(float)atlas.width/basecols,h=(float)atlas.height/rows;
  // Grid fallback counts rows from the top: base "belt" is index 7, so its cell is column 1, row
  // 1, at (w, h).
  Rect rect=HasRegion(collection,kind)?J.R(J.Get(RegionGroup(collection),kind)):new Rect((index%basecols)*w,(index/basecols)*h,w,h);
  // Regions are measured from the top, but texture coordinates start at the bottom, so y is
  // flipped: a 64-pixel-tall cell at y 0 of a 384-pixel atlas becomes y 320.
  var sprite=Sprite.Create(atlas,new Rect(rect.x,atlas.height-rect.yMax,rect.width,rect.height),new Vector2(.5f,.5f),1,0,SpriteMeshType.FullRect);
  sprite.name="Loot "+key;sprites[key]=sprite;return sprite;
 }
 public static Sprite GradeCrest(int rarity)
 {
  if(rarity<3)return null;
  // Rarities above 6 share the rarity 6 crest.
  rarity=Mathf.Clamp(rarity,3,6);
  if(crests.TryGetValue(rarity,out Sprite cached))return cached;
  Texture2D t=new Texture2D(64,64,TextureFormat.RGBA32,false){filterMode=FilterMode.Bilinear,wrapMode=TextureWrapMode.Clamp};
  var px=new Color32[64*64];Color accent=ItemCatalog.Colors[rarity];
  for(int y=0;y<64;y++)for(int x=0;x<64;x++)
  {
   // u and v map pixel centres to -1..1; m is the diamond (sum of absolutes) distance from the
   // centre.
   float u=(x+.5f)/64*2-1,v=(y+.5f)/64*2-1,m=Mathf.Abs(u)+Mathf.Abs(v);
   bool core=m<.40f,outline=Mathf.Abs(m-.64f)<.07f,adorn;
   switch(rarity){
    // Rarity 5 adds a broken outer diamond, with gaps near the axes.
    case 5:adorn=Mathf.Abs(m-.9f)<.045f&&Mathf.Abs(u*v)>.055f;break;
    // Rarity 6 adds four short bars at the top, bottom, left and right.
    case 6:adorn=(Mathf.Abs(u)<.08f&&Mathf.Abs(Mathf.Abs(v)-.87f)<.10f)||(Mathf.Abs(v)<.08f&&Mathf.Abs(Mathf.Abs(u)-.87f)<.10f);break;
    // Rarity 4 adds a bar at the left and right; rarity 3 has no extra marks.
    case 4:adorn=Mathf.Abs(Mathf.Abs(u)-.77f)<.07f&&Mathf.Abs(v)<.25f;break;
    default:adorn=false;break;
   }
   // Pixels outside every shape stay all zero, which is fully transparent.
   if(core||outline||adorn)px[y*64+x]=core?Color.Lerp(V.Darken(accent,.65f),V.Lighten(accent,.50f),Mathf.Clamp01(.5f+v*.65f-u*.30f)):Color.Lerp(V.Darken(accent,.35f),new Color(.96f,.91f,.80f),Mathf.Clamp01(.55f+v*.5f-u*.25f));
  }
  // Passing true makes the texture unreadable, which frees its copy in CPU memory.
  t.SetPixels32(px);t.Apply(false,true);
  var sprite=Sprite.Create(t,new Rect(0,0,64,64),new Vector2(.5f,.5f),1,0,SpriteMeshType.FullRect);sprite.name=ItemCatalog.RarityNames[rarity]+" grade seal";
  crests[rarity]=sprite;return sprite;
 }
 public static void AddGradeCrest(Transform parent,Item item,float size=16)
 {
  if(item==null||item.rarity<3)return;
  var crest=UI.Image(parent,GradeCrest(item.rarity),Color.white,"LootGrade",false);
  // Anchored at the bottom-right corner and inset 3 units.
  UI.Place(crest.rectTransform,new Vector2(1,0),new Vector2(-3,3),new Vector2(size,size));
  // The crest overlays the icon and must not catch clicks meant for it.
  crest.raycastTarget=false;
 }
}sealed class StaffModule029 {
	internal string Name;
	internal string RgbaSha;
	internal int[] Logical;
	internal int[] Atlas;
}

sealed class StaffPose029 {
	internal int Body;
	internal StaffAffine029[] Affines;
	internal Vector2 Tip;
	internal Vector2 Grip;
	internal Vector2 Cap;
	internal string RgbaSha;
	internal int CapPixels;
}}
