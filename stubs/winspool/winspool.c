/* Stand-in for the Windows print spooler (winspool.Drv) under Mono, built as libwinspool.Drv.so.
 * It has the seven entry points that RawPrinterHelper declares. No printer is driven: the bytes of
 * each document are appended to spool/<printer name>.prn in the working folder. */
#include <stdio.h>
#include <stdlib.h>
#include <string.h>
#include <sys/stat.h>

typedef struct { char *pDocName; char *pOutputFile; char *pDataType; } DOC_INFO_1A;
typedef struct { char path[4096]; FILE *file; } Printer;

int OpenPrinterA(const char *name, void **printer, void *defaults)
{
    Printer *p;
    if (name == NULL || *name == '\0')
        return 0;
    p = calloc(1, sizeof(Printer));
    if (p == NULL)
        return 0;
    snprintf(p->path, sizeof(p->path), "spool/%s.prn", name);
    *printer = p;
    return 1;
}

int StartDocPrinterA(void *printer, int level, DOC_INFO_1A *info)
{
    Printer *p = printer;
    mkdir("spool", 0777);
    p->file = fopen(p->path, "ab");
    return p->file != NULL;
}

int StartPagePrinter(void *printer)
{
    return 1;
}

int WritePrinter(void *printer, const void *bytes, int count, int *written)
{
    Printer *p = printer;
    *written = (int)fwrite(bytes, 1, (size_t)count, p->file);
    return *written == count;
}

int EndPagePrinter(void *printer)
{
    return 1;
}

int EndDocPrinter(void *printer)
{
    Printer *p = printer;
    int ok = p->file != NULL && fclose(p->file) == 0;
    p->file = NULL;
    return ok;
}

int ClosePrinter(void *printer)
{
    free(printer);
    return 1;
}
