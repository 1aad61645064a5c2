/*
 * STAND-IN of the native signing library (see eusign.h): signing and verifying with the key read
 * into a context, in every form the callers use.
 *
 * - Internal means the container holds the data; external (detached) means it holds only the
 *   signs, and the verifier brings the data. Each call's flag is read as its wrapper names it:
 *   EUSignDataInternal and EUSignFile take "external" (0 keeps the data inside); EUCtxSignData,
 *   EUSignDataRSA, EUCtxSignFile and the end calls of the signing streams take "internal". The
 *   add-certificate flags change nothing: the stand-in's signs always carry the certificate.
 * - A hash form signs or verifies a SHA-256 digest (32 bytes, or base64 text; else
 *   EU_ERR_BAD_HASH); a signed digest is an external container.
 * - The stand-in has one key type, so the RSA forms are the plain forms under another name.
 * - File forms read the named file and write the container to the file the caller names.
 * - A non-context call signs with the default context's key; a context call with its handle's.
 * - A raw signature is the bare ECDSA signature (DER, or base64 text) of the signing key over the
 *   data's SHA-256 digest: no container, no certificate, no time. Signing data and signing its
 *   digest verify alike. It is verified against the certificate the caller passes
 *   (EURawVerifyDataEx), else that of the key read into the default context; the signer's info
 *   comes from that certificate, with no time (bTimeAvail 0). The raw file forms write the
 *   signature to, and read it from, the second file named.
 * - Verifying gives back the signer's info (from the certificate in the sign, and the signing
 *   time) and fails when a byte of the data or the container changed. The data forms verify
 *   against the data given, or the data the container holds when none is; the internal forms
 *   hand the held data back (none held: EU_ERR_NO_DATA).
 * - "Specific" forms verify the sign at the index given (0 is the first), the plain forms the
 *   first; no sign there is EU_ERR_BAD_INDEX.
 * - "On time" forms verify as of the time given (a SYSTEMTIME, taken as UTC), or the signing
 *   time when none is given: that time must fall in the signer's certificate's validity, else
 *   EU_ERR_KEY_EXPIRED. The stand-in has no revocation lists or online checks, so the offline
 *   and no-revocation-check flags change nothing.
 * - "With params" forms are the on-time forms with an extra block and a flag that says to use
 *   it: the block is then the certificate of the expected signer, whose key must be the one that
 *   signed, else EU_ERR_BAD_SIGNATURE.
 * - Verifying a file takes the data file's name and the signed file's name: when the signed file
 *   holds the data, the data is written to the data file (when one is named); else the data file
 *   is read and verified against.
 * - Streams (begin/continue/end) live in the context: hash is the running digest and
 *   pending_index says whose stream it is (SIGN_SESSION, or the index of the sign being
 *   verified; hash.c's hash handles use -2). A signing stream keeps the data so far in pending
 *   (for an internal container); a continue call with none running starts one, and the end call
 *   signs and ends it. A verifying stream keeps the container in pending; the begin call drops
 *   any stream its context had unfinished, and the end call verifies and ends it. The
 *   non-context calls use the default context. The context calls of signing take the handle by
 *   address: a key handle signs with its key, a null one is made here with a copy of the default
 *   context's key and handed back; the begin context call of verifying makes a handle too.
 *   Handles made so are the caller's to free (EUCtxFreeHash).
 */
#include "eusign.h"

#include <stdlib.h>
#include <string.h>

#include <openssl/evp.h>
#include <openssl/x509.h>

#define SIGN_SESSION (-1)

/* Hands bytes out as base64 text or as bytes, and frees them. */
static int hand_out(eu_buf *bytes, void *ppszText, void *ppData, void *pnLength)
{
    int rc = eu_out_text_or_bytes(ppszText, ppData, pnLength, bytes->data, bytes->len);
    eu_buf_free(bytes);
    return rc;
}

/* Signs data with the context's key into a new container, handed out as text or bytes. */
static int sign_out(eu_ctx *ctx, const void *pData, int nDataLength, int internal,
                    void *ppszSign, void *ppSign, void *pnSignLength)
{
    const eu_key *key;
    int rc = eu_ctx_key(ctx, &key);
    if (rc)
        return rc;
    if (!pData || nDataLength <= 0)
        return EU_ERR_BAD_PARAMETER;
    eu_buf signed_data;
    if ((rc = eu_sign(key, pData, (size_t)nDataLength, internal, &signed_data)))
        return rc;
    return hand_out(&signed_data, ppszSign, ppSign, pnSignLength);
}

/* A digest given as base64 text or bytes: 32 bytes, else EU_ERR_BAD_HASH. */
static int digest_in(const char *pszHash, const void *pHash, int nHashLength, uint8_t digest[EU_HASH_SIZE])
{
    eu_buf hash;
    int rc = eu_in_text_or_bytes(pszHash, pHash, nHashLength, &hash);
    if (rc)
        return rc;
    if (hash.len == EU_HASH_SIZE)
        memcpy(digest, hash.data, EU_HASH_SIZE);
    else
        rc = EU_ERR_BAD_HASH;
    eu_buf_free(&hash);
    return rc;
}

