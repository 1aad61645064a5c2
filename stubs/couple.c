/*
 * STAND-IN of the native signing library (see eusign.h): two-party signing (a couple sign).
 *
 * The client holds the signing key; the server takes part in each sign, for the ECDSA nonce is
 * the product of a share of each (k = kc * ks), so neither signs alone. The result is an ordinary
 * container of the core (one SIGN group, by the client's certificate) that EUVerifyData accepts.
 * Each step 1 returns a couple handle (freed by EUCtxFreeCoupleSign) that its step 2 takes.
 *   client step 1 (the client's key handle, mode: 1 puts the data into the container): gives
 *     "EUSTUBC1": 'CERT' the client's certificate, 'RPNT' Rc = kc*G, 'MODE' the mode.
 *   server step 1 (the server's key handle, mode: 1 when the data given is its 32-byte SHA-256
 *     hash, the client's info, the data): R = ks*Rc, r = x(R) mod n; gives "EUSTUBS1": 'HASH',
 *     'TIME', 'RVAL' r, 'CERT' the server's certificate and 'SIGV' its signature over the hash,
 *     the time, r and the client's info.
 *   client step 2 (its handle, the server's info): checks the server's signature; gives
 *     "EUSTUBC2": 'SVAL' s' = kc^-1 (z + r d) mod n, z the digest the core signs (of the hash, the
 *     time and the client's certificate), d the client's key.
 *   server step 2 (its handle, the client's second info): s = ks^-1 s' mod n; gives the container
 *     once its signature verifies.
 */
#include "eusign.h"

#include <stdlib.h>
#include <string.h>

#include <openssl/bn.h>
#include <openssl/core_names.h>
#include <openssl/ec.h>
#include <openssl/evp.h>
#include <openssl/obj_mac.h>
#include <openssl/x509.h>

#define COUPLE_MAGIC 0x45554353u
#define CLIENT_MAGIC_1 "EUSTUBC1"
#define SERVER_MAGIC_1 "EUSTUBS1"
#define CLIENT_MAGIC_2 "EUSTUBC2"
#define SCALAR_SIZE 32

enum { CLIENT = 1, SERVER = 2 };
enum { MODE_INTERNAL = 1, MODE_HASH = 1 };

typedef struct {
    uint32_t magic;
    int role;
    int done;                 /* step 2 ran */
    eu_key key;               /* the client's key */
    BIGNUM *k;                /* this side's share of the nonce */
    BIGNUM *r;
    eu_buf client_info;       /* the client's step-1 info */
    eu_buf cert;              /* the client's certificate */
    uint8_t hash[EU_HASH_SIZE];
    int64_t time;
    int internal;
    eu_buf data;              /* the server's: the data, when it goes into the container */
} couple;

static couple *couple_get(void *handle, int role)
{
    couple *c = handle;
    return c && c->magic == COUPLE_MAGIC && c->role == role ? c : NULL;
}

EU_EXPORT void EUCtxFreeCoupleSign(void *hCoupleSign)
{
    couple *c = hCoupleSign;
    if (!c || c->magic != COUPLE_MAGIC)
        return;
    if (c->role == CLIENT)
        eu_key_free(&c->key);
    BN_clear_free(c->k);
    BN_free(c->r);
    eu_buf_free(&c->client_info);
    eu_buf_free(&c->cert);
    eu_buf_free(&c->data);
    c->magic = 0;
    free(c);
}

/* ---- the curve ------------------------------------------------------------------------------ */

typedef struct {
    EC_GROUP *group;
    const BIGNUM *order;
    BN_CTX *bn;
} curve;

static int curve_open(curve *cv)
{
    cv->group = EC_GROUP_new_by_curve_name(NID_X9_62_prime256v1);
    cv->bn = BN_CTX_new();
    cv->order = cv->group ? EC_GROUP_get0_order(cv->group) : NULL;
    return cv->group && cv->bn && cv->order ? EU_OK : EU_ERR_UNKNOWN;
}

static void curve_close(curve *cv)
{
    EC_GROUP_free(cv->group);
    BN_CTX_free(cv->bn);
}

