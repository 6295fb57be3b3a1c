/*
 * Win32 stand-in (stubs/win32): a plain replacement of the kernel32, user32, advapi32 and ntdll
 * functions that the ElviDex programs P/Invoke, so that they run under Mono on Linux. Each
 * program's .exe.config maps those DLL names to this library (Mono dllmap). It is not Windows:
 * it holds exactly the functions the code declares, with the signatures it declares, and does
 * only the work their callers rely on.
 *
 * - Named mutexes are lock files that each open handle holds a shared flock on, so a name exists
 *   (ERROR_ALREADY_EXISTS, 183) while any process, this one included, holds a handle to it.
 * - CreateProcess starts the program through Mono's own Process class, so Mono reaps it and
 *   knows its exit code; with CREATE_SUSPENDED it stays stopped before exec until ResumeThread
 *   (SIGCONT). A .exe is run through mono. The thread id is the process id.
 * - Job objects are folders: the assigned processes are listed there, QueryInformationJobObject
 *   reports the live ones, and a watchdog kills them when no process holds the job any more while
 *   the kill-on-close limit is set.
 * - Window calls succeed without effect; the long-path calls (junctions, DOS devices, short
 *   names, final paths) refuse with ERROR_NOT_SUPPORTED, as Windows may.
 * - Mono's internal calls for named events, waits and process start times are replaced when the
 *   library loads, so that named events and start times agree across processes (see below).
 * Handles point at records whose first eight bytes are zero, so that Mono's own close of a
 * SafeHandle ignores them. Errors are returned through errno, which Mono reads for SetLastError.
 * The state lives under $ELVIDEX_WIN32_ROOT, else /tmp/elvidex-win32-<uid>.
 */
#define _GNU_SOURCE
#include <dlfcn.h>
#include <errno.h>
#include <fcntl.h>
#include <pthread.h>
#include <signal.h>
#include <stdint.h>
#include <stdio.h>
#include <stdlib.h>
#include <string.h>
#include <sys/file.h>
#include <sys/stat.h>
#include <sys/wait.h>
#include <time.h>
#include <unistd.h>

typedef uint16_t wchar16;
typedef int BOOL;

enum { ERROR_FILE_NOT_FOUND = 2, ERROR_INVALID_HANDLE = 6, ERROR_NOT_SUPPORTED = 50,
       ERROR_INVALID_PARAMETER = 87, ERROR_ALREADY_EXISTS = 183, ERROR_MORE_DATA = 234 };
enum { KIND_MUTEX = 1, KIND_JOB, KIND_PROCESS, KIND_THREAD };

typedef struct {
    uint32_t mono_type, mono_ref; /* zero: Mono's CloseEvent/Close leave the record alone */
    int kind, pid, fd;
    char path[512];
} Handle;

static pthread_mutex_t table_lock = PTHREAD_MUTEX_INITIALIZER;

static Handle *new_handle(int kind, int pid, int fd, const char *path)
{
    Handle *h = calloc(1, sizeof(Handle));
    h->kind = kind; h->pid = pid; h->fd = fd;
    if (path) snprintf(h->path, sizeof h->path, "%s", path);
    return h;
}

static BOOL fail(int error) { errno = error; return 0; }

/* UTF-16 (as Mono marshals CharSet.Unicode) to a new UTF-8 string. */
static char *utf8(const wchar16 *text, size_t length)
{
    char *out = malloc(length * 3 + 1), *p = out;
    for (size_t i = 0; i < length; i++) {
        uint32_t c = text[i];
        if (c >= 0xd800 && c < 0xdc00 && i + 1 < length && text[i + 1] >= 0xdc00 && text[i + 1] < 0xe000)
            c = 0x10000 + ((c - 0xd800) << 10) + (text[++i] - 0xdc00);
        if (c < 0x80) *p++ = c;
        else if (c < 0x800) { *p++ = 0xc0 | c >> 6; *p++ = 0x80 | (c & 63); }
        else if (c < 0x10000) { *p++ = 0xe0 | c >> 12; *p++ = 0x80 | (c >> 6 & 63); *p++ = 0x80 | (c & 63); }
        else { *p++ = 0xf0 | c >> 18; *p++ = 0x80 | (c >> 12 & 63); *p++ = 0x80 | (c >> 6 & 63); *p++ = 0x80 | (c & 63); }
    }
    *p = 0;
    return out;
}

static size_t wlen(const wchar16 *text) { size_t n = 0; while (text && text[n]) n++; return n; }

static const char *state_root(void)
{
    static char root[256];
    if (!root[0]) {
        const char *set = getenv("ELVIDEX_WIN32_ROOT");
        if (set && *set) snprintf(root, sizeof root, "%s", set);
        else snprintf(root, sizeof root, "/tmp/elvidex-win32-%d", (int)getuid());
        mkdir(root, 0700);
    }
    return root;
}

/* Global\ and Local\ names share one namespace here; the name becomes a file name. */
static void object_path(char *out, size_t size, const char *prefix, const wchar16 *name)
{
    char *text = utf8(name, wlen(name));
    for (char *p = text; *p; p++) if (!((*p >= 'a' && *p <= 'z') || (*p >= 'A' && *p <= 'Z') || (*p >= '0' && *p <= '9') || *p == '.' || *p == '-')) *p = '_';
    snprintf(out, size, "%s/%s-%s", state_root(), prefix, text);
    free(text);
}

/* ---- advapi32 ---- */

