/*
 * Renders a walking pose for the "lyra" and "codebreaker" hero kinds into an offscreen texture
 * that sprite renderers can show in place of their own frames. The constructor checks the sprite
 * set and its atlas, takes the first idle frame of each of the eight views, and allocates a
 * material, two render targets, a transparent proxy sprite and the meshes. Each RenderSample call
 * bends two leg strip meshes by walk phase and records them, plus either an attack upper body or
 * the arm-motion mesh, into a command buffer aimed at a double-size premultiplied target. It then
 * blits that into Surface. Bind then points renderers at Surface, or back at their own textures
 * once Visible is false. Dispose frees everything and updates the static live counters.
 */
using System;
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.Rendering;

namespace SeltaVik {
    // Walking presentation for rendered human heroes. Each view's exact idle frame stays
    // the source. Its legs are redrawn as hip/knee/ankle meshes that follow the walk
    // phase, and idle arms follow their own motion. While attacking, the authored upper
    // body is composed above the hips instead. The premultiplied result is resolved into
    // a straight-alpha surface that is bound to the hero's renderers.
    internal sealed class HumanWalkPresentation005 : IDisposable {
        internal bool Visible { get; private set; }
        internal Sprite Visual { get; private set; }
        internal RenderTexture Surface { get; private set; }
        internal Vector2 LeftFoot { get; private set; }
        internal Vector2 RightFoot { get; private set; }
        internal Vector2 LeftGroundFoot { get; private set; }
        internal Vector2 RightGroundFoot { get; private set; }
        internal Vector2 LeftSourceFoot { get; private set; }
        internal Vector2 RightSourceFoot { get; private set; }
        internal bool LeftStance { get; private set; }
        internal bool RightStance { get; private set; }
        /// <summary>
        /// The two 256x320 RGBA buffers are Surface and the proxy texture, and the 512x640 one is
        /// the premultiplied target: 655360 + 1310720 = 1966080 bytes.
        /// </summary>
        internal long CapacityBytes { get { return 256 * 320 * 4 * 2 + 512 * 640 * 4; } }
        /// <summary>
        /// Counters shared by every instance; the constructor adds to them only after all
        /// allocations succeed, and Dispose subtracts.
        /// </summary>
        internal static int LiveSurfaces { get; private set; }
        internal static long LiveCapacity { get; private set; }
        private const int Canvas = 256;
        private const int SurfaceHeight = 320;
        private static readonly string[] Views = {"S", "SW", "W", "NW", "N", "NE", "E", "SE"};
        /// <summary>
        /// The index matches Views. RenderSample uses an entry when the caller gives no travel
        /// direction, and negates it for a backstep.
        /// </summary>
        private static readonly Vector2[] Directions = {Vector2.down, new Vector2(-1f, -1f).normalized, Vector2.left, new Vector2(-1f, 1f).normalized, Vector2.up, new Vector2(1f, 1f).normalized, Vector2.right, new Vector2(1f, -1f).normalized};
        /// <summary>
        /// Canvas pixel rows, counted from the top of the 256-pixel idle frame, at which each leg's
        /// left and right edges are sampled. They give eight vertex pairs, so seven quads per leg.
        /// </summary>
        private static readonly float[] Rows = {144, 152, 168, 184, 200, 216, 232, 240};
        private static readonly int Main = Shader.PropertyToID("_MainTex");
        private static readonly int Texel = Shader.PropertyToID("_MainTex_TexelSize");
        private static readonly int External = Shader.PropertyToID("_EnableExternalAlpha");
        private static readonly int Mvp = Shader.PropertyToID("_WalkMvp");
        private static readonly int SourceUV = Shader.PropertyToID("_SourceUV");
        private static readonly int Bounds = Shader.PropertyToID("_SourceBounds");
        private static readonly int Clip = Shader.PropertyToID("_ClipPixels");
        private static readonly int Erase = Shader.PropertyToID("_EraseLegs");
        private static readonly int LegA = Shader.PropertyToID("_LegA");
        private static readonly int LegB = Shader.PropertyToID("_LegB");
        private static readonly int Sway = Shader.PropertyToID("_UpperSway");
        private readonly HashSet<Sprite> admitted = new HashSet<Sprite>();
        private readonly Sprite[] idle = new Sprite[8];
        private readonly LegShape[,] shapes = new LegShape[8, 2];
        /// <summary>
        /// Per-leg vertex and UV buffers. Limb rewrites them in place on every sample and reassigns
        /// them to the matching mesh in legs.
        /// </summary>
        private readonly Vector3[][] vertices = {new Vector3[Rows.Length * 2], new Vector3[Rows.Length * 2]};
        private readonly Vector2[][] coordinates = {new Vector2[Rows.Length * 2], new Vector2[Rows.Length * 2]};
        private readonly Mesh[] legs = new Mesh[2];
        /// <summary>
        /// Consumed in order through `used`, which resets on each sample. A sample issues at most
        /// five draws: two legs plus up to three attack layers.
        /// </summary>
        private readonly MaterialPropertyBlock[] draws = {new MaterialPropertyBlock(), new MaterialPropertyBlock(), new MaterialPropertyBlock(), new MaterialPropertyBlock(), new MaterialPropertyBlock(), new MaterialPropertyBlock()};
        /// <summary>
        /// One block each for the body, outline and shadow renderers passed to Bind.
        /// </summary>
        private readonly MaterialPropertyBlock[] bindings = {new MaterialPropertyBlock(), new MaterialPropertyBlock(), new MaterialPropertyBlock()};
        private string kind; private SpriteSet source; private Matrix4x4 projection;
        private Material material; private Mesh figure; private Texture2D proxy;
        private HumanArmMotion016 arms; private CommandBuffer commands; private RenderTexture premul; private bool disposed, counted; private int used;

