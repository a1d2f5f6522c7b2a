/*
 * Draws a character as a set of separately posed flat parts and shows the result through an
 * ordinary sprite. The constructor builds one quad per part from its source bounds, two render
 * targets, and a transparent proxy sprite whose geometry matches the published frames. Each frame,
 * Render or RenderLifecycle fills Pose with one matrix per part, and Composite then draws every
 * part into the large target. Composite then resolves that target into Surface. Bind points the
 * body, outline and shadow renderers at the proxy sprite and swaps in Surface through their
 * property blocks, and Restore puts back the given baseline sprites and their own textures.
 * Dispose frees every GPU object, and a failed constructor calls it before rethrowing.
 */
using System;
using UnityEngine;
using UnityEngine.Rendering;

namespace SeltaVik
{
    /// <summary>
    /// Composites the Darius package's fixed parts, posed by the rig or by the locomotion
    /// lifecycle, into one 256 surface that a transparent proxy sprite shows through Bind.
    /// </summary>
    internal sealed class DariusContinuousRenderer004 : IDisposable
    {
        /// <summary>
        /// Shader property IDs are looked up once and reused for every draw and bind.
        /// </summary>
        private static readonly int Main=Shader.PropertyToID("_MainTex"),Texel=Shader.PropertyToID("_MainTex_TexelSize"),
            External=Shader.PropertyToID("_EnableExternalAlpha"),Mvp=Shader.PropertyToID("_DariusMvp");
        /// <summary>
        /// Follows the _TexelSize layout of 1/width, 1/height, width, height, here for the 256
        /// Surface.
        /// </summary>
        private static readonly Vector4 TexelSize=new Vector4(1f/256f,1f/256f,256f,256f);
        internal Sprite Visual;
        internal RenderTexture Surface;
        /// <summary>
        /// Holds one matrix per part, written by package.Math.Sample or Lifecycle.Sample and read
        /// by Composite.
        /// </summary>
        internal readonly DariusPose004 Pose;
        /// <summary>
        /// Null unless the package is the locomotion prototype.
        /// </summary>
        internal readonly DariusLocomotion008 Lifecycle;
        /// <summary>
        /// Passed to package.Math.Sample on every Render; this class only reads it.
        /// </summary>
        internal double SignedPhase;
        /// <summary>
        /// The moving flag Render used, taken when an action starts (canonical time 0 or running
        /// backwards) and held until the next one.
        /// </summary>
        internal bool MovingStanceLatched;
        /// <summary>
        /// Starts at -1. A first Render with a positive time therefore latches nothing, and
        /// MovingStanceLatched keeps its default false until time reaches 0 or runs backwards.
        /// </summary>
        private float lastTime=-1;
        private readonly DariusPackage004 package;
        private Material material;
        private CommandBuffer commands;
        private RenderTexture premultiplied;
        private Texture2D proxy;
        private readonly Matrix4x4 projection;
        private readonly Mesh[] quads;
        private readonly MaterialPropertyBlock[] parts;
        /// <summary>
        /// Each channel keeps its own block, which Bind and Restore reuse so the renderers' other
        /// properties are read back and kept.
        /// </summary>
        private readonly MaterialPropertyBlock bodyBlock=new MaterialPropertyBlock(),outlineBlock=new MaterialPropertyBlock(),shadowBlock=new MaterialPropertyBlock();
        internal DariusContinuousRenderer004(DariusPackage004 package,Shader compositor)
        {
            this.package=package??throw new ArgumentNullException("package");
            // Unity's implicit bool treats both a null and a destroyed shader as missing.
            if(!compositor||!compositor.isSupported)throw new InvalidOperationException("Native compositor unavailable");
            int count=package.Parts.Length;
            Pose=new DariusPose004(count);
            quads=new Mesh[count];parts=new MaterialPropertyBlock[count];
            if(package.LocomotionPrototype)Lifecycle=package.NewLifecycle();
            // Parts are drawn into the 1024 target at 4 pixels per rig pixel; pass 1 reduces
            // them into the 256 Surface.
            projection=GL.GetGPUProjectionMatrix(Matrix4x4.Ortho(0f,256f,0f,256f,-1f,1f),true);
            // Any failure below disposes whatever was already built. Dispose checks each object
            // before destroying it, so a partly built instance is safe to pass to it.
            try
            {
                material=new Material(compositor){hideFlags=HideFlags.HideAndDontSave};
                // Pass 0 draws the parts and pass 1 does the resolve, so Composite depends on this
                // exact pass count.
                if(material.passCount!=2)throw new InvalidOperationException("Expected004 two-pass compositor");
                premultiplied=Target(1024,"Darius004:premultiplied");
                Surface=Target(256,"Darius004:straight");
                proxy=new Texture2D(256,256,TextureFormat.RGBA32,false,false){name="Darius004:geometryOnly",hideFlags=HideFlags.HideAndDontSave};
                // The proxy is all zero bytes, so it is fully transparent. Apply's second argument
                // drops the CPU copy, so the texture can't be written again.
                proxy.SetPixels32(new Color32[256*256]);proxy.Apply(false,true);
                // The same geometry as the published frames: 256 square, pivot (128,24), PPU 1.
                Visual=Sprite.Create(proxy,new Rect(0f,0f,256f,256f),new Vector2(0.5f,0.09375f),1f,0,SpriteMeshType.FullRect);
                Visual.name="Darius004:continuousW";Visual.hideFlags=HideFlags.HideAndDontSave;
                commands=new CommandBuffer{name="Darius004:"+count+" fixed parts"};
                for(int i=0;i<count;i++)
                {
                    // Source bounds are y-down; the quad and its UVs are y-up in the part's 256
                    // texture.
                    Rect s=package.SourceBounds[i];Rect r=Rect.MinMaxRect(s.xMin,256f-s.yMax,s.xMax,256f-s.yMin);
                    var m=quads[i]=new Mesh{name="Darius004:"+package.PartOrder[i],hideFlags=HideFlags.HideAndDontSave};
                    m.vertices=new[]{new Vector3(r.xMin,r.yMin),new Vector3(r.xMax,r.yMin),new Vector3(r.xMax,r.yMax),new Vector3(r.xMin,r.yMax)};
                    m.uv=new[]{new Vector2(r.xMin/256f,r.yMin/256f),new Vector2(r.xMax/256f,r.yMin/256f),new Vector2(r.xMax/256f,r.yMax/256f),new Vector2(r.xMin/256f,r.yMax/256f)};
                    // The mesh data goes to the GPU and the CPU copy is released, so these quads
                    // can't be edited later.
                    m.triangles=new[]{0,1,2,0,2,3};m.UploadMeshData(true);
                    parts[i]=new MaterialPropertyBlock();parts[i].SetTexture(Main,package.Parts[i]);
                }
            }
            catch{Dispose();throw;}
        }
        private static RenderTexture Target(int edge,string name)
        {
            var rt=new RenderTexture(edge,edge,0,RenderTextureFormat.ARGB32,RenderTextureReadWrite.sRGB){name=name,antiAliasing=1,useMipMap=false,autoGenerateMips=false};
            rt.filterMode=FilterMode.Bilinear;rt.wrapMode=TextureWrapMode.Clamp;rt.hideFlags=HideFlags.HideAndDontSave;
            // A texture that fails to allocate is destroyed before the throw.
            if(!rt.Create()){UnityEngine.Object.Destroy(rt);throw new InvalidOperationException("Native RT allocation failed");}
            return rt;
        }
        /// <summary>
        /// Rig pose at the canonical time; the walk phase is SignedPhase.
        /// </summary>
        internal void Render(float time,bool moving)
        {
            // The stance is latched only when an action starts: time at or below zero, or time
            // earlier than the last call.
            if(time<=0||time<lastTime)MovingStanceLatched=moving;
            lastTime=time;
            package.Math.Sample(time,MovingStanceLatched,SignedPhase,Pose);
            Composite();
        }
        /// <summary>
        /// Lifecycle pose; the caller has already reset or advanced Lifecycle this frame.
        /// </summary>
        internal void RenderLifecycle(float time,bool basic)
        {
            // Lifecycle exists only for locomotion-prototype packages, so this path needs
            // package.LocomotionPrototype.
            Lifecycle.Sample(time,basic,Pose);
            Composite();
        }
        private void Composite()
        {
            // The caller's active target and sRGB write flag are restored in finally, even when a
            // draw throws.
            var prior=RenderTexture.active;bool sRGB=GL.sRGBWrite;
            try
            {
                // In linear colour space, sRGB writes match each target's own sRGB flag before
                // anything is drawn into it.
                GL.sRGBWrite=QualitySettings.activeColorSpace==ColorSpace.Linear&&premultiplied.sRGB;
                commands.Clear();commands.SetRenderTarget(premultiplied);commands.ClearRenderTarget(false,true,Color.clear);
                // The world matrix is identity, so each part's placement comes only from
                // _DariusMvp, which is the projection times its pose matrix.
                for(int i=0;i<quads.Length;i++){parts[i].SetMatrix(Mvp,projection*Pose.Parts[i]);commands.DrawMesh(quads[i],Matrix4x4.identity,material,0,0,parts[i]);}
                // The buffer runs at once, so the blit below reads the parts already drawn.
                Graphics.ExecuteCommandBuffer(commands);
                GL.sRGBWrite=QualitySettings.activeColorSpace==ColorSpace.Linear&&Surface.sRGB;
                Graphics.Blit(premultiplied,Surface,material,1);
            }
            finally{GL.sRGBWrite=sRGB;RenderTexture.active=prior;}
        }
        private void BindOne(SpriteRenderer r,MaterialPropertyBlock b)
        {
            if(!r)return;
            // The renderer keeps the proxy's geometry while its block samples Surface, with
            // external alpha off.
            r.sprite=Visual;r.GetPropertyBlock(b);b.SetTexture(Main,Surface);b.SetVector(Texel,TexelSize);b.SetFloat(External,0f);r.SetPropertyBlock(b);
        }
        internal void Bind(SpriteRenderer body,SpriteRenderer outline,SpriteRenderer shadow){BindOne(body,bodyBlock);BindOne(outline,outlineBlock);BindOne(shadow,shadowBlock);}
        private static void RestoreOne(SpriteRenderer r,Sprite fresh,MaterialPropertyBlock b)
        {
            if(!r)return;
            // A missing renderer is skipped, but a missing baseline sprite for a present renderer
            // is an error.
            if(!fresh)throw new ArgumentNullException("fresh","Fresh baseline required");
            r.sprite=fresh;r.GetPropertyBlock(b);Texture2D t=fresh.texture;
            // The texel size is recomputed from the baseline texture's own dimensions.
            b.SetTexture(Main,t);b.SetVector(Texel,new Vector4(1f/t.width,1f/t.height,t.width,t.height));b.SetFloat(External,0f);r.SetPropertyBlock(b);
        }
        /// <summary>
        /// Every channel is attempted; the first failure is rethrown after all three.
        /// </summary>
        internal void Restore(SpriteRenderer body,Sprite freshBody,SpriteRenderer outline,Sprite freshOutline,SpriteRenderer shadow,Sprite freshShadow)
        {
            // The first error becomes the inner exception, and later ones are dropped.
            Exception first=null;
            try{RestoreOne(body,freshBody,bodyBlock);}catch(Exception e){first=first??e;}
            try{RestoreOne(outline,freshOutline,outlineBlock);}catch(Exception e){first=first??e;}
            try{RestoreOne(shadow,freshShadow,shadowBlock);}catch(Exception e){first=first??e;}
            if(first!=null)throw new InvalidOperationException("One or more baseline channels could not be restored",first);
        }
        public void Dispose()
        {
            // Each object is checked before release, so calling Dispose again, or on a partly
            // built instance, skips what is already gone.
            commands?.Release();commands=null;
            if(premultiplied){premultiplied.Release();UnityEngine.Object.Destroy(premultiplied);}
            if(Surface){Surface.Release();UnityEngine.Object.Destroy(Surface);}
            if(Visual)UnityEngine.Object.Destroy(Visual);
            if(proxy)UnityEngine.Object.Destroy(proxy);
            if(material)UnityEngine.Object.Destroy(material);
            for(int i=0;i<quads.Length;i++)if(quads[i]){UnityEngine.Object.Destroy(quads[i]);quads[i]=null;}
            premultiplied=Surface=null;Visual=null;proxy=null;material=null;
        }
    }
}
