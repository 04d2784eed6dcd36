/*
 * Stand-in for the Windows entry points that the launcher (Dazzle.Launcher, Dazzle.LaunchUtils) and the reset (Cleanup) call: kernel32
 * GetShortPathNameW, WideCharToMultiByte, GetDriveType, LoadLibrary; advapi32 RegOpenKeyEx, RegQueryValueEx(W),
 * RegCloseKey; mpr WNetGetConnection. Built as libWin32.so and mapped for Mono by the dllmap entries
 * in DazzleLauncher.dll.config, DazzleLaunchUtils.dll.config and Cleanup.exe.config. Each does the
 * plain work on this machine: paths have no short form, the ANSI code page is UTF-8, no network drive is mapped, and
 * registry reads go to Mono's own registry files (HKLM under $MONO_REGISTRY_PATH or
 * /etc/mono/registry, HKCU under $HOME/.mono/registry).
 */
#include <ctype.h>
#include <dlfcn.h>
#include <stdio.h>
#include <stdlib.h>
#include <string.h>
#include <sys/stat.h>
#include "utf16.h"

#define ERROR_FILE_NOT_FOUND 2
#define ERROR_INVALID_HANDLE 6
#define ERROR_MORE_DATA 234
#define ERROR_NOT_CONNECTED 2250

static int is_dir(const char *path)
{
    struct stat st;
    return stat(path, &st) == 0 && S_ISDIR(st.st_mode);
}

int GetShortPathNameW(const uint16_t *longPath, uint16_t *shortPath, int size)
{
    char path[4096];
    struct stat st;
    utf16_to_utf8(longPath, -1, path, sizeof path);
    if (stat(path, &st) != 0)
        return 0;
    int n = (int)utf16_len(longPath);
    if (n + 1 > size)
        return n + 1;
    memcpy(shortPath, longPath, (n + 1) * sizeof(uint16_t));
    return n;
}

int WideCharToMultiByte(unsigned codePage, unsigned flags, const uint16_t *wide, int count, char *multi, int size,
                        void *defaultChar, int *usedDefaultChar)
{
    char buf[8192];
    int n = (int)utf16_to_utf8(wide, count, buf, sizeof buf);
    if (usedDefaultChar)
        *usedDefaultChar = 0;
    if (size == 0)
        return n;
    if (n > size)
        return 0;
    memcpy(multi, buf, n);
    return n;
}

int GetDriveType(const char *root)
{
    return is_dir(root) ? 3 /* DRIVE_FIXED */ : 1 /* DRIVE_NO_ROOT_DIR */;
}

/* The library at path; for X.dll, which is not there, lib<X>.so in the same folder (as Mono finds X.dll). */
void *LoadLibrary(const char *path)
{
    char so[4096];
    void *lib = dlopen(path, RTLD_NOW);
    const char *slash = strrchr(path, '/'), *name = slash ? slash + 1 : path, *dot = strrchr(name, '.');
    if (lib || !dot)
        return lib;
    snprintf(so, sizeof so, "%.*slib%.*s.so", (int)(name - path), path, (int)(dot - name), name);
    return dlopen(so, RTLD_NOW);
}

int WNetGetConnection(const void *localName, void *remoteName, int *length)
{
    return ERROR_NOT_CONNECTED;
}

/* Open keys: the folder of each, its handle being its index + 1. */
static char *keys[64];

static int key_dir(uintptr_t root, const char *sub, char *out, size_t n)
{
    const char *base;
    char home[2048];
    if (root == 0x80000002u) {
        base = getenv("MONO_REGISTRY_PATH") ? getenv("MONO_REGISTRY_PATH") : "/etc/mono/registry";
        snprintf(out, n, "%s/LocalMachine/", base);
    } else if (root == 0x80000001u) {
        snprintf(home, sizeof home, "%s/.mono/registry", getenv("HOME") ? getenv("HOME") : "");
        snprintf(out, n, "%s/CurrentUser/", home);
    } else if (root > 0 && root <= 64 && keys[root - 1]) {
        snprintf(out, n, "%s/", keys[root - 1]);
    } else {
        return 0;
    }
    size_t k = strlen(out);
    for (; *sub && k + 1 < n; sub++)
        out[k++] = *sub == '\\' ? '/' : tolower((unsigned char)*sub);
    out[k] = 0;
    return 1;
}

