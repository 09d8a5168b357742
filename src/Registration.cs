// Per-user COM registration: a CLSID under HKCU\Software\Classes and a registered type library.
using System.Runtime.InteropServices;
using System.Runtime.InteropServices.ComTypes;
using Microsoft.Win32;

namespace Dock.Automation;

public static class Registration
{
    const string Classes = @"Software\Classes";
    /// <summary>
    /// SYSKIND and REGKIND values from oleaut32; REGKIND_NONE loads a type library without
    /// registering it, so registration happens only through the per-user call.
    /// </summary>
    const int SYS_WIN64 = 3;
    const int REGKIND_NONE = 2;

    [DllImport("oleaut32.dll", CharSet = CharSet.Unicode)]
    static extern int LoadTypeLibEx(string file, int regkind, out ITypeLib lib);

    [DllImport("oleaut32.dll", CharSet = CharSet.Unicode)]
    static extern int RegisterTypeLibForUser(ITypeLib lib, string fullPath, string helpDir);

    [DllImport("oleaut32.dll")]
    static extern int UnRegisterTypeLibForUser(in Guid libid, ushort major, ushort minor, int lcid, int syskind);

    [DllImport("oleaut32.dll")]
    static extern int LoadRegTypeLib(ref Guid libid, ushort major, ushort minor, int lcid,
        out ITypeLib lib);

    /// <summary>
    /// The "B" format gives the braced GUID form that the registry keys under CLSID and TypeLib
    /// use.
    /// </summary>
    public static string Key(Guid g) => g.ToString("B");

    /// <summary>
    /// The order matters: the directory must exist before Build writes the file, and LoadTypeLibEx
    /// needs that file before the per-user registration; any failing HRESULT throws through Check
    /// and stops before any class keys are written.
    /// </summary>
    public static void Register(string exePath, string tlbPath)
    {
        Directory.CreateDirectory(Path.GetDirectoryName(tlbPath)!);
        TypeLibrary.Build(tlbPath);
        Check(LoadTypeLibEx(tlbPath, REGKIND_NONE, out var lib), "LoadTypeLibEx");
        Check(RegisterTypeLibForUser(lib, tlbPath, null!), "RegisterTypeLibForUser");

        // The type library path is written explicitly under LCID 0 and win32 for the manifest's
        // Major.Minor version.
        using (var tlb = Registry.CurrentUser.CreateSubKey(
                   $@"{Classes}\TypeLib\{Key(Surface.LibId)}\{Surface.Major}.{Surface.Minor}\0\win32"))
            tlb!.SetValue("", tlbPath);

        using var cls = Registry.CurrentUser.CreateSubKey(Classes)!;
        using (var prog = cls.CreateSubKey(Surface.ProgId)!)
        {
            prog.SetValue("", "Dock Application");
            using var id = prog.CreateSubKey("CLSID")!;
            id.SetValue("", Key(Surface.Clsid));
        }
        using var c = cls.CreateSubKey($@"CLSID\{Key(Surface.Clsid)}")!;
        c.SetValue("", "Dock Application");
        using (var server = c.CreateSubKey("LocalServer32")!)
            server.SetValue("", '"' + exePath + '"');
        using (var progid = c.CreateSubKey("ProgID")!)
            progid.SetValue("", Surface.ProgId);
        using (var lt = c.CreateSubKey("TypeLib")!)
            lt.SetValue("", Key(Surface.LibId));
        using (var ver = c.CreateSubKey("Version")!)
            ver.SetValue("", $"{Surface.Major}.{Surface.Minor}");
    }

    /// <summary>
    /// Each step tolerates absence: the HRESULT of the type library unregistration is ignored, a
    /// missing Software\Classes key is skipped, and missing subkeys don't throw, so running it
    /// twice is harmless.
    /// </summary>
    public static void Unregister(string? tlbPath)
    {
        UnRegisterTypeLibForUser(Surface.LibId, Surface.Major, Surface.Minor, 0, SYS_WIN64);
        using (var cls = Registry.CurrentUser.OpenSubKey(Classes, writable: true))
        {
            cls?.DeleteSubKeyTree(Surface.ProgId, throwOnMissingSubKey: false);
            cls?.DeleteSubKeyTree($@"CLSID\{Key(Surface.Clsid)}", throwOnMissingSubKey: false);
            cls?.DeleteSubKeyTree($@"TypeLib\{Key(Surface.LibId)}", throwOnMissingSubKey: false);
        }
        // The .tlb file is removed only when its path was passed.
        if (tlbPath is not null && File.Exists(tlbPath)) File.Delete(tlbPath);
    }

    /// The type library at tlbPath if it loads, else the registered one; null if neither.
    public static ITypeLib? LoadRegistered(string? tlbPath)
    {
        // A readable file wins; otherwise the registry is asked for the manifest's LIBID and
        // version at LCID 0. Any non-negative HRESULT counts as success.
        if (tlbPath is not null && File.Exists(tlbPath)
            && LoadTypeLibEx(tlbPath, REGKIND_NONE, out var fromFile) >= 0) return fromFile;
        var libid = Surface.LibId;
        return LoadRegTypeLib(ref libid, Surface.Major, Surface.Minor, 0, out var lib) >= 0 ? lib : null;
    }

    /// <summary>
    /// A negative HRESULT is failure; the COMException keeps the code, and Main reports it as exit
    /// code 1.
    /// </summary>
    internal static void Check(int hr, string what)
    {
        if (hr < 0) throw new COMException(what + " failed", hr);
    }
}
