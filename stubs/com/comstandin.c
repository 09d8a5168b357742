/* Stand-in for the Windows COM runtime (ole32, oleaut32, rpcrt4, kernel32) on machines that have
 * none: only the functions that DockAutomation's DllImports call, each doing its work within the
 * process. Built by build.sh into one shared library, installed as libole32.so, liboleaut32.so,
 * librpcrt4.so and libkernel32.so in the folder that LD_LIBRARY_PATH names when mono runs the exe.
 *
 * - type libraries: CreateTypeLib2 records what it is given and SaveAllChanges writes that record
 *   as text; LoadTypeLib(Ex) reads it back; LoadRegTypeLib and (Un)RegisterTypeLibForUser use
 *   Mono's registry files ($HOME/.mono/registry/CurrentUser, lower-cased keys, values.xml).
 * - class objects and active objects, error info, the call context and the caller's process.
 * - the client channel, the part of COM that carries calls between processes: while a class
 *   object is live, the Unix socket $COM_STANDIN_DIR/{clsid}.sock takes request lines and answers
 *   one line each (see README). It never writes to stdout, which is the sidecar's link. */
#define _GNU_SOURCE
#include <ctype.h>
#include <errno.h>
#include <ftw.h>
#include <pthread.h>
#include <stdint.h>
#include <stdio.h>
#include <stdlib.h>
#include <string.h>
#include <strings.h>
#include <sys/socket.h>
#include <sys/stat.h>
#include <sys/un.h>
#include <unistd.h>

typedef int32_t HRESULT;
typedef uint16_t WCHAR;
typedef struct { uint32_t d1; uint16_t d2, d3; uint8_t d4[8]; } GUID;
typedef HRESULT (*Fn)();

#define S_OK 0
#define S_FALSE 1
#define E_NOTIMPL ((HRESULT)0x80004001)
#define E_NOINTERFACE ((HRESULT)0x80004002)
#define E_POINTER ((HRESULT)0x80004003)
#define E_INVALIDARG ((HRESULT)0x80070057)
#define DISP_E_EXCEPTION ((HRESULT)0x80020009)
#define TYPE_E_ELEMENTNOTFOUND ((HRESULT)0x8002802B)
#define TYPE_E_REGISTRYACCESS ((HRESULT)0x8002801C)
#define TYPE_E_LIBNOTREGISTERED ((HRESULT)0x8002801D)
#define TYPE_E_IOERROR ((HRESULT)0x80028CA2)
#define TYPE_E_CANTLOADLIBRARY ((HRESULT)0x80029C4A)
#define MK_E_UNAVAILABLE ((HRESULT)0x800401E3)
#define CO_E_OBJNOTREG ((HRESULT)0x800401FB)
#define RPC_E_CALL_COMPLETE ((HRESULT)0x80010117)
#define REGDB_E_CLASSNOTREG ((HRESULT)0x80040154)

static const GUID IID_IUnknown = {0x00000000, 0, 0, {0xC0, 0, 0, 0, 0, 0, 0, 0x46}};
static const GUID IID_IClassFactory = {0x00000001, 0, 0, {0xC0, 0, 0, 0, 0, 0, 0, 0x46}};
static const GUID IID_IDispatch = {0x00020400, 0, 0, {0xC0, 0, 0, 0, 0, 0, 0, 0x46}};
static const GUID IID_ITypeInfo = {0x00020401, 0, 0, {0xC0, 0, 0, 0, 0, 0, 0, 0x46}};
static const GUID IID_ITypeLib = {0x00020402, 0, 0, {0xC0, 0, 0, 0, 0, 0, 0, 0x46}};
static const GUID IID_ICreateTypeInfo = {0x00020405, 0, 0, {0xC0, 0, 0, 0, 0, 0, 0, 0x46}};
static const GUID IID_ICreateTypeLib2 = {0x0002040F, 0, 0, {0xC0, 0, 0, 0, 0, 0, 0, 0x46}};
static const GUID IID_IServerSecurity = {0x0000013E, 0, 0, {0xC0, 0, 0, 0, 0, 0, 0, 0x46}};
static const GUID IID_IErrorInfo = {0x1CF2B120, 0x547D, 0x101B, {0x8E, 0x65, 0x08, 0x00, 0x2B, 0x2B, 0xD1, 0x19}};
static const GUID IID_ICreateErrorInfo = {0x22F03340, 0x547D, 0x101B, {0x8E, 0x65, 0x08, 0x00, 0x2B, 0x2B, 0xD1, 0x19}};
static const GUID LIBID_stdole = {0x00020430, 0, 0, {0xC0, 0, 0, 0, 0, 0, 0, 0x46}};

/* ---- strings: UTF-16 (what COM passes) to UTF-8 (what is kept) and back; BSTRs as Mono makes
 * them (a 4-byte byte length before the characters, from malloc). */

static char *u8(const WCHAR *w)
{
    size_t n = 0, o = 0;
    if (!w) return strdup("");
    while (w[n]) n++;
    char *s = malloc(n * 3 + 1);
    for (size_t i = 0; i < n; i++) {
        uint32_t c = w[i];
        if (c >= 0xD800 && c < 0xDC00 && i + 1 < n) c = 0x10000 + ((c - 0xD800) << 10) + (w[++i] - 0xDC00);
        if (c < 0x80) s[o++] = (char)c;
        else if (c < 0x800) { s[o++] = 0xC0 | c >> 6; s[o++] = 0x80 | (c & 0x3F); }
        else if (c < 0x10000) { s[o++] = 0xE0 | c >> 12; s[o++] = 0x80 | (c >> 6 & 0x3F); s[o++] = 0x80 | (c & 0x3F); }
        else { s[o++] = 0xF0 | c >> 18; s[o++] = 0x80 | (c >> 12 & 0x3F); s[o++] = 0x80 | (c >> 6 & 0x3F); s[o++] = 0x80 | (c & 0x3F); }
    }
    s[o] = 0;
    return s;
}

/* Writes s as UTF-16 into w (room for at least strlen(s) + 1 units); returns the units written. */
static size_t to16(const char *s, WCHAR *w)
{
    size_t o = 0;
    for (const unsigned char *p = (const unsigned char *)s; *p;) {
        uint32_t c = *p++;
        int more = c >= 0xF0 ? 3 : c >= 0xE0 ? 2 : c >= 0xC0 ? 1 : 0;
        if (more) c &= 0x3F >> more;
        while (more-- && (*p & 0xC0) == 0x80) c = c << 6 | (*p++ & 0x3F);
        if (c >= 0x10000) { c -= 0x10000; w[o++] = 0xD800 + (c >> 10); w[o++] = 0xDC00 + (c & 0x3FF); }
        else w[o++] = (WCHAR)c;
    }
    w[o] = 0;
    return o;
}

