// Opt-in diagnostics: lines are appended only when trace.log already exists beside the executable.
namespace Dock.Automation;

public static class Trace
{
    static readonly string PathName = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "trace.log");

    public static void Write(string line)
    {
        try
        {
            // The file is never created here; tracing stays off until someone creates trace.log,
            // and write errors, a trace.log that may not be written among them, are swallowed so
            // diagnostics never break a call.
            if (File.Exists(PathName))
                File.AppendAllText(PathName, $"{DateTime.UtcNow:HH:mm:ss.fff} {line}{Environment.NewLine}");
        }
        catch (Exception e) when (e is IOException or UnauthorizedAccessException)
        {
        }
    }
}
