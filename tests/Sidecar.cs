// Runs the built DockAutomation.exe under mono, as the add-in would, in a temp folder of its own.
using System.Diagnostics;

namespace Dock.Automation.Tests;

public sealed class Sidecar : IDisposable
{
    public static readonly string Root = FindRoot(AppContext.BaseDirectory);
    public readonly string Dir = Directory.CreateTempSubdirectory("dock-").FullName;
    public string Exe => Path.Combine(Dir, "DockAutomation.exe");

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

    public void Dispose() => Directory.Delete(Dir, true);

    static string FindRoot(string dir) =>
        File.Exists(Path.Combine(dir, "src/DockAutomation.csproj")) ? dir : FindRoot(Path.GetDirectoryName(dir.TrimEnd('/'))!);
}
