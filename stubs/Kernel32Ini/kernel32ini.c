/* Stand-in for the two kernel32 functions ConfigService calls to read and write segatools.ini
   (Get/WritePrivateProfileString, UTF-16 arguments), so that its INI work runs on Linux. Built beside
   the tests as kernel32.dll.so, the name .NET looks for. The file is kept in UTF-8 with CRLF lines;
   section and key names compare without case, values are trimmed, as Windows does. */
#include <ctype.h>
#include <stdio.h>
#include <stdlib.h>
#include <string.h>
#include <strings.h>
#include <uchar.h>

typedef struct { char **line; int count; } Ini;

static char *to_utf8(const char16_t *s)
{
    size_t n = 0;
    while (s[n]) n++;
    char *out = malloc(n * 3 + 1), *p = out;
    for (; *s; s++) {
        unsigned c = *s;
        if (c < 0x80) *p++ = (char)c;
        else if (c < 0x800) { *p++ = (char)(0xC0 | c >> 6); *p++ = (char)(0x80 | (c & 0x3F)); }
        else { *p++ = (char)(0xE0 | c >> 12); *p++ = (char)(0x80 | (c >> 6 & 0x3F)); *p++ = (char)(0x80 | (c & 0x3F)); }
    }
    *p = 0;
    return out;
}

/* Copies UTF-8 text into a UTF-16 buffer of size units, cut to fit; returns the units written. */
static int to_utf16(const char *s, char16_t *out, int size)
{
    int n = 0;
    const unsigned char *p = (const unsigned char *)s;
    while (*p && n < size - 1) {
        unsigned c = *p++;
        if (c >= 0xE0) { c = (c & 0x0F) << 12 | (p[0] & 0x3F) << 6 | (p[1] & 0x3F); p += 2; }
        else if (c >= 0xC0) { c = (c & 0x1F) << 6 | (p[0] & 0x3F); p++; }
        out[n++] = (char16_t)c;
    }
    if (size > 0) out[n] = 0;
    return n;
}

static char *trim(char *s)
{
    while (isspace((unsigned char)*s)) s++;
    char *end = s + strlen(s);
    while (end > s && isspace((unsigned char)end[-1])) *--end = 0;
    return s;
}

static Ini load(const char *path)
{
    Ini ini = { NULL, 0 };
    FILE *f = fopen(path, "rb");
    if (!f) return ini;
    char buf[4096];
    while (fgets(buf, sizeof buf, f)) {
        buf[strcspn(buf, "\r\n")] = 0;
        ini.line = realloc(ini.line, (ini.count + 1) * sizeof *ini.line);
        ini.line[ini.count++] = strdup(buf);
    }
    fclose(f);
    return ini;
}

static int save(const char *path, Ini *ini)
{
    FILE *f = fopen(path, "wb");
    for (int i = 0; i < ini->count; i++) {
        if (f) fprintf(f, "%s\r\n", ini->line[i]);
        free(ini->line[i]);
    }
    free(ini->line);
    return f && fclose(f) == 0;
}

static void insert(Ini *ini, int at, char *text)
{
    ini->line = realloc(ini->line, (ini->count + 1) * sizeof *ini->line);
    memmove(ini->line + at + 1, ini->line + at, (ini->count - at) * sizeof *ini->line);
    ini->line[at] = text;
    ini->count++;
}

static void erase(Ini *ini, int from, int to)
{
    for (int i = from; i < to; i++) free(ini->line[i]);
    memmove(ini->line + from, ini->line + to, (ini->count - to) * sizeof *ini->line);
    ini->count -= to - from;
}

/* 1 when the line is the header of the section (name NULL: of any section). */
static int is_section(const char *line, const char *name)
{
    char copy[4096];
    snprintf(copy, sizeof copy, "%s", line);
    char *s = trim(copy), *end = strchr(s, ']');
    if (*s != '[' || !end) return 0;
    *end = 0;
    return !name || strcasecmp(trim(s + 1), name) == 0;
}

/* The value of "key=value" when the line holds that key, else NULL; to be freed. */
static char *value_of(const char *line, const char *key)
{
    const char *eq = strchr(line, '=');
    if (!eq) return NULL;
    char *name = strndup(line, eq - line), *value = NULL;
    if (strcasecmp(trim(name), key) == 0) {
        char *v = strdup(eq + 1);
        value = strdup(trim(v));
        free(v);
    }
    free(name);
    return value;
}

/* Lines [*start, *end) of the section's keys; *start is -1 when the file has no such section. */
static void find_section(Ini *ini, const char *name, int *start, int *end)
{
    *start = -1;
    for (int i = 0; i < ini->count && *start < 0; i++)
        if (is_section(ini->line[i], name)) *start = i + 1;
    *end = *start < 0 ? ini->count : *start;
    while (*start >= 0 && *end < ini->count && !is_section(ini->line[*end], NULL)) (*end)++;
}

int GetPrivateProfileString(const char16_t *app, const char16_t *key, const char16_t *def,
                            char16_t *ret, int size, const char16_t *file)
{
    char *path = to_utf8(file), *section = to_utf8(app), *name = to_utf8(key), *found = NULL;
    Ini ini = load(path);
    int start, end;
    find_section(&ini, section, &start, &end);
    for (int i = start < 0 ? end : start; i < end && !found; i++) found = value_of(ini.line[i], name);
    char *fallback = def ? to_utf8(def) : strdup("");
    int n = to_utf16(found ? found : fallback, ret, size);
    for (int i = 0; i < ini.count; i++) free(ini.line[i]);
    free(ini.line); free(found); free(fallback); free(path); free(section); free(name);
    return n;
}

int WritePrivateProfileString(const char16_t *app, const char16_t *key, const char16_t *str, const char16_t *file)
{
    char *path = to_utf8(file), *section = to_utf8(app);
    Ini ini = load(path);
    int start, end, before = ini.count;
    find_section(&ini, section, &start, &end);
    if (!key) {
        if (start >= 0) erase(&ini, start - 1, end);
    } else {
        char *name = to_utf8(key), *value = NULL;
        int at = start;
        while (at >= 0 && at < end && !(value = value_of(ini.line[at], name))) at++;
        free(value);
        if (at >= 0 && at < end) erase(&ini, at, at + 1);
        if (str) {
            char *v = to_utf8(str), *line = malloc(strlen(name) + strlen(v) + 2);
            sprintf(line, "%s=%s", name, v);
            if (start < 0) {
                char *header = malloc(strlen(section) + 3);
                sprintf(header, "[%s]", section);
                insert(&ini, ini.count, header);
                at = ini.count;
            } else if (at >= end) {
                /* a new key goes after the last non-blank line of its section */
                for (at = end; at > start && ini.line[at - 1][strspn(ini.line[at - 1], " \t")] == 0; at--) ;
            }
            insert(&ini, at, line);
            free(v);
        }
        free(name);
    }
    free(section);
    int ok = ini.count == 0 && before == 0 ? 1 : save(path, &ini);
    free(path);
    return ok;
}
