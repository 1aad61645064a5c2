/*
 * STAND-IN of the native signing library (see eusign.h): reading signed data and building it in
 * steps, on the core's "EUSTUBSD" containers.
 *
 * Our additions to the container format (eu_signed_parse skips them):
 * - in a SIGN group: 'UATR' an unsigned attribute (fields 'OID_' its name, 'VALU' its value) and
 *   'VALD' validation data (fields 'FLAG' 4 bytes, 'ATTR' an attribute blob, see below); the
 *   signature covers neither.
 * - at the top: 'CERT' a certificate that the container carries besides its signers' (an empty
 *   sign made with a certificate), and 'OLDF', which marks a container in the old format. No call
 *   of the stand-in builds an old-format container: ours are never old, such a mark is only read.
 * A signer made alone is the magic "EUSTUBSG" followed by one SIGN group's fields; a signer begun
 * and not yet ended lacks its 'SIGV'. An attribute blob (CA certificates or revocation info) is
 * the magic "EUSTUBAT", 'KIND' its name as text and one 'ITEM' per value: the value itself, or its
 * SHA-256 digest in the blob of references.
 *
 * Sign types (EUGetSignType): 1 basic (certificate, digest, time, signature), 2 with unsigned
 * attributes, 3 with validation data. A container is "already signed" when it holds a sign by the
 * key read into the context. The context calls' nFlags (the algorithm) and add-certificate flags
 * are accepted as they come: the stand-in has one algorithm, and a sign of it always carries its
 * certificate, the core's format needs it.
 */
#include "eusign.h"

#include <stdio.h>
#include <stdlib.h>
#include <string.h>

#define SIGNED_MAGIC "EUSTUBSD"
#define SIGNER_MAGIC "EUSTUBSG"
#define ATTR_MAGIC "EUSTUBAT"

enum { SIGN_TYPE_BASIC = 1, SIGN_TYPE_ATTRIBUTES = 2, SIGN_TYPE_VALIDATION = 3 };

/* ---- containers ------------------------------------------------------------------------------ */

/* A container read into memory: its bytes and what the core parsed of them. */
typedef struct {
    eu_buf bytes;
    eu_signed sd;
} container;

static int container_parse(container *c)
{
    int rc = eu_signed_parse(c->bytes.data, c->bytes.len, &c->sd);
    if (rc)
        eu_buf_free(&c->bytes);
    return rc;
}

/* From base64 text or bytes, or (from_file) from the file that text names. */
static int container_from(int from_file, const char *text, const void *data, int len, container *c)
{
    memset(c, 0, sizeof(*c));
    int rc = from_file ? eu_read_file(text, &c->bytes) : eu_in_text_or_bytes(text, data, len, &c->bytes);
    return rc ? rc : container_parse(c);
}

static void container_free(container *c)
{
    eu_buf_free(&c->bytes);
}

static eu_span container_fields(const container *c)
{
    return (eu_span){ c->bytes.data + 8, c->bytes.len - 8 };
}

static int container_signer(const container *c, int index, const eu_signer **s)
{
    if (index < 0 || index >= c->sd.count)
        return EU_ERR_BAD_INDEX;
    *s = &c->sd.signers[index];
    return EU_OK;
}

/* The next field of a run of TLV fields; 0 at the end. */
static int tlv_next(eu_span all, size_t *at, char tag[4], eu_span *value)
{
    if (*at + 8 > all.len)
        return 0;
    const uint8_t *p = all.p + *at;
    uint32_t len = p[4] | (p[5] << 8) | (p[6] << 16) | ((uint32_t)p[7] << 24);
    if (len > all.len - *at - 8)
        return 0;
    memcpy(tag, p, 4);
    *value = (eu_span){ p + 8, len };
    *at += 8 + len;
    return 1;
}

/* A container with data (NULL: none) and the groups given, keeping the other fields of c's top. */
static int container_build(const container *c, const uint8_t *data, size_t len, const eu_span *groups,
                           int count, eu_buf *out)
{
    int rc = eu_signed_build(data, len, groups, count, out);
    if (rc || !c)
        return rc;
    eu_span all = container_fields(c), value;
    char tag[4];
    for (size_t at = 0; !rc && tlv_next(all, &at, tag, &value);)
        if (memcmp(tag, "DATA", 4) != 0 && memcmp(tag, "SIGN", 4) != 0)
            rc = eu_buf_field(out, tag, value.p, value.len);
    if (rc)
        eu_buf_free(out);
    return rc;
}

/* c with one more SIGN group, holding keep (NULL: no data). */
static int container_append(const container *c, const uint8_t *keep, size_t klen, eu_span group, eu_buf *out)
{
    eu_span groups[EU_MAX_SIGNERS];
    if (c->sd.count >= EU_MAX_SIGNERS)
        return EU_ERR_NOT_SUPPORTED;
    for (int i = 0; i < c->sd.count; i++)
        groups[i] = c->sd.signers[i].all;
    groups[c->sd.count] = group;
    return container_build(c, keep, klen, groups, c->sd.count + 1, out);
}

static const uint8_t *held(const container *c)
{
    return c->sd.has_data ? c->sd.data.p : NULL;
}

/*
 * The digest that a new sign of c covers: the hash given, else the digest of the data given, else
 * of the data c holds (EU_ERR_NO_DATA when there is none). It must agree with the data given and
 * held and with every sign of c (EU_ERR_BAD_HASH).
 */
static int container_digest(const container *c, const uint8_t *data, size_t len, const uint8_t *hash,
                            uint8_t out[EU_HASH_SIZE])
{
    uint8_t check[EU_HASH_SIZE];
    if (hash)
        memcpy(out, hash, EU_HASH_SIZE);
    else if (data)
        eu_hash(data, len, out);
    else if (c->sd.has_data)
        eu_hash(c->sd.data.p, c->sd.data.len, out);
    else
        return EU_ERR_NO_DATA;
    if (hash && data) {
        eu_hash(data, len, check);
        if (memcmp(check, out, EU_HASH_SIZE) != 0)
            return EU_ERR_BAD_HASH;
    }
    if (c->sd.has_data) {
        eu_hash(c->sd.data.p, c->sd.data.len, check);
        if (memcmp(check, out, EU_HASH_SIZE) != 0)
            return EU_ERR_BAD_HASH;
    }
    for (int i = 0; i < c->sd.count; i++) {
        const eu_signer *s = &c->sd.signers[i];
        if (s->hash.len != EU_HASH_SIZE || memcmp(s->hash.p, out, EU_HASH_SIZE) != 0)
            return EU_ERR_BAD_HASH;
    }
    return EU_OK;
}

/* Hands a container out as text or bytes, or writes it to a file when path is given. */
static int container_out(eu_buf *built, const char *path, char **ppszText, void *ppData, int *pnLength)
{
    int rc = path ? eu_write_file(path, built->data, built->len)
                  : eu_out_text_or_bytes(ppszText, ppData, pnLength, built->data, built->len);
    eu_buf_free(built);
    return rc;
}

