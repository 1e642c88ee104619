// Stand-in for the Unreal asset library's file provider. Each subfolder of the given directory is one
// container; a file's key is its path inside its container, '/'-separated, compared with the given
// comparer (stubs/README.md).
using CUE4Parse.FileProvider.Objects;
using CUE4Parse.UE4.Versions;

namespace CUE4Parse.FileProvider;

public class DefaultFileProvider
{
    private readonly string _directory;
    private readonly List<string> _containers = new();
    private readonly Dictionary<string, GameFile> _files;

    public DefaultFileProvider(string directory, SearchOption searchOption, VersionContainer versions, StringComparer pathComparer)
    {
        _directory = directory;
        Versions = versions;
        _files = new Dictionary<string, GameFile>(pathComparer);
    }

    public VersionContainer Versions { get; }

    public IReadOnlyDictionary<string, GameFile> Files => _files;

    /// <summary>Finds the containers: every subfolder of the directory.</summary>
    public void Initialize()
    {
        _containers.AddRange(Directory.GetDirectories(_directory).Order(StringComparer.Ordinal));
    }

    /// <summary>Lists the files of every mounted container; a key already taken keeps its first file.</summary>
    public void PostMount()
    {
        foreach (var container in _containers)
            foreach (var file in Directory.EnumerateFiles(container, "*", SearchOption.AllDirectories).Order(StringComparer.Ordinal))
            {
                var key = Path.GetRelativePath(container, file).Replace('\\', '/');
                _files.TryAdd(key, new GameFile(key, file));
            }
    }
}
