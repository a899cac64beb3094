/* Stand-in for Windows' shell32.dll under Mono: SHGetKnownFolderPath, which FileTransfer asks for
   the downloads folder; it answers $HOME/Downloads as UTF-16 in memory that FreeCoTaskMem frees. */
#include <stdlib.h>
#include <string.h>

int SHGetKnownFolderPath(const void *id, unsigned flags, void *token, unsigned short **path)
{
    const char *home = getenv("HOME");
    if (!home) return 1;
    size_t length = strlen(home) + strlen("/Downloads");
    unsigned short *text = malloc((length + 1) * 2);
    char *narrow = malloc(length + 1);
    strcpy(narrow, home); strcat(narrow, "/Downloads");
    for (size_t i = 0; i <= length; i++) text[i] = (unsigned char)narrow[i];
    free(narrow);
    *path = text;
    return 0;
}
