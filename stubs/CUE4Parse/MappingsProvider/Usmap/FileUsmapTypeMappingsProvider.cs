// Stand-in for the Unreal asset library's mappings file reader: the stand-in's packages carry their own
// property names, so the file is only read, as the real reader must before anything loads.
namespace CUE4Parse.MappingsProvider.Usmap;

public class FileUsmapTypeMappingsProvider
{
    public FileUsmapTypeMappingsProvider(string path, StringComparer pathComparer)
    {
        File.ReadAllBytes(path);
    }
}
