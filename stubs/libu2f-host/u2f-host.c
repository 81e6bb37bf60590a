/*
 * Stand-in for libu2f-host (Yubico's U2F host library, libu2f-host-1.dll / Debian libu2f-host0) together with the U2F
 * security key behind it, which is not here. DNAService P/Invokes it; built as libu2f-host-1.so next to DNAService.exe.
 * The folder named by the U2FH_DEVICE_DIR environment variable is the one key (no folder: no key). It does U2F
 * register and sign in software with OpenSSL: a P-256 key per registration (stored as <keyhandle>.key in that folder),
 * a self-signed attestation certificate (attestation.pem) and a signature counter (counter). Presence is taken as given.
 * Only the functions DNAService calls.
 */
#include <stdio.h>
#include <stdlib.h>
#include <string.h>
#include <sys/stat.h>
#include <openssl/evp.h>
#include <openssl/pem.h>
#include <openssl/rand.h>
#include <openssl/sha.h>
#include <openssl/x509.h>
#include <openssl/core_names.h>

typedef enum {
	U2FH_OK = 0, U2FH_MEMORY_ERROR = -1, U2FH_TRANSPORT_ERROR = -2, U2FH_JSON_ERROR = -3, U2FH_BASE64_ERROR = -4,
	U2FH_NO_U2F_DEVICE = -5, U2FH_AUTHENTICATOR_ERROR = -6, U2FH_TIMEOUT_ERROR = -7, U2FH_SIZE_ERROR = -8
} u2fh_rc;

typedef struct u2fh_devs { char dir[4096]; int found; } u2fh_devs;

static const char B64[] = "ABCDEFGHIJKLMNOPQRSTUVWXYZabcdefghijklmnopqrstuvwxyz0123456789-_";

static char *b64url_encode(const unsigned char *in, size_t len)
{
	char *out = malloc(len * 4 / 3 + 4), *p = out;
	size_t i;
	for (i = 0; i + 2 < len; i += 3) {
		*p++ = B64[in[i] >> 2]; *p++ = B64[((in[i] & 3) << 4) | (in[i + 1] >> 4)];
		*p++ = B64[((in[i + 1] & 15) << 2) | (in[i + 2] >> 6)]; *p++ = B64[in[i + 2] & 63];
	}
	if (len - i == 1) {
		*p++ = B64[in[i] >> 2]; *p++ = B64[(in[i] & 3) << 4];
	} else if (len - i == 2) {
		*p++ = B64[in[i] >> 2]; *p++ = B64[((in[i] & 3) << 4) | (in[i + 1] >> 4)]; *p++ = B64[(in[i + 1] & 15) << 2];
	}
	*p = 0;
	return out;
}

/* Decodes base64 or base64url, padding optional; returns the length or -1. */
static int b64_decode(const char *in, unsigned char *out, size_t max)
{
	unsigned int acc = 0; int bits = 0; size_t n = 0;
	for (; *in && *in != '='; in++) {
		const char *c = strchr(B64, *in == '+' ? '-' : *in == '/' ? '_' : *in);
		if (!c || !*in) return -1;
		acc = (acc << 6) | (unsigned int)(c - B64); bits += 6;
		if (bits >= 8) { bits -= 8; if (n == max) return -1; out[n++] = (unsigned char)(acc >> bits); }
	}
	return (int)n;
}

/* Copies the string value of "key" in a flat JSON object; NULL when absent. */
static char *json_get(const char *json, const char *key)
{
	char pat[64]; const char *p; char *out, *o;
	snprintf(pat, sizeof pat, "\"%s\"", key);
	if (!json || !(p = strstr(json, pat))) return NULL;
	p += strlen(pat);
	while (*p == ' ' || *p == ':' || *p == '\t' || *p == '\n' || *p == '\r') p++;
	if (*p++ != '"') return NULL;
	o = out = malloc(strlen(p) + 1);
	while (*p && *p != '"') { if (*p == '\\' && p[1]) p++; *o++ = *p++; }
	*o = 0;
	return out;
}

static void hex(const unsigned char *in, size_t len, char *out)
{
	size_t i;
	for (i = 0; i < len; i++) sprintf(out + 2 * i, "%02x", in[i]);
}

static int sign(EVP_PKEY *key, const unsigned char *msg, size_t len, unsigned char *sig, size_t *siglen)
{
	EVP_MD_CTX *ctx = EVP_MD_CTX_new();
	int ok = EVP_DigestSignInit(ctx, NULL, EVP_sha256(), NULL, key) == 1 && EVP_DigestSign(ctx, sig, siglen, msg, len) == 1;
	EVP_MD_CTX_free(ctx);
	return ok;
}

