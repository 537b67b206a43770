/* Stand-in, on Linux, for the kernel32.dll pseudo-console calls of src/Pty.cs (ConPTY):
   CreatePipe, CreatePseudoConsole, ResizePseudoConsole, ClosePseudoConsole, the proc-thread
   attribute list calls, CreateProcessW, WaitForSingleObject, TerminateProcess, CloseHandle.
   Real work: the pipes come from Mono's own MonoIO.CreatePipe (so FileStream accepts them),
   the console is a pty (openpty) with a relay thread between the pipes and the pty, and the
   process is forked on the pty with its command line split as Windows splits it.
   Win32 error codes go to errno, which Mono reports as the last error. */
#define _GNU_SOURCE
#include <dlfcn.h>
#include <errno.h>
#include <fcntl.h>
#include <poll.h>
#include <pthread.h>
#include <pty.h>
#include <signal.h>
#include <stdint.h>
#include <stdlib.h>
#include <string.h>
#include <sys/ioctl.h>
#include <sys/wait.h>
#include <unistd.h>
#include <utmp.h>

typedef int BOOL;
typedef uint32_t DWORD;
typedef void *HANDLE;
typedef struct { short X, Y; } COORD;
typedef struct
{
    DWORD cb; void *lpReserved, *lpDesktop, *lpTitle;
    DWORD dwX, dwY, dwXSize, dwYSize, dwXCountChars, dwYCountChars, dwFillAttribute, dwFlags;
    uint16_t wShowWindow, cbReserved2;
    void *lpReserved2, *hStdInput, *hStdOutput, *hStdError;
    void **lpAttributeList;                 /* STARTUPINFOEXW */
} STARTUPINFOEXW;
typedef struct { HANDLE hProcess, hThread; DWORD dwProcessId, dwThreadId; } PROCESS_INFORMATION;

typedef struct { pid_t pid; volatile int done; int status; } Proc;
typedef struct { int in, out, master, slave; volatile int closing; pthread_t relay; Proc *proc; } Console;

BOOL CreatePipe(HANDLE *r, HANDLE *w, void *attrs, DWORD size)
{
    void *(*corlib)(void) = dlsym(RTLD_DEFAULT, "mono_get_corlib");
    void *(*cls)(void *, const char *, const char *) = dlsym(RTLD_DEFAULT, "mono_class_from_name");
    void *(*method)(void *, const char *, int) = dlsym(RTLD_DEFAULT, "mono_class_get_method_from_name");
    void *(*invoke)(void *, void *, void **, void **) = dlsym(RTLD_DEFAULT, "mono_runtime_invoke");
    void *(*unbox)(void *) = dlsym(RTLD_DEFAULT, "mono_object_unbox");
    int error = 0;
    void *args[] = { r, w, &error }, *exc = NULL, *res;
    if (!corlib || !cls || !method || !invoke || !unbox) { errno = 120; return 0; }
    res = invoke(method(cls(corlib(), "System.IO", "MonoIO"), "CreatePipe", 3), NULL, args, &exc);
    if (exc || !res || !*(char *)unbox(res)) { errno = error ? error : 31; return 0; }
    return 1;
}

static void put(int fd, const char *b, ssize_t n)
{
    while (n > 0)
    {
        ssize_t k = write(fd, b, n);
        if (k < 0 && errno == EINTR) continue;
        if (k <= 0) return;
        b += k; n -= k;
    }
}

/* Entrée -> pty, pty -> sortie ; la sortie se ferme quand le pty n'a plus de processus. */
static void *relay(void *arg)
{
    Console *c = arg;
    char buf[8192];
    struct pollfd f[2] = { { c->in, POLLIN, 0 }, { c->master, POLLIN, 0 } };
    while (!c->closing)
    {
        if (poll(f, 2, 100) <= 0) continue;
        if (f[0].revents)
        {
            ssize_t n = read(c->in, buf, sizeof buf);
            if (n > 0) put(c->master, buf, n); else if (n == 0 || errno != EINTR) f[0].fd = -1;
        }
        if (f[1].revents)
        {
            ssize_t n = read(c->master, buf, sizeof buf);
            if (n > 0) put(c->out, buf, n); else if (n == 0 || errno != EINTR) break;
        }
    }
    close(c->out);
    return NULL;
}