/* ---- keys and certificates ------------------------------------------------------------------- */

static int ctx_key(void *hCtx, const eu_key **key)
{
    return eu_ctx_key(eu_ctx_get(hCtx), key);
}

/* Whether c holds a sign by key: a sign whose certificate holds the key's public key. */
static int signed_by(const container *c, const eu_key *key, int *found)
{
    eu_buf own;
    eu_cert mine;
    *found = 0;
    int rc = eu_key_cert(key, &own, &mine);
    if (rc)
        return rc;
    for (int i = 0; i < c->sd.count && !*found; i++) {
        eu_cert theirs;
        const eu_signer *s = &c->sd.signers[i];
        if (eu_cert_parse(s->cert.p, s->cert.len, &theirs) != EU_OK)
            continue;
        *found = theirs.public_der.len == mine.public_der.len
                 && memcmp(theirs.public_der.p, mine.public_der.p, mine.public_der.len) == 0;
        eu_cert_free(&theirs);
    }
    eu_cert_free(&mine);
    eu_buf_free(&own);
    return rc;
}

/* ---- reading signed data --------------------------------------------------------------------- */

static int signs_count(int from_file, const char *text, const void *data, int len, int *pnCount)
{
    container c;
    int rc = container_from(from_file, text, data, len, &c);
    if (!rc) {
        eu_out_int(pnCount, c.sd.count);
        container_free(&c);
    }
    return rc;
}

EU_EXPORT int EUGetSignsCount(const char *pszSign, const void *pSign, int nSignLength, int *pnCount)
{
    return signs_count(0, pszSign, pSign, nSignLength, pnCount);
}

EU_EXPORT int EUGetFileSignsCount(const char *pszFileName, int *pnCount)
{
    return signs_count(1, pszFileName, NULL, 0, pnCount);
}

EU_EXPORT int EUCtxGetSignsCount(void *hCtx, const void *pSign, int nSignLength, int *pnCount)
{
    return eu_ctx_get(hCtx) ? signs_count(0, NULL, pSign, nSignLength, pnCount) : EU_ERR_BAD_HANDLE;
}

EU_EXPORT int EUCtxGetFileSignsCount(void *hCtx, const char *pszFileName, int *pnCount)
{
    return eu_ctx_get(hCtx) ? signs_count(1, pszFileName, NULL, 0, pnCount) : EU_ERR_BAD_HANDLE;
}

/* What the reading calls below hand out of one sign. */
enum { READ_INFO, READ_CERT, READ_TYPE, READ_TIME, READ_HASH };

static int read_sign(int what, int from_file, const char *text, const void *data, int len, int index,
                     void *ppOut, void *ppData, int *pnLength)
{
    container c;
    const eu_signer *s;
    int rc = container_from(from_file, text, data, len, &c);
    if (rc)
        return rc;
    if (!(rc = container_signer(&c, index, &s))) {
        EU_TIME_INFO *time;
        int type = SIGN_TYPE_BASIC;
        eu_span field;
        switch (what) {
        case READ_INFO:
            rc = eu_out_cert_info(s->cert, ppOut, ppData, pnLength);
            break;
        case READ_CERT:
            rc = eu_out_text_or_bytes(ppOut, ppData, pnLength, s->cert.p, s->cert.len);
            break;
        case READ_TYPE:
            if (eu_tlv_find(s->all, "VALD", 0, &field) == EU_OK)
                type = SIGN_TYPE_VALIDATION;
            else if (eu_tlv_find(s->all, "UATR", 0, &field) == EU_OK)
                type = SIGN_TYPE_ATTRIBUTES;
            eu_out_int(ppOut, type);
            break;
        case READ_TIME:
            if (!(time = eu_time_info(eu_span_i64(s->time))))
                rc = EU_ERR_MEMORY;
            else if (ppOut)
                *(EU_TIME_INFO **)ppOut = time;
            else
                free(time);
            break;
        default:
            rc = eu_out_text_or_bytes(ppOut, ppData, pnLength, s->hash.p, s->hash.len);
        }
    }
    container_free(&c);
    return rc;
}

EU_EXPORT int EUGetSignerInfo(int nIndex, const char *pszSign, const void *pSign, int nSignLength,
                              void *ppInfo, void *ppCertificate, int *pnCertificateLength)
{
    return read_sign(READ_INFO, 0, pszSign, pSign, nSignLength, nIndex, ppInfo, ppCertificate, pnCertificateLength);
}

EU_EXPORT int EUGetFileSignerInfo(int nIndex, const char *pszFileName, void *ppInfo, void *ppCertificate,
                                  int *pnCertificateLength)
{
    return read_sign(READ_INFO, 1, pszFileName, NULL, 0, nIndex, ppInfo, ppCertificate, pnCertificateLength);
}

EU_EXPORT int EUCtxGetSignerInfo(void *hCtx, int nIndex, const void *pSign, int nSignLength, void *ppInfo,
                                 void *ppCertificate, int *pnCertificateLength)
{
    if (!eu_ctx_get(hCtx))
        return EU_ERR_BAD_HANDLE;
    return read_sign(READ_INFO, 0, NULL, pSign, nSignLength, nIndex, ppInfo, ppCertificate, pnCertificateLength);
}

EU_EXPORT int EUCtxGetFileSignerInfo(void *hCtx, int nIndex, const char *pszFileName, void *ppInfo,
                                     void *ppCertificate, int *pnCertificateLength)
{
    if (!eu_ctx_get(hCtx))
        return EU_ERR_BAD_HANDLE;
    return read_sign(READ_INFO, 1, pszFileName, NULL, 0, nIndex, ppInfo, ppCertificate, pnCertificateLength);
}

EU_EXPORT int EUGetSigner(int nIndex, const char *pszSign, const void *pSign, int nSignLength,
                          char **ppszCertificate, void *ppCertificate, int *pnCertificateLength)
{
    return read_sign(READ_CERT, 0, pszSign, pSign, nSignLength, nIndex, ppszCertificate, ppCertificate, pnCertificateLength);
}

EU_EXPORT int EUGetFileSigner(int nIndex, const char *pszFileName, char **ppszCertificate, void *ppCertificate,
                              int *pnCertificateLength)
{
    return read_sign(READ_CERT, 1, pszFileName, NULL, 0, nIndex, ppszCertificate, ppCertificate, pnCertificateLength);
}

EU_EXPORT int EUGetSignType(int nIndex, const char *pszSign, const void *pSign, int nSignLength, int *pnType)
{
    return read_sign(READ_TYPE, 0, pszSign, pSign, nSignLength, nIndex, pnType, NULL, NULL);
}

EU_EXPORT int EUGetFileSignType(int nIndex, const char *pszFileName, int *pnType)
{
    return read_sign(READ_TYPE, 1, pszFileName, NULL, 0, nIndex, pnType, NULL, NULL);
}

