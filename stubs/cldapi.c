/* Stand-in for the Windows Cloud Files API (cldapi.dll) and two kernel32 calls, CreateFileW and
 * GetFinalPathNameByHandleW, so the program runs under Mono off Windows. src/App.config maps both
 * DLL names here. It holds only the functions src/Mount.cs calls. Sync roots are kept in a table
 * in this process; placeholders are the plain files; a dehydrated file keeps its length and its
 * data becomes zeros. It never calls the provider's callbacks: the OS hydrating a placeholder on
 * open is not stood in for. Strings arrive as UTF-16, as CharSet.Unicode marshals them. */
#include <fcntl.h>
#include <limits.h>
#include <pthread.h>
#include <stdint.h>
#include <stdlib.h>
#include <string.h>
#include <sys/stat.h>
#include <unistd.h>

#define S_OK 0
#define E_INVALIDARG ((int32_t)0x80070057)
#define E_HANDLE ((int32_t)0x80070006)
#define E_PATH_NOT_FOUND ((int32_t)0x80070003)
#define E_NOT_UNDER_SYNC_ROOT ((int32_t)0x80070185)
#define E_MORE_DATA ((int32_t)0x800700EA)
#define INVALID_HANDLE ((intptr_t)-1)

typedef struct {
    uint32_t StructSize;
    uint16_t HydrationPrimary, HydrationModifier, PopulationPrimary, PopulationModifier;
    uint32_t InSync, HardLink, PlaceholderManagement;
} Policies;

typedef struct { char *path; Policies pol; int64_t key; } Root;

static pthread_mutex_t mu = PTHREAD_MUTEX_INITIALIZER;
static Root roots[64];
static int64_t lastKey;
/* Handles are slots of a ring of paths, offset so that no handle is a real descriptor. */
#define HANDLE_BASE 0x40000000
static char *handles[256];
static unsigned nextHandle;

static char *utf8(const uint16_t *s) {
    size_t n = 0;
    while (s[n]) n++;
    char *o = malloc(n * 3 + 1), *p = o;
    for (size_t i = 0; i < n; i++) {
        uint32_t c = s[i];
        if (c >= 0xD800 && c < 0xDC00 && i + 1 < n) c = 0x10000 + ((c - 0xD800) << 10) + (s[++i] - 0xDC00);
        if (c < 0x80) *p++ = c;
        else if (c < 0x800) { *p++ = 0xC0 | c >> 6; *p++ = 0x80 | (c & 63); }
        else if (c < 0x10000) { *p++ = 0xE0 | c >> 12; *p++ = 0x80 | (c >> 6 & 63); *p++ = 0x80 | (c & 63); }
        else { *p++ = 0xF0 | c >> 18; *p++ = 0x80 | (c >> 12 & 63); *p++ = 0x80 | (c >> 6 & 63); *p++ = 0x80 | (c & 63); }
    }
    *p = 0;
    return o;
}

/* Writes s as UTF-16 into out (room for cap units with the terminator); returns its length. */
static int utf16(const char *s, uint16_t *out, int cap) {
    int n = 0;
    const unsigned char *p = (const unsigned char *)s;
    while (*p) {
        uint32_t c = *p++;
        if (c >= 0xF0) { c = (c & 7) << 18; c |= (*p++ & 63) << 12; c |= (*p++ & 63) << 6; c |= *p++ & 63; }
        else if (c >= 0xE0) { c = (c & 15) << 12; c |= (*p++ & 63) << 6; c |= *p++ & 63; }
        else if (c >= 0xC0) { c = (c & 31) << 6; c |= *p++ & 63; }
        if (c >= 0x10000) {
            if (n + 1 < cap) { out[n] = 0xD800 + ((c - 0x10000) >> 10); out[n + 1] = 0xDC00 + ((c - 0x10000) & 1023); }
            n += 2;
        } else {
            if (n < cap) out[n] = c;
            n++;
        }
    }
    if (n < cap) out[n] = 0;
    return n;
}

static Root *find(const char *path) {
    for (int i = 0; i < 64; i++) if (roots[i].path && !strcmp(roots[i].path, path)) return &roots[i];
    return NULL;
}

/* The root that path lies at or under. */
static Root *covering(const char *path) {
    for (int i = 0; i < 64; i++) {
        size_t n = roots[i].path ? strlen(roots[i].path) : 0;
        if (n && !strncmp(roots[i].path, path, n) && (path[n] == 0 || path[n] == '/')) return &roots[i];
    }
    return NULL;
}

static char *handlePath(intptr_t h) {
    unsigned i = (unsigned)(h - HANDLE_BASE);
    return h >= HANDLE_BASE && i < 256 ? handles[i] : NULL;
}

