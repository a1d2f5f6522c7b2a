using System.Collections.Generic;
using UnityEngine;

namespace SeltaVik
{
    // Procedurally baked sprites and the layered hostile effects built from them
    // (telegraphs, impacts, swings, muzzle flashes, trails and teleports).

    public static class HostileVfx
    {
        // ------------------------------------------------------------------ shared generators
        private static Sprite rim, fill, runes, pulse, slash, slashCore, shock, shockThin, crack, scorch, smoke, chunk,
                              spark, flare, ember, swirl, pillar, glow;
        private static readonly Dictionary<int, Sprite> wedges = new Dictionary<int, Sprite>();
        private static readonly Dictionary<int, Sprite> wedgeRims = new Dictionary<int, Sprite>();
        /// <summary>
        /// x and y are the impact position; z is the runner clock when it was recorded.
        /// </summary>
        private static readonly List<Vector3> recentImpacts4641 = new List<Vector3>();
        private static bool prewarmed;

        // RingSize is the enlargement required for a diameter-one ring to reach a stated true radius.
        public const float RimPeak = 0.935f;
        /// <summary>
        /// Each peak constant must match the Gaussian centre inside its sprite: PulsePeak for Pulse
        /// and ArcPeak for the wedge rim's arc. RingSize divides by it.
        /// </summary>
        public const float PulsePeak = 0.955f;
        public const float ArcPeak = 0.955f;
        public const float FillEdge = 0.96f;

        // Visual randomness uses a deterministic xorshift32 stream, not Unity's Random state.
        private const uint VisualRandomSeed221 = 1831565813u;
        /// <summary>
        /// One static stream feeds every effect, so the order of calls decides which numbers each
        /// effect gets. Adding or removing a Rand call shifts every later effect. The seed is
        /// nonzero, and xorshift never reaches zero from a nonzero state.
        /// </summary>
        private static uint visualRandomState221 = VisualRandomSeed221;

        // The annular telegraph rim peaks at RimPeak; the fill is a weathered disc just inside the sprite edge.
        public static Sprite Rim => rim != null ? rim : rim = Make(256, (u, v) =>
        {
            float r = Mathf.Sqrt(u * u + v * v);
            if (r > 1f) return 0f;
            float line = Gauss(r - RimPeak, 0.016f);
            float train = Gauss(r - RimPeak, 0.07f) * 0.45f;
            return line + train + Smooth(0.55f, RimPeak, r) * 0.08f;
        });

        public static Sprite Fill => fill != null ? fill : fill = Make(256, (u, v) =>
        {
            float r = Mathf.Sqrt(u * u + v * v);
            if (r > 0.985f) return 0f;
            // Alpha rises from 0.16 at the centre to 1.0 at the edge.
            float falloff = 0.16f + 0.84f * r * r * r;
            float moire = 0.74f + 0.26f * Mathf.Sin((u + v) * 42f);
            // wear spans about 0.78 to 1.22, so the product can pass 1 and is clamped in Make.
            float wear = 0.78f + 0.44f * Fbm(u * 3.2f + 11f, v * 3.2f + 3f, 3);
            return falloff * moire * wear * Smooth(0.985f, 0.93f, r);
        });

        // Thirty-six-slot procedural rune ring.
        public static Sprite Runes => runes != null ? runes : runes = Make(256, (u, v) =>
        {
            float r = Mathf.Sqrt(u * u + v * v);
            if (r < 0.66f || r > 0.92f) return 0f;
            // a runs 0..1 around the circle, starting at the -u axis.
            float a = (Mathf.Atan2(v, u) + Mathf.PI) / (2f * Mathf.PI);
            int slot = Mathf.FloorToInt(a * 36f);
            float local = a * 36f - slot;
            float frame = Gauss(r - 0.70f, 0.006f) * 0.55f + Gauss(r - 0.86f, 0.006f) * 0.55f;
            float station = Mathf.Abs(local - 0.5f) < 0.04f && r > 0.70f && r < 0.86f ? 0.7f : 0f;
            float rune = Hash(slot) > 0.35f && local > 0.14f && local < 0.86f
                ? Gauss(r - 0.78f, 0.022f) * (Hash(slot * 7 + 3) > 0.5f ? 1f : 0.55f)
                : 0f;
            // 72 ticks make two per rune slot.
            float ticks = Gauss(r - 0.895f, 0.008f) * (Mathf.Abs(Mathf.Repeat(a * 72f, 1f) - 0.5f) < 0.18f ? 0.8f : 0f);
            return Mathf.Max(Mathf.Max(frame, station), Mathf.Max(rune, ticks));
        });

        public static Sprite Pulse => pulse != null ? pulse : pulse = Make(256, (u, v) =>
        {
            float r = Mathf.Sqrt(u * u + v * v);
            return r > 1f ? 0f : Gauss(r - PulsePeak, 0.013f) + Gauss(r - PulsePeak, 0.04f) * 0.25f;
        });

        /// <summary>
        /// With radius 100 and PulsePeak 0.955 this gives 209.4, whose half of 104.7 times 0.955
        /// puts the bright line at exactly 100.
        /// </summary>
        public static Vector2 RingSize(float radius, float peak) => Vector2.one * radius * 2f / peak;

        public static Sprite Beam => beam != null ? beam : beam = Make(64, (u, v) =>
        {
            // Uniform along the cast direction, soft across its width.
            return Mathf.Exp(-v * v * 9f * 2.2f) * Smooth(1f, 0.94f, Mathf.Abs(u));
        });

        public static Sprite Glow => glow != null ? glow : glow = Make(128, (u, v) =>
        {
            float r = Mathf.Sqrt(u * u + v * v);
            return r > 1f ? 0f : Mathf.Pow(1f - r * r, 1.8f);
        });

        private static Sprite beam;

        // ---------------------------------------------------------------- hazard telegraphs
        // Cone telegraphs, cached per half-angle in whole degrees (15..175).
        public static Sprite WedgeFor(float halfDeg)
        {
            int key = Mathf.Clamp(Mathf.RoundToInt(halfDeg), 15, 175);
            // The null check also catches a sprite Unity has destroyed, which compares equal to
            // null, so it is baked again. The clamp bounds this cache to 161 keys.
            if (wedges.TryGetValue(key, out Sprite cached) && cached != null) return cached;
            float half = key * Mathf.Deg2Rad;
            return wedges[key] = Make(256, (u, v) =>
            {
                float r = Mathf.Sqrt(u * u + v * v);
                float ang = Mathf.Abs(Mathf.Atan2(v, u));
                // Atan2(v, u) is measured from +u, so the cone points along +x. Half-angles above
                // 90 degrees work because the absolute angle goes up to 180.
                if (r > 0.99f || ang > half) return 0f;
                float falloff = 0.18f + 0.82f * r * r;            // dim root, brightening toward the far edge
                float edge = Smooth(half, half - 0.1f, ang);      // hard-ish angular limit
                float etched = 0.76f + 0.24f * Mathf.Sin((u - v) * 40f);
                return falloff * edge * etched * Smooth(0.99f, 0.93f, r) * Smooth(0f, 0.14f, r);
            });
        }