BOOL ConvertStringSecurityDescriptorToSecurityDescriptor(const wchar16 *value, uint32_t revision, void **descriptor, void *size)
{
    if (!value || revision != 1) return fail(ERROR_INVALID_PARAMETER);
    *descriptor = calloc(1, 64);
    return 1;
}

void *LocalFree(void *value) { free(value); return NULL; }

/* ---- mutexes ----
 * Every handle to a named mutex holds a shared flock on the name's lock file, so the mutex exists
 * while a handle to it is open in any process. Creating or opening first tries an exclusive lock,
 * which is had only when no handle is open. Closing a handle, whether Mono closes it (close_event)
 * or the code calls CloseHandle, drops its lock. */
typedef struct OpenMutexHandle { Handle *handle; struct OpenMutexHandle *next; } OpenMutexHandle;
static OpenMutexHandle *open_mutexes;

static void release_mutex(Handle *handle)
{
    pthread_mutex_lock(&table_lock);
    for (OpenMutexHandle **p = &open_mutexes; *p; p = &(*p)->next)
        if ((*p)->handle == handle) { OpenMutexHandle *o = *p; *p = o->next; free(o); close(handle->fd); handle->fd = -1; break; }
    pthread_mutex_unlock(&table_lock);
}

/* A handle holding a shared lock on the name; *existed tells whether another handle was open. */
static Handle *mutex_handle(const wchar16 *name, int create, int *existed)
{
    char path[512];
    object_path(path, sizeof path, "mutex", name);
    int fd = open(path, O_RDWR | O_CLOEXEC | (create ? O_CREAT : 0), 0600);
    if (fd < 0) return NULL;
    *existed = flock(fd, LOCK_EX | LOCK_NB) != 0;
    if (!*existed && !create) { close(fd); return NULL; }
    flock(fd, LOCK_SH);
    OpenMutexHandle *o = malloc(sizeof(OpenMutexHandle));
    o->handle = new_handle(KIND_MUTEX, 0, fd, path);
    pthread_mutex_lock(&table_lock);
    o->next = open_mutexes; open_mutexes = o;
    pthread_mutex_unlock(&table_lock);
    return o->handle;
}

void *CreateMutex(void *attributes, BOOL owner, const wchar16 *name)
{
    int existed;
    Handle *handle = mutex_handle(name, 1, &existed);
    errno = !handle ? ERROR_FILE_NOT_FOUND : existed ? ERROR_ALREADY_EXISTS : 0;
    return handle;
}

void *OpenMutex(uint32_t access, BOOL inherit, const wchar16 *name)
{
    int existed;
    Handle *handle = mutex_handle(name, 0, &existed);
    if (!handle) errno = ERROR_FILE_NOT_FOUND;
    return handle;
}

/* ---- processes ---- */

/* Reads /proc/<pid>/stat into buffer; returns the state letter's position (field 3), or NULL
 * when the process is gone. Only open, read and close, so the watchdog may call it after fork. */
static char *process_state(int pid, char *buffer, size_t size)
{
    char path[64];
    snprintf(path, sizeof path, "/proc/%d/stat", pid);
    int fd = open(path, O_RDONLY | O_CLOEXEC);
    if (fd < 0) return NULL;
    ssize_t n = read(fd, buffer, size - 1);
    close(fd);
    if (n <= 0) return NULL;
    buffer[n] = 0;
    char *p = strrchr(buffer, ')');
    return p && p[1] == ' ' ? p + 2 : NULL;
}

/* Field 22 of /proc/<pid>/stat; 0 when the process is gone or a zombie. */
static unsigned long long start_time(int pid)
{
    char buffer[1024];
    char *p = process_state(pid, buffer, sizeof buffer);
    if (!p || *p == 'Z' || *p == 'X') return 0;
    int field = 3;
    for (; *p && field < 22; p++) if (*p == ' ') field++;
    return strtoull(p, NULL, 10);
}

/* Windows command-line rules: quotes group, 2n backslashes before a quote give n and the quote
 * acts, 2n+1 give n and a literal quote; other backslashes are literal. */
static char **split_command_line(const char *line, int *count)
{
    char **argv = calloc(strlen(line) + 2, sizeof(char *));
    const char *p = line;
    int n = 0;
    while (*p) {
        while (*p == ' ' || *p == '\t') p++;
        if (!*p) break;
        char *arg = malloc(strlen(p) + 1), *o = arg;
        int quoted = 0;
        while (*p && (quoted || (*p != ' ' && *p != '\t'))) {
            int slashes = 0;
            while (*p == '\\') { slashes++; p++; }
            if (*p == '"') {
                for (int i = 0; i < slashes / 2; i++) *o++ = '\\';
                if (slashes % 2) *o++ = '"';
                else if (quoted && p[1] == '"') { *o++ = '"'; p++; }
                else quoted = !quoted;
                p++;
            } else {
                for (int i = 0; i < slashes; i++) *o++ = '\\';
                if (*p && (quoted || (*p != ' ' && *p != '\t'))) *o++ = *p++;
            }
        }
        *o = 0;
        argv[n++] = arg;
    }
    *count = n;
    return argv;
}

static char *find_mono(void)
{
    const char *path = getenv("PATH");
    static char found[512];
    while (path && *path) {
        const char *end = strchr(path, ':');
        size_t length = end ? (size_t)(end - path) : strlen(path);
        snprintf(found, sizeof found, "%.*s/mono", (int)length, path);
        if (access(found, X_OK) == 0) return found;
        path = end ? end + 1 : NULL;
    }
    return "/usr/bin/mono";
}