        private static float[] F(params float[] values) { return values; }
        /// <summary>
        /// Takes hip, knee and sole positions plus the per-row left and right edge x values.
        /// LegShape derives the ankle.
        /// </summary>
        private static LegShape Shape(float hx, float hy, float kx, float ky, float fx, float fy, float[] left, float[] right) {
            return new LegShape(new Vector2(hx, hy), new Vector2(kx, ky), new Vector2(fx, fy), left, right);
        }
        // Calibrated against each view's idle roots and whole native-legs canvas.
        private void CreateShapes() {
            // The constructor admits only two kinds, so the code after this block holds the
            // codebreaker tables.
            if (kind == "lyra") {
                shapes[0,0] = Shape(107,150,108,178,107,232, F(92,92,94,94,94,91,89,89), F(124,124,124,124,124,124,124,124));
                shapes[0,1] = Shape(137,150,142,178,151,231, F(124,124,124,124,124,124,124,124), F(152,155,154,158,161,166,168,168));
                shapes[1,0] = Shape(117,150,120,180,112,231, F(101,101,104,105,105,89,89,89), F(133,133,133,135,134,134,134,134));
                shapes[1,1] = Shape(141,150,145,178,154,221, F(133,133,133,135,134,134,134,134), F(158,156,153,164,174,173,173,173));
                shapes[2,0] = Shape(110,150,111,183,105,232, F(96,95,92,95,98,82,82,82), F(124,124,128,128,128,131,131,131));
                shapes[2,1] = Shape(134,150,145,181,153,221, F(124,124,128,128,128,131,131,131), F(148,148,149,160,165,173,173,173));
                shapes[3,0] = Shape(109,150,111,183,105,232, F(93,90,93,96,96,82,82,82), F(124,124,126,129,132,130,130,130));
                shapes[3,1] = Shape(139,150,150,180,154,227, F(124,124,126,129,132,130,130,130), F(152,153,155,166,169,173,173,173));
                shapes[4,0] = Shape(114,150,114,182,112,232, F(98,98,100,100,100,98,98,98), F(130,130,130,130,130,130,130,130));
                shapes[4,1] = Shape(144,150,143,182,143,232, F(130,130,130,130,130,130,130,130), F(161,160,156,157,156,158,160,160));
                shapes[5,0] = Shape(121,150,111,180,102,230, F(92,92,103,92,88,81,81,81), F(135,135,134,128,126,126,126,126));
                shapes[5,1] = Shape(153,150,146,183,152,232, F(135,135,134,128,126,126,126,126), F(173,171,166,162,161,175,175,175));
                shapes[6,0] = Shape(118,150,110,183,104,230, F(104,101,105,94,87,80,80,80), F(132,132,131,130,129,127,127,127));
                shapes[6,1] = Shape(144,150,146,183,153,231, F(132,132,131,130,129,127,127,127), F(157,158,165,161,160,177,177,177));
                shapes[7,0] = Shape(112,150,106,179,98,231, F(96,96,96,89,85,81,81,81), F(128,128,127,125,122,122,122,122));
                shapes[7,1] = Shape(143,150,144,182,154,231, F(128,128,127,125,122,122,122,122), F(157,158,160,160,161,174,174,174));
                return;
            }
            shapes[0,0] = Shape(110,149,101,176,81,232, F(88,84,82,74,70,61,61,61), F(131,131,125,116,109,104,104,104));
            shapes[0,1] = Shape(156,149,163,177,177,229, F(131,134,144,151,156,157,157,157), F(175,177,177,184,188,195,197,197));
            shapes[1,0] = Shape(107,149,96,176,79,231, F(84,81,79,73,68,59,59,59), F(129,129,116,108,101,100,100,100));
            shapes[1,1] = Shape(154,149,162,177,176,229, F(129,130,138,145,151,156,156,156), F(175,177,176,182,187,194,194,194));
            shapes[2,0] = Shape(106,149,96,176,87,232, F(83,83,78,81,80,60,60,60), F(126,125,119,119,119,119,119,119));
            shapes[2,1] = Shape(143,149,159,176,178,217, F(126,126,136,151,154,154,154,154), F(157,165,178,185,194,197,197,197));
            shapes[3,0] = Shape(108,148,96,176,78,225, F(88,87,77,69,61,58,58,58), F(130,126,120,111,105,100,100,100));
            shapes[3,1] = Shape(155,148,169,176,177,231, F(130,135,145,149,154,155,155,155), F(181,178,184,188,189,197,198,198));
            shapes[4,0] = Shape(113,149,101,176,82,228, F(87,84,81,73,68,62,62,62), F(133,133,124,113,105,100,100,100));
            shapes[4,1] = Shape(157,149,166,176,176,232, F(133,134,144,149,156,158,158,158), F(178,179,182,188,188,194,195,195));
            shapes[5,0] = Shape(109,150,96,176,78,225, F(90,90,79,71,59,55,55,55), F(131,131,121,109,102,101,101,101));
            shapes[5,1] = Shape(158,150,168,176,174,232, F(131,132,147,146,149,149,149,149), F(184,185,185,184,183,201,202,202));
            shapes[6,0] = Shape(108,150,103,175,83,232, F(91,89,83,72,65,58,58,58), F(132,132,125,113,106,106,106,106));
            shapes[6,1] = Shape(150,150,160,177,177,230, F(132,132,142,139,145,145,145,145), F(162,171,177,177,177,197,198,198));
            shapes[7,0] = Shape(111,149,98,176,82,232, F(86,81,82,74,71,64,64,64), F(129,129,123,114,109,104,104,104));
            shapes[7,1] = Shape(152,149,161,176,178,232, F(129,129,140,147,154,157,157,157), F(174,175,180,184,187,198,200,200));
        }
        /// <summary>
        /// Throws when the kind, sprite set, atlas, any exact idle view, the shader or a render
        /// target is unusable. Once allocation starts, a failure disposes whatever was already
        /// created.
        /// </summary>
        internal HumanWalkPresentation005(string heroKind, SpriteSet spriteSet) {
            if ((heroKind != "lyra" && heroKind != "codebreaker") || spriteSet == null || spriteSet.PaintedHero027 ||
                !spriteSet.rendered) throw new ArgumentException("Accepted human walking source required");
            kind = heroKind; source = spriteSet;
            // The atlas must be exactly 2048x3072, and every idle view frame must be cut from this
            // same texture.
            Texture2D sourceAtlas = Resources.Load<Texture2D>("characters/rendered/" + kind + "/atlas");
            if (sourceAtlas == null || sourceAtlas.width != 2048 || sourceAtlas.height != 3072)
                throw new InvalidOperationException("Human walk source atlas unavailable");
            for (int view = 0; view < Views.Length; view++) {
                Clip idleClip;
                if (!source.TryGetExact("idle", Views[view], out idleClip) || idleClip.frames.Length == 0 ||
                    !ValidCanvas(idleClip.frames[0]) || idleClip.frames[0].texture != sourceAtlas)
                    throw new InvalidOperationException("Human walk exact idle view unavailable");
                idle[view] = idleClip.frames[0];
            }
            // Every 256-pixel canvas frame from every clip is recorded, so RenderSample can refuse
            // action sprites that come from another set.
            foreach (Clip clip in source.clips.Values) foreach (Sprite frame in clip.frames) if (ValidCanvas(frame)) admitted.Add(frame);
            CreateShapes();
            // Canvas coordinates run 0..256 across and 0..320 up. The projection maps that area
            // onto the whole target whatever its pixel size, so in the 512x640 premul target each
            // canvas pixel covers 2x2 texels.
            projection = GL.GetGPUProjectionMatrix(Matrix4x4.Ortho(0, 256, 0, 320, -1, 1), true);
            try {
                Shader shader = Resources.Load<Shader>("equipment/HumanWalkPresentation005");
                if (shader == null || !shader.isSupported) throw new InvalidOperationException("Human walk shader unavailable");
                material = new Material(shader){hideFlags = HideFlags.HideAndDontSave};
                // Pass 0 draws each mesh layer and pass 1 does the premultiplied-to-straight blit,
                // so exactly two passes are required.
                if (material.passCount != 2) throw new InvalidOperationException("Human walk resolve contract");
                premul = Target(512, 640, "HumanWalk005 premul");
                Surface = Target(Canvas, SurfaceHeight, "HumanWalk005 straight");
                proxy = new Texture2D(Canvas, SurfaceHeight, TextureFormat.RGBA32, false, false){hideFlags = HideFlags.HideAndDontSave};
                // The proxy holds only cleared pixels. Apply with makeNoLongerReadable drops the
                // CPU copy; the visible pixels come from Surface through the property block in
                // Binding.
                proxy.SetPixels32(new Color32[Canvas * SurfaceHeight]); proxy.Apply(false, true);
                // The pivot height matches the idle frames: the canvas sits in the top 256 rows of
                // the 320 surface, so its bottom is at 64. The idle pivot is 24 above that, and 64
                // + 24 = 88 = 0.275 x 320. The extra 64 rows leave room for feet that travel below
                // the canvas.
                Visual = Sprite.Create(proxy, new Rect(0, 0, Canvas, SurfaceHeight), new Vector2(.5f, .275f), 1f, 0, SpriteMeshType.FullRect);
                Visual.name = kind + " articulated human walk005";
                figure = FigureMesh();
                arms = new HumanArmMotion016(kind);
                for (int index = 0; index < 2; index++) {
                    legs[index] = new Mesh { name = "HumanWalk005 limb", hideFlags = HideFlags.HideAndDontSave };
                    // MarkDynamic because Limb replaces these vertices on every sample.
                    legs[index].MarkDynamic(); legs[index].vertices = vertices[index]; legs[index].uv = coordinates[index];
                    int[] triangles = new int[(Rows.Length - 1) * 6]; Triangles(triangles); legs[index].triangles = triangles;
                }
                commands = new CommandBuffer{name = "HumanWalk005 accepted-pixel articulation"};
                // Set last, so a failed constructor never changes the static counters.
                counted = true; LiveSurfaces++; LiveCapacity += CapacityBytes;
            } catch { Dispose(); throw; }
        }
        /// <summary>
        /// An accepted frame is 256x256 at one pixel per unit with its pivot at (128, 24), the
        /// layout all leg tables assume.
        /// </summary>
        private static bool ValidCanvas(Sprite s) { return s != null && s.rect.width == 256 && s.rect.height == 256 && s.pivot == new Vector2(128, 24) && s.pixelsPerUnit == 1f; }
        private static RenderTexture Target(int width, int height, string label) {
            RenderTexture surface = new RenderTexture(width, height, 0, RenderTextureFormat.ARGB32, RenderTextureReadWrite.sRGB){name = label, antiAliasing = 1, useMipMap = false, autoGenerateMips = false};
            surface.filterMode = FilterMode.Bilinear; surface.wrapMode = TextureWrapMode.Clamp; surface.hideFlags = HideFlags.HideAndDontSave;
            // A target that fails to create is destroyed right away, so only successful targets
            // reach Dispose.
            if (!surface.Create()) { UnityEngine.Object.Destroy(surface); throw new InvalidOperationException("Human walk target allocation"); }
            return surface;
        }
        /// <summary>
        /// Builds a full-width strip covering the whole canvas, with vertex y flipped into surface
        /// space (320 - row) and v = 1 - row/256. UploadMeshData(true) discards the CPU copy, so
        /// this mesh cannot be edited afterwards.
        /// </summary>
        private static Mesh FigureMesh() {
            float[] rows = {0, 35, 90, 130, 144, 150, 256};
            Vector3[] vertices = new Vector3[rows.Length * 2]; Vector2[] coordinates = new Vector2[vertices.Length]; int[] triangles = new int[(rows.Length - 1) * 6];
            for (int row = 0; row < rows.Length; row++) for (int edge = 0; edge < 2; edge++) {
                int index = row * 2 + edge; vertices[index] = new Vector3(edge * Canvas, SurfaceHeight - rows[row], 0); coordinates[index] = new Vector2(edge, 1f - rows[row] / Canvas);
            }
            Triangles(triangles);
            Mesh mesh = new Mesh{hideFlags = HideFlags.HideAndDontSave, vertices = vertices, uv = coordinates, triangles = triangles}; mesh.UploadMeshData(true); return mesh;
        }
        /// <summary>
        /// Each row pair (i left, i+1 right) joins the next pair (i+2, i+3) with two triangles. The
        /// array length decides the quad count, for example 42 entries make 7 quads.
        /// </summary>
        private static void Triangles(int[] triangles) { for (int row = 0; row < triangles.Length / 6; row++) { int i = row * 2, t = row * 6; triangles[t]=i; triangles[t+1]=i+2; triangles[t+2]=i+1; triangles[t+3]=i+1; triangles[t+4]=i+2; triangles[t+5]=i+3; } }
        /// <summary>
        /// Packs the sprite rect as xy scale and zw offset within its texture. A 256x256 rect in
        /// the 2048x3072 atlas gives a scale of (0.125, 0.0833).
        /// </summary>
        private static Vector4 UV(Sprite frame) { return new Vector4(frame.rect.width / frame.texture.width, frame.rect.height / frame.texture.height, frame.rect.x / frame.texture.width, frame.rect.y / frame.texture.height); }
        /// <summary>
        /// Every draw uses pass 0 with an identity model matrix, because projection goes in through
        /// _WalkMvp. Both leg edge tables are sent with every layer, whatever the layer.
        /// </summary>
        private void Issue(Mesh mesh, Texture texture, Vector4 uv, Vector4 bounds, Vector4 clip, bool erase, LegShape a, LegShape b, float sway = 0f) {
            MaterialPropertyBlock p = draws[used++]; p.Clear(); p.SetMatrix(Mvp, projection); p.SetTexture(Main, texture); p.SetVector(SourceUV, uv); p.SetVector(Bounds, bounds); p.SetVector(Clip, clip); p.SetFloat(Erase, erase ? 1f : 0f); p.SetFloat(Sway, sway); p.SetVectorArray(LegA, a.Edges); p.SetVectorArray(LegB, b.Edges); commands.DrawMesh(mesh, Matrix4x4.identity, material, 0, 0, p);
        }
        // Moves a point from a source bone onto its target bone, rotating its horizontal
        // offset by the change in bone angle.
        private static Vector2 BonePoint(Vector2 p, Vector2 s0, Vector2 s1, Vector2 t0, Vector2 t1) {
            // Alpha is the point's height fraction along the source bone, and LerpUnclamped lets
            // rows beyond the bone ends extrapolate. The source bone must not be horizontal, since
            // its y difference is the divisor. Example: p (100,164) on bone (107,150)-(108,178)
            // gives alpha 0.5 and s (107.5,164).
            float alpha = (p.y - s0.y) / (s1.y - s0.y); Vector2 s = Vector2.LerpUnclamped(s0, s1, alpha), t = Vector2.LerpUnclamped(t0, t1, alpha);
            // Only the horizontal offset dx is carried over, rotated by the change in bone angle.
            // With an unchanged bone, rotation is 0 and the point keeps its offset of -7.5.
            float rotation = Mathf.Atan2((t1 - t0).y, (t1 - t0).x) - Mathf.Atan2((s1 - s0).y, (s1 - s0).x); float dx = p.x - s.x;
            return t + new Vector2(Mathf.Cos(rotation) * dx, Mathf.Sin(rotation) * dx);
        }
        // Travel is motion, not horizontal turning. Screen left/right therefore follows
        // the source sprite.
        private void Limb(int index, LegShape s, float phase, Vector2 travel, float cycle, out Vector2 foot, out Vector2 groundFoot, out bool stance) {
            // The first half of the phase is stance and the second half is swing, and t rescales
            // each half to 0..1.
            float p = Mathf.Repeat(phase, 1f); stance = p < .5f; float t = stance ? p * 2f : (p - .5f) * 2f;
            // Stride amplitude is a quarter of the cycle, capped per kind. Lyra's default 128
            // gives 32, and codebreaker's 144 hits its cap of 36.
            float scale = Mathf.Min(cycle * .25f, kind == "lyra" ? 32 : 36);
            // In stance the foot slides linearly from +scale to -scale along travel. In swing it
            // returns with smoothstep easing and a sine lift. At phase 0.75, t = 0.5, so along = 0
            // and the lift peaks at 14 (lyra) or 16.
            float along = stance ? Mathf.Lerp(scale, -scale, t) : Mathf.Lerp(-scale, scale, t * t * (3f - 2f * t)), lift = stance ? 0f : Mathf.Sin(t * Mathf.PI) * (kind == "lyra" ? 14 : 16);
            // Each limb's ground ray starts from a reference point a little along the
            // hip-to-sole line.
            float referenceHip = s.Hip.x + (s.Sole.x - s.Hip.x) * .28f;
            // Canvas y grows downward, so 232 is the ground row and the lift is subtracted to
            // raise the foot.
            groundFoot = new Vector2(referenceHip + travel.x * along, 232f - travel.y * along); foot = groundFoot - new Vector2(0, lift);
            // The hip stays at its source position. The ankle sits 16 above the foot and trails
            // against travel, and the knee is 45% of the way from hip to ankle, pushed along
            // travel and raised in proportion to the lift.
            Vector2 hip = s.Hip, ankle = foot + new Vector2(-travel.x * lift * .18f, -16f), knee = Vector2.Lerp(hip, ankle, .45f) + new Vector2(travel.x * lift * .45f, -lift * .18f);
            Vector3[] deformed = vertices[index]; Vector2[] uv = coordinates[index];
            for (int row = 0; row < Rows.Length; row++) for (int edge = 0; edge < 2; edge++) {
                // Edge 0 takes the row's left x and edge 1 its right x, at the fixed row height.
                int i = row * 2 + edge; Vector2 p0 = new Vector2(edge == 0 ? s.Edges[row].x : s.Edges[row].y, Rows[row]); Vector2 p1;
                // Rows above the knee follow the thigh.
                if (p0.y <= s.Knee.y) p1 = BonePoint(p0, s.Hip, s.Knee, hip, knee);
                // Rows down to the ankle follow the shin, the rest follow the foot; rows
                // from the ankle down keep their height relative to the sole.
                else if (p0.y <= s.Ankle.y) p1 = BonePoint(p0, s.Knee, s.Ankle, knee, ankle);
                else p1 = BonePoint(p0, s.Ankle, s.Sole, ankle, foot);
                // This stops the foot segment from stretching vertically, whatever rotation
                // BonePoint applied.
                if (p0.y >= s.Ankle.y) p1.y = foot.y + (p0.y - s.Sole.y);
                // The vertex moves, but its UV stays at the undeformed canvas position, so the
                // strip samples the original idle pixels.
                deformed[i] = new Vector3(p1.x, SurfaceHeight - p1.y, 0); uv[i] = new Vector2(p0.x / Canvas, 1f - p0.y / Canvas);
            }
            // Bounds are recomputed because the vertices can leave the previous area, for example
            // feet below the canvas.
            Mesh mesh = legs[index]; mesh.vertices = deformed; mesh.uv = uv; mesh.RecalculateBounds();
        }
        /// <summary>
        /// Returns false with Visible left false whenever the sample cannot be drawn. On success it
        /// fills the foot and stance outputs and sets Visible. Throws once disposed.
        /// </summary>
        internal bool RenderSample(string state, string dir, bool moving, bool attacking, Sprite action, float phase, bool backstep, float hipPixels, GearAtlasRef004 continuation = default, Vector2 travelDirection = default(Vector2), float cyclePixels = 0f) {
            Visible = false; if (disposed) throw new ObjectDisposedException("HumanWalkPresentation005");
            int view = Array.IndexOf(Views, dir);
            // Standing, death and hurt states, unknown views, and action frames not admitted at
            // construction all fall back to the caller's normal sprite.
            if (!moving || view < 0 || state == "death" || state == "hurt" || action == null || !admitted.Contains(action) ||
                !ValidCanvas(action) || float.IsNaN(phase) || float.IsInfinity(phase) ||
                float.IsNaN(hipPixels) || float.IsInfinity(hipPixels)) return false;
            LegShape left = shapes[view, 0], right = shapes[view, 1]; Sprite idleClip = idle[view];
            // The caller supplies the model-root travel and cycle; otherwise the view's
            // direction and the hero's default cycle are used.
            Vector2 travel = travelDirection.sqrMagnitude > .01f ? travelDirection.normalized : Directions[view] * (backstep ? -1 : 1);
            // A NaN cyclePixels fails the > 0 test, so it also selects the kind's default.
            float cycle = cyclePixels > 0f && !float.IsInfinity(cyclePixels) ? cyclePixels : kind == "lyra" ? 128f : 144f;
            Vector2 lf, lg, rf, rg; bool ls, rs;
            // The right leg is offset by half a cycle, so exactly one leg is in stance at any
            // phase.
            Limb(0, left, phase, travel, cycle, out lf, out lg, out ls); Limb(1, right, phase + .5f, travel, cycle, out rf, out rg, out rs);
            // The active target and sRGB write flag are saved here and restored in finally, even
            // if drawing throws.
            RenderTexture old = RenderTexture.active; bool oldSrgb = GL.sRGBWrite;
            try {
                used = 0; commands.Clear(); commands.SetRenderTarget(premul); commands.ClearRenderTarget(false, true, Color.clear);
                // sRGB conversion on write is enabled only for a linear project writing into an
                // sRGB target.
                GL.sRGBWrite = QualitySettings.activeColorSpace == ColorSpace.Linear && premul.sRGB;
                Vector4 idleUV = UV(idleClip), bounds = new Vector4(0, 0, 1, 1), clip = new Vector4(-1, -1, 257, 257);
                // Both legs are always drawn from the idle frame; their order depends on the view.
                int back = view >= 5 ? 1 : 0, front = 1 - back; LegShape frontShape = shapes[view, front], backShape = shapes[view, back];
                Issue(legs[front], idleClip.texture, idleUV, bounds, new Vector4(-1, Rows[0], 257, frontShape.Sole.y), false, left, right);
                Issue(legs[back], idleClip.texture, idleUV, bounds, new Vector4(-1, Rows[0], 257, backShape.Sole.y), false, left, right);
                if (attacking) {
                    // The seam row is 232 - hipPixels, clamped to 120..144; hipPixels 100 gives
                    // 132. The erase band spans both hips widened by 14 pixels.
                    float top = Mathf.Clamp(232 - hipPixels, 120, 144), x0 = Mathf.Min(left.Hip.x, right.Hip.x) - 14, x1 = Mathf.Max(left.Hip.x, right.Hip.x) + 14;
                    // The idle body is drawn with erase set across a band from 3 rows above the
                    // seam down to row 154.
                    Issue(figure, idleClip.texture, idleUV, bounds, new Vector4(x0, top - 3, x1, 154), true, left, right);
                    // The action frame is kept above top + 3, so the two layers overlap for six
                    // rows around the seam.
                    Issue(figure, action.texture, UV(action), bounds, new Vector4(-1, -1, 257, top + 3), false, left, right);
                    if (!continuation.Empty) Issue(figure, continuation.Texture, continuation.UV, continuation.Bounds, clip, false, left, right);
                } else {
                    // The arms are sampled with the same phase and travel before their mesh is
                    // drawn, so they stay in step with the legs.
                    arms.Sample(view, phase, travel);
                    // Outside attacks the idle body is drawn through the arm motion mesh.
                    Issue(arms.Mesh, idleClip.texture, idleUV, bounds, clip, true, left, right);
                }
                Graphics.ExecuteCommandBuffer(commands);
                GL.sRGBWrite = QualitySettings.activeColorSpace == ColorSpace.Linear && Surface.sRGB;
                // The resolve writes straight alpha into Surface. Foot and stance outputs are
                // published only after the draws run.
                Graphics.Blit(premul, Surface, material, 1); LeftFoot = lf; RightFoot = rf; LeftGroundFoot = lg; RightGroundFoot = rg; LeftSourceFoot = left.Sole; RightSourceFoot = right.Sole; LeftStance = ls; RightStance = rs;
                Visible = true; return true;
            } finally { GL.sRGBWrite = oldSrgb; RenderTexture.active = old; }
        }
        /// <summary>
        /// Hides the result without touching Surface; the next Bind restores each renderer's own
        /// texture.
        /// </summary>
        internal void Clear() { Visible = false; }
        private void Binding(SpriteRenderer renderer, MaterialPropertyBlock properties) {
            if (renderer == null) return;
            // Visible renderers show the proxy sprite but sample Surface, with a texel size
            // matching 256x320 rather than the proxy's own texture.
            if (Visible) { renderer.sprite = Visual; renderer.GetPropertyBlock(properties); properties.SetTexture(Main, Surface); properties.SetVector(Texel, new Vector4(1f / 256, 1f / 320, 256, 320)); properties.SetFloat(External, 0f); renderer.SetPropertyBlock(properties); return; }
            renderer.GetPropertyBlock(properties);
            // Restores the renderer's own sprite texture only when the block still references
            // Surface and the caller has already set a sprite other than the proxy. A renderer
            // still showing Visual is left unchanged.
            if (properties.GetTexture(Main) == Surface && renderer.sprite != null && renderer.sprite != Visual) { Texture2D t = renderer.sprite.texture; properties.SetTexture(Main, t); properties.SetVector(Texel, new Vector4(1f / t.width, 1f / t.height, t.width, t.height)); properties.SetFloat(External, 0f); renderer.SetPropertyBlock(properties); }
        }
        internal void Bind(SpriteRenderer body, SpriteRenderer outline, SpriteRenderer shadow) {
            // Does nothing after Dispose, so stale renderers keep whatever binding they last
            // received.
            if (disposed) return; Binding(body, bindings[0]); Binding(outline, bindings[1]); Binding(shadow, bindings[2]);
        }
        /// <summary>
        /// One static block shared by all calls; every call reads the renderer's block into it
        /// before writing it back.
        /// </summary>
        private static readonly MaterialPropertyBlock sourceBinding = new MaterialPropertyBlock();
        /// <summary>
        /// Unlike Binding, this always points the renderer at its own sprite texture, whether or
        /// not Surface was bound.
        /// </summary>
        internal static void RestoreSourceBinding(SpriteRenderer renderer) {
            if (renderer == null || renderer.sprite == null) return;
            Texture2D texture = renderer.sprite.texture;
            renderer.GetPropertyBlock(sourceBinding);
            sourceBinding.SetTexture(Main, texture); sourceBinding.SetVector(Texel, new Vector4(1f / texture.width, 1f / texture.height, texture.width, texture.height)); sourceBinding.SetFloat(External, 0f);
            renderer.SetPropertyBlock(sourceBinding);
        }
        internal static void RestoreSources(SpriteRenderer body, SpriteRenderer outline, SpriteRenderer shadow) {
            RestoreSourceBinding(body); RestoreSourceBinding(outline); RestoreSourceBinding(shadow);
        }
        /// <summary>
        /// Safe to call more than once. RenderSample throws and Bind returns after it, so the
        /// destroyed meshes are not used again.
        /// </summary>
        public void Dispose() {
            if (disposed) return; disposed = true; Visible = false;
            if (commands != null) { commands.Release(); commands = null; }
            if (arms != null) { arms.Dispose(); arms = null; }
            if (counted) { counted = false; LiveSurfaces--; LiveCapacity -= CapacityBytes; }
            // Render targets release their GPU memory before the object is destroyed.
            if (premul != null) { premul.Release(); UnityEngine.Object.Destroy(premul); }
            if (Surface != null) { Surface.Release(); UnityEngine.Object.Destroy(Surface); }
            if (Visual != null) UnityEngine.Object.Destroy(Visual);
            if (proxy != null) UnityEngine.Object.Destroy(proxy);
            if (figure != null) UnityEngine.Object.Destroy(figure);
            for (int index = 0; index < legs.Length; index++) if (legs[index] != null) UnityEngine.Object.Destroy(legs[index]);
            if (material != null) UnityEngine.Object.Destroy(material);
            premul = null; Surface = null; Visual = null; proxy = null; figure = null; material = null;
        }
        private sealed class LegShape {
            /// <summary>
            /// Edges packs x = left edge, y = right edge and z = row height for each row in Rows,
            /// so it can be sent as a vector array.
            /// </summary>
            internal Vector2 Hip, Knee, Ankle, Sole; internal readonly Vector4[] Edges = new Vector4[Rows.Length];
            internal LegShape(Vector2 hip, Vector2 knee, Vector2 sole, float[] left, float[] right) {
                // The ankle lies on the knee-to-sole line, 16 pixels above the sole. For knee
                // (108,178) and sole (107,232), the fraction is 38/54 ≈ 0.70, which gives about
                // (107.3, 216).
                Hip = hip; Knee = knee; Sole = sole; Ankle = Vector2.Lerp(knee, sole, (sole.y - 16 - knee.y) / (sole.y - knee.y));
                for (int row = 0; row < Rows.Length; row++) Edges[row] = new Vector4(left[row], right[row], Rows[row], 0);
            }
        }
    }
}
