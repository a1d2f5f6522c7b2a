/*
 * Reads the launch arguments once, when the type is first used, to decide whether the ANIM002
 * preview is requested and to check its variant (8 or 12) and package directory. TryApply then
 * reads frames.json and moving_composites.json with a strict JSON reader and checks the atlas and
 * both composite PNGs for both variants. Only after that does it build sprites for the selected
 * variant and write them into the given SpriteSet. If any step throws, every texture and sprite it
 * created is destroyed, and the rejection is recorded in the receipt. After a successful apply,
 * TryMovingFrame and IsComposite answer lookups from the static moving and composites tables that
 * TryApply filled.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Security.Cryptography;
using System.Text;
using System.Text.RegularExpressions;
using UnityEngine;

namespace SeltaVik
{
    /// <summary>
    /// Isolated, exact-content reader for the ANIM002 native W-rig package.
    /// No file, texture, atlas index, sprite, material, controller, or clip memory
    /// is shared with ANIM001; every PNG is staged before the canonical clips change.
    /// </summary>
    internal static class AnimationRigPreview002
    {
        /// <summary>
        /// Status record for the run. It holds the requested settings, a SHA-256 per file read, and
        /// either the applied details or the rejection reason.
        /// </summary>
        private static readonly Dictionary<string, object> receipt = new Dictionary<string, object>();
        private static string packageDirectory;
        private static string argumentError;
        /// <summary>
        /// Set before any validation, so TryApply makes at most one attempt per process, even if
        /// that attempt is rejected.
        /// </summary>
        private static bool attempted;
        /// <summary>
        /// Walk frame sprite, then attack frame sprite, then the authored composite sprite for that
        /// pair. It stays empty unless TryApply succeeds.
        /// </summary>
        private static readonly Dictionary<Sprite, Dictionary<Sprite, Sprite>> moving = new Dictionary<Sprite, Dictionary<Sprite, Sprite>>();
        private static readonly HashSet<Sprite> composites = new HashSet<Sprite>();
        internal static bool Requested { get; private set; }
        internal static int Variant { get; private set; }
        internal static bool Applied { get; private set; }
        /// <summary>
        /// Returns a shallow copy, so callers cannot add or remove entries in the internal receipt.
        /// </summary>
        internal static Dictionary<string, object> Receipt { get { return new Dictionary<string, object>(receipt); } }
        /// <summary>
        /// Errors found later overwrite earlier ones. With a conflicting flag and a missing
        /// variant, only the variant error is reported.
        /// </summary>
        static AnimationRigPreview002()
        {
            var args = Environment.GetCommandLineArgs();
            // Without this flag nothing else runs, Variant stays 0 and the receipt stays empty.
            int option = Array.IndexOf(args, "--animation-rig-preview"); Requested = option >= 0;
            if (!Requested) return;
            if (Array.IndexOf(args, "--lightstorm-complete-staff-review029") >= 0)
                argumentError = "conflicting complete staff review flag";
            if (Array.IndexOf(args, "--animation-lightstorm-owner-preview") >= 0)
                argumentError = "conflicting native Lightstorm owner flag";
            if (Array.IndexOf(args, "--animation-darius-preview") >= 0)
                argumentError = "conflicting native Darius preview flag";
            if (Array.IndexOf(args, "--animation-darius-locomotion-preview") >= 0)
                argumentError = "conflicting native Darius locomotion preview flag";
            if (Array.IndexOf(args, "--animation-companion-preview") >= 0)
                argumentError = "conflicting native companion preview flag";
            receipt["source"] = "ANIM002 external native package; no animation001 resource source";
            receipt["status"] = "requested_not_loaded";
            int requestedVariant;
            int animationPrototype = Array.IndexOf(args, "--animation-prototype");
            // The variant must be the argument right after --animation-prototype. For example,
            // "--animation-prototype 10" leaves Variant at 0 and sets the error.
            if (animationPrototype >= 0 && animationPrototype + 1 < args.Length
                && int.TryParse(args[animationPrototype + 1], out requestedVariant)
                && (requestedVariant == 8 || requestedVariant == 12)) Variant = requestedVariant;
            else argumentError = "requires explicit --animation-prototype 8 or 12";
            // A missing next argument, or one that is another flag, counts as no directory.
            if (option + 1 >= args.Length || args[option + 1].StartsWith("--")) argumentError = "requires an absolute package directory";
            else
            {
                packageDirectory = args[option + 1];
                try
                {
                    var root = Path.GetPathRoot(packageDirectory); bool absolute = Path.IsPathRooted(packageDirectory);
                    // On Windows, rooted but drive-relative forms such as "\pkg" (root "\") or
                    // "C:pkg" (root "C:") are rejected. "C:\pkg" has the three-character root
                    // "C:\" and passes.
                    if (Path.DirectorySeparatorChar == '\\') absolute &= root != null && root.Length >= 3;
                    if (!absolute) argumentError = "package directory must be absolute";
                }
                catch (Exception e) { argumentError = "invalid package directory: " + e.Message; }
            }
            // Recorded even when an error was found, so a rejected receipt still shows what was
            // requested.
            receipt["variant"] = Variant; receipt["package_directory"] = packageDirectory;
        }
        /// <summary>
        /// Every validation failure becomes an InvalidDataException, which TryApply's catch turns
        /// into a rejection.
        /// </summary>
        static void Require(bool condition, string error) { if (!condition) throw new InvalidDataException(error); }
        /// <summary>
        /// StrictJson yields every number as a double. Values outside float range are rejected here
        /// so the cast never produces infinity.
        /// </summary>
        static float Number(object value) { Require(value is double, "expected JSON number"); double d=(double)value; Require(!double.IsNaN(d) && !double.IsInfinity(d) && Math.Abs(d)<=float.MaxValue,"non-finite number"); return (float)d; }
        /// <summary>
        /// A whole value too large for int makes the checked cast throw OverflowException, which is
        /// also caught by TryApply.
        /// </summary>
        static int Integer(object value){ float f=Number(value); Require(f==Mathf.Floor(f),"expected integer"); return checked((int)f); }
        static Dictionary<string,object> Object(object value){Require(value is Dictionary<string,object>,"expected object");return (Dictionary<string,object>)value;}
        static List<object> ArrayValue(object value){Require(value is List<object>,"expected array");return (List<object>)value;}
        static object Value(Dictionary<string,object> obj,string key){object v;Require(obj.TryGetValue(key,out v),"missing "+key);return v;}
        static string StringValue(Dictionary<string,object> obj,string key){object v=Value(obj,key);Require(v is string,"expected string "+key);return (string)v;}
        /// <summary>
        /// Lowercase hex with no separators, stored in the receipt under the file name.
        /// </summary>
        static string Hash(byte[] bytes){using(var h=SHA256.Create())return BitConverter.ToString(h.ComputeHash(bytes)).Replace("-","").ToLowerInvariant();}
        static byte[] Read(string file)
        {
            // Only bare file names are allowed, so no relative path can reach outside the package
            // directory.
            Require(Path.GetFileName(file)==file && file!="." && file!="..","invalid package filename");
            string path=Path.Combine(packageDirectory,file); FileInfo info=new FileInfo(path);
            // The file must exist and be between 1 byte and 64 MiB. The hash is recorded before
            // any content check, so rejected files are still fingerprinted.
            Require(info.Exists && info.Length>0 && info.Length<=67108864L,"missing or oversized "+file);
            byte[] bytes=File.ReadAllBytes(path); receipt[file+"_sha256"]=Hash(bytes); return bytes;
        }
        /// <summary>
        /// JSON is capped at 2 MiB, and the top-level value must be an object.
        /// </summary>
        static Dictionary<string,object> ReadJson(string file){ byte[] bytes=Read(file); Require(bytes.Length<=2097152,"oversized JSON"); return Object(new StrictJson(Encoding.UTF8.GetString(bytes)).Read()); }
        static Texture2D Texture(string file,int width,int height,List<UnityEngine.Object> created)
        {
            // Checks the 8-byte PNG signature. At least 24 bytes are needed because the IHDR width
            // and height sit at offsets 16–23.
            byte[] bytes=Read(file); Require(bytes.Length>=24 && bytes[0]==137 && bytes[1]==80 && bytes[2]==78 && bytes[3]==71 && bytes[4]==13 && bytes[5]==10 && bytes[6]==26 && bytes[7]==10,"expected PNG "+file);
            // Big-endian 32-bit width and height, compared with the expected size before any
            // decoding.
            int pngWidth=(bytes[16]<<24)|(bytes[17]<<16)|(bytes[18]<<8)|bytes[19]; int pngHeight=(bytes[20]<<24)|(bytes[21]<<16)|(bytes[22]<<8)|bytes[23];
            Require(pngWidth==width && pngHeight==height,"PNG header dimensions differ "+file);
            // Added to created before LoadImage, so a texture that fails to decode is still
            // destroyed by the catch.
            Texture2D texture=new Texture2D(2,2,TextureFormat.RGBA32,false); created.Add(texture);
            Require(ImageConversion.LoadImage(texture,bytes,false) && texture.width==width && texture.height==height,"invalid texture dimensions "+file);
            texture.name="ANIM002_"+file;texture.filterMode=FilterMode.Bilinear;texture.wrapMode=TextureWrapMode.Clamp; return texture;
        }
        static Rect FrameRect(object value,int width,int height)
        {
            // A frame is [x, y, width, height, pivotX, pivotY]. Only the fixed 256×256 cell with
            // foot pivot (128, 232) is accepted.
            List<object> f=ArrayValue(value);Require(f.Count==6,"frame needs bounds and foot pivot");int x=Integer(f[0]),y=Integer(f[1]);
            Require(Integer(f[2])==256&&Integer(f[3])==256&&Integer(f[4])==128&&Integer(f[5])==232,"frame canvas or foot anchor differs from frozen rig");
            // Cells must lie on the 256 grid inside the texture. For example, on the 3072×768
            // atlas x can be 0 to 2816 and y can be 0 to 512.
            Require(x>=0&&y>=0&&x%256==0&&y%256==0&&x+256<=width&&y+256<=height,"frame outside atlas");
            return new Rect(x,y,256,256);
        }
        /// <summary>
        /// The socket is normalized to 0..1 within the frame, and y is flipped: an input y of 0.25
        /// is stored as 0.75.
        /// </summary>
        static Vector2 Tip(object value){List<object> p=ArrayValue(value);Require(p.Count==2,"staff socket needs two coordinates");float x=Number(p[0]),y=Number(p[1]);Require(x>=0&&x<=1&&y>=0&&y<=1,"staff socket outside frame");return new Vector2(x,1f-y);}
        /// <summary>
        /// The hip row must lie in (0, 232], at or above the foot pivot row.
        /// </summary>
        static float Hip(object value){float y=Number(value);Require(y>0&&y<=232,"hip outside frame");return y;}
        internal static bool TryApply(SpriteSet set,string kind)
        {
            // Returns false without side effects if another preview is requested, this one is not,
            // the kind is not "angela", or an attempt was already made.
            if(AnimationStandingPreview003.Requested||AnimationDariusPreview004.Requested||AnimationCompanionPreview005.Requested||!Requested||kind!="angela"||attempted)return false;attempted=true;
            List<UnityEngine.Object> created=new List<UnityEngine.Object>();
            try
            {
                // Re-reports any argument error as a rejection here, then stores the normalized
                // full path in the receipt.
                Require(argumentError==null,argumentError);packageDirectory=Path.GetFullPath(packageDirectory);receipt["package_directory"]=packageDirectory;
                // The prototype_only field must be the literal true. A missing, false or non-bool
                // value rejects the package.
                Dictionary<string,object> frames=ReadJson("frames.json"),index=ReadJson("moving_composites.json");Require(Value(frames,"prototype_only") is bool prototypeOnly && prototypeOnly,"package is not marked prototype_only");
                Require(Number(Value(frames,"pixels_per_unit"))==1,"PPU must be 1");Require(Mathf.Abs(Number(Value(frames,"baseline_scale_retained"))-set.scale)<1e-5f,"baseline scale mismatch");Require(Mathf.Abs(Number(Value(frames,"resolved_stride_world"))-90.09f)<.001f,"stride mismatch");
                List<object> foot=ArrayValue(Value(frames,"foot"));Require(foot.Count==2 && Number(foot[0])==128 && Number(foot[1])==232,"foot anchor mismatch");
                // Both variants must be present in both files, even though only the selected one
                // is applied.
                Dictionary<string,object> variants=Object(Value(frames,"variants"));Require(variants.Count==2 && variants.ContainsKey("8") && variants.ContainsKey("12") && index.Count==2 && index.ContainsKey("8") && index.ContainsKey("12"),"both variants required");
                // The atlas is 12 columns by 3 rows of 256-pixel cells.
                Texture2D atlas=Texture("atlas.png",3072,768,created);Dictionary<int,Texture2D> composites=new Dictionary<int,Texture2D>();
                // This pass only validates both variants and loads both composite textures. No
                // sprite is created until it has finished.
                foreach(int gaits in new[]{8,12})
                {
                    Dictionary<string,object> variant=Object(variants[gaits.ToString()]),clips=Object(Value(variant,"clips"));Require(clips.Count==3&&clips.ContainsKey("walk_W")&&clips.ContainsKey("attack_W")&&clips.ContainsKey("idle_W"),"W-only clip set required");
                    foreach(KeyValuePair<string,object> clipEntry in clips)
                    {
                        Dictionary<string,object> clip=Object(clipEntry.Value);List<object> frameList=ArrayValue(Value(clip,"frames")),tips=ArrayValue(Value(clip,"staff_tips")),hips=ArrayValue(Value(clip,"hip_pixels"));
                        // Walk has one frame per gait step. Attack has 12 frames at 36 fps with
                        // contact frame 6 and no loop. Idle has 1 frame at 6 fps. Walk fps equals
                        // the gait count.
                        int expected=clipEntry.Key=="walk_W"?gaits:clipEntry.Key=="attack_W"?12:1;
                        Require(frameList.Count==expected && tips.Count==expected && hips.Count==expected,"clip count/socket count mismatch");
                        Require(Number(Value(clip,"fps"))==(clipEntry.Key=="walk_W"?gaits:clipEntry.Key=="attack_W"?36:6),"clip fps mismatch");
                        Require(Integer(Value(clip,"contact"))==(clipEntry.Key=="attack_W"?6:-1),"clip contact metadata mismatch");
                        Require(Value(clip,"loop") is bool looping && looping==(clipEntry.Key!="attack_W"),"clip loop mismatch");
                        if(clipEntry.Key=="walk_W")Require(Mathf.Abs(Number(Value(clip,"stride_world"))-90.09f)<.001f,"walk stride mismatch");
                        for(int i=0;i<expected;i++)
                        {
                            // Fixed cell layout: variant 8 walk uses cells 0–7, variant 12 walk
                            // uses 8–19, attack uses 20–31 and idle uses 32. Cell 20 maps to
                            // x=2048, y=256. Tip and Hip are called here only to validate.
                            Rect r=FrameRect(frameList[i],atlas.width,atlas.height);int cell=clipEntry.Key=="walk_W"?(gaits==8?0:8)+i:clipEntry.Key=="attack_W"?20+i:32;Require(r.x==cell%12*256 && r.y==(cell/12)*256,"source clip/atlas index mismatch");Tip(tips[i]);Hip(hips[i]);
                        }
                    }
                    // This local named moving hides the static field, which is why the apply step
                    // qualifies the field with the class name.
                    Dictionary<string,object> moving=Object(Value(variant,"moving_composite")),movingIndex=Object(index[gaits.ToString()]);string compositeFile="moving"+gaits+".png";
                    Require(StringValue(moving,"texture")==compositeFile && StringValue(moving,"index")=="moving_composites.json" && StringValue(movingIndex,"texture")==compositeFile,"composite texture/index mismatch");
                    foreach(Dictionary<string,object> value in new[]{moving,movingIndex})Require(Integer(Value(value,"gait_count"))==gaits&&Integer(Value(value,"action_count"))==12,"composite dimensions mismatch");
                    // The composite has 12 action columns and one 256-pixel row per gait frame.
                    // For variant 8 that is 3072×2048.
                    List<object> size=ArrayValue(Value(movingIndex,"size"));Require(size.Count==2&&Integer(size[0])==3072&&Integer(size[1])==gaits*256&&Integer(Value(movingIndex,"contact"))==6,"composite geometry mismatch");
                    composites[gaits]=Texture(compositeFile,3072,gaits*256,created);List<object> pairs=ArrayValue(Value(movingIndex,"frames"));Require(pairs.Count==gaits*12,"composite pair count mismatch");
                    // The key gaitIndex*12+actionIndex must be unique. Together with the exact
                    // count of gaits*12, this means every gait/action pair appears exactly once,
                    // at column actionIndex and row gaitIndex.
                    HashSet<int> seen=new HashSet<int>();foreach(object value in pairs){Dictionary<string,object> pair=Object(value);int gaitIndex=Integer(Value(pair,"gait_index")),actionIndex=Integer(Value(pair,"action_index"));Require(gaitIndex>=0&&gaitIndex<gaits&&actionIndex>=0&&actionIndex<12&&seen.Add(gaitIndex*12+actionIndex),"invalid or duplicate composite pair");Rect r=FrameRect(Value(pair,"frame"),3072,gaits*256);Require(r.x==actionIndex*256&&r.y==gaitIndex*256,"composite pair/rect mismatch");Tip(Value(pair,"staff_tip"));Hip(Value(pair,"hip_pixels"));}
                }
                // The build step collects everything in local maps. The SpriteSet and static
                // tables are written only after every sprite has been created.
                Dictionary<string,Clip> newClips=new Dictionary<string,Clip>();Dictionary<Sprite,float> newHips=new Dictionary<Sprite,float>();Dictionary<Sprite,Vector2> newTips=new Dictionary<Sprite,Vector2>();
                int selected=Variant;
                {
                    foreach(KeyValuePair<string,object> clipEntry in Object(Value(Object(variants[selected.ToString()]),"clips"))){
                        Dictionary<string,object> clip=Object(clipEntry.Value);List<object> frameList=ArrayValue(Value(clip,"frames")),tips=ArrayValue(Value(clip,"staff_tips")),hips=ArrayValue(Value(clip,"hip_pixels"));
                        // The loop cast relies on the bool check made in the validation pass. Only
                        // walk_W gets a stride.
                        Clip c=new Clip{frames=new Sprite[frameList.Count],fps=Number(Value(clip,"fps")),contact=Integer(Value(clip,"contact")),loop=(bool)Value(clip,"loop"),strideWorld=clipEntry.Key=="walk_W"?90.09f:0};
                        // Each sprite is cut from the shared atlas with the fixed foot pivot and
                        // added to created, so a later failure also destroys it.
                        for(int i=0;i<frameList.Count;i++){Sprite sprite=SpriteLibrary.Frame(atlas,FrameRect(frameList[i],atlas.width,atlas.height),Rect.zero,new Vector2(128,232));created.Add(sprite);c.frames[i]=sprite;newHips[sprite]=Hip(hips[i]);newTips[sprite]=Tip(tips[i]);}
                        newClips[clipEntry.Key]=c;
                    }
                    Dictionary<Sprite,Dictionary<Sprite,Sprite>> newMoving=new Dictionary<Sprite,Dictionary<Sprite,Sprite>>();
                    foreach(object pairObject in ArrayValue(Value(Object(index[selected.ToString()]),"frames"))){
                        // gait_index picks the walk frame and action_index picks the attack frame
                        // that this composite replaces.
                        Dictionary<string,object> pair=Object(pairObject);Sprite step=newClips["walk_W"].frames[Integer(Value(pair,"gait_index"))],action=newClips["attack_W"].frames[Integer(Value(pair,"action_index"))];Rect rect=FrameRect(Value(pair,"frame"),3072,selected*256);
                        Sprite sprite=SpriteLibrary.Frame(composites[selected],rect,Rect.zero,new Vector2(128,232));created.Add(sprite);newHips[sprite]=Hip(Value(pair,"hip_pixels"));newTips[sprite]=Tip(Value(pair,"staff_tip"));
                        // Creates the inner map the first time a walk frame is seen.
                        Dictionary<Sprite,Sprite> actions;if(!newMoving.TryGetValue(step,out actions))newMoving[step]=actions=new Dictionary<Sprite,Sprite>();actions[action]=sprite;
                    }
                    // Replaces only the three W clips. Any other clips in the set are left as they
                    // were.
                    foreach(KeyValuePair<string,Clip> item in newClips)set.clips[item.Key]=item.Value;
                    // New sprites get a ground offset of zero next to their hip row.
                    foreach(KeyValuePair<Sprite,float> item in newHips){set.hipPixels[item.Key]=item.Value;set.groundOffsets[item.Key]=0f;}
                    foreach(KeyValuePair<Sprite,Vector2> item in newTips)SpriteLibrary.RegisterAnimationRigStaffTip(item.Key,item.Value);
                    // Qualified names reach the static fields hidden by the locals of the same
                    // name.
                    foreach(KeyValuePair<Sprite,Dictionary<Sprite,Sprite>> row in newMoving){AnimationRigPreview002.moving[row.Key]=row.Value;foreach(Sprite sprite in row.Value.Values)AnimationRigPreview002.composites.Add(sprite);}
                    // The unused variant's composite texture is destroyed. The atlas and the
                    // selected composite stay alive because the new sprites use them.
                    UnityEngine.Object.Destroy(composites[selected==8?12:8]);Applied=true;receipt["status"]="applied";receipt["kind"]=kind;receipt["direction"]="W";receipt["moving_pair_count"]=selected*12;receipt["scale_retained"]=set.scale;receipt["stride_world"]=90.09f;
                    receipt["scope"]="walk_W/attack_W/idle_W plus authored gait/action composites; all other views and combat clocks retain baseline";Debug.Log("ANIMATION_RIG002_APPLIED variant="+selected+" pairs="+(selected*12)+" native external W-only; baseline other directions/events retained");return true;
                }
            }
            catch(Exception e)
            {
                // Rolls back every texture and sprite made in this attempt. The SpriteSet is not
                // written until all building has finished.
                foreach(UnityEngine.Object texture in created) if(texture!=null)UnityEngine.Object.Destroy(texture);
                receipt["status"]="rejected_baseline_retained";receipt["reason"]=e.GetType().Name+": "+e.Message;Debug.LogWarning("ANIMATION_RIG002_REJECT: "+e.Message+"; baseline retained");return false;
            }
        }
        /// <summary>
        /// Returns the composite authored for this walk frame and attack frame. It returns false
        /// for null arguments or a pair with no composite, and always false before a successful
        /// apply.
        /// </summary>
        internal static bool TryMovingFrame(Sprite step,Sprite action,out Sprite result)
        {
            result=null;Dictionary<Sprite,Sprite> actions;return step!=null&&action!=null&&moving.TryGetValue(step,out actions)&&actions.TryGetValue(action,out result);
        }
        internal static bool IsComposite(Sprite sprite) { return sprite != null && composites.Contains(sprite); }
        /// <summary>
        /// Parses objects to Dictionary&lt;string,object&gt;, arrays to List&lt;object&gt;, numbers
        /// to double, and also strings, bools and null. It rejects duplicate keys, nesting deeper
        /// than 32 and trailing text.
        /// </summary>
        sealed class StrictJson
        {
            readonly string text;int position;internal StrictJson(string value){text=value;}
            /// <summary>
            /// Take skips whitespace and consumes the character only if it matches, so callers can
            /// probe for optional tokens.
            /// </summary>
            void White(){while(position<text.Length&&" \t\r\n".IndexOf(text[position])>=0)position++;}bool Take(char c){White();if(position>=text.Length||text[position]!=c)return false;position++;return true;}
            /// <summary>
            /// Raw characters below 0x20 are rejected inside strings. Only backslash escapes may
            /// produce them.
            /// </summary>
            string Quoted(){Require(Take('"'),"expected quoted JSON string");StringBuilder result=new StringBuilder();while(position<text.Length){char character=text[position++];if(character=='"')return result.ToString();Require(character>=0x20,"control character in JSON string");
                 if(character!='\\')result.Append(character);else{Require(position<text.Length,"truncated JSON escape");character=text[position++];
                   if(character=='u'){ushort ignored;Require(position+4<=text.Length&&ushort.TryParse(text.Substring(position,4),NumberStyles.HexNumber,CultureInfo.InvariantCulture,out ignored),"invalid unicode escape");result.Append((char)Convert.ToInt32(text.Substring(position,4),16));position+=4;}
                   else{int escapeIndex="\"\\/bfnrt".IndexOf(character);Require(escapeIndex>=0,"invalid JSON escape");result.Append("\"\\/\b\f\n\r\t"[escapeIndex]);}}}throw new InvalidDataException("unterminated JSON string");}
            /// <summary>
            /// Dispatch is by the next character: a quote, an object, an array, a literal, and
            /// anything else is parsed as a number.
            /// </summary>
            object Item(int depth){Require(depth<=32,"JSON too deep");White();Require(position<text.Length,"truncated JSON");if(text[position]=='"')return Quoted();
                if(Take('{')){Dictionary<string,object> result=new Dictionary<string,object>();if(Take('}'))return result;do{string key=Quoted();Require(!result.ContainsKey(key)&&Take(':'),"duplicate key or missing colon");result[key]=Item(depth+1);if(Take('}'))return result;}while(Take(','));throw new InvalidDataException("invalid JSON object");}
                if(Take('[')){List<object> result=new List<object>();if(Take(']'))return result;do{result.Add(Item(depth+1));if(Take(']'))return result;}while(Take(','));throw new InvalidDataException("invalid JSON array");}
                // Matches true, false or null by exact text at the current position.
                foreach(var word in new[]{new{t="true",v=(object)true},new{t="false",v=(object)false},new{t="null",v=(object)null}})if(position+word.t.Length<=text.Length&&text.Substring(position,word.t.Length)==word.t){position+=word.t.Length;return word.v;}
                // Scans the longest run of number characters, and the regex then enforces JSON
                // grammar. "01" and "1." fail, and so does an empty run caused by an unexpected
                // character.
                int start=position;while(position<text.Length&&"+-0123456789.eE".IndexOf(text[position])>=0)position++;string number=text.Substring(start,position-start);
                Require(Regex.IsMatch(number,@"^-?(0|[1-9][0-9]*)(\.[0-9]+)?([eE][+-]?[0-9]+)?$")&&double.TryParse(number,NumberStyles.Float,CultureInfo.InvariantCulture,out double parsed)&&!double.IsInfinity(parsed),"invalid JSON number");
                return double.Parse(number,CultureInfo.InvariantCulture);}
            /// <summary>
            /// The whole text must be consumed apart from trailing whitespace.
            /// </summary>
            internal object Read(){object value=Item(0);White();Require(position==text.Length,"trailing JSON data");return value;}
        }
    }
}