static WCHAR *bstr(const char *s)
{
    uint32_t *b = malloc(4 + (strlen(s) + 1) * 2 * 2);
    size_t n = to16(s, (WCHAR *)(b + 1));
    b[0] = (uint32_t)(n * 2);
    return (WCHAR *)(b + 1);
}

static void free_bstr(WCHAR *b)
{
    if (b) free((uint32_t *)b - 1);
}

static void guid_text(const GUID *g, char *out)
{
    sprintf(out, "{%08x-%04x-%04x-%02x%02x-%02x%02x%02x%02x%02x%02x}", g->d1, g->d2, g->d3, g->d4[0], g->d4[1],
            g->d4[2], g->d4[3], g->d4[4], g->d4[5], g->d4[6], g->d4[7]);
}

static int guid_parse(const char *s, GUID *g)
{
    unsigned int d[11];
    if (sscanf(s, "{%8x-%4x-%4x-%2x%2x-%2x%2x%2x%2x%2x%2x}", &d[0], &d[1], &d[2], &d[3], &d[4], &d[5], &d[6], &d[7],
               &d[8], &d[9], &d[10]) != 11) return 0;
    g->d1 = d[0], g->d2 = (uint16_t)d[1], g->d3 = (uint16_t)d[2];
    for (int i = 0; i < 8; i++) g->d4[i] = (uint8_t)d[3 + i];
    return 1;
}

static int same(const GUID *a, const GUID *b) { return memcmp(a, b, sizeof(GUID)) == 0; }

/* ---- objects: each interface is a face (vtable, owner); QueryInterface picks the face by IID. */

typedef struct Obj Obj;
typedef struct { Fn *vtbl; Obj *self; } Face;
struct Obj {
    long refs;
    void (*destroy)(Obj *);
    const GUID *iids[2];
    Face faces[2];
};

static HRESULT notimpl(void) { return E_NOTIMPL; }

static HRESULT obj_qi(Face *f, const GUID *iid, void **out)
{
    Obj *o = f->self;
    for (int i = 0; i < 2; i++)
        if (o->faces[i].vtbl && (same(iid, &IID_IUnknown) ? i == 0 : o->iids[i] && same(iid, o->iids[i]))) {
            __atomic_add_fetch(&o->refs, 1, __ATOMIC_SEQ_CST);
            *out = &o->faces[i];
            return S_OK;
        }
    *out = NULL;
    return E_NOINTERFACE;
}

static uint32_t obj_addref(Face *f) { return (uint32_t)__atomic_add_fetch(&f->self->refs, 1, __ATOMIC_SEQ_CST); }

static uint32_t obj_release(Face *f)
{
    Obj *o = f->self;
    long n = __atomic_sub_fetch(&o->refs, 1, __ATOMIC_SEQ_CST);
    if (n == 0 && o->destroy) o->destroy(o);
    return (uint32_t)n;
}

static void obj_init(Obj *o, Fn *vt0, const GUID *iid0, Fn *vt1, const GUID *iid1, void (*destroy)(Obj *))
{
    o->refs = 1, o->destroy = destroy;
    o->faces[0] = (Face){vt0, o}, o->iids[0] = iid0;
    o->faces[1] = (Face){vt1, o}, o->iids[1] = iid1;
}

/* The object behind an interface pointer, when it is one of ours with that vtable. */
static void *own(void *p, Fn *vtbl) { return p && ((Face *)p)->vtbl == vtbl ? ((Face *)p)->self : NULL; }

static void release(void *p)
{
    if (p) ((uint32_t(*)(void *))(*(Fn **)p)[2])(p);
}

static void addref(void *p)
{
    if (p) ((uint32_t(*)(void *))(*(Fn **)p)[1])(p);
}

#define VCALL(p, slot, type) ((type)(*(Fn **)(p))[slot])

static HRESULT qi(void *p, const GUID *iid, void **out) { return VCALL(p, 0, HRESULT (*)(void *, const GUID *, void **))(p, iid, out); }

/* ---- type libraries */

typedef struct { int memid, invkind, flags; char *names; } Func;
typedef struct { int flags; char *name; } Impl;
typedef struct Lib Lib;
typedef struct {
    Obj obj;
    Lib *lib;
    char *name;
    int kind;
    GUID guid;
    int nrefs, nimpls, nfuncs;
    char *refs[8];
    Impl impls[8];
    Func funcs[64];
} Info;
struct Lib {
    Obj obj;
    char *name, *doc, *file, *loaded;
    GUID guid;
    int major, minor, lcid, syskind, ntypes;
    Info *types[32];
};

static Fn ctl_vtbl[17], tl_vtbl[13], cti_vtbl[26], ti_vtbl[22];

static Info *info_new(Lib *lib, const char *name, int kind)
{
    Info *t = calloc(1, sizeof *t);
    obj_init(&t->obj, cti_vtbl, &IID_ICreateTypeInfo, ti_vtbl, &IID_ITypeInfo, NULL);
    t->lib = lib, t->name = strdup(name), t->kind = kind;
    if (lib->ntypes < 32) lib->types[lib->ntypes++] = t;
    return t;
}

static Lib *lib_new(void)
{
    Lib *l = calloc(1, sizeof *l);
    obj_init(&l->obj, ctl_vtbl, &IID_ICreateTypeLib2, tl_vtbl, &IID_ITypeLib, NULL);
    l->name = strdup(""), l->doc = strdup("");
    return l;
}

#define LIB(f) ((Lib *)(f)->self)
#define INFO(f) ((Info *)(f)->self)

static HRESULT ctl_CreateTypeInfo(Face *f, const WCHAR *name, int kind, void **out)
{
    char *n = u8(name);
    Info *t = info_new(LIB(f), n, kind);
    free(n);
    t->obj.refs++; /* one for the library, one for the caller */
    *out = &t->obj.faces[0];
    return S_OK;
}
static HRESULT ctl_SetName(Face *f, const WCHAR *s) { free(LIB(f)->name); LIB(f)->name = u8(s); return S_OK; }
static HRESULT ctl_SetVersion(Face *f, uint16_t major, uint16_t minor) { LIB(f)->major = major, LIB(f)->minor = minor; return S_OK; }
static HRESULT ctl_SetGuid(Face *f, const GUID *g) { LIB(f)->guid = *g; return S_OK; }
static HRESULT ctl_SetDocString(Face *f, const WCHAR *s) { free(LIB(f)->doc); LIB(f)->doc = u8(s); return S_OK; }
static HRESULT ctl_SetLcid(Face *f, int lcid) { LIB(f)->lcid = lcid; return S_OK; }

/* The stand-in's own file form: a first line that marks it, then one line per record. */
static const char MAGIC[] = "com-standin typelib 1";

