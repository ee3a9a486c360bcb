/* Stand-in for the remote desktop virtual channel calls of wtsapi32.dll. There is no remote desktop session here:
   a channel is only its name, and what the program writes to it is printed on standard output, as the local side
   of the session would receive it. Built by src/EmbeddedBrowserHost.csproj as libwtsapi32.so beside the program. */
#include <stdio.h>
#include <stdlib.h>
#include <string.h>

void *WTSVirtualChannelOpen(void *server, int sessionId, const char *virtualName)
{
    return strdup(virtualName);
}

/* Decodes the UTF-16 text that the program sends and prints it as UTF-8 after the channel's name. */
int WTSVirtualChannelWrite(void *channel, const unsigned char *buffer, int length, int *bytesWritten)
{
    printf("%s: ", (const char *)channel);
    for (int i = 0; i + 1 < length; i += 2)
    {
        unsigned int c = buffer[i] | buffer[i + 1] << 8;
        if (c >= 0xD800 && c < 0xDC00 && i + 3 < length)
        {
            c = 0x10000 + ((c - 0xD800) << 10) + ((buffer[i + 2] | buffer[i + 3] << 8) - 0xDC00);
            i += 2;
        }
        if (c < 0x80)
            putchar(c);
        else if (c < 0x800)
            printf("%c%c", 0xC0 | c >> 6, 0x80 | (c & 0x3F));
        else if (c < 0x10000)
            printf("%c%c%c", 0xE0 | c >> 12, 0x80 | (c >> 6 & 0x3F), 0x80 | (c & 0x3F));
        else
            printf("%c%c%c%c", 0xF0 | c >> 18, 0x80 | (c >> 12 & 0x3F), 0x80 | (c >> 6 & 0x3F), 0x80 | (c & 0x3F));
    }
    putchar('\n');
    fflush(stdout);
    *bytesWritten = length;
    return 1;
}

int WTSVirtualChannelClose(void *channel)
{
    free(channel);
    return 1;
}
