/* Stand-in for the Windows system libraries (kernel32, user32, shell32) that the launcher calls, for running it under
   Mono on Linux. Each entry point does the Linux equivalent of what Windows does; dllmap entries in the programs'
   .config files (build/App.config, stubs/win32/Velopack.dll.config) route the unchanged DllImports here.
   Built by the build (see build/OZL.props) with the C compiler.

   Conventions, as Mono 6.8 marshals the calls on Linux:
   - strings declared CharSet.Unicode arrive as UTF-16 (uint16_t); Ansi strings as UTF-8 (char);
   - a file handle is a file descriptor: Mono's own FileStream.SafeFileHandle holds the descriptor, so handles from
     FileStream and from CreateFile below are interchangeable;
   - a process handle is a pidfd (it pins the process: its pid cannot be reused while the handle is open);
   - a named pipe handle is a socket descriptor: Mono's NamedPipeServer/ClientStream are Unix domain sockets, and
     SafePipeHandle holds the socket's descriptor;
   - for SetLastError=true Mono takes errno right after the call as Marshal.GetLastWin32Error(), so failures set errno
     to the Windows error code;
   - LoadLibraryEx of a file named steam_api64.dll loads libsteam_api64.so from the same folder (the Steam stand-in). */
#define _GNU_SOURCE
#include <stdint.h>
#include <stdlib.h>
#include <string.h>
#include <strings.h>
#include <stdio.h>
#include <errno.h>
#include <fcntl.h>
#include <unistd.h>
#include <dlfcn.h>
#include <poll.h>
#include <signal.h>
#include <time.h>
#include <sys/stat.h>
#include <sys/syscall.h>
#include <sys/socket.h>

typedef int32_t BOOL;
typedef struct { uint32_t low, high; } FILETIME;

enum { ERROR_FILE_NOT_FOUND = 2, ERROR_PATH_NOT_FOUND = 3, ERROR_ACCESS_DENIED = 5, ERROR_INVALID_HANDLE = 6, ERROR_NOT_ENOUGH_MEMORY = 8,
       ERROR_GEN_FAILURE = 31, ERROR_FILE_EXISTS = 80, ERROR_INVALID_PARAMETER = 87, ERROR_INSUFFICIENT_BUFFER = 122,
       ERROR_MOD_NOT_FOUND = 126, ERROR_PROC_NOT_FOUND = 127, ERROR_BAD_EXE_FORMAT = 193, ERROR_FILENAME_EXCED_RANGE = 206,
       ERROR_CANT_RESOLVE_FILENAME = 1921 };
#define UNIX_EPOCH_FILETIME 116444736000000000ULL

/* Windows error code for the current errno; sets errno to it (what Mono hands to Marshal.GetLastWin32Error). */
static int fail_errno(void) {
    int e = errno, code;
    switch (e) {
    case ENOENT: code = ERROR_FILE_NOT_FOUND; break;
    case ENOTDIR: code = ERROR_PATH_NOT_FOUND; break;
    case EACCES: case EPERM: case EISDIR: case EROFS: code = ERROR_ACCESS_DENIED; break;
    case EBADF: code = ERROR_INVALID_HANDLE; break;
    case ENOMEM: code = ERROR_NOT_ENOUGH_MEMORY; break;
    case EEXIST: code = ERROR_FILE_EXISTS; break;
    case ENAMETOOLONG: code = ERROR_FILENAME_EXCED_RANGE; break;
    case ELOOP: code = ERROR_CANT_RESOLVE_FILENAME; break;
    case ESRCH: case EINVAL: code = ERROR_INVALID_PARAMETER; break;
    default: code = ERROR_GEN_FAILURE; break;
    }
    errno = code;
    return 0;
}
static int fail(int code) { errno = code; return 0; }

