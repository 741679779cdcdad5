/*
 * Stand-in for the Windows Credential Manager functions of advapi32.dll that
 * src/Api/CredentialStore.cs calls through DllImport: CredReadW, CredWriteW,
 * CredDeleteW and CredFree. Those don't exist on Linux; built as
 * libadvapi32.dll.so (on LD_LIBRARY_PATH or beside the test assembly), .NET
 * loads this for DllImport("advapi32.dll"), so the tests sign in through the
 * real CredentialStore.
 *
 * Credentials live in this process's memory only, a list keyed by type and
 * target name, and are gone when it exits. Same ABI as Windows x64: the
 * CREDENTIALW layout, 32-bit BOOL and DWORD, and UTF-16 strings (uint16_t,
 * because wchar_t is 32-bit here while .NET marshals CharSet.Unicode as
 * UTF-16). Where Windows would SetLastError, this sets errno, which is what
 * .NET reads back for SetLastError = true on Linux.
 *
 *   gcc -shared -fPIC -O2 -Wall -pthread -o libadvapi32.dll.so advapi32.c
 */
#include <errno.h>
#include <pthread.h>
#include <stdint.h>
#include <stdlib.h>
#include <string.h>

#define ERROR_NOT_ENOUGH_MEMORY 8
#define ERROR_INVALID_PARAMETER 87
#define ERROR_NOT_FOUND 1168

typedef struct {
    uint32_t Flags;
    uint32_t Type;
    uint16_t *TargetName;
    uint16_t *Comment;
    uint32_t LastWritten[2]; /* FILETIME */
    uint32_t CredentialBlobSize;
    uint8_t *CredentialBlob;
    uint32_t Persist;
    uint32_t AttributeCount;
    void *Attributes;
    uint16_t *TargetAlias;
    uint16_t *UserName;
} CREDENTIALW;

typedef struct Entry {
    struct Entry *next;
    uint32_t type;
    uint32_t persist;
    uint16_t *target;
    uint8_t *blob;
    uint32_t blob_size;
} Entry;

static Entry *entries;
/* xunit runs test classes in parallel, so calls may come from several threads. */
static pthread_mutex_t lock = PTHREAD_MUTEX_INITIALIZER;

static size_t wlen(const uint16_t *s) {
    size_t n = 0;
    while (s[n]) n++;
    return n;
}

/* Target names compare without letter case, as Windows does (ASCII is enough here). */
static int wsame(const uint16_t *a, const uint16_t *b) {
    for (;; a++, b++) {
        uint16_t x = *a >= 'A' && *a <= 'Z' ? *a + 32 : *a;
        uint16_t y = *b >= 'A' && *b <= 'Z' ? *b + 32 : *b;
        if (x != y) return 0;
        if (!x) return 1;
    }
}

static Entry **find(const uint16_t *target, uint32_t type) {
    Entry **at = &entries;
    while (*at && !((*at)->type == type && wsame((*at)->target, target))) at = &(*at)->next;
    return at;
}

static int fail(int error) {
    errno = error;
    return 0;
}

int CredWriteW(const CREDENTIALW *credential, uint32_t flags) {
    (void)flags;
    if (!credential || !credential->TargetName || (credential->CredentialBlobSize && !credential->CredentialBlob))
        return fail(ERROR_INVALID_PARAMETER);

    size_t target_bytes = (wlen(credential->TargetName) + 1) * sizeof(uint16_t);
    uint16_t *target = malloc(target_bytes);
    uint8_t *blob = malloc(credential->CredentialBlobSize ? credential->CredentialBlobSize : 1);
    if (!target || !blob) {
        free(target);
        free(blob);
        return fail(ERROR_NOT_ENOUGH_MEMORY);
    }
    memcpy(target, credential->TargetName, target_bytes);
    memcpy(blob, credential->CredentialBlob, credential->CredentialBlobSize);

    pthread_mutex_lock(&lock);
    Entry **at = find(target, credential->Type);
    Entry *entry = *at;
    if (entry) {
        free(entry->target);
        free(entry->blob);
    } else if ((entry = calloc(1, sizeof *entry))) {
        *at = entry;
    }
    if (entry) {
        entry->type = credential->Type;
        entry->persist = credential->Persist;
        entry->target = target;
        entry->blob = blob;
        entry->blob_size = credential->CredentialBlobSize;
    }
    pthread_mutex_unlock(&lock);
    if (!entry) {
        free(target);
        free(blob);
        return fail(ERROR_NOT_ENOUGH_MEMORY);
    }
    return 1;
}

/* The answer is one allocation (struct, then target name, then blob), so CredFree is one free. */
int CredReadW(const uint16_t *target, uint32_t type, uint32_t flags, CREDENTIALW **credential) {
    (void)flags;
    if (!target || !credential) return fail(ERROR_INVALID_PARAMETER);

    pthread_mutex_lock(&lock);
    Entry *entry = *find(target, type);
    CREDENTIALW *out = NULL;
    if (entry) {
        size_t target_bytes = (wlen(entry->target) + 1) * sizeof(uint16_t);
        out = calloc(1, sizeof *out + target_bytes + entry->blob_size);
        if (out) {
            out->Type = entry->type;
            out->Persist = entry->persist;
            out->TargetName = (uint16_t *)(out + 1);
            memcpy(out->TargetName, entry->target, target_bytes);
            out->CredentialBlobSize = entry->blob_size;
            out->CredentialBlob = entry->blob_size ? (uint8_t *)out->TargetName + target_bytes : NULL;
            memcpy((uint8_t *)out->TargetName + target_bytes, entry->blob, entry->blob_size);
        }
    }
    pthread_mutex_unlock(&lock);
    if (!entry) return fail(ERROR_NOT_FOUND);
    if (!out) return fail(ERROR_NOT_ENOUGH_MEMORY);
    *credential = out;
    return 1;
}

int CredDeleteW(const uint16_t *target, uint32_t type, uint32_t flags) {
    (void)flags;
    if (!target) return fail(ERROR_INVALID_PARAMETER);

    pthread_mutex_lock(&lock);
    Entry **at = find(target, type);
    Entry *entry = *at;
    if (entry) *at = entry->next;
    pthread_mutex_unlock(&lock);
    if (!entry) return fail(ERROR_NOT_FOUND);
    free(entry->target);
    free(entry->blob);
    free(entry);
    return 1;
}

void CredFree(void *buffer) {
    free(buffer);
}
