/* Stand-in for Windows multimedia (winmm.dll), built as libwinmm.so beside the binaries:
 * mciSendString keeps each opened file and its state under its alias, counts the open
 * devices for "sysinfo all quantity open" and prints each command it gets. */
#include <stdio.h>
#include <string.h>

#define DEVICES 16
static struct { char alias[64]; char media[1024]; const char *state; } dev[DEVICES];

static int find(const char *alias)
{
    for (int i = 0; i < DEVICES; i++)
        if (dev[i].state && strcmp(dev[i].alias, alias) == 0)
            return i;
    return -1;
}

long mciSendString(const char *command, char *ret, int ret_len, void *hwnd)
{
    long rc = 0;
    int d = -1, open = 0;
    char alias[64] = "";
    const char *as = strstr(command, " alias ");
    if (strncmp(command, "open \"", 6) == 0 && as && sscanf(as + 7, "%63s", alias) == 1) {
        d = find(alias);
        for (int i = 0; i < DEVICES && d < 0; i++)
            if (!dev[i].state)
                d = i;
        if (d < 0) {
            rc = 263;
        } else {
            const char *end = strchr(command + 6, '"');
            size_t len = end ? (size_t)(end - command - 6) : 0;
            if (len >= sizeof dev[d].media)
                len = sizeof dev[d].media - 1;
            memcpy(dev[d].media, command + 6, len);
            dev[d].media[len] = 0;
            strcpy(dev[d].alias, alias);
            dev[d].state = "stopped";
        }
    } else if (strcmp(command, "sysinfo all quantity open") == 0) {
        for (int i = 0; i < DEVICES; i++)
            open += dev[i].state != NULL;
    } else if (sscanf(command, "%*s %63s", alias) != 1 || (d = find(alias)) < 0) {
        rc = 263; /* MCIERR_INVALID_DEVICE_NAME */
    } else if (strncmp(command, "play", 4) == 0) {
        dev[d].state = strstr(command, "REPEAT") ? "playing, repeat" : "playing";
    } else if (strncmp(command, "pause", 5) == 0) {
        dev[d].state = "paused";
    } else if (strncmp(command, "resume", 6) == 0) {
        dev[d].state = "playing";
    } else if (strncmp(command, "close", 5) == 0) {
        dev[d].state = NULL;
        d = -1;
    }
    const char *state = d >= 0 ? dev[d].state : "closed";
    printf("winmm: %s -> %s%s%s%s\n", command, rc ? "error 263, " : "", state, d >= 0 ? ", file " : "", d >= 0 ? dev[d].media : "");
    fflush(stdout);
    if (ret && ret_len > 0 && strncmp(command, "sysinfo", 7) == 0)
        snprintf(ret, ret_len, "%d", open);
    else if (ret && ret_len > 0)
        snprintf(ret, ret_len, "%s", state);
    return rc;
}
