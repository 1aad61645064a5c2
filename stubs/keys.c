/*
 * STAND-IN of the native signing library (see eusign.h): named keys in the key folder: generate,
 * read, prepare, exists, enumerate, info, change password, destroy, open, and the context's own
 * certificate.
 *
 * - The stand-in has one key media, the key folder. The media block the callers pass (the
 *   wrapper's ContextData: two ints, then text inline) names nothing for the calls that take a key
 *   name. For EUCtxOpenPrivateKey it says which key: its second int is the key's index in the
 *   order EUCtxEnumNamedPrivateKeys gives (the names, sorted), its text the key's password.
 * - A named key's info is its certificate (the stand-in's, see eusign.h), given with the right
 *   password.
 * - Preparing a named key stores a P-256 private key the caller has (DER, PKCS#8 or the EC form)
 *   under a new name and password, with a fresh certificate: CN the name, valid for a year.
 */
#include "eusign.h"

#include <stdio.h>
#include <stdlib.h>
#include <string.h>

#include <openssl/evp.h>
#include <openssl/x509.h>

/* The owner block (the wrapper's DataBlock): a count, then 22 string pointers, of which the
 * first 13 are the subject's fields from CN to DRFO code. */
#pragma pack(push, 1)
typedef struct {
    int32_t count;
    char *text[22];
} EU_OWNER_BLOCK;
#pragma pack(pop)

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
        rc = eu_fill_request(&key, 1, ppFirstRequest, pnFirstRequest, pszFirstName);
    if (!rc)
        rc = eu_fill_request(&key, 2, ppSecondRequest, pnSecondRequest, pszSecondName);
    if (!rc)
        rc = eu_fill_request(&key, 3, ppThirdRequest, pnThirdRequest, pszThirdName);
    eu_key_free(&key);
    return rc;
}

#define ENUM_NAME_SIZE 64

/* The key folder's names, sorted; the one at index, or EU_ERR_BAD_INDEX. */
static int name_at(int index, char *name, size_t cap)
{
    char **names;
    int count;
    int rc = eu_key_list(&names, &count);
    if (rc)
        return rc;
    if (index < 0 || index >= count)
        rc = EU_ERR_BAD_INDEX;
    else
        eu_out_text_fixed(name, cap, names[index]);
    eu_free_strings(names, count);
    return rc;
}

/* Opens a key with its password: it signs in the context from now on, and a handle of its own
 * (freed by EUCtxFreePrivateKey) is returned, with the owner's info when asked for. */
