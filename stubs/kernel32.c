/* Stands in for the kernel32.dll calls Workspace makes to start the browser off Windows:
   CreatePipe (through Mono's own System.IO.MonoIO.CreatePipe, so FileStream accepts the
   handles), SetHandleInformation (FD_CLOEXEC), the proc-thread attribute list (the handle
   list), CreateProcessW (fork + exec, the two listed handles on fds 3 and 4, where Chromium's
   --remote-debugging-pipe reads and writes) and CloseHandle. Handles are fds. BOOL is int. */
#define _GNU_SOURCE
#include <errno.h>
#include <fcntl.h>
#include <pthread.h>
#include <signal.h>
#include <stdint.h>
#include <stdlib.h>
#include <string.h>
#include <sys/resource.h>
#include <sys/syscall.h>
#include <sys/wait.h>
#include <unistd.h>

/* The Mono embedding API; the symbols are in the running mono process. */
void *mono_get_corlib(void);
void *mono_class_from_name(void *image, const char *name_space, const char *name);
void *mono_class_get_method_from_name(void *klass, const char *name, int param_count);
void *mono_runtime_invoke(void *method, void *obj, void **params, void **exc);
void *mono_object_unbox(void *obj);

#define HANDLE_FLAG_INHERIT 1
#define EXTENDED_STARTUPINFO_PRESENT 0x00080000u
#define PROC_THREAD_ATTRIBUTE_HANDLE_LIST 0x00020002
#define MAX_HANDLES 8

typedef struct { int32_t nLength; void *lpSecurityDescriptor; int32_t bInheritHandle; } SecurityAttributes;
typedef struct {
    int32_t cb; void *lpReserved, *lpDesktop, *lpTitle;
    int32_t dwX, dwY, dwXSize, dwYSize, dwXCountChars, dwYCountChars, dwFillAttribute, dwFlags;
    int16_t wShowWindow, cbReserved2; void *lpReserved2; intptr_t hStdInput, hStdOutput, hStdError;
} StartupInfo;
typedef struct { StartupInfo StartupInfo; struct AttrList *lpAttributeList; } StartupInfoEx;
typedef struct { intptr_t hProcess, hThread; int32_t dwProcessId, dwThreadId; } ProcessInformation;
typedef struct AttrList { size_t count; intptr_t handles[MAX_HANDLES]; } AttrList;

static void set_inherit(int fd, int inherit)
{
    int f = fcntl(fd, F_GETFD);
    if (f >= 0) fcntl(fd, F_SETFD, inherit ? (f & ~FD_CLOEXEC) : (f | FD_CLOEXEC));
}

int CreatePipe(intptr_t *read, intptr_t *write, const SecurityAttributes *sa, int32_t size)
{
    /* static bool MonoIO.CreatePipe(out IntPtr read, out IntPtr write, out MonoIOError error) */
    static void *method;
    intptr_t r = -1, w = -1;
    int32_t error = 0;
    void *args[3] = { &r, &w, &error }, *exc = NULL;
    (void)size;
    if (!method) {
        void *klass = mono_class_from_name(mono_get_corlib(), "System.IO", "MonoIO");
        method = klass ? mono_class_get_method_from_name(klass, "CreatePipe", 3) : NULL;
        if (!method) { errno = ENOSYS; return 0; }
    }
    void *ret = mono_runtime_invoke(method, NULL, args, &exc);
    if (exc || !ret || !*(uint8_t *)mono_object_unbox(ret)) { errno = error ? error : EMFILE; return 0; }
    set_inherit((int)r, sa && sa->bInheritHandle);
    set_inherit((int)w, sa && sa->bInheritHandle);
    *read = r;
    *write = w;
    return 1;
}

int SetHandleInformation(intptr_t h, uint32_t mask, uint32_t flags)
{
    if (fcntl((int)h, F_GETFD) < 0) return 0;
    if (mask & HANDLE_FLAG_INHERIT) set_inherit((int)h, flags & HANDLE_FLAG_INHERIT);
    return 1;
}

int InitializeProcThreadAttributeList(AttrList *list, int32_t count, uint32_t flags, size_t *size)
{
    (void)count; (void)flags;
    if (!list || *size < sizeof(AttrList)) {
        *size = sizeof(AttrList);
        errno = ENOBUFS;   /* ERROR_INSUFFICIENT_BUFFER on Windows */
        return 0;
    }
    list->count = 0;
    return 1;
}

int UpdateProcThreadAttribute(AttrList *list, uint32_t flags, uintptr_t attr, const intptr_t *value,
                              size_t size, void *prev, void *ret)
{
    (void)flags; (void)prev; (void)ret;
    if (attr != PROC_THREAD_ATTRIBUTE_HANDLE_LIST || size / sizeof(intptr_t) > MAX_HANDLES) {
        errno = EINVAL;
        return 0;
    }
    list->count = size / sizeof(intptr_t);
    memcpy(list->handles, value, list->count * sizeof(intptr_t));
    return 1;
}

void DeleteProcThreadAttributeList(AttrList *list)
{
    (void)list;
}

/* UTF-16 (n units) to a malloc'd UTF-8 string. */
static char *utf8(const uint16_t *s, size_t n)
{
    char *o = malloc(n * 3 + 1), *p = o;
    if (!o) return NULL;
    for (size_t i = 0; i < n; i++) {
        uint32_t c = s[i];
        if (c >= 0xD800 && c < 0xDC00 && i + 1 < n && s[i + 1] >= 0xDC00 && s[i + 1] < 0xE000)
            c = 0x10000 + ((c - 0xD800) << 10) + (s[++i] - 0xDC00);
        if (c < 0x80) *p++ = (char)c;
        else if (c < 0x800) { *p++ = (char)(0xC0 | c >> 6); *p++ = (char)(0x80 | (c & 0x3F)); }
        else if (c < 0x10000) { *p++ = (char)(0xE0 | c >> 12); *p++ = (char)(0x80 | (c >> 6 & 0x3F)); *p++ = (char)(0x80 | (c & 0x3F)); }
        else { *p++ = (char)(0xF0 | c >> 18); *p++ = (char)(0x80 | (c >> 12 & 0x3F)); *p++ = (char)(0x80 | (c >> 6 & 0x3F)); *p++ = (char)(0x80 | (c & 0x3F)); }
    }
    *p = 0;
    return o;
}