        // The cone's outline: a bright arc at its far edge plus its two sides.
        public static Sprite WedgeRimFor(float halfDeg)
        {
            int key = Mathf.Clamp(Mathf.RoundToInt(halfDeg), 15, 175);
            if (wedgeRims.TryGetValue(key, out Sprite cached) && cached != null) return cached;
            float half = key * Mathf.Deg2Rad;
            return wedgeRims[key] = Make(256, (u, v) =>
            {
                float r = Mathf.Sqrt(u * u + v * v);
                float ang = Mathf.Abs(Mathf.Atan2(v, u));
                // The extra 0.05 rad lets the side glow spill just outside the cone, while the arc
                // is cut exactly at the half-angle.
                if (r > 1f || ang > half + 0.05f) return 0f;
                // 0.955 must stay equal to ArcPeak for ring-sizing math to land this arc on the
                // true radius.
                float arc = (Gauss(r - 0.955f, 0.014f) + Gauss(r - 0.955f, 0.05f) * 0.35f) * (ang < half ? 1f : 0f);
                // (ang - half) * r is roughly the perpendicular distance to the side line, so the
                // side stroke keeps an even width from root to rim instead of widening with r.
                float edges = Gauss((ang - half) * r, 0.012f) * Smooth(0.05f, 0.25f, r) * Smooth(0.99f, 0.9f, r) * 0.85f;
                return Mathf.Max(arc, edges);
            });
        }

        /// <summary>
        /// 58 degrees is among the prewarmed keys, so this never bakes during a fight after
        /// Prewarm.
        /// </summary>
        public static Sprite Wedge => WedgeFor(58f);
        public static Sprite WedgeRim => WedgeRimFor(58f);

        // ------------------------------------------------ boss strikes (telegraph and release)
        // Crescent sprites for melee strokes.
        public static Sprite Slash => slash != null ? slash : slash = Make(256, (u, v) =>
        {
            return Crescent(u, v, 0.035f, 0.14f, 1.25f);
        });

        public static Sprite SlashCore => slashCore != null ? slashCore : slashCore = Make(256, (u, v) =>
        {
            return Crescent(u, v, 0.010f, 0.035f, 1.6f);
        });

        // Shared crescent silhouette: an arc spanning -82..82 degrees that thickens and brightens
        // toward its leading end.
        private static float Crescent(float u, float v, float w0, float w1, float gain)
        {
            float r = Mathf.Sqrt(u * u + v * v);
            float deg = Mathf.Atan2(v, u) * Mathf.Rad2Deg;
            if (deg < -82f || deg > 82f) return 0f;
            // -82 degrees maps to 0 and 82 degrees maps to 1.
            float t = (deg + 82f) / 164f;                       // 0 trailing ... 1 leading
            // The width peaks near t = 0.43 and falls back to w0 once t reaches 1 / 1.15 ≈ 0.87.
            // Pow(t, 1.35) keeps the trailing end faint.
            float w = w0 + w1 * Mathf.Pow(Mathf.Sin(Mathf.PI * Mathf.Min(1f, t * 1.15f)), 0.8f);
            float arc = Gauss(r - (0.660f + 0.05f * t), w);      // sweeps outward along t
            float etch = 0.62f + 0.38f * Mathf.PerlinNoise(deg * 0.18f, r * 26f);
            // This fades the last 12 degrees at each tip so the crescent does not end on a hard
            // angular cut.
            return arc * Mathf.Pow(t, 1.35f) * etch * Smooth(82f, 70f, Mathf.Abs(deg)) * gain;
        }

        // ------------------------------------------------------------- impact shockwave
        // A shockwave RING: bright leading wavefront, hazy inner trail, etched with angular
        // grain so it reads as shattering stone rather than a clean circle.
        public static Sprite Shock => shock != null ? shock : (shock = Make(256, (u, v) =>
        {
            return ShockRing(u, v, 0.070f, 0.55f);                   // main wavefront
        }));

        public static Sprite ShockThin => shockThin != null ? shockThin : (shockThin = Make(256, (u, v) =>
        {
            return ShockRing(u, v, 0.022f, 0.20f);                   // trailing ghost ring
        }));

        // Identifies the shockwave and swirl sprites: 0 Shock, 1 ShockThin, 2 Swirl, -1 anything else.
        internal static int MaterialPhaseRole3056(Sprite source)
        {
            if (source == null) return -1;
            if (shock != null && source == shock) return 0;
            if (shockThin != null && source == shockThin) return 1;
            if (swirl != null && source == swirl) return 2;
            return -1;
        }

        // Branching crack pattern: nine deterministic main fractures with recursive forks,
        // baked from each pixel's distance to the nearest segment.
        public static Sprite Crack => crack != null ? crack : (crack = BuildCrack(256));

        // ---------------------------------------------------- wide aftermath scorch
        // Fine charred crust: soft sharpness mid-radius, fraying into a noisy edge.
        public static Sprite Scorch => scorch != null ? scorch : (scorch = Make(256, (u, v) =>
        {
            // Noise shifts the effective radius by up to ±0.17, fraying the scorch outline.
            float r = Mathf.Sqrt(u * u + v * v) + (Fbm(u * 2.4f + 5f, v * 2.4f + 9f, 4) - 0.5f) * 0.34f;
            return Smooth(0.95f, 0.25f, r) * (0.6f + 0.4f * Fbm(u * 6f + 2f, v * 6f + 1f, 3));
        }));

        public static Sprite Smoke => smoke != null ? smoke : (smoke = Make(128, (u, v) =>
        {
            float r = Mathf.Sqrt(u * u + v * v);
            float puff = Fbm(u * 2.2f + 3f, v * 2.2f + 7f, 4);
            return Smooth(1f, 0.15f, r + (puff - 0.5f) * 0.45f) * (0.45f + 0.55f * puff);
        }));

        public static Sprite Chunk => chunk != null ? chunk : (chunk = Make(32, (u, v) =>
        {
            // Lobed ground chunk silhouette - not a round blob.
            float a = Mathf.Atan2(v, u), r = Mathf.Sqrt(u * u + v * v);
            // The lobed edge radius swings between about 0.32 and 0.92 around the chunk.
            float rim = 0.62f + 0.2f * Mathf.Sin(a * 3f + 1.3f) + 0.1f * Mathf.Sin(a * 5f + 0.4f);
            return Smooth(rim, rim - 0.1f, r);
        }));

        public static Sprite Spark => spark != null ? spark : (spark = Make(64, (u, v) =>
        {
            // The spark is elongated along u: 1.4 versus 9 gives about 2.5 times its width.
            return Mathf.Exp(-(u * u * 1.4f + v * v * 9f) * 2.2f);
        }));