int32_t CfRegisterSyncRoot(const uint16_t *path, const void *reg, const Policies *pol, int32_t flags) {
    struct stat st;
    char *p = utf8(path);
    if (stat(p, &st) || !S_ISDIR(st.st_mode)) { free(p); return E_PATH_NOT_FOUND; }
    pthread_mutex_lock(&mu);
    Root *r = find(p);
    for (int i = 0; !r && i < 64; i++) if (!roots[i].path) { r = &roots[i]; r->path = p; p = NULL; r->key = 0; }
    if (r) r->pol = *pol;
    pthread_mutex_unlock(&mu);
    free(p);
    return r ? S_OK : E_INVALIDARG;
}

int32_t CfUnregisterSyncRoot(const uint16_t *path) {
    char *p = utf8(path);
    pthread_mutex_lock(&mu);
    Root *r = find(p);
    if (r) { free(r->path); r->path = NULL; }
    pthread_mutex_unlock(&mu);
    free(p);
    return r ? S_OK : E_NOT_UNDER_SYNC_ROOT;
}

int32_t CfConnectSyncRoot(const uint16_t *path, const void *table, void *ctx, int32_t flags, int64_t *key) {
    char *p = utf8(path);
    pthread_mutex_lock(&mu);
    Root *r = find(p);
    if (r) *key = r->key = ++lastKey;
    pthread_mutex_unlock(&mu);
    free(p);
    return r ? S_OK : E_NOT_UNDER_SYNC_ROOT;
}

int32_t CfDisconnectSyncRoot(int64_t key) {
    int found = 0;
    pthread_mutex_lock(&mu);
    for (int i = 0; i < 64; i++) if (roots[i].path && key && roots[i].key == key) { roots[i].key = 0; found = 1; }
    pthread_mutex_unlock(&mu);
    return found ? S_OK : E_INVALIDARG;
}

/* Standard info: hydration policy at 8, population at 12, in-sync at 16, hard link at 20. */
int32_t CfGetSyncRootInfoByPath(const uint16_t *path, int32_t infoClass, void *buf, int32_t len, int32_t *ret) {
    char *p = utf8(path);
    pthread_mutex_lock(&mu);
    Root *r = covering(p);
    Policies pol;
    if (r) pol = r->pol;
    pthread_mutex_unlock(&mu);
    free(p);
    if (!r) return E_NOT_UNDER_SYNC_ROOT;
    if (infoClass != 1) return E_INVALIDARG;
    if (len < 24) return E_MORE_DATA;
    char *b = buf;
    memset(b, 0, 24);
    memcpy(b + 8, &pol.HydrationPrimary, 4);
    memcpy(b + 12, &pol.PopulationPrimary, 4);
    memcpy(b + 16, &pol.InSync, 4);
    memcpy(b + 20, &pol.HardLink, 4);
    *ret = 24;
    return S_OK;
}

int32_t CfConvertToPlaceholder(intptr_t h, const void *id, int32_t idLen, int32_t flags, void *usn, void *ov) {
    return handlePath(h) ? S_OK : E_HANDLE;
}

/* Zeroes len bytes from off (to the end when len is -1); the file keeps its length. */
int32_t CfDehydratePlaceholder(intptr_t h, int64_t off, int64_t len, int32_t flags, void *ov) {
    pthread_mutex_lock(&mu);
    char *p = handlePath(h);
    int fd = p ? open(p, O_WRONLY) : -1;
    pthread_mutex_unlock(&mu);
    if (fd < 0) return E_HANDLE;
    struct stat st;
    fstat(fd, &st);
    int64_t end = len < 0 || off + len > st.st_size ? st.st_size : off + len;
    static const char zeros[65536];
    int32_t hr = S_OK;
    for (int64_t at = off; at < end; ) {
        ssize_t n = pwrite(fd, zeros, end - at < 65536 ? end - at : 65536, at);
        if (n <= 0) { hr = E_INVALIDARG; break; }
        at += n;
    }
    close(fd);
    return hr;
}

intptr_t CreateFileW(const uint16_t *path, uint32_t acc, uint32_t share, void *sa, uint32_t disp, uint32_t flags, void *tmpl) {
    char *p = utf8(path);
    if (access(p, F_OK)) { free(p); return INVALID_HANDLE; }
    pthread_mutex_lock(&mu);
    unsigned i = nextHandle++ % 256;
    free(handles[i]);
    handles[i] = p;
    pthread_mutex_unlock(&mu);
    return HANDLE_BASE + i;
}

int32_t GetFinalPathNameByHandleW(intptr_t h, uint16_t *buf, int32_t len, int32_t flags) {
    char real[PATH_MAX];
    pthread_mutex_lock(&mu);
    char *p = handlePath(h);
    char *ok = p ? realpath(p, real) : NULL;
    pthread_mutex_unlock(&mu);
    if (!ok) return 0;
    int n = utf16(real, buf, len);
    return n < len ? n : n + 1;
}
