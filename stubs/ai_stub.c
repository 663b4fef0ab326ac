/* Stand-in for the user's AI library, and for the platform's Python host library
 * (placed where LoadAI looks for it; it does not run Python).
 * It computes its commands from the sensor data it is given, in the order of the
 * example robot's sensors: ultrasonic front, left, right, then the left and right
 * colour sensors (R, G, B each); further sensors are kept but not used.
 * Commands, in the robot's actuator order: left speed, right speed, LED1, DEBUG_ME. */
#include <stdio.h>
#include <string.h>

static int team_id, game_id, sms = 1;
static int sensors[64], nsensors;
static int oppo_sms, oppo_x, oppo_y;
static int obj_x, obj_y, obj_state, obj_duration;
static int super_x, super_y, super_num;
static int hold, cool, blocked, turn;
static int image[4];
static char debug[256];

static int sensor(int i, int dflt) { return i < nsensors ? sensors[i] : dflt; }

void SetTeamID(int id) { team_id = id; }
void SetGameID(int id) { game_id = id; }
int GetGameID(void) { return game_id; }
const char *GetTeamName(void) { return "StubAI"; }
int gGetMySMS(void) { return sms; }
void gUpdateRobInfo(int s, int x, int y) { oppo_sms = s; oppo_x = x; oppo_y = y; }
void gUpdateObjectInfo(int x, int y, int state, int duration)
{
    obj_x = x; obj_y = y; obj_state = state; obj_duration = duration;
}
void SetSuperObj(int x, int y, int num) { super_x = x; super_y = y; super_num = num; }

void SetSensorData(int *data, int n)
{
    nsensors = n < 64 ? n : 64;
    memcpy(sensors, data, nsensors * sizeof(int));
}

/* Stops on an orange (object box) floor for a while with LED1 = 1, else avoids walls. */
void GetActuatorCommand(int *cmd, int n)
{
    int front = sensor(0, 255), left = sensor(1, 255), right = sensor(2, 255);
    int r = sensor(3, 0), g = sensor(4, 0), b = sensor(5, 0);
    int ls, rs, led = 0;
    blocked = front < 8 ? blocked + 1 : 0;
    if (hold > 0) {
        hold--;
        ls = rs = 0;
        led = 1;
        if (hold == 0)
            cool = 40;
    } else if (cool == 0 && r > 200 && g > 110 && g < 190 && b < 60) {
        hold = 45;
        ls = rs = 0;
        led = 1;
    } else {
        if (cool > 0)
            cool--;
        if (front < 25) {
            if (turn == 0)
                turn = left > right ? -40 : 40;
            ls = turn;
            rs = -turn;
        } else {
            turn = 0;
            ls = left < 15 ? 60 : (right < 15 ? 40 : 60);
            rs = right < 15 ? 60 : (left < 15 ? 40 : 60);
        }
    }
    sms = hold > 0 ? 2 : 1;
    int out[4] = { ls, rs, led, sms };
    for (int i = 0; i < n && i < 4; i++)
        cmd[i] = out[i];
}

int GetTeleport(void) { return blocked > 50 ? 1 : 0; }

const char *GetDebugInfo(void)
{
    snprintf(debug, sizeof debug,
             "team=%d game=%d sms=%d oppo=(%d,%d,%d) object=(%d,%d,%d,%d) super=(%d,%d,%d) image=(%d,%d,%d,%d)",
             team_id, game_id, sms, oppo_sms, oppo_x, oppo_y, obj_x, obj_y, obj_state, obj_duration,
             super_x, super_y, super_num, image[0], image[1], image[2], image[3]);
    return debug;
}

/* results: red-, green- and blue-dominant pixel counts, then the nearest laser distance. */
void ImageProcess(int *bmp, int *laser, int *results)
{
    int counts[3] = { 0, 0, 0 }, nearest = 255;
    for (int i = 0; i < 320 * 240; i++) {
        int r = (bmp[i] >> 16) & 0xff, g = (bmp[i] >> 8) & 0xff, b = bmp[i] & 0xff;
        if (r > g + 40 && r > b + 40) counts[0]++;
        else if (g > r + 40 && g > b + 40) counts[1]++;
        else if (b > r + 40 && b > g + 40) counts[2]++;
    }
    for (int i = 1; i < 181; i++)
        if (laser[i] < nearest)
            nearest = laser[i];
    image[0] = results[0] = counts[0];
    image[1] = results[1] = counts[1];
    image[2] = results[2] = counts[2];
    image[3] = results[3] = nearest;
}
