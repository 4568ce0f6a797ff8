/* Stand-in for the Windows open-file dialog, GetOpenFileNameW in comdlg32.dll. It prints the
   dialog's title and filter, reads the chosen path from standard input a byte at a time (so that
   the game's action loop can share the input), and writes it into the caller's buffer as UTF-16.
   An empty line or the end of input cancels. */
#include <stdint.h>
#include <stdio.h>
#include <unistd.h>

typedef uint16_t WCHAR;

/* OPENFILENAMEW as the caller lays it out */
typedef struct {
    int32_t size;
    void *owner, *instance;
    const WCHAR *filter, *customFilter;
    int32_t maxCustomFilter, filterIndex;
    WCHAR *file;
    int32_t maxFile;
    WCHAR *fileTitle;
    int32_t maxFileTitle;
    const WCHAR *initialDir, *title;
    int32_t flags;
    int16_t fileOffset, fileExtension;
    const WCHAR *defaultExtension;
    void *data, *hook, *templateName, *reserved;
    int32_t reservedValue, flagsEx;
} OPENFILENAMEW;

#define OFN_FILEMUSTEXIST 0x00001000

/* Prints a UTF-16 string as UTF-8 and returns the character after its terminator. */
static const WCHAR *print_wide(const WCHAR *s)
{
    for (; *s; s++) {
        uint32_t c = *s;
        if (c >= 0xD800 && c < 0xDC00 && s[1] >= 0xDC00 && s[1] < 0xE000)
            c = 0x10000 + ((c - 0xD800) << 10) + (*++s - 0xDC00);
        if (c < 0x80) putchar(c);
        else if (c < 0x800) { putchar(0xC0 | c >> 6); putchar(0x80 | (c & 0x3F)); }
        else if (c < 0x10000) { putchar(0xE0 | c >> 12); putchar(0x80 | (c >> 6 & 0x3F)); putchar(0x80 | (c & 0x3F)); }
        else { putchar(0xF0 | c >> 18); putchar(0x80 | (c >> 12 & 0x3F)); putchar(0x80 | (c >> 6 & 0x3F)); putchar(0x80 | (c & 0x3F)); }
    }
    return s + 1;
}

/* Reads one line of input; returns its length, or -1 at the end of input with nothing read. */
static int read_line(char *line, int size)
{
    int n = 0;
    char c;
    ssize_t got;
    while ((got = read(0, &c, 1)) == 1 && c != '\n')
        if (c != '\r' && n < size - 1) line[n++] = c;
    line[n] = 0;
    return got != 1 && n == 0 ? -1 : n;
}

/* UTF-8 to UTF-16 into out (room for max characters with the terminator); 0 if it does not fit. */
static int to_wide(const unsigned char *s, WCHAR *out, int max)
{
    int n = 0;
    while (*s) {
        uint32_t c = *s++;
        int more = c >= 0xF0 ? 3 : c >= 0xE0 ? 2 : c >= 0xC0 ? 1 : 0;
        if (more) c &= 0x3F >> more;
        for (; more && (*s & 0xC0) == 0x80; more--) c = c << 6 | (*s++ & 0x3F);
        if (n + (c >= 0x10000 ? 2 : 1) >= max) return 0;
        if (c >= 0x10000) { out[n++] = 0xD800 + ((c - 0x10000) >> 10); out[n++] = 0xDC00 + (c & 0x3FF); }
        else out[n++] = c;
    }
    out[n] = 0;
    return 1;
}

int GetOpenFileNameW(OPENFILENAMEW *dialog)
{
    char path[4096];
    fputs("dialog: ", stdout);
    if (dialog->title) print_wide(dialog->title);
    if (dialog->filter)
        for (const WCHAR *entry = dialog->filter; *entry; ) {
            fputs(" | ", stdout);
            entry = print_wide(entry);
        }
    putchar('\n');
    fflush(stdout);
    for (;;) {
        if (read_line(path, sizeof path) <= 0) return 0;
        if (!(dialog->flags & OFN_FILEMUSTEXIST) || access(path, F_OK) == 0) break;
        printf("dialog: %s does not exist\n", path);
        fflush(stdout);
    }
    return to_wide((const unsigned char *)path, dialog->file, dialog->maxFile);
}
