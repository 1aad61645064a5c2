/*
 * STAND-IN of the native signing library (see eusign.h): reading envelopes.
 *
 * An envelope of the stand-in is the magic "EUSTUBEV" followed by TLV fields:
 * - 'SNDR' the sender's certificate, or 'SNID' the SHA-256 digest of it when it was left out;
 * - one 'RCPT' group per recipient: 'CERT' the recipient's certificate and 'WKEY' the content key
 *   wrapped for it (a 12-byte nonce, the 32-byte key encrypted with AES-256-GCM under the SHA-256
 *   digest of the ECDH secret of the sender's and the recipient's P-256 keys, the 16-byte tag);
 * - 'NONC' a 12-byte nonce, 'DATA' the data encrypted with AES-256-GCM under the content key and
 *   'GTAG' its 16-byte tag;
 * - last, 'SIGV' the sender's signature (ECDSA P-256 over SHA-256) of all the bytes before it.
 * The calls here read what an envelope says of itself: how many recipients it has and who sent
 * it (the sender's certificate, carried or given, under whose key the signature must verify).
 * None of the stand-in's public calls makes an envelope.
 */
#include "eusign.h"

#include <string.h>

#define ENVELOPE_MAGIC "EUSTUBEV"

/* An envelope in memory: its bytes and the span of its fields. */
typedef struct {
    eu_buf bytes;
    eu_span fields;
} envelope;

/* From base64 text or bytes, or (from_file) from the file that text names. */
static int envelope_from(int from_file, const char *text, const void *data, int len, envelope *e)
{
    memset(e, 0, sizeof(*e));
    int rc = from_file ? eu_read_file(text, &e->bytes) : eu_in_text_or_bytes(text, data, len, &e->bytes);
    if (rc)
        return rc;
    if (e->bytes.len < 8 || memcmp(e->bytes.data, ENVELOPE_MAGIC, 8) != 0) {
        eu_buf_free(&e->bytes);
        return EU_ERR_NOT_ENVELOPED;
    }
    e->fields = (eu_span){ e->bytes.data + 8, e->bytes.len - 8 };
    return EU_OK;
}

static int recipients_count(void *hCtx, int from_file, const char *text, const void *data, int len, int *pnCount)
{
    envelope e;
    if (!eu_ctx_get(hCtx))
        return EU_ERR_BAD_HANDLE;
    int rc = envelope_from(from_file, text, data, len, &e);
    if (rc)
        return rc;
    int count = eu_tlv_count(e.fields, "RCPT");
    if (count > 0)
        eu_out_int(pnCount, count);
    eu_buf_free(&e.bytes);
    return count > 0 ? EU_OK : EU_ERR_BAD_FORMAT;
}

EU_EXPORT int EUGetRecipientsCount(const char *pszEnvelope, const void *pEnvelope, int nEnvelopeLength, int *pnCount)
{
    return recipients_count(NULL, 0, pszEnvelope, pEnvelope, nEnvelopeLength, pnCount);
}

EU_EXPORT int EUGetFileRecipientsCount(const char *pszFileName, int *pnCount)
{
    return recipients_count(NULL, 1, pszFileName, NULL, 0, pnCount);
}

EU_EXPORT int EUCtxGetRecipientsCount(void *hCtx, const void *pEnvelope, int nEnvelopeLength, int *pnCount)
{
    return recipients_count(hCtx, 0, NULL, pEnvelope, nEnvelopeLength, pnCount);
}

EU_EXPORT int EUCtxGetFileRecipientsCount(void *hCtx, const char *pszFileName, int *pnCount)
{
    return recipients_count(hCtx, 1, pszFileName, NULL, 0, pnCount);
}

/*
 * Who sent an envelope: the details of the sender's certificate into the slot and, when the
 * envelope carries it, its bytes (*pbGiven 0). When the envelope holds only its digest, the caller
 * gives the certificate (*pbGiven 1, no bytes handed out). Either way the envelope's signature
 * must verify under its key.
 */
