/*
 * Exposes a Dock object to COM clients as a hand-built IDispatch whose member names and dispids
 * come from the object's ComClass. Each Invoke becomes a message dictionary holding the handle,
 * class, member, kind and tagged arguments, and is sent through Link.Call. The reply is written
 * back as a Variant, or as DISP_E_EXCEPTION with EXCEPINFO filled from the error. Wrappers are
 * interned in a static weak table keyed by class and serialized handle. Values cross as tagged
 * records built by ComValue and Tagged and read back by WriteVariant and Native. The enumeration
 * dispid yields an IEnumVARIANT that walks Item(1..Count) through Read and reports failures as
 * thread error info.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.InteropServices;
using System.Runtime.InteropServices.ComTypes;
using System.Web.Script.Serialization;

namespace Dock.Automation {
  /// <summary>
  /// One Dock object as a COM client sees it: an IDispatch shaped by its coclass on the Surface,
  /// whose calls are relayed through the Link and whose failures come back as COM exceptions.
  /// </summary>
  public sealed class DispatchObject : ICustomQueryInterface, DispatchObject.IRawDispatch {
    /// <summary>
    /// Type library used by GetTypeInfoCount and GetTypeInfo; while it is null the object reports
    /// no type information.
    /// </summary>
    public static ITypeLib Library;
    private static readonly Guid IID_IDispatch = new Guid("00020400-0000-0000-C000-000000000046");
    /// <summary>
    /// Used here only to turn a handle into text for the interning key in For; the raised limits
    /// let large or deeply nested handles serialize.
    /// </summary>
    private static readonly JavaScriptSerializer Json = new JavaScriptSerializer { MaxJsonLength = int.MaxValue, RecursionLimit = 256 };
    /// <summary>
    /// Size of a native VARIANT, 16 bytes in a 32-bit process and 24 in a 64-bit one; it steps
    /// through rgvarg and Next's output array and bounds the zeroing of result slots.
    /// </summary>
    private static readonly int VariantSize = 8 + 2 * IntPtr.Size;
    /// <summary>
    /// Interning table keyed by class name, a space and the JSON handle; weak references let unused
    /// wrappers be collected, and both this table and sinceSweep are touched only under lock on
    /// Live.
    /// </summary>
    private static readonly Dictionary<string, WeakReference<DispatchObject>> Live = new Dictionary<string, WeakReference<DispatchObject>>();
    private static int sinceSweep;
    private const int DISPATCH_METHOD = 1, DISPATCH_PROPERTYGET = 2, DISPATCH_PROPERTYPUT = 4, DISPATCH_PROPERTYPUTREF = 8;
    /// <summary>
    /// Named-argument dispid that marks the variant carrying the new value of a property put.
    /// </summary>
    private const int DISPID_PROPERTYPUT = -3;
    private const int DISP_E_MEMBERNOTFOUND = unchecked((int)0x80020003), DISP_E_UNKNOWNNAME = unchecked((int)0x80020006),
      DISP_E_EXCEPTION = unchecked((int)0x80020009), DISP_E_BADPARAMCOUNT = unchecked((int)0x8002000E), DISP_E_PARAMNOTFOUND = unchecked((int)0x80020004);
    private const short VT_EMPTY = 0, VT_NULL = 1, VT_ERROR = 10;
    private const short VT_DISPATCH = 9, VT_UNKNOWN = 13, VT_BYREF = 0x4000;
    private readonly ComClass cls;
    /// <summary>
    /// The broker's identification of this object; it is sent with every call and forms part of the
    /// interning key.
    /// </summary>
    private readonly Dictionary<string, object> handle;

    private DispatchObject(ComClass cls, Dictionary<string, object> handle) { this.cls = cls; this.handle = handle; }

    /// One wrapper for one class and handle, so a client holding the same object twice sees one
    /// identity. The table is swept for collected wrappers after every 256 creations.
    public static DispatchObject For(string cls, Dictionary<string, object> handle) {
      // For example, class Range with handle {root: application, steps: []} gives the key Range
      // followed by a space and that JSON text.
      var key = cls + " " + Json.Serialize(handle);
      lock (Live) {
        WeakReference<DispatchObject> weak;
        // A key whose wrapper has been collected falls through, and the new wrapper replaces the
        // dead entry.
        if (Live.TryGetValue(key, out weak) && weak.TryGetTarget(out var alive)) return alive;
        var made = new DispatchObject(Surface.Class(cls), handle);
        Live[key] = new WeakReference<DispatchObject>(made);
        // The count rises only on creations, not on hits, so a sweep runs after every 256 new
        // wrappers; ToList is taken first because Live cannot be changed while it is being
        // enumerated.
        if (++sinceSweep >= 256) {
          sinceSweep = 0;
          foreach (var dead in Live.Where(e => !e.Value.TryGetTarget(out var _)).Select(e => e.Key).ToList()) Live.Remove(dead);
        }
        return made;
      }
    }

    /// <summary>
    /// The root object: the coclass interface with the application root and an empty step list.
    /// </summary>
    public static DispatchObject Application() =>
      For(Surface.CoclassInterface, new Dictionary<string, object> { ["root"] = "application", ["steps"] = new object[] { } });

    /// <summary>
    /// Ignore mode keeps this call from re-entering GetInterface below, which itself calls
    /// DispatchPointer and would otherwise recurse. Mono has no three-argument overload (it throws
    /// NotImplementedException) and never consults ICustomQueryInterface, so there the
    /// two-argument overload cannot recurse and is used instead.
    /// </summary>
    public IntPtr DispatchPointer() {
      // The returned pointer carries a reference that the receiver owns: COM in GetInterface, the
      // result Variant in WriteVariant.
      try { return Marshal.GetComInterfaceForObject(this, typeof(IRawDispatch), CustomQueryInterfaceMode.Ignore); }
      catch (NotImplementedException) { return Marshal.GetComInterfaceForObject(this, typeof(IRawDispatch)); }
    }

    /// <summary>
    /// Build and install thread error info for Raise, where IEnumVARIANT has no EXCEPINFO to fill.
    /// </summary>
    [DllImport("oleaut32.dll")] private static extern int CreateErrorInfo(out ICreateErrorInfo errorInfo);
    [DllImport("oleaut32.dll")] private static extern int SetErrorInfo(uint reserved, IntPtr errorInfo);
    private static readonly Guid IID_IErrorInfo = new Guid("1CF2B120-547D-101B-8E65-08002B2BD119");

    /// <summary>
    /// Answers IDispatch and the class's own IID with the raw IDispatch vtable; every other IID is
    /// left to the default handling.
    /// </summary>
    CustomQueryInterfaceResult ICustomQueryInterface.GetInterface(ref Guid iid, out IntPtr ppv) {
      ppv = IntPtr.Zero;
      if (iid != IID_IDispatch && iid != cls.Iid) return CustomQueryInterfaceResult.NotHandled;
      ppv = DispatchPointer();
      return CustomQueryInterfaceResult.Handled;
    }

    int IRawDispatch.GetTypeInfoCount(out uint count) { count = (uint)(Library != null ? 1 : 0); return 0; }

    /// <summary>
    /// The type info is found by the class's IID, so index and lcid are not consulted.
    /// </summary>
    int IRawDispatch.GetTypeInfo(uint index, uint lcid, out IntPtr info) {
      info = IntPtr.Zero;
      if (Library == null) return unchecked((int)0x8002802B); // TYPE_E_ELEMENTNOTFOUND
      var iid = cls.Iid;
      Library.GetTypeInfoOfGuid(ref iid, out var ti);
      info = Marshal.GetComInterfaceForObject(ti, typeof(ITypeInfo));
      return 0;
    }

    /// <summary>
    /// The first name is the member and the rest are its parameters, matched case-insensitively to
    /// zero-based positions in member.Params. For example, Add with Before, where Params is
    /// [Before, After], gives [DispId, 0]. Every slot is written, unknown ones as -1, and any miss
    /// returns DISP_E_UNKNOWNNAME.
    /// </summary>
    int IRawDispatch.GetIDsOfNames(ref Guid riid, IntPtr names, uint count, uint lcid, IntPtr dispIds) {
      string NameAt(int i) => Marshal.PtrToStringUni(Marshal.ReadIntPtr(names, i * IntPtr.Size)) ?? "";
      var member = cls.ByName(NameAt(0));
      var hr = member == null ? DISP_E_UNKNOWNNAME : 0;
      Marshal.WriteInt32(dispIds, 0, member != null ? member.DispId : -1);
      for (var i = 1; i < count; i++) {
        var p = member == null ? -1 : Array.FindIndex(member.Params, param => string.Equals(param.Name, NameAt(i), StringComparison.OrdinalIgnoreCase));
        // The dispid array holds 4-byte integers, hence the fixed stride.
        Marshal.WriteInt32(dispIds, i * 4, p);
        if (p < 0) hr = DISP_E_UNKNOWNNAME;
      }
      return hr;
    }

    int IRawDispatch.Invoke(int dispId, ref Guid riid, uint lcid, ushort flags, IntPtr dispParams, IntPtr result, IntPtr excepInfo, IntPtr argErr) {
      var member = cls.ByDispId(dispId);
      // Every call is traced with the member it resolved to, including misses.
      Trace.Write(string.Format("{0} Invoke {1} flags={2} -> {3}", cls.Name, dispId, flags, member?.Name ?? "NOT FOUND"));
      if (member == null) return DISP_E_MEMBERNOTFOUND;
      // The enumeration member returns before any argument is read, whatever the flags.
      if (member.DispId == Surface.DispIdNewEnum) return NewEnum(result);

      // PROPERTYPUTREF counts as a put too; it is told apart later only by the kind it sends.
      var put = (flags & (DISPATCH_PROPERTYPUT | DISPATCH_PROPERTYPUTREF)) != 0;
      if (put && !member.Put) return DISP_E_MEMBERNOTFOUND; // a put nothing declares is not this object's to take
      // DISPPARAMS layout: rgvarg, then rgdispidNamedArgs, then the 32-bit cArgs and cNamedArgs.
      var rgvarg = Marshal.ReadIntPtr(dispParams);
      var rgdispid = Marshal.ReadIntPtr(dispParams, IntPtr.Size);
      var cArgs = Marshal.ReadInt32(dispParams, 2 * IntPtr.Size);
      var cNamed = Marshal.ReadInt32(dispParams, 2 * IntPtr.Size + 4);
      try {
        object value = null;
        var positional = new List<object>();
        var named = new SortedDictionary<int, object>();
        // The first cNamed variants pair with rgdispid in order. The rest are positional in
        // reverse, so inserting at the front restores call order: f(a, b) arrives as [b, a] and
        // becomes [a, b].
        for (int i = 0; i < cArgs; i++) {
          var variant = rgvarg + i * VariantSize; // the array is last parameter first
          if (i < cNamed) {
            var argId = Marshal.ReadInt32(rgdispid, i * 4);
            if (argId == DISPID_PROPERTYPUT) { value = ComValue(variant); continue; }
            // A named dispid outside the member's parameter list returns DISP_E_BADPARAMCOUNT.
            if (argId < 0 || argId >= member.Params.Length) return DISP_E_BADPARAMCOUNT;
            named[argId] = ComValue(variant);
          } else positional.Insert(0, ComValue(variant));
        }
        // A put whose value came without DISPID_PROPERTYPUT takes its last positional argument as
        // the value: [index, v] leaves args [index] and value v.
        if (put && value == null && positional.Count > 0) {
          value = positional[positional.Count - 1]; positional.RemoveAt(positional.Count - 1);
        }
        // Named arguments are placed at their index in ascending order, padding gaps with missing
        // records: positional [a] and named {2: c} become [a, missing, c]. An index already filled
        // is overwritten.
        foreach (var e in named) {
          while (positional.Count < e.Key) positional.Add(Missing());
          if (e.Key < positional.Count) positional[e.Key] = e.Value; else positional.Add(e.Value);
        }
        while (positional.Count > 0 && IsMissing(positional[positional.Count - 1])) positional.RemoveAt(positional.Count - 1);

        // wantResult tells the broker whether the client gave a result slot.
        var message = new Dictionary<string, object> {
          ["handle"] = handle, ["cls"] = cls.Name, ["member"] = member.Name,
          ["kind"] = put ? ((flags & DISPATCH_PROPERTYPUTREF) != 0 ? "putref" : "put") : "get",
          ["args"] = positional, ["wantResult"] = result != IntPtr.Zero,
        };
        // A put that carried no value at all sends an empty record.
        if (put) message["value"] = value ?? new Dictionary<string, object> { ["t"] = "empty" };
        var caller = Caller.Current();
        if (caller != null) message["caller"] = caller;
        var response = Link.Call(message);
        // Success needs ok to be the Boolean true; any other reply is read as a failure carrying
        // an error record.
        if (response.TryGetValue("ok", out var ok) && ok is bool done && done) {
          if (result != IntPtr.Zero) WriteVariant(result, (Dictionary<string, object>)response["value"]);
          return 0;
        }
        return Fail(excepInfo, (Dictionary<string, object>)response["error"]);
      } catch (Exception x) {
        // Any exception while reading arguments, calling the broker or writing the result,
        // including Tagged rejecting an argument type, is reported as broker_error that did not
        // land.
        return Fail(excepInfo, new Dictionary<string, object> { ["code"] = "broker_error", ["message"] = x.Message, ["landed"] = "no" });
      }
    }

    /// <summary>
    /// Without a result slot nothing is created. Otherwise the slot is cleared, typed VT_UNKNOWN
    /// and given an enumerator at index 1 with its count not yet read.
    /// </summary>
    private int NewEnum(IntPtr result) {
      if (result == IntPtr.Zero) return 0;
      // VariantSize is always a multiple of 4, so 4-byte writes clear it exactly.
      for (int i = 0; i < VariantSize; i += 4) Marshal.WriteInt32(result, i, 0);
      Marshal.WriteInt16(result, VT_UNKNOWN);
      Marshal.WriteIntPtr(result, 8, Marshal.GetComInterfaceForObject(new Enumerator(this, 1, null), typeof(IEnumVariant)));
      return 0;
    }

    /// A read the enumerator makes of Dock itself, through the same broker and the same Link.
    private Dictionary<string, object> Read(string member, out Dictionary<string, object> error, params object[] args) {
      var message = new Dictionary<string, object> {
        ["handle"] = handle, ["cls"] = cls.Name, ["member"] = member, ["kind"] = "get",
        ["args"] = args.Select(a => (object)new Dictionary<string, object> { ["t"] = "i4", ["v"] = a }).ToList(), ["wantResult"] = true,
      };
      var caller = Caller.Current();
      if (caller != null) message["caller"] = caller;
      var response = Link.Call(message);
      if (response.TryGetValue("ok", out var ok) && ok is bool done && done) { error = null; return (Dictionary<string, object>)response["value"]; }
      error = response.TryGetValue("error", out var why) ? why as Dictionary<string, object> : null; return null;
    }
    /// <summary>
    /// An omitted optional argument travels as a missing record, so its position is kept.
    /// </summary>
    private static Dictionary<string, object> Missing() => new Dictionary<string, object> { ["t"] = "missing" };
    private static bool IsMissing(object v) => v is Dictionary<string, object> d && (string)d["t"] == "missing";

    /// A Variant becomes the broker's tagged record.
    private static Dictionary<string, object> ComValue(IntPtr variant) {
      var vt = Marshal.ReadInt16(variant);
      var type = (short)(vt & ~VT_BYREF);
      if (type == VT_ERROR) {
        var scode = (vt & VT_BYREF) != 0
          ? Marshal.ReadInt32(Marshal.ReadIntPtr(variant, 8))
          : Marshal.ReadInt32(variant, 8);
        return scode == DISP_E_PARAMNOTFOUND
          ? Missing()
          : new Dictionary<string, object> { ["t"] = "error", ["v"] = scode };
      }
      if (type == VT_EMPTY) return new Dictionary<string, object> { ["t"] = "empty" };
      if (type == VT_NULL) return new Dictionary<string, object> { ["t"] = "null" };
      // Nothing is a VT_DISPATCH with no pointer, and is sent as nothing rather than empty.
      if (type == VT_DISPATCH && ((vt & VT_BYREF) != 0 ? Marshal.ReadIntPtr(Marshal.ReadIntPtr(variant, 8)) : Marshal.ReadIntPtr(variant, 8)) == IntPtr.Zero)
        return new Dictionary<string, object> { ["t"] = "nothing" };
      // Everything else is converted by the runtime and classified by Tagged; a Dock object
      // unwrapped here matches the DispatchObject case and is sent by class and handle.
      return Tagged(Marshal.GetObjectForNativeVariant(variant));
    }

    /// Native value -> tagged record.
    private static Dictionary<string, object> Tagged(object v) {
      switch (v) {
        case null: return new Dictionary<string, object> { ["t"] = "empty" };
        case DBNull _: return new Dictionary<string, object> { ["t"] = "null" };
        case bool b: return new Dictionary<string, object> { ["t"] = "bool", ["v"] = b };
        case string s: return new Dictionary<string, object> { ["t"] = "str", ["v"] = s };
        case byte _: case sbyte _: case short _: case ushort _: case int _: return new Dictionary<string, object> { ["t"] = "i4", ["v"] = Convert.ToInt32(v) };
        case uint _: case long _: case ulong _: case decimal _: case double _: return new Dictionary<string, object> { ["t"] = "r8", ["v"] = Convert.ToDouble(v) };
        case float f: return new Dictionary<string, object> { ["t"] = "r4", ["v"] = (double)f };
        case DateTime d: return new Dictionary<string, object> { ["t"] = "date", ["v"] = d.ToOADate() };
        case DispatchObject o: return new Dictionary<string, object> { ["t"] = "obj", ["cls"] = o.cls.Name, ["handle"] = o.handle };
        case Array a when a.Rank == 1:
          return new Dictionary<string, object> {
            ["t"] = "array", ["lower"] = a.GetLowerBound(0),
            ["v"] = a.Cast<object>().Select(Tagged).ToArray(),
          };
        default: throw new ArgumentException("a " + v.GetType().Name + " argument does not cross to Dock — pass a number, a string, a Boolean, a one-dimensional array or a Dock object");
      }
    }

    /// <summary>
    /// The slot is zeroed first, so empty needs no further write. obj and nothing become
    /// VT_DISPATCH, obj through For so a returned object keeps its identity; other tags go through
    /// Native.
    /// </summary>
    private static void WriteVariant(IntPtr dst, Dictionary<string, object> value) {
      for (int i = 0; i < VariantSize; i += 4) Marshal.WriteInt32(dst, i, 0);
      var t = (string)value["t"];
      if (t == "obj" || t == "nothing") {
        Marshal.WriteInt16(dst, VT_DISPATCH);
        if (t == "obj") Marshal.WriteIntPtr(dst, 8, For((string)value["cls"], (Dictionary<string, object>)value["handle"]).DispatchPointer());
        return; // pDispVal stays null for Nothing
      }
      if (t == "empty") return; // VT_EMPTY
      if (t == "null") { Marshal.WriteInt16(dst, VT_NULL); return; }
      Marshal.GetNativeVariantForObject(Native(value), dst);
    }

    /// Tagged record -> CLR value.
    private static object Native(Dictionary<string, object> value) {
      object v = value.TryGetValue("v", out var given) ? given : null;
      switch ((string)value["t"]) {
        case "bool": return (bool)v;
        case "i4": return Convert.ToInt32(v);
        case "r4": return Convert.ToSingle(v);
        case "r8": return Convert.ToDouble(v);
        case "str": return (string)v;
        case "date": return DateTime.FromOADate(Convert.ToDouble(v));
        // ErrorWrapper makes the runtime emit a VT_ERROR Variant.
        case "error": return new ErrorWrapper(Convert.ToInt32(v)); // a Variant that carries a scode
        case "array": {
          var items = ((object[])v).Cast<Dictionary<string, object>>().ToArray();
          var local = Array.CreateInstance(typeof(object), new[] { items.Length }, new[] { Convert.ToInt32(value["lower"]) });
          for (int i = 0; i < items.Length; i++) {
            var item = items[i];
            var type = (string)item["t"];
            local.SetValue(type == "obj" ? For((string)item["cls"], (Dictionary<string, object>)item["handle"])
              : type == "empty" || type == "nothing" ? null
              : type == "null" ? (object)DBNull.Value
              : Native(item), local.GetLowerBound(0) + i);
          }
          return local;
        }
        default: return null;
      }
    }

    private const int E_FAIL = unchecked((int)0x80004005);

    /// <summary>
    /// Writes source "Dock:code", description "message [code]" and the scode into EXCEPINFO at its
    /// word-aligned offsets, then returns DISP_E_EXCEPTION so the client reads the details there.
    /// Without an EXCEPINFO only that HRESULT is returned.
    /// </summary>
    public static int Fail(IntPtr excepInfo, Dictionary<string, object> error) {
      var (code, message, number) = Describe(error);
      if (excepInfo != IntPtr.Zero) {
        var source = Marshal.StringToBSTR("Dock:" + code);
        var description = Marshal.StringToBSTR(message + " [" + code + "]");
        var wordSize = IntPtr.Size;
        Marshal.WriteIntPtr(excepInfo, wordSize, source);         // bstrSource
        Marshal.WriteIntPtr(excepInfo, 2 * wordSize, description); // bstrDescription
        Marshal.WriteInt32(excepInfo, 7 * wordSize, number);       // scode
      }
      return DISP_E_EXCEPTION;
    }

    /// Sets the thread's error info to the failure and hands back its scode.
    private static int Raise(Dictionary<string, object> error) {
      var (code, message, number) = Describe(error);
      var description = message + " [" + code + "]";
      IntPtr pIErrorInfo = IntPtr.Zero, pSetter = IntPtr.Zero;
      try {
        if (CreateErrorInfo(out var setter) != 0) return number;
        pSetter = Marshal.GetIUnknownForObject(setter);
        var guid = Guid.Empty;
        setter.SetGUID(ref guid);
        setter.SetSource("Dock:" + code);
        setter.SetDescription(description);
        var iid = IID_IErrorInfo;
        if (Marshal.QueryInterface(pSetter, ref iid, out pIErrorInfo) == 0) SetErrorInfo(0, pIErrorInfo);
      } catch (Exception) { // the returned number still carries the failure
      } finally {
        if (pIErrorInfo != IntPtr.Zero) Marshal.Release(pIErrorInfo);
        if (pSetter != IntPtr.Zero) Marshal.Release(pSetter);
      }
      return number;
    }

    /// The code, message and scode of a broker failure.
    private static (string code, string message, int number) Describe(Dictionary<string, object> error) {
      var code = error.TryGetValue("code", out var c) ? c as string ?? "error" : "error";
      var message = error.TryGetValue("message", out var m) ? m as string ?? "" : "";
      var landed = error.TryGetValue("landed", out var l) ? l as string : "no";
      var number = error.TryGetValue("number", out var n) && n != null ? ScodeOf(Convert.ToInt64(n))
        : landed == "unknown" ? unchecked((int)0x80040201)
        : landed == "yes" ? unchecked((int)0x80040202)
        : unchecked((int)0x80040200);
      return (code, message, number);
    }

    /// A number outside the Int32 range or at or above -32768 becomes a 0x800A code in its low
    /// word; any other number is already an scode.
    public static int ScodeOf(long number) {
      // For example, 5 becomes 0x800A0005, -1 becomes 0x800AFFFF, and 2147500037 becomes
      // 0x800A4005. The negative long form of E_FAIL, -2147467259, lies below -32768 and is kept
      // as 0x80004005.
      if (number < int.MinValue || number >= -32768L) return unchecked((int)0x800A0000) | (int)(number & 0xFFFF);
      return (int)number;
    }

    /// <summary>
    /// Methods follow the native vtable order; only SetGUID, SetSource and SetDescription are
    /// called.
    /// </summary>
    [ComImport, Guid("22F03340-547D-101B-8E65-08002B2BD119"), InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
    private interface ICreateErrorInfo {
      [PreserveSig] int SetGUID(ref Guid rguid);
      [PreserveSig] int SetSource([MarshalAs(UnmanagedType.LPWStr)] string source);
      [PreserveSig] int SetDescription([MarshalAs(UnmanagedType.LPWStr)] string description);
      [PreserveSig] int SetHelpFile([MarshalAs(UnmanagedType.LPWStr)] string helpFile);
      [PreserveSig] int SetHelpContext(uint helpContext);
    }

    /// <summary>
    /// Vtable order of IEnumVARIANT.
    /// </summary>
    [ComImport, Guid("00020404-0000-0000-C000-000000000046"), InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
    private interface IEnumVariant {
      [PreserveSig] int Next(uint count, IntPtr values, IntPtr fetched);
      [PreserveSig] int Skip(uint count);
      [PreserveSig] int Reset();
      [PreserveSig] int Clone(out IEnumVariant clone);
    }

    [ComVisible(true), ClassInterface(ClassInterfaceType.None)]
    private sealed class Enumerator : IEnumVariant {
      /// <summary>
      /// next is the 1-based index of the next Item to read, count caches Count once read, and
      /// refused holds the error of the last failed Count read.
      /// </summary>
      private readonly DispatchObject owner;
      private int next;
      private int? count;
      private Dictionary<string, object> refused;
      public Enumerator(DispatchObject owner, int next, int? count) { this.owner = owner; this.next = next; this.count = count; }

      /// <summary>
      /// Count is read at most once until Reset; a failed read leaves count null and the error in
      /// refused.
      /// </summary>
      private int? Count() {
        if (count != null) return count;
        var read = owner.Read("Count", out refused);
        return read != null ? (count = Convert.ToInt32(read["v"])) : (int?)null;
      }

      /// A read Dock refused is raised as that error, or E_FAIL without one.
      private int Refuse(Dictionary<string, object> error) => error != null ? Raise(error) : E_FAIL;

      /// A collection whose class allows only the empty walk refuses once it has entries.
      private int? EmptyOnly(int total) {
        // Classes Surface marks as empty-only let an empty collection walk zero items but raise
        // E_FAIL once it has entries.
        if (total > 0 && Surface.IsEmptyOnlyWalk(owner.cls))
          return Raise(new Dictionary<string, object> {
            ["code"] = "DockDeckNotImplementedError", ["number"] = (long)E_FAIL,
            ["message"] = owner.cls.Name + " is not enumerated with foreach once it has entries: an empty one runs zero times on PowerPoint, and the order and elements of a non-empty one were not measured -- read it by name with Item(Name)",
            ["landed"] = "no",
          });
        return null;
      }

      /// <summary>
      /// Reads Item(next) until celt items are written or next passes total. For example, total 3,
      /// next 2 and celt 5 write items 2 and 3, set fetched to 2 and return S_FALSE.
      /// </summary>
      int IEnumVariant.Next(uint celt, IntPtr values, IntPtr fetched) {
        int got = 0, hr;
        try {
          var total = Count();
          if (total == null) return Refuse(refused);
          var refuse = EmptyOnly(total.Value);
          if (refuse != null) return refuse.Value;
          while (got < celt && next <= total) {
            var reply = owner.Read("Item", out var error, next);
            // A failed Item read after some successes reports those with S_FALSE; with none, the
            // read's error is raised.
            if (reply == null) return got > 0 ? Finish(fetched, got, 1) : Refuse(error);
            WriteVariant(values + got * VariantSize, reply);
            next++;
            got++;
          }
          hr = got == celt ? 0 : 1; // S_FALSE when fewer than asked
        } catch (Exception) { return E_FAIL; }
        return Finish(fetched, got, hr);
      }

      private static int Finish(IntPtr fetched, int got, int hr) {
        if (fetched != IntPtr.Zero) Marshal.WriteInt32(fetched, got);
        return hr;
      }
      int IEnumVariant.Skip(uint celt) {
        var total = Count();
        if (total == null) return Refuse(refused);
        var refuse = EmptyOnly(total.Value);
        if (refuse != null) return refuse.Value;
        // Long arithmetic keeps a huge celt from overflowing, and the cursor stops at total + 1.
        // For example, total 3, next 2 and Skip(5) leave next at 4 and return S_FALSE.
        var after = (long)next + celt;
        next = (int)Math.Min(after, total.Value + 1L);
        return after > total.Value + 1L ? 1 : 0;
      }
      /// <summary>
      /// Forgetting the count makes the next call read Count again, so a walk after Reset sees the
      /// collection's current size.
      /// </summary>
      int IEnumVariant.Reset() { next = 1; count = null; return 0; }
      /// <summary>
      /// The clone shares the owner but keeps its own cursor, starting from this one's position and
      /// cached count.
      /// </summary>
      int IEnumVariant.Clone(out IEnumVariant clone) { clone = new Enumerator(owner, next, count); return 0; }
    }

    /// IDispatch as a raw vtable.
    [ComVisible(true), Guid("00020400-0000-0000-C000-000000000046"),
     InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
    public interface IRawDispatch {
      /// <summary>
      /// Declared as IUnknown-based with the IDispatch IID, so these four slots must stay in
      /// IDispatch's vtable order and return HRESULTs directly.
      /// </summary>
      [PreserveSig] int GetTypeInfoCount(out uint count);
      [PreserveSig] int GetTypeInfo(uint index, uint lcid, out IntPtr info);
      [PreserveSig] int GetIDsOfNames(ref Guid riid, IntPtr names, uint count, uint lcid, IntPtr dispIds);
      [PreserveSig] int Invoke(int dispId, ref Guid riid, uint lcid, ushort flags, IntPtr dispParams, IntPtr result, IntPtr excepInfo, IntPtr argErr);
    }
  }
}
