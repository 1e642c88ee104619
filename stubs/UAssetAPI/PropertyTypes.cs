// Stand-in for UAssetAPI's property types: the ones teamsize edits; any other type is kept as read
// and written back unchanged (stubs/README.md).
using System.Text.Json.Nodes;
using UAssetAPI.UnrealTypes;

namespace UAssetAPI.PropertyTypes.Objects;

public enum TextHistoryType
{
    None = -1,
    Base = 0,
}

public class PropertyData
{
    public PropertyData(FName name) => Name = name;

    public FName Name { get; set; }

    /// <summary>The JSON of a property whose type the stand-in does not model.</summary>
    internal JsonObject Raw { get; set; }

    internal virtual string Type => (string)Raw["type"];
}

public class IntPropertyData : PropertyData
{
    public IntPropertyData(FName name) : base(name) { }

    public int Value { get; set; }

    internal override string Type => "IntProperty";
}

public class BoolPropertyData : PropertyData
{
    public BoolPropertyData(FName name) : base(name) { }

    public bool Value { get; set; }

    internal override string Type => "BoolProperty";
}

public class EnumPropertyData : PropertyData
{
    public EnumPropertyData(FName name) : base(name) { }

    public FName Value { get; set; }

    internal override string Type => "EnumProperty";
}

public class TextPropertyData : PropertyData
{
    public TextPropertyData(FName name) : base(name) { }

    public TextHistoryType HistoryType { get; set; } = TextHistoryType.None;

    public FString Namespace { get; set; }

    /// <summary>The text's key.</summary>
    public FString Value { get; set; }

    public FString CultureInvariantString { get; set; }

    internal override string Type => "TextProperty";
}
