/*
 * STAND-IN of the native signing library (see eusign.h): signing and verifying data with the
 * key read into a context.
 */
#include "eusign.h"

#include <stdlib.h>
#include <string.h>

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
    rc = eu_out_text_or_bytes(ppszSign, ppSign, pnSignLength, signed_data.data, signed_data.len);
    eu_buf_free(&signed_data);
    return rc;
}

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

EU_EXPORT int EUVerifyData(const void *pData, int nDataLength, const char *pszSign, const void *pSign,
                           int nSignLength, void *pSignInfo)
{
    eu_buf signed_data;
    int rc = eu_in_text_or_bytes(pszSign, pSign, nSignLength, &signed_data);
    if (rc)
        return rc;
    eu_cert cert;
    int64_t time;
    rc = eu_verify(signed_data.data, signed_data.len, pData, pData ? (size_t)nDataLength : 0, NULL, 0, &cert, &time, NULL);
    if (!rc) {
        eu_fill_sign_info(pSignInfo, &cert, time);
        eu_cert_free(&cert);
    }
    eu_buf_free(&signed_data);
    return rc;
}