/* The key's attestation key and certificate, made on first use. */
static int attestation(const char *dir, EVP_PKEY **key, X509 **cert)
{
	char path[4200]; FILE *f;
	snprintf(path, sizeof path, "%s/attestation.pem", dir);
	if ((f = fopen(path, "r"))) {
		*key = PEM_read_PrivateKey(f, NULL, NULL, NULL);
		*cert = PEM_read_X509(f, NULL, NULL, NULL);
		fclose(f);
		return *key && *cert;
	}
	*key = EVP_EC_gen("P-256");
	*cert = X509_new();
	X509_set_version(*cert, 2);
	ASN1_INTEGER_set(X509_get_serialNumber(*cert), 1);
	X509_gmtime_adj(X509_getm_notBefore(*cert), 0);
	X509_gmtime_adj(X509_getm_notAfter(*cert), 60L * 60 * 24 * 3650);
	X509_set_pubkey(*cert, *key);
	X509_NAME_add_entry_by_txt(X509_get_subject_name(*cert), "CN", MBSTRING_ASC, (const unsigned char *)"Software U2F Attestation", -1, -1, 0);
	X509_set_issuer_name(*cert, X509_get_subject_name(*cert));
	if (!X509_sign(*cert, *key, EVP_sha256()) || !(f = fopen(path, "w"))) return 0;
	PEM_write_PrivateKey(f, *key, NULL, NULL, 0, NULL, NULL);
	PEM_write_X509(f, *cert);
	fclose(f);
	return 1;
}

/* clientData as the U2F JavaScript API makes it; chal gets its SHA-256. */
static char *client_data(const char *typ, const char *challenge, const char *origin, unsigned char chal[32])
{
	size_t len = strlen(typ) + strlen(challenge) + strlen(origin) + 64;
	char *cd = malloc(len);
	snprintf(cd, len, "{\"typ\":\"%s\",\"challenge\":\"%s\",\"origin\":\"%s\"}", typ, challenge, origin);
	SHA256((unsigned char *)cd, strlen(cd), chal);
	return cd;
}

u2fh_rc u2fh_devs_init(u2fh_devs **devs)
{
	if (!(*devs = calloc(1, sizeof(u2fh_devs)))) return U2FH_MEMORY_ERROR;
	return U2FH_OK;
}

u2fh_rc u2fh_devs_discover(u2fh_devs *devs, unsigned *max_index)
{
	const char *dir = getenv("U2FH_DEVICE_DIR");
	struct stat st;
	if (!dir || !*dir || strlen(dir) >= sizeof devs->dir || stat(dir, &st) != 0 || !S_ISDIR(st.st_mode)) return U2FH_NO_U2F_DEVICE;
	strcpy(devs->dir, dir);
	devs->found = 1;
	if (max_index) *max_index = 0;
	return U2FH_OK;
}

void u2fh_devs_done(u2fh_devs *devs)
{
	free(devs);
}

void u2fh_global_done(void)
{
}

u2fh_rc u2fh_register(u2fh_devs *devs, const char *challenge, const char *origin, char **response, int flags)
{
	char *ch = json_get(challenge, "challenge"), *app = json_get(challenge, "appId"), *cd, *b64, path[4300];
	unsigned char appp[32], chal[32], kh[32], pub[65], msg[1 + 32 + 32 + 32 + 65], sig[80], *der = NULL, *reg, *p;
	size_t publen = 0, siglen = sizeof sig;
	int derlen; u2fh_rc rc = U2FH_AUTHENTICATOR_ERROR;
	EVP_PKEY *key = NULL, *att = NULL; X509 *cert = NULL; FILE *f;
	(void)flags;
	if (!devs || !devs->found) return U2FH_NO_U2F_DEVICE;
	if (!ch || !app) { free(ch); free(app); return U2FH_JSON_ERROR; }

	SHA256((unsigned char *)app, strlen(app), appp);
	cd = client_data("navigator.id.finishEnrollment", ch, origin ? origin : app, chal);
	key = EVP_EC_gen("P-256");
	RAND_bytes(kh, sizeof kh);
	if (key && attestation(devs->dir, &att, &cert)
		&& EVP_PKEY_get_octet_string_param(key, OSSL_PKEY_PARAM_ENCODED_PUBLIC_KEY, pub, sizeof pub, &publen) && publen == 65) {
		char khhex[65], apphex[65];
		hex(kh, 32, khhex); hex(appp, 32, apphex);
		snprintf(path, sizeof path, "%s/%s.key", devs->dir, khhex);
		if ((f = fopen(path, "w"))) {
			fprintf(f, "%s\n", apphex);
			PEM_write_PrivateKey(f, key, NULL, NULL, 0, NULL, NULL);
			fclose(f);
			msg[0] = 0; memcpy(msg + 1, appp, 32); memcpy(msg + 33, chal, 32); memcpy(msg + 65, kh, 32); memcpy(msg + 97, pub, 65);
			derlen = i2d_X509(cert, &der);
			if (derlen > 0 && sign(att, msg, sizeof msg, sig, &siglen)) {
				/* 0x05 | public key | key handle length | key handle | attestation certificate | signature */
				p = reg = malloc(1 + 65 + 1 + 32 + derlen + siglen);
				*p++ = 5; memcpy(p, pub, 65); p += 65; *p++ = 32; memcpy(p, kh, 32); p += 32;
				memcpy(p, der, derlen); p += derlen; memcpy(p, sig, siglen); p += siglen;
				b64 = b64url_encode(reg, p - reg);
				char *cdb64 = b64url_encode((unsigned char *)cd, strlen(cd));
				*response = malloc(strlen(b64) + strlen(cdb64) + 48);
				sprintf(*response, "{\"registrationData\":\"%s\",\"clientData\":\"%s\"}", b64, cdb64);
				free(b64); free(cdb64); free(reg);
				rc = U2FH_OK;
			}
			OPENSSL_free(der);
		}
	}
	EVP_PKEY_free(key); EVP_PKEY_free(att); X509_free(cert);
	free(ch); free(app); free(cd);
	return rc;
}

