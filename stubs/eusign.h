/*
 * STAND-IN of the native signing library that src/NativeInterop.cs binds to as "EUSignCP.dll".
 * The real library can't be had here, so this is a small library of our own, built with gcc
 * into build/libEUSignCP.so and loaded by Mono through the dllmap in src/App.config. It does
 * the work for real with OpenSSL's libcrypto, in formats of its own:
 *
 * - Digests are SHA-256. Signatures are ECDSA P-256 over SHA-256.
 * - Named keys live as text files "<name>.key" in the folder that EU_STANDIN_KEYS names
 *   (default: "keys" beside this library): owner fields, validity, serial, a salted digest of the
 *   password and the private key. A null context handle means the one default context.
 * - A certificate is a TLV blob (magic "EUSTUBCT") with the owner fields, validity and the public
 *   key. A signed-data container is a TLV blob (magic "EUSTUBSD") with the data when internal and
 *   one SIGN group per signer: its certificate, the data's digest, the signing time and the
 *   signature over the three. Text forms of binary values are base64.
 *
 * How the wrapper's NativeBuffer meets this library:
 * - strings are zero-terminated UTF-8; string lists are strings one after another, ended by an
 *   empty one; flags and ints are 4 bytes; records are packed (no padding), one pointer per string,
 *   SYSTEMTIME's 16 bytes inline.
 * - an output of bytes arrives as (uint8_t **pp, int *pn): we store a malloc'd block and its
 *   length; an output of text as (char **pp): a malloc'd string. The caller hands both back to
 *   EUFreeMemory / EUCtxFreeMemory. Fixed-size text outputs (a name into 1041 bytes) are written
 *   in place. Any output pointer may be NULL when the caller did not ask for it.
 * - info records (sign info 164 bytes, owner info 140 bytes) are filled in the caller's block,
 *   their strings malloc'd and freed by the matching EUFree...Info call; certificate and time
 *   infos are allocated here and their pointer stored in the caller's slot.
 */
#ifndef EUSIGN_STANDIN_H
#define EUSIGN_STANDIN_H

#include <stddef.h>
#include <stdint.h>

#define EU_EXPORT __attribute__((visibility("default")))

/* Result codes: 0 is success; each failure has its own text (EUGetErrorDesc). */
enum {
    EU_OK = 0,
    EU_ERR_UNKNOWN = 0x0001,
    EU_ERR_BAD_PARAMETER = 0x0002,
    EU_ERR_MEMORY = 0x0006,
    EU_ERR_FILE = 0x0007,
    EU_ERR_NOT_SUPPORTED = 0x0008,
    EU_ERR_BAD_HANDLE = 0x0009,
    EU_ERR_KEY_NOT_FOUND = 0x0011,
    EU_ERR_BAD_PASSWORD = 0x0012,
    EU_ERR_KEY_EXISTS = 0x0013,
    EU_ERR_NO_KEY = 0x0014,
    EU_ERR_KEY_EXPIRED = 0x0015,
    EU_ERR_BAD_FORMAT = 0x0021,
    EU_ERR_BAD_SIGNATURE = 0x0022,
    EU_ERR_BAD_INDEX = 0x0023,
    EU_ERR_NO_DATA = 0x0024,
    EU_ERR_BAD_HASH = 0x0025,
    EU_ERR_NOT_ENVELOPED = 0x0031,
    EU_ERR_NOT_RECIPIENT = 0x0032,
    EU_ERR_BAD_STATE = 0x0041
};

const char *eu_error_text(int code);

/* ---- packed records, as the C# record structs read them ---------------------------------- */

#pragma pack(push, 1)
typedef struct {
    int16_t wYear, wMonth, wDayOfWeek, wDay, wHour, wMinute, wSecond, wMilliseconds;
} EU_SYSTEMTIME;

