/*
 * Stand-in for the Windows DLLs WindowUtil calls (shlwapi, kernel32, wtsapi32, advapi32), built under
 * each one's name. SHLoadIndirectString reads "indirect string=text" lines from the UTF-8 file that
 * SHLWAPI_RESOURCES names, for resources.pri. A handle is a pid; impersonating switches no user.
 */
#include <iconv.h>
#include <pwd.h>
#include <stdio.h>
#include <stdlib.h>
#include <string.h>
#include <sys/stat.h>
#include <unistd.h>
#include <wctype.h>

typedef unsigned short wchar16;
static long impersonated = -1;

/* UTF-8 to UTF-16, cut to cap units with the terminator. */
static size_t utf16(char *in, wchar16 *out, size_t cap)
{
    iconv_t cd = iconv_open("UTF-16LE", "UTF-8");
    size_t inlen = strlen(in), outlen = (cap - 1) * 2;
    char *o = (char *)out;
    iconv(cd, &in, &inlen, &o, &outlen);
    iconv_close(cd);
    *(wchar16 *)o = 0;
    return (wchar16 *)o - out;
}

int SHLoadIndirectString(const wchar16 *src, wchar16 *out, unsigned cch, void *reserved)
{
    size_t n, size = 0;
    char *line = NULL, *path = getenv("SHLWAPI_RESOURCES");
    FILE *f = src[0] == '@' && path ? fopen(path, "r") : NULL;
    wchar16 text[8192], *found = src[0] == '@' ? NULL : (wchar16 *)src;
    while (!found && f && getline(&line, &size, f) >= 0) {
        line[strcspn(line, "\r\n")] = 0;
        size_t len = utf16(line, text, 8192);
        for (n = 0; src[n] && n < len && towlower(src[n]) == towlower(text[n]); n++)
            ;
        if (!src[n] && text[n] == '=')
            found = text + n + 1;
    }
    for (n = 0; found && found[n] && n + 1 < cch; n++)
        out[n] = found[n];
    if (found)
        out[n] = 0;
    free(line);
    if (f)
        fclose(f);
    return found ? 0 : 0x80070490; /* HRESULT_FROM_WIN32(ERROR_NOT_FOUND) */
}

/* Mono gives every process session 0, so that is the console's. */
unsigned WTSGetActiveConsoleSessionId(void) { return 0; }

static long owner(void *pid)
{
    char proc[32];
    struct stat st;
    snprintf(proc, sizeof proc, "/proc/%ld", (long)pid);
    return pid && stat(proc, &st) == 0 ? (long)st.st_uid : -1;
}

void *OpenProcess(unsigned access, int inherit, int pid) { return owner((void *)(long)pid) < 0 ? NULL : (void *)(long)pid; }

int CloseHandle(void *handle) { return handle != NULL; }

int WTSQuerySessionInformationW(void *server, unsigned session, int info, wchar16 **buf, unsigned *bytes)
{
    char text[256] = "";
    struct passwd *pw = getpwuid(getuid());
    if (session == 0 && info == 7) /* WTSDomainName */
        gethostname(text, sizeof text - 1);
    else if (session == 0 && info == 5 && pw) /* WTSUserName */
        snprintf(text, sizeof text, "%s", pw->pw_name);
    else
        return 0;
    *buf = malloc(sizeof text * 2);
    *bytes = (utf16(text, *buf, sizeof text) + 1) * 2;
    return 1;
}

void WTSFreeMemory(void *memory) { free(memory); }

int OpenProcessToken(void *process, unsigned access, void **token)
{
    *token = owner(process) < 0 ? NULL : process;
    return *token != NULL;
}

int ImpersonateLoggedOnUser(void *token) { return (impersonated = owner(token)) >= 0; }

int RevertToSelf(void) { return (impersonated = -1) < 0; }
