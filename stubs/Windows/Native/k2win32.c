/*
 * Stand-in for the kernel32, advapi32 and user32 functions that the K2 tools P/Invoke
 * (Mono on Linux has no Win32). Built into bin/libk2win32.so by stubs/Windows/Win32.targets and
 * found through the dllmap in each P/Invoking assembly's .config.
 *
 * - LogonUser is a sign-in service: a plain stand-in. The user must be a local account
 *   (/etc/passwd) listed with its password in the station's "accounts" file (lines
 *   "user:password"). The logon token is a handle; DuplicateToken turns it into the account's
 *   uid, which is what Mono's WindowsIdentity takes as a token on Unix.
 * - A file mapping is a named POSIX shared-memory object (/dev/shm/<name>).
 * - Console calls use the terminal (ANSI colours); they fail, as on Windows, on a redirected handle.
 * - ExitWindowsEx only logs. SetComputerName keeps the name for the next start in the station's
 *   "ComputerName" file. LsaAddAccountRights appends to the station's "account-rights" file.
 * The station folder is $K2_STATION, or station/ beside the bin/ folder holding this library.
 * SetLastError is errno under Mono, so failures set errno to the Win32 error code.
 */
#define _GNU_SOURCE
#include <dlfcn.h>
#include <errno.h>
#include <fcntl.h>
#include <libgen.h>
#include <pthread.h>
#include <pwd.h>
#include <signal.h>
#include <stdint.h>
#include <stdio.h>
#include <stdlib.h>
#include <string.h>
#include <sys/mman.h>
#include <sys/stat.h>
#include <unistd.h>

typedef int BOOL;
typedef void *HANDLE;

#define ERROR_FILE_NOT_FOUND 2
#define ERROR_INVALID_HANDLE 6
#define ERROR_INVALID_PARAMETER 87
#define ERROR_NOT_ALL_ASSIGNED 1300
#define ERROR_NO_SUCH_PRIVILEGE 1313
#define ERROR_PRIVILEGE_NOT_HELD 1314
#define ERROR_LOGON_FAILURE 1326
#define SE_SHUTDOWN_LUID 19

/* Handles: tokens, mappings and LSA policies live in one table; console handles are CONS+fd. */
#define HBASE 0x40000000
#define CONS 0x30000000
#define NHANDLES 1024
enum { H_FREE, H_TOKEN, H_MAP, H_LSA };
static struct { int kind; uid_t uid; int fd; } handles[NHANDLES];
static struct { void *addr; size_t len; } views[64];
static pthread_mutex_t lock = PTHREAD_MUTEX_INITIALIZER;
static int shutdown_enabled;

static HANDLE new_handle(int kind, uid_t uid, int fd)
{
    pthread_mutex_lock(&lock);
    for (int i = 0; i < NHANDLES; i++)
        if (handles[i].kind == H_FREE) {
            handles[i].kind = kind; handles[i].uid = uid; handles[i].fd = fd;
            pthread_mutex_unlock(&lock);
            return (HANDLE)(intptr_t)(HBASE + i * 4);
        }
    pthread_mutex_unlock(&lock);
    return NULL;
}

static int slot(HANDLE h, int kind)
{
    intptr_t i = ((intptr_t)h - HBASE) / 4;
    if ((intptr_t)h < HBASE || i >= NHANDLES || ((intptr_t)h - HBASE) % 4 || handles[i].kind != kind)
        return -1;
    return (int)i;
}

static BOOL fail(int code) { errno = code; return 0; }

static void station_file(char *out, size_t n, const char *name)
{
    const char *dir = getenv("K2_STATION");
    Dl_info info;
    if (dir && *dir)
        snprintf(out, n, "%s/%s", dir, name);
    else if (dladdr((void *)station_file, &info) && info.dli_fname) {
        char lib[4096];
        snprintf(lib, sizeof lib, "%s", info.dli_fname);
        snprintf(out, n, "%s/../station/%s", dirname(lib), name);
    } else
        snprintf(out, n, "station/%s", name);
}

/* ---- advapi32: logon and tokens ---- */

