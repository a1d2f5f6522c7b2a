/*
 * Checks and describes texture colour data. PaintedSrgb requires sRGB data, stored either in an
 * sRGB graphics format or as R8G8B8A8_UNorm when the project runs in gamma colour space. Describe
 * returns a one-line summary, or "missing texture".
 */
using UnityEngine;
using UnityEngine.Experimental.Rendering;

namespace SeltaVik
{
    internal static class TextureDataColour014
    {
        internal static bool PaintedSrgb(Texture2D texture)
        {
            // A null or destroyed texture fails at once through its Unity bool conversion.
            return texture && texture.isDataSRGB && (GraphicsFormatUtility.IsSRGBFormat(texture.graphicsFormat) || (QualitySettings.activeColorSpace == ColorSpace.Gamma && texture.graphicsFormat == GraphicsFormat.R8G8B8A8_UNorm));
        }
        internal static string Describe(Texture2D t) { return t ? "size=" + t.width + "x" + t.height + ",format=" + t.format + ",mips=" + t.mipmapCount + ",readable=" + t.isReadable + ",filter=" + t.filterMode + ",wrap=" + t.wrapMode + ",graphics=" + t.graphicsFormat + ",dataSRGB=" + t.isDataSRGB + ",activeColorSpace=" + QualitySettings.activeColorSpace : "missing texture"; }
    }
}
