/*
 * Stand-in for Event Tracing for Windows (ETW): the four ADVAPI32 functions that the library calls
 * (EventRegister, EventUnregister, EventSetInformation, EventWriteTransfer), for Linux, where ETW
 * does not exist. A trace session is simulated: ETW_SESSION lists the providers it enables, the
 * exported EnableProvider enables or disables one at run time, and what a session would receive
 * is appended as text lines to the file that ETW_LOG names.
 *
 * Build: gcc -shared -fPIC -o ADVAPI32.dll advapi32.c -lpthread, in a folder on LD_LIBRARY_PATH.
 */
#include <pthread.h>
#include <stdint.h>
#include <stdio.h>
#include <stdlib.h>
#include <string.h>

#define ERROR_SUCCESS 0u
#define ERROR_INVALID_HANDLE 6u
#define EVENT_CONTROL_CODE_DISABLE_PROVIDER 0u
#define EVENT_CONTROL_CODE_ENABLE_PROVIDER 1u
#define EventProviderSetTraits 2

typedef struct { uint32_t Data1; uint16_t Data2, Data3; uint8_t Data4[8]; } GUID;

typedef struct
{
    uint16_t Id;
    uint8_t Version, Channel, Level, Opcode;
    uint16_t Task;
    uint64_t Keyword;
} EVENT_DESCRIPTOR;

typedef struct { uint64_t Ptr; uint32_t Size; uint32_t Reserved; } EVENT_DATA_DESCRIPTOR;

typedef void (*PENABLECALLBACK)(const GUID *sourceId, uint32_t isEnabled, uint8_t level, uint64_t matchAnyKeyword,
                                uint64_t matchAllKeyword, void *filterData, void *callbackContext);

typedef struct Session
{
    GUID provider;
    int enabled;
    uint8_t level;
    uint64_t matchAny, matchAll;
    struct Session *next;
} Session;

typedef struct Registration
{
    uint64_t handle;
    GUID provider;
    PENABLECALLBACK callback;
    void *context;
    struct Registration *next;
} Registration;

static pthread_mutex_t lock = PTHREAD_MUTEX_INITIALIZER;
static Session *sessions;
static Registration *registrations;
static uint64_t lastHandle;
static int sessionRead;

static int parse_guid(const char *text, GUID *guid)
{
    unsigned int b[8];
    if (sscanf(text, "%8x-%4hx-%4hx-%2x%2x-%2x%2x%2x%2x%2x%2x", &guid->Data1, &guid->Data2, &guid->Data3,
               &b[0], &b[1], &b[2], &b[3], &b[4], &b[5], &b[6], &b[7]) != 11)
        return 0;
    for (int i = 0; i < 8; i++)
        guid->Data4[i] = (uint8_t)b[i];
    return 1;
}

static void format_guid(const GUID *g, char *out)
{
    sprintf(out, "%08x-%04x-%04x-%02x%02x-%02x%02x%02x%02x%02x%02x", g->Data1, g->Data2, g->Data3, g->Data4[0],
            g->Data4[1], g->Data4[2], g->Data4[3], g->Data4[4], g->Data4[5], g->Data4[6], g->Data4[7]);
}

/* Called with the lock held: the session entry of a provider, made on first use. */
static Session *find_session(const GUID *provider)
{
    if (!sessionRead)
    {
        sessionRead = 1;
        const char *text = getenv("ETW_SESSION");
        char *copy = strdup(text ? text : ""), *save = NULL;
        for (char *entry = strtok_r(copy, ";", &save); entry; entry = strtok_r(NULL, ";", &save))
        {
            Session s = {0};
            unsigned int level;
            if (!parse_guid(entry, &s.provider) ||
                sscanf(entry + 36, ":%u:%llx:%llx", &level, (unsigned long long *)&s.matchAny,
                       (unsigned long long *)&s.matchAll) != 3)
                continue;
            Session *added = malloc(sizeof *added);
            *added = s;
            added->enabled = 1;
            added->level = (uint8_t)level;
            added->next = sessions;
            sessions = added;
        }
        free(copy);
    }
    for (Session *s = sessions; s; s = s->next)
        if (memcmp(&s->provider, provider, sizeof(GUID)) == 0)
            return s;
    Session *added = calloc(1, sizeof *added);
    added->provider = *provider;
    added->next = sessions;
    sessions = added;
    return added;
}

static Registration *find_registration(uint64_t handle)
{
    for (Registration *r = registrations; r; r = r->next)
        if (r->handle == handle)
            return r;
    return NULL;
}

static FILE *open_log(void)
{
    const char *path = getenv("ETW_LOG");
    return path ? fopen(path, "a") : NULL;
}

