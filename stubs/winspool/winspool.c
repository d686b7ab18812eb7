/* Stand-in for the Windows print spooler (winspool.drv), not the product: the few calls RawPrintHelper makes.
 * Printers come from $WINSPOOL_PRINTERS ("Name=PORT;..." e.g. "POS-80=USB001"); a RAW job is appended to
 * $WINSPOOL_DIR/<printer>.prn (default: the current directory). The exports carry the names RawPrintHelper
 * declares (.NET on Linux adds no W suffix); its strings come as UTF-16 (CharSet.Unicode). */
#include <errno.h>
#include <stdint.h>
#include <stdio.h>
#include <stdlib.h>
#include <string.h>
#include <strings.h>

typedef uint16_t wchar16;
typedef struct { wchar16 *name, *port; uint32_t attributes, dnsTimeout, retryTimeout; } PRINTER_INFO_5W;
typedef struct { wchar16 *docName, *outputFile, *dataType; } DOC_INFO_1W;
typedef struct { char name[256]; FILE *job; } PRINTER;

/* Finds printer `want` (UTF-8, case-insensitive) or the index-th one (want == NULL) in $WINSPOOL_PRINTERS. */
static int find_printer(const char *want, int index, char *name, char *port)
{
    const char *s = getenv("WINSPOOL_PRINTERS");
    for (int k = 0; s && *s; s += strcspn(s, ";") + (s[strcspn(s, ";")] == ';')) {
        size_t len = strcspn(s, ";"), eq = strcspn(s, "=");
        if (eq >= len || eq >= 256 || len - eq - 1 >= 256) continue;   /* not Name=PORT */
        memcpy(name, s, eq); name[eq] = 0;
        memcpy(port, s + eq + 1, len - eq - 1); port[len - eq - 1] = 0;
        if (want ? strcasecmp(want, name) == 0 : k++ == index) return 1;
    }
    return 0;
}

/* UTF-8 -> UTF-16; returns the code units written incl. the terminator (out may be NULL to count). */
static size_t to_utf16(const char *s, wchar16 *out)
{
    size_t n = 0;
    for (const unsigned char *p = (const unsigned char *)s; *p;) {
        uint32_t c = *p++;
        int more = c >= 0xF0 ? 3 : c >= 0xE0 ? 2 : c >= 0xC0 ? 1 : 0;
        if (more) c &= 0x3F >> more;
        while (more-- && (*p & 0xC0) == 0x80) c = (c << 6) | (*p++ & 0x3F);
        if (c >= 0x10000) {
            if (out) { out[n] = 0xD800 | ((c - 0x10000) >> 10); out[n + 1] = 0xDC00 | (c & 0x3FF); }
            n += 2;
        } else {
            if (out) out[n] = c;
            n++;
        }
    }
    if (out) out[n] = 0;
    return n + 1;
}

/* UTF-16 -> UTF-8 into out[size]. */
static void to_utf8(const wchar16 *s, char *out, size_t size)
{
    size_t n = 0;
    for (; s && *s && n + 5 < size; s++) {
        uint32_t c = *s;
        if (c >= 0xD800 && c < 0xDC00 && s[1] >= 0xDC00 && s[1] < 0xE000) c = 0x10000 + ((c - 0xD800) << 10) + (*++s - 0xDC00);
        if (c < 0x80) out[n++] = c;
        else if (c < 0x800) { out[n++] = 0xC0 | c >> 6; out[n++] = 0x80 | (c & 0x3F); }
        else if (c < 0x10000) { out[n++] = 0xE0 | c >> 12; out[n++] = 0x80 | (c >> 6 & 0x3F); out[n++] = 0x80 | (c & 0x3F); }
        else { out[n++] = 0xF0 | c >> 18; out[n++] = 0x80 | (c >> 12 & 0x3F); out[n++] = 0x80 | (c >> 6 & 0x3F); out[n++] = 0x80 | (c & 0x3F); }
    }
    out[n] = 0;
}

/* Level 5 only: the PRINTER_INFO_5W array, then the strings it points at. */
int EnumPrinters(uint32_t flags, wchar16 *server, uint32_t level, uint8_t *buf, uint32_t size, uint32_t *needed, uint32_t *returned)
{
    char name[256], port[256];
    size_t count = 0, bytes = 0;
    (void)flags; (void)server;
    *needed = *returned = 0;
    if (level != 5) { errno = EINVAL; return 0; }
    for (; find_printer(NULL, (int)count, name, port); count++)
        bytes += sizeof(PRINTER_INFO_5W) + (to_utf16(name, NULL) + to_utf16(port, NULL)) * sizeof(wchar16);
    *needed = (uint32_t)bytes;
    if (size < bytes || (bytes && !buf)) { errno = ENOBUFS; return 0; }
    wchar16 *text = (wchar16 *)(buf + count * sizeof(PRINTER_INFO_5W));
    for (size_t i = 0; i < count; i++) {
        PRINTER_INFO_5W *info = (PRINTER_INFO_5W *)buf + i;
        find_printer(NULL, (int)i, name, port);
        memset(info, 0, sizeof *info);
        info->name = text; text += to_utf16(name, text);
        info->port = text; text += to_utf16(port, text);
    }
    *returned = (uint32_t)count;
    return 1;
}

int OpenPrinter(wchar16 *printerName, PRINTER **handle, void *defaults)
{
    char want[256], name[256], port[256];
    (void)defaults;
    *handle = NULL;
    to_utf8(printerName, want, sizeof want);
    if (!find_printer(want, 0, name, port)) { errno = ENOENT; return 0; }
    *handle = calloc(1, sizeof(PRINTER));
    strcpy((*handle)->name, name);
    return 1;
}

int ClosePrinter(PRINTER *h)
{
    if (!h) return 0;
    if (h->job) fclose(h->job);
    free(h);
    return 1;
}

/* Only RAW jobs: opens <dir>/<printer>.prn for appending; returns a job id. */
uint32_t StartDocPrinter(PRINTER *h, uint32_t level, DOC_INFO_1W *doc)
{
    static uint32_t jobs;
    char type[16], path[1024];
    const char *dir = getenv("WINSPOOL_DIR");
    to_utf8(doc ? doc->dataType : NULL, type, sizeof type);
    if (!h || h->job || level != 1 || strcasecmp(type, "RAW") != 0) { errno = EINVAL; return 0; }
    snprintf(path, sizeof path, "%s/%s.prn", dir && *dir ? dir : ".", h->name);
    if (!(h->job = fopen(path, "ab"))) return 0;
    return ++jobs;
}

int StartPagePrinter(PRINTER *h) { return h && h->job; }

int WritePrinter(PRINTER *h, const void *bytes, uint32_t count, uint32_t *written)
{
    *written = 0;
    if (!h || !h->job) { errno = EBADF; return 0; }
    *written = (uint32_t)fwrite(bytes, 1, count, h->job);
    return *written == count;
}

int EndPagePrinter(PRINTER *h) { return h && h->job && fflush(h->job) == 0; }

int EndDocPrinter(PRINTER *h)
{
    if (!h || !h->job) return 0;
    int ok = fclose(h->job) == 0;
    h->job = NULL;
    return ok;
}
