/*
 * Stand-in for the Windows Filtering Platform user-mode API (fwpuclnt.dll) and for
 * ConvertInterfaceAliasToLuid (iphlpapi.dll), for running the service's kill switch off Windows.
 * It keeps the engine's state as WFP does for a dynamic session: a handle per open engine,
 * providers, sublayers and filters added inside a transaction and kept only when it commits,
 * an id per filter, and everything a session added dropped when its engine closes. It filters
 * no traffic; the committed filters are listed in $TMPDIR/wfp-filters.txt (id, then name).
 * Built by the service's build into libfwpuclnt.dll.so and libiphlpapi.dll.so.
 */
#include <net/if.h>
#include <pthread.h>
#include <stdint.h>
#include <stdio.h>
#include <stdlib.h>
#include <string.h>
#include <sys/stat.h>

#define ERROR_SUCCESS 0u
#define ERROR_FILE_NOT_FOUND 2u
#define ERROR_INVALID_HANDLE 6u
#define ERROR_INVALID_PARAMETER 87u
#define ERROR_NOT_FOUND 1168u
#define FWP_E_PROVIDER_NOT_FOUND 0x80320005u
#define FWP_E_SUBLAYER_NOT_FOUND 0x80320007u
#define FWP_E_ALREADY_EXISTS 0x80320009u
#define FWP_E_NO_TXN_IN_PROGRESS 0x8032000Du
#define FWP_E_TXN_IN_PROGRESS 0x8032000Eu
#define IF_TYPE_PROP_VIRTUAL 53ull
#define MAX_ENGINES 64

typedef uint16_t wchar;
typedef struct { uint32_t d1; uint16_t d2, d3; uint8_t d4[8]; } GUID;
typedef struct { wchar *name, *description; } FWPM_DISPLAY_DATA0;
typedef struct { uint32_t size; uint8_t *data; } FWP_BYTE_BLOB;
typedef struct { uint32_t type; uint64_t value; } FWP_VALUE0;
typedef struct { GUID sessionKey; FWPM_DISPLAY_DATA0 displayData; uint32_t flags, txnWaitTimeoutInMSec, processId; void *sid; wchar *username; int32_t kernelMode; } FWPM_SESSION0;
typedef struct { GUID providerKey; FWPM_DISPLAY_DATA0 displayData; uint32_t flags; FWP_BYTE_BLOB providerData; wchar *serviceName; } FWPM_PROVIDER0;
typedef struct { GUID subLayerKey; FWPM_DISPLAY_DATA0 displayData; uint32_t flags; GUID *providerKey; FWP_BYTE_BLOB providerData; uint16_t weight; } FWPM_SUBLAYER0;
typedef struct { uint32_t type; GUID filterTypeOrCalloutKey; } FWPM_ACTION0;
typedef struct {
    GUID filterKey; FWPM_DISPLAY_DATA0 displayData; uint32_t flags; GUID *providerKey; FWP_BYTE_BLOB providerData;
    GUID layerKey, subLayerKey; FWP_VALUE0 weight; uint32_t numFilterConditions; void *filterCondition;
    FWPM_ACTION0 action; union { uint64_t rawContext; GUID providerContextKey; }; void *reserved; uint64_t filterId; FWP_VALUE0 effectiveWeight;
} FWPM_FILTER0;

enum kind { PROVIDER, SUBLAYER, FILTER };
enum state { LIVE, ADDED_IN_TXN, GONE };
/* engine: the session that added it. */
typedef struct { enum kind kind; enum state state; int engine; GUID key; uint64_t id; char name[128]; } object;

static pthread_mutex_t lock = PTHREAD_MUTEX_INITIALIZER;
static struct { int open, in_txn; } engines[MAX_ENGINES];
static object *objects;
static size_t count, capacity;
static uint64_t next_filter_id = 1;

static int engine_of(void *handle)
{
    intptr_t i = (intptr_t)handle - 1;
    return i >= 0 && i < MAX_ENGINES && engines[i].open ? (int)i : -1;
}

static int visible(const object *o) { return o->state == LIVE || o->state == ADDED_IN_TXN; }

static object *find(enum kind kind, const GUID *key)
{
    for (size_t i = 0; i < count; i++)
        if (objects[i].kind == kind && visible(&objects[i]) && memcmp(&objects[i].key, key, sizeof(GUID)) == 0)
            return &objects[i];
    return NULL;
}