/* The 17 owner strings, in this order, everywhere a record lists a certificate's owner. */
enum {
    EU_F_ISSUER, EU_F_ISSUER_CN, EU_F_SERIAL, EU_F_SUBJECT, EU_F_SUBJ_CN, EU_F_SUBJ_ORG,
    EU_F_SUBJ_ORG_UNIT, EU_F_SUBJ_TITLE, EU_F_SUBJ_STATE, EU_F_SUBJ_LOCALITY, EU_F_SUBJ_FULL_NAME,
    EU_F_SUBJ_ADDRESS, EU_F_SUBJ_PHONE, EU_F_SUBJ_EMAIL, EU_F_SUBJ_DNS, EU_F_SUBJ_EDRPOU,
    EU_F_SUBJ_DRFO, EU_OWNER_COUNT
};

/* NativeResult / NativeResult2 (164 bytes): the signer of one sign. */
typedef struct {
    int32_t bFilled;
    char *owner[EU_OWNER_COUNT];
    int32_t bTimeAvail;
    int32_t bTimeStamp;
    EU_SYSTEMTIME time;
} EU_SIGN_INFO;

/* ContextHandle (140 bytes): the owner of a key. */
typedef struct {
    int32_t bFilled;
    char *owner[EU_OWNER_COUNT];
} EU_OWNER_INFO;

/* Descriptor: when a sign was made (version 1 stops after time). */
typedef struct {
    int32_t dwVersion;
    int32_t bTimeAvail;
    int32_t bTimeStamp;
    EU_SYSTEMTIME time;
} EU_TIME_INFO;

/*
 * DetailedRecord, version 1 (Count = 1): a certificate's details. Its first 22 strings are the
 * 17 owner strings, then subject-key id, issuer-key id, the key usage, the public key (base64)
 * and the own name of the key; the rest is as DetailedRecord reads it.
 */
typedef struct {
    int32_t bFilled;
    int32_t dwVersion;
    char *text[22];
    EU_SYSTEMTIME certBeginTime;
    EU_SYSTEMTIME certEndTime;
    int32_t bPrivKeyTimes;
    EU_SYSTEMTIME privKeyBeginTime;
    EU_SYSTEMTIME privKeyEndTime;
    int32_t dwPublicKeyBits;
    char *more[8];
    int32_t bSubjType;
    int32_t bSubjCA;
    int32_t bLimitValue;
    int32_t dwChainLength;
    char *device;
    int32_t dwHost;
    int32_t dwPort;
    char *more2[5];
    int32_t bDefault;
    int32_t dwCode;
    char *reason;
} EU_CERT_INFO_EX;
#pragma pack(pop)

/* ---- byte buffers and spans ------------------------------------------------------------------ */

typedef struct { uint8_t *data; size_t len, cap; } eu_buf;
typedef struct { const uint8_t *p; size_t len; } eu_span;

int eu_buf_put(eu_buf *b, const void *data, size_t len);
int eu_buf_u32(eu_buf *b, uint32_t v);
int eu_buf_i64(eu_buf *b, int64_t v);
/* A TLV field: 4-character tag, 4-byte little-endian length, the bytes. */
int eu_buf_field(eu_buf *b, const char tag[4], const void *data, size_t len);
int eu_buf_text_field(eu_buf *b, const char tag[4], const char *text);
void eu_buf_free(eu_buf *b);

/* The nth field with this tag in a run of TLV fields (skipping a magic of skip bytes). */
int eu_tlv_find(eu_span all, const char tag[4], int nth, eu_span *out);
int eu_tlv_count(eu_span all, const char tag[4]);
/* A malloc'd, zero-terminated copy of a text field; NULL when absent. */
char *eu_tlv_text(eu_span all, const char tag[4]);
int64_t eu_span_i64(eu_span s);

/* ---- outputs ------------------------------------------------------------------------------- */

char *eu_strdup(const char *text);
int eu_out_bytes(void *ppData, void *pnLength, const void *data, size_t len);
int eu_out_text(void *ppszText, const char *text);
/* A text into a fixed block of cap bytes, cut to fit. */
void eu_out_text_fixed(void *pszText, size_t cap, const char *text);
int eu_out_strings(void *ppszList, char **items, int count);
void eu_out_int(void *pn, int value);
/* The output as text (base64) when ppszText is given, else as bytes. */
int eu_out_text_or_bytes(void *ppszText, void *ppData, void *pnLength, const uint8_t *data, size_t len);

