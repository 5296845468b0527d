/* Stand-in for the game client dro_client.exe (README.md, section "Stand-ins").
 * Native on purpose: built by gcc into an ELF named dro_client.exe, Process.Start runs it and
 * GetProcessesByName("dro_client") finds it, as with the real client.
 * It writes logfiles/DSOClient.log in its own folder (where Spiellog.Datei looks): a
 * "Local Date/Time:" head, an "App Version:" line and its command line; it stays
 * DRO_CLIENT_SEKUNDEN seconds (default 5) and ends with 0. Where a file absturz.txt lies beside
 * it, or DRO_CLIENT_ABSTURZ is set, it writes "Application Error" into the log and ends with 3;
 * when that file or variable says "dump", it also leaves a small dro_client_<pid>.dmp.
 *   gcc -O2 -o dro_client.exe dro_client.c
 */
#include <errno.h>
#include <stdio.h>
#include <stdlib.h>
#include <string.h>
#include <sys/stat.h>
#include <time.h>
#include <unistd.h>

#ifndef APP_VERSION
#define APP_VERSION "1.0.0 (stand-in)"
#endif

static char ordner[4096];

static void pfad(char *ziel, size_t n, const char *name)
{
    snprintf(ziel, n, "%s/%s", ordner, name);
}

int main(int argc, char **argv)
{
    char datei[4200], absturz[64] = "";
    ssize_t n = readlink("/proc/self/exe", ordner, sizeof ordner - 1);
    if (n <= 0) strcpy(ordner, ".");
    else {
        ordner[n] = 0;
        char *strich = strrchr(ordner, '/');
        if (strich) *strich = 0;
    }

    pfad(datei, sizeof datei, "absturz.txt");
    FILE *f = fopen(datei, "r");
    if (f) {
        strcpy(absturz, "ja");
        if (!fgets(absturz, sizeof absturz, f) || !absturz[0]) strcpy(absturz, "ja");
        fclose(f);
    } else if (getenv("DRO_CLIENT_ABSTURZ") && *getenv("DRO_CLIENT_ABSTURZ"))
        snprintf(absturz, sizeof absturz, "%s", getenv("DRO_CLIENT_ABSTURZ"));

    pfad(datei, sizeof datei, "logfiles");
    if (mkdir(datei, 0777) != 0 && errno != EEXIST) { perror(datei); return 1; }
    pfad(datei, sizeof datei, "logfiles/DSOClient.log");
    FILE *log = fopen(datei, "w");
    if (!log) { perror(datei); return 1; }

    char zeit[64];
    time_t jetzt = time(NULL);
    strftime(zeit, sizeof zeit, "%Y-%m-%d %H:%M:%S", localtime(&jetzt));
    fprintf(log, "Local Date/Time: %s\nApp Version: %s\nCommand Line Args:", zeit, APP_VERSION);
    for (int i = 1; i < argc; i++) fprintf(log, " %s", argv[i]);
    fprintf(log, "\nClient started (pid %d)\n", (int)getpid());
    fflush(log);

    const char *s = getenv("DRO_CLIENT_SEKUNDEN");
    int sekunden = s && *s ? atoi(s) : 5;
    if (sekunden > 0) sleep((unsigned)sekunden);

    if (absturz[0]) {
        fprintf(log, "Application Error: simulated crash of the stand-in client\n");
        fclose(log);
        if (strstr(absturz, "dump")) {
            char name[64];
            snprintf(name, sizeof name, "dro_client_%d.dmp", (int)getpid());
            pfad(datei, sizeof datei, name);
            FILE *d = fopen(datei, "wb");
            if (d) {
                unsigned char kopf[64] = { 'M', 'D', 'M', 'P', 0x93, 0xa7 };
                fwrite(kopf, 1, sizeof kopf, d);
                fclose(d);
            }
        }
        return 3;
    }
    fprintf(log, "Client closed normally\n");
    fclose(log);
    return 0;
}