        // Star flare: round core, horizontal and vertical streaks, fainter diagonal streaks.
        public static Sprite Flare => flare != null ? flare : (flare = Make(256, (u, v) =>
        {
            float d2 = u * u + v * v;
            float core = Mathf.Exp(-d2 * 9f) * 0.9f + Mathf.Exp(-d2 * 40f);
            float streakH = Mathf.Exp(-v * v * 900f) * Mathf.Exp(-u * u * 2.2f);
            float streakV = Mathf.Exp(-u * u * 900f) * Mathf.Exp(-v * v * 2.8f) * 0.55f;
            // This rotates the coordinates by 45 degrees for the diagonal streaks.
            float diagA = (u + v) * 0.7071f;
            float diagB = (u - v) * 0.7071f;
            float diagonals = (Mathf.Exp(-diagA * diagA * 1400f) * Mathf.Exp(-diagB * diagB * 6f)
                             + Mathf.Exp(-diagB * diagB * 1400f) * Mathf.Exp(-diagA * diagA * 6f)) * 0.25f;
            return core + streakH + streakV + diagonals;
        }));

        public static Sprite Ember => ember != null ? ember : (ember = Make(32, (u, v) =>
        {
            return Mathf.Exp(-(u * u + v * v) * 4.5f);
        }));

        public static Sprite Swirl => swirl != null ? swirl : (swirl = Make(256, SwirlAlpha3056));

        // Four spiral arms, noisy, fading toward the rim.
        private static float SwirlAlpha3056(float u, float v)
        {
            float r = Mathf.Sqrt(u * u + v * v);
            if (r > 1f) return 0f;
            float ang = Mathf.Atan2(v, u);
            // sin(4·ang) gives four arms, and the 13·r term twists them into spirals.
            float arms = 0.5f + 0.5f * Mathf.Sin(ang * 4f + r * 13f);
            float noise = Fbm(u * 3f + 1f, v * 3f + 4f, 3);
            return Smooth(1f, 0.35f, r) * Mathf.Pow(arms, 2.2f) * (0.55f + 0.6f * noise);
        }

        public static Sprite Pillar => pillar != null ? pillar : (pillar = Make(128, (u, v) =>
        {
            return Mathf.Exp(-u * u * 22f) * Smooth(1f, 0.55f, Mathf.Abs(v)) * (0.75f + 0.25f * Mathf.PerlinNoise(u * 3f, v * 9f + 2f));
        }));

        private static float ShockRing(float u, float v, float width, float haze)
        {
            float r = Mathf.Sqrt(u * u + v * v);
            if (r > 1f) return 0f;
            float ang = Mathf.Atan2(v, u);
            // Noise is sampled at (cos, sin) of the angle, so the etch is continuous across the
            // ±PI seam of Atan2.
            float etch = (Fbm(Mathf.Cos(ang) * 2.5f + 4f, Mathf.Sin(ang) * 2.5f + 4f, 4) - 0.5f) * 0.10f;
            // 0.86 is the wavefront radius that Slam and Nova divide by when sizing rings.
            float ring = Gauss(r + etch - 0.86f, width);             // leading bow
            float trail = Smooth(0.86f, 0.25f, r) * haze * Fbm(u * 4f + 9f, v * 4f + 2f, 3);
            float grain = 0.7f + 0.3f * Fbm(ang * 3f + 7f, r * 6f, 2);
            return (ring * grain + trail) * Smooth(1f, 0.95f, r);
        }

        private static Sprite BuildCrack(int size)
        {
            // Nine trunks of up to five segments each, with a small angular jitter per segment;
            // every segment may fork (28%) up to two levels deep, each fork 55% as long.
            var rng = new System.Random(7177);
            var segs = new List<Vector4>();
            void fork(Vector2 p, float ang, float len, int depth)
            {
                for (int k = 0; k < 5 && len > 0.02f; k++)
                {
                    ang += (float)(rng.NextDouble() - 0.5) * 0.7f;
                    Vector2 q = p + new Vector2(Mathf.Cos(ang), Mathf.Sin(ang)) * len / 5f;
                    if (q.magnitude > 0.95f) break;
                    segs.Add(new Vector4(p.x, p.y, q.x, q.y));
                    if (depth < 2 && rng.NextDouble() < 0.28)
                        fork(q, ang + (rng.NextDouble() < 0.5 ? 0.6f : -0.6f), len * 0.55f, depth + 1);
                    p = q;
                }
            }
            for (int i = 0; i < 9; i++)
                fork(Vector2.zero, i * Mathf.PI * 2f / 9f + (float)rng.NextDouble() * 0.4f, 0.62f + (float)rng.NextDouble() * 0.3f, 0);
            return Make(size, (u, v) =>
            {
                var q = new Vector2(u, v);
                // dist holds a squared distance. No two points in the -1..1 square are more than 8
                // apart squared, so 9 always loses to the first segment.
                float dist = 9f;
                foreach (var s in segs)
                {
                    var a = new Vector2(s.x, s.y);
                    var d = new Vector2(s.z, s.w) - a;
                    // The 1e-6 floor keeps a zero-length segment from dividing by zero.
                    float t = Mathf.Clamp01(Vector2.Dot(q - a, d) / Mathf.Max(1e-6f, d.sqrMagnitude));
                    dist = Mathf.Min(dist, (q - (a + d * t)).sqrMagnitude);
                }
                float r = Mathf.Sqrt(u * u + v * v);
                // Sharp core line plus a softer halo, with a faint glow at the centre.
                return (Mathf.Exp(-dist / (0.0065f * 0.0065f)) + Mathf.Exp(-dist / (0.02f * 0.02f)) * 0.35f)
                    * Smooth(1f, 0.55f, r) + Smooth(0.35f, 0f, r) * 0.25f;
            });
        }

        /// <summary>
        /// w is the distance at which the value falls to 1/e, about 0.37, not a standard deviation.
        /// </summary>
        private static float Gauss(float x, float w) { return Mathf.Exp(-(x * x) / (w * w)); }
        /// <summary>
        /// edge0 may exceed edge1 to invert the ramp; Smooth(1, 0.94, x) is 1 below 0.94 and 0
        /// above 1. The two edges must differ, or the division yields NaN.
        /// </summary>
        private static float Smooth(float edge0, float edge1, float x) => Mathf.SmoothStep(0f, 1f, Mathf.Clamp01((x - edge0) / (edge1 - edge0)));
        private static float Hash(int n)
        {
            // Deterministic 0..1 from an int - stable across platforms.
            n = (n << 13) ^ n;
            // int arithmetic wraps in C#'s default unchecked context. The mask keeps 31 bits, so
            // the quotient is in [0, 1).
            return (((n * (n * n * 15731 + 789221) + 1376312589) & 0x7fffffff) / 2147483648f);
        }
        private static float Fbm(float x, float y, int octaves)
        {
            float sum = 0f, amp = 0.5f, max = 0f;
            for (int i = 0; i < octaves; i++)
            {
                sum += Mathf.PerlinNoise(x, y) * amp;
                max += amp;
                x *= 2.03f; y *= 2.03f; amp *= 0.5f;
            }
            // Dividing by the summed amplitudes keeps the result in PerlinNoise's range whatever
            // the octave count. Zero octaves would give 0/0, so callers pass at least one.
            return sum / max;
        }