/* Signs a digest given as base64 text or bytes with the context's key. */
static int sign_hash(eu_ctx *ctx, const char *pszHash, const void *pHash, int nHashLength,
                     void *ppszSign, void *ppSign, void *pnSignLength)
{
    const eu_key *key;
    uint8_t digest[EU_HASH_SIZE];
    int rc = eu_ctx_key(ctx, &key);
    if (!rc)
        rc = digest_in(pszHash, pHash, nHashLength, digest);
    if (rc)
        return rc;
    eu_buf signed_data;
    if ((rc = eu_sign_hash(key, digest, &signed_data)))
        return rc;
    return hand_out(&signed_data, ppszSign, ppSign, pnSignLength);
}

static int sign_file(eu_ctx *ctx, const char *pszFileName, const char *pszSignedFileName, int internal)
{
    const eu_key *key;
    int rc = eu_ctx_key(ctx, &key);
    if (rc)
        return rc;
    if (!pszSignedFileName)
        return EU_ERR_BAD_PARAMETER;
    eu_buf data, signed_data;
    if ((rc = eu_read_file(pszFileName, &data)))
        return rc;
    rc = eu_sign(key, data.data, data.len, internal, &signed_data);
    eu_buf_free(&data);
    if (rc)
        return rc;
    rc = eu_write_file(pszSignedFileName, signed_data.data, signed_data.len);
    eu_buf_free(&signed_data);
    return rc;
}

/* ---- one-shot signing ------------------------------------------------------------------------ */

EU_EXPORT int EUSignData(const void *pData, int nDataLength, char **ppszSign, void *ppSign, int *pnSignLength)
{
    return sign_out(eu_ctx_get(NULL), pData, nDataLength, 0, ppszSign, ppSign, pnSignLength);
}

EU_EXPORT int EUCtxSignData(void *hKey, int nAlgorithm, const void *pData, int nDataLength, int bInternal,
                            int bAddCertificate, void *ppSign, int *pnSignLength)
{
    eu_ctx *ctx = eu_ctx_get(hKey);
    return ctx ? sign_out(ctx, pData, nDataLength, bInternal, NULL, ppSign, pnSignLength) : EU_ERR_BAD_HANDLE;
}

EU_EXPORT int EUSignDataInternal(int bExternal, const void *pData, int nDataLength, char **ppszSign,
                                 void *ppSign, int *pnSignLength)
{
    return sign_out(eu_ctx_get(NULL), pData, nDataLength, !bExternal, ppszSign, ppSign, pnSignLength);
}

EU_EXPORT int EUSignDataRSA(const void *pData, int nDataLength, int bInternal, int bAddCertificate,
                            char **ppszSign, void *ppSign, int *pnSignLength)
{
    return sign_out(eu_ctx_get(NULL), pData, nDataLength, bInternal, ppszSign, ppSign, pnSignLength);
}

EU_EXPORT int EUSignHash(const char *pszHash, const void *pHash, int nHashLength, char **ppszSign,
                         void *ppSign, int *pnSignLength)
{
    return sign_hash(eu_ctx_get(NULL), pszHash, pHash, nHashLength, ppszSign, ppSign, pnSignLength);
}

EU_EXPORT int EUSignHashRSA(const char *pszHash, const void *pHash, int nHashLength, char **ppszSign,
                            void *ppSign, int *pnSignLength)
{
    return sign_hash(eu_ctx_get(NULL), pszHash, pHash, nHashLength, ppszSign, ppSign, pnSignLength);
}

EU_EXPORT int EUSignFile(const char *pszFileName, const char *pszSignedFileName, int bExternal)
{
    return sign_file(eu_ctx_get(NULL), pszFileName, pszSignedFileName, !bExternal);
}

EU_EXPORT int EUSignFileRSA(const char *pszFileName, const char *pszSignedFileName, int bExternal)
{
    return sign_file(eu_ctx_get(NULL), pszFileName, pszSignedFileName, !bExternal);
}

/* Signs a digest given as bytes (32) with the key of hCtx. */
EU_EXPORT int EUCtxSignHashValue(void *hCtx, int nAlgorithm, const void *pHash, int nHashLength,
                                 int bAddCertificate, void *ppSign, int *pnSignLength)
{
    return sign_hash(eu_ctx_get(hCtx), NULL, pHash, nHashLength, NULL, ppSign, pnSignLength);
}

EU_EXPORT int EUCtxSignFile(void *hCtx, int nAlgorithm, const char *pszFileName, int bInternal,
                            int bAddCertificate, const char *pszSignedFileName)
{
    return sign_file(eu_ctx_get(hCtx), pszFileName, pszSignedFileName, bInternal);
}

/* ---- signing in steps ------------------------------------------------------------------------ */

