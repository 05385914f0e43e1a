/* 대역: Windows kernel32 의 LoadLibraryW / LoadLibraryExW 만.
   Linux 에서 Native.cs 와 Paddle.cs 가 엔진을 전체 경로로 불러올 때 쓴다.
   UTF-16 경로를 UTF-8 로 바꿔 dlopen 하고, 못 열면 NULL 을 돌려준다. */
#include <dlfcn.h>
#include <stdint.h>
#include <stdlib.h>

static void *open_utf16(const uint16_t *w)
{
    if (!w) return NULL;
    size_t n = 0;
    while (w[n]) n++;
    char *s = malloc(n * 3 + 1), *o = s;
    if (!s) return NULL;
    for (size_t i = 0; i < n; i++) {
        uint32_t c = w[i];
        if (c >= 0xD800 && c < 0xDC00 && i + 1 < n && w[i + 1] >= 0xDC00 && w[i + 1] < 0xE000)
            c = 0x10000 + ((c - 0xD800) << 10) + (w[++i] - 0xDC00);
        if (c < 0x80) *o++ = (char)c;
        else if (c < 0x800) { *o++ = 0xC0 | (c >> 6); *o++ = 0x80 | (c & 0x3F); }
        else if (c < 0x10000) { *o++ = 0xE0 | (c >> 12); *o++ = 0x80 | ((c >> 6) & 0x3F); *o++ = 0x80 | (c & 0x3F); }
        else { *o++ = 0xF0 | (c >> 18); *o++ = 0x80 | ((c >> 12) & 0x3F); *o++ = 0x80 | ((c >> 6) & 0x3F); *o++ = 0x80 | (c & 0x3F); }
    }
    *o = 0;
    void *h = dlopen(s, RTLD_NOW | RTLD_LOCAL);
    free(s);
    return h;
}

void *LoadLibraryW(const uint16_t *path) { return open_utf16(path); }

void *LoadLibraryExW(const uint16_t *path, void *file, uint32_t flags)
{
    (void)file; (void)flags;
    return open_utf16(path);
}