static HRESULT ctl_SaveAllChanges(Face *f)
{
    Lib *l = LIB(f);
    char g[40];
    FILE *out = fopen(l->file, "w");
    if (!out) return TYPE_E_IOERROR;
    guid_text(&l->guid, g);
    fprintf(out, "%s\nlibrary %s %d %d %d %d %s\ndoc %s\n", MAGIC, g, l->major, l->minor, l->lcid, l->syskind, l->name, l->doc);
    for (int i = 0; i < l->ntypes; i++) {
        Info *t = l->types[i];
        guid_text(&t->guid, g);
        fprintf(out, "type %d %s %s\n", t->kind, g, t->name);
        for (int j = 0; j < t->nimpls; j++) fprintf(out, "impl %d %s\n", t->impls[j].flags, t->impls[j].name);
        for (int j = 0; j < t->nfuncs; j++)
            fprintf(out, "func %d %d %d %s\n", t->funcs[j].memid, t->funcs[j].invkind, t->funcs[j].flags, t->funcs[j].names);
    }
    return fclose(out) == 0 ? S_OK : TYPE_E_IOERROR;
}

static HRESULT tl_GetTypeInfoOfGuid(Face *f, const GUID *g, void **out)
{
    for (int i = 0; i < LIB(f)->ntypes; i++)
        if (same(&LIB(f)->types[i]->guid, g)) return obj_qi(&LIB(f)->types[i]->obj.faces[0], &IID_ITypeInfo, out);
    *out = NULL;
    return TYPE_E_ELEMENTNOTFOUND;
}

static HRESULT cti_SetGuid(Face *f, const GUID *g) { INFO(f)->guid = *g; return S_OK; }

static HRESULT cti_AddRefTypeInfo(Face *f, void *ti, int *href)
{
    Info *t = INFO(f), *ref = own(ti, ti_vtbl);
    if (!ref || t->nrefs == 8) return E_INVALIDARG;
    t->refs[t->nrefs] = strdup(ref->name);
    *href = t->nrefs++;
    return S_OK;
}

/* FUNCDESC and ELEMDESC as oleaut32 lays them out. */
typedef struct { void *lpValue; uint16_t vt; } TYPEDESC;
typedef struct { TYPEDESC tdesc; void *pparamdescex; uint16_t wParamFlags; } ELEMDESC;
typedef struct {
    int32_t memid;
    int32_t *lprgscode;
    ELEMDESC *lprgelemdescParam;
    int32_t funckind, invkind, callconv;
    int16_t cParams, cParamsOpt, oVft, cScodes;
    ELEMDESC elemdescFunc;
    uint16_t wFuncFlags;
} FUNCDESC;

static HRESULT cti_AddFuncDesc(Face *f, unsigned index, const FUNCDESC *d)
{
    Info *t = INFO(f);
    if (index != (unsigned)t->nfuncs || index >= 64) return E_INVALIDARG;
    t->funcs[t->nfuncs++] = (Func){d->memid, d->invkind, d->wFuncFlags, strdup("")};
    return S_OK;
}

static HRESULT cti_AddImplType(Face *f, unsigned index, int href)
{
    Info *t = INFO(f);
    if (index != (unsigned)t->nimpls || index >= 8 || href < 0 || href >= t->nrefs) return E_INVALIDARG;
    t->impls[t->nimpls++] = (Impl){0, strdup(t->refs[href])};
    return S_OK;
}

static HRESULT cti_SetImplTypeFlags(Face *f, unsigned index, int flags)
{
    if (index >= (unsigned)INFO(f)->nimpls) return E_INVALIDARG;
    INFO(f)->impls[index].flags = flags;
    return S_OK;
}

static HRESULT cti_SetFuncAndParamNames(Face *f, unsigned index, WCHAR **names, unsigned count)
{
    Info *t = INFO(f);
    if (index >= (unsigned)t->nfuncs || count == 0) return E_INVALIDARG;
    size_t len = 1;
    char *parts[32];
    for (unsigned i = 0; i < count && i < 32; i++) len += strlen(parts[i] = u8(names[i])) + 1;
    char *joined = calloc(1, len);
    for (unsigned i = 0; i < count && i < 32; i++) {
        if (i) strcat(joined, " ");
        strcat(joined, parts[i]);
        free(parts[i]);
    }
    free(t->funcs[index].names);
    t->funcs[index].names = joined;
    return S_OK;
}

static HRESULT layout(void) { return S_OK; }

/* Every vtable: IUnknown, then E_NOTIMPL but for the methods that the project calls. */
static Fn cei_vtbl[8], ei_vtbl[8], ctx_vtbl[7];
static void error_info_methods(void);

__attribute__((constructor)) static void vtables(void)
{
    Fn *all[] = {ctl_vtbl, tl_vtbl, cti_vtbl, ti_vtbl, cei_vtbl, ei_vtbl, ctx_vtbl};
    int sizes[] = {17, 13, 26, 22, 8, 8, 7};
    for (int v = 0; v < 7; v++) {
        all[v][0] = (Fn)obj_qi, all[v][1] = (Fn)obj_addref, all[v][2] = (Fn)obj_release;
        for (int i = 3; i < sizes[v]; i++) all[v][i] = notimpl;
    }
    error_info_methods();
    ctl_vtbl[3] = (Fn)ctl_CreateTypeInfo, ctl_vtbl[4] = (Fn)ctl_SetName, ctl_vtbl[5] = (Fn)ctl_SetVersion;
    ctl_vtbl[6] = (Fn)ctl_SetGuid, ctl_vtbl[7] = (Fn)ctl_SetDocString, ctl_vtbl[10] = (Fn)ctl_SetLcid;
    ctl_vtbl[12] = (Fn)ctl_SaveAllChanges;
    tl_vtbl[6] = (Fn)tl_GetTypeInfoOfGuid;
    cti_vtbl[3] = (Fn)cti_SetGuid, cti_vtbl[8] = (Fn)cti_AddRefTypeInfo, cti_vtbl[9] = (Fn)cti_AddFuncDesc;
    cti_vtbl[10] = (Fn)cti_AddImplType, cti_vtbl[11] = (Fn)cti_SetImplTypeFlags;
    cti_vtbl[15] = (Fn)cti_SetFuncAndParamNames, cti_vtbl[25] = layout;
}

HRESULT CreateTypeLib2(int syskind, const WCHAR *file, void **out)
{
    if (!file || !out) return E_INVALIDARG;
    Lib *l = lib_new();
    l->file = u8(file), l->syskind = syskind;
    *out = &l->obj.faces[0];
    return S_OK;
}

static char *rest(char *line, int skip)
{
    while (skip-- && line) line = strchr(line, ' ') ? strchr(line, ' ') + 1 : NULL;
    return strdup(line ? line : "");
}

