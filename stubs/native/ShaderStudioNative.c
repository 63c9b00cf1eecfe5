/* Stand-in for ShaderStudioNative.dll, the plugin's Direct3D 11 renderer. There is no GPU on
 * this machine: shaders go through glslang's HLSL front end (glslangValidator on PATH), and a
 * frame is only checked and described in the log. Plain, no more than lets the plugin's code
 * run. Only the SS_* functions are exported and none calls another, so a second copy loaded
 * under another name (ShaderStudioNative.dll through LoadLibraryW, libShaderStudioNative.so
 * through DllImport) keeps to its own state. */
#define _GNU_SOURCE
#include <errno.h>
#include <fcntl.h>
#include <pthread.h>
#include <spawn.h>
#include <stdarg.h>
#include <stdio.h>
#include <stdlib.h>
#include <string.h>
#include <sys/wait.h>
#include <unistd.h>

#define EXPORT __attribute__((visibility("default")))
#define MAXPASS 64 /* passes kept per frame */
#define QUEUED 8   /* frames waiting for their render event */
#define LOGMAX (1 << 20)

extern char **environ;

typedef struct { int prog, w, h, final, np; float mix, par[4]; void *tex[4]; } Pass;
typedef struct { int used, serial, w, h, n; void *src, *dst, *depth; Pass p[MAXPASS]; } Frame;

static pthread_mutex_t mu = PTHREAD_MUTEX_INITIALIZER; /* guards everything below */
static char *logbuf, *lastdesc;
static size_t loglen;
static int ready, nextid, *live, nlive, qnext;
static Frame building, queue[QUEUED];
static void *curtex[4];

static void append(const char *s, size_t n) /* lock held */
{
    if (loglen + n > LOGMAX) return;
    char *b = realloc(logbuf, loglen + n);
    if (!b) return;
    memcpy(b + loglen, s, n);
    logbuf = b; loglen += n;
}

static void logline(const char *fmt, ...) /* lock held; one line */
{
    char *s; va_list ap;
    va_start(ap, fmt);
    int n = vasprintf(&s, fmt, ap);
    va_end(ap);
    if (n < 0) return;
    append(s, n); append("\n", 1);
    free(s);
}

static size_t utf8cut(const char *s, size_t n) /* n backed off to a character start */
{
    while (n > 0 && (s[n] & 0xC0) == 0x80) n--;
    return n;
}

EXPORT int SS_Init(void *texture)
{
    pthread_mutex_lock(&mu);
    if (texture) { ready = 1; logline("renderer ready (stand-in: no GPU, shaders checked by glslang), texture %p", texture); }
    else logline("error: SS_Init got no texture (null pointer), renderer not started");
    pthread_mutex_unlock(&mu);
    return texture ? 1 : 0;
}

EXPORT int SS_IsReady(void)
{
    pthread_mutex_lock(&mu);
    int r = ready;
    pthread_mutex_unlock(&mu);
    return r;
}

/* Runs glslangValidator on path, its stdout+stderr going to m. 1 = compiled, 0 = not,
 * -1 = status unknown (child reaped elsewhere). */
static int run_glslang(const char *path, const char *entry, FILE *m)
{
    char *argv[] = { "glslangValidator", "-D", "-V", "-e", (char *)entry, "-S", "frag",
                     "-o", "/dev/null", (char *)path, NULL };
    int fd[2], st, e;
    pid_t pid;
    if (pipe2(fd, O_CLOEXEC)) { fprintf(m, "error: pipe: %s\n", strerror(errno)); return 0; }
    posix_spawn_file_actions_t fa;
    posix_spawn_file_actions_init(&fa);
    posix_spawn_file_actions_addopen(&fa, 0, "/dev/null", O_RDONLY, 0);
    posix_spawn_file_actions_adddup2(&fa, fd[1], 1);
    posix_spawn_file_actions_adddup2(&fa, fd[1], 2);
    e = posix_spawnp(&pid, argv[0], &fa, NULL, argv, environ);
    posix_spawn_file_actions_destroy(&fa);
    close(fd[1]);
    if (e) {
        close(fd[0]);
        fprintf(m, "error: cannot start the HLSL compiler glslangValidator (looked for on PATH): %s\n", strerror(e));
        return 0;
    }
    char b[4096];
    ssize_t k;
    while ((k = read(fd[0], b, sizeof b)) > 0 || (k < 0 && errno == EINTR))
        if (k > 0) fwrite(b, 1, k, m);
    close(fd[0]);
    while (waitpid(pid, &st, 0) < 0)
        if (errno != EINTR) return -1;
    if (WIFEXITED(st) && WEXITSTATUS(st) == 127)
        fprintf(m, "error: cannot run the HLSL compiler glslangValidator\n");
    return WIFEXITED(st) && WEXITSTATUS(st) == 0;
}

/* Rewrites one glslang line into D3D's "file(line,col): error: msg" form, drops glslang's own
 * noise, keeps anything else. Returns 1 when the line is an error. A missing entry point is an
 * error (D3D's X3501), reported only when nothing else failed before. */