        // Bakes one white sprite whose alpha comes from the given function over (u,v) in -1..1.
        private static Sprite Make(int size, System.Func<float, float, float> alpha, Vector2? pivot = null)
        {
            var tex = new Texture2D(size, size, TextureFormat.RGBA32, false)
            {
                wrapMode = TextureWrapMode.Clamp,
                filterMode = FilterMode.Bilinear,
                name = "HostileVfx"
            };
            var px = new Color32[size * size];
            for (int j = 0; j < size; j++)
            {
                for (int i = 0; i < size; i++)
                {
                    // Sampling pixel centres means u and v never reach exactly ±1. At 256 px the
                    // first sample is -0.996.
                    float u = ((i + 0.5f) / size) * 2f - 1f;
                    float v = ((j + 0.5f) / size) * 2f - 1f;
                    // Clamping before the byte cast makes summed alphas saturate at 255 instead of
                    // wrapping. Flare's centre sums to about 3.95, and Rim's line plus train
                    // passes 1.
                    byte a = (byte)Mathf.RoundToInt(Mathf.Clamp01(alpha(u, v)) * 255f);
                    // Unity stores texture rows bottom-up, so row j = 0 is the bottom and v grows
                    // upward.
                    px[j * size + i] = new Color32(255, 255, 255, a);
                }
            }
            tex.SetPixels32(px);
            // No mipmaps are regenerated, and the CPU-side copy is released, so these textures
            // cannot be read back afterwards.
            tex.Apply(false, true);
            // At one pixel per unit a 256 sprite is 256 units across before any layer scaling.
            // FullRect skips generating a tight outline mesh.
            return Sprite.Create(tex, new Rect(0, 0, size, size), pivot ?? new Vector2(0.5f, 0.5f), 1f, 0, SpriteMeshType.FullRect);
        }

        // Bake every sprite while the game is quiet, so the first fight frame is cheap.
        public static void Prewarm()
        {
            if (prewarmed) return;
            // The flag is set before baking, so a second call does nothing even while this one is
            // running.
            prewarmed = true;
            var touched = new List<Sprite> { Rim, Fill, Runes, Pulse, Glow, Beam, Slash, SlashCore,
                                             Shock, ShockThin, Crack, Scorch, Smoke, Chunk, Spark, Flare, Ember, Swirl, Pillar };
            // Keys are rounded half-to-even, so 69.5 bakes key 70, 75.5 bakes 76 and 78.5 bakes
            // 78, not 79. A caller hits this cache only if its angle rounds to the same key.
            foreach (float deg in new[] { 58f, 66.4f, 69.5f, 75.5f, 78.5f, 81.4f })
            {
                touched.Add(WedgeFor(deg));
                touched.Add(WedgeRimFor(deg));
            }
            if (touched.Count == 0) prewarmed = false;
        }

        /// <summary>
        /// The runner is looked up on every access, so each effect reads it once into a local.
        /// </summary>
        private static HostileVfxRunner Runner => HostileVfxRunner.Get();

        private static float VisualRandomValue221()
        {
            // Xorshift32 with shifts thirteen, seventeen and five; the top 24 bits give a value in [0, 1).
            uint x = visualRandomState221;
            uint y = x ^ (x << 13);
            uint z = y ^ (y >> 17);
            visualRandomState221 = z ^ (z << 5);
            // The top 24 bits times 2^-24 give a value in [0, 1). The largest is (2^24 - 1) /
            // 2^24, which a float holds exactly, so the result never rounds up to 1 and Rand(a, b)
            // never returns b.
            return (visualRandomState221 >> 8) * (1f / 16777216f);
        }

        private static float Rand(float a, float b) => a + (b - a) * VisualRandomValue221();
        public static int Live => HostileVfxRunner.LiveLayers;

        // Brightness share for an impact: 1 / (1 + recent overlapping impacts within 1.2 seconds).
        // At most thirty-two impacts are remembered.
        public static float ImpactShare4641(Vector2 at, float radius)
        {
            HostileVfxRunner run = Runner;
            // Without a runner every impact gets full brightness and nothing is recorded.
            if (run == null) return 1f;
            float t = run.Clock4641;
            for (int i = recentImpacts4641.Count - 1; i >= 0; i--)
            {
                Vector3 r = recentImpacts4641[i];
                // Entries stamped after the current clock are dropped as well, so a clock that
                // goes backwards does not leave stale impacts counting as overlaps.
                if (t < r.z || t - r.z > 1.2f) recentImpacts4641.RemoveAt(i);
            }
            int overlaps = 0;
            for (int i = 0; i < recentImpacts4641.Count; i++)
            {
                Vector3 r = recentImpacts4641[i];
                // Only the new impact's radius is tested, with a strict less-than. Two earlier
                // hits inside it give a share of 1/3.
                if ((new Vector2(r.x, r.y) - at).sqrMagnitude < radius * radius) overlaps++;
            }
            recentImpacts4641.Add(new Vector3(at.x, at.y, t));
            // Entries are appended in time order, so removing index 0 drops the oldest.
            if (recentImpacts4641.Count > 32) recentImpacts4641.RemoveAt(0);
            return 1f / (1 + overlaps);
        }

