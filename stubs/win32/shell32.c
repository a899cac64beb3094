/* Stand-in for Windows' shell32.dll under Mono: SHGetKnownFolderPath, which FileTransfer asks for
   the downloads folder; it answers $HOME/Downloads as UTF-16 in memory that FreeCoTaskMem frees. */
#include <stdlib.h>
#include <string.h>

int SHGetKnownFolderPath(const void *id, unsigned flags, void *token, unsigned short **path)
{
    const char *home = getenv("HOME"), *tail = "/Downloads";
    if (!home) return 1;
    size_t head = strlen(home), length = head + strlen(tail);
    unsigned short *text = malloc((length + 1) * 2);
    for (size_t i = 0; i < length; i++) text[i] = (unsigned char)(i < head ? home[i] : tail[i - head]);
    text[length] = 0;
    *path = text;
    return 0;
}