/* The child is started by Mono's own Process class (reached through the embedding API of the
 * runtime that loaded this library), so that Mono reaps it and Process.ExitCode works for the
 * caller. Suspension: the child is /bin/sh stopping itself before it execs the program, so its
 * pid is the program's; ResumeThread sends SIGCONT. */
typedef void *(*Lookup)();
static void *mono_call(const char *name) { return dlsym(RTLD_DEFAULT, name); }

static void *invoke(void *method, void *object, void **args)
{
    void *exception = NULL;
    void *result = ((void *(*)(void *, void *, void **, void **))mono_call("mono_runtime_invoke"))(method, object, args, &exception);
    if (exception) errno = ERROR_NOT_SUPPORTED;
    return exception ? (void *)-1 : result;
}

static void *property(void *klass, const char *name, int setter)
{
    void *found = ((void *(*)(void *, const char *))mono_call("mono_class_get_property_from_name"))(klass, name);
    return ((void *(*)(void *))mono_call(setter ? "mono_property_get_set_method" : "mono_property_get_get_method"))(found);
}

static void *string_object(const char *text) { return ((void *(*)(void *, const char *))mono_call("mono_string_new"))(((void *(*)(void))mono_call("mono_domain_get"))(), text); }

static int set_string(void *klass, void *object, const char *name, const char *value)
{
    void *args[1] = { string_object(value) };
    return invoke(property(klass, name, 1), object, args) != (void *)-1;
}

static void *virtual_method(void *object, void *klass, const char *name, int count)
{
    void *method = ((void *(*)(void *, const char *, int))mono_call("mono_class_get_method_from_name"))(klass, name, count);
    return ((void *(*)(void *, void *))mono_call("mono_object_get_virtual_method"))(object, method);
}

/* Quotes an argument for Mono's shell-style split of ProcessStartInfo.Arguments. */
static void append_quoted(char *out, const char *text)
{
    char *o = out + strlen(out);
    *o++ = ' '; *o++ = '\'';
    for (; *text; text++) { if (*text == '\'') { memcpy(o, "'\\''", 4); o += 4; } else *o++ = *text; }
    *o++ = '\''; *o = 0;
}

static int spawn_through_mono(char **argv, char **envp, const char *directory, int suspended, int inherit)
{
    if (!mono_call("mono_runtime_invoke")) return -1;
    void *domain = ((void *(*)(void))mono_call("mono_domain_get"))();
    void *image = ((void *(*)(const char *))mono_call("mono_image_loaded"))("System");
    Lookup find = (Lookup)mono_call("mono_class_from_name");
    void *info_class = find(image, "System.Diagnostics", "ProcessStartInfo");
    void *process_class = find(image, "System.Diagnostics", "Process");
    void *dictionary_class = find(image, "System.Collections.Specialized", "StringDictionary");
    void *(*create)(void *, void *) = (void *(*)(void *, void *))mono_call("mono_object_new");
    void (*init)(void *) = (void (*)(void *))mono_call("mono_runtime_object_init");
    void *info = create(domain, info_class), *process = create(domain, process_class);
    init(info); init(process);
    size_t size = 96;
    for (char **a = argv; *a; a++) size += strlen(*a) * 4 + 4;
    char *arguments = malloc(size);
    strcpy(arguments, suspended ? "-c 'kill -STOP $$; exec \"$0\" \"$@\"" : "-c 'exec \"$0\" \"$@\"");
    /* Without inherited handles the child's standard handles are not the parent's. */
    strcat(arguments, inherit ? "'" : " </dev/null >/dev/null 2>&1'");
    for (char **a = argv; *a; a++) append_quoted(arguments, *a);
    int no = 0;
    void *flag[1] = { &no };
    int ok = set_string(info_class, info, "FileName", "/bin/sh") && set_string(info_class, info, "Arguments", arguments)
        && (!directory || set_string(info_class, info, "WorkingDirectory", directory))
        && invoke(property(info_class, "UseShellExecute", 1), info, flag) != (void *)-1;
    free(arguments);
    if (!ok) return -1;
    if (envp) {
        void *variables = invoke(property(info_class, "EnvironmentVariables", 0), info, NULL);
        if (variables == (void *)-1 || invoke(virtual_method(variables, dictionary_class, "Clear", 0), variables, NULL) == (void *)-1) return -1;
        void *add = virtual_method(variables, dictionary_class, "Add", 2);
        for (char **e = envp; *e; e++) {
            char *equals = strchr(*e, '=');
            if (!equals || equals == *e) continue;
            *equals = 0;
            void *pair[2] = { string_object(*e), string_object(equals + 1) };
            *equals = '=';
            if (invoke(add, variables, pair) == (void *)-1) return -1;
        }
    }
    void *start_info[1] = { info };
    if (invoke(property(process_class, "StartInfo", 1), process, start_info) == (void *)-1
        || invoke(((void *(*)(void *, const char *, int))mono_call("mono_class_get_method_from_name"))(process_class, "Start", 0), process, NULL) == (void *)-1)
        return -1;
    void *id = invoke(property(process_class, "Id", 0), process, NULL);
    return id == (void *)-1 ? -1 : *(int *)((void *(*)(void *))mono_call("mono_object_unbox"))(id);
}

/* Waits until the child has stopped itself (state T) or is gone. */
static void wait_stopped(int pid)
{
    char buffer[1024];
    for (int i = 0; i < 1000; i++) {
        char *state = process_state(pid, buffer, sizeof buffer);
        if (!state || *state == 'T' || *state == 'Z') return;
        struct timespec pause = { 0, 5 * 1000000 };
        nanosleep(&pause, NULL);
    }
}

