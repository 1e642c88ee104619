// Stand-in for the Unreal asset library's GameFile: one loose file of a mounted container (stubs/README.md).
namespace CUE4Parse.FileProvider.Objects;

public class GameFile
{
    private readonly string _diskPath;

    public GameFile(string path, string diskPath)
    {
        Path = path;
        _diskPath = diskPath;
    }

    /// <summary>The key: the path inside its container, '/'-separated.</summary>
    public string Path { get; }

    public byte[] Read() => File.ReadAllBytes(_diskPath);
}