/* UTF-16 (from Mono) to a malloc'd UTF-8 string. */
static char *utf8(const uint16_t *s) {
    size_t n = 0; while (s[n]) n++;
    char *out = malloc(n * 3 + 1), *p = out;
    if (!out) return NULL;
    for (size_t i = 0; i < n; i++) {
        uint32_t c = s[i];
        if (c >= 0xD800 && c < 0xDC00 && i + 1 < n && s[i + 1] >= 0xDC00 && s[i + 1] < 0xE000) c = 0x10000 + ((c - 0xD800) << 10) + (s[++i] - 0xDC00);
        if (c < 0x80) *p++ = (char)c;
        else if (c < 0x800) { *p++ = (char)(0xC0 | c >> 6); *p++ = (char)(0x80 | (c & 0x3F)); }
        else if (c < 0x10000) { *p++ = (char)(0xE0 | c >> 12); *p++ = (char)(0x80 | (c >> 6 & 0x3F)); *p++ = (char)(0x80 | (c & 0x3F)); }
        else { *p++ = (char)(0xF0 | c >> 18); *p++ = (char)(0x80 | (c >> 12 & 0x3F)); *p++ = (char)(0x80 | (c >> 6 & 0x3F)); *p++ = (char)(0x80 | (c & 0x3F)); }
    }
    *p = 0;
    return out;
}

/* UTF-8 to UTF-16 into out (capacity cap units, may be NULL); returns the length in UTF-16 units without the NUL. */
static uint32_t utf16(const char *s, uint16_t *out, uint32_t cap) {
    const unsigned char *p = (const unsigned char *)s; uint32_t n = 0;
    while (*p) {
        uint32_t c = *p++;
        if (c >= 0xF0 && p[0] && p[1] && p[2]) { c = (c & 0x07) << 18 | (p[0] & 0x3F) << 12 | (p[1] & 0x3F) << 6 | (p[2] & 0x3F); p += 3; }
        else if (c >= 0xE0 && p[0] && p[1]) { c = (c & 0x0F) << 12 | (p[0] & 0x3F) << 6 | (p[1] & 0x3F); p += 2; }
        else if (c >= 0xC0 && p[0]) { c = (c & 0x1F) << 6 | (p[0] & 0x3F); p += 1; }
        if (c >= 0x10000) {
            if (out && n + 1 < cap) { out[n] = (uint16_t)(0xD800 + ((c - 0x10000) >> 10)); out[n + 1] = (uint16_t)(0xDC00 + ((c - 0x10000) & 0x3FF)); }
            n += 2;
        } else { if (out && n < cap) out[n] = (uint16_t)c; n++; }
    }
    return n;
}

/* Windows string-out convention: fits → copy with NUL, return length without NUL; else return the size needed with NUL. */
static uint32_t put_string(const char *s, uint16_t *buffer, uint32_t size) {
    uint32_t n = utf16(s, NULL, 0);
    if (n + 1 > size || !buffer) return n + 1;
    utf16(s, buffer, size); buffer[n] = 0;
    return n;
}

static FILETIME filetime(uint64_t value) { FILETIME f = { (uint32_t)value, (uint32_t)(value >> 32) }; return f; }
static uint64_t unix_filetime(struct timespec t) { return UNIX_EPOCH_FILETIME + (uint64_t)t.tv_sec * 10000000ULL + (uint64_t)t.tv_nsec / 100; }

/* ---------------------------------------------------------------- memory */

typedef struct { uint32_t dwLength, dwMemoryLoad; uint64_t ullTotalPhys, ullAvailPhys, ullTotalPageFile, ullAvailPageFile, ullTotalVirtual, ullAvailVirtual, ullAvailExtendedVirtual; } MEMORYSTATUSEX;

static uint64_t meminfo(const char *text, const char *key) {
    const char *p = strstr(text, key);
    return p ? strtoull(p + strlen(key), NULL, 10) * 1024 : 0;
}

/* kernel32!GlobalMemoryStatusEx: physical memory from /proc/meminfo (MemTotal, MemAvailable), the commit limit as
   physical plus swap, the virtual address space of a 64-bit process (47 bits on x86-64) less what this process maps. */