typedef struct { void *process, *thread; int processId, threadId; } ProcessInformation;

BOOL CreateProcess(const wchar16 *application, wchar16 *commandLine, void *processSecurity, void *threadSecurity,
                   BOOL inherit, uint32_t flags, const uint8_t *environment, const wchar16 *workingDirectory,
                   void *startup, ProcessInformation *created)
{
    if (!commandLine || (application && wlen(application) >= 4 && application[0] == '\\' && application[1] == '\\'))
        return fail(ERROR_NOT_SUPPORTED);
    char *line = utf8(commandLine, wlen(commandLine));
    int count;
    char **args = split_command_line(line, &count);
    free(line);
    if (count == 0) return fail(ERROR_INVALID_PARAMETER);
    char *program = application ? utf8(application, wlen(application)) : strdup(args[0]);
    if (access(program, F_OK) != 0) return fail(ERROR_FILE_NOT_FOUND);
    size_t length = strlen(program);
    int managed = length > 4 && !strcasecmp(program + length - 4, ".exe");
    char **argv = calloc(count + 3, sizeof(char *));
    int a = 0;
    if (managed) argv[a++] = find_mono();
    argv[a++] = program;
    for (int i = 1; i < count; i++) argv[a++] = args[i];
    char **envp = NULL;
    if (environment) {
        const wchar16 *block = (const wchar16 *)environment;
        int entries = 0;
        for (const wchar16 *p = block; *p; p += wlen(p) + 1) entries++;
        envp = calloc(entries + 1, sizeof(char *));
        entries = 0;
        for (const wchar16 *p = block; *p; p += wlen(p) + 1) envp[entries++] = utf8(p, wlen(p));
    }
    char *directory = workingDirectory ? utf8(workingDirectory, wlen(workingDirectory)) : NULL;
    if (directory && access(directory, F_OK) != 0) return fail(ERROR_FILE_NOT_FOUND);
    int suspended = (flags & 0x4) != 0;
    int pid = spawn_through_mono(argv, envp, directory, suspended, inherit);
    if (pid <= 0) return fail(ERROR_NOT_SUPPORTED);
    if (suspended) wait_stopped(pid);
    created->process = new_handle(KIND_PROCESS, pid, -1, NULL);
    created->thread = new_handle(KIND_THREAD, pid, -1, NULL);
    created->processId = created->threadId = pid;
    errno = 0;
    return 1;
}

void *OpenThread(uint32_t access, BOOL inherit, int id)
{
    if (!start_time(id)) { errno = ERROR_INVALID_PARAMETER; return NULL; }
    return new_handle(KIND_THREAD, id, -1, NULL);
}

uint32_t GetProcessIdOfThread(Handle *thread)
{
    if (!thread || thread->kind != KIND_THREAD) { errno = ERROR_INVALID_HANDLE; return 0; }
    return thread->pid;
}

uint32_t ResumeThread(Handle *thread)
{
    if (!thread || thread->kind != KIND_THREAD || kill(thread->pid, SIGCONT) != 0) { errno = ERROR_INVALID_HANDLE; return UINT32_MAX; }
    return 1;
}

BOOL TerminateProcess(Handle *process, uint32_t code)
{
    if (!process || process->kind != KIND_PROCESS) return fail(ERROR_INVALID_HANDLE);
    return kill(process->pid, SIGKILL) == 0 ? 1 : fail(ERROR_INVALID_HANDLE);
}

BOOL CloseHandle(Handle *handle)
{
    if (!handle) return fail(ERROR_INVALID_HANDLE);
    if (handle->kind == KIND_MUTEX) release_mutex(handle);
    if (handle->fd >= 0) { close(handle->fd); handle->fd = -1; }
    return 1;
}

void *GetCurrentProcess(void) { return (void *)(intptr_t)-1; }

BOOL IsWow64Process2(void *process, uint16_t *emulated, uint16_t *native)
{
    *emulated = 0;
    *native = 0x8664;
    return 1;
}

typedef struct { void *reserved1, *peb, *reserved2, *reserved3, *pid, *parent; } BasicInformation;

/* The callers ask only about the current process (class 0, basic information). */
int NtQueryInformationProcess(void *process, int type, BasicInformation *info, int size, int *used)
{
    if (type != 0 || size < (int)sizeof *info) return (int)0xC0000004;
    memset(info, 0, sizeof *info);
    info->pid = (void *)(intptr_t)getpid();
    info->parent = (void *)(intptr_t)getppid();
    *used = sizeof *info;
    return 0;
}

uint64_t GetTickCount64(void)
{
    struct timespec now;
    clock_gettime(CLOCK_MONOTONIC, &now);
    return (uint64_t)now.tv_sec * 1000 + now.tv_nsec / 1000000;
}

/* ---- job objects: <root>/job-<name>/{holders,flags,pids} ---- */

static void job_file(char *out, size_t size, const char *job, const char *name) { snprintf(out, size, "%s/%s", job, name); }