static object *add(int engine, enum kind kind, const GUID *key, const wchar *name)
{
    if (count == capacity) {
        capacity = capacity ? capacity * 2 : 32;
        objects = realloc(objects, capacity * sizeof(object));
    }
    object *o = &objects[count++];
    memset(o, 0, sizeof *o);
    o->kind = kind;
    o->engine = engine;
    o->key = *key;
    o->state = engines[engine].in_txn ? ADDED_IN_TXN : LIVE;
    for (size_t i = 0; name && name[i] && i < sizeof o->name - 1; i++)
        o->name[i] = name[i] < 128 ? (char)name[i] : '?';
    return o;
}

/* Writes the committed filters, one line each, for whoever wants to see what is engaged. */
static void snapshot(void)
{
    const char *dir = getenv("TMPDIR");
    char path[512];
    snprintf(path, sizeof path, "%s/wfp-filters.txt", dir && *dir ? dir : "/tmp");
    FILE *f = fopen(path, "w");
    if (!f) return;
    for (size_t i = 0; i < count; i++)
        if (objects[i].kind == FILTER && objects[i].state == LIVE)
            fprintf(f, "%llu\t%s\n", (unsigned long long)objects[i].id, objects[i].name);
    fclose(f);
}

/* Ends the engine's transaction: commit keeps what it added, abort drops it. */
static void end_txn(int engine, int commit)
{
    for (size_t i = 0; i < count; i++)
        if (objects[i].engine == engine && objects[i].state == ADDED_IN_TXN)
            objects[i].state = commit ? LIVE : GONE;
    engines[engine].in_txn = 0;
}

#define ENTER(handle) \
    pthread_mutex_lock(&lock); \
    int engine = engine_of(handle); \
    uint32_t rc = ERROR_SUCCESS; \
    if (engine < 0) { rc = ERROR_INVALID_HANDLE; goto out; }
#define LEAVE out: pthread_mutex_unlock(&lock); return rc;

uint32_t FwpmEngineOpen0(const wchar *serverName, uint32_t authnService, void *authIdentity,
                         const FWPM_SESSION0 *session, void **engineHandle)
{
    (void)serverName; (void)authnService; (void)authIdentity; (void)session;
    if (!engineHandle) return ERROR_INVALID_PARAMETER;
    pthread_mutex_lock(&lock);
    uint32_t rc = ERROR_NOT_FOUND;
    for (int i = 0; i < MAX_ENGINES; i++)
        if (!engines[i].open) {
            engines[i].open = 1;
            engines[i].in_txn = 0;
            *engineHandle = (void *)(intptr_t)(i + 1);
            rc = ERROR_SUCCESS;
            break;
        }
    pthread_mutex_unlock(&lock);
    return rc;
}

uint32_t FwpmEngineClose0(void *engineHandle)
{
    ENTER(engineHandle)
    if (engines[engine].in_txn) end_txn(engine, 0);
    /* Dynamic session: everything this engine added goes with it. */
    for (size_t i = 0; i < count; i++)
        if (objects[i].engine == engine) objects[i].state = GONE;
    engines[engine].open = 0;
    snapshot();
    LEAVE
}

uint32_t FwpmTransactionBegin0(void *engineHandle, uint32_t flags)
{
    (void)flags;
    ENTER(engineHandle)
    if (engines[engine].in_txn) rc = FWP_E_TXN_IN_PROGRESS;
    else engines[engine].in_txn = 1;
    LEAVE
}

uint32_t FwpmTransactionCommit0(void *engineHandle)
{
    ENTER(engineHandle)
    if (!engines[engine].in_txn) { rc = FWP_E_NO_TXN_IN_PROGRESS; goto out; }
    end_txn(engine, 1);
    snapshot();
    LEAVE
}

uint32_t FwpmTransactionAbort0(void *engineHandle)
{
    ENTER(engineHandle)
    if (!engines[engine].in_txn) rc = FWP_E_NO_TXN_IN_PROGRESS;
    else end_txn(engine, 0);
    LEAVE
}

uint32_t FwpmProviderAdd0(void *engineHandle, const FWPM_PROVIDER0 *provider, void *sd)
{
    (void)sd;
    ENTER(engineHandle)
    if (!provider) rc = ERROR_INVALID_PARAMETER;
    else if (find(PROVIDER, &provider->providerKey)) rc = FWP_E_ALREADY_EXISTS;
    else add(engine, PROVIDER, &provider->providerKey, provider->displayData.name);
    LEAVE
}


