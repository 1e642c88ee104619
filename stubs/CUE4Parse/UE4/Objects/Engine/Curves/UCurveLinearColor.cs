// Stand-in for the Unreal asset library's colour curve: four channels (R, G, B, A) from the property
// FloatCurves, each a struct with Keys of Time and Value (stubs/README.md).
using System.Text.Json.Nodes;
using CUE4Parse.UE4.Assets;
using CUE4Parse.UE4.Assets.Objects;

namespace CUE4Parse.UE4.Objects.Engine.Curves;

public class UCurveLinearColor : CUE4Parse.UE4.Assets.Exports.UObject
{
    public FRichCurve?[] FloatCurves { get; } = new FRichCurve?[4];

    protected internal override void Deserialize(JsonObject export, Package package)
    {
        var curves = GetOrDefault<FStructFallback[]>("FloatCurves", []);
        for (var i = 0; i < Math.Min(4, curves.Length); i++)
            FloatCurves[i] = new FRichCurve(curves[i].GetOrDefault<FStructFallback[]>("Keys", [])
                .Select(k => new FRichCurveKey(k.GetOrDefault<float>("Time"), k.GetOrDefault<float>("Value"))).ToArray());
    }
}

public record struct FRichCurveKey(float Time, float Value);

public class FRichCurve
{
    public FRichCurve(FRichCurveKey[] keys) => Keys = keys.OrderBy(k => k.Time).ToArray();

    public FRichCurveKey[] Keys { get; }

    /// <summary>Linear between keys; the end values hold outside them.</summary>
    public float Eval(float time)
    {
        if (Keys.Length == 0) return 0;
        if (time <= Keys[0].Time) return Keys[0].Value;
        for (var i = 1; i < Keys.Length; i++)
            if (time <= Keys[i].Time)
            {
                var (a, b) = (Keys[i - 1], Keys[i]);
                return a.Value + (b.Value - a.Value) * (time - a.Time) / (b.Time - a.Time);
            }
        return Keys[^1].Value;
    }
}
