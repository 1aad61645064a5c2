/*
 * STAND-IN of the native signing library (see eusign.h): private keys outside the signing calls
 * (back up, change the password, destroy, key info, export, key stores), own certificates and
 * new certificates, key media, keys generated with a handle, and containers re-protected in
 * batches.
 *
 * - Key media. A media block (the wrapper's ContextData: two ints, then text inline, 65 bytes or
 *   more) is read as the media type (0, the key folder, is the only one), the device, which is a
 *   key of the key folder by its index in the sorted names (as EUCtxEnumNamedPrivateKeys lists
 *   them), and the key's password. An empty password takes the one EUSetKeyMediaPassword set for
 *   that key, if any. A null block, where a call allows it, is the key read into the default
 *   context.
 * - Key container (a "software key": what the export calls give, the key info calls read):
 *   "EUSTUBKC", 'NAME' the key's name, 'SALT' 16 bytes, 'NONC' 12 bytes, 'SEAL' the sealed record
 *   and its 16-byte tag. The record ('CERT' the key's certificate, 'PRIV' its private key, DER) is
 *   sealed with AES-256-GCM (the magic and the name as additional data) under PBKDF2-HMAC-SHA256
 *   (10000 rounds) of the password's salted digest, the digest a key file keeps: so a key read
 *   into a context can be sealed under its own password. A wrong password fails the tag.
 * - Key store (the PFX export; the JKS calls read it): "EUSTUBKS", then one 'ENTR' group per
 *   alias: 'ALIA' the alias, 'KEYC' the key's container (when the entry holds the key), 'CERT'
 *   the key's certificate (when certificates were asked for).
 * - Key info is the key's certificate. Own certificates are those of the keys of the key folder;
 *   a certificate's status (0 active, 1 suspended, 2 revoked: final) is kept beside its key as
 *   "<name>.status" and shown in the record's status text and code. A backup is the key's
 *   container, written as "<name>.bak" in the key folder.
 * - A new certificate has a fresh serial and validity (the int after the key source: days) and,
 *   unless the flag keeps the key pair, a new key pair; a text given replaces the subject's CN.
 */
#include "eusign.h"

#include <stdio.h>
#include <stdlib.h>
#include <string.h>
#include <unistd.h>

#include <openssl/crypto.h>
#include <openssl/evp.h>
#include <openssl/rand.h>

#define CONTAINER_MAGIC "EUSTUBKC"
#define STORE_MAGIC "EUSTUBKS"
#define KDF_ROUNDS 10000
#define SALT_SIZE 16
#define NONCE_SIZE 12
#define TAG_SIZE 16
#define SECRET_SIZE 32
#define MEDIA_KEY_FOLDER 0

enum { STATUS_ACTIVE, STATUS_SUSPENDED, STATUS_REVOKED };
static const char *const STATUS_TEXT[] = { "active", "suspended", "revoked" };

/* Key types of the status calls and the key info: every key of the stand-in signs. */
enum { KEY_TYPE_ANY = 0, KEY_TYPE_SIGNING = 1 };

#pragma pack(push, 1)
typedef struct {
    int32_t type;
    int32_t device;
    char password[];
} EU_MEDIA;

/* The owner block (the wrapper's DataBlock), as keys.c reads it. */
typedef struct {
    int32_t count;
    char *text[22];
} EU_OWNER_BLOCK;

/* InfoBlock: a key media device. */
typedef struct {
    int32_t index;
    char *name;
} EU_DEVICE_INFO;
#pragma pack(pop)

/* ---- key media --------------------------------------------------------------------------- */

typedef struct { char *name, *password; } media_password;
static media_password *media_passwords;
static int media_password_count;

static const char *password_set_for(const char *name)
{
    for (int i = 0; i < media_password_count; i++)
        if (strcmp(media_passwords[i].name, name) == 0)
            return media_passwords[i].password;
    return NULL;
}

static void forget_password(const char *name)
{
    for (int i = 0; i < media_password_count; i++)
        if (!name || strcmp(media_passwords[i].name, name) == 0) {
            free(media_passwords[i].name);
            OPENSSL_clear_free(media_passwords[i].password, strlen(media_passwords[i].password));
            media_passwords[i--] = media_passwords[--media_password_count];
        }
}

static int remember_password(const char *name, const char *password)
{
    forget_password(name);
    media_password *grown = realloc(media_passwords, (media_password_count + 1) * sizeof(*grown));
    if (!grown)
        return EU_ERR_MEMORY;
    media_passwords = grown;
    media_password *entry = &media_passwords[media_password_count];
    entry->name = eu_strdup(name);
    entry->password = eu_strdup(password);
    if (!entry->name || !entry->password) {
        free(entry->name);
        free(entry->password);
        return EU_ERR_MEMORY;
    }
    media_password_count++;
    return EU_OK;
}

/* The name of the key at index in the key folder's sorted names. */
static int key_name_at(int index, char **name)
{
    char **names;
    int count;
    int rc = eu_key_list(&names, &count);
    if (rc)
        return rc;
    if (index < 0 || index >= count)
        rc = EU_ERR_BAD_INDEX;
    else if (!(*name = eu_strdup(names[index])))
        rc = EU_ERR_MEMORY;
    eu_free_strings(names, count);
    return rc;
}

/* The device a media block names: its key's name. */
static int media_device(const void *pMedia, char **name)
{
    const EU_MEDIA *media = pMedia;
    if (!media)
        return EU_ERR_BAD_PARAMETER;
    if (media->type != MEDIA_KEY_FOLDER)
        return EU_ERR_NOT_SUPPORTED;
    return key_name_at(media->device, name);
}

/* The key of a media block opened with its password; a null block is the default context's. */
static int media_key(const void *pMedia, eu_key *key)
{
    memset(key, 0, sizeof(*key));
    if (!pMedia) {
        const eu_key *held;
        int rc = eu_ctx_key(eu_ctx_get(NULL), &held);
        return rc ? rc : eu_key_copy(held, key);
    }
    char *name;
    int rc = media_device(pMedia, &name);
    if (rc)
        return rc == EU_ERR_BAD_INDEX ? EU_ERR_KEY_NOT_FOUND : rc;
    const char *password = ((const EU_MEDIA *)pMedia)->password;
    if (!*password && password_set_for(name))
        password = password_set_for(name);
    rc = eu_key_open(name, password, key);
    free(name);
    return rc;
}