EU_EXPORT int EUGetSignTimeInfo(int nIndex, const char *pszSign, const void *pSign, int nSignLength, void *ppTimeInfo)
{
    return read_sign(READ_TIME, 0, pszSign, pSign, nSignLength, nIndex, ppTimeInfo, NULL, NULL);
}

EU_EXPORT int EUGetFileSignTimeInfo(int nIndex, const char *pszFileName, void *ppTimeInfo)
{
    return read_sign(READ_TIME, 1, pszFileName, NULL, 0, nIndex, ppTimeInfo, NULL, NULL);
}

EU_EXPORT int EUGetDataHashFromSignedData(int nIndex, const char *pszSign, const void *pSign, int nSignLength,
                                          char **ppszHash, void *ppHash, int *pnHashLength)
{
    return read_sign(READ_HASH, 0, pszSign, pSign, nSignLength, nIndex, ppszHash, ppHash, pnHashLength);
}

EU_EXPORT int EUGetDataHashFromSignedFile(int nIndex, const char *pszFileName, char **ppszHash, void *ppHash,
                                          int *pnHashLength)
{
    return read_sign(READ_HASH, 1, pszFileName, NULL, 0, nIndex, ppszHash, ppHash, pnHashLength);
}

/* The certificates a container holds: those it carries, then each sign's, by index. */
EU_EXPORT int EUGetCertificateFromSignedData(int nIndex, const char *pszSign, const void *pSign, int nSignLength,
                                             void *ppInfo, void *ppCertificate, int *pnCertificateLength)
{
    container c;
    int rc = container_from(0, pszSign, pSign, nSignLength, &c);
    if (rc)
        return rc;
    eu_span cert;
    int carried = eu_tlv_count(container_fields(&c), "CERT");
    if (nIndex >= 0 && nIndex < carried)
        rc = eu_tlv_find(container_fields(&c), "CERT", nIndex, &cert);
    else if (nIndex >= carried && nIndex - carried < c.sd.count)
        cert = c.sd.signers[nIndex - carried].cert;
    else
        rc = EU_ERR_BAD_INDEX;
    if (!rc)
        rc = eu_out_cert_info(cert, ppInfo, ppCertificate, pnCertificateLength);
    container_free(&c);
    return rc;
}

/* Whether the container holds a sign by the context's key. */
static int already_signed(void *hCtx, int from_file, const char *text, const void *data, int len, int *pbSigned)
{
    const eu_key *key;
    container c;
    int found = 0;
    int rc = ctx_key(hCtx, &key);
    if (!rc && !(rc = container_from(from_file, text, data, len, &c))) {
        rc = signed_by(&c, key, &found);
        container_free(&c);
    }
    if (!rc)
        eu_out_int(pbSigned, found);
    return rc;
}

EU_EXPORT int EUIsAlreadySigned(const char *pszSign, const void *pSign, int nSignLength, int *pbSigned)
{
    return already_signed(NULL, 0, pszSign, pSign, nSignLength, pbSigned);
}

EU_EXPORT int EUIsFileAlreadySigned(const char *pszFileName, int *pbSigned)
{
    return already_signed(NULL, 1, pszFileName, NULL, 0, pbSigned);
}

EU_EXPORT int EUCtxIsAlreadySigned(void *hCtx, int nFlags, const void *pSign, int nSignLength, int *pbSigned)
{
    return already_signed(hCtx, 0, NULL, pSign, nSignLength, pbSigned);
}

EU_EXPORT int EUCtxIsFileAlreadySigned(void *hCtx, int nFlags, const char *pszFileName, int *pbSigned)
{
    return already_signed(hCtx, 1, pszFileName, NULL, 0, pbSigned);
}

static int old_format(int from_file, const char *text, const void *data, int len, int *pbOld)
{
    container c;
    eu_span mark;
    int rc = container_from(from_file, text, data, len, &c);
    if (!rc) {
        eu_out_int(pbOld, eu_tlv_find(container_fields(&c), "OLDF", 0, &mark) == EU_OK);
        container_free(&c);
    }
    return rc;
}

EU_EXPORT int EUIsOldFormatSign(const char *pszSign, const void *pSign, int nSignLength, int *pbOld)
{
    return old_format(0, pszSign, pSign, nSignLength, pbOld);
}

EU_EXPORT int EUIsOldFormatSignFile(const char *pszFileName, int *pbOld)
{
    return old_format(1, pszFileName, NULL, 0, pbOld);
}

/* The answer is the result: 1 when the file holds signed data of ours, else 0. */
EU_EXPORT int EUIsSignedFile(const char *pszFileName)
{
    container c;
    if (container_from(1, pszFileName, NULL, 0, &c))
        return 0;
    container_free(&c);
    return 1;
}

/* The data a container holds: as bytes, into a file, or only whether it is there. */
static int held_data(void *hCtx, int from_file, const char *source, const void *data, int len,
                     const char *pszDataFile, void *ppData, int *pnLength, int *pbAvailable)
{
    container c;
    if (!eu_ctx_get(hCtx))
        return EU_ERR_BAD_HANDLE;
    int rc = container_from(from_file, source, data, len, &c);
    if (rc)
        return rc;
    if (pbAvailable)
        eu_out_int(pbAvailable, c.sd.has_data);
    else if (!c.sd.has_data)
        rc = EU_ERR_NO_DATA;
    else if (pszDataFile)
        rc = eu_write_file(pszDataFile, c.sd.data.p, c.sd.data.len);
    else
        rc = eu_out_bytes(ppData, pnLength, c.sd.data.p, c.sd.data.len);
    container_free(&c);
    return rc;
}

EU_EXPORT int EUCtxGetDataFromSignedData(void *hCtx, const void *pSign, int nSignLength, void *ppData, int *pnDataLength)
{
    return held_data(hCtx, 0, NULL, pSign, nSignLength, NULL, ppData, pnDataLength, NULL);
}

EU_EXPORT int EUCtxGetDataFromSignedFile(void *hCtx, const char *pszFileName, const char *pszDataFileName)
{
    if (!pszDataFileName)
        return EU_ERR_BAD_PARAMETER;
    return held_data(hCtx, 1, pszFileName, NULL, 0, pszDataFileName, NULL, NULL, NULL);
}

EU_EXPORT int EUCtxIsDataInSignedDataAvailable(void *hCtx, const void *pSign, int nSignLength, int *pbAvailable)
{
    int available;
    int rc = held_data(hCtx, 0, NULL, pSign, nSignLength, NULL, NULL, NULL, &available);
    if (!rc)
        eu_out_int(pbAvailable, available);
    return rc;
}

EU_EXPORT int EUCtxIsDataInSignedFileAvailable(void *hCtx, const char *pszFileName, int *pbAvailable)
{
    int available;
    int rc = held_data(hCtx, 1, pszFileName, NULL, 0, NULL, NULL, NULL, &available);
    if (!rc)
        eu_out_int(pbAvailable, available);
    return rc;
}

/* The value of a sign: the context's key signs the bytes given (ECDSA P-256 over SHA-256, DER).
 * The stand-in has this one type of sign value, whatever nSignType asks. */
