/*
 * STAND-IN of the native signing library (see eusign.h): the shared core that every part of the
 * stand-in builds on: buffers, outputs, base64, digests, named keys, certificates, signed-data
 * containers, info records, contexts, error texts and the memory calls.
 */
#define _GNU_SOURCE
#include "eusign.h"

#include <dirent.h>
#include <dlfcn.h>
#include <errno.h>
#include <stdio.h>
#include <stdlib.h>
#include <string.h>
#include <sys/stat.h>
#include <time.h>
#include <unistd.h>

#include <openssl/ec.h>
#include <openssl/evp.h>
#include <openssl/rand.h>
#include <openssl/x509.h>

/* ---- errors ---------------------------------------------------------------------------------- */

const char *eu_error_text(int code)
{
    switch (code) {
    case EU_OK: return "No error";
    case EU_ERR_BAD_PARAMETER: return "Bad parameter";
    case EU_ERR_MEMORY: return "Not enough memory";
    case EU_ERR_FILE: return "File could not be read or written";
    case EU_ERR_NOT_SUPPORTED: return "Not supported by the stand-in";
    case EU_ERR_BAD_HANDLE: return "Bad context or key handle";
    case EU_ERR_KEY_NOT_FOUND: return "Named key not found";
    case EU_ERR_BAD_PASSWORD: return "Wrong password of the key";
    case EU_ERR_KEY_EXISTS: return "Named key already exists";
    case EU_ERR_NO_KEY: return "No private key is read";
    case EU_ERR_KEY_EXPIRED: return "The key's certificate is not valid at this time";
    case EU_ERR_BAD_FORMAT: return "Data is not in the expected format";
    case EU_ERR_BAD_SIGNATURE: return "Signature does not verify";
    case EU_ERR_BAD_INDEX: return "No sign with this index";
    case EU_ERR_NO_DATA: return "The signed data is not there";
    case EU_ERR_BAD_HASH: return "Bad hash value";
    case EU_ERR_NOT_ENVELOPED: return "Data is not enveloped";
    case EU_ERR_NOT_RECIPIENT: return "The key is not a recipient of the envelope";
    case EU_ERR_BAD_STATE: return "No operation of this kind is running";
    default: return "Unknown error";
    }
}

EU_EXPORT const char *EUGetErrorDesc(int code) { return eu_error_text(code); }
EU_EXPORT const char *EUGetErrorLangDesc(int code, int lang) { (void)lang; return eu_error_text(code); }

/* ---- memory ---------------------------------------------------------------------------------- */

EU_EXPORT void EUFreeMemory(void *p) { free(p); }
EU_EXPORT void EUCtxFreeMemory(void *ctx, void *p) { (void)ctx; free(p); }

char *eu_strdup(const char *text)
{
    return text ? strdup(text) : NULL;
}

/* ---- buffers and TLV ------------------------------------------------------------------------- */

int eu_buf_put(eu_buf *b, const void *data, size_t len)
{
    if (b->len + len + 1 > b->cap) {
        size_t cap = (b->len + len + 1) * 2;
        uint8_t *grown = realloc(b->data, cap);
        if (!grown)
            return EU_ERR_MEMORY;
        b->data = grown;
        b->cap = cap;
    }
    if (len)
        memcpy(b->data + b->len, data, len);
    b->len += len;
    b->data[b->len] = 0;
    return EU_OK;
}

int eu_buf_u32(eu_buf *b, uint32_t v)
{
    uint8_t bytes[4] = { v & 0xff, (v >> 8) & 0xff, (v >> 16) & 0xff, (v >> 24) & 0xff };
    return eu_buf_put(b, bytes, 4);
}

int eu_buf_i64(eu_buf *b, int64_t v)
{
    uint8_t bytes[8];
    for (int i = 0; i < 8; i++)
        bytes[i] = ((uint64_t)v >> (8 * i)) & 0xff;
    return eu_buf_put(b, bytes, 8);
}

int eu_buf_field(eu_buf *b, const char tag[4], const void *data, size_t len)
{
    int rc = eu_buf_put(b, tag, 4);
    if (!rc)
        rc = eu_buf_u32(b, (uint32_t)len);
    if (!rc)
        rc = eu_buf_put(b, data, len);
    return rc;
}

int eu_buf_text_field(eu_buf *b, const char tag[4], const char *text)
{
    return eu_buf_field(b, tag, text ? text : "", text ? strlen(text) : 0);
}

void eu_buf_free(eu_buf *b)
{
    free(b->data);
    b->data = NULL;
    b->len = b->cap = 0;
}

static uint32_t read_u32(const uint8_t *p)
{
    return p[0] | (p[1] << 8) | (p[2] << 16) | ((uint32_t)p[3] << 24);
}

int64_t eu_span_i64(eu_span s)
{
    uint64_t v = 0;
    for (size_t i = 0; i < 8 && i < s.len; i++)
        v |= (uint64_t)s.p[i] << (8 * i);
    return (int64_t)v;
}

int eu_tlv_find(eu_span all, const char tag[4], int nth, eu_span *out)
{
    size_t at = 0;
    while (at + 8 <= all.len) {
        uint32_t len = read_u32(all.p + at + 4);
        if (len > all.len - at - 8)
            return EU_ERR_BAD_FORMAT;
        if (memcmp(all.p + at, tag, 4) == 0 && nth-- == 0) {
            out->p = all.p + at + 8;
            out->len = len;
            return EU_OK;
        }
        at += 8 + len;
    }
    return EU_ERR_BAD_FORMAT;
}

int eu_tlv_count(eu_span all, const char tag[4])
{
    eu_span field;
    int n = 0;
    while (eu_tlv_find(all, tag, n, &field) == EU_OK)
        n++;
    return n;
}