static int use_key(eu_ctx *ctx, const char *name, const char *password, void **phKey, void *pOwnerInfo)
{
    eu_key key;
    int rc = eu_key_open(name, password, &key);
    if (rc)
        return rc;
    eu_ctx *handle = eu_ctx_new();
    rc = handle ? eu_ctx_set_key(handle, &key) : EU_ERR_MEMORY;
    if (!rc)
        rc = eu_ctx_set_key(ctx, &key);
    eu_buf cert;
    eu_cert parsed;
    if (!rc && pOwnerInfo && !(rc = eu_key_cert(&key, &cert, &parsed))) {
        eu_fill_owner_info(pOwnerInfo, &parsed);
        eu_cert_free(&parsed);
        eu_buf_free(&cert);
    }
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

EU_EXPORT int EUCtxReadNamedPrivateKey(void *hCtx, void *pMedia, const char *pszKeyName,
    const char *pszPassword, void **phKey, void *pOwnerInfo)
{
    eu_ctx *ctx = eu_ctx_get(hCtx);
    return ctx ? use_key(ctx, pszKeyName, pszPassword, phKey, pOwnerInfo) : EU_ERR_BAD_HANDLE;
}

EU_EXPORT void EUCtxFreePrivateKey(void *hKey)
{
    eu_ctx *ctx = eu_ctx_get(hKey);
    if (hKey && ctx)
        eu_ctx_free(ctx);
}

/* A named key opened with its password, for a call in the context hCtx. */
static int open_in(void *hCtx, const char *name, const char *password, eu_key *key)
{
    return eu_ctx_get(hCtx) ? eu_key_open(name, password, key) : EU_ERR_BAD_HANDLE;
}

EU_EXPORT int EUCtxIsNamedPrivateKeyExists(void *hCtx, const void *pMedia, const char *pszKeyName,
                                           const char *pszPassword, int *pbExists)
{
    if (!eu_ctx_get(hCtx))
        return EU_ERR_BAD_HANDLE;
    if (!pszKeyName || !pbExists)
        return EU_ERR_BAD_PARAMETER;
    eu_out_int(pbExists, eu_key_exists(pszKeyName));
    return EU_OK;
}

/* The name at nIndex; past the last one, EU_ERR_BAD_INDEX ends the caller's walk. */
EU_EXPORT int EUCtxEnumNamedPrivateKeys(void *hCtx, const void *pMedia, int nIndex, char *pszKeyName)
{
    if (!eu_ctx_get(hCtx))
        return EU_ERR_BAD_HANDLE;
    if (!pszKeyName)
        return EU_ERR_BAD_PARAMETER;
    return name_at(nIndex, pszKeyName, ENUM_NAME_SIZE);
}

EU_EXPORT int EUCtxGetNamedPrivateKeyInfo(void *hCtx, const void *pMedia, const char *pszKeyName,
                                          const char *pszPassword, void *ppInfo, int *pnInfoLength)
{
    eu_key key;
    int rc = open_in(hCtx, pszKeyName, pszPassword, &key);
    if (rc)
        return rc;
    rc = eu_key_cert_out(&key, ppInfo, pnInfoLength);
    eu_key_free(&key);
    return rc;
}

EU_EXPORT int EUCtxChangeNamedPrivateKeyPassword(void *hCtx, const void *pMedia, const char *pszKeyName,
                                                 const char *pszOldPassword, const char *pszNewPassword)
{
    if (!pszNewPassword)
        return EU_ERR_BAD_PARAMETER;
    eu_key key;
    int rc = open_in(hCtx, pszKeyName, pszOldPassword, &key);
    if (rc)
        return rc;
    rc = eu_key_set_password(&key, pszNewPassword);
    if (!rc)
        rc = eu_key_save(&key);
    eu_key_free(&key);
    return rc;
}

/* Removes a named key; the password must be right. */
EU_EXPORT int EUCtxDestroyNamedPrivateKey(void *hCtx, const void *pMedia, const char *pszKeyName,
                                          const char *pszPassword)
{
    eu_key key;
    int rc = open_in(hCtx, pszKeyName, pszPassword, &key);
    if (rc)
        return rc;
    eu_key_free(&key);
    return eu_key_remove(pszKeyName);
}

EU_EXPORT int EUCtxPrepareNamedPrivateKey(void *hCtx, const char *pszKeyName, const char *pszPassword,
                                          const void *pKey, int nKeyLength)
{
    if (!eu_ctx_get(hCtx))
        return EU_ERR_BAD_HANDLE;
    if (!pszKeyName || !*pszKeyName || !pszPassword || !pKey || nKeyLength <= 0)
        return EU_ERR_BAD_PARAMETER;
    if (eu_key_exists(pszKeyName))
        return EU_ERR_KEY_EXISTS;
    const unsigned char *der = pKey;
    EVP_PKEY *pkey = d2i_AutoPrivateKey(NULL, &der, nKeyLength);
    char group[64] = "";
    size_t group_len = 0;
    if (!pkey || EVP_PKEY_get_base_id(pkey) != EVP_PKEY_EC
        || !EVP_PKEY_get_group_name(pkey, group, sizeof(group), &group_len) || strcmp(group, "prime256v1") != 0) {
        EVP_PKEY_free(pkey);
        return EU_ERR_BAD_FORMAT;
    }
    unsigned char *ours = NULL;
    int ours_len = i2d_PrivateKey(pkey, &ours);
    EVP_PKEY_free(pkey);
    if (ours_len <= 0)
        return EU_ERR_BAD_FORMAT;
    /* A new key's certificate fields, then the caller's key in place of the new one. */
    eu_key key;
    int rc = eu_key_generate(pszKeyName, pszPassword, NULL, 365, &key);
    if (!rc) {
        memset(key.private_der, 0, key.private_len);
        eu_buf private = { 0 };
        if (!(rc = eu_buf_put(&private, ours, (size_t)ours_len))) {
            free(key.private_der);
            key.private_der = private.data;
            key.private_len = private.len;
            rc = eu_key_save(&key);
        }
        eu_key_free(&key);
    }
    OPENSSL_clear_free(ours, (size_t)ours_len);
    return rc;
}

/* Opens the key that the media block names (see above), as EUCtxReadNamedPrivateKey reads one. */
EU_EXPORT int EUCtxOpenPrivateKey(void *hCtx, const void *pMedia, void **phKey)
{
    eu_ctx *ctx = eu_ctx_get(hCtx);
    if (!ctx)
        return EU_ERR_BAD_HANDLE;
    if (!pMedia || !phKey)
        return EU_ERR_BAD_PARAMETER;
    int32_t index;
    memcpy(&index, (const char *)pMedia + 4, 4);
    char name[4096];
    int rc = name_at(index, name, sizeof(name));
    if (rc)
        return rc == EU_ERR_BAD_INDEX ? EU_ERR_KEY_NOT_FOUND : rc;
    return use_key(ctx, name, (const char *)pMedia + 8, phKey, NULL);
}

/* The context's own certificate: its key's, the only one (index 0); the stand-in has one key
 * type, so nKeyType chooses nothing. The info record is allocated and its pointer stored. */
EU_EXPORT int EUCtxGetOwnCertificate(void *hCtx, int nIndex, int nKeyType, void *ppInfo,
                                     void *ppCertificate, int *pnCertificateLength)
{
    const eu_key *key;
    int rc = eu_ctx_key(eu_ctx_get(hCtx), &key);
    if (rc)
        return rc;
    if (nIndex != 0)
        return EU_ERR_BAD_INDEX;
    eu_buf bytes;
    eu_cert cert;
    if ((rc = eu_key_cert(key, &bytes, &cert)))
        return rc;
    EU_CERT_INFO_EX *info = NULL;
    if (ppInfo && !(info = eu_cert_info_ex(&cert)))
        rc = EU_ERR_MEMORY;
    if (!rc)
        rc = eu_out_bytes(ppCertificate, pnCertificateLength, bytes.data, bytes.len);
    if (!rc && ppInfo)
        *(EU_CERT_INFO_EX **)ppInfo = info;
    else
        eu_free_cert_info_ex(info);
    eu_cert_free(&cert);
    eu_buf_free(&bytes);
    return rc;
}
