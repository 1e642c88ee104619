/*
 * Compression choices for written files; only None exists.
 */
namespace CUE4Parse_Conversion.Writers.UEFormat.Enums;

public enum EFileCompressionFormat
{
    None
}
