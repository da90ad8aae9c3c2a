/*
 * Stand-in for Windows' event tracing (advapi32: StartTraceW, ControlTraceW, EnableTraceEx2;
 * kernel32: RtlFillMemory), so that the program runs off Windows. Built as libadvapi32.so and
 * libkernel32.so, where Mono looks for advapi32.dll and kernel32.dll.
 *
 * A session is a file named after it in $TMPDIR/etw-sessions (or /tmp/etw-sessions), holding its
 * handle and its log file, so that every process sees the sessions of the others. The log file,
 * named in the EVENT_TRACE_PROPERTIES block, gets a line for each enabled provider and for the stop.
 * No events are recorded.
 */
#include <dirent.h>
#include <fcntl.h>
#include <stdint.h>
#include <stdio.h>
#include <stdlib.h>
#include <string.h>
#include <sys/stat.h>
#include <unistd.h>

#define ERROR_SUCCESS 0
#define ERROR_INVALID_PARAMETER 87
#define ERROR_ALREADY_EXISTS 183
#define ERROR_WMI_INSTANCE_NOT_FOUND 4201

#define EVENT_TRACE_CONTROL_STOP 1

/* EVENT_TRACE_PROPERTIES: LogFileNameOffset follows the HANDLE LoggerThreadId at offset 104. */
#define LOG_FILE_NAME_OFFSET_OFFSET (104 + sizeof(void *))

typedef struct { uint32_t Data1; uint16_t Data2, Data3; uint8_t Data4[8]; } GUID;

typedef struct {
    char path[4096];
    uint64_t handle;
    char log_file[4096];
} session;

static uint32_t counter;

static void sessions_dir(char *dir, size_t size)
{
    const char *tmp = getenv("TMPDIR");
    snprintf(dir, size, "%s/etw-sessions", tmp && *tmp ? tmp : "/tmp");
    mkdir(dir, 0777);
}

/* UTF-16 from the caller, UTF-8 for the file system. */
static void to_utf8(const uint16_t *in, char *out, size_t size)
{
    size_t n = 0;
    for (; *in && n + 4 < size; in++) {
        uint32_t c = *in;
        if (c >= 0xD800 && c < 0xDC00 && in[1] >= 0xDC00 && in[1] < 0xE000)
            c = 0x10000 + ((c - 0xD800) << 10) + (*++in - 0xDC00);
        if (c < 0x80) {
            out[n++] = (char)c;
        } else if (c < 0x800) {
            out[n++] = (char)(0xC0 | c >> 6);
            out[n++] = (char)(0x80 | (c & 0x3F));
        } else if (c < 0x10000) {
            out[n++] = (char)(0xE0 | c >> 12);
            out[n++] = (char)(0x80 | (c >> 6 & 0x3F));
            out[n++] = (char)(0x80 | (c & 0x3F));
        } else {
            out[n++] = (char)(0xF0 | c >> 18);
            out[n++] = (char)(0x80 | (c >> 12 & 0x3F));
            out[n++] = (char)(0x80 | (c >> 6 & 0x3F));
            out[n++] = (char)(0x80 | (c & 0x3F));
        }
    }
    out[n] = 0;
}

/* The session's file, named after it. */
static void session_path(const uint16_t *name, char *path, size_t size)
{
    char dir[4096], utf8[1024];
    sessions_dir(dir, sizeof dir);
    to_utf8(name, utf8, sizeof utf8);
    snprintf(path, size, "%s/%s", dir, utf8);
}

static int read_session(const char *path, session *s)
{
    FILE *f = fopen(path, "r");
    if (!f)
        return 0;
    snprintf(s->path, sizeof s->path, "%s", path);
    s->log_file[0] = 0;
    int ok = fscanf(f, "%llu\n", (unsigned long long *)&s->handle) == 1;
    if (ok && fgets(s->log_file, sizeof s->log_file, f))
        s->log_file[strcspn(s->log_file, "\n")] = 0;
    fclose(f);
    return ok;
}

/* By its name where one is given, else by its handle. */
static int find_session(uint64_t handle, const uint16_t *name, session *s)
{
    char dir[4096], path[8192];
    if (name) {
        session_path(name, path, sizeof path);
        return read_session(path, s);
    }
    sessions_dir(dir, sizeof dir);
    DIR *d = opendir(dir);
    struct dirent *e;
    int found = 0;
    while (d && !found && (e = readdir(d))) {
        snprintf(path, sizeof path, "%s/%s", dir, e->d_name);
        found = e->d_name[0] != '.' && read_session(path, s) && s->handle == handle;
    }
    if (d)
        closedir(d);
    return found;
}

static void log_line(const session *s, const char *line)
{
    FILE *f = s->log_file[0] ? fopen(s->log_file, "a") : NULL;
    if (f) {
        fputs(line, f);
        fclose(f);
    }
}

int StartTraceW(uint64_t *handle, const uint16_t *name, void *properties)
{
    char path[8192];
    session s;
    session_path(name, path, sizeof path);

    int fd = open(path, O_WRONLY | O_CREAT | O_EXCL, 0666);
    if (fd < 0)
        return ERROR_ALREADY_EXISTS;

    uint32_t log_offset = *(uint32_t *)((char *)properties + LOG_FILE_NAME_OFFSET_OFFSET);
    s.handle = (uint64_t)getpid() << 32 | ++counter;
    s.log_file[0] = 0;
    if (log_offset)
        to_utf8((const uint16_t *)((char *)properties + log_offset), s.log_file, sizeof s.log_file);

    FILE *f = fdopen(fd, "w");
    fprintf(f, "%llu\n%s\n", (unsigned long long)s.handle, s.log_file);
    fclose(f);

    FILE *log = s.log_file[0] ? fopen(s.log_file, "w") : NULL;
    if (log) {
        fprintf(log, "session %s started\n", strrchr(path, '/') + 1);
        fclose(log);
    }
    *handle = s.handle;
    return ERROR_SUCCESS;
}

int ControlTraceW(uint64_t handle, const uint16_t *name, void *properties, uint32_t control_code)
{
    session s;
    (void)properties;
    if (!find_session(handle, name, &s))
        return ERROR_WMI_INSTANCE_NOT_FOUND;
    if (control_code == EVENT_TRACE_CONTROL_STOP) {
        log_line(&s, "session stopped\n");
        unlink(s.path);
    }
    return ERROR_SUCCESS;
}

int EnableTraceEx2(uint64_t handle, const GUID *provider, uint32_t control_code, uint8_t level,
                   uint64_t match_any_keyword, uint64_t match_all_keyword, uint32_t timeout,
                   void *enable_parameters)
{
    session s;
    char line[512];
    (void)timeout;
    (void)enable_parameters;
    if (!find_session(handle, NULL, &s))
        return ERROR_INVALID_PARAMETER;
    snprintf(line, sizeof line,
             "provider %08x-%04x-%04x-%02x%02x-%02x%02x%02x%02x%02x%02x control %u level %u keywords 0x%llx 0x%llx\n",
             provider->Data1, provider->Data2, provider->Data3, provider->Data4[0], provider->Data4[1],
             provider->Data4[2], provider->Data4[3], provider->Data4[4], provider->Data4[5], provider->Data4[6],
             provider->Data4[7], control_code, level, (unsigned long long)match_any_keyword,
             (unsigned long long)match_all_keyword);
    log_line(&s, line);
    return ERROR_SUCCESS;
}

void RtlFillMemory(void *destination, uint32_t length, uint8_t fill)
{
    memset(destination, fill, length);
}