static int rewrite(char *l, const char *tmp, const char *file, const char *entry, int errors, FILE *o)
{
    const char *base = strrchr(tmp, '/') ? strrchr(tmp, '/') + 1 : tmp, *sev = NULL, *f = l;
    char *p, *q;
    int ln, col;
    size_t n = strlen(l);
    while (n && (l[n - 1] == '\r' || l[n - 1] == ' ' || l[n - 1] == '\t')) l[--n] = 0;
    if (!n || !strcmp(l, tmp) || !strcmp(l, base) || strstr(l, "No code generated")
        || !strncmp(l, "SPIR-V is not generated", 23)) return 0;
    if (!strncmp(l, "ERROR: ", 7)) { sev = "error"; f = l + 7; }
    else if (!strncmp(l, "WARNING: ", 9)) { sev = "warning"; f = l + 9; }
    if (sev && strstr(f, "Entry point not found")) {
        if (!errors) fprintf(o, "error: entry point '%s' not found\n", entry);
        return 1;
    }
    if (sev && (p = strchr(f, ' ')) && p > f && strspn(f, "0123456789") == (size_t)(p - f) && !strncmp(p, " compilation ", 13))
        return 0; /* "N compilation errors." */
    for (p = (char *)f; sev && (p = strchr(p, ':')); p++) { /* "<file>:<line>: <msg>" */
        if (sscanf(p, ":%d", &ln) == 1 && (q = p + 1 + strspn(p + 1, "0123456789")) > p + 1 && *q == ':') {
            *p = 0;
            fprintf(o, "%s(%d,1): %s: %s\n", strcmp(f, tmp) ? f : file, ln, sev, q[1] == ' ' ? q + 2 : q + 1);
            return *sev == 'e';
        }
    }
    if ((p = strstr(l, "): error at column ")) && (q = strrchr(l, '(')) && q < p
        && sscanf(q, "(%d): error at column %d,", &ln, &col) == 2) { /* "<file>(<line>): error at column <c>, <msg>" */
        *q = 0;
        p = strchr(p + 19, ',');
        fprintf(o, "%s(%d,%d): error: %s\n", strcmp(l, tmp) ? l : file, ln, col, p ? p + 1 + (p[1] == ' ') : "");
        return 1;
    }
    fprintf(o, "%s\n", l);
    return sev && *sev == 'e';
}

EXPORT int SS_Compile(const char *source, const char *entry, const char *fileName, char *err, int errLen)
{
    const char *dir = getenv("TMPDIR");
    char path[4096], *out = NULL, *msg = NULL, *l, *save;
    size_t outn = 0, msgn = 0;
    int ok = 0, errors = 0, id = 0;
    if (!entry || !*entry) entry = "_SS_Main";
    if (!fileName || !*fileName) fileName = "shader.hlsl";
    snprintf(path, sizeof path, "%s/ss_XXXXXX.hlsl", dir && *dir ? dir : "/tmp");
    FILE *m = open_memstream(&out, &outn);
    if (!m) return 0;
    int fd = mkstemps(path, 5);
    if (fd < 0) fprintf(m, "error: cannot create a temporary file %s: %s\n", path, strerror(errno));
    else {
        size_t n = source ? strlen(source) : 0, w = 0;
        ssize_t k;
        while (w < n && ((k = write(fd, source + w, n - w)) > 0 || (k < 0 && errno == EINTR)))
            if (k > 0) w += k;
        close(fd);
        if (w < n) fprintf(m, "error: cannot write %s: %s\n", path, strerror(errno));
        else ok = run_glslang(path, entry, m);
        unlink(path);
    }
    fclose(m);
    FILE *o = open_memstream(&msg, &msgn);
    if (!o) { free(out); return 0; }
    for (l = strtok_r(out, "\n", &save); l; l = strtok_r(NULL, "\n", &save))
        errors += rewrite(l, path, fileName, entry, errors, o);
    fclose(o);
    if (ok < 0) ok = !errors;
    else if (errors) ok = 0;
    if (err && errLen > 0) {
        size_t n = msgn < (size_t)errLen - 1 ? msgn : utf8cut(msg, errLen - 1);
        memcpy(err, msg, n);
        err[n] = 0;
    }
    free(out); free(msg);
    if (!ok) return 0;
    pthread_mutex_lock(&mu);
    int *nl = realloc(live, (nlive + 1) * sizeof *live);
    if (nl) { live = nl; live[nlive++] = id = ++nextid; }
    pthread_mutex_unlock(&mu);
    return id;
}

static int find_live(int program) /* lock held; index or -1 */
{
    for (int i = 0; i < nlive; i++) if (live[i] == program) return i;
    return -1;
}

EXPORT void SS_Release(int program)
{
    pthread_mutex_lock(&mu);
    int i = find_live(program);
    if (i >= 0) live[i] = live[--nlive];
    else logline("warning: SS_Release of program %d, which is not live", program);
    pthread_mutex_unlock(&mu);
}

