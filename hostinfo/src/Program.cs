using CUE4Parse.FileProvider;
using CUE4Parse.UE4.Versions;

// host PAKS_DIR SPECIES OUT.json | hosts PAKS_DIR OUT_DIR SPECIES... | textures SPECIES.json SOURCE_DIR OUT_DIR
switch (args)
{
    case ["host", var paks, var species, var outFile]:
        return HostInfo.Run(Mount(paks), species, outFile);
    case ["hosts", var paks, var outDir, .. var species] when species.Length > 0:
        return HostInfo.RunAll(Mount(paks), species.ToList(), outDir);
    case ["textures", var speciesJson, var sourceDir, var outDir]:
        return TexturePrep.Run(speciesJson, sourceDir, outDir);
}
Console.Error.WriteLine("usage: host PAKS_DIR SPECIES OUT.json | hosts PAKS_DIR OUT_DIR SPECIES... | textures SPECIES.json SOURCE_DIR OUT_DIR");
return 1;

// The game files are mounted as they are: no keys, no mappings.
static DefaultFileProvider Mount(string paks)
{
    var provider = new DefaultFileProvider(paks, SearchOption.TopDirectoryOnly,
        new VersionContainer(EGame.GAME_UE5_3), StringComparer.OrdinalIgnoreCase);
    provider.Initialize();
    provider.PostMount();
    return provider;
}