char *eu_tlv_text(eu_span all, const char tag[4])
{
    eu_span field;
    if (eu_tlv_find(all, tag, 0, &field))
        return NULL;
    char *text = malloc(field.len + 1);
    if (text) {
        memcpy(text, field.p, field.len);
        text[field.len] = 0;
    }
    return text;
}

/* ---- outputs --------------------------------------------------------------------------------- */

int eu_out_bytes(void *ppData, void *pnLength, const void *data, size_t len)
{
    if (ppData) {
        uint8_t *copy = malloc(len ? len : 1);
        if (!copy)
            return EU_ERR_MEMORY;
        if (len)
            memcpy(copy, data, len);
        *(uint8_t **)ppData = copy;
    }
    if (pnLength)
        *(int32_t *)pnLength = (int32_t)len;
    return EU_OK;
}

int eu_out_text(void *ppszText, const char *text)
{
    if (!ppszText)
        return EU_OK;
    char *copy = strdup(text ? text : "");
    if (!copy)
        return EU_ERR_MEMORY;
    *(char **)ppszText = copy;
    return EU_OK;
}

void eu_out_text_fixed(void *pszText, size_t cap, const char *text)
{
    if (!pszText || !cap)
        return;
    snprintf(pszText, cap, "%s", text ? text : "");
}

int eu_out_strings(void *ppszList, char **items, int count)
{
    eu_buf list = { 0 };
    for (int i = 0; i < count; i++)
        if (eu_buf_put(&list, items[i], strlen(items[i]) + 1))
            return EU_ERR_MEMORY;
    if (eu_buf_put(&list, "", 1))
        return EU_ERR_MEMORY;
    if (ppszList)
        *(char **)ppszList = (char *)list.data;
    else
        eu_buf_free(&list);
    return EU_OK;
}

void eu_out_int(void *pn, int value)
{
    if (pn)
        *(int32_t *)pn = value;
}

int eu_out_text_or_bytes(void *ppszText, void *ppData, void *pnLength, const uint8_t *data, size_t len)
{
    if (ppszText) {
        char *text;
        int rc = eu_base64_encode(data, len, &text);
        if (rc)
            return rc;
        *(char **)ppszText = text;
        return EU_OK;
    }
    return eu_out_bytes(ppData, pnLength, data, len);
}

int eu_in_text_or_bytes(const char *text, const void *data, int len, eu_buf *out)
{
    memset(out, 0, sizeof(*out));
    if (text)
        return eu_base64_decode(text, out);
    if (!data || len < 0)
        return EU_ERR_BAD_PARAMETER;
    return eu_buf_put(out, data, (size_t)len);
}

int eu_base64_encode(const uint8_t *data, size_t len, char **text)
{
    char *out = malloc(4 * ((len + 2) / 3) + 1);
    if (!out)
        return EU_ERR_MEMORY;
    EVP_EncodeBlock((unsigned char *)out, data, (int)len);
    *text = out;
    return EU_OK;
}

int eu_base64_decode(const char *text, eu_buf *out)
{
    memset(out, 0, sizeof(*out));
    size_t n = strlen(text);
    if (n % 4)
        return EU_ERR_BAD_FORMAT;
    uint8_t *bytes = malloc(n / 4 * 3 + 1);
    if (!bytes)
        return EU_ERR_MEMORY;
    int len = EVP_DecodeBlock(bytes, (const unsigned char *)text, (int)n);
    if (len < 0) {
        free(bytes);
        return EU_ERR_BAD_FORMAT;
    }
    if (n >= 1 && text[n - 1] == '=')
        len--;
    if (n >= 2 && text[n - 2] == '=')
        len--;
    int rc = eu_buf_put(out, bytes, (size_t)len);
    free(bytes);
    return rc;
}

int eu_read_file(const char *path, eu_buf *out)
{
    memset(out, 0, sizeof(*out));
    if (!path)
        return EU_ERR_BAD_PARAMETER;
    FILE *f = fopen(path, "rb");
    if (!f)
        return EU_ERR_FILE;
    uint8_t chunk[65536];
    size_t n;
    int rc = eu_buf_put(out, "", 0);
    while (!rc && (n = fread(chunk, 1, sizeof(chunk), f)) > 0)
        rc = eu_buf_put(out, chunk, n);
    if (ferror(f))
        rc = EU_ERR_FILE;
    fclose(f);
    if (rc)
        eu_buf_free(out);
    return rc;
}

int eu_write_file(const char *path, const uint8_t *data, size_t len)
{
    if (!path)
        return EU_ERR_BAD_PARAMETER;
    FILE *f = fopen(path, "wb");
    if (!f)
        return EU_ERR_FILE;
    int ok = fwrite(data, 1, len, f) == len;
    ok &= fclose(f) == 0;
    return ok ? EU_OK : EU_ERR_FILE;
}

/* ---- digests and time ------------------------------------------------------------------------ */

int eu_hash(const uint8_t *data, size_t len, uint8_t out[EU_HASH_SIZE])
{
    unsigned int n = 0;
    return EVP_Digest(data, len, out, &n, EVP_sha256(), NULL) == 1 ? EU_OK : EU_ERR_UNKNOWN;
}

int eu_hash_file(const char *path, uint8_t out[EU_HASH_SIZE])
{
    eu_buf file;
    int rc = eu_read_file(path, &file);
    if (rc)
        return rc;
    rc = eu_hash(file.data, file.len, out);
    eu_buf_free(&file);
    return rc;
}

struct eu_hash_state { EVP_MD_CTX *md; };