static BOOL logon(const char *user, const char *password, HANDLE *token)
{
    char path[4200], line[512];
    struct passwd *pw = user ? getpwnam(user) : NULL;
    FILE *f;
    BOOL ok = 0;
    if (token) *token = NULL;
    if (!pw) return fail(ERROR_LOGON_FAILURE);
    station_file(path, sizeof path, "accounts");
    if ((f = fopen(path, "r")) != NULL) {
        size_t ul = strlen(user);
        while (!ok && fgets(line, sizeof line, f)) {
            line[strcspn(line, "\r\n")] = 0;
            ok = strncmp(line, user, ul) == 0 && line[ul] == ':' && strcmp(line + ul + 1, password ? password : "") == 0;
        }
        fclose(f);
    }
    if (!ok) return fail(ERROR_LOGON_FAILURE);
    *token = new_handle(H_TOKEN, pw->pw_uid, -1);
    return *token != NULL;
}

BOOL LogonUserA(const char *user, const char *domain, const char *password, int type, int provider, HANDLE *token)
{
    return logon(user, password, token);
}

static char *narrow(const uint16_t *w)
{
    size_t n = 0;
    char *s;
    if (!w) return NULL;
    while (w[n]) n++;
    s = malloc(n * 3 + 1);
    char *p = s;
    for (size_t i = 0; i < n; i++) {
        uint16_t c = w[i];
        if (c < 0x80) *p++ = (char)c;
        else if (c < 0x800) { *p++ = 0xC0 | (c >> 6); *p++ = 0x80 | (c & 0x3F); }
        else { *p++ = 0xE0 | (c >> 12); *p++ = 0x80 | ((c >> 6) & 0x3F); *p++ = 0x80 | (c & 0x3F); }
    }
    *p = 0;
    return s;
}

/* The Unicode form hands back the token as a 32-bit int (UserCredentials.GetUserToken). */
BOOL LogonUserW(const uint16_t *user, const uint16_t *domain, const uint16_t *password, int type, int provider, int *token)
{
    char *u = narrow(user), *p = narrow(password);
    HANDLE h = NULL;
    BOOL ok = logon(u, p, &h);
    int saved = errno;
    free(u); free(p);
    *token = (int)(intptr_t)h;
    errno = saved;
    return ok;
}

BOOL DuplicateToken(HANDLE token, int level, HANDLE *duplicate)
{
    int i = slot(token, H_TOKEN);
    if (i < 0) return fail(ERROR_INVALID_HANDLE);
    *duplicate = (HANDLE)(intptr_t)handles[i].uid;
    return 1;
}

BOOL RevertToSelf(void)
{
    if (geteuid() != getuid() && seteuid(getuid()) != 0) return fail(ERROR_INVALID_HANDLE);
    return 1;
}

HANDLE GetCurrentProcess(void) { return (HANDLE)(intptr_t)-1; }

BOOL OpenProcessToken(HANDLE process, int access, HANDLE *token)
{
    if ((intptr_t)process != -1) return fail(ERROR_INVALID_HANDLE);
    *token = new_handle(H_TOKEN, geteuid(), -1);
    return *token != NULL;
}

BOOL LookupPrivilegeValueA(const char *system, const char *name, int64_t *luid)
{
    if (!name || strcmp(name, "SeShutdownPrivilege") != 0) return fail(ERROR_NO_SUCH_PRIVILEGE);
    *luid = SE_SHUTDOWN_LUID;
    return 1;
}

#pragma pack(push, 1)
typedef struct { int count; int64_t luid; int attr; } TOKEN_PRIVILEGES1;
#pragma pack(pop)

/* Only root holds the shutdown privilege; enabling it lets ExitWindowsEx through. */
BOOL AdjustTokenPrivileges(HANDLE token, BOOL disableAll, TOKEN_PRIVILEGES1 *state, int len, void *prev, int *retlen)
{
    int i = slot(token, H_TOKEN);
    if (i < 0) return fail(ERROR_INVALID_HANDLE);
    if (disableAll) { shutdown_enabled = 0; return 1; }
    if (state && state->count > 0 && state->luid == SE_SHUTDOWN_LUID) {
        if (handles[i].uid != 0) { errno = ERROR_NOT_ALL_ASSIGNED; return 1; }
        shutdown_enabled = (state->attr & 2) != 0;
    }
    errno = 0;
    return 1;
}

/* ---- user32 ---- */

BOOL ExitWindowsEx(int flags, int reason)
{
    if (!shutdown_enabled) return fail(ERROR_PRIVILEGE_NOT_HELD);
    fprintf(stderr, "ExitWindowsEx(flags 0x%x, reason 0x%x): %s requested; the stand-in does not do it.\n",
            flags, reason, (flags & 2) ? "restart" : (flags & 1) ? "shutdown" : "logoff");
    return 1;
}

/* ---- kernel32: handles and file mappings ---- */

