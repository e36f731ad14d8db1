/*
 * Stand-in for kernel32.dll on Linux: a plain replacement for the four Toolhelp calls that
 * WindowsUpdateProcessDrain makes (CreateToolhelp32Snapshot, Process32FirstW, Process32NextW,
 * CloseHandle), so the project's code runs here. The snapshot lists the real processes from
 * /proc: ids, parent ids (PPid in /proc/<pid>/status) and names (/proc/<pid>/comm).
 * Errors are reported through errno, which .NET reads as the last error, using Windows codes.
 * Built by the tests project as libkernel32.dll.so.
 */
#include <ctype.h>
#include <dirent.h>
#include <errno.h>
#include <stdint.h>
#include <stdio.h>
#include <stdlib.h>
#include <string.h>

#define TH32CS_SNAPPROCESS 0x00000002u
#define ERROR_NO_MORE_FILES 18
#define ERROR_BAD_LENGTH 24
#define ERROR_INVALID_PARAMETER 87

/* The layout the C# side declares for PROCESSENTRY32W; WCHAR is UTF-16. */
typedef struct {
    uint32_t dwSize;
    uint32_t cntUsage;
    uint32_t th32ProcessID;
    uintptr_t th32DefaultHeapID;
    uint32_t th32ModuleID;
    uint32_t cntThreads;
    uint32_t th32ParentProcessID;
    int32_t pcPriClassBase;
    uint32_t dwFlags;
    uint16_t szExeFile[260];
} PROCESSENTRY32W;

typedef struct {
    size_t count;
    size_t next;
    PROCESSENTRY32W entries[];
} Snapshot;

/* Decodes UTF-8 into at most capacity - 1 UTF-16 units plus a terminating zero. */
static void utf8_to_utf16(const char *text, uint16_t *out, size_t capacity)
{
    const unsigned char *s = (const unsigned char *)text;
    size_t n = 0;
    while (*s && n + 2 < capacity) {
        uint32_t c = *s++;
        int extra = c >= 0xF0 ? 3 : c >= 0xE0 ? 2 : c >= 0xC0 ? 1 : 0;
        c &= extra ? 0x3Fu >> extra : 0x7Fu;
        for (; extra > 0 && (*s & 0xC0) == 0x80; extra--) {
            c = (c << 6) | (*s++ & 0x3Fu);
        }
        if (c >= 0x10000) {
            c -= 0x10000;
            out[n++] = (uint16_t)(0xD800 + (c >> 10));
            out[n++] = (uint16_t)(0xDC00 + (c & 0x3FF));
        } else {
            out[n++] = (uint16_t)c;
        }
    }
    out[n] = 0;
}

static int read_entry(const char *pid, PROCESSENTRY32W *entry)
{
    char path[64], line[256];
    snprintf(path, sizeof path, "/proc/%s/status", pid);
    FILE *status = fopen(path, "r");
    if (!status) {
        return 0; /* the process exited while the list was read */
    }
    unsigned parent = 0;
    while (fgets(line, sizeof line, status)) {
        if (sscanf(line, "PPid: %u", &parent) == 1) {
            break;
        }
    }
    fclose(status);

    char name[64] = "";
    snprintf(path, sizeof path, "/proc/%s/comm", pid);
    FILE *comm = fopen(path, "r");
    if (comm) {
        if (fgets(name, sizeof name, comm)) {
            name[strcspn(name, "\n")] = 0;
        }
        fclose(comm);
    }

    memset(entry, 0, sizeof *entry);
    entry->dwSize = sizeof *entry;
    entry->th32ProcessID = (uint32_t)strtoul(pid, NULL, 10);
    entry->th32ParentProcessID = parent;
    entry->cntThreads = 1;
    utf8_to_utf16(name, entry->szExeFile, 260);
    return 1;
}

void *CreateToolhelp32Snapshot(uint32_t flags, uint32_t processId)
{
    (void)processId;
    if (!(flags & TH32CS_SNAPPROCESS)) {
        errno = ERROR_INVALID_PARAMETER;
        return (void *)-1;
    }
    DIR *proc = opendir("/proc");
    if (!proc) {
        return (void *)-1;
    }
    size_t capacity = 256;
    Snapshot *snapshot = malloc(sizeof *snapshot + capacity * sizeof(PROCESSENTRY32W));
    snapshot->count = 0;
    snapshot->next = 0;
    struct dirent *item;
    while ((item = readdir(proc))) {
        if (!isdigit((unsigned char)item->d_name[0])) {
            continue;
        }
        if (snapshot->count == capacity) {
            capacity *= 2;
            snapshot = realloc(snapshot, sizeof *snapshot + capacity * sizeof(PROCESSENTRY32W));
        }
        snapshot->count += read_entry(item->d_name, &snapshot->entries[snapshot->count]);
    }
    closedir(proc);
    return snapshot;
}

static int copy_next(Snapshot *snapshot, PROCESSENTRY32W *entry)
{
    if (entry->dwSize < sizeof *entry) {
        errno = ERROR_BAD_LENGTH;
        return 0;
    }
    if (snapshot->next >= snapshot->count) {
        errno = ERROR_NO_MORE_FILES;
        return 0;
    }
    *entry = snapshot->entries[snapshot->next++];
    return 1;
}

int Process32FirstW(void *snapshot, PROCESSENTRY32W *entry)
{
    ((Snapshot *)snapshot)->next = 0;
    return copy_next(snapshot, entry);
}

int Process32NextW(void *snapshot, PROCESSENTRY32W *entry)
{
    return copy_next(snapshot, entry);
}

/* Only snapshot handles reach this stand-in. */
int CloseHandle(void *handle)
{
    free(handle);
    return 1;
}
