/*
 * Stand-in for the programmer box and the SerCom.dll link to it (a device that can't be had here).
 * Built by the Hardware project into a shared library named SerCom.dll beside the assemblies.
 *
 * The box counts as plugged in while the file named by TF2_BOX exists. That file holds the box's
 * answers as "key value" lines:
 *   E status            I firmware serial      B socket code        C raw divisor spare
 *   M frequency in Hz   R address value        (register values of the part in the socket;
 *                                              with no R line the socket is empty and reads fail,
 *                                              else registers not listed read 0)
 *   F address value [value2 register bit]      a read-only register of the part (W leaves it);
 *                       with the last three it reads value2 while that bit of that register is set
 *   G address step      the measured frequency rises by step Hz for each unit of that register
 * Commands sent are appended, one a line, to the file named by TF2_BOX_LOG when it is set.
 * Strings cross as BSTRs: UTF-16 text with its byte length in the 4 bytes before it, from malloc.
 */
#include <math.h>
#include <stdint.h>
#include <stdio.h>
#include <stdlib.h>
#include <string.h>
#include <unistd.h>

static int linkOpen;
static char reply[128];
static int haveReply;
static int written[256];	/* last value written with W since Connect, or -1 */

static int BoxPresent(void)
{
	const char *path = getenv("TF2_BOX");
	return path != NULL && access(path, F_OK) == 0;
}

/* Copies the rest of the box file's first line that starts with key and a space. */
static int BoxValue(const char *key, char *value, size_t size)
{
	const char *path = getenv("TF2_BOX");
	char line[256];
	size_t keyLen = strlen(key);
	int found = 0;
	FILE *f = path ? fopen(path, "r") : NULL;
	if (f == NULL) return 0;
	while (!found && fgets(line, sizeof line, f) != NULL) {
		if (strncmp(line, key, keyLen) == 0 && line[keyLen] == ' ') {
			line[strcspn(line, "\r\n")] = 0;
			snprintf(value, size, "%s", line + keyLen + 1);
			found = 1;
		}
	}
	fclose(f);
	return found;
}

/* Register a as the part holds it: the value last written since Connect, else its R line, else -1. */
static int RegisterValue(int a)
{
	char key[16], line[64];
	if (written[a] >= 0) return written[a];
	snprintf(key, sizeof key, "R %d", a);
	return BoxValue(key, line, sizeof line) ? atoi(line) : -1;
}

/* Read-only register a as its F line gives it, or -1 when it has none. */
static int ReadOnlyValue(int a)
{
	char key[16], line[64];
	int v = 0, v2, b, bit;
	snprintf(key, sizeof key, "F %d", a);
	if (!BoxValue(key, line, sizeof line)) return -1;
	if (sscanf(line, "%d %d %d %d", &v, &v2, &b, &bit) == 4 && b >= 0 && b < 256 && RegisterValue(b) >> bit & 1)
		v = v2;
	return v;
}

static uint16_t *MakeBstr(const char *text)
{
	size_t len = strlen(text), i;
	uint32_t *block = malloc(4 + 2 * len + 2);
	uint16_t *chars = (uint16_t *)(block + 1);
	block[0] = (uint32_t)(2 * len);
	for (i = 0; i <= len; i++) chars[i] = (unsigned char)text[i];
	return chars;
}

static void Answer(const char *cmd)
{
	char key[16];
	int a, d, mode;

	strcpy(reply, "-1");
	if (strcmp(cmd, "E 0") == 0) {
		if (!BoxValue("E", reply, sizeof reply)) strcpy(reply, "0");
	} else if (strcmp(cmd, "I") == 0 || strcmp(cmd, "B") == 0 || strcmp(cmd, "C") == 0) {
		if (!BoxValue(cmd, reply, sizeof reply)) reply[0] = 0;
	} else if (sscanf(cmd, "M %d", &mode) == 1 && mode >= 1 && mode <= 3) {
		/* The count DeppGetFreqValue divides by its scale to give the frequency back. */
		static const double scale[] = { 0, 0.12499968 * 4 * 2, 0.12499968 / 12 * 2, 0.12499968 * 4 / 12 * 2 };
		char hz[64];
		double f = BoxValue("M", hz, sizeof hz) ? atof(hz) : 0, step;
		/* A "G address step" line: the frequency rises by step Hz for each unit of that register. */
		if (BoxValue("G", hz, sizeof hz) && sscanf(hz, "%d %lf", &a, &step) == 2 && a >= 0 && a < 256 && (d = RegisterValue(a)) > 0)
			f += step * d;
		snprintf(reply, sizeof reply, "%ld", lround(f * scale[mode]));
	} else if (sscanf(cmd, "R %d", &a) == 1 && a >= 0 && a < 256) {
		if ((d = ReadOnlyValue(a)) < 0) d = RegisterValue(a);
		if (d >= 0) snprintf(reply, sizeof reply, "%d", d);
		else strcpy(reply, BoxValue("R", key, sizeof key) ? "0" : "");
	} else if (sscanf(cmd, "W %d %d", &a, &d) == 2 && a >= 0 && a < 256) {
		written[a] = d & 0xFF;
		strcpy(reply, "0");
	} else if (strchr("PVODSLU", cmd[0]) != NULL && cmd[0] != 0) {
		strcpy(reply, "0");
	}
	haveReply = 1;
}

int Connect(void)
{
	linkOpen = BoxPresent();
	memset(written, -1, sizeof written);
	return linkOpen;
}

int Close(void)
{
	linkOpen = 0;
	return 1;
}

void Disconnect(void)
{
	linkOpen = 0;
}

int Flush(void)
{
	haveReply = 0;
	return 1;
}

int TF2Connected(void)
{
	return linkOpen && BoxPresent();
}

void GetPortName(uint16_t **result)
{
	*result = MakeBstr("ttyACM0");
}

void TF2Result(uint16_t **result)
{
	*result = haveReply ? MakeBstr(reply) : NULL;
	haveReply = 0;
}

void SendCmd(uint16_t **result, const uint16_t *cmd, uint32_t timeout)
{
	char text[64];
	size_t i;
	const char *logPath = getenv("TF2_BOX_LOG");
	(void)timeout;
	for (i = 0; i + 1 < sizeof text && cmd != NULL && cmd[i] != 0; i++) text[i] = (char)cmd[i];
	text[i] = 0;
	if (logPath != NULL) {
		FILE *log = fopen(logPath, "a");
		if (log != NULL) {
			fprintf(log, "%s\n", text);
			fclose(log);
		}
	}
	*result = NULL;
	if (!TF2Connected()) return;
	Answer(text);
}
