/* Stand-in for Windows' COM activation (ole32.dll), which Mono calls to create a [ComImport] class:
   a server registers a factory for its CLSID, and CoCreateInstance asks it for the object. */
#include <stdint.h>
#include <string.h>

typedef struct
{
    int32_t (*QueryInterface)(void *self, const void *iid, void **result);
    uint32_t (*AddRef)(void *self), (*Release)(void *self);
} **Unknown;

static char registered[16];
static Unknown (*factory)(void);

void RegisterFactory(const void *clsid, Unknown (*create)(void))
{
    memcpy(registered, clsid, 16);
    factory = create;
}

int32_t CoCreateInstance(const void *clsid, void *outer, uint32_t context, const void *iid, void **result)
{
    *result = 0;
    if (!factory || memcmp(clsid, registered, 16))
        return 0x80040154; /* REGDB_E_CLASSNOTREG */
    Unknown unknown = factory();
    int32_t hr = (*unknown)->QueryInterface(unknown, iid, result);
    (*unknown)->Release(unknown);
    return hr;
}