/* A nonzero scalar below the order. */
static BIGNUM *random_scalar(const curve *cv)
{
    BIGNUM *k = BN_new();
    while (k && (BN_priv_rand_range(k, cv->order) != 1 || BN_is_zero(k))) {
        BN_free(k);
        k = BN_new();
    }
    return k;
}

static int scalar_field(eu_buf *b, const char tag[4], const BIGNUM *v)
{
    uint8_t bytes[SCALAR_SIZE];
    if (BN_bn2binpad(v, bytes, SCALAR_SIZE) != SCALAR_SIZE)
        return EU_ERR_UNKNOWN;
    return eu_buf_field(b, tag, bytes, SCALAR_SIZE);
}

static BIGNUM *scalar_from(eu_span all, const char tag[4], const curve *cv)
{
    eu_span field;
    if (eu_tlv_find(all, tag, 0, &field) || field.len != SCALAR_SIZE)
        return NULL;
    BIGNUM *v = BN_bin2bn(field.p, SCALAR_SIZE, NULL);
    if (v && (BN_is_zero(v) || BN_cmp(v, cv->order) >= 0)) {
        BN_free(v);
        v = NULL;
    }
    return v;
}

/* z: the digest the core's signature covers (the hash, the time, the certificate). */
static BIGNUM *message_scalar(const uint8_t hash[EU_HASH_SIZE], int64_t time, eu_span cert)
{
    eu_buf msg = { 0 };
    uint8_t z[EU_HASH_SIZE];
    int rc = eu_buf_put(&msg, hash, EU_HASH_SIZE);
    if (!rc)
        rc = eu_buf_i64(&msg, time);
    if (!rc)
        rc = eu_buf_put(&msg, cert.p, cert.len);
    if (!rc)
        rc = eu_hash(msg.data, msg.len, z);
    eu_buf_free(&msg);
    return rc ? NULL : BN_bin2bn(z, EU_HASH_SIZE, NULL);
}

static BIGNUM *private_scalar(const eu_key *key)
{
    const unsigned char *der = key->private_der;
    EVP_PKEY *pkey = d2i_AutoPrivateKey(NULL, &der, (long)key->private_len);
    BIGNUM *d = NULL;
    if (pkey)
        EVP_PKEY_get_bn_param(pkey, OSSL_PKEY_PARAM_PRIV_KEY, &d);
    EVP_PKEY_free(pkey);
    return d;
}

/* What the server signs: the hash, the time, r and the client's info. */
static int server_message(const uint8_t hash[EU_HASH_SIZE], int64_t time, const BIGNUM *r, eu_span client_info,
                          eu_buf *msg)
{
    memset(msg, 0, sizeof(*msg));
    int rc = eu_buf_put(msg, hash, EU_HASH_SIZE);
    if (!rc)
        rc = eu_buf_i64(msg, time);
    if (!rc)
        rc = scalar_field(msg, "RVAL", r);
    if (!rc)
        rc = eu_buf_put(msg, client_info.p, client_info.len);
    return rc;
}

/* ---- the steps -------------------------------------------------------------------------- */

EU_EXPORT int EUCtxClientCreateCoupleSignStep1(void *hCtx, int nMode, void *ppClientInfo, int *pnClientInfoLength,
                                               void **phCoupleSign)
{
    eu_ctx *ctx = eu_ctx_get(hCtx);
    const eu_key *key;
    int rc = ctx ? eu_ctx_key(ctx, &key) : EU_ERR_BAD_HANDLE;
    if (rc)
        return rc;
    if (!phCoupleSign || (nMode != 0 && nMode != MODE_INTERNAL))
        return EU_ERR_BAD_PARAMETER;
    curve cv = { 0 };
    couple *c = calloc(1, sizeof(*c));
    EC_POINT *point = NULL;
    eu_buf info = { 0 };
    uint8_t bytes[65];
    if (!c)
        return EU_ERR_MEMORY;
    c->magic = COUPLE_MAGIC;
    c->role = CLIENT;
    c->internal = nMode;
    if (!(rc = curve_open(&cv)) && !(rc = eu_key_copy(key, &c->key)) && !(rc = eu_cert_build(key, &c->cert))) {
        c->k = random_scalar(&cv);
        point = EC_POINT_new(cv.group);
        if (!c->k || !point || EC_POINT_mul(cv.group, point, c->k, NULL, NULL, cv.bn) != 1
            || EC_POINT_point2oct(cv.group, point, POINT_CONVERSION_UNCOMPRESSED, bytes, sizeof(bytes), cv.bn) != sizeof(bytes))
            rc = EU_ERR_UNKNOWN;
    }
    int32_t mode = nMode;
    if (!rc)
        rc = eu_buf_put(&info, CLIENT_MAGIC_1, 8);
    if (!rc)
        rc = eu_buf_field(&info, "CERT", c->cert.data, c->cert.len);
    if (!rc)
        rc = eu_buf_field(&info, "RPNT", bytes, sizeof(bytes));
    if (!rc)
        rc = eu_buf_field(&info, "MODE", &mode, sizeof(mode));
    if (!rc)
        rc = eu_out_bytes(ppClientInfo, pnClientInfoLength, info.data, info.len);
    EC_POINT_free(point);
    curve_close(&cv);
    c->client_info = info;
    if (rc) {
        EUCtxFreeCoupleSign(c);
        return rc;
    }
    *phCoupleSign = c;
    return EU_OK;
}

