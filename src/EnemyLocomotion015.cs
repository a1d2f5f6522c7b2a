/*
 * Swaps an enemy kind's walking clips for frames cut from a packed atlas described by a JSON
 * manifest, and falls back to the original sprite bank when the asset pair is absent or fails
 * validation. ForEnemy filters the kind, looks up a per-(kind, baseline) cache and loads both
 * assets from Resources. Build then checks every manifest field, slices eight 256x320 cells per
 * view into sprites, and copies the baseline bank with the walk clips replaced. Each accepted
 * replacement is recorded in the owned map with a Metadata record, which the static query helpers
 * read. Sprites made during a failed build are destroyed, and the rejection is cached.
 */
using System;using System.Collections.Generic;using UnityEngine;
namespace SeltaVik{internal static class EnemyLocomotion015{
private const string ResourceFolder="characters/enemy_walk015/";
/// <summary>
/// The atlas holds 8 views across and 8 phases down: 8*256 = 2048 wide and 8*320 = 2560 tall.
/// </summary>
private const int CellWidth=256,CellHeight=320,FootX=128,FootY=232;
/// <summary>
/// Manifest directions must match this order index by index, and ViewCount comes from its length.
/// </summary>
private static readonly string[] Views=new[]{"S","SW","W","NW","N","NE","E","SE"};
/// <summary>
/// Only this kind is opted in; ForEnemy returns the baseline unchanged for any other kind, without
/// caching it.
/// </summary>
internal static bool IsReleasedKind015(string kind){return kind=="bleed_trooper";}
internal static bool IsOwned(SpriteSet set){return set!=null&&owned.ContainsKey(set);}
/// <summary>
/// Returns 0 for null or for any set that is not a replacement built here.
/// </summary>
internal static float StridePixels(SpriteSet set){Metadata info;return set!=null&&owned.TryGetValue(set,out info)?info.StridePixels:0f;}
internal static bool TryMetadata(SpriteSet set,out Metadata info){info=null;return set!=null&&owned.TryGetValue(set,out info);}
/// <summary>
/// Immutable record of one accepted manifest. Its feet and source-frame maps hold only the views
/// that supplied support_feet.
/// </summary>
internal sealed class Metadata{
    internal readonly string Kind,ResourceRoot,BaselineAtlasSha256;
    internal readonly SpriteSet Baseline;
    internal readonly float StridePixels;
    private readonly Dictionary<string,Vector2[]> supportFeet;
    private readonly Dictionary<string,int[]> supportFrames;
    internal int ViewCount{get{return Views.Length;}}
    internal int FramesPerView{get{return 8;}}
    internal int CanvasWidth{get{return CellWidth;}}
    internal int CanvasHeight{get{return CellHeight;}}
    internal Vector2 CanvasPivot{get{return new Vector2(FootX,FootY);}}
    internal bool ContactRequiresVisualVerification{get{return true;}}
    internal Metadata(string kind,string resourceRoot,string sha256,SpriteSet baseline,float stridePixels,Dictionary<string,Vector2[]> feet,Dictionary<string,int[]> sourceFrames){Kind=kind;ResourceRoot=resourceRoot;BaselineAtlasSha256=sha256;Baseline=baseline;StridePixels=stridePixels;supportFeet=feet;supportFrames=sourceFrames;}
    /// <summary>
    /// Returns false for a null direction, a frame outside 0..7, or a view without support feet.
    /// Build always makes the stored arrays 8 long.
    /// </summary>
    internal bool TrySupportFoot(string direction,int frame,out Vector2 foot){foot=Vector2.zero;Vector2[] values;if(direction==null||frame<0||frame>=FramesPerView||!supportFeet.TryGetValue(direction,out values))return false;foot=values[frame];return true;}
    /// <summary>
    /// The source frame is the phase whose foot is used; it equals the frame's own index when the
    /// manifest omitted support_source_frames.
    /// </summary>
    internal bool TrySupportSourceFrame(string direction,int frame,out int sourceFrame){sourceFrame=-1;int[] values;if(direction==null||frame<0||frame>=FramesPerView||!supportFrames.TryGetValue(direction,out values))return false;sourceFrame=values[frame];return true;}
}
/// <summary>
/// Holds the result for each (kind, baseline) pair: the replacement, or the baseline after a
/// rejection or when no assets exist. A repeat call then skips loading.
/// </summary>
private static readonly Dictionary<Tuple<string,SpriteSet>,SpriteSet> cache=new Dictionary<Tuple<string,SpriteSet>,SpriteSet>();
/// <summary>
/// Keyed by replacement sets only, so ForEnemy can spot a set it built earlier.
/// </summary>
private static readonly Dictionary<SpriteSet,Metadata> owned=new Dictionary<SpriteSet,Metadata>();

internal static SpriteSet ForEnemy(string kind,SpriteSet baseline){
    if(baseline==null)return null;if(string.IsNullOrEmpty(kind)||!IsReleasedKind015(kind))return baseline;
    // A set already built for this kind is returned as is, so a replacement is never rebuilt on
    // top of another replacement.
    Metadata existing;if(owned.TryGetValue(baseline,out existing)&&existing.Kind==kind)return baseline;
    var key=new Tuple<string,SpriteSet>(kind,baseline);SpriteSet cached;if(cache.TryGetValue(key,out cached))return cached;
    // Limits the kind to lowercase letters, digits and underscore before it becomes part of a
    // resource path.
    foreach(char c in kind){if(!((c>='a'&&c<='z')||(c>='0'&&c<='9')||c=='_'))return Reject(key,"unsupported sprite identity");}
    string folder=ResourceFolder+kind;TextAsset manifest=Resources.Load<TextAsset>(folder+"/frames");Texture2D atlas=Resources.Load<Texture2D>(folder+"/atlas");
    // When neither asset exists, the baseline is returned silently and cached. When only one
    // exists, it is a warned rejection.
    if(manifest==null&&atlas==null){cache[key]=baseline;return baseline;}if(manifest==null||atlas==null)return Reject(key,"incomplete atlas/manifest pair");
    // created gathers each sprite as it is made, so the catch block can destroy them all if any
    // later check throws.
    var created=new List<Sprite>();try{SpriteSet replacement=Build(kind,baseline,atlas,manifest.text,folder,created,out var info);owned.Add(replacement,info);cache.Add(key,replacement);return replacement;}
    catch(Exception ex){foreach(var sprite in created){if(sprite!=null)UnityEngine.Object.Destroy(sprite);}return Reject(key,ex.Message);}
}
/// <summary>
/// Caches the baseline (Item2) under the key so the failure is not retried, then logs and returns
/// it.
/// </summary>
private static SpriteSet Reject(Tuple<string,SpriteSet> key,string reason){cache[key]=key.Item2;Debug.LogWarning("ENEMY_WALK015_REJECT "+key.Item1+": "+reason+"; original bank retained.");return key.Item2;}
private static void Need(bool valid,string message){if(!valid)throw new InvalidOperationException(message);}
/// <summary>
/// Accepts only boxed double, float, int or long, so numeric text in a JSON string is rejected. NaN
/// and infinities are then refused as well.
/// </summary>
private static float Number(object value,string label){Need(value is double||value is float||value is int||value is long,label+" must be numeric");float result=(float)J.F(value,0f);Need(!float.IsNaN(result)&&!float.IsInfinity(result),label+" must be finite");return result;}
private static List<object> List(object value,int count,string label){var list=value as List<object>;Need(list!=null&&list.Count==count,label+" requires "+count+" entries");return list;}
private static Dictionary<string,object> Map(object value,string label){var map=value as Dictionary<string,object>;Need(map!=null,label+" must be an object");return map;}
/// <summary>
/// Runs a syntax-only scan that throws on depth over the limit, duplicate keys, bad tokens or
/// trailing content. Only after that does Json.Parse build the object tree.
/// </summary>
internal static object ReadStrictPacket(string text){int cursor=0;JsonValue(text,ref cursor,0);White(text,ref cursor);Need(cursor==text.Length,"trailing JSON content");return Json.Parse(text);}
private static SpriteSet Build(string kind,SpriteSet baseline,Texture2D atlas,string text,string resourceRoot,List<Sprite> created,out Metadata info){
    var root=Map(ReadStrictPacket(text),"manifest");Need(Number(J.Get(root,"format_version"),"format_version")==1f,"unsupported format version");
    var packetKind=J.Get(root,"kind") as string;Need(packetKind!=null&&packetKind==kind,"sprite identity mismatch");
    var canvas=List(J.Get(root,"canvas"),2,"canvas");Need(Number(canvas[0],"canvas width")==CellWidth&&Number(canvas[1],"canvas height")==CellHeight,"canvas must be 256x320");
    var directions=List(J.Get(root,"directions"),Views.Length,"directions");for(int i=0;i<Views.Length;i++){string ordered=directions[i] as string;Need(ordered!=null&&ordered==Views[i],"direction order mismatch at "+i);}
    // Only the shape of the hash is checked (64 hex digits, either case). It is stored in Metadata
    // and not compared with anything here.
    string sha=J.Get(root,"baseline_atlas_sha256") as string;Need(sha!=null&&sha.Length==64,"baseline_atlas_sha256 requires 64 hexadecimal characters");foreach(char ch in sha)Need((ch>='0'&&ch<='9')||(ch>='a'&&ch<='f')||(ch>='A'&&ch<='F'),"invalid baseline_atlas_sha256");
    // Inclusive range: 20 and 320 both pass.
    float stride=Number(J.Get(root,"stride_pixels"),"stride_pixels");Need(stride>=20f&&stride<=CellHeight,"stride_pixels must be between 20 and 320");
    Need(atlas.width==CellWidth*Views.Length&&atlas.height==CellHeight*8,"atlas must be 2048x2560 (eight views and eight phases)");
    Need(!float.IsNaN(baseline.scale)&&!float.IsInfinity(baseline.scale)&&baseline.scale>0f,"invalid original bank scale");
    // There must be exactly eight keys, and each walk_<view> lookup below must succeed, so no
    // extra or misspelled clip keys can get through.
    var clipsByView=Map(J.Get(root,"clips"),"clips");Need(clipsByView.Count==Views.Length,"packet must contain exactly the eight walking clips");
    // atlasCells spans all views, so no cell can serve two directions.
    var clips=new Dictionary<string,Clip>();var atlasCells=new HashSet<Vector2>();
    var discoveredFeet=new Dictionary<string,Vector2[]>();var discoveredSourceFrames=new Dictionary<string,int[]>();var discoveredHips=new Dictionary<Sprite,float>();
    foreach(string view in Views){
        // The baseline must already yield a non-empty walk clip for this view.
        string action="walk_"+view;Clip original;Need(baseline.TryGetExact("walk",view,out original)&&original!=null&&original.frames!=null&&original.frames.Length>0,"original walking clip is missing: "+action);
        var source=Map(J.Get(clipsByView,action),action);Need(Number(J.Get(source,"fps"),action+" fps")==16f,action+" fps must be 16");
        // loop must be a JSON boolean true, and contact must be -1 because walk clips carry no
        // attack contact frame.
        Need(J.Get(source,"loop") is bool&&(bool)J.Get(source,"loop"),action+" must loop");Need(Number(J.Get(source,"contact"),action+" contact")==-1f,action+" cannot replace attack contact timing");
        // The clip uses fixed values, since the manifest's fps, loop and contact were just checked
        // to equal them.
        var frames=List(J.Get(source,"frames"),8,action+" frames");var clip=new Clip{frames=new Sprite[8],fps=16f,loop=true,contact=-1};var cells=new HashSet<Vector2>();
        var supportFeet=J.Has(source,"support_feet")?List(J.Get(source,"support_feet"),8,action+" support_feet"):null;
        var feet=supportFeet==null?null:new Vector2[8];
        var supportSourceFrames=J.Has(source,"support_source_frames")?List(J.Get(source,"support_source_frames"),8,action+" support_source_frames"):null;
        // Source frames are only allowed with support feet, so supportSourceFrame exists whenever
        // feet does.
        Need(supportSourceFrames==null||supportFeet!=null,action+" source frames require support feet");
        var supportSourceFrame=supportFeet==null?null:new int[8];
        List<object> hips=null;float uniformHip=0f;
        // hip_pixels is either an 8-entry list or a single number used for every frame.
        if(J.Has(source,"hip_pixels")){if(J.Get(source,"hip_pixels") is List<object>)hips=List(J.Get(source,"hip_pixels"),8,action+" hip_pixels");else uniformHip=Number(J.Get(source,"hip_pixels"),action+" hip_pixels");}
        for(int i=0;i<frames.Count;i++){
            // Each frame entry is [x, y, width, height, pivot x, pivot y].
            string label=action+" frame "+i;var cell=List(frames[i],6,label);float x=Number(cell[0],label+" x"),y=Number(cell[1],label+" y");
            // Example: x=1792, y=2240 passes (1792+256=2048, 2240+320=2560), but x=2048 fails
            // because 2048+256 exceeds 2048.
            Need(x>=0&&y>=0&&x%CellWidth==0&&y%CellHeight==0&&x+CellWidth<=atlas.width&&y+CellHeight<=atlas.height,label+" has invalid cell bounds");
            Need(Number(cell[2],label+" width")==CellWidth&&Number(cell[3],label+" height")==CellHeight&&Number(cell[4],label+" pivot x")==FootX&&Number(cell[5],label+" pivot y")==FootY,label+" must preserve the 256x320 canvas and (128,232) top-origin pivot");
            // With 64 cells in the atlas and 64 frames that must all be distinct, every cell is
            // used exactly once.
            Need(cells.Add(new Vector2(x,y)),action+" repeats an atlas region");Need(atlasCells.Add(new Vector2(x,y)),label+" aliases another direction's atlas region");
            if(supportFeet!=null){
                var point=List(supportFeet[i],2,label+" support foot");float px=Number(point[0],label+" support x"),py=Number(point[1],label+" support y");
                Need(px>=0&&px<=CellWidth&&py>=0&&py<=CellHeight,label+" has an out-of-canvas support point");
                feet[i]=new Vector2(px,py);
                // When no source frames are given, each frame takes its support from its own phase
                // i.
                float sourcePhase=supportSourceFrames!=null?Number(supportSourceFrames[i],label+" support source frame"):i;
                // The value must be a whole number from 0 to 7. For example, 2.5 fails because
                // FloorToInt gives 2.
                Need(sourcePhase>=0&&sourcePhase<=7&&sourcePhase==Mathf.FloorToInt(sourcePhase),label+" support source frame must name a whole phase in the same direction");
                supportSourceFrame[i]=(int)sourcePhase;
            }
            float hip=hips!=null?Number(hips[i],label+" hip_pixels"):uniformHip;
            // Hip height is only checked when the key is present, and must lie strictly between 0
            // and the foot row 232. The default 0 is never stored.
            Need(!J.Has(source,"hip_pixels")||(hip>0f&&hip<FootY),label+" has invalid hip height");
            // The sprite is added to created right after it is made, so a failure on a later frame
            // or view destroys it.
            Sprite frame=SpriteLibrary.Frame(atlas,new Rect(x,y,CellWidth,CellHeight),Rect.zero,new Vector2(FootX,FootY));Need(frame!=null,label+" sprite creation failed");created.Add(frame);
            frame.name=kind+"_enemy015_"+action+"_"+i;clip.frames[i]=frame;if(J.Has(source,"hip_pixels"))discoveredHips.Add(frame,hip);
        }
        // Views without support_feet are left out, and the Metadata lookups return false for them.
        if(feet!=null){discoveredFeet.Add(view,feet);discoveredSourceFrames.Add(view,supportSourceFrame);}
        clips.Add(action,clip);
    }
    var replacement=new SpriteSet{scale=baseline.scale,rendered=baseline.rendered,lumaKey=baseline.lumaKey};
    // Baseline entries are copied first, so every non-walk clip and its lookup tables carry over
    // unchanged.
    foreach(var pair in baseline.clips)replacement.clips.Add(pair.Key,pair.Value);
    foreach(var pair in baseline.emissive)replacement.emissive.Add(pair.Key,pair.Value);
    foreach(var pair in baseline.groundOffsets)replacement.groundOffsets.Add(pair.Key,pair.Value);
    foreach(var pair in baseline.hipPixels)replacement.hipPixels.Add(pair.Key,pair.Value);
    // The indexer overwrites the baseline's walk_* keys. New sprites get a ground offset of 0, and
    // Add cannot collide because they were just created.
    foreach(var pair in clips){replacement.clips[pair.Key]=pair.Value;foreach(var sprite in pair.Value.frames)replacement.groundOffsets.Add(sprite,0f);}
    foreach(var pair in discoveredHips)replacement.hipPixels.Add(pair.Key,pair.Value);
    // info is assigned only on success; a throw above leaves ForEnemy's catch in charge.
    info=new Metadata(kind,resourceRoot,sha,baseline,stride,discoveredFeet,discoveredSourceFrames);return replacement;
}
/// <summary>
/// Skips only JSON's four whitespace characters; any other character stops the scan.
/// </summary>
private static void White(string text,ref int cursor){while(cursor<text.Length&&(text[cursor]==' '||text[cursor]=='\t'||text[cursor]=='\r'||text[cursor]=='\n'))cursor++;}
private static void JsonString(string text,ref int cursor){Need(cursor<text.Length&&text[cursor++]=='"',"expected JSON string");while(cursor<text.Length){char c=text[cursor++];if(c=='"')return;Need(c>=' ',"control character in JSON string");if(c=='\\'){Need(cursor<text.Length,"truncated JSON escape");c=text[cursor++];if(c=='u'){Need(cursor+4<=text.Length,"truncated JSON unicode escape");for(int i=0;i<4;i++){char h=text[cursor++];Need((h>='0'&&h<='9')||(h>='a'&&h<='f')||(h>='A'&&h<='F'),"invalid JSON unicode escape");}}else Need(c=='"'||c=='\\'||c=='/'||c=='b'||c=='f'||c=='n'||c=='r'||c=='t',"invalid JSON escape");}}throw new InvalidOperationException("unterminated JSON string");}
/// <summary>
/// The top-level value has depth 0 and each nested value adds 1. A value reached at depth 33
/// throws, and so does null text.
/// </summary>
private static void JsonValue(string text,ref int cursor,int depth){Need(text!=null&&depth<=32,"JSON packet exceeds depth limit");White(text,ref cursor);Need(cursor<text.Length,"truncated JSON value");char c=text[cursor];
 if(c=='"'){JsonString(text,ref cursor);return;}
 // Empty containers return early. Each object gets its own key set, so the same key in sibling
 // objects is allowed.
 if(c=='{'||c=='['){bool o=c=='{';char close=o?'}':']';cursor++;White(text,ref cursor);if(cursor<text.Length&&text[cursor]==close){cursor++;return;}var keys=o?new HashSet<string>():null;
  while(true){White(text,ref cursor);
   // The quoted key is parsed with Json.Parse, so duplicates are compared on the parsed key rather
   // than the raw text.
   if(o){int start=cursor;JsonString(text,ref cursor);string key=Json.Parse(text.Substring(start,cursor-start)) as string;Need(keys.Add(key),"duplicate JSON key: "+key);White(text,ref cursor);Need(cursor<text.Length&&text[cursor++]==':',"expected JSON colon");}
   // A trailing comma fails: after ',' the next value must start. For example, '[1,]' reaches ']'
   // and fails as an invalid number.
   JsonValue(text,ref cursor,depth+1);White(text,ref cursor);Need(cursor<text.Length,"unterminated JSON container");if(text[cursor]==close){cursor++;return;}Need(text[cursor++]==',',"expected JSON separator");}}
 // The literal is chosen from its first character alone, so 'nul' or 'tru' fail the full
 // comparison.
 if(c=='t'||c=='f'||c=='n'){string literal=c=='t'?"true":c=='f'?"false":"null";Need(cursor+literal.Length<=text.Length&&string.CompareOrdinal(text,cursor,literal,0,literal.Length)==0,"invalid JSON literal");cursor+=literal.Length;return;}
 // A leading zero consumes only itself, so in '01' the '1' later fails as a separator or trailing
 // content. A leading '+' fails the digit check.
 if(c=='-')cursor++;Need(cursor<text.Length&&text[cursor]>='0'&&text[cursor]<='9',"invalid JSON number");if(text[cursor]=='0')cursor++;else while(cursor<text.Length&&text[cursor]>='0'&&text[cursor]<='9')cursor++;
 // A fraction needs at least one digit after the point, so '1.' is refused.
 if(cursor<text.Length&&text[cursor]=='.'){cursor++;int fraction=cursor;while(cursor<text.Length&&text[cursor]>='0'&&text[cursor]<='9')cursor++;Need(cursor>fraction,"invalid JSON fraction");}
 // An exponent needs at least one digit after its optional sign, so '1e' and '1e+' are refused.
 if(cursor<text.Length&&(text[cursor]=='e'||text[cursor]=='E')){cursor++;if(cursor<text.Length&&(text[cursor]=='+'||text[cursor]=='-'))cursor++;int exponent=cursor;while(cursor<text.Length&&text[cursor]>='0'&&text[cursor]<='9')cursor++;Need(cursor>exponent,"invalid JSON exponent");}}
}}