/* Reads "pid start" lines; only open, read and close, so the watchdog may call it after fork. */
static int job_members(const char *job, int *pids, unsigned long long *starts, int capacity)
{
    char path[600], buffer[8192];
    job_file(path, sizeof path, job, "pids");
    int fd = open(path, O_RDONLY | O_CLOEXEC), n = 0;
    if (fd < 0) return 0;
    ssize_t length = read(fd, buffer, sizeof buffer - 1);
    close(fd);
    if (length <= 0) return 0;
    buffer[length] = 0;
    for (char *p = buffer; *p && n < capacity;) {
        long long pid = 0; unsigned long long start = 0;
        while (*p >= '0' && *p <= '9') pid = pid * 10 + (*p++ - '0');
        if (*p == ' ') p++;
        while (*p >= '0' && *p <= '9') start = start * 10 + (*p++ - '0');
        while (*p && *p != '\n') p++;
        if (*p) p++;
        if (pid > 0) { pids[n] = (int)pid; starts[n] = start; n++; }
    }
    return n;
}

static int job_active(const char *job, int *pids, int capacity, int *total)
{
    int all[1024]; unsigned long long starts[1024];
    int n = job_members(job, all, starts, 1024), active = 0;
    for (int i = 0; i < n; i++)
        if (start_time(all[i]) == starts[i]) { if (pids && active < capacity) pids[active] = all[i]; active++; }
    if (total) *total = n;
    return active;
}

static uint32_t job_flags(const char *job)
{
    char path[600]; uint32_t flags = 0;
    job_file(path, sizeof path, job, "flags");
    int fd = open(path, O_RDONLY | O_CLOEXEC);
    if (fd >= 0) { if (read(fd, &flags, sizeof flags) != sizeof flags) flags = 0; close(fd); }
    return flags;
}

static void remove_job(const char *job)
{
    char path[600];
    job_file(path, sizeof path, job, "pids"); unlink(path);
    job_file(path, sizeof path, job, "flags"); unlink(path);
    job_file(path, sizeof path, job, "holders"); unlink(path);
    rmdir(job);
}

/* Runs in a detached grandchild: when no process holds the job, its processes end with it if the
 * kill-on-close limit is set; the job goes once it has neither holders nor live processes. */
static void watch_job(const char *job)
{
    char holders[600];
    job_file(holders, sizeof holders, job, "holders");
    struct timespec pause = { 0, 200 * 1000000 };
    for (;;) {
        nanosleep(&pause, NULL);
        int fd = open(holders, O_RDWR | O_CLOEXEC);
        if (fd < 0) _exit(0);
        int free_now = flock(fd, LOCK_EX | LOCK_NB) == 0;
        if (free_now) {
            int pids[1024]; unsigned long long starts[1024];
            int n = job_members(job, pids, starts, 1024), alive = 0;
            int kill_all = (job_flags(job) & 0x2000) != 0;
            for (int i = 0; i < n; i++)
                if (start_time(pids[i]) == starts[i]) { alive++; if (kill_all) kill(pids[i], SIGKILL); }
            if (kill_all || !alive) { remove_job(job); close(fd); _exit(0); }
        }
        close(fd);
    }
}

static Handle *hold_job(const char *job)
{
    char holders[600];
    job_file(holders, sizeof holders, job, "holders");
    int fd = open(holders, O_RDWR | O_CREAT | O_CLOEXEC, 0600);
    if (fd < 0) return NULL;
    flock(fd, LOCK_SH);
    return new_handle(KIND_JOB, 0, fd, job);
}

void *CreateJobObject(void *attributes, const wchar16 *name)
{
    char job[512];
    object_path(job, sizeof job, "job", name);
    if (mkdir(job, 0700) != 0) {
        Handle *existing = errno == EEXIST ? hold_job(job) : NULL;
        errno = existing ? ERROR_ALREADY_EXISTS : ERROR_FILE_NOT_FOUND;
        return existing;
    }
    Handle *handle = hold_job(job);
    pid_t child = fork();
    if (child == 0) {
        if (fork() != 0) _exit(0);
        setsid();
        for (int fd = 3; fd < 4096; fd++) close(fd);
        watch_job(job);
    }
    if (child > 0) waitpid(child, NULL, 0);
    errno = 0;
    return handle;
}

void *OpenJobObject(uint32_t access, BOOL inherit, const wchar16 *name)
{
    char job[512];
    object_path(job, sizeof job, "job", name);
    struct stat info;
    if (stat(job, &info) != 0) { errno = ERROR_FILE_NOT_FOUND; return NULL; }
    Handle *handle = hold_job(job);
    if (!handle) errno = ERROR_FILE_NOT_FOUND;
    return handle;
}

BOOL AssignProcessToJobObject(Handle *job, Handle *process)
{
    if (!job || job->kind != KIND_JOB || !process || process->kind != KIND_PROCESS) return fail(ERROR_INVALID_HANDLE);
    char path[600], line[64];
    job_file(path, sizeof path, job->path, "pids");
    int fd = open(path, O_WRONLY | O_CREAT | O_APPEND | O_CLOEXEC, 0600);
    if (fd < 0) return fail(ERROR_INVALID_HANDLE);
    int length = snprintf(line, sizeof line, "%d %llu\n", process->pid, start_time(process->pid));
    ssize_t written = write(fd, line, length);
    close(fd);
    return written == length ? 1 : fail(ERROR_INVALID_HANDLE);
}

typedef struct { int64_t user, kernel, periodUser, periodKernel; uint32_t pageFaults, total, active, terminated; } JobAccounting;