/* Drops a key from the default context when it is the one named. */
static void drop_default_key(const char *name)
{
    eu_ctx *ctx = eu_ctx_get(NULL);
    if (ctx->has_key && strcmp(ctx->key.name, name) == 0) {
        eu_key_free(&ctx->key);
        ctx->has_key = 0;
    }
}

/* ---- certificate status ------------------------------------------------------------------ */

static void status_path(const char *name, char *path, size_t cap)
{
    snprintf(path, cap, "%s/%s.status", eu_keys_dir(), name);
}

static int key_status(const char *name)
{
    char path[4200];
    status_path(name, path, sizeof(path));
    FILE *f = fopen(path, "r");
    int status = STATUS_ACTIVE;
    if (f) {
        if (fscanf(f, "%d", &status) != 1 || status < STATUS_ACTIVE || status > STATUS_REVOKED)
            status = STATUS_ACTIVE;
        fclose(f);
    }
    return status;
}

static int set_key_status(const char *name, int status)
{
    char path[4200];
    status_path(name, path, sizeof(path));
    if (status == STATUS_ACTIVE) {
        unlink(path);
        return EU_OK;
    }
    char text[8];
    snprintf(text, sizeof(text), "%d\n", status);
    return eu_write_file(path, (const uint8_t *)text, strlen(text));
}

/* The key's certificate: its record (status included) into a slot, its bytes as an output. */
static int cert_out(const eu_key *key, void *ppInfo, void *ppCert, void *pnCert)
{
    eu_buf cert;
    eu_cert parsed;
    int rc = eu_key_cert(key, &cert, &parsed);
    if (rc)
        return rc;
    EU_CERT_INFO_EX *info = ppInfo ? eu_cert_info_ex(&parsed) : NULL;
    if (ppInfo && !info)
        rc = EU_ERR_MEMORY;
    if (info) {
        int status = key_status(key->name);
        free(info->more2[4]);
        info->more2[4] = eu_strdup(STATUS_TEXT[status]);
        info->dwCode = status;
    }
    if (!rc)
        rc = eu_out_bytes(ppCert, pnCert, cert.data, cert.len);
    if (!rc && info)
        *(EU_CERT_INFO_EX **)ppInfo = info;
    else
        eu_free_cert_info_ex(info);
    eu_cert_free(&parsed);
    eu_buf_free(&cert);
    return rc;
}

/* ---- key containers ---------------------------------------------------------------------- */

/* The salted digest a key named name keeps of password. */
static void digest_of(const char *name, const char *password, char digest[65])
{
    eu_key probe = { 0 };
    probe.name = (char *)name;
    eu_key_set_password(&probe, password);
    memcpy(digest, probe.password_digest, 65);
}

static int container_secret(const char digest[65], const uint8_t *salt, uint8_t secret[SECRET_SIZE])
{
    return PKCS5_PBKDF2_HMAC(digest, 64, salt, SALT_SIZE, KDF_ROUNDS, EVP_sha256(), SECRET_SIZE, secret) == 1
        ? EU_OK : EU_ERR_UNKNOWN;
}

/* AES-256-GCM: seals in into ciphertext and tag, or opens them (EU_ERR_BAD_PASSWORD on a bad tag). */
static int gcm(int seal, const uint8_t secret[SECRET_SIZE], const uint8_t *nonce, const char *name,
               eu_span in, eu_buf *out)
{
    memset(out, 0, sizeof(*out));
    if (!seal && in.len < TAG_SIZE)
        return EU_ERR_BAD_FORMAT;
    size_t len = seal ? in.len : in.len - TAG_SIZE, size = len + TAG_SIZE;
    EVP_CIPHER_CTX *c = EVP_CIPHER_CTX_new();
    uint8_t *bytes = malloc(size);
    int n = 0, rest = 0, ok = c && bytes
        && EVP_CipherInit_ex(c, EVP_aes_256_gcm(), NULL, secret, nonce, seal) == 1
        && EVP_CipherUpdate(c, NULL, &n, (const uint8_t *)CONTAINER_MAGIC, 8) == 1
        && EVP_CipherUpdate(c, NULL, &n, (const uint8_t *)name, (int)strlen(name)) == 1
        && EVP_CipherUpdate(c, bytes, &n, in.p, (int)len) == 1;
    int rc = ok ? EU_OK : EU_ERR_UNKNOWN;
    if (ok && seal) {
        if (EVP_CipherFinal_ex(c, bytes + n, &rest) != 1
            || EVP_CIPHER_CTX_ctrl(c, EVP_CTRL_GCM_GET_TAG, TAG_SIZE, bytes + len) != 1)
            rc = EU_ERR_UNKNOWN;
        len += TAG_SIZE;
    } else if (ok) {
        if (EVP_CIPHER_CTX_ctrl(c, EVP_CTRL_GCM_SET_TAG, TAG_SIZE, (void *)(in.p + len)) != 1
            || EVP_CipherFinal_ex(c, bytes + n, &rest) != 1)
            rc = EU_ERR_BAD_PASSWORD;
    }
    if (!rc)
        rc = eu_buf_put(out, bytes, len);
    EVP_CIPHER_CTX_free(c);
    if (bytes)
        OPENSSL_clear_free(bytes, size);
    return rc;
}

