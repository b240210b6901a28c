/* Stand-in for Windows' kernel32 private-profile (INI) API, which src/MainForm.cs
 * calls through DllImport("kernel32.dll"). Built to libkernel32.so and loaded with
 * LD_PRELOAD: Mono's /etc/mono/config maps kernel32.dll to the process's own symbols.
 * Works on real INI files: [section] and key=value lines, names compared without case,
 * `\` in a file name taken as `/`. */
#include <ctype.h>
#include <stdio.h>
#include <stdlib.h>
#include <string.h>
#include <strings.h>

static const char *unix_path(const char *file)
{
	static char path[4096];
	size_t i;
	for (i = 0; file[i] && i < sizeof path - 1; i++)
		path[i] = file[i] == '\\' ? '/' : file[i];
	path[i] = 0;
	return path;
}

/* The whole file as one string, or NULL when it can't be read. */
static char *slurp(const char *path)
{
	FILE *f = fopen(path, "rb");
	char *text;
	long n;
	if (!f)
		return NULL;
	fseek(f, 0, SEEK_END);
	n = ftell(f);
	rewind(f);
	text = malloc(n + 1);
	text[fread(text, 1, n, f)] = 0;
	fclose(f);
	return text;
}

/* Whether [b, e), less the blanks around it, is name, whatever the case. */
static int same(const char *b, const char *e, const char *name)
{
	while (b < e && isspace((unsigned char)*b))
		b++;
	while (e > b && isspace((unsigned char)e[-1]))
		e--;
	return (size_t)(e - b) == strlen(name) && strncasecmp(b, name, e - b) == 0;
}

/* Finds key in [app]: returns where its value starts and sets *end to where it ends.
 * When the key is missing it returns NULL and sets *end to the end of the section's
 * last line, where a new key goes, or to NULL when the section is missing too. */
static char *find(char *text, const char *app, const char *key, char **end)
{
	char *line, *eol, *p, *q;
	int in = 0;
	*end = NULL;
	for (line = text; *line; line = *eol ? eol + 1 : eol)
	{
		eol = line + strcspn(line, "\n");
		for (p = line; p < eol && isspace((unsigned char)*p); p++)
			;
		if (p == eol || *p == ';')
			continue;
		if (*p == '[')
		{
			if (in)
				break;
			q = memchr(p, ']', eol - p);
			in = q && same(p + 1, q, app);
		}
		else if (in && (q = memchr(p, '=', eol - p)) && same(p, q, key))
		{
			for (q++; q < eol && isspace((unsigned char)*q); q++)
				;
			for (*end = eol; *end > q && isspace((unsigned char)(*end)[-1]); --*end)
				;
			return q;
		}
		if (in)
			*end = eol;
	}
	return NULL;
}

unsigned GetPrivateProfileString(const char *app, const char *key, const char *def,
	char *buf, unsigned size, const char *file)
{
	char *text = slurp(unix_path(file)), *end = NULL;
	const char *value = text ? find(text, app, key, &end) : NULL;
	unsigned n;
	if (!value)
	{
		value = def ? def : "";
		end = (char *)value + strlen(value);
	}
	n = end - value < size ? end - value : size - 1;
	if (size)
	{
		memcpy(buf, value, n);
		buf[n] = 0;
	}
	free(text);
	return size ? n : 0;
}

unsigned GetPrivateProfileInt(const char *app, const char *key, int def, const char *file)
{
	char value[64];
	if (GetPrivateProfileString(app, key, "", value, sizeof value, file) == 0)
		return def;
	return strtol(value, NULL, 10);
}

unsigned WritePrivateProfileString(const char *app, const char *key, const char *value,
	const char *file)
{
	const char *path = unix_path(file);
	char *text = slurp(path), *end, *at;
	FILE *f;
	if (!text)
		text = calloc(1, 1);
	at = find(text, app, key, &end);
	f = fopen(path, "wb");
	if (!f)
	{
		free(text);
		return 0;
	}
	if (at)
		fprintf(f, "%.*s%s%s", (int)(at - text), text, value, end);
	else if (end)
		fprintf(f, "%.*s\n%s=%s%s", (int)(end - text), text, key, value, *end ? end : "\n");
	else
		fprintf(f, "%s%s[%s]\n%s=%s\n", text,
			*text && text[strlen(text) - 1] != '\n' ? "\n" : "", app, key, value);
	free(text);
	return fclose(f) == 0;
}