/* Class 1: basic accounting (total and active processes); class 3: the list of live process ids. */
BOOL QueryInformationJobObject(Handle *job, int type, void *value, int size, void *length)
{
    if (!job || job->kind != KIND_JOB) return fail(ERROR_INVALID_HANDLE);
    if (type == 1) {
        if (size < (int)sizeof(JobAccounting)) return fail(ERROR_INVALID_PARAMETER);
        JobAccounting *accounting = value;
        int total;
        memset(accounting, 0, sizeof *accounting);
        accounting->active = job_active(job->path, NULL, 0, &total);
        accounting->total = total;
        accounting->terminated = total - accounting->active;
        return 1;
    }
    if (type == 3) {
        int pids[1024], total;
        int active = job_active(job->path, pids, 1024, &total);
        int capacity = (size - 8) / (int)sizeof(void *);
        uint32_t *counts = value;
        counts[0] = active;
        counts[1] = active < capacity ? active : capacity;
        for (uint32_t i = 0; i < counts[1]; i++) ((uintptr_t *)((char *)value + 8))[i] = pids[i];
        return active <= capacity ? 1 : fail(ERROR_MORE_DATA);
    }
    return fail(ERROR_NOT_SUPPORTED);
}

/* Class 9: extended limits; only the kill-on-close flag (basic.flags at offset 16) matters. */
BOOL SetInformationJobObject(Handle *job, int type, const uint8_t *value, int size)
{
    if (!job || job->kind != KIND_JOB || type != 9 || size < 20) return fail(ERROR_INVALID_PARAMETER);
    char path[600];
    job_file(path, sizeof path, job->path, "flags");
    int fd = open(path, O_WRONLY | O_CREAT | O_TRUNC | O_CLOEXEC, 0600);
    if (fd < 0) return fail(ERROR_INVALID_HANDLE);
    ssize_t written = write(fd, value + 16, 4);
    close(fd);
    return written == 4 ? 1 : fail(ERROR_INVALID_HANDLE);
}

/* A job handle given to another process keeps the job alive there; here the job already lives as
 * long as any of its processes does. */
BOOL DuplicateHandle(void *sourceProcess, void *source, void *targetProcess, void **target, uint32_t access, BOOL inherit, uint32_t options)
{
    if (!source) return fail(ERROR_INVALID_HANDLE);
    *target = source;
    return 1;
}

/* ---- user32: window messages succeed without effect ---- */

uint32_t RegisterWindowMessage(const wchar16 *message)
{
    uint32_t hash = 5381;
    for (size_t i = 0; message && message[i]; i++) hash = hash * 33 + message[i];
    return 0xC000 + hash % 0x4000;
}

BOOL PostMessage(void *window, uint32_t message, void *w, void *l) { return 1; }
BOOL ShowWindow(void *window, int command) { return 1; }
BOOL SetForegroundWindow(void *window) { return 1; }
BOOL IsIconic(void *window) { return 0; }
void *GetLastActivePopup(void *window) { return window; }

/* ---- the long-path branch: refused, as Windows may ---- */

uint32_t GetShortPathName(const wchar16 *path, wchar16 *buffer, uint32_t capacity) { errno = ERROR_NOT_SUPPORTED; return 0; }
void *CreateFile(const wchar16 *path, uint32_t access, uint32_t share, void *security, uint32_t creation, uint32_t flags, void *template_file)
{
    errno = ERROR_NOT_SUPPORTED;
    return (void *)(intptr_t)-1;
}
BOOL DeviceIoControl(void *handle, uint32_t operation, const uint8_t *input, int inputSize, void *output, int outputSize, int *returned, void *overlapped)
{
    return fail(ERROR_NOT_SUPPORTED);
}
uint32_t QueryDosDevice(const wchar16 *name, wchar16 *targets, int capacity) { errno = ERROR_FILE_NOT_FOUND; return 0; }
BOOL DefineDosDevice(uint32_t flags, const wchar16 *name, const wchar16 *target) { return fail(ERROR_NOT_SUPPORTED); }
uint32_t GetFinalPathNameByHandle(void *handle, wchar16 *path, uint32_t length, uint32_t flags) { errno = ERROR_NOT_SUPPORTED; return 0; }

/* ---- named events across processes ----
 * Mono keeps a named EventWaitHandle inside its own process, so the adopt, ready and activation
 * events that the programs share by name would never reach the other program. When this library
 * is loaded it replaces Mono's NativeEventCalls internal calls and WaitHandle.Wait_internal: an
 * event with a name is an ordinary unnamed Mono event plus a state file event-<name> ("1" or "0",
 * then "m" or "a" for manual or auto reset). A set writes the file; a wait on such an event reads
 * the file every 50 ms and sets the local event when another process has set the name (an
 * auto-reset event only in the process that created it, which consumes the set). Unnamed events
 * and other handles go straight to Mono. */
typedef struct Named { void *local; char path[512]; int manual, creator, mirrored; struct Named *next; } Named;
static Named *named;
static pthread_mutex_t named_lock = PTHREAD_MUTEX_INITIALIZER;
static void *(*event_create)(int, int, const wchar16 *, int32_t, int32_t *, void *);
static void *(*event_open)(const wchar16 *, int32_t, int32_t, int32_t *, void *);
static int (*event_set)(void *, void *), (*event_reset)(void *, void *);
static void (*event_close)(void *, void *);
static int32_t (*handle_wait)(void **, int32_t, int, int32_t, void *);

/* Mono's own calls run in the runtime's GC-unsafe state; the replaced calls are entered from
 * managed code as foreign calls, so each call into Mono switches state around it. */
#define IN_RUNTIME(call) do { void *stack_, *cookie_ = ((void *(*)(void **))mono_call("mono_threads_enter_gc_unsafe_region"))(&stack_); \
    char error_[256] = { 0 }; call; ((void (*)(void *, void **))mono_call("mono_threads_exit_gc_unsafe_region"))(cookie_, &stack_); (void)error_; } while (0)

