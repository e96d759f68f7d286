/*
 * Stand-in for Windows' COM library (ole32.dll), which Mono asks for when a program creates a
 * COM class. Only the class the agent (008) creates is served: ADSystemInfo, as on a computer
 * that is in no domain, so each of its properties fails with ERROR_NO_SUCH_DOMAIN and the agent
 * falls back to what it has saved in its settings. Any other class is not registered.
 * Built and installed by .ci/setup-com.
 */
#include <string.h>

typedef unsigned int HRESULT;
typedef struct { unsigned int d1; unsigned short d2, d3; unsigned char d4[8]; } GUID;
typedef struct SystemInfo SystemInfo;
typedef struct { void *methods[12]; } SystemInfoMethods;
struct SystemInfo { const SystemInfoMethods *methods; };

#define S_OK 0u
#define E_NOINTERFACE 0x80004002u
#define E_NOTIMPL 0x80004001u
#define REGDB_E_CLASSNOTREG 0x80040154u
#define ERROR_NO_SUCH_DOMAIN_HRESULT 0x8007054Bu

static const GUID ClassId = { 0x50B6327F, 0xAFD1, 0x11D2, { 0x9C, 0xB9, 0x00, 0x00, 0xF8, 0x7A, 0x36, 0x9E } };
static const GUID InterfaceId = { 0x5BB11929, 0xAFD1, 0x11D2, { 0x9C, 0xB9, 0x00, 0x00, 0xF8, 0x7A, 0x36, 0x9E } };
static const GUID UnknownId = { 0x00000000, 0x0000, 0x0000, { 0xC0, 0, 0, 0, 0, 0, 0, 0x46 } };
static const GUID DispatchId = { 0x00020400, 0x0000, 0x0000, { 0xC0, 0, 0, 0, 0, 0, 0, 0x46 } };

static HRESULT QueryInterface(SystemInfo *self, const GUID *id, void **object)
{
    if (memcmp(id, &UnknownId, sizeof(GUID)) && memcmp(id, &DispatchId, sizeof(GUID))
        && memcmp(id, &InterfaceId, sizeof(GUID)))
    {
        *object = 0;
        return E_NOINTERFACE;
    }
    *object = self;
    return S_OK;
}

/* One object serves every caller and lives as long as the process. */
static unsigned int AddRef(SystemInfo *self) { return 1; }
static unsigned int Release(SystemInfo *self) { return 1; }
static HRESULT NotImplemented(void) { return E_NOTIMPL; }
static HRESULT NoDomain(SystemInfo *self, void **value) { *value = 0; return ERROR_NO_SUCH_DOMAIN_HRESULT; }

/* IUnknown, IDispatch, then IADsADSystemInfo's getters in their vtable order. */
static const SystemInfoMethods Methods = { {
    QueryInterface, AddRef, Release,
    NotImplemented, NotImplemented, NotImplemented, NotImplemented,
    NoDomain, NoDomain, NoDomain, NoDomain, NoDomain } };
static SystemInfo Instance = { &Methods };

HRESULT CoCreateInstance(const GUID *classId, void *outer, unsigned int context, const GUID *id, void **object)
{
    if (memcmp(classId, &ClassId, sizeof(GUID)))
    {
        *object = 0;
        return REGDB_E_CLASSNOTREG;
    }
    return QueryInterface(&Instance, id, object);
}