/* Reads a library back from the stand-in's file; any other file fails. */
static HRESULT load(const char *path, void **out)
{
    char line[4096], g[64];
    FILE *in = fopen(path, "r");
    *out = NULL;
    if (!in || !fgets(line, sizeof line, in) || strncmp(line, MAGIC, sizeof MAGIC - 1) != 0) {
        if (in) fclose(in);
        return TYPE_E_CANTLOADLIBRARY;
    }
    Lib *l = lib_new();
    Info *t = NULL;
    l->loaded = realpath(path, NULL);
    while (fgets(line, sizeof line, in)) {
        line[strcspn(line, "\n")] = 0;
        Func fn;
        int flags, kind;
        if (sscanf(line, "library %63s %d %d %d %d", g, &l->major, &l->minor, &l->lcid, &l->syskind) == 5) {
            guid_parse(g, &l->guid);
            free(l->name), l->name = rest(line, 6);
        } else if (!strncmp(line, "doc ", 4))
            free(l->doc), l->doc = rest(line, 1);
        else if (sscanf(line, "type %d %63s", &kind, g) == 2) {
            char *name = rest(line, 3);
            t = info_new(l, name, kind);
            free(name);
            guid_parse(g, &t->guid);
        } else if (t && t->nimpls < 8 && sscanf(line, "impl %d", &flags) == 1)
            t->impls[t->nimpls++] = (Impl){flags, rest(line, 2)};
        else if (t && t->nfuncs < 64 && sscanf(line, "func %d %d %d", &fn.memid, &fn.invkind, &fn.flags) == 3) {
            fn.names = rest(line, 4);
            t->funcs[t->nfuncs++] = fn;
        }
    }
    fclose(in);
    *out = &l->obj.faces[1];
    return S_OK;
}

HRESULT LoadTypeLibEx(const WCHAR *file, int regkind, void **out)
{
    (void)regkind;
    char *path = u8(file);
    HRESULT hr = load(path, out);
    free(path);
    return hr;
}

/* stdole2.tlb gives the OLE Automation library, which here holds IDispatch alone. */
HRESULT LoadTypeLib(const WCHAR *file, void **out)
{
    static Lib *stdole;
    static pthread_mutex_t once = PTHREAD_MUTEX_INITIALIZER;
    char *path = u8(file);
    const char *base = strrchr(path, '/') ? strrchr(path, '/') + 1 : path;
    int is_stdole = strcasecmp(base, "stdole2.tlb") == 0;
    free(path);
    if (!is_stdole) return LoadTypeLibEx(file, 0, out);
    pthread_mutex_lock(&once);
    if (!stdole) {
        stdole = lib_new();
        free(stdole->name), stdole->name = strdup("stdole");
        stdole->guid = LIBID_stdole, stdole->major = 2, stdole->syskind = 3;
        info_new(stdole, "IDispatch", 3 /* TKIND_INTERFACE */)->guid = IID_IDispatch;
    }
    pthread_mutex_unlock(&once);
    return obj_qi(&stdole->obj.faces[1], &IID_ITypeLib, out);
}

/* ---- Mono's registry: HKCU\a\b is $HOME/.mono/registry/CurrentUser/a/b (lower case), with
 * its values in values.xml. Only the default (unnamed) string value is used here. */

static void reg_dir(const char *key, char *out, size_t size)
{
    const char *home = getenv("HOME");
    int n = snprintf(out, size, "%s/.mono/registry/CurrentUser/", home ? home : "");
    for (const char *k = key; *k && (size_t)n < size - 1; k++) out[n++] = *k == '\\' ? '/' : (char)tolower(*k);
    out[n] = 0;
}

static void mkdirs(char *dir)
{
    for (char *p = dir + 1; *p; p++)
        if (*p == '/') { *p = 0; mkdir(dir, 0700); *p = '/'; }
    mkdir(dir, 0700);
}

static int reg_set(const char *key, const char *value)
{
    char path[4096];
    reg_dir(key, path, sizeof path - 16);
    mkdirs(path);
    strcat(path, "/values.xml");
    FILE *out = fopen(path, "w");
    if (!out) return 0;
    fputs("<values>\n<value name=\"\" type=\"string\">", out);
    for (const char *c = value; *c; c++)
        fputs(*c == '<' ? "&lt;" : *c == '>' ? "&gt;" : *c == '&' ? "&amp;" : *c == '"' ? "&quot;" : *c == '\'' ? "&apos;" : (char[]){*c, 0}, out);
    fputs("</value>\n</values>\n", out);
    return fclose(out) == 0;
}

static char *reg_get(const char *key)
{
    char path[4096], text[8192];
    reg_dir(key, path, sizeof path - 16);
    strcat(path, "/values.xml");
    FILE *in = fopen(path, "r");
    if (!in) return NULL;
    size_t n = fread(text, 1, sizeof text - 1, in);
    fclose(in);
    text[n] = 0;
    char *v = strstr(text, "name=\"\""), *end;
    if (!v || !(v = strchr(v, '>')) || !(end = strstr(++v, "</value>"))) return NULL;
    *end = 0;
    char *out = malloc(strlen(v) + 1), *o = out;
    static const char *ents[][2] = {{"&lt;", "<"}, {"&gt;", ">"}, {"&amp;", "&"}, {"&quot;", "\""}, {"&apos;", "'"}};
    while (*v) {
        int hit = 0;
        for (int i = 0; i < 5 && !hit; i++)
            if (!strncmp(v, ents[i][0], strlen(ents[i][0]))) *o++ = ents[i][1][0], v += strlen(ents[i][0]), hit = 1;
        if (!hit) *o++ = *v++;
    }
    *o = 0;
    return out;
}

static int rm_entry(const char *path, const struct stat *st, int flag, struct FTW *ftw)
{
    (void)st, (void)flag, (void)ftw;
    return remove(path);
}

static int reg_delete(const char *key)
{
    char path[4096];
    reg_dir(key, path, sizeof path);
    return nftw(path, rm_entry, 16, FTW_DEPTH | FTW_PHYS) == 0;
}

static void typelib_key(const GUID *libid, int major, int minor, char *out)
{
    char g[40];
    guid_text(libid, g);
    sprintf(out, "Software\\Classes\\TypeLib\\%s\\%d.%d", g, major, minor);
}

HRESULT RegisterTypeLibForUser(void *tl, const WCHAR *fullPath, const WCHAR *helpDir)
{
    (void)helpDir;
    Lib *l = own(tl, tl_vtbl);
    char key[256], sub[300];
    if (!l || !fullPath) return E_INVALIDARG;
    char *path = u8(fullPath);
    typelib_key(&l->guid, l->major, l->minor, key);
    sprintf(sub, "%s\\0\\%s", key, l->syskind == 3 ? "win64" : "win32");
    int ok = reg_set(key, *l->doc ? l->doc : l->name) && reg_set(sub, path);
    free(path);
    return ok ? S_OK : TYPE_E_REGISTRYACCESS;
}

