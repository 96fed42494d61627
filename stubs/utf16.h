/* Shared by the stand-ins of stubs/: the UTF-16 strings that Mono hands to
 * the W functions, as UTF-8 (Basic Multilingual Plane). */
#include <stddef.h>
#include <stdint.h>

static void utf8(const uint16_t *valor, char *saida, size_t tamanho)
{
    size_t n = 0;
    for (; valor && *valor && n + 4 < tamanho; valor++) {
        unsigned c = *valor;
        if (c < 0x80) saida[n++] = c;
        else if (c < 0x800) { saida[n++] = 0xC0 | c >> 6; saida[n++] = 0x80 | (c & 0x3F); }
        else { saida[n++] = 0xE0 | c >> 12; saida[n++] = 0x80 | (c >> 6 & 0x3F); saida[n++] = 0x80 | (c & 0x3F); }
    }
    saida[n] = 0;
}
