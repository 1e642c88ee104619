// Stand-in for the Unreal asset library's GameFile: one loose file of a mounted container (stubs/README.md).
namespace CUE4Parse.FileProvider.Objects;

public class GameFile
{
    private readonly string _diskPath;

    public GameFile(string diskPath)
    {
        _diskPath = diskPath;
    }

    public byte[] Read() => File.ReadAllBytes(_diskPath);
}
