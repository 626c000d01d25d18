/* Stand-in for what Windows and the vendor give ScreenAgentSvc and PlaybackIns on this machine:
 * the kernel32, wtsapi32 and advapi32 calls they make, and the vendor's native file log (LogSys.dll).
 * Built by the Makefile beside it; loaded with LD_PRELOAD (Mono answers kernel32 imports from its
 * own process) and found as libwtsapi32.so, libadvapi32.so and libLogSys.so on LD_LIBRARY_PATH.
 *   WTS_SESSIONS_FILE  logged-on sessions, one id a line, read again at every call
 *   WTS_SESSION_ID     set in each process that CreateProcessAsUser starts: its session
 *   WIN32_EVENT_DIR    where a set named event is a file (default /tmp)
 *   XLS_LOG_FILE       the vendor log's file (default xls.log) */
#include <errno.h>
#include <pthread.h>
#include <stdio.h>
#include <stdlib.h>
#include <string.h>
#include <time.h>
#include <unistd.h>
#include <sys/wait.h>
#include "event.h"

typedef unsigned int DWORD;
enum { ERROR_FILE_NOT_FOUND = 2, ERROR_INVALID_HANDLE = 6, ERROR_NO_TOKEN = 1008 };
enum { HANDLE_EVENT = 1, HANDLE_TOKEN, HANDLE_PROCESS, HANDLE_THREAD };

typedef struct { int kind; DWORD value; char path[4096]; } handle_t;
typedef struct { DWORD SessionId; char *pWinStationName; int State; } WTS_SESSION_INFO;
typedef struct { handle_t *hProcess, *hThread; DWORD dwProcessId, dwThreadId; } PROCESS_INFORMATION;

static handle_t *new_handle(int kind, DWORD value)
{
    handle_t *h = calloc(1, sizeof(handle_t));
    h->kind = kind;
    h->value = value;
    return h;
}

/* The ids listed in the sessions file, at most max of them. */
static int read_sessions(DWORD *ids, int max)
{
    const char *name = getenv("WTS_SESSIONS_FILE");
    FILE *f = name ? fopen(name, "r") : NULL;
    int n = 0;
    if (!f)
        return 0;
    while (n < max && fscanf(f, "%u", &ids[n]) == 1)
        n++;
    fclose(f);
    return n;
}

/* ---- kernel32 ---- */

DWORD GetCurrentProcessId(void) { return (DWORD)getpid(); }

int CloseHandle(handle_t *h)
{
    if (!h) { errno = ERROR_INVALID_HANDLE; return 0; }
    free(h);
    return 1;
}

int ProcessIdToSessionId(DWORD pid, DWORD *sessionId)
{
    char path[64], env[65536];
    snprintf(path, sizeof path, "/proc/%u/environ", pid);
    FILE *f = fopen(path, "r");
    if (!f) { errno = ERROR_INVALID_HANDLE; return 0; }
    size_t n = fread(env, 1, sizeof env - 1, f);
    fclose(f);
    env[n] = 0;
    *sessionId = 0;
    for (char *var = env; var < env + n; var += strlen(var) + 1)
        if (strncmp(var, "WTS_SESSION_ID=", 15) == 0)
            *sessionId = (DWORD)atoi(var + 15);
    return 1;
}

int SetEvent(handle_t *h)
{
    FILE *f = (h && h->kind == HANDLE_EVENT) ? fopen(h->path, "w") : NULL;
    if (!f) { errno = ERROR_INVALID_HANDLE; return 0; }
    fclose(f);
    return 1;
}

handle_t *CreateEvent(void *securityAttributes, int manualReset, int initialState, const char *name)
{
    handle_t *h = new_handle(HANDLE_EVENT, 0);
    event_path(name, h->path, sizeof h->path);
    if (initialState)
        SetEvent(h);
    else
        unlink(h->path);
    return h;
}

/* Paths here have no 8.3 form: the short path is the path itself. */
DWORD GetShortPathName(const char *path, char *shortPath, DWORD length)
{
    DWORD n = (DWORD)strlen(path);
    if (n + 1 > length)
        return n + 1;
    memcpy(shortPath, path, n + 1);
    return n;
}

/* ---- wtsapi32 ---- */

int WTSEnumerateSessions(void *server, DWORD reserved, DWORD version, WTS_SESSION_INFO **sessions, DWORD *count)
{
    DWORD ids[256];
    int n = read_sessions(ids, 256);
    WTS_SESSION_INFO *info = malloc(n * (sizeof(WTS_SESSION_INFO) + 16) + 1);
    char *names = (char *)(info + n);
    for (int i = 0; i < n; i++) {
        info[i].SessionId = ids[i];
        info[i].pWinStationName = names + 16 * i;
        info[i].State = 0; /* WTSActive */
        snprintf(info[i].pWinStationName, 16, "Session%u", ids[i]);
    }
    *sessions = info;
    *count = (DWORD)n;
    return 1;
}

