/*
 * Flickers a sprite's brightness with Perlin noise, scaling RGB while alpha stays 1; Setup needs a
 * SpriteRenderer on this object.
 */
using UnityEngine;

namespace SeltaVik
{
    public class LightFlicker : MonoBehaviour
    {
        SpriteRenderer r;
        Color baseColor;
        float amount;
        float seed;

        public void Setup(Color color, float flicker)
        {
            r = GetComponent<SpriteRenderer>();
            baseColor = color;
            amount = flicker;
            // A random seed per instance keeps lights from flickering in unison.
            seed = Random.value * 100f;
        }

        void Update()
        {
            float n = Time.time + seed;
            // Noise near 0..1 is recentered to about -1..1, so with flicker .1 the multiplier
            // stays near .9 to 1.1.
            float a = 1f + (Mathf.PerlinNoise(n * 2.3f, seed) - .5f) * 2f * amount;
            r.color = new Color(baseColor.r * a, baseColor.g * a, baseColor.b * a, 1f);
        }
    }
}
