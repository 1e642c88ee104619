// Stand-in for the Unreal asset library's localized text: in a package, {"$text": "..."} (stubs/README.md).
namespace CUE4Parse.UE4.Objects.Core.i18N;

public class FText
{
    public FText(string text) => Text = text;

    public string Text { get; }

    public override string ToString() => Text;
}