u2fh_rc u2fh_authenticate(u2fh_devs *devs, const char *challenge, const char *origin, char **response, int flags)
{
	char *ch = json_get(challenge, "challenge"), *app = json_get(challenge, "appId"), *khs = json_get(challenge, "keyHandle");
	char *cd = NULL, path[4700], khhex[2 * 255 + 1], apphex[65], stored[80] = "", *b64, *cdb64;
	unsigned char appp[32], chal[32], kh[255], msg[32 + 1 + 4 + 32], sig[80], out[1 + 4 + 80];
	size_t siglen = sizeof sig; int khlen; unsigned long counter = 0;
	u2fh_rc rc = U2FH_AUTHENTICATOR_ERROR; EVP_PKEY *key = NULL; FILE *f;
	(void)flags;
	if (!devs || !devs->found) return U2FH_NO_U2F_DEVICE;
	if (!ch || !app || !khs) { rc = U2FH_JSON_ERROR; goto done; }
	if ((khlen = b64_decode(khs, kh, sizeof kh)) <= 0) { rc = U2FH_BASE64_ERROR; goto done; }

	/* An unknown key handle, or one made for another appId, is refused as a real key refuses it. */
	SHA256((unsigned char *)app, strlen(app), appp);
	hex(kh, khlen, khhex); hex(appp, 32, apphex);
	snprintf(path, sizeof path, "%s/%s.key", devs->dir, khhex);
	if (!(f = fopen(path, "r"))) goto done;
	if (fscanf(f, "%79s", stored) == 1 && strcmp(stored, apphex) == 0) key = PEM_read_PrivateKey(f, NULL, NULL, NULL);
	fclose(f);
	if (!key) goto done;

	snprintf(path, sizeof path, "%s/counter", devs->dir);
	if ((f = fopen(path, "r"))) { if (fscanf(f, "%lu", &counter) != 1) counter = 0; fclose(f); }
	counter++;
	if (!(f = fopen(path, "w"))) goto done;
	fprintf(f, "%lu\n", counter);
	fclose(f);

	cd = client_data("navigator.id.getAssertion", ch, origin ? origin : app, chal);
	/* appParam | user presence | counter | challenge parameter */
	memcpy(msg, appp, 32); msg[32] = 1;
	msg[33] = (unsigned char)(counter >> 24); msg[34] = (unsigned char)(counter >> 16); msg[35] = (unsigned char)(counter >> 8); msg[36] = (unsigned char)counter;
	memcpy(msg + 37, chal, 32);
	if (!sign(key, msg, sizeof msg, sig, &siglen)) goto done;
	memcpy(out, msg + 32, 5); memcpy(out + 5, sig, siglen);
	b64 = b64url_encode(out, 5 + siglen);
	cdb64 = b64url_encode((unsigned char *)cd, strlen(cd));
	*response = malloc(strlen(b64) + strlen(cdb64) + strlen(khs) + 64);
	sprintf(*response, "{\"signatureData\":\"%s\",\"clientData\":\"%s\",\"keyHandle\":\"%s\"}", b64, cdb64, khs);
	free(b64); free(cdb64);
	rc = U2FH_OK;
done:
	EVP_PKEY_free(key);
	free(ch); free(app); free(khs); free(cd);
	return rc;
}