unsigned RegOpenKeyEx(uintptr_t root, const char *subKey, unsigned options, int access, int *result)
{
    char dir[4096];
    *result = 0;
    if (!key_dir(root, subKey ? subKey : "", dir, sizeof dir) || !is_dir(dir))
        return ERROR_FILE_NOT_FOUND;
    for (int i = 0; i < 64; i++)
        if (!keys[i]) {
            keys[i] = strdup(dir);
            *result = i + 1;
            return 0;
        }
    return ERROR_INVALID_HANDLE;
}

unsigned RegCloseKey(int key)
{
    if (key <= 0 || key > 64 || !keys[key - 1])
        return ERROR_INVALID_HANDLE;
    free(keys[key - 1]);
    keys[key - 1] = NULL;
    return 0;
}

/* Finds the value in the key's values.xml: its type (1 string, 4 number) and its text, unescaped. */
static int read_value(int key, const char *name, char *text, size_t n)
{
    char path[4200], pattern[600], xml[65536];
    if (key <= 0 || key > 64 || !keys[key - 1])
        return -1;
    snprintf(path, sizeof path, "%s/values.xml", keys[key - 1]);
    FILE *f = fopen(path, "r");
    if (!f)
        return 0;
    size_t len = fread(xml, 1, sizeof xml - 1, f);
    fclose(f);
    xml[len] = 0;
    snprintf(pattern, sizeof pattern, "<value name=\"%s\"", name);
    char *v = strstr(xml, pattern);
    if (!v)
        return 0;
    char *s = strchr(v, '>') + 1, *e = strchr(s, '<');
    int type = s - v > 11 && !strncmp(s - 11, "type=\"int\"", 10) ? 4 : 1;
    size_t k = 0;
    for (; s < e && k + 1 < n; s++) {
        if (*s == '&') {
            char *semi = strchr(s, ';');
            text[k++] = !strncmp(s, "&lt;", 4) ? '<' : !strncmp(s, "&gt;", 4) ? '>' : !strncmp(s, "&quot;", 6) ? '"' : '&';
            s = semi ? semi : s;
        } else {
            text[k++] = *s;
        }
    }
    text[k] = 0;
    return type;
}

/* Reads the value into text: its type, and a number's 4 bytes into data. 0, or the error. */
static int query(int key, const char *name, unsigned *type, char *text, size_t n, void *data, unsigned *size)
{
    int t = read_value(key, name, text, n);
    if (t <= 0)
        return t < 0 ? ERROR_INVALID_HANDLE : ERROR_FILE_NOT_FOUND;
    *type = t;
    if (t != 4)
        return 0;
    int value = atoi(text);
    if (*size < 4) return ERROR_MORE_DATA;
    memcpy(data, &value, 4);
    *size = 4;
    return 0;
}

int RegQueryValueEx(int key, const char *name, int reserved, unsigned *type, char *data, unsigned *size)
{
    char text[4096];
    int err = query(key, name, type, text, sizeof text, data, size);
    if (err || *type == 4)
        return err;
    size_t n = strlen(text) + 1;
    if (*size < n) { *size = n; return ERROR_MORE_DATA; }
    memcpy(data, text, n);
    *size = n;
    return 0;
}

int RegQueryValueExW(int key, const uint16_t *name, void *reserved, unsigned *type, unsigned char *data, unsigned *size)
{
    char utf8[1024], text[4096];
    utf16_to_utf8(name, -1, utf8, sizeof utf8);
    int err = query(key, utf8, type, text, sizeof text, data, size);
    if (err || *type == 4)
        return err;
    unsigned n = strlen(text); /* each byte as one unit: the values read here are ASCII */
    if (*size < 2 * (n + 1)) { *size = 2 * (n + 1); return ERROR_MORE_DATA; }
    for (unsigned i = 0; i <= n; i++) { data[2 * i] = (unsigned char)text[i]; data[2 * i + 1] = 0; }
    *size = 2 * (n + 1);
    return 0;
}
