// Stand-in for the Unreal asset library's engine versions: only the game names the code uses (stubs/README.md).
namespace CUE4Parse.UE4.Versions;

public enum EGame
{
    GAME_UE4_LATEST,
    GAME_UE5_3,
    GAME_TheShowdownEscape8Bit,
}

public class VersionContainer
{
    public VersionContainer(EGame game = EGame.GAME_UE4_LATEST) => Game = game;

    public EGame Game { get; }
}