BOOL CloseHandle(HANDLE h)
{
    int i = slot(h, H_TOKEN);
    if (i < 0) i = slot(h, H_MAP);
    if (i < 0) i = slot(h, H_LSA);
    if (i < 0) return (intptr_t)h >= 0 && (intptr_t)h < CONS + 3 ? 1 : fail(ERROR_INVALID_HANDLE);
    pthread_mutex_lock(&lock);
    if (handles[i].kind == H_MAP) close(handles[i].fd);
    handles[i].kind = H_FREE;
    pthread_mutex_unlock(&lock);
    return 1;
}

HANDLE OpenFileMappingA(int access, BOOL inherit, const char *name)
{
    char shm[300];
    const char *bs = name ? strchr(name, '\\') : NULL;
    int fd;
    if (!name) { errno = ERROR_INVALID_PARAMETER; return NULL; }
    snprintf(shm, sizeof shm, "/%s", bs ? bs + 1 : name);  /* Global\x and Local\x name x */
    fd = shm_open(shm, (access & 2) ? O_RDWR : O_RDONLY, 0);
    if (fd < 0) { errno = ERROR_FILE_NOT_FOUND; return NULL; }
    return new_handle(H_MAP, 0, fd);
}

void *MapViewOfFile(HANDLE h, int access, int offHigh, int offLow, int bytes)
{
    int i = slot(h, H_MAP);
    struct stat st;
    off_t off = ((off_t)(unsigned)offHigh << 32) | (unsigned)offLow;
    size_t len;
    void *p;
    if (i < 0 || fstat(handles[i].fd, &st) != 0) { errno = ERROR_INVALID_HANDLE; return NULL; }
    len = bytes ? (size_t)bytes : (size_t)(st.st_size - off);
    p = mmap(NULL, len, (access & 2) ? PROT_READ | PROT_WRITE : PROT_READ, MAP_SHARED, handles[i].fd, off);
    if (p == MAP_FAILED) { errno = ERROR_INVALID_PARAMETER; return NULL; }
    pthread_mutex_lock(&lock);
    for (int v = 0; v < 64; v++)
        if (!views[v].addr) { views[v].addr = p; views[v].len = len; break; }
    pthread_mutex_unlock(&lock);
    return p;
}

BOOL UnmapViewOfFile(void *addr)
{
    BOOL ok = 0;
    pthread_mutex_lock(&lock);
    for (int v = 0; v < 64; v++)
        if (addr && views[v].addr == addr) { ok = munmap(addr, views[v].len) == 0; views[v].addr = NULL; break; }
    pthread_mutex_unlock(&lock);
    return ok ? 1 : fail(ERROR_INVALID_PARAMETER);
}

/* The name takes effect at the next start, as on Windows; it is kept in the station. */
BOOL SetComputerNameA(const char *name)
{
    char path[4200];
    FILE *f;
    size_t n = name ? strlen(name) : 0;
    if (n == 0 || n > 15) return fail(ERROR_INVALID_PARAMETER);
    for (size_t i = 0; i < n; i++)
        if (!(name[i] == '-' || (name[i] >= '0' && name[i] <= '9') || ((name[i] | 32) >= 'a' && (name[i] | 32) <= 'z')))
            return fail(ERROR_INVALID_PARAMETER);
    station_file(path, sizeof path, "ComputerName");
    if (!(f = fopen(path, "w"))) return fail(ERROR_FILE_NOT_FOUND);
    fprintf(f, "%s\n", name);
    fclose(f);
    return 1;
}

/* ---- kernel32: console ---- */

HANDLE GetStdHandle(unsigned int n)
{
    if (n < 0xfffffff4u || n > 0xfffffff6u) { errno = ERROR_INVALID_HANDLE; return (HANDLE)(intptr_t)-1; }
    return (HANDLE)(intptr_t)(CONS + (0xfffffff6u - n));  /* -10 stdin, -11 stdout, -12 stderr */
}

static int console_fd(HANDLE h)
{
    intptr_t fd = (intptr_t)h - CONS;
    return fd >= 0 && fd <= 2 && isatty((int)fd) ? (int)fd : -1;
}

BOOL SetConsoleTextAttribute(HANDLE h, int attr)
{
    static const int ansi[8] = { 0, 4, 2, 6, 1, 5, 3, 7 };  /* Win32 BGR bits to ANSI colour */
    char seq[32];
    int fd = console_fd(h);
    if (fd < 0) return fail(ERROR_INVALID_HANDLE);
    snprintf(seq, sizeof seq, "\033[%d;%dm", ((attr & 8) ? 90 : 30) + ansi[attr & 7],
             ((attr & 0x80) ? 100 : 40) + ansi[(attr >> 4) & 7]);
    return write(fd, seq, strlen(seq)) > 0;
}