eu_hash_state *eu_hash_begin(void)
{
    eu_hash_state *s = calloc(1, sizeof(*s));
    if (!s)
        return NULL;
    s->md = EVP_MD_CTX_new();
    if (!s->md || EVP_DigestInit_ex(s->md, EVP_sha256(), NULL) != 1) {
        eu_hash_abort(s);
        return NULL;
    }
    return s;
}

int eu_hash_update(eu_hash_state *s, const uint8_t *data, size_t len)
{
    if (!s)
        return EU_ERR_BAD_STATE;
    return EVP_DigestUpdate(s->md, data, len) == 1 ? EU_OK : EU_ERR_UNKNOWN;
}

int eu_hash_end(eu_hash_state *s, uint8_t out[EU_HASH_SIZE])
{
    if (!s)
        return EU_ERR_BAD_STATE;
    unsigned int n = 0;
    int rc = EVP_DigestFinal_ex(s->md, out, &n) == 1 ? EU_OK : EU_ERR_UNKNOWN;
    eu_hash_abort(s);
    return rc;
}

void eu_hash_abort(eu_hash_state *s)
{
    if (!s)
        return;
    EVP_MD_CTX_free(s->md);
    free(s);
}

void eu_systemtime(int64_t unix_time, EU_SYSTEMTIME *st)
{
    time_t t = (time_t)unix_time;
    struct tm tm;
    gmtime_r(&t, &tm);
    st->wYear = (int16_t)(tm.tm_year + 1900);
    st->wMonth = (int16_t)(tm.tm_mon + 1);
    st->wDayOfWeek = (int16_t)tm.tm_wday;
    st->wDay = (int16_t)tm.tm_mday;
    st->wHour = (int16_t)tm.tm_hour;
    st->wMinute = (int16_t)tm.tm_min;
    st->wSecond = (int16_t)tm.tm_sec;
    st->wMilliseconds = 0;
}

int64_t eu_from_systemtime(const EU_SYSTEMTIME *st)
{
    struct tm tm = { 0 };
    tm.tm_year = st->wYear - 1900;
    tm.tm_mon = st->wMonth - 1;
    tm.tm_mday = st->wDay;
    tm.tm_hour = st->wHour;
    tm.tm_min = st->wMinute;
    tm.tm_sec = st->wSecond;
    return (int64_t)timegm(&tm);
}

int64_t eu_now(void)
{
    return (int64_t)time(NULL);
}

/* ---- named keys ------------------------------------------------------------------------------ */

static const char *const OWNER_NAMES[EU_OWNER_COUNT] = {
    "issuer", "issuerCN", "serial", "subject", "subjectCN", "org", "orgUnit", "title", "state",
    "locality", "fullName", "address", "phone", "email", "dns", "edrpou", "drfo"
};

const char *eu_keys_dir(void)
{
    static char dir[4096];
    const char *env = getenv("EU_STANDIN_KEYS");
    if (env && *env) {
        snprintf(dir, sizeof(dir), "%s", env);
    } else {
        Dl_info info;
        const char *slash;
        if (dladdr((void *)eu_keys_dir, &info) && info.dli_fname && (slash = strrchr(info.dli_fname, '/')))
            snprintf(dir, sizeof(dir), "%.*s/keys", (int)(slash - info.dli_fname), info.dli_fname);
        else
            snprintf(dir, sizeof(dir), "keys");
    }
    mkdir(dir, 0700);
    return dir;
}

/* A name becomes a file of the key folder; names with a path in them are refused. */
static int key_path(const char *name, char *path, size_t cap)
{
    if (!name || !*name || strchr(name, '/') || strchr(name, '\n') || strcmp(name, ".") == 0 || strcmp(name, "..") == 0)
        return EU_ERR_BAD_PARAMETER;
    snprintf(path, cap, "%s/%s.key", eu_keys_dir(), name);
    return EU_OK;
}

int eu_key_exists(const char *name)
{
    char path[4200];
    struct stat st;
    return key_path(name, path, sizeof(path)) == EU_OK && stat(path, &st) == 0;
}

static void password_digest(const char *name, const char *password, char out[65])
{
    uint8_t hash[EU_HASH_SIZE];
    eu_buf salted = { 0 };
    eu_buf_put(&salted, "eu-standin:", 11);
    eu_buf_put(&salted, name, strlen(name));
    eu_buf_put(&salted, ":", 1);
    eu_buf_put(&salted, password ? password : "", password ? strlen(password) : 0);
    eu_hash(salted.data, salted.len, hash);
    eu_buf_free(&salted);
    for (int i = 0; i < EU_HASH_SIZE; i++)
        sprintf(out + 2 * i, "%02x", hash[i]);
}

void eu_key_free(eu_key *key)
{
    free(key->name);
    for (int i = 0; i < EU_OWNER_COUNT; i++)
        free(key->owner[i]);
    if (key->private_der)
        memset(key->private_der, 0, key->private_len);
    free(key->private_der);
    memset(key, 0, sizeof(*key));
}

int eu_key_copy(const eu_key *from, eu_key *to)
{
    memset(to, 0, sizeof(*to));
    to->name = eu_strdup(from->name);
    for (int i = 0; i < EU_OWNER_COUNT; i++)
        to->owner[i] = eu_strdup(from->owner[i]);
    to->not_before = from->not_before;
    to->not_after = from->not_after;
    memcpy(to->password_digest, from->password_digest, sizeof(to->password_digest));
    to->private_der = malloc(from->private_len ? from->private_len : 1);
    if (!to->private_der) {
        eu_key_free(to);
        return EU_ERR_MEMORY;
    }
    memcpy(to->private_der, from->private_der, from->private_len);
    to->private_len = from->private_len;
    return EU_OK;
}

