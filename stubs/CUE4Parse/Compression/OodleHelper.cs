// Plain stand-in for the Oodle decompressor, a native library that can't be had here: the stand-in's
// containers are not compressed, so it only takes the library file it is given.
namespace CUE4Parse.Compression;

public static class OodleHelper
{
    /// <summary>There is nowhere to download the library from: always false.</summary>
    public static bool DownloadOodleDll(ref string? path) => false;

    public static void Initialize(string path)
    {
        if (!File.Exists(path)) throw new FileNotFoundException("Oodle library not found", path);
    }
}