BOOL ozl_GlobalMemoryStatusEx(MEMORYSTATUSEX *s) {
    if (!s || s->dwLength != sizeof(MEMORYSTATUSEX)) return fail(ERROR_INVALID_PARAMETER);
    char text[8192], status[8192]; size_t n;
    FILE *f = fopen("/proc/meminfo", "r"); if (!f) return fail_errno();
    n = fread(text, 1, sizeof text - 1, f); fclose(f); text[n] = 0;
    f = fopen("/proc/self/status", "r"); if (!f) return fail_errno();
    n = fread(status, 1, sizeof status - 1, f); fclose(f); status[n] = 0;
    uint64_t total = meminfo(text, "MemTotal:"), avail = meminfo(text, "MemAvailable:"), swap = meminfo(text, "SwapTotal:"), swapFree = meminfo(text, "SwapFree:");
    if (!total) return fail(ERROR_GEN_FAILURE);
    s->ullTotalPhys = total; s->ullAvailPhys = avail;
    s->dwMemoryLoad = (uint32_t)((total - avail) * 100 / total);
    s->ullTotalPageFile = total + swap; s->ullAvailPageFile = avail + swapFree;
    s->ullTotalVirtual = 0x7FFFFFFFF000ULL; s->ullAvailVirtual = s->ullTotalVirtual - meminfo(status, "VmSize:");
    s->ullAvailExtendedVirtual = 0;
    return 1;
}

/* ---------------------------------------------------------------- files */

typedef struct { uint32_t attributes; FILETIME creation, access, write; uint32_t volume, sizeHigh, sizeLow, links, indexHigh, indexLow; } BY_HANDLE_FILE_INFORMATION;

/* kernel32!CreateFile: open(2). No access rights (e.g. only DELETE or attribute reads) opens an O_PATH descriptor;
   FILE_FLAG_OPEN_REPARSE_POINT opens a symlink itself; directories open only with FILE_FLAG_BACKUP_SEMANTICS.
   Linux has no mandatory share modes, so the share argument has no effect. */
intptr_t ozl_CreateFileW(const uint16_t *path, uint32_t access, uint32_t share, void *security, uint32_t disposition, uint32_t flags, void *template_file) {
    (void)share; (void)security; (void)template_file;
    const uint32_t read = 0x80000000u | 0x10000000u | 0x0001u, write = 0x40000000u | 0x10000000u | 0x0002u | 0x0004u;
    int o = O_CLOEXEC, fd;
    if (!path) { fail(ERROR_INVALID_PARAMETER); return -1; }
    if (access & read) o |= (access & write) ? O_RDWR : O_RDONLY; else if (access & write) o |= O_WRONLY; else o |= O_PATH;
    switch (disposition) {
    case 1: o |= O_CREAT | O_EXCL; break;      /* CREATE_NEW */
    case 2: o |= O_CREAT | O_TRUNC; break;     /* CREATE_ALWAYS */
    case 3: break;                             /* OPEN_EXISTING */
    case 4: o |= O_CREAT; break;               /* OPEN_ALWAYS */
    case 5: o |= O_TRUNC; break;               /* TRUNCATE_EXISTING */
    default: fail(ERROR_INVALID_PARAMETER); return -1;
    }
    if ((o & O_CREAT) && (o & O_PATH)) o = (o & ~O_PATH) | O_RDONLY;
    if (flags & 0x00200000u) o |= O_NOFOLLOW;  /* FILE_FLAG_OPEN_REPARSE_POINT */
    char *p = utf8(path); if (!p) { fail(ERROR_NOT_ENOUGH_MEMORY); return -1; }
    fd = open(p, o, 0666);
    if (fd < 0 && errno == ELOOP && (o & O_NOFOLLOW) && !(o & O_PATH)) fd = open(p, (o & ~(O_RDONLY | O_WRONLY | O_RDWR | O_TRUNC)) | O_PATH);
    free(p);
    if (fd < 0) { fail_errno(); return -1; }
    struct stat st;
    if (fstat(fd, &st) == 0 && S_ISDIR(st.st_mode) && !(flags & 0x02000000u)) { close(fd); fail(ERROR_ACCESS_DENIED); return -1; }
    return fd;
}

/* kernel32!GetFileInformationByHandle: fstat. The volume serial is the device number, the file index the inode;
   a symlink reports FILE_ATTRIBUTE_REPARSE_POINT, a file nobody may write FILE_ATTRIBUTE_READONLY. */
