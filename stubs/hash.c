/*
 * STAND-IN of the native signing library (see eusign.h): hashing, hash handles, signing and
 * verifying a hash handle's digest, and the base64 calls.
 *
 * - The stand-in has one digest, SHA-256. The algorithm numbers of the context calls choose
 *   nothing. "With parameters" means with a certificate the digest is meant for: it must be one of
 *   ours (EU_ERR_BAD_FORMAT otherwise); a P-256 key's digest is SHA-256, so it adds no choice.
 * - A digest comes back as its 32 bytes, or as base64 text when the caller asks for text.
 * - Data absent (a null pointer) is EU_ERR_BAD_PARAMETER; empty data has a digest like any other.
 * - The non-context stream (EUHashDataBeginWithParams, EUHashDataContinue, EUHashDataEnd) is one
 *   per process, kept here; a continue with none running starts it.
 * - A hash handle is an eu_ctx of its own (freed by EUCtxFreeHash, which frees any handle of
 *   ours): its hash field is the running digest and pending_index is HASH_SESSION; the end call
 *   finishes it into pending (32 bytes), where the digest stays for EUCtxSignHash and
 *   EUCtxVerifyHash until the handle is freed.
 */
#include "eusign.h"

#include <stdlib.h>
#include <string.h>

/* Marks a context whose stream is a hash (sign.c uses -1 and the sign index). */
#define HASH_SESSION (-2)

static eu_hash_state *stream;

/* The certificate of the "with parameters" forms: required, or optional when absent. */
static int check_params(const void *pCert, int nCertLength, int optional)
{
    if (!pCert || nCertLength <= 0)
        return optional ? EU_OK : EU_ERR_BAD_PARAMETER;
    eu_cert cert;
    int rc = eu_cert_parse(pCert, (size_t)nCertLength, &cert);
    if (!rc)
        eu_cert_free(&cert);
    return rc;
}

static int hash_data(const void *pData, int nDataLength, uint8_t digest[EU_HASH_SIZE])
{
    if (!pData || nDataLength < 0)
        return EU_ERR_BAD_PARAMETER;
    return eu_hash(pData, (size_t)nDataLength, digest);
}

/* ---- one-shot digests ---------------------------------------------------------------------- */

EU_EXPORT int EUHashData(const void *pData, int nDataLength, char **ppszHash, void *ppHash, int *pnHashLength)
{
    uint8_t digest[EU_HASH_SIZE];
    int rc = hash_data(pData, nDataLength, digest);
    return rc ? rc : eu_out_text_or_bytes(ppszHash, ppHash, pnHashLength, digest, EU_HASH_SIZE);
}

EU_EXPORT int EUHashFile(const char *pszFileName, char **ppszHash, void *ppHash, int *pnHashLength)
{
    uint8_t digest[EU_HASH_SIZE];
    int rc = eu_hash_file(pszFileName, digest);
    return rc ? rc : eu_out_text_or_bytes(ppszHash, ppHash, pnHashLength, digest, EU_HASH_SIZE);
}

EU_EXPORT int EUHashDataWithParams(const void *pCert, int nCertLength, const void *pData, int nDataLength,
                                   char **ppszHash, void *ppHash, int *pnHashLength)
{
    uint8_t digest[EU_HASH_SIZE];
    int rc = check_params(pCert, nCertLength, 0);
    if (!rc)
        rc = hash_data(pData, nDataLength, digest);
    return rc ? rc : eu_out_text_or_bytes(ppszHash, ppHash, pnHashLength, digest, EU_HASH_SIZE);
}

EU_EXPORT int EUHashFileWithParams(const void *pCert, int nCertLength, const char *pszFileName,
                                   char **ppszHash, void *ppHash, int *pnHashLength)
{
    uint8_t digest[EU_HASH_SIZE];
    int rc = check_params(pCert, nCertLength, 0);
    if (!rc)
        rc = eu_hash_file(pszFileName, digest);
    return rc ? rc : eu_out_text_or_bytes(ppszHash, ppHash, pnHashLength, digest, EU_HASH_SIZE);
}

EU_EXPORT int EUCtxHashData(void *hCtx, int nAlgorithm, const void *pCert, int nCertLength,
                            const void *pData, int nDataLength, void *ppHash, int *pnHashLength)
{
    uint8_t digest[EU_HASH_SIZE];
    if (!eu_ctx_get(hCtx))
        return EU_ERR_BAD_HANDLE;
    int rc = check_params(pCert, nCertLength, 1);
    if (!rc)
        rc = hash_data(pData, nDataLength, digest);
    return rc ? rc : eu_out_bytes(ppHash, pnHashLength, digest, EU_HASH_SIZE);
}

