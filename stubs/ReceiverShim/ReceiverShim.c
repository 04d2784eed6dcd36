/*
 * Stand-in for the receiver's native shim ReceiverShim.dll (Dazzle.Launcher, Dazzle.LaunchUtils): progress notifications,
 * network location, connectivity check and the session calls (CCM). Built as libReceiverShim.so,
 * which Mono finds for ReceiverShim.dll beside the assembly. A notification is shown and closed as a
 * line on standard error. This machine is on the store's LAN, so no VPN is started. CCMICALaunch
 * starts the program named as the session SDK with the launch file (quotes removed), the command
 * line and the URL; the sessions it starts are kept, one line each ("active|disconnected <file>"), in
 * $HOME/ccm-sessions.txt, which the other session calls count, disconnect and log off.
 */
#include <spawn.h>
#include <stdio.h>
#include <stdlib.h>
#include <string.h>
#include "../Win32/utf16.h"

extern char **environ;

static unsigned next_id;

unsigned ShowProgressNotification(const uint16_t *title, const uint16_t *text)
{
    char t[1024], x[2048];
    utf16_to_utf8(title, -1, t, sizeof t);
    utf16_to_utf8(text, -1, x, sizeof x);
    fprintf(stderr, "[progress %u shown] %s %s\n", ++next_id, t, x);
    return next_id;
}

void CloseProgressNotification(unsigned id)
{
    fprintf(stderr, "[progress %u closed]\n", id);
}

unsigned char GetNetworkLocationForStore(const uint16_t *store, unsigned *location)
{
    *location = 1; /* NetworkLocationLAN */
    return 1;
}

unsigned ConnectivityCheck(int connect)
{
    return 0; /* AR_STATUS_SUCCESS */
}

static void sessions_file(char *path, size_t n)
{
    snprintf(path, n, "%s/ccm-sessions.txt", getenv("HOME") ? getenv("HOME") : ".");
}

/* Rewrites the session list: every session becomes state (NULL: removed). */
static void set_all_sessions(const char *state)
{
    char path[2048], line[4200], *lines = NULL;
    size_t size = 0;
    sessions_file(path, sizeof path);
    FILE *f = fopen(path, "r");
    if (!f)
        return;
    FILE *out = open_memstream(&lines, &size);
    while (fgets(line, sizeof line, f)) {
        char *file = strchr(line, ' ');
        if (state && file)
            fprintf(out, "%s%s", state, file);
    }
    fclose(f);
    fclose(out);
    f = fopen(path, "w");
    if (f) {
        fwrite(lines, 1, size, f);
        fclose(f);
    }
    free(lines);
}

int CCMICALaunch(const uint16_t *sdk, const uint16_t *ica, const uint16_t *cmdLine, const uint16_t *url, const uint16_t *launcher)
{
    char program[2048], file[2048], cmd[4096], address[2048], path[2048];
    utf16_to_utf8(sdk, -1, program, sizeof program);
    utf16_to_utf8(ica, -1, file, sizeof file);
    utf16_to_utf8(cmdLine, -1, cmd, sizeof cmd);
    utf16_to_utf8(url, -1, address, sizeof address);
    char *unquoted = file[0] == '"' ? file + 1 : file;
    if (unquoted[0] && unquoted[strlen(unquoted) - 1] == '"')
        unquoted[strlen(unquoted) - 1] = 0;
    char *argv[] = { program, unquoted, cmd, url ? address : NULL, NULL };
    pid_t pid;
    int err = posix_spawn(&pid, program, NULL, NULL, argv, environ);
    if (err != 0)
        return err;
    sessions_file(path, sizeof path);
    FILE *f = fopen(path, "a");
    if (f) {
        fprintf(f, "active %s\n", unquoted);
        fclose(f);
    }
    return 0;
}

unsigned CCMGetNumberOfActiveSessions(const uint16_t *sdk)
{
    char path[2048], line[4200];
    unsigned active = 0;
    sessions_file(path, sizeof path);
    FILE *f = fopen(path, "r");
    if (!f)
        return 0;
    while (fgets(line, sizeof line, f))
        active += strncmp(line, "active ", 7) == 0;
    fclose(f);
    return active;
}

int CCMDisconnectAllSessions(const uint16_t *sdk)
{
    set_all_sessions("disconnected");
    return 0;
}

int CCMLogoffAllSessions(const uint16_t *sdk)
{
    set_all_sessions(NULL);
    return 0;
}