/* An input given as base64 text or as bytes; text wins. Fills a malloc'd copy. */
int eu_in_text_or_bytes(const char *text, const void *data, int len, eu_buf *out);
int eu_base64_encode(const uint8_t *data, size_t len, char **text);
int eu_base64_decode(const char *text, eu_buf *out);
int eu_read_file(const char *path, eu_buf *out);
int eu_write_file(const char *path, const uint8_t *data, size_t len);

/* ---- digests, time ----------------------------------------------------------------------- */

#define EU_HASH_SIZE 32
int eu_hash(const uint8_t *data, size_t len, uint8_t out[EU_HASH_SIZE]);
/* The digest of a file's content. */
int eu_hash_file(const char *path, uint8_t out[EU_HASH_SIZE]);
/* Streaming digest state, for the begin/continue/end calls. */
typedef struct eu_hash_state eu_hash_state;
eu_hash_state *eu_hash_begin(void);
int eu_hash_update(eu_hash_state *s, const uint8_t *data, size_t len);
int eu_hash_end(eu_hash_state *s, uint8_t out[EU_HASH_SIZE]); /* also frees s */
void eu_hash_abort(eu_hash_state *s);

void eu_systemtime(int64_t unix_time, EU_SYSTEMTIME *st);
int64_t eu_from_systemtime(const EU_SYSTEMTIME *st);
int64_t eu_now(void);

/* ---- keys and certificates ---------------------------------------------------------------- */

typedef struct {
    char *name;
    char *owner[EU_OWNER_COUNT];
    int64_t not_before, not_after;
    char password_digest[65];
    uint8_t *private_der;
    size_t private_len;
} eu_key;

/* The folder of the named keys, made when missing. */
const char *eu_keys_dir(void);
int eu_key_exists(const char *name);
int eu_key_load(const char *name, eu_key *key);              /* EU_ERR_KEY_NOT_FOUND */
int eu_key_check_password(const eu_key *key, const char *password); /* EU_ERR_BAD_PASSWORD */
int eu_key_open(const char *name, const char *password, eu_key *key); /* load + password */
int eu_key_set_password(eu_key *key, const char *password);
int eu_key_save(const eu_key *key);
int eu_key_remove(const char *name);
/* The names of all keys, sorted; free with eu_free_strings. */
int eu_key_list(char ***names, int *count);
void eu_free_strings(char **items, int count);
/*
 * A new key with a fresh EC key pair, serial and validity (now for days days); subject holds
 * the 17 owner strings, of which the issuer, issuer CN, serial and subject are filled here.
 */
int eu_key_generate(const char *name, const char *password, char *const subject[EU_OWNER_COUNT],
                    int days, eu_key *key);
int eu_key_copy(const eu_key *from, eu_key *to);
void eu_key_free(eu_key *key);

typedef struct {
    char *owner[EU_OWNER_COUNT];
    char *key_name;
    int64_t not_before, not_after;
    eu_span public_der;      /* points into the certificate's bytes */
} eu_cert;

int eu_cert_build(const eu_key *key, eu_buf *out);
/* The certificate of key, as bytes and parsed (cert points into bytes). */
int eu_key_cert(const eu_key *key, eu_buf *bytes, eu_cert *cert);
/* The certificate of key, handed out as bytes. */
int eu_key_cert_out(const eu_key *key, void *ppCert, void *pnCert);
int eu_cert_parse(const uint8_t *data, size_t len, eu_cert *cert); /* EU_ERR_BAD_FORMAT */
void eu_cert_free(eu_cert *cert);
/* A key's certificate request and its file name "<key>-<index>.p10", each written only where the
   caller asked for it; the name is a fixed-size text output. */
#define EU_REQUEST_NAME_SIZE 1041
int eu_fill_request(const eu_key *key, int index, void *ppRequest, void *pnRequest, void *pszName);

/* ECDSA over SHA-256 of the message, or over a digest already taken. */
int eu_key_sign(const eu_key *key, const uint8_t *msg, size_t len, eu_buf *sig);
int eu_cert_verify(const eu_cert *cert, const uint8_t *msg, size_t len, const uint8_t *sig, size_t slen);
int eu_key_sign_digest(const eu_key *key, const uint8_t digest[EU_HASH_SIZE], eu_buf *sig);
int eu_cert_verify_digest(const eu_cert *cert, const uint8_t digest[EU_HASH_SIZE], const uint8_t *sig, size_t slen);

