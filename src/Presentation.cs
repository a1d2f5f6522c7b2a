/*
 * Adds an optional cinematic render path on top of the game's existing camera, plus a
 * fog-and-motes atmosphere layer. While Prefs.cinematic is on, LateUpdate sizes three targets and
 * points the cameras at them each frame: the world camera draws everything except the lighting and
 * FX layers, a half-size light camera and an FX camera draw their layers, and a black-clearing
 * final camera draws nothing itself but triggers OnRenderImage. There, shader passes 0 to 4
 * composite the layers, build bloom through a six-level chain and grade the result to the screen.
 * Camera depths -3, -2, -1 and 10 fix that order. Atmosphere keeps a noise-textured fog quad and a
 * mote particle system centred on a followed transform, and shows the fog only in cinematic mode.
 */
using UnityEngine;
using UnityEngine.Rendering;

namespace SeltaVik
{
    /// <summary>
    /// An *optional* render path, not a replacement of the game. The stage and the FX layer
    /// are rendered into off-screen targets; one lighting camera draws into a half-size target
    /// (that's what makes the glow cheap); a last pass composites scene + bloom and then sharpens,
    /// so downsampling blur can't win.
    ///
    /// All of this only runs while <see cref="Prefs.cinematic"/> is on - otherwise the game camera
    /// renders straight to the screen as before.
    /// </summary>
    public class Presentation : MonoBehaviour
    {
        /// <summary>
        /// Cameras select this layer by mask: only the FX camera draws it, the world camera culls
        /// it, and Atmosphere's motes are put on it.
        /// </summary>
        public const int FxLayer = 9;                      // multiply-blended sprites, additive glow, flash overlays

        /// <summary>
        /// Its ambient colour becomes the light camera's clear colour, and its shadow and highlight
        /// tints go to the final grading pass.
        /// </summary>
        public StageLook look = StageLook.For(0);

        Camera world, lightCam, fxCam, finalCam;
        RenderTexture worldRT, lightRT, fxRT;
        Material post;
        /// <summary>
        /// Copies Prefs.cinematic as of the last LateUpdate, so OnRenderImage and RenderPreview
        /// follow the camera state actually set up rather than a preference toggled mid-frame.
        /// </summary>
        bool active;

        // Only let the normal full-screen game camera run the post pass.
        internal bool OwnsScreenWorldCamera3646(Camera candidate)
        {
            // Any one of these failing means no: the candidate is not the wrapped world camera,
            // the component or post material is missing or off, a camera is on another display or
            // the final camera renders off-screen, or worldRT does not match the current screen.
            // The 16-pixel floor matters because LateUpdate clamps targets to at least 16, so a
            // smaller screen can never match.
            if (candidate == null || candidate != world || !isActiveAndEnabled || !active || !Prefs.cinematic ||
                !candidate.isActiveAndEnabled || finalCam == null || !finalCam.isActiveAndEnabled || post == null ||
                candidate.targetDisplay != 0 || finalCam.targetDisplay != 0 ||
                finalCam.targetTexture != null || worldRT == null || candidate.targetTexture != worldRT ||
                !worldRT.IsCreated() || Screen.width < 16 || Screen.height < 16 ||
                worldRT.width != Screen.width || worldRT.height != Screen.height) return false;
            var sourceRect = candidate.rect;
            var finalRect = finalCam.rect;
            var sourcePixels = candidate.pixelRect;
            var finalPixels = finalCam.pixelRect;
            // Exact float comparisons: both cameras must cover the whole viewport, by normalized
            // rect and by pixel rect, starting at 0,0 and matching Screen.width and Screen.height.
            return sourceRect.x == 0f && sourceRect.y == 0f && sourceRect.width == 1f && sourceRect.height == 1f &&
                   finalRect.x == 0f && finalRect.y == 0f && finalRect.width == 1f && finalRect.height == 1f &&
                   sourcePixels.x == 0f && sourcePixels.y == 0f &&
                   sourcePixels.width == Screen.width && sourcePixels.height == Screen.height &&
                   finalPixels.x == 0f && finalPixels.y == 0f &&
                   finalPixels.width == Screen.width && finalPixels.height == Screen.height;
        }

