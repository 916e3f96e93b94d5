/*
 * Stand-in for the Windows kernel32 calls that the program makes (the INI profile calls and
 * GetACP), built as libkernel32.so beside BrateTor.exe, where Mono finds DllImport("kernel32").
 * INI rules as on Windows: [section] headers, key=value lines, names matched without regard to
 * case, spaces around names and values trimmed, lines starting with ';' skipped.
 * Paths may hold '\', which is taken as '/'.
 */
#include <ctype.h>
#include <stdio.h>
#include <stdlib.h>
#include <string.h>
#include <strings.h>

#define MAX_LINES 4096
#define MAX_LINE 1024

static void unix_path(const char *path, char *out, size_t size)
{
    size_t i;
    for (i = 0; path[i] && i < size - 1; i++)
        out[i] = path[i] == '\\' ? '/' : path[i];
    out[i] = '\0';
}

static char *trim(char *s)
{
    char *end;
    while (isspace((unsigned char)*s))
        s++;
    end = s + strlen(s);
    while (end > s && isspace((unsigned char)end[-1]))
        *--end = '\0';
    return s;
}

/* Reads the file's lines (without their line ends); returns how many, or -1 when it can't be opened. */
static int read_lines(const char *path, char lines[][MAX_LINE])
{
    char name[4096];
    FILE *f;
    int n = 0;
    unix_path(path, name, sizeof name);
    f = fopen(name, "r");
    if (!f)
        return -1;
    while (n < MAX_LINES && fgets(lines[n], MAX_LINE, f))
    {
        lines[n][strcspn(lines[n], "\r\n")] = '\0';
        n++;
    }
    fclose(f);
    return n;
}

/* 1 when the line is the header of the section, 0 when it is another header, -1 when it is no header. */
static int section_header(const char *line, const char *section)
{
    char copy[MAX_LINE], *s = copy, *end;
    strcpy(copy, line);
    s = trim(s);
    if (*s != '[' || !(end = strchr(s, ']')))
        return -1;
    *end = '\0';
    return strcasecmp(trim(s + 1), section) == 0;
}

/* When the line sets the key, points *value at its trimmed value (in copy) and returns 1. */
static int key_line(const char *line, const char *key, char *copy, char **value)
{
    char *s, *eq;
    strcpy(copy, line);
    s = trim(copy);
    if (*s == ';' || !(eq = strchr(s, '=')))
        return 0;
    *eq = '\0';
    if (strcasecmp(trim(s), key) != 0)
        return 0;
    *value = trim(eq + 1);
    return 1;
}

int GetPrivateProfileString(const char *section, const char *key, const char *def,
                            char *buffer, int size, const char *path)
{
    static char lines[MAX_LINES][MAX_LINE];
    char copy[MAX_LINE], *value = NULL;
    const char *result = def ? def : "";
    int n = read_lines(path, lines), in_section = 0, i, len;

    for (i = 0; i < n && !value; i++)
    {
        int header = section_header(lines[i], section);
        if (header >= 0)
            in_section = header;
        else if (in_section && key_line(lines[i], key, copy, &value))
            result = value;
    }
    if (size <= 0)
        return 0;
    len = (int)strlen(result);
    if (len > size - 1)
        len = size - 1;
    memmove(buffer, result, len);
    buffer[len] = '\0';
    return len;
}

long WritePrivateProfileString(const char *section, const char *key, const char *value, const char *path)
{
    static char lines[MAX_LINES][MAX_LINE];
    char name[4096], copy[MAX_LINE], *old, entry[MAX_LINE];
    int n = read_lines(path, lines), in_section = 0, found_section = 0, insert_at = -1, replace = -1, i;
    FILE *f;

    if (n < 0)
        n = 0;
    snprintf(entry, sizeof entry, "%s=%s", key, value);
    for (i = 0; i < n && replace < 0; i++)
    {
        int header = section_header(lines[i], section);
        if (header >= 0)
        {
            in_section = header;
            found_section |= header;
        }
        else if (in_section && key_line(lines[i], key, copy, &old))
            replace = i;
        if (in_section && *trim(strcpy(copy, lines[i])))
            insert_at = i + 1;
    }

    unix_path(path, name, sizeof name);
    f = fopen(name, "w");
    if (!f)
        return 0;
    for (i = 0; i < n; i++)
    {
        if (i == insert_at && replace < 0)
            fprintf(f, "%s\n", entry);
        fprintf(f, "%s\n", i == replace ? entry : lines[i]);
    }
    if (insert_at == n && replace < 0)
        fprintf(f, "%s\n", entry);
    if (!found_section)
        fprintf(f, "[%s]\n%s\n", section, entry);
    fclose(f);
    return 1;
}

int GetACP(void)
{
    const char *lang = getenv("LANG");
    return lang && strncmp(lang, "ko", 2) == 0 ? 949 : 1252;
}
