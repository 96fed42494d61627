/* Stand-in for the Windows desktop's user32.dll, built as libuser32.dll.so.
 * Only the two functions the tray (CyneTia.cs) calls. The real desktop is
 * not rebuilt: SystemParametersInfoW(SPI_SETDESKWALLPAPER) reports the
 * wallpaper it is given, one line appended to the file named by STUBS_LOG
 * (stderr when unset), so a run can see it. */
#include <stdio.h>
#include <stdlib.h>
#include <stdint.h>

#define SPI_SETDESKWALLPAPER 20

int DestroyIcon(void *icone)
{
    return 1;
}

int SystemParametersInfoW(unsigned acao, unsigned parametro, const uint16_t *valor, unsigned opcoes)
{
    if (acao != SPI_SETDESKWALLPAPER)
        return 0;
    const char *caminho = getenv("STUBS_LOG");
    FILE *f = caminho ? fopen(caminho, "a") : stderr;
    if (!f)
        return 0;
    fputs("SPI_SETDESKWALLPAPER ", f);
    for (; valor && *valor; valor++) {   /* UTF-16 para UTF-8 (BMP) */
        unsigned c = *valor;
        if (c < 0x80) fputc(c, f);
        else if (c < 0x800) { fputc(0xC0 | c >> 6, f); fputc(0x80 | (c & 0x3F), f); }
        else { fputc(0xE0 | c >> 12, f); fputc(0x80 | (c >> 6 & 0x3F), f); fputc(0x80 | (c & 0x3F), f); }
    }
    fputc('\n', f);
    if (f != stderr)
        fclose(f);
    return 1;
}