        // Ground-slam impact burst. strength (clamped 0.5..1.6) scales the debris and sparks;
        // share4641 (from ImpactShare4641) dims the bright bursts, never the durable scorch.
        public static void Slam(Vector2 at, float radius, Color c, float strength = 1f, float share4641 = 1f)
        {
            HostileVfxRunner run = Runner;
            // When the runner refuses the room, nothing of the effect is spawned.
            if (run == null || !run.Room(75)) return;
            // k sets the counts: round(9k) debris and round(14k) sparks. k = 0.5 gives 4 slabs,
            // because 4.5 rounds to even, and 7 sparks; k = 1.6 gives 14 and 22.
            float k = Mathf.Clamp(strength, 0.5f, 1.6f);
            Color hot = V.Lighten(c, 0.55f), ember = V.Lighten(c, 0.85f);
            run.Layer(Glow, false, true, at, 0.2f).Size(radius * 2f, radius * 2.3f).Fade(share4641, 0f, 0.7f)
                .Tint(ember).Order(-30736)
                .Frames(ProjectileBodies1336.Impact(false));                     // hot core under the rings
            // Only RGB is scaled by 0.4; alpha keeps the hot colour's value.
            run.Layer(Flare, false, true, at + new Vector2(0f, 30f), 0.24f).Size(radius * 1.6f, radius * 2.8f)
                .Fade(1f, 0f, 0.8f).Tint(new Color(hot.r * 0.4f, hot.g * 0.4f, hot.b * 0.4f, hot.a)).Order(-30732) // bloom
                .MotionSurface2400(VfxMotion2400.Family.Flare);
            run.Layer(Pillar, false, true, at + new Vector2(0f, radius * 0.5f), 0.22f)
                .Size(new Vector2(radius * 0.9f, radius * 1.1f), new Vector2(radius * 0.18f, radius * 2.1f))
                .Fade(0.9f, 0f, 1f).Tint(new Color(ember.r * 0.4f, ember.g * 0.4f, ember.b * 0.4f, ember.a)).Order(-30731) // column
                .MotionSurface2400(VfxMotion2400.Family.Pillar);
            // The Shock wavefront peaks at 0.86 of the half-size, so an end size of radius * 2 /
            // 0.86 puts it on the radius. For example, radius 100 gives 232.6, whose peak lands at
            // 0.86 * 116.3 = 100. Keep this in step with the 0.86 in ShockRing.
            run.Layer(Shock, false, true, at, 0.5f).Size(radius * 0.4f, radius * 2f / 0.86f).Fade(1f, 0f, 1.4f)
                .Tint(hot).Order(-30740).MotionSurface2400(VfxMotion2400.Family.Ring);      // wide wavefront
            // The 1.12 factor lets this ghost ring finish 12% beyond the attack radius.
            run.Layer(ShockThin, false, true, at, 0.55f, 0.04f).Size(radius * 0.6f, radius * 2f * 1.12f / 0.86f).Fade(0.6f, 0f, 1.1f)
                .Tint(ember).Order(-30739).MotionSurface2400(VfxMotion2400.Family.Ring);    // trailing ghost ring
            run.Layer(ShockThin, false, true, at, 0.38f).Size(radius * 0.5f, radius * 2f / 0.86f).Fade(0.5f, 0f, 1.2f)
                .Tint(hot).Order(-30733).MotionSurface2400(VfxMotion2400.Family.Ring);      // chaser
            ExactRing(run, at, radius, ember);
            // The scorch ignores share4641 and outlives every other layer here, so stacked impacts
            // still leave full marks.
            run.Layer(Scorch, false, false, at, 2.8f).Size(radius * 1.9f, radius * 2f).Fade(0.7f, 0f, 0.7f)
                .Tint(new Color(0.05f, 0.035f, 0.035f)).Order(-30745).MotionSurface2400(VfxMotion2400.Family.Debris); // durable wide charred crust
            // The layered fracture overlay: bigger and denser than the ground crack - it tears
            // OUTWARD a touch past the footprint, so the field reads ruptured.
            run.Layer(Crack, false, true, at, 1.9f).Size(radius * 1.95f, radius * 2f).Fade(share4641, 0f, 0.75f)
                .Tint(ember).TintTo(c * 0.6f).Spin(Rand(0f, 360f), 0f).Order(-30742).MotionSurface2400(VfxMotion2400.Family.Debris); // tints toward the boss's own colour
            run.Layer(Glow, false, true, at, 1.1f).Size(radius * 1.4f, radius * 1.5f).Fade(0.45f * share4641, 0f, 0.8f)
                .Tint(c).Order(-30743).MotionSurface2400(VfxMotion2400.Family.Glow);        // a grounded boss-coloured smear
            // Heavy ground debris, scaled by strength.
            for (int i = 0; i < Mathf.RoundToInt(9 * k); i++)
            {
                float a = Rand(0f, Mathf.PI * 2f);
                Vector2 dir = new Vector2(Mathf.Cos(a), Mathf.Sin(a) * 0.55f);
                Vector2 p = at + dir * radius * Rand(0.1f, 0.45f);
                // Chunk size grows with sqrt(k), so a stronger slam makes more slabs but only
                // somewhat larger ones.
                float rise = Rand(240f, 460f), z0 = Rand(9f, 17f) * Mathf.Sqrt(k);
                // The lifetime 2 * rise / 1500 is how long a launch speed of `rise` takes to come
                // back down under the -1500 passed to Move. Each chunk expires about when it
                // lands; rise 300 gives 0.4 s. Change both 1500s together.
                run.Layer(Chunk, false, false, p, 2f * rise / 1500f)              // stocky slabs, real weight: they tumble
                    .Move(dir * Rand(120f, 300f) + new Vector2(0f, rise), -1500f, 0f) // up and outward, then falling back
                    .Size(new Vector2(z0, z0 * 0.85f), new Vector2(z0 * 0.9f, z0 * 0.8f)).Fade(1f, 0.85f, 1f)  // never a speck mid-air
                    .Spin(Rand(0f, 360f), Rand(-720f, 720f)).Tint(new Color(0.17f, 0.14f, 0.13f))
                    .Order(Depth.Of(p.y) + 4).MotionSurface2400(VfxMotion2400.Family.Debris); // drawn just ahead of their depth
            }
            // Hot sparks thrown up and out from the impact.
            for (int i = 0; i < Mathf.RoundToInt(14 * k); i++)
            {
                float a = Rand(0f, Mathf.PI * 2f);
                Vector2 dir = new Vector2(Mathf.Cos(a), Mathf.Sin(a) * 0.6f);
                run.Layer(Spark, true, true, at + dir * radius * Rand(0.1f, 0.5f) + new Vector2(0f, 10f), Rand(0.35f, 0.65f))
                    .Move(dir * Rand(220f, 560f) + new Vector2(0f, Rand(200f, 460f)), -1200f, 1.4f).Stretch(28f, 7f)
                    .Fade(share4641, 0f, 1f).Tint(i % 4 == 0 ? Color.white : hot).MotionTrail4366();
            }
            // Glowing motes drifting up from across the footprint.
            for (int i = 0; i < 10; i++)
            {
                float a = Rand(0f, Mathf.PI * 2f), r2 = radius * Mathf.Sqrt(VisualRandomValue221()) * 0.8f;
                Vector2 o = new Vector2(Mathf.Cos(a), Mathf.Sin(a) * 0.6f) * r2;                    // sqrt: uniform across the footprint, not clotted at the centre
                Vector2 p = at + o + new Vector2(0f, 8f);
                run.Layer(Ember, true, true, p, Rand(0.8f, 1.5f), Rand(0.05f, 0.3f))
                    .Move(new Vector2(Rand(-25f, 25f), Rand(60f, 130f)), 30f, 0.5f).Size(10f, 4f)
                    .Fade(share4641, 0f, 1f)
                    .Tint(hot).MotionSurface2400(VfxMotion2400.Family.Glow);
            }
            for (int i = 0; i < 10; i++)
            {
                // Smoke puffs spawned around the impact ring, drifting outward and up.
                float a = i * Mathf.PI * 2f / 10f + Rand(-0.25f, 0.25f);
                Vector2 o = new Vector2(Mathf.Cos(a), Mathf.Sin(a) * 0.6f);
                Vector2 p = at + o * radius * 0.55f + new Vector2(0f, 12f);
                run.Layer(Smoke, false, false, p, Rand(0.9f, 1.3f), 0f).Move(o * Rand(70f, 150f) + new Vector2(0f, 24f), 0f, 1.6f)
                    .Size(radius * 0.4f, radius * 1.1f).Fade(0.5f, 0f, 0.9f).Tint(new Color(0.5f, 0.45f, 0.4f))
                    .Spin(Rand(0f, 360f), Rand(-40f, 40f)).Order(Depth.Of(p.y) + 2)
                    .Frames(ProjectileBodies1336.Smoke1494());
            }
            // With share 1 this ranges from 0.35 to 0.65, since k is clamped again to 0.7..1.3 for
            // the light alone.
            float m = 0.5f * Mathf.Clamp(k, 0.7f, 1.3f) * share4641;
            run.Light(at, c, radius * 3.4f, m, 0.45f);    // radius fills the footprint and over
        }

