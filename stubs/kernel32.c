/* Stand-in for Windows' kernel32 on Linux: the two calls that Speech.Load makes. */
#include <dlfcn.h>
#include <stdint.h>

int SetDllDirectoryW(const uint16_t *path) { (void)path; return 1; }

/* Loads a library by its UTF-16 path, as LoadLibraryW does. */
void *LoadLibraryW(const uint16_t *path)
{
    char utf8[4096];
    int n = 0;
    for (; *path && n < (int)sizeof utf8 - 4; path++)
    {
        unsigned c = *path;
        if (c < 0x80) utf8[n++] = (char)c;
        else if (c < 0x800) { utf8[n++] = (char)(0xC0 | c >> 6); utf8[n++] = (char)(0x80 | (c & 0x3F)); }
        else { utf8[n++] = (char)(0xE0 | c >> 12); utf8[n++] = (char)(0x80 | (c >> 6 & 0x3F)); utf8[n++] = (char)(0x80 | (c & 0x3F)); }
    }
    utf8[n] = 0;
    return dlopen(utf8, RTLD_NOW | RTLD_GLOBAL);
}
