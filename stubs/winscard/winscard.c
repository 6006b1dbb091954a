/*
 * Stand-in for winscard.dll, the Windows PC/SC interface that Tokens/Pcsc.cs calls, for the tests
 * on Linux. It exports the SCard* functions in the Windows shapes Pcsc.cs declares (LONG and DWORD
 * as 32-bit ints, UTF-16 strings, pointer-sized handles, an 8-byte SCARD_IO_REQUEST) and shows three
 * readers, each holding a card that answers the APDUs the core sends and signs with OpenSSL:
 *   "Stand-in IDPrime Reader 0"  IDPrime-style card, RSA PKCS#1 v1.5 (MSE SET, PSO HASH, PSO CDS)
 *   "Stand-in CEI Reader 1"      CEI contact card, ECDSA P-384 (MSE SET, INTERNAL AUTHENTICATE)
 *   "Stand-in IDPrime Reader 2"  a second IDPrime-style card, from the idprime2.* files
 * The cards' contents are files in the folder named by WELVELIO_CARDS (unset: no readers):
 *   idprime.key.pem idprime.cert.der  idprime.pin.11 (user PIN)
 *   cei.key.pem cei.cert.der  cei.pin.01 (4 digits, E.DATA)  cei.pin.05 (6 digits, signing)
 *   cei.0101 cei.0102 cei.0103 ... (the E.DATA files as stored on the card)
 * A card is present while its certificate file exists (without it, SCardStatus answers "removed").
 * PIN retry counters (3 tries) are kept in <card>.tries.<ref> in the same folder, so they outlive a
 * connection.
 */
#include <stdint.h>
#include <stdio.h>
#include <stdlib.h>
#include <string.h>
#include <openssl/evp.h>
#include <openssl/pem.h>
#include <openssl/rsa.h>

#define API __attribute__((visibility("default")))
#define E_INVALID_HANDLE ((int32_t)0x80100003)
#define E_INSUFFICIENT_BUFFER ((int32_t)0x80100008)
#define E_UNKNOWN_READER ((int32_t)0x80100009)
#define E_NO_SMARTCARD ((int32_t)0x8010000C)
#define E_NO_READERS ((int32_t)0x8010002E)
#define W_REMOVED_CARD ((int32_t)0x80100069)
#define MAX_TRIES 3

enum { IDPRIME, CEI };
static const char *Readers[] = { "Stand-in IDPrime Reader 0", "Stand-in CEI Reader 1", "Stand-in IDPrime Reader 2" };
static const char *Cards[] = { "idprime", "cei", "idprime2" };
#define READERS 3
/* The ATRs IdPrimeSigning.IsIdPrime940 and CeiIdentityMap.MatchesContactAtr know. */
static const uint8_t AtrIdPrime[] = { 0x3B, 0x7F, 0x96, 0x00, 0x00, 0x80, 0x31, 0x80, 0x65, 0xB0, 0x85, 0x03, 0x00, 0xEF, 0x12, 0x0F, 0xFF, 0x82, 0x90, 0x00 };
static const uint8_t AtrCei[] = { 0x3B, 0xFF, 0x96, 0x00, 0x00, 0x81, 0x31, 0xFE, 0x43, 0x80, 0x31, 0x80, 0x65, 0xB0, 0x86, 0x42, 0x01, 0x12, 0x0F, 0xFF, 0x82, 0x90, 0x00, 0x1D };
/* Applets: the IDPrime one (SmartCardBackend.AppletAid), then CEI root, E.DATA and GenPKI (CeiIdentityMap). */
static const uint8_t Aids[4][11] = {
    { 0xA0, 0x00, 0x00, 0x00, 0x18, 0x80, 0x00, 0x00, 0x00, 0x06, 0x62 },
    { 0xD6, 0x42, 0x00, 0x00, 0x01, 0x00, 0x01 },
    { 0xD6, 0x42, 0x00, 0x00, 0x01, 0x01, 0x01 },
    { 0xD6, 0x42, 0x00, 0x00, 0x01, 0x02, 0x01 } };
static const int AidLengths[4] = { 11, 7, 7, 7 };
enum { NONE = -1, APPLET_IDPRIME = 0, APPLET_ROOT, APPLET_EDATA, APPLET_GENPKI };
#define IDPRIME_KEY 0x81 /* the key in container 0, named by the key map */

typedef struct {
    int card, reader, applet, verified[256], key, alg, hashed;
    char dir[1024];
    uint8_t *file, hash[32];
    int fileLength;
} Session;

