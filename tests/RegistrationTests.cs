/*
 * Registers and unregisters the server in a temporary Mono registry, comparing keys with ids read
 * from the manifest and checking the written type library file.
 */
using System.Text.Json.Nodes;

namespace Dock.Automation.Tests;

public class RegistrationTests
{
    /// <summary>
    /// The manifest is read from the source tree, so the expected ids track src/com-surface.json.
    /// </summary>
    static readonly JsonNode Manifest = JsonNode.Parse(File.ReadAllText(Path.Combine(Sidecar.Root, "src/com-surface.json")))!;
    /// <summary>
    /// Lower-cased, since the keys and the output are compared against lower-case ids.
    /// </summary>
    public static readonly string Clsid = ((string)Manifest["coclass"]!["clsid"]!).ToLowerInvariant();
    public static readonly string LibId = ((string)Manifest["library"]!["libid"]!).ToLowerInvariant();
    public static readonly string AppIid = ((string)Manifest["classes"]!["_Application"]!["iid"]!).ToLowerInvariant();
    const string Classes = @"Software\Classes\";

    [Fact]
    public void RegServerWritesTheTypeLibraryAndTheKeys()
    {
        using var sidecar = new Sidecar();
        var tlb = Path.Combine(sidecar.Dir, "lib", "Dock.tlb");
        var (code, output, err) = sidecar.Run("/RegServer", tlb);
        Assert.Equal("", err);
        Assert.Equal(0, code);
        Assert.Equal($"registered Dock.Application -> {Clsid} (HKCU), type library {tlb}\n", output);
        Assert.True(File.Exists(tlb));
        Assert.Equal(Clsid, sidecar.Registry(Classes + @"Dock.Application\CLSID"));
        // The server runs under mono, so its LocalServer32 command names mono.
        Assert.Contains("mono", sidecar.Registry(Classes + $@"CLSID\{Clsid}\LocalServer32"));
        Assert.Equal("Dock.Application", sidecar.Registry(Classes + $@"CLSID\{Clsid}\ProgID"));
        Assert.Equal(LibId, sidecar.Registry(Classes + $@"CLSID\{Clsid}\TypeLib"));
        Assert.Equal("1.0", sidecar.Registry(Classes + $@"CLSID\{Clsid}\Version"));
        // The win32 subkey of the library's version holds the type library path.
        Assert.Equal(tlb, sidecar.Registry(Classes + $@"TypeLib\{LibId}\1.0\0\win32"));
    }

    [Fact]
    public void UnregServerRemovesTheKeysAndTheFileAgainAndAgain()
    {
        using var sidecar = new Sidecar();
        var tlb = Path.Combine(sidecar.Dir, "Dock.tlb");
        Assert.Equal(0, sidecar.Run("/RegServer", tlb).Code);
        // Unregistering twice must succeed both times with the same message.
        for (var i = 0; i < 2; i++)
        {
            var (code, output, _) = sidecar.Run("/UnregServer", tlb);
            Assert.Equal(0, code);
            Assert.Equal("unregistered Dock.Application\n", output);
        }
        Assert.False(File.Exists(tlb));
        // Mono keeps registry keys as files, so an empty classes folder means no key was left
        // behind.
        var classes = Path.Combine(sidecar.Dir, ".mono/registry/CurrentUser/software/classes");
        Assert.Empty(Directory.GetFiles(classes, "*", SearchOption.AllDirectories));
    }
}