int eu_key_load(const char *name, eu_key *key)
{
    char path[4200];
    memset(key, 0, sizeof(*key));
    int rc = key_path(name, path, sizeof(path));
    if (rc)
        return rc == EU_ERR_BAD_PARAMETER ? EU_ERR_KEY_NOT_FOUND : rc;
    eu_buf file;
    if (eu_read_file(path, &file))
        return EU_ERR_KEY_NOT_FOUND;
    key->name = strdup(name);
    char *save = NULL;
    for (char *line = strtok_r((char *)file.data, "\n", &save); line; line = strtok_r(NULL, "\n", &save)) {
        char *eq = strchr(line, '=');
        if (!eq)
            continue;
        *eq = 0;
        const char *value = eq + 1;
        if (strcmp(line, "password") == 0)
            snprintf(key->password_digest, sizeof(key->password_digest), "%s", value);
        else if (strcmp(line, "notBefore") == 0)
            key->not_before = strtoll(value, NULL, 10);
        else if (strcmp(line, "notAfter") == 0)
            key->not_after = strtoll(value, NULL, 10);
        else if (strcmp(line, "private") == 0) {
            eu_buf der;
            if (eu_base64_decode(value, &der) == EU_OK) {
                key->private_der = der.data;
                key->private_len = der.len;
            }
        } else
            for (int i = 0; i < EU_OWNER_COUNT; i++)
                if (strcmp(line, OWNER_NAMES[i]) == 0)
                    key->owner[i] = strdup(value);
    }
    eu_buf_free(&file);
    if (!key->private_der) {
        eu_key_free(key);
        return EU_ERR_BAD_FORMAT;
    }
    return EU_OK;
}

int eu_key_check_password(const eu_key *key, const char *password)
{
    char digest[65];
    password_digest(key->name, password, digest);
    return strcmp(digest, key->password_digest) == 0 ? EU_OK : EU_ERR_BAD_PASSWORD;
}

int eu_key_open(const char *name, const char *password, eu_key *key)
{
    int rc = eu_key_load(name, key);
    if (!rc && (rc = eu_key_check_password(key, password)))
        eu_key_free(key);
    return rc;
}

int eu_key_set_password(eu_key *key, const char *password)
{
    password_digest(key->name, password, key->password_digest);
    return EU_OK;
}

int eu_key_save(const eu_key *key)
{
    char path[4200];
    int rc = key_path(key->name, path, sizeof(path));
    if (rc)
        return rc;
    char *private_text;
    if ((rc = eu_base64_encode(key->private_der, key->private_len, &private_text)))
        return rc;
    FILE *f = fopen(path, "w");
    if (!f) {
        free(private_text);
        return EU_ERR_FILE;
    }
    for (int i = 0; i < EU_OWNER_COUNT; i++) {
        fprintf(f, "%s=", OWNER_NAMES[i]);
        for (const char *c = key->owner[i] ? key->owner[i] : ""; *c; c++)
            fputc(*c == '\n' || *c == '\r' ? ' ' : *c, f);
        fputc('\n', f);
    }
    fprintf(f, "notBefore=%lld\nnotAfter=%lld\npassword=%s\nprivate=%s\n", (long long)key->not_before,
            (long long)key->not_after, key->password_digest, private_text);
    free(private_text);
    return fclose(f) == 0 ? EU_OK : EU_ERR_FILE;
}

int eu_key_remove(const char *name)
{
    char path[4200];
    int rc = key_path(name, path, sizeof(path));
    if (rc)
        return EU_ERR_KEY_NOT_FOUND;
    return unlink(path) == 0 ? EU_OK : EU_ERR_KEY_NOT_FOUND;
}

static int compare_names(const void *a, const void *b)
{
    return strcmp(*(char *const *)a, *(char *const *)b);
}

int eu_key_list(char ***names, int *count)
{
    *names = NULL;
    *count = 0;
    DIR *dir = opendir(eu_keys_dir());
    if (!dir)
        return EU_OK;
    struct dirent *entry;
    int cap = 0;
    while ((entry = readdir(dir))) {
        size_t n = strlen(entry->d_name);
        if (n <= 4 || strcmp(entry->d_name + n - 4, ".key") != 0)
            continue;
        if (*count == cap) {
            cap = cap ? cap * 2 : 8;
            char **grown = realloc(*names, cap * sizeof(char *));
            if (!grown) {
                closedir(dir);
                return EU_ERR_MEMORY;
            }
            *names = grown;
        }
        (*names)[(*count)++] = strndup(entry->d_name, n - 4);
    }
    closedir(dir);
    if (*count)
        qsort(*names, *count, sizeof(char *), compare_names);
    return EU_OK;
}

void eu_free_strings(char **items, int count)
{
    for (int i = 0; i < count; i++)
        free(items[i]);
    free(items);
}