static Named *find_named(void *local) { Named *n = named; while (n && n->local != local) n = n->next; return n; }
static void write_state(const char *path, char state) { int fd = open(path, O_WRONLY); if (fd >= 0) { if (pwrite(fd, &state, 1, 0) != 1) errno = EIO; close(fd); } }

/* Brings the local events among the handles up to their files; returns whether any is named. */
static int sync_named(void **handles, int32_t count)
{
    int any = 0;
    pthread_mutex_lock(&named_lock);
    for (int32_t i = 0; i < count; i++) {
        Named *n = find_named(handles[i]);
        if (!n) continue;
        any = 1;
        char state[2];
        int fd = open(n->path, O_RDWR);
        if (fd < 0) continue;
        if (pread(fd, state, 2, 0) == 2) {
            if (!n->manual) {
                if (n->creator && state[0] == '1') { IN_RUNTIME(event_set(n->local, error_)); if (pwrite(fd, "0", 1, 0) != 1) errno = EIO; }
            } else if ((state[0] == '1') != n->mirrored) {
                n->mirrored = state[0] == '1';
                if (n->mirrored) IN_RUNTIME(event_set(n->local, error_)); else IN_RUNTIME(event_reset(n->local, error_));
            }
        }
        close(fd);
    }
    pthread_mutex_unlock(&named_lock);
    return any;
}

static int32_t wait_handles(void **handles, int32_t count, int all, int32_t timeout)
{
    int32_t result;
    if (!sync_named(handles, count)) { IN_RUNTIME(result = handle_wait(handles, count, all, timeout, error_)); return result; }
    struct timespec start; clock_gettime(CLOCK_MONOTONIC, &start);
    for (;;) {
        int32_t slice = 50;
        if (timeout >= 0) {
            struct timespec now; clock_gettime(CLOCK_MONOTONIC, &now);
            int64_t left = timeout - ((now.tv_sec - start.tv_sec) * 1000 + (now.tv_nsec - start.tv_nsec) / 1000000);
            if (left < slice) slice = left < 0 ? 0 : (int32_t)left;
        }
        IN_RUNTIME(result = handle_wait(handles, count, all, slice, error_));
        if (result != 0x102 || slice < 50) return result; /* signalled, failed, or out of time */
        sync_named(handles, count);
    }
}

static void *named_event(const wchar16 *name, int32_t length, int manual, int initial, int create, int32_t *error)
{
    wchar16 *copy = calloc(length + 1, sizeof(wchar16));
    memcpy(copy, name, length * sizeof(wchar16));
    char path[512];
    object_path(path, sizeof path, "event", copy);
    free(copy);
    char state[2] = { initial ? '1' : '0', manual ? 'm' : 'a' };
    int fd = open(path, O_RDWR | (create ? O_CREAT | O_EXCL : 0), 0600), existed = 0;
    if (fd < 0 && create && errno == EEXIST) { fd = open(path, O_RDWR); existed = 1; }
    if (fd < 0) { *error = ERROR_FILE_NOT_FOUND; return NULL; }
    if (create && !existed) { if (write(fd, state, 2) != 2) errno = EIO; }
    else if (pread(fd, state, 2, 0) != 2) state[0] = '0';
    close(fd);
    void *local = NULL;
    IN_RUNTIME(int32_t code = 0; local = event_create(state[1] == 'm', state[0] == '1', NULL, 0, &code, error_));
    Named *n = calloc(1, sizeof(Named));
    n->local = local; n->manual = state[1] == 'm'; n->creator = create && !existed; n->mirrored = state[0] == '1';
    snprintf(n->path, sizeof n->path, "%s", path);
    pthread_mutex_lock(&named_lock); n->next = named; named = n; pthread_mutex_unlock(&named_lock);
    *error = existed ? ERROR_ALREADY_EXISTS : 0;
    return local;
}

static void *create_event(int manual, int initial, const wchar16 *name, int32_t length, int32_t *error)
{
    if (name && length > 0) return named_event(name, length, manual, initial, 1, error);
    void *local = NULL;
    IN_RUNTIME(local = event_create(manual, initial, name, length, error, error_));
    return local;
}
static void *open_event(const wchar16 *name, int32_t length, int32_t rights, int32_t *error) { (void)rights; return named_event(name, length, 0, 0, 0, error); }
static int set_event(void *local)
{
    int done = 0;
    pthread_mutex_lock(&named_lock);
    Named *n = find_named(local);
    if (n) { write_state(n->path, '1'); if (n->manual) n->mirrored = 1; }
    pthread_mutex_unlock(&named_lock);
    IN_RUNTIME(done = event_set(local, error_));
    return done;
}
static int reset_event(void *local)
{
    int done = 0;
    pthread_mutex_lock(&named_lock);
    Named *n = find_named(local);
    if (n) { write_state(n->path, '0'); n->mirrored = 0; }
    pthread_mutex_unlock(&named_lock);
    IN_RUNTIME(done = event_reset(local, error_));
    return done;
}
static void close_event(void *local)
{
    release_mutex(local);
    pthread_mutex_lock(&named_lock);
    for (Named **p = &named; *p; p = &(*p)->next)
        if ((*p)->local == local) { Named *n = *p; *p = n->next; if (n->creator) unlink(n->path); free(n); break; }
    pthread_mutex_unlock(&named_lock);
    IN_RUNTIME(event_close(local, error_));
}

