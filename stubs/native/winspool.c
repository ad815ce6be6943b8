/*
 * Stand-in for the Windows spooler (winspool.drv) under Mono on Linux, for WindowsRawPrinter and
 * WindowsPrinterCatalog. It knows one printer, named by DRAVIDEX_PRINTER (default
 * "DraviDex Receipt"); each raw job is written to a file job-<n>.bin in the folder named by
 * DRAVIDEX_SPOOL_DIR. Mapped by DraviDex.Hardware.dll.config on non-Windows builds.
 */
#include <errno.h>
#include <stdint.h>
#include <stdio.h>
#include <stdlib.h>
#include <string.h>
#include <time.h>
#include <unistd.h>

#define ERROR_INVALID_PRINTER_NAME 1801
#define ERROR_INVALID_HANDLE 6

typedef struct { FILE *job; } printer_t;
typedef struct { const uint16_t *name, *output, *datatype; } doc_info_t;

static const char *printer_name(void)
{
    const char *name = getenv("DRAVIDEX_PRINTER");
    return name && *name ? name : "DraviDex Receipt";
}

static int same_name(const uint16_t *w, const char *a)
{
    /* Printer names compare without case, as Windows does; the stand-in's name is ASCII. */
    for (; *w && *a; w++, a++) {
        uint16_t c = *w < 128 && *w >= 'A' && *w <= 'Z' ? *w + 32 : *w;
        char d = *a >= 'A' && *a <= 'Z' ? *a + 32 : *a;
        if (c != (uint16_t)(unsigned char)d) return 0;
    }
    return *w == 0 && *a == 0;
}

int OpenPrinter(const uint16_t *name, printer_t **printer, void *defaults)
{
    (void)defaults;
    *printer = NULL;
    if (!name || !same_name(name, printer_name())) { errno = ERROR_INVALID_PRINTER_NAME; return 0; }
    *printer = calloc(1, sizeof(printer_t));
    return 1;
}

int ClosePrinter(printer_t *printer)
{
    if (!printer) { errno = ERROR_INVALID_HANDLE; return 0; }
    if (printer->job) fclose(printer->job);
    free(printer);
    return 1;
}

int StartDocPrinter(printer_t *printer, int level, doc_info_t *doc)
{
    (void)level; (void)doc;
    static int counter;
    const char *dir = getenv("DRAVIDEX_SPOOL_DIR");
    if (!printer || !dir || !*dir) { errno = ERROR_INVALID_HANDLE; return 0; }
    char path[4096];
    snprintf(path, sizeof path, "%s/job-%ld-%d-%04d.bin", dir, (long)time(NULL), (int)getpid(), ++counter);
    printer->job = fopen(path, "wb");
    return printer->job != NULL;
}

int StartPagePrinter(printer_t *printer) { return printer && printer->job; }
int EndPagePrinter(printer_t *printer) { return printer && printer->job; }

int WritePrinter(printer_t *printer, const void *bytes, int count, int *written)
{
    *written = 0;
    if (!printer || !printer->job) { errno = ERROR_INVALID_HANDLE; return 0; }
    *written = (int)fwrite(bytes, 1, (size_t)count, printer->job);
    return 1;
}

int EndDocPrinter(printer_t *printer)
{
    if (!printer || !printer->job) { errno = ERROR_INVALID_HANDLE; return 0; }
    fclose(printer->job);
    printer->job = NULL;
    return 1;
}

int GetDefaultPrinter(uint16_t *buffer, int *size)
{
    const char *name = printer_name();
    int needed = (int)strlen(name) + 1;
    if (!buffer || *size < needed) { *size = needed; errno = 122; return 0; }
    for (int i = 0; i < needed; i++) buffer[i] = (unsigned char)name[i];
    *size = needed;
    return 1;
}

/* Mono may look the Unicode entry points up by their W names. */
int OpenPrinterW(const uint16_t *n, printer_t **p, void *d) { return OpenPrinter(n, p, d); }
int StartDocPrinterW(printer_t *p, int l, doc_info_t *d) { return StartDocPrinter(p, l, d); }
int GetDefaultPrinterW(uint16_t *b, int *s) { return GetDefaultPrinter(b, s); }