EU_EXPORT int EUCtxGetSignValue(void *hCtx, int nSignType, const void *pData, int nDataLength, void *ppValue,
                                int *pnValueLength)
{
    const eu_key *key;
    eu_buf value;
    int rc = ctx_key(hCtx, &key);
    if (rc)
        return rc;
    if (!pData || nDataLength < 0)
        return EU_ERR_BAD_PARAMETER;
    if ((rc = eu_key_sign(key, pData, (size_t)nDataLength, &value)))
        return rc;
    rc = eu_out_bytes(ppValue, pnValueLength, value.data, value.len);
    eu_buf_free(&value);
    return rc;
}

/* ---- empty signs ----------------------------------------------------------------------------- */

/* A container with no signs: internal when data is given, carrying the certificate when given. */
static int empty_sign(const uint8_t *data, size_t len, const void *pCert, int nCert, eu_buf *out)
{
    int rc;
    if (pCert && nCert > 0) {
        eu_cert cert;
        if ((rc = eu_cert_parse(pCert, (size_t)nCert, &cert)))
            return rc;
        eu_cert_free(&cert);
    }
    if ((rc = eu_signed_build(data, len, NULL, 0, out)))
        return rc;
    if (pCert && nCert > 0 && (rc = eu_buf_field(out, "CERT", pCert, (size_t)nCert)))
        eu_buf_free(out);
    return rc;
}

EU_EXPORT int EUCreateEmptySign(const void *pData, int nDataLength, char **ppszSign, void *ppSign, int *pnSignLength)
{
    eu_buf built;
    if (pData && nDataLength < 0)
        return EU_ERR_BAD_PARAMETER;
    int rc = empty_sign(pData, pData ? (size_t)nDataLength : 0, NULL, 0, &built);
    return rc ? rc : container_out(&built, NULL, ppszSign, ppSign, pnSignLength);
}

EU_EXPORT int EUCtxCreateEmptySign(void *hCtx, int nFlags, const void *pData, int nDataLength,
                                   const void *pCertificate, int nCertificateLength, void *ppSign, int *pnSignLength)
{
    eu_buf built;
    if (!eu_ctx_get(hCtx))
        return EU_ERR_BAD_HANDLE;
    if (pData && nDataLength < 0)
        return EU_ERR_BAD_PARAMETER;
    int rc = empty_sign(pData, pData ? (size_t)nDataLength : 0, pCertificate, nCertificateLength, &built);
    return rc ? rc : container_out(&built, NULL, NULL, ppSign, pnSignLength);
}

/* An empty signed file: holding the data file's content when a data file is named. */
EU_EXPORT int EUCtxCreateEmptySignFile(void *hCtx, int nFlags, const char *pszDataFileName,
                                       const void *pCertificate, int nCertificateLength, const char *pszSignedFileName)
{
    eu_buf data = { 0 }, built;
    if (!eu_ctx_get(hCtx))
        return EU_ERR_BAD_HANDLE;
    if (!pszSignedFileName)
        return EU_ERR_BAD_PARAMETER;
    int rc = pszDataFileName ? eu_read_file(pszDataFileName, &data) : EU_OK;
    if (!rc && !(rc = empty_sign(data.data, data.len, pCertificate, nCertificateLength, &built)))
        rc = container_out(&built, pszSignedFileName, NULL, NULL, NULL);
    eu_buf_free(&data);
    return rc;
}

/* ---- signers made alone ---------------------------------------------------------------------- */

/*
 * A signer made alone, from base64 text or bytes: group spans its fields. ended: it must hold its
 * signature (1) or must not yet (0); EU_ERR_BAD_FORMAT otherwise.
 */
static int signer_in(const char *text, const void *data, int len, int ended, eu_buf *bytes, eu_span *group)
{
    eu_span field;
    int rc = eu_in_text_or_bytes(text, data, len, bytes);
    if (rc)
        return rc;
    if (bytes->len < 8 || memcmp(bytes->data, SIGNER_MAGIC, 8) != 0)
        rc = EU_ERR_BAD_FORMAT;
    else
        *group = (eu_span){ bytes->data + 8, bytes->len - 8 };
    if (!rc && (eu_tlv_find(*group, "CERT", 0, &field) || eu_tlv_find(*group, "TIME", 0, &field)
                || eu_tlv_find(*group, "HASH", 0, &field) || field.len != EU_HASH_SIZE
                || (eu_tlv_find(*group, "SIGV", 0, &field) == EU_OK) != ended))
        rc = EU_ERR_BAD_FORMAT;
    if (rc)
        eu_buf_free(bytes);
    return rc;
}

/* Hands a signer out: its magic, its group's fields and, when given, one field more. */
static int signer_out(eu_span group, const char *tag, const eu_buf *extra, char **ppszSigner, void *ppSigner,
                      int *pnSignerLength)
{
    eu_buf out = { 0 };
    int rc = eu_buf_put(&out, SIGNER_MAGIC, 8);
    if (!rc)
        rc = eu_buf_put(&out, group.p, group.len);
    if (!rc && tag)
        rc = eu_buf_field(&out, tag, extra->data, extra->len);
    if (!rc)
        rc = eu_out_text_or_bytes(ppszSigner, ppSigner, pnSignerLength, out.data, out.len);
    eu_buf_free(&out);
    return rc;
}

/* Whether a signer's signature verifies with its certificate (EU_ERR_BAD_SIGNATURE if not). */
static int signer_verify(eu_span group)
{
    eu_span hash;
    eu_buf one;
    if (eu_tlv_find(group, "HASH", 0, &hash) || hash.len != EU_HASH_SIZE)
        return EU_ERR_BAD_FORMAT;
    int rc = eu_signed_build(NULL, 0, &group, 1, &one);
    if (!rc)
        rc = eu_verify(one.data, one.len, NULL, 0, hash.p, 0, NULL, NULL, NULL);
    eu_buf_free(&one);
    return rc;
}

/* The signer of sign index of a container; basic: only its certificate, digest, time, signature. */
static int signer_of(const char *text, const void *data, int len, int index, int basic, char **ppszSigner,
                     void *ppSigner, int *pnSignerLength)
{
    container c;
    const eu_signer *s;
    eu_buf group = { 0 };
    int rc = container_from(0, text, data, len, &c);
    if (rc)
        return rc;
    if (!(rc = container_signer(&c, index, &s))) {
        if (basic) {
            rc = eu_buf_field(&group, "CERT", s->cert.p, s->cert.len);
            if (!rc)
                rc = eu_buf_field(&group, "HASH", s->hash.p, s->hash.len);
            if (!rc)
                rc = eu_buf_field(&group, "TIME", s->time.p, s->time.len);
            if (!rc)
                rc = eu_buf_field(&group, "SIGV", s->sig.p, s->sig.len);
        } else {
            rc = eu_buf_put(&group, s->all.p, s->all.len);
        }
    }
    if (!rc)
        rc = signer_out((eu_span){ group.data, group.len }, NULL, NULL, ppszSigner, ppSigner, pnSignerLength);
    eu_buf_free(&group);
    container_free(&c);
    return rc;
}

