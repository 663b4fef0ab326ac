/* Stand-in for Windows multimedia (winmm.dll), built as libwinmm.so beside the binaries:
 * mciSendString keeps the opened file and its state and prints each command it gets. */
#include <stdio.h>
#include <string.h>

static char media[1024];
static int opened;
static const char *state = "closed";

long mciSendString(const char *command, char *ret, int ret_len, void *hwnd)
{
    long rc = 0;
    if (strncmp(command, "open \"", 6) == 0 && strstr(command, "alias MediaFile")) {
        const char *end = strchr(command + 6, '"');
        size_t len = end ? (size_t)(end - command - 6) : 0;
        if (len >= sizeof media)
            len = sizeof media - 1;
        memcpy(media, command + 6, len);
        media[len] = 0;
        opened = 1;
        state = "stopped";
    } else if (!opened || !strstr(command, "MediaFile")) {
        rc = 263; /* MCIERR_INVALID_DEVICE_NAME */
    } else if (strncmp(command, "play", 4) == 0) {
        state = strstr(command, "REPEAT") ? "playing, repeat" : "playing";
    } else if (strncmp(command, "pause", 5) == 0) {
        state = "paused";
    } else if (strncmp(command, "resume", 6) == 0) {
        state = "playing";
    } else if (strncmp(command, "close", 5) == 0) {
        opened = 0;
        state = "closed";
    }
    printf("winmm: %s -> %s%s%s%s\n", command, rc ? "error 263, " : "", state, opened ? ", file " : "", opened ? media : "");
    fflush(stdout);
    if (ret && ret_len > 0)
        snprintf(ret, ret_len, "%s", state);
    return rc;
}
