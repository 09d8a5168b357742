using System;
using System.Collections.Generic;
using System.IO;
using System.Runtime.InteropServices;
using System.Text;

namespace Dock.Automation
{
    // Identifies the local process behind the current incoming COM call, for the audit.
    // Best effort and empty-safe: with no COM call context (a direct in-process call, a
    // callback outside an incoming call) there is no caller and the result is null.
    public static class Caller
    {
        // CoGetCallContext succeeds only while an incoming COM call is being served; the
        // IServerSecurity it hands back is only a probe for that and is released at once.
        private static readonly Guid IID_IServerSecurity = new Guid("0000013E-0000-0000-C000-000000000046");

        [DllImport("ole32.dll", ExactSpelling = true, SetLastError = false)]
        private static extern int CoGetCallContext(ref Guid riid, out IntPtr context);

        [DllImport("rpcrt4.dll", ExactSpelling = true)]
        private static extern int I_RpcBindingInqLocalClientPID(IntPtr binding, out uint pid);

        private const int PROCESS_QUERY_LIMITED_INFORMATION = 0x1000;

        [DllImport("kernel32.dll", SetLastError = true, CharSet = CharSet.Unicode)]
        private static extern IntPtr OpenProcess(int access, bool inherit, uint pid);

        [DllImport("kernel32.dll", SetLastError = true, CharSet = CharSet.Unicode)]
        private static extern bool QueryFullProcessImageName(
            IntPtr process, int flags, StringBuilder name, ref int size);

        [DllImport("kernel32.dll")]
        private static extern bool CloseHandle(IntPtr handle);

        // The calling process, when there is one to report. Every step degrades to null:
        // no call context, no local client process id, or a missing native library.
        public static Dictionary<string, object> Current()
        {
            try
            {
                var iid = IID_IServerSecurity;
                IntPtr context;
                if (CoGetCallContext(ref iid, out context) < 0 || context == IntPtr.Zero)
                    return null;                                // no call context: not cross-process
                // Only the presence of a context matters, so the reference is dropped at once.
                Marshal.Release(context);
                uint pid;
                // A zero binding handle asks about the call currently being served on this thread;
                // a zero pid is treated as no caller.
                if (I_RpcBindingInqLocalClientPID(IntPtr.Zero, out pid) != 0 || pid == 0u)
                    return null;                                // not cross-process, or nobody says who
                // Stored as int so the pid serializes as a plain number next to the server's own
                // pid.
                var caller = new Dictionary<string, object> { { "pid", (int)pid } };
                var image = ImageName(pid);
                if (image != null) caller.Add("exe", image);    // best effort: the process may be gone
                return caller;
            }
            catch (Exception ex)
                when (ex is DllNotFoundException || ex is EntryPointNotFoundException)
            {
                // A native library or entry point that is not available means no caller.
                return null;
            }
        }

        private static string ImageName(uint pid)
        {
            // Limited query access is enough for the image name; failure to open leaves the entry
            // without exe.
            var process = OpenProcess(PROCESS_QUERY_LIMITED_INFORMATION, false, pid);
            if (process == IntPtr.Zero) return null;
            try
            {
                var buffer = new StringBuilder(1024);
                // Size goes in as the capacity in characters and comes back as the written length,
                // used to trim the buffer.
                var size = buffer.Capacity;
                // Path-free: only the executable's file name is reported.
                return QueryFullProcessImageName(process, 0, buffer, ref size)
                    ? Path.GetFileName(buffer.ToString(0, size))
                    : null;
            }
            finally
            {
                // Runs whether or not the name query succeeds, so the handle is never leaked.
                CloseHandle(process);
            }
        }
    }
}