uint32_t EventRegister(const GUID *providerId, PENABLECALLBACK callback, void *context, uint64_t *regHandle)
{
    pthread_mutex_lock(&lock);
    Registration *r = calloc(1, sizeof *r);
    r->handle = ++lastHandle;
    r->provider = *providerId;
    r->callback = callback;
    r->context = context;
    r->next = registrations;
    registrations = r;
    *regHandle = r->handle;
    Session *s = find_session(providerId);
    if (s->enabled && callback)
        callback(providerId, EVENT_CONTROL_CODE_ENABLE_PROVIDER, s->level, s->matchAny, s->matchAll, NULL, context);
    pthread_mutex_unlock(&lock);
    return ERROR_SUCCESS;
}

uint32_t EventUnregister(uint64_t regHandle)
{
    uint32_t result = ERROR_INVALID_HANDLE;
    pthread_mutex_lock(&lock);
    for (Registration **link = &registrations; *link; link = &(*link)->next)
    {
        if ((*link)->handle == regHandle)
        {
            Registration *r = *link;
            *link = r->next;
            free(r);
            result = ERROR_SUCCESS;
            break;
        }
    }
    pthread_mutex_unlock(&lock);
    return result;
}

uint32_t EventSetInformation(uint64_t regHandle, int infoClass, const void *information, uint32_t length)
{
    uint32_t result = ERROR_INVALID_HANDLE;
    pthread_mutex_lock(&lock);
    Registration *r = find_registration(regHandle);
    if (r)
    {
        result = ERROR_SUCCESS;
        FILE *log = infoClass == EventProviderSetTraits ? open_log() : NULL;
        if (log)
        {
            char guid[37];
            format_guid(&r->provider, guid);
            fprintf(log, "%s traits=", guid);
            for (uint32_t i = 0; i < length; i++)
                fprintf(log, "%02x", ((const uint8_t *)information)[i]);
            fputc('\n', log);
            fclose(log);
        }
    }
    pthread_mutex_unlock(&lock);
    return result;
}

uint32_t EventWriteTransfer(uint64_t regHandle, const EVENT_DESCRIPTOR *descriptor, const GUID *activityId,
                            const GUID *relatedActivityId, uint32_t count, const EVENT_DATA_DESCRIPTOR *data)
{
    uint32_t result = ERROR_INVALID_HANDLE;
    pthread_mutex_lock(&lock);
    Registration *r = find_registration(regHandle);
    if (r)
    {
        result = ERROR_SUCCESS;
        Session *s = find_session(&r->provider);
        int taken = s->enabled && (s->level == 0 || descriptor->Level <= s->level) &&
                    (descriptor->Keyword == 0 ||
                     ((descriptor->Keyword & s->matchAny) != 0 && (descriptor->Keyword & s->matchAll) == s->matchAll));
        FILE *log = taken ? open_log() : NULL;
        if (log)
        {
            char guid[37], activity[37] = "-", related[37] = "-";
            format_guid(&r->provider, guid);
            if (activityId)
                format_guid(activityId, activity);
            if (relatedActivityId)
                format_guid(relatedActivityId, related);
            fprintf(log, "%s id=%u version=%u channel=%u level=%u opcode=%u task=%u keyword=0x%llx activity=%s related=%s data=",
                    guid, descriptor->Id, descriptor->Version, descriptor->Channel, descriptor->Level, descriptor->Opcode,
                    descriptor->Task, (unsigned long long)descriptor->Keyword, activity, related);
            for (uint32_t i = 0; i < count; i++)
            {
                fprintf(log, "%s%u:", i ? "," : "", data[i].Reserved);
                for (uint32_t b = 0; b < data[i].Size; b++)
                    fprintf(log, "%02x", ((const uint8_t *)(uintptr_t)data[i].Ptr)[b]);
            }
            fputc('\n', log);
            fclose(log);
        }
    }
    pthread_mutex_unlock(&lock);
    return result;
}

/* A trace controller's part: enables (1) or disables (0) a provider, or sends another control code,
 * to every live registration of that provider. */
void EnableProvider(const GUID *providerId, uint32_t controlCode, uint8_t level, uint64_t matchAnyKeyword,
                    uint64_t matchAllKeyword)
{
    pthread_mutex_lock(&lock);
    Session *s = find_session(providerId);
    if (controlCode == EVENT_CONTROL_CODE_ENABLE_PROVIDER || controlCode == EVENT_CONTROL_CODE_DISABLE_PROVIDER)
    {
        s->enabled = controlCode == EVENT_CONTROL_CODE_ENABLE_PROVIDER;
        s->level = level;
        s->matchAny = matchAnyKeyword;
        s->matchAll = matchAllKeyword;
    }
    for (Registration *r = registrations; r; r = r->next)
        if (memcmp(&r->provider, providerId, sizeof(GUID)) == 0 && r->callback)
            r->callback(providerId, controlCode, level, matchAnyKeyword, matchAllKeyword, NULL, r->context);
    pthread_mutex_unlock(&lock);
}
