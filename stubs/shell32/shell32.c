/*
 * Stand-in for Windows' shell32.dll on Linux (Mono maps "shell32.dll" here through Halfling.dll.config).
 * SHGetKnownFolderPath answers the known folders Win32Platform asks for with the XDG user folders:
 * $XDG_CONFIG_HOME/user-dirs.dirs (XDG_DESKTOP_DIR="$HOME/Desktop" ...), else the XDG defaults.
 * The path is returned as UTF-16 in memory that Marshal.FreeCoTaskMem (free) releases.
 */
#include <stdint.h>
#include <stdio.h>
#include <stdlib.h>
#include <string.h>

typedef struct { uint32_t a; uint16_t b, c; uint8_t d[8]; } guid_t;

static const struct { guid_t id; const char *xdg; const char *fallback; } folders[] = {
	{ {0x5E6C858F, 0x0E22, 0x4760, {0x9A, 0xFE, 0xEA, 0x33, 0x17, 0xB6, 0x71, 0x73}}, NULL, "" },
	{ {0xB4BFCC3A, 0xDB2C, 0x424C, {0xB0, 0x29, 0x7F, 0xE9, 0x9A, 0x87, 0xC6, 0x41}}, "XDG_DESKTOP_DIR", "/Desktop" },
	{ {0xFDD39AD0, 0x238F, 0x46AF, {0xAD, 0xB4, 0x6C, 0x85, 0x48, 0x03, 0x69, 0xC7}}, "XDG_DOCUMENTS_DIR", "/Documents" },
	{ {0x374DE290, 0x123F, 0x4565, {0x91, 0x64, 0x39, 0xC4, 0x92, 0x5E, 0x46, 0x7B}}, "XDG_DOWNLOAD_DIR", "/Downloads" },
	{ {0x4BD8D571, 0x6D19, 0x48D3, {0xBE, 0x97, 0x42, 0x22, 0x20, 0x08, 0x0E, 0x43}}, "XDG_MUSIC_DIR", "/Music" },
	{ {0x33E28130, 0x4E1E, 0x4676, {0x83, 0x5A, 0x98, 0x39, 0x5C, 0x3B, 0xC3, 0xBB}}, "XDG_PICTURES_DIR", "/Pictures" },
	{ {0x905E63B6, 0xC1BF, 0x494E, {0xB2, 0x9C, 0x65, 0xB7, 0x32, 0xD3, 0xD2, 0x1A}}, NULL, NULL },
	{ {0x3EB685DB, 0x65F9, 0x4CF6, {0xA0, 0x3A, 0xE3, 0xEF, 0x65, 0x72, 0x9F, 0x3D}}, NULL, "/.config" },
	{ {0x4C5C32FF, 0xBB9D, 0x43B0, {0xB5, 0xB4, 0x2D, 0x72, 0xE5, 0x4E, 0xAA, 0xA4}}, NULL, "/.local/share/games" },
};

/* Reads KEY="value" from user-dirs.dirs, expanding a leading $HOME. */
static int read_user_dir(const char *home, const char *key, char *out, size_t size)
{
	char file[4096], line[4096];
	const char *config = getenv("XDG_CONFIG_HOME");
	if (config && *config)
		snprintf(file, sizeof file, "%s/user-dirs.dirs", config);
	else
		snprintf(file, sizeof file, "%s/.config/user-dirs.dirs", home);
	FILE *f = fopen(file, "r");
	if (!f)
		return 0;
	size_t keylen = strlen(key);
	int found = 0;
	while (!found && fgets(line, sizeof line, f)) {
		if (strncmp(line, key, keylen) != 0 || line[keylen] != '=' || line[keylen + 1] != '"')
			continue;
		char *value = line + keylen + 2, *end = strchr(value, '"');
		if (!end)
			continue;
		*end = 0;
		if (strncmp(value, "$HOME", 5) == 0)
			snprintf(out, size, "%s%s", home, value + 5);
		else
			snprintf(out, size, "%s", value);
		found = 1;
	}
	fclose(f);
	return found;
}

/* Converts UTF-8 to a zero-terminated UTF-16 string allocated with malloc. */
static uint16_t *to_utf16(const char *s)
{
	const unsigned char *p = (const unsigned char *)s;
	uint16_t *wide = malloc((strlen(s) + 1) * sizeof(uint16_t)), *w = wide;
	if (!wide)
		return NULL;
	while (*p) {
		uint32_t c = *p++;
		int more = c >= 0xF0 ? 3 : c >= 0xE0 ? 2 : c >= 0xC0 ? 1 : 0;
		c &= more == 3 ? 0x07 : more == 2 ? 0x0F : more == 1 ? 0x1F : 0x7F;
		for (; more > 0 && (*p & 0xC0) == 0x80; more--)
			c = (c << 6) | (*p++ & 0x3F);
		if (c >= 0x10000) {
			c -= 0x10000;
			*w++ = (uint16_t)(0xD800 | (c >> 10));
			c = 0xDC00 | (c & 0x3FF);
		}
		*w++ = (uint16_t)c;
	}
	*w = 0;
	return wide;
}

int SHGetKnownFolderPath(const guid_t *rfid, uint32_t flags, void *token, uint16_t **path)
{
	const char *home = getenv("HOME");
	char buf[4096];
	(void)flags;
	(void)token;
	*path = NULL;
	for (size_t i = 0; i < sizeof folders / sizeof folders[0]; i++) {
		if (memcmp(rfid, &folders[i].id, sizeof(guid_t)) != 0)
			continue;
		if (folders[i].fallback == NULL)
			snprintf(buf, sizeof buf, "/usr/local");
		else if (!home || !*home)
			return (int)0x80070002; /* file not found */
		else if (!folders[i].xdg || !read_user_dir(home, folders[i].xdg, buf, sizeof buf))
			snprintf(buf, sizeof buf, "%s%s", home, folders[i].fallback);
		*path = to_utf16(buf);
		return *path ? 0 : (int)0x8007000E; /* out of memory */
	}
	return (int)0x80070057; /* invalid argument: not a known folder */
}
