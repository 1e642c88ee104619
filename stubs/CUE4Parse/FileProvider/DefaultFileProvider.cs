// Stand-in for the Unreal asset library's file provider. Each subfolder of the given directory is one
// container; a container X beside a file X.guid needs the key of that GUID and stays unloaded until it
// is submitted; a file's key is its path inside its container, '/'-separated, compared with the given
// comparer. A package is the JSON text of a .uasset file; an object path /Game/X/Y.Y names the package
// <GameName>/Content/X/Y (stubs/README.md).
using System.Text.Json.Nodes;
using CUE4Parse.Encryption.Aes;
using CUE4Parse.FileProvider.Objects;
using CUE4Parse.MappingsProvider.Usmap;
using CUE4Parse.UE4.Assets;
using CUE4Parse.UE4.Assets.Exports;
using CUE4Parse.UE4.Objects.Core.Misc;
using CUE4Parse.UE4.Versions;

namespace CUE4Parse.FileProvider;

public class DefaultFileProvider
{
    private readonly string _directory;
    private readonly List<string> _containers = new();
    private readonly Dictionary<string, FGuid> _encrypted = new();
    private readonly Dictionary<FGuid, FAesKey> _keys = new();
    private readonly Dictionary<string, GameFile> _files;
    private readonly Dictionary<string, Package> _packages;

    public DefaultFileProvider(string directory, SearchOption searchOption, VersionContainer versions, StringComparer pathComparer)
    {
        _directory = directory;
        Versions = versions;
        _files = new Dictionary<string, GameFile>(pathComparer);
        _packages = new Dictionary<string, Package>(pathComparer);
    }

    public VersionContainer Versions { get; }

    /// <summary>The provider whose files were listed last: soft paths made without a package load through it.</summary>
    internal static DefaultFileProvider? LastMounted { get; private set; }

    public FileUsmapTypeMappingsProvider? MappingsContainer { get; set; }

    public IReadOnlyCollection<string> MountedVfs => _containers;

    public IReadOnlyCollection<string> UnloadedVfs => _encrypted.Keys;

    public IReadOnlyDictionary<string, GameFile> Files => _files;

    /// <summary>The project folder that holds Content/, which /Game/ stands for.</summary>
    public string GameName { get; private set; } = "";

    /// <summary>Finds the containers: every subfolder of the directory; those that name a key wait for it.</summary>
    public void Initialize()
    {
        foreach (var container in Directory.GetDirectories(_directory).Order(StringComparer.Ordinal))
            if (File.Exists(container + ".guid")) _encrypted[container] = new FGuid(File.ReadAllText(container + ".guid").Trim());
            else _containers.Add(container);
    }

    /// <summary>The key for the containers that name this GUID; the main key's GUID is all zeros.</summary>
    public void SubmitKey(FGuid guid, FAesKey key) => _keys[guid] = key;

    /// <summary>Mounts the containers whose key was submitted, then lists the files of every mounted
    /// container in name order; a key already taken keeps its first file.</summary>
    public void PostMount()
    {
        foreach (var (container, guid) in _encrypted.Where(e => _keys.ContainsKey(e.Value)).ToList())
        {
            _encrypted.Remove(container);
            _containers.Add(container);
        }
        _containers.Sort(StringComparer.Ordinal);
        LastMounted = this;
        foreach (var container in _containers)
            foreach (var file in Directory.EnumerateFiles(container, "*", SearchOption.AllDirectories).Order(StringComparer.Ordinal))
            {
                var key = Path.GetRelativePath(container, file).Replace('\\', '/');
                _files.TryAdd(key, new GameFile(file));
            }
        // Engine content (Engine/Content, a plug-in's XEngine/Content) is not the game's.
        GameName = _files.Keys.Select(k => k.Split('/')).FirstOrDefault(s => s.Length > 2 && s[1].Equals("Content", StringComparison.OrdinalIgnoreCase)
            && !s[0].EndsWith("Engine", StringComparison.OrdinalIgnoreCase))?[0] ?? "";
    }

    /// <summary>A package by its path: /Game/X/Y, or a file key without its extension.</summary>
    public IPackage LoadPackage(string path) =>
        TryLoadPackage(path, out var package) ? package : throw new FileNotFoundException($"package {path} not found");

    public bool TryLoadPackage(string path, out IPackage package)
    {
        var key = path.StartsWith("/Game/", StringComparison.OrdinalIgnoreCase)
            ? $"{GameName}/Content/{path["/Game/".Length..]}.uasset"
            : path.TrimStart('/') + ".uasset";
        if (!_packages.TryGetValue(key, out var loaded) && _files.TryGetValue(key, out var file))
        {
            var name = key.StartsWith(GameName + "/Content/", StringComparison.OrdinalIgnoreCase)
                ? "/Game/" + key[(GameName.Length + "/Content/".Length)..^".uasset".Length]
                : "/" + key[..^".uasset".Length];
            _packages[key] = loaded = new Package(name, JsonNode.Parse(file.Read())!.AsObject(), this);
        }
        package = loaded!;
        return loaded is not null;
    }

    /// <summary>An object by its path, Package.Object; without an object name, the one named as the package.</summary>
    public UObject LoadPackageObject(string path) =>
        ResolveObjectPath(path)?.Load() ?? throw new FileNotFoundException($"object {path} not found");

    public ResolvedObject? ResolveObjectPath(string path)
    {
        var dot = path.LastIndexOf('/') is var slash && path.IndexOf('.', slash + 1) is var d and >= 0 ? d : path.Length;
        var objectName = dot < path.Length ? path[(dot + 1)..].Split(':', '.').Last() : path[(slash + 1)..];
        if (!TryLoadPackage(path[..dot], out var package)) return null;
        var index = ((Package)package).IndexOf(objectName);
        return index >= 0 ? new ResolvedObject((Package)package, index) : null;
    }
}
