/* Stand-in for the two Windows profile functions of KERNEL32.DLL that INISerializer calls,
 * GetPrivateProfileStringW and WritePrivateProfileStringW, so that the library runs on Linux.
 * Strings come as UTF-16, as .NET hands them over for CharSet.Unicode (the host is little-endian).
 * A file is read and written back in the encoding that its byte order mark tells: UTF-16 LE,
 * UTF-16 BE or UTF-8; with no mark it is UTF-8, and a missing file is created so. */
#include <iconv.h>
#include <locale.h>
#include <stdint.h>
#include <stdio.h>
#include <stdlib.h>
#include <string.h>
#include <wctype.h>

typedef uint16_t wch;

static const char *names[] = { "UTF-8", "UTF-16LE", "UTF-16BE", "UTF-8" };
static const char *marks[] = { "", "\xFF\xFE", "\xFE\xFF", "\xEF\xBB\xBF" };

static size_t wlen(const wch *s)
{
    size_t n = 0;
    while (s[n])
    {
        n++;
    }
    return n;
}

/* Converts len bytes into a new zero-ended buffer; *outlen gets its length in bytes. */
static char *convert(const char *to, const char *from, char *in, size_t len, size_t *outlen)
{
    size_t room = len * 2, left = room;
    char *out = calloc(room + 4, 1), *p = out;
    iconv_t cd = iconv_open(to, from);
    iconv(cd, &in, &len, &p, &left);
    iconv_close(cd);
    *outlen = room - left;
    return out;
}

static char *path(const wch *file)
{
    size_t len;
    return convert("UTF-8", "UTF-16LE", (char *)file, wlen(file) * 2, &len);
}

/* Reads the file as UTF-16 text; *n gets its length in characters, *enc its encoding. */
static wch *load(const wch *file, size_t *n, int *enc)
{
    char *p = path(file);
    FILE *f = fopen(p, "rb");
    long len = 0;
    if (f)
    {
        fseek(f, 0, SEEK_END);
        len = ftell(f);
        rewind(f);
    }
    char *data = malloc(len + 1);
    len = f ? (long)fread(data, 1, len, f) : 0;
    if (f)
    {
        fclose(f);
    }
    *enc = 0;
    for (int i = 1; i < 4; i++)
    {
        if ((size_t)len >= strlen(marks[i]) && !memcmp(data, marks[i], strlen(marks[i])))
        {
            *enc = i;
        }
    }
    size_t skip = strlen(marks[*enc]);
    wch *text = (wch *)convert("UTF-16LE", names[*enc], data + skip, len - skip, n);
    *n /= 2;
    free(data);
    free(p);
    return text;
}

static void trim(const wch **s, size_t *len)
{
    while (*len && iswspace(**s))
    {
        (*s)++, (*len)--;
    }
    while (*len && iswspace((*s)[*len - 1]))
    {
        (*len)--;
    }
}

/* Tells whether the len characters at a name the same as s, whatever their letter case and surrounding spaces. */
static int same(const wch *a, size_t len, const wch *s)
{
    static locale_t loc;
    size_t m = wlen(s);
    if (!loc)
    {
        loc = newlocale(LC_CTYPE_MASK, "C.UTF-8", 0);
    }
    trim(&a, &len);
    trim(&s, &m);
    for (size_t i = 0; len == m && i < m; i++)
    {
        if (towlower_l(a[i], loc) != towlower_l(s[i], loc))
        {
            return 0;
        }
    }
    return len == m;
}

/* Looks for key in section. Returns 1 when found, with [*from, *to) its value; 0 when only the
 * section is, with *from where a new entry goes: after its last entry, or its header; -1 when
 * the section is missing too, with *from at the end. */
static int find(const wch *t, size_t n, const wch *section, const wch *key, size_t *from, size_t *to)
{
    int in = 0, found = -1;
    *from = n;
    for (size_t i = 0, e; i < n; i = e + 1)
    {
        for (e = i; e < n && t[e] != '\n'; e++);
        const wch *s = t + i;
        size_t len = e - i, q = 0;
        trim(&s, &len);
        while (q < len && s[q] != '=')
        {
            q++;
        }
        if (len && s[0] == '[')
        {
            for (q = 1; q < len && s[q] != ']'; q++);
            in = same(s + 1, q - 1, section);
        }
        else if (!in || !len || s[0] == ';' || q == len)
        {
            continue;
        }
        else if (same(s, q, key))
        {
            *from = s + q + 1 - t;
            *to = e > *from && t[e - 1] == '\r' ? e - 1 : e;
            return 1;
        }
        if (in)
        {
            found = 0;
            *from = e < n ? e + 1 : n;
        }
    }
    return found;
}

int GetPrivateProfileStringW(const wch *section, const wch *key, const wch *def, wch *buf, int size, const wch *file)
{
    size_t n, from, to, len = wlen(def);
    int enc;
    wch *t = load(file, &n, &enc);
    const wch *value = def;
    if (find(t, n, section, key, &from, &to) == 1)
    {
        value = t + from;
        len = to - from;
    }
    if (len > (size_t)size - 1)
    {
        len = size - 1;
    }
    memcpy(buf, value, len * 2);
    buf[len] = 0;
    free(t);
    return (int)len;
}

static wch *put(wch *o, const wch *s, size_t len)
{
    memcpy(o, s, len * 2);
    return o + len;
}

static const wch crlf[] = { '\r', '\n' }, opening[] = { '[' }, closing[] = { ']', '\r', '\n' }, equals[] = { '=' };

int WritePrivateProfileStringW(const wch *section, const wch *key, const wch *value, const wch *file)
{
    size_t n, from, to, len;
    int enc;
    wch *t = load(file, &n, &enc);
    wch *out = malloc((n + wlen(section) + wlen(key) + wlen(value) + 16) * 2), *o = out;
    int found = find(t, n, section, key, &from, &to);
    o = put(o, t, from);
    if (found < 1)
    {
        to = from;
        if (from && t[from - 1] != '\n')
        {
            o = put(o, crlf, 2);
        }
        if (found < 0)
        {
            o = put(put(put(o, opening, 1), section, wlen(section)), closing, 3);
        }
        o = put(put(o, key, wlen(key)), equals, 1);
    }
    o = put(o, value, wlen(value));
    if (found < 1)
    {
        o = put(o, crlf, 2);
    }
    o = put(o, t + to, n - to);
    char *p = path(file), *data = convert(names[enc], "UTF-16LE", (char *)out, (o - out) * 2, &len);
    FILE *f = fopen(p, "wb");
    int ok = f && fputs(marks[enc], f) >= 0 && fwrite(data, 1, len, f) == len;
    if (f)
    {
        ok = !fclose(f) && ok;
    }
    free(data);
    free(p);
    free(out);
    free(t);
    return ok;
}
