// The executable: registration (/RegServer, /UnregServer), refusal of COM activation
// (/Embedding), and the sidecar the add-in drives.
using System.Runtime.InteropServices.ComTypes;

namespace Dock.Automation;

public static class Program
{
    [MTAThread]
    public static int Main(string[] args)
    {
        // TrimStart strips every leading slash and dash and the verb is lower-cased, so
        // "/RegServer", "-regserver" and "--REGSERVER" all reach the same case; with no arguments
        // the verb is "" and falls through to the usage text.
        var verb = args.Length == 0 ? "" : args[0].TrimStart('/', '-').ToLowerInvariant();
        try
        {
            switch (verb)
            {
                case "regserver":
                {
                    // The running executable's own path is what Register writes as the
                    // LocalServer32 command.
                    var self = System.Diagnostics.Process.GetCurrentProcess().MainModule!.FileName!;
                    // A missing path throws here, and the catch below turns that into exit code 1.
                    var tlb = Arg(args, 1) ?? throw new ArgumentException("/RegServer needs the type library path");
                    Registration.Register(self, tlb);
                    Console.WriteLine("registered " + Surface.ProgId + " -> " + Registration.Key(Surface.Clsid)
                        + " (HKCU), type library " + tlb);
                    return 0;
                }

                case "unregserver":
                    Registration.Unregister(Arg(args, 1));
                    Console.WriteLine("unregistered " + Surface.ProgId);
                    return 0;

                case "serve":
                {
                    // --serve --typelib memory serves a memory-built type library; otherwise the
                    // on-disk or registered one is served, falling back to a memory-built one.
                    var tlbArg = Array.IndexOf(args, "--typelib");
                    // If "--typelib" is the last argument, Arg returns null, and the var pattern
                    // below still matches that null, so LoadRegistered skips the file and goes
                    // straight to the registered library.
                    var tlb = tlbArg < 0 ? null : Arg(args, tlbArg + 1);
                    ITypeLib lib = tlb switch
                    {
                        "memory" => TypeLibrary.Build(null),
                        var diskPath => Registration.LoadRegistered(diskPath) ?? TypeLibrary.Build(null),
                    };
                    return ComServer.Serve(lib);
                }

                case "embedding":
                    return ComServer.Refuse();

                default:
                    Console.Error.WriteLine("usage: DockAutomation /RegServer <tlb> | /UnregServer [tlb]"
                        + " | --serve [--typelib <tlb>|memory]");
                    // Exit codes: 0 on success, 2 for an unknown or missing verb, 1 for any
                    // exception.
                    return 2;
            }
        }
        catch (Exception e)
        {
            // The normalized verb prefixes the error, so a failing "/RegServer" reports
            // "regserver: COMException: ...".
            Console.Error.WriteLine($"{verb}: {e.GetType().Name}: {e.Message}");
            return 1;
        }
    }

    /// <summary>
    /// An index past the end yields null rather than throwing, so callers choose between a default
    /// and their own error.
    /// </summary>
    static string? Arg(string[] a, int i) => i < a.Length ? a[i] : null;
}
