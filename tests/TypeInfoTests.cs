/*
 * Reads the type information of the created application object and checks which library supplied
 * it: one built in memory, a given file, or the registered one.
 */
namespace Dock.Automation.Tests;

public class TypeInfoTests
{
    /// <summary>
    /// Serves with these arguments, creates the object on one connection, asks for typeinfo on a
    /// second, then stops.
    /// </summary>
    static string TypeInfo(Sidecar sidecar, params string[] serve)
    {
        sidecar.Serve(serve);
        sidecar.Ask(sidecar.Connect(), "create");
        var reply = sidecar.Ask(sidecar.Connect(), "typeinfo 1");
        sidecar.Stop();
        return reply;
    }

    [Fact]
    public void TypeInfoComesFromTheMemoryBuiltTheGivenOrTheRegisteredLibrary()
    {
        using var sidecar = new Sidecar();
        var application = $"ok _Application {RegistrationTests.AppIid} Name,Decks ";
        Assert.Equal(application + "memory", TypeInfo(sidecar, "--typelib", "memory"));
        // With no --typelib and nothing registered, the library is built in memory.
        Assert.Equal(application + "memory", TypeInfo(sidecar)); // nothing registered

        var registered = Path.Combine(sidecar.Dir, "registered.tlb");
        var copy = Path.Combine(sidecar.Dir, "copy.tlb");
        var junk = Path.Combine(sidecar.Dir, "junk.tlb");
        Assert.Equal(0, sidecar.Run("/RegServer", registered).Code);
        File.Copy(registered, copy);
        File.WriteAllText(junk, "not a type library");
        Assert.Equal(application + copy, TypeInfo(sidecar, "--typelib", copy));
        // A file that isn't a type library falls back to the registered one.
        Assert.Equal(application + registered, TypeInfo(sidecar, "--typelib", junk));
    }
}
