/*
 * Stand-in for the streaming client's library radepna.dll, holding the one export the reset (Cleanup)
 * calls: RadePNA_OfflineAppDelete. An offline application is deployed here as the self-service code
 * keeps it (Dazzle.Streaming.RadeUtils): its deployment record <CacheDirectory>/Rade/<id>.rad, whose
 * PackageLocation names the package received. Deleting the application removes that package and the
 * record. CacheDirectory is read as the program reads it (HKCU, then HKLM, Software\Obrotro\Dazzle,
 * through the registry stand-in Win32.c, linked in), else its default under the local application
 * data. Built as libradepna.so, which Mono finds for radepna.dll beside Cleanup.exe.
 */
#define _XOPEN_SOURCE 500
#include <ftw.h>
#include <stdio.h>
#include <stdlib.h>
#include <string.h>
#include "../Win32/utf16.h"

#define ERROR_FILE_NOT_FOUND 2

unsigned RegOpenKeyEx(uintptr_t root, const char *subKey, unsigned options, int access, int *result);
unsigned RegCloseKey(int key);
int RegQueryValueEx(int key, const char *name, int reserved, unsigned *type, char *data, unsigned *size);

static void cache_directory(char *out, unsigned n)
{
    const uintptr_t roots[] = { 0x80000001u /* HKCU */, 0x80000002u /* HKLM */ };
    for (int i = 0; i < 2; i++) {
        int key, err = 1;
        unsigned type, size = n;
        if (RegOpenKeyEx(roots[i], "Software\\Obrotro\\Dazzle", 0, 1, &key) == 0) {
            err = RegQueryValueEx(key, "CacheDirectory", 0, &type, out, &size);
            RegCloseKey(key);
        }
        if (err == 0)
            return;
    }
    const char *data = getenv("XDG_DATA_HOME");
    if (data && *data == '/')
        snprintf(out, n, "%s/Obrotro/Dazzle/Cache", data);
    else
        snprintf(out, n, "%s/.local/share/Obrotro/Dazzle/Cache", getenv("HOME") ? getenv("HOME") : "");
}

static int remove_entry(const char *path, const struct stat *st, int flag, struct FTW *ftw)
{
    return remove(path);
}

/* 0 when the application's package and record are removed; ERROR_FILE_NOT_FOUND when it has no record. */
unsigned RadePNA_OfflineAppDelete(const uint16_t *appName)
{
    char name[1024], cache[4096], record[5200], line[4096];
    utf16_to_utf8(appName, -1, name, sizeof name);
    cache_directory(cache, sizeof cache);
    snprintf(record, sizeof record, "%s/Rade/%s.rad", cache, name);
    FILE *f = fopen(record, "r");
    if (!f)
        return ERROR_FILE_NOT_FOUND;
    while (fgets(line, sizeof line, f)) {
        line[strcspn(line, "\r\n")] = 0;
        if (!strncmp(line, "PackageLocation=", 16))
            nftw(line + 16, remove_entry, 16, FTW_DEPTH | FTW_PHYS);
    }
    fclose(f);
    remove(record);
    return 0;
}
