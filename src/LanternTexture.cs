/*
 * Creates an RGBA32 texture from raw bytes after checking their size, uploads the base level, and
 * generates mips only when asked.
 */
using System;
using UnityEngine;

namespace OctoPack_addon_Lantern;

/// <summary>
/// RGBA textures with an optional generated mip chain.
/// Colour-space flags are explicit so normal/metal/rough/AO remain linear.
/// </summary>
internal static class LanternTexture
{
    internal static Texture2D Create(int width, int height, byte[] pixels, bool mipmaps,
        bool linear, string name)
    {
        // The byte count must be exactly width × height × 4, so 4×2 needs 32 bytes; checked makes
        // an overflowing product throw.
        if (width <= 0 || height <= 0 || pixels == null || pixels.Length != checked(width * height * 4))
            throw new ArgumentException("Invalid lantern RGBA base-level data");

        var texture = new Texture2D(width, height, TextureFormat.RGBA32, mipmaps, linear);
        texture.name = name;
        // Mipmapped textures get trilinear filtering with repeat wrapping, while others get point
        // filtering with clamp.
        texture.filterMode = mipmaps ? FilterMode.Trilinear : FilterMode.Point;
        texture.wrapMode = mipmaps ? TextureWrapMode.Repeat : TextureWrapMode.Clamp;
        try
        {
            texture.SetPixelData(pixels, 0);
            // Builds mips when requested and marks the texture non-readable, which frees its
            // CPU-side copy.
            texture.Apply(mipmaps, true);
            return texture;
        }
        catch
        {
            // On failure the half-built texture is destroyed before the exception is rethrown.
            UnityEngine.Object.Destroy(texture);
            throw;
        }
    }
}
