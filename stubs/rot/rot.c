/*
 * Stand-in for the Windows Running Object Table calls that 003_Datev/src/Datev/Rot.cs (and the DATEV
 * office stand-in) make in oleaut32.dll: RegisterActiveObject, GetActiveObject and RevokeActiveObject.
 * The table lives in this process only and is keyed by CLSID; a registration holds a reference on the
 * object (AddRef/Release through its IUnknown vtable), and a lookup hands out a new reference to the
 * earliest object still registered under that CLSID. The simulator's config maps oleaut32.dll here.
 */
#include <stdint.h>
#include <string.h>
#include <pthread.h>

typedef struct { uint8_t bytes[16]; } GUID;
typedef struct IUnknown IUnknown;
typedef struct
{
    int32_t (*QueryInterface)(IUnknown *self, const GUID *iid, void **out);
    uint32_t (*AddRef)(IUnknown *self);
    uint32_t (*Release)(IUnknown *self);
} IUnknownVtbl;
struct IUnknown { const IUnknownVtbl *lpVtbl; };

#define S_OK 0u
#define E_INVALIDARG 0x80070057u
#define E_OUTOFMEMORY 0x8007000Eu
#define MK_E_UNAVAILABLE 0x800401E3u
#define TABLE_SIZE 64

static struct { uint32_t id; GUID clsid; IUnknown *object; } table[TABLE_SIZE];
static uint32_t last_id;
static pthread_mutex_t table_lock = PTHREAD_MUTEX_INITIALIZER;

uint32_t RegisterActiveObject(IUnknown *object, const GUID *clsid, uint32_t flags, uint32_t *registration)
{
    if (object == NULL || clsid == NULL || registration == NULL)
        return E_INVALIDARG;
    pthread_mutex_lock(&table_lock);
    for (int i = 0; i < TABLE_SIZE; i++)
    {
        if (table[i].id == 0)
        {
            object->lpVtbl->AddRef(object);
            table[i].id = ++last_id;
            table[i].clsid = *clsid;
            table[i].object = object;
            *registration = table[i].id;
            pthread_mutex_unlock(&table_lock);
            return S_OK;
        }
    }
    pthread_mutex_unlock(&table_lock);
    return E_OUTOFMEMORY;
}

uint32_t GetActiveObject(const GUID *clsid, void *reserved, IUnknown **object)
{
    uint32_t found = 0;
    *object = NULL;
    pthread_mutex_lock(&table_lock);
    for (int i = 0; i < TABLE_SIZE; i++)
    {
        if (table[i].id != 0 && (found == 0 || table[i].id < found) && memcmp(&table[i].clsid, clsid, sizeof(GUID)) == 0)
        {
            found = table[i].id;
            *object = table[i].object;
        }
    }
    if (*object != NULL)
        (*object)->lpVtbl->AddRef(*object);
    pthread_mutex_unlock(&table_lock);
    return *object != NULL ? S_OK : MK_E_UNAVAILABLE;
}

uint32_t RevokeActiveObject(uint32_t registration, void *reserved)
{
    IUnknown *object = NULL;
    pthread_mutex_lock(&table_lock);
    for (int i = 0; i < TABLE_SIZE; i++)
    {
        if (registration != 0 && table[i].id == registration)
        {
            object = table[i].object;
            table[i].id = 0;
        }
    }
    pthread_mutex_unlock(&table_lock);
    if (object == NULL)
        return E_INVALIDARG;
    object->lpVtbl->Release(object);
    return S_OK;
}