int eu_key_generate(const char *name, const char *password, char *const subject[EU_OWNER_COUNT],
                    int days, eu_key *key)
{
    char path[4200];
    memset(key, 0, sizeof(*key));
    int rc = key_path(name, path, sizeof(path));
    if (rc)
        return rc;
    EVP_PKEY *pkey = EVP_EC_gen("P-256");
    if (!pkey)
        return EU_ERR_UNKNOWN;
    unsigned char *der = NULL;
    int der_len = i2d_PrivateKey(pkey, &der);
    EVP_PKEY_free(pkey);
    if (der_len <= 0)
        return EU_ERR_UNKNOWN;
    key->private_der = malloc(der_len);
    memcpy(key->private_der, der, der_len);
    key->private_len = der_len;
    OPENSSL_clear_free(der, der_len);

    key->name = strdup(name);
    for (int i = 0; i < EU_OWNER_COUNT; i++)
        key->owner[i] = eu_strdup(subject ? subject[i] : NULL);
    uint8_t serial[8];
    RAND_bytes(serial, sizeof(serial));
    char serial_text[17];
    for (int i = 0; i < 8; i++)
        sprintf(serial_text + 2 * i, "%02X", serial[i]);
    free(key->owner[EU_F_SERIAL]);
    key->owner[EU_F_SERIAL] = strdup(serial_text);
    if (!key->owner[EU_F_SUBJ_CN] || !*key->owner[EU_F_SUBJ_CN]) {
        free(key->owner[EU_F_SUBJ_CN]);
        key->owner[EU_F_SUBJ_CN] = strdup(name);
    }
    char subject_text[1024];
    snprintf(subject_text, sizeof(subject_text), "CN=%s%s%s", key->owner[EU_F_SUBJ_CN],
             key->owner[EU_F_SUBJ_ORG] && *key->owner[EU_F_SUBJ_ORG] ? ", O=" : "",
             key->owner[EU_F_SUBJ_ORG] && *key->owner[EU_F_SUBJ_ORG] ? key->owner[EU_F_SUBJ_ORG] : "");
    free(key->owner[EU_F_SUBJECT]);
    key->owner[EU_F_SUBJECT] = strdup(subject_text);
    if (!key->owner[EU_F_ISSUER_CN] || !*key->owner[EU_F_ISSUER_CN]) {
        free(key->owner[EU_F_ISSUER_CN]);
        key->owner[EU_F_ISSUER_CN] = strdup("Stand-in CA");
    }
    char issuer_text[512];
    snprintf(issuer_text, sizeof(issuer_text), "CN=%s", key->owner[EU_F_ISSUER_CN]);
    free(key->owner[EU_F_ISSUER]);
    key->owner[EU_F_ISSUER] = strdup(issuer_text);
    key->not_before = eu_now();
    key->not_after = key->not_before + (int64_t)(days > 0 ? days : 365) * 86400;
    eu_key_set_password(key, password);
    return EU_OK;
}

static EVP_PKEY *key_private(const eu_key *key)
{
    const unsigned char *der = key->private_der;
    return d2i_AutoPrivateKey(NULL, &der, (long)key->private_len);
}

int eu_key_sign_digest(const eu_key *key, const uint8_t digest[EU_HASH_SIZE], eu_buf *sig)
{
    memset(sig, 0, sizeof(*sig));
    EVP_PKEY *pkey = key_private(key);
    if (!pkey)
        return EU_ERR_BAD_FORMAT;
    EVP_PKEY_CTX *pctx = EVP_PKEY_CTX_new(pkey, NULL);
    size_t n = 0;
    int rc = EU_ERR_UNKNOWN;
    if (pctx && EVP_PKEY_sign_init(pctx) == 1 && EVP_PKEY_CTX_set_signature_md(pctx, EVP_sha256()) == 1
        && EVP_PKEY_sign(pctx, NULL, &n, digest, EU_HASH_SIZE) == 1) {
        uint8_t *bytes = malloc(n);
        if (bytes && EVP_PKEY_sign(pctx, bytes, &n, digest, EU_HASH_SIZE) == 1)
            rc = eu_buf_put(sig, bytes, n);
        free(bytes);
    }
    EVP_PKEY_CTX_free(pctx);
    EVP_PKEY_free(pkey);
    return rc;
}

int eu_key_sign(const eu_key *key, const uint8_t *msg, size_t len, eu_buf *sig)
{
    memset(sig, 0, sizeof(*sig));
    uint8_t digest[EU_HASH_SIZE];
    int rc = eu_hash(msg, len, digest);
    return rc ? rc : eu_key_sign_digest(key, digest, sig);
}

/* ---- certificates ---------------------------------------------------------------------------- */

#define CERT_MAGIC "EUSTUBCT"
static const char OWNER_TAGS[EU_OWNER_COUNT][4] = {
    "ISSR", "ISCN", "SERL", "SUBJ", "SBCN", "ORG_", "ORGU", "TITL", "STAT", "LOCL", "FULN", "ADDR",
    "PHON", "MAIL", "DNS_", "EDRP", "DRFO"
};

int eu_cert_build(const eu_key *key, eu_buf *out)
{
    memset(out, 0, sizeof(*out));
    EVP_PKEY *pkey = key_private(key);
    if (!pkey)
        return EU_ERR_BAD_FORMAT;
    unsigned char *pub = NULL;
    int pub_len = i2d_PUBKEY(pkey, &pub);
    EVP_PKEY_free(pkey);
    if (pub_len <= 0)
        return EU_ERR_UNKNOWN;
    int rc = eu_buf_put(out, CERT_MAGIC, 8);
    for (int i = 0; !rc && i < EU_OWNER_COUNT; i++)
        rc = eu_buf_text_field(out, OWNER_TAGS[i], key->owner[i]);
    eu_buf times = { 0 };
    eu_buf_i64(&times, key->not_before);
    eu_buf_i64(&times, key->not_after);
    if (!rc)
        rc = eu_buf_field(out, "TIME", times.data, times.len);
    if (!rc)
        rc = eu_buf_text_field(out, "NAME", key->name);
    if (!rc)
        rc = eu_buf_field(out, "PUBK", pub, (size_t)pub_len);
    eu_buf_free(&times);
    OPENSSL_free(pub);
    if (rc)
        eu_buf_free(out);
    return rc;
}

int eu_key_cert(const eu_key *key, eu_buf *bytes, eu_cert *cert)
{
    int rc = eu_cert_build(key, bytes);
    if (!rc && (rc = eu_cert_parse(bytes->data, bytes->len, cert)))
        eu_buf_free(bytes);
    return rc;
}

