// The type library of the surface, built with oleaut32's CreateTypeLib2: one dispatch interface
// per class of the manifest and the coclass, saved to a file only when a path is given.
using System.Runtime.InteropServices;

namespace Dock.Automation;

// Imported inside the namespace so that its FUNCDESC, TYPEKIND and the like win over the older
// types of the same names in System.Runtime.InteropServices.
using System.Runtime.InteropServices.ComTypes;
using static Registration;

/// <summary>
/// Every oleaut32 HRESULT goes to Check with a label naming the step and the class or member, so a
/// failure can be traced to the exact call. Interface and coclass entries are created through
/// ICreateTypeInfo objects and are also cast to ITypeInfo, which relies on oleaut32's objects
/// implementing both.
/// </summary>
public static class TypeLibrary
{
    /// <summary>
    /// SYSKIND value that CreateTypeLib2 records as the library's target platform; the library is
    /// marked 64-bit whatever process builds it.
    /// </summary>
    const int SYS_WIN64 = 3;
    /// <summary>
    /// Flag for SetImplTypeFlags that makes the coclass's interface its default one.
    /// </summary>
    const int IMPLTYPEFLAG_FDEFAULT = 1;
    /// <summary>
    /// VARTYPE codes returned by VarType; VT_VOID is used only as the return type of property puts.
    /// </summary>
    const short VT_I4 = 3, VT_BSTR = 8, VT_DISPATCH = 9, VT_VARIANT = 12, VT_UNKNOWN = 13, VT_VOID = 24;
    /// <summary>
    /// Used to find IDispatch in stdole2.tlb, so that each dispatch interface can name it as its
    /// base.
    /// </summary>
    static readonly Guid IID_IDispatch = new("00020400-0000-0000-C000-000000000046");

    [DllImport("oleaut32.dll", CharSet = CharSet.Unicode)]
    static extern int CreateTypeLib2(int syskind, string file, out ICreateTypeLib2 lib);

    [DllImport("oleaut32.dll", CharSet = CharSet.Unicode)]
    static extern int LoadTypeLib(string file, out ITypeLib lib);

    /// <summary>
    /// A null path builds the library in memory only; the returned ITypeLib is the same object as
    /// the ICreateTypeLib2, cast.
    /// </summary>
    public static ITypeLib Build(string? path)
    {
        // CreateTypeLib2 needs a file name even for a library that stays in memory; it is only
        // written by SaveAllChanges, which runs only when a path is given.
        Check(CreateTypeLib2(SYS_WIN64, path ?? Surface.LibraryName + ".tlb", out var lib), "CreateTypeLib2");
        Check(lib.SetName(Surface.LibraryName), "SetName");
        Check(lib.SetDocString(Surface.LibraryDoc), "SetDocString");
        var libId = Surface.LibId;
        Check(lib.SetGuid(ref libId), "SetGuid");
        Check(lib.SetVersion(Surface.Major, Surface.Minor), "SetVersion");
        // LCID 0 marks the library as language-neutral.
        Check(lib.SetLcid(0), "SetLcid");

        // stdole2.tlb is loaded by name alone, and its IDispatch entry becomes the base of every
        // interface built below.
        Check(LoadTypeLib("stdole2.tlb", out var stdole), "LoadTypeLib");
        var dispatchIid = IID_IDispatch;
        stdole.GetTypeInfoOfGuid(ref dispatchIid, out var dispatch);

        var interfaces = new Dictionary<string, ICreateTypeInfo>();
        foreach (var cls in Surface.Classes.Values)
        {
            Check(lib.CreateTypeInfo(cls.Name, TYPEKIND.TKIND_DISPATCH, out var info), "CreateTypeInfo " + cls.Name);
            var iid = cls.Iid;
            Check(info.SetGuid(ref iid), "SetGuid " + cls.Name);
            // AddRefTypeInfo turns IDispatch into an href local to this interface; AddImplType
            // slot 0 then makes it the base.
            Check(info.AddRefTypeInfo(dispatch, out var dispatchRef), "AddRefTypeInfo " + cls.Name);
            Check(info.AddImplType(0, dispatchRef), "AddImplType " + cls.Name);
            // Position of the next FUNCDESC, counted over functions rather than members: members
            // [method A, property B with Put] put A at 0, B's get at 1 and B's put at 2.
            var index = 0;
            foreach (var member in cls.Members)
            {
                // A property is a get, plus a put taking the value when the manifest says so.
                if (member.IsMethod)
                    AddFunc(info, index++, member, INVOKEKIND.INVOKE_FUNC, member.Params, VarType(member.Type));
                else
                {
                    // A get takes no parameters and returns the member's own type.
                    AddFunc(info, index++, member, INVOKEKIND.INVOKE_PROPERTYGET, [], VarType(member.Type));
                    if (member.Put)
                        AddFunc(info, index++, member, INVOKEKIND.INVOKE_PROPERTYPUT,
                            [new ComParam { Name = "Value", Type = member.Type }], VT_VOID);
                }
            }
            // LayOut finishes the interface; it is kept by name so the coclass can find its
            // default interface afterwards.
            Check(info.LayOut(), "LayOut " + cls.Name);
            interfaces[cls.Name] = info;
        }

        Check(lib.CreateTypeInfo(Surface.CoclassName, TYPEKIND.TKIND_COCLASS, out var coclass), "CreateTypeInfo " + Surface.CoclassName);
        var clsid = Surface.Clsid;
        Check(coclass.SetGuid(ref clsid), "SetGuid " + Surface.CoclassName);
        // The dictionary indexer throws if Surface.CoclassInterface is not one of the manifest's
        // classes.
        Check(coclass.AddRefTypeInfo((ITypeInfo)interfaces[Surface.CoclassInterface], out var defaultRef), "AddRefTypeInfo " + Surface.CoclassName);
        Check(coclass.AddImplType(0, defaultRef), "AddImplType " + Surface.CoclassName);
        Check(coclass.SetImplTypeFlags(0, IMPLTYPEFLAG_FDEFAULT), "SetImplTypeFlags " + Surface.CoclassName);
        Check(coclass.LayOut(), "LayOut " + Surface.CoclassName);

        if (path is not null) Check(lib.SaveAllChanges(), "SaveAllChanges");
        return (ITypeLib)lib;
    }

