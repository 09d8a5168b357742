/*
 * Runs the program as a COM local server in one of two modes. Serve exposes the application
 * DispatchObject through a class factory and as the active object, then blocks until the Link
 * closes. Refuse registers a factory whose every creation fails. Serve sets DispatchObject.Library
 * and starts the Link before it creates the application object. It registers the factory
 * suspended, so activation waits until the active object is also registered and
 * CoResumeClassObjects runs. Both modes revoke what they registered and return 0; a failing
 * registration throws through Check.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Runtime.InteropServices;
using System.Runtime.InteropServices.ComTypes;
using System.Threading;

namespace Dock.Automation
{
    public static class ComServer
    {
        // The local server. It registers the application's class factory for its CLSID
        // (CLSCTX_LOCAL_SERVER) and the application object as the active object, announces
        // readiness over the link, and serves until the link closes. Returns the exit code
        // after revoking both registrations.
        private const int CLSCTX_LOCAL_SERVER = 0x4;
        private const int REGCLS_MULTIPLEUSE = 0x1;
        /// <summary>
        /// With REGCLS_SUSPENDED, activation requests are not served until CoResumeClassObjects;
        /// REGCLS_MULTIPLEUSE lets the one factory serve every client.
        /// </summary>
        private const int REGCLS_SUSPENDED = 0x4;
        private const int ACTIVEOBJECT_STRONG = 0x0;
        /// <summary>
        /// CreateInstance returns this to a client whenever creation is refused.
        /// </summary>
        private const int MK_E_UNAVAILABLE = unchecked((int)0x800401E3);

        [DllImport("ole32.dll", ExactSpelling = true)]
        private static extern int CoRegisterClassObject(
            ref Guid clsid, [MarshalAs(UnmanagedType.IUnknown)] object unk,
            int context, int flags, out int cookie);

        [DllImport("ole32.dll", ExactSpelling = true)]
        private static extern int CoResumeClassObjects();

        [DllImport("ole32.dll", ExactSpelling = true)]
        private static extern int CoRevokeClassObject(int cookie);

        [DllImport("oleaut32.dll")]
        private static extern int RegisterActiveObject(
            IntPtr unk, ref Guid clsid, int flags, out int cookie);

        [DllImport("oleaut32.dll")]
        private static extern int RevokeActiveObject(int cookie, IntPtr reserved);

        public static int Serve(ITypeLib library)
        {
            DispatchObject.Library = library;
            Link.Start(Link.StdinUtf8(), Link.StdoutUtf8());

            var app = DispatchObject.Application();
            var clsid = Surface.Clsid;
            var factory = new ClassFactory(app, false);
            int classCookie;
            Check(CoRegisterClassObject(
                      ref clsid, factory, CLSCTX_LOCAL_SERVER,
                      REGCLS_MULTIPLEUSE | REGCLS_SUSPENDED, out classCookie),
                  "CoRegisterClassObject");
            // The same object is also registered as the active object, for GetActiveObject.
            int activeCookie;
            Check(RegisterActiveObject(app.DispatchPointer(), ref clsid,
                                       ACTIVEOBJECT_STRONG, out activeCookie),
                  "RegisterActiveObject");
            // Resumes only after both registrations have passed Check, so the first activation
            // already finds the active object registered.
            Check(CoResumeClassObjects(), "CoResumeClassObjects");

            Link.Send(new Dictionary<string, object>
            {
                { "ready", true },
                { "pid", Process.GetCurrentProcess().Id },
                { "typelib", library == null ? "none" : "loaded" },
            });

            // Blocks this thread until the link closes. Then the active object is revoked before
            // the class factory, and neither revocation result is checked.
            Link.Closed.Wait();
            RevokeActiveObject(activeCookie, IntPtr.Zero);
            CoRevokeClassObject(classCookie);
            return 0;
        }

        // Registers a class factory that refuses every creation, keeps the registration
        // live for the grace period, then revokes it and exits.
        private static readonly TimeSpan RefusingGrace = TimeSpan.FromSeconds(5);

        public static int Refuse()
        {
            var clsid = Surface.Clsid;
            var factory = new ClassFactory(null, true);
            int cookie;
            Check(CoRegisterClassObject(ref clsid, factory, CLSCTX_LOCAL_SERVER,
                                        REGCLS_MULTIPLEUSE, out cookie),
                  "CoRegisterClassObject");
            // The registration has no REGCLS_SUSPENDED, so it is live at once; during this sleep
            // every activation reaches the factory and gets MK_E_UNAVAILABLE.
            Thread.Sleep(RefusingGrace);
            CoRevokeClassObject(cookie);
            return 0;
        }

        private static void Check(int hr, string what)
        {
            // Only negative HRESULTs are failures; success codes such as S_FALSE (1) pass.
            if (hr < 0) throw new COMException(what + " failed", hr);
        }

        [ComVisible(true)]
        private sealed class ClassFactory : IClassFactory
        {
            private static readonly Guid IID_IUnknown = new Guid("00000000-0000-0000-C000-000000000046");
            private static readonly Guid IID_IDispatch = new Guid("00020400-0000-0000-C000-000000000046");

            private readonly DispatchObject _app;
            private readonly bool _refuse;

            public ClassFactory(DispatchObject app, bool refuse)
            {
                _app = app;
                _refuse = refuse;
            }

            public int CreateInstance(IntPtr outer, ref Guid riid, out IntPtr ppv)
            {
                // Cleared first so that every failure path hands back a null pointer.
                ppv = IntPtr.Zero;
                if (outer != IntPtr.Zero) return unchecked((int)0x80040110);   // CLASS_E_NOAGGREGATION
                // A refusing factory, or one built without an application, fails every creation
                // that is not already rejected for aggregation.
                if (_refuse || _app == null) return MK_E_UNAVAILABLE;
                var ifaceIid = Surface.Class(Surface.CoclassInterface).Iid;
                // Accepts IUnknown, IDispatch or the coclass interface's IID, and all three get
                // the same DispatchPointer; any other IID gets E_NOINTERFACE.
                if (riid != IID_IUnknown && riid != IID_IDispatch && riid != ifaceIid)
                    return unchecked((int)0x80004002);                          // E_NOINTERFACE
                ppv = _app.DispatchPointer();
                return 0;
            }

            /// <summary>
            /// Lock requests are ignored; the server's lifetime follows the link instead.
            /// </summary>
            public int LockServer(bool fLock) { return 0; }
        }

        /// <summary>
        /// The standard IClassFactory IID on an IUnknown-based interface, with PreserveSig so the
        /// methods return raw HRESULTs rather than throwing.
        /// </summary>
        [ComVisible(true), Guid("00000001-0000-0000-C000-000000000046"),
         InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
        public interface IClassFactory
        {
            [PreserveSig]
            int CreateInstance(IntPtr outer, ref Guid riid, out IntPtr ppv);
            [PreserveSig]
            int LockServer([MarshalAs(UnmanagedType.Bool)] bool fLock);
        }
    }
}