static int sign_stream_update(eu_ctx *ctx, const void *pData, int nDataLength)
{
    if (!ctx)
        return EU_ERR_BAD_HANDLE;
    if (!pData || nDataLength < 0)
        return EU_ERR_BAD_PARAMETER;
    if (!ctx->hash && !ctx->pending.len) {
        const eu_key *key;
        int rc = eu_ctx_key(ctx, &key);
        if (rc)
            return rc;
        if (!(ctx->hash = eu_hash_begin()))
            return EU_ERR_MEMORY;
        ctx->pending_index = SIGN_SESSION;
    } else if (!ctx->hash || ctx->pending_index != SIGN_SESSION) {
        return EU_ERR_BAD_STATE;
    }
    int rc = eu_hash_update(ctx->hash, pData, (size_t)nDataLength);
    if (!rc)
        rc = eu_buf_put(&ctx->pending, pData, (size_t)nDataLength);
    return rc;
}

/* Signs what the stream took and ends it, whatever the outcome. */
static int sign_stream_end(eu_ctx *ctx, int internal, void *ppszSign, void *ppSign, void *pnSignLength)
{
    if (!ctx)
        return EU_ERR_BAD_HANDLE;
    if (!ctx->hash || ctx->pending_index != SIGN_SESSION)
        return EU_ERR_BAD_STATE;
    uint8_t digest[EU_HASH_SIZE];
    int rc = eu_hash_end(ctx->hash, digest);
    ctx->hash = NULL;
    eu_buf data = ctx->pending;
    memset(&ctx->pending, 0, sizeof(ctx->pending));
    ctx->pending_index = 0;
    const eu_key *key;
    eu_buf group = { 0 }, signed_data = { 0 };
    if (!rc && ctx->target.len)
        rc = eu_append_stream_sign(ctx, digest, &signed_data);
    else if (!rc && !(rc = eu_ctx_key(ctx, &key)))
        rc = eu_signer_build(key, digest, eu_now(), &group);
    if (!rc && !signed_data.len) {
        eu_span span = { group.data, group.len };
        rc = eu_signed_build(internal ? data.data : NULL, data.len, &span, 1, &signed_data);
    }
    eu_buf_free(&group);
    eu_buf_free(&data);
    return rc ? rc : hand_out(&signed_data, ppszSign, ppSign, pnSignLength);
}

/* The stream's context from a handle given by address: a null one is made with a copy of the
 * default context's key and handed back once the first step has gone in. */
static int sign_stream_update_ctx(void **phCtx, const void *pData, int nDataLength)
{
    if (!phCtx)
        return EU_ERR_BAD_PARAMETER;
    if (*phCtx)
        return sign_stream_update(eu_ctx_get(*phCtx), pData, nDataLength);
    const eu_key *key;
    int rc = eu_ctx_key(eu_ctx_get(NULL), &key);
    if (rc)
        return rc;
    eu_ctx *ctx = eu_ctx_new();
    if (!ctx)
        return EU_ERR_MEMORY;
    rc = eu_ctx_set_key(ctx, key);
    if (!rc)
        rc = sign_stream_update(ctx, pData, nDataLength);
    if (rc) {
        eu_ctx_free(ctx);
        return rc;
    }
    *phCtx = ctx;
    return EU_OK;
}

EU_EXPORT int EUSignDataContinue(const void *pData, int nDataLength)
{
    return sign_stream_update(eu_ctx_get(NULL), pData, nDataLength);
}

EU_EXPORT int EUSignDataEnd(char **ppszSign, void *ppSign, int *pnSignLength)
{
    return sign_stream_end(eu_ctx_get(NULL), 0, ppszSign, ppSign, pnSignLength);
}

EU_EXPORT int EUSignDataRSAContinue(const void *pData, int nDataLength)
{
    return sign_stream_update(eu_ctx_get(NULL), pData, nDataLength);
}

EU_EXPORT int EUSignDataRSAEnd(int bInternal, char **ppszSign, void *ppSign, int *pnSignLength)
{
    return sign_stream_end(eu_ctx_get(NULL), bInternal, ppszSign, ppSign, pnSignLength);
}

EU_EXPORT int EUSignDataContinueCtx(void **phCtx, const void *pData, int nDataLength)
{
    return sign_stream_update_ctx(phCtx, pData, nDataLength);
}

EU_EXPORT int EUSignDataEndCtx(void *hCtx, int bInternal, char **ppszSign, void *ppSign, int *pnSignLength)
{
    return sign_stream_end(eu_ctx_get(hCtx), bInternal, ppszSign, ppSign, pnSignLength);
}

EU_EXPORT int EUSignDataRSAContinueCtx(void **phCtx, const void *pData, int nDataLength)
{
    return sign_stream_update_ctx(phCtx, pData, nDataLength);
}

EU_EXPORT int EUSignDataRSAEndCtx(void *hCtx, int bInternal, char **ppszSign, void *ppSign, int *pnSignLength)
{
    return sign_stream_end(eu_ctx_get(hCtx), bInternal, ppszSign, ppSign, pnSignLength);
}

/* ---- raw signatures ------------------------------------------------------------------------ */