HRESULT UnRegisterTypeLibForUser(const GUID *libid, uint16_t major, uint16_t minor, int lcid, int syskind)
{
    (void)lcid, (void)syskind;
    char key[256];
    typelib_key(libid, major, minor, key);
    if (!reg_delete(key)) return TYPE_E_REGISTRYACCESS;
    *strrchr(key, '\\') = 0;
    char dir[4096];
    reg_dir(key, dir, sizeof dir);
    rmdir(dir); /* the libid's key goes too once no version is left under it */
    return S_OK;
}

HRESULT LoadRegTypeLib(const GUID *libid, uint16_t major, uint16_t minor, int lcid, void **out)
{
    (void)lcid;
    char key[256], sub[300];
    typelib_key(libid, major, minor, key);
    *out = NULL;
    for (int i = 0; i < 2; i++) {
        sprintf(sub, "%s\\0\\%s", key, i ? "win64" : "win32");
        char *path = reg_get(sub);
        if (!path) continue;
        HRESULT hr = load(path, out);
        free(path);
        return hr;
    }
    return TYPE_E_LIBNOTREGISTERED;
}

/* ---- error info: CreateErrorInfo's object has ICreateErrorInfo and IErrorInfo; SetErrorInfo
 * keeps it for the calling thread. */

typedef struct { Obj obj; GUID guid; char *source, *description; } ErrInfo;
static __thread void *thread_error;
#define ERR(f) ((ErrInfo *)(f)->self)

static void err_destroy(Obj *o)
{
    free(((ErrInfo *)o)->source), free(((ErrInfo *)o)->description), free(o);
}
static HRESULT cei_SetGUID(Face *f, const GUID *g) { ERR(f)->guid = *g; return S_OK; }
static HRESULT cei_SetSource(Face *f, const WCHAR *s) { free(ERR(f)->source); ERR(f)->source = u8(s); return S_OK; }
static HRESULT cei_SetDescription(Face *f, const WCHAR *s) { free(ERR(f)->description); ERR(f)->description = u8(s); return S_OK; }
static HRESULT ei_GetGUID(Face *f, GUID *g) { *g = ERR(f)->guid; return S_OK; }
static HRESULT ei_GetSource(Face *f, WCHAR **s) { *s = bstr(ERR(f)->source ? ERR(f)->source : ""); return S_OK; }
static HRESULT ei_GetDescription(Face *f, WCHAR **s) { *s = bstr(ERR(f)->description ? ERR(f)->description : ""); return S_OK; }

static void error_info_methods(void)
{
    cei_vtbl[3] = (Fn)cei_SetGUID, cei_vtbl[4] = (Fn)cei_SetSource, cei_vtbl[5] = (Fn)cei_SetDescription;
    ei_vtbl[3] = (Fn)ei_GetGUID, ei_vtbl[4] = (Fn)ei_GetSource, ei_vtbl[5] = (Fn)ei_GetDescription;
}

HRESULT CreateErrorInfo(void **out)
{
    ErrInfo *e = calloc(1, sizeof *e);
    obj_init(&e->obj, cei_vtbl, &IID_ICreateErrorInfo, ei_vtbl, &IID_IErrorInfo, err_destroy);
    *out = &e->obj.faces[0];
    return S_OK;
}

HRESULT SetErrorInfo(uint32_t reserved, void *info)
{
    (void)reserved;
    addref(info);
    release(thread_error);
    thread_error = info;
    return S_OK;
}

/* ---- the caller: set on a thread while it serves a client's request. */

static __thread int thread_client_pid;

static void ctx_destroy(Obj *o) { free(o); }

HRESULT CoGetCallContext(const GUID *iid, void **out)
{
    *out = NULL;
    if (!thread_client_pid) return RPC_E_CALL_COMPLETE;
    if (!same(iid, &IID_IServerSecurity)) return E_NOINTERFACE;
    Obj *o = calloc(1, sizeof *o);
    obj_init(o, ctx_vtbl, &IID_IServerSecurity, NULL, NULL, ctx_destroy);
    *out = &o->faces[0];
    return S_OK;
}

int32_t I_RpcBindingInqLocalClientPID(void *binding, uint32_t *pid)
{
    (void)binding;
    if (!thread_client_pid) return 1725; /* RPC_S_NO_CALL_ACTIVE */
    *pid = (uint32_t)thread_client_pid;
    return 0;
}

void *OpenProcess(uint32_t rights, int inherit, uint32_t pid)
{
    (void)rights, (void)inherit;
    char path[64];
    snprintf(path, sizeof path, "/proc/%u", pid);
    if (access(path, F_OK) != 0) return NULL;
    uint32_t *handle = malloc(sizeof *handle);
    *handle = pid;
    return handle;
}

int QueryFullProcessImageNameW(void *process, uint32_t flags, WCHAR *name, uint32_t *size)
{
    (void)flags;
    char link[64], target[4096];
    snprintf(link, sizeof link, "/proc/%u/exe", *(uint32_t *)process);
    ssize_t n = readlink(link, target, sizeof target - 1);
    if (n < 0 || (size_t)n + 1 > *size) return 0;
    target[n] = 0;
    *size = (uint32_t)to16(target, name);
    return 1;
}

int CloseHandle(void *handle)
{
    free(handle);
    return 1;
}

/* ---- class objects and active objects, by CLSID */

typedef struct { int used, fd; GUID clsid; void *unk; } ClassEntry; /* fd -1: suspended */
typedef struct { int used; GUID clsid; void *unk; } ActiveEntry;
typedef struct { int fd; GUID clsid; } Peer; /* a socket and the class it serves */
static Peer conns[64];                         /* the clients' connections; fd 0 is a free slot */
static ClassEntry classes[8];
static ActiveEntry actives[8];
static pthread_mutex_t lock = PTHREAD_MUTEX_INITIALIZER;
static void *accept_loop(void *arg);

static void sock_path(const GUID *clsid, char *out, size_t size)
{
    char g[40], dir[4096];
    const char *d = getenv("COM_STANDIN_DIR"), *tmp = getenv("TMPDIR");
    snprintf(dir, sizeof dir, "%s", d && *d ? d : "");
    if (!*dir) snprintf(dir, sizeof dir, "%s/com-standin", tmp && *tmp ? tmp : "/tmp");
    mkdirs(dir);
    guid_text(clsid, g);
    snprintf(out, size, "%.60s/%s.sock", dir, g);
}

/* Opens the class object's socket; called with the lock held. */
static HRESULT listen_on(ClassEntry *e)
{
    struct sockaddr_un addr = {.sun_family = AF_UNIX};
    sock_path(&e->clsid, addr.sun_path, sizeof addr.sun_path);
    unlink(addr.sun_path);
    int fd = socket(AF_UNIX, SOCK_STREAM | SOCK_CLOEXEC, 0);
    pthread_t thread;
    Peer *listener = malloc(sizeof *listener);
    *listener = (Peer){fd, e->clsid};
    if (fd < 0 || bind(fd, (struct sockaddr *)&addr, sizeof addr) != 0 || listen(fd, 16) != 0
        || pthread_create(&thread, NULL, accept_loop, listener) != 0) {
        if (fd >= 0) close(fd);
        free(listener);
        return (HRESULT)0x80070005; /* E_ACCESSDENIED */
    }
    pthread_detach(thread);
    e->fd = fd;
    return S_OK;
}

