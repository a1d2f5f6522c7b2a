/*
 * Holds an immutable record of a texture region with its pixel size and flip flags, plus an array
 * helper that checks whether every element passes a test.
 */
using System;
using UnityEngine;

namespace SeltaVik
{
    internal readonly struct InventoryFigureFrame017
    {
        internal readonly Texture Texture;
        internal readonly Rect UV;
        internal readonly Vector2 Pixels;
        internal readonly bool FlipX;
        internal readonly bool FlipY;
        internal readonly bool OwnedSurface;
        internal InventoryFigureFrame017(Texture texture, Rect uv, Vector2 pixels, bool flipX, bool flipY, bool ownedSurface) { Texture = texture; UV = uv; Pixels = pixels; FlipX = flipX; FlipY = flipY; OwnedSurface = ownedSurface; }
    }
    /// <summary>
    /// Returns true for an empty array, and stops at the first element that fails the test.
    /// </summary>
    internal static class CompleteStaffArray029 { internal static bool All029<T>(this T[] a, Func<T,bool> test) { foreach (T item in a) if (!test(item)) return false; return true; } }
}