static int digest_of(const void *pData, int nDataLength, uint8_t digest[EU_HASH_SIZE])
{
    if (!pData || nDataLength <= 0)
        return EU_ERR_BAD_PARAMETER;
    return eu_hash(pData, (size_t)nDataLength, digest);
}

static int raw_out(eu_ctx *ctx, const uint8_t digest[EU_HASH_SIZE], void *ppszSign, void *ppSign, void *pnSignLength)
{
    const eu_key *key;
    int rc = eu_ctx_key(ctx, &key);
    if (rc)
        return rc;
    eu_buf sig;
    if ((rc = eu_key_sign_digest(key, digest, &sig)))
        return rc;
    return hand_out(&sig, ppszSign, ppSign, pnSignLength);
}

/*
 * Verifies a raw signature (base64 text or bytes) over digest against the certificate given
 * (pCert), or the one of the default context's key, and fills the signer's info.
 */
static int raw_verify(const void *pCert, int nCertLength, const uint8_t digest[EU_HASH_SIZE],
                      const char *pszSign, const void *pSign, int nSignLength, void *pSignInfo)
{
    eu_buf cert_bytes = { 0 };
    int rc;
    if (pCert) {
        rc = nCertLength > 0 ? eu_buf_put(&cert_bytes, pCert, (size_t)nCertLength) : EU_ERR_BAD_PARAMETER;
    } else {
        const eu_key *key;
        rc = eu_ctx_key(eu_ctx_get(NULL), &key);
        if (!rc)
            rc = eu_cert_build(key, &cert_bytes);
    }
    eu_cert cert;
    if (!rc && !(rc = eu_cert_parse(cert_bytes.data, cert_bytes.len, &cert))) {
        eu_buf sig;
        if (!(rc = eu_in_text_or_bytes(pszSign, pSign, nSignLength, &sig))) {
            rc = eu_cert_verify_digest(&cert, digest, sig.data, sig.len);
            eu_buf_free(&sig);
        }
        if (!rc && pSignInfo) {
            eu_fill_sign_info(pSignInfo, &cert, 0);
            EU_SIGN_INFO *info = pSignInfo;
            info->bTimeAvail = 0;
            memset(&info->time, 0, sizeof(info->time));
        }
        eu_cert_free(&cert);
    }
    eu_buf_free(&cert_bytes);
    return rc;
}

EU_EXPORT int EURawSignData(const void *pData, int nDataLength, char **ppszSign, void *ppSign, int *pnSignLength)
{
    uint8_t digest[EU_HASH_SIZE];
    int rc = digest_of(pData, nDataLength, digest);
    return rc ? rc : raw_out(eu_ctx_get(NULL), digest, ppszSign, ppSign, pnSignLength);
}

EU_EXPORT int EURawSignHash(const char *pszHash, const void *pHash, int nHashLength, char **ppszSign,
                            void *ppSign, int *pnSignLength)
{
    uint8_t digest[EU_HASH_SIZE];
    int rc = digest_in(pszHash, pHash, nHashLength, digest);
    return rc ? rc : raw_out(eu_ctx_get(NULL), digest, ppszSign, ppSign, pnSignLength);
}

EU_EXPORT int EURawSignFile(const char *pszFileName, const char *pszSignatureFileName)
{
    const eu_key *key;
    uint8_t digest[EU_HASH_SIZE];
    eu_buf sig;
    if (!pszSignatureFileName)
        return EU_ERR_BAD_PARAMETER;
    int rc = eu_ctx_key(eu_ctx_get(NULL), &key);
    if (!rc)
        rc = eu_hash_file(pszFileName, digest);
    if (!rc && !(rc = eu_key_sign_digest(key, digest, &sig))) {
        rc = eu_write_file(pszSignatureFileName, sig.data, sig.len);
        eu_buf_free(&sig);
    }
    return rc;
}

EU_EXPORT int EUCtxRawSignData(void *hCtx, const void *pData, int nDataLength, void *ppSign, int *pnSignLength)
{
    uint8_t digest[EU_HASH_SIZE];
    int rc = digest_of(pData, nDataLength, digest);
    return rc ? rc : raw_out(eu_ctx_get(hCtx), digest, NULL, ppSign, pnSignLength);
}

EU_EXPORT int EUCtxRawSignHash(void *hCtx, const void *pHash, int nHashLength, void *ppSign, int *pnSignLength)
{
    uint8_t digest[EU_HASH_SIZE];
    int rc = digest_in(NULL, pHash, nHashLength, digest);
    return rc ? rc : raw_out(eu_ctx_get(hCtx), digest, NULL, ppSign, pnSignLength);
}

EU_EXPORT int EURawVerifyData(const void *pData, int nDataLength, const char *pszSign, const void *pSign,
                              int nSignLength, void *pSignInfo)
{
    uint8_t digest[EU_HASH_SIZE];
    int rc = digest_of(pData, nDataLength, digest);
    return rc ? rc : raw_verify(NULL, 0, digest, pszSign, pSign, nSignLength, pSignInfo);
}