/* A key's container, under password (NULL: the key's own password). */
static int container_seal(const eu_key *key, const char *password, eu_buf *out)
{
    char digest[65];
    if (password)
        digest_of(key->name, password, digest);
    else
        memcpy(digest, key->password_digest, sizeof(digest));
    uint8_t salt[SALT_SIZE], nonce[NONCE_SIZE], secret[SECRET_SIZE];
    eu_buf cert, record = { 0 }, sealed = { 0 };
    memset(out, 0, sizeof(*out));
    int rc = eu_cert_build(key, &cert);
    if (rc)
        return rc;
    rc = eu_buf_field(&record, "CERT", cert.data, cert.len);
    if (!rc)
        rc = eu_buf_field(&record, "PRIV", key->private_der, key->private_len);
    if (!rc && (RAND_bytes(salt, SALT_SIZE) != 1 || RAND_bytes(nonce, NONCE_SIZE) != 1))
        rc = EU_ERR_UNKNOWN;
    if (!rc)
        rc = container_secret(digest, salt, secret);
    if (!rc)
        rc = gcm(1, secret, nonce, key->name, (eu_span){ record.data, record.len }, &sealed);
    if (!rc)
        rc = eu_buf_put(out, CONTAINER_MAGIC, 8);
    if (!rc)
        rc = eu_buf_text_field(out, "NAME", key->name);
    if (!rc)
        rc = eu_buf_field(out, "SALT", salt, SALT_SIZE);
    if (!rc)
        rc = eu_buf_field(out, "NONC", nonce, NONCE_SIZE);
    if (!rc)
        rc = eu_buf_field(out, "SEAL", sealed.data, sealed.len);
    if (record.data)
        OPENSSL_cleanse(record.data, record.len);
    OPENSSL_cleanse(secret, sizeof(secret));
    eu_buf_free(&record);
    eu_buf_free(&sealed);
    eu_buf_free(&cert);
    if (rc)
        eu_buf_free(out);
    return rc;
}

/* Opens a container with its password: the key, whose password it is from now on. */
static int container_open(const void *data, size_t len, const char *password, eu_key *key)
{
    memset(key, 0, sizeof(*key));
    if (!data || len < 8 || memcmp(data, CONTAINER_MAGIC, 8) != 0)
        return EU_ERR_BAD_FORMAT;
    if (!password)
        return EU_ERR_BAD_PARAMETER;
    eu_span all = { (const uint8_t *)data + 8, len - 8 }, salt, nonce, sealed, cert, priv;
    char *name = eu_tlv_text(all, "NAME");
    if (!name || !*name || eu_tlv_find(all, "SALT", 0, &salt) || salt.len != SALT_SIZE
        || eu_tlv_find(all, "NONC", 0, &nonce) || nonce.len != NONCE_SIZE || eu_tlv_find(all, "SEAL", 0, &sealed)) {
        free(name);
        return EU_ERR_BAD_FORMAT;
    }
    char digest[65];
    uint8_t secret[SECRET_SIZE];
    eu_buf record = { 0 };
    eu_cert parsed = { 0 };
    digest_of(name, password, digest);
    int rc = container_secret(digest, salt.p, secret);
    if (!rc)
        rc = gcm(0, secret, nonce.p, name, sealed, &record);
    eu_span fields = { record.data, record.len };
    if (!rc && (eu_tlv_find(fields, "CERT", 0, &cert) || eu_tlv_find(fields, "PRIV", 0, &priv)
                || eu_cert_parse(cert.p, cert.len, &parsed) || !parsed.key_name || strcmp(parsed.key_name, name) != 0))
        rc = EU_ERR_BAD_FORMAT;
    if (!rc && !(key->private_der = malloc(priv.len ? priv.len : 1)))
        rc = EU_ERR_MEMORY;
    if (!rc) {
        memcpy(key->private_der, priv.p, priv.len);
        key->private_len = priv.len;
        key->name = name;
        name = NULL;
        for (int i = 0; i < EU_OWNER_COUNT; i++) {
            key->owner[i] = parsed.owner[i];
            parsed.owner[i] = NULL;
        }
        key->not_before = parsed.not_before;
        key->not_after = parsed.not_after;
        memcpy(key->password_digest, digest, sizeof(digest));
    }
    eu_cert_free(&parsed);
    if (record.data)
        OPENSSL_cleanse(record.data, record.len);
    OPENSSL_cleanse(secret, sizeof(secret));
    eu_buf_free(&record);
    free(name);
    if (rc)
        eu_key_free(key);
    return rc;
}

/* The key read into the context. */
static int context_key(void *hCtx, const eu_key **key)
{
    eu_ctx *ctx = eu_ctx_get(hCtx);
    return ctx ? eu_ctx_key(ctx, key) : EU_ERR_BAD_HANDLE;
}

/* The key read into the context, checked against its password. */
static int context_key_opened(void *hCtx, const char *password, const eu_key **key)
{
    int rc = context_key(hCtx, key);
    return rc ? rc : eu_key_check_password(*key, password);
}

/* ---- private keys ------------------------------------------------------------------------ */

/* Writes the key's container to "<name>.bak" in the key folder, under the target block's
 * password (empty: the key's own). */
EU_EXPORT int EUBackupPrivateKey(const void *pSourceMedia, const void *pTargetMedia)
{
    eu_key key;
    int rc = media_key(pSourceMedia, &key);
    if (rc)
        return rc;
    const char *password = pTargetMedia && *((const EU_MEDIA *)pTargetMedia)->password
        ? ((const EU_MEDIA *)pTargetMedia)->password : NULL;
    eu_buf container;
    if (!(rc = container_seal(&key, password, &container))) {
        char path[4200];
        snprintf(path, sizeof(path), "%s/%s.bak", eu_keys_dir(), key.name);
        rc = eu_write_file(path, container.data, container.len);
        eu_buf_free(&container);
    }
    eu_key_free(&key);
    return rc;
}

EU_EXPORT int EUChangePrivateKeyPassword(const void *pMedia, const char *pszNewPassword)
{
    if (!pszNewPassword)
        return EU_ERR_BAD_PARAMETER;
    eu_key key;
    int rc = media_key(pMedia, &key);
    if (rc)
        return rc;
    if (!eu_key_exists(key.name))
        rc = EU_ERR_KEY_NOT_FOUND;
    if (!rc)
        rc = eu_key_set_password(&key, pszNewPassword);
    if (!rc)
        rc = eu_key_save(&key);
    if (!rc) {
        eu_ctx *ctx = eu_ctx_get(NULL);
        if (ctx->has_key && strcmp(ctx->key.name, key.name) == 0)
            memcpy(ctx->key.password_digest, key.password_digest, sizeof(key.password_digest));
        forget_password(key.name);
    }
    eu_key_free(&key);
    return rc;
}

/* A software key (a container) under a new password. */
EU_EXPORT int EUChangeSoftwarePrivateKeyPassword(const void *pKey, int nKeyLength, const char *pszOldPassword,
                                                 const char *pszNewPassword, void *ppKey, int *pnKeyLength)
{
    if (!pszNewPassword || nKeyLength < 0)
        return EU_ERR_BAD_PARAMETER;
    eu_key key;
    int rc = container_open(pKey, (size_t)nKeyLength, pszOldPassword, &key);
    if (rc)
        return rc;
    eu_buf container;
    if (!(rc = container_seal(&key, pszNewPassword, &container))) {
        rc = eu_out_bytes(ppKey, pnKeyLength, container.data, container.len);
        eu_buf_free(&container);
    }
    eu_key_free(&key);
    return rc;
}