EU_EXPORT int EUCtxServerCreateCoupleSignStep1(void *hCtx, int nMode, const void *pClientInfo, int nClientInfoLength,
                                               const void *pData, int nDataLength, void *ppServerInfo,
                                               int *pnServerInfoLength, void **phCoupleSign)
{
    eu_ctx *ctx = eu_ctx_get(hCtx);
    const eu_key *key;
    int rc = ctx ? eu_ctx_key(ctx, &key) : EU_ERR_BAD_HANDLE;
    if (rc)
        return rc;
    if (!phCoupleSign || !pClientInfo || nClientInfoLength < 8 || !pData || nDataLength < 0
        || (nMode != 0 && nMode != MODE_HASH) || (nMode == MODE_HASH && nDataLength != EU_HASH_SIZE))
        return EU_ERR_BAD_PARAMETER;
    if (memcmp(pClientInfo, CLIENT_MAGIC_1, 8) != 0)
        return EU_ERR_BAD_FORMAT;
    eu_span all = { (const uint8_t *)pClientInfo + 8, (size_t)nClientInfoLength - 8 }, cert, point_bytes, mode;
    eu_cert client;
    if (eu_tlv_find(all, "CERT", 0, &cert) || eu_tlv_find(all, "RPNT", 0, &point_bytes)
        || eu_tlv_find(all, "MODE", 0, &mode) || mode.len != 4 || eu_cert_parse(cert.p, cert.len, &client))
        return EU_ERR_BAD_FORMAT;
    int64_t now = eu_now();
    int internal = mode.p[0] == MODE_INTERNAL;
    if (now < client.not_before || now > client.not_after)
        rc = EU_ERR_KEY_EXPIRED;
    else if (internal && nMode == MODE_HASH)
        rc = EU_ERR_BAD_PARAMETER;
    eu_cert_free(&client);
    if (rc)
        return rc;

    curve cv = { 0 };
    couple *c = calloc(1, sizeof(*c));
    EC_POINT *point = NULL;
    BIGNUM *x = BN_new();
    eu_buf msg = { 0 }, sig = { 0 }, own = { 0 }, info = { 0 };
    if (!c || !x) {
        free(c);
        BN_free(x);
        return EU_ERR_MEMORY;
    }
    c->magic = COUPLE_MAGIC;
    c->role = SERVER;
    c->time = now;
    c->internal = internal;
    if (nMode == MODE_HASH)
        memcpy(c->hash, pData, EU_HASH_SIZE);
    else
        rc = eu_hash(pData, (size_t)nDataLength, c->hash);
    if (!rc && internal)
        rc = eu_buf_put(&c->data, pData, (size_t)nDataLength);
    if (!rc)
        rc = eu_buf_put(&c->client_info, pClientInfo, (size_t)nClientInfoLength);
    if (!rc)
        rc = eu_buf_put(&c->cert, cert.p, cert.len);
    if (!rc && !(rc = curve_open(&cv))) {
        point = EC_POINT_new(cv.group);
        if (!point || EC_POINT_oct2point(cv.group, point, point_bytes.p, point_bytes.len, cv.bn) != 1
            || EC_POINT_is_at_infinity(cv.group, point))
            rc = EU_ERR_BAD_FORMAT;
        c->k = rc ? NULL : random_scalar(&cv);
        c->r = rc ? NULL : BN_new();
        if (!rc && (!c->k || !c->r || EC_POINT_mul(cv.group, point, NULL, point, c->k, cv.bn) != 1
                    || EC_POINT_get_affine_coordinates(cv.group, point, x, NULL, cv.bn) != 1
                    || BN_nnmod(c->r, x, cv.order, cv.bn) != 1 || BN_is_zero(c->r)))
            rc = EU_ERR_UNKNOWN;
    }
    curve_close(&cv);
    if (!rc)
        rc = server_message(c->hash, c->time, c->r, (eu_span){ c->client_info.data, c->client_info.len }, &msg);
    if (!rc)
        rc = eu_key_sign(key, msg.data, msg.len, &sig);
    if (!rc)
        rc = eu_cert_build(key, &own);
    if (!rc)
        rc = eu_buf_put(&info, SERVER_MAGIC_1, 8);
    if (!rc)
        rc = eu_buf_field(&info, "HASH", c->hash, EU_HASH_SIZE);
    if (!rc) {
        eu_buf time = { 0 };
        rc = eu_buf_i64(&time, c->time);
        if (!rc)
            rc = eu_buf_field(&info, "TIME", time.data, time.len);
        eu_buf_free(&time);
    }
    if (!rc)
        rc = scalar_field(&info, "RVAL", c->r);
    if (!rc)
        rc = eu_buf_field(&info, "CERT", own.data, own.len);
    if (!rc)
        rc = eu_buf_field(&info, "SIGV", sig.data, sig.len);
    if (!rc)
        rc = eu_out_bytes(ppServerInfo, pnServerInfoLength, info.data, info.len);
    EC_POINT_free(point);
    BN_free(x);
    eu_buf_free(&msg);
    eu_buf_free(&sig);
    eu_buf_free(&own);
    eu_buf_free(&info);
    if (rc) {
        EUCtxFreeCoupleSign(c);
        return rc;
    }
    *phCoupleSign = c;
    return EU_OK;
}

