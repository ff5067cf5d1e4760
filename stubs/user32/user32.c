/* Stand-in for the Windows user32.dll, for running Kontroll QS under Mono on Linux. Mono loads
 * it for "user32.dll" when this folder is on LD_LIBRARY_PATH:
 *   gcc -shared -fPIC -o libuser32.so user32.c
 * It holds only the calls that the program makes outside a try. SendInput writes one line per
 * input to the file named by USER32_JOURNAL, else to standard error, and returns the count;
 * the window calls do nothing and succeed. */
#include <stdint.h>
#include <stdio.h>
#include <stdlib.h>

typedef struct { int32_t dx, dy, mouseData; uint32_t dwFlags, time; void *dwExtraInfo; } MOUSEINPUT;
typedef struct { uint16_t wVk, wScan; uint32_t dwFlags, time; void *dwExtraInfo; } KEYBDINPUT;
typedef struct { uint32_t type; union { MOUSEINPUT mi; KEYBDINPUT ki; } u; } INPUT;

/* One line per input: "souris dx dy data flags" or "clavier vk scan flags", flags in hex. */
uint32_t SendInput(uint32_t n, const INPUT *entrees, int taille)
{
    const char *chemin = getenv("USER32_JOURNAL");
    FILE *f = chemin ? fopen(chemin, "a") : stderr;
    if (!f) return 0;
    for (uint32_t i = 0; i < n; i++)
    {
        const INPUT *e = (const INPUT *)((const char *)entrees + (size_t)i * taille);
        if (e->type == 0)
            fprintf(f, "souris %d %d %d 0x%x\n", e->u.mi.dx, e->u.mi.dy, e->u.mi.mouseData, e->u.mi.dwFlags);
        else
            fprintf(f, "clavier %u 0x%x 0x%x\n", e->u.ki.wVk, e->u.ki.wScan, e->u.ki.dwFlags);
    }
    if (f != stderr) fclose(f);
    return n;
}

int SetForegroundWindow(void *hwnd) { return 1; }
int FlashWindow(void *hwnd, int inverser) { return 1; }
int ReleaseCapture(void) { return 1; }
intptr_t SendMessage(void *hwnd, int msg, intptr_t w, intptr_t l) { return 0; }