/* The signer of a container's first sign, with all it holds. */
EU_EXPORT int EUCreateSigner(const char *pszSign, const void *pSign, int nSignLength, char **ppszSigner,
                             void *ppSigner, int *pnSignerLength)
{
    return signer_of(pszSign, pSign, nSignLength, 0, 0, ppszSigner, ppSigner, pnSignerLength);
}

/* The signer of sign nIndex; bWithAttributes keeps its unsigned attributes and validation data. */
EU_EXPORT int EUCreateSignerEx(const char *pszSign, const void *pSign, int nSignLength, int bWithAttributes,
                               int nIndex, char **ppszSigner, void *ppSigner, int *pnSignerLength)
{
    return signer_of(pszSign, pSign, nSignLength, nIndex, !bWithAttributes, ppszSigner, ppSigner, pnSignerLength);
}

/* The context's key signs a hash (or, unless bHashGiven, the digest of data) into a signer. */
static int ctx_signer(void *hCtx, const void *pInput, int nInputLength, int bHashGiven, void *ppSigner,
                      int *pnSignerLength)
{
    const eu_key *key;
    uint8_t hash[EU_HASH_SIZE];
    eu_buf group;
    int rc = ctx_key(hCtx, &key);
    if (rc)
        return rc;
    if (!pInput || nInputLength < 0)
        return EU_ERR_BAD_PARAMETER;
    if (bHashGiven && nInputLength != EU_HASH_SIZE)
        return EU_ERR_BAD_HASH;
    if (bHashGiven)
        memcpy(hash, pInput, EU_HASH_SIZE);
    else
        eu_hash(pInput, (size_t)nInputLength, hash);
    if ((rc = eu_signer_build(key, hash, eu_now(), &group)))
        return rc;
    rc = signer_out((eu_span){ group.data, group.len }, NULL, NULL, NULL, ppSigner, pnSignerLength);
    eu_buf_free(&group);
    return rc;
}

EU_EXPORT int EUCtxCreateSigner(void *hCtx, int nFlags, const void *pHash, int nHashLength, void *ppSigner,
                                int *pnSignerLength)
{
    return ctx_signer(hCtx, pHash, nHashLength, 1, ppSigner, pnSignerLength);
}

EU_EXPORT int EUCtxCreateSignerEx(void *hCtx, int nFlags, const void *pInput, int nInputLength, int bHashGiven,
                                  int bAddCertificate, void *ppSigner, int *pnSignerLength)
{
    return ctx_signer(hCtx, pInput, nInputLength, bHashGiven, ppSigner, pnSignerLength);
}

/*
 * Begins a signer for a certificate over a hash (or, unless bHashGiven, over the digest of data),
 * signed now: the signer without its signature, and the bytes that its signature must cover (as
 * the core signs: the digest, the time and the certificate, one after another).
 */
static int signer_begin(const void *pCert, int nCert, const void *pInput, int nInputLength, int bHashGiven,
                        void *ppSigner, int *pnSignerLength, void *ppToSign, int *pnToSignLength)
{
    eu_cert cert;
    uint8_t hash[EU_HASH_SIZE];
    if (!pCert || nCert <= 0 || !pInput || nInputLength < 0)
        return EU_ERR_BAD_PARAMETER;
    int rc = eu_cert_parse(pCert, (size_t)nCert, &cert);
    if (rc)
        return rc;
    int64_t now = eu_now();
    if (now < cert.not_before || now > cert.not_after)
        rc = EU_ERR_KEY_EXPIRED;
    eu_cert_free(&cert);
    if (!rc && bHashGiven && nInputLength != EU_HASH_SIZE)
        rc = EU_ERR_BAD_HASH;
    if (rc)
        return rc;
    if (bHashGiven)
        memcpy(hash, pInput, EU_HASH_SIZE);
    else
        eu_hash(pInput, (size_t)nInputLength, hash);
    eu_buf time = { 0 }, group = { 0 }, message = { 0 };
    rc = eu_buf_i64(&time, now);
    if (!rc)
        rc = eu_buf_field(&group, "CERT", pCert, (size_t)nCert);
    if (!rc)
        rc = eu_buf_field(&group, "HASH", hash, EU_HASH_SIZE);
    if (!rc)
        rc = eu_buf_field(&group, "TIME", time.data, time.len);
    if (!rc)
        rc = eu_buf_put(&message, hash, EU_HASH_SIZE);
    if (!rc)
        rc = eu_buf_put(&message, time.data, time.len);
    if (!rc)
        rc = eu_buf_put(&message, pCert, (size_t)nCert);
    if (!rc)
        rc = signer_out((eu_span){ group.data, group.len }, NULL, NULL, NULL, ppSigner, pnSignerLength);
    if (!rc)
        rc = eu_out_bytes(ppToSign, pnToSignLength, message.data, message.len);
    eu_buf_free(&time);
    eu_buf_free(&group);
    eu_buf_free(&message);
    return rc;
}

EU_EXPORT int EUCreateSignerBegin(const void *pCertificate, int nCertificateLength, const void *pHash, int nHashLength,
                                  void *ppSigner, int *pnSignerLength, void *ppToSign, int *pnToSignLength)
{
    return signer_begin(pCertificate, nCertificateLength, pHash, nHashLength, 1, ppSigner, pnSignerLength, ppToSign,
                        pnToSignLength);
}

EU_EXPORT int EUCreateSignerBeginEx(const void *pCertificate, int nCertificateLength, const void *pInput,
                                    int nInputLength, int bHashGiven, int bAddCertificate, void *ppSigner,
                                    int *pnSignerLength, void *ppToSign, int *pnToSignLength)
{
    return signer_begin(pCertificate, nCertificateLength, pInput, nInputLength, bHashGiven, ppSigner, pnSignerLength,
                        ppToSign, pnToSignLength);
}

/* Ends a begun signer with the value of its sign, which must verify with its certificate. */
EU_EXPORT int EUCreateSignerEnd(const void *pSigner, int nSignerLength, const void *pSignValue, int nSignValueLength,
                                void *ppSigner, int *pnSignerLength)
{
    eu_buf bytes, ended = { 0 };
    eu_span group;
    if (!pSignValue || nSignValueLength <= 0)
        return EU_ERR_BAD_PARAMETER;
    int rc = signer_in(NULL, pSigner, nSignerLength, 0, &bytes, &group);
    if (rc)
        return rc;
    rc = eu_buf_put(&ended, group.p, group.len);
    if (!rc)
        rc = eu_buf_field(&ended, "SIGV", pSignValue, (size_t)nSignValueLength);
    if (!rc)
        rc = signer_verify((eu_span){ ended.data, ended.len });
    if (!rc)
        rc = signer_out((eu_span){ ended.data, ended.len }, NULL, NULL, NULL, ppSigner, pnSignerLength);
    eu_buf_free(&ended);
    eu_buf_free(&bytes);
    return rc;
}