BOOL ozl_GetFileInformationByHandle(intptr_t handle, BY_HANDLE_FILE_INFORMATION *info) {
    struct statx sx;
    if (!info) return fail(ERROR_INVALID_PARAMETER);
    if (statx((int)handle, "", AT_EMPTY_PATH | AT_SYMLINK_NOFOLLOW, STATX_BASIC_STATS | STATX_BTIME, &sx) != 0) return fail_errno();
    uint32_t a = 0;
    if (S_ISDIR(sx.stx_mode)) a |= 0x10;
    if (S_ISLNK(sx.stx_mode)) a |= 0x400;
    if (!(sx.stx_mode & 0222)) a |= 0x1;
    info->attributes = a ? a : 0x80;
    struct timespec b = { (sx.stx_mask & STATX_BTIME) ? sx.stx_btime.tv_sec : sx.stx_ctime.tv_sec, (sx.stx_mask & STATX_BTIME) ? sx.stx_btime.tv_nsec : sx.stx_ctime.tv_nsec };
    struct timespec at = { sx.stx_atime.tv_sec, sx.stx_atime.tv_nsec }, mt = { sx.stx_mtime.tv_sec, sx.stx_mtime.tv_nsec };
    info->creation = filetime(unix_filetime(b)); info->access = filetime(unix_filetime(at)); info->write = filetime(unix_filetime(mt));
    uint64_t dev = ((uint64_t)sx.stx_dev_major << 32) | sx.stx_dev_minor;
    info->volume = (uint32_t)(dev ^ (dev >> 32));
    info->sizeHigh = (uint32_t)(sx.stx_size >> 32); info->sizeLow = (uint32_t)sx.stx_size;
    info->links = sx.stx_nlink;
    info->indexHigh = (uint32_t)(sx.stx_ino >> 32); info->indexLow = (uint32_t)sx.stx_ino;
    return 1;
}

/* The path an open descriptor really has (/proc/self/fd). */
static int fd_path(int fd, char *out, size_t size) {
    char link[64]; snprintf(link, sizeof link, "/proc/self/fd/%d", fd);
    ssize_t n = readlink(link, out, size - 1);
    if (n < 0) return fail_errno();
    if ((size_t)n >= size - 1) return fail(ERROR_FILENAME_EXCED_RANGE);
    out[n] = 0;
    return 1;
}

/* kernel32!SetFileInformationByHandle: only FileDispositionInfo (class 4). Windows deletes the file when the last
   handle closes; Linux removes the name the handle has now (the open descriptor stays usable, as on Windows). */
BOOL ozl_SetFileInformationByHandle(intptr_t handle, int32_t type, const BOOL *value, uint32_t size) {
    char path[4096]; struct stat st;
    if (type != 4 || !value || size < 1) return fail(ERROR_INVALID_PARAMETER);
    if (!*value) return 1;
    if (!fd_path((int)handle, path, sizeof path)) return 0;
    if (fstat((int)handle, &st) != 0) return fail_errno();
    if ((S_ISDIR(st.st_mode) ? rmdir(path) : unlink(path)) != 0) return fail_errno();
    return 1;
}

/* kernel32!GetFinalPathNameByHandle: the path the open file has (readlink /proc/self/fd/N). */
uint32_t ozl_GetFinalPathNameByHandleW(intptr_t handle, uint16_t *buffer, uint32_t size, uint32_t flags) {
    char path[4096]; (void)flags;
    if (!fd_path((int)handle, path, sizeof path)) return 0;
    return put_string(path, buffer, size);
}

/* kernel32!GetFullPathName: the path made absolute against the working directory, "." and ".." removed by name
   (no file system access, as on Windows). filePart, when given, points at the last component in the buffer. */
uint32_t ozl_GetFullPathNameW(const uint16_t *path, uint32_t size, uint16_t *buffer, uint16_t **filePart) {
    if (!path || !path[0]) return fail(ERROR_INVALID_PARAMETER);
    char *p = utf8(path), cwd[4096], *joined, *out, *save = NULL, *part;
    if (!p) return fail(ERROR_NOT_ENOUGH_MEMORY);
    if (p[0] != '/') {
        if (!getcwd(cwd, sizeof cwd)) { free(p); return fail_errno(); }
        joined = malloc(strlen(cwd) + strlen(p) + 2); sprintf(joined, "%s/%s", cwd, p); free(p);
    } else joined = p;
    out = malloc(strlen(joined) + 2); size_t n = 0; int trailing = joined[strlen(joined) - 1] == '/';
    for (part = strtok_r(joined, "/", &save); part; part = strtok_r(NULL, "/", &save)) {
        if (!strcmp(part, ".")) continue;
        if (!strcmp(part, "..")) { while (n > 0 && out[n - 1] != '/') n--; if (n > 0) n--; continue; }
        out[n++] = '/'; strcpy(out + n, part); n += strlen(part);
    }
    if (n == 0 || trailing) out[n++] = '/';
    out[n] = 0;
    uint32_t r = put_string(out, buffer, size);
    if (filePart && buffer && r < size) { char *slash = strrchr(out, '/'); *filePart = slash[1] ? buffer + (r - utf16(slash + 1, NULL, 0)) : NULL; }
    free(joined); free(out);
    return r;
}