static uint8_t *slurp(const Session *s, const char *name, int *length)
{
    char path[1200];
    snprintf(path, sizeof path, "%s/%s.%s", s->dir, Cards[s->reader], name);
    FILE *f = fopen(path, "rb");
    if (!f) return NULL;
    fseek(f, 0, SEEK_END);
    long n = ftell(f);
    fseek(f, 0, SEEK_SET);
    uint8_t *data = malloc(n + 1);
    *length = (int)fread(data, 1, n, f);
    fclose(f);
    return data;
}

static int tries(const Session *s, int ref, int set)
{
    char name[32], path[1200];
    snprintf(name, sizeof name, "tries.%02X", ref);
    snprintf(path, sizeof path, "%s/%s.%s", s->dir, Cards[s->reader], name);
    if (set >= 0) {
        FILE *f = fopen(path, "w");
        if (f) { fprintf(f, "%d", set); fclose(f); }
        return set;
    }
    int n, length;
    uint8_t *text = slurp(s, name, &length);
    if (!text) return MAX_TRIES;
    text[length] = 0;
    n = atoi((char *)text);
    free(text);
    return n;
}

/* Signs in with the card's key: RSA PKCS#1 v1.5 over a DigestInfo, or ECDSA over a digest (DER). */
static int sign(const Session *s, const uint8_t *in, int inLength, uint8_t *out, int *outLength)
{
    char path[1200];
    snprintf(path, sizeof path, "%s/%s.key.pem", s->dir, Cards[s->reader]);
    FILE *f = fopen(path, "r");
    if (!f) return 0;
    EVP_PKEY *key = PEM_read_PrivateKey(f, NULL, NULL, NULL);
    fclose(f);
    if (!key) return 0;
    EVP_PKEY_CTX *ctx = EVP_PKEY_CTX_new(key, NULL);
    size_t n = 512;
    int ok = ctx && EVP_PKEY_sign_init(ctx) > 0
        && (s->card == CEI || EVP_PKEY_CTX_set_rsa_padding(ctx, RSA_PKCS1_PADDING) > 0)
        && EVP_PKEY_sign(ctx, out, &n, in, inLength) > 0;
    EVP_PKEY_CTX_free(ctx);
    EVP_PKEY_free(key);
    *outLength = (int)n;
    return ok;
}

/* The IDPrime card's files, made from its certificate: 0101 index, 0005 key map, 0201 certificate. */
static uint8_t *idprime_file(const Session *s, int fid, int *length)
{
    int certLength;
    uint8_t *cert = slurp(s, "cert.der", &certLength);
    if (!cert || fid == 0x0201) { *length = cert ? certLength : 0; return cert; }
    uint8_t *data = calloc(1, 32);
    if (fid == 0x0101) { /* count, then fid, length, name[8], directory[9] */
        uint8_t record[] = { 1, 0x02, 0x01, (uint8_t)(certLength >> 8), (uint8_t)certLength, 'k', 's', 'c', '0', '0' };
        memcpy(data, record, sizeof record);
        memcpy(data + 13, "mscp", 4);
        *length = 22;
    } else if (fid == 0x0005) { /* key reference, container, PIN index */
        data[0] = IDPRIME_KEY; data[1] = 0; data[2] = 1;
        *length = 3;
    } else { free(data); data = NULL; }
    free(cert);
    return data;
}

