/*
 * Builds a flat 65 by 65 vertex grid mesh and, on each Sample call, bends the vertices that lie
 * inside two tabled arm outlines so the arms swing in opposition while walking. The constructor
 * takes the arm table for the given kind and computes per-vertex swing (Counter) and lift (Lift)
 * factors for all eight directions, once per kind, in a static cache. It also builds the mesh with
 * its UVs and triangles. Sample combines those factors with a cosine of the walk phase and the
 * travel vector, then rewrites the mesh vertices; after Dispose, Sample can no longer be called.
 */
using System; using System.Collections.Generic; using UnityEngine;
namespace SeltaVik
{
    /// <summary>
    /// Reviewed 8-direction connected-arm walking exposure. Existing art remains;
    /// mesh positions alone acknowledge the source-given shoulders, elbows and palms.
    /// </summary>
    internal sealed class HumanArmMotion016 : IDisposable
    {
        /// <summary>
        /// Source coordinates run from 0 to 256 on both axes, with y growing downward; Height (260)
        /// flips source y into mesh y.
        /// </summary>
        const int Step = 4, Columns = 65, Height = Columns * Step;
        /// <summary>
        /// Eight source heights at which each arm's Left and Right edges are tabled; Weight
        /// interpolates between neighbouring entries.
        /// </summary>
        static readonly float[] Rows = { 78, 90, 104, 118, 134, 152, 170, 196 };
        static readonly Vector2[] Source = CreateSource();
        /// <summary>
        /// Static and keyed by kind, so all instances of one kind share the factors built by the
        /// first instance of that kind.
        /// </summary>
        static readonly Dictionary<string, Field[]> Cached = new Dictionary<string, Field[]>();
        const float Feather = 10f, Amplitude = 4f;
        /// <summary>
        /// End is the height where the arm fades out; Left and Right each hold eight x edges, one
        /// per entry of Rows.
        /// </summary>
        sealed class Arm { public Vector2 Shoulder, Elbow; public float End; public float[] Left, Right; }
        /// <summary>
        /// Counter is the signed scale of the sideways swing and Lift the scale of the upward lift,
        /// one entry per source vertex, for one direction.
        /// </summary>
        sealed class Field { internal readonly float[] Counter = new float[Source.Length], Lift = new float[Source.Length]; }
        readonly Vector3[] vertices = new Vector3[Source.Length];
        /// <summary>
        /// Indexed [direction, side]. Unset entries stay null and give zero weight; for example,
        /// lyra direction 2 has only side 0.
        /// </summary>
        readonly Arm[,] arms = new Arm[8, 2];
        readonly Field[] fields;
        internal Mesh Mesh { get; private set; }
        static float[] F(params float[] p) { return p; }
        static Arm A(float sx, float sy, float ex, float ey, float end, float[] left, float[] right)
        { return new Arm { Shoulder = new Vector2(sx, sy), Elbow = new Vector2(ex, ey), End = end, Left = left, Right = right }; }
        static Vector2[] CreateSource()
        {
            var p = new Vector2[Columns * Columns];
            // Row-major order: index r*65+c, x = column*4, y = row*4.
            for (int r = 0; r < Columns; r++) for (int c = 0; c < Columns; c++) p[r * Columns + c] = new Vector2(c * Step, r * Step);
            return p;
        }
        internal HumanArmMotion016(string kind)
        {
            // Null or any other kind throws before any state is built.
            if (kind != "lyra" && kind != "codebreaker") throw new ArgumentException("Reviewed human arm identity required");
            if (kind == "lyra")
            {
                arms[0,0] = A(96,89,85,122,182,F(87,81,77,73,70,70,71,71),F(105,105,101,99,97,91,90,90));
                arms[0,1] = A(152,89,162,123,183,F(144,147,149,150,151,154,155,155),F(161,169,173,175,178,178,177,177));
                arms[1,0] = A(99,91,90,121,174,F(88,83,78,76,72,71,73,73),F(110,109,103,101,98,93,92,92));
                arms[1,1] = A(150,93,158,122,174,F(142,144,147,150,150,150,152,152),F(159,168,173,175,176,175,174,174));
                arms[2,0] = A(118,91,108,122,182,F(112,105,99,92,84,76,74,74),F(133,134,127,120,111,104,101,101));
                arms[3,0] = A(104,91,96,122,188,F(96,91,87,83,78,74,71,71),F(117,116,113,107,104,101,100,100));
                arms[3,1] = A(166,139,166,148,174,F(158,158,158,158,158,156,156,156),F(179,179,179,179,179,178,178,178));
                arms[4,0] = A(98,91,90,124,185,F(89,86,81,78,76,75,75,75),F(109,110,107,105,102,97,96,96));
                arms[4,1] = A(157,93,166,124,187,F(147,149,150,151,152,154,155,155),F(166,172,177,178,180,181,180,180));
                arms[5,0] = A(98,136,98,146,168,F(86,86,86,86,86,87,88,88),F(110,110,110,110,110,109,108,108));
                arms[5,1] = A(151,91,158,123,184,F(141,141,141,144,153,161,163,163),F(167,167,169,171,178,184,183,183));
                arms[6,0] = A(126,91,126,120,181,F(116,115,114,113,114,116,117,117),F(139,143,144,143,142,141,141,141));
                arms[6,1] = A(151,117,159,136,181,F(144,144,144,146,151,157,158,158),F(166,166,167,172,180,184,183,183));
                arms[7,0] = A(98,91,87,122,186,F(88,83,78,73,70,70,72,72),F(110,110,105,101,98,92,92,92));
                arms[7,1] = A(151,91,162,122,184,F(142,145,149,151,153,154,155,155),F(160,169,174,177,180,181,180,180));
            }
            else
            {
                arms[0,0] = A(88,85,74,117,210,F(79,72,64,59,56,54,54,54),F(102,100,94,89,86,82,79,78));
                arms[0,1] = A(166,87,181,120,167,F(155,158,162,165,171,174,175,175),F(179,186,194,200,204,205,205,205));
                arms[1,0] = A(88,85,71,116,204,F(79,70,62,57,53,52,51,51),F(105,103,97,88,81,75,74,74));
                arms[1,1] = A(171,89,187,119,200,F(158,160,167,173,177,181,181,181),F(182,194,203,207,210,210,210,210));
                arms[2,0] = A(117,87,115,119,173,F(105,104,103,102,93,84,83,83),F(135,136,134,128,122,115,112,112));
                arms[2,1] = A(89,100,80,120,174,F(77,77,74,64,40,24,23,23),F(103,103,102,96,85,62,56,56));
                arms[3,0] = A(87,102,80,122,157,F(72,72,72,67,62,63,63,63),F(107,107,105,104,100,94,94,94));
                arms[3,1] = A(151,85,172,117,162,F(141,141,148,157,169,172,173,173),F(172,177,190,202,211,213,213,213));
                arms[4,0] = A(90,91,75,123,169,F(78,71,64,58,55,54,54,54),F(108,106,98,91,83,77,76,75));
                arms[4,1] = A(169,91,184,123,208,F(155,157,163,169,174,179,180,180),F(185,196,203,208,211,210,211,211));
                arms[5,0] = A(88,103,79,123,159,F(73,73,73,67,63,62,62,62),F(105,105,104,100,95,92,92,92));
                arms[5,1] = A(153,86,173,120,178,F(142,142,150,158,167,174,174,174),F(175,180,192,200,209,216,216,216));
                arms[6,0] = A(122,85,125,116,173,F(108,108,110,111,108,100,98,98),F(138,142,143,141,140,130,128,128));
                arms[6,1] = A(161,102,177,123,172,F(150,150,152,160,170,194,198,198),F(176,176,182,196,217,235,238,238));
                arms[7,0] = A(88,87,74,118,208,F(76,69,63,58,55,54,54,54),F(104,102,94,88,83,79,77,76));
                arms[7,1] = A(168,89,184,120,208,F(156,158,163,169,174,180,181,181),F(181,191,201,206,210,211,211,211));
            }
            if (!Cached.TryGetValue(kind, out fields))
            {
                fields = new Field[8];
                for (int d = 0; d < 8; d++)
                {
                    var f = fields[d] = new Field();
                    for (int i = 0; i < Source.Length; i++)
                    {
                        var p = Source[i];
                        float wl = Weight(p, arms[d,0]), wr = Weight(p, arms[d,1]);
                        // The arm with the larger weight owns the vertex, and ties go to side 0.
                        // Vertices outside both arms keep zero factors and never move.
                        int a = wl >= wr ? 0 : 1; float w = Mathf.Max(wl, wr);
                        if (w <= 0) continue;
                        var arm = arms[d,a];
                        // u ramps from shoulder height to elbow height, and s ramps over 25 units
                        // below the elbow. The counter magnitude is therefore 0 at the shoulder,
                        // w*0.55 at the elbow and w at 25 or more units below it. Lift exists only
                        // below the elbow, peaking at w*0.12.
                        float u = Mathf.SmoothStep(0, 1, Mathf.Clamp01((p.y - arm.Shoulder.y) / (arm.Elbow.y - arm.Shoulder.y)));
                        float s = Mathf.SmoothStep(0, 1, Mathf.Clamp01((p.y - arm.Elbow.y) / 25f));
                        // Side 0 gets a negative sign and side 1 a positive one, so the two arms
                        // move opposite ways along the same normal.
                        f.Counter[i] = (a == 0 ? -1 : 1) * w * (u * .55f + s * .45f);
                        f.Lift[i] = w * s * .12f;
                    }
                }
                Cached.Add(kind, fields);
            }
            // Each of the 64 by 64 quads becomes two triangles, which is six indices.
            var uvs = new Vector2[vertices.Length]; var triangles = new int[64 * 64 * 6];
            for (int r = 0; r < Columns; r++) for (int c = 0; c < Columns; c++) { int i = r * Columns + c;
                // Row 0 maps to v = 1, so the top of the source grid is the top of the texture.
                vertices[i] = new Vector3(c * Step, Height - r * Step, 0); uvs[i] = new Vector2(c / 64f, 1f - r / 64f); }
            int o = 0;
            for (int r = 0; r < 64; r++) for (int c = 0; c < 64; c++) { int i = r * Columns + c;
                triangles[o++] = i; triangles[o++] = i + Columns; triangles[o++] = i + 1;
                triangles[o++] = i + 1; triangles[o++] = i + Columns; triangles[o++] = i + Columns + 1; }
            // MarkDynamic suits the vertex rewrite done on every Sample; HideAndDontSave keeps the
            // mesh out of the hierarchy and scene saving.
            Mesh = new Mesh { name = kind + " connected walking arms016", hideFlags = HideFlags.HideAndDontSave };
            Mesh.MarkDynamic(); Mesh.vertices = vertices; Mesh.uv = uvs; Mesh.triangles = triangles;
        }
        static float Weight(Vector2 p, Arm a)
        {
            if (a == null || p.y < a.Shoulder.y || p.y > a.End) return 0;
            // Picks the Rows segment containing p.y; the cap at 6 keeps i+1 in range. For p.y =
            // 100 the loop stops at i = 1, and t = (100-90)/14 ≈ 0.71.
            int i = 0; while (i < 6 && p.y > Rows[i + 1]) i++;
            float t = Mathf.Clamp01((p.y - Rows[i]) / (Rows[i + 1] - Rows[i]));
            float left = Mathf.Lerp(a.Left[i], a.Left[i + 1], t), right = Mathf.Lerp(a.Right[i], a.Right[i + 1], t);
            // Reaches 1 only when the point is at least 10 units inside both interpolated edges; a
            // point outside either edge gives 0.
            float horizontal = Mathf.SmoothStep(0, 1, Mathf.Clamp01(Mathf.Min(p.x - left, right - p.x) / Feather));
            float shoulder = Mathf.SmoothStep(0, 1, Mathf.Clamp01((p.y - a.Shoulder.y) / 18f));
            // The shoulder ramp spans 18 units below the shoulder and the tip ramp the last 14
            // units above End; the product stays within 0..1.
            float tip = Mathf.SmoothStep(0, 1, Mathf.Clamp01((a.End - p.y) / 14f));
            return horizontal * shoulder * tip;
        }
        internal void Sample(int direction, float phase, Vector2 travel)
        {
            if (direction < 0 || direction >= 8 || float.IsNaN(phase) || float.IsInfinity(phase)) throw new ArgumentException("Valid walking arm pose required");
            // Phase 0 gives motion 4 and lift 4, phase 0.25 gives motion about 0, and phase 0.5
            // gives motion -4 with lift 4 again, so lift peaks twice per cycle.
            float motion = Mathf.Cos(phase * Mathf.PI * 2) * Amplitude, lift = Mathf.Abs(motion);
            // Negating y matches the downward source axis. Vectors longer than 1 are cut to unit
            // length; shorter ones are kept, so slower travel swings less.
            var normal = new Vector2(travel.x, -travel.y); if (normal.sqrMagnitude > 1) normal.Normalize();
            var f = fields[direction];
            for (int i = 0; i < Source.Length; i++)
            {
                // At phase 0 with travel (1,0), a fully weighted side-1 hand vertex moves +4 in x,
                // while the matching side-0 vertex moves -4. Lift subtracts 0.48 from source y,
                // which shows as upward after the flip.
                var p = Source[i] + normal * (motion * f.Counter[i]) + new Vector2(0, -lift * f.Lift[i]);
                vertices[i] = new Vector3(p.x, Height - p.y, 0);
            }
            // Bounds are recomputed because the vertices moved and the old bounds would no longer
            // enclose them.
            Mesh.vertices = vertices; Mesh.RecalculateBounds();
        }
        public void Dispose()
        {
            // Unity's bool conversion is false for an already destroyed mesh. Nulling Mesh makes a
            // second Dispose do nothing, and Sample must not be called afterwards.
            if ((UnityEngine.Object)Mesh) UnityEngine.Object.Destroy(Mesh); Mesh = null;
        }
    }
}
