/*
 * Stand-in for the Windows DLL entry points that ZenbeTix imports (kernel32, user32, wtsapi32,
 * advapi32, userenv, ole32), built into libwin32.so when not on Windows and mapped to those DLLs by
 * ZenbeTix.exe.config. Each call works from its input: memory from sysinfo, ticks from the
 * monotonic clock, the console session present while an X display is set, processes started for
 * real, the foreground window and the execution state kept here, windows found by title on the X
 * display, and a default output device whose master volume and mute are held here.
 */
#define _GNU_SOURCE
#include <dlfcn.h>
#include <errno.h>
#include <stdint.h>
#include <stdlib.h>
#include <string.h>
#include <strings.h>
#include <sys/syscall.h>
#include <sys/sysinfo.h>
#include <sys/wait.h>
#include <time.h>
#include <unistd.h>

typedef int BOOL;
typedef uint32_t DWORD;
typedef uint16_t WCHAR;
typedef void *HANDLE;
typedef int32_t HRESULT;
typedef struct { uint32_t a; uint16_t b, c; uint8_t d[8]; } GUID;

enum { ERROR_INVALID_HANDLE = 6, ERROR_ACCESS_DENIED = 5, ERROR_INVALID_PARAMETER = 87,
       ERROR_NO_TOKEN = 1008 };
#define S_OK ((HRESULT)0)
#define E_NOTIMPL ((HRESULT)0x80004001)
#define E_NOINTERFACE ((HRESULT)0x80004002)
#define E_POINTER ((HRESULT)0x80004003)
#define E_INVALIDARG ((HRESULT)0x80070057)
#define E_NOTFOUND ((HRESULT)0x80070490)
#define REGDB_E_CLASSNOTREG ((HRESULT)0x80040154)

static BOOL fail(int error) { errno = error; return 0; }

/* ---- kernel32 ---- */

typedef struct {
    DWORD dwLength, dwMemoryLoad;
    uint64_t ullTotalPhys, ullAvailPhys, ullTotalPageFile, ullAvailPageFile,
             ullTotalVirtual, ullAvailVirtual, ullAvailExtendedVirtual;
} MEMORYSTATUSEX;

BOOL GlobalMemoryStatusEx(MEMORYSTATUSEX *status)
{
    struct sysinfo info;
    if (status == NULL || status->dwLength != sizeof *status) return fail(ERROR_INVALID_PARAMETER);
    if (sysinfo(&info) != 0) return 0;
    uint64_t unit = info.mem_unit;
    status->ullTotalPhys = info.totalram * unit;
    status->ullAvailPhys = (info.freeram + info.bufferram) * unit;
    status->ullTotalPageFile = (info.totalram + info.totalswap) * unit;
    status->ullAvailPageFile = (info.freeram + info.bufferram + info.freeswap) * unit;
    status->ullTotalVirtual = UINT64_C(1) << 47;
    status->ullAvailVirtual = status->ullTotalVirtual;
    status->ullAvailExtendedVirtual = 0;
    status->dwMemoryLoad = status->ullTotalPhys
        ? (DWORD)(100 - status->ullAvailPhys * 100 / status->ullTotalPhys) : 0;
    return 1;
}

uint64_t GetTickCount64(void)
{
    struct timespec now;
    clock_gettime(CLOCK_MONOTONIC, &now);
    return (uint64_t)now.tv_sec * 1000 + now.tv_nsec / 1000000;
}

#define ES_CONTINUOUS 0x80000000u
static DWORD execution_state = ES_CONTINUOUS;

/* With ES_CONTINUOUS the state is kept until the next such call; the previous one is returned. */
DWORD SetThreadExecutionState(DWORD state)
{
    DWORD previous = execution_state;
    if (state & ES_CONTINUOUS) execution_state = state;
    return previous;
}

DWORD GetCurrentThreadId(void) { return (DWORD)syscall(SYS_gettid); }

/* The console session is 1 while an X display is set; without one there is none. */
DWORD WTSGetActiveConsoleSessionId(void)
{
    const char *display = getenv("DISPLAY");
    return display && *display ? 1 : 0xFFFFFFFFu;
}

/* Handles made here: user tokens (the session in the low bits), environment blocks and process
 * ids. Closing one that is null fails as on Windows. */
#define TOKEN_BASE 0x7A000000u
BOOL CloseHandle(HANDLE handle) { return handle ? 1 : fail(ERROR_INVALID_HANDLE); }

/* ---- wtsapi32, advapi32, userenv ---- */

