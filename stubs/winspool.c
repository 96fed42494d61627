/* Stand-in for the Windows print spooler's winspool.drv, built as
 * libwinspool.drv.so: the seven functions ElriTia.cs calls. A printer is a
 * folder named after it under the spool folder ($WINSPOOL_DIR, default
 * ./spool). It takes the data types listed one a line in its file
 * `datatypes` (RAW when there is none; the first is its default), and each
 * document becomes a new file job-N.prn in its folder. Win32 errors are
 * returned through errno, which Mono reads as the last error. */
#include <errno.h>
#include <fcntl.h>
#include <stdio.h>
#include <stdlib.h>
#include <string.h>
#include <strings.h>
#include <sys/stat.h>
#include <unistd.h>
#include "utf16.h"

#define ERROR_INVALID_HANDLE 6
#define ERROR_INVALID_PRINTER_NAME 1801
#define ERROR_INVALID_DATATYPE 1804

typedef struct { const uint16_t *pDocName, *pOutputFile, *pDataType; } DOC_INFO_1W;
typedef struct { char pasta[4096]; int doc; } Impressora;

int OpenPrinterW(const uint16_t *nome, Impressora **h, void *padrao)
{
    char n[1024];
    struct stat st;
    const char *spool = getenv("WINSPOOL_DIR");
    Impressora *p = calloc(1, sizeof *p);
    utf8(nome, n, sizeof n);
    snprintf(p->pasta, sizeof p->pasta, "%s/%s", spool ? spool : "spool", n);
    if (!*n || stat(p->pasta, &st) != 0 || !S_ISDIR(st.st_mode)) {
        free(p);
        errno = ERROR_INVALID_PRINTER_NAME;
        return 0;
    }
    p->doc = -1;
    *h = p;
    return 1;
}

/* O tipo pedido (NULL: o padrão, o primeiro da lista) é aceito pela impressora? */
static int aceita(Impressora *p, const char *tipo)
{
    char caminho[4200], linha[256];
    snprintf(caminho, sizeof caminho, "%s/datatypes", p->pasta);
    FILE *f = fopen(caminho, "r");
    if (!f)
        return !tipo || strcasecmp(tipo, "RAW") == 0;
    int achou = 0;
    while (!achou && fgets(linha, sizeof linha, f)) {
        linha[strcspn(linha, "\r\n")] = 0;
        achou = *linha && (!tipo || strcasecmp(tipo, linha) == 0);
    }
    fclose(f);
    return achou;
}

int StartDocPrinterW(Impressora *p, int nivel, DOC_INFO_1W *di)
{
    char tipo[256], caminho[4200];
    utf8(di->pDataType, tipo, sizeof tipo);
    if (!aceita(p, di->pDataType ? tipo : NULL)) {
        errno = ERROR_INVALID_DATATYPE;
        return 0;
    }
    for (int job = 1;; job++) {
        snprintf(caminho, sizeof caminho, "%s/job-%d.prn", p->pasta, job);
        p->doc = open(caminho, O_WRONLY | O_CREAT | O_EXCL, 0644);
        if (p->doc >= 0)
            return job;
        if (errno != EEXIST)
            return 0;
    }
}

int StartPagePrinter(Impressora *p)
{
    return p->doc >= 0;
}

int WritePrinter(Impressora *p, const void *dados, int tamanho, int *escritos)
{
    *escritos = 0;
    if (p->doc < 0) {
        errno = ERROR_INVALID_HANDLE;
        return 0;
    }
    while (*escritos < tamanho) {
        ssize_t n = write(p->doc, (const char *)dados + *escritos, tamanho - *escritos);
        if (n < 0)
            return 0;
        *escritos += n;
    }
    return 1;
}

int EndPagePrinter(Impressora *p)
{
    return p->doc >= 0;
}

int EndDocPrinter(Impressora *p)
{
    if (p->doc < 0)
        return 0;
    close(p->doc);
    p->doc = -1;
    return 1;
}

int ClosePrinter(Impressora *p)
{
    if (p->doc >= 0)
        close(p->doc);
    free(p);
    return 1;
}
