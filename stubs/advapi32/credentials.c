/*
 * Stand-in for the Windows credential API (advapi32's CredWriteW, CredReadW, CredDeleteW and
 * CredFree) on machines that have no Windows password store. It is not part of Observer FTP:
 * it lets WindowsCredentialStore run here unchanged. Credentials are kept, unencrypted, in the
 * file "credentials" in the data folder (OBSERVERFTP_DATA_DIR, else the folder AppPaths uses
 * when it is unset), one line each, so that what one process saves the next one reads.
 *
 * Line form: type, persist, then the target, user name and secret as hex of their bytes.
 */
#include <errno.h>
#include <fcntl.h>
#include <stdint.h>
#include <stdio.h>
#include <stdlib.h>
#include <string.h>
#include <sys/file.h>
#include <sys/stat.h>
#include <unistd.h>

typedef uint16_t wchar16;

typedef struct {
    uint32_t Flags;
    uint32_t Type;
    wchar16 *TargetName;
    wchar16 *Comment;
    struct { uint32_t Low, High; } LastWritten;
    uint32_t CredentialBlobSize;
    uint8_t *CredentialBlob;
    uint32_t Persist;
    uint32_t AttributeCount;
    void *Attributes;
    wchar16 *TargetAlias;
    wchar16 *UserName;
} CREDENTIALW;

/* The codes the Windows functions leave as the last error. */
enum { ERROR_NOT_FOUND = 1168, ERROR_INVALID_PARAMETER = 87, ERROR_NO_SUCH_LOGON_SESSION = 1312 };

static size_t wlen(const wchar16 *s) { size_t n = 0; if (s) while (s[n]) n++; return n; }

/* Windows matches target names without regard to case. */
static int same_target(const wchar16 *a, size_t an, const wchar16 *b, size_t bn)
{
    if (an != bn) return 0;
    for (size_t i = 0; i < an; i++) {
        wchar16 x = a[i] >= 'A' && a[i] <= 'Z' ? a[i] + 32 : a[i];
        wchar16 y = b[i] >= 'A' && b[i] <= 'Z' ? b[i] + 32 : b[i];
        if (x != y) return 0;
    }
    return 1;
}

/* Makes the folder and its parents, then opens the file in it. */
static int open_store(int flags)
{
    char path[4096];
    const char *dir = getenv("OBSERVERFTP_DATA_DIR");
    if (dir && *dir) snprintf(path, sizeof path, "%s/", dir);
    else if (getenv("XDG_CONFIG_HOME") && *getenv("XDG_CONFIG_HOME"))
        snprintf(path, sizeof path, "%s/Observer FTP/", getenv("XDG_CONFIG_HOME"));
    else if (getenv("HOME")) snprintf(path, sizeof path, "%s/.config/Observer FTP/", getenv("HOME"));
    else { errno = ERROR_NO_SUCH_LOGON_SESSION; return -1; }
    for (char *p = path + 1; *p; p++)
        if (*p == '/') { *p = 0; mkdir(path, 0700); *p = '/'; }
    strncat(path, "credentials", sizeof path - strlen(path) - 1);
    int fd = open(path, flags | O_CREAT, 0600);
    if (fd < 0 || flock(fd, (flags & O_RDWR) ? LOCK_EX : LOCK_SH) != 0) {
        if (fd >= 0) close(fd);
        errno = ERROR_NO_SUCH_LOGON_SESSION;
        return -1;
    }
    return fd;
}

/* The whole file, NUL-terminated. */
static char *read_all(int fd)
{
    size_t size = 0, cap = 4096;
    char *buf = malloc(cap);
    ssize_t n;
    while (buf && (n = pread(fd, buf + size, cap - size - 1, (off_t)size)) > 0) {
        size += (size_t)n;
        if (cap - size < 2) buf = realloc(buf, cap *= 2);
    }
    if (buf) buf[size] = 0;
    return buf;
}

static void put_hex(FILE *out, const void *data, size_t n)
{
    const uint8_t *b = data;
    if (n == 0) fputc('-', out);
    for (size_t i = 0; i < n; i++) fprintf(out, "%02x", b[i]);
}

/* Decodes hex into a fresh buffer with two zero bytes after it, so text ends as a string. */
static uint8_t *get_hex(const char *hex, size_t len, size_t *n)
{
    if (len == 1 && hex[0] == '-') len = 0;
    uint8_t *out = calloc(len / 2 + 2, 1);
    for (size_t i = 0; out && i + 1 < len; i += 2) {
        unsigned v;
        sscanf(hex + i, "%2x", &v);
        out[i / 2] = (uint8_t)v;
    }
    *n = len / 2;
    return out;
}

typedef struct { unsigned type, persist; const char *target, *user, *blob, *end; size_t tlen, ulen, blen; } Line;