/* kernel32!GetLongPathName: Linux has no 8.3 short names, so the long name is the path itself; like Windows it
   requires the path to exist. */
uint32_t ozl_GetLongPathNameW(const uint16_t *path, uint16_t *buffer, uint32_t size) {
    struct stat st;
    if (!path) return fail(ERROR_INVALID_PARAMETER);
    char *p = utf8(path); if (!p) return fail(ERROR_NOT_ENOUGH_MEMORY);
    if (lstat(p, &st) != 0) { free(p); return fail_errno(); }
    uint32_t r = put_string(p, buffer, size);
    free(p);
    return r;
}

/* ---------------------------------------------------------------- processes */

#ifndef SYS_pidfd_open
#define SYS_pidfd_open 434
#endif
#ifndef SYS_pidfd_send_signal
#define SYS_pidfd_send_signal 424
#endif

/* The pid a pidfd refers to (/proc/self/fdinfo); -1 once the process has been reaped. */
static int handle_pid(intptr_t handle) {
    char name[64], text[1024]; snprintf(name, sizeof name, "/proc/self/fdinfo/%d", (int)handle);
    FILE *f = fopen(name, "r"); if (!f) { fail(ERROR_INVALID_HANDLE); return 0; }
    size_t n = fread(text, 1, sizeof text - 1, f); fclose(f); text[n] = 0;
    char *p = strstr(text, "\nPid:");
    if (!p) { fail(ERROR_INVALID_HANDLE); return 0; }
    int pid = atoi(p + 5);
    if (pid <= 0) { fail(ERROR_ACCESS_DENIED); return 0; }
    return pid;
}

/* kernel32!OpenProcess: a pidfd, which pins the process like a Windows process handle. */
intptr_t ozl_OpenProcess(int32_t access, BOOL inherit, int32_t pid) {
    (void)access;
    if (pid <= 0) { fail(ERROR_INVALID_PARAMETER); return 0; }
    long fd = syscall(SYS_pidfd_open, pid, 0);
    if (fd < 0) { fail_errno(); return 0; }
    if (inherit) fcntl((int)fd, F_SETFD, 0);
    return fd;
}

/* kernel32!CloseHandle (process handles). */
BOOL ozl_CloseHandle(intptr_t handle) { return close((int)handle) == 0 ? 1 : fail_errno(); }

/* kernel32!QueryFullProcessImageName: readlink /proc/<pid>/exe. size is in characters, in and out. */
BOOL ozl_QueryFullProcessImageNameW(intptr_t handle, uint32_t flags, uint16_t *buffer, uint32_t *size) {
    char link[64], path[4096]; (void)flags;
    int pid = handle_pid(handle); if (!pid || !size) return size ? 0 : fail(ERROR_INVALID_PARAMETER);
    snprintf(link, sizeof link, "/proc/%d/exe", pid);
    ssize_t n = readlink(link, path, sizeof path - 1);
    if (n < 0) return fail_errno();
    path[n] = 0;
    uint32_t r = put_string(path, buffer, *size);
    if (r >= *size) return fail(ERROR_INSUFFICIENT_BUFFER);
    *size = r;
    return 1;
}

/* The process's creation time as the runtime reports it for Process.StartTime. On Windows both come from the same
   kernel record and are equal; Mono computes StartTime from /proc and its own estimate of the boot time, so inside
   Mono the value is taken from Mono itself (Process.GetProcessById(pid).StartTime.ToFileTimeUtc()) to keep them equal. */