/* One command APDU; the answer's data goes to out, the status word is returned. */
static int apdu(Session *s, const uint8_t *c, int n, uint8_t *out, int *outLength)
{
    int ins = c[1], p1 = c[2], p2 = c[3], lc = n > 5 ? c[4] : 0, le = 256;
    const uint8_t *data = c + 5;
    if (n == 5) le = c[4] ? c[4] : 256;
    if (n > 5 && n == 6 + lc) le = c[5 + lc] ? c[5 + lc] : 256;
    *outLength = 0;
    if (ins == 0xA4 && p1 == 0x04) { /* SELECT by AID */
        for (int a = s->card == IDPRIME ? 0 : 1; a < (s->card == IDPRIME ? 1 : 4); a++)
            if (lc == AidLengths[a] && !memcmp(data, Aids[a], lc)) { s->applet = a; free(s->file); s->file = NULL; return 0x9000; }
        return 0x6A82;
    }
    if (ins == 0xA4 && lc == 2) { /* SELECT by file id */
        int fid = data[0] << 8 | data[1];
        char name[16];
        free(s->file);
        s->file = NULL;
        if (fid == 0x3F00) { s->applet = NONE; return 0x9000; }
        if (s->card == IDPRIME && s->applet == APPLET_IDPRIME) s->file = idprime_file(s, fid, &s->fileLength);
        if (s->card == CEI && s->applet == APPLET_GENPKI && fid == 0xCE8E) s->file = slurp(s, "cert.der", &s->fileLength);
        if (s->card == CEI && s->applet == APPLET_EDATA) { snprintf(name, sizeof name, "%04X", fid); s->file = slurp(s, name, &s->fileLength); }
        if (!s->file) return 0x6A82;
        if (p2 == 0x0C) return 0x9000;
        uint8_t fci[] = { 0x62, 0x04, 0x80, 0x02, (uint8_t)(s->fileLength >> 8), (uint8_t)s->fileLength };
        memcpy(out, fci, *outLength = sizeof fci);
        return 0x9000;
    }
    if (ins == 0xB0) { /* READ BINARY: a short last chunk answers 62 82 */
        int offset = (p1 & 0x7F) << 8 | p2;
        if (!s->file) return 0x6986;
        if (s->applet == APPLET_EDATA && !s->verified[0x01]) return 0x6982;
        if (offset >= s->fileLength) return 0x6B00;
        *outLength = s->fileLength - offset < le ? s->fileLength - offset : le;
        memcpy(out, s->file + offset, *outLength);
        return *outLength < le ? 0x6282 : 0x9000;
    }
    if (ins == 0x20) { /* VERIFY: no data asks for the tries left; padding (00 or FF) is ignored */
        char name[16];
        int pinLength, left = tries(s, p2, -1);
        snprintf(name, sizeof name, "pin.%02X", p2);
        uint8_t *pin = slurp(s, name, &pinLength);
        if (!pin) return 0x6A88;
        while (pinLength > 0 && (pin[pinLength - 1] == '\n' || pin[pinLength - 1] == '\r')) pinLength--;
        while (lc > 0 && (data[lc - 1] == 0x00 || data[lc - 1] == 0xFF)) lc--;
        int same = lc == pinLength && !memcmp(data, pin, lc);
        free(pin);
        if (left == 0) return 0x6983;
        if (n <= 5) return s->verified[p2] ? 0x9000 : 0x63C0 | left;
        if (same) { tries(s, p2, MAX_TRIES); s->verified[p2] = 1; return 0x9000; }
        s->verified[p2] = 0;
        left = tries(s, p2, left - 1);
        return left == 0 ? 0x6983 : 0x63C0 | left;
    }
    if (ins == 0x22 && p1 == 0x41) { /* MSE SET: 80 algorithm, 84 key */
        s->key = s->alg = -1;
        s->hashed = 0;
        for (int i = 0; i + 2 <= lc && i + 2 + data[i + 1] <= lc; i += 2 + data[i + 1]) {
            if (data[i] == 0x80) s->alg = data[i + 2];
            if (data[i] == 0x84) s->key = data[i + 2];
        }
        if (s->card == IDPRIME && (p2 != 0xB6 || s->key != IDPRIME_KEY)) return 0x6A88;
        if (s->card == IDPRIME && s->alg != 0x42 && s->alg != 0x02) return 0x6A80;
        if (s->card == CEI && (p2 != 0xA4 || s->key != 0x8E)) return 0x6A88;
        return 0x9000;
    }
    if (ins == 0x2A && s->card == IDPRIME && p1 == 0x90 && p2 == 0xA0) { /* PSO HASH: 90 20 digest */
        if (s->alg != 0x42 || lc != 34 || data[0] != 0x90 || data[1] != 32) return 0x6A80;
        memcpy(s->hash, data + 2, 32);
        s->hashed = 1;
        return 0x9000;
    }
    if (ins == 0x2A && s->card == IDPRIME && p1 == 0x9E && p2 == 0x9A) { /* PSO COMPUTE DIGITAL SIGNATURE */
        static const uint8_t prefix[] = { 0x30, 0x31, 0x30, 0x0D, 0x06, 0x09, 0x60, 0x86, 0x48, 0x01, 0x65, 0x03, 0x04, 0x02, 0x01, 0x05, 0x00, 0x04, 0x20 };
        uint8_t info[64];
        if (!s->verified[0x11]) return 0x6982;
        if (s->key < 0) return 0x6985;
        if (s->alg == 0x42 && !s->hashed) return 0x6985;
        if (s->alg == 0x02 && lc == 0) return 0x6A80;
        if (s->alg == 0x42) { memcpy(info, prefix, 19); memcpy(info + 19, s->hash, 32); }
        return sign(s, s->alg == 0x42 ? info : data, s->alg == 0x42 ? 51 : lc, out, outLength) ? 0x9000 : 0x6F00;
    }
    if (ins == 0x88 && s->card == CEI) { /* INTERNAL AUTHENTICATE over the SHA-384 digest */
        if (!s->verified[0x05]) return 0x6982;
        if (s->key != 0x8E) return 0x6985;
        return sign(s, data, lc, out, outLength) ? 0x9000 : 0x6F00;
    }
    return 0x6D00;
}