/* Opens a second step: the handle of this role, not yet done, and the peer's message under its
   magic; the curve is open on success. */
static int step_open(void *handle, int role, const void *pInfo, int nInfoLength, const char *magic, couple **c,
                     curve *cv)
{
    if (!(*c = couple_get(handle, role)))
        return EU_ERR_BAD_HANDLE;
    if ((*c)->done)
        return EU_ERR_BAD_STATE;
    if (!pInfo || nInfoLength < 8)
        return EU_ERR_BAD_PARAMETER;
    if (memcmp(pInfo, magic, 8) != 0)
        return EU_ERR_BAD_FORMAT;
    int rc = curve_open(cv);
    if (rc)
        curve_close(cv);
    return rc;
}

EU_EXPORT int EUCtxClientCreateCoupleSignStep2(void *hCoupleSign, const void *pServerInfo, int nServerInfoLength,
                                               void *ppClientInfo, int *pnClientInfoLength)
{
    couple *c;
    curve cv = { 0 };
    int rc = step_open(hCoupleSign, CLIENT, pServerInfo, nServerInfoLength, SERVER_MAGIC_1, &c, &cv);
    if (rc)
        return rc;
    eu_span all = { (const uint8_t *)pServerInfo + 8, (size_t)nServerInfoLength - 8 }, hash, time, cert, sig;
    eu_cert server = { 0 };
    eu_buf msg = { 0 }, info = { 0 };
    BIGNUM *r = scalar_from(all, "RVAL", &cv), *z = NULL, *d = private_scalar(&c->key), *s = BN_new();
    if (!r || eu_tlv_find(all, "HASH", 0, &hash) || hash.len != EU_HASH_SIZE || eu_tlv_find(all, "TIME", 0, &time)
        || time.len != 8 || eu_tlv_find(all, "CERT", 0, &cert) || eu_tlv_find(all, "SIGV", 0, &sig)
        || eu_cert_parse(cert.p, cert.len, &server))
        rc = EU_ERR_BAD_FORMAT;
    if (!rc)
        rc = server_message(hash.p, eu_span_i64(time), r, (eu_span){ c->client_info.data, c->client_info.len }, &msg);
    if (!rc)
        rc = eu_cert_verify(&server, msg.data, msg.len, sig.p, sig.len);
    if (!rc && (!d || !s || !(z = message_scalar(hash.p, eu_span_i64(time), (eu_span){ c->cert.data, c->cert.len }))))
        rc = EU_ERR_UNKNOWN;
    /* s' = kc^-1 (z + r d) mod n */
    if (!rc && (BN_mod_mul(s, r, d, cv.order, cv.bn) != 1 || BN_mod_add(s, s, z, cv.order, cv.bn) != 1
                || !BN_mod_inverse(d, c->k, cv.order, cv.bn) || BN_mod_mul(s, s, d, cv.order, cv.bn) != 1))
        rc = EU_ERR_UNKNOWN;
    if (!rc)
        rc = eu_buf_put(&info, CLIENT_MAGIC_2, 8);
    if (!rc)
        rc = scalar_field(&info, "SVAL", s);
    if (!rc)
        rc = eu_out_bytes(ppClientInfo, pnClientInfoLength, info.data, info.len);
    if (!rc)
        c->done = 1;
    eu_cert_free(&server);
    eu_buf_free(&msg);
    eu_buf_free(&info);
    BN_free(r);
    BN_free(z);
    BN_clear_free(d);
    BN_clear_free(s);
    curve_close(&cv);
    return rc;
}