HRESULT CoRegisterClassObject(const GUID *clsid, void *unk, uint32_t context, uint32_t flags, uint32_t *cookie)
{
    (void)context;
    HRESULT hr = E_INVALIDARG;
    pthread_mutex_lock(&lock);
    for (int i = 0; i < 8; i++)
        if (!classes[i].used) {
            classes[i] = (ClassEntry){1, -1, *clsid, unk};
            hr = flags & 4 /* REGCLS_SUSPENDED */ ? S_OK : listen_on(&classes[i]);
            if (hr < 0) { classes[i].used = 0; break; }
            addref(unk);
            *cookie = i + 1;
            break;
        }
    pthread_mutex_unlock(&lock);
    return hr;
}

HRESULT CoResumeClassObjects(void)
{
    HRESULT hr = S_OK;
    pthread_mutex_lock(&lock);
    for (int i = 0; i < 8; i++)
        if (classes[i].used && classes[i].fd < 0 && hr >= 0) hr = listen_on(&classes[i]);
    pthread_mutex_unlock(&lock);
    return hr;
}

HRESULT CoRevokeClassObject(uint32_t cookie)
{
    pthread_mutex_lock(&lock);
    ClassEntry *e = cookie >= 1 && cookie <= 8 && classes[cookie - 1].used ? &classes[cookie - 1] : NULL;
    void *unk = e ? e->unk : NULL;
    if (e && e->fd >= 0) {
        struct sockaddr_un addr;
        sock_path(&e->clsid, addr.sun_path, sizeof addr.sun_path);
        unlink(addr.sun_path);
        shutdown(e->fd, SHUT_RDWR); /* wakes the accept loop, which closes it */
    }
    for (int i = 0; e && i < 64; i++) /* its clients take no more requests; a reply under way still goes */
        if (conns[i].fd > 0 && same(&conns[i].clsid, &e->clsid)) shutdown(conns[i].fd, SHUT_RD);
    if (e) e->used = 0;
    pthread_mutex_unlock(&lock);
    release(unk);
    return e ? S_OK : CO_E_OBJNOTREG;
}

HRESULT RegisterActiveObject(void *unk, const GUID *clsid, uint32_t flags, uint32_t *cookie)
{
    (void)flags;
    pthread_mutex_lock(&lock);
    int i = 0;
    while (i < 8 && actives[i].used) i++;
    if (i < 8) actives[i] = (ActiveEntry){1, *clsid, unk}, addref(unk), *cookie = i + 1;
    pthread_mutex_unlock(&lock);
    return i < 8 ? S_OK : E_INVALIDARG;
}

HRESULT RevokeActiveObject(uint32_t cookie, void *reserved)
{
    (void)reserved;
    pthread_mutex_lock(&lock);
    void *unk = cookie >= 1 && cookie <= 8 && actives[cookie - 1].used ? actives[cookie - 1].unk : NULL;
    if (unk) actives[cookie - 1].used = 0;
    pthread_mutex_unlock(&lock);
    release(unk);
    return unk ? S_OK : E_INVALIDARG;
}

/* The class object (0) or active object (1) for clsid, with a reference for the caller. */
static void *registered(const GUID *clsid, int active)
{
    void *unk = NULL;
    pthread_mutex_lock(&lock);
    for (int i = 0; i < 8 && !unk; i++)
        if (active ? actives[i].used && same(&actives[i].clsid, clsid)
                   : classes[i].used && classes[i].fd >= 0 && same(&classes[i].clsid, clsid))
            unk = active ? actives[i].unk : classes[i].unk;
    addref(unk);
    pthread_mutex_unlock(&lock);
    return unk;
}

/* ---- the client channel */

typedef struct { uint16_t vt, r1, r2, r3; union { int32_t i4; float r4; double r8; int16_t b; void *p; int32_t scode; int64_t pad[2]; }; } VARIANT;
typedef struct { VARIANT *rgvarg; int32_t *rgdispidNamedArgs; uint32_t cArgs, cNamedArgs; } DISPPARAMS;
typedef struct {
    uint16_t wCode, wReserved;
    WCHAR *bstrSource, *bstrDescription, *bstrHelpFile;
    uint32_t dwHelpContext;
    void *pvReserved, *pfnDeferredFillIn;
    int32_t scode;
} EXCEPINFO;
enum { VT_EMPTY, VT_NULL, VT_I2, VT_I4, VT_R4, VT_R8, VT_DATE = 7, VT_BSTR, VT_DISPATCH, VT_ERROR, VT_BOOL, VT_UNKNOWN = 13 };
static const GUID IID_NULL;

/* Objects that clients hold, numbered from 1, shared by all connections. */
static void *objects[4096];
static int nobjects;

static int keep(void *p)
{
    pthread_mutex_lock(&lock);
    int n = nobjects < 4095 ? ++nobjects : 0;
    objects[n] = p;
    pthread_mutex_unlock(&lock);
    return n;
}

static void *object(const char *number)
{
    int n = atoi(number);
    pthread_mutex_lock(&lock);
    void *p = n > 0 && n <= nobjects ? objects[n] : NULL;
    pthread_mutex_unlock(&lock);
    return p;
}

/* value syntax: i4:5 r8:2.5 bool:true str:"text" obj:M unk:M empty null missing nothing */
static int parse_value(const char *s, VARIANT *v)
{
    memset(v, 0, sizeof *v);
    if (!strncmp(s, "i4:", 3)) v->vt = VT_I4, v->i4 = atoi(s + 3);
    else if (!strncmp(s, "r8:", 3)) v->vt = VT_R8, v->r8 = atof(s + 3);
    else if (!strncmp(s, "bool:", 5)) v->vt = VT_BOOL, v->b = strcmp(s + 5, "true") ? 0 : -1;
    else if (!strncmp(s, "obj:", 4) || !strncmp(s, "unk:", 4)) {
        v->vt = s[0] == 'o' ? VT_DISPATCH : VT_UNKNOWN;
        if (!(v->p = object(s + 4))) return 0;
    } else if (!strcmp(s, "nothing")) v->vt = VT_DISPATCH;
    else if (!strcmp(s, "empty")) v->vt = VT_EMPTY;
    else if (!strcmp(s, "null")) v->vt = VT_NULL;
    else if (!strcmp(s, "missing")) v->vt = VT_ERROR, v->scode = (int32_t)0x80020004; /* DISP_E_PARAMNOTFOUND */
    else if (!strncmp(s, "str:\"", 5)) {
        char *text = strdup(s + 5), *o = text;
        for (const char *c = s + 5; *c && *c != '"'; c++) *o++ = *c == '\\' && c[1] ? (*++c == 'n' ? '\n' : *c) : *c;
        *o = 0;
        v->vt = VT_BSTR, v->p = bstr(text);
        free(text);
    } else return 0;
    return 1;
}