int eu_key_cert_out(const eu_key *key, void *ppCert, void *pnCert)
{
    eu_buf cert;
    int rc = eu_cert_build(key, &cert);
    if (!rc)
        rc = eu_out_bytes(ppCert, pnCert, cert.data, cert.len);
    eu_buf_free(&cert);
    return rc;
}

int eu_fill_request(const eu_key *key, int index, void *ppRequest, void *pnRequest, void *pszName)
{
    if (!ppRequest && !pszName)
        return EU_OK;
    int rc = eu_key_cert_out(key, ppRequest, pnRequest);
    char name[EU_REQUEST_NAME_SIZE];
    snprintf(name, sizeof(name), "%s-%d.p10", key->name, index);
    eu_out_text_fixed(pszName, EU_REQUEST_NAME_SIZE, name);
    return rc;
}

int eu_cert_parse(const uint8_t *data, size_t len, eu_cert *cert)
{
    memset(cert, 0, sizeof(*cert));
    if (!data || len < 8 || memcmp(data, CERT_MAGIC, 8) != 0)
        return EU_ERR_BAD_FORMAT;
    eu_span all = { data + 8, len - 8 }, times;
    if (eu_tlv_find(all, "PUBK", 0, &cert->public_der) || eu_tlv_find(all, "TIME", 0, &times) || times.len != 16)
        return EU_ERR_BAD_FORMAT;
    cert->not_before = eu_span_i64(times);
    cert->not_after = eu_span_i64((eu_span){ times.p + 8, 8 });
    for (int i = 0; i < EU_OWNER_COUNT; i++)
        cert->owner[i] = eu_tlv_text(all, OWNER_TAGS[i]);
    cert->key_name = eu_tlv_text(all, "NAME");
    return EU_OK;
}

void eu_cert_free(eu_cert *cert)
{
    for (int i = 0; i < EU_OWNER_COUNT; i++)
        free(cert->owner[i]);
    free(cert->key_name);
    memset(cert, 0, sizeof(*cert));
}

int eu_cert_verify_digest(const eu_cert *cert, const uint8_t digest[EU_HASH_SIZE], const uint8_t *sig, size_t slen)
{
    const unsigned char *der = cert->public_der.p;
    EVP_PKEY *pkey = d2i_PUBKEY(NULL, &der, (long)cert->public_der.len);
    if (!pkey)
        return EU_ERR_BAD_FORMAT;
    EVP_PKEY_CTX *pctx = EVP_PKEY_CTX_new(pkey, NULL);
    int ok = pctx && EVP_PKEY_verify_init(pctx) == 1 && EVP_PKEY_CTX_set_signature_md(pctx, EVP_sha256()) == 1
             && EVP_PKEY_verify(pctx, sig, slen, digest, EU_HASH_SIZE) == 1;
    EVP_PKEY_CTX_free(pctx);
    EVP_PKEY_free(pkey);
    return ok ? EU_OK : EU_ERR_BAD_SIGNATURE;
}

int eu_cert_verify(const eu_cert *cert, const uint8_t *msg, size_t len, const uint8_t *sig, size_t slen)
{
    uint8_t digest[EU_HASH_SIZE];
    int rc = eu_hash(msg, len, digest);
    return rc ? rc : eu_cert_verify_digest(cert, digest, sig, slen);
}

/* ---- info records ---------------------------------------------------------------------------- */

void eu_fill_sign_info(void *pSignInfo, const eu_cert *cert, int64_t time)
{
    if (!pSignInfo)
        return;
    EU_SIGN_INFO *info = pSignInfo;
    memset(info, 0, sizeof(*info));
    info->bFilled = 1;
    for (int i = 0; i < EU_OWNER_COUNT; i++)
        info->owner[i] = strdup(cert->owner[i] ? cert->owner[i] : "");
    info->bTimeAvail = 1;
    info->bTimeStamp = 0;
    eu_systemtime(time, &info->time);
}

void eu_free_sign_info(void *pSignInfo)
{
    EU_SIGN_INFO *info = pSignInfo;
    if (!info || !info->bFilled)
        return;
    for (int i = 0; i < EU_OWNER_COUNT; i++)
        free(info->owner[i]);
    memset(info, 0, sizeof(*info));
}

void eu_fill_owner_info(void *pOwnerInfo, const eu_cert *cert)
{
    if (!pOwnerInfo)
        return;
    EU_OWNER_INFO *info = pOwnerInfo;
    memset(info, 0, sizeof(*info));
    info->bFilled = 1;
    for (int i = 0; i < EU_OWNER_COUNT; i++)
        info->owner[i] = strdup(cert->owner[i] ? cert->owner[i] : "");
}

void eu_free_owner_info(void *pOwnerInfo)
{
    EU_OWNER_INFO *info = pOwnerInfo;
    if (!info || !info->bFilled)
        return;
    for (int i = 0; i < EU_OWNER_COUNT; i++)
        free(info->owner[i]);
    memset(info, 0, sizeof(*info));
}

EU_CERT_INFO_EX *eu_cert_info_ex(const eu_cert *cert)
{
    EU_CERT_INFO_EX *info = calloc(1, sizeof(*info));
    if (!info)
        return NULL;
    info->bFilled = 1;
    info->dwVersion = 1;
    for (int i = 0; i < EU_OWNER_COUNT; i++)
        info->text[i] = strdup(cert->owner[i] ? cert->owner[i] : "");
    uint8_t id[EU_HASH_SIZE];
    eu_hash(cert->public_der.p, cert->public_der.len, id);
    char id_text[2 * EU_HASH_SIZE + 1];
    for (int i = 0; i < EU_HASH_SIZE; i++)
        sprintf(id_text + 2 * i, "%02X", id[i]);
    char *public_text = NULL;
    eu_base64_encode(cert->public_der.p, cert->public_der.len, &public_text);
    info->text[17] = strdup(id_text);                      /* subject key id */
    info->text[18] = strdup("");                           /* issuer key id */
    info->text[19] = strdup("Digital signature");          /* key usage */
    info->text[20] = public_text ? public_text : strdup("");
    info->text[21] = strdup(cert->key_name ? cert->key_name : "");
    eu_systemtime(cert->not_before, &info->certBeginTime);
    eu_systemtime(cert->not_after, &info->certEndTime);
    info->bPrivKeyTimes = 1;
    info->privKeyBeginTime = info->certBeginTime;
    info->privKeyEndTime = info->certEndTime;
    info->dwPublicKeyBits = 256;
    for (int i = 0; i < 8; i++)
        info->more[i] = strdup("");
    info->device = strdup("");
    for (int i = 0; i < 5; i++)
        info->more2[i] = strdup("");
    info->reason = strdup("");
    return info;
}

