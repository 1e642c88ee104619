namespace CUE4Parse_Conversion.Materials;

/// <summary>
/// How far a material's parameters are read: the material and every parent up to the root, or the
/// material's own values only.
/// </summary>
public enum EMaterialDepth
{
    Full,
    Self
}