    /// <summary>
    /// Builds one FUNCDESC in unmanaged memory and adds it to the interface at index. The ELEMDESC
    /// block is at least one element long, so a function with no parameters still gets a real
    /// allocation; three parameters take three ELEMDESC sizes.
    /// </summary>
    static void AddFunc(ICreateTypeInfo info, int index, ComMember member, INVOKEKIND kind, ComParam[] parameters, short returns)
    {
        var size = Marshal.SizeOf(typeof(ELEMDESC));
        var elems = Marshal.AllocHGlobal(Math.Max(1, parameters.Length) * size);
        try
        {
            for (var i = 0; i < parameters.Length; i++)
            {
                // Every parameter is an input; Optional adds FOPT.
                var flags = PARAMFLAG.PARAMFLAG_FIN | (parameters[i].Optional ? PARAMFLAG.PARAMFLAG_FOPT : 0);
                var elem = new ELEMDESC { tdesc = new TYPEDESC { vt = VarType(parameters[i].Type) } };
                elem.desc.paramdesc.wParamFlags = flags;
                // fDeleteOld is false because the block is freshly allocated and holds no earlier
                // structure.
                Marshal.StructureToPtr(elem, elems + i * size, false);
            }
            // memid is the member's DispId, so a property's get and put share one dispid and
            // differ only in invkind.
            var func = new FUNCDESC
            {
                memid = member.DispId, funckind = FUNCKIND.FUNC_DISPATCH, invkind = kind,
                callconv = CALLCONV.CC_STDCALL, cParams = (short)parameters.Length, lprgelemdescParam = elems,
                elemdescFunc = new ELEMDESC { tdesc = new TYPEDESC { vt = returns } },
                wFuncFlags = (short)(member.Restricted ? FUNCFLAGS.FUNCFLAG_FRESTRICTED | FUNCFLAGS.FUNCFLAG_FHIDDEN : 0),
            };
            Check(info.AddFuncDesc(index, ref func), "AddFuncDesc " + member.Name);
            // A put names only the property: the value it takes is the unnamed last parameter.
            string[] names = kind == INVOKEKIND.INVOKE_PROPERTYPUT
                ? [member.Name]
                : [member.Name, .. parameters.Select(p => p.Name)];
            Check(info.SetFuncAndParamNames(index, names, names.Length), "SetFuncAndParamNames " + member.Name);
        }
        finally
        {
            // Freed whether or not the steps above succeeded.
            Marshal.FreeHGlobal(elems);
        }
    }

