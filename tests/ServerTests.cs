/*
 * Plays the main process on the sidecar's stdio and a COM client on its socket. Each request on
 * the socket yields call messages that the test answers with outcomes, and the reply line comes
 * back on the socket. The tests cover the ready message, argument and value marshalling, caller
 * identity, error mapping, lines that are not call answers, /Embedding and the trace log.
 */
namespace Dock.Automation.Tests;

public class ServerTests
{
    const string App = """{"root":"application","steps":[]}""";
    const string DecksHandle = """{"root":"application","steps":[{"m":"Decks"}]}""";
    const string Decks = $$"""{"t":"obj","cls":"Decks","handle":{{DecksHandle}}}""";

    [Fact]
    public void ServeAnnouncesItselfServesTheActiveObjectAndStopsWhenTheLinkCloses()
    {
        // Both an explicit stop message and closed stdin must end serving with exit code 0.
        foreach (var last in new[] { """{"stop":true}""", null })
        {
            using var sidecar = new Sidecar();
            var ready = sidecar.Serve("--typelib", "memory");
            Assert.Equal($$"""{"ready":true,"pid":{{sidecar.Process!.Id}},"typelib":"loaded"}""", ready.ToJsonString());
            Assert.Equal("ok obj:1", sidecar.Ask("active"));
            Assert.Equal("ok str:\"Dock\"", sidecar.Ask("get 1 Name", Sidecar.Ok("""{"t":"str","v":"Dock"}""")));
            // The active object's handle is the application root with no steps.
            Assert.Equal(App, sidecar.Calls[0]["handle"]!.ToJsonString());
            Assert.Equal(0, sidecar.Stop(last));
        }
    }

    [Fact]
    public void CallsCrossAsMessagesAndTheirAnswersAsValues()
    {
        using var sidecar = new Sidecar();
        sidecar.Serve("--typelib", "memory");
        Assert.Equal("ok obj:1", sidecar.Ask("create"));
        Assert.Equal("ok obj:2", sidecar.Ask("get 1 Decks", Sidecar.Ok(Decks)));
        const string deck = """{"t":"obj","cls":"Deck","handle":{"root":"application","steps":[{"m":"Decks"},{"m":"Item","a":[1]}]}}""";
        // A named argument crosses as a plain value in args, while "missing" leaves args empty.
        Assert.Equal("ok obj:3", sidecar.Ask("get 2 Add Name:=str:\"Q4 \\\"plan\\\"\"", Sidecar.Ok(deck)));
        Assert.Equal("ok obj:4", sidecar.Ask("get 2 Add missing", Sidecar.Ok(deck)));
        // A put sends its value separately and asks for no result.
        Assert.Equal("ok", sidecar.Ask("put 3 Name str:\"Renamed\"", Sidecar.Ok("""{"t":"empty"}""")));
        // An object argument crosses as its full obj value, handle included.
        Assert.Equal("ok i4:7", sidecar.Ask("get 2 Item obj:3", Sidecar.Ok("""{"t":"i4","v":7}""")));
        Assert.Equal(
        [
            $$"""{"handle":{{App}},"cls":"_Application","member":"Decks","kind":"get","args":[],"wantResult":true}""",
            $$"""{"handle":{{DecksHandle}},"cls":"Decks","member":"Add","kind":"get","args":[{"t":"str","v":"Q4 \u0022plan\u0022"}],"wantResult":true}""",
            $$"""{"handle":{{DecksHandle}},"cls":"Decks","member":"Add","kind":"get","args":[],"wantResult":true}""",
            """{"handle":{"root":"application","steps":[{"m":"Decks"},{"m":"Item","a":[1]}]},"cls":"Deck","member":"Name","kind":"put","args":[],"wantResult":false,"value":{"t":"str","v":"Renamed"}}""",
            $$"""{"handle":{{DecksHandle}},"cls":"Decks","member":"Item","kind":"get","args":[{{deck}}],"wantResult":true}""",
        ], sidecar.Calls.Select(c => { c.AsObject().Remove("caller"); return c.ToJsonString(); }));
    }

    [Fact]
    public void CallerIsTheClientProcess()
    {
        using var sidecar = new Sidecar();
        sidecar.Serve("--typelib", "memory");
        sidecar.Ask("create");
        sidecar.Ask("get 1 Name", Sidecar.Ok("""{"t":"str","v":"Dock"}"""));
        Assert.Equal($$"""{"pid":{{Environment.ProcessId}},"exe":"{{Path.GetFileName(Environment.ProcessPath)}}"}""",
            sidecar.Calls[0]["caller"]!.ToJsonString());
    }

