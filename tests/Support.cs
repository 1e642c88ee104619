using System.Reflection;
using CUE4Parse.FileProvider;
using CUE4Parse.UE4.Versions;
using Xunit;

// The programs write to the process's console, so the tests run one at a time.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

static class Support
{
    /// <summary>A folder of stubs/sample/, found above the test binaries.</summary>
    public static string Sample(string name)
    {
        for (var dir = new DirectoryInfo(AppContext.BaseDirectory); dir != null; dir = dir.Parent)
            if (Directory.Exists(Path.Combine(dir.FullName, "stubs", "sample")))
                return Path.Combine(dir.FullName, "stubs", "sample", name);
        throw new DirectoryNotFoundException("stubs/sample");
    }

    /// <summary>The game files in a folder, mounted as the programs mount them: no keys, no mappings.</summary>
    public static DefaultFileProvider Mount(string paks, EGame game = EGame.GAME_UE5_3)
    {
        var provider = new DefaultFileProvider(paks, SearchOption.TopDirectoryOnly, new VersionContainer(game), StringComparer.OrdinalIgnoreCase);
        provider.Initialize();
        provider.PostMount();
        return provider;
    }

    public static string TempDir()
    {
        var dir = Path.Combine(Path.GetTempPath(), "tests-" + Guid.NewGuid().ToString("N"));
        Directory.CreateDirectory(dir);
        return dir;
    }

    public static string CopyOf(string dir)
    {
        var copy = TempDir();
        foreach (var file in Directory.EnumerateFiles(dir, "*", SearchOption.AllDirectories))
        {
            var target = Path.Combine(copy, Path.GetRelativePath(dir, file));
            Directory.CreateDirectory(Path.GetDirectoryName(target)!);
            File.Copy(file, target);
        }
        return copy;
    }

    /// <summary>Runs a program's own start with the given arguments; its exit code and what it printed.</summary>
    public static (int Code, string Out, string Err) Start(Assembly program, params string[] args)
    {
        var (stdout, stderr) = (Console.Out, Console.Error);
        var (o, e) = (new StringWriter(), new StringWriter());
        Console.SetOut(o);
        Console.SetError(e);
        try
        {
            var code = program.EntryPoint!.Invoke(null, [args]);
            return (code is int c ? c : 0, o.ToString(), e.ToString());
        }
        finally
        {
            Console.SetOut(stdout);
            Console.SetError(stderr);
        }
    }

    /// <summary>The bytes with every occurrence of one run replaced by another of the same length.</summary>
    public static byte[] Patch(byte[] b, byte[] from, byte[] to)
    {
        var r = (byte[])b.Clone();
        for (var i = r.AsSpan().IndexOf(from); i >= 0;)
        {
            to.CopyTo(r, i);
            var next = r.AsSpan(i + 1).IndexOf(from);
            i = next < 0 ? -1 : i + 1 + next;
        }
        return r;
    }
}