typedef void *(*mono_fn)();
static int mono_start_time(int pid, uint64_t *value) {
    mono_fn image_loaded = (mono_fn)dlsym(RTLD_DEFAULT, "mono_image_loaded"), class_from_name = (mono_fn)dlsym(RTLD_DEFAULT, "mono_class_from_name"),
        method_from_name = (mono_fn)dlsym(RTLD_DEFAULT, "mono_class_get_method_from_name"), invoke = (mono_fn)dlsym(RTLD_DEFAULT, "mono_runtime_invoke"),
        unbox = (mono_fn)dlsym(RTLD_DEFAULT, "mono_object_unbox"), get_corlib = (mono_fn)dlsym(RTLD_DEFAULT, "mono_get_corlib");
    if (!image_loaded || !class_from_name || !method_from_name || !invoke || !unbox || !get_corlib) return 0;
    void *system = image_loaded("System"), *corlib = get_corlib(), *exc = NULL;
    if (!system || !corlib) return 0;
    void *process_class = class_from_name(system, "System.Diagnostics", "Process"), *date_class = class_from_name(corlib, "System", "DateTime");
    if (!process_class || !date_class) return 0;
    void *by_id = method_from_name(process_class, "GetProcessById", 1), *start = method_from_name(process_class, "get_StartTime", 0),
        *to_file = method_from_name(date_class, "ToFileTimeUtc", 0), *dispose = method_from_name(process_class, "Dispose", 0);
    if (!by_id || !start || !to_file) return 0;
    void *args[1] = { &pid };
    void *process = invoke(by_id, NULL, args, &exc); if (exc || !process) return 0;
    void *date = invoke(start, process, NULL, &exc);
    if (dispose) { void *ignored = NULL; invoke(dispose, process, NULL, &ignored); }
    if (exc || !date) return 0;
    void *file = invoke(to_file, unbox(date), NULL, &exc); if (exc || !file) return 0;
    *value = *(uint64_t *)unbox(file);
    return 1;
}

/* kernel32!GetProcessTimes: creation (see above; outside Mono /proc/<pid>/stat start time after the boot time in
   /proc/stat), kernel and user time from /proc/<pid>/stat; the exit time stays 0 while the process runs. */
BOOL ozl_GetProcessTimes(intptr_t handle, uint64_t *creation, uint64_t *exit_time, uint64_t *kernel, uint64_t *user) {
    char name[64], text[4096]; long hz = sysconf(_SC_CLK_TCK);
    int pid = handle_pid(handle); if (!pid) return 0;
    snprintf(name, sizeof name, "/proc/%d/stat", pid);
    FILE *f = fopen(name, "r"); if (!f) return fail_errno();
    size_t n = fread(text, 1, sizeof text - 1, f); fclose(f); text[n] = 0;
    char *p = strrchr(text, ')'); if (!p) return fail(ERROR_GEN_FAILURE);
    unsigned long long utime = 0, stime = 0, start = 0; int field = 2;
    for (char *save = NULL, *t = strtok_r(p + 1, " ", &save); t; t = strtok_r(NULL, " ", &save)) {
        field++;
        if (field == 14) utime = strtoull(t, NULL, 10); else if (field == 15) stime = strtoull(t, NULL, 10);
        else if (field == 22) { start = strtoull(t, NULL, 10); break; }
    }
    uint64_t created;
    if (!mono_start_time(pid, &created)) {
        f = fopen("/proc/stat", "r"); if (!f) return fail_errno();
        n = fread(text, 1, sizeof text - 1, f); fclose(f); text[n] = 0;
        char *b = strstr(text, "\nbtime "); if (!b) return fail(ERROR_GEN_FAILURE);
        created = UNIX_EPOCH_FILETIME + strtoull(b + 7, NULL, 10) * 10000000ULL + start * (10000000ULL / hz);
    }
    if (creation) *creation = created;
    if (exit_time) *exit_time = 0;
    if (kernel) *kernel = stime * (10000000ULL / hz);
    if (user) *user = utime * (10000000ULL / hz);
    return 1;
}

/* kernel32!TerminateProcess: SIGKILL through the pidfd (Linux cannot set the exit code; the killed process reports
   the signal). Terminating a process that has already exited fails with ERROR_ACCESS_DENIED, as on Windows. */
BOOL ozl_TerminateProcess(intptr_t handle, uint32_t code) {
    (void)code;
    if (syscall(SYS_pidfd_send_signal, (int)handle, SIGKILL, NULL, 0) != 0) return errno == ESRCH ? fail(ERROR_ACCESS_DENIED) : fail_errno();
    return 1;
}