EU_EXPORT int EUDestroyPrivateKey(const void *pMedia)
{
    eu_key key;
    int rc = media_key(pMedia, &key);
    if (rc)
        return rc;
    rc = eu_key_remove(key.name);
    if (!rc) {
        set_key_status(key.name, STATUS_ACTIVE);
        forget_password(key.name);
        drop_default_key(key.name);
    }
    eu_key_free(&key);
    return rc;
}

EU_EXPORT int EUGetKeyInfo(const void *pMedia, void *ppInfo, int *pnInfoLength)
{
    if (!pMedia)
        return EU_ERR_BAD_PARAMETER;
    eu_key key;
    int rc = media_key(pMedia, &key);
    if (rc)
        return rc;
    rc = eu_key_cert_out(&key, ppInfo, pnInfoLength);
    eu_key_free(&key);
    return rc;
}

EU_EXPORT int EUGetKeyInfoBinary(const void *pKey, int nKeyLength, const char *pszPassword, void *ppInfo,
                                 int *pnInfoLength)
{
    if (nKeyLength < 0)
        return EU_ERR_BAD_PARAMETER;
    eu_key key;
    int rc = container_open(pKey, (size_t)nKeyLength, pszPassword, &key);
    if (rc)
        return rc;
    rc = eu_key_cert_out(&key, ppInfo, pnInfoLength);
    eu_key_free(&key);
    return rc;
}

EU_EXPORT int EUGetKeyInfoFile(const char *pszFileName, const char *pszPassword, void *ppInfo, int *pnInfoLength)
{
    eu_buf file;
    int rc = eu_read_file(pszFileName, &file);
    if (rc)
        return rc;
    rc = EUGetKeyInfoBinary(file.data, (int)file.len, pszPassword, ppInfo, pnInfoLength);
    eu_buf_free(&file);
    return rc;
}

EU_EXPORT int EUCtxGetPrivateKeyInfo(void *hCtx, void *ppInfo, int *pnInfoLength)
{
    const eu_key *key;
    int rc = context_key(hCtx, &key);
    return rc ? rc : eu_key_cert_out(key, ppInfo, pnInfoLength);
}

/* The context's key has one entry (index 0): its type, its bits and its names (the key's name,
 * the subject's CN, the serial). */
EU_EXPORT int EUCtxEnumPrivateKeyInfo(void *hCtx, int nIndex, int *pnType, int *pnBits, int *pnCount,
                                      char **ppszNames)
{
    const eu_key *key;
    int rc = context_key(hCtx, &key);
    if (rc)
        return rc;
    if (nIndex != 0)
        return EU_ERR_BAD_INDEX;
    char *names[3] = { key->name, key->owner[EU_F_SUBJ_CN] ? key->owner[EU_F_SUBJ_CN] : "",
                       key->owner[EU_F_SERIAL] ? key->owner[EU_F_SERIAL] : "" };
    if ((rc = eu_out_strings(ppszNames, names, 3)))
        return rc;
    eu_out_int(pnType, KEY_TYPE_SIGNING);
    eu_out_int(pnBits, 256);
    eu_out_int(pnCount, 3);
    return EU_OK;
}

/* ---- export and key stores ---------------------------------------------------------------- */

static int export_container(void *hCtx, const char *pszPassword, const char *pszContainerPassword, eu_buf *out)
{
    const eu_key *key;
    int rc = context_key_opened(hCtx, pszPassword, &key);
    if (rc)
        return rc;
    return pszContainerPassword ? container_seal(key, pszContainerPassword, out) : EU_ERR_BAD_PARAMETER;
}

EU_EXPORT int EUCtxExportPrivateKeyContainer(void *hCtx, const char *pszPassword, const char *pszContainerPassword,
                                             void *ppContainer, int *pnContainerLength)
{
    eu_buf container;
    int rc = export_container(hCtx, pszPassword, pszContainerPassword, &container);
    if (rc)
        return rc;
    rc = eu_out_bytes(ppContainer, pnContainerLength, container.data, container.len);
    eu_buf_free(&container);
    return rc;
}

EU_EXPORT int EUCtxExportPrivateKeyContainerFile(void *hCtx, const char *pszFileName, const char *pszPassword,
                                                 const char *pszContainerPassword)
{
    eu_buf container;
    int rc = export_container(hCtx, pszPassword, pszContainerPassword, &container);
    if (rc)
        return rc;
    rc = eu_write_file(pszFileName, container.data, container.len);
    eu_buf_free(&container);
    return rc;
}

/* A key store of the context's key: one entry per alias; pbWithKey[i] puts the key (its container,
 * under the key's password) into entry i, bWithCertificates the certificate into every entry. */
static int export_store(void *hCtx, const char *pszPassword, int bWithCertificates, int nCount,
                        const int32_t *pbWithKey, const char *pszAliases, eu_buf *out)
{
    const eu_key *key;
    memset(out, 0, sizeof(*out));
    int rc = context_key_opened(hCtx, pszPassword, &key);
    if (rc)
        return rc;
    if (nCount <= 0 || !pbWithKey || !pszAliases)
        return EU_ERR_BAD_PARAMETER;
    eu_buf container, cert;
    if ((rc = container_seal(key, NULL, &container)))
        return rc;
    if ((rc = eu_cert_build(key, &cert))) {
        eu_buf_free(&container);
        return rc;
    }
    rc = eu_buf_put(out, STORE_MAGIC, 8);
    const char *alias = pszAliases;
    for (int i = 0; !rc && i < nCount; i++, alias += strlen(alias) + 1) {
        const char *earlier = pszAliases;
        for (int j = 0; j < i; j++, earlier += strlen(earlier) + 1)
            if (strcmp(earlier, alias) == 0)
                rc = EU_ERR_BAD_PARAMETER;
        if (!*alias || (!pbWithKey[i] && !bWithCertificates))
            rc = EU_ERR_BAD_PARAMETER;
        eu_buf entry = { 0 };
        if (!rc)
            rc = eu_buf_text_field(&entry, "ALIA", alias);
        if (!rc && pbWithKey[i])
            rc = eu_buf_field(&entry, "KEYC", container.data, container.len);
        if (!rc && bWithCertificates)
            rc = eu_buf_field(&entry, "CERT", cert.data, cert.len);
        if (!rc)
            rc = eu_buf_field(out, "ENTR", entry.data, entry.len);
        eu_buf_free(&entry);
    }
    eu_buf_free(&container);
    eu_buf_free(&cert);
    if (rc)
        eu_buf_free(out);
    return rc;
}

