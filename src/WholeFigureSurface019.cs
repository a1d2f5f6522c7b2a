/*
 * Poses 18 rigid textured quads into a 1024-pixel premultiplied render target, resolves that into
 * a 256-pixel surface with the compositor's second pass, and shows the result by pointing up to
 * three sprite renderers at that surface. The constructor builds every GPU resource once, and
 * Render must run after Pose is updated for the bound renderers to show the new pose. Bind swaps
 * in the owned sprite, while Restore puts caller-supplied sprites and their texel sizes back.
 * Dispose destroys everything the instance created and is also the constructor's cleanup path on
 * failure.
 */
using System;
using UnityEngine;
using UnityEngine.Rendering;

namespace SeltaVik
{
    internal sealed class WholeFigureSurface019 : IDisposable
    {
        private static readonly int Main = Shader.PropertyToID("_MainTex"), Texel = Shader.PropertyToID("_MainTex_TexelSize"), External = Shader.PropertyToID("_EnableExternalAlpha"), Mvp = Shader.PropertyToID("_DariusMvp");
        /// <summary>
        /// Unity's _TexelSize layout for the 256-pixel surface: reciprocal size in x and y, size in
        /// z and w.
        /// </summary>
        private static readonly Vector4 TexelSize = new Vector4(1f / 256f, 1f / 256f, 256f, 256f);
        internal Sprite Visual; internal RenderTexture Surface; internal long RenderCalls, BindCalls;
        /// <summary>
        /// Byte sizes at 4 bytes per pixel: 4,194,304 for the 1024 target plus 262,144 for the 256
        /// surface gives 4,456,448; the proxy texture alone is 262,144.
        /// </summary>
        internal const long RenderTargetCapacity = 1024L * 1024L * 4L + 256L * 256L * 4L; internal const long ProxyCapacity = 256L * 256L * 4L;
        internal readonly RigPose019 Pose = new RigPose019();
        private readonly LightstormParts019 package; private Material material; private CommandBuffer commands; private RenderTexture premultiplied; private Texture2D proxy; private readonly Matrix4x4 projection;
        private readonly Mesh[] quads = new Mesh[18]; private readonly MaterialPropertyBlock[] parts = new MaterialPropertyBlock[18];
        private readonly MaterialPropertyBlock bodyBlock = new MaterialPropertyBlock(), outlineBlock = new MaterialPropertyBlock(), shadowBlock = new MaterialPropertyBlock();
        internal WholeFigureSurface019(LightstormParts019 package, Shader compositor)
        {
            this.package = package ?? throw new ArgumentNullException("package"); if (!compositor || !compositor.isSupported) throw new InvalidOperationException("Native compositor unavailable");
            // Maps the 0..256 part space onto the whole target, so the 1024 target renders it at
            // four times the surface resolution; passing true adapts the matrix for rendering into
            // a texture.
            projection = GL.GetGPUProjectionMatrix(Matrix4x4.Ortho(0f, 256f, 0f, 256f, -1f, 1f), true);
            try
            {
                material = new Material(compositor) { hideFlags = HideFlags.HideAndDontSave };
                // Render draws parts with pass 0 and resolves into Surface with pass 1, so both
                // passes must exist.
                if (material.passCount != 2) throw new InvalidOperationException("Expected004 two-pass compositor");
                premultiplied = Target(1024, "Lightstorm019:premultiplied");
                Surface = Target(256, "Lightstorm019:straight");
                proxy = new Texture2D(256, 256, TextureFormat.RGBA32, false, false) { name = "Lightstorm019:geometryOnly", hideFlags = HideFlags.HideAndDontSave };
                // Zeroed pixels are fully transparent, and the second Apply argument drops the CPU
                // copy.
                proxy.SetPixels32(new Color32[256 * 256]); proxy.Apply(false, true);
                // The pivot is pixel (128, 24), and with one pixel per unit a local unit equals a
                // surface pixel; FullRect keeps the whole square, which a tight mesh traced from
                // transparent pixels would not.
                Visual = Sprite.Create(proxy, new Rect(0f, 0f, 256f, 256f), new Vector2(0.5f, 0.09375f), 1f, 0, SpriteMeshType.FullRect);
                Visual.name = "Lightstorm019:ownedCompleteW"; Visual.hideFlags = HideFlags.HideAndDontSave;
                commands = new CommandBuffer { name = "Lightstorm019:18 exact rigid parts" };
                for (int i = 0; i < 18; i++)
                {
                    // Index i ties together the bounds, texture, draw-order name and Pose.Parts
                    // entry, so all of them must share one order.
                    Rect r = package.Bounds[i]; var m = quads[i] = new Mesh { name = "Lightstorm019:" + LightstormRigMath019.DrawOrder[i], hideFlags = HideFlags.HideAndDontSave };
                    // Vertices stay in 0..256 part space; UVs divide the same rectangle by 256, so
                    // a rect at x 64..128 samples u 0.25..0.5.
                    m.vertices = new[] { new Vector3(r.xMin, r.yMin), new Vector3(r.xMax, r.yMin), new Vector3(r.xMax, r.yMax), new Vector3(r.xMin, r.yMax) };
                    m.uv = new[] { new Vector2(r.xMin / 256f, r.yMin / 256f), new Vector2(r.xMax / 256f, r.yMin / 256f), new Vector2(r.xMax / 256f, r.yMax / 256f), new Vector2(r.xMin / 256f, r.yMax / 256f) };
                    m.triangles = new[] { 0, 1, 2, 0, 2, 3 }; m.UploadMeshData(true);
                    parts[i] = new MaterialPropertyBlock(); parts[i].SetTexture(Main, package.Textures[i]);
                }
            }
            catch { Dispose(); throw; }
        }
        /// <summary>
        /// A target whose Create fails is destroyed at once, so no unusable texture stays alive.
        /// </summary>
        static RenderTexture Target(int edge, string name) { var rt = new RenderTexture(edge, edge, 0, RenderTextureFormat.ARGB32, RenderTextureReadWrite.sRGB) { name = name, antiAliasing = 1, useMipMap = false, autoGenerateMips = false }; rt.filterMode = FilterMode.Bilinear; rt.wrapMode = TextureWrapMode.Clamp; rt.hideFlags = HideFlags.HideAndDontSave; if (!rt.Create()) { UnityEngine.Object.Destroy(rt); throw new InvalidOperationException("Native RT allocation failed"); } return rt; }
        /// <summary>
        /// With C=1, S=0, X=10, Y=20 a point (px, py) maps to (px+10, py−20), so rig Y grows
        /// downward while the target's Y grows upward.
        /// </summary>
        internal static Matrix4x4 BottomUp(RigAffine019 a) { var m = Matrix4x4.identity; m.m00 = (float)a.C; m.m01 = (float)a.S; m.m03 = (float)(a.X - 256 * a.S); m.m10 = (float)-a.S; m.m11 = (float)a.C; m.m13 = (float)(256 - 256 * a.C - a.Y); return m; }
        internal void Render()
        {
            // The active target and sRGB-write flag are global GL state and are put back in
            // finally even if drawing throws.
            var prior = RenderTexture.active; bool sRGB = GL.sRGBWrite; try
            {
                GL.sRGBWrite = QualitySettings.activeColorSpace == ColorSpace.Linear && premultiplied.sRGB;
                // Only color is cleared, to transparent, since the targets have no depth buffer.
                commands.Clear(); commands.SetRenderTarget(premultiplied); commands.ClearRenderTarget(false, true, Color.clear);
                // Parts draw in index order, so a higher index covers a lower one.
                for (int i = 0; i < 18; i++) { parts[i].SetMatrix(Mvp, projection * BottomUp(Pose.Parts[i])); commands.DrawMesh(quads[i], Matrix4x4.identity, material, 0, 0, parts[i]); }
                Graphics.ExecuteCommandBuffer(commands);
                GL.sRGBWrite = QualitySettings.activeColorSpace == ColorSpace.Linear && Surface.sRGB;
                // RenderCalls only counts passes that reach the resolve without throwing.
                Graphics.Blit(premultiplied, Surface, material, 1); RenderCalls++;
            }
            finally { GL.sRGBWrite = sRGB; RenderTexture.active = prior; }
        }
        /// <summary>
        /// Reading the renderer's current block first keeps any other properties already set on it.
        /// </summary>
        private void BindOne(SpriteRenderer r, MaterialPropertyBlock b) { if (!r) return; r.sprite = Visual; r.GetPropertyBlock(b); b.SetTexture(Main, Surface); b.SetVector(Texel, TexelSize); b.SetFloat(External, 0f); r.SetPropertyBlock(b); }
        /// <summary>
        /// BindCalls rises even when every renderer was missing and skipped.
        /// </summary>
        internal void Bind(SpriteRenderer body, SpriteRenderer outline, SpriteRenderer shadow) { BindOne(body, bodyBlock); BindOne(outline, outlineBlock); BindOne(shadow, shadowBlock); BindCalls++; }
        /// <summary>
        /// A missing renderer is skipped before the fresh sprite is checked, so a null sprite only
        /// fails for a live renderer.
        /// </summary>
        private static void RestoreOne(SpriteRenderer r, Sprite fresh, MaterialPropertyBlock b) { if (!r) return; if (!fresh) throw new ArgumentNullException("fresh", "Fresh baseline required"); r.sprite = fresh; r.GetPropertyBlock(b); Texture2D t = fresh.texture; b.SetTexture(Main, t); b.SetVector(Texel, new Vector4(1f / t.width, 1f / t.height, t.width, t.height)); b.SetFloat(External, 0f); r.SetPropertyBlock(b); }
        internal void Restore(SpriteRenderer body, Sprite freshBody, SpriteRenderer outline, Sprite freshOutline, SpriteRenderer shadow, Sprite freshShadow)
        {
            // Every channel is attempted; only the first failure is kept and wrapped.
            Exception first = null;
            try { RestoreOne(body, freshBody, bodyBlock); } catch (Exception e) { first = first ?? e; }
            try { RestoreOne(outline, freshOutline, outlineBlock); } catch (Exception e) { first = first ?? e; }
            try { RestoreOne(shadow, freshShadow, shadowBlock); } catch (Exception e) { first = first ?? e; }
            if (first != null) throw new InvalidOperationException("One or more baseline channels could not be restored", first);
        }
        /// <summary>
        /// Converts the tip to sprite-local units around the (128, 24) pivot: a tip at (128, 232)
        /// gives (0, 0).
        /// </summary>
        internal Vector3 LocalTip => new Vector3((float)(Pose.Tip.X - 128), (float)(232 - Pose.Tip.Y));
        public void Dispose()
        {
            // Fields are nulled afterwards, so a second Dispose finds nothing left to release.
            commands?.Release(); commands = null; if (premultiplied) { premultiplied.Release(); UnityEngine.Object.Destroy(premultiplied); }
            if (Surface) { Surface.Release(); UnityEngine.Object.Destroy(Surface); } if (Visual) UnityEngine.Object.Destroy(Visual); if (proxy) UnityEngine.Object.Destroy(proxy);
            if (material) UnityEngine.Object.Destroy(material); for (int i = 0; i < 18; i++) if (quads[i]) { UnityEngine.Object.Destroy(quads[i]); quads[i] = null; }
            premultiplied = Surface = null; Visual = null; proxy = null; material = null;
        }
    }
}
