/*
 * Lists the mesh formats that can be written; only glTF 2.
 */
namespace CUE4Parse_Conversion.Options;

public enum EMeshFormat
{
    Gltf2
}