/* ---- info records -------------------------------------------------------------------------- */

void eu_fill_sign_info(void *pSignInfo, const eu_cert *cert, int64_t time);
void eu_free_sign_info(void *pSignInfo);
void eu_fill_owner_info(void *pOwnerInfo, const eu_cert *cert);
void eu_free_owner_info(void *pOwnerInfo);
/* Allocated records; their pointer goes into the caller's slot. */
EU_CERT_INFO_EX *eu_cert_info_ex(const eu_cert *cert);
void eu_free_cert_info_ex(EU_CERT_INFO_EX *info);
EU_TIME_INFO *eu_time_info(int64_t time);
/* A certificate's details (allocated, into the caller's slot when asked) and its bytes. */
int eu_out_cert_info(eu_span cert, void *ppInfo, void *ppCert, void *pnCert);

/* ---- signed data ------------------------------------------------------------------------- */

#define EU_MAX_SIGNERS 64

typedef struct {
    eu_span all;              /* the SIGN group */
    eu_span cert, hash, time, sig;
} eu_signer;

typedef struct {
    int has_data;
    eu_span data;
    int count;
    eu_signer signers[EU_MAX_SIGNERS];
} eu_signed;

/* EU_ERR_BAD_FORMAT when the bytes are no container of ours. */
int eu_signed_parse(const uint8_t *bytes, size_t len, eu_signed *sd);
/* One SIGN group's value: the key's certificate, the digest, the time and the signature. */
int eu_signer_build(const eu_key *key, const uint8_t hash[EU_HASH_SIZE], int64_t time, eu_buf *group);
/* A SIGN group's value from its four fields. */
int eu_signer_group(eu_span cert, const uint8_t hash[EU_HASH_SIZE], eu_span time, eu_span sig, eu_buf *group);
/* A container with data (NULL for external) and the SIGN groups given. */
int eu_signed_build(const uint8_t *data, size_t len, const eu_span *groups, int count, eu_buf *out);
/* Signs data with key: a new container, internal or external. */
int eu_sign(const eu_key *key, const uint8_t *data, size_t len, int internal, eu_buf *out);
/* Signs a digest: a new external container. */
int eu_sign_hash(const eu_key *key, const uint8_t hash[EU_HASH_SIZE], eu_buf *out);
/*
 * Verifies sign index of a container against data (NULL: the data it holds; for a hash check
 * pass hash instead). On success fills cert (free with eu_cert_free), the signing time and, for
 * internal data, the data.
 */
int eu_verify(const uint8_t *bytes, size_t len, const uint8_t *data, size_t dlen,
              const uint8_t *hash, int index, eu_cert *cert, int64_t *time, eu_span *held);

/* ---- contexts ------------------------------------------------------------------------------ */

/*
 * A context: the default one (a NULL handle) or a key handle that reading or opening a key
 * returns. Holds the key that signs, and the state of a running begin/continue/end.
 */
typedef struct eu_ctx {
    uint32_t magic;
    int has_key;
    eu_key key;
    eu_hash_state *hash;      /* digest of data signed or verified in steps */
    eu_buf pending;           /* a container being verified in steps */
    int pending_index;
    int internal;
    eu_buf target;            /* a container that the signing stream's sign is appended to */
} eu_ctx;

/* NULL means the default context; anything else must be a handle of ours. */
eu_ctx *eu_ctx_get(void *handle);
eu_ctx *eu_ctx_new(void);
void eu_ctx_free(eu_ctx *ctx);
/* The key that signs in this context: EU_ERR_NO_KEY when none is read. */
int eu_ctx_key(eu_ctx *ctx, const eu_key **key);
int eu_ctx_set_key(eu_ctx *ctx, const eu_key *key);

/* The digest of a hash handle (hash.c): its running digest is finished, and stays. */
int eu_hash_handle_digest(void *hHash, uint8_t digest[EU_HASH_SIZE]);
/* Appends a sign of the context's key over digest to its target container, which it ends
 * (signed.c). */
int eu_append_stream_sign(eu_ctx *ctx, const uint8_t digest[EU_HASH_SIZE], eu_buf *out);

#endif