/* ---- unsigned attributes and validation data ------------------------------------------------- */

EU_EXPORT int EUAppendSignerUnsignedAttribute(const char *pszSigner, const void *pSigner, int nSignerLength,
                                              const char *pszName, const void *pValue, int nValueLength,
                                              char **ppszSigner, void *ppNewSigner, int *pnSignerLength)
{
    eu_buf bytes, attribute = { 0 };
    eu_span group;
    if (!pszName || !*pszName || !pValue || nValueLength < 0)
        return EU_ERR_BAD_PARAMETER;
    int rc = signer_in(pszSigner, pSigner, nSignerLength, 1, &bytes, &group);
    if (rc)
        return rc;
    rc = eu_buf_text_field(&attribute, "OID_", pszName);
    if (!rc)
        rc = eu_buf_field(&attribute, "VALU", pValue, (size_t)nValueLength);
    if (!rc)
        rc = signer_out(group, "UATR", &attribute, ppszSigner, ppNewSigner, pnSignerLength);
    eu_buf_free(&attribute);
    eu_buf_free(&bytes);
    return rc;
}

/* Adds an attribute blob of ours (EUCreate...Attributes) to a signer as its validation data. */
static int validation_data(const char *pszSigner, const void *pSigner, int nSignerLength, const void *pData,
                           int nDataLength, int nFlags, char **ppszSigner, void *ppNewSigner, int *pnSignerLength)
{
    eu_buf bytes, flags = { 0 }, validation = { 0 };
    eu_span group, kind;
    if (!pData || nDataLength < 8 || memcmp(pData, ATTR_MAGIC, 8) != 0
        || eu_tlv_find((eu_span){ (const uint8_t *)pData + 8, (size_t)nDataLength - 8 }, "KIND", 0, &kind))
        return pData ? EU_ERR_BAD_FORMAT : EU_ERR_BAD_PARAMETER;
    int rc = signer_in(pszSigner, pSigner, nSignerLength, 1, &bytes, &group);
    if (rc)
        return rc;
    rc = eu_buf_u32(&flags, (uint32_t)nFlags);
    if (!rc)
        rc = eu_buf_field(&validation, "FLAG", flags.data, flags.len);
    if (!rc)
        rc = eu_buf_field(&validation, "ATTR", pData, (size_t)nDataLength);
    if (!rc)
        rc = signer_out(group, "VALD", &validation, ppszSigner, ppNewSigner, pnSignerLength);
    eu_buf_free(&flags);
    eu_buf_free(&validation);
    eu_buf_free(&bytes);
    return rc;
}

EU_EXPORT int EUAppendValidationDataToSigner(const char *pszSigner, const void *pSigner, int nSignerLength,
                                             const void *pData, int nDataLength, char **ppszSigner,
                                             void *ppNewSigner, int *pnSignerLength)
{
    return validation_data(pszSigner, pSigner, nSignerLength, pData, nDataLength, 0, ppszSigner, ppNewSigner,
                           pnSignerLength);
}

EU_EXPORT int EUAppendValidationDataToSignerEx(const char *pszSigner, const void *pSigner, int nSignerLength,
                                               const void *pData, int nDataLength, int nFlags, char **ppszSigner,
                                               void *ppNewSigner, int *pnSignerLength)
{
    return validation_data(pszSigner, pSigner, nSignerLength, pData, nDataLength, nFlags, ppszSigner, ppNewSigner,
                           pnSignerLength);
}

/*
 * Two attribute blobs from count items: the values, and the references (SHA-256 of each value).
 * Each item must be a certificate of ours when certificates is set, else any bytes.
 */
static int attributes(const char *kind, int certificates, int nCount, const uint8_t *const *ppItems,
                      const int *pnItems, void *ppValues, int *pnValues, void *ppRefs, int *pnRefs)
{
    char refs_kind[64];
    eu_buf values = { 0 }, refs = { 0 };
    if (nCount <= 0 || !ppItems || !pnItems)
        return EU_ERR_BAD_PARAMETER;
    snprintf(refs_kind, sizeof(refs_kind), "%s-REFS", kind);
    int rc = eu_buf_put(&values, ATTR_MAGIC, 8);
    if (!rc)
        rc = eu_buf_text_field(&values, "KIND", kind);
    if (!rc)
        rc = eu_buf_put(&refs, ATTR_MAGIC, 8);
    if (!rc)
        rc = eu_buf_text_field(&refs, "KIND", refs_kind);
    for (int i = 0; !rc && i < nCount; i++) {
        uint8_t digest[EU_HASH_SIZE];
        eu_cert cert;
        if (!ppItems[i] || pnItems[i] <= 0) {
            rc = EU_ERR_BAD_PARAMETER;
            break;
        }
        if (certificates && !(rc = eu_cert_parse(ppItems[i], (size_t)pnItems[i], &cert)))
            eu_cert_free(&cert);
        if (!rc)
            rc = eu_buf_field(&values, "ITEM", ppItems[i], (size_t)pnItems[i]);
        if (!rc)
            rc = eu_hash(ppItems[i], (size_t)pnItems[i], digest);
        if (!rc)
            rc = eu_buf_field(&refs, "ITEM", digest, EU_HASH_SIZE);
    }
    if (!rc)
        rc = eu_out_bytes(ppValues, pnValues, values.data, values.len);
    if (!rc && (rc = eu_out_bytes(ppRefs, pnRefs, refs.data, refs.len)) && ppValues)
        free(*(void **)ppValues);
    eu_buf_free(&values);
    eu_buf_free(&refs);
    return rc;
}

EU_EXPORT int EUCreateCACertificateInfoAttributes(int nCount, const uint8_t *const *ppCertificates,
                                                  const int *pnCertificates, void *ppValues, int *pnValues,
                                                  void *ppRefs, int *pnRefs)
{
    return attributes("CA-CERTIFICATES", 1, nCount, ppCertificates, pnCertificates, ppValues, pnValues, ppRefs, pnRefs);
}

/* Revocation info of OCSP responses (bOCSP) or CRLs: any bytes, the stand-in has neither. */
EU_EXPORT int EUCreateRevocationInfoAttributes(int bOCSP, int nCount, const uint8_t *const *ppItems,
                                               const int *pnItems, void *ppValues, int *pnValues, void *ppRefs,
                                               int *pnRefs)
{
    return attributes(bOCSP ? "OCSP-VALUES" : "CRL-VALUES", 0, nCount, ppItems, pnItems, ppValues, pnValues, ppRefs,
                      pnRefs);
}

/* ---- appending signers ----------------------------------------------------------------------- */

/*
 * Appends a signer made alone to c: it must verify, agree with c's data and signs and with the
 * data given (NULL: none), and have the certificate given (NULL: any) as its own.
 */
