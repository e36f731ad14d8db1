/*
 * Stand-in for rstrtmgr.dll (Windows Restart Manager) on Linux: a plain replacement for the four
 * calls that WindowsUpdateFileLockInspector makes (RmStartSession, RmRegisterResources, RmGetList,
 * RmEndSession), so the project's code runs here. A session holds the files registered with it;
 * RmGetList reports the processes that have one of them open, found by reading the links in
 * /proc/<pid>/fd. Strings are UTF-16, as .NET marshals CharSet.Unicode.
 * Built by the tests project as librstrtmgr.dll.so.
 */
#include <ctype.h>
#include <dirent.h>
#include <limits.h>
#include <pthread.h>
#include <stdint.h>
#include <stdio.h>
#include <stdlib.h>
#include <string.h>
#include <time.h>
#include <unistd.h>

#define ERROR_SUCCESS 0
#define ERROR_INVALID_HANDLE 6
#define ERROR_MORE_DATA 234
#define RM_STATUS_RUNNING 1
#define FILETIME_UNIX_EPOCH 116444736000000000ULL

/* The marshalled layout of the inspector's RestartManagerProcessInfo (RM_PROCESS_INFO). */
typedef struct {
    int32_t dwProcessId;
    uint32_t startLow;
    uint32_t startHigh;
    uint16_t strAppName[256];
    uint16_t strServiceShortName[64];
    int32_t ApplicationType;
    uint32_t AppStatus;
    uint32_t TSSessionId;
    int32_t bRestartable;
} RM_PROCESS_INFO;

typedef struct {
    int open;
    size_t count;
    char **files;
} Session;

static pthread_mutex_t lock = PTHREAD_MUTEX_INITIALIZER;
static Session *sessions;
static size_t session_count;

static char *utf16_to_utf8(const uint16_t *text)
{
    size_t length = 0;
    while (text[length]) {
        length++;
    }
    char *out = malloc(length * 3 + 1), *p = out;
    for (size_t i = 0; i < length; i++) {
        uint32_t c = text[i];
        if (c >= 0xD800 && c < 0xDC00 && text[i + 1] >= 0xDC00 && text[i + 1] < 0xE000) {
            c = 0x10000 + ((c - 0xD800) << 10) + (text[++i] - 0xDC00);
        }
        if (c < 0x80) {
            *p++ = (char)c;
        } else if (c < 0x800) {
            *p++ = (char)(0xC0 | c >> 6);
            *p++ = (char)(0x80 | (c & 0x3F));
        } else if (c < 0x10000) {
            *p++ = (char)(0xE0 | c >> 12);
            *p++ = (char)(0x80 | ((c >> 6) & 0x3F));
            *p++ = (char)(0x80 | (c & 0x3F));
        } else {
            *p++ = (char)(0xF0 | c >> 18);
            *p++ = (char)(0x80 | ((c >> 12) & 0x3F));
            *p++ = (char)(0x80 | ((c >> 6) & 0x3F));
            *p++ = (char)(0x80 | (c & 0x3F));
        }
    }
    *p = 0;
    return out;
}

/* Names are ASCII process names; wider bytes are copied as they are. */
static void ascii_to_utf16(const char *text, uint16_t *out, size_t capacity)
{
    size_t n = 0;
    for (; text[n] && n + 1 < capacity; n++) {
        out[n] = (unsigned char)text[n];
    }
    out[n] = 0;
}

/* Callers hold the lock. A handle is the session's index plus one. */
static Session *find_session(uint32_t handle)
{
    return handle >= 1 && handle <= session_count && sessions[handle - 1].open ? &sessions[handle - 1] : NULL;
}

int RmStartSession(uint32_t *sessionHandle, int sessionFlags, uint16_t *sessionKey)
{
    (void)sessionFlags;
    pthread_mutex_lock(&lock);
    size_t index = 0;
    while (index < session_count && sessions[index].open) {
        index++;
    }
    if (index == session_count) {
        sessions = realloc(sessions, ++session_count * sizeof *sessions);
    }
    sessions[index] = (Session){ .open = 1 };
    *sessionHandle = (uint32_t)index + 1;
    pthread_mutex_unlock(&lock);

    char key[33];
    snprintf(key, sizeof key, "%016lx%016x", (unsigned long)getpid(), *sessionHandle);
    ascii_to_utf16(key, sessionKey, sizeof key);
    return ERROR_SUCCESS;
}

int RmRegisterResources(uint32_t sessionHandle, uint32_t fileCount, const uint16_t **fileNames,
    uint32_t applicationCount, const void *applications, uint32_t serviceCount, const uint16_t **serviceNames)
{
    (void)applicationCount, (void)applications, (void)serviceCount, (void)serviceNames;
    pthread_mutex_lock(&lock);
    Session *session = find_session(sessionHandle);
    if (!session) {
        pthread_mutex_unlock(&lock);
        return ERROR_INVALID_HANDLE;
    }
    session->files = realloc(session->files, (session->count + fileCount) * sizeof(char *));
    for (uint32_t i = 0; i < fileCount; i++) {
        /* Stored resolved, as the fd links under /proc name them. */
        char *name = utf16_to_utf8(fileNames[i]), *resolved = realpath(name, NULL);
        session->files[session->count++] = resolved ? resolved : name;
        if (resolved) {
            free(name);
        }
    }
    pthread_mutex_unlock(&lock);
    return ERROR_SUCCESS;
}