        /// <summary>Wrap the camera the game already has. One object renders the whole picture.</summary>
        public static Presentation Create(Camera main)
        {
            // The final camera and this component share one GameObject, which is why OnRenderImage
            // runs on the final camera's render.
            var go = new GameObject("Presentation");
            var final = go.AddComponent<Camera>();
            var p = go.AddComponent<Presentation>();
            p.world = main;
            p.finalCam = final;
            // An empty culling mask means the final camera only clears to black; OnRenderImage
            // then replaces that output with the composite.
            final.cullingMask = 0;
            final.depth = 10;
            final.clearFlags = CameraClearFlags.SolidColor;
            final.backgroundColor = Color.black;
            final.orthographic = true;
            // Depth order: world -3, light -2, FX -1, final 10. Every off-screen target is filled
            // before the final camera composites them.
            p.lightCam = p.Child("LightCamera", 1 << Lights.Layer, -2);
            p.fxCam = p.Child("FxCamera", 1 << FxLayer, -1);
            // Falls back to a shader under Resources when Shader.Find returns null.
            p.post = new Material(Shader.Find("Hidden/Inferno/Post") ?? Resources.Load<Shader>("Shaders/InfernoPost"));
            // Places the world camera first in the depth order. It also stays in LDR without MSAA,
            // matching the 8-bit ARGB32 target it is pointed at.
            main.depth = -3;
            main.allowHDR = false;
            main.allowMSAA = false;
            return p;
        }

        Camera Child(string name, int mask, float depth)
        {
            var go = new GameObject(name);
            // Passing false keeps the child at its default local transform under the Presentation
            // object. LateUpdate then overwrites its position each frame.
            go.transform.SetParent(transform, false);
            var c = go.AddComponent<Camera>();
            c.orthographic = true;
            c.cullingMask = mask;
            c.depth = depth;
            c.clearFlags = CameraClearFlags.SolidColor;
            c.allowHDR = false;
            c.allowMSAA = false;
            c.nearClipPlane = 0.1f;
            c.farClipPlane = 1000;
            return c;
        }

        /// <summary>
        /// Reuses the target while its size is unchanged. Otherwise it releases and destroys the
        /// old one and creates an ARGB32 target with no depth buffer. A resize from 1920x1080 to
        /// 1280x720 therefore rebuilds all three targets on the next frame.
        /// </summary>
        RenderTexture Ensure(RenderTexture rt, int w, int h, string name)
        {
            if (rt != null && rt.width == w && rt.height == h) return rt;
            if (rt != null) { rt.Release(); Destroy(rt); }
            rt = new RenderTexture(w, h, 0, RenderTextureFormat.ARGB32) { name = name };
            rt.filterMode = FilterMode.Bilinear;
            rt.wrapMode = TextureWrapMode.Clamp;
            rt.Create();
            return rt;
        }

        void LateUpdate()
        {
            bool on = Prefs.cinematic;
            // Clamping to 16 keeps the half-size light target at least 8x8 on tiny or minimized
            // windows.
            int w = Mathf.Max(16, Screen.width), h = Mathf.Max(16, Screen.height);
            if (on)
            {
                worldRT = Ensure(worldRT, w, h, "World");
                lightRT = Ensure(lightRT, w / 2, h / 2, "Light");
                fxRT = Ensure(fxRT, w, h, "Fx");
            }
            // every layer except lighting and FX goes into the world target
            world.cullingMask = ~((1 << Lights.Layer) | (1 << FxLayer));
            // With the mode off, the world camera draws to the screen and the light and final
            // cameras stop. The FX camera stays on, drawing to the screen at depth -2 without
            // clearing, which lays FX over the world image.
            world.targetTexture = on ? worldRT : null;
            lightCam.enabled = on;
            finalCam.enabled = on;
            lightCam.targetTexture = on ? lightRT : null;
            fxCam.targetTexture = on ? fxRT : null;
            fxCam.clearFlags = on ? CameraClearFlags.SolidColor : CameraClearFlags.Nothing;
            // A transparent clear lets the composite pass read FX coverage from alpha.
            fxCam.backgroundColor = new Color(0, 0, 0, 0);
            fxCam.depth = on ? -1 : -2;

            // Light-target pixels that no light sprite covers keep the stage's ambient colour.
            lightCam.backgroundColor = look.ambient;
            foreach (var c in new[] { lightCam, fxCam })
            {
                // Copying position and orthographic size keeps the light and FX layers aligned
                // with the world image. For the light target this holds at half resolution.
                c.transform.position = world.transform.position;
                c.orthographicSize = world.orthographicSize;
            }
            active = on;
            // Passes the current mode on every frame, not just when it changes.
            FxEraser3310R4.Apply(on);
        }

