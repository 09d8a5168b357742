/*
 * Drives the served enumerator over the client socket with next, skip, reset and clone. A pass
 * first reads Count, then one Item per element, and each of these crosses to the main process as a
 * call the test answers in turn.
 */
namespace Dock.Automation.Tests;

public class EnumerationTests
{
    /// <summary>
    /// Object values the main process hands back for Decks, Tags and Decks.Item(i).
    /// </summary>
    const string Decks = """{"t":"obj","cls":"Decks","handle":{"root":"application","steps":[{"m":"Decks"}]}}""";
    const string Tags = """{"t":"obj","cls":"Tags","handle":{"root":"application","steps":[{"m":"Tags"}]}}""";
    static string Deck(int i) => $$$"""{"t":"obj","cls":"Deck","handle":{"root":"application","steps":[{"m":"Decks"},{"m":"Item","a":[{{{i}}}]}]}}""";
    static readonly string Count2 = Sidecar.Ok("""{"t":"i4","v":2}""");

    /// A sidecar with the Decks list as obj:2 and its enumerator as unk:3.
    static Sidecar WithDecks()
    {
        var sidecar = new Sidecar();
        sidecar.Serve("--typelib", "memory");
        sidecar.Ask("create");
        sidecar.Ask("get 1 Decks", Sidecar.Ok(Decks));
        Assert.Equal("ok unk:3", sidecar.Ask("get 2 _NewEnum"));
        return sidecar;
    }

    [Fact]
    public void ForEachWalksDecksOverTheLinkAndRefusesTagsWithEntries()
    {
        using var sidecar = WithDecks();
        // The first next reads Count and then Item; later ones read only Item.
        Assert.Equal("ok obj:4", sidecar.Ask("next 3 1", Count2, Sidecar.Ok(Deck(1))));
        Assert.Equal("ok obj:5", sidecar.Ask("next 3 1", Sidecar.Ok(Deck(2))));
        Assert.Equal("s_false", sidecar.Ask("next 3 1"));
        // Skip(1) drops the Decks get; Calls[3] is the second Item, which receives index 2.
        Assert.Equal(["Count", "Item", "Item"], sidecar.Calls.Skip(1).Select(c => (string)c["member"]!));
        Assert.Equal("""[{"t":"i4","v":2}]""", sidecar.Calls[3]["args"]!.ToJsonString());

        Assert.Equal("ok obj:6", sidecar.Ask("get 4 Tags", Sidecar.Ok(Tags)));
        Assert.Equal("ok unk:7", sidecar.Ask("get 6 _NewEnum"));
        // Tags with a Count of 0 ends at once, but with a Count of 1 it is refused with a message.
        Assert.Equal("s_false", sidecar.Ask("next 7 1", Sidecar.Ok("""{"t":"i4","v":0}""")));
        Assert.Equal("ok unk:8", sidecar.Ask("get 6 _NewEnum"));
        var refused = sidecar.Ask("next 8 1", Sidecar.Ok("""{"t":"i4","v":1}"""));
        Assert.StartsWith("hr 0x80004005 source=\"Dock:DockDeckNotImplementedError\" description=\"Tags is not enumerated", refused);
        Assert.Contains("read it by name with Item(Name)", refused);
    }

    [Fact]
    public void EnumeratorBatchesSkipsResetsAndClones()
    {
        using var sidecar = WithDecks();
        // Asking for three of two decks returns the two with s_false.
        Assert.Equal("s_false obj:4 obj:5", sidecar.Ask("next 3 3", Count2, Sidecar.Ok(Deck(1)), Sidecar.Ok(Deck(2))));
        Assert.Equal("ok", sidecar.Ask("reset 3"));
        Assert.Equal("ok", sidecar.Ask("skip 3 1", Count2)); // Count is read again after a reset
        Assert.Equal("ok unk:6", sidecar.Ask("clone 3"));
        Assert.Equal("ok obj:7", sidecar.Ask("next 6 1", Sidecar.Ok(Deck(2))));
        // Skipping past the end answers s_false.
        Assert.Equal("s_false", sidecar.Ask("skip 3 5"));

        Assert.Equal("ok", sidecar.Ask("reset 3"));
        const string gone = """{"ok":false,"error":{"code":"gone","message":"deck 2 was deleted","landed":"no"}}""";
        // An Item that fails inside a batch ends it with what was already fetched; failing on the
        // first element gives the error instead.
        Assert.Equal("s_false obj:8", sidecar.Ask("next 3 2", Count2, Sidecar.Ok(Deck(1)), gone));
        Assert.Equal("hr 0x80040200 source=\"Dock:gone\" description=\"deck 2 was deleted [gone]\"", sidecar.Ask("next 3 2", gone));
    }
}
