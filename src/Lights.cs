/*
 * Builds one shared round glow sprite and places it as child renderers that act as soft lights on
 * their own layer. Attach creates the renderer through Art, moves it to Layer and sizes it with
 * Set. Set can be called again later to recolour or resize a light. SetLayerRecursive relayers a
 * hierarchy but leaves light children on Layer.
 */
using UnityEngine;

namespace SeltaVik
{
    public static class Lights
    {
        /// <summary>
        /// Every renderer made by Attach goes on this layer, and SetLayerRecursive never moves an
        /// object off it.
        /// </summary>
        public const int Layer = 8;
        private static Sprite sprite;

        public static Sprite Sprite
        {
            get
            {
                // The texture is built only once and cached. Unity's null check also counts a
                // destroyed sprite as null, so the sprite is rebuilt in that case.
                if (sprite != null) return sprite;
                Texture2D tex = new Texture2D(128, 128, TextureFormat.RGBA32, false)
                { wrapMode = TextureWrapMode.Clamp, filterMode = FilterMode.Bilinear };
                Color32[] px = new Color32[128 * 128];
                for (int y = 0; y < 128; y++)
                {
                    for (int x = 0; x < 128; x++)
                    {
                        // Pixel centres map to -1..1 on each axis. d is the distance from the
                        // centre, clamped to 1, so the corners fall on the rim.
                        float u = (x + 0.5f) / 128f * 2f - 1f;
                        float v = (y + 0.5f) / 128f * 2f - 1f;
                        float d = Mathf.Clamp01(Mathf.Sqrt(u * u + v * v));
                        // The falloff is (1 - d²)^2.2: the centre has alpha 1, d = 0.5 gives
                        // 0.75^2.2 ≈ 0.53, and the rim and corners give 0.
                        float alpha = Mathf.Pow(1f - d * d, 2.2f);
                        px[y * 128 + x] = new Color(1f, 1f, 1f, alpha);
                    }
                }
                tex.SetPixels32(px);
                tex.Apply();
                // At one pixel per unit with a centred pivot, the sprite spans 128 units at scale
                // 1, which is why Set divides by 128.
                sprite = Sprite.Create(tex, new Rect(0f, 0f, 128f, 128f), new Vector2(0.5f, 0.5f), 1f, 0u, SpriteMeshType.FullRect);
                return sprite;
            }
        }

        public static SpriteRenderer Attach(Transform parent, Color color, float radius, float intensity, Vector2 offset = default)
        {
            SpriteRenderer r = Art.Renderer(parent, "Light", Sprite, Art.AdditiveMat, 0);
            r.gameObject.layer = Layer;
            r.transform.localPosition = offset;
            Set(r, color, radius, intensity);
            return r;
        }

        public static void Set(SpriteRenderer r, Color color, float radius, float intensity)
        {
            if (r == null) return;
            // Intensity scales RGB only. Alpha stays 1, so the texture's falloff alone shapes the
            // edge.
            r.color = new Color(color.r * intensity, color.g * intensity, color.b * intensity, 1f);
            Vector3 scale = r.transform.parent != null ? r.transform.parent.lossyScale : Vector3.one;
            // Dividing by the parent's absolute world scale keeps the light's world size fixed
            // under scaled or mirrored parents. The 0.0001 floor avoids dividing by zero when the
            // parent is collapsed.
            float sx = Mathf.Max(0.0001f, Mathf.Abs(scale.x));
            float sy = Mathf.Max(0.0001f, Mathf.Abs(scale.y));
            // The light is an ellipse, 2 × radius wide and 1.45 × radius tall in world units. For
            // example, radius 3 under a parent scaled 2 gives x = 6/128/2 ≈ 0.0234, which is 6
            // world units. If the parent is rescaled later, Set must be called again.
            r.transform.localScale = new Vector3(radius * 2f / 128f / sx, radius * 1.45f / 128f / sy, 1f);
        }

        public static void SetLayerRecursive(GameObject go, int layer)
        {
            // Light objects keep their layer, but recursion still visits their children.
            if (go.layer != Layer) go.layer = layer;
            foreach (Transform child in go.transform) SetLayerRecursive(child.gameObject, layer);
        }
    }
}
