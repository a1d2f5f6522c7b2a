/*
 * Makes a sprite's transparency pulse over time; Setup must assign the renderer before the first
 * Update, or Update has nothing to write to.
 */
using UnityEngine;

namespace SeltaVik
{
    public class DecalPulse : MonoBehaviour
    {
        SpriteRenderer r;
        Color color;
        float phase;

        public void Setup(SpriteRenderer renderer, Color c, float offset)
        {
            r = renderer;
            color = c;
            phase = offset;
        }

        void Update()
        {
            // Alpha swings between .18 and .58, one cycle about every 4.8 seconds (2π / 1.3); a
            // different offset per decal keeps them out of step.
            float a = .38f + Mathf.Sin(Time.time * 1.3f + phase) * .20f;
            r.color = V.A(color, a);
        }
    }
}