    /// <summary>
    /// The fixed names are tested before Surface.IsClass, so a manifest class can't shadow them. A
    /// class name such as "Deck" gives VT_DISPATCH, and any other name becomes VT_VARIANT.
    /// </summary>
    static short VarType(string type) => type switch
    {
        "String" => VT_BSTR,
        "Long" => VT_I4,
        "IUnknown" => VT_UNKNOWN,
        _ when Surface.IsClass(type) => VT_DISPATCH,
        _ => VT_VARIANT,
    };

    /// <summary>
    /// A ComImport interface is called through vtable slots, so the methods are listed in the
    /// interface's order up to the last one used. PreserveSig hands each HRESULT back for Check
    /// instead of throwing.
    /// </summary>
    [ComImport, Guid("0002040F-0000-0000-C000-000000000046"), InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
    interface ICreateTypeLib2
    {
        [PreserveSig] int CreateTypeInfo([MarshalAs(UnmanagedType.LPWStr)] string name, TYPEKIND kind, out ICreateTypeInfo info);
        [PreserveSig] int SetName([MarshalAs(UnmanagedType.LPWStr)] string name);
        [PreserveSig] int SetVersion(ushort major, ushort minor);
        [PreserveSig] int SetGuid(ref Guid guid);
        [PreserveSig] int SetDocString([MarshalAs(UnmanagedType.LPWStr)] string doc);
        [PreserveSig] int SetHelpFileName([MarshalAs(UnmanagedType.LPWStr)] string helpFile);
        [PreserveSig] int SetHelpContext(uint helpContext);
        [PreserveSig] int SetLcid(int lcid);
        [PreserveSig] int SetLibFlags(uint flags);
        [PreserveSig] int SaveAllChanges();
    }

    /// <summary>
    /// Every slot up to LayOut is declared, even the unused ones, so that AddFuncDesc,
    /// SetFuncAndParamNames and LayOut land on the right vtable entries.
    /// </summary>
    [ComImport, Guid("00020405-0000-0000-C000-000000000046"), InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
    interface ICreateTypeInfo
    {
        [PreserveSig] int SetGuid(ref Guid guid);
        [PreserveSig] int SetTypeFlags(uint flags);
        [PreserveSig] int SetDocString([MarshalAs(UnmanagedType.LPWStr)] string doc);
        [PreserveSig] int SetHelpContext(uint helpContext);
        [PreserveSig] int SetVersion(ushort major, ushort minor);
        [PreserveSig] int AddRefTypeInfo(ITypeInfo info, out int href);
        [PreserveSig] int AddFuncDesc(int index, ref FUNCDESC func);
        [PreserveSig] int AddImplType(int index, int href);
        [PreserveSig] int SetImplTypeFlags(int index, int flags);
        [PreserveSig] int SetAlignment(ushort alignment);
        [PreserveSig] int SetSchema([MarshalAs(UnmanagedType.LPWStr)] string schema);
        [PreserveSig] int AddVarDesc(int index, IntPtr var);
        [PreserveSig] int SetFuncAndParamNames(int index, [MarshalAs(UnmanagedType.LPArray, ArraySubType = UnmanagedType.LPWStr)] string[] names, int count);
        [PreserveSig] int SetVarName(int index, [MarshalAs(UnmanagedType.LPWStr)] string name);
        [PreserveSig] int SetTypeDescAlias(IntPtr alias);
        [PreserveSig] int DefineFuncAsDllEntry(int index, [MarshalAs(UnmanagedType.LPWStr)] string dll, [MarshalAs(UnmanagedType.LPWStr)] string proc);
        [PreserveSig] int SetFuncDocString(int index, [MarshalAs(UnmanagedType.LPWStr)] string doc);
        [PreserveSig] int SetVarDocString(int index, [MarshalAs(UnmanagedType.LPWStr)] string doc);
        [PreserveSig] int SetFuncHelpContext(int index, uint helpContext);
        [PreserveSig] int SetVarHelpContext(int index, uint helpContext);
        [PreserveSig] int SetMops(int index, [MarshalAs(UnmanagedType.BStr)] string mops);
        [PreserveSig] int SetTypeIdldesc(IntPtr idlDesc);
        [PreserveSig] int LayOut();
    }
}
