// Stand-in for the Unreal asset library's tile map; its cells are read by the map generator stand-in.
namespace CUE4Parse.UE4.Assets.Exports.Paper2D;

public class UPaperTileMap : UObject
{
}