        /// <summary>Renders one frame of the current path into <paramref name="target"/>.</summary>
        public void RenderPreview(RenderTexture target)
        {
            // Runs the setup first so targets and camera wiring match the current preference
            // before rendering by hand.
            LateUpdate();
            if (active)
            {
                // Manual renders follow the same order as the camera depths: world, light, FX,
                // then the final composite.
                world.Render(); lightCam.Render(); fxCam.Render();
                // Briefly retargets the final camera, so OnRenderImage writes the composite into
                // the preview texture instead of the screen.
                finalCam.targetTexture = target;
                finalCam.Render();
                finalCam.targetTexture = null;
            }
            else
            {
                world.targetTexture = target;
                world.Render();
                // In the plain path the FX camera has clearFlags Nothing, so it draws on top of
                // the world image already in the target.
                fxCam.targetTexture = target;
                fxCam.Render();
            }
            // The second setup pass restores the world and FX cameras' targets, which the plain
            // branch pointed at the preview texture.
            LateUpdate();
        }

        // ---------- last render: scene + bloom + unsharp ----------
        void OnRenderImage(RenderTexture src, RenderTexture dst)
        {
            // Passes the frame through unchanged when cinematic mode is off or before the first
            // targets exist.
            if (!active || worldRT == null) { Graphics.Blit(src, dst); return; }
            post.SetTexture("_WorldTex", worldRT);
            post.SetTexture("_LightTex", lightRT);
            post.SetTexture("_FxTex", fxRT);
            post.SetFloat("_Sharpen", 0.32f);

            // Pass 0 merges the world, light and FX textures into a full-resolution composite.
            int w = worldRT.width, h = worldRT.height;
            var composite = RenderTexture.GetTemporary(w, h, 0, RenderTextureFormat.ARGB32);
            Graphics.Blit(worldRT, composite, post, 0);

            // bloom: prefilter into half res, then a blur chain down and back up
            post.SetFloat("_Threshold", 1.0f); post.SetFloat("_Knee", 0.45f);
            // Each level halves the previous one. At 1920x1080 the chain runs 960x540, 480x270,
            // 240x135, 120x67, 60x33 and 30x16. Mathf.Max keeps levels at least 1x1, which matters
            // for very small screens.
            var chain = new RenderTexture[6];
            int cw = w / 2, ch = h / 2;
            for (int i = 0; i < 6; i++)
            {
                chain[i] = RenderTexture.GetTemporary(Mathf.Max(1, cw), Mathf.Max(1, ch), 0, RenderTextureFormat.ARGB32);
                chain[i].filterMode = FilterMode.Bilinear;
                cw /= 2; ch /= 2;
            }
            // Pass 1 prefilters bright areas into half resolution, using the threshold and knee.
            // Pass 2 steps down through the chain, and pass 3 steps back up from chain[5] to
            // chain[0], which ends up as the bloom texture.
            Graphics.Blit(composite, chain[0], post, 1);
            for (int i = 1; i < 6; i++) Graphics.Blit(chain[i - 1], chain[i], post, 2);
            for (int i = 4; i >= 0; i--) Graphics.Blit(chain[i + 1], chain[i], post, 3);

            post.SetTexture("_BloomTex", chain[0]);
            post.SetFloat("_BloomIntensity", 0.42f);
            post.SetFloat("_Exposure", 1.06f); post.SetFloat("_Contrast", 1.10f);
            post.SetFloat("_Saturation", 1.08f); post.SetFloat("_Vignette", 0.62f);
            post.SetFloat("_Grain", 0.035f); post.SetFloat("_TiltShift", 1f);
            // Wrapping at 97 seconds keeps the time value small for the grain animation.
            post.SetFloat("_Time2", Time.unscaledTime % 97f);
            post.SetColor("_ShadowTint", look.shadowTint);
            post.SetColor("_HighlightTint", look.highlightTint);
            // Pass 4 grades the composite with bloom, exposure, contrast, saturation, vignette,
            // grain, tilt-shift and tints, and writes to the destination.
            Graphics.Blit(composite, dst, post, 4);

            // Temporary targets are taken and returned every frame, so none outlive this call.
            foreach (var rt in chain) RenderTexture.ReleaseTemporary(rt);
            RenderTexture.ReleaseTemporary(composite);
        }

