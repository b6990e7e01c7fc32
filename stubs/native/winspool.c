/* Stand-in for Windows' print spooler (winspool.drv): Mono loads it as libwinspool.drv.so for
   RollReceiptPrinter's DllImport. It opens only printers that CUPS lists and writes each RAW
   job to PRINTER.prn in the working folder instead of spooling it. */
#include <cups/cups.h>
#include <iconv.h>
#include <stdio.h>
#include <stdlib.h>
#include <string.h>

typedef unsigned short utf16;
typedef struct { char name[256]; FILE *job; } printer;

static void to_utf8(const utf16 *text, char *out, size_t size)
{
    size_t length = 0;
    while (text[length]) length++;
    char *in = (char *)text;
    size_t in_left = length * 2, out_left = size - 1;
    iconv_t convert = iconv_open("UTF-8", "UTF-16LE");
    iconv(convert, &in, &in_left, &out, &out_left);
    iconv_close(convert);
    *out = 0;
}

int OpenPrinterW(const utf16 *name, void **handle, void *defaults)
{
    char wanted[256];
    cups_dest_t *dests;
    to_utf8(name, wanted, sizeof wanted);
    int count = cupsGetDests(&dests);
    int listed = cupsGetDest(wanted, NULL, count, dests) != NULL;
    cupsFreeDests(count, dests);
    if (!listed) return 0;
    printer *opened = calloc(1, sizeof *opened);
    strcpy(opened->name, wanted);
    *handle = opened;
    return 1;
}

int StartDocPrinterW(printer *handle, int level, void *document)
{
    char file[300];
    snprintf(file, sizeof file, "%s.prn", handle->name);
    handle->job = fopen(file, "wb");
    return handle->job != NULL;
}

int StartPagePrinter(printer *handle) { return 1; }

int WritePrinter(printer *handle, const void *bytes, int count, int *written)
{
    *written = (int)fwrite(bytes, 1, count, handle->job);
    return *written == count;
}

int EndPagePrinter(printer *handle) { return 1; }

int EndDocPrinter(printer *handle)
{
    fclose(handle->job);
    handle->job = NULL;
    return 1;
}

int ClosePrinter(printer *handle)
{
    free(handle);
    return 1;
}
