/* Stand-in for Windows' PowrProf.dll on Linux: GetPwrCapabilities only, as PowerManager calls it.
 * The sleep states come from the kernel's /sys/power/state: "standby" or "freeze" is S1,
 * "mem" S3, "disk" S4; S5 is always there. */
#include <stdio.h>
#include <string.h>

typedef struct { unsigned int Granularity, Capacity; } BATTERY_REPORTING_SCALE;

/* The native layout: each Boolean a one-byte BOOLEAN. */
typedef struct {
    unsigned char PowerButtonPresent, SleepButtonPresent, LidPresent;
    unsigned char SystemS1, SystemS2, SystemS3, SystemS4, SystemS5;
    unsigned char HiberFilePresent, FullWake, VideoDimPresent, ApmPresent, UpsPresent;
    unsigned char ThermalControl, ProcessorThrottle;
    unsigned char ProcessorMinThrottle, ProcessorMaxThrottle;
    unsigned char FastSystemS4;
    unsigned char spare2[3];
    unsigned char DiskSpinDown;
    unsigned char spare3[8];
    unsigned char SystemBatteriesPresent, BatteriesAreShortTerm;
    BATTERY_REPORTING_SCALE BatteryScale[3];
    int AcOnLineWake, SoftLidWake, RtcWake, MinDeviceWakeState, DefaultLowLatencyWake;
} SYSTEM_POWER_CAPABILITIES;

int GetPwrCapabilities(SYSTEM_POWER_CAPABILITIES *caps)
{
    char states[256] = "", *word;
    FILE *f = fopen("/sys/power/state", "r");
    memset(caps, 0, sizeof *caps);
    if (f) {
        if (!fgets(states, sizeof states, f))
            states[0] = 0;
        fclose(f);
    }
    for (word = strtok(states, " \n"); word; word = strtok(NULL, " \n")) {
        if (!strcmp(word, "standby") || !strcmp(word, "freeze"))
            caps->SystemS1 = 1;
        else if (!strcmp(word, "mem"))
            caps->SystemS3 = 1;
        else if (!strcmp(word, "disk"))
            caps->SystemS4 = 1;
    }
    caps->SystemS5 = 1;
    return 1;
}