BOOL WTSQueryUserToken(DWORD session, HANDLE *token)
{
    if (token == NULL) return fail(ERROR_INVALID_PARAMETER);
    if (session == 0 || session != WTSGetActiveConsoleSessionId()) return fail(ERROR_NO_TOKEN);
    *token = (HANDLE)(uintptr_t)(TOKEN_BASE | session);
    return 1;
}

static BOOL valid_token(HANDLE token) { return ((uintptr_t)token & ~0xFFFFu) == TOKEN_BASE; }

BOOL DuplicateTokenEx(HANDLE token, DWORD access, void *attributes, int level, int type, HANDLE *copy)
{
    (void)access; (void)attributes; (void)level; (void)type;
    if (!valid_token(token) || copy == NULL) return fail(ERROR_INVALID_HANDLE);
    *copy = token;
    return 1;
}

/* The environment block is this process's environment as UTF-16 "NAME=value" strings. */
BOOL CreateEnvironmentBlock(WCHAR **block, HANDLE token, BOOL inherit)
{
    extern char **environ;
    (void)inherit;
    if (block == NULL || (token && !valid_token(token))) return fail(ERROR_INVALID_HANDLE);
    size_t length = 1;
    for (char **e = environ; *e; e++) length += strlen(*e) + 1;
    WCHAR *out = *block = malloc(length * sizeof(WCHAR));
    if (out == NULL) return 0;
    for (char **e = environ; *e; e++) {
        for (const unsigned char *c = (const unsigned char *)*e; *c; c++) *out++ = *c;
        *out++ = 0;
    }
    *out = 0;
    return 1;
}

BOOL DestroyEnvironmentBlock(WCHAR *block) { free(block); return 1; }

typedef struct { HANDLE hProcess, hThread; DWORD dwProcessId, dwThreadId; } PROCESS_INFORMATION;

static char *narrow(const WCHAR *text)
{
    size_t n = 0;
    while (text[n]) n++;
    char *out = malloc(n + 1);
    for (size_t i = 0; i <= n; i++) out[i] = text[i] < 0x80 ? (char)text[i] : '?';
    return out;
}

/* Splits a Windows command line on blanks outside double quotes. */
static char **split(char *line, int extra)
{
    char **argv = calloc(strlen(line) + 2 + extra, sizeof *argv);
    int argc = extra;
    for (char *in = line; *in;) {
        while (*in == ' ' || *in == '\t') in++;
        if (!*in) break;
        char *out = in, *arg = in;
        int quoted = 0;
        for (; *in && (quoted || (*in != ' ' && *in != '\t')); in++) {
            if (*in == '"') quoted = !quoted; else *out++ = *in;
        }
        if (*in) in++;
        *out = 0;
        argv[argc++] = arg;
    }
    return argv;
}

/* Starts the command line as a real process in a session of its own (a .exe through mono), with
 * the given UTF-16 environment block, and fills in its ids. */
BOOL CreateProcessAsUserW(HANDLE token, const WCHAR *application, WCHAR *command_line, void *process_attributes,
    void *thread_attributes, BOOL inherit, DWORD flags, const WCHAR *environment, const WCHAR *directory,
    void *startup, PROCESS_INFORMATION *info)
{
    (void)application; (void)process_attributes; (void)thread_attributes; (void)inherit; (void)flags; (void)startup;
    if (!valid_token(token) || command_line == NULL || info == NULL) return fail(ERROR_INVALID_PARAMETER);
    char *line = narrow(command_line);
    char **argv = split(line, 1);
    if (argv[1] == NULL) { free(argv); free(line); return fail(ERROR_INVALID_PARAMETER); }
    size_t length = strlen(argv[1]);
    char **run = length > 4 && strcasecmp(argv[1] + length - 4, ".exe") == 0 ? (argv[0] = "mono", argv) : argv + 1;

    char **envp = NULL;
    if (environment) {
        int count = 0;
        for (const WCHAR *e = environment; *e; count++) while (*e++) {}
        envp = calloc(count + 1, sizeof *envp);
        int i = 0;
        for (const WCHAR *e = environment; *e; i++) { envp[i] = narrow(e); while (*e++) {} }
    }
    char *cwd = directory ? narrow(directory) : NULL;

    int ids[2];
    if (pipe(ids) != 0) return 0;
    pid_t child = fork();
    if (child == 0) {
        /* The grandchild runs the program, so it is nobody's zombie. */
        close(ids[0]);
        setsid();
        pid_t program = fork();
        if (program == 0) {
            close(ids[1]);
            if (cwd && chdir(cwd) != 0) _exit(127);
            if (envp) execvpe(run[0], run, envp); else execvp(run[0], run);
            _exit(127);
        }
        (void)!write(ids[1], &program, sizeof program);
        _exit(0);
    }
    close(ids[1]);
    pid_t program = -1;
    BOOL started = child > 0 && read(ids[0], &program, sizeof program) == sizeof program && program > 0;
    close(ids[0]);
    if (child > 0) while (waitpid(child, NULL, 0) < 0 && errno == EINTR) {}
    if (envp) { for (char **e = envp; *e; e++) free(*e); free(envp); }
    free(cwd); free(argv); free(line);
    if (!started) return fail(ERROR_ACCESS_DENIED);
    info->hProcess = info->hThread = (HANDLE)(intptr_t)program;
    info->dwProcessId = info->dwThreadId = (DWORD)program;
    return 1;
}