void eu_free_cert_info_ex(EU_CERT_INFO_EX *info)
{
    if (!info)
        return;
    for (int i = 0; i < 22; i++)
        free(info->text[i]);
    for (int i = 0; i < 8; i++)
        free(info->more[i]);
    free(info->device);
    for (int i = 0; i < 5; i++)
        free(info->more2[i]);
    free(info->reason);
    free(info);
}

EU_TIME_INFO *eu_time_info(int64_t time)
{
    EU_TIME_INFO *info = calloc(1, sizeof(*info));
    if (!info)
        return NULL;
    info->dwVersion = 1;
    info->bTimeAvail = 1;
    info->bTimeStamp = 0;
    eu_systemtime(time, &info->time);
    return info;
}

int eu_out_cert_info(eu_span cert, void *ppInfo, void *ppCert, void *pnCert)
{
    eu_cert parsed;
    int rc = eu_cert_parse(cert.p, cert.len, &parsed);
    if (rc)
        return rc;
    EU_CERT_INFO_EX *info = eu_cert_info_ex(&parsed);
    eu_cert_free(&parsed);
    if (!info)
        return EU_ERR_MEMORY;
    rc = eu_out_bytes(ppCert, pnCert, cert.p, cert.len);
    if (rc || !ppInfo)
        eu_free_cert_info_ex(info);
    else
        *(EU_CERT_INFO_EX **)ppInfo = info;
    return rc;
}

EU_EXPORT void EUFreeSignInfo(void *p) { eu_free_sign_info(p); }
EU_EXPORT void EUCtxFreeSignInfo(void *ctx, void *p) { (void)ctx; eu_free_sign_info(p); }
EU_EXPORT void EUFreeCertOwnerInfo(void *p) { eu_free_owner_info(p); }
EU_EXPORT void EUCtxFreeCertOwnerInfo(void *ctx, void *p) { (void)ctx; eu_free_owner_info(p); }
EU_EXPORT void EUFreeCertificateInfoEx(void *p) { eu_free_cert_info_ex(p); }
EU_EXPORT void EUCtxFreeCertificateInfoEx(void *ctx, void *p) { (void)ctx; eu_free_cert_info_ex(p); }
EU_EXPORT int EUFreeTimeInfo(void *p) { free(p); return EU_OK; }

/* ---- signed data ----------------------------------------------------------------------------- */

#define SIGNED_MAGIC "EUSTUBSD"

int eu_signed_parse(const uint8_t *bytes, size_t len, eu_signed *sd)
{
    memset(sd, 0, sizeof(*sd));
    if (!bytes || len < 8 || memcmp(bytes, SIGNED_MAGIC, 8) != 0)
        return EU_ERR_BAD_FORMAT;
    eu_span all = { bytes + 8, len - 8 };
    sd->has_data = eu_tlv_find(all, "DATA", 0, &sd->data) == EU_OK;
    for (int i = 0; i < EU_MAX_SIGNERS; i++) {
        eu_signer *s = &sd->signers[i];
        if (eu_tlv_find(all, "SIGN", i, &s->all))
            break;
        if (eu_tlv_find(s->all, "CERT", 0, &s->cert) || eu_tlv_find(s->all, "HASH", 0, &s->hash)
            || eu_tlv_find(s->all, "TIME", 0, &s->time) || eu_tlv_find(s->all, "SIGV", 0, &s->sig))
            return EU_ERR_BAD_FORMAT;
        sd->count++;
    }
    return EU_OK;
}

/* What a signer's signature covers: the digest, the time and the certificate. */
static int signed_message(eu_span hash, eu_span time, eu_span cert, eu_buf *msg)
{
    memset(msg, 0, sizeof(*msg));
    int rc = eu_buf_put(msg, hash.p, hash.len);
    if (!rc)
        rc = eu_buf_put(msg, time.p, time.len);
    if (!rc)
        rc = eu_buf_put(msg, cert.p, cert.len);
    return rc;
}

int eu_signer_group(eu_span cert, const uint8_t hash[EU_HASH_SIZE], eu_span time, eu_span sig, eu_buf *group)
{
    memset(group, 0, sizeof(*group));
    int rc = eu_buf_field(group, "CERT", cert.p, cert.len);
    if (!rc)
        rc = eu_buf_field(group, "HASH", hash, EU_HASH_SIZE);
    if (!rc)
        rc = eu_buf_field(group, "TIME", time.p, time.len);
    if (!rc)
        rc = eu_buf_field(group, "SIGV", sig.p, sig.len);
    if (rc)
        eu_buf_free(group);
    return rc;
}