EU_EXPORT int EUCtxHashFile(void *hCtx, int nAlgorithm, const void *pCert, int nCertLength,
                            const char *pszFileName, void *ppHash, int *pnHashLength)
{
    uint8_t digest[EU_HASH_SIZE];
    if (!eu_ctx_get(hCtx))
        return EU_ERR_BAD_HANDLE;
    int rc = check_params(pCert, nCertLength, 1);
    if (!rc)
        rc = eu_hash_file(pszFileName, digest);
    return rc ? rc : eu_out_bytes(ppHash, pnHashLength, digest, EU_HASH_SIZE);
}

/* ---- the non-context stream ---------------------------------------------------------------- */

/* Starts the stream again, dropping one left unfinished. */
EU_EXPORT int EUHashDataBeginWithParams(const void *pCert, int nCertLength)
{
    int rc = check_params(pCert, nCertLength, 0);
    if (rc)
        return rc;
    eu_hash_abort(stream);
    stream = eu_hash_begin();
    return stream ? EU_OK : EU_ERR_MEMORY;
}

EU_EXPORT int EUHashDataContinue(const void *pData, int nDataLength)
{
    if (!pData || nDataLength < 0)
        return EU_ERR_BAD_PARAMETER;
    if (!stream && !(stream = eu_hash_begin()))
        return EU_ERR_MEMORY;
    return eu_hash_update(stream, pData, (size_t)nDataLength);
}

EU_EXPORT int EUHashDataEnd(char **ppszHash, void *ppHash, int *pnHashLength)
{
    uint8_t digest[EU_HASH_SIZE];
    int rc = eu_hash_end(stream, digest);
    stream = NULL;
    return rc ? rc : eu_out_text_or_bytes(ppszHash, ppHash, pnHashLength, digest, EU_HASH_SIZE);
}

/* ---- hash handles ---------------------------------------------------------------------------- */

/* A new hash handle, its digest running. */
static int handle_new(void **phHash)
{
    if (!phHash)
        return EU_ERR_BAD_PARAMETER;
    eu_ctx *ctx = eu_ctx_new();
    if (!ctx)
        return EU_ERR_MEMORY;
    if (!(ctx->hash = eu_hash_begin())) {
        eu_ctx_free(ctx);
        return EU_ERR_MEMORY;
    }
    ctx->pending_index = HASH_SESSION;
    *phHash = ctx;
    return EU_OK;
}

static int handle_update(eu_ctx *ctx, const void *pData, int nDataLength)
{
    if (!ctx)
        return EU_ERR_BAD_HANDLE;
    if (!ctx->hash || ctx->pending_index != HASH_SESSION)
        return EU_ERR_BAD_STATE;
    if (!pData || nDataLength < 0)
        return EU_ERR_BAD_PARAMETER;
    return eu_hash_update(ctx->hash, pData, (size_t)nDataLength);
}

/* The handle's digest: its running digest is finished into pending, where it stays. */
int eu_hash_handle_digest(void *hHash, uint8_t digest[EU_HASH_SIZE])
{
    eu_ctx *ctx = hHash ? eu_ctx_get(hHash) : NULL;
    if (!ctx)
        return EU_ERR_BAD_HANDLE;
    if (ctx->pending_index != HASH_SESSION || (!ctx->hash && ctx->pending.len != EU_HASH_SIZE))
        return EU_ERR_BAD_STATE;
    if (ctx->hash) {
        int rc = eu_hash_end(ctx->hash, digest);
        ctx->hash = NULL;
        if (rc)
            return rc;
        eu_buf_free(&ctx->pending);
        if ((rc = eu_buf_put(&ctx->pending, digest, EU_HASH_SIZE)))
            return rc;
    }
    memcpy(digest, ctx->pending.data, EU_HASH_SIZE);
    return EU_OK;
}

EU_EXPORT int EUHashDataBeginWithParamsCtx(const void *pCert, int nCertLength, void **phHash)
{
    int rc = check_params(pCert, nCertLength, 0);
    return rc ? rc : handle_new(phHash);
}

/* Takes the handle by address: a null one is made here and handed back. */
EU_EXPORT int EUHashDataContinueCtx(void **phHash, const void *pData, int nDataLength)
{
    if (!phHash)
        return EU_ERR_BAD_PARAMETER;
    if (*phHash)
        return handle_update(eu_ctx_get(*phHash), pData, nDataLength);
    void *handle;
    int rc = handle_new(&handle);
    if (!rc && (rc = handle_update(handle, pData, nDataLength)))
        eu_ctx_free(handle);
    if (!rc)
        *phHash = handle;
    return rc;
}