static int holds_file(const char *pid, const Session *session)
{
    char path[320], target[PATH_MAX + 1];
    snprintf(path, sizeof path, "/proc/%s/fd", pid);
    DIR *fds = opendir(path);
    if (!fds) {
        return 0;
    }
    int found = 0;
    struct dirent *fd;
    while (!found && (fd = readdir(fds))) {
        snprintf(path, sizeof path, "/proc/%s/fd/%s", pid, fd->d_name);
        ssize_t length = readlink(path, target, PATH_MAX);
        if (length <= 0) {
            continue;
        }
        target[length] = 0;
        for (size_t i = 0; i < session->count && !found; i++) {
            found = strcmp(target, session->files[i]) == 0;
        }
    }
    closedir(fds);
    return found;
}

/* Start time as a FILETIME: boot time (the real-time clock less the time since boot, as .NET
   computes it) plus starttime (field 22 of /proc/<pid>/stat, in clock ticks since boot). */
static uint64_t start_filetime(int pid)
{
    char path[64], line[1024];
    unsigned long long start = 0;
    snprintf(path, sizeof path, "/proc/%d/stat", pid);
    FILE *stat = fopen(path, "r");
    if (stat) {
        char *fields = fgets(line, sizeof line, stat) ? strrchr(line, ')') : NULL;
        /* After the name come the fields from 3 (state) on; starttime is the 20th of them. */
        for (int field = 3; fields && field <= 22; field++) {
            fields = strchr(fields + 1, ' ');
            if (fields && field == 22) {
                start = strtoull(fields + 1, NULL, 10);
            }
        }
        fclose(stat);
    }
    struct timespec now, since_boot;
    clock_gettime(CLOCK_REALTIME, &now);
    clock_gettime(CLOCK_BOOTTIME, &since_boot);
    int64_t boot = (now.tv_sec - since_boot.tv_sec) * 10000000LL + (now.tv_nsec - since_boot.tv_nsec) / 100;
    return FILETIME_UNIX_EPOCH + (uint64_t)boot + start * (10000000ULL / (unsigned long long)sysconf(_SC_CLK_TCK));
}

static void fill_info(int pid, RM_PROCESS_INFO *info)
{
    char path[64], name[64] = "";
    memset(info, 0, sizeof *info);
    info->dwProcessId = pid;
    uint64_t start = start_filetime(pid);
    info->startLow = (uint32_t)start;
    info->startHigh = (uint32_t)(start >> 32);
    snprintf(path, sizeof path, "/proc/%d/comm", pid);
    FILE *comm = fopen(path, "r");
    if (comm) {
        if (fgets(name, sizeof name, comm)) {
            name[strcspn(name, "\n")] = 0;
        }
        fclose(comm);
    }
    ascii_to_utf16(name, info->strAppName, 256);
    info->AppStatus = RM_STATUS_RUNNING;
}

int RmGetList(uint32_t sessionHandle, uint32_t *processInfoNeeded, uint32_t *processInfoCount,
    RM_PROCESS_INFO *processInfo, uint32_t *rebootReasons)
{
    pthread_mutex_lock(&lock);
    Session *session = find_session(sessionHandle);
    if (!session) {
        pthread_mutex_unlock(&lock);
        return ERROR_INVALID_HANDLE;
    }
    size_t owners = 0, capacity = 16;
    int *pids = malloc(capacity * sizeof *pids);
    DIR *proc = opendir("/proc");
    struct dirent *item;
    while (proc && (item = readdir(proc))) {
        if (isdigit((unsigned char)item->d_name[0]) && holds_file(item->d_name, session)) {
            if (owners == capacity) {
                pids = realloc(pids, (capacity *= 2) * sizeof *pids);
            }
            pids[owners++] = atoi(item->d_name);
        }
    }
    if (proc) {
        closedir(proc);
    }
    pthread_mutex_unlock(&lock);

    *rebootReasons = 0;
    *processInfoNeeded = (uint32_t)owners;
    int result = ERROR_SUCCESS;
    if (owners > *processInfoCount) {
        *processInfoCount = 0;
        result = ERROR_MORE_DATA;
    } else {
        for (size_t i = 0; i < owners; i++) {
            fill_info(pids[i], &processInfo[i]);
        }
        *processInfoCount = (uint32_t)owners;
    }
    free(pids);
    return result;
}

int RmEndSession(uint32_t sessionHandle)
{
    pthread_mutex_lock(&lock);
    Session *session = find_session(sessionHandle);
    if (session) {
        for (size_t i = 0; i < session->count; i++) {
            free(session->files[i]);
        }
        free(session->files);
        *session = (Session){ 0 };
    }
    pthread_mutex_unlock(&lock);
    return session ? ERROR_SUCCESS : ERROR_INVALID_HANDLE;
}