static void print_text(FILE *out, const char *text)
{
    fputc('"', out);
    for (const char *c = text ? text : ""; *c; c++)
        if (*c == '"' || *c == '\\') fprintf(out, "\\%c", *c);
        else if (*c == '\n') fputs("\\n", out);
        else fputc(*c, out);
    fputc('"', out);
}

/* Prints the value and takes over what it holds: a string is freed, an object kept. */
static void print_value(FILE *out, VARIANT *v)
{
    char *text;
    switch (v->vt) {
    case VT_EMPTY: fputs("empty", out); break;
    case VT_NULL: fputs("null", out); break;
    case VT_I2: fprintf(out, "i4:%d", v->b); break;
    case VT_I4: fprintf(out, "i4:%d", v->i4); break;
    case VT_R4: fprintf(out, "r8:%.9g", v->r4); break;
    case VT_R8: fprintf(out, "r8:%.17g", v->r8); break;
    case VT_DATE: fprintf(out, "date:%.17g", v->r8); break;
    case VT_BOOL: fputs(v->b ? "bool:true" : "bool:false", out); break;
    case VT_ERROR: fprintf(out, "error:0x%08X", (uint32_t)v->scode); break;
    case VT_BSTR:
        fputs("str:", out);
        print_text(out, text = u8(v->p));
        free(text), free_bstr(v->p);
        break;
    case VT_DISPATCH:
    case VT_UNKNOWN:
        if (v->p) fprintf(out, "%s:%d", v->vt == VT_DISPATCH ? "obj" : "unk", keep(v->p));
        else fputs("nothing", out);
        break;
    default: fprintf(out, "vt:%d", v->vt);
    }
}

static void clear_arg(VARIANT *v)
{
    if (v->vt == VT_BSTR) free_bstr(v->p);
}

/* ` source="..." description="..."`, from two BSTRs that it frees. */
static void print_source(FILE *out, WCHAR *source, WCHAR *description)
{
    char *s = u8(source), *d = u8(description);
    fputs(" source=", out);
    print_text(out, s);
    fputs(" description=", out);
    print_text(out, d);
    free(s), free(d), free_bstr(source), free_bstr(description);
}

static void print_exception(FILE *out, EXCEPINFO *ex)
{
    fprintf(out, " scode=0x%08X", (uint32_t)ex->scode);
    print_source(out, ex->bstrSource, ex->bstrDescription);
    free_bstr(ex->bstrHelpFile);
}

/* After a failed call that is no Invoke: the thread's error info, taken as GetErrorInfo does. */
static void print_error_info(FILE *out)
{
    void *info = thread_error;
    WCHAR *source = NULL, *description = NULL;
    thread_error = NULL;
    if (!info) return;
    VCALL(info, 4, HRESULT (*)(void *, WCHAR **))(info, &source);
    VCALL(info, 5, HRESULT (*)(void *, WCHAR **))(info, &description);
    print_source(out, source, description);
    release(info);
}

typedef HRESULT (*GetIDsOfNames)(void *, const GUID *, WCHAR **, uint32_t, uint32_t, int32_t *);
typedef HRESULT (*Invoke)(void *, int32_t, const GUID *, uint32_t, uint16_t, DISPPARAMS *, VARIANT *, EXCEPINFO *, uint32_t *);

/* The ":=" of a named argument (Name:=value), or NULL for a positional one. */
static char *named_at(char *tok)
{
    char *eq = strstr(tok, ":="), *quote = strchr(tok, '"');
    return eq && (!quote || eq < quote) ? eq : NULL;
}

/* get/put/putref: GetIDsOfNames for the member and the named arguments, then Invoke. */
static void call(FILE *out, void *disp, int flags, char **tok, int ntok)
{
    WCHAR *names[33];
    int32_t ids[33], put_id = -3 /* DISPID_PROPERTYPUT */;
    VARIANT args[32];
    int nnamed = 0, npos = 0, put = flags & 12;
    if (ntok < 1 || ntok > 32 || (put && ntok != 2)) { fputs("hr 0x80070057", out); return; }
    for (int i = 1; i < ntok; i++) nnamed += named_at(tok[i]) ? 1 : 0;
    npos = ntok - 1 - nnamed;
    int ok = 1, named = 0, pos = 0;
    names[0] = bstr(tok[0]);
    for (int i = 1; i < ntok; i++) {
        char *eq = named_at(tok[i]);
        if (eq) {
            *eq = 0;
            names[1 + named] = bstr(tok[i]);
            ok &= parse_value(eq + 2, &args[named++]);
        } else ok &= parse_value(tok[i], &args[nnamed + npos - 1 - pos++]); /* positional, last first */
    }
    HRESULT hr = ok ? VCALL(disp, 5, GetIDsOfNames)(disp, &IID_NULL, names, 1 + nnamed, 0, ids) : E_INVALIDARG;
    if (hr >= 0) {
        DISPPARAMS params = {args, put ? &put_id : ids + 1, (uint32_t)(ntok - 1), (uint32_t)(put ? 1 : nnamed)};
        VARIANT result = {0};
        EXCEPINFO ex = {0};
        uint32_t argerr = 0;
        hr = VCALL(disp, 6, Invoke)(disp, ids[0], &IID_NULL, 0, (uint16_t)(put ? flags : 3), &params, put ? NULL : &result, &ex, &argerr);
        if (hr >= 0) {
            fputs("ok", out);
            if (!put) fputc(' ', out), print_value(out, &result);
        } else {
            fprintf(out, "hr 0x%08X", (uint32_t)hr);
            if (hr == DISP_E_EXCEPTION) print_exception(out, &ex);
        }
    } else fprintf(out, "hr 0x%08X", (uint32_t)hr);
    for (int i = 0; i <= nnamed; i++) free_bstr(names[i]);
    for (int i = 0; i < ntok - 1; i++) clear_arg(&args[i]);
}

/* next/skip/reset/clone on an IEnumVARIANT. */
static void enumerate(FILE *out, const char *verb, void *e, uint32_t count)
{
    VARIANT values[64];
    uint32_t fetched = 0;
    void *clone = NULL;
    HRESULT hr;
    SetErrorInfo(0, NULL);
    if (count > 64) count = 64;
    if (!strcmp(verb, "next")) hr = VCALL(e, 3, HRESULT (*)(void *, uint32_t, VARIANT *, uint32_t *))(e, count, values, &fetched);
    else if (!strcmp(verb, "skip")) hr = VCALL(e, 4, HRESULT (*)(void *, uint32_t))(e, count);
    else if (!strcmp(verb, "reset")) hr = VCALL(e, 5, HRESULT (*)(void *))(e);
    else hr = VCALL(e, 6, HRESULT (*)(void *, void **))(e, &clone);
    if (hr < 0) {
        fprintf(out, "hr 0x%08X", (uint32_t)hr);
        print_error_info(out);
        return;
    }
    fputs(hr == S_FALSE ? "s_false" : "ok", out);
    for (uint32_t i = 0; i < fetched && i < count; i++) fputc(' ', out), print_value(out, &values[i]);
    if (clone) fprintf(out, " unk:%d", keep(clone));
}

