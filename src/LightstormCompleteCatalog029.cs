/*
 * Loads and checks a staff-animation package made of a JSON manifest and a 2048x1024 parts atlas
 * PNG, read either from a local directory or from Unity Resources. Load first makes the directory
 * canonical, reads both files within size limits and compares them against pinned SHA-256 digests.
 * It then parses the manifest into 104 modules and an 8x9x12 pose table, decodes the PNG into a
 * texture and rehashes the decoded pixels of each module. Checks inside the catalog fail through
 * Need, and both loaders dispose a partly built catalog before rethrowing. A command-line helper
 * finds the package directory that follows a selector flag.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.Text;
using UnityEngine;
namespace SeltaVik{
internal sealed class LightstormCompleteCatalog029:IDisposable{
 internal const string ManifestSha="5d9dab16e8bf065a38d61b40ed0762be4f9553019bdbc04838a108e1173f731e";
 internal const string AtlasSha="111d19c8117a7e67f8458ac05cb75180c4bb1d956e93e4f28160b6c286d9c291";
 internal const bool ProductionApproved=false;
 /// <summary>
 /// The manifest's world_density must equal this value to within 1e-9.
 /// </summary>
 internal const double Density=0.7715827338129496;
 internal static readonly string[] Views={"S","SW","W","NW","N","NE","E","SE"};
 internal static readonly string[] Roles={"body","upper","fore","weapon","grip"};
 internal Texture2D Texture;
 StaffResourceLease029 resourceLease;
 internal StaffModule029[] Modules;
 /// <summary>
 /// Indexed [view, bank, row]: 8 views from Views, 9 banks (idle plus 0..7) and 12 clock rows.
 /// </summary>
 internal StaffPose029[,,] Poses;
 /// <summary>
 /// Indexed [view, limb], where limb 0..3 maps to Roles[1..4], so the body role is excluded; each
 /// value indexes Modules.
 /// </summary>
 internal int[,] LimbModules;
 internal string Directory;
 internal long FileBytes;
 internal const long AtlasRgbaCapacity=2048L*1024L*4L;
/// <summary>
/// Builds a one-line diagnostic of the texture's import state for logging and for failure messages;
/// a destroyed or null texture gives the "missing texture" form.
/// </summary>
internal static string ImportDescriptor031(Texture2D t){if(!(bool)t)return "missing texture,activeColorSpace="+QualitySettings.activeColorSpace;return "size="+t.width+"x"+t.height+",format="+t.format+",mips="+t.mipmapCount+",readable="+t.isReadable+",filter="+t.filterMode+",wrap="+t.wrapMode+",graphics="+t.graphicsFormat+",dataSRGB="+t.isDataSRGB+",activeColorSpace="+QualitySettings.activeColorSpace;}
 internal static void Need(bool b,string why){if(!b)throw new InvalidDataException(why);} 
 internal static string Sha(byte[] b){using(var s=SHA256.Create())return BitConverter.ToString(s.ComputeHash(b)).Replace("-","").ToLowerInvariant();}
 internal static Dictionary<string,object>Obj(object o){Need(o is Dictionary<string,object>,"Expected object");return (Dictionary<string,object>)o;} 
 /// <summary>
 /// Checks length as well as type, so a 3-element list passed with n=4 fails instead of being
 /// indexed past its end.
 /// </summary>
 internal static List<object>Arr(object o,int n){Need(o is List<object>,"Expected array");var a=(List<object>)o;Need(a.Count==n,"Wrong array length");return a;} 
 internal static string Str(object o){Need(o is string,"Expected string");return (string)o;} 
 internal static double Num(object o){Need(o is double,"Expected number");double v=(double)o;Need(!double.IsNaN(v)&&!double.IsInfinity(v),"Nonfinite number");return v;} 
 /// <summary>
 /// Accepts only whole numbers that fit in int, so 3.0 passes and 3.5 or 3e10 throws.
 /// </summary>
 static int Int(object o){double v=Num(o);Need(v==Math.Floor(v)&&v>=int.MinValue&&v<=int.MaxValue,"Expected integer");return (int)v;} 
 /// <summary>
 /// Used for pinned manifest values; any difference above 1e-9 throws.
 /// </summary>
 static void Eq(object o,double x){Need(Math.Abs(Num(o)-x)<1e-9,"Pinned numeric contract changed");} 
 static string Hash(object o){string s=Str(o);Need(s.Length==64&&s.All(c=>(c>='0'&&c<='9')||(c>='a'&&c<='f')),"Bad SHA256");return s;} 
 static int[] Rect(object o){return Arr(o,4).Select(Int).ToArray();} 
 /// <summary>
 /// The range is half-open, so x=255.9 passes and x=256 throws.
 /// </summary>
 static Vector2 Point(object o){var p=Arr(o,2);double x=Num(p[0]),y=Num(p[1]);Need(x>=0&&x<256&&y>=0&&y<256,"Point outside logical figure");return new Vector2((float)x,(float)y);} 
 /// <summary>
 /// Accepts only a local absolute directory that is already in canonical form, with no UNC prefix,
 /// no network drive on Windows and no reparse point anywhere from the directory up to its root.
 /// </summary>
 internal static string CanonicalRoot(string directory)
 {
  Need(!string.IsNullOrWhiteSpace(directory)&&Path.IsPathRooted(directory)&&!directory.StartsWith("\\\\")&&!directory.StartsWith("//"),"Local absolute directory required");
  string root=Path.GetFullPath(directory).TrimEnd(Path.DirectorySeparatorChar,Path.AltDirectorySeparatorChar);
  // Comparing the full path with the separator-normalised input rejects relative segments:
  // "C:\pkg\" gives root "C:\pkg" and passes, while "C:\pkg\..\pkg" resolves to a different string
  // and throws. Windows compares case-insensitively.
  Need(string.Equals(root,directory.Replace(Path.AltDirectorySeparatorChar,Path.DirectorySeparatorChar).TrimEnd(Path.DirectorySeparatorChar),Path.DirectorySeparatorChar=='\\'?StringComparison.OrdinalIgnoreCase:StringComparison.Ordinal),"Noncanonical directory");
  if(Path.DirectorySeparatorChar=='\\'){string drive=Path.GetPathRoot(root);Need(drive.Length==3&&drive[1]==':'&&new DriveInfo(drive).DriveType!=DriveType.Network,"Network/drive-relative path rejected");}
  Need(System.IO.Directory.Exists(root),"Missing directory");
  // Walks every ancestor up to the drive root through Parent, so a junction or symlink at any
  // level is refused.
  for(var d=new DirectoryInfo(root);d!=null;d=d.Parent)Need((d.Attributes&FileAttributes.ReparsePoint)==0,"Reparse ancestor rejected");
  return root;
 }
 /// <summary>
 /// Reads a single plain file from the directory into memory, with its size limited to 1..limit
 /// bytes; the name must be a bare file name with no separators or colon.
 /// </summary>
 internal static byte[] ReadBounded(string directory,string name,int limit)
 {
  Need(name==Path.GetFileName(name)&&!name.Contains(":")&&!name.Contains("/")&&!name.Contains("\\"),"Unsafe basename");
  var i=new FileInfo(Path.Combine(directory,name));
  Need(i.Exists&&(i.Attributes&FileAttributes.ReparsePoint)==0&&i.Length>0&&i.Length<=limit,"Missing/oversized/reparse file");
  using(var f=new FileStream(i.FullName,FileMode.Open,FileAccess.Read,FileShare.Read))
  {
   // The length is checked again on the open handle, and after the read loop a further ReadByte
   // must return -1, so a file that shrinks or grows while being read throws instead of giving a
   // partial or stale buffer.
   Need(f.Length==i.Length,"Changing file");var b=new byte[f.Length];int at=0;
   while(at<b.Length){int r=f.Read(b,at,b.Length-at);Need(r>0,"Truncated file");at+=r;}
   Need(f.ReadByte()==-1,"Growing file");return b;
  }
 }
 /// <summary>
 /// Only a manifest whose bytes match ManifestSha is parsed. Every structural field is then pinned
 /// or range-checked, and a catalog is built with modules, poses and limb indices.
 /// </summary>
 internal static LightstormCompleteCatalog029 Parse(byte[]bytes)
 {
  Need(bytes!=null&&Sha(bytes)==ManifestSha,"Unreviewed manifest; baseline retained");
  var root=Obj(new LightstormStrictJson029(Encoding.UTF8.GetString(bytes)).Read());
  Need(Str(root["schema"])=="fennoria.artreview.lightstorm_complete_staff.v1"&&Str(root["hero"])=="Lightstorm","Wrong schema/hero");
  var views=Arr(root["views"],8);for(int i=0;i<8;i++)Need(Str(views[i])==Views[i],"View order changed");
  var logical=Arr(root["logical_size"],2);Eq(logical[0],256);Eq(logical[1],256);
  var rootXY=Arr(root["root"],2);Eq(rootXY[0],128);Eq(rootXY[1],232);Eq(root["world_density"],Density);Eq(root["physical_stride_world_untouched"],90.09);Eq(root["module_count"],104);
  Need(root["native_installed"] is bool n&&!n&&root["default_accepted"] is bool d&&!d,"Source promotion flags changed");
  var roles=Arr(root["draw_order"],5);for(int i=0;i<5;i++)Need(Str(roles[i])==Roles[i],"Draw order changed");
  var clock=Obj(root["clock_contract"]);Eq(clock["rows"],12);Eq(clock["contact_row"],6);
  Need(clock["sample_actual_actor_position_only"] is bool sa&&sa&&clock["actual_release_latch_same_frame_row6"] is bool rl&&rl&&clock["no_action_timer_physics_cost_changes"] is bool cc&&cc,"Clock contract changed");
  var atlasDesc=Obj(root["parts_atlas"]);Need(Str(atlasDesc["file"])=="parts.png"&&Hash(atlasDesc["sha256"])==AtlasSha,"Atlas pair changed");Eq(atlasDesc["width"],2048);Eq(atlasDesc["height"],1024);Hash(atlasDesc["rgba_sha256"]);
  var result=new LightstormCompleteCatalog029{Modules=new StaffModule029[104],Poses=new StaffPose029[8,9,12],LimbModules=new int[8,4]};
  // One flag per atlas pixel marks each module's rectangle together with its 2-pixel padding, so
  // that no two padded footprints share a pixel.
  var names=new Dictionary<string,int>();var mods=Arr(root["modules"],104);var occupied=new bool[2048*1024];
  for(int i=0;i<104;i++)
  {
   var o=Obj(mods[i]);string name=Str(o["name"]);Need(!names.ContainsKey(name),"Duplicate module");names.Add(name,i);
   // The logical bounds are [x0,y0,x1,y1] corners, while the atlas region is [x,y,width,height].
   var log=Rect(o["logical_bounds_topdown"]);var atlas=Rect(o["atlas_region_topdown"]);
   Need(log[0]>=0&&log[1]>=0&&log[2]<=256&&log[3]<=256&&log[2]>log[0]&&log[3]>log[1],"Invalid logical rectangle");
   // For example, logical [10,20,50,80] requires atlas width 40 and height 60; placed at (2,2),
   // its padded footprint covers x 0..43 and y 0..63, which must stay inside 2048x1024.
   Need(atlas[0]>=2&&atlas[1]>=2&&atlas[2]==log[2]-log[0]&&atlas[3]==log[3]-log[1]&&atlas[0]+atlas[2]+2<=2048&&atlas[1]+atlas[3]+2<=1024,"Invalid packed rectangle");
   for(int y=atlas[1]-2;y<atlas[1]+atlas[3]+2;y++)for(int x=atlas[0]-2;x<atlas[0]+atlas[2]+2;x++){int at=y*2048+x;Need(!occupied[at],"Packed modules/padding overlap");occupied[at]=true;}
   result.Modules[i]=new StaffModule029{Name=name,Logical=log,Atlas=atlas,RgbaSha=Hash(o["logical_rgba_sha256"])};
  }
  var banks=Obj(root["banks"]);Need(banks.Count==8,"Wrong bank views");
  for(int v=0;v<8;v++)
  {
   // Looks up each limb module by "view:role", for example v=4 and l=2 gives "N:weapon".
   string view=Views[v];for(int l=0;l<4;l++){Need(names.TryGetValue(view+":"+Roles[l+1],out int m),"Missing limb");result.LimbModules[v,l]=m;}
   var bank=Arr(banks[view],9);
   for(int b=0;b<9;b++)
   {
    // Bank 0 must be labelled "idle" and bank b otherwise "b-1", so bank 3 carries "2".
    var o=Obj(bank[b]);Eq(o["index"],b);Need(Str(o["semantic"])==(b==0?"idle":(b-1).ToString(CultureInfo.InvariantCulture)),"Bank semantic changed");
    string bodyName=view+":body:"+b;Need(names.TryGetValue(bodyName,out int body),"Missing body bank");
    var poses=Arr(o["poses"],12);for(int p=0;p<12;p++)
    {
     var pose=Obj(poses[p]);Eq(pose["row"],p);Need(Str(pose["body"])==bodyName,"Wrong body reference");
     var aff=Arr(pose["affines_topdown"],5);var affines=new StaffAffine029[5];
     // Each affine must be a rigid rotation (C²+S²≈1) whose translation lies within ±512.
     for(int i=0;i<5;i++){var q=Arr(aff[i],4);affines[i]=new StaffAffine029{C=Num(q[0]),S=Num(q[1]),X=Num(q[2]),Y=Num(q[3])};Need(Math.Abs(affines[i].C*affines[i].C+affines[i].S*affines[i].S-1)<1e-8&&Math.Abs(affines[i].X)<=512&&Math.Abs(affines[i].Y)<=512,"Nonrigid/unbounded affine");}
     // Slot 0 belongs to the body and must be the exact identity.
     Need(affines[0].C==1&&affines[0].S==0&&affines[0].X==0&&affines[0].Y==0,"Body transform changed");
     var pp=new StaffPose029{Body=body,Affines=affines,Tip=Point(pose["tip_source"]),Grip=Point(pose["closed_grip_source"]),Cap=Point(pose["cap_source"]),CapPixels=Int(pose["cap_pixels"]),RgbaSha=Hash(pose["source_rgba_sha256"])};
     // The tip must sit above the grip in top-down coordinates and the cap must cover pixels. The
     // orb point is only range-checked and is not stored.
     Need(pp.Tip.y<pp.Grip.y&&pp.CapPixels>0,"Blue head/cap lost");Point(pose["rigid_orb_source"]);result.Poses[v,b,p]=pp;
    }
    // Row 0 and row 11 must have identical source RGBA hashes, so that the animation closes back
    // on its starting frame.
    Need(result.Poses[v,b,0].RgbaSha==result.Poses[v,b,11].RgbaSha,"Ready/recovery closure changed");
   }
  }
  Need(names.Count==104,"Unexpected module bank");return result;
 }
 /// <summary>
 /// Reads a big-endian 32-bit value, as PNG uses for chunk lengths and IHDR fields.
 /// </summary>
 static uint Big(byte[]b,int at){return ((uint)b[at]<<24)|((uint)b[at+1]<<16)|((uint)b[at+2]<<8)|b[at+3];}
 internal static void ValidatePng(byte[]b)
 {
  var signature=new byte[]{137,80,78,71,13,10,26,10};Need(b!=null&&Sha(b)==AtlasSha,"Unreviewed atlas; baseline retained");
  // Checks the signature, an IHDR of length 13, 2048x1024, bit depth 8, colour type 6 (RGBA) and
  // zero compression, filter and interlace.
  Need(b.Length>=33&&signature.SequenceEqual(b.Take(8))&&Big(b,8)==13&&Encoding.ASCII.GetString(b,12,4)=="IHDR"&&Big(b,16)==2048&&Big(b,20)==1024&&b[24]==8&&b[25]==6&&b[26]==0&&b[27]==0&&b[28]==0,"Expected2048x1024 RGBA8 noninterlaced PNG");
 }
 /// <summary>
 /// Re-encodes the decoded pixels as top-down RGBA bytes and compares them with the manifest's
 /// atlas RGBA hash. Each module is then rebuilt on a 256x256 canvas and hashed, and its 2-pixel
 /// padding ring must be fully transparent black.
 /// </summary>
 internal void ValidateDecoded(Color32[] pixels,byte[] manifest)
 {
  Need(pixels!=null&&pixels.Length==2048*1024,"Decoded dimensions changed");var rgba=new byte[pixels.Length*4];
  // GetPixels32 returns rows bottom-up, so source row 1023-y becomes top-down row y.
  for(int y=0;y<1024;y++)for(int x=0;x<2048;x++){var p=pixels[(1023-y)*2048+x];int at=(y*2048+x)*4;rgba[at]=p.r;rgba[at+1]=p.g;rgba[at+2]=p.b;rgba[at+3]=p.a;}
  var manifestRoot=Obj(new LightstormStrictJson029(new UTF8Encoding(false,true).GetString(manifest)).Read());Need(Sha(rgba)==Str(Obj(manifestRoot["parts_atlas"])["rgba_sha256"]),"Decoded atlas RGBA changed");
  foreach(var m in Modules)
  {
   var module=new byte[256*256*4];var l=m.Logical;var a=m.Atlas;
   // Copies each atlas row into the canvas at the logical offset. With atlas (2,2,40,60) and
   // logical origin (10,20), atlas row 2 lands on canvas row 20 starting at column 10.
   for(int y=0;y<a[3];y++)Buffer.BlockCopy(rgba,((a[1]+y)*2048+a[0])*4,module,((l[1]+y)*256+l[0])*4,a[2]*4);
   Need(Sha(module)==m.RgbaSha,"Decoded logical module changed: "+m.Name);
   // Visits the padded footprint but tests only the pixels outside the module rectangle.
   for(int y=a[1]-2;y<a[1]+a[3]+2;y++)for(int x=a[0]-2;x<a[0]+a[2]+2;x++)if(x<a[0]||x>=a[0]+a[2]||y<a[1]||y>=a[1]+a[3]){int at=(y*2048+x)*4;Need(rgba[at]==0&&rgba[at+1]==0&&rgba[at+2]==0&&rgba[at+3]==0,"Packed padding contaminated");}
  }
 }
 /// <summary>
 /// On any failure the partly built catalog is disposed, which destroys its texture, and the
 /// exception is rethrown.
 /// </summary>
 internal static LightstormCompleteCatalog029 Load(string directory)
 {
  LightstormCompleteCatalog029 result=null;
  try{
   string root=CanonicalRoot(directory);var manifest=ReadBounded(root,"package.json",2097152);var png=ReadBounded(root,"parts.png",16777216);ValidatePng(png);
   result=Parse(manifest);result.Directory=root;result.FileBytes=(long)manifest.Length+png.Length;
   result.Texture=new Texture2D(2048,1024,TextureFormat.RGBA32,false,false){name="Lightstorm029:exact028parts",filterMode=FilterMode.Bilinear,wrapMode=TextureWrapMode.Clamp,hideFlags=HideFlags.HideAndDontSave};bool loaded=ImageConversion.LoadImage(result.Texture,png,false);Debug.Log("STAFF_FILE031_DECODE "+ImportDescriptor031(result.Texture));
   // LoadImage may produce either RGBA32 or ARGB32, and both are accepted here; an ARGB32 result
   // is converted below.
   Need(loaded&&result.Texture.width==2048&&result.Texture.height==1024&&result.Texture.mipmapCount==1&&(result.Texture.format==TextureFormat.RGBA32||result.Texture.format==TextureFormat.ARGB32),"Atlas decode mismatch: "+ImportDescriptor031(result.Texture));
   var pixels=result.Texture.GetPixels32();result.ValidateDecoded(pixels,manifest);
   // An ARGB32 decode is rebuilt as RGBA32 from the pixels that were already validated, and the
   // decoded texture is destroyed afterwards.
   if(result.Texture.format==TextureFormat.ARGB32)
   {
    // Clearing Texture first means that if the rebuild throws, Dispose never touches the decoded
    // texture, which the finally block destroys exactly once.
    var encoded=result.Texture;result.Texture=null;
    try{
     result.Texture=new Texture2D(2048,1024,TextureFormat.RGBA32,false,false){name="Lightstorm029:exact028parts",filterMode=FilterMode.Bilinear,wrapMode=TextureWrapMode.Clamp,hideFlags=HideFlags.HideAndDontSave};
     // Apply with makeNoLongerReadable set to true uploads the pixels and drops the CPU copy,
     // which the check below requires through !isReadable.
     result.Texture.SetPixels32(pixels);result.Texture.Apply(false,true);Debug.Log("STAFF_FILE031_CANONICAL "+ImportDescriptor031(result.Texture));
     Need(result.Texture.width==2048&&result.Texture.height==1024&&result.Texture.mipmapCount==1&&result.Texture.format==TextureFormat.RGBA32&&!result.Texture.isReadable&&result.Texture.filterMode==FilterMode.Bilinear&&result.Texture.wrapMode==TextureWrapMode.Clamp&&TextureDataColour014.PaintedSrgb(result.Texture),"Canonical file atlas contract changed: "+ImportDescriptor031(result.Texture));
    }
    finally{if(encoded)UnityEngine.Object.Destroy(encoded);}
   }
   else result.Texture.Apply(false,true);
   return result;
  }
  catch{result?.Dispose();throw;}
 }
 /// <summary>
 /// Parses the same manifest from a Resources TextAsset, while the texture comes from a shared
 /// lease rather than from decoding the PNG. The TextAsset is unloaded in every case.
 /// </summary>
 internal static LightstormCompleteCatalog029 LoadResources()
 {
  LightstormCompleteCatalog029 result=null;
  var asset=Resources.Load<TextAsset>("characters/appearance/lightstorm/complete_staff028/package");
  Need(asset!=null,"Complete staff manifest resource absent");
  try
  {
   var manifest=asset.bytes;
   Need(manifest!=null&&manifest.Length>0&&manifest.Length<=2097152,"Complete staff manifest resource bound");
   result=Parse(manifest);
   result.Directory="Resources/characters/appearance/lightstorm/complete_staff028";
   result.FileBytes=(long)manifest.Length;
   result.resourceLease=StaffResourceLease029.Acquire();
   result.Texture=result.resourceLease.Texture;
   return result;
  }
  catch{result?.Dispose();throw;}
  finally{Resources.UnloadAsset(asset);}
 }
 /// <summary>
 /// A leased texture is released through its lease rather than destroyed; only a texture created by
 /// Load is destroyed directly.
 /// </summary>
 public void Dispose()
 {
  if(resourceLease!=null){resourceLease.Dispose();resourceLease=null;}
  else if(Texture)UnityEngine.Object.Destroy(Texture);
  Texture=null;
 }
}
/// <summary>
/// Extracts the package directory for the review selector from command-line arguments.
/// </summary>
internal static class LightstormCompleteRequest029{
 internal const string Selector="--lightstorm-complete-staff-review029";
 internal const bool ProductionApproved=false;
 internal static readonly string[] Exclusions={"--animation-prototype","--animation-rig-preview","--animation-standing-preview","--animation-darius-preview","--animation-darius-locomotion-preview","--animation-companion-preview","--animation-trooper-preview","--animation-lightstorm-owner-preview"};
 internal static string DirectoryFrom(string[] args)
 {
  int at=Array.IndexOf(args,Selector);
  if(at<0)return null;
  // The selector must occur once and be followed by a non-flag value, so
  // {"--lightstorm-complete-staff-review029","D:\pkg"} returns "D:\pkg", and a selector followed
  // by "--x" throws.
  if(at!=Array.LastIndexOf(args,Selector)||at+1>=args.Length||string.IsNullOrWhiteSpace(args[at+1])||args[at+1].StartsWith("--"))throw new ArgumentException("Unique selector and package directory required");
  // Any of the other preview selectors alongside this one throws instead of picking a winner.
  foreach(var other in Exclusions)if(Array.IndexOf(args,other)>=0)throw new ArgumentException("Conflicting review selector: "+other);
  return args[at+1];
 }
}
internal static class LightstormCompleteResourceGate029{
 internal const bool ProductionApproved=true;
 internal const bool ProductionRolesApproved=true;
 internal static bool NativeResourceFixtureApproved;
 internal static bool NativeRolesFixtureApproved;
 /// <summary>
 /// Both properties return true unconditionally.
 /// </summary>
 internal static bool Allowed{get{return true;}}
 internal static bool RolesAllowed{get{return true;}}
}
}