int CreatePseudoConsole(COORD size, HANDLE in, HANDLE out, DWORD flags, HANDLE *hpc)
{
    Console *c = calloc(1, sizeof *c);
    struct winsize ws = { (unsigned short)size.Y, (unsigned short)size.X, 0, 0 };
    if (openpty(&c->master, &c->slave, NULL, NULL, &ws) < 0) { free(c); return (int)0x80004005; }
    fcntl(c->master, F_SETFD, FD_CLOEXEC);
    fcntl(c->slave, F_SETFD, FD_CLOEXEC);
    /* Pty.cs ferme ses copies de in et out aussitôt : la console garde les siennes */
    c->in = fcntl((int)(intptr_t)in, F_DUPFD_CLOEXEC, 0);
    c->out = fcntl((int)(intptr_t)out, F_DUPFD_CLOEXEC, 0);
    pthread_create(&c->relay, NULL, relay, c);
    *hpc = c;
    return 0;
}

int ResizePseudoConsole(HANDLE hpc, COORD size)
{
    Console *c = hpc;
    struct winsize ws = { (unsigned short)size.Y, (unsigned short)size.X, 0, 0 };
    return c->closing || ioctl(c->master, TIOCSWINSZ, &ws) < 0 ? (int)0x80004005 : 0;
}

/* Comme Windows, la fermeture met fin aux processus de la console. La structure reste
   allouée : Pty.cs peut encore appeler ResizePseudoConsole après. */
void ClosePseudoConsole(HANDLE hpc)
{
    Console *c = hpc;
    if (c->closing) return;
    c->closing = 1;
    if (c->proc && !c->proc->done) kill(c->proc->pid, SIGHUP);
    pthread_join(c->relay, NULL);
    close(c->in); close(c->master);
    if (c->slave >= 0) close(c->slave);
}

BOOL InitializeProcThreadAttributeList(void **list, int count, int flags, size_t *size)
{
    if (!list || *size < sizeof(void *)) { *size = sizeof(void *); errno = 122; return 0; }
    *list = NULL;
    return 1;
}

BOOL UpdateProcThreadAttribute(void **list, DWORD flags, uintptr_t attr, void *value, size_t size,
    void *prev, void *ret)
{
    if (attr != 0x00020016) { errno = 87; return 0; }   /* PROC_THREAD_ATTRIBUTE_PSEUDOCONSOLE */
    *list = value;
    return 1;
}

void DeleteProcThreadAttributeList(void **list) { }

static char *utf8(const uint16_t *s)
{
    size_t n = 0;
    while (s[n]) n++;
    unsigned char *o = malloc(n * 3 + 1), *p = o;
    for (size_t i = 0; i < n; i++)
    {
        uint32_t c = s[i];
        if (c >= 0xD800 && c < 0xDC00 && s[i + 1] >= 0xDC00 && s[i + 1] < 0xE000)
            c = 0x10000 + ((c - 0xD800) << 10) + (s[++i] - 0xDC00);
        if (c < 0x80) *p++ = c;
        else if (c < 0x800) { *p++ = 0xC0 | c >> 6; *p++ = 0x80 | (c & 63); }
        else if (c < 0x10000) { *p++ = 0xE0 | c >> 12; *p++ = 0x80 | (c >> 6 & 63); *p++ = 0x80 | (c & 63); }
        else { *p++ = 0xF0 | c >> 18; *p++ = 0x80 | (c >> 12 & 63); *p++ = 0x80 | (c >> 6 & 63); *p++ = 0x80 | (c & 63); }
    }
    *p = 0;
    return (char *)o;
}

