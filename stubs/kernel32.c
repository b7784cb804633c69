/* Stand-in for Windows' kernel32.dll on Linux: only the two calls IxteNor makes.
 * Preloaded into Mono with LD_PRELOAD, so its DllImports of kernel32.dll find these. */
#include <dlfcn.h>
#include <errno.h>
#include <stdint.h>
#include <stdlib.h>

/* A Linux process already writes to the terminal it was started from. */
int AttachConsole(int processId)
{
    (void)processId;
    return 1;
}

/* Mono hands Unicode strings over as UTF-16; dlopen wants UTF-8. */
static char *utf8(const uint16_t *w)
{
    size_t n = 0;
    while (w[n]) n++;
    char *s = malloc(n * 3 + 1), *p = s;
    for (size_t i = 0; i < n; i++) {
        uint32_t c = w[i];
        if (c >= 0xD800 && c < 0xDC00 && i + 1 < n) c = 0x10000 + ((c - 0xD800) << 10) + (w[++i] - 0xDC00);
        if (c < 0x80) *p++ = (char)c;
        else if (c < 0x800) { *p++ = 0xC0 | (c >> 6); *p++ = 0x80 | (c & 0x3F); }
        else if (c < 0x10000) { *p++ = 0xE0 | (c >> 12); *p++ = 0x80 | ((c >> 6) & 0x3F); *p++ = 0x80 | (c & 0x3F); }
        else { *p++ = 0xF0 | (c >> 18); *p++ = 0x80 | ((c >> 12) & 0x3F); *p++ = 0x80 | ((c >> 6) & 0x3F); *p++ = 0x80 | (c & 0x3F); }
    }
    *p = 0;
    return s;
}

/* The flags only steer Windows' dependency search; dlopen resolves by path. */
void *LoadLibraryExW(const uint16_t *fileName, void *file, uint32_t flags)
{
    (void)file; (void)flags;
    char *path = utf8(fileName);
    void *module = dlopen(path, RTLD_NOW | RTLD_GLOBAL);
    free(path);
    if (module == NULL) errno = 126; /* ERROR_MOD_NOT_FOUND */
    return module;
}
