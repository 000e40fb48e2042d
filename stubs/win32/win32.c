/*
 * Stellvertreter für die Aufrufe von user32.dll und kernel32.dll, die PC-Diagnose macht, außerhalb
 * von Windows. PC-Diagnose.exe.config leitet beide per dllmap hierher. Das Vordergrundfenster ist
 * das des aufrufenden Prozesses; Prozesszeiten und Ein-/Ausgabe kommen aus /proc/<pid>. Es gibt
 * kein Windows zum Zeichnen: PrintWindow zeichnet nichts, SendMessageW wirkt nicht.
 */
#include <stdint.h>
#include <stdio.h>
#include <string.h>
#include <unistd.h>

typedef int32_t BOOL;

/* Ein "Handle" ist hier die Prozessnummer selbst. */
void *GetForegroundWindow(void) { return (void *)(intptr_t)getpid(); }

uint32_t GetWindowThreadProcessId(void *fenster, uint32_t *pid)
{
    if (pid) *pid = (uint32_t)(intptr_t)fenster;
    return (uint32_t)(intptr_t)fenster;
}

intptr_t SendMessageW(void *fenster, int nachricht, intptr_t wp, const void *lp) { return 0; }

BOOL PrintWindow(void *fenster, void *hdc, uint32_t flags) { return 0; }

void *OpenProcess(uint32_t zugriff, BOOL erben, int32_t pid)
{
    char pfad[64];
    snprintf(pfad, sizeof pfad, "/proc/%d/stat", pid);
    return access(pfad, R_OK) == 0 ? (void *)(intptr_t)pid : NULL;
}

BOOL CloseHandle(void *h) { return 1; }

/* utime und stime (Felder 14 und 15 von /proc/<pid>/stat) in 100 ns. */
BOOL GetProcessTimes(void *h, int64_t *start, int64_t *ende, int64_t *kern, int64_t *nutzer)
{
    char pfad[64], text[1024];
    snprintf(pfad, sizeof pfad, "/proc/%d/stat", (int)(intptr_t)h);
    FILE *f = fopen(pfad, "r");
    if (!f) return 0;
    size_t n = fread(text, 1, sizeof text - 1, f);
    fclose(f);
    text[n] = 0;
    char *p = strrchr(text, ')'); /* der Name in Klammern kann Leerzeichen enthalten */
    unsigned long long utime, stime;
    if (!p || sscanf(p + 2, "%*c %*d %*d %*d %*d %*d %*u %*u %*u %*u %*u %llu %llu", &utime, &stime) != 2) return 0;
    long takt = sysconf(_SC_CLK_TCK);
    *start = *ende = 0;
    *nutzer = (int64_t)(utime * 10000000ULL / takt);
    *kern = (int64_t)(stime * 10000000ULL / takt);
    return 1;
}

typedef struct { uint64_t lese, schreib, andere, gelesen, geschrieben, andereBytes; } IoZaehler;

/* rchar und wchar aus /proc/<pid>/io. */
BOOL GetProcessIoCounters(void *h, IoZaehler *z)
{
    char pfad[64], zeile[128];
    snprintf(pfad, sizeof pfad, "/proc/%d/io", (int)(intptr_t)h);
    FILE *f = fopen(pfad, "r");
    if (!f) return 0;
    memset(z, 0, sizeof *z);
    while (fgets(zeile, sizeof zeile, f))
    {
        sscanf(zeile, "rchar: %llu", (unsigned long long *)&z->gelesen);
        sscanf(zeile, "wchar: %llu", (unsigned long long *)&z->geschrieben);
    }
    fclose(f);
    return 1;
}
