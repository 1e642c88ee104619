using CUE4Parse.FileProvider;
using CUE4Parse.UE4.Versions;

// Exporta un coche para el visor web: car PAKS_DIR COCHE SALIDA
if (args.Length != 4 || args[0] != "car")
{
    Console.Error.WriteLine("uso: car PAKS_DIR COCHE SALIDA");
    return 2;
}
var provider = new DefaultFileProvider(args[1], SearchOption.TopDirectoryOnly,
    new VersionContainer(EGame.GAME_UE5_3), StringComparer.OrdinalIgnoreCase);
provider.Initialize();
provider.PostMount();
return CarCommand.Run(provider, args[2], args[3]);