/* Découpe à la manière de Windows : 2n \ + " donnent n \ et ouvrent ou ferment les
   guillemets, 2n+1 \ + " donnent n \ et un ", "" entre guillemets donne ". */
static char **split(const char *s)
{
    size_t n = strlen(s);
    char **argv = calloc(n / 2 + 2, sizeof *argv), *o = malloc(2 * n + 2);
    int argc = 0;
    for (;;)
    {
        while (*s == ' ' || *s == '\t') s++;
        if (!*s) break;
        argv[argc++] = o;
        for (int q = 0;;)
        {
            size_t k = 0;
            while (s[k] == '\\') k++;
            if (s[k] == '"')
            {
                for (size_t j = 0; j < k / 2; j++) *o++ = '\\';
                s += k;
                if (k % 2) *o++ = '"';
                else if (q && s[1] == '"') { *o++ = '"'; s++; }
                else q = !q;
                s++;
            }
            else if (k) { memset(o, '\\', k); o += k; s += k; }
            else if (!*s || (!q && (*s == ' ' || *s == '\t'))) break;
            else *o++ = *s++;
        }
        *o++ = 0;
    }
    return argv;
}

BOOL CreateProcessW(const uint16_t *app, uint16_t *cmd, void *pa, void *ta, BOOL inherit, DWORD flags,
    void *env, const uint16_t *cwd, STARTUPINFOEXW *si, PROCESS_INFORMATION *pi)
{
    Console *c = si->lpAttributeList ? *si->lpAttributeList : NULL;
    char *line = utf8(cmd), **argv = split(line);
    const char *program = app ? utf8(app) : argv[0];
    int fds[2], e = 0;
    free(line);
    if (!c || c->closing || !argv[0]) { errno = 87; return 0; }
    if (!getenv("TERM")) setenv("TERM", "xterm-256color", 0);   /* ce que la pseudo-console annonce */
    if (pipe2(fds, O_CLOEXEC) < 0) { errno = 8; return 0; }
    pid_t pid = fork();
    if (pid == 0)
    {
        sigset_t all;
        sigemptyset(&all);
        sigprocmask(SIG_SETMASK, &all, NULL);
        signal(SIGPIPE, SIG_DFL);
        login_tty(c->slave);
        close_range(3, fds[1] - 1, 0);
        close_range(fds[1] + 1, ~0U, 0);
        execvp(program, argv);
        e = errno;
        put(fds[1], (char *)&e, sizeof e);
        _exit(127);
    }
    close(fds[1]);
    free(argv[0]);
    free(argv);
    if (pid < 0 || read(fds[0], &e, sizeof e) == sizeof e)
    {
        close(fds[0]);
        if (pid > 0) waitpid(pid, NULL, 0);
        errno = e == ENOENT ? 2 : e == EACCES ? 5 : 193;
        return 0;
    }
    close(fds[0]);
    close(c->slave);   /* le pty signale la fin quand le processus la quitte */
    c->slave = -1;
    c->proc = calloc(1, sizeof *c->proc);
    c->proc->pid = pid;
    pi->hProcess = c->proc;
    pi->hThread = NULL;
    pi->dwProcessId = pi->dwThreadId = pid;
    return 1;
}

DWORD WaitForSingleObject(HANDLE h, DWORD ms)
{
    Proc *p = h;
    for (DWORD t = 0; !p->done; t += 10)
    {
        pid_t r = waitpid(p->pid, &p->status, ms == 0xFFFFFFFF ? 0 : WNOHANG);
        if (r == p->pid || (r < 0 && errno != EINTR)) p->done = 1;
        else if (r == 0 && t >= ms) return 0x102;   /* WAIT_TIMEOUT */
        else if (r == 0) usleep(10000);
    }
    return 0;
}

BOOL TerminateProcess(HANDLE h, unsigned code)
{
    Proc *p = h;
    if (p && !p->done) kill(p->pid, SIGKILL);
    return p != NULL;
}

BOOL CloseHandle(HANDLE h) { return 1; }