/* ---- user32 ---- */

static HANDLE foreground;
static DWORD foreground_thread;
static intptr_t dpi_context;

BOOL SetProcessDpiAwarenessContext(intptr_t context)
{
    if (dpi_context) return fail(ERROR_ACCESS_DENIED);
    dpi_context = context;
    return 1;
}

/* EM_SETCUEBANNER takes the hint text; no other message is answered. */
intptr_t SendMessageW(HANDLE window, unsigned message, uintptr_t wparam, const WCHAR *lparam)
{
    (void)wparam;
    return window && message == 0x1501 && lparam ? 1 : 0;
}

HANDLE GetForegroundWindow(void) { return foreground; }

DWORD GetWindowThreadProcessId(HANDLE window, DWORD *process)
{
    if (process) *process = window && window == foreground ? (DWORD)getpid() : 0;
    return window && window == foreground ? foreground_thread : 0;
}

BOOL AttachThreadInput(DWORD attach, DWORD attach_to, BOOL do_attach)
{
    (void)do_attach;
    return attach && attach_to && attach != attach_to ? 1 : fail(ERROR_INVALID_PARAMETER);
}

BOOL SetForegroundWindow(HANDLE window)
{
    if (!window) return 0;
    foreground = window;
    foreground_thread = GetCurrentThreadId();
    return 1;
}

BOOL BringWindowToTop(HANDLE window) { return SetForegroundWindow(window); }

/* Windows of other processes are looked up on the X display, through libX11 when it is there. */
typedef struct _XDisplay Display;
static struct {
    void *library;
    Display *(*open)(const char *);
    unsigned long (*root)(Display *);
    int (*query)(Display *, unsigned long, unsigned long *, unsigned long *, unsigned long **, unsigned *);
    int (*fetch)(Display *, unsigned long, char **);
    int (*map_raised)(Display *, unsigned long);
    int (*flush)(Display *);
    int (*free)(void *);
    Display *display;
} x;

static int x_open(void)
{
    if (x.display) return 1;
    if (!x.library && !(x.library = dlopen("libX11.so.6", RTLD_LAZY))) return 0;
    x.open = dlsym(x.library, "XOpenDisplay");
    x.root = dlsym(x.library, "XDefaultRootWindow");
    x.query = dlsym(x.library, "XQueryTree");
    x.fetch = dlsym(x.library, "XFetchName");
    x.map_raised = dlsym(x.library, "XMapRaised");
    x.flush = dlsym(x.library, "XFlush");
    x.free = dlsym(x.library, "XFree");
    return x.open && (x.display = x.open(NULL)) != NULL;
}

static unsigned long x_find(unsigned long window, const char *title)
{
    char *name = NULL;
    if (x.fetch(x.display, window, &name) && name) {
        int same = strcmp(name, title) == 0;
        x.free(name);
        if (same) return window;
    }
    unsigned long root, parent, *children = NULL, found = 0;
    unsigned count = 0;
    if (x.query(x.display, window, &root, &parent, &children, &count)) {
        for (unsigned i = 0; i < count && !found; i++) found = x_find(children[i], title);
        if (children) x.free(children);
    }
    return found;
}

HANDLE FindWindowW(const WCHAR *class_name, const WCHAR *title)
{
    (void)class_name;
    if (title == NULL || !x_open()) return NULL;
    char *wanted = narrow(title);
    unsigned long window = x_find(x.root(x.display), wanted);
    free(wanted);
    return (HANDLE)window;
}

BOOL ShowWindow(HANDLE window, int command)
{
    (void)command;
    BOOL was_foreground = window == foreground;
    if (window && x_open()) { x.map_raised(x.display, (unsigned long)window); x.flush(x.display); }
    return was_foreground;
}

/* ---- ole32: Core Audio's default output device ---- */