    [Fact]
    public void FailuresReachTheClientAsExceptions()
    {
        using var sidecar = new Sidecar();
        sidecar.Serve("--typelib", "memory");
        sidecar.Ask("create");
        // The error's code and message form the source and description, and its number 9 shows in
        // the scode ending 0009.
        Assert.Equal("hr 0x80020009 scode=0x800A0009 source=\"Dock:bad_index\" description=\"no deck 9 [bad_index]\"",
            sidecar.Ask("get 1 Name", """{"ok":false,"error":{"code":"bad_index","message":"no deck 9","landed":"no","number":9}}"""));
        // Without a number, landed "unknown" and "yes" give two different scodes.
        Assert.Equal("hr 0x80020009 scode=0x80040201 source=\"Dock:busy\" description=\"try later [busy]\"",
            sidecar.Ask("get 1 Name", """{"ok":false,"error":{"code":"busy","message":"try later","landed":"unknown"}}"""));
        Assert.Equal("hr 0x80020009 scode=0x80040202 source=\"Dock:late\" description=\"done [late]\"",
            sidecar.Ask("get 1 Name", """{"ok":false,"error":{"code":"late","message":"done","landed":"yes"}}"""));
        // No outcomes are given, so these replies must come without any call reaching the main
        // process.
        Assert.Equal("hr 0x80020006", sidecar.Ask("get 1 Nonsense"));
        Assert.Equal("hr 0x80020003", sidecar.Ask("put 1 Name str:\"x\""));
    }

    [Fact]
    public async Task UnreadableLinesFromTheMainProcessAreSkipped()
    {
        using var sidecar = new Sidecar();
        sidecar.Serve("--typelib", "memory");
        sidecar.Ask("create");
        // Ask blocks until the reply, so it runs in the background while the test reads the call,
        // sends lines that are not answers, then the answer with the matching id.
        var reply = Task.Run(() => sidecar.Ask("get 1 Name"));
        var call = sidecar.Read();
        sidecar.Send("not json");
        sidecar.Send("[1,2]");
        sidecar.Send($$"""{"id":{{call["id"]}},"outcome":{{Sidecar.Ok("""{"t":"str","v":"Dock"}""")}}}""");
        Assert.Equal("ok str:\"Dock\"", await reply);
    }

    [Fact]
    public void EmbeddingRefusesActivationThenExits()
    {
        using var sidecar = new Sidecar();
        // Under /Embedding the server opens its socket, refuses creation, exits with code 0 and
        // removes the socket.
        var process = sidecar.Start("/Embedding");
        var socket = Path.Combine(sidecar.Dir, "com", RegistrationTests.Clsid + ".sock");
        while (!File.Exists(socket) && !process.HasExited) Thread.Sleep(50);
        Assert.Equal("hr 0x800401E3", sidecar.Ask("create"));
        Assert.True(process.WaitForExit(10_000));
        Assert.Equal(0, process.ExitCode);
        Assert.False(File.Exists(socket));
    }

    [Fact]
    public void TraceLogGetsALinePerInvoke()
    {
        using var sidecar = new Sidecar();
        var log = Path.Combine(sidecar.Dir, "trace.log");
        File.WriteAllText(log, "");
        sidecar.Serve("--typelib", "memory");
        sidecar.Ask("create");
        sidecar.Ask("get 1 Name", Sidecar.Ok("""{"t":"str","v":"Dock"}"""));
        // One line per Invoke: time with milliseconds, class, dispid, flags and member name.
        Assert.Matches(@"^\d\d:\d\d:\d\d\.\d{3} _Application Invoke 1 flags=3 -> Name\n$", File.ReadAllText(log));
        // A trace.log that may not be written (read-only, and immutable for root) leaves calls working.
        File.SetUnixFileMode(log, UnixFileMode.UserRead);
        System.Diagnostics.Process.Start("chattr", ["+i", log]).WaitForExit();
        try { Assert.Equal("ok str:\"Dock\"", sidecar.Ask("get 1 Name", Sidecar.Ok("""{"t":"str","v":"Dock"}"""))); }
        finally { System.Diagnostics.Process.Start("chattr", ["-i", log]).WaitForExit(); }
    }
}
