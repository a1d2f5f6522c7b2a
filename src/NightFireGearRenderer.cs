/*
 * Composites one hero's gear pieces into a single render texture and hands it to sprite renderers,
 * with an owner class that decides when that composite may be shown. NightFireGearOwner004 reads
 * the hero's equipment plan into a two-bit mask and resolves atlas frames for the current action
 * and gait sprites. It then calls GearSurface004.Render, which records up to nine quad draws into
 * a command buffer aimed at a double-size premultiplied target and blits that with the material's
 * second pass into the canvas-size Surface. Bind points body, outline and shadow renderers at that
 * Surface, and Restore points them back at their own sprites. Any failure in the owner latches a
 * fallback state and revokes its published coverage entry.
 */
using System;
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.Rendering;

namespace SeltaVik
{
    /// <summary>
    /// Owns the material, quad, command buffer, two render targets, proxy texture and sprite for
    /// one composite, and keeps static counts of live surfaces and their byte footprint; Dispose
    /// releases everything and undoes the counts.
    /// </summary>
    internal sealed class GearSurface004 : IDisposable
    {
        /// <summary>
        /// Sprite built over the blank proxy texture; renderers show Surface through it because
        /// Bind overrides _MainTex in their property blocks.
        /// </summary>
        internal Sprite Visual;
        /// <summary>
        /// Canvas-size output written by the pass-1 blit at the end of each successful Render.
        /// </summary>
        internal RenderTexture Surface;
        internal long RenderCount, BindCount;
        /// <summary>
        /// Set only after the constructor allocates everything, so a Dispose after failed
        /// construction does not decrement counters it never incremented.
        /// </summary>
        bool counted;
        Material material;
        Mesh quad;
        CommandBuffer commands;
        /// <summary>
        /// Double-size intermediate that pass 0 draws into; cleared to transparent at the start of
        /// each Render.
        /// </summary>
        RenderTexture premul;
        Texture2D proxy;
        /// <summary>
        /// Property IDs are resolved once for the type; each Set call below affects the shader only
        /// if the name matches a property it declares.
        /// </summary>
        static readonly int Main=Shader.PropertyToID("_MainTex"),Texel=Shader.PropertyToID("_MainTex_TexelSize"),
            External=Shader.PropertyToID("_EnableExternalAlpha"),Mvp=Shader.PropertyToID("_GearMvp");
        static readonly int Modules=Shader.PropertyToID("_ModulesTex"),CanvasPixels=Shader.PropertyToID("_CanvasPixels");
        static readonly int BaseUV=Shader.PropertyToID("_BaseUV"),BaseBounds=Shader.PropertyToID("_BaseBounds");
        static readonly int EraseUV=Shader.PropertyToID("_EraseUV"),EraseBounds=Shader.PropertyToID("_EraseBounds");
        static readonly int RepairUV=Shader.PropertyToID("_RepairUV"),RepairBounds=Shader.PropertyToID("_RepairBounds");
        static readonly int SelectUV=Shader.PropertyToID("_SelectUV"),SelectBounds=Shader.PropertyToID("_SelectBounds");
        static readonly int OtherUV=Shader.PropertyToID("_OtherUV"),OtherBounds=Shader.PropertyToID("_OtherBounds");
        static readonly int EraseOn=Shader.PropertyToID("_EraseOn"),Foreground=Shader.PropertyToID("_ForegroundMode");
        static readonly int LayerOnly=Shader.PropertyToID("_LayerOnly"),YRange=Shader.PropertyToID("_YRange");
        static readonly int ArmorUV=Shader.PropertyToID("_ArmorUV"),ArmorBounds=Shader.PropertyToID("_ArmorBounds");
        static readonly int OcclusionUV=Shader.PropertyToID("_OcclusionUV"),OcclusionBounds=Shader.PropertyToID("_OcclusionBounds");
        static readonly int HandReserveUV=Shader.PropertyToID("_HandReserveUV"),HandReserveBounds=Shader.PropertyToID("_HandReserveBounds");
        static readonly int OldArmorUsesErase=Shader.PropertyToID("_OldArmorUsesErase");
        static readonly int MovingUpperClip019=Shader.PropertyToID("_MovingUpperClip019");
        static readonly int LowerEraseTex016=Shader.PropertyToID("_LowerEraseTex016"),LowerRepairTex016=Shader.PropertyToID("_LowerRepairTex016");
        static readonly int LowerEraseUV016=Shader.PropertyToID("_LowerEraseUV016"),
            LowerEraseBounds016=Shader.PropertyToID("_LowerEraseBounds016");
        static readonly int LowerRepairUV016=Shader.PropertyToID("_LowerRepairUV016"),
            LowerRepairBounds016=Shader.PropertyToID("_LowerRepairBounds016");
        static readonly int EraseTex=Shader.PropertyToID("_EraseTex"),RepairTex=Shader.PropertyToID("_RepairTex");
        static readonly int SelectTex=Shader.PropertyToID("_SelectTex"),OtherTex=Shader.PropertyToID("_OtherTex");
        static readonly int ArmorTex=Shader.PropertyToID("_ArmorTex"),OcclusionTex=Shader.PropertyToID("_OcclusionTex");
        static readonly int HandReserveTex=Shader.PropertyToID("_HandReserveTex");
        /// <summary>
        /// Bounds given to an empty atlas reference, paired with zero UVs and the module atlas, so
        /// every texture slot is always bound even when its reference is empty.
        /// </summary>
        static readonly Vector4 EmptyBounds=new Vector4(2,2,3,3);
        /// <summary>
        /// Canvas edge in pixels, a power of two from 64 to 512.
        /// </summary>
        readonly int canvas;
        /// <summary>
        /// Root position in pixels measured from the top-left of the canvas; the sprite pivot and
        /// the hip line are both derived from it.
        /// </summary>
        readonly Vector2 rootTop;
        readonly Texture2D modules;
        readonly Matrix4x4 projection;
        /// <summary>
        /// Pool reused by Issue and indexed by used; one Render records at most nine draws (join,
        /// gait body, garment, three from Armored, then up to three in the armor branch), below the
        /// 16-block bound.
        /// </summary>
        readonly MaterialPropertyBlock[] draw=new MaterialPropertyBlock[16];
        /// <summary>
        /// One block per bound renderer (body, outline, shadow), shared by Bind and Restore so both
        /// read and write the same slot.
        /// </summary>
        readonly MaterialPropertyBlock[] bindings=
        {
            new MaterialPropertyBlock(),new MaterialPropertyBlock(),new MaterialPropertyBlock()
        };
        /// <summary>
        /// Number of draw blocks taken in the current Render; reset to zero before recording.
        /// </summary>
        int used;
        /// <summary>
        /// Inputs of the last successful Render; a repeat call with the same selected frames by
        /// reference, hip and bits returns without redrawing.
        /// </summary>
        GearFrame004 cachedAction005,cachedGait005;
        float cachedHip005;
        int cachedBits005;
        bool cached005,disposed005;
        /// <summary>
        /// Per-Render markers: movingAction019 is the action frame whenever a gait is present, and
        /// shiftedAction018 is it only when its MovingOffsetX018 is non-zero; Issue compares frames
        /// to them by reference.
        /// </summary>
        GearFrame004 shiftedAction018,movingAction019;
        /// <summary>
        /// The canvas projection multiplied by an X translation of MovingOffsetX018 pixels, used
        /// only for draws of shiftedAction018.
        /// </summary>
        Matrix4x4 actionProjection018;
        /// <summary>
        /// Moves a reserved atlas region right by a pixel count taken as a fraction of the canvas.
        /// With canvas 256 and pixels 32, delta is 0.125: Bounds.x and Bounds.z each grow by 0.125
        /// and UV.z drops by 0.125 times UV.x. Empty refs and a zero shift return unchanged.
        /// </summary>
        GearAtlasRef004 ShiftReservation018(GearAtlasRef004 r,int pixels)
        {
            if(r.Empty||pixels==0) return r;
            float delta=(float)pixels/canvas;
            return new GearAtlasRef004(r.Texture,
                new Vector4(r.UV.x,r.UV.y,r.UV.z-delta*r.UV.x,r.UV.w),
                new Vector4(r.Bounds.x+delta,r.Bounds.y,r.Bounds.z+delta,r.Bounds.w));
        }
        /// <summary>
        /// Y range from -1 to canvas+1, one pixel past both edges, for draws that may cover the
        /// whole height.
        /// </summary>
        readonly Vector4 fullY;
        /// <summary>
        /// LiveSurfaces and LiveCapacity change only on the constructor's success path and in
        /// Dispose.
        /// </summary>
        internal static int LiveSurfaces{get;private set;}
        internal static long LiveCapacity{get;private set;}
        /// <summary>
        /// Six canvas-squares of four bytes: premul is four times the canvas area, plus Surface and
        /// proxy at one each. For canvas 256 that is 6 × 65536 × 4 = 1,572,864 bytes.
        /// </summary>
        internal long CapacityBytes{get{return 6L*canvas*canvas*4L;}}
        internal GearSurface004(int sourceCanvas,Vector2 sourceRoot,Texture2D moduleAtlas,Shader shader)
        {
            // The power-of-two test clears the lowest set bit: 256&255 is 0 and passes, while
            // 384&383 is 256 and throws. The root must lie within the canvas, edges included.
            if(sourceCanvas<64||sourceCanvas>512||(sourceCanvas&(sourceCanvas-1))!=0||sourceRoot.x<0||sourceRoot.y<0||
               sourceRoot.x>sourceCanvas||sourceRoot.y>sourceCanvas||!moduleAtlas) throw new ArgumentException("Bounded canvas/atlas required");
            canvas=sourceCanvas;rootTop=sourceRoot;modules=moduleAtlas;
            fullY=new Vector4(-1f,canvas+1,0,0);
            // Thrown before the try, so nothing has been allocated yet.
            if(!shader||!shader.isSupported) throw new InvalidOperationException("Gear004 shader unavailable");
            // Orthographic projection mapping canvas pixel coordinates to clip space, adjusted for
            // rendering into a texture on the current graphics API.
            projection=GL.GetGPUProjectionMatrix(Matrix4x4.Ortho(0,canvas,0,canvas,-1,1),true);
            // Any failure below disposes the partial allocation and rethrows the original
            // exception.
            try
            {
                material=new Material(shader){hideFlags=HideFlags.HideAndDontSave};
                // Render draws with pass 0 and blits with pass 1, so a shader with any other pass
                // count is rejected.
                if(material.passCount!=2) throw new InvalidOperationException("Gear004 two-pass contract");
                premul=Target(canvas*2,"Gear004 premul");
                Surface=Target(canvas,"Gear004 straight");
                proxy=new Texture2D(canvas,canvas,TextureFormat.RGBA32,false,false){hideFlags=HideFlags.HideAndDontSave};
                // Fills the proxy with zeroed, transparent pixels and uploads it; the second Apply
                // argument drops the CPU copy, leaving the texture non-readable.
                proxy.SetPixels32(new Color32[canvas*canvas]); proxy.Apply(false,true);
                // The pivot turns the top-origin root into Unity's bottom-origin normalized pivot:
                // canvas 256 and root (128,200) give (0.5, 0.21875). One pixel per unit.
                Visual=Sprite.Create(proxy,new Rect(0,0,canvas,canvas),new Vector2(rootTop.x/canvas,1-rootTop.y/canvas),1,0,SpriteMeshType.FullRect);
                Visual.name="Gear004 wholefigure";
                quad=new Mesh{hideFlags=HideFlags.HideAndDontSave};
                // Quad in canvas pixel space from (0,0) to (canvas,canvas), matching the
                // projection above.
                quad.vertices=new[]{new Vector3(0,0),new Vector3(canvas,0),new Vector3(canvas,canvas),new Vector3(0,canvas)};
                quad.uv=new[]{Vector2.zero,Vector2.right,Vector2.one,Vector2.up};
                quad.triangles=new[]{0,1,2,0,2,3}; quad.UploadMeshData(true);
                commands=new CommandBuffer{name="Gear004 sparse wholefigure"};
                for(int i=0;i<draw.Length;++i) draw[i]=new MaterialPropertyBlock();
                counted=true; LiveSurfaces++; LiveCapacity+=CapacityBytes;
            }
            catch{Dispose();throw;}
        }
        /// <summary>
        /// Creates a square, single-sample, linear read/write ARGB32 target without mipmaps; if GPU
        /// allocation fails the object is destroyed and an exception thrown, which the
        /// constructor's catch turns into a full Dispose.
        /// </summary>
        static RenderTexture Target(int size,string name)
        {
            var r=new RenderTexture(size,size,0,RenderTextureFormat.ARGB32,RenderTextureReadWrite.Linear)
            {name=name,antiAliasing=1,useMipMap=false,autoGenerateMips=false};
            r.filterMode=FilterMode.Bilinear; r.wrapMode=TextureWrapMode.Clamp; r.hideFlags=HideFlags.HideAndDontSave;
            if(!r.Create()) {UnityEngine.Object.Destroy(r);throw new InvalidOperationException("Gear004 RT allocation");}
            return r;
        }
        /// <summary>
        /// Binds one atlas reference to a texture/UV/bounds property triple; an empty reference
        /// falls back to the module atlas, zero UVs and EmptyBounds.
        /// </summary>
        void Ref(MaterialPropertyBlock b,int texture,int uv,int bounds,GearAtlasRef004 r)
        {
            b.SetTexture(texture,r.Empty?modules:r.Texture);
            b.SetVector(uv,r.Empty?Vector4.zero:r.UV);
            b.SetVector(bounds,r.Empty?EmptyBounds:r.Bounds);
        }
        /// <summary>
        /// Records one quad draw with a freshly cleared pooled block. The frame supplies its base
        /// source, erase, repair, armor, occlusion and lower erase/repair pieces; the caller
        /// supplies the select and other pieces, foreground mode, Y range, layer-only flag and hand
        /// reservation.
        /// </summary>
        void Issue(GearFrame004 f,bool clean,int foreground,GearAtlasRef004 select,GearAtlasRef004 other,Vector4 range,bool moduleOnly,
            GearAtlasRef004 reserved=default(GearAtlasRef004),bool movingBody019=false)
        {
            // Throws once all 16 pooled blocks are taken within one Render.
            if(used>=draw.Length) throw new InvalidOperationException("Gear004 command bound");
            var b=draw[used++];
            b.Clear();
            // Only draws of the frame marked as shifted use the translated projection; all others
            // use the plain canvas projection.
            b.SetMatrix(Mvp,ReferenceEquals(f,shiftedAction018)?actionProjection018:projection);
            b.SetTexture(Main,f.Source.texture);b.SetTexture(Modules,modules);b.SetFloat(CanvasPixels,canvas);
            b.SetVector(BaseUV,f.SourceUV);b.SetVector(BaseBounds,f.SourceBounds);
            Ref(b,EraseTex,EraseUV,EraseBounds,f.Erase);Ref(b,RepairTex,RepairUV,RepairBounds,f.Repair);
            Ref(b,SelectTex,SelectUV,SelectBounds,select);
            // The moving upper retirement piece replaces the caller's other piece only for
            // moving-body draws of the moving action frame, and only when that piece is present.
            bool clip=movingBody019 && ReferenceEquals(f,movingAction019) && !f.MovingUpperRetirement019.Empty;
            Ref(b,OtherTex,OtherUV,OtherBounds,clip?f.MovingUpperRetirement019:other);
            b.SetFloat(MovingUpperClip019,clip?1:0);
            Ref(b,ArmorTex,ArmorUV,ArmorBounds,f.Armor);
            Ref(b,OcclusionTex,OcclusionUV,OcclusionBounds,f.ArmorOcclusion);
            Ref(b,HandReserveTex,HandReserveUV,HandReserveBounds,reserved);
            b.SetFloat(OldArmorUsesErase,f.ArmorUseEraseOccluder?1:0);
            Ref(b,LowerEraseTex016,LowerEraseUV016,LowerEraseBounds016,f.LowerErase016);
            Ref(b,LowerRepairTex016,LowerRepairUV016,LowerRepairBounds016,f.LowerRepair016);
            b.SetFloat(EraseOn,clean?1:0);b.SetFloat(Foreground,foreground);b.SetFloat(LayerOnly,moduleOnly?1:0);b.SetVector(YRange,range);
            // Pass 0 into the command buffer's current target, which Render sets to premul.
            commands.DrawMesh(quad,Matrix4x4.identity,material,0,0,b);
        }
        /// <summary>
        /// Full-body draw in foreground mode 0 with no select or other piece, flagged as a
        /// moving-body draw.
        /// </summary>
        void Body(GearFrame004 f,bool clean,Vector4 range,GearAtlasRef004 reserved=default(GearAtlasRef004))
        {
            Issue(f,clean,0,default(GearAtlasRef004),default(GearAtlasRef004),range,false,reserved,true);
        }
        /// <summary>
        /// Layer-only draw of one atlas piece through the select slot; an empty piece records
        /// nothing and takes no pooled block.
        /// </summary>
        void Layer(GearFrame004 f,GearAtlasRef004 m,Vector4 range,bool movingBody019=false)
        {
            if(!m.Empty) Issue(f,false,0,m,default(GearAtlasRef004),range,true,default(GearAtlasRef004),movingBody019);
        }
        /// <summary>
        /// Three-step body draw used when the weapon bit is set: foreground mode 4 or 5, then the
        /// armor layer, then mode 1 or 3, the first of each pair chosen when bit 1 is set. Erase is
        /// on when bits overlap the frame's EraseBits.
        /// </summary>
        void Armored(GearFrame004 f,int bits,Vector4 range)
        {
            bool armor=(bits&1)!=0;
            bool e=(bits&f.EraseBits)!=0;
            var hand=armor?f.Hand:default(GearAtlasRef004);
            // Old clean front arm occludes, then armor, then the front-arm
            // residual paints in the foreground.
            Issue(f,e,armor?4:5,default(GearAtlasRef004),default(GearAtlasRef004),range,false,hand,true);
            Layer(f,f.Armor,range,true);
            Issue(f,e,armor?1:3,default(GearAtlasRef004),default(GearAtlasRef004),range,false,hand,true);
        }
        /// <summary>
        /// Draws one composite from an action frame, an optional gait frame, a hip height and a
        /// mask from 0 to 3, in which bit 1 is read as armor and bit 2 as weapon. GL sRGB and
        /// active target state are restored whether or not it throws.
        /// </summary>
        internal void Render(GearFrame004 action,GearFrame004 gait,float hip,int bits)
        {
            if(action==null||bits<0||bits>3||float.IsNaN(hip)||float.IsInfinity(hip))
                throw new ArgumentException("Gear004 invalid sample");
            if(disposed005) throw new ObjectDisposedException("GearSurface004");
            // Frames are narrowed to their bits-specific variant before the cache test, so the
            // cache compares the frames actually drawn.
            action=action.Select(bits);
            if(gait!=null) gait=gait.Select(bits);
            if(cached005&&ReferenceEquals(cachedAction005,action)&&ReferenceEquals(cachedGait005,gait)&&cachedHip005==hip&&cachedBits005==bits) return;
            // Cleared before drawing so an exception part way makes the next call redraw instead
            // of returning early.
            cached005=false;
            movingAction019=gait==null?null:action;
            shiftedAction018=gait==null||action.MovingOffsetX018==0?null:action;
            actionProjection018=shiftedAction018==null?projection:
                projection*Matrix4x4.Translate(new Vector3(action.MovingOffsetX018,0,0));
            bool armor=(bits&1)!=0,weapon=(bits&2)!=0;
            used=0;
            var old=RenderTexture.active;bool sRGB=GL.sRGBWrite;
            try
            {
                // sRGB writes are on only in linear color space for an sRGB target; the same test
                // is repeated for Surface before the blit.
                GL.sRGBWrite=QualitySettings.activeColorSpace==ColorSpace.Linear&&premul.sRGB;
                commands.Clear();commands.SetRenderTarget(premul);commands.ClearRenderTarget(false,true,Color.clear);
                // Y range for the action body; narrowed to end just below the hip line when a gait
                // is drawn.
                Vector4 gearYRange=fullY;
                GearAtlasRef004 join;
                // A join piece keyed by the gait sprite's rect is drawn first, across the full
                // height.
                if(gait!=null&&action.BodyJoins018!=null&&action.BodyJoins018.TryGetValue(gait.Source.rect,out join))
                    Layer(action,join,fullY,true);
                if(gait!=null)
                {
                    // Hip line in top-origin pixels. With rootTop.y 200 and hip 40 it is 160: the
                    // gait body covers Y from 156.5 to canvas+1 and the action body from -1 to
                    // 163.5, so the two overlap in a seven-pixel band around the hip.
                    float hipYForGear=rootTop.y-hip;
                    // Erase is on for the gait body whenever any bit is set or the gait frame is
                    // DefaultMovingClean016; with armor its hand reservation moves by the same
                    // offset as the shifted action.
                    Body(gait,bits!=0 || gait.DefaultMovingClean016,new Vector4(Mathf.Floor(hipYForGear-3f)-0.5f,canvas+1,0,0),
                        armor?ShiftReservation018(action.Hand,shiftedAction018!=null?action.MovingOffsetX018:0):
                        default(GearAtlasRef004));
                    gearYRange=new Vector4(-1,Mathf.Ceil(hipYForGear+3f)+0.5f,0,0);
                }
                if(gait!=null&&!action.MovingGarment019.Empty)
                    Layer(action,action.MovingGarment019,fullY);
                // With the weapon bit the action body goes through Armored; otherwise a single
                // Body draw reserves the hand when bit 1 is set.
                if(weapon) Armored(action,bits,gearYRange);
                else Body(action,(bits&action.EraseBits)!=0,gearYRange,
                    armor?action.Hand:default(GearAtlasRef004));
                if(armor)
                {
                    // With bit 1, the weapon layer covers the whole height, then the action body
                    // is drawn again in foreground mode 2 with the hand piece in the select slot.
                    Layer(action,action.Weapon,fullY);
                    Issue(action,(bits&action.EraseBits)!=0,2,action.Hand,default(GearAtlasRef004),fullY,false);
                    // Split sources use the same atlas piece on both the
                    // hand/weapon owner and the gait continuation.
                    if(gait!=null&&action.SplitActionOwner016)
                    {
                        float hipYForGear=rootTop.y-hip;
                        // Continuation is limited to rows above the hip line, from ceil(hip line +
                        // 3) + 0.5 to canvas+1.
                        Layer(action,action.ActionContinuation016,new Vector4(Mathf.Ceil(hipYForGear+3f)+0.5f,canvas+1,0,0));
                    }
                }
                else if(gait!=null&&action.SplitActionOwner016)
                {
                    // No-weapon split actions still paint the complete
                    // continuation selected by the action owner atlas.
                    float hipYForGear=rootTop.y-hip;
                    Layer(action,action.ActionContinuation016,new Vector4(Mathf.Ceil(hipYForGear+3f)+0.5f,canvas+1,0,0));
                }
                else if(gait!=null)
                {
                    // With neither bit 1 nor a split owner, the tail piece is drawn above the hip
                    // only when some bit is set or the gait is DefaultMovingClean016.
                    if(bits!=0||gait.DefaultMovingClean016)
                    {
                        float hipYForGear=rootTop.y-hip;
                        Issue(action,false,2,action.Tail,default(GearAtlasRef004),new Vector4(Mathf.Ceil(hipYForGear+3f)+0.5f,canvas+1,0,0),false);
                    }
                }
                // Runs the recorded draws immediately into premul.
                Graphics.ExecuteCommandBuffer(commands);
                GL.sRGBWrite=QualitySettings.activeColorSpace==ColorSpace.Linear&&Surface.sRGB;
                // Pass 1 turns premul into the canvas-size Surface; the blit changes the active
                // target, which the finally block puts back.
                Graphics.Blit(premul,Surface,material,1);
                RenderCount++;
                // The cache is stored only after the blit completes.
                cachedAction005=action;cachedGait005=gait;cachedHip005=hip;cachedBits005=bits;cached005=true;
            }
            finally{GL.sRGBWrite=sRGB;RenderTexture.active=old;}
        }
        /// <summary>
        /// Points a renderer at a sprite while overriding _MainTex and its texel size in the
        /// renderer's property block, read first so other per-renderer values survive. A missing
        /// renderer, sprite or texture makes it a no-op. For a 256 texture the texel vector is
        /// (1/256, 1/256, 256, 256).
        /// </summary>
        static void MainTexture(SpriteRenderer r,MaterialPropertyBlock b,Sprite sprite,Texture texture)
        {
            if(!r||!sprite||!texture) return;
            r.sprite=sprite;
            r.GetPropertyBlock(b);
            b.SetTexture(Main,texture);
            b.SetVector(Texel,new Vector4(1f/texture.width,1f/texture.height,texture.width,texture.height));
            b.SetFloat(External,0);
            r.SetPropertyBlock(b);
        }
        /// <summary>
        /// Shows the composite on all three renderers; it throws after disposal or if any renderer,
        /// the sprite or Surface is missing.
        /// </summary>
        internal void Bind(SpriteRenderer body,SpriteRenderer outline,SpriteRenderer shadow)
        {
            if(disposed005||!Visual||!Surface||!body||!outline||!shadow)
                throw new InvalidOperationException("Gear005 complete body/outline/shadow binding required");
            MainTexture(body,bindings[0],Visual,Surface);MainTexture(outline,bindings[1],Visual,Surface);
            MainTexture(shadow,bindings[2],Visual,Surface);BindCount++;
        }
        /// <summary>
        /// Points each renderer back at a given sprite and that sprite's own texture; a null
        /// renderer or sprite leaves that renderer untouched.
        /// </summary>
        internal void Restore(SpriteRenderer body,Sprite freshBody,SpriteRenderer outline,Sprite freshOutline,SpriteRenderer shadow,Sprite freshShadow)
        {
            if(body&&freshBody) MainTexture(body,bindings[0],freshBody,freshBody.texture);
            if(outline&&freshOutline) MainTexture(outline,bindings[1],freshOutline,freshOutline.texture);
            if(shadow&&freshShadow) MainTexture(shadow,bindings[2],freshShadow,freshShadow.texture);
        }
        /// <summary>
        /// Idempotent; clears the cache and frame markers, reverses the live counters only if the
        /// constructor counted them, then releases GPU memory and destroys each Unity object it
        /// created.
        /// </summary>
        public void Dispose()
        {
            if(disposed005) return;
            disposed005=true;cached005=false;cachedAction005=cachedGait005=shiftedAction018=movingAction019=null;
            if(counted){counted=false;LiveSurfaces--;LiveCapacity-=CapacityBytes;}
            if(commands!=null){commands.Release();commands=null;}
            if(premul){premul.Release();UnityEngine.Object.Destroy(premul);}
            if(Surface){Surface.Release();UnityEngine.Object.Destroy(Surface);}
            if(Visual)UnityEngine.Object.Destroy(Visual);
            if(proxy)UnityEngine.Object.Destroy(proxy);if(quad)UnityEngine.Object.Destroy(quad);
            if(material)UnityEngine.Object.Destroy(material);
            premul=Surface=null;Visual=null;proxy=null;quad=null;material=null;
        }
    }
    /// <summary>
    /// Allowed follows the ProductionApproved constant, while weapon and armor are allowed only
    /// when NativeFixtureApproved is set at run time, since both production constants are false.
    /// </summary>
    internal static class GearReviewGate004
    {
        internal const bool ProductionApproved=true;
        internal static bool NativeFixtureApproved;
        internal const bool WeaponProductionApproved=false,ArmorProductionApproved=false;
        internal static bool Allowed{get{return ProductionApproved;}}
        internal static bool WeaponAllowed{get{return Fixture||WeaponProductionApproved;}}
        internal static bool ArmorAllowed{get{return Fixture||ArmorProductionApproved;}}
        static bool Fixture{get{return NativeFixtureApproved;}}
    }
    // One exclusive Night Fire hero owner. Construction and draw-time failure
    // both revoke the public coverage projection.
    internal sealed class NightFireGearOwner004 : IDisposable
    {
        /// <summary>
        /// Key under which coverage is published to and revoked from GearRendererRegistry004.
        /// </summary>
        internal const string CoverageOwner="nightfire.modular004/13699399";
        readonly Hero hero;
        internal readonly GearModules004 Package;
        internal readonly GearSurface004 Surface;
        /// <summary>
        /// Visible reports whether the last Sample rendered; EverBound records that Bind was
        /// attempted and gates Restore.
        /// </summary>
        internal bool Visible,EverBound;
        internal bool Failed017{get{return failed017;}}
        /// <summary>
        /// Mask built by PlanChanged: bit 1 for the matching bow weapon slot, bit 2 for the
        /// matching armor body slot; zero after disposal or failure.
        /// </summary>
        internal int Bits{get;private set;}
        bool disposed,failed017;
        /// <summary>
        /// Requires a hero of kind "seltavik" and an allowed gate, and refuses a painted-hero
        /// sprite set. Loads the package, builds a 256 canvas over its first page, publishes
        /// coverage for whichever of armor and weapon the gate allows, subscribes to equipment
        /// changes and computes the first bits. Any failure revokes coverage, disposes and
        /// rethrows.
        /// </summary>
        internal NightFireGearOwner004(Hero h,SpriteSet source)
        {
            hero=h?? throw new ArgumentNullException("h");
            if(h.kind!="seltavik"||!GearReviewGate004.Allowed)
                throw new InvalidOperationException("Unapproved gear source");
            if(source!=null&&source.PaintedHero027)
                throw new InvalidOperationException("Gear004 legacy modules cannot own a painted hero bank");
            try
            {
                Package=GearModules004.Load("equipment/nightfire004",source);
                Surface=new GearSurface004(256,GearModules004.RootTop,Package.Pages[0],
                    Resources.Load<Shader>("equipment/GearComposite004"));
                var coverage=new Dictionary<string,string[]>();
                if(GearReviewGate004.ArmorAllowed) coverage.Add("gear-look.v1/seltavik/body/armor/seltavik",new[]{"human"});
                if(GearReviewGate004.WeaponAllowed) coverage.Add("gear-look.v1/seltavik/weapon/bow/seltavik",new[]{"human"});
                GearRendererRegistry004.Publish(CoverageOwner,coverage);
                hero.EquipmentAppearanceChanged001+=PlanChanged;
                PlanChanged();
            }
            catch{GearRendererRegistry004.Revoke(CoverageOwner);Dispose();throw;}
        }
        /// <summary>
        /// Recomputes Bits from zero, setting bits only for a live, unfailed, human-form seltavik
        /// hero with a non-default appearance, then asks the hero to refresh its gear whether or
        /// not Bits changed.
        /// </summary>
        void PlanChanged()
        {
            Bits=0;
            if(!disposed&&!failed017&&hero&&hero.kind=="seltavik"&&hero.EquipmentAppearanceForm001=="human"&&!hero.EquipmentAppearanceDefault001)
            {
                var plan=hero.EquipmentAppearancePlan001();
                AppearanceSlot001 weapon;
                if(GearReviewGate004.WeaponAllowed&&plan.TryGetValue("weapon",out weapon)&&weapon.RenderableKey=="gear-look.v1/seltavik/weapon/bow/seltavik") Bits|=1;
                AppearanceSlot001 body;
                if(GearReviewGate004.ArmorAllowed&&plan.TryGetValue("body",out body)&&body.RenderableKey=="gear-look.v1/seltavik/body/armor/seltavik") Bits|=2;
            }
            if(hero) hero.RefreshGear004();
        }
        // One call resolves the action and its actual gait from the same
        // torso/hip. Any failure here is presentation-only.
        internal bool Sample(SpriteSet source,Sprite original,Sprite gait,float hip)
        {
            // Cleared first, so every false return leaves the composite hidden. A painted-hero
            // set, an ineligible hero, or no bits and no gait return false without failing.
            Visible=false;
            if(source!=null&&source.PaintedHero027) return false;
            if(disposed||failed017||!hero||hero.kind!="seltavik"||hero.EquipmentAppearanceForm001!="human"||(Bits==0&&gait==null)) return false;
            GearFrame004 action;
            // An action or gait sprite the package cannot map latches failure for this owner
            // rather than skipping one frame.
            if(!Package.TryFrame(source,original,out action))
            {
                Fail(new InvalidOperationException("Gear005 unsupported actual action source; baseline retained"));
                return false;
            }
            GearFrame004 gaitFrame=null;
            if(gait!=null&&!Package.TryFrame(source,gait,out gaitFrame))
            {
                Fail(new InvalidOperationException("Gear005 unsupported actual gait source; baseline retained"));
                return false;
            }
            // With no bits, only a gait frame marked DefaultMovingClean016 still needs a
            // composite.
            if(Bits==0&&(gaitFrame==null||!gaitFrame.DefaultMovingClean016)) return false;
            try
            {
                // Render exceptions also latch failure, so Sample does not throw from here.
                Surface.Render(action,gaitFrame,hip,Bits);
                Visible=true;return true;
            }
            catch(Exception e)
            {
                Fail(e);
                return false;
            }
        }
        /// <summary>
        /// EverBound is set before the attempt so Restore still runs if Surface.Bind throws.
        /// </summary>
        internal bool Bind(SpriteRenderer body,SpriteRenderer outline,SpriteRenderer shadow)
        {
            if(disposed||failed017) return false;
            EverBound=true;
            try{Surface.Bind(body,outline,shadow);return true;}
            catch(Exception e){Fail(e);return false;}
        }
        /// <summary>
        /// Latches failure: Sample and Bind refuse afterwards, PlanChanged keeps Bits at zero, and
        /// coverage is revoked; only the message is logged.
        /// </summary>
        void Fail(Exception e)
        {
            failed017=true;Visible=false;Bits=0;
            GearRendererRegistry004.Revoke(CoverageOwner);
            Debug.LogWarning("Gear004 presentation fallback: "+e.Message);
        }
        /// <summary>
        /// Rebinds each renderer to its current sprite and that sprite's texture, replacing the
        /// Surface override.
        /// </summary>
        internal void Restore(SpriteRenderer body,SpriteRenderer outline,SpriteRenderer shadow)
        {
            // Fail can occur before Bind's assignment. Never allow the
            // optional compositor exception path to clobber fresh native UVs.
            if(EverBound) Surface.Restore(body,body?body.sprite:null,outline,outline?outline.sprite:null,shadow,shadow?shadow.sprite:null);
        }
        /// <summary>
        /// Renders with caller-supplied bits when NativeFixtureApproved is set; it leaves Visible
        /// untouched and does not catch, so a Render exception reaches the caller without latching
        /// failure.
        /// </summary>
        internal bool FixtureSample(SpriteSet source,Sprite original,Sprite gait,float hip,int bits)
        {
            if(source!=null&&source.PaintedHero027) return false;
            GearFrame004 frame;
            if(!GearReviewGate004.NativeFixtureApproved||disposed||failed017||bits<0||bits>3||!Package.TryFrame(source,original,out frame)) return false;
            GearFrame004 gaitFrame=null;
            if(gait!=null&&!Package.TryFrame(source,gait,out gaitFrame)) return false;
            Surface.Render(frame,gaitFrame,hip,bits);return true;
        }
        /// <summary>
        /// Idempotent; unsubscribes from the hero before disposing the surface and package, either
        /// of which may be null if construction failed.
        /// </summary>
        public void Dispose()
        {
            if(disposed) return;disposed=true;Visible=false;Bits=0;
            if(hero) hero.EquipmentAppearanceChanged001-=PlanChanged;
            if(Surface!=null) Surface.Dispose();
            if(Package!=null) Package.Dispose();
        }
    }
}