EU_EXPORT int EUCtxExportPrivateKeyPFXContainer(void *hCtx, const char *pszPassword, int bWithCertificates,
                                                int nCount, const int32_t *pbWithKey, const char *pszAliases,
                                                void *ppStore, int *pnStoreLength)
{
    eu_buf store;
    int rc = export_store(hCtx, pszPassword, bWithCertificates, nCount, pbWithKey, pszAliases, &store);
    if (rc)
        return rc;
    rc = eu_out_bytes(ppStore, pnStoreLength, store.data, store.len);
    eu_buf_free(&store);
    return rc;
}

EU_EXPORT int EUCtxExportPrivateKeyPFXContainerFile(void *hCtx, const char *pszPassword, int bWithCertificates,
                                                    int nCount, const int32_t *pbWithKey, const char *pszAliases,
                                                    const char *pszFileName)
{
    eu_buf store;
    int rc = export_store(hCtx, pszPassword, bWithCertificates, nCount, pbWithKey, pszAliases, &store);
    if (rc)
        return rc;
    rc = eu_write_file(pszFileName, store.data, store.len);
    eu_buf_free(&store);
    return rc;
}

static int store_entries(const void *pStore, int nLength, eu_span *all)
{
    if (!pStore || nLength < 8 || memcmp(pStore, STORE_MAGIC, 8) != 0)
        return EU_ERR_BAD_FORMAT;
    *all = (eu_span){ (const uint8_t *)pStore + 8, (size_t)nLength - 8 };
    return EU_OK;
}

/* The alias of the key store's index-th entry that holds a key. */
EU_EXPORT int EUEnumJKSPrivateKeys(const void *pStore, int nLength, int nIndex, char **ppszAlias)
{
    eu_span all, entry, key;
    int rc = store_entries(pStore, nLength, &all);
    for (int i = 0; !rc && eu_tlv_find(all, "ENTR", i, &entry) == EU_OK; i++)
        if (eu_tlv_find(entry, "KEYC", 0, &key) == EU_OK && nIndex-- == 0) {
            char *alias = eu_tlv_text(entry, "ALIA");
            rc = alias ? eu_out_text(ppszAlias, alias) : EU_ERR_BAD_FORMAT;
            free(alias);
            return rc;
        }
    return rc ? rc : EU_ERR_BAD_INDEX;
}

EU_EXPORT int EUEnumJKSPrivateKeysFile(const char *pszFileName, int nIndex, char **ppszAlias)
{
    eu_buf file;
    int rc = eu_read_file(pszFileName, &file);
    if (rc)
        return rc;
    rc = EUEnumJKSPrivateKeys(file.data, (int)file.len, nIndex, ppszAlias);
    eu_buf_free(&file);
    return rc;
}

EU_EXPORT void EUFreeCertificatesArray(int nCount, void **ppItems, int32_t *pnSizes)
{
    for (int i = 0; ppItems && i < nCount; i++)
        free(ppItems[i]);
    free(ppItems);
    free(pnSizes);
}

/* The key (its container, under the export's password) and the certificates of an alias. */
EU_EXPORT int EUGetJKSPrivateKey(const void *pStore, int nLength, const char *pszAlias, void *ppKey,
                                 int *pnKeyLength, void ***pppCertificates, int *pnCount, int32_t **ppnSizes)
{
    eu_span all, entry, key, cert;
    int rc = store_entries(pStore, nLength, &all);
    if (rc)
        return rc;
    if (!pszAlias)
        return EU_ERR_BAD_PARAMETER;
    for (int i = 0; eu_tlv_find(all, "ENTR", i, &entry) == EU_OK; i++) {
        char *alias = eu_tlv_text(entry, "ALIA");
        int found = alias && strcmp(alias, pszAlias) == 0;
        free(alias);
        if (!found)
            continue;
        if (eu_tlv_find(entry, "KEYC", 0, &key))
            return EU_ERR_KEY_NOT_FOUND;
        int count = eu_tlv_count(entry, "CERT");
        void **items = count ? calloc((size_t)count, sizeof(void *)) : NULL;
        int32_t *sizes = count ? calloc((size_t)count, sizeof(int32_t)) : NULL;
        rc = count && (!items || !sizes) ? EU_ERR_MEMORY : EU_OK;
        for (int j = 0; !rc && j < count; j++) {
            eu_tlv_find(entry, "CERT", j, &cert);
            if (!(items[j] = malloc(cert.len ? cert.len : 1)))
                rc = EU_ERR_MEMORY;
            else
                memcpy(items[j], cert.p, cert.len);
            sizes[j] = (int32_t)cert.len;
        }
        if (!rc)
            rc = eu_out_bytes(ppKey, pnKeyLength, key.p, key.len);
        if (rc || !pppCertificates) {
            EUFreeCertificatesArray(count, items, sizes);
            return rc;
        }
        *pppCertificates = items;
        eu_out_int(pnCount, count);
        if (ppnSizes)
            *ppnSizes = sizes;
        else
            free(sizes);
        return EU_OK;
    }
    return EU_ERR_KEY_NOT_FOUND;
}

EU_EXPORT int EUGetJKSPrivateKeyFile(const char *pszFileName, const char *pszAlias, void *ppKey, int *pnKeyLength,
                                     void ***pppCertificates, int *pnCount, int32_t **ppnSizes)
{
    eu_buf file;
    int rc = eu_read_file(pszFileName, &file);
    if (rc)
        return rc;
    rc = EUGetJKSPrivateKey(file.data, (int)file.len, pszAlias, ppKey, pnKeyLength, pppCertificates, pnCount, ppnSizes);
    eu_buf_free(&file);
    return rc;
}