void WTSFreeMemory(void *memory) { free(memory); }

int WTSQueryUserToken(DWORD sessionId, handle_t **token)
{
    DWORD ids[256];
    int n = read_sessions(ids, 256);
    for (int i = 0; i < n; i++)
        if (ids[i] == sessionId) {
            *token = new_handle(HANDLE_TOKEN, sessionId);
            return 1;
        }
    errno = ERROR_NO_TOKEN;
    return 0;
}

/* ---- advapi32 ---- */

typedef struct { unsigned char Revision, Sbz1; unsigned short Control; void *Owner, *Group, *Sacl, *Dacl; } SECURITY_DESCRIPTOR;

int InitializeSecurityDescriptor(SECURITY_DESCRIPTOR *sd, DWORD revision)
{
    memset(sd, 0, sizeof *sd);
    sd->Revision = (unsigned char)revision;
    return 1;
}

int SetSecurityDescriptorDacl(SECURITY_DESCRIPTOR *sd, int daclPresent, void *dacl, int daclDefaulted)
{
    sd->Control = (unsigned short)((daclPresent ? 0x4 : 0) | (daclDefaulted ? 0x8 : 0));
    sd->Dacl = dacl;
    return 1;
}

/* Splits a Windows command line at blanks outside double quotes. */
static void split_command_line(char *line, char **argv, int max)
{
    int argc = 0;
    while (*line && argc < max - 1) {
        while (*line == ' ')
            line++;
        if (!*line)
            break;
        char *out = argv[argc++] = line;
        int quoted = 0;
        for (; *line && (quoted || *line != ' '); line++) {
            if (*line == '"')
                quoted = !quoted;
            else
                *out++ = *line;
        }
        if (*line)
            line++;
        *out = 0;
    }
    argv[argc] = NULL;
}

/* Reaps a started program when it exits, as Windows forgets an ended process. */
static void *reap(void *pid)
{
    waitpid((pid_t)(long)pid, NULL, 0);
    return NULL;
}

/* Starts the program with its session in WTS_SESSION_ID. */
int CreateProcessAsUser(handle_t *token, const char *application, const char *commandLine, void *processAttributes,
                        void *threadAttributes, int inheritHandles, DWORD flags, void *environment,
                        const char *directory, void *startupInfo, PROCESS_INFORMATION *processInfo)
{
    if (!token || token->kind != HANDLE_TOKEN) { errno = ERROR_INVALID_HANDLE; return 0; }
    if (access(application, X_OK) != 0) { errno = ERROR_FILE_NOT_FOUND; return 0; }
    pid_t pid = fork();
    if (pid == 0) {
        char line[4096], *argv[64], session[16];
        snprintf(line, sizeof line, "%s", commandLine ? commandLine : application);
        split_command_line(line, argv, 64);
        snprintf(session, sizeof session, "%u", token->value);
        setenv("WTS_SESSION_ID", session, 1);
        if (directory && chdir(directory) != 0)
            _exit(127);
        execv(application, argv);
        _exit(127);
    }
    pthread_t reaper;
    if (pid < 0 || pthread_create(&reaper, NULL, reap, (void *)(long)pid) != 0)
        return 0;
    pthread_detach(reaper);
    processInfo->hProcess = new_handle(HANDLE_PROCESS, (DWORD)pid);
    processInfo->hThread = new_handle(HANDLE_THREAD, (DWORD)pid);
    processInfo->dwProcessId = processInfo->dwThreadId = (DWORD)pid;
    return 1;
}

/* ---- LogSys.dll, the vendor's file log ---- */

static FILE *xlsFile;
static int xlsFilter;

int xlsInitialize(int fileFilter)
{
    const char *name = getenv("XLS_LOG_FILE");
    xlsFile = fopen(name ? name : "xls.log", "a");
    xlsFilter = fileFilter;
    return xlsFile != NULL;
}

void *xlsDefineLogger(void) { return xlsFile; }

void xlsSendStrVal(FILE *logger, const char *method, int level, const char *message)
{
    const char *name = level == 4 ? "Debug" : level == 8 ? "Information" : level == 16 ? "Warning" : level == 32 ? "Error" : "Level";
    char when[32];
    time_t now = time(NULL);
    if (!logger || !(level & xlsFilter))
        return;
    strftime(when, sizeof when, "%Y-%m-%d %H:%M:%S", localtime(&now));
    fprintf(logger, "%s %s %s %s\n", when, name, method, message);
    fflush(logger);
}

void xlsFinalize(void)
{
    if (xlsFile)
        fclose(xlsFile);
    xlsFile = NULL;
}
