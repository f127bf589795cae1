/*
 * Stand-in for the Windows kernel32 functions that the project imports (library loading and INI
 * files), for running under Mono on Linux. Mono sends the kernel32.dll imports here through the
 * <dllmap> in each assembly's .config file.
 *  - LoadLibraryW / GetProcAddress / FreeLibrary / GetLastError load "X.DLL" as libX.so with
 *    dlopen (found through LD_LIBRARY_PATH); a name with no library fails with error 126.
 *  - GetPrivateProfileString / WritePrivateProfileString read and write real INI files.
 */
#include <ctype.h>
#include <dlfcn.h>
#include <stdint.h>
#include <stdio.h>
#include <stdlib.h>
#include <string.h>
#include <strings.h>

#define ERROR_MOD_NOT_FOUND 126
#define ERROR_PROC_NOT_FOUND 127

static __thread int last_error;

void *LoadLibraryW(const uint16_t *name)
{
    char path[1040], base[1024];
    size_t n = 0;
    while (name && name[n] && n < sizeof(base) - 1) {
        base[n] = (char)name[n];
        n++;
    }
    base[n] = 0;
    char *start = base;
    for (char *p = base; *p; p++)
        if (*p == '/' || *p == '\\')
            start = p + 1;
    size_t len = strlen(start);
    if (len > 4 && strcasecmp(start + len - 4, ".dll") == 0)
        start[len - 4] = 0;
    snprintf(path, sizeof(path), "lib%s.so", start);
    void *handle = dlopen(path, RTLD_NOW | RTLD_LOCAL);
    if (!handle)
        last_error = ERROR_MOD_NOT_FOUND;
    return handle;
}

void *GetProcAddress(void *module, const char *name)
{
    void *proc = module ? dlsym(module, name) : NULL;
    if (!proc)
        last_error = ERROR_PROC_NOT_FOUND;
    return proc;
}

int FreeLibrary(void *module)
{
    return module && dlclose(module) == 0;
}

int GetLastError(void)
{
    return last_error;
}

/* INI files: the file is read whole into lines, changed, and written back. */
typedef struct {
    char **lines;
    int count;
} ini_file;

static void ini_read(ini_file *ini, const char *file)
{
    char buf[8192];
    ini->lines = NULL;
    ini->count = 0;
    FILE *f = fopen(file, "r");
    if (!f)
        return;
    while (fgets(buf, sizeof(buf), f)) {
        buf[strcspn(buf, "\r\n")] = 0;
        ini->lines = realloc(ini->lines, sizeof(char *) * (ini->count + 1));
        ini->lines[ini->count++] = strdup(buf);
    }
    fclose(f);
}

static void ini_free(ini_file *ini)
{
    for (int i = 0; i < ini->count; i++)
        free(ini->lines[i]);
    free(ini->lines);
}

static char *trim(char *s)
{
    while (isspace((unsigned char)*s))
        s++;
    char *e = s + strlen(s);
    while (e > s && isspace((unsigned char)e[-1]))
        *--e = 0;
    return s;
}

/* Index of the line "[section]", or -1. */
static int ini_section(ini_file *ini, const char *section)
{
    for (int i = 0; i < ini->count; i++) {
        char tmp[8192];
        snprintf(tmp, sizeof(tmp), "%s", ini->lines[i]);
        char *t = trim(tmp);
        size_t len = strlen(t);
        if (len >= 2 && t[0] == '[' && t[len - 1] == ']') {
            t[len - 1] = 0;
            if (strcasecmp(trim(t + 1), section) == 0)
                return i;
        }
    }
    return -1;
}

/* Index of the line "key=value" inside the section starting at line sec, or -1; *end is the
 * index after the section's last line. */
static int ini_key(ini_file *ini, int sec, const char *key, int *end, char **value)
{
    int i;
    for (i = sec + 1; i < ini->count; i++) {
        char tmp[8192];
        snprintf(tmp, sizeof(tmp), "%s", ini->lines[i]);
        char *t = trim(tmp);
        if (t[0] == '[')
            break;
        char *eq = strchr(t, '=');
        if (!eq)
            continue;
        *eq = 0;
        if (strcasecmp(trim(t), key) == 0) {
            if (value)
                *value = trim(strchr(ini->lines[i], '=') + 1);
            return i;
        }
    }
    *end = i;
    return -1;
}

unsigned int GetPrivateProfileString(const char *app, const char *key, const char *def,
                                     char *ret, unsigned int size, const char *file)
{
    ini_file ini;
    const char *value = def ? def : "";
    char *found = NULL;
    int end;
    ini_read(&ini, file);
    int sec = ini_section(&ini, app);
    if (sec >= 0 && ini_key(&ini, sec, key, &end, &found) >= 0)
        value = found;
    unsigned int n = 0;
    if (size > 0) {
        n = (unsigned int)strlen(value);
        if (n > size - 1)
            n = size - 1;
        memcpy(ret, value, n);
        ret[n] = 0;
    }
    ini_free(&ini);
    return n;
}

int WritePrivateProfileString(const char *app, const char *key, const char *value, const char *file)
{
    ini_file ini;
    char line[8192];
    int end;
    ini_read(&ini, file);
    int sec = ini_section(&ini, app);
    if (sec < 0) {
        ini.lines = realloc(ini.lines, sizeof(char *) * (ini.count + 1));
        snprintf(line, sizeof(line), "[%s]", app);
        ini.lines[ini.count++] = strdup(line);
        sec = ini.count - 1;
    }
    int at = ini_key(&ini, sec, key, &end, NULL);
    snprintf(line, sizeof(line), "%s=%s", key, value ? value : "");
    if (at >= 0) {
        free(ini.lines[at]);
        ini.lines[at] = strdup(line);
    } else {
        ini.lines = realloc(ini.lines, sizeof(char *) * (ini.count + 1));
        memmove(ini.lines + end + 1, ini.lines + end, sizeof(char *) * (ini.count - end));
        ini.lines[end] = strdup(line);
        ini.count++;
    }
    FILE *f = fopen(file, "w");
    if (f) {
        for (int i = 0; i < ini.count; i++)
            fprintf(f, "%s\r\n", ini.lines[i]);
        fclose(f);
    }
    ini_free(&ini);
    return f != NULL;
}

/* The handles that the other stand-ins give out (the Bluetooth radio) are tokens. */
int CloseHandle(void *handle)
{
    return handle != NULL;
}