static size_t len16(const uint16_t *s) { size_t n = 0; while (s[n]) n++; return n; }

/* Splits a command line as Windows programs do: the first word ends at the closing quote (or
   white space) with backslashes literal; after it, 2n backslashes + '"' give n backslashes and
   toggle quoting, 2n+1 backslashes + '"' give n backslashes and a '"', and '""' inside quotes
   gives a '"'. Returns a NULL-terminated malloc'd argv of malloc'd UTF-8 strings. */
static char **split(const uint16_t *s)
{
    size_t n = len16(s), argc = 0;
    char **argv = calloc(n + 2, sizeof(char *));
    uint16_t *buf = malloc((n + 1) * sizeof(uint16_t));
    size_t i = 0;
    if (!argv || !buf) { free(argv); free(buf); return NULL; }
    /* The program name. */
    size_t b = 0;
    if (s[0] == '"') { for (i = 1; i < n && s[i] != '"'; i++) buf[b++] = s[i]; if (i < n) i++; }
    else for (; i < n && s[i] != ' ' && s[i] != '\t'; i++) buf[b++] = s[i];
    argv[argc++] = utf8(buf, b);
    for (;;) {
        while (i < n && (s[i] == ' ' || s[i] == '\t')) i++;
        if (i >= n) break;
        int quoted = 0;
        b = 0;
        while (i < n && (quoted || (s[i] != ' ' && s[i] != '\t'))) {
            size_t bs = 0;
            while (i < n && s[i] == '\\') { bs++; i++; }
            if (i < n && s[i] == '"') {
                for (size_t k = 0; k < bs / 2; k++) buf[b++] = '\\';
                if (bs % 2) { buf[b++] = '"'; i++; }
                else if (quoted && i + 1 < n && s[i + 1] == '"') { buf[b++] = '"'; i += 2; }
                else { quoted = !quoted; i++; }
            } else {
                for (size_t k = 0; k < bs; k++) buf[b++] = '\\';
                if (i < n && (quoted || (s[i] != ' ' && s[i] != '\t'))) buf[b++] = s[i++];
            }
        }
        argv[argc++] = utf8(buf, b);
    }
    free(buf);
    return argv;
}

static void *reap(void *pid)
{
    /* Waits for the browser so it doesn't linger as a zombie that still looks alive. */
    waitpid((pid_t)(intptr_t)pid, NULL, 0);
    return NULL;
}

int CreateProcessW(const uint16_t *app, uint16_t *cmdline, void *pa, void *ta, int32_t inherit,
                   uint32_t flags, void *env, const uint16_t *cwd, StartupInfoEx *si, ProcessInformation *pi)
{
    (void)pa; (void)ta; (void)env;   /* no security attributes; the child gets our environment */
    /* Everything is prepared before fork: the child only makes async-signal-safe calls. */
    char *path = app ? utf8(app, len16(app)) : NULL;
    char **argv = split(cmdline ? cmdline : app);
    char *dir = cwd ? utf8(cwd, len16(cwd)) : NULL;
    int fds[2] = { -1, -1 }, nfds = 0;
    AttrList *al = (flags & EXTENDED_STARTUPINFO_PRESENT) && si ? si->lpAttributeList : NULL;
    if (inherit && al)
        for (size_t k = 0; k < al->count && k < 2; k++) fds[nfds++] = (int)al->handles[k];
    struct rlimit rl;
    int maxfd = getrlimit(RLIMIT_NOFILE, &rl) == 0 && rl.rlim_cur != RLIM_INFINITY && rl.rlim_cur < 65536
                ? (int)rl.rlim_cur : 65536;
    int ok = path && argv && access(path, X_OK) == 0;
    pid_t pid = ok ? fork() : -1;
    if (pid == 0) {
        sigset_t none;
        sigemptyset(&none);
        sigprocmask(SIG_SETMASK, &none, NULL);
        signal(SIGPIPE, SIG_DFL);
        /* First out of the way of 3 and 4, then onto them (dup2 clears FD_CLOEXEC). */
        for (int k = 0; k < nfds; k++) fds[k] = fcntl(fds[k], F_DUPFD, 10);
        for (int k = 0; k < nfds; k++) dup2(fds[k], 3 + k);
        if (syscall(SYS_close_range, 3 + nfds, ~0U, 0) != 0)
            for (int fd = 3 + nfds; fd < maxfd; fd++) close(fd);
        if (dir && chdir(dir) != 0) _exit(127);
        execv(path, argv);
        _exit(127);
    }
    int err = errno;
    free(path);
    free(dir);
    for (size_t k = 0; argv && argv[k]; k++) free(argv[k]);
    free(argv);
    if (pid < 0) { errno = err ? err : ENOENT; return 0; }
    pthread_t t;
    if (pthread_create(&t, NULL, reap, (void *)(intptr_t)pid) == 0) pthread_detach(t);
    pi->hProcess = pid;
    pi->hThread = pid;
    pi->dwProcessId = pid;
    pi->dwThreadId = pid;
    return 1;
}

int CloseHandle(intptr_t h)
{
    /* Only the process and thread "handles" of CreateProcessW come here: nothing to release. */
    (void)h;
    return 1;
}