        // Radial nova burst: shock rings over a pillar, a rune disc, a swirl, a spark ring
        // and rising embers.
        public static void Nova(Vector2 at, float radius, Color c, float share4641 = 1f)
        {
            HostileVfxRunner run = Runner;
            if (run == null || !run.Room(45)) return;
            Color hot = V.Lighten(c, 0.6f);
            run.Layer(Glow, false, true, at, 0.2f).Size(radius * 1.6f, radius * 2.2f).Fade(0.9f * share4641, 0f, 0.7f)
                .Tint(hot).Order(-30736)
                .Frames(ProjectileBodies1336.Impact(true));                      // the hot core under the rings
            run.Layer(Flare, true, true, at + new Vector2(0f, 40f), 0.24f).Size(radius * 1f, radius * 2.2f)
                .Fade(share4641, 0f, 0.8f).Tint(new Color(hot.r * 0.4f, hot.g * 0.4f, hot.b * 0.4f, hot.a))
                .MotionSurface2400(VfxMotion2400.Family.Flare); // bloom
            run.Layer(Pillar, true, true, at + new Vector2(0f, radius * 0.55f), 0.26f)
                .Size(new Vector2(radius * 0.7f, radius * 1.2f), new Vector2(radius * 0.12f, radius * 2.2f))
                .Fade(0.85f * share4641, 0f, 1f).Tint(new Color(hot.r * 0.4f, hot.g * 0.4f, hot.b * 0.4f, hot.a))
                .MotionSurface2400(VfxMotion2400.Family.Pillar); // column
            run.Layer(ShockThin, false, true, at, 0.4f).Size(radius * 0.3f, radius * 2f / 0.86f).Fade(1f, 0f, 1.3f)
                .Tint(hot).Order(-30738).MotionSurface2400(VfxMotion2400.Family.Ring); // wide thin shock
            run.Layer(ShockThin, false, true, at, 0.3f).Size(radius * 0.3f, radius * 2f / 0.86f).Fade(0.55f, 0f, 1.3f)
                .Tint(hot).Order(-30733).MotionSurface2400(VfxMotion2400.Family.Ring); // trailing fast shock
            // An end size of radius * 1.85 puts the wavefront at 0.925 * 0.86 ≈ 0.80 of the
            // radius, inside the footprint.
            run.Layer(ShockThin, false, true, at, 0.5f, 0.07f).Size(radius * 0.2f, radius * 1.85f).Fade(0.7f, 0f, 1.2f)
                .Tint(c).Order(-30738).MotionSurface2400(VfxMotion2400.Family.Ring); // delayed inner shock
            ExactRing(run, at, radius, hot);
            run.Layer(Runes, false, true, at, 0.6f).Size(radius * 2.05f, radius * 2.25f).Fade(0.95f, 0f, 1.4f)
                .Spin(Rand(0f, 360f), 140f).Tint(V.Lighten(c, 0.3f)).Order(-30737).MotionSurface2400(VfxMotion2400.Family.Rune); // intact rune disc
            run.Layer(Swirl, false, true, at, 0.45f).Size(radius * 2.1f, radius * 0.4f).Fade(0.7f, 0f, 1f)
                .Spin(Rand(0f, 360f), -300f).Tint(c).Order(-30741).MotionSurface2400(VfxMotion2400.Family.Energy);
            for (int i = 0; i < 18; i++)
            {
                float a = i * Mathf.PI * 2f / 18f + Rand(-0.2f, 0.2f);
                Vector2 dir = new Vector2(Mathf.Cos(a), Mathf.Sin(a) * 0.62f);
                run.Layer(Spark, true, true, at + new Vector2(0f, 30f), Rand(0.25f, 0.42f))
                    .Move(dir * Rand(380f, 680f), 0f, 3.2f).Stretch(32f, 6f).Fade(share4641, 0f, 1f)
                    .Tint(i % 3 == 0 ? Color.white : hot).MotionTrail4366();   // still flying at expiry
            }
            // Embers rising from across the disc.
            for (int i = 0; i < 6; i++)
            {
                float a = Rand(0f, Mathf.PI * 2f);
                Vector2 dir = new Vector2(Mathf.Cos(a), Mathf.Sin(a) * 0.6f);
                Vector2 p = at + dir * radius * Rand(0.2f, 0.8f);
                run.Layer(Ember, true, true, p, Rand(0.6f, 1f), Rand(0.05f, 0.2f))
                    .Move(new Vector2(0f, Rand(80f, 150f)), 0f, 0.8f).Size(11f, 4f).Fade(share4641, 0f, 1f).Tint(hot)
                    .MotionSurface2400(VfxMotion2400.Family.Glow);
            }
            run.Light(at, c, radius * 3.2f, 1.4f * share4641, 0.36f);
        }

        // Two Pulse rings sized so their bright peak lands exactly on the attack radius.
        private static void ExactRing(HostileVfxRunner run, Vector2 at, float radius, Color c)
        {
            // Start and end sizes match, so this ring stays fixed on the radius while it fades.
            Vector2 size = RingSize(radius, PulsePeak);
            run.Layer(Pulse, false, true, at, 0.45f).Size(size, size).Fade(1f, 0f, 0.6f).Tint(c).Order(-30734);
            run.Layer(Pulse, false, true, at, 0.28f).Size(size, size).Fade(0.55f, 0f, 0.8f).Tint(c).Order(-30733);
        }

