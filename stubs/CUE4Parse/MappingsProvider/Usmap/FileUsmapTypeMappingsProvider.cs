// Stand-in for the Unreal asset library's mappings file reader: the stand-in's packages carry their own
// property names, so the file only has to exist, as the real reader needs it before anything loads.
namespace CUE4Parse.MappingsProvider.Usmap;

public class FileUsmapTypeMappingsProvider
{
    public FileUsmapTypeMappingsProvider(string path, StringComparer pathComparer)
    {
        if (!File.Exists(path)) throw new FileNotFoundException("mappings file not found", path);
    }
}