/* Splits the line that starts at s; returns 0 at the end of the file. */
static int next_line(const char *s, Line *line)
{
    if (!*s) return 0;
    const char *end = strchr(s, '\n');
    line->end = end ? end + 1 : s + strlen(s);
    int a, b, c, d, e, f = -1;
    if (sscanf(s, "%u %u %n%*s%n %n%*s%n %n%*s%n", &line->type, &line->persist, &a, &b, &c, &d, &e, &f) < 2
        || f < 0 || f > line->end - s) {
        line->target = NULL;
        return 1;
    }
    line->target = s + a; line->tlen = (size_t)(b - a);
    line->user = s + c; line->ulen = (size_t)(d - c);
    line->blob = s + e; line->blen = (size_t)(f - e);
    return 1;
}

static int line_is(const Line *line, const wchar16 *target, uint32_t type)
{
    if (!line->target || line->type != type) return 0;
    size_t n;
    wchar16 *name = (wchar16 *)get_hex(line->target, line->tlen, &n);
    int same = name && same_target(name, n / 2, target, wlen(target));
    free(name);
    return same;
}

/* Rewrites the file without the credential, and with its replacement when one is given. */
static int rewrite(const wchar16 *target, uint32_t type, const CREDENTIALW *replacement)
{
    int fd = open_store(O_RDWR);
    if (fd < 0) return 0;
    char *old = read_all(fd);
    char *text = NULL;
    size_t size = 0;
    FILE *out = open_memstream(&text, &size);
    int found = 0;
    Line line;
    for (const char *s = old ? old : ""; next_line(s, &line); s = line.end) {
        if (line_is(&line, target, type)) found = 1;
        else fwrite(s, 1, (size_t)(line.end - s), out);
    }
    if (replacement) {
        fprintf(out, "%u %u ", replacement->Type, replacement->Persist);
        put_hex(out, replacement->TargetName, wlen(replacement->TargetName) * 2);
        fputc(' ', out);
        put_hex(out, replacement->UserName, wlen(replacement->UserName) * 2);
        fputc(' ', out);
        put_hex(out, replacement->CredentialBlob, replacement->CredentialBlobSize);
        fputc('\n', out);
    }
    fclose(out);
    int ok = ftruncate(fd, 0) == 0 && pwrite(fd, text, size, 0) == (ssize_t)size;
    free(text);
    free(old);
    close(fd);
    if (!ok) { errno = ERROR_NO_SUCH_LOGON_SESSION; return 0; }
    if (!replacement && !found) { errno = ERROR_NOT_FOUND; return 0; }
    return 1;
}

int CredWriteW(const CREDENTIALW *credential, uint32_t flags)
{
    (void)flags;
    if (!credential || wlen(credential->TargetName) == 0) { errno = ERROR_INVALID_PARAMETER; return 0; }
    return rewrite(credential->TargetName, credential->Type, credential);
}

int CredDeleteW(const wchar16 *target, uint32_t type, uint32_t flags)
{
    (void)flags;
    return rewrite(target, type, NULL);
}

/* The credential comes back in one allocation, which CredFree lets go. */
int CredReadW(const wchar16 *target, uint32_t type, uint32_t flags, CREDENTIALW **credential)
{
    (void)flags;
    int fd = open_store(O_RDONLY);
    if (fd < 0) return 0;
    char *text = read_all(fd);
    close(fd);
    Line line, hit = {0};
    for (const char *s = text ? text : ""; next_line(s, &line); s = line.end)
        if (line_is(&line, target, type)) { hit = line; break; }
    if (!hit.target) { free(text); errno = ERROR_NOT_FOUND; return 0; }

    size_t tn, un, bn;
    uint8_t *t = get_hex(hit.target, hit.tlen, &tn), *u = get_hex(hit.user, hit.ulen, &un),
            *b = get_hex(hit.blob, hit.blen, &bn);
    CREDENTIALW *c = calloc(1, sizeof *c + tn + 2 + un + 2 + bn + 1);
    if (c && t && u && b) {
        uint8_t *p = (uint8_t *)(c + 1);
        c->Type = hit.type;
        c->Persist = hit.persist;
        c->TargetName = (wchar16 *)memcpy(p, t, tn + 2); p += tn + 2;
        c->UserName = (wchar16 *)memcpy(p, u, un + 2); p += un + 2;
        c->CredentialBlob = memcpy(p, b, bn);
        c->CredentialBlobSize = (uint32_t)bn;
    }
    free(t); free(u); free(b); free(text);
    if (!c) { errno = ERROR_NO_SUCH_LOGON_SESSION; return 0; }
    *credential = c;
    return 1;
}

void CredFree(void *buffer)
{
    free(buffer);
}
