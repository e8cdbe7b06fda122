/*
 * Stand-in for Windows' kernel32 GetPrivateProfileString, which Lppx2Helper calls through
 * DllImport("kernel32.dll") to read Lppa.ini and cs.ini and which only Windows has.
 * CharSet.Unicode: Mono looks up GetPrivateProfileStringW and passes UTF-16 strings.
 * It finds [section] and key=value in the INI file (names without regard to case, values
 * trimmed), else gives the default; copies at most nSize-1 characters, ends them with a 0
 * and returns the count copied.
 */
#include <iconv.h>
#include <stdint.h>
#include <stdio.h>
#include <string.h>
#include <strings.h>
#include <ctype.h>

#define LINE_SIZE 4096

/* Converts inLength bytes from one encoding to another; returns the bytes written. */
static size_t Convert(const char *to, const char *from, const char *in, size_t inLength, char *out, size_t outSize)
{
	iconv_t cd = iconv_open(to, from);
	char *inPtr = (char *)in;
	char *outPtr = out;
	size_t outLeft = outSize;
	if (cd == (iconv_t)-1)
		return 0;
	iconv(cd, &inPtr, &inLength, &outPtr, &outLeft);
	iconv_close(cd);
	return outSize - outLeft;
}

static size_t WideLength(const uint16_t *s)
{
	size_t n = 0;
	while (s[n] != 0)
		++n;
	return n;
}

static void ToUtf8(const uint16_t *s, char *out)
{
	out[Convert("UTF-8", "UTF-16LE", (const char *)s, WideLength(s) * 2, out, LINE_SIZE - 1)] = 0;
}

static char *Trim(char *s)
{
	char *end = s + strlen(s);
	while (isspace((unsigned char)*s))
		++s;
	while (end > s && isspace((unsigned char)end[-1]))
		*--end = 0;
	return s;
}

uint32_t GetPrivateProfileStringW(const uint16_t *lpAppName, const uint16_t *lpKeyName, const uint16_t *lpDefault,
	uint16_t *lpReturnedString, uint32_t nSize, const uint16_t *lpFileName)
{
	static const uint16_t empty[1] = { 0 };
	char appName[LINE_SIZE], keyName[LINE_SIZE], fileName[LINE_SIZE], line[LINE_SIZE];
	char *value = NULL;
	int inSection = 0;
	size_t count;
	FILE *file;

	if (nSize == 0)
		return 0;
	ToUtf8(lpAppName, appName);
	ToUtf8(lpKeyName, keyName);
	ToUtf8(lpFileName, fileName);

	file = fopen(fileName, "r");
	while (file != NULL && value == NULL && fgets(line, sizeof(line), file) != NULL)
	{
		char *text = Trim(line);
		char *mark;
		if (*text == '[' && (mark = strchr(text, ']')) != NULL)
		{
			*mark = 0;
			inSection = strcasecmp(Trim(text + 1), appName) == 0;
		}
		else if (inSection && (mark = strchr(text, '=')) != NULL)
		{
			*mark = 0;
			if (strcasecmp(Trim(text), keyName) == 0)
				value = Trim(mark + 1);
		}
	}
	if (file != NULL)
		fclose(file);

	if (value != NULL)
	{
		count = Convert("UTF-16LE", "UTF-8", value, strlen(value), (char *)lpReturnedString, (nSize - 1) * 2) / 2;
	}
	else
	{
		const uint16_t *def = lpDefault != NULL ? lpDefault : empty;
		count = WideLength(def);
		if (count > nSize - 1)
			count = nSize - 1;
		memcpy(lpReturnedString, def, count * 2);
	}
	lpReturnedString[count] = 0;
	return (uint32_t)count;
}