        // ---------------------------------------- fighter melee, strike shape and muzzle legibility
        // The weapon STROKE for a melee swing: crescent whooshes over a hot thin core at the reach,
        // swept over a short tween so the arc draws ACROSS the swing instead of fading in whole,
        // plus an arc of trailing sparks.
        public static void Swing(Vector2 origin, Vector2 aim, float reach, Color c, float height = 44f)
        {
            HostileVfxRunner run = Runner;
            if (run == null || !run.Room(22)) return;
            // The squared threshold 0.0001 rejects aims shorter than 0.01 so Normalize never sees
            // a near-zero vector. The swing then defaults to facing right.
            if (aim.sqrMagnitude < 0.0001f) aim = Vector2.right;
            aim.Normalize();
            float a0 = Mathf.Atan2(aim.y, aim.x) * Mathf.Rad2Deg, from = a0 - 40f;
            // The whoosh itself is an arm: it rotates out of the windup and lands ON the aim line,
            // so the stroke is the weapon sweeping, not an arc pasted over a still fighter
            Vector2 hand = origin + aim * reach * 0.1f + new Vector2(0f, height);  // hand height
            run.Layer(Slash, true, true, hand, 0.26f).CrescentSurface2151(false).Size(reach * 2.3f, reach * 2.7f).Fade(0.7f, 0f, 0.9f)
                .In(0.03f).Spin(from - 8f, 240f).Tint(c)
                .MotionSurface2400(VfxMotion2400.Family.Crescent);            // the deep crescent
            run.Layer(Slash, true, true, hand, 0.20f).CrescentSurface2151(false).Size(reach * 2f, reach * 2.35f).Fade(1f, 0f, 1.1f)
                .In(0.025f).Spin(from, 260f).Tint(V.Lighten(c, 0.35f))
                .MotionSurface2400(VfxMotion2400.Family.Crescent);            // the bright leading edge
            run.Layer(SlashCore, true, true, hand, 0.15f, 0f).CrescentSurface2151(true).Size(reach * 2f, reach * 2.3f).Fade(1f, 0f, 1.5f)
                .In(0.02f).Spin(from, 280f).Tint(Color.white)
                .MotionSurface2400(VfxMotion2400.Family.Crescent);            // hot inner whip
            run.Layer(SlashCore, false, true, origin, 0.4f).CrescentSurface2151(true).Size(reach * 2.1f, reach * 2.2f).Fade(0.55f, 0f, 1f)
                .Spin(from + 30f, 0f).Tint(V.Lighten(c, 0.2f)).Order(-30738)
                .MotionSurface2400(VfxMotion2400.Family.Crescent);            // wide wake
            for (int i = 0; i < 10; i++)                                      // spark arc trails the swing
            {
                // The spread of -25 to +50 degrees around the aim biases the sparks ahead of the
                // stroke.
                float a = (a0 + Rand(-25f, 50f)) * Mathf.Deg2Rad;
                Vector2 d = new Vector2(Mathf.Cos(a), Mathf.Sin(a));
                run.Layer(Spark, true, true, hand + d * reach * 0.66f, Rand(0.18f, 0.32f), Rand(0.03f, 0.1f))
                    .Move(d * Rand(180f, 380f), -650f, 2f).Stretch(20f, 5f).Fade(1f, 0f, 1f)
                    .Tint(i % 3 == 0 ? Color.white : V.Lighten(c, 0.5f))
                    .MotionSurface2400(VfxMotion2400.Family.Trail);
            }
            run.Light(hand, c, reach * 2.2f, 0.7f, 0.2f);         // the whoosh lights the arena briefly
        }

        // Weapon/body contact: a dark contact body, a directional flare, a ring and a spark burst
        // along the hit direction, so a connecting blow reads.
        public static void Hit(Vector2 at, Vector2 dir, Color c)
        {
            HostileVfxRunner run = Runner;
            if (run == null || !run.Room(20)) return;
            // A hit with no direction sprays upward.
            if (dir.sqrMagnitude < 0.0001f) dir = Vector2.up;
            dir.Normalize();
            float ang = Mathf.Atan2(dir.y, dir.x) * Mathf.Rad2Deg;
            run.Layer(Glow, true, true, at, 0.12f).Size(60f, 130f).Fade(1f, 0f, 1f)
                .Tint(new Color(0.16f, 0.16f, 0.16f, 1f))
                .MotionSurface2400(VfxMotion2400.Family.Glow);            // dark contact body
            run.Layer(Flare, true, true, at, 0.18f).Size(new Vector2(110f, 70f), new Vector2(230f, 110f))
                .Fade(1f, 0f, 0.8f).Spin(ang, 0f).Tint(V.Darken(V.Lighten(c, 0.55f), 0.65f))
                .Frames(ProjectileBodies1336.Muzzle1447());
            run.Layer(ShockThin, true, true, at, 0.24f).Size(24f, 150f).Fade(0.9f, 0f, 1.3f)
                .Tint(V.Lighten(c, 0.35f)).MotionSurface2400(VfxMotion2400.Family.Ring);
            for (int i = 0; i < 14; i++)
            {
                // ±0.8 rad is about ±46 degrees around the hit direction.
                float a = Mathf.Atan2(dir.y, dir.x) + Rand(-0.8f, 0.8f);
                Vector2 d = new Vector2(Mathf.Cos(a), Mathf.Sin(a));
                run.Layer(Spark, true, true, at, Rand(0.16f, 0.32f)).Move(d * Rand(260f, 600f), -500f, 3f)
                    .Stretch(24f, 5f).Fade(1f, 0f, 1f)
                    .Tint(i % 3 == 0 ? Color.white : V.Lighten(c, 0.45f))
                    .MotionSurface2400(VfxMotion2400.Family.Trail);
            }
            run.Light(at, c, 220f, 0.28f, 0.22f);
        }

        // Muzzle flash for enemy shots: a hot bloom, a directional flare along the shot line plus a
        // few forward sparks, so an enemy attack reads as offensive fire.
        public static void Muzzle(Vector2 at, Vector2 dir, Color c)
        {
            HostileVfxRunner run = Runner;
            if (run == null || !run.Room(10)) return;
            if (dir.sqrMagnitude < 0.0001f) dir = Vector2.right;
            dir.Normalize();
            float ang = Mathf.Atan2(dir.y, dir.x) * Mathf.Rad2Deg;
            run.Layer(Glow, true, true, at + dir * 8f, 0.1f).Size(40f, 70f).Fade(1f, 0f, 1f)
                .Tint(V.Lighten(c, 0.7f)).MotionSurface2400(VfxMotion2400.Family.Glow);           // hot bloom
            run.Layer(Flare, true, true, at + dir * 16f, 0.12f).Size(new Vector2(80f, 36f), new Vector2(150f, 50f))
                .Fade(1f, 0f, 1f).Spin(ang, 0f).Tint(V.Lighten(c, 0.55f)).Frames(ProjectileBodies1336.Muzzle1447()); // directional downrange flare
            run.Layer(ShockThin, true, true, at + dir * 12f, 0.14f).Size(12f, 56f).Fade(0.8f, 0f, 1f)
                .Tint(V.Lighten(c, 0.4f)).MotionSurface2400(VfxMotion2400.Family.Ring);       // shot tell
            for (int i = 0; i < 5; i++)
            {
                // ±0.35 rad is about ±20 degrees around the shot line.
                float a = ang * Mathf.Deg2Rad + Rand(-0.35f, 0.35f);
                Vector2 d = new Vector2(Mathf.Cos(a), Mathf.Sin(a));
                run.Layer(Spark, true, true, at + dir * 10f, Rand(0.1f, 0.18f)).Move(d * Rand(300f, 540f), 0f, 4f)
                    .Stretch(16f, 4f).Fade(1f, 0f, 1f).Tint(V.Lighten(c, 0.5f))
                    .MotionSurface2400(VfxMotion2400.Family.Trail);
            }
            run.Light(at, c, 160f, 0.9f, 0.12f);
        }