/* Succeeds on a terminal; key events are not decoded, so no record is returned. */
BOOL PeekConsoleInputA(HANDLE h, void *records, unsigned int length, unsigned int *count)
{
    if (console_fd(h) != 0) return fail(ERROR_INVALID_HANDLE);
    *count = 0;
    return 1;
}

typedef BOOL (*CtrlHandler)(int event);
static CtrlHandler ctrl_handlers[16];
static int ctrl_count, ctrl_pipe[2] = { -1, -1 };

static void on_signal(int sig)
{
    char ev = sig == SIGINT ? 0 : sig == SIGHUP ? 2 : 6;
    if (write(ctrl_pipe[1], &ev, 1) < 0) _exit(128 + sig);
}

/* Calls the handlers, last added first, on their own thread, as Windows does. */
static void *ctrl_thread(void *arg)
{
    char ev;
    while (read(ctrl_pipe[0], &ev, 1) == 1) {
        BOOL handled = 0;
        for (int i = ctrl_count - 1; i >= 0 && !handled; i--)
            handled = ctrl_handlers[i] ? ctrl_handlers[i](ev) : ev == 0;
        if (!handled) _exit(ev == 0 ? 130 : 143);
    }
    return NULL;
}

BOOL SetConsoleCtrlHandler(CtrlHandler handler, BOOL add)
{
    pthread_t t;
    pthread_mutex_lock(&lock);
    if (ctrl_pipe[0] < 0 && pipe(ctrl_pipe) == 0) {
        pthread_create(&t, NULL, ctrl_thread, NULL);
        signal(SIGINT, on_signal); signal(SIGHUP, on_signal); signal(SIGTERM, on_signal);
    }
    if (add && ctrl_count < 16)
        ctrl_handlers[ctrl_count++] = handler;
    else if (!add)
        for (int i = ctrl_count - 1; i >= 0; i--)
            if (ctrl_handlers[i] == handler) {
                memmove(ctrl_handlers + i, ctrl_handlers + i + 1, (ctrl_count - i - 1) * sizeof *ctrl_handlers);
                ctrl_count--;
                break;
            }
    pthread_mutex_unlock(&lock);
    return 1;
}

/* ---- advapi32: LSA ---- */

#define STATUS_INVALID_HANDLE 0xC0000008u
typedef struct { uint16_t length, maxLength; uint16_t *buffer; } LSA_UNICODE_STRING;

unsigned int LsaOpenPolicy(LSA_UNICODE_STRING *system, void *attributes, int access, HANDLE *policy)
{
    *policy = new_handle(H_LSA, 0, -1);
    return 0;
}

unsigned int LsaAddAccountRights(HANDLE policy, const uint8_t *sid, LSA_UNICODE_STRING *rights, int count)
{
    char path[4200];
    FILE *f;
    if (slot(policy, H_LSA) < 0 || !sid) return STATUS_INVALID_HANDLE;
    station_file(path, sizeof path, "account-rights");
    if (!(f = fopen(path, "a"))) return 0xC0000022u;  /* access denied */
    for (int r = 0; r < count; r++) {
        uint64_t authority = 0;
        for (int b = 2; b < 8; b++) authority = (authority << 8) | sid[b];
        fprintf(f, "S-%u-%llu", sid[0], (unsigned long long)authority);
        for (int s = 0; s < sid[1]; s++) fprintf(f, "-%u", ((const uint32_t *)(sid + 8))[s]);
        fputc(' ', f);
        for (int c = 0; c < rights[r].length / 2; c++) fputc(rights[r].buffer[c], f);
        fputc('\n', f);
    }
    fclose(f);
    return 0;
}

int LsaClose(HANDLE policy)
{
    return CloseHandle(policy) ? 0 : (int)STATUS_INVALID_HANDLE;
}

int LsaNtStatusToWinError(int status)
{
    switch ((unsigned int)status) {
    case 0: return 0;
    case STATUS_INVALID_HANDLE: return ERROR_INVALID_HANDLE;
    case 0xC0000022u: return 5;
    case 0xC000000Du: return ERROR_INVALID_PARAMETER;
    default: return 317;  /* ERROR_MR_MID_NOT_FOUND */
    }
}
