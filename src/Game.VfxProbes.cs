using System.Collections.Generic;
using System.IO;
using UnityEngine;

namespace SeltaVik
{
    public partial class Game
    {
        // Renders the probe camera into its target and reads the target back into pixels. The
        // same pixels texture holds the latest readback, so VfxPng2408 can save it directly after.
        // The callers restore the active target and the sRGB write flag.
        static Color32[] VfxRead2408(Camera camera, RenderTexture target, Texture2D pixels)
        {
            GL.sRGBWrite = QualitySettings.activeColorSpace == ColorSpace.Linear && target.sRGB;
            camera.Render();
            RenderTexture.active = target;
            pixels.ReadPixels(new Rect(0, 0, target.width, target.height), 0, 0); pixels.Apply();
            return pixels.GetPixels32();
        }

        // Exact byte equality of two readbacks, alpha included.
        static bool VfxEqual2408(Color32[] a, Color32[] b)
        {
            if (a.Length != b.Length) return false;
            for (int i = 0; i < a.Length; i++)
                if (a[i].r != b[i].r || a[i].g != b[i].g || a[i].b != b[i].b || a[i].a != b[i].a) return false;
            return true;
        }

        // Compares a readback with its baseline. A pixel is visible when its baseline alpha is at
        // least 8; it counts as RGB-changed when any channel moved by 2 or more. Alpha changes and
        // the largest RGB byte change are taken over every pixel.
        static Dictionary<string, object> VfxDelta2408(Color32[] baseline, Color32[] other)
        {
            int visible = 0, changed = 0, alphaChanged = 0, maxRgb = 0;
            for (int i = 0; i < baseline.Length; i++)
            {
                Color32 a = baseline[i], b = other[i];
                int delta = Mathf.Max(Mathf.Abs(a.r - b.r), Mathf.Max(Mathf.Abs(a.g - b.g), Mathf.Abs(a.b - b.b)));
                if (delta > maxRgb) maxRgb = delta;
                if (a.a != b.a) alphaChanged++;
                if (a.a >= 8) { visible++; if (delta >= 2) changed++; }
            }
            return new Dictionary<string, object> { ["visible"] = visible, ["visible_rgb_changed_ge2"] = changed,
                ["alpha_changed"] = alphaChanged, ["max_rgb_delta"] = maxRgb };
        }

        // 64-bit FNV-1a over the RGBA bytes in pixel order, as 16 lowercase hex digits.
        static string VfxHash2408(Color32[] pixels)
        {
            unchecked
            {
                ulong h = 14695981039346656037UL;
                foreach (Color32 c in pixels)
                {
                    h = (h ^ c.r) * 1099511628211UL; h = (h ^ c.g) * 1099511628211UL;
                    h = (h ^ c.b) * 1099511628211UL; h = (h ^ c.a) * 1099511628211UL;
                }
                return h.ToString("x16", System.Globalization.CultureInfo.InvariantCulture);
            }
        }

        static void VfxPng2408(string path, Texture2D pixels)
        {
            File.WriteAllBytes(path, pixels.EncodeToPNG());
        }

        // The local motion phase held in the renderer's property block.
        static float VfxPhase2408(SpriteRenderer r)
        {
            var block = new MaterialPropertyBlock(); r.GetPropertyBlock(block);
            return block.GetFloat("_VfxPhase2400");
        }

        // Everything the renderer draws from: sprite source, tint, flips, material with its phase
        // atlas, the motion values of the property block and the transform. A null sprite or
        // material is recorded as such.
        static Dictionary<string, object> VfxOpticalState2408(SpriteRenderer r)
        {
            var block = new MaterialPropertyBlock(); r.GetPropertyBlock(block);
            Material material = r.sharedMaterial;
            Texture phaseTexture = material != null ? material.GetTexture("_VfxPhaseTex2400") : null;
            Color color = r.color; Vector4 uv = block.GetVector("_VfxSpriteRect2400");
            Vector3 position = r.transform.position, scale = r.transform.localScale; Quaternion rotation = r.transform.rotation;
            return new Dictionary<string, object>
            {
                ["enabled"] = r.enabled, ["sprite"] = VfxSpriteKey1496(r),
                ["rgba"] = new List<object> { color.r, color.g, color.b, color.a },
                ["flip_x"] = r.flipX, ["flip_y"] = r.flipY,
                ["material"] = material != null ? material.name : null,
                ["shader"] = material != null && material.shader != null ? material.shader.name : null,
                ["phase_on"] = material != null ? (object)material.GetFloat("_VfxPhaseOn2400") : null,
                ["phase_texture"] = phaseTexture != null ? phaseTexture.name : null,
                ["phase"] = block.GetFloat("_VfxPhase2400"), ["family"] = block.GetFloat("_VfxFamily2400"),
                ["strength"] = block.GetFloat("_VfxStrength2400"),
                ["sprite_rect_uv"] = new List<object> { uv.x, uv.y, uv.z, uv.w },
                ["position"] = new List<object> { position.x, position.y, position.z },
                ["rotation"] = new List<object> { rotation.x, rotation.y, rotation.z, rotation.w },
                ["scale"] = new List<object> { scale.x, scale.y, scale.z }
            };
        }

        // Only samples carrying motion strength are optical samples. A phase that differs from the
        // previous optical sample counts as a change. The full state is kept once per phase third
        // [0,1/3), [1/3,2/3), [2/3,1], the first time that third is seen.
        static void VfxOpticalStep2408(VfxSeen1496 s, SpriteRenderer r, float t)
        {
            var block = new MaterialPropertyBlock(); r.GetPropertyBlock(block);
            if (!(block.GetFloat("_VfxStrength2400") > 0f)) return;
            float phase = block.GetFloat("_VfxPhase2400");
            if (s.opticalSamples2408 > 0 && phase != s.opticalLast2408) s.opticalChanges2408++;
            s.opticalSamples2408++; s.opticalLast2408 = phase;
            int band = phase < 1f / 3f ? 0 : phase < 2f / 3f ? 1 : 2;
            if ((s.opticalBands2419 & (1 << band)) != 0) return;
            s.opticalBands2419 |= 1 << band;
            s.optical2408.Add(new Dictionary<string, object> { ["t"] = t, ["band"] = band, ["state"] = VfxOpticalState2408(r) });
        }

        // The live Spark-owned renderer that the 1496 observer sampled last, with its observation
        // record. Nothing observed gives a null representative and id.
        (SpriteRenderer representative, string route, int births, bool reused, int lastSample, string id) ObservedVfxIdentity1540()
        {
            VfxSeen1496 latest = null;
            foreach (var observed in vfxEver1496.Values)
                if (observed.r != null && observed.owner == "Spark" && (latest == null || observed.lastSample > latest.lastSample)) latest = observed;
            if (latest == null) return (null, null, 0, false, 0, null);
            return (latest.r, latest.route, latest.births, latest.reused, latest.lastSample, latest.id);
        }
    }
}
