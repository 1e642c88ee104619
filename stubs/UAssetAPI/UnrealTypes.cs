// Stand-in for UAssetAPI's Unreal types: an FName is text that must stand in its asset's name map when
// the asset is written; an FString is text with the encoding it is written in (stubs/README.md).
using System.Text;

namespace UAssetAPI.UnrealTypes;

public enum EngineVersion
{
    VER_UE4_25,
}

public class FString
{
    public FString(string value, Encoding encoding = null)
    {
        Value = value;
        Encoding = encoding ?? Encoding.UTF8;
    }

    public string Value { get; set; }

    public Encoding Encoding { get; set; }

    public override string ToString() => Value;
}

public class FName
{
    public FName(UAsset asset, string value)
    {
        Value = value;
    }

    public string Value { get; }

    public override string ToString() => Value;
}
