/*
 * Loads a fixed-layout character package from an external directory and turns its keyed animation
 * data into per-part transform matrices. DariusPackage004.Load checks the directory path and reads
 * package.json through DariusStrictJson004. It verifies every part PNG against the manifest
 * hashes, records each part's opaque bounds, and builds a DariusRigMath004 from the keys and bind
 * points. DariusRigMath004.Sample then fills a DariusPose004 with one matrix per part, solving
 * legs and arm as two-bone chains over a canonical 0..0.38 action clock.
 * DariusPresentationClock004 tracks one attack event at a time and, through CanonicalTime, maps an
 * attack timer onto that clock.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.Text;
using System.Text.RegularExpressions;
using UnityEngine;

namespace SeltaVik
{
    internal sealed class DariusPackage004 : IDisposable
    {
        /// <summary>
        /// Part names in draw and matrix order for the basic package. Manifest "parts" rows must
        /// list them in exactly this order. Sample writes matrices by these indices: 0-3 far leg,
        /// 4-7 near leg, 19 shield.
        /// </summary>
        internal static readonly string[] Order=
        {
            "far_thigh","far_shin","far_knee","far_boot","near_thigh","near_shin","near_knee","near_boot",
            "pelvis","inner_tabard","body","tabard_far","tabard_near","upper_arm","forearm","hammer_hilt",
            "hammer_head_shaft","wrist_connector","hand","shield"
        };
        /// <summary>
        /// Locomotion order has 21 names, with torso and head in place of body, so every index from
        /// tabard_far onward is one higher than in Order.
        /// </summary>
        internal static readonly string[] LocomotionOrder=
        {
            "far_thigh","far_shin","far_knee","far_boot","near_thigh","near_shin","near_knee","near_boot",
            "pelvis","inner_tabard","torso","head","tabard_far","tabard_near","upper_arm","forearm",
            "hammer_hilt","hammer_head_shaft","wrist_connector","hand","shield"
        };
        /// <summary>
        /// Textures owned by this package, indexed like PartOrder; Dispose destroys them.
        /// </summary>
        internal readonly Texture2D[] Parts;
        /// <summary>
        /// Opaque pixel bounds per part in top-down source pixels, with exclusive max edges.
        /// </summary>
        internal readonly Rect[] SourceBounds;
        internal readonly string[] PartOrder;
        internal readonly bool LocomotionPrototype;
        internal DariusWeight008[] Weights;
        internal Vector2 QuietNear,QuietFar,QuietWrist,Neck,LeadBounds;
        internal float SettleDuration,LandDuration,LeadSeconds;
        internal DariusRigMath004 Math;
        internal string Root,ManifestHash;
        internal long FileBytes;
        /// <summary>
        /// Twenty 256x256 RGBA8 parts: 20*256*256*4 = 5,242,880 bytes.
        /// </summary>
        internal const long PartsRgbaCapacityBytes=5242880L;
        /// <summary>
        /// Computed in long from the actual part count, so a 21-part locomotion package gives
        /// 5,505,024.
        /// </summary>
        internal long ActualPartsRgbaCapacityBytes{get{return Parts.Length*256L*256L*4L;}}
        /// <summary>
        /// Each call builds a fresh lifecycle from the current rig math and lifecycle values;
        /// Weights is only filled by Load for a locomotion package.
        /// </summary>
        internal DariusLocomotion008 NewLifecycle()
        {
            return new DariusLocomotion008(Math,Weights,QuietNear,QuietFar,QuietWrist,Neck,SettleDuration,LandDuration,LeadSeconds,LeadBounds);
        }

        /// <summary>
        /// Private so instances come only from Load; the arrays are sized to the chosen order
        /// before any part is read.
        /// </summary>
        private DariusPackage004(bool locomotion)
        {
            LocomotionPrototype=locomotion;
            PartOrder=locomotion?LocomotionOrder:Order;
            Parts=new Texture2D[PartOrder.Length];
            SourceBounds=new Rect[PartOrder.Length];
        }

        /// <summary>
        /// Every validation failure in package loading surfaces as InvalidDataException.
        /// </summary>
        private static void Need(bool okay,string reason)
        {
            if(!okay)throw new InvalidDataException(reason);
        }
        private static Dictionary<string,object> Obj(object value)
        {
            Need(value is Dictionary<string,object>,"Expected object");
            return (Dictionary<string,object>)value;
        }
        /// <summary>
        /// Checks both type and exact length, so a two-element point and a fixed-size parts list
        /// share one test.
        /// </summary>
        private static List<object> Arr(object value,int count)
        {
            Need(value is List<object>,"Expected array");
            List<object> a=(List<object>)value;
            Need(a.Count==count,"Wrong array rank/count");
            return a;
        }
        private static string Str(object value)
        {
            Need(value is string,"Expected string");
            return (string)value;
        }
        /// <summary>
        /// The strict parser returns numbers only as double, so this also rejects strings, booleans
        /// and null where a number is expected.
        /// </summary>
        private static double Num(object value)
        {Need(value is double,"Expected finite number");return (double)value;}
        /// <summary>
        /// Exact key set: the count must match and each expected key must exist, so an extra key
        /// and a missing key both fail.
        /// </summary>
        private static void Keys(Dictionary<string,object> value,params string[] expected)
        {
            Need(value.Count==expected.Length&&expected.All(value.ContainsKey),"Unknown/missing schema key");
        }
        private static Vector2 V(object value)
        {
            List<object> a=Arr(value,2);return new Vector2((float)Num(a[0]),(float)Num(a[1]));
        }
        /// <summary>
        /// Absolute tolerance, used to pin fixed geometry such as the canvas root at (128,232).
        /// </summary>
        private static void Equal(double value,double wanted,double tolerance=0.000001)
        {
            Need(System.Math.Abs(value-wanted)<=tolerance,"Fixed package geometry changed");
        }
        private static void Near(Vector2 value,Vector2 wanted,float tolerance=0.001f)
        {
            Need((value-wanted).magnitude<=tolerance,"Rig witness mismatch");
        }
        /// <summary>
        /// Lowercase hex without separators, 64 characters: the form Hash demands of manifest
        /// values.
        /// </summary>
        internal static string Sha(byte[] bytes)
        {
            using(SHA256 sha=SHA256.Create())
                return BitConverter.ToString(sha.ComputeHash(bytes)).Replace("-","").ToLowerInvariant();
        }
        /// <summary>
        /// Manifest hashes must already be lowercase, so an uppercase digest fails here rather than
        /// at comparison.
        /// </summary>
        private static void Hash(string hash)
        {Need(hash.Length==64&&hash.All(c=>"0123456789abcdef".Contains(c)),"Invalid SHA-256");}

        /// <summary>
        /// Accepts only an absolute, local, canonical, existing directory and returns its full path
        /// without a trailing separator.
        /// </summary>
        private static string SafeRoot(string root)
        {
            Need(Path.IsPathRooted(root),"Explicit absolute directory required");
            string pathRoot=Path.GetPathRoot(root);
            // UNC-style roots beginning with two slashes are refused on every platform.
            Need(!string.IsNullOrEmpty(pathRoot)&&!root.StartsWith(@"\\")&&!root.StartsWith("//"),
                "Require local absolute package root");
            if(Path.DirectorySeparatorChar=='\\')
            {
                // On Windows the root must be a drive-letter root such as "C:\" and must not sit
                // on a network drive.
                Need(pathRoot.Length==3&&pathRoot[1]==':'&&new DriveInfo(pathRoot).DriveType!=DriveType.Network,
                    "Drive-relative/network package root refused");
            }
            string full=Path.GetFullPath(root).TrimEnd(Path.DirectorySeparatorChar,Path.AltDirectorySeparatorChar);
            StringComparison comparison=Path.DirectorySeparatorChar=='\\' ?
                StringComparison.OrdinalIgnoreCase:StringComparison.Ordinal;
            // The input, with separators normalised and trailing separators removed, must equal
            // GetFullPath, so any "..", "." or redundant segment fails. Example: C:\pkg\..\pkg
            // resolves to C:\pkg, differs from the input and is refused. The comparison ignores
            // case only on Windows.
            Need(string.Equals(root.Replace(Path.AltDirectorySeparatorChar,Path.DirectorySeparatorChar).TrimEnd(Path.DirectorySeparatorChar),full,comparison),
                "Require canonical package root without traversal");
            Need(Directory.Exists(full),"Missing external package directory");
            // Walks up to the filesystem root, so a link on any ancestor also fails.
            for(DirectoryInfo node=new DirectoryInfo(full);node!=null;node=node.Parent)
            {
                Need((node.Attributes&FileAttributes.ReparsePoint)==0,"Reparse package path refused");
            }
            return full;
        }
        /// <summary>
        /// Reads one file from Root fully into memory and adds its size to FileBytes. The name must
        /// be a bare file name with no separators or drive colon.
        /// </summary>
        private byte[] Read(string name,int limit)
        {
            Need(name==Path.GetFileName(name)&&!name.Contains(":")&&!name.Contains("\\")&&!name.Contains("/"),
                "Unsafe package basename");
            string full=Path.Combine(Root,name);
            FileInfo info=new FileInfo(full);
            // Empty files are refused as well as oversized ones.
            Need(info.Exists&&(info.Attributes&FileAttributes.ReparsePoint)==0&&info.Length>0&&info.Length<=limit,
                "Missing/oversized/reparse package file");
            byte[] bytes;
            using(FileStream stream=new FileStream(full,FileMode.Open,FileAccess.Read,FileShare.Read))
            {
                // The open stream's length is checked against the earlier FileInfo length,
                // catching a file replaced between the two steps.
                Need(stream.Length==info.Length&&stream.Length<=limit,"Package file changed while opening");
                bytes=new byte[(int)stream.Length];int at=0;
                // Read may return fewer bytes than asked, so the loop runs until the buffer is
                // full; a zero return before then means the file shrank.
                while(at<bytes.Length)
                {
                    int count=stream.Read(bytes,at,bytes.Length-at);
                    Need(count>0,"Truncated package file");at+=count;
                }
                // Any further byte after the expected length means the file grew during the read.
                Need(stream.ReadByte()<0,"Package file grew during read");
            }
            FileBytes+=bytes.Length;
            return bytes;
        }
        /// <summary>
        /// Big-endian 32-bit read, the byte order PNG uses for chunk fields.
        /// </summary>
        private static uint Big(byte[] b,int at){return((uint)b[at]<<24)|((uint)b[at+1]<<16)|((uint)b[at+2]<<8)|b[at+3];}
        /// <summary>
        /// Checks only the signature and the IHDR chunk. That needs 33 bytes: 8 signature, 4
        /// length, 4 type, 13 data and 4 CRC. The CRC and the rest of the file are left to the
        /// decoder.
        /// </summary>
        private static void Png(byte[] bytes)
        {
            byte[] sig={137,80,78,71,13,10,26,10};
            Need(bytes.Length>=33&&sig.SequenceEqual(bytes.Take(8))&&Big(bytes,8)==13&&Encoding.ASCII.GetString(bytes,12,4)=="IHDR","Invalid PNG header");
            // IHDR fields per the PNG standard: width and height 256, bit depth 8, colour type 6
            // (RGBA), then compression, filter and interlace methods all 0.
            Need(Big(bytes,16)==256&&Big(bytes,20)==256&&bytes[24]==8&&bytes[25]==6&&bytes[26]==0&&
                bytes[27]==0&&bytes[28]==0,"Require noninterlaced 256x256 RGBA8 PNG");
        }
        /// <summary>
        /// Checks that the record names this file, checks the PNG hash and header, decodes it, then
        /// hashes the decoded pixels, so a differing decode also fails. pixels is handed back for
        /// the bounds scan in Load.
        /// </summary>
        private Texture2D Texture(Dictionary<string,object> record,string basename,out Color32[] pixels)
        {
            Need(Str(record["file"])==basename,"Unexpected asset name");
            string hash=Str(record["sha256"]),rgba=Str(record["rgba_sha256"]);Hash(hash);Hash(rgba);
            // The file hash is checked before decoding, so bytes that differ from the manifest
            // never reach the decoder.
            byte[] png=Read(basename,2*1024*1024);Need(Sha(png)==hash,"PNG SHA-256 mismatch: "+basename);Png(png);
            Texture2D texture=new Texture2D(256,256,TextureFormat.RGBA32,false,false){name="Darius004:"+basename};
            texture.filterMode=FilterMode.Bilinear;texture.wrapMode=TextureWrapMode.Clamp;
            // Not saved or shown in the hierarchy; only Destroy releases it, either in Dispose or
            // in the catch below.
            texture.hideFlags=HideFlags.HideAndDontSave;
            try
            {
                bool decoded=ImageConversion.LoadImage(texture,png,false);
                Need(decoded&&texture.width==256&&texture.height==256&&
                    (texture.format==TextureFormat.RGBA32||texture.format==TextureFormat.ARGB32)&&
                    texture.mipmapCount==1,
                    "Native texture decode/format mismatch: "+basename+" decoded="+decoded+
                    " size="+texture.width+"x"+texture.height+" format="+texture.format+
                    " mipLevels="+texture.mipmapCount);
                pixels=texture.GetPixels32();
                // Rebuilds the RGBA byte stream in top-down row order, the layout the manifest's
                // rgba_sha256 is compared against.
                byte[] bytes=new byte[256*256*4];
                for(int y=0;y<256;y++)for(int x=0;x<256;x++)
                {
                    // GetPixels32 starts at the bottom row, so source row y is read from row
                    // 255-y.
                    Color32 c=pixels[(255-y)*256+x];int o=(y*256+x)*4;
                    bytes[o]=c.r;bytes[o+1]=c.g;bytes[o+2]=c.b;bytes[o+3]=c.a;
                }
                Need(Sha(bytes)==rgba,"Decoded RGBA mismatch");
                return texture;
            }
            catch{UnityEngine.Object.Destroy(texture);throw;}
        }
        private static float F(object value){return (float)Num(value);}
        /// <summary>
        /// Keys or weights must be sorted and span exactly 0..0.38, the canonical action range that
        /// DariusRigMath004.State and DariusLocomotion008 interpolate over.
        /// </summary>
        private static void Span(float[] times)
        {
            // At least two keys are required. The first must be exactly 0 and the last 0.38 within
            // 1e-6. Times must strictly increase, so duplicate times fail.
            Need(times.Length>=2,"Too few Darius keys");
            Equal(times[0],0);Equal(times[times.Length-1],0.38,0.000001);
            for(int i=1;i<times.Length;i++)Need(times[i]>times[i-1],"Unsorted Darius keys");
        }
        /// <summary>
        /// Unlike Arr, this accepts any length.
        /// </summary>
        private static List<object> Rows(object value)
        {Need(value is List<object>,"Expected array");return (List<object>)value;}
        private static Vector2[] Points(object value,int count)
        {return Arr(value,count).Select(V).ToArray();}
        /// <summary>
        /// Reads the external package.json and its part PNGs from an explicit local directory. The
        /// locomotion package adds the torso and head parts and the lifecycle weights. Any failure
        /// destroys the textures made so far and rethrows.
        /// </summary>
        internal static DariusPackage004 Load(string directory,bool locomotion)
        {
            // Constructed before the try so the catch can dispose whatever textures were already
            // stored.
            DariusPackage004 result=new DariusPackage004(locomotion);
            try
            {
                result.Root=SafeRoot(directory);
                // ManifestHash is taken over the raw bytes, before text decoding.
                byte[] manifestBytes=result.Read("package.json",2*1024*1024);
                result.ManifestHash=Sha(manifestBytes);
                // The decoder is built with throwOnInvalidBytes, so malformed UTF-8 throws instead
                // of becoming replacement characters.
                Dictionary<string,object> manifest=Obj(new DariusStrictJson004(new UTF8Encoding(false,true).GetString(manifestBytes)).Read());
                string[] common={"schema","view","root","world_density","world_stride","parts","keys","torso","near_bind","far_bind"};
                // Locomotion manifests also need the nine lifecycle keys; any other key fails
                // either way.
                Keys(manifest,locomotion?common.Concat(new[]{"weights","quiet_near","quiet_far","quiet_wrist","neck",
                    "lead_bounds","settle_duration","land_duration","lead_seconds"}).ToArray():common);
                Need(Str(manifest["schema"])==(locomotion?"fennoria.artreview.darius_locomotion.v1":"fennoria.artreview.darius_basic.v1")
                    &&Str(manifest["view"])=="W","Wrong Darius source scope");
                // The fixed canvas root and the published paladin scale.
                Vector2 root=V(manifest["root"]);Equal(root.x,128);Equal(root.y,232);
                // world_density is pinned to a fixed value, while world_stride may be any positive
                // value.
                float scale=F(manifest["world_density"]),stride=F(manifest["world_stride"]);
                Equal(scale,0.6725885,0.0000001);Need(stride>0,"Darius stride must be positive");
                // The row count must equal the part order length: 20 for basic, 21 for locomotion.
                List<object> parts=Arr(manifest["parts"],result.PartOrder.Length);
                for(int i=0;i<parts.Count;i++)
                {
                    Dictionary<string,object> row=Obj(parts[i]);Keys(row,"name","file","sha256","rgba_sha256");
                    string name=result.PartOrder[i];Need(Str(row["name"])==name,"Darius parts out of order: "+name);
                    // Stored before anything else can throw, so Dispose also frees it.
                    result.Parts[i]=result.Texture(row,"part_"+name+".png",out Color32[] pixels);
                    // Start values lie outside the image, so the first opaque pixel sets all four
                    // edges.
                    int left=256,top=256,right=-1,bottom=-1;
                    // GetPixels32 starts at the bottom row; bounds are kept in top-down source rows.
                    for(int y=0;y<256;y++)for(int x=0;x<256;x++)if(pixels[(255-y)*256+x].a>0)
                    {left=System.Math.Min(left,x);right=System.Math.Max(right,x);top=System.Math.Min(top,y);bottom=System.Math.Max(bottom,y);}
                    // A fully transparent part leaves right at -1 and fails.
                    Need(right>=left&&bottom>=top,"Empty Darius part: "+name);
                    // Max edges get +1, so a single opaque pixel at (5,7) gives a 1x1 rect from
                    // (5,7) to (6,8).
                    result.SourceBounds[i]=Rect.MinMaxRect(left,top,right+1,bottom+1);
                }
                // Keys are a variable-length list; Span checks their times only after every row
                // has parsed.
                List<object> keyRows=Rows(manifest["keys"]);
                DariusKey004[] keys=new DariusKey004[keyRows.Count];
                for(int i=0;i<keys.Length;i++)
                {
                    Dictionary<string,object> k=Obj(keyRows[i]);Keys(k,"time","flex_degrees","torso_degrees","shift_x","crouch","wrist");
                    keys[i]=new DariusKey004{Time=F(k["time"]),FlexDegrees=F(k["flex_degrees"]),TorsoDegrees=F(k["torso_degrees"]),
                        ShiftX=F(k["shift_x"]),Crouch=F(k["crouch"]),Wrist=V(k["wrist"])};
                }
                Span(keys.Select(k=>k.Time).ToArray());
                // torso holds six points in this order: source pivot, ready pivot, shoulder,
                // elbow, wrist, head. The constructor unpacks them by position. Each leg bind
                // holds four points.
                result.Math=new DariusRigMath004(keys,Points(manifest["torso"],6),Points(manifest["near_bind"],4),
                    Points(manifest["far_bind"],4),scale,stride);
                if(locomotion)
                {
                    // Weight rows use the same 0..0.38 span as keys but need not share their
                    // times.
                    List<object> weightRows=Rows(manifest["weights"]);
                    result.Weights=new DariusWeight008[weightRows.Count];
                    for(int i=0;i<weightRows.Count;i++)
                    {
                        Dictionary<string,object> w=Obj(weightRows[i]);
                        Keys(w,"time","torso","pelvis","shift","crouch","head","shield","cloth_near","cloth_far");
                        result.Weights[i]=new DariusWeight008{Time=F(w["time"]),Torso=F(w["torso"]),Pelvis=F(w["pelvis"]),
                            Shift=F(w["shift"]),Crouch=F(w["crouch"]),Head=F(w["head"]),Shield=F(w["shield"]),
                            ClothNear=F(w["cloth_near"]),ClothFar=F(w["cloth_far"])};
                    }
                    Span(result.Weights.Select(w=>w.Time).ToArray());
                    result.QuietNear=V(manifest["quiet_near"]);result.QuietFar=V(manifest["quiet_far"]);
                    result.QuietWrist=V(manifest["quiet_wrist"]);result.Neck=V(manifest["neck"]);
                    result.LeadBounds=V(manifest["lead_bounds"]);
                    result.SettleDuration=F(manifest["settle_duration"]);result.LandDuration=F(manifest["land_duration"]);
                    result.LeadSeconds=F(manifest["lead_seconds"]);
                    // Settle and land durations must be positive and lead time may be zero; the
                    // vector values get no range check here.
                    Need(result.SettleDuration>0&&result.LandDuration>0&&result.LeadSeconds>=0,"Darius lifecycle durations out of range");
                }
                return result;
            }
            catch
            {
                result.Dispose();throw;
            }
        }
        /// <summary>
        /// Returns the directory that follows the selected flag, or null when the flag is absent.
        /// </summary>
        internal static string RequestedDirectory(string[] args)
        {
            // The two selectors may not both appear; locomotion is chosen by the presence of its
            // own flag.
            bool locomotion=Array.IndexOf(args,"--animation-darius-locomotion-preview")>=0;
            Need(!locomotion||Array.IndexOf(args,"--animation-darius-preview")<0,
                "Conflicting Darius candidate selectors");
            string flag=locomotion?"--animation-darius-locomotion-preview":"--animation-darius-preview";
            string result=null;
            for(int i=0;i<args.Length;i++)
            {
                if(args[i]==flag)
                {
                    // The flag must appear once and be followed by a value, and ++i consumes that
                    // value so it is not scanned as a flag. Example:
                    // {"--animation-darius-preview","D:\pkg"} returns "D:\pkg".
                    Need(result==null&&i+1<args.Length,"Missing/duplicate Darius preview argument");result=args[++i];
                }
            }
            // The other preview modes are refused only when a directory was actually found.
            if(result!=null)
                Need(!args.Any(a=>a=="--animation-rig-preview"||a=="--animation-standing-preview"||
                    a=="--animation-prototype"||a=="--animation-trooper-preview"||
                    a=="--animation-companion-preview"||a=="--animation-lightstorm-owner-preview"||
                    a=="--lightstorm-complete-staff-review029"),"Mutually exclusive native art preview flags");
            return result;
        }
        /// <summary>
        /// Works on a partly loaded package because empty slots are skipped. Slots are nulled, so a
        /// second call does nothing.
        /// </summary>
        public void Dispose()
        {
            for(int i=0;i<Parts.Length;i++)if(Parts[i]){UnityEngine.Object.Destroy(Parts[i]);Parts[i]=null;}
        }
    }

    /// <summary>
    /// Tracks one actual attack event at a time. Event ids must increase, each begun event accepts
    /// one release, and the frame of that release drives ResolveForRender.
    /// </summary>
    internal sealed class DariusPresentationClock004
    {
        /// <summary>
        /// Starts at -1, so the first event id must be 0 or more.
        /// </summary>
        private long beat=-1;
        private bool releaseSeen;
        private int releaseFrame=-1;
        /// <summary>
        /// Counts accepted releases across all events.
        /// </summary>
        internal long ContactFrames;
        internal void BeginActualBasic(long eventId)
        {
            if(eventId<=beat)throw new InvalidOperationException("Basic presentation event IDs must increase");
            // Starting a new event clears the release state left by the previous one.
            beat=eventId;releaseSeen=false;releaseFrame=-1;
        }
        internal void ReleaseActualBasic(long eventId,int presentationFrame)
        {
            // A release must name the current event, come only once per event, and carry a
            // non-negative frame.
            if(eventId!=beat||releaseSeen||presentationFrame<0)
                throw new InvalidOperationException("Unmatched/duplicate actual Basic release");
            releaseSeen=true;releaseFrame=presentationFrame;ContactFrames++;
        }
        /// <summary>
        /// Clears the release frame, so no frame matches in ReleasedThisFrame or ResolveForRender.
        /// </summary>
        internal void CancelActualBasic(){releaseFrame=-1;}
        internal bool ReleasedThisFrame(int frame){return releaseFrame==frame;}
        /// <summary>
        /// Returns a time on the 0..0.38 canonical clock. It is 0 outside an actual attack, 0.12 on
        /// the release frame, and CanonicalTime otherwise.
        /// </summary>
        internal float ResolveForRender(int frame,bool actualBasic,float remaining,float length,float releaseFraction)
        {
            if(!actualBasic)return 0;
            if(releaseFrame!=frame)return DariusRigMath004.CanonicalTime(remaining,length,releaseFraction);
            // 0.12 is the value CanonicalTime gives when elapsed exactly reaches the release
            // point.
            return 0.12f;
        }
    }

    /// <summary>
    /// Recursive-descent JSON reader with hard size limits. It produces Dictionary, List, string,
    /// double, bool and null.
    /// </summary>
    internal sealed class DariusStrictJson004
    {
        /// <summary>
        /// JSON number grammar: no leading plus, no leading zeros, and digits are required after a
        /// decimal point.
        /// </summary>
        private static readonly Regex numberGrammar=new Regex(
            "^-?(0|[1-9][0-9]*)(\\.[0-9]+)?([eE][+-]?[0-9]+)?$",RegexOptions.CultureInvariant);
        private readonly string text;
        /// <summary>
        /// at is the read position; nodes counts every value read anywhere in the document.
        /// </summary>
        private int at,nodes;
        internal DariusStrictJson004(string source)
        {
            text=source;
            if(source.Length>2*1024*1024)throw new InvalidDataException("JSON too large");
        }
        private static void Need(bool test,string reason){if(!test)throw new InvalidDataException(reason);}
        private void White(){while(at<text.Length&&" \t\r\n".IndexOf(text[at])>=0)at++;}
        /// <summary>
        /// Skips whitespace first, then consumes c only if it is the next character.
        /// </summary>
        private bool Take(char c){White();if(at>=text.Length||text[at]!=c)return false;at++;return true;}
        private string Quoted()
        {
            Need(Take('"'),"Expected quoted string");
            StringBuilder sb=new StringBuilder();
            while(at<text.Length)
            {
                char c=text[at++];
                if(c=='"')return sb.ToString();
                // Raw control characters and raw surrogates are refused. The decoded length is
                // checked before each character, capping strings near 4096 characters.
                Need(c>=' '&&!char.IsSurrogate(c)&&sb.Length<4096,"Invalid/oversized JSON string");
                if(c!='\\'){sb.Append(c);continue;}
                Need(at<text.Length,"Truncated escape");c=text[at++];
                if(c=='u')
                {
                    ushort value=0;
                    // The next four characters must parse as a hex value.
                    Need(at+4<=text.Length&&ushort.TryParse(text.Substring(at,4),NumberStyles.HexNumber,CultureInfo.InvariantCulture,out value),"Invalid unicode escape");
                    // Escaped surrogates are refused too, so no result string contains surrogate
                    // code units.
                    Need(value<0xD800||value>0xDFFF,"Surrogate not allowed");
                    sb.Append((char)value);at+=4;
                }
                else
                {
                    // Maps each escape letter to its character by matching position in the two
                    // strings.
                    int index="\"\\/bfnrt".IndexOf(c);Need(index>=0,"Invalid escape");
                    sb.Append("\"\\/\b\f\n\r\t"[index]);
                }
            }
            throw new InvalidDataException("Unterminated string");
        }
        private object Item(int depth)
        {
            // Depth may run from 0 to 16, and at most 65,536 values are allowed in the whole
            // document.
            Need(depth<=16&&++nodes<=65536,"JSON depth/node limit");White();Need(at<text.Length,"Truncated JSON");
            if(text[at]=='"')return Quoted();
            if(Take('{'))
            {
                var result=new Dictionary<string,object>();
                if(Take('}'))return result;
                do
                {
                    // Duplicate keys fail instead of overwriting, and an object may hold at most
                    // 64 keys.
                    string key=Quoted();Need(!result.ContainsKey(key)&&result.Count<64,"Duplicate/too many object keys");
                    Need(Take(':'),"Missing colon");result.Add(key,Item(depth+1));
                    if(Take('}'))return result;
                }while(Take(','));throw new InvalidDataException("Invalid object");
            }
            if(Take('['))
            {
                var result=new List<object>();if(Take(']'))return result;
                // At most 256 elements per array.
                do{Need(result.Count<256,"Array limit");result.Add(Item(depth+1));if(Take(']'))return result;}
                while(Take(','));throw new InvalidDataException("Invalid array");
            }
            foreach(string token in new[]{"true","false","null"})
                if(at+token.Length<=text.Length&&text.Substring(at,token.Length)==token)
                {at+=token.Length;return token=="null"?null:(object)(token=="true");}
            // Collects the longest run of number-like characters, then the regex decides whether
            // it is a single valid number; "1.2.3" is collected whole and fails.
            int start=at;while(at<text.Length&&"+-.0123456789eE".IndexOf(text[at])>=0)at++;
            string raw=text.Substring(start,at-start);double number=0.0;
            Need(raw.Length<=64&&numberGrammar.IsMatch(raw)&&double.TryParse(raw,NumberStyles.Float,
                CultureInfo.InvariantCulture,out number),"Invalid number");
            // Values beyond ±1,000,000 fail even when they parse.
            Need(!double.IsNaN(number)&&!double.IsInfinity(number)&&Math.Abs(number)<=1000000.0,
                "Non-finite/out-of-range number");return number;
        }
        /// <summary>
        /// After the single top-level value, only whitespace may remain.
        /// </summary>
        internal object Read(){object r=Item(0);White();Need(at==text.Length,"Trailing JSON data");return r;}
    }

    /// <summary>
    /// Output buffer for Sample: one matrix per part, plus the joint points and solve metrics of
    /// the last sample.
    /// </summary>
    internal sealed class DariusPose004
    {
        internal readonly Matrix4x4[] Parts;
        internal DariusLeg004 Near,Far;
        internal Vector2 Pivot,Shoulder,Elbow,Wrist,Head;
        internal float Time,Phase,Lean,ArmResidual,ArmMargin,WeaponAngle;
        internal bool Moving;
        /// <summary>
        /// The default of 20 matches Order.
        /// </summary>
        internal DariusPose004(int parts=20){Parts=new Matrix4x4[parts];}
    }

    /// <summary>
    /// Two-dimensional rig in source pixel coordinates (256x256 canvas, y down) that turns a key
    /// time and a walk phase into part matrices.
    /// </summary>
    internal sealed class DariusRigMath004
    {
        internal readonly DariusKey004[] Keys;
        internal readonly Vector2 SourcePivot,ReadyPivot,Shoulder,Elbow,Wrist,Head;
        internal readonly Vector2[] NearBind,FarBind;
        /// <summary>
        /// SourceStride is the stride in source pixels: world stride divided by world density.
        /// </summary>
        internal readonly float Scale,WorldStride,SourceStride;
        private const float Tau=6.2831853071f;
        internal DariusRigMath004(DariusKey004[] keys,Vector2[] torso,Vector2[] near,Vector2[] far,float scale,float stride)
        {
            Keys=keys;SourcePivot=torso[0];ReadyPivot=torso[1];Shoulder=torso[2];Elbow=torso[3];Wrist=torso[4];Head=torso[5];
            NearBind=near;FarBind=far;Scale=scale;WorldStride=stride;SourceStride=stride/scale;
        }
        internal static Vector2 Rotate(Vector2 v,float angle)
        {
            float c=Mathf.Cos(angle),s=Mathf.Sin(angle);return new Vector2(v.x*c-v.y*s,v.x*s+v.y*c);
        }
        internal static float Angle(Vector2 v){return Mathf.Atan2(v.y,v.x);}
        /// <summary>
        /// Finds the middle joint of a two-bone chain as the intersection of a circle of radius
        /// first around root and one of radius second around end. bend (+1 or -1) picks the side.
        /// Example: first 3, second 4, distance 5 gives a = (9-16+25)/10 = 1.8, h = sqrt(9-3.24) =
        /// 2.4, and margin 2.
        /// </summary>
        internal static Vector2 Solve(Vector2 root,Vector2 end,float first,float second,int bend,
            out float residual,out float margin)
        {
            Vector2 d=end-root;float distance=d.magnitude;
            // The distance must lie strictly inside the reachable range, so a fully straight or
            // fully folded chain also fails; nothing is clamped or stretched.
            if(!(distance>Mathf.Abs(first-second)+0.000001f&&distance<first+second-0.000001f))
                throw new InvalidOperationException("Unreachable fixed Darius bones; no clamp/stretch allowed");
            Vector2 ray=d/distance;float a=(first*first-second*second+distance*distance)/(2*distance);
            float h=Mathf.Sqrt(Mathf.Max(0,first*first-a*a));Vector2 normal=new Vector2(-ray.y,ray.x);
            // residual measures how far the bone lengths drift after float math, and margin is the
            // slack left before full extension.
            Vector2 joint=root+ray*a+normal*h*bend;residual=Mathf.Max(Mathf.Abs((joint-root).magnitude-first),
                Mathf.Abs((end-joint).magnitude-second));margin=first+second-distance;return joint;
        }
        /// <summary>
        /// Builds a matrix that moves source pixel from onto to, rotated by angle. Points are
        /// flipped to 256-y for a y-up space, so the rotation sign is flipped too.
        /// </summary>
        internal static Matrix4x4 Rigid(Vector2 from,Vector2 to,float angle)
        {
            Vector3 pivot=new Vector3(from.x,256f-from.y,0);
            return Matrix4x4.Translate(new Vector3(to.x,256f-to.y,0))*Matrix4x4.Rotate(
                Quaternion.Euler(0,0,-angle*Mathf.Rad2Deg))*Matrix4x4.Translate(-pivot);
        }
        /// <summary>
        /// Rotates a source point about SourcePivot by lean and places it relative to the moving
        /// pivot.
        /// </summary>
        internal Vector2 BodyPoint(Vector2 point,Vector2 pivot,float lean)
        {return pivot+Rotate(point-SourcePivot,lean);}
        /// <summary>
        /// Interpolates between neighbouring keys at time with smoothstep easing. Span guarantees
        /// the keys cover the whole clamped range.
        /// </summary>
        internal DariusKey004 State(float time)
        {
            time=Mathf.Clamp(time,0,0.38f);
            for(int i=0;i<Keys.Length-1;i++)
            {
                if(time>=Keys[i].Time&&time<=Keys[i+1].Time)
                {
                    DariusKey004 a=Keys[i],b=Keys[i+1];float u=(time-a.Time)/(b.Time-a.Time);
                    // Smoothstep: u of 0.25 becomes 0.15625, and 0.5 stays 0.5.
                    u=u*u*(3-2*u);
                    return new DariusKey004
                    {
                        Time=time,
                        Wrist=Vector2.LerpUnclamped(a.Wrist,b.Wrist,u),
                        FlexDegrees=Mathf.LerpUnclamped(a.FlexDegrees,b.FlexDegrees,u),
                        TorsoDegrees=Mathf.LerpUnclamped(a.TorsoDegrees,b.TorsoDegrees,u),
                        ShiftX=Mathf.LerpUnclamped(a.ShiftX,b.ShiftX,u),
                        Crouch=Mathf.LerpUnclamped(a.Crouch,b.Crouch,u)
                    };
                }
            }
            throw new InvalidOperationException("No exact Darius timestamp interval");
        }
        /// <summary>
        /// Places one foot's sole from the walk phase, then solves the knee between hip and ankle.
        /// </summary>
        private DariusLeg004 Leg(Vector2[] bind,bool near,bool moving,float phase,Vector2 pivot,float lean)
        {
            Vector2 thigh=bind[0],shin=bind[1],knee=bind[2],boot=bind[3],sole;float pitch=0;bool planted=true;
            // Standing sole positions are fixed per leg.
            if(!moving)sole=near?new Vector2(90,232):new Vector2(165,230);
            else
            {
                // In the first half of the cycle the foot is planted and slides from -0.25 to
                // +0.25 stride; in the second half it swings back.
                float p=Mathf.Repeat(phase,1),x;planted=p<0.5f;float ground=near?232f:230f;
                if(planted)
                {
                    x=SourceStride*(p-0.25f);sole=new Vector2(near?103.5f:130f,ground)+new Vector2(x,0);
                }
                else
                {
                    // Swing x runs from +0.25 stride at u 0 to -0.25 at u 1, meeting the planted
                    // path at both ends. The foot lifts up to 9 pixels (negative y) and pitches up
                    // to pi/20, both peaking at u 0.5.
                    float u=(p-0.5f)*2,eased=u*u*(3-2*u);x=SourceStride*0.5f*(0.5f-eased);
                    sole=new Vector2(near?103.5f:130f,ground)+new Vector2(x,-9*Mathf.Sin(Mathf.PI*u));
                    pitch=(Mathf.PI/20)*Mathf.Sin(Mathf.PI*u);
                }
            }
            // The ankle is set back from the sole by the rotated boot offset, so pitch tilts the
            // boot about the sole.
            Vector2 ankle=sole-Rotate(boot-knee,pitch),hip=BodyPoint(thigh,pivot,lean);
            Vector2 joint=Solve(hip,ankle,(shin-thigh).magnitude,(knee-shin).magnitude,1,out float residual,out float margin);
            // Both angles are relative to the bind-pose bone directions, so zero leaves a bone as
            // drawn.
            return new DariusLeg004
            {
                Hip=hip,Knee=joint,Ankle=ankle,Sole=sole,Pitch=pitch,Planted=planted,
                UpperAngle=Angle(joint-hip)-Angle(shin-thigh),LowerAngle=Angle(ankle-joint)-Angle(knee-shin),
                Residual=residual,Margin=margin
            };
        }
        /// <summary>
        /// Writes four matrices starting at first. The thigh pivots at bind[0]. The shin pivots at
        /// bind[1]. The knee piece shares the shin pivot but takes the mean of both angles. The
        /// boot pivots at bind[2].
        /// </summary>
        internal void PutLeg(DariusPose004 pose,Vector2[] bind,DariusLeg004 leg,int first)
        {
            pose.Parts[first]=Rigid(bind[0],leg.Hip,leg.UpperAngle);
            pose.Parts[first+1]=Rigid(bind[1],leg.Knee,leg.LowerAngle);
            pose.Parts[first+2]=Rigid(bind[1],leg.Knee,0.5f*(leg.UpperAngle+leg.LowerAngle));
            pose.Parts[first+3]=Rigid(bind[2],leg.Ankle,leg.Pitch);
        }
        /// <summary>
        /// Builds a full pose. The body pivot and lean come from the key and phase, the legs run
        /// half a cycle apart, and body parts and tabards follow. The arm comes from a two-bone
        /// solve, the weapon from wrist flex, and the shield last.
        /// </summary>
        internal void Sample(float time,bool moving,double signedPhase,DariusPose004 pose)
        {
            if(float.IsNaN(time)||float.IsInfinity(time)||time<0||time>0.38f||
                double.IsNaN(signedPhase)||double.IsInfinity(signedPhase)||pose==null)
                throw new ArgumentOutOfRangeException("Non-finite Darius presentation sample");
            // Keeps only the fractional part, in 0..1 even for a negative phase: -0.25 gives 0.75.
            DariusKey004 key=State(time);float phase=(float)(signedPhase-Math.Floor(signedPhase));
            // The bob runs twice per walk cycle, once per step.
            float bob=moving?1.25f*Mathf.Sin(phase*Tau*2):0;
            // In y-down source coordinates, walking lowers the body by 8 pixels plus bob, with
            // crouch added on top.
            Vector2 pivot=ReadyPivot+new Vector2(key.ShiftX,(moving?8f:0)+bob+key.Crouch);
            float lean=key.TorsoDegrees*Mathf.Deg2Rad+(moving?(0.7f*Mathf.Deg2Rad)*Mathf.Sin(phase*Tau):0);
            pose.Time=time;pose.Phase=phase;pose.Moving=moving;pose.Pivot=pivot;pose.Lean=lean;
            pose.Near=Leg(NearBind,true,moving,phase,pivot,lean);
            pose.Far=Leg(FarBind,false,moving,Mathf.Repeat(phase+0.5f,1),pivot,lean);
            PutLeg(pose,FarBind,pose.Far,0);PutLeg(pose,NearBind,pose.Near,4);
            // In Order, indices 8-10 are pelvis, inner_tabard and body, which move rigidly with
            // the body.
            for(int i=8;i<=10;i++)pose.Parts[i]=Rigid(SourcePivot,pivot,lean);
            // The tabards sway in opposite directions by small angles, and not at all when
            // standing.
            float tabard=moving?0.5f*Mathf.Sin(phase*Tau-0.25f):0;
            Vector2 tf=new Vector2(117,148),tn=new Vector2(106,146);
            pose.Parts[11]=Rigid(tf,BodyPoint(tf,pivot,lean),lean-(1.2f*Mathf.Deg2Rad)*tabard);
            pose.Parts[12]=Rigid(tn,BodyPoint(tn,pivot,lean),lean+(1.8f*Mathf.Deg2Rad)*tabard);
            pose.Shoulder=BodyPoint(Shoulder,pivot,lean);
            // The key's wrist is given relative to ReadyPivot and follows the body lean.
            pose.Wrist=pivot+Rotate(key.Wrist-ReadyPivot,lean);
            // bend -1 places the elbow on the opposite side from the knees, which use +1.
            pose.Elbow=Solve(pose.Shoulder,pose.Wrist,(Elbow-Shoulder).magnitude,(Wrist-Elbow).magnitude,-1,
                out pose.ArmResidual,out pose.ArmMargin);
            float upper=Angle(pose.Elbow-pose.Shoulder)-Angle(Elbow-Shoulder);
            float lower=Angle(pose.Wrist-pose.Elbow)-Angle(Wrist-Elbow);
            pose.Parts[13]=Rigid(Shoulder,pose.Shoulder,upper);
            pose.Parts[14]=Rigid(Elbow,pose.Elbow,lower);
            // Flex beyond ±45 degrees fails instead of being clamped.
            if(Mathf.Abs(key.FlexDegrees)>45f)throw new InvalidOperationException("Darius wrist flex outside bound");
            pose.WeaponAngle=lower+key.FlexDegrees*Mathf.Deg2Rad;
            pose.Head=pose.Wrist+Rotate(Head-Wrist,pose.WeaponAngle);
            // Hilt, head shaft, wrist connector and hand all pivot rigidly on the bind wrist.
            for(int i=15;i<=18;i++)pose.Parts[i]=Rigid(Wrist,pose.Wrist,pose.WeaponAngle);
            Vector2 hilt=new Vector2(141,117);
            // The shield dips up to 1.5 degrees and returns over the first 0.145 of the clock. It
            // is tilted a further 6 degrees while moving.
            float plate=lean-(1.5f*Mathf.Deg2Rad)*Mathf.Sin(Mathf.PI*Mathf.Min(time/0.145f,1))-
                (moving?6*Mathf.Deg2Rad:0);
            pose.Parts[19]=Rigid(hilt,BodyPoint(hilt,pivot,lean),plate);
        }
        /// <summary>
        /// Maps an attack timer onto 0..0.38: the windup before release fills 0..0.12 and the rest
        /// fills 0.12..0.38. Example with length 1 and fraction 0.4: remaining 0.8 gives
        /// 0.12*0.2/0.4 = 0.06, and remaining 0.3 gives 0.12+0.26*0.3/0.6 = 0.25.
        /// </summary>
        internal static float CanonicalTime(float remaining,float length,float releaseFraction)
        {
            if(float.IsNaN(remaining)||float.IsInfinity(remaining)||float.IsInfinity(length)||
                !(length>0)||!(releaseFraction>0)||!(releaseFraction<1))
                throw new ArgumentOutOfRangeException("attack clock");
            // The clamp keeps a remaining value above length or below zero inside the 0..0.38
            // result range.
            float elapsed=Mathf.Clamp(length-remaining,0,length);
            float release=length*releaseFraction;
            return elapsed<release?0.12f*elapsed/release:0.12f+0.26f*(elapsed-release)/(length-release);
        }
    }
}
