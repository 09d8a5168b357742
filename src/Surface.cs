// The sidecar's view of the driving surface: the manifest (com-surface.json) embedded as a
// resource, indexed into interfaces and their members by DISPID and by name.

namespace Dock.Automation;

/// <summary>One formal parameter of a method.</summary>
public sealed class ComParam
{
    public string Name = "";
    public string Type = "Variant";
    public bool Optional;
}

/// <summary>One IDL member, by its stable DISPID.</summary>
public sealed class ComMember
{
    public string Name = "";
    public int DispId;
    public bool IsMethod;
    public bool Put;
    public string Type = "Variant";
    public bool Restricted;
    public ComParam[] Params = Array.Empty<ComParam>();
}

/// <summary>A dispatch interface of the surface: IID plus its members in ABI order.</summary>
public sealed class ComClass
{
    public string Name = "";
    public Guid Iid;
    public ComMember[] Members = Array.Empty<ComMember>();

    public ComMember? ByName(string name) =>
        Members.FirstOrDefault(m => string.Equals(m.Name, name, StringComparison.OrdinalIgnoreCase));

    public ComMember? ByDispId(int dispId) => Members.FirstOrDefault(m => m.DispId == dispId);
}

/// <summary>
/// The surface, loaded from the embedded manifest: library identity, coclass and the
/// interfaces by name.
/// </summary>
public static class Surface
{
    /// <summary>The library name the surface is exposed under.</summary>
    public static readonly string LibraryName;
    public static readonly string LibraryDoc;
    public static readonly Guid LibId;
    public static readonly ushort Major;
    public static readonly ushort Minor;
    public static readonly Guid Clsid;
    public static readonly string ProgId;
    public static readonly string CoclassName;
    public static readonly string CoclassInterface;
    public static readonly IReadOnlyDictionary<string, ComClass> Classes;

    /// The DISPID of the "_NewEnum" ForEach member (DISPID_NEWENUM).
    public const int DispIdNewEnum = -4;

    /// The name of the restricted enumerator member.
    public const string NewEnumName = "_NewEnum";

    static Surface()
    {
        using var stream = typeof(Surface).Assembly.GetManifestResourceStream("com-surface.json")
            ?? throw new InvalidOperationException("com-surface.json is not embedded in this build");
        using var reader = new StreamReader(stream);
        // MaxJsonLength is raised to int.MaxValue because the default limit would reject a large
        // manifest.
        var root = (Dictionary<string, object?>)
            new System.Web.Script.Serialization.JavaScriptSerializer { MaxJsonLength = int.MaxValue }
                .DeserializeObject(reader.ReadToEnd())!;

        var lib = (Dictionary<string, object?>)root["library"]!;
        LibraryName = (string)lib["name"]!;
        LibraryDoc = (string)lib["doc"]!;
        LibId = new Guid((string)lib["libid"]!);
        // Convert is used because the serializer returns JSON numbers as int or decimal rather
        // than ushort; values outside 0..65535 throw OverflowException and stop the type from
        // initialising.
        Major = Convert.ToUInt16(lib["major"]);
        Minor = Convert.ToUInt16(lib["minor"]);
        var coclass = (Dictionary<string, object?>)root["coclass"]!;
        Clsid = new Guid((string)coclass["clsid"]!);
        ProgId = (string)coclass["progId"]!;
        CoclassName = (string)coclass["name"]!;
        CoclassInterface = (string)coclass["interface"]!;

        var byName = new Dictionary<string, ComClass>(StringComparer.Ordinal);
        foreach (var entry in (Dictionary<string, object?>)root["classes"]!)
        {
            var typeName = entry.Key;
            var cls = (Dictionary<string, object?>)entry.Value!;
            var cc = new ComClass
            {
                Name = typeName,
                Iid = new Guid((string)cls["iid"]!),
                Members = ((object?[])cls["members"]!).Cast<Dictionary<string, object?>>().Select(m =>
                {
                    // Only a JSON true counts; a missing "put", a string "true" or the number 1
                    // all leave Put false.
                    var put = m.TryGetValue("put", out var putValue) && putValue is true;
                    return new ComMember
                    {
                        Name = (string)m["name"]!,
                        DispId = Convert.ToInt32(m["dispid"]),
                        IsMethod = (string)m["kind"]! == "method",
                        Put = put,
                        Type = (string)m["type"]!,
                        Params = m.TryGetValue("params", out var ps) ? ((object?[])ps!).Cast<Dictionary<string, object?>>().Select(p => new ComParam
                        {
                            Name = (string)p["name"]!, Type = (string)p["type"]!,
                            Optional = p.TryGetValue("optional", out var o) && o is true,
                        }).ToArray() : Array.Empty<ComParam>(),
                    };
                }).ToArray(),
            };
            // The indexer rather than Add is used, so a duplicate name overwrites the earlier
            // entry instead of throwing.
            byName[typeName] = cc;
        }
        // Synthesize ForEach (_NewEnum): a hidden, restricted member at DISPID -4 on every
        // Count list that has a walkable Item(Index) or is an empty-only walk, unless the
        // manifest already names one.
        foreach (var list in byName.Values)
        {
            // Only lists with a Count member get an enumerator, so a type without Count is never
            // enumerable through this path.
            if (list.ByName("Count") == null) continue;
            if (!IsWalkable(list.ByName("Item")) && !IsEmptyOnlyWalk(list)) continue;
            // A _NewEnum already named in the manifest is kept, so a member it declares explicitly
            // wins over the synthesized one.
            if (list.ByName(NewEnumName) != null) continue;
            // The enumerator is appended last, so the manifest's own member order stays as it was.
            list.Members = [.. list.Members, new ComMember {
                Name = NewEnumName, DispId = DispIdNewEnum, Type = "IUnknown", Restricted = true,
            }];
        }
        Classes = byName;
    }

    static bool IsWalkable(ComMember? item) =>
        item != null && item.Params.Length == 1 && item.Params[0].Name == "Index";

    /// The Count lists that get _NewEnum without a walkable Item(Index).
    public static bool IsEmptyOnlyWalk(ComClass cls) => cls.Name == "Tags";

    /// True if this type name is one of the surface's own interfaces (not a scalar).
    public static bool IsClass(string type) => Classes.ContainsKey(type);

    public static ComClass Class(string name) =>
        Classes.TryGetValue(name, out var c) ? c : throw new InvalidOperationException("no class " + name + " in the COM surface");
}