/* ---- process start times ----
 * Mono works out a process's start time from /proc/uptime at the moment it is asked, so two
 * processes see a given process start a few milliseconds apart, and ProcessInstance.Adopt, which
 * compares the start time that the parent put in the token with the one the child reads, never
 * matches. For the handles of Process.GetCurrentProcess and Process.GetProcessById, the replaced
 * GetProcessTimes gives the creation time from /proc/stat's btime and the process's start ticks,
 * which every process reads alike. */
static void *(*current_process)(void *);
static void *(*process_by_id)(int32_t, void *);
static int (*process_times)(void *, int64_t *, int64_t *, int64_t *, int64_t *, void *);
static int (*process_close)(void *, void *);
static struct { void *handle; int pid; } known[64];

static void remember_process(void *handle, int pid)
{
    pthread_mutex_lock(&table_lock);
    for (int i = 0; i < 64; i++) if (!known[i].handle || known[i].handle == handle) { known[i].handle = handle; known[i].pid = pid; break; }
    pthread_mutex_unlock(&table_lock);
}
static int known_pid(void *handle, int forget)
{
    int pid = 0;
    pthread_mutex_lock(&table_lock);
    for (int i = 0; i < 64; i++) if (handle && known[i].handle == handle) { pid = known[i].pid; if (forget) known[i].handle = NULL; break; }
    pthread_mutex_unlock(&table_lock);
    return pid;
}
static void *get_current_process(void) { void *h; IN_RUNTIME(h = current_process(error_)); remember_process(h, getpid()); return h; }
static void *get_process(int32_t pid) { void *h; IN_RUNTIME(h = process_by_id(pid, error_)); if (h) remember_process(h, pid); return h; }
static int close_process(void *handle) { int done; known_pid(handle, 1); IN_RUNTIME(done = process_close(handle, error_)); return done; }
static int get_process_times(void *handle, int64_t *creation, int64_t *exit, int64_t *kernel, int64_t *user)
{
    int done, pid = known_pid(handle, 0);
    IN_RUNTIME(done = process_times(handle, creation, exit, kernel, user, error_));
    unsigned long long ticks = pid ? start_time(pid) : 0, boot = 0;
    char line[256];
    FILE *stat = ticks ? fopen("/proc/stat", "r") : NULL;
    while (stat && fgets(line, sizeof line, stat)) if (!strncmp(line, "btime ", 6)) boot = strtoull(line + 6, NULL, 10);
    if (stat) fclose(stat);
    if (done && boot) *creation = 116444736000000000LL + (int64_t)boot * 10000000 + (int64_t)(ticks * 10000000ULL / sysconf(_SC_CLK_TCK));
    return done;
}

__attribute__((constructor)) static void replace_runtime_calls(void)
{
    if (!mono_call("mono_add_internal_call") || !mono_call("mono_get_corlib")) return;
    void *corlib = ((void *(*)(void))mono_call("mono_get_corlib"))();
    Lookup find = (Lookup)mono_call("mono_class_from_name");
    void *system = ((void *(*)(const char *))mono_call("mono_image_loaded"))("System");
    if (!system) { /* not loaded yet when the program's first Win32 call comes before any use of System.dll */
        void *assembly = ((void *(*)(const char *, void *))mono_call("mono_assembly_load_with_partial_name"))("System", NULL);
        system = assembly ? ((void *(*)(void *))mono_call("mono_assembly_get_image"))(assembly) : NULL;
    }
    void *events = find(corlib, "System.Threading", "NativeEventCalls"), *waits = find(corlib, "System.Threading", "WaitHandle");
    void *natives = system ? find(system, "Microsoft.Win32", "NativeMethods") : NULL, *processes = system ? find(system, "System.Diagnostics", "Process") : NULL;
    if (!events || !waits || !natives || !processes) return;
    struct { void *klass; const char *name; int count; void **original; void *replacement; } calls[] = {
        { events, "CreateEvent_icall", 5, (void **)&event_create, create_event }, { events, "OpenEvent_icall", 4, (void **)&event_open, open_event },
        { events, "SetEvent_internal", 1, (void **)&event_set, set_event }, { events, "ResetEvent_internal", 1, (void **)&event_reset, reset_event },
        { events, "CloseEvent_internal", 1, (void **)&event_close, close_event }, { waits, "Wait_internal", 4, (void **)&handle_wait, wait_handles },
        { natives, "GetCurrentProcess", 0, (void **)&current_process, get_current_process }, { processes, "GetProcess_internal", 1, (void **)&process_by_id, get_process },
        { natives, "GetProcessTimes", 5, (void **)&process_times, get_process_times }, { natives, "CloseProcess", 1, (void **)&process_close, close_process } };
    for (size_t i = 0; i < sizeof calls / sizeof calls[0]; i++) {
        void *method = ((void *(*)(void *, const char *, int))mono_call("mono_class_get_method_from_name"))(calls[i].klass, calls[i].name, calls[i].count);
        *calls[i].original = method ? ((void *(*)(void *))mono_call("mono_lookup_internal_call"))(method) : NULL;
        if (!*calls[i].original) return;
    }
    for (size_t i = 0; i < sizeof calls / sizeof calls[0]; i++) {
        char full[128];
        snprintf(full, sizeof full, "%s::%s", calls[i].klass == events ? "System.Threading.NativeEventCalls" : calls[i].klass == waits ? "System.Threading.WaitHandle"
            : calls[i].klass == natives ? "Microsoft.Win32.NativeMethods" : "System.Diagnostics.Process", calls[i].name);
        ((void (*)(const char *, const void *))mono_call("mono_add_internal_call"))(full, calls[i].replacement);
    }
}
