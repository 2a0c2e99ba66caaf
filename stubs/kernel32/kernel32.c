/* Stand-in for kernel32.dll's GetShortPathName on Linux, where paths have no 8.3 short form: it hands
   the path back unchanged. Built with ModelBuilder and mapped for Mono in its App.config. */
#include <string.h>

int GetShortPathName(const char *path, char *shortPath, int shortPathLength)
{
    int length = (int)strlen(path);
    if (shortPath != NULL && shortPathLength > 0)
    {
        strncpy(shortPath, path, shortPathLength - 1);
        shortPath[shortPathLength - 1] = '\0';
    }
    return length;
}
