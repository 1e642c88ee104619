/*
 * Lists the texture output formats; PNG is the only one.
 */
namespace CUE4Parse_Conversion.Options;

public enum ETextureFormat
{
    Png
}
