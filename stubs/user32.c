/* Stand-in for the Windows desktop's user32.dll, built as libuser32.dll.so.
 * Only the two functions the tray (CyneTia.cs) calls. The real desktop is
 * not rebuilt: SystemParametersInfoW(SPI_SETDESKWALLPAPER) reports the
 * wallpaper it is given, one line appended to the file named by STUBS_LOG
 * (stderr when unset), so a run can see it. */
#include <stdio.h>
#include <stdlib.h>
#include "utf16.h"

#define SPI_SETDESKWALLPAPER 20

int DestroyIcon(void *icone)
{
    return 1;
}

int SystemParametersInfoW(unsigned acao, unsigned parametro, const uint16_t *valor, unsigned opcoes)
{
    char papel[4096];
    if (acao != SPI_SETDESKWALLPAPER)
        return 0;
    const char *caminho = getenv("STUBS_LOG");
    FILE *f = caminho ? fopen(caminho, "a") : stderr;
    if (!f)
        return 0;
    utf8(valor, papel, sizeof papel);
    fprintf(f, "SPI_SETDESKWALLPAPER %s\n", papel);
    if (f != stderr)
        fclose(f);
    return 1;
}
