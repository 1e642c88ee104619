/*
 * Gives two choices for texture alpha: ignore it or preserve it.
 */
namespace CUE4Parse_Conversion.Textures;

internal enum EMaterialTextureAlpha
{
    Ignore,
    Preserve
}
