/* Stand-in for the native engine sengcore.dll on Linux: AESystemCall2 only, as the tray client
 * calls it. It logs off, shuts down, reboots, hibernates, suspends, locks or cancels nothing: it
 * writes one line with its arguments to standard output and appends it to sengcore.log in the
 * working directory, then returns 0. */
#include <stdio.h>

/* The strings arrive as UTF-16 (LPWStr); they are written as UTF-8. */
static void put_utf16(FILE *f, const unsigned short *s)
{
    unsigned int c;
    for (; s && *s; s++) {
        c = *s;
        if (c >= 0xD800 && c < 0xDC00 && s[1] >= 0xDC00 && s[1] < 0xE000)
            c = 0x10000 + ((c - 0xD800) << 10) + (*++s - 0xDC00);
        if (c < 0x80)
            fputc(c, f);
        else if (c < 0x800)
            fprintf(f, "%c%c", 0xC0 | c >> 6, 0x80 | (c & 0x3F));
        else if (c < 0x10000)
            fprintf(f, "%c%c%c", 0xE0 | c >> 12, 0x80 | (c >> 6 & 0x3F), 0x80 | (c & 0x3F));
        else
            fprintf(f, "%c%c%c%c", 0xF0 | c >> 18, 0x80 | (c >> 12 & 0x3F), 0x80 | (c >> 6 & 0x3F), 0x80 | (c & 0x3F));
    }
}

static void put_call(FILE *f, int shutdownType, const unsigned short *messageText, int messageTimeout,
                     int reasonCode, const unsigned short *reasonText)
{
    fprintf(f, "AESystemCall2 shutdownType=%d messageText=", shutdownType);
    put_utf16(f, messageText);
    fprintf(f, " messageTimeout=%d reasonCode=%d reasonText=", messageTimeout, reasonCode);
    put_utf16(f, reasonText);
    fputc('\n', f);
    fflush(f);
}

int AESystemCall2(int key, int shutdownType, const unsigned short *messageText, int messageTimeout,
                  int reasonCode, const unsigned short *reasonText, int reserved1, const unsigned short *reserved2)
{
    FILE *log = fopen("sengcore.log", "a");
    (void)key; (void)reserved1; (void)reserved2;
    put_call(stdout, shutdownType, messageText, messageTimeout, reasonCode, reasonText);
    if (log) {
        put_call(log, shutdownType, messageText, messageTimeout, reasonCode, reasonText);
        fclose(log);
    }
    return 0;
}