/* kernel32!WaitForSingleObject (process handles): a pidfd becomes readable when the process exits. */
uint32_t ozl_WaitForSingleObject(intptr_t handle, uint32_t milliseconds) {
    struct pollfd p = { (int)handle, POLLIN, 0 };
    int r;
    do r = poll(&p, 1, milliseconds == 0xFFFFFFFFu ? -1 : (int)milliseconds); while (r < 0 && errno == EINTR);
    if (r < 0) { fail_errno(); return 0xFFFFFFFFu; }
    if (r == 0) return 0x102;
    if (p.revents & POLLNVAL) { fail(ERROR_INVALID_HANDLE); return 0xFFFFFFFFu; }
    return 0;
}

/* kernel32!GetNamedPipeClientProcessId / GetNamedPipeServerProcessId: the process at the other end of the pipe's
   socket (SO_PEERCRED: the process that connected, or the one that listened). */
BOOL ozl_GetNamedPipePeerProcessId(intptr_t pipe, uint32_t *pid) {
    struct ucred peer; socklen_t n = sizeof peer;
    if (!pid) return fail(ERROR_INVALID_PARAMETER);
    if (getsockopt((int)pipe, SOL_SOCKET, SO_PEERCRED, &peer, &n) != 0) return fail_errno();
    *pid = (uint32_t)peer.pid;
    return 1;
}

/* ---------------------------------------------------------------- libraries */

/* kernel32!LoadLibraryEx: dlopen of the named file. The game's steam_api64.dll is a Windows DLL; for a file of that
   name the Linux build of the Steam stand-in, libsteam_api64.so in the same folder, is loaded instead. */
void *ozl_LoadLibraryExW(const uint16_t *path, void *file, uint32_t flags) {
    (void)file; (void)flags;
    if (!path) { fail(ERROR_INVALID_PARAMETER); return NULL; }
    char *p = utf8(path); if (!p) { fail(ERROR_NOT_ENOUGH_MEMORY); return NULL; }
    char *slash = strrchr(p, '/'), *base = slash ? slash + 1 : p;
    if (!strcasecmp(base, "steam_api64.dll")) {
        char *q = malloc(strlen(p) + 32); size_t dir = (size_t)(base - p);
        memcpy(q, p, dir); strcpy(q + dir, "libsteam_api64.so"); free(p); p = q;
    }
    void *h = dlopen(p, RTLD_NOW | RTLD_LOCAL);
    if (!h) fail(access(p, F_OK) == 0 ? ERROR_BAD_EXE_FORMAT : ERROR_MOD_NOT_FOUND);
    free(p);
    return h;
}

/* kernel32!GetProcAddress: dlsym. */
void *ozl_GetProcAddress(void *module, const char *name) {
    void *f = module && name ? dlsym(module, name) : NULL;
    if (!f) fail(ERROR_PROC_NOT_FOUND);
    return f;
}

/* kernel32!FreeLibrary: dlclose. */
BOOL ozl_FreeLibrary(void *module) { return module && dlclose(module) == 0 ? 1 : fail(ERROR_INVALID_HANDLE); }

/* ---------------------------------------------------------------- user32, shell32 */

/* user32!SystemParametersInfo: only SPI_GETCLIENTAREAANIMATION (0x1012), the desktop's "show animations" switch.
   The Linux desktop's equivalent is GNOME's org.gnome.desktop.interface enable-animations; without GNOME settings
   animations are on, the default of every desktop. */
BOOL ozl_SystemParametersInfoW(uint32_t action, uint32_t param, void *value, uint32_t flags) {
    (void)param; (void)flags;
    if (action != 0x1012 || !value) return fail(ERROR_INVALID_PARAMETER);
    char out[64] = "";
    FILE *f = popen("gsettings get org.gnome.desktop.interface enable-animations 2>/dev/null", "r");
    if (f) { if (!fgets(out, sizeof out, f)) out[0] = 0; pclose(f); }
    *(BOOL *)value = strncmp(out, "false", 5) != 0;
    return 1;
}

/* shell32!SetCurrentProcessExplicitAppUserModelID: Linux has no taskbar application id; the call succeeds (S_OK). */
int32_t ozl_SetCurrentProcessExplicitAppUserModelID(const uint16_t *appId) { (void)appId; return 0; }
