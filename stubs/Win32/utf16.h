/* UTF-16 strings as Mono marshals LPWStr (16-bit units) to and from UTF-8; shared by the stand-ins. */
#include <stdint.h>
#include <stddef.h>

static inline size_t utf16_len(const uint16_t *s)
{
    size_t n = 0;
    while (s && s[n]) n++;
    return n;
}

/* Writes s as UTF-8 into out (size n, always terminated); returns the bytes needed, without the NUL. */
static size_t utf16_to_utf8(const uint16_t *s, int len, char *out, size_t n)
{
    size_t k = 0;
    for (int i = 0; s && (len < 0 ? s[i] != 0 : i < len); i++) {
        uint32_t c = s[i];
        if (c >= 0xD800 && c < 0xDC00 && s[i + 1] >= 0xDC00 && s[i + 1] < 0xE000)
            c = 0x10000 + ((c - 0xD800) << 10) + (s[++i] - 0xDC00);
        unsigned char b[4];
        int m = c < 0x80 ? 1 : c < 0x800 ? 2 : c < 0x10000 ? 3 : 4;
        if (m == 1) b[0] = c;
        else {
            for (int j = m - 1; j > 0; j--, c >>= 6) b[j] = 0x80 | (c & 0x3F);
            b[0] = (m == 2 ? 0xC0 : m == 3 ? 0xE0 : 0xF0) | c;
        }
        for (int j = 0; j < m; j++, k++)
            if (k + 1 < n) out[k] = b[j];
    }
    if (n) out[k < n ? k : n - 1] = 0;
    return k;
}
