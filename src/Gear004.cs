/*
 * Loads one hero's gear-module atlas from a JSON manifest and checks it strictly against the live
 * source sprite catalog and a production correction catalog. It then builds one frame record per
 * source sprite, pointing into the atlas page. Load first checks both text resources against
 * pinned SHA-256 digests. It then acquires atlas pages through reference-counted leases, turns
 * each module's rectangles into UV and bounds vectors, and hands walking frames to a leg-repair
 * helper. If anything fails, every lease and the helper are released before the exception is
 * rethrown. A static registry merges coverage published by owners with coverage the appearance
 * catalog already reports, and publishes the union.
 */
using System;
using System.Collections.Generic;
using System.Text;
using System.Security.Cryptography;
using UnityEngine;

namespace SeltaVik
{
    /// <summary>
    /// Points into an atlas page. UV is (scale x, scale y, offset x, offset y), mapping the 256
    /// canvas onto the texture. Bounds is the module rectangle on the canvas, normalised and y-up,
    /// as (minX, minY, maxX, maxY). The default value has a null Texture, which is how a role index
    /// of -1 is represented.
    /// </summary>
    internal readonly struct GearAtlasRef004
    {
        internal readonly Texture2D Texture; internal readonly Vector4 UV, Bounds;
        internal bool Empty => Texture == null;
        internal GearAtlasRef004(Texture2D t, Vector4 uv, Vector4 bounds)
        { Texture = t; UV = uv; Bounds = bounds; }
    }
    internal sealed class GearFrame004
    {
        internal Sprite Source; internal Vector4 SourceUV, SourceBounds;
        internal GearAtlasRef004 Erase, Repair, Armor, ArmorOcclusion, Hand, Tail, Weapon;
        internal GearAtlasRef004 LowerErase016, LowerRepair016, ActionContinuation016;
        internal bool SplitActionOwner016;
        internal Dictionary<Rect, GearAtlasRef004> BodyJoins018;
        internal int MovingOffsetX018; internal GearAtlasRef004 MovingUpperRetirement019, MovingGarment019;
        internal GearFrame004[] Variants;
        internal bool DefaultMovingClean016;
        /// <summary>
        /// Returns this record when Variants is unset. Otherwise there must be exactly four
        /// variants, selected by a two-bit value from 0 to 3, and each must wrap the same Source
        /// sprite instance, or the call throws.
        /// </summary>
        internal GearFrame004 Select(int bits)
        {
            if (Variants == null) return this;
            if (Variants.Length != (1 << 2) || Variants[bits] == null || !ReferenceEquals(Variants[bits].Source, Source))
                throw new InvalidOperationException("Gear004 variant source identity");
            return Variants[bits];
        }
        internal int EraseBits = 0b0001;
        internal bool ArmorUseEraseOccluder = true;
    }
    internal sealed class GearModules004 : IDisposable
    {
        /// <summary>
        /// The manifest must declare exactly these two keys, so the weapon and body looks stay
        /// addressed separately.
        /// </summary>
        internal const string WeaponKey = "gear-look.v1/seltavik/weapon/bow/seltavik";
        internal const string BodyKey = "gear-look.v1/seltavik/body/armor/seltavik";
        /// <summary>
        /// Lowercase hex SHA-256 digests of the exact manifest and correction texts. Any change to
        /// either resource text makes Load throw.
        /// </summary>
        internal const string ManifestHash = "136993998e516314e3c18e7f314dd5c0e82697308606c8c7133df355c9559e88";
        internal const string FixesHash = "2005e41ce84c5ce5507aeac720b9cdf2a75c04327a8a435176a911d47c3c3309";
        internal const int Canvas = 256; internal static readonly Vector2 RootTop = new Vector2(128, 232);
        internal readonly SpriteSet Source; internal readonly Dictionary<Sprite,GearFrame004> Frames;
        /// <summary>
        /// The leases own the page textures, and Dispose releases them. Pages and the leases line
        /// up index for index.
        /// </summary>
        internal readonly Texture2D[] Pages; private readonly GearResourceLease004[] leases; private readonly NightFireLegRepair017 legRepair017;
        /// <summary>
        /// Page bytes at 4 per pixel plus the leg-repair helper's own capacity. One 2048 by 2048
        /// page adds 16,777,216.
        /// </summary>
        internal long CapacityBytes {get;private set;}
        private GearModules004(SpriteSet source, Dictionary<Sprite,GearFrame004> frames,Texture2D[] pages,GearResourceLease004[] ownership,long capacity,NightFireLegRepair017 legRepair)
        { Source=source; Frames=frames; Pages=pages; leases=ownership; CapacityBytes=capacity; legRepair017=legRepair; }
        internal Dictionary<string,object> LegRepairSnapshot017() { return legRepair017 == null ? null : legRepair017.Snapshot(); }
        /// <summary>
        /// Produces 64 lowercase hex characters with no dashes, so the result compares directly
        /// with the constants above.
        /// </summary>
        static string Hash(string s) { using (var h = SHA256.Create()) return BitConverter.ToString(h.ComputeHash(Encoding.UTF8.GetBytes(s))).Replace("-","").ToLowerInvariant(); }
        static void Require(bool ok,string why) { if (!ok) throw new InvalidOperationException("Gear004: "+why); }
        static float Finite(object n){float f=J.F(n,0);Require(!float.IsNaN(f)&&!float.IsInfinity(f),"nonfinite number");return f;}
        /// <summary>
        /// Rejects fractional values such as 3.5 before truncating, so the cast never silently
        /// drops a fraction.
        /// </summary>
        static int Int(object n){float f=Finite(n);Require(f==Mathf.Round(f),"noninteger field");return (int)f;}
        static int[] Four(object o){var a=J.Arr(o);Require(a.Count==4,"rectangle cardinality");return new[]{Int(a[0]),Int(a[1]),Int(a[2]),Int(a[3])};}
        /// <summary>
        /// Every check throws InvalidOperationException with a reason. Nothing is returned
        /// partially built.
        /// </summary>
        internal static GearModules004 Load(string root, SpriteSet source)
        {
            Require(source != null && source.clips.Count == 48, "actual NightFire source catalog cardinality");
            Require(source.emissive.Count == 0, "unsupported added source emissive owner");
            // The manifest asset is unloaded in finally, so it is released even when the digest
            // check or parsing throws.
            TextAsset t=Resources.Load<TextAsset>(root+"/modules"); Require(t!=null,"manifest resource");
            Dictionary<string,object> m; try
            {
                Require(Hash(t.text)==ManifestHash,"immutable manifest");
                var raw=Json.Parse(t.text);m=J.Obj(raw);
            } finally { Resources.UnloadAsset(t); }
            TextAsset f=Resources.Load<TextAsset>("characters/anim_fixes"); Require(f!=null,"production correction resource");
            Dictionary<string,object> fixKind;
            try
            {
                Require(Hash(f.text)==FixesHash,"immutable production correction catalog");
                // Only the seltavik section under kinds is kept. ProductionOffset reads per-clip
                // entries from it.
                fixKind=J.Obj(J.Obj(J.Obj(Json.Parse(f.text)),"kinds"),"seltavik");
            } finally { Resources.UnloadAsset(f); }
            Require(J.S(m,"schema","")=="fennoria.gear.modules.v1" && J.S(m,"hero","")=="seltavik" && J.S(m,"form","")=="human","identity");
            // Scale must match the source sprite set within 0.00001, and there is one pixel per
            // unit.
            Require(J.I(m,"canvas",0)==Canvas && J.I(m,"ppu",0)==1 && Mathf.Abs(J.F(m,"scale",0)-source.scale)<.00001f,"density");
            var root2=J.Arr(J.Get(m,"root"));Require(root2.Count==2 && Int(root2[0])==128 && Int(root2[1])==232,"source root");
            Require(J.S(m,"weapon_key","")==WeaponKey && J.S(m,"body_key","")==BodyKey,"independent keys");
            var pages=J.Arr(J.Get(m,"pages"));Require(pages.Count==1,"bounded page count");
            Texture2D[] textures=new Texture2D[pages.Count]; GearResourceLease004[] ownership=new GearResourceLease004[pages.Count];
            // Starts as null so the failure path can tell whether the helper was ever created.
            NightFireLegRepair017 legRepair = null;
            try
            {
                long capacity=0;
                for(int i=0;i<textures.Length;i++)
                {
                    var pg=J.Obj(pages[i]);
                    Require(J.S(pg,"name","")=="modules_00","page name");
                    // The lease is stored before the texture is checked, so a failed check still
                    // leaves it in ownership for the failure path to release.
                    ownership[i]=GearResourceLease004.Acquire(root+"/"+J.S(pg,"name",""));
                    var tx=ownership[i].Texture;
                    Require(tx!=null && tx.width==J.I(pg,"width",0) && tx.height==J.I(pg,"height",0),"page dimensions");
                    // The page must be 2048 square, uncompressed RGBA32 with one mip level, not
                    // CPU-readable, clamped, bilinear, and painted sRGB. The message includes the
                    // texture's description to help diagnose an import mismatch.
                    Require(tx.width==2048 && tx.height==2048 && tx.mipmapCount==1 &&
                        tx.format==TextureFormat.RGBA32 && !tx.isReadable &&
                        tx.wrapMode==TextureWrapMode.Clamp && tx.filterMode==FilterMode.Bilinear &&
                        TextureDataColour014.PaintedSrgb(tx), "uncompressed painted RGBA import contract: "+ TextureDataColour014.Describe(tx));
                    textures[i]=tx; capacity+=(long)tx.width*tx.height*4;
                }
                // Each module's id must equal its position, so the role indices read later index
                // refs directly.
                var mods=J.Arr(J.Get(m,"modules"));Require(mods.Count==448,"module cardinality");
                var refs=new GearAtlasRef004[mods.Count];
                for(int i=0;i<refs.Length;i++)
                {
                    var o=J.Obj(mods[i]);Require(J.I(o,"id",0)==i,"module order");
                    int pi=J.I(o,"page",0);Require(pi>=0&&pi<textures.Length,"page index");
                    var src=Four(J.Get(o,"source_box"));var rect=Four(J.Get(o,"atlas_rect"));Texture2D tex=textures[pi];
                    // source_box is (x0, y0, x1, y1) in y-down canvas pixels and must be non-empty
                    // inside the 256 canvas.
                    Require(src[0]>=0&&src[1]>=0&&src[2]<=Canvas&&src[3]<=Canvas&&src[2]>src[0]&&src[3]>src[1],"source bounds");
                    // atlas_rect is (x, y, width, height) with the same size as the source box. It
                    // must keep at least a 2-pixel gutter from every page edge.
                    Require(rect[0]>=2&&rect[1]>=2&&rect[2]==src[2]-src[0]&&rect[3]==src[3]-src[1] && rect[0]+rect[2]<=tex.width-2 && rect[1]+rect[3]<=tex.height-2,"atlas bounds/gutters");
                    // Example on a 2048 page: source (100,40,140,90) and rect (10,20,40,50) give
                    // UV (0.125, 0.125, -90/2048, (2048-20-50-166)/2048 = 1812/2048) and Bounds
                    // (0.390625, 0.6484375, 0.546875, 0.84375). The y terms flip from y-down rows
                    // to y-up.
                    refs[i]=new GearAtlasRef004(tex,new Vector4(256f/tex.width,256f/tex.height,(rect[0]-src[0])/(float)tex.width,(tex.height-rect[1]-rect[3]-(Canvas-src[3]))/(float)tex.height),new Vector4(src[0]/256f,1-src[3]/256f,src[2]/256f,1-src[1]/256f));
                }
                legRepair = NightFireLegRepair017.Load();
                var statics=J.Arr(J.Get(m,"frames"));Require(statics.Count==136,"static cardinality");
                var frames=new Dictionary<Sprite,GearFrame004>();var seen=new HashSet<string>();
                // Rows per animation state. A frame's index must be below its state's count, and
                // the matching clip must have exactly that many frames.
                var rowCounts=new System.Collections.Generic.Dictionary<string,int>{{"idle",1},{"walk",4},{"attack",5},{"rapid_fire",4},{"hurt",1},{"death",2}};
                foreach(var objFrame in statics)
                {
                    var art=J.Obj(objFrame);string state=J.S(art,"state",""),view=J.S(art,"view","");int index=J.I(art,"index",0);
                    int rowCount;Require(rowCounts.TryGetValue(state,out rowCount)&&index>=0&&index<rowCount,"state/index");
                    Require(Array.IndexOf(Dirs.Names,view)>=0&&seen.Add(state+"_"+view+"_"+index),"view/duplicate address");
                    Clip clip;Require(source.TryGetExact(state,view,out clip)&&clip.frames.Length==rowCount,"complete actual clip");
                    Sprite srcSprite=clip.frames[index]; Require(srcSprite!=null&&srcSprite.texture!=null&&Mathf.Abs(srcSprite.pixelsPerUnit-1)<.00001f,"source sprite");
                    var original=J.Obj(J.Get(art,"original"));var expectedSize=J.Arr(J.Get(original,"texture_size"));var expectedRegion=Four(J.Get(original,"region"));var expectedMargin=Four(J.Get(original,"margin"));
                    Require(expectedSize.Count==2&&srcSprite.texture.width==Int(expectedSize[0])&&srcSprite.texture.height==Int(expectedSize[1]),"original atlas size");
                    // The region is y-down (x, y, w, h). Unity sprite rects are y-up, so y becomes
                    // height minus y minus h. For example, a texture height of 512 and region
                    // (0,100,40,60) give rect y 352.
                    Rect expectedActual=new Rect(expectedRegion[0],srcSprite.texture.height-expectedRegion[1]-expectedRegion[3],expectedRegion[2],expectedRegion[3]);
                    Vector2 offset=ProductionOffset(fixKind,state+"_"+view,index,rowCount,expectedActual);
                    // The pivot puts the canvas root at the sprite origin, then adds the
                    // correction offset. Margin (100,190) with region height 60 gives (28, 60-42)
                    // = (28,18).
                    Vector2 expectedPivot=new Vector2(128-expectedMargin[0],expectedRegion[3]-(232-expectedMargin[1]))+offset;
                    // The rect must match exactly, and the pivot must lie within a distance of
                    // 0.0001 (squared 1e-8) of the expected value.
                    Require(srcSprite.rect==expectedActual&&(srcSprite.pivot-expectedPivot).sqrMagnitude<=.00000001f,"exact corrected registration "+state+"_"+view+"_"+index+" actual rect="+srcSprite.rect+" pivot="+srcSprite.pivot+" expected rect="+expectedActual+" pivot="+expectedPivot+" pinned offset="+offset);
                    // The sprite is placed on the y-up canvas so its pivot lands at (128,24). A
                    // pivot of (28,18) gives dx 100 and dy 6.
                    float dx=RootTop.x-srcSprite.pivot.x,dy=24-srcSprite.pivot.y;Texture2D tex=srcSprite.texture;Rect sr=srcSprite.rect;
                    Require(dx>=-.001f&&dy>=-.001f&&dx+sr.width<=256.001f&&dy+sr.height<=256.001f,"source canvas registration");
                    // SourceUV uses the same layout as module UVs. Canvas x 0 maps to texture
                    // pixel sr.x minus dx.
                    var entry=new GearFrame004{Source=srcSprite,SourceUV=new Vector4(256f/tex.width,256f/tex.height,(sr.x-dx)/tex.width,(sr.y-dy)/tex.height),SourceBounds=new Vector4(dx/256f,dy/256f,(dx+sr.width)/256f,(dy+sr.height)/256f)};
                    var refsObj=J.Obj(J.Get(art,"modules"));
                    // Every role key must exist. An index of -1 gives an empty reference.
                    entry.Erase=Read(refs,refsObj,"erase");entry.Repair=Read(refs,refsObj,"repair");
                    entry.Armor=Read(refs,refsObj,"armor");entry.ArmorOcclusion=Read(refs,refsObj,"armor_occlusion");entry.Hand=Read(refs,refsObj,"hand");entry.Tail=Read(refs,refsObj,"old_weapon_tail");entry.Weapon=Read(refs,refsObj,"weapon");
                    // Modules move with the corrected pivot, so they stay registered to the
                    // shifted sprite.
                    entry.Erase=Correct(entry.Erase,offset);entry.Repair=Correct(entry.Repair,offset);entry.Armor=Correct(entry.Armor,offset);entry.ArmorOcclusion=Correct(entry.ArmorOcclusion,offset);entry.Hand=Correct(entry.Hand,offset);entry.Tail=Correct(entry.Tail,offset);entry.Weapon=Correct(entry.Weapon,offset);
                    entry.DefaultMovingClean016 = state == "walk";
                    // Walking frames are handed to the leg-repair helper with their view, index
                    // and the same offset.
                    if (state == "walk") legRepair.Attach(view, index, entry, offset);
                    // The same sprite instance reached through two addresses would make lookup
                    // ambiguous, so it is rejected.
                    Require(!frames.ContainsKey(srcSprite),"ambiguous actual sprite identity");
                    frames.Add(srcSprite,entry);
                }
                foreach(var kv in rowCounts)foreach(var view in Dirs.Names)for(int i=0;i<kv.Value;i++)Require(seen.Contains(kv.Key+"_"+view+"_"+i),"missing exact address");
                // Runs after every walking frame has been attached, and before the helper's
                // capacity is added.
                legRepair.ValidateComplete();
                capacity += legRepair.CapacityBytes;
                return new GearModules004(source,frames,textures,ownership,capacity,legRepair);
            }
            catch { try { foreach(GearResourceLease004 lease in ownership)if(lease!=null)lease.Dispose(); } finally { legRepair?.Dispose(); } throw; }
        }
        /// <summary>
        /// Returns a zero offset when fixes are disabled, when the offset list length differs from
        /// the row count, or when any recorded rectangle component differs from the actual one by
        /// 0.6 or more. Otherwise it returns an integer pair with each component from -1 to 1.
        /// </summary>
        private static Vector2 ProductionOffset(Dictionary<string,object> fixes,string clip,int index,int count,Rect actualRect)
        {
            var d=J.Obj(fixes,clip);
            // Swap, copy and drop are checked before the disable switch, so remapping entries fail
            // Load even with fixes turned off.
            Require(J.Arr(d,"swap").Count==0 && J.Arr(d,"copy").Count==0 && J.Arr(d,"drop").Count==0,"unsupported source remapping correction");
            if (SpriteLibrary.DisableFixes) return Vector2.zero;
            var offsets=J.Arr(d,"offset");
            if (offsets.Count != count) return Vector2.zero;
            // A tuple is read as x, y, then a four-number source rectangle. Any further items are
            // ignored.
            var entry=J.Arr(offsets[index]);Require(entry.Count>=3,"correction tuple");
            var rect=J.Arr(entry[2]);Require(rect.Count==4,"correction source rectangle");
            if (Mathf.Abs(actualRect.x-Finite(rect[0]))>=.6f || Mathf.Abs(actualRect.y-Finite(rect[1]))>=.6f || Mathf.Abs(actualRect.width-Finite(rect[2]))>=.6f || Mathf.Abs(actualRect.height-Finite(rect[3]))>=.6f)
                return Vector2.zero;
            float x=Finite(entry[0]),y=Finite(entry[1]);
            Require(x==Mathf.Round(x)&&y==Mathf.Round(y)&&Mathf.Abs(x)<=1&&Mathf.Abs(y)<=1,"bounded pinned correction");
            return new Vector2(x,y);
        }
        /// <summary>
        /// Shifts the UV offset by plus offset over the texture size, and the bounds by minus
        /// offset over 256. An offset of (1,0) on a 2048 page adds 1/2048 to uv.z and subtracts
        /// 1/256 from both x bounds. Empty references and a zero offset are returned unchanged.
        /// </summary>
        static GearAtlasRef004 Correct(GearAtlasRef004 r,Vector2 offset)
        {
            if(r.Empty||offset==Vector2.zero)return r;
            var uv=r.UV;uv.z+=offset.x/r.Texture.width;uv.w+=offset.y/r.Texture.height;
            var b=r.Bounds;b.x-=offset.x/256;b.z-=offset.x/256;b.y-=offset.y/256;b.w-=offset.y/256;
            return new GearAtlasRef004(r.Texture,uv,b);
        }
        static GearAtlasRef004 Read(GearAtlasRef004[] refs,Dictionary<string,object> m,string key)
        {
            // A missing key throws, and an index below -1 or past the module count throws.
            Require(J.Has(m,key),"missing module role");int i=Int(J.Get(m,key));
            Require(i>=-1&&i<refs.Length,"module role index");return i<0?default(GearAtlasRef004):refs[i];
        }
        /// <summary>
        /// Succeeds only for the same SpriteSet instance that was loaded and a non-null sprite that
        /// was registered. Otherwise frame stays null.
        /// </summary>
        internal bool TryFrame(SpriteSet actual,Sprite s,out GearFrame004 frame){frame=null;return ReferenceEquals(Source,actual)&&s!=null&&Frames.TryGetValue(s,out frame);}
        /// <summary>
        /// The leg-repair helper is disposed even if releasing a lease throws.
        /// </summary>
        public void Dispose(){try{foreach(GearResourceLease004 l in leases)if(l!=null)l.Dispose();}finally{legRepair017?.Dispose();}}
    }
    /// <summary>Owner-scoped, reversible renderer coverage.</summary>
    internal static class GearRendererRegistry004
    {
        /// <summary>
        /// Maps each owner to its own copy of key-to-forms coverage. Publishing again replaces that
        /// owner's whole record.
        /// </summary>
        static readonly Dictionary<string,Dictionary<string,string[]>> owners=
            new Dictionary<string,Dictionary<string,string[]>>();
        /// <summary>
        /// Catalog keys that no owner manages, with the forms the catalog reported ready. Entries
        /// are added or replaced, never removed.
        /// </summary>
        static readonly Dictionary<string,string[]> foreign=new Dictionary<string,string[]>();
        /// <summary>
        /// This order fixes the order of forms in the published arrays.
        /// </summary>
        static readonly string[] Forms=new[]{"human","mech","protocol"};
        internal static void Publish(string owner,Dictionary<string,string[]> coverage)
        {
            if(string.IsNullOrEmpty(owner)||coverage==null)throw new ArgumentException("Renderer ownership required");
            // Foreign coverage is captured before the owner record changes, so keys managed at
            // that moment are not captured.
            CaptureForeign();
            var copy=new Dictionary<string,string[]>();
            foreach(var kv in coverage)
            {
                if(EquipmentAppearanceCatalog001.Current.Find(kv.Key)==null||kv.Value==null||kv.Value.Length==0) throw new ArgumentException("Unknown appearance key/form");
                // Every form must be one of the three known forms, and none may repeat. Empty
                // arrays are rejected just above.
                var seen=new HashSet<string>();foreach(string form in kv.Value)if(Array.IndexOf(Forms,form)<0||!seen.Add(form))throw new ArgumentException("Invalid form coverage");
                // The arrays are cloned, so later changes by the caller do not alter the published
                // record.
                copy.Add(kv.Key,(string[])kv.Value.Clone());
            }
            owners[owner]=copy; Rebuild();
        }
        /// <summary>
        /// Rebuilds only when the owner had a record, but still refreshes foreign coverage either
        /// way.
        /// </summary>
        internal static void Revoke(string owner){CaptureForeign();if(owners.Remove(owner))Rebuild();}
        static void CaptureForeign()
        {
            var managed=new HashSet<string>();foreach(var record in owners.Values)foreach(string key in record.Keys)managed.Add(key);
            foreach(var design in EquipmentAppearanceCatalog001.Current.Designs)
            {
                if(managed.Contains(design.Key))continue;var forms=new List<string>();
                foreach(string form in Forms)if(design.RendererReady(form))forms.Add(form);
                if(forms.Count>0)foreign[design.Key]=forms.ToArray();
            }
        }
        /// <summary>
        /// Takes the union of foreign and owner coverage per key. Foreign {k:[mech]} plus owner
        /// {k:[human]} publishes k as [human, mech].
        /// </summary>
        static void Rebuild()
        {
            var result=new Dictionary<string,HashSet<string>>();
            foreach(var kv in foreign)Merge(result,kv.Key,kv.Value);
            foreach(var record in owners.Values)foreach(var kv in record)Merge(result,kv.Key,kv.Value);
            var final=new Dictionary<string,string[]>();
            foreach(var kv in result)
            {
                var forms=new List<string>();foreach(string form in Forms)if(kv.Value.Contains(form))forms.Add(form);
                final.Add(kv.Key,forms.ToArray());
            }
            EquipmentAppearanceCatalog001.PublishVerifiedRendererCoverage(final);
        }
        static void Merge(Dictionary<string,HashSet<string>> result,string key,string[] forms)
        {
            HashSet<string> set;if(!result.TryGetValue(key,out set)){set=new HashSet<string>();result.Add(key,set);}
            foreach(string form in forms)set.Add(form);
        }
    }
    /// <summary>Reference-counted texture lease per resource path.</summary>
    internal sealed class GearResourceLease004 : IDisposable
    {
        /// <summary>
        /// One entry is shared by every lease on the same path, and Count holds the number of
        /// undisposed leases.
        /// </summary>
        sealed class Entry { internal Texture2D Texture; internal int Count; }
        static readonly Dictionary<string,Entry> live=new Dictionary<string,Entry>();
        readonly string path; Entry entry;
        internal Texture2D Texture => entry == null ? null : entry.Texture;
        GearResourceLease004(string p,Entry e){path=p;entry=e;e.Count++;}
        /// <summary>
        /// Loads a path only when it has no live entry. Later acquires reuse the same texture and
        /// only raise the count.
        /// </summary>
        internal static GearResourceLease004 Acquire(string path)
        {
            Entry e;
            if(!live.TryGetValue(path, out e))
            {
                // The Unity object test also fails for a destroyed texture.
                var t=Resources.Load<Texture2D>(path);if(!t)throw new InvalidOperationException("Missing gear atlas "+path);
                e=new Entry{Texture=t};live.Add(path,e);
            }
            return new GearResourceLease004(path,e);
        }
        public void Dispose()
        {
            if(entry == null) return;
            var e = entry;
            // The entry is cleared before the count is lowered, so a second Dispose returns early
            // and cannot lower the count twice.
            entry = null;
            // Releasing the last lease removes the path and unloads the texture, so a later
            // Acquire loads it again.
            if(--e.Count==0)
            {
                live.Remove(path);if(e.Texture) Resources.UnloadAsset(e.Texture);e.Texture=null;
            }
        }
        internal static Dictionary<string,object> BrowserSnapshot016()
        {
            return null;
        }
        /// <summary>
        /// Totals live pages, summed lease counts and bytes at 4 per pixel. Unlike NativeSnapshot,
        /// it has no gate.
        /// </summary>
        internal static Dictionary<string,object> NativeCleanupSnapshot015()
        {
            long capacity=0;int leaseRows=0;
            foreach(var row in live)
            {
                var texture = row.Value.Texture; if(texture) capacity += (long)texture.width * texture.height * 4L;
                leaseRows += row.Value.Count;
            }
            var cleanupAsset = new Dictionary<string,object>();
            cleanupAsset.Add("pages", live.Count);cleanupAsset.Add("leases", leaseRows);cleanupAsset.Add("capacity", capacity);
            return cleanupAsset;
        }
        internal static Dictionary<string,object> NativeSnapshot()
        {
            // Returns null unless at least one of the four gates reports approval.
            if(!GearReviewGate004.NativeFixtureApproved && !PaladinGearGate005.NativeFixtureApproved && !HumanGearGate005.NativeFixtureApproved && !AngelaGearGate005.NativeFixtureApproved) return null;
            var rows=new List<Dictionary<string,object>>();long capacity=0;int leases=0;
            foreach(var row in live)
            {
                Texture2D texture=row.Value.Texture;long bytes=texture ? (long)texture.width*texture.height*4 : 0;
                capacity += bytes;leases += row.Value.Count;
                var rowSnapshot = new Dictionary<string,object>();
                // Each row records its path, its lease count, the texture's entity id (or null
                // once it is gone) and its bytes.
                rowSnapshot.Add("path", row.Key);rowSnapshot.Add("leases", row.Value.Count);rowSnapshot.Add("texture", texture ? texture.GetEntityId().ToString() : null);rowSnapshot.Add("capacity", bytes);
                rows.Add(rowSnapshot);
            }
            var snapshot = new Dictionary<string,object>();
            snapshot.Add("paths", rows);snapshot.Add("pages", live.Count);snapshot.Add("leases", leases);snapshot.Add("capacity", capacity);
            return snapshot;
        }
    }
}
