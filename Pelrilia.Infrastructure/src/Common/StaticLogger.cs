using Serilog;

namespace Pelrilia.Infrastructure.Common;

public static class StaticLogger
{
    /// <summary>
    /// Gives Serilog a console logger for the time before (and after) the host's own logger runs.
    /// </summary>
    public static void EnsureInitialized()
    {
        if (Log.Logger is not Serilog.Core.Logger)
        {
            Log.Logger = new LoggerConfiguration()
                .Enrich.FromLogContext()
                .WriteTo.Console()
                .CreateLogger();
        }
    }
}
