using Serilog;

namespace MeridianMail.Diagnostics;

/// <summary>
/// Debug traces of the views, written as Serilog debug lines to the program's log.
/// </summary>
public static class DebugSessionLog
{
    public static void Write(string location, string message, object? data = null)
        => Log.Debug("{Location}: {Message} {@Data}", location, message, data);
}