        // Afterimage trail for a rushing actor: a smoke puff at the trailing edge, streaks over
        // the body and an occasional ember, throttled per actor.
        public static void Rush(Actor a, Vector2 dir, Color c, SpriteRenderer body = null)
        {
            HostileVfxRunner run = Runner;
            if (run == null || a == null || !run.Room(8)) return;
            // Unlike the other effects, a rush with no direction draws nothing rather than picking
            // a default.
            if (dir.sqrMagnitude < 0.0001f) return;
            dir.Normalize();
            // The body afterimage follows the motion-effects preference.
            if (Prefs.motionEffects && body != null && body.sprite != null && body.enabled && run.Throttle(body, 0.05f))
                run.Ghost(body, V.Lighten(c, 0.15f), 0.26f);
            if (!run.Throttle(a, 0.035f)) return;
            Vector2 p = a.Position; Vector2 perp = new Vector2(-dir.y, dir.x);
            run.Layer(Smoke, false, false, p - dir * 18f + perp * Rand(-14f, 14f) + new Vector2(0f, 6f), Rand(0.45f, 0.7f))
                .Move(-dir * Rand(40f, 90f) + new Vector2(0f, 22f), 0f, 2f).Size(30f, 76f).Fade(0.42f, 0f, 0.9f)
                .Tint(new Color(0.48f, 0.43f, 0.38f)).Spin(Rand(0f, 360f), Rand(-60f, 60f)).Order(Depth.Of(p.y) - 3)
                .Frames(ProjectileBodies1336.Smoke1494());
            // A fast streak over the body, and a longer glow trailing behind it.
            float ang = Mathf.Atan2(dir.y, dir.x) * Mathf.Rad2Deg;
            run.Layer(Spark, true, true, p + new Vector2(0f, Rand(30f, 95f)) - dir * Rand(20f, 60f) + perp * Rand(-30f, 30f), 0.16f)
                .Size(new Vector2(100f, 9f), new Vector2(170f, 4f)).Fade(0.8f, 0f, 1f).Spin(ang, 0f).Tint(V.Lighten(c, 0.4f))
                .MotionSurface2400(VfxMotion2400.Family.Trail);    // fast streak over the body
            run.Layer(Spark, false, true, p - dir * 30f, 0.3f).Size(new Vector2(90f, 14f), new Vector2(150f, 8f))
                .Fade(0.5f, 0f, 1f).Spin(ang, 0f).Tint(V.Lighten(c, 0.2f)).Order(-30738)
                .MotionSurface2400(VfxMotion2400.Family.Trail);    // longer trailing glow
            // This draw always consumes a value from the shared stream, whether or not an ember
            // spawns.
            if (VisualRandomValue221() < 0.5f)
                run.Layer(Ember, true, true, p + new Vector2(Rand(-20f, 20f), Rand(10f, 60f)), Rand(0.3f, 0.55f))
                    .Move(-dir * Rand(30f, 80f) + new Vector2(0f, Rand(40f, 110f)), -80f, 1f).Size(10f, 4f).Fade(1f, 0f, 1f).Tint(V.Lighten(c, 0.5f))
                    .MotionSurface2400(VfxMotion2400.Family.Glow);
        }

        // Teleport at `at`: a dissolve-out (arrive=false) or an arrive flash (true).
        public static void Blink(Vector2 at, Color c, bool arrive)
        {
            HostileVfxRunner run = Runner;
            if (run == null || !run.Room(20)) return;
            Color hot = V.Lighten(c, 0.55f);
            // Arrival pops tall and narrow, while departure spreads wide and flat.
            run.Layer(Glow, false, true, at, 0.25f).Size(arrive ? 60 : 200, arrive ? 220 : 40).Fade(0.9f, 0f, 1f)
                .Tint(hot).Order(-30736)
                .Frames(ProjectileBodies1336.Impact(true));                      // hot pop core over the shock
            run.Layer(Pillar, true, true, at + new Vector2(0f, 100f), 0.32f)
                .Size(new Vector2(80f, 280f), new Vector2(arrive ? 22 : 130, arrive ? 220 : 320)).Fade(1f, 0f, 1f)
                .Tint(hot).MotionSurface2400(VfxMotion2400.Family.Pillar); // bright column
            run.Layer(Flare, true, true, at + new Vector2(0f, 70f), 0.16f).Size(arrive ? 220 : 120, arrive ? 90 : 220)
                .Fade(1f, 0f, 1f).Tint(hot).MotionSurface2400(VfxMotion2400.Family.Flare);
            run.Layer(Pulse, false, true, at, 0.32f).Size(arrive ? 40 : 200, arrive ? 220 : 30).Fade(1f, 0f, 1f).Tint(hot).Order(-30738)
                .MotionSurface2400(VfxMotion2400.Family.Ring);            // ring
            run.Layer(Swirl, false, true, at, 0.42f).Size(180f, arrive ? 60 : 200).Fade(0.75f, 0f, 1f)
                .Spin(Rand(0f, 360f), arrive ? -360 : 360).Tint(c).Order(-30741).MotionSurface2400(VfxMotion2400.Family.Energy);
            for (int i = 0; i < 10; i++)
            {
                float a = Rand(0f, Mathf.PI * 2f);
                Vector2 d = new Vector2(Mathf.Cos(a), Mathf.Sin(a) * 0.6f);
                Vector2 p = at + new Vector2(0f, Rand(20f, 160f));
                run.Layer(Ember, true, true, arrive ? p + d * 90f : p, Rand(0.25f, 0.4f))
                    .Move((arrive ? -d : d) * Rand(170f, 280f) + new Vector2(0f, arrive ? 0f : 80f), 0f, 1f).Size(13f, 4f)
                    .Fade(1f, 0f, 1f).Tint(hot)
                    .MotionSurface2400(VfxMotion2400.Family.Glow);// embers converge on arrival, scatter on departure
            }
            run.Light(at, c, 280f, 1.2f, 0.32f);
        }

        // A slow drifting ember off ground hazard zones, throttled per hazard body so a bonfire
        // or swamp does not light the sky with them.
        public static void HazardEmbers(object key, Vector2 at, float radius, Color c)
        {
            HostileVfxRunner run = Runner;
            // Evaluation stops at the first false, so Throttle is consulted only after Room
            // succeeds.
            if (run == null || !run.Room(4) || !run.Throttle(key, 0.07f)) return;
            // The sqrt spreads embers evenly over the disc area out to 85% of the radius instead
            // of bunching them at the centre.
            float a = Rand(0f, Mathf.PI * 2f), r = radius * Mathf.Sqrt(VisualRandomValue221()) * 0.85f;
            Vector2 p = at + new Vector2(Mathf.Cos(a), Mathf.Sin(a)) * r;
            run.Layer(Ember, true, true, p + new Vector2(0f, 6f), Rand(0.6f, 1.1f))
                .Move(new Vector2(Rand(-20f, 20f), Rand(70f, 140f)), 40f, 0.6f).Size(9f, 3f).Fade(0.95f, 0f, 1f)
                .Tint(V.Lighten(c, 0.45f)).MotionSurface2400(VfxMotion2400.Family.Glow);
        }
    }
}