static int reader_index(const uint16_t *name)
{
    for (int r = 0; r < READERS; r++) {
        int i = 0;
        while (Readers[r][i] && name[i] == (uint16_t)Readers[r][i]) i++;
        if (!Readers[r][i] && !name[i]) return r;
    }
    return -1;
}

API int32_t SCardEstablishContext(int32_t scope, intptr_t r1, intptr_t r2, intptr_t *ctx)
{
    (void)scope; (void)r1; (void)r2;
    *ctx = 0x5C;
    return 0;
}

API int32_t SCardReleaseContext(intptr_t ctx) { (void)ctx; return 0; }

API int32_t SCardListReadersW(intptr_t ctx, const uint16_t *groups, uint16_t *readers, int32_t *length)
{
    (void)ctx; (void)groups;
    if (!getenv("WELVELIO_CARDS")) return E_NO_READERS;
    int need = 1;
    for (int r = 0; r < READERS; r++) need += (int)strlen(Readers[r]) + 1;
    if (!readers) { *length = need; return 0; }
    if (*length < need) { *length = need; return E_INSUFFICIENT_BUFFER; }
    for (int r = 0; r < READERS; r++)
        for (const char *p = Readers[r]; ; p++) { *readers++ = (uint8_t)*p; if (!*p) break; }
    *readers = 0;
    *length = need;
    return 0;
}

API int32_t SCardConnectW(intptr_t ctx, const uint16_t *reader, int32_t share, int32_t protocols, intptr_t *card, int32_t *active)
{
    (void)ctx; (void)share; (void)protocols;
    const char *dir = getenv("WELVELIO_CARDS");
    int r = reader_index(reader), length;
    if (!dir || r < 0) return E_UNKNOWN_READER;
    Session *s = calloc(1, sizeof *s);
    s->card = r == 1 ? CEI : IDPRIME;
    s->reader = r;
    s->applet = s->key = s->alg = NONE;
    snprintf(s->dir, sizeof s->dir, "%s", dir);
    uint8_t *cert = slurp(s, "cert.der", &length);
    if (!cert) { free(s); return E_NO_SMARTCARD; }
    free(cert);
    *card = (intptr_t)s;
    *active = 2; /* T=1 */
    return 0;
}

API int32_t SCardDisconnect(intptr_t card, int32_t disposition)
{
    (void)disposition;
    if (!card) return E_INVALID_HANDLE;
    free(((Session *)card)->file);
    free((Session *)card);
    return 0;
}

API int32_t SCardTransmit(intptr_t card, const void *sendPci, const uint8_t *send, int32_t sendLength, void *recvPci, uint8_t *recv, int32_t *recvLength)
{
    (void)sendPci; (void)recvPci;
    uint8_t out[1024];
    int n;
    if (!card) return E_INVALID_HANDLE;
    if (sendLength < 4) return (int32_t)0x80100004; /* SCARD_E_INVALID_PARAMETER */
    int sw = apdu((Session *)card, send, sendLength, out, &n);
    if (*recvLength < n + 2) return E_INSUFFICIENT_BUFFER;
    memcpy(recv, out, n);
    recv[n] = sw >> 8;
    recv[n + 1] = sw & 0xFF;
    *recvLength = n + 2;
    return 0;
}

API int32_t SCardStatusW(intptr_t card, uint16_t *reader, int32_t *readerLength, int32_t *state, int32_t *protocol, uint8_t *atr, int32_t *atrLength)
{
    (void)reader; (void)readerLength;
    if (!card) return E_INVALID_HANDLE;
    int length;
    uint8_t *cert = slurp((Session *)card, "cert.der", &length);
    if (!cert) return W_REMOVED_CARD;
    free(cert);
    int cei = ((Session *)card)->card == CEI;
    int n = cei ? (int)sizeof AtrCei : (int)sizeof AtrIdPrime;
    if (*atrLength < n) return E_INSUFFICIENT_BUFFER;
    memcpy(atr, cei ? AtrCei : AtrIdPrime, n);
    *atrLength = n;
    *state = 6; /* SCARD_SPECIFIC */
    *protocol = 2;
    return 0;
}

/* Windows resolves SCardConnect and SCardStatus to their W forms (CharSet.Unicode); .NET on Linux
 * looks the declared names up as they are. */
API int32_t SCardConnect(intptr_t, const uint16_t *, int32_t, int32_t, intptr_t *, int32_t *) __attribute__((alias("SCardConnectW")));
API int32_t SCardStatus(intptr_t, uint16_t *, int32_t *, int32_t *, int32_t *, uint8_t *, int32_t *) __attribute__((alias("SCardStatusW")));
