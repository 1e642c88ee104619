// Stand-in for the Unreal asset library's FGuid: four 32-bit words, written as 32 hex digits (stubs/README.md).
using System.Globalization;

namespace CUE4Parse.UE4.Objects.Core.Misc;

public readonly record struct FGuid(uint A, uint B, uint C, uint D)
{
    public FGuid(string hex) : this(Word(hex, 0), Word(hex, 1), Word(hex, 2), Word(hex, 3)) { }

    public bool IsValid() => (A | B | C | D) != 0;

    public override string ToString() => $"{A:X8}{B:X8}{C:X8}{D:X8}";

    // A GUID that is not 32 hex digits throws.
    private static uint Word(string hex, int i) =>
        hex.Length == 32 ? uint.Parse(hex.AsSpan(8 * i, 8), NumberStyles.HexNumber) : throw new FormatException($"not a GUID: {hex}");
}
