/*
 * Renders a five-module figure into an off-screen texture and lets sprite renderers show it. The
 * constructor builds one quad mesh per module role, two render targets, a blank proxy sprite and a
 * two-pass material. Render draws the body and four limb modules for a view with pass 0 into a
 * 1024x1280 target, optionally swapping the body quad for a deformed mesh from BodyMesh016. It
 * then blits with pass 1 into the 256x320 Surface and stores the pose. The review methods redraw
 * single parts from that stored pose, so they need a Render first; Bind points renderers at
 * Surface, RestoreCurrent undoes that, and Dispose frees everything.
 */
using System;
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.Rendering;

namespace SeltaVik
{
    /// Model032 integrated whole figure. One textured mesh per logical module,
    /// rendered with bilinear-sampling matrices into an off-screen RT.
    internal sealed class WholeFigureSurface029 : IDisposable
    {
        private static readonly int Main = Shader.PropertyToID("_MainTex");
        private static readonly int Texel = Shader.PropertyToID("_MainTex_TexelSize");
        private static readonly int External = Shader.PropertyToID("_EnableExternalAlpha");
        private static readonly int Mvp = Shader.PropertyToID("_DariusMvp");
        /// <summary>
        /// Texel size of the 256x320 Surface, in the (1/w, 1/h, w, h) layout used for
        /// _MainTex_TexelSize.
        /// </summary>
        private static readonly Vector4 TexelSize = new Vector4(1f / 256f, 1f / 320f, 256f, 320f);
        internal Sprite Visual;
        internal RenderTexture Surface; internal StaffPose029 Pose; internal LightstormMotion016 Motion; internal Bounds LocalPaintBounds;
        /// <summary>
        /// Byte sizes at 4 bytes per ARGB32 pixel: the proxy is 256*320*4 = 327,680 bytes, and both
        /// targets together are 5,242,880 + 327,680 = 5,570,560 bytes.
        /// </summary>
        internal long RenderCalls, BindCalls; internal const long GeometryProxyCapacity = 256L * 320L * 4L; internal const long RenderTargetCapacity = 1024L * 1280L * 4L + 256L * 320L * 4L;
        private readonly LightstormCompleteCatalog029 catalog; private readonly LightstormRoleController029 roles; private readonly bool ownRoles;
        /// <summary>
        /// One quad per module role, keyed by role. Render looks roles up here, so every role it
        /// resolves must be one that the constructor built.
        /// </summary>
        private readonly Dictionary<StaffRoleRef029, Mesh> quads = new Dictionary<StaffRoleRef029, Mesh>();
        private readonly Matrix4x4 projection;
        /// <summary>
        /// One property block per draw slot, so the five draws in one command buffer each keep
        /// their own texture and matrix.
        /// </summary>
        private readonly MaterialPropertyBlock[] draws = new MaterialPropertyBlock[5];
        private readonly MaterialPropertyBlock bodyBlock = new MaterialPropertyBlock();
        private readonly MaterialPropertyBlock outlineBlock = new MaterialPropertyBlock();
        private readonly MaterialPropertyBlock shadowBlock = new MaterialPropertyBlock();
        private Material material; private CommandBuffer commands; private RenderTexture premultiplied; private Texture2D proxy;
        /// <summary>
        /// articulatedBody and the two leg meshes belong to articulatedRole, and they are rebuilt
        /// together when the body role changes.
        /// </summary>
        private bool disposed; private Mesh articulatedBody; private StaffRoleRef029 articulatedRole; private readonly Mesh[] reviewLegs = new Mesh[2];
        /// <summary>
        /// Index-aligned arrays for the articulated body: rest positions, the leg owner of each
        /// vertex (negative for the body), and the current deformed positions.
        /// </summary>
        private Vector2[] bodySources; private int[] bodyOwners; private Vector3[] bodyVertices;
        internal WholeFigureSurface029(LightstormCompleteCatalog029 p, Shader shader, LightstormRoleController029 roleController = null)
        {
            catalog = p ?? throw new ArgumentNullException("p"); if (shader == null || !shader.isSupported) throw new InvalidOperationException("Compositor unavailable");
            // The role controller is disposed along with this object only when it was created
            // here.
            roles = roleController ?? new LightstormRoleController029(null, catalog); ownRoles = roleController == null;
            // Orthographic space 256 wide and 320 tall, with y running from -64 to 256, which
            // matches the Surface size. The true flag adjusts it for drawing into a texture.
            projection = GL.GetGPUProjectionMatrix(Matrix4x4.Ortho(0, 256, -64, 256, -1, 1), true);
            // Any failure disposes whatever was created so far and rethrows.
            try {
                // Pass 0 draws the modules, and pass 1 is the blit from premultiplied into
                // Surface.
                material = new Material(shader) { hideFlags = HideFlags.HideAndDontSave }; if (material.passCount != 2) throw new InvalidOperationException("Expected004 two-pass shader");
                // premultiplied is four times the size of Surface in each direction, and the blit
                // samples it down.
                premultiplied = Target(1024, 1280, "Lightstorm029:premultiplied"); Surface = Target(256, 320, "Lightstorm029:wholeFigure");
                // A transparent texture the size of Surface, uploaded and then made non-readable.
                // It only gives Visual its size and pivot.
                proxy = new Texture2D(256, 320, TextureFormat.RGBA32, false, false) { name = "Lightstorm029:geometryOnly", hideFlags = HideFlags.HideAndDontSave }; proxy.SetPixels32(new Color32[256 * 320]); proxy.Apply(false, true);
                // Pivot (0.5, 0.275) at 1 pixel per unit puts the origin 128 px from the left and
                // 88 px up. In the ortho space, 88 px above y=-64 is y=24, which is why local
                // positions below subtract 128 and 24.
                Visual = Sprite.Create(proxy, new Rect(0, 0, 256, 320), new Vector2(0.5f, 0.275f), 1f, 0, SpriteMeshType.FullRect); Visual.name = "Lightstorm029:completeStaff028"; Visual.hideFlags = HideFlags.HideAndDontSave;
                commands = new CommandBuffer { name = "Lightstorm029:five complete own-view modules" };
                foreach (var role in roles.AllModules) {
                    var rect = role.LogicalTopDown; var atlas = role.AtlasTopDown;
                    // Converts top-down logical y into the bottom-up space of height 256. A rect
                    // at y=10 with height 20 gives t=226 and b=246.
                    float l = rect.x, r = rect.xMax, t = 256f - rect.yMax, b = 256f - rect.y;
                    float u0 = atlas.x / role.Texture.width, u1 = atlas.xMax / role.Texture.width;
                    // v uses the same flip, so each vertex samples the atlas row that matches its
                    // logical row.
                    float vTop = 1f - atlas.yMax / role.Texture.height, vBottom = 1f - atlas.y / role.Texture.height;
                    var mesh = new Mesh { name = "Lightstorm029:" + role.Name, hideFlags = HideFlags.HideAndDontSave }; quads.Add(role, mesh);
                    mesh.vertices = new[] { new Vector3(l, t, 0), new Vector3(r, t, 0), new Vector3(r, b, 0), new Vector3(l, b, 0) };
                    mesh.uv = new[] { new Vector2(u0, vTop), new Vector2(u1, vTop), new Vector2(u1, vBottom), new Vector2(u0, vBottom) };
                    // UploadMeshData(true) frees the CPU copy, so these quads cannot be edited
                    // later.
                    mesh.triangles = new[] { 0, 1, 2, 0, 2, 3 }; mesh.UploadMeshData(true);
                }
                for (int i = 0; i < 5; i++) { draws[i] = new MaterialPropertyBlock(); draws[i].SetTexture(Main, catalog.Texture); }
            } catch { Dispose(); throw; }
        }
        private static RenderTexture Target(int width, int height, string name)
        {
            var target = new RenderTexture(width, height, 0, RenderTextureFormat.ARGB32, RenderTextureReadWrite.sRGB) { name = name, antiAliasing = 1, useMipMap = false, autoGenerateMips = false }; target.filterMode = FilterMode.Bilinear; target.wrapMode = TextureWrapMode.Clamp; target.hideFlags = HideFlags.HideAndDontSave;
            // A failed allocation destroys the texture and throws, which the constructor's catch
            // turns into a full Dispose.
            if (!target.Create()) { UnityEngine.Object.Destroy(target); throw new InvalidOperationException("RT allocation failed"); }
            return target;
        }
        internal static Matrix4x4 BottomUp(StaffAffine029 m)
        {
            // Equals flipping y to 256−y, applying x' = Cx − Sy + X and y' = Sx + Cy + Y, then
            // flipping back. With C=1, S=0 and X=Y=0 it is the identity.
            var result = Matrix4x4.identity; result.m00 = (float)m.C; result.m01 = (float)m.S; result.m03 = (float)(m.X - 256.0 * m.S);
            result.m10 = (float)-m.S; result.m11 = (float)m.C; result.m13 = (float)(256.0 - 256.0 * m.C - m.Y); return result;
        }
        private Mesh BodyMesh016(StaffRoleRef029 role, LightstormMotion016 motion)
        {
            // Topology, UVs and leg meshes are rebuilt only when the body role differs from the
            // cached one. The leg meshes are dropped because they index the old vertices.
            if (articulatedRole != role) {
                if (articulatedBody) UnityEngine.Object.Destroy(articulatedBody);
                for (int i = 0; i < 2; i++) { if (reviewLegs[i]) UnityEngine.Object.Destroy(reviewLegs[i]); reviewLegs[i] = null; }
                var rect = role.LogicalTopDown; var atlas = role.AtlasTopDown;
                var topology = motion.BuildBodyTopology(rect); bodySources = topology.Source; bodyOwners = topology.Owner;
                int count = bodySources.Length; bodyVertices = new Vector3[count]; var uvs = new Vector2[count];
                var triangles = topology.Triangles;
                for (int i = 0; i < count; i++) {
                    var s = bodySources[i];
                    // Maps each logical source point into the atlas rect and flips v.
                    uvs[i] = new Vector2((atlas.x + s.x - rect.x) / role.Texture.width, 1f - (atlas.y + s.y - rect.y) / role.Texture.height);
                }
                articulatedBody = new Mesh { name = "Lightstorm016:reviewed coat and painted leg ownership", hideFlags = HideFlags.HideAndDontSave };
                // Marked dynamic because every call rewrites the vertices.
                articulatedBody.MarkDynamic(); articulatedBody.vertices = bodyVertices; articulatedBody.uv = uvs; articulatedBody.triangles = triangles; articulatedRole = role;
            }
            for (int i = 0; i < bodySources.Length; i++) {
                // A negative owner means the body. Any other value is passed to DeformLeg as the
                // leg index, and those are the same values the leg review matches on.
                var d = bodyOwners[i] < 0 ? motion.DeformBody(bodySources[i]) : motion.DeformLeg(bodyOwners[i], bodySources[i]);
                // Flips to bottom-up like the quads.
                bodyVertices[i] = new Vector3(d.x, 256 - d.y, 0);
            }
            articulatedBody.vertices = bodyVertices; articulatedBody.RecalculateBounds(); return articulatedBody;
        }
        internal void Render(int view, StaffPose029 pose, LightstormMotion016 motion = null)
        {
            if (disposed) throw new ObjectDisposedException("WholeFigureSurface029");
            // view must be 0..7, and the pose must carry exactly five affines, one per draw slot.
            LightstormCompleteCatalog029.Need(view >= 0 && view < 8 && pose != null && pose.Affines != null && pose.Affines.Length == 5, "Invalid complete figure sample");
            roles.EnsureCompletePose();
            // The active target and the sRGB write flag are saved and restored in finally, so
            // callers see them unchanged even on failure.
            var previous = RenderTexture.active; bool previousSrgb = GL.sRGBWrite;
            try {
                // sRGB writes are on only in linear color space with an sRGB target.
                GL.sRGBWrite = QualitySettings.activeColorSpace == ColorSpace.Linear && premultiplied.sRGB;
                // Clears color only; the targets have no depth buffer.
                commands.Clear(); commands.SetRenderTarget(premultiplied); commands.ClearRenderTarget(false, true, Color.clear);
                // LocalPaintBounds starts at the first placed point with zero size, then grows to
                // enclose every later point.
                bool first = true;
                for (int i = 0; i < 5; i++) {
                    // Slot 0 is the pose's body; slots 1 to 4 are the view's limb modules.
                    var role = roles.Resolve(i == 0 ? pose.Body : catalog.LimbModules[view, i - 1]);
                    // With motion, the body draws the deformed mesh; otherwise every slot draws a
                    // plain quad.
                    var mesh = i == 0 && motion != null ? BodyMesh016(role, motion) : quads[role]; draws[i].SetTexture(Main, role.Texture);
                    draws[i].SetMatrix(Mvp, projection * BottomUp(pose.Affines[i])); commands.DrawMesh(mesh, Matrix4x4.identity, material, 0, 0, draws[i]);
                    var rect = role.LogicalTopDown;
                    if (i == 0 && motion != null) {
                        // bodyVertices are already flipped by BodyMesh016, so the same bottom-up
                        // affine the draw uses is applied here, then the pivot offset is removed.
                        var bodyAffine = BottomUp(pose.Affines[i]);
                        foreach (var sourceVertex in bodyVertices) {
                            var placed = bodyAffine.MultiplyPoint3x4(sourceVertex);
                            var protectedBounds = new Vector3(placed.x - 128, placed.y - 24, 0);
                            if (first) { LocalPaintBounds = new Bounds(protectedBounds, Vector3.zero); first = false; }
                            else LocalPaintBounds.Encapsulate(protectedBounds);
                        }
                        continue;
                    }
                    // Corners in the order (x,y), (xMax,y), (xMax,yMax), (x,yMax). Each is placed
                    // with the top-down affine and converted with the same offsets as LocalTip.
                    for (int j = 0; j < 4; j++) {
                        var source = new Vector2(j == 0 || j == 3 ? rect.x : rect.xMax, j < 2 ? rect.y : rect.yMax);
                        var point = LightstormMotion016.Apply(pose.Affines[i], source);
                        var protectedBounds = new Vector3(point.x - 128, 256 - 24 - point.y, 0);
                        if (first) { LocalPaintBounds = new Bounds(protectedBounds, Vector3.zero); first = false; }
                        else LocalPaintBounds.Encapsulate(protectedBounds);
                    }
                }
                // Runs the five draws now, before the blit reads premultiplied.
                Graphics.ExecuteCommandBuffer(commands);
                GL.sRGBWrite = QualitySettings.activeColorSpace == ColorSpace.Linear && Surface.sRGB;
                Graphics.Blit(premultiplied, Surface, material, 1);
                // Stored only after a successful draw. The review methods, LocalTip and LocalCap
                // read them.
                Pose = pose; Motion = motion; RenderCalls++;
            } finally { GL.sRGBWrite = previousSrgb; RenderTexture.active = previous; }
        }
        internal StaffRoleRef029 RoleForReview016(int view, int role)
        {
            // Requires an earlier Render, since it reuses that pose's body.
            if (disposed || Pose == null || role < 0 || role >= 5) throw new InvalidOperationException("Role review requires a live complete pose");
            return roles.Resolve(role == 0 ? Pose.Body : catalog.LimbModules[view, role - 1]);
        }
        /// <summary>
        /// The five roles Render draws for this view and pose, in its order: the body, then the
        /// four limb modules.
        /// </summary>
        internal List<object> SelectedRolesForReview(int view, StaffPose029 pose)
        {
            var result = new List<object>();
            for (int i = 0; i < 5; i++) {
                var role = roles.Resolve(i == 0 ? pose.Body : catalog.LimbModules[view, i - 1]);
                // Each entry holds the role name and its default and selected logical RGBA hashes.
                result.Add(new Dictionary<string, object> { { "name", role.Name }, { "default_logical_rgba_sha256", role.DefaultLogicalRgbaSha }, { "selected_logical_rgba_sha256", role.LogicalRgbaSha } });
            }
            return result;
        }
        internal void RenderRoleForReview016(int view, int role)
        {
            // Draws only that role's plain quad with the stored pose and replaces Surface's
            // contents, so the body is drawn undeformed here.
            var selected = RoleForReview016(view, role);
            var previous = RenderTexture.active; bool previousSrgb = GL.sRGBWrite;
            try {
                GL.sRGBWrite = QualitySettings.activeColorSpace == ColorSpace.Linear && premultiplied.sRGB;
                commands.Clear(); commands.SetRenderTarget(premultiplied); commands.ClearRenderTarget(false, true, Color.clear);
                draws[role].SetTexture(Main, selected.Texture); draws[role].SetMatrix(Mvp, projection * BottomUp(Pose.Affines[role]));
                commands.DrawMesh(quads[selected], Matrix4x4.identity, material, 0, 0, draws[role]);
                Graphics.ExecuteCommandBuffer(commands);
                GL.sRGBWrite = QualitySettings.activeColorSpace == ColorSpace.Linear && Surface.sRGB;
                Graphics.Blit(premultiplied, Surface, material, 1);
            } finally { GL.sRGBWrite = previousSrgb; RenderTexture.active = previous; }
        }
        internal void RenderPaintedLegForReview016(int view, int side)
        {
            // Needs the motion stored by the last Render, and side must be 0 or 1.
            if (disposed || Motion == null || side < 0 || side > 1) throw new InvalidOperationException("Painted leg review requires the live articulated body");
            // Re-deforms the body with the stored motion, so bodyVertices are current before the
            // leg mesh takes them.
            var body = RoleForReview016(view, 0); var mesh = BodyMesh016(body, Motion);
            if (!reviewLegs[side]) {
                var triangles = mesh.triangles; var subset = new List<int>();
                // Keeps only triangles whose three vertices all belong to this leg.
                for (int i = 0; i < triangles.Length; i += 3) if (bodyOwners[triangles[i]] == side && bodyOwners[triangles[i + 1]] == side && bodyOwners[triangles[i + 2]] == side) { subset.Add(triangles[i]); subset.Add(triangles[i + 1]); subset.Add(triangles[i + 2]); }
                reviewLegs[side] = new Mesh { name = "Lightstorm016:isolated genuine leg " + side, hideFlags = HideFlags.HideAndDontSave };
                // Shares the body's vertex array and UVs so the vertex indices stay valid; later
                // calls only refresh the positions.
                reviewLegs[side].MarkDynamic(); reviewLegs[side].vertices = bodyVertices; reviewLegs[side].uv = mesh.uv; reviewLegs[side].triangles = subset.ToArray();
            } else reviewLegs[side].vertices = bodyVertices;
            var previous = RenderTexture.active; bool previousSrgb = GL.sRGBWrite;
            try {
                GL.sRGBWrite = QualitySettings.activeColorSpace == ColorSpace.Linear && premultiplied.sRGB;
                commands.Clear(); commands.SetRenderTarget(premultiplied); commands.ClearRenderTarget(false, true, Color.clear);
                draws[0].SetTexture(Main, body.Texture); draws[0].SetMatrix(Mvp, projection * BottomUp(Pose.Affines[0]));
                commands.DrawMesh(reviewLegs[side], Matrix4x4.identity, material, 0, 0, draws[0]);
                Graphics.ExecuteCommandBuffer(commands);
                GL.sRGBWrite = QualitySettings.activeColorSpace == ColorSpace.Linear && Surface.sRGB;
                Graphics.Blit(premultiplied, Surface, material, 1);
            } finally { GL.sRGBWrite = previousSrgb; RenderTexture.active = previous; }
        }
        private void BindOne(SpriteRenderer r, MaterialPropertyBlock b)
        {
            // Reads the existing block first so other properties survive, then points _MainTex at
            // Surface with its texel size. The sprite becomes Visual for its size and pivot.
            if (!r) return; r.sprite = Visual; r.GetPropertyBlock(b); b.SetTexture(Main, Surface); b.SetVector(Texel, TexelSize); b.SetFloat(External, 0); r.SetPropertyBlock(b);
        }
        internal void Bind(SpriteRenderer body, SpriteRenderer outline, SpriteRenderer shadow)
        {
            if (disposed || !Visual || !Surface || !body || !outline || !shadow) throw new InvalidOperationException("Complete029 body/outline/shadow binding required");
            // All three renderers are required; BindCalls counts successful bindings.
            BindOne(body, bodyBlock); BindOne(outline, outlineBlock); BindOne(shadow, shadowBlock); BindCalls++;
        }
        internal static void RestoreCurrent(SpriteRenderer r, MaterialPropertyBlock b)
        {
            // Undoes BindOne's texture override using the renderer's current sprite texture. A
            // 512x256 texture gives a texel size of (1/512, 1/256, 512, 256).
            if (!r || !r.sprite) return; var tex = r.sprite.texture; r.GetPropertyBlock(b); b.SetTexture(Main, tex); b.SetVector(Texel, new Vector4(1f / tex.width, 1f / tex.height, tex.width, tex.height)); b.SetFloat(External, 0); r.SetPropertyBlock(b);
        }
        /// <summary>
        /// Needs a Render first. A tip at (128, 232) in top-down coordinates maps to (0,0,0), the
        /// sprite pivot.
        /// </summary>
        internal Vector3 LocalTip { get { return new Vector3(Pose.Tip.x - 128, 256 - 24 - Pose.Tip.y, 0); } }
        internal Vector3 LocalCap { get { return new Vector3(Pose.Cap.x - 128, 256 - 24 - Pose.Cap.y, 0); } }
        public void Dispose()
        {
            // Repeated calls do nothing, and the finally clears references even if a destroy
            // throws.
            if (disposed) return; disposed = true;
            try {
                Pose = null; Motion = null; if (commands != null) commands.Release(); commands = null;
                // Release frees the GPU memory before the object is destroyed.
                if (premultiplied) { premultiplied.Release(); UnityEngine.Object.Destroy(premultiplied); }
                if (Surface) { Surface.Release(); UnityEngine.Object.Destroy(Surface); }
                if (Visual) UnityEngine.Object.Destroy(Visual); if (proxy) UnityEngine.Object.Destroy(proxy); if (material) UnityEngine.Object.Destroy(material);
                if (articulatedBody) UnityEngine.Object.Destroy(articulatedBody); for (int i = 0; i < 2; i++) { if (reviewLegs[i]) UnityEngine.Object.Destroy(reviewLegs[i]); reviewLegs[i] = null; }
                foreach (var mesh in quads.Values) if (mesh) UnityEngine.Object.Destroy(mesh);
            } finally {
                quads.Clear(); bodySources = null; bodyOwners = null; bodyVertices = null; articulatedRole = null; articulatedBody = null;
                premultiplied = Surface = null; Visual = null; proxy = null; material = null; if (ownRoles) roles.Dispose();
            }
        }
    }
}