int eu_signer_build(const eu_key *key, const uint8_t hash[EU_HASH_SIZE], int64_t time, eu_buf *group)
{
    memset(group, 0, sizeof(*group));
    if (time < key->not_before || time > key->not_after)
        return EU_ERR_KEY_EXPIRED;
    eu_buf cert, times = { 0 }, msg, sig;
    int rc = eu_cert_build(key, &cert);
    if (rc)
        return rc;
    eu_buf_i64(&times, time);
    eu_span cert_span = { cert.data, cert.len }, time_span = { times.data, times.len };
    rc = signed_message((eu_span){ hash, EU_HASH_SIZE }, time_span, cert_span, &msg);
    if (!rc)
        rc = eu_key_sign(key, msg.data, msg.len, &sig);
    if (!rc) {
        rc = eu_signer_group(cert_span, hash, time_span, (eu_span){ sig.data, sig.len }, group);
        eu_buf_free(&sig);
    }
    eu_buf_free(&msg);
    eu_buf_free(&times);
    eu_buf_free(&cert);
    return rc;
}

int eu_signed_build(const uint8_t *data, size_t len, const eu_span *groups, int count, eu_buf *out)
{
    memset(out, 0, sizeof(*out));
    int rc = eu_buf_put(out, SIGNED_MAGIC, 8);
    if (!rc && data)
        rc = eu_buf_field(out, "DATA", data, len);
    for (int i = 0; !rc && i < count; i++)
        rc = eu_buf_field(out, "SIGN", groups[i].p, groups[i].len);
    if (rc)
        eu_buf_free(out);
    return rc;
}

int eu_sign_hash(const eu_key *key, const uint8_t hash[EU_HASH_SIZE], eu_buf *out)
{
    eu_buf group;
    int rc = eu_signer_build(key, hash, eu_now(), &group);
    if (rc)
        return rc;
    eu_span span = { group.data, group.len };
    rc = eu_signed_build(NULL, 0, &span, 1, out);
    eu_buf_free(&group);
    return rc;
}

int eu_sign(const eu_key *key, const uint8_t *data, size_t len, int internal, eu_buf *out)
{
    uint8_t hash[EU_HASH_SIZE];
    eu_buf group;
    int rc = eu_hash(data, len, hash);
    if (!rc)
        rc = eu_signer_build(key, hash, eu_now(), &group);
    if (rc)
        return rc;
    eu_span span = { group.data, group.len };
    rc = eu_signed_build(internal ? data : NULL, len, &span, 1, out);
    eu_buf_free(&group);
    return rc;
}

int eu_verify(const uint8_t *bytes, size_t len, const uint8_t *data, size_t dlen,
              const uint8_t *hash, int index, eu_cert *cert, int64_t *time, eu_span *held)
{
    eu_signed sd;
    int rc = eu_signed_parse(bytes, len, &sd);
    if (rc)
        return rc;
    if (index < 0 || index >= sd.count)
        return EU_ERR_BAD_INDEX;
    eu_signer *s = &sd.signers[index];
    uint8_t digest[EU_HASH_SIZE];
    if (hash) {
        memcpy(digest, hash, EU_HASH_SIZE);
    } else {
        if (!data) {
            if (!sd.has_data)
                return EU_ERR_NO_DATA;
            data = sd.data.p;
            dlen = sd.data.len;
        }
        eu_hash(data, dlen, digest);
    }
    if (s->hash.len != EU_HASH_SIZE || memcmp(s->hash.p, digest, EU_HASH_SIZE) != 0)
        return EU_ERR_BAD_SIGNATURE;
    eu_cert parsed;
    if ((rc = eu_cert_parse(s->cert.p, s->cert.len, &parsed)))
        return rc;
    eu_buf msg;
    rc = signed_message(s->hash, s->time, s->cert, &msg);
    if (!rc)
        rc = eu_cert_verify(&parsed, msg.data, msg.len, s->sig.p, s->sig.len);
    eu_buf_free(&msg);
    if (rc) {
        eu_cert_free(&parsed);
        return rc;
    }
    if (time)
        *time = eu_span_i64(s->time);
    if (held)
        *held = sd.has_data ? sd.data : (eu_span){ NULL, 0 };
    if (cert)
        *cert = parsed;
    else
        eu_cert_free(&parsed);
    return EU_OK;
}

/* ---- contexts -------------------------------------------------------------------------------- */

#define CTX_MAGIC 0x45554354u
static eu_ctx default_ctx = { .magic = CTX_MAGIC };

eu_ctx *eu_ctx_get(void *handle)
{
    if (!handle)
        return &default_ctx;
    eu_ctx *ctx = handle;
    return ctx->magic == CTX_MAGIC ? ctx : NULL;
}

eu_ctx *eu_ctx_new(void)
{
    eu_ctx *ctx = calloc(1, sizeof(*ctx));
    if (ctx)
        ctx->magic = CTX_MAGIC;
    return ctx;
}

void eu_ctx_free(eu_ctx *ctx)
{
    if (!ctx || ctx == &default_ctx)
        return;
    if (ctx->has_key)
        eu_key_free(&ctx->key);
    eu_hash_abort(ctx->hash);
    eu_buf_free(&ctx->pending);
    eu_buf_free(&ctx->target);
    ctx->magic = 0;
    free(ctx);
}

int eu_ctx_key(eu_ctx *ctx, const eu_key **key)
{
    if (!ctx)
        return EU_ERR_BAD_HANDLE;
    if (!ctx->has_key)
        return EU_ERR_NO_KEY;
    *key = &ctx->key;
    return EU_OK;
}

int eu_ctx_set_key(eu_ctx *ctx, const eu_key *key)
{
    if (!ctx)
        return EU_ERR_BAD_HANDLE;
    eu_key copy;
    int rc = eu_key_copy(key, &copy);
    if (rc)
        return rc;
    if (ctx->has_key)
        eu_key_free(&ctx->key);
    ctx->key = copy;
    ctx->has_key = 1;
    return EU_OK;
}