EXPORT void SS_BeginFrame(void *src, void *dst, void *depth, int w, int h, const float *globals, int nGlobals)
{
    (void)globals; (void)nGlobals; /* uploaded to a constant buffer by the real renderer */
    pthread_mutex_lock(&mu);
    building.src = src; building.dst = dst; building.depth = depth;
    building.w = w; building.h = h; building.n = 0;
    memset(curtex, 0, sizeof curtex);
    pthread_mutex_unlock(&mu);
}

EXPORT void SS_SetUserTexture(int slot, void *tex)
{
    pthread_mutex_lock(&mu);
    if (slot >= 0 && slot < 4) curtex[slot] = tex;
    else logline("error: SS_SetUserTexture: slot %d is not 0..3", slot);
    pthread_mutex_unlock(&mu);
}

EXPORT void SS_AddPass(int program, int w, int h, int isFinal, float mix, const float *params, int nParams)
{
    pthread_mutex_lock(&mu);
    if (building.n < MAXPASS) {
        Pass *p = &building.p[building.n];
        p->prog = program; p->w = w; p->h = h; p->final = isFinal; p->mix = mix;
        p->np = params && nParams > 0 ? (nParams < 4 ? nParams : 4) : 0;
        if (p->np) memcpy(p->par, params, p->np * sizeof(float));
        memcpy(p->tex, curtex, sizeof curtex);
    }
    building.n++;
    pthread_mutex_unlock(&mu);
}

EXPORT void SS_EndFrame(int serial)
{
    pthread_mutex_lock(&mu);
    Frame *f = &queue[qnext];
    for (int i = 0; i < QUEUED; i++) if (queue[i].used && queue[i].serial == serial) f = &queue[i];
    if (f == &queue[qnext]) qnext = (qnext + 1) % QUEUED; /* else the old frame is overwritten */
    *f = building;
    f->used = 1; f->serial = serial;
    pthread_mutex_unlock(&mu);
}

/* The engine calls this on its render thread with the serial given to SS_EndFrame. */
static void OnRenderEvent(int eventId)
{
    Frame *f = NULL;
    char *d = NULL;
    size_t dn = 0;
    pthread_mutex_lock(&mu);
    for (int i = 0; i < QUEUED; i++) if (queue[i].used && queue[i].serial == eventId) f = &queue[i];
    FILE *o = f ? open_memstream(&d, &dn) : NULL;
    if (!o) {
        if (!f) logline("error: render event for frame %d, which was never queued (or is gone)", eventId);
        pthread_mutex_unlock(&mu);
        return;
    }
    f->used = 0;
    fprintf(o, "frame %dx%d depth=%s passes=%d\n", f->w, f->h, f->depth ? "on" : "off", f->n);
    if (!ready) fprintf(o, "error: frame rendered before SS_Init succeeded\n");
    if (!f->src || !f->dst) fprintf(o, "error: frame without a %s texture\n", f->src ? "destination" : "source");
    for (int i = 0; i < f->n && i < MAXPASS; i++) {
        Pass *p = &f->p[i];
        fprintf(o, "  pass %d: program %d %dx%d%s mix=%.2f params=", i + 1, p->prog, p->w, p->h,
                p->final ? " final" : "", p->mix);
        for (int k = 0; k < p->np; k++) fprintf(o, "%s%g", k ? "," : "", p->par[k]);
        fprintf(o, "%s tex=[", p->np ? "" : "none");
        for (int k = 0; k < 4; k++) fprintf(o, p->tex[k] ? "%s%p" : "%s-", k ? "," : "", p->tex[k]);
        fprintf(o, "]\n");
        if (find_live(p->prog) < 0) fprintf(o, "error: pass %d uses program %d, which is not live\n", i + 1, p->prog);
    }
    if (f->n > MAXPASS) fprintf(o, "error: %d passes over the limit of %d were dropped\n", f->n - MAXPASS, MAXPASS);
    fclose(o);
    if (d && (!lastdesc || strcmp(d, lastdesc))) { /* log only what changed since the last frame */
        append(d, dn);
        free(lastdesc);
        lastdesc = d;
    } else free(d);
    pthread_mutex_unlock(&mu);
}

EXPORT void *SS_GetRenderEventFunc(void) { return (void *)OnRenderEvent; }

/* Moves as much of the log as fits into buf, whole lines when one fits, and returns the byte
 * count (0 when empty). Not zero-terminated. */
EXPORT int SS_PopLog(char *buf, int len)
{
    size_t n = 0;
    pthread_mutex_lock(&mu);
    if (buf && len > 0 && loglen) {
        n = loglen < (size_t)len ? loglen : (size_t)len;
        if (n < loglen) {
            size_t k = n;
            while (k && logbuf[k - 1] != '\n') k--;
            n = k ? k : (utf8cut(logbuf, n) ? utf8cut(logbuf, n) : n);
        }
        memcpy(buf, logbuf, n);
        memmove(logbuf, logbuf + n, loglen - n);
        loglen -= n;
    }
    pthread_mutex_unlock(&mu);
    return (int)n;
}