static const GUID CLSID_MMDeviceEnumerator = {0xBCDE0395, 0xE52F, 0x467C, {0x8E, 0x3D, 0xC4, 0x57, 0x92, 0x91, 0x69, 0x2E}};
static const GUID IID_IUnknown = {0x00000000, 0x0000, 0x0000, {0xC0, 0, 0, 0, 0, 0, 0, 0x46}};
static const GUID IID_IMMDeviceEnumerator = {0xA95664D2, 0x9614, 0x4F35, {0xA7, 0x46, 0xDE, 0x8D, 0xB6, 0x36, 0x17, 0xE6}};
static const GUID IID_IMMDevice = {0xD666063F, 0x1587, 0x4E43, {0x81, 0xF1, 0xB9, 0x48, 0xE8, 0x07, 0x36, 0x3F}};
static const GUID IID_IAudioEndpointVolume = {0x5CDF2C82, 0x841E, 0x4546, {0x97, 0x22, 0x0C, 0xF7, 0x40, 0x78, 0x22, 0x9A}};

/* Each object is a static instance: a vtable pointer followed by the interface it answers to. */
typedef struct { void **vtable; const GUID *iid; } Object;

static HRESULT QueryInterface(Object *self, const GUID *iid, void **out)
{
    if (out == NULL) return E_POINTER;
    if (memcmp(iid, &IID_IUnknown, sizeof *iid) == 0 || memcmp(iid, self->iid, sizeof *iid) == 0) {
        *out = self;
        return S_OK;
    }
    *out = NULL;
    return E_NOINTERFACE;
}
static uint32_t AddRef(Object *self) { (void)self; return 1; }
static uint32_t Release(Object *self) { (void)self; return 1; }
static HRESULT not_implemented(void) { return E_NOTIMPL; }

static float master_level = 1.0f;
static BOOL muted;

static HRESULT SetMasterVolumeLevelScalar(Object *self, float level, const GUID *context)
{
    (void)self; (void)context;
    if (level < 0.0f || level > 1.0f) return E_INVALIDARG;
    master_level = level;
    return S_OK;
}
static HRESULT GetMasterVolumeLevelScalar(Object *self, float *level)
{
    (void)self;
    if (level == NULL) return E_POINTER;
    *level = master_level;
    return S_OK;
}
static HRESULT SetMute(Object *self, BOOL mute, const GUID *context) { (void)self; (void)context; muted = mute != 0; return S_OK; }
static HRESULT GetMute(Object *self, BOOL *mute) { (void)self; if (mute == NULL) return E_POINTER; *mute = muted; return S_OK; }

static void *endpoint_vtable[] = {
    QueryInterface, AddRef, Release,
    not_implemented, not_implemented, not_implemented, not_implemented, /* notify, channel count, dB level */
    SetMasterVolumeLevelScalar, not_implemented, GetMasterVolumeLevelScalar,
    not_implemented, not_implemented, not_implemented, not_implemented, /* channel levels */
    SetMute, GetMute,
};
static Object endpoint = { endpoint_vtable, &IID_IAudioEndpointVolume };

static HRESULT Activate(Object *self, const GUID *iid, DWORD context, void *parameters, void **out)
{
    (void)self; (void)context; (void)parameters;
    if (out == NULL) return E_POINTER;
    if (memcmp(iid, &IID_IAudioEndpointVolume, sizeof *iid) != 0) { *out = NULL; return E_NOINTERFACE; }
    *out = &endpoint;
    return S_OK;
}
static void *device_vtable[] = { QueryInterface, AddRef, Release, Activate };
static Object device = { device_vtable, &IID_IMMDevice };

/* Only output (eRender) has a default device. */
static HRESULT GetDefaultAudioEndpoint(Object *self, int flow, int role, void **out)
{
    (void)self; (void)role;
    if (out == NULL) return E_POINTER;
    *out = flow == 0 ? &device : NULL;
    return flow == 0 ? S_OK : E_NOTFOUND;
}
static void *enumerator_vtable[] = {
    QueryInterface, AddRef, Release, not_implemented, GetDefaultAudioEndpoint,
};
static Object enumerator = { enumerator_vtable, &IID_IMMDeviceEnumerator };

HRESULT CoCreateInstance(const GUID *class_id, void *outer, DWORD context, const GUID *iid, void **out)
{
    (void)outer; (void)context;
    if (out == NULL) return E_POINTER;
    *out = NULL;
    if (memcmp(class_id, &CLSID_MMDeviceEnumerator, sizeof *class_id) != 0) return REGDB_E_CLASSNOTREG;
    return QueryInterface(&enumerator, iid, out);
}
