/*
 * STAND-IN of the native signing library (see eusign.h): named keys in the key folder.
 */
#include "eusign.h"

#include <stdio.h>
#include <stdlib.h>
#include <string.h>

/* The owner block (the wrapper's DataBlock): a count, then 22 string pointers, of which the
 * first 13 are the subject's fields from CN to DRFO code. */
#pragma pack(push, 1)
typedef struct {
    int32_t count;
    char *text[22];
} EU_OWNER_BLOCK;
#pragma pack(pop)

static int fill_request(const eu_key *key, int index, void *ppRequest, void *pnRequest, void *pszName)
{
    if (!ppRequest && !pszName)
        return EU_OK;
    eu_buf cert;
    int rc = eu_cert_build(key, &cert);
    if (!rc)
        rc = eu_out_bytes(ppRequest, pnRequest, cert.data, cert.len);
    eu_buf_free(&cert);
    char name[1041];
    snprintf(name, sizeof(name), "%s-%d.p10", key->name, index);
    eu_out_text_fixed(pszName, 1041, name);
    return rc;
}

EU_EXPORT int EUCtxGenerateNamedPrivateKeyEx(void *hCtx, void *pMedia, const char *pszKeyName,
    const char *pszPassword, int nKeyType, int nKeyLength, int nKeyParameter, const char *pszParameterPath,
    int nSecondKeyType, int nSecondKeyLength, const char *pszSecondParameterPath, const EU_OWNER_BLOCK *pOwner,
    const char *pszLabel, void *ppFirstRequest, void *pnFirstRequest, char *pszFirstName,
    void *ppSecondRequest, void *pnSecondRequest, char *pszSecondName,
    void *ppThirdRequest, void *pnThirdRequest, char *pszThirdName)
{
    if (!eu_ctx_get(hCtx))
        return EU_ERR_BAD_HANDLE;
    if (!pszKeyName || !*pszKeyName || !pszPassword)
        return EU_ERR_BAD_PARAMETER;
    if (eu_key_exists(pszKeyName))
        return EU_ERR_KEY_EXISTS;
    char *subject[EU_OWNER_COUNT] = { 0 };
    if (pOwner)
        for (int i = 0; i + EU_F_SUBJ_CN < EU_OWNER_COUNT; i++)
            subject[EU_F_SUBJ_CN + i] = pOwner->text[i];
    eu_key key;
    int rc = eu_key_generate(pszKeyName, pszPassword, subject, 365, &key);
    if (!rc)
        rc = eu_key_save(&key);
    if (!rc)
        rc = fill_request(&key, 1, ppFirstRequest, pnFirstRequest, pszFirstName);
    if (!rc)
        rc = fill_request(&key, 2, ppSecondRequest, pnSecondRequest, pszSecondName);
    if (!rc)
        rc = fill_request(&key, 3, ppThirdRequest, pnThirdRequest, pszThirdName);
    eu_key_free(&key);
    return rc;
}

/* Reads a key with its password: it signs in the context from now on, and a handle of its own
 * (freed by EUCtxFreePrivateKey) is returned with the owner's info. */
EU_EXPORT int EUCtxReadNamedPrivateKey(void *hCtx, void *pMedia, const char *pszKeyName,
    const char *pszPassword, void **phKey, void *pOwnerInfo)
{
    eu_ctx *ctx = eu_ctx_get(hCtx);
    if (!ctx)
        return EU_ERR_BAD_HANDLE;
    eu_key key;
    int rc = eu_key_open(pszKeyName, pszPassword, &key);
    if (rc)
        return rc;
    eu_ctx *handle = eu_ctx_new();
    rc = handle ? eu_ctx_set_key(handle, &key) : EU_ERR_MEMORY;
    if (!rc)
        rc = eu_ctx_set_key(ctx, &key);
    eu_buf cert = { 0 };
    eu_cert parsed;
    if (!rc && !(rc = eu_cert_build(&key, &cert)) && !(rc = eu_cert_parse(cert.data, cert.len, &parsed))) {
        eu_fill_owner_info(pOwnerInfo, &parsed);
        eu_cert_free(&parsed);
    }
    eu_buf_free(&cert);
    eu_key_free(&key);
    if (rc) {
        eu_ctx_free(handle);
        return rc;
    }
    if (phKey)
        *phKey = handle;
    else
        eu_ctx_free(handle);
    return EU_OK;
}

EU_EXPORT void EUCtxFreePrivateKey(void *hKey)
{
    eu_ctx *ctx = eu_ctx_get(hKey);
    if (hKey && ctx)
        eu_ctx_free(ctx);
}