uint32_t FwpmSubLayerAdd0(void *engineHandle, const FWPM_SUBLAYER0 *subLayer, void *sd)
{
    (void)sd;
    ENTER(engineHandle)
    if (!subLayer) rc = ERROR_INVALID_PARAMETER;
    else if (subLayer->providerKey && !find(PROVIDER, subLayer->providerKey)) rc = FWP_E_PROVIDER_NOT_FOUND;
    else if (find(SUBLAYER, &subLayer->subLayerKey)) rc = FWP_E_ALREADY_EXISTS;
    else add(engine, SUBLAYER, &subLayer->subLayerKey, subLayer->displayData.name);
    LEAVE
}

uint32_t FwpmFilterAdd0(void *engineHandle, const FWPM_FILTER0 *filter, void *sd, uint64_t *id)
{
    (void)sd;
    ENTER(engineHandle)
    if (!filter || (filter->numFilterConditions && !filter->filterCondition)) { rc = ERROR_INVALID_PARAMETER; goto out; }
    if (filter->providerKey && !find(PROVIDER, filter->providerKey)) { rc = FWP_E_PROVIDER_NOT_FOUND; goto out; }
    if (!find(SUBLAYER, &filter->subLayerKey)) { rc = FWP_E_SUBLAYER_NOT_FOUND; goto out; }
    object *o = add(engine, FILTER, &filter->filterKey, filter->displayData.name);
    o->id = next_filter_id++;
    if (id) *id = o->id;
    if (!engines[engine].in_txn) snapshot();
    LEAVE
}

/* UTF-16 to UTF-8, enough for the paths and aliases the service passes. */
static void to_utf8(const wchar *s, char *out, size_t size)
{
    size_t n = 0;
    for (; *s && n + 4 < size; s++) {
        uint32_t c = *s;
        if (c >= 0xD800 && c < 0xDC00 && s[1] >= 0xDC00 && s[1] < 0xE000) { c = 0x10000 + ((c - 0xD800) << 10) + (s[1] - 0xDC00); s++; }
        if (c < 0x80) out[n++] = (char)c;
        else if (c < 0x800) { out[n++] = (char)(0xC0 | c >> 6); out[n++] = (char)(0x80 | (c & 0x3F)); }
        else if (c < 0x10000) { out[n++] = (char)(0xE0 | c >> 12); out[n++] = (char)(0x80 | (c >> 6 & 0x3F)); out[n++] = (char)(0x80 | (c & 0x3F)); }
        else { out[n++] = (char)(0xF0 | c >> 18); out[n++] = (char)(0x80 | (c >> 12 & 0x3F)); out[n++] = (char)(0x80 | (c >> 6 & 0x3F)); out[n++] = (char)(0x80 | (c & 0x3F)); }
    }
    out[n] = 0;
}

/* The app id is the file's path in lower case, UTF-16 with its terminator, as WFP's blob holds it. */
uint32_t FwpmGetAppIdFromFileName0(const wchar *fileName, FWP_BYTE_BLOB **appId)
{
    if (!fileName || !appId) return ERROR_INVALID_PARAMETER;
    char path[4096];
    struct stat st;
    to_utf8(fileName, path, sizeof path);
    if (stat(path, &st) != 0) return ERROR_FILE_NOT_FOUND;
    size_t len = 0;
    while (fileName[len]) len++;
    FWP_BYTE_BLOB *blob = malloc(sizeof *blob + (len + 1) * sizeof(wchar));
    wchar *data = (wchar *)(blob + 1);
    for (size_t i = 0; i <= len; i++)
        data[i] = fileName[i] >= 'A' && fileName[i] <= 'Z' ? fileName[i] + 32 : fileName[i];
    blob->size = (uint32_t)((len + 1) * sizeof(wchar));
    blob->data = (uint8_t *)data;
    *appId = blob;
    return ERROR_SUCCESS;
}

void FwpmFreeMemory0(void **p)
{
    if (!p) return;
    free(*p);
    *p = NULL;
}

/* The LUID of an interface of this machine: its index, with the virtual-interface type on top. */
uint32_t ConvertInterfaceAliasToLuid(const wchar *alias, uint64_t *luid)
{
    if (!alias || !luid) return ERROR_INVALID_PARAMETER;
    char name[IF_NAMESIZE * 4];
    to_utf8(alias, name, sizeof name);
    unsigned index = if_nametoindex(name);
    if (!index) return ERROR_NOT_FOUND;
    *luid = IF_TYPE_PROP_VIRTUAL << 48 | (uint64_t)index << 24;
    return ERROR_SUCCESS;
}
