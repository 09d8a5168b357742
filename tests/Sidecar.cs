// Runs the built DockAutomation.exe under mono, as the add-in would, in a temp folder of its own
// (HOME, so Mono's registry, and COM_STANDIN_DIR), with the COM runtime stand-in of stubs/com. The
// test plays the main process on its stdin/stdout and the COM client on the stand-in's socket.
using System.Diagnostics;
using System.Net.Sockets;
using System.Text.Json.Nodes;
using System.Text.RegularExpressions;

namespace Dock.Automation.Tests;

public sealed class Sidecar : IDisposable
{
    public static readonly string Root = FindRoot(AppContext.BaseDirectory);
    public readonly string Dir = Directory.CreateTempSubdirectory("dock-").FullName;
    public string Exe => Path.Combine(Dir, "DockAutomation.exe");
    public Process? Process;
    /// The call messages that the main process was sent, in order.
    public readonly List<JsonNode> Calls = [];
    readonly List<(Socket Socket, StreamReader Reader)> clients = [];

    public Sidecar() =>
        File.Copy(Path.Combine(Root, "src/bin/Debug/net48/DockAutomation.exe"), Exe);

    public Process Start(params string[] args)
    {
        var info = new ProcessStartInfo("mono")
        {
            RedirectStandardInput = true, RedirectStandardOutput = true, RedirectStandardError = true,
        };
        info.ArgumentList.Add(Exe);
        foreach (var a in args) info.ArgumentList.Add(a);
        info.Environment["HOME"] = Dir;
        info.Environment["COM_STANDIN_DIR"] = Path.Combine(Dir, "com");
        info.Environment["LD_LIBRARY_PATH"] = Path.Combine(Root, "stubs/com/lib");
        return Process.Start(info)!;
    }

    public (int Code, string Out, string Err) Run(params string[] args)
    {
        using var p = Start(args);
        p.StandardInput.Close();
        var err = p.StandardError.ReadToEndAsync();
        var output = p.StandardOutput.ReadToEnd();
        p.WaitForExit();
        return (p.ExitCode, output, err.Result);
    }

    /// Starts `--serve` with these arguments and returns its ready message.
    public JsonNode Serve(params string[] args)
    {
        Process = Start(["--serve", .. args]);
        return Read();
    }

    /// The next message from the sidecar; a wait that would hang fails the test instead.
    public JsonNode Read() => JsonNode.Parse(
        Process!.StandardOutput.ReadLineAsync().WaitAsync(Timeout).Result ?? throw new EndOfStreamException())!;

    static readonly TimeSpan Timeout = TimeSpan.FromSeconds(20);

    public void Send(string line)
    {
        Process!.StandardInput.WriteLine(line);
        Process.StandardInput.Flush();
    }

    /// Exits after the main process has stopped the link; returns the exit code.
    public int Stop(string? last = """{"stop":true}""")
    {
        if (last is null) Process!.StandardInput.Close(); else Send(last);
        Assert.True(Process!.WaitForExit(10_000));
        return Process.ExitCode;
    }

    /// Opens a COM client's connection to the served class; returns its number.
    public int Connect()
    {
        var socket = new Socket(AddressFamily.Unix, SocketType.Stream, ProtocolType.Unspecified)
            { ReceiveTimeout = (int)Timeout.TotalMilliseconds };
        socket.Connect(new UnixDomainSocketEndPoint(Directory.GetFiles(Path.Combine(Dir, "com"), "*.sock").Single()));
        clients.Add((socket, new StreamReader(new NetworkStream(socket))));
        return clients.Count - 1;
    }

    /// Sends a request on a client connection, answers each call it makes with the next outcome,
    /// and returns the reply.
    public string Ask(string request, params string[] outcomes) => Ask(clients.Count > 0 ? 0 : Connect(), request, outcomes);

    public string Ask(int client, string request, params string[] outcomes)
    {
        var (socket, reader) = clients[client];
        socket.Send(System.Text.Encoding.UTF8.GetBytes(request + "\n"));
        foreach (var outcome in outcomes)
        {
            var message = Read();
            Calls.Add(message["call"]!);
            Send($$"""{"id":{{message["id"]}},"outcome":{{outcome}}}""");
        }
        return reader.ReadLine()!;
    }

    public static string Ok(string value) => $$"""{"ok":true,"value":{{value}}}""";

    /// The default value of HKCU\key in Mono's registry, or null.
    public string? Registry(string key)
    {
        var file = Path.Combine(Dir, ".mono/registry/CurrentUser", key.ToLowerInvariant().Replace('\\', '/'), "values.xml");
        return File.Exists(file) ? Regex.Match(File.ReadAllText(file), "name=\"\"[^>]*>([^<]*)<").Groups[1].Value : null;
    }

    public void Dispose()
    {
        foreach (var (socket, _) in clients) socket.Dispose();
        if (Process is { HasExited: false }) Process.Kill();
        Directory.Delete(Dir, true);
    }

    static string FindRoot(string dir) =>
        File.Exists(Path.Combine(dir, "src/DockAutomation.csproj")) ? dir : FindRoot(Path.GetDirectoryName(dir.TrimEnd('/'))!);
}
