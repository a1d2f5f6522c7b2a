/*
 * Holds one lighting palette per stage and hands it out by stage number. For returns a fresh
 * struct on each call. Stages 0 to 4 have their own values, and every other number, negative ones
 * included, gets the default palette.
 */
using UnityEngine;

namespace SeltaVik
{
    public struct StageLook
    {
        public Color ambient;
        /// <summary>
        /// Fog is the only colour here with an alpha below 1, ranging from 0.36 to 0.42. Colours
        /// built from three components get alpha 1.
        /// </summary>
        public Color fog;
        /// <summary>
        /// Each stage gives its motes a different hue, from orange in stage 0 to cyan in stage 1
        /// and magenta in stage 3.
        /// </summary>
        public Color motes;
        /// <summary>
        /// Tint components may exceed 1, such as 1.12 blue in stage 2, so a tint can brighten a
        /// channel as well as dim it. Unity's Color does not clamp these values.
        /// </summary>
        public Color shadowTint;
        public Color highlightTint;
        /// <summary>
        /// Across the stages this ranges from 0.38 to 0.45, with the default palette highest.
        /// </summary>
        public float zoneFill;
        public Color zoneColor;

        /// <summary>
        /// Because StageLook is a struct, callers get a copy and can change its fields without
        /// affecting later calls.
        /// </summary>
        public static StageLook For(int stage)
        {
            switch (stage)
            {
                case 0:
                    return new StageLook
                    {
                        ambient = new Color(0.4f, 0.38f, 0.43f), fog = new Color(0.05f, 0.045f, 0.06f, 0.38f),
                        motes = new Color(1f, 0.55f, 0.2f), shadowTint = new Color(0.9f, 0.95f, 1.08f),
                        highlightTint = new Color(1.07f, 1f, 0.9f), zoneFill = 0.42f, zoneColor = new Color(1f, 0.82f, 0.62f)
                    };
                case 1:
                    return new StageLook
                    {
                        ambient = new Color(0.34f, 0.37f, 0.47f), fog = new Color(0.03f, 0.05f, 0.08f, 0.36f),
                        motes = new Color(0.45f, 0.85f, 1f), shadowTint = new Color(0.88f, 0.97f, 1.1f),
                        highlightTint = new Color(1.05f, 1f, 0.95f), zoneFill = 0.4f, zoneColor = new Color(0.7f, 0.85f, 1f)
                    };
                case 2:
                    return new StageLook
                    {
                        ambient = new Color(0.31f, 0.35f, 0.45f), fog = new Color(0.04f, 0.055f, 0.08f, 0.42f),
                        motes = new Color(0.75f, 0.85f, 1f), shadowTint = new Color(0.86f, 0.96f, 1.12f),
                        highlightTint = new Color(1.05f, 1f, 0.92f), zoneFill = 0.38f, zoneColor = new Color(0.85f, 0.9f, 1f)
                    };
                case 3:
                    return new StageLook
                    {
                        ambient = new Color(0.35f, 0.31f, 0.45f), fog = new Color(0.06f, 0.03f, 0.08f, 0.38f),
                        motes = new Color(1f, 0.45f, 0.9f), shadowTint = new Color(0.95f, 0.9f, 1.12f),
                        highlightTint = new Color(1.06f, 0.98f, 0.95f), zoneFill = 0.4f, zoneColor = new Color(1f, 0.75f, 0.95f)
                    };
                case 4:
                    return new StageLook
                    {
                        ambient = new Color(0.41f, 0.35f, 0.31f), fog = new Color(0.07f, 0.045f, 0.03f, 0.4f),
                        motes = new Color(1f, 0.62f, 0.25f), shadowTint = new Color(0.92f, 0.95f, 1.05f),
                        highlightTint = new Color(1.08f, 0.98f, 0.86f), zoneFill = 0.42f, zoneColor = new Color(1f, 0.78f, 0.5f)
                    };
                // Stage 5 and beyond, along with negative stages, fall through to this red-shifted
                // palette with the densest fog and fill.
                default:
                    return new StageLook
                    {
                        ambient = new Color(0.4f, 0.29f, 0.27f), fog = new Color(0.08f, 0.02f, 0.02f, 0.42f),
                        motes = new Color(1f, 0.35f, 0.12f), shadowTint = new Color(0.95f, 0.92f, 1.02f),
                        highlightTint = new Color(1.1f, 0.95f, 0.84f), zoneFill = 0.45f, zoneColor = new Color(1f, 0.6f, 0.4f)
                    };
            }
        }
    }
}