static int append_signer(const container *c, const char *pszSigner, const void *pSigner, int nSignerLength,
                         const void *pCert, int nCert, const uint8_t *data, size_t len, eu_buf *out)
{
    eu_buf bytes;
    eu_span group, hash, cert;
    uint8_t digest[EU_HASH_SIZE];
    int rc = signer_in(pszSigner, pSigner, nSignerLength, 1, &bytes, &group);
    if (rc)
        return rc;
    eu_tlv_find(group, "HASH", 0, &hash);
    eu_tlv_find(group, "CERT", 0, &cert);
    if (pCert && nCert > 0 && (cert.len != (size_t)nCert || memcmp(cert.p, pCert, cert.len) != 0))
        rc = EU_ERR_BAD_PARAMETER;
    if (!rc)
        rc = container_digest(c, data, len, hash.p, digest);
    if (!rc)
        rc = signer_verify(group);
    if (!rc)
        rc = container_append(c, held(c), c->sd.data.len, group, out);
    eu_buf_free(&bytes);
    return rc;
}

EU_EXPORT int EUAppendSigner(const char *pszSigner, const void *pSigner, int nSignerLength, const void *pCertificate,
                             int nCertificateLength, const char *pszSign, const void *pSign, int nSignLength,
                             char **ppszNewSign, void *ppNewSign, int *pnNewSignLength)
{
    container c;
    eu_buf built;
    int rc = container_from(0, pszSign, pSign, nSignLength, &c);
    if (rc)
        return rc;
    if (!(rc = append_signer(&c, pszSigner, pSigner, nSignerLength, pCertificate, nCertificateLength, NULL, 0, &built)))
        rc = container_out(&built, NULL, ppszNewSign, ppNewSign, pnNewSignLength);
    container_free(&c);
    return rc;
}

EU_EXPORT int EUCtxAppendSigner(void *hCtx, int nFlags, const void *pSigner, int nSignerLength,
                                const void *pCertificate, int nCertificateLength, const void *pSign, int nSignLength,
                                void *ppNewSign, int *pnNewSignLength)
{
    container c;
    eu_buf built;
    if (!eu_ctx_get(hCtx))
        return EU_ERR_BAD_HANDLE;
    int rc = container_from(0, NULL, pSign, nSignLength, &c);
    if (rc)
        return rc;
    if (!(rc = append_signer(&c, NULL, pSigner, nSignerLength, pCertificate, nCertificateLength, NULL, 0, &built)))
        rc = container_out(&built, NULL, NULL, ppNewSign, pnNewSignLength);
    container_free(&c);
    return rc;
}

/* Appends a signer to a signed file in place; the data file (optional) is what it must cover. */
EU_EXPORT int EUCtxAppendSignerFile(void *hCtx, int nFlags, const void *pSigner, int nSignerLength,
                                    const void *pCertificate, int nCertificateLength, const char *pszDataFileName,
                                    const char *pszSignedFileName)
{
    container c;
    eu_buf data = { 0 }, built;
    if (!eu_ctx_get(hCtx))
        return EU_ERR_BAD_HANDLE;
    int rc = container_from(1, pszSignedFileName, NULL, 0, &c);
    if (rc)
        return rc;
    if (pszDataFileName)
        rc = eu_read_file(pszDataFileName, &data);
    if (!rc && !(rc = append_signer(&c, NULL, pSigner, nSignerLength, pCertificate, nCertificateLength,
                                    pszDataFileName ? data.data : NULL, data.len, &built)))
        rc = container_out(&built, pszSignedFileName, NULL, NULL, NULL);
    eu_buf_free(&data);
    container_free(&c);
    return rc;
}

/* ---- appending signs --------------------------------------------------------------------------- */

/*
 * Appends a sign of key to c over data (NULL: the data c holds) or over hash; the result holds
 * keep (NULL: no data).
 */
static int append_sign(const container *c, const eu_key *key, const uint8_t *data, size_t len, const uint8_t *hash,
                       const uint8_t *keep, size_t klen, eu_buf *out)
{
    uint8_t digest[EU_HASH_SIZE];
    eu_buf group;
    int rc = container_digest(c, data, len, hash, digest);
    if (!rc)
        rc = eu_signer_build(key, digest, eu_now(), &group);
    if (rc)
        return rc;
    rc = container_append(c, keep, klen, (eu_span){ group.data, group.len }, out);
    eu_buf_free(&group);
    return rc;
}

/* The common course of the calls below: the container, the sign appended, the result out. */
static int append_sign_out(void *hCtx, int from_file, const char *pszSign, const void *pSign, int nSignLength,
                           const uint8_t *data, size_t len, const uint8_t *hash, const char *path, char **ppszNewSign,
                           void *ppNewSign, int *pnNewSignLength)
{
    const eu_key *key;
    container c;
    eu_buf built;
    int rc = ctx_key(hCtx, &key);
    if (rc || (rc = container_from(from_file, pszSign, pSign, nSignLength, &c)))
        return rc;
    if (!(rc = append_sign(&c, key, data, len, hash, held(&c), c.sd.data.len, &built)))
        rc = container_out(&built, path, ppszNewSign, ppNewSign, pnNewSignLength);
    container_free(&c);
    return rc;
}

/* The default context's key signs data (none: the data the container holds) into the container. */
EU_EXPORT int EUAppendSign(const void *pData, int nDataLength, const char *pszSign, const void *pSign, int nSignLength,
                           char **ppszNewSign, void *ppNewSign, int *pnNewSignLength)
{
    if (pData && nDataLength < 0)
        return EU_ERR_BAD_PARAMETER;
    return append_sign_out(NULL, 0, pszSign, pSign, nSignLength, pData, pData ? (size_t)nDataLength : 0, NULL, NULL,
                           ppszNewSign, ppNewSign, pnNewSignLength);
}

/* Signs the data an internal container holds; the result keeps the data when bInternal is set. */
EU_EXPORT int EUAppendSignInternal(int bInternal, const char *pszSign, const void *pSign, int nSignLength,
                                   char **ppszNewSign, void *ppNewSign, int *pnNewSignLength)
{
    const eu_key *key;
    container c;
    eu_buf built;
    int rc = ctx_key(NULL, &key);
    if (rc || (rc = container_from(0, pszSign, pSign, nSignLength, &c)))
        return rc;
    if (!c.sd.has_data)
        rc = EU_ERR_NO_DATA;
    else if (!(rc = append_sign(&c, key, NULL, 0, NULL, bInternal ? held(&c) : NULL, c.sd.data.len, &built)))
        rc = container_out(&built, NULL, ppszNewSign, ppNewSign, pnNewSignLength);
    container_free(&c);
    return rc;
}

