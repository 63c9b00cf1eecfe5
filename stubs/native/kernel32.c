/* Stand-in for Windows' kernel32.dll, only as far as the plugin uses it: LoadLibraryW.
 * .NET resolves DllImport("kernel32") to libkernel32.so in the plugin folder. The UTF-16 path
 * is turned into UTF-8 and dlopen'ed. On failure errno is set, which .NET hands back through
 * Marshal.GetLastWin32Error for a SetLastError=true import. */
#include <dlfcn.h>
#include <errno.h>
#include <stdint.h>
#include <stdio.h>
#include <stdlib.h>
#include <unistd.h>

__attribute__((visibility("default"))) void *LoadLibraryW(const uint16_t *w)
{
    size_t n = 0;
    if (!w) { errno = EINVAL; return NULL; }
    while (w[n]) n++;
    unsigned char *s = malloc(n * 3 + 1), *o = s; /* a BMP unit needs 3 bytes at most, a pair 4 */
    if (!s) { errno = ENOMEM; return NULL; }
    for (size_t i = 0; i < n; i++) {
        uint32_t c = w[i];
        if (c >= 0xD800 && c < 0xDC00 && w[i + 1] >= 0xDC00 && w[i + 1] < 0xE000)
            c = 0x10000 + ((c - 0xD800) << 10) + (w[++i] - 0xDC00);
        else if (c >= 0xD800 && c < 0xE000)
            c = 0xFFFD; /* lone surrogate */
        if (c < 0x80) *o++ = c;
        else if (c < 0x800) { *o++ = 0xC0 | c >> 6; *o++ = 0x80 | (c & 63); }
        else if (c < 0x10000) { *o++ = 0xE0 | c >> 12; *o++ = 0x80 | (c >> 6 & 63); *o++ = 0x80 | (c & 63); }
        else { *o++ = 0xF0 | c >> 18; *o++ = 0x80 | (c >> 12 & 63); *o++ = 0x80 | (c >> 6 & 63); *o++ = 0x80 | (c & 63); }
    }
    *o = 0;
    void *h = dlopen((char *)s, RTLD_NOW | RTLD_GLOBAL);
    if (!h) {
        fprintf(stderr, "LoadLibraryW: %s\n", dlerror());
        int e = access((char *)s, F_OK) ? ENOENT : ENOEXEC;
        free(s);
        errno = e;
        return NULL;
    }
    free(s);
    return h;
}