/* typeinfo: the type of an object as its IDispatch gives it, from the stand-in's own record. */
static void type_info(FILE *out, void *disp)
{
    uint32_t count = 0;
    void *ti = NULL;
    HRESULT hr = VCALL(disp, 3, HRESULT (*)(void *, uint32_t *))(disp, &count);
    if (hr >= 0 && count == 0) hr = TYPE_E_ELEMENTNOTFOUND;
    if (hr >= 0) hr = VCALL(disp, 4, HRESULT (*)(void *, uint32_t, uint32_t, void **))(disp, 0, 0, &ti);
    Info *t = hr >= 0 ? own(ti, ti_vtbl) : NULL;
    if (!t) {
        fprintf(out, "hr 0x%08X", (uint32_t)(hr < 0 ? hr : E_NOINTERFACE));
        release(ti);
        return;
    }
    char g[40];
    guid_text(&t->guid, g);
    fprintf(out, "ok %s %s ", t->name, g);
    for (int i = 0; i < t->nfuncs; i++) {
        size_t len = strcspn(t->funcs[i].names, " ");
        if (i && !strncmp(t->funcs[i - 1].names, t->funcs[i].names, len + 1)) continue; /* a put after its get */
        fprintf(out, "%s%.*s", i ? "," : "", (int)len, t->funcs[i].names);
    }
    fprintf(out, " %s", t->lib->loaded ? t->lib->loaded : "memory");
    release(ti);
}

/* Splits a request into words; a str:"..." value keeps its spaces. */
static int words(char *line, char **tok, int max)
{
    int n = 0;
    for (char *p = line; *p && n < max;) {
        while (*p == ' ') p++;
        if (!*p) break;
        tok[n++] = p;
        int quoted = 0;
        for (; *p && (quoted || *p != ' '); p++)
            if (*p == '"') quoted = !quoted;
            else if (*p == '\\' && quoted && p[1]) p++;
        if (*p) *p++ = 0;
    }
    return n;
}

static void request(FILE *out, const GUID *clsid, char *line)
{
    char *tok[40];
    int n = words(line, tok, 40);
    void *target = n > 1 ? object(tok[1]) : NULL;
    if (n == 1 && (!strcmp(tok[0], "create") || !strcmp(tok[0], "active"))) {
        int active = tok[0][0] == 'a';
        void *unk = registered(clsid, active), *factory = NULL, *made = NULL;
        HRESULT hr = !unk ? (active ? MK_E_UNAVAILABLE : REGDB_E_CLASSNOTREG)
                   : active ? S_OK : qi(unk, &IID_IClassFactory, &factory);
        if (hr >= 0 && factory)
            hr = VCALL(factory, 3, HRESULT (*)(void *, void *, const GUID *, void **))(factory, NULL, &IID_IDispatch, &made);
        if (hr >= 0 && !factory) made = unk, unk = NULL;
        release(factory), release(unk);
        if (hr < 0) fprintf(out, "hr 0x%08X", (uint32_t)hr);
        else fprintf(out, "ok obj:%d", keep(made));
    } else if (!target)
        fputs("hr 0x80004003", out); /* E_POINTER: no such object */
    else if (!strcmp(tok[0], "get")) call(out, target, 3, tok + 2, n - 2);
    else if (!strcmp(tok[0], "put")) call(out, target, 4, tok + 2, n - 2);
    else if (!strcmp(tok[0], "putref")) call(out, target, 8, tok + 2, n - 2);
    else if (!strcmp(tok[0], "typeinfo")) type_info(out, target);
    else if (!strcmp(tok[0], "next") || !strcmp(tok[0], "skip") || !strcmp(tok[0], "reset") || !strcmp(tok[0], "clone"))
        enumerate(out, tok[0], target, n > 2 ? (uint32_t)atoi(tok[2]) : 1);
    else if (!strcmp(tok[0], "release")) {
        pthread_mutex_lock(&lock);
        objects[atoi(tok[1])] = NULL;
        pthread_mutex_unlock(&lock);
        release(target);
        fputs("ok", out);
    } else fputs("hr 0x80070057", out);
}

/* One connection: a line in, a line out, on its own thread. */
static void *serve(void *arg)
{
    int fd = ((Peer *)arg)->fd;
    GUID clsid = ((Peer *)arg)->clsid;
    free(arg);
    struct ucred peer = {0};
    socklen_t len = sizeof peer;
    getsockopt(fd, SOL_SOCKET, SO_PEERCRED, &peer, &len);
    char line[65536];
    size_t have = 0;
    pthread_mutex_lock(&lock);
    for (int i = 0; i < 64; i++)
        if (!conns[i].fd) { conns[i] = (Peer){fd, clsid}; break; }
    pthread_mutex_unlock(&lock);
    for (;;) {
        ssize_t got = recv(fd, line + have, 1, 0);
        if (got < 0 && errno == EINTR) continue;
        if (got <= 0) break;
        if (line[have] != '\n') { have += have < sizeof line - 1; continue; }
        line[have] = 0;
        if (have && line[have - 1] == '\r') line[have - 1] = 0;
        have = 0;
        char *reply = NULL;
        size_t size = 0;
        FILE *out = open_memstream(&reply, &size);
        thread_client_pid = peer.pid;
        request(out, &clsid, line);
        thread_client_pid = 0;
        fputc('\n', out);
        fclose(out);
        for (size_t sent = 0; sent < size;) {
            ssize_t w = send(fd, reply + sent, size - sent, MSG_NOSIGNAL);
            if (w < 0 && errno == EINTR) continue;
            if (w <= 0) break;
            sent += (size_t)w;
        }
        free(reply);
    }
    pthread_mutex_lock(&lock);
    for (int i = 0; i < 64; i++)
        if (conns[i].fd == fd) conns[i].fd = 0;
    pthread_mutex_unlock(&lock);
    close(fd);
    return NULL;
}

static void *accept_loop(void *arg)
{
    Peer listener = *(Peer *)arg;
    free(arg);
    for (;;) {
        int fd = accept(listener.fd, NULL, NULL);
        if (fd < 0 && errno == EINTR) continue;
        if (fd < 0) break;
        Peer *peer = malloc(sizeof *peer);
        *peer = (Peer){fd, listener.clsid};
        pthread_t thread;
        if (pthread_create(&thread, NULL, serve, peer) == 0) pthread_detach(thread);
        else close(fd), free(peer);
    }
    close(listener.fd);
    return NULL;
}