static int sender_info(void *hCtx, int from_file, const char *text, const void *data, int len, const void *pCert,
                       int nCert, int *pbGiven, void *ppInfo, void *ppCert, int *pnCert)
{
    envelope e;
    eu_span cert, digest, sig;
    eu_cert parsed;
    uint8_t given[EU_HASH_SIZE];
    if (!eu_ctx_get(hCtx))
        return EU_ERR_BAD_HANDLE;
    int rc = envelope_from(from_file, text, data, len, &e);
    if (rc)
        return rc;
    int carried = eu_tlv_find(e.fields, "SNDR", 0, &cert) == EU_OK;
    if (eu_tlv_find(e.fields, "SIGV", 0, &sig) || sig.p + sig.len != e.bytes.data + e.bytes.len)
        rc = EU_ERR_BAD_FORMAT;
    else if (!carried && eu_tlv_find(e.fields, "SNID", 0, &digest))
        rc = EU_ERR_BAD_FORMAT;
    else if (!carried && (!pCert || nCert <= 0))
        rc = EU_ERR_BAD_PARAMETER;
    else if (!carried && (eu_hash(pCert, (size_t)nCert, given) || digest.len != EU_HASH_SIZE
                          || memcmp(given, digest.p, EU_HASH_SIZE) != 0))
        rc = EU_ERR_BAD_PARAMETER;
    if (!rc && !carried)
        cert = (eu_span){ pCert, (size_t)nCert };
    if (rc || (rc = eu_cert_parse(cert.p, cert.len, &parsed))) {
        eu_buf_free(&e.bytes);
        return rc;
    }
    rc = eu_cert_verify(&parsed, e.bytes.data, (size_t)(sig.p - 8 - e.bytes.data), sig.p, sig.len);
    EU_CERT_INFO_EX *info = rc ? NULL : eu_cert_info_ex(&parsed);
    if (!rc && !info)
        rc = EU_ERR_MEMORY;
    if (!rc && carried)
        rc = eu_out_bytes(ppCert, pnCert, cert.p, cert.len);
    if (!rc) {
        eu_out_int(pbGiven, !carried);
        if (ppInfo)
            *(EU_CERT_INFO_EX **)ppInfo = info;
        else
            eu_free_cert_info_ex(info);
    } else {
        eu_free_cert_info_ex(info);
    }
    eu_cert_free(&parsed);
    eu_buf_free(&e.bytes);
    return rc;
}

EU_EXPORT int EUGetSenderInfo(const char *pszEnvelope, const void *pEnvelope, int nEnvelopeLength,
                              const void *pSenderCertificate, int nSenderCertificateLength, int *pbGiven, void *ppInfo,
                              void *ppCertificate, int *pnCertificateLength)
{
    return sender_info(NULL, 0, pszEnvelope, pEnvelope, nEnvelopeLength, pSenderCertificate, nSenderCertificateLength,
                       pbGiven, ppInfo, ppCertificate, pnCertificateLength);
}

EU_EXPORT int EUGetFileSenderInfo(const char *pszFileName, const void *pSenderCertificate,
                                  int nSenderCertificateLength, int *pbGiven, void *ppInfo, void *ppCertificate,
                                  int *pnCertificateLength)
{
    return sender_info(NULL, 1, pszFileName, NULL, 0, pSenderCertificate, nSenderCertificateLength, pbGiven, ppInfo,
                       ppCertificate, pnCertificateLength);
}

EU_EXPORT int EUCtxGetSenderInfo(void *hCtx, const void *pEnvelope, int nEnvelopeLength, const void *pSenderCertificate,
                                 int nSenderCertificateLength, int *pbGiven, void *ppInfo, void *ppCertificate,
                                 int *pnCertificateLength)
{
    return sender_info(hCtx, 0, NULL, pEnvelope, nEnvelopeLength, pSenderCertificate, nSenderCertificateLength,
                       pbGiven, ppInfo, ppCertificate, pnCertificateLength);
}

EU_EXPORT int EUCtxGetFileSenderInfo(void *hCtx, const char *pszFileName, const void *pSenderCertificate,
                                     int nSenderCertificateLength, int *pbGiven, void *ppInfo, void *ppCertificate,
                                     int *pnCertificateLength)
{
    return sender_info(hCtx, 1, pszFileName, NULL, 0, pSenderCertificate, nSenderCertificateLength, pbGiven, ppInfo,
                       ppCertificate, pnCertificateLength);
}

/* A sender's info filled in the caller's block, as a sign's info is. */
EU_EXPORT void EUFreeSenderInfo(void *pSenderInfo)
{
    eu_free_sign_info(pSenderInfo);
}

EU_EXPORT void EUCtxFreeSenderInfo(void *hCtx, void *pSenderInfo)
{
    eu_free_sign_info(pSenderInfo);
}