EU_EXPORT int EURawVerifyDataEx(const void *pCert, int nCertLength, const void *pData, int nDataLength,
                                const char *pszSign, const void *pSign, int nSignLength, void *pSignInfo)
{
    uint8_t digest[EU_HASH_SIZE];
    if (!pCert)
        return EU_ERR_BAD_PARAMETER;
    int rc = digest_of(pData, nDataLength, digest);
    return rc ? rc : raw_verify(pCert, nCertLength, digest, pszSign, pSign, nSignLength, pSignInfo);
}

EU_EXPORT int EURawVerifyHash(const char *pszHash, const void *pHash, int nHashLength, const char *pszSign,
                              const void *pSign, int nSignLength, void *pSignInfo)
{
    uint8_t digest[EU_HASH_SIZE];
    int rc = digest_in(pszHash, pHash, nHashLength, digest);
    return rc ? rc : raw_verify(NULL, 0, digest, pszSign, pSign, nSignLength, pSignInfo);
}

EU_EXPORT int EURawVerifyFile(const char *pszFileName, const char *pszSignatureFileName, void *pSignInfo)
{
    uint8_t digest[EU_HASH_SIZE];
    eu_buf sig;
    int rc = eu_hash_file(pszFileName, digest);
    if (!rc && !(rc = eu_read_file(pszSignatureFileName, &sig))) {
        rc = raw_verify(NULL, 0, digest, NULL, sig.data, (int)sig.len, pSignInfo);
        eu_buf_free(&sig);
    }
    return rc;
}

/* ---- verifying ------------------------------------------------------------------------------ */

/* As of pTime (the signing time when null), the certificate must be valid. */
static int check_time(const eu_cert *cert, const EU_SYSTEMTIME *pTime, int64_t sign_time)
{
    int64_t at = pTime ? eu_from_systemtime(pTime) : sign_time;
    return at < cert->not_before || at > cert->not_after ? EU_ERR_KEY_EXPIRED : EU_OK;
}

/* The expected signer's certificate must hold the key of the sign's certificate. */
static int check_signer(const eu_cert *cert, const void *pSigner, int nSignerLength)
{
    if (!pSigner || nSignerLength <= 0)
        return EU_ERR_BAD_PARAMETER;
    eu_cert expected;
    int rc = eu_cert_parse(pSigner, (size_t)nSignerLength, &expected);
    if (rc)
        return rc;
    if (expected.public_der.len != cert->public_der.len
        || memcmp(expected.public_der.p, cert->public_der.p, cert->public_der.len) != 0)
        rc = EU_ERR_BAD_SIGNATURE;
    eu_cert_free(&expected);
    return rc;
}

typedef struct {
    int on_time;                 /* check the time */
    const EU_SYSTEMTIME *time;   /* null: the signing time */
    int use_signer;              /* check the signer against signer */
    const void *signer;
    int signer_length;
} verify_checks;

static const verify_checks NO_CHECKS = { 0 };

/*
 * Verifies sign index of a container against data (pData; null: the data it holds) or a digest
 * (hash), runs the checks asked for and fills the signer's info; ppData takes the held data.
 */
static int verify(const eu_buf *signed_data, const void *pData, int nDataLength, const uint8_t *hash,
                  int index, const verify_checks *with, void *pSignInfo, void *ppData, void *pnDataLength)
{
    if (pData && nDataLength < 0)
        return EU_ERR_BAD_PARAMETER;
    eu_cert cert;
    int64_t time;
    eu_span held;
    int rc = eu_verify(signed_data->data, signed_data->len, pData, pData ? (size_t)nDataLength : 0, hash,
                       index, &cert, &time, &held);
    if (rc)
        return rc;
    if (with->on_time)
        rc = check_time(&cert, with->time, time);
    if (!rc && with->use_signer)
        rc = check_signer(&cert, with->signer, with->signer_length);
    if (!rc && (ppData || pnDataLength))
        rc = held.p ? eu_out_bytes(ppData, pnDataLength, held.p, held.len) : EU_ERR_NO_DATA;
    if (!rc)
        eu_fill_sign_info(pSignInfo, &cert, time);
    eu_cert_free(&cert);
    return rc;
}

/* The same, with the container given as base64 text or bytes. */
static int verify_in(const char *pszSign, const void *pSign, int nSignLength, const void *pData, int nDataLength,
                     const uint8_t *hash, int index, const verify_checks *with, void *pSignInfo, void *ppData,
                     void *pnDataLength)
{
    eu_buf signed_data;
    int rc = eu_in_text_or_bytes(pszSign, pSign, nSignLength, &signed_data);
    if (rc)
        return rc;
    rc = verify(&signed_data, pData, nDataLength, hash, index, with, pSignInfo, ppData, pnDataLength);
    eu_buf_free(&signed_data);
    return rc;
}