EU_EXPORT int EUHashDataEndCtx(void *hHash, char **ppszHash, void *ppHash, int *pnHashLength)
{
    uint8_t digest[EU_HASH_SIZE];
    int rc = eu_hash_handle_digest(hHash, digest);
    return rc ? rc : eu_out_text_or_bytes(ppszHash, ppHash, pnHashLength, digest, EU_HASH_SIZE);
}

EU_EXPORT int EUCtxHashDataBegin(void *hCtx, int nAlgorithm, const void *pCert, int nCertLength, void **phHash)
{
    if (!eu_ctx_get(hCtx))
        return EU_ERR_BAD_HANDLE;
    int rc = check_params(pCert, nCertLength, 1);
    return rc ? rc : handle_new(phHash);
}

EU_EXPORT int EUCtxHashDataContinue(void *hHash, const void *pData, int nDataLength)
{
    return handle_update(hHash ? eu_ctx_get(hHash) : NULL, pData, nDataLength);
}

EU_EXPORT int EUCtxHashDataEnd(void *hHash, void *ppHash, int *pnHashLength)
{
    uint8_t digest[EU_HASH_SIZE];
    int rc = eu_hash_handle_digest(hHash, digest);
    return rc ? rc : eu_out_bytes(ppHash, pnHashLength, digest, EU_HASH_SIZE);
}

/* Frees any handle of ours that a call made: a hash handle, a stream's or a key's. */
EU_EXPORT int EUCtxFreeHash(void *hHash)
{
    eu_ctx *ctx = hHash ? eu_ctx_get(hHash) : NULL;
    if (!ctx)
        return EU_ERR_BAD_HANDLE;
    eu_ctx_free(ctx);
    return EU_OK;
}

/* ---- signing and verifying a hash handle's digest ------------------------------------------ */

/* Signs the digest of hHash with the key of hCtx into a new external container. The stand-in's
 * containers always carry the signer's certificate, so the flag adds nothing. */
EU_EXPORT int EUCtxSignHash(void *hCtx, int nAlgorithm, void *hHash, int bAddCertificate,
                            void *ppSign, int *pnSignLength)
{
    const eu_key *key;
    uint8_t digest[EU_HASH_SIZE];
    int rc = eu_ctx_key(eu_ctx_get(hCtx), &key);
    if (!rc)
        rc = eu_hash_handle_digest(hHash, digest);
    if (rc)
        return rc;
    eu_buf signed_data;
    if ((rc = eu_sign_hash(key, digest, &signed_data)))
        return rc;
    rc = eu_out_bytes(ppSign, pnSignLength, signed_data.data, signed_data.len);
    eu_buf_free(&signed_data);
    return rc;
}

/* Verifies sign nIndex of a container against the digest of the hash handle hHash. */
EU_EXPORT int EUCtxVerifyHash(void *hHash, int nIndex, const void *pSign, int nSignLength, void *pSignInfo)
{
    uint8_t digest[EU_HASH_SIZE];
    int rc = eu_hash_handle_digest(hHash, digest);
    if (rc)
        return rc;
    if (!pSign || nSignLength <= 0)
        return EU_ERR_BAD_PARAMETER;
    eu_cert cert;
    int64_t time;
    if ((rc = eu_verify(pSign, (size_t)nSignLength, NULL, 0, digest, nIndex, &cert, &time, NULL)))
        return rc;
    eu_fill_sign_info(pSignInfo, &cert, time);
    eu_cert_free(&cert);
    return EU_OK;
}

/* ---- base64 ------------------------------------------------------------------------------------ */

EU_EXPORT int EUBASE64Encode(const void *pData, int nDataLength, char **ppszText)
{
    if (!pData || nDataLength < 0 || !ppszText)
        return EU_ERR_BAD_PARAMETER;
    return eu_base64_encode(pData, (size_t)nDataLength, ppszText);
}

EU_EXPORT int EUBASE64Decode(const char *pszText, void *ppData, int *pnDataLength)
{
    if (!pszText)
        return EU_ERR_BAD_PARAMETER;
    eu_buf data;
    int rc = eu_base64_decode(pszText, &data);
    if (!rc)
        rc = eu_out_bytes(ppData, pnDataLength, data.data, data.len);
    eu_buf_free(&data);
    return rc;
}