        void OnDestroy()
        {
            foreach (var rt in new[] { worldRT, lightRT, fxRT }) if (rt != null) rt.Release();
        }
    }

    /// <summary>
    /// A slow-moving fog field under the stage plus drifting motes. The fog only shows while the
    /// cinematic look is on.
    /// </summary>
    public class Atmosphere : MonoBehaviour
    {
        Transform follow;
        MeshRenderer fog;
        ParticleSystem motes;

        /// <summary>
        /// Static, so every Atmosphere instance shares one lazily built texture.
        /// </summary>
        static Texture2D noise;

        /// <summary>Tiling value noise in the alpha channel - four octaves that wrap at 256 px, so no seams.</summary>
        static Texture2D Noise()
        {
            if (noise != null) return noise;
            noise = new Texture2D(256, 256, TextureFormat.RGBA32, true) { wrapMode = TextureWrapMode.Repeat, filterMode = FilterMode.Bilinear };
            var px = new Color32[256 * 256];
            // Coordinates wrap into 0..255, negatives included. The 16 mixed low bits, divided by
            // 65535, give a value in 0..1.
            float Hash(int x, int y, int seed)
            {
                x = ((x % 256) + 256) % 256; y = ((y % 256) + 256) % 256;
                uint h = (uint)(x * 374761393 + y * 668265263 + seed * 2246822519L);
                h = (h ^ (h >> 13)) * 1274126177u;
                return ((h ^ (h >> 16)) & 0xffff) / 65535f;
            }
            float Value(float x, float y, int cell, int seed)
            {
                float fx = x / cell, fy = y / cell;
                int ix = Mathf.FloorToInt(fx), iy = Mathf.FloorToInt(fy);
                float tx = fx - ix, ty = fy - iy;
                tx = tx * tx * (3 - 2 * tx); ty = ty * ty * (3 - 2 * ty);
                // Lattice indices wrap modulo the period, so the noise tiles at 256 px. With cell
                // 64 the period is 4: at x=255, ix=3 and its right neighbour (ix+1)%4=0 is the
                // same lattice point x=0 starts from.
                int period = 256 / cell;
                float a = Hash((ix % period) * cell, (iy % period) * cell, seed);
                float b = Hash(((ix + 1) % period) * cell, (iy % period) * cell, seed);
                float c = Hash((ix % period) * cell, ((iy + 1) % period) * cell, seed);
                float d = Hash(((ix + 1) % period) * cell, ((iy + 1) % period) * cell, seed);
                return Mathf.Lerp(Mathf.Lerp(a, b, tx), Mathf.Lerp(c, d, tx), ty);
            }
            for (int y = 0; y < 256; y++)
                for (int x = 0; x < 256; x++)
                {
                    // The octave weights 0.5, 0.25, 0.15 and 0.1 sum to 1, so v stays within 0..1.
                    float v = Value(x, y, 64, 1) * 0.5f + Value(x, y, 32, 2) * 0.25f + Value(x, y, 16, 3) * 0.15f + Value(x, y, 8, 4) * 0.1f;
                    px[y * 256 + x] = new Color(1, 1, 1, v);
                }
            // Apply(true) regenerates the mipmaps after the pixels are uploaded.
            noise.SetPixels32(px); noise.Apply(true);
            return noise;
        }