/* Against a digest given as base64 text or bytes. */
static int verify_hash(const char *pszHash, const void *pHash, int nHashLength, const char *pszSign,
                       const void *pSign, int nSignLength, int index, const verify_checks *with, void *pSignInfo)
{
    uint8_t digest[EU_HASH_SIZE];
    int rc = digest_in(pszHash, pHash, nHashLength, digest);
    return rc ? rc : verify_in(pszSign, pSign, nSignLength, NULL, 0, digest, index, with, pSignInfo, NULL, NULL);
}

static int verify_file(const char *pszFileName, const char *pszSignedFileName, int index, const verify_checks *with,
                       void *pSignInfo)
{
    eu_buf signed_data, data = { 0 };
    eu_signed sd;
    int rc = eu_read_file(pszSignedFileName, &signed_data);
    if (rc)
        return rc;
    if (!(rc = eu_signed_parse(signed_data.data, signed_data.len, &sd))) {
        if (sd.has_data) {
            int length = 0;
            rc = verify(&signed_data, NULL, 0, NULL, index, with, pSignInfo, &data.data, &length);
            data.len = (size_t)length;
            if (!rc && pszFileName && *pszFileName && (rc = eu_write_file(pszFileName, data.data, data.len)))
                eu_free_sign_info(pSignInfo);
        } else if (!(rc = eu_read_file(pszFileName, &data))) {
            rc = verify(&signed_data, data.data, (int)data.len, NULL, index, with, pSignInfo, NULL, NULL);
        }
    }
    eu_buf_free(&data);
    eu_buf_free(&signed_data);
    return rc;
}

static verify_checks on_time(const EU_SYSTEMTIME *pTime)
{
    verify_checks with = { 1, pTime, 0, NULL, 0 };
    return with;
}

static verify_checks with_params(const EU_SYSTEMTIME *pTime, const void *pSigner, int nSignerLength, int bUseSigner)
{
    verify_checks with = { 1, pTime, bUseSigner, pSigner, nSignerLength };
    return with;
}

/* ---- data and internal ----------------------------------------------------------------------- */

EU_EXPORT int EUVerifyData(const void *pData, int nDataLength, const char *pszSign, const void *pSign,
                           int nSignLength, void *pSignInfo)
{
    return verify_in(pszSign, pSign, nSignLength, pData, nDataLength, NULL, 0, &NO_CHECKS, pSignInfo, NULL, NULL);
}

EU_EXPORT int EUVerifyDataInternal(const char *pszSign, const void *pSign, int nSignLength, void *ppData,
                                   int *pnDataLength, void *pSignInfo)
{
    return verify_in(pszSign, pSign, nSignLength, NULL, 0, NULL, 0, &NO_CHECKS, pSignInfo, ppData, pnDataLength);
}

EU_EXPORT int EUVerifyDataSpecific(const void *pData, int nDataLength, int nIndex, const char *pszSign,
                                   const void *pSign, int nSignLength, void *pSignInfo)
{
    return verify_in(pszSign, pSign, nSignLength, pData, nDataLength, NULL, nIndex, &NO_CHECKS, pSignInfo, NULL, NULL);
}

EU_EXPORT int EUVerifyDataInternalSpecific(int nIndex, const char *pszSign, const void *pSign, int nSignLength,
                                           void *ppData, int *pnDataLength, void *pSignInfo)
{
    return verify_in(pszSign, pSign, nSignLength, NULL, 0, NULL, nIndex, &NO_CHECKS, pSignInfo, ppData, pnDataLength);
}

EU_EXPORT int EUVerifyDataOnTimeEx(const void *pData, int nDataLength, int nIndex, const char *pszSign,
                                   const void *pSign, int nSignLength, const EU_SYSTEMTIME *pTime, int bOffline,
                                   int bNoRevocationCheck, void *pSignInfo)
{
    verify_checks with = on_time(pTime);
    return verify_in(pszSign, pSign, nSignLength, pData, nDataLength, NULL, nIndex, &with, pSignInfo, NULL, NULL);
}

EU_EXPORT int EUVerifyDataInternalOnTimeEx(int nIndex, const char *pszSign, const void *pSign, int nSignLength,
                                           const EU_SYSTEMTIME *pTime, int bOffline, int bNoRevocationCheck,
                                           void *ppData, int *pnDataLength, void *pSignInfo)
{
    verify_checks with = on_time(pTime);
    return verify_in(pszSign, pSign, nSignLength, NULL, 0, NULL, nIndex, &with, pSignInfo, ppData, pnDataLength);
}

EU_EXPORT int EUVerifyDataWithParams(const void *pData, int nDataLength, int nIndex, const char *pszSign,
                                     const void *pSign, int nSignLength, const EU_SYSTEMTIME *pTime, int bOffline,
                                     int bNoRevocationCheck, const void *pSigner, int nSignerLength, int bUseSigner,
                                     void *pSignInfo)
{
    verify_checks with = with_params(pTime, pSigner, nSignerLength, bUseSigner);
    return verify_in(pszSign, pSign, nSignLength, pData, nDataLength, NULL, nIndex, &with, pSignInfo, NULL, NULL);
}