/* Batch form of EUChangeSoftwarePrivateKeyPassword for containers of one named key: each input
 * given (a container of the key named, under the first password) comes out under the second. */
EU_EXPORT int NativeConfigureBuffers(void *hCtx, const char *pszKeyName,
    const void *pFirst, int nFirstLength, const void *pSecond, int nSecondLength,
    const void *pThird, int nThirdLength, const void *pFourth, int nFourthLength,
    const char *pszFirstPassword, const char *pszSecondPassword,
    void *ppFirst, int *pnFirst, void *ppSecond, int *pnSecond,
    void *ppThird, int *pnThird, void *ppFourth, int *pnFourth)
{
    const void *inputs[4] = { pFirst, pSecond, pThird, pFourth };
    const int lengths[4] = { nFirstLength, nSecondLength, nThirdLength, nFourthLength };
    void *outputs[4] = { ppFirst, ppSecond, ppThird, ppFourth };
    int *output_lengths[4] = { pnFirst, pnSecond, pnThird, pnFourth };
    if (!eu_ctx_get(hCtx))
        return EU_ERR_BAD_HANDLE;
    if (!pszKeyName || !pszFirstPassword || !pszSecondPassword || (!pFirst && !pSecond && !pThird && !pFourth))
        return EU_ERR_BAD_PARAMETER;
    int rc = EU_OK;
    for (int i = 0; !rc && i < 4; i++) {
        if (!inputs[i])
            continue;
        eu_key key;
        eu_buf container;
        if (lengths[i] < 0 || (rc = container_open(inputs[i], (size_t)lengths[i], pszFirstPassword, &key)))
            return rc ? rc : EU_ERR_BAD_PARAMETER;
        if (strcmp(key.name, pszKeyName) != 0)
            rc = EU_ERR_KEY_NOT_FOUND;
        if (!rc && !(rc = container_seal(&key, pszSecondPassword, &container))) {
            rc = eu_out_bytes(outputs[i], output_lengths[i], container.data, container.len);
            eu_buf_free(&container);
        }
        eu_key_free(&key);
    }
    return rc;
}

/* ---- own certificates ---------------------------------------------------------------------- */

EU_EXPORT int EUCtxGetCertificateFromPrivateKey(void *hCtx, const char *pszPassword, void *ppInfo, void *ppCert,
                                                int *pnCertLength)
{
    const eu_key *key;
    int rc = context_key_opened(hCtx, pszPassword, &key);
    return rc ? rc : cert_out(key, ppInfo, ppCert, pnCertLength);
}

EU_EXPORT int EUCtxEnumOwnCertificates(void *hCtx, int nIndex, void *ppInfo, void *ppCert, int *pnCertLength)
{
    if (!eu_ctx_get(hCtx))
        return EU_ERR_BAD_HANDLE;
    char *name;
    eu_key key;
    int rc = key_name_at(nIndex, &name);
    if (rc)
        return rc;
    if (!(rc = eu_key_load(name, &key))) {
        rc = cert_out(&key, ppInfo, ppCert, pnCertLength);
        eu_key_free(&key);
    }
    free(name);
    return rc;
}

/* The status of the context's key's certificate, if its type is asked for; revoked is final. */
static int change_status(void *hCtx, int nKeyType, int nStatus)
{
    const eu_key *key;
    int rc = context_key(hCtx, &key);
    if (rc)
        return rc;
    if (nKeyType != KEY_TYPE_ANY && nKeyType != KEY_TYPE_SIGNING)
        return EU_ERR_KEY_NOT_FOUND;
    if (nStatus < STATUS_ACTIVE || nStatus > STATUS_REVOKED)
        return EU_ERR_BAD_PARAMETER;
    if (!eu_key_exists(key->name))
        return EU_ERR_KEY_NOT_FOUND;
    if (key_status(key->name) == STATUS_REVOKED && nStatus != STATUS_REVOKED)
        return EU_ERR_BAD_STATE;
    return set_key_status(key->name, nStatus);
}

EU_EXPORT int EUChangeOwnCertificatesStatus(int nKeyType, int nStatus)
{
    return change_status(NULL, nKeyType, nStatus);
}

EU_EXPORT int EUCtxChangeOwnCertificatesStatus(void *hCtx, int nKeyType, int nStatus)
{
    return change_status(hCtx, nKeyType, nStatus);
}

/* A new certificate of a key (see the top), for the subject given (NULL: the key's); its
 * password stays. */
static int renew_key(const eu_key *old, char *const owner[EU_OWNER_COUNT], int days, const char *cn, int keep_pair,
                     eu_key *out)
{
    char *subject[EU_OWNER_COUNT];
    memcpy(subject, owner ? owner : old->owner, sizeof(subject));
    if (cn && *cn)
        subject[EU_F_SUBJ_CN] = (char *)cn;
    int rc = eu_key_generate(old->name, "", subject, days, out);
    if (rc)
        return rc;
    memcpy(out->password_digest, old->password_digest, sizeof(out->password_digest));
    if (keep_pair) {
        uint8_t *der = malloc(old->private_len ? old->private_len : 1);
        if (!der) {
            eu_key_free(out);
            return EU_ERR_MEMORY;
        }
        memcpy(der, old->private_der, old->private_len);
        OPENSSL_clear_free(out->private_der, out->private_len);
        out->private_der = der;
        out->private_len = old->private_len;
    }
    return EU_OK;
}

/* Saves a key of the key folder anew: its status starts over, a context holding it takes it. */
static int save_renewed(eu_ctx *ctx, const eu_key *key)
{
    int rc = eu_key_save(key);
    if (!rc)
        set_key_status(key->name, STATUS_ACTIVE);
    eu_ctx *holders[2] = { ctx, eu_ctx_get(NULL) };
    for (int i = 0; !rc && i < 2; i++)
        if (holders[i] && holders[i]->has_key && strcmp(holders[i]->key.name, key->name) == 0)
            rc = eu_ctx_set_key(holders[i], key);
    return rc;
}

typedef struct {
    const void *media;
    const char *name, *name_password;     /* a named key */
    const void *key;                      /* a container and its password */
    int key_length;
    const char *key_password;
} key_source;

typedef struct {
    const void *media;
    const char *name, *name_password;     /* a new named key */
    const char *password;                 /* a container handed out */
    void *ppOut, *pnOut;
} key_target;