        public static Atmosphere Create(Transform parent, Transform follow, StageLook look)
        {
            var go = new GameObject("Atmosphere");
            go.transform.SetParent(parent, false);
            var a = go.AddComponent<Atmosphere>();
            a.follow = follow;

            // The fog plane is a mesh with UVs, not a sprite: sprites draw with UVs remapped to the atlas
            // rect, so a noise texture on a plane sprite is clipped to a small cache rectangle.
            var fobj = new GameObject("Fog");
            fobj.transform.SetParent(go.transform, false);
            var mesh = new Mesh();
            // The unit quad spans -1..1, so the 1400x1000 scale makes it 2800x2000 world units.
            mesh.vertices = new[] { new Vector3(-1, -1), new Vector3(1, -1), new Vector3(1, 1), new Vector3(-1, 1) };
            mesh.uv = new[] { Vector2.zero, Vector2.right, Vector2.one, Vector2.up };
            mesh.triangles = new[] { 0, 2, 1, 0, 3, 2 };
            // Oversized bounds keep the quad from being culled while it moves with the followed
            // transform.
            mesh.bounds = new Bounds(Vector3.zero, Vector3.one * 100000f);
            fobj.AddComponent<MeshFilter>().sharedMesh = mesh;
            a.fog = fobj.AddComponent<MeshRenderer>();
            var tex = Noise();
            var fm = new Material(Shader.Find("Inferno/Fog") ?? Resources.Load<Shader>("Shaders/InfernoFog"))
            { mainTexture = tex };
            fm.SetColor("_Color", look.fog);
            a.fog.sharedMaterial = fm;
            // A very low sorting order places the fog beneath the stage.
            a.fog.sortingOrder = -31700;
            fobj.transform.localScale = new Vector3(1400, 1000, 1);

            var pobj = new GameObject("Motes");
            pobj.transform.SetParent(go.transform, false);
            pobj.layer = Presentation.FxLayer;
            var ps = pobj.AddComponent<ParticleSystem>();
            // The system is stopped and cleared first, because Unity rejects changing settings
            // such as duration while a particle system is playing.
            ps.Stop(true, ParticleSystemStopBehavior.StopEmittingAndClear);
            var main = ps.main;
            main.loop = true; main.playOnAwake = true; main.duration = 5f;
            main.startLifetime = new ParticleSystem.MinMaxCurve(5f, 9f);
            main.startSpeed = 0f;
            main.startSize = new ParticleSystem.MinMaxCurve(4f, 11f);
            main.startColor = new ParticleSystem.MinMaxGradient(V.A(look.motes, 0.9f), V.A(V.Lighten(look.motes, 0.4f), 0.6f));
            // World simulation space means existing motes stay put when LateUpdate moves the
            // emitter, and only new ones spawn around the new position.
            main.simulationSpace = ParticleSystemSimulationSpace.World;
            main.maxParticles = 220;
            // At 26 per second with lifetimes up to 9 s, up to about 234 could be alive at once;
            // maxParticles caps that at 220.
            var em = ps.emission; em.rateOverTime = 26;
            var sh = ps.shape; sh.shapeType = ParticleSystemShapeType.Box; sh.scale = new Vector3(2000, 1300, 1);
            var vel = ps.velocityOverLifetime; vel.enabled = true; vel.space = ParticleSystemSimulationSpace.World;
            vel.x = new ParticleSystem.MinMaxCurve(-14f, 14f); vel.y = new ParticleSystem.MinMaxCurve(16f, 46f);
            vel.z = new ParticleSystem.MinMaxCurve(0f, 0f);
            var noise = ps.noise; noise.enabled = true; noise.strength = 18f; noise.frequency = 0.25f;
            var col = ps.colorOverLifetime; col.enabled = true;
            var gradient = new Gradient();
            // Alpha fades in over the first 20% of a mote's life, eases to 0.8 by 70%, then fades
            // out.
            gradient.SetKeys(new[] { new GradientColorKey(Color.white, 0), new GradientColorKey(Color.white, 1) },
                new[] { new GradientAlphaKey(0, 0), new GradientAlphaKey(1, 0.2f), new GradientAlphaKey(0.8f, 0.7f), new GradientAlphaKey(0, 1) });
            col.color = gradient;
            var psr = ps.GetComponent<ParticleSystemRenderer>();
            psr.sharedMaterial = new Material(Art.GlowMat) { mainTexture = Art.Glow.texture };
            psr.sortingOrder = 25950;
            ps.Play();
            a.motes = ps;
            return a;
        }

        void LateUpdate()
        {
            if (follow == null) return;
            var p = follow.position;
            // The fog and motes are re-centred on the followed transform at z 0. The motes show in
            // both modes; the fog only while cinematic is on.
            fog.transform.position = new Vector3(p.x, p.y, 0);
            motes.transform.position = new Vector3(p.x, p.y, 0);
            fog.enabled = Prefs.cinematic;
        }
    }
}