EU_EXPORT int EUVerifyDataInternalWithParams(int nIndex, const char *pszSign, const void *pSign, int nSignLength,
                                             const EU_SYSTEMTIME *pTime, int bOffline, int bNoRevocationCheck,
                                             const void *pSigner, int nSignerLength, int bUseSigner, void *ppData,
                                             int *pnDataLength, void *pSignInfo)
{
    verify_checks with = with_params(pTime, pSigner, nSignerLength, bUseSigner);
    return verify_in(pszSign, pSign, nSignLength, NULL, 0, NULL, nIndex, &with, pSignInfo, ppData, pnDataLength);
}

/* ---- hash -------------------------------------------------------------------------------------- */

EU_EXPORT int EUVerifyHash(const char *pszHash, const void *pHash, int nHashLength, const char *pszSign,
                           const void *pSign, int nSignLength, void *pSignInfo)
{
    return verify_hash(pszHash, pHash, nHashLength, pszSign, pSign, nSignLength, 0, &NO_CHECKS, pSignInfo);
}

EU_EXPORT int EUVerifyHashSpecific(const char *pszHash, const void *pHash, int nHashLength, int nIndex,
                                   const char *pszSign, const void *pSign, int nSignLength, void *pSignInfo)
{
    return verify_hash(pszHash, pHash, nHashLength, pszSign, pSign, nSignLength, nIndex, &NO_CHECKS, pSignInfo);
}

EU_EXPORT int EUVerifyHashOnTimeEx(const char *pszHash, const void *pHash, int nHashLength, int nIndex,
                                   const char *pszSign, const void *pSign, int nSignLength,
                                   const EU_SYSTEMTIME *pTime, int bOffline, int bNoRevocationCheck, void *pSignInfo)
{
    verify_checks with = on_time(pTime);
    return verify_hash(pszHash, pHash, nHashLength, pszSign, pSign, nSignLength, nIndex, &with, pSignInfo);
}

/* ---- files ------------------------------------------------------------------------------------- */

EU_EXPORT int EUVerifyFile(const char *pszFileName, const char *pszSignedFileName, void *pSignInfo)
{
    return verify_file(pszFileName, pszSignedFileName, 0, &NO_CHECKS, pSignInfo);
}

EU_EXPORT int EUVerifyFileSpecific(int nIndex, const char *pszFileName, const char *pszSignedFileName,
                                   void *pSignInfo)
{
    return verify_file(pszFileName, pszSignedFileName, nIndex, &NO_CHECKS, pSignInfo);
}

EU_EXPORT int EUVerifyFileOnTimeEx(int nIndex, const char *pszFileName, const char *pszSignedFileName,
                                   const EU_SYSTEMTIME *pTime, int bOffline, int bNoRevocationCheck, void *pSignInfo)
{
    verify_checks with = on_time(pTime);
    return verify_file(pszFileName, pszSignedFileName, nIndex, &with, pSignInfo);
}

/* ---- context forms ----------------------------------------------------------------------------- */

EU_EXPORT int EUCtxVerifyData(void *hCtx, const void *pData, int nDataLength, int nIndex, const void *pSign,
                              int nSignLength, void *pSignInfo)
{
    if (!eu_ctx_get(hCtx))
        return EU_ERR_BAD_HANDLE;
    return verify_in(NULL, pSign, nSignLength, pData, nDataLength, NULL, nIndex, &NO_CHECKS, pSignInfo, NULL, NULL);
}

EU_EXPORT int EUCtxVerifyDataInternal(void *hCtx, int nIndex, const void *pSign, int nSignLength, void *ppData,
                                      int *pnDataLength, void *pSignInfo)
{
    if (!eu_ctx_get(hCtx))
        return EU_ERR_BAD_HANDLE;
    return verify_in(NULL, pSign, nSignLength, NULL, 0, NULL, nIndex, &NO_CHECKS, pSignInfo, ppData, pnDataLength);
}

EU_EXPORT int EUCtxVerifyHashValue(void *hCtx, const void *pHash, int nHashLength, int nIndex, const void *pSign,
                                   int nSignLength, void *pSignInfo)
{
    if (!eu_ctx_get(hCtx))
        return EU_ERR_BAD_HANDLE;
    return verify_hash(NULL, pHash, nHashLength, NULL, pSign, nSignLength, nIndex, &NO_CHECKS, pSignInfo);
}

/* The signed file first, then the data file (written from the container when it holds the data). */
EU_EXPORT int EUCtxVerifyFile(void *hCtx, int nIndex, const char *pszSignedFileName, const char *pszFileName,
                              void *pSignInfo)
{
    if (!eu_ctx_get(hCtx))
        return EU_ERR_BAD_HANDLE;
    return verify_file(pszFileName, pszSignedFileName, nIndex, &NO_CHECKS, pSignInfo);
}

/* ---- verifying in steps ------------------------------------------------------------------------ */