/* New certificate from a key source (a container, a named key, a media block, or the context's
 * key) to a target (a container handed out, a new named key, or the media block's key). */
static int make_certificate(eu_ctx *ctx, const key_source *source, int days, int keep_pair, const char *cn,
                            const key_target *target)
{
    if (!ctx)
        return EU_ERR_BAD_HANDLE;
    eu_key old, fresh, replaced;
    int rc;
    if (source->key)
        rc = source->key_length < 0 ? EU_ERR_BAD_PARAMETER
            : container_open(source->key, (size_t)source->key_length, source->key_password, &old);
    else if (source->name)
        rc = eu_key_open(source->name, source->name_password, &old);
    else if (source->media)
        rc = media_key(source->media, &old);
    else {
        const eu_key *held;
        rc = eu_ctx_key(ctx, &held);
        if (!rc)
            rc = eu_key_copy(held, &old);
    }
    if (rc)
        return rc;
    rc = renew_key(&old, NULL, days, cn, keep_pair, &fresh);
    eu_key_free(&old);
    if (rc)
        return rc;
    if (target->ppOut) {
        eu_buf container;
        rc = target->password ? container_seal(&fresh, target->password, &container) : EU_ERR_BAD_PARAMETER;
        if (!rc) {
            rc = eu_out_bytes(target->ppOut, target->pnOut, container.data, container.len);
            eu_buf_free(&container);
        }
    } else if (target->name) {
        char *name = eu_strdup(target->name);
        if (!name || !target->name_password)
            rc = name ? EU_ERR_BAD_PARAMETER : EU_ERR_MEMORY;
        else if (eu_key_exists(name))
            rc = EU_ERR_KEY_EXISTS;
        free(fresh.name);
        fresh.name = name;
        if (!rc && !(rc = eu_key_set_password(&fresh, target->name_password)))
            rc = save_renewed(ctx, &fresh);
    } else if (target->media) {
        if (!(rc = media_key(target->media, &replaced))) {
            free(fresh.name);
            fresh.name = eu_strdup(replaced.name);
            memcpy(fresh.password_digest, replaced.password_digest, sizeof(fresh.password_digest));
            rc = fresh.name ? save_renewed(ctx, &fresh) : EU_ERR_MEMORY;
            eu_key_free(&replaced);
        }
    } else
        rc = EU_ERR_BAD_PARAMETER;
    eu_key_free(&fresh);
    return rc;
}

EU_EXPORT int EUMakeNewCertificate(const void *pMedia, const void *pKey, int nKeyLength, const char *pszPassword,
    int nDays, int nSecond, int bKeepKeyPair, int nThird, const char *pszSubjectCN, int nFourth, int nFifth,
    const char *pszSecondText, const void *pTargetMedia, const char *pszTargetPassword, void *ppKey, int *pnKeyLength)
{
    key_source source = { pMedia, NULL, NULL, pKey, nKeyLength, pszPassword };
    key_target target = { pTargetMedia, NULL, NULL, pszTargetPassword, ppKey, pnKeyLength };
    return make_certificate(eu_ctx_get(NULL), &source, nDays, bKeepKeyPair, pszSubjectCN, &target);
}

EU_EXPORT int EUCtxMakeNewNamedCertificate(void *hCtx, const void *pMedia, const char *pszKeyName,
    const char *pszKeyPassword, const void *pKey, int nKeyLength, const char *pszPassword, int nDays, int nSecond,
    int bKeepKeyPair, int nThird, const char *pszSubjectCN, int nFourth, int nFifth, const char *pszSecondText,
    const void *pTargetMedia, const char *pszTargetName, const char *pszTargetNamePassword,
    const char *pszTargetPassword, void *ppKey, int *pnKeyLength)
{
    key_source source = { pMedia, pszKeyName, pszKeyPassword, pKey, nKeyLength, pszPassword };
    key_target target = { pTargetMedia, pszTargetName, pszTargetNamePassword, pszTargetPassword, ppKey, pnKeyLength };
    return make_certificate(eu_ctx_get(hCtx), &source, nDays, bKeepKeyPair, pszSubjectCN, &target);
}

/* A new own certificate of the context's key, in the key folder and the context; the stand-in's
 * keys are P-256 signing keys only: another length, or a second key, is not supported. */
EU_EXPORT int EUCtxMakeNewOwnCertificate(void *hCtx, int nKeyType, int nKeyLength, int bKeepKeyPair,
    int nKeyParameter, const char *pszParameterPath, int nSecondKeyType, int nSecondKeyLength,
    const char *pszSecondParameterPath)
{
    eu_ctx *ctx = eu_ctx_get(hCtx);
    const eu_key *key;
    int rc = ctx ? eu_ctx_key(ctx, &key) : EU_ERR_BAD_HANDLE;
    if (rc)
        return rc;
    if ((nKeyLength != 0 && nKeyLength != 256) || nSecondKeyType != 0)
        return EU_ERR_NOT_SUPPORTED;
    if (!eu_key_exists(key->name))
        return EU_ERR_KEY_NOT_FOUND;
    eu_key fresh;
    if ((rc = renew_key(key, NULL, 0, NULL, bKeepKeyPair, &fresh)))
        return rc;
    rc = save_renewed(ctx, &fresh);
    eu_key_free(&fresh);
    return rc;
}

/* The key of the key folder a request (a key's certificate, as key generation hands it out) is
 * of: the one named in it, with the same public key. */
static int request_key(const void *pRequest, int nLength, eu_key *key, eu_cert *request)
{
    memset(key, 0, sizeof(*key));
    int rc = nLength < 0 ? EU_ERR_BAD_PARAMETER : eu_cert_parse(pRequest, (size_t)nLength, request);
    if (rc)
        return rc;
    eu_buf cert;
    eu_cert own;
    if (!request->key_name || eu_key_load(request->key_name, key))
        rc = EU_ERR_KEY_NOT_FOUND;
    else if (!(rc = eu_key_cert(key, &cert, &own))) {
        if (own.public_der.len != request->public_der.len
            || memcmp(own.public_der.p, request->public_der.p, own.public_der.len) != 0)
            rc = EU_ERR_KEY_NOT_FOUND;
        eu_cert_free(&own);
        eu_buf_free(&cert);
    }
    if (rc) {
        eu_key_free(key);
        eu_cert_free(request);
    }
    return rc;
}

