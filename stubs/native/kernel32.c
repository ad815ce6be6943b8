/*
 * Stand-in for kernel32.dll under Mono on Linux: only LoadLibrary, which SQLiteNativeBootstrap
 * calls to load x64/SQLite.Interop.dll. The path arrives as UTF-16 (CharSet.Unicode); it is turned
 * into UTF-8 and opened with dlopen. Mapped by DraviDex.Data.dll.config on non-Windows builds.
 */
#include <dlfcn.h>
#include <stdint.h>
#include <stdlib.h>

static char *utf16_to_utf8(const uint16_t *s)
{
    size_t n = 0;
    while (s[n]) n++;
    char *out = malloc(n * 4 + 1), *o = out;
    for (size_t i = 0; i < n; i++) {
        uint32_t c = s[i];
        if (c >= 0xD800 && c < 0xDC00 && i + 1 < n) c = 0x10000 + ((c - 0xD800) << 10) + (s[++i] - 0xDC00);
        if (c < 0x80) *o++ = (char)c;
        else if (c < 0x800) { *o++ = 0xC0 | (c >> 6); *o++ = 0x80 | (c & 0x3F); }
        else if (c < 0x10000) { *o++ = 0xE0 | (c >> 12); *o++ = 0x80 | ((c >> 6) & 0x3F); *o++ = 0x80 | (c & 0x3F); }
        else { *o++ = 0xF0 | (c >> 18); *o++ = 0x80 | ((c >> 12) & 0x3F); *o++ = 0x80 | ((c >> 6) & 0x3F); *o++ = 0x80 | (c & 0x3F); }
    }
    *o = 0;
    return out;
}

void *LoadLibraryW(const uint16_t *path)
{
    char *p = utf16_to_utf8(path);
    void *handle = dlopen(p, RTLD_NOW | RTLD_LOCAL);
    free(p);
    return handle;
}

void *LoadLibrary(const uint16_t *path)
{
    return LoadLibraryW(path);
}
