// Stand-in for the Unreal asset library's FName: a name that compares ignoring case, as the engine's do
// (stubs/README.md).
namespace CUE4Parse.UE4.Objects.UObject;

public readonly struct FName : IEquatable<FName>
{
    private readonly string? _text;

    public FName(string text) => _text = text;

    public string Text => _text ?? "None";

    public bool IsNone => Text == "None";

    public bool Equals(FName other) => string.Equals(Text, other.Text, StringComparison.OrdinalIgnoreCase);

    public override bool Equals(object? obj) => obj is FName other && Equals(other);

    public override int GetHashCode() => StringComparer.OrdinalIgnoreCase.GetHashCode(Text);

    public override string ToString() => Text;

    public static implicit operator FName(string text) => new(text);
}
