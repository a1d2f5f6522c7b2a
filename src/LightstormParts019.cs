/*
 * Loads a package of 18 part images from a local directory and checks every step: the manifest
 * byte hash, pinned numeric values, each PNG's file hash and header, and a hash of the decoded
 * pixels. It keeps the textures and their padded opaque bounds in DrawOrder index order.
 * LightstormRigMath019 turns bind-space points into one rigid 2D transform per part, for a walk
 * cycle, a standing pose, and a stop that blends from a captured walk pose back to standing. Body
 * places the pelvis, torso and neck, then Solve places each leg with two-bone IK, and Finish
 * converts the joints into Parts affines.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using UnityEngine;

namespace SeltaVik
{
/// <summary>
/// Owns the 18 textures until Dispose. Textures[i] and Bounds[i] belong to
/// LightstormRigMath019.DrawOrder[i].
/// </summary>
internal sealed class LightstormParts019:IDisposable
{
 /// <summary>
 /// Compared with the SHA-256 of the raw package.json bytes before any parsing, so any byte change
 /// rejects the package.
 /// </summary>
 internal const string ManifestSha="aa252f0034f13ae9bfe057daec20ceee7b63f1439702663f175c8ed0c9e6f355";
 internal const string SourceInventorySha="6a8562832ca7e795be83cb275a41d80e7bd5044dadc08b7a129e69a535e86cec";
 /// <summary>
 /// FileBytes adds up the length of every successful Read call: the manifest plus all 18 part
 /// files.
 /// </summary>
 internal string Directory; internal long FileBytes;
 internal readonly Texture2D[] Textures=new Texture2D[18]; internal readonly Rect[] Bounds=new Rect[18];
 /// <summary>
 /// 4 MiB + 512 KiB = 4,718,592 bytes, which is exactly 18 parts × 256 × 256 × 4 RGBA bytes.
 /// </summary>
 internal const long RgbaCapacity=4L*1024*1024+512*1024;
 /// <summary>
 /// Every validation failure in the loader surfaces as an InvalidDataException carrying its reason.
 /// </summary>
 internal static void Need(bool value,string reason){if(!value)throw new InvalidDataException(reason);}
 /// <summary>
 /// These helpers expect the JSON reader to yield string, Dictionary&lt;string,object&gt;,
 /// List&lt;object&gt; and double; any other runtime type throws.
 /// </summary>
 static string Text(object o){Need(o is string,"Expected string");return (string)o;}
 static Dictionary<string,object> Object(object o){Need(o is Dictionary<string,object>,"Expected object");return (Dictionary<string,object>)o;}
 static List<object> Array(object o,int count){Need(o is List<object>,"Expected array");var a=(List<object>)o;Need(a.Count==count,"Wrong array size");return a;}
 static double Number(object o){Need(o is double,"Expected number");return (double)o;}
 /// <summary>
 /// Absolute tolerance of 1e-9, so manifest numbers must match the compiled constants almost
 /// exactly.
 /// </summary>
 static void Equal(object o,double x){Need(Math.Abs(Number(o)-x)<1e-9,"Pinned numeric contract changed");}
 /// <summary>
 /// Produces 64 lowercase hex characters without dashes, the same form as the stored hash strings.
 /// </summary>
 internal static string Sha(byte[] bytes){using(var s=SHA256.Create())return BitConverter.ToString(s.ComputeHash(bytes)).Replace("-","").ToLowerInvariant();}
 static string Root(string directory)
 {
  // Refuses relative paths and paths starting with two slashes of either kind.
  Need(Path.IsPathRooted(directory) && !directory.StartsWith(@"\\") && !directory.StartsWith("//"),"Local absolute package directory required");
  var root=Path.GetPathRoot(directory);
  // On Windows the root must be a plain drive root such as "C:\" on a drive that is not a network
  // drive.
  if(Path.DirectorySeparatorChar=='\\'){Need(root.Length==3 && root[1]==':' && new DriveInfo(root).DriveType!=System.IO.DriveType.Network,"Drive-relative/network path refused");}
  var normalized=Path.GetFullPath(directory).TrimEnd(Path.DirectorySeparatorChar,Path.AltDirectorySeparatorChar);
  // The given path must already equal its full normalized form, apart from separator style,
  // trailing separators and, on Windows, case. For example, "C:\pkg\..\pkg" normalizes to "C:\pkg"
  // and is refused.
  Need(string.Equals(normalized,directory.Replace(Path.AltDirectorySeparatorChar,Path.DirectorySeparatorChar).TrimEnd(Path.DirectorySeparatorChar),Path.DirectorySeparatorChar=='\\'?StringComparison.OrdinalIgnoreCase:StringComparison.Ordinal),"Noncanonical/traversal path refused");
  Need(System.IO.Directory.Exists(normalized),"Missing package");
  // Walks every ancestor up to the root, so a reparse point anywhere above the package also fails.
  for(var d=new DirectoryInfo(normalized);d!=null;d=d.Parent) Need((d.Attributes & FileAttributes.ReparsePoint)==0,"Reparse ancestor refused");
  return normalized;
 }
 byte[] Read(string name,int limit)
 {
  // Only bare file names are accepted, so no name can reach outside Directory.
  Need(name==Path.GetFileName(name) && !name.Contains(":") && !name.Contains("/") && !name.Contains("\\"),"Unsafe basename");
  var info=new FileInfo(Path.Combine(Directory,name));
  // Sizes are limited to 1..limit bytes. Loads in this file pass 2 MiB, which is 2,097,152.
  Need(info.Exists && (info.Attributes & FileAttributes.ReparsePoint)==0 && info.Length>0 && info.Length<=limit,"Missing/oversized/reparse file");
  // The opened stream's length is checked again, read in a loop until full, and then must be at
  // end, so a file that shrinks or grows between the checks throws.
  byte[] bytes;using(var s=new FileStream(info.FullName,FileMode.Open,FileAccess.Read,FileShare.Read)){Need(s.Length==info.Length && s.Length<=limit,"Changing file");bytes=new byte[s.Length];int r=0;while(r<bytes.Length){int n=s.Read(bytes,r,bytes.Length-r);Need(n>0,"Truncated file");r+=n;}Need(s.ReadByte()==-1,"Growing file");}
  FileBytes+=bytes.Length;return bytes;
 }
 /// <summary>
 /// Reads a big-endian 32-bit value, the byte order PNG uses for chunk fields.
 /// </summary>
 static uint Big(byte[] b,int at){return ((uint)b[at]<<24)|((uint)b[at+1]<<16)|((uint)b[at+2]<<8)|b[at+3];}
 static void Png(byte[] b)
 {
  // 33 bytes is the signature (8), the first chunk's length (4) and type (4), the 13-byte IHDR
  // body and its CRC (4).
  byte[] sig={137,80,78,71,13,10,26,10};Need(b.Length>=33 && sig.SequenceEqual(b.Take(8)) && Big(b,8)==13 && System.Text.Encoding.ASCII.GetString(b,12,4)=="IHDR","PNG header invalid");
  // IHDR offsets: width at 16 and height at 20, then bit depth 8, color type 6 (RGBA), and
  // compression, filter and interlace all 0.
  Need(Big(b,16)==256 && Big(b,20)==256 && b[24]==8 && b[25]==6 && b[26]==0 && b[27]==0 && b[28]==0,"Expected256x256 noninterlaced RGBA8");
 }
 /// <summary>
 /// Returns a fully checked package or throws. Textures already created are destroyed before the
 /// exception propagates.
 /// </summary>
 internal static LightstormParts019 Load(string directory)
 {
  var result=new LightstormParts019();
  try
  {
   // Directory must be set before Read, which combines it with each file name.
   result.Directory=Root(directory);
   var manifestBytes=result.Read("package.json",2*1024*1024);
   Need(Sha(manifestBytes)==ManifestSha,"Unreviewed manifest; baseline retained");
   // UTF8Encoding(false, true) throws on invalid UTF-8 instead of silently replacing bytes.
   var manifest=Object(new LightstormStrictJson019(new System.Text.UTF8Encoding(false,true).GetString(manifestBytes)).Read());
   Need(Text(manifest["schema"])=="fennoria.artreview.lightstorm_grounded_parts.v1" && Text(manifest["view"])=="W","Wrong source scope");
   var root=Array(manifest["root"],2);Equal(root[0],128);Equal(root[1],232);
   // These values equal LightstormRigMath019's Scale, WorldStride and SourceStride constants.
   Equal(manifest["world_density"],0.7715827338129496);Equal(manifest["world_stride"],90.09);Equal(manifest["source_stride"],116.76);
   // Exactly 18 rows are required, and all names must differ.
   var rows=Array(manifest["parts"],18).Select(Object).ToArray();
   Need(rows.Select(r=>Text(r["name"])).Distinct().Count()==18,"Duplicate parts");
   for(int i=0;i<18;i++)
   {
    // Rows are matched by name, so the order inside the manifest does not matter. Single throws if
    // a DrawOrder name is missing.
    string name=LightstormRigMath019.DrawOrder[i];var row=rows.Single(r=>Text(r["name"])==name);Need(Text(row["file"])=="part_"+name+".png","Wrong basename");
    Equal(row["width"],256);Equal(row["height"],256);byte[] bytes=result.Read(Text(row["file"]),2*1024*1024);
    Need(Sha(bytes)==Text(row["sha256"]),"Part byte hash changed: "+name);Png(bytes);
    // The texture is stored before decoding so that the catch block's Dispose also destroys it if
    // decoding fails.
    var t=new Texture2D(256,256,TextureFormat.RGBA32,false,false){name="Lightstorm019:"+name,filterMode=FilterMode.Bilinear,wrapMode=TextureWrapMode.Clamp,hideFlags=HideFlags.HideAndDontSave};result.Textures[i]=t;
    // Passing false keeps the pixels readable for the GetPixels32 call that follows.
    Need(ImageConversion.LoadImage(t,bytes,false) && t.width==256 && t.height==256 && (t.format==TextureFormat.RGBA32 || t.format==TextureFormat.ARGB32) && t.mipmapCount==1,"PNG decode mismatch");
    // The bounds start inverted (256 and -1), so the first opaque texel sets all four. If no texel
    // is opaque, the check below fails.
    var p=t.GetPixels32();var logical=new byte[256*256*4];int left=256,top=256,right=-1,bottom=-1;
    // GetPixels32 starts at the bottom row. Rows are flipped so the hash uses top-down rows; the
    // bounds keep bottom-up rows, as the quad and its texture coordinates read them.
    for(int y=0;y<256;y++)for(int x=0;x<256;x++){var c=p[(255-y)*256+x];int at=(y*256+x)*4;logical[at]=c.r;logical[at+1]=c.g;logical[at+2]=c.b;logical[at+3]=c.a;if(c.a>0){left=Math.Min(left,x);right=Math.Max(right,x);top=Math.Min(top,255-y);bottom=Math.Max(bottom,255-y);}}
    Need(Sha(logical)==Text(row["RGBA_sha256"]),"Decoded RGBA changed");
    Need(right>=left && bottom>=top,"Empty part");
    // Two texels of transparent margin around the opaque bounds.
    left=Math.Max(0,left-2);top=Math.Max(0,top-2);right=Math.Min(256,right+3);bottom=Math.Min(256,bottom+3);
    // Apply(false, true) uploads the pixels and drops the CPU copy, so these pixels can no longer
    // be read back.
    result.Bounds[i]=new Rect(left,top,right-left,bottom-top);t.Apply(false,true);
   }
   return result;
  }
  catch
  {
   result.Dispose();throw;
  }
 }
 /// <summary>
 /// Unity's bool conversion skips null or already destroyed textures. Nulling each slot makes a
 /// repeated Dispose harmless.
 /// </summary>
 public void Dispose(){for(int i=0;i<Textures.Length;i++)if(Textures[i]){UnityEngine.Object.Destroy(Textures[i]);Textures[i]=null;}}
}
/// <summary>
/// A double-precision 2D vector. Rotate turns by a radians, positive from +X toward +Y.
/// </summary>
internal struct RigPoint019
{
 internal double X;internal double Y;
 internal RigPoint019(double x,double y){X=x;Y=y;}
 internal double Length{get{return Math.Sqrt(X*X+Y*Y);}}
 public static RigPoint019 operator+(RigPoint019 a,RigPoint019 b){return new RigPoint019(a.X+b.X,a.Y+b.Y);}
 public static RigPoint019 operator-(RigPoint019 a,RigPoint019 b){return new RigPoint019(a.X-b.X,a.Y-b.Y);}
 public static RigPoint019 operator*(RigPoint019 a,double s){return new RigPoint019(a.X*s,a.Y*s);}
 internal static RigPoint019 Rotate(RigPoint019 p,double a){return new RigPoint019(p.X*Math.Cos(a)-p.Y*Math.Sin(a),p.X*Math.Sin(a)+p.Y*Math.Cos(a));}
}
/// <summary>
/// A rigid transform: rotate by angle, then translate so that `from` lands exactly on `to`. For
/// example, from (0,0) to (5,5) at angle 0 gives X=5, Y=5.
/// </summary>
internal struct RigAffine019{internal double C,S,X,Y;internal static RigAffine019 At(RigPoint019 from,RigPoint019 to,double angle){var rotated=RigPoint019.Rotate(from,angle);return new RigAffine019{C=Math.Cos(angle),S=Math.Sin(angle),X=to.X-rotated.X,Y=to.Y-rotated.Y};}internal RigPoint019 Apply(RigPoint019 p){return new RigPoint019(C*p.X-S*p.Y+X,S*p.X+C*p.Y+Y);}}
internal sealed class RigPose019
{
 internal RigLeg019 Front,Rear;internal RigPoint019 Pelvis,Waist,Neck,Shoulder,Elbow,Grip,Tip;
 /// <summary>
 /// Parts is indexed like DrawOrder. Controls holds three interpolated arm-angle offsets in
 /// degrees, for shoulder, forearm and wrist.
 /// </summary>
 internal double PelvisTurn,TorsoTurn,HeadTurn,ClothTurn,Crouch,Weight,Phase,Row;internal readonly RigAffine019[] Parts=new RigAffine019[18];internal readonly double[] Controls=new double[3];
}
internal sealed class LightstormRigMath019
{
 /// <summary>
 /// The three second values lay out the stop timeline: gather 0.18, rise 0.16, and StopSeconds 0.52
 /// = 0.36 + 0.16.
 /// </summary>
 internal const double Scale=0.7715827338129496,WorldStride=90.09,SourceStride=116.76,GatherSeconds=0.18,RiseSeconds=0.16,StopSeconds=0.52;
 internal static readonly string[] DrawOrder=new[]{"aim_staff_back","aim_shaft_fill","rear_thigh","rear_shin","rear_boot","front_thigh","front_shin","front_boot","pelvis","torso","coat_front","coat_near","free_arm","head_hair","aim_upper_arm","aim_forearm","aim_staff_front","aim_grip"};
 /// <summary>
 /// Bind points use the 256×256 part-image pixel coordinates. Larger Y is lower in the image.
 /// </summary>
 static readonly RigPoint019 Pelvis0=new RigPoint019(120,171),Waist0=new RigPoint019(120,162),Neck0=new RigPoint019(115,134),Shoulder0=new RigPoint019(110,137),ArmS=new RigPoint019(124,131),ArmE=new RigPoint019(109,141),ArmW=new RigPoint019(88,139),Orb0=new RigPoint019(77,100);
 /// <summary>
 /// Rows holds 8 keyframe row positions in 0..11, and Weights and Controls rows line up with them
 /// index by index.
 /// </summary>
 static readonly double[] Rows={0,1,2,3,6,7,9,11};static readonly double[] Weights={0,-0.2,-0.3,-0.12,1,-0.6,0.25,0};static readonly double[,] Controls={{0,0,0},{-2,2,1},{-3,3,1.5},{-1.5,1,0.8},{3,0,0},{-4,-3,-2},{1,1,0.5},{0,0,0}};
 /// <summary>
 /// Each leg lists hip, knee, ankle and sole, in that order.
 /// </summary>
 static readonly RigPoint019[] FrontBind={new RigPoint019(109,169),new RigPoint019(103,192),new RigPoint019(100,212),new RigPoint019(94,220)};static readonly RigPoint019[] RearBind={new RigPoint019(129,172),new RigPoint019(143,197),new RigPoint019(151,220),new RigPoint019(148,231)};
 static readonly RigPoint019 FrontQuiet=new RigPoint019(102,220),RearQuiet=new RigPoint019(130,231);
 /// <summary>
 /// Smooth is smoothstep, 3p²−2p³, so Smooth(0.5)=0.5. Repeat wraps x into [0,1).
 /// </summary>
 internal static double Rad(double x){return x*Math.PI/180;}internal static double Smooth(double p){return p*p*(3-(2*p));}internal static double Unit(double x){return Math.Max(0,Math.Min(1,x));}internal static double Repeat(double x){return x-Math.Floor(x);}
 internal static void Finite(double x){if(double.IsNaN(x)||double.IsInfinity(x))throw new ArgumentOutOfRangeException("x");}
 static double Angle(RigPoint019 p){return Math.Atan2(p.Y,p.X);}
 /// <summary>
 /// The first half-cycle is planted: x slides linearly from −SourceStride/4 to +SourceStride/4. The
 /// swing half is a cubic Hermite from +S/4 back to −S/4 with end slopes matching the planted
 /// slide. At p=0.75 (u=0.5), x=0, y=−8.5 (lifted) and pitch is 8°.
 /// </summary>
 internal static void Wave(double phase,out double x,out double y,out double pitch,out bool planted)
 {
  double p=Repeat(phase);planted=p<0.5;if(planted){x=SourceStride*(p-0.25);y=pitch=0;return;}double u=(p-0.5)*2,q=u*u,c=q*u;
  x=((2*c-3*q+1)*SourceStride/4)+((c-(2*q)+u)*SourceStride/2)-((-(2*c)+(3*q))*SourceStride/4)+((c-q)*SourceStride/2);
  double bump=Math.Pow(Math.Sin(Math.PI*u),2);y=-8.5*bump;pitch=Rad(8*bump);
 }
 static void Body(double phase,double row,double baseCrouch,double locomotion,RigPose019 p)
 {
  // The loop finds segment a with Rows[a] < row ≤ Rows[a+1], capped at segment 9→11. For example,
  // row 5 stops at a=3 (the 3→6 segment).
  Finite(phase);Finite(row);if(row<0||row>11)throw new ArgumentOutOfRangeException("row");int a=0;while(a<Rows.Length-2 && row>Rows[a+1])a++;
  // For row 5, t=2/3 and u=Smooth(t)≈0.741, so w≈−0.12×0.259+1×0.741≈0.710.
  double u=Smooth((row-Rows[a])/(Rows[a+1]-Rows[a]));for(int i=0;i<3;i++)p.Controls[i]=Controls[a,i]*(1-u)+Controls[a+1,i]*u;
  // 12.566… is 4π, so the oscillation runs two full periods per unit phase. Locomotion scales it
  // to zero for standing.
  double w=Weights[a]*(1-u)+Weights[a+1]*u,oscillation=Math.Sin(12.566370614359172*phase)*locomotion;
  p.Row=row;p.Phase=phase;p.Weight=w;p.Crouch=baseCrouch+1.6*w;
  p.PelvisTurn=Rad((0.6*oscillation)-(0.65*w));p.TorsoTurn=Rad(-2.3-(2.8*w)+(0.65*oscillation));p.HeadTurn=p.TorsoTurn*0.36;
  p.ClothTurn=p.PelvisTurn+Rad((1.8*oscillation)-(1.7*w));p.Pelvis=Pelvis0+new RigPoint019(-0.8*w,p.Crouch);
  // The joints chain: the waist rotates about the pelvis, and the neck and shoulder rotate about
  // the waist. Pelvis and PelvisTurn must be set first.
  p.Waist=p.Pelvis+RigPoint019.Rotate(Waist0-Pelvis0,p.PelvisTurn);p.Neck=p.Waist+RigPoint019.Rotate(Neck0-Waist0,p.TorsoTurn);p.Shoulder=p.Waist+RigPoint019.Rotate(Shoulder0-Waist0,p.TorsoTurn);
 }
 static RigLeg019 Solve(RigPoint019[] b,RigPoint019 quiet,int bend,RigPose019 p,RigPoint019 sole,double pitch,bool planted)
 {
  var hip=p.Pelvis+RigPoint019.Rotate(b[0]-Pelvis0,p.PelvisTurn);
  // The ankle sits at the sole minus the bind ankle-to-sole offset, pitched by the foot angle.
  var ankle=sole-RigPoint019.Rotate(b[3]-b[2],pitch);
  double upper=(b[1]-b[0]).Length,lower=(b[2]-b[1]).Length,distance=(ankle-hip).Length;
  // The hip-to-ankle distance must lie strictly inside the triangle inequality; otherwise the leg
  // throws rather than being stretched.
  if(Math.Abs(upper-lower)>=distance || distance>=upper+lower)throw new InvalidOperationException("Unreachable fixed leg; baseline required, never stretch/clamp");
  // Law of cosines: along is the distance from the hip to the knee's projection, and height is the
  // knee's perpendicular offset. For example, upper=5, lower=5, distance=8 gives along=4,
  // height=3.
  var direction=(ankle-hip)*(1/distance);double along=(upper*upper+distance*distance-lower*lower)/(2*distance),height=Math.Sqrt(Math.Max(0,upper*upper-along*along));
  // Bend ±1 chooses which side of the hip-ankle line the knee lands on.
  var knee=hip+direction*along+new RigPoint019(-direction.Y,direction.X)*(height*bend);
  // Margin is the reach to spare; Residual is the worst bone-length error of the result.
  return new RigLeg019{Hip=hip,Knee=knee,Ankle=ankle,Sole=sole,Pitch=pitch,Planted=planted,Margin=upper+lower-distance,Residual=Math.Max(Math.Abs((knee-hip).Length-upper),Math.Abs((ankle-knee).Length-lower))};
 }
 static void Finish(RigPose019 p)
 {
  void Leg(RigPoint019[] m,RigLeg019 l,int i)
  {
   // Each segment's rotation is its solved direction minus its bind direction, pinned at its
   // proximal joint.
   p.Parts[i]=RigAffine019.At(m[0],l.Hip,Angle(l.Knee-l.Hip)-Angle(m[1]-m[0]));
   p.Parts[i+1]=RigAffine019.At(m[1],l.Knee,Angle(l.Ankle-l.Knee)-Angle(m[2]-m[1]));
   p.Parts[i+2]=RigAffine019.At(m[2],l.Ankle,l.Pitch);
  }
  // Rear leg fills Parts 2–4 and front leg fills 5–7, matching DrawOrder.
  Leg(RearBind,p.Rear,2);Leg(FrontBind,p.Front,5);
  // Both coat parts (10, 11) share one cloth transform about the pelvis.
  p.Parts[8]=RigAffine019.At(Pelvis0,p.Pelvis,p.PelvisTurn);p.Parts[9]=RigAffine019.At(Waist0,p.Waist,p.TorsoTurn);p.Parts[10]=p.Parts[11]=RigAffine019.At(Pelvis0,p.Pelvis,p.ClothTurn);
  var bind=new RigPoint019(129,142);var coat=p.Waist+RigPoint019.Rotate(bind-Waist0,p.TorsoTurn);p.Parts[12]=RigAffine019.At(bind,coat,p.TorsoTurn+Rad(0.9*p.Weight));
  p.Parts[13]=RigAffine019.At(Neck0,p.Neck,p.HeadTurn);
  // Wraps the wrist offset into [−π, π).
  double direct=Angle(new RigPoint019(-1,0))-Angle(Orb0-ArmW);direct=(direct+Math.PI)%(Math.PI*2);if(direct<0)direct+=Math.PI*2;direct-=Math.PI;
  // Extra is the torso turn beyond its −2.3° base, so the whole arm follows any added torso lean.
  double forward=-3*p.Weight,extra=p.TorsoTurn-Rad(-2.3);
  double sa=Rad(200+p.Controls[0]+forward)+extra,fa=Angle(ArmW-ArmE)+direct+Rad(p.Controls[1]+forward)+extra,wa=direct+Rad(p.Controls[2])+extra;
  // Forward kinematics from the shoulder to the elbow, grip and staff tip, using bind segment
  // lengths.
  p.Elbow=p.Shoulder+new RigPoint019(Math.Cos(sa),Math.Sin(sa))*(ArmE-ArmS).Length;p.Grip=p.Elbow+new RigPoint019(Math.Cos(fa),Math.Sin(fa))*(ArmW-ArmE).Length;p.Tip=p.Grip+RigPoint019.Rotate(Orb0-ArmW,wa);
  // The staff back, shaft and front (0, 1, 16) move rigidly with the wrist. The forearm and grip
  // (15, 17) share the elbow transform.
  p.Parts[0]=p.Parts[1]=p.Parts[16]=RigAffine019.At(ArmW,p.Grip,wa);p.Parts[14]=RigAffine019.At(ArmS,p.Shoulder,sa-Angle(ArmE-ArmS));p.Parts[15]=p.Parts[17]=RigAffine019.At(ArmE,p.Elbow,fa-Angle(ArmW-ArmE));
 }
 internal void Cycle(double phase,double row,RigPose019 p)
 {
  // Crouch oscillates 17.4±0.5. Body must run first because Solve reads Pelvis and PelvisTurn.
  Body(phase,row,17.4+(0.5*Math.Sin(12.566370614359172*phase)),1,p);double x,y,pitch;bool planted;
  Wave(phase,out x,out y,out pitch,out planted);p.Front=Solve(FrontBind,FrontQuiet,1,p,FrontQuiet+new RigPoint019(x,y),pitch,planted);
  // The rear foot is offset by half a cycle. Finish runs last because it reads both solved legs.
  Wave(phase+0.5,out x,out y,out pitch,out planted);p.Rear=Solve(RearBind,RearQuiet,-1,p,RearQuiet+new RigPoint019(x,y),pitch,planted);Finish(p);
 }
 internal void Quiet(double row,RigPose019 p)
 {
  // Standing uses phase 0, crouch 8.5, no oscillation, and both feet planted flat at their quiet
  // targets.
  Body(0,row,8.5,0,p);p.Front=Solve(FrontBind,FrontQuiet,1,p,FrontQuiet,0,true);p.Rear=Solve(RearBind,RearQuiet,-1,p,RearQuiet,0,true);Finish(p);
 }
 internal RigStop019 CaptureStop(double phase,double row){var pose=new RigPose019();Cycle(phase,row,pose);return new RigStop019(this,phase,pose);}
 internal sealed class RigStop019
 {
  readonly LightstormRigMath019 math;readonly double phase,height,row0;readonly RigLeg019 front,rear;readonly bool frontFree;
  /// <summary>
  /// Height removes the captured weight term, because Body re-adds 1.6×weight for whatever row is
  /// later sampled.
  /// </summary>
  internal RigStop019(LightstormRigMath019 math,double phase,RigPose019 pose){this.math=math;this.phase=phase;height=pose.Crouch-(1.6*pose.Weight);row0=pose.Row;front=pose.Front;rear=pose.Rear;frontFree=!front.Planted;}
  /// <summary>
  /// Timeline: locomotion fades over 0–0.18 s. The swinging foot (front if frontFree) settles
  /// first, then the other over 0.18–0.36 s. Crouch then eases from height to 8.5 over 0.36–0.52 s.
  /// For example, at 0.44 s rise is halfway.
  /// </summary>
  internal void Sample(double seconds,double row,RigPose019 p)
  {
   Finite(seconds);if(seconds<0)throw new ArgumentOutOfRangeException("seconds");
   bool direct=(row==0 && row0==11)||(row==11 && row0==0);
   // At zero age, only the same row or a direct 0↔11 switch is allowed.
   if(seconds==0 && row!=row0 && !direct)throw new InvalidOperationException("Source017 does not certify a changed action at zero-age stop capture");
   double rise=height+((8.5-height)*Smooth(Unit((seconds-0.36)/RiseSeconds)));
   Body(phase,row,rise,1-Smooth(Unit(seconds/GatherSeconds)),p);
   RigLeg019 Foot(RigLeg019 old,RigPoint019 target,double start,RigPoint019[] bind,int bend)
   {
    // Over its window each foot lerps its sole to the quiet target, lifts up to 5 at the midpoint
    // and gains a 7° pitch bump. It counts as planted only before its window if it was already
    // planted, or once its window finishes.
    double f=Unit((seconds-start)/GatherSeconds),u=Smooth(f),bump=Math.Pow(Math.Sin(Math.PI*f),2);
    var sole=old.Sole+((target-old.Sole)*u);sole.Y-=5*bump;
    return Solve(bind,target,bend,p,sole,old.Pitch*(1-u)+Rad(7)*bump,(f==0 && old.Planted) || f==1);
   }
   p.Front=Foot(front,FrontQuiet,frontFree?0:GatherSeconds,FrontBind,1);p.Rear=Foot(rear,RearQuiet,frontFree?GatherSeconds:0,RearBind,-1);Finish(p);
  }
 }
}
}
