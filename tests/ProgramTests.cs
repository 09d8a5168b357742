/*
 * Runs the executable with no verb and with an unknown one, expecting exit code 2 and the usage
 * text, and runs /RegServer without its path, expecting code 1.
 */
namespace Dock.Automation.Tests;

public class ProgramTests
{
    [Fact]
    public void NoOrUnknownVerbPrintsUsageAndAFailingVerbItsError()
    {
        using var sidecar = new Sidecar();
        foreach (var args in new[] { Array.Empty<string>(), ["/Frobnicate"] })
        {
            var (code, output, err) = sidecar.Run(args);
            Assert.Equal(2, code);
            Assert.Equal("", output);
            Assert.StartsWith("usage: DockAutomation /RegServer <tlb>", err);
        }
        var failed = sidecar.Run("/RegServer");
        Assert.Equal(1, failed.Code);
        Assert.Equal("regserver: ArgumentException: /RegServer needs the type library path\n", failed.Err);
    }
}
