/*
 * Stand-in for the two profile (INI file) calls of Windows' kernel32 that IniFile imports,
 * built as libkernel32.so so that Mono finds it beside the programs. Windows INI rules:
 * "[section]" lines, "key=value" lines, section and key names in any case, the default when
 * the key is absent; writing creates the file, the section or the key as needed.
 */
#include <ctype.h>
#include <stdio.h>
#include <stdlib.h>
#include <string.h>
#include <strings.h>

#define LINE_MAX_LEN 4096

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

/* Returns 1 when line is "[section]" and stores the trimmed name in name. */
static int section_name(char *line, char *name, size_t size)
{
    char *s = trim(line), *close;
    if (*s != '[' || (close = strchr(s, ']')) == NULL)
        return 0;
    *close = '\0';
    snprintf(name, size, "%s", trim(s + 1));
    return 1;
}

/* Returns the trimmed value when line is "key=value" for the given key, else NULL. */
static char *key_value(char *line, const char *key)
{
    char *eq = strchr(line, '=');
    if (eq == NULL)
        return NULL;
    *eq = '\0';
    if (strcasecmp(trim(line), key) != 0)
        return NULL;
    return trim(eq + 1);
}

int GetPrivateProfileString(const char *section, const char *key, const char *def,
                            char *ret, int size, const char *path)
{
    char line[LINE_MAX_LEN], name[LINE_MAX_LEN];
    const char *found = def ? def : "";
    char *value;
    int in_section = 0;
    FILE *f = fopen(path, "r");

    if (size <= 0)
        return 0;
    if (f != NULL) {
        while (fgets(line, sizeof line, f) != NULL) {
            if (section_name(line, name, sizeof name))
                in_section = strcasecmp(name, section) == 0;
            else if (in_section && (value = key_value(line, key)) != NULL) {
                found = value;
                break;
            }
        }
    }
    snprintf(ret, (size_t)size, "%s", found);
    if (f != NULL)
        fclose(f);
    return (int)strlen(ret);
}

long WritePrivateProfileString(const char *section, const char *key, const char *val,
                               const char *path)
{
    char line[LINE_MAX_LEN], copy[LINE_MAX_LEN], name[LINE_MAX_LEN];
    char *out = NULL;
    size_t out_len = 0;
    int in_section = 0, written = 0;
    FILE *f = fopen(path, "r"), *mem = open_memstream(&out, &out_len);

    if (mem == NULL)
        return 0;
    while (f != NULL && fgets(line, sizeof line, f) != NULL) {
        snprintf(copy, sizeof copy, "%s", line);
        if (section_name(copy, name, sizeof name)) {
            if (in_section && !written) {
                fprintf(mem, "%s=%s\n", key, val);
                written = 1;
            }
            in_section = strcasecmp(name, section) == 0;
        } else if (in_section && !written && key_value(copy, key) != NULL) {
            fprintf(mem, "%s=%s\n", key, val);
            written = 1;
            continue;
        }
        fputs(line, mem);
        if (strchr(line, '\n') == NULL)
            fputc('\n', mem);
    }
    if (!written) {
        if (!in_section)
            fprintf(mem, "[%s]\n", section);
        fprintf(mem, "%s=%s\n", key, val);
    }
    if (f != NULL)
        fclose(f);
    fclose(mem);

    f = fopen(path, "w");
    if (f == NULL) {
        free(out);
        return 0;
    }
    fwrite(out, 1, out_len, f);
    fclose(f);
    free(out);
    return 1;
}
