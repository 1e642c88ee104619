// Stand-in for the Unreal asset library's property values: a property's tag, structs, arrays and maps,
// and the typed reads (TryGetValue, GetOrDefault) that UObject and FStructFallback share (stubs/README.md).
using System.Globalization;
using CUE4Parse.UE4.Assets.Exports;
using CUE4Parse.UE4.Objects.Core.Math;
using CUE4Parse.UE4.Objects.Core.Misc;
using CUE4Parse.UE4.Objects.UObject;

namespace CUE4Parse.UE4.Assets.Objects;

public interface IPropertyHolder
{
    List<FPropertyTag> Properties { get; }

    bool TryGetValue<T>(out T obj, params string[] names);

    T GetOrDefault<T>(string name, T defaultValue = default!);
}

public class FPropertyTag
{
    /// <summary>
    /// The tag holds only a name and a value, where CUE4Parse's tag also records the property type,
    /// array index and other header fields.
    /// </summary>
    public FPropertyTag(FName name, object? value)
    {
        Name = name;
        Tag = new FPropertyTagType(value);
    }

    public FName Name { get; }

    public FPropertyTagType? Tag { get; }
}

public class FPropertyTagType
{
    public FPropertyTagType(object? value) => GenericValue = value;

    public object? GenericValue { get; }
}

public class FStructFallback : IPropertyHolder
{
    public FStructFallback(List<FPropertyTag> properties) => Properties = properties;

    public List<FPropertyTag> Properties { get; }

    public bool TryGetValue<T>(out T obj, params string[] names) => PropertyValues.TryGet(Properties, out obj, names);

    public T GetOrDefault<T>(string name, T defaultValue = default!) => TryGetValue<T>(out var v, name) ? v : defaultValue;
}

/// <summary>A struct property's value: the struct, plain (FStructFallback) or native.</summary>
public class UScriptStruct
{
    public UScriptStruct(object structType) => StructType = structType;

    public object StructType { get; }

    public override string ToString() => StructType.ToString()!;
}

public class UScriptArray
{
    public UScriptArray(List<FPropertyTagType> properties) => Properties = properties;

    public List<FPropertyTagType> Properties { get; }
}

public class UScriptMap
{
    public UScriptMap(Dictionary<FPropertyTagType, FPropertyTagType?> properties) => Properties = properties;

    public Dictionary<FPropertyTagType, FPropertyTagType?> Properties { get; }
}

/// <summary>Reads a property as the type asked for; false when it is absent or of another type.</summary>
public static class PropertyValues
{
    // Native structs, read from a plain struct of their fields.
    private static readonly Dictionary<Type, Func<FStructFallback, object>> Natives = new()
    {
        [typeof(FVector)] = s => new FVector(s.GetOrDefault<float>("X"), s.GetOrDefault<float>("Y"), s.GetOrDefault<float>("Z")),
        [typeof(FRotator)] = s => new FRotator(s.GetOrDefault<float>("Pitch"), s.GetOrDefault<float>("Yaw"), s.GetOrDefault<float>("Roll")),
        [typeof(FQuat)] = s => new FQuat(s.GetOrDefault<float>("X"), s.GetOrDefault<float>("Y"), s.GetOrDefault<float>("Z"), s.GetOrDefault("W", 1f)),
        [typeof(FLinearColor)] = s => new FLinearColor(s.GetOrDefault<float>("R"), s.GetOrDefault<float>("G"), s.GetOrDefault<float>("B"), s.GetOrDefault("A", 1f)),
        [typeof(FTransform)] = s => new FTransform(s.GetOrDefault("Rotation", FQuat.Identity),
            s.GetOrDefault("Translation", new FVector(0, 0, 0)), s.GetOrDefault("Scale3D", new FVector(1, 1, 1))),
    };

    public static bool TryGet<T>(List<FPropertyTag> properties, out T obj, params string[] names)
    {
        foreach (var name in names)
        {
            var tag = properties.FirstOrDefault(p => p.Name.Equals(new FName(name)));
            if (tag != null && TryConvert(tag.Tag?.GenericValue, typeof(T), out var value))
            {
                obj = (T)value!;
                return true;
            }
        }
        obj = default!;
        return false;
    }

    public static bool TryConvert(object? value, Type type, out object? result)
    {
        result = null;
        var plain = Nullable.GetUnderlyingType(type) ?? type;
        switch (value)
        {
            case null:
                return !type.IsValueType || plain != type;
            case var _ when plain.IsInstanceOfType(value):
                result = value;
                return true;
            case UScriptStruct s:
                return TryConvert(s.StructType, type, out result);
            // A plain struct becomes a native one through the Natives table: its missing fields
            // read as 0, but W, A and Scale3D read as 1. CUE4Parse instead reads these structs
            // whole from the asset's bytes.
            case FStructFallback s when Natives.TryGetValue(plain, out var read):
                result = read(s);
                return true;
            case FName n when plain == typeof(FGuid):
                result = new FGuid(n.Text);
                return true;
            case int or float when plain.IsPrimitive && plain != typeof(bool):
                result = Convert.ChangeType(value, plain, CultureInfo.InvariantCulture);
                return true;
            case FPackageIndex index when typeof(UObject).IsAssignableFrom(plain):
                result = index.IsNull ? null : index.Load();
                return result is null ? index.IsNull : plain.IsInstanceOfType(result);
            case UScriptArray array when plain.IsArray:
                var items = Array.CreateInstance(plain.GetElementType()!, array.Properties.Count);
                for (var i = 0; i < items.Length; i++)
                {
                    if (!TryConvert(array.Properties[i].GenericValue, plain.GetElementType()!, out var item)) return false;
                    items.SetValue(item, i);
                }
                result = items;
                return true;
        }
        return false;
    }
}