EU_EXPORT int EUCtxServerCreateCoupleSignStep2(void *hCoupleSign, const void *pClientInfo, int nClientInfoLength,
                                               void *ppSign, int *pnSignLength)
{
    couple *c;
    curve cv = { 0 };
    int rc = step_open(hCoupleSign, SERVER, pClientInfo, nClientInfoLength, CLIENT_MAGIC_2, &c, &cv);
    if (rc)
        return rc;
    eu_span all = { (const uint8_t *)pClientInfo + 8, (size_t)nClientInfoLength - 8 };
    BIGNUM *s = scalar_from(all, "SVAL", &cv), *inverse = BN_new(), *r = BN_dup(c->r);
    ECDSA_SIG *ecdsa = ECDSA_SIG_new();
    unsigned char *der = NULL;
    int der_len = 0;
    eu_buf group = { 0 }, time = { 0 }, out = { 0 };
    if (!s)
        rc = EU_ERR_BAD_FORMAT;
    /* s = ks^-1 s' mod n */
    else if (!inverse || !r || !ecdsa || !BN_mod_inverse(inverse, c->k, cv.order, cv.bn)
             || BN_mod_mul(s, s, inverse, cv.order, cv.bn) != 1 || ECDSA_SIG_set0(ecdsa, r, s) != 1)
        rc = EU_ERR_UNKNOWN;
    else {
        r = s = NULL;         /* the signature holds them now */
        if ((der_len = i2d_ECDSA_SIG(ecdsa, &der)) <= 0)
            rc = EU_ERR_UNKNOWN;
    }
    if (!rc)
        rc = eu_buf_i64(&time, c->time);
    if (!rc)
        rc = eu_buf_field(&group, "CERT", c->cert.data, c->cert.len);
    if (!rc)
        rc = eu_buf_field(&group, "HASH", c->hash, EU_HASH_SIZE);
    if (!rc)
        rc = eu_buf_field(&group, "TIME", time.data, time.len);
    if (!rc)
        rc = eu_buf_field(&group, "SIGV", der, (size_t)der_len);
    eu_span sign = { group.data, group.len };
    if (!rc)
        rc = eu_signed_build(c->internal ? c->data.data : NULL, c->data.len, &sign, 1, &out);
    if (!rc)
        rc = eu_verify(out.data, out.len, NULL, 0, c->hash, 0, NULL, NULL, NULL);
    if (!rc)
        rc = eu_out_bytes(ppSign, pnSignLength, out.data, out.len);
    if (!rc)
        c->done = 1;
    OPENSSL_free(der);
    ECDSA_SIG_free(ecdsa);
    BN_free(r);
    BN_clear_free(s);
    BN_clear_free(inverse);
    eu_buf_free(&group);
    eu_buf_free(&time);
    eu_buf_free(&out);
    curve_close(&cv);
    return rc;
}