/* New own certificates from up to four requests: each request's key gets a certificate with the
 * request's subject and validity length, for the same key pair. All are checked before any. */
EU_EXPORT int EUCtxMakeNewOwnCertificateWithCR(void *hCtx, const void *pFirst, int nFirstLength,
    const void *pSecond, int nSecondLength, const void *pThird, int nThirdLength, const void *pFourth,
    int nFourthLength)
{
    const void *requests[4] = { pFirst, pSecond, pThird, pFourth };
    const int lengths[4] = { nFirstLength, nSecondLength, nThirdLength, nFourthLength };
    eu_ctx *ctx = eu_ctx_get(hCtx);
    if (!ctx)
        return EU_ERR_BAD_HANDLE;
    if (!pFirst && !pSecond && !pThird && !pFourth)
        return EU_ERR_BAD_PARAMETER;
    int rc = EU_OK;
    for (int pass = 0; pass < 2 && !rc; pass++)
        for (int i = 0; i < 4 && !rc; i++) {
            eu_key key, fresh;
            eu_cert request;
            if (!requests[i] || (rc = request_key(requests[i], lengths[i], &key, &request)))
                continue;
            int days = (int)((request.not_after - request.not_before) / 86400);
            if (pass == 1 && !(rc = renew_key(&key, request.owner, days, NULL, 1, &fresh))) {
                rc = save_renewed(ctx, &fresh);
                eu_key_free(&fresh);
            }
            eu_key_free(&key);
            eu_cert_free(&request);
        }
    return rc;
}

/* ---- key media ---------------------------------------------------------------------------- */

EU_EXPORT int EUGetKeyMediaDeviceInfo(const void *pMedia, void *ppInfo)
{
    char *name;
    int rc = media_device(pMedia, &name);
    if (rc)
        return rc;
    EU_DEVICE_INFO *info = malloc(sizeof(*info));
    if (!info) {
        free(name);
        return EU_ERR_MEMORY;
    }
    info->index = ((const EU_MEDIA *)pMedia)->device;
    info->name = name;
    if (ppInfo)
        *(EU_DEVICE_INFO **)ppInfo = info;
    else {
        free(name);
        free(info);
    }
    return EU_OK;
}

EU_EXPORT void EUFreeKeyMediaDeviceInfo(void *pInfo)
{
    EU_DEVICE_INFO *info = pInfo;
    if (!info)
        return;
    free(info->name);
    free(info);
}

/* Sets the password of a device for the calls given its block without one (the password must
 * open its key; an empty one forgets it); a null block forgets them all. */
EU_EXPORT int EUSetKeyMediaPassword(const void *pMedia)
{
    if (!pMedia) {
        forget_password(NULL);
        return EU_OK;
    }
    char *name;
    int rc = media_device(pMedia, &name);
    if (rc)
        return rc == EU_ERR_BAD_INDEX ? EU_ERR_KEY_NOT_FOUND : rc;
    const char *password = ((const EU_MEDIA *)pMedia)->password;
    eu_key key;
    if (!*password)
        forget_password(name);
    else if (!(rc = eu_key_open(name, password, &key))) {
        eu_key_free(&key);
        rc = remember_password(name, password);
    }
    free(name);
    return rc;
}

/* ---- keys generated with a handle ---------------------------------------------------------- */

/*
 * As EUCtxGenerateNamedPrivateKeyEx, with four requests and a handle of the new key (freed by
 * EUCtxFreePrivateKey); nDays is the certificate's validity (0: a year), the option text its
 * issuer's CN, and bRead makes the key sign in the context too, as reading it would.
 */
EU_EXPORT int EUCtxGenerateNamedPrivateKey2Ex(void *hCtx, void *pMedia, const char *pszKeyName,
    const char *pszPassword, int bRead, int nKeyType, int nKeyLength, int nKeyParameter,
    const char *pszParameterPath, int nSecondKeyType, int nSecondKeyLength, const char *pszSecondParameterPath,
    int nDays, const char *pszIssuerCN, const EU_OWNER_BLOCK *pOwner, const char *pszLabel, void **phKey,
    void *ppFirstRequest, void *pnFirstRequest, char *pszFirstName, void *ppSecondRequest, void *pnSecondRequest,
    char *pszSecondName, void *ppThirdRequest, void *pnThirdRequest, char *pszThirdName,
    void *ppFourthRequest, void *pnFourthRequest, char *pszFourthName)
{
    eu_ctx *ctx = eu_ctx_get(hCtx);
    if (!ctx)
        return EU_ERR_BAD_HANDLE;
    if (!pszKeyName || !*pszKeyName || !pszPassword || !phKey || nDays < 0)
        return EU_ERR_BAD_PARAMETER;
    if (eu_key_exists(pszKeyName))
        return EU_ERR_KEY_EXISTS;
    char *subject[EU_OWNER_COUNT] = { 0 };
    if (pOwner)
        for (int i = 0; i + EU_F_SUBJ_CN < EU_OWNER_COUNT; i++)
            subject[EU_F_SUBJ_CN + i] = pOwner->text[i];
    subject[EU_F_ISSUER_CN] = (char *)pszIssuerCN;
    eu_key key;
    int rc = eu_key_generate(pszKeyName, pszPassword, subject, nDays, &key);
    if (rc)
        return rc;
    eu_ctx *handle = NULL;
    if (!(rc = eu_key_save(&key)) && !(handle = eu_ctx_new()))
        rc = EU_ERR_MEMORY;
    if (!rc)
        rc = eu_ctx_set_key(handle, &key);
    if (!rc && bRead)
        rc = eu_ctx_set_key(ctx, &key);
    void *requests[4][3] = { { ppFirstRequest, pnFirstRequest, pszFirstName },
                             { ppSecondRequest, pnSecondRequest, pszSecondName },
                             { ppThirdRequest, pnThirdRequest, pszThirdName },
                             { ppFourthRequest, pnFourthRequest, pszFourthName } };
    for (int i = 0; !rc && i < 4; i++)
        rc = eu_fill_request(&key, i + 1, requests[i][0], requests[i][1], requests[i][2]);
    eu_key_free(&key);
    if (rc) {
        eu_ctx_free(handle);
        return rc;
    }
    *phKey = handle;
    return EU_OK;
}
