/*
 * Stand-in for the vendor's devicepass_shared.dll (device print), which is not available here. DNAService P/Invokes
 * acquireCredential; built as libdevicepass_shared.so next to DNAService.exe. It binds a credential to this machine
 * (/etc/machine-id, else the host name) and to the caller's host name, session id and mode with HMAC-SHA256 (OpenSSL),
 * and adds host name, OS and architecture when includeDeviceInfo is set. The answer is JSON. Returns 0 when it fits
 * in *bufSize bytes; otherwise 1, with *bufSize set to the size needed. Only the function DNAService calls.
 */
#include <stdio.h>
#include <string.h>
#include <unistd.h>
#include <sys/utsname.h>
#include <openssl/evp.h>
#include <openssl/hmac.h>

static void machine_id(char *out, size_t len)
{
	FILE *f = fopen("/etc/machine-id", "r");
	if (!f) f = fopen("/var/lib/dbus/machine-id", "r");
	out[0] = 0;
	if (f) {
		if (!fgets(out, (int)len, f)) out[0] = 0;
		fclose(f);
	}
	out[strcspn(out, "\r\n")] = 0;
	if (!out[0]) gethostname(out, len);
}

static void hmac_hex(const char *key, const char *msg, char out[65])
{
	unsigned char mac[32]; unsigned int maclen = 0, i;
	HMAC(EVP_sha256(), key, (int)strlen(key), (const unsigned char *)msg, strlen(msg), mac, &maclen);
	for (i = 0; i < maclen; i++) sprintf(out + 2 * i, "%02x", mac[i]);
}

/* Copies s into a JSON string body, escaping quotes, backslashes and control characters. */
static void json_escape(const char *s, char *out, size_t len)
{
	size_t n = 0;
	for (; s && *s && n + 7 < len; s++) {
		if (*s == '"' || *s == '\\') { out[n++] = '\\'; out[n++] = *s; }
		else if ((unsigned char)*s < 0x20) n += sprintf(out + n, "\\u%04x", *s);
		else out[n++] = *s;
	}
	out[n] = 0;
}

int acquireCredential(const char *hostname, const char *sessionId, int mode, int includeDeviceInfo, char *credentialBuf, int *bufSize)
{
	char id[256], msg[1200], deviceId[65], credential[65], host[520], sid[520], info[900] = "", json[3000], me[256] = "";
	struct utsname un;
	int needed;

	machine_id(id, sizeof id);
	hmac_hex(id, "devicepass-device", deviceId);
	snprintf(msg, sizeof msg, "%s|%s|%d", hostname ? hostname : "", sessionId ? sessionId : "", mode);
	hmac_hex(id, msg, credential);
	json_escape(hostname, host, sizeof host);
	json_escape(sessionId, sid, sizeof sid);
	if (includeDeviceInfo && uname(&un) == 0) {
		char name[300], os[300];
		gethostname(me, sizeof me - 1);
		json_escape(me, name, sizeof name);
		snprintf(os, sizeof os, "%s %s", un.sysname, un.release);
		snprintf(info, sizeof info, ",\"deviceInfo\":{\"deviceName\":\"%s\",\"os\":\"%s\",\"architecture\":\"%s\"}", name, os, un.machine);
	}
	/* The shape the app reads (DeviePrintResult): method, devicePrint, token {deviceId, domain}. */
	needed = snprintf(json, sizeof json, "{\"method\":\"devicepass\",\"devicePrint\":\"%s\",\"token\":{\"deviceId\":\"%s\",\"domain\":\"%s\"},\"sessionId\":\"%s\",\"mode\":%d%s}",
		credential, deviceId, host, sid, mode, info) + 1;

	if (!credentialBuf || !bufSize || *bufSize < needed) {
		if (bufSize) *bufSize = needed;
		return 1;
	}
	memcpy(credentialBuf, json, needed);
	*bufSize = needed - 1;
	return 0;
}