static void verify_stream_clear(eu_ctx *ctx)
{
    eu_hash_abort(ctx->hash);
    ctx->hash = NULL;
    eu_buf_free(&ctx->pending);
    ctx->pending_index = 0;
}

static int verify_stream_begin(eu_ctx *ctx, const char *pszSign, const void *pSign, int nSignLength, int index,
                        const verify_checks *with)
{
    if (!ctx)
        return EU_ERR_BAD_HANDLE;
    eu_buf signed_data;
    eu_signed sd;
    int rc = eu_in_text_or_bytes(pszSign, pSign, nSignLength, &signed_data);
    if (rc)
        return rc;
    if (!(rc = eu_signed_parse(signed_data.data, signed_data.len, &sd)) && (index < 0 || index >= sd.count))
        rc = EU_ERR_BAD_INDEX;
    if (!rc && with->on_time) {
        eu_cert cert;
        if (!(rc = eu_cert_parse(sd.signers[index].cert.p, sd.signers[index].cert.len, &cert))) {
            rc = check_time(&cert, with->time, eu_span_i64(sd.signers[index].time));
            eu_cert_free(&cert);
        }
    }
    if (rc) {
        eu_buf_free(&signed_data);
        return rc;
    }
    verify_stream_clear(ctx);
    if (!(ctx->hash = eu_hash_begin())) {
        eu_buf_free(&signed_data);
        return EU_ERR_MEMORY;
    }
    ctx->pending = signed_data;
    ctx->pending_index = index;
    return EU_OK;
}

static int verify_stream_running(const eu_ctx *ctx)
{
    return ctx->hash && ctx->pending.len && ctx->pending_index >= 0;
}

static int verify_stream_update(eu_ctx *ctx, const void *pData, int nDataLength)
{
    if (!ctx)
        return EU_ERR_BAD_HANDLE;
    if (!verify_stream_running(ctx))
        return EU_ERR_BAD_STATE;
    if (!pData || nDataLength < 0)
        return EU_ERR_BAD_PARAMETER;
    return eu_hash_update(ctx->hash, pData, (size_t)nDataLength);
}

/* Verifies the sign against the data that came and ends the stream, whatever the outcome. */
static int verify_stream_end(eu_ctx *ctx, void *pSignInfo)
{
    if (!ctx)
        return EU_ERR_BAD_HANDLE;
    if (!verify_stream_running(ctx))
        return EU_ERR_BAD_STATE;
    uint8_t digest[EU_HASH_SIZE];
    int rc = eu_hash_end(ctx->hash, digest);
    ctx->hash = NULL;
    if (!rc)
        rc = verify(&ctx->pending, NULL, 0, digest, ctx->pending_index, &NO_CHECKS, pSignInfo, NULL, NULL);
    verify_stream_clear(ctx);
    return rc;
}

EU_EXPORT int EUVerifyDataBegin(const char *pszSign, const void *pSign, int nSignLength)
{
    return verify_stream_begin(eu_ctx_get(NULL), pszSign, pSign, nSignLength, 0, &NO_CHECKS);
}

EU_EXPORT int EUVerifyDataSpecificBegin(int nIndex, const char *pszSign, const void *pSign, int nSignLength)
{
    return verify_stream_begin(eu_ctx_get(NULL), pszSign, pSign, nSignLength, nIndex, &NO_CHECKS);
}

EU_EXPORT int EUVerifyDataOnTimeBeginEx(int nIndex, const char *pszSign, const void *pSign, int nSignLength,
                                        const EU_SYSTEMTIME *pTime, int bOffline, int bNoRevocationCheck)
{
    verify_checks with = on_time(pTime);
    return verify_stream_begin(eu_ctx_get(NULL), pszSign, pSign, nSignLength, nIndex, &with);
}

EU_EXPORT int EUVerifyDataContinue(const void *pData, int nDataLength)
{
    return verify_stream_update(eu_ctx_get(NULL), pData, nDataLength);
}

EU_EXPORT int EUVerifyDataEnd(void *pSignInfo)
{
    return verify_stream_end(eu_ctx_get(NULL), pSignInfo);
}

EU_EXPORT int EUVerifyDataBeginCtx(const char *pszSign, const void *pSign, int nSignLength, void **phCtx)
{
    if (!phCtx)
        return EU_ERR_BAD_PARAMETER;
    eu_ctx *ctx = eu_ctx_new();
    if (!ctx)
        return EU_ERR_MEMORY;
    int rc = verify_stream_begin(ctx, pszSign, pSign, nSignLength, 0, &NO_CHECKS);
    if (rc) {
        eu_ctx_free(ctx);
        return rc;
    }
    *phCtx = ctx;
    return EU_OK;
}

EU_EXPORT int EUVerifyDataContinueCtx(void *hCtx, const void *pData, int nDataLength)
{
    return verify_stream_update(eu_ctx_get(hCtx), pData, nDataLength);
}

EU_EXPORT int EUVerifyDataEndCtx(void *hCtx, void *pSignInfo)
{
    return verify_stream_end(eu_ctx_get(hCtx), pSignInfo);
}
