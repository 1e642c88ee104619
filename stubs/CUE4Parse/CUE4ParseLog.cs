// Stand-in for the Unreal asset library's log: hands on to Serilog's global logger.
using Serilog;

namespace CUE4Parse;

public static class CUE4ParseLog
{
    public static ILogger Log => Serilog.Log.Logger;
}