/* A data file's sign appended to a signed file, into a new file holding the data when bInternal. */
EU_EXPORT int EUAppendSignFile(const char *pszDataFileName, const char *pszSignedFileName, const char *pszOutFileName,
                               int bInternal)
{
    const eu_key *key;
    container c;
    eu_buf data, built;
    if (!pszOutFileName)
        return EU_ERR_BAD_PARAMETER;
    int rc = ctx_key(NULL, &key);
    if (rc || (rc = eu_read_file(pszDataFileName, &data)))
        return rc;
    if (!(rc = container_from(1, pszSignedFileName, NULL, 0, &c))) {
        if (!(rc = append_sign(&c, key, data.data, data.len, NULL, bInternal ? data.data : NULL, data.len, &built)))
            rc = container_out(&built, pszOutFileName, NULL, NULL, NULL);
        container_free(&c);
    }
    eu_buf_free(&data);
    return rc;
}

/* Only starts: the default context keeps the container for the sign that the signing calls'
 * continue and end steps make, which their end appends to it. */
EU_EXPORT int EUAppendSignBegin(const char *pszSign, const void *pSign, int nSignLength)
{
    const eu_key *key;
    container c;
    eu_ctx *ctx = eu_ctx_get(NULL);
    int rc = ctx_key(NULL, &key);
    if (rc || (rc = container_from(0, pszSign, pSign, nSignLength, &c)))
        return rc;
    eu_buf_free(&ctx->target);
    ctx->target = c.bytes;
    return EU_OK;
}

int eu_append_stream_sign(eu_ctx *ctx, const uint8_t digest[EU_HASH_SIZE], eu_buf *out)
{
    const eu_key *key;
    container c;
    eu_buf target = ctx->target;
    memset(&ctx->target, 0, sizeof(ctx->target));
    int rc = eu_ctx_key(ctx, &key);
    if (!rc && !(rc = container_from(0, NULL, target.data, (int)target.len, &c))) {
        rc = append_sign(&c, key, NULL, 0, digest, held(&c), c.sd.data.len, out);
        container_free(&c);
    }
    eu_buf_free(&target);
    return rc;
}

static int hash_in(const char *text, const void *data, int len, uint8_t hash[EU_HASH_SIZE])
{
    eu_buf bytes;
    int rc = eu_in_text_or_bytes(text, data, len, &bytes);
    if (!rc && bytes.len != EU_HASH_SIZE)
        rc = EU_ERR_BAD_HASH;
    if (!rc)
        memcpy(hash, bytes.data, EU_HASH_SIZE);
    eu_buf_free(&bytes);
    return rc;
}

EU_EXPORT int EUAppendSignHash(const char *pszHash, const void *pHash, int nHashLength, const char *pszSign,
                               const void *pSign, int nSignLength, char **ppszNewSign, void *ppNewSign,
                               int *pnNewSignLength)
{
    uint8_t hash[EU_HASH_SIZE];
    int rc = hash_in(pszHash, pHash, nHashLength, hash);
    return rc ? rc : append_sign_out(NULL, 0, pszSign, pSign, nSignLength, NULL, 0, hash, NULL, ppszNewSign,
                                     ppNewSign, pnNewSignLength);
}

EU_EXPORT int EUCtxAppendSign(void *hCtx, int nFlags, const void *pData, int nDataLength, const void *pSign,
                              int nSignLength, int bAddCertificate, void *ppNewSign, int *pnNewSignLength)
{
    if (pData && nDataLength < 0)
        return EU_ERR_BAD_PARAMETER;
    return append_sign_out(hCtx, 0, NULL, pSign, nSignLength, pData, pData ? (size_t)nDataLength : 0, NULL, NULL,
                           NULL, ppNewSign, pnNewSignLength);
}

/* The data file is optional: without it, the signed file must hold its data. */
EU_EXPORT int EUCtxAppendSignFile(void *hCtx, int nFlags, const char *pszDataFileName, const char *pszSignedFileName,
                                  int bAddCertificate, const char *pszOutFileName)
{
    eu_buf data = { 0 };
    if (!pszOutFileName)
        return EU_ERR_BAD_PARAMETER;
    int rc = pszDataFileName ? eu_read_file(pszDataFileName, &data) : EU_OK;
    if (!rc)
        rc = append_sign_out(hCtx, 1, pszSignedFileName, NULL, 0, pszDataFileName ? data.data : NULL, data.len, NULL,
                             pszOutFileName, NULL, NULL, NULL);
    eu_buf_free(&data);
    return rc;
}

/* A hash handle of the hashing calls gives the digest that the sign is over. */
EU_EXPORT int EUCtxAppendSignHash(void *hCtx, int nFlags, void *hHash, const void *pSign, int nSignLength,
                                  int bAddCertificate, void *ppNewSign, int *pnNewSignLength)
{
    uint8_t hash[EU_HASH_SIZE];
    int rc = eu_hash_handle_digest(hHash, hash);
    return rc ? rc : append_sign_out(hCtx, 0, NULL, pSign, nSignLength, NULL, 0, hash, NULL, NULL, ppNewSign,
                                     pnNewSignLength);
}

EU_EXPORT int EUCtxAppendSignHashValue(void *hCtx, int nFlags, const void *pHash, int nHashLength, const void *pSign,
                                       int nSignLength, int bAddCertificate, void *ppNewSign, int *pnNewSignLength)
{
    uint8_t hash[EU_HASH_SIZE];
    int rc = hash_in(NULL, pHash, nHashLength, hash);
    return rc ? rc : append_sign_out(hCtx, 0, NULL, pSign, nSignLength, NULL, 0, hash, NULL, NULL, ppNewSign,
                                     pnNewSignLength);
}

/* ---- removing signs ---------------------------------------------------------------------------- */

static int remove_sign(int from_file, const char *source, const void *pSign, int nSignLength, int nIndex,
                       const char *path, char **ppszNewSign, void *ppNewSign, int *pnNewSignLength)
{
    container c;
    eu_buf built;
    eu_span groups[EU_MAX_SIGNERS];
    int rc = container_from(from_file, source, pSign, nSignLength, &c);
    if (rc)
        return rc;
    if (nIndex < 0 || nIndex >= c.sd.count)
        rc = EU_ERR_BAD_INDEX;
    for (int i = 0, n = 0; !rc && i < c.sd.count; i++)
        if (i != nIndex)
            groups[n++] = c.sd.signers[i].all;
    if (!rc && !(rc = container_build(&c, held(&c), c.sd.data.len, groups, c.sd.count - 1, &built)))
        rc = container_out(&built, path, ppszNewSign, ppNewSign, pnNewSignLength);
    container_free(&c);
    return rc;
}

EU_EXPORT int EURemoveSign(int nIndex, const char *pszSign, const void *pSign, int nSignLength, char **ppszNewSign,
                           void *ppNewSign, int *pnNewSignLength)
{
    return remove_sign(0, pszSign, pSign, nSignLength, nIndex, NULL, ppszNewSign, ppNewSign, pnNewSignLength);
}

EU_EXPORT int EURemoveSignFile(int nIndex, const char *pszFileName, const char *pszOutFileName)
{
    if (!pszOutFileName)
        return EU_ERR_BAD_PARAMETER;
    return remove_sign(1, pszFileName, NULL, 0, nIndex, pszOutFileName, NULL, NULL, NULL);
}
