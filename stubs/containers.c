/*
 * STAND-IN of the native signing library (see eusign.h): ASiC containers, XAdES documents and
 * signed PDFs, each in a plain format of the stand-in's own, signed with the core's SIGN groups.
 *
 * Numbers the caller chooses, checked, stored as given and handed back:
 * - ASiC container type: 1 simple (one reference), 2 extended (one or more).
 * - ASiC sign type, one per container: 1 CAdES-like (its signs are named
 *   "META-INF/signatureN.p7s"), 2 XAdES-like ("META-INF/signaturesN.xml").
 * - sign level (ASiC, XAdES): 1 basic, 2 with time, 3 long-term, 4 long-term with archive.
 * - XAdES type: 1 enveloping (the data inside), 2 detached (names and digests only; the data is
 *   given again to verify).
 * - PDF sign type: 1 to 4, as the levels.
 * - the algorithm of the context calls: 0 (the key's own) or 1, ECDSA P-256 with SHA-256.
 *
 * Each sign is a core SIGN group (certificate, digest, time, signature) over the SHA-256 of a
 * manifest, a TLV blob of what the sign vouches for that verification rebuilds:
 *   ASiC   "EUSTUBAM" ATYP STYP LEVL FILE (the sign's name), then NAME + HASH per covered reference
 *   XAdES  "EUSTUBXM" TYPE LEVL SGID (the signature's id), then NAME + HASH per covered reference
 *   PDF    "EUSTUBPM" TYPE NAME (the sign's name), HASH of every byte before the sign's block
 *
 * ASiC container: "EUSTUBAS", then the TLV fields ATYP and STYP (4-byte ints), one REFR per
 * reference (NAME, DATA) and one ASGN per sign (FILE, LEVL, one COVR per covered name, SIGN).
 *
 * XAdES document: UTF-8 text, one element a line, in this fixed order:
 *   <?xml version="1.0" encoding="UTF-8"?>
 *   <EUStubXAdES type="1">
 *   <Reference name="a.txt" digest="(hex SHA-256)">(base64 data)</Reference>   (detached: "/>")
 *   <Signature id="S-1" level="1">
 *   <Covers>a.txt</Covers>                    (one per covered reference)
 *   <Certificate>(base64)</Certificate>
 *   <Digest>(hex)</Digest>
 *   <Time>(seconds since 1970)</Time>
 *   <Value>(base64)</Value>
 *   </Signature>
 *   </EUStubXAdES>
 * Names and ids hold no " < > & nor control characters.
 *
 * Signed PDF: the PDF's own bytes (starting "%PDF-"), then one block of comment lines per sign:
 *   "\n%EUSTUB-PDF-SIGN type=1 name=Signature1\n%(base64 SIGN group)\n%%EOF\n"
 * A sign covers every byte before its block, so a later sign covers the earlier ones.
 *
 * Signing in two steps (a signer begun and ended). The begin calls take: ASiC, a container (made
 * by EUASiCCreateEmptySign or already signed) and the names of the references to cover (none: all),
 * and in the Ex form a signer's certificate first (optional); XAdES, an optional certificate and
 * the references of a new document; PDF, the PDF. Each gives the new sign's name, first the
 * manifest to sign and second, for ASiC and XAdES, the state the end call takes back (TLV
 * "EUSTUBAP": CONT container, COVR names, CERT; or "EUSTUBXP": DOCU document, CERT), for PDF the
 * manifest's digest (the end call takes the PDF itself). The caller signs the manifest (or the
 * digest) with any signing call of the stand-in and hands the signed-data container to the end
 * call, which rebuilds the manifest from its own arguments (name, type, level), checks the
 * signature against it, and its signer against the certificate the sign was begun for when one
 * was given, and puts its SIGN group in.
 *
 * Errors besides the core's: a name not among the references is EU_ERR_BAD_PARAMETER to sign and
 * EU_ERR_NO_DATA to read; detached XAdES data not given to verify is EU_ERR_NO_DATA.
 */
#define _GNU_SOURCE
#include "eusign.h"

#include <stdio.h>
#include <stdlib.h>
#include <string.h>

enum { ASIC_SIMPLE = 1, ASIC_EXTENDED = 2 };
enum { ASIC_SIGN_CADES = 1, ASIC_SIGN_XADES = 2 };
enum { LEVEL_BASIC = 1, LEVEL_ARCHIVE = 4 };
enum { XADES_ENVELOPING = 1, XADES_DETACHED = 2 };
enum { ALGO_DEFAULT = 0, ALGO_ECDSA_SHA256 = 1 };

/* ---- lists, fields and SIGN groups ----------------------------------------------------------- */

typedef struct {
    eu_span *items;
    int count;
} span_list;

static void list_free(span_list *l)
{
    free(l->items);
    l->items = NULL;
    l->count = 0;
}

static int list_add(span_list *l, eu_span s)
{
    eu_span *grown = realloc(l->items, (size_t)(l->count + 1) * sizeof(*grown));
    if (!grown)
        return EU_ERR_MEMORY;
    l->items = grown;
    l->items[l->count++] = s;
    return EU_OK;
}

static eu_span text_span(const char *text)
{
    return (eu_span){ (const uint8_t *)text, strlen(text) };
}

static int span_eq(eu_span a, eu_span b)
{
    return a.len == b.len && (a.len == 0 || memcmp(a.p, b.p, a.len) == 0);
}

static int list_find(const span_list *l, eu_span s)
{
    for (int i = 0; i < l->count; i++)
        if (span_eq(l->items[i], s))
            return i;
    return -1;
}

/* The caller's names (strings one after another, ended by an empty one; NULL is none), each once. */
static int names_parse(const char *list, span_list *out)
{
    memset(out, 0, sizeof(*out));
    for (const char *p = list; p && *p; p += strlen(p) + 1) {
        eu_span name = text_span(p);
        int rc = list_find(out, name) >= 0 ? EU_ERR_BAD_PARAMETER : list_add(out, name);
        if (rc) {
            list_free(out);
            return rc;
        }
    }
    return EU_OK;
}

/* A list handed out as the caller reads it: strings one after another, ended by an empty one. */
static int list_out(void *ppszList, const span_list *l)
{
    eu_buf out = { 0 };
    int rc = EU_OK;
    for (int i = 0; !rc && i < l->count; i++) {
        rc = eu_buf_put(&out, l->items[i].p, l->items[i].len);
        if (!rc)
            rc = eu_buf_put(&out, "", 1);
    }
    if (!rc)
        rc = eu_buf_put(&out, "", 1);
    if (rc || !ppszList) {
        eu_buf_free(&out);
        return rc;
    }
    *(char **)ppszList = (char *)out.data;
    return EU_OK;
}

/* The caller's payloads: count blocks with their sizes, one per name. */
static int payloads_check(int count, const uint8_t *const *payloads, const int32_t *sizes)
{
    if (count <= 0 || !payloads || !sizes)
        return EU_ERR_BAD_PARAMETER;
    for (int i = 0; i < count; i++)
        if (sizes[i] < 0 || (!payloads[i] && sizes[i] > 0))
            return EU_ERR_BAD_PARAMETER;
    return EU_OK;
}

static int level_ok(int level)
{
    return level >= LEVEL_BASIC && level <= LEVEL_ARCHIVE;
}

static uint32_t le32(const uint8_t *p)
{
    return p[0] | (p[1] << 8) | (p[2] << 16) | ((uint32_t)p[3] << 24);
}

static int int_field(eu_buf *b, const char tag[4], int value)
{
    uint32_t v = (uint32_t)value;
    uint8_t bytes[4] = { v & 0xff, (v >> 8) & 0xff, (v >> 16) & 0xff, (v >> 24) & 0xff };
    return eu_buf_field(b, tag, bytes, 4);
}

static int span_field(eu_buf *b, const char tag[4], eu_span s)
{
    return eu_buf_field(b, tag, s.p, s.len);
}

static int read_int(eu_span all, const char tag[4], int *value)
{
    eu_span f;
    if (eu_tlv_find(all, tag, 0, &f) || f.len != 4)
        return EU_ERR_BAD_FORMAT;
    *value = (int)le32(f.p);
    return EU_OK;
}

/* A run of TLV fields that fills its span exactly. */
static int tlv_whole(eu_span all)
{
    size_t at = 0;
    while (at < all.len) {
        if (all.len - at < 8 || le32(all.p + at + 4) > all.len - at - 8)
            return EU_ERR_BAD_FORMAT;
        at += 8 + le32(all.p + at + 4);
    }
    return EU_OK;
}

static int tlv_list(eu_span all, const char tag[4], span_list *out)
{
    eu_span f;
    memset(out, 0, sizeof(*out));
    for (int i = 0; eu_tlv_find(all, tag, i, &f) == EU_OK; i++) {
        int rc = list_add(out, f);
        if (rc) {
            list_free(out);
            return rc;
        }
    }
    return EU_OK;
}

/* The key that signs in a context, for the calls that name an algorithm. */
static int signing_key(void *handle, int algorithm, const eu_key **key)
{
    if (algorithm != ALGO_DEFAULT && algorithm != ALGO_ECDSA_SHA256)
        return EU_ERR_NOT_SUPPORTED;
    return eu_ctx_key(eu_ctx_get(handle), key);
}

static int sign_manifest(const eu_key *key, const eu_buf *manifest, eu_buf *group)
{
    uint8_t digest[EU_HASH_SIZE];
    int rc = eu_hash(manifest->data, manifest->len, digest);
    return rc ? rc : eu_signer_build(key, digest, eu_now(), group);
}

/* Checks a SIGN group against its manifest; on success fills cert (eu_cert_free) and time. */
static int group_verify(eu_span group, const eu_buf *manifest, eu_cert *cert, int64_t *time)
{
    uint8_t digest[EU_HASH_SIZE];
    eu_buf signed_data;
    memset(cert, 0, sizeof(*cert));
    int rc = eu_hash(manifest->data, manifest->len, digest);
    if (!rc)
        rc = eu_signed_build(NULL, 0, &group, 1, &signed_data);
    if (rc)
        return rc;
    rc = eu_verify(signed_data.data, signed_data.len, NULL, 0, digest, 0, cert, time, NULL);
    eu_buf_free(&signed_data);
    return rc;
}

static int group_verify_info(eu_span group, const eu_buf *manifest, void *pSignInfo)
{
    eu_cert cert;
    int64_t time;
    int rc = group_verify(group, manifest, &cert, &time);
    if (!rc)
        eu_fill_sign_info(pSignInfo, &cert, time);
    eu_cert_free(&cert);
    return rc;
}

/*
 * The SIGN group of a signature made elsewhere (a signed-data container of ours over the
 * manifest or its digest), checked against the manifest and, when one is given, the certificate
 * the sign was begun for.
 */
static int take_signature(const void *pSign, int nSignLength, const eu_buf *manifest, eu_span begun, eu_buf *group)
{
    eu_signed sd;
    memset(group, 0, sizeof(*group));
    if (!pSign || nSignLength <= 0)
        return EU_ERR_BAD_PARAMETER;
    int rc = eu_signed_parse(pSign, (size_t)nSignLength, &sd);
    if (!rc && sd.count < 1)
        rc = EU_ERR_BAD_FORMAT;
    if (rc)
        return rc;
    eu_cert cert, wanted;
    memset(&wanted, 0, sizeof(wanted));
    rc = group_verify(sd.signers[0].all, manifest, &cert, NULL);
    if (!rc && begun.len && !(rc = eu_cert_parse(begun.p, begun.len, &wanted))
        && !span_eq(wanted.public_der, cert.public_der))
        rc = EU_ERR_BAD_SIGNATURE;
    if (!rc)
        rc = eu_buf_put(group, sd.signers[0].all.p, sd.signers[0].all.len);
    eu_cert_free(&wanted);
    eu_cert_free(&cert);
    return rc;
}

/* A certificate the caller gives for a sign to begin: none, or one of ours. */
static int begun_cert(const void *pCert, int nCertLength, eu_span *cert)
{
    *cert = (eu_span){ pCert, pCert && nCertLength > 0 ? (size_t)nCertLength : 0 };
    if (!cert->len)
        return EU_OK;
    eu_cert parsed;
    int rc = eu_cert_parse(cert->p, cert->len, &parsed);
    eu_cert_free(&parsed);
    return rc;
}

/* The signer's certificate details (allocated, into the caller's slot) and its bytes. */
static int group_signer_info(eu_span group, void *ppInfo, void *ppCert, void *pnCert)
{
    eu_span bytes;
    if (eu_tlv_find(group, "CERT", 0, &bytes))
        return EU_ERR_BAD_FORMAT;
    return eu_out_cert_info(bytes, ppInfo, ppCert, pnCert);
}

static int group_time_info(eu_span group, void *ppInfo)
{
    eu_span time;
    if (eu_tlv_find(group, "TIME", 0, &time) || time.len != 8)
        return EU_ERR_BAD_FORMAT;
    if (!ppInfo)
        return EU_OK;
    EU_TIME_INFO *info = eu_time_info(eu_span_i64(time));
    if (!info)
        return EU_ERR_MEMORY;
    *(EU_TIME_INFO **)ppInfo = info;
    return EU_OK;
}

/* ---- ASiC ------------------------------------------------------------------------------------- */

#define ASIC_MAGIC "EUSTUBAS"
#define ASIC_STATE_MAGIC "EUSTUBAP"

typedef struct {
    eu_span all;              /* the fields after the magic */
    int type, sign_type, refs, signs;
} asic;

typedef struct {
    eu_span file, group;
    int level;
    span_list covered;
} asic_sign;

static int asic_ref(const asic *a, int index, eu_span *name, eu_span *data)
{
    eu_span ref, unused;
    if (eu_tlv_find(a->all, "REFR", index, &ref) || tlv_whole(ref))
        return EU_ERR_BAD_FORMAT;
    if (eu_tlv_find(ref, "NAME", 0, name ? name : &unused) || eu_tlv_find(ref, "DATA", 0, data ? data : &unused))
        return EU_ERR_BAD_FORMAT;
    return EU_OK;
}

/* The content of the reference so named; EU_ERR_NO_DATA when there is none. */
static int asic_find_ref(const asic *a, eu_span name, eu_span *data)
{
    eu_span other;
    for (int i = 0; i < a->refs; i++)
        if (asic_ref(a, i, &other, data) == EU_OK && span_eq(other, name))
            return EU_OK;
    return EU_ERR_NO_DATA;
}

static int asic_sign_at(const asic *a, int index, asic_sign *s)
{
    eu_span g;
    memset(s, 0, sizeof(*s));
    if (index < 0 || index >= a->signs)
        return EU_ERR_BAD_INDEX;
    if (eu_tlv_find(a->all, "ASGN", index, &g) || tlv_whole(g) || eu_tlv_find(g, "FILE", 0, &s->file)
        || eu_tlv_find(g, "SIGN", 0, &s->group) || tlv_whole(s->group) || read_int(g, "LEVL", &s->level))
        return EU_ERR_BAD_FORMAT;
    return tlv_list(g, "COVR", &s->covered);
}

static int asic_parse(const void *pData, int nDataLength, asic *a)
{
    memset(a, 0, sizeof(*a));
    if (!pData || nDataLength <= 0)
        return EU_ERR_BAD_PARAMETER;
    if (nDataLength < 8 || memcmp(pData, ASIC_MAGIC, 8) != 0)
        return EU_ERR_BAD_FORMAT;
    a->all = (eu_span){ (const uint8_t *)pData + 8, (size_t)nDataLength - 8 };
    if (tlv_whole(a->all) || read_int(a->all, "ATYP", &a->type) || read_int(a->all, "STYP", &a->sign_type))
        return EU_ERR_BAD_FORMAT;
    a->refs = eu_tlv_count(a->all, "REFR");
    a->signs = eu_tlv_count(a->all, "ASGN");
    if (a->refs < 1)
        return EU_ERR_BAD_FORMAT;
    for (int i = 0; i < a->refs; i++)
        if (asic_ref(a, i, NULL, NULL))
            return EU_ERR_BAD_FORMAT;
    for (int i = 0; i < a->signs; i++) {
        asic_sign s;
        int rc = asic_sign_at(a, i, &s);
        list_free(&s.covered);
        if (rc)
            return rc;
    }
    return EU_OK;
}

static int asic_has_file(const asic *a, eu_span file)
{
    int found = 0;
    for (int i = 0; !found && i < a->signs; i++) {
        asic_sign s;
        found = asic_sign_at(a, i, &s) == EU_OK && span_eq(s.file, file);
        list_free(&s.covered);
    }
    return found;
}

/* The name of a new sign: the first of the container's sign type that no sign has. */
static void asic_new_file(const asic *a, char file[64])
{
    for (int n = 1;; n++) {
        snprintf(file, 64, a->sign_type == ASIC_SIGN_CADES ? "META-INF/signature%d.p7s" : "META-INF/signatures%d.xml", n);
        if (!asic_has_file(a, text_span(file)))
            return;
    }
}

/* The references a new sign covers: those named, each in the container, or all when none is. */
static int asic_covered(const asic *a, const char *pszNames, span_list *covered)
{
    int rc = names_parse(pszNames, covered), all = !covered->count;
    for (int i = 0; !rc && i < covered->count; i++)
        if (asic_find_ref(a, covered->items[i], NULL))
            rc = EU_ERR_BAD_PARAMETER;
    for (int i = 0; !rc && all && i < a->refs; i++) {
        eu_span name;
        if (!(rc = asic_ref(a, i, &name, NULL)))
            rc = list_add(covered, name);
    }
    if (rc)
        list_free(covered);
    return rc;
}

static int asic_manifest(const asic *a, int level, eu_span file, const span_list *covered, eu_buf *out)
{
    memset(out, 0, sizeof(*out));
    int rc = eu_buf_put(out, "EUSTUBAM", 8);
    if (!rc)
        rc = int_field(out, "ATYP", a->type);
    if (!rc)
        rc = int_field(out, "STYP", a->sign_type);
    if (!rc)
        rc = int_field(out, "LEVL", level);
    if (!rc)
        rc = span_field(out, "FILE", file);
    for (int i = 0; !rc && i < covered->count; i++) {
        eu_span data;
        uint8_t hash[EU_HASH_SIZE];
        if (!(rc = asic_find_ref(a, covered->items[i], &data)) && !(rc = eu_hash(data.p, data.len, hash))
            && !(rc = span_field(out, "NAME", covered->items[i])))
            rc = eu_buf_field(out, "HASH", hash, EU_HASH_SIZE);
    }
    if (rc)
        eu_buf_free(out);
    return rc;
}

/* The container with one more sign. */
static int asic_add_sign(const asic *a, eu_span file, int level, const span_list *covered, const eu_buf *group, eu_buf *out)
{
    eu_buf sign = { 0 };
    memset(out, 0, sizeof(*out));
    int rc = span_field(&sign, "FILE", file);
    if (!rc)
        rc = int_field(&sign, "LEVL", level);
    for (int i = 0; !rc && i < covered->count; i++)
        rc = span_field(&sign, "COVR", covered->items[i]);
    if (!rc)
        rc = eu_buf_field(&sign, "SIGN", group->data, group->len);
    if (!rc)
        rc = eu_buf_put(out, ASIC_MAGIC, 8);
    if (!rc)
        rc = eu_buf_put(out, a->all.p, a->all.len);
    if (!rc)
        rc = eu_buf_field(out, "ASGN", sign.data, sign.len);
    eu_buf_free(&sign);
    if (rc)
        eu_buf_free(out);
    return rc;
}

/* A new container of the references named, without signs. */
static int asic_build(int type, int sign_type, const char *pszNames, const uint8_t *const *payloads,
                      const int32_t *sizes, eu_buf *out)
{
    span_list names;
    memset(out, 0, sizeof(*out));
    if ((type != ASIC_SIMPLE && type != ASIC_EXTENDED) || (sign_type != ASIC_SIGN_CADES && sign_type != ASIC_SIGN_XADES))
        return EU_ERR_BAD_PARAMETER;
    int rc = names_parse(pszNames, &names);
    if (rc)
        return rc;
    rc = payloads_check(names.count, payloads, sizes);
    if (!rc && type == ASIC_SIMPLE && names.count != 1)
        rc = EU_ERR_BAD_PARAMETER;
    if (!rc)
        rc = eu_buf_put(out, ASIC_MAGIC, 8);
    if (!rc)
        rc = int_field(out, "ATYP", type);
    if (!rc)
        rc = int_field(out, "STYP", sign_type);
    for (int i = 0; !rc && i < names.count; i++) {
        eu_buf ref = { 0 };
        rc = span_field(&ref, "NAME", names.items[i]);
        if (!rc)
            rc = eu_buf_field(&ref, "DATA", payloads[i], (size_t)sizes[i]);
        if (!rc)
            rc = eu_buf_field(out, "REFR", ref.data, ref.len);
        eu_buf_free(&ref);
    }
    list_free(&names);
    if (rc)
        eu_buf_free(out);
    return rc;
}

/* Signs the references named (all when none is) of a container with key: the container grown. */
static int asic_sign_with(const eu_key *key, const void *pData, int nDataLength, int level,
                          const char *pszNames, void *ppOut, void *pnOut)
{
    asic a;
    span_list covered;
    int rc = asic_parse(pData, nDataLength, &a);
    if (!rc && !level_ok(level))
        rc = EU_ERR_BAD_PARAMETER;
    if (rc || (rc = asic_covered(&a, pszNames, &covered)))
        return rc;
    char file[64];
    asic_new_file(&a, file);
    eu_buf manifest, group = { 0 }, out = { 0 };
    rc = asic_manifest(&a, level, text_span(file), &covered, &manifest);
    if (!rc) {
        rc = sign_manifest(key, &manifest, &group);
        eu_buf_free(&manifest);
    }
    if (!rc)
        rc = asic_add_sign(&a, text_span(file), level, &covered, &group, &out);
    if (!rc)
        rc = eu_out_bytes(ppOut, pnOut, out.data, out.len);
    eu_buf_free(&out);
    eu_buf_free(&group);
    list_free(&covered);
    return rc;
}

static int asic_sign_data(const eu_key *key, int type, int sign_type, int level, const char *pszNames,
                          const uint8_t *const *payloads, const int32_t *sizes, void *ppOut, void *pnOut)
{
    eu_buf container;
    int rc = level_ok(level) ? asic_build(type, sign_type, pszNames, payloads, sizes, &container) : EU_ERR_BAD_PARAMETER;
    if (rc)
        return rc;
    rc = asic_sign_with(key, container.data, (int)container.len, level, NULL, ppOut, pnOut);
    eu_buf_free(&container);
    return rc;
}

EU_EXPORT int EUASiCSignData(int nASiCType, int nSignType, int nSignLevel, const char *pszNames,
                             const uint8_t *const *payloads, const int32_t *sizes, void *ppOut, int *pnOut)
{
    const eu_key *key;
    int rc = eu_ctx_key(eu_ctx_get(NULL), &key);
    return rc ? rc : asic_sign_data(key, nASiCType, nSignType, nSignLevel, pszNames, payloads, sizes, ppOut, pnOut);
}

EU_EXPORT int EUCtxASiCSignData(void *hCtx, int nAlgorithm, int nASiCType, int nSignType, int nSignLevel,
                                const char *pszNames, const uint8_t *const *payloads, const int32_t *sizes,
                                void *ppOut, int *pnOut)
{
    const eu_key *key;
    int rc = signing_key(hCtx, nAlgorithm, &key);
    return rc ? rc : asic_sign_data(key, nASiCType, nSignType, nSignLevel, pszNames, payloads, sizes, ppOut, pnOut);
}

EU_EXPORT int EUASiCAppendSign(int nSignLevel, const char *pszNames, const void *pData, int nDataLength,
                               void *ppOut, int *pnOut)
{
    const eu_key *key;
    int rc = eu_ctx_key(eu_ctx_get(NULL), &key);
    return rc ? rc : asic_sign_with(key, pData, nDataLength, nSignLevel, pszNames, ppOut, pnOut);
}

EU_EXPORT int EUCtxASiCAppendSign(void *hCtx, int nAlgorithm, int nSignLevel, const char *pszNames,
                                  const void *pData, int nDataLength, void *ppOut, int *pnOut)
{
    const eu_key *key;
    int rc = signing_key(hCtx, nAlgorithm, &key);
    return rc ? rc : asic_sign_with(key, pData, nDataLength, nSignLevel, pszNames, ppOut, pnOut);
}

EU_EXPORT int EUASiCCreateEmptySign(int nASiCType, int nSignType, const char *pszNames,
                                    const uint8_t *const *payloads, const int32_t *sizes, void *ppOut, int *pnOut)
{
    eu_buf container;
    int rc = asic_build(nASiCType, nSignType, pszNames, payloads, sizes, &container);
    if (rc)
        return rc;
    rc = eu_out_bytes(ppOut, pnOut, container.data, container.len);
    eu_buf_free(&container);
    return rc;
}

/* Begins a sign of the references named (all when none is) of a container: see the top. */
static int asic_begin(const void *pCert, int nCertLength, int nSignLevel, int nASiCType, int nSignType,
                      const char *pszNames, const void *pData, int nDataLength, void *ppszName,
                      void *ppFirst, void *pnFirst, void *ppSecond, void *pnSecond)
{
    asic a;
    eu_span cert;
    span_list covered;
    int rc = asic_parse(pData, nDataLength, &a);
    if (!rc && (a.type != nASiCType || a.sign_type != nSignType || !level_ok(nSignLevel)))
        rc = EU_ERR_BAD_PARAMETER;
    if (rc || (rc = begun_cert(pCert, nCertLength, &cert)) || (rc = asic_covered(&a, pszNames, &covered)))
        return rc;
    char file[64];
    asic_new_file(&a, file);
    eu_buf manifest, state = { 0 };
    rc = asic_manifest(&a, nSignLevel, text_span(file), &covered, &manifest);
    if (rc) {
        list_free(&covered);
        return rc;
    }
    rc = eu_buf_put(&state, ASIC_STATE_MAGIC, 8);
    if (!rc)
        rc = eu_buf_field(&state, "CONT", pData, (size_t)nDataLength);
    for (int i = 0; !rc && i < covered.count; i++)
        rc = span_field(&state, "COVR", covered.items[i]);
    if (!rc && cert.len)
        rc = span_field(&state, "CERT", cert);
    if (!rc)
        rc = eu_out_text(ppszName, file);
    if (!rc)
        rc = eu_out_bytes(ppFirst, pnFirst, manifest.data, manifest.len);
    if (!rc)
        rc = eu_out_bytes(ppSecond, pnSecond, state.data, state.len);
    eu_buf_free(&state);
    eu_buf_free(&manifest);
    list_free(&covered);
    return rc;
}

EU_EXPORT int EUASiCCreateSignerBegin(int nSignLevel, int nASiCType, int nSignType, const char *pszNames,
                                      const void *pData, int nDataLength, char **ppszName, void *ppFirst,
                                      int *pnFirst, void *ppSecond, int *pnSecond)
{
    return asic_begin(NULL, 0, nSignLevel, nASiCType, nSignType, pszNames, pData, nDataLength, ppszName,
                      ppFirst, pnFirst, ppSecond, pnSecond);
}

EU_EXPORT int EUASiCCreateSignerBeginEx(const void *pCert, int nCertLength, int nSignLevel, int nASiCType,
                                        int nSignType, const char *pszNames, const void *pData, int nDataLength,
                                        char **ppszName, void *ppFirst, int *pnFirst, void *ppSecond, int *pnSecond)
{
    return asic_begin(pCert, nCertLength, nSignLevel, nASiCType, nSignType, pszNames, pData, nDataLength,
                      ppszName, ppFirst, pnFirst, ppSecond, pnSecond);
}

EU_EXPORT int EUASiCCreateSignerEnd(int nASiCType, int nSignType, int nSignLevel, const char *pszName,
                                    const void *pState, int nStateLength, const void *pSign, int nSignLength,
                                    void *ppOut, int *pnOut)
{
    eu_span all, container, cert = { NULL, 0 };
    span_list covered;
    asic a;
    if (!pState || nStateLength < 8 || memcmp(pState, ASIC_STATE_MAGIC, 8) != 0)
        return EU_ERR_BAD_FORMAT;
    all = (eu_span){ (const uint8_t *)pState + 8, (size_t)nStateLength - 8 };
    if (tlv_whole(all) || eu_tlv_find(all, "CONT", 0, &container))
        return EU_ERR_BAD_FORMAT;
    eu_tlv_find(all, "CERT", 0, &cert);
    int rc = asic_parse(container.p, (int)container.len, &a);
    if (!rc && (a.type != nASiCType || a.sign_type != nSignType || !level_ok(nSignLevel) || !pszName || !*pszName
                || asic_has_file(&a, text_span(pszName))))
        rc = EU_ERR_BAD_PARAMETER;
    if (rc || (rc = tlv_list(all, "COVR", &covered)))
        return rc;
    eu_buf manifest, group = { 0 }, out = { 0 };
    rc = covered.count ? asic_manifest(&a, nSignLevel, text_span(pszName), &covered, &manifest) : EU_ERR_BAD_FORMAT;
    if (!rc) {
        rc = take_signature(pSign, nSignLength, &manifest, cert, &group);
        eu_buf_free(&manifest);
    }
    if (!rc)
        rc = asic_add_sign(&a, text_span(pszName), nSignLevel, &covered, &group, &out);
    if (!rc)
        rc = eu_out_bytes(ppOut, pnOut, out.data, out.len);
    eu_buf_free(&out);
    eu_buf_free(&group);
    list_free(&covered);
    return rc;
}

EU_EXPORT int EUASiCVerifyData(int nSignIndex, const void *pData, int nDataLength, void *pSignInfo)
{
    asic a;
    asic_sign s;
    int rc = asic_parse(pData, nDataLength, &a);
    if (rc || (rc = asic_sign_at(&a, nSignIndex, &s)))
        return rc;
    eu_buf manifest;
    rc = asic_manifest(&a, s.level, s.file, &s.covered, &manifest);
    if (!rc) {
        rc = group_verify_info(s.group, &manifest, pSignInfo);
        eu_buf_free(&manifest);
    }
    list_free(&s.covered);
    return rc;
}

EU_EXPORT int EUASiCRemoveSign(int nSignIndex, const void *pData, int nDataLength, void *ppOut, int *pnOut)
{
    asic a;
    int rc = asic_parse(pData, nDataLength, &a);
    if (rc)
        return rc;
    if (nSignIndex < 0 || nSignIndex >= a.signs)
        return EU_ERR_BAD_INDEX;
    eu_buf out = { 0 };
    rc = eu_buf_put(&out, ASIC_MAGIC, 8);
    for (size_t at = 0, signs = 0; !rc && at < a.all.len;) {
        size_t field = 8 + le32(a.all.p + at + 4);
        int skip = memcmp(a.all.p + at, "ASGN", 4) == 0 && signs++ == (size_t)nSignIndex;
        if (!skip)
            rc = eu_buf_put(&out, a.all.p + at, field);
        at += field;
    }
    if (!rc)
        rc = eu_out_bytes(ppOut, pnOut, out.data, out.len);
    eu_buf_free(&out);
    return rc;
}

EU_EXPORT int EUASiCGetASiCType(const void *pData, int nDataLength, int *pnType)
{
    asic a;
    int rc = asic_parse(pData, nDataLength, &a);
    if (!rc)
        eu_out_int(pnType, a.type);
    return rc;
}

EU_EXPORT int EUASiCGetSignType(const void *pData, int nDataLength, int *pnType)
{
    asic a;
    int rc = asic_parse(pData, nDataLength, &a);
    if (!rc)
        eu_out_int(pnType, a.sign_type);
    return rc;
}

EU_EXPORT int EUASiCGetSignsCount(const void *pData, int nDataLength, int *pnCount)
{
    asic a;
    int rc = asic_parse(pData, nDataLength, &a);
    if (!rc)
        eu_out_int(pnCount, a.signs);
    return rc;
}

/* The sign at index of a container, for the calls that read one sign. */
static int asic_read_sign(int index, const void *pData, int nDataLength, asic *a, asic_sign *s)
{
    memset(s, 0, sizeof(*s));
    int rc = asic_parse(pData, nDataLength, a);
    return rc ? rc : asic_sign_at(a, index, s);
}

EU_EXPORT int EUASiCGetSignLevel(int nSignIndex, const void *pData, int nDataLength, int *pnLevel)
{
    asic a;
    asic_sign s;
    int rc = asic_read_sign(nSignIndex, pData, nDataLength, &a, &s);
    if (!rc)
        eu_out_int(pnLevel, s.level);
    list_free(&s.covered);
    return rc;
}

EU_EXPORT int EUASiCGetSignerInfo(int nSignIndex, const void *pData, int nDataLength, void *ppInfo,
                                  void *ppCert, int *pnCert)
{
    asic a;
    asic_sign s;
    int rc = asic_read_sign(nSignIndex, pData, nDataLength, &a, &s);
    if (!rc)
        rc = group_signer_info(s.group, ppInfo, ppCert, pnCert);
    list_free(&s.covered);
    return rc;
}

EU_EXPORT int EUCtxASiCGetSignerInfo(void *hCtx, int nSignIndex, const void *pData, int nDataLength,
                                     void *ppInfo, void *ppCert, int *pnCert)
{
    if (!eu_ctx_get(hCtx))
        return EU_ERR_BAD_HANDLE;
    return EUASiCGetSignerInfo(nSignIndex, pData, nDataLength, ppInfo, ppCert, pnCert);
}

EU_EXPORT int EUASiCGetSignTimeInfo(int nSignIndex, const void *pData, int nDataLength, void *ppInfo)
{
    asic a;
    asic_sign s;
    int rc = asic_read_sign(nSignIndex, pData, nDataLength, &a, &s);
    if (!rc)
        rc = group_time_info(s.group, ppInfo);
    list_free(&s.covered);
    return rc;
}

EU_EXPORT int EUASiCGetSignReferences(int nSignIndex, const void *pData, int nDataLength, char **ppszNames)
{
    asic a;
    asic_sign s;
    int rc = asic_read_sign(nSignIndex, pData, nDataLength, &a, &s);
    if (!rc)
        rc = list_out(ppszNames, &s.covered);
    list_free(&s.covered);
    return rc;
}

EU_EXPORT int EUASiCIsAllContentCovered(int nSignIndex, const void *pData, int nDataLength, int *pbAll)
{
    asic a;
    asic_sign s;
    int rc = asic_read_sign(nSignIndex, pData, nDataLength, &a, &s);
    int all = 1;
    for (int i = 0; !rc && all && i < a.refs; i++) {
        eu_span name;
        if (!(rc = asic_ref(&a, i, &name, NULL)))
            all = list_find(&s.covered, name) >= 0;
    }
    if (!rc)
        eu_out_int(pbAll, all);
    list_free(&s.covered);
    return rc;
}

EU_EXPORT int EUASiCGetReference(const void *pData, int nDataLength, const char *pszName, void *ppOut, int *pnOut)
{
    asic a;
    eu_span data;
    int rc = asic_parse(pData, nDataLength, &a);
    if (!rc && !pszName)
        rc = EU_ERR_BAD_PARAMETER;
    if (!rc)
        rc = asic_find_ref(&a, text_span(pszName), &data);
    return rc ? rc : eu_out_bytes(ppOut, pnOut, data.p, data.len);
}

/* ---- text helpers (XAdES, PDF) --------------------------------------------------------------- */

typedef struct {
    const uint8_t *p, *end;
} cursor;

static int take(cursor *c, const char *text)
{
    size_t n = strlen(text);
    if ((size_t)(c->end - c->p) < n || memcmp(c->p, text, n) != 0)
        return 0;
    c->p += n;
    return 1;
}

/* The text up to stop (not past the line's end), then the closing text that must follow. */
static int take_value(cursor *c, char stop, eu_span *out, const char *close)
{
    const uint8_t *start = c->p;
    while (c->p < c->end && *c->p != stop && *c->p != '\n')
        c->p++;
    if (c->p == c->end || *c->p != stop)
        return 0;
    *out = (eu_span){ start, (size_t)(c->p - start) };
    return take(c, close);
}

static int put_text(eu_buf *b, const char *text)
{
    return eu_buf_put(b, text, strlen(text));
}

static int put_span(eu_buf *b, eu_span s)
{
    return eu_buf_put(b, s.p, s.len);
}

static int put_base64(eu_buf *b, const uint8_t *data, size_t len)
{
    char *text;
    int rc = eu_base64_encode(data, len, &text);
    if (rc)
        return rc;
    rc = put_text(b, text);
    free(text);
    return rc;
}

/* Base64 text as written here: any other spelling of the same bytes is refused. */
static int span_base64(eu_span s, eu_buf *out)
{
    char *text = malloc(s.len + 1), *again = NULL;
    memset(out, 0, sizeof(*out));
    if (!text)
        return EU_ERR_MEMORY;
    memcpy(text, s.p, s.len);
    text[s.len] = 0;
    int rc = eu_base64_decode(text, out);
    if (!rc && !(rc = eu_base64_encode(out->data, out->len, &again)) && strcmp(again, text) != 0)
        rc = EU_ERR_BAD_FORMAT;
    free(again);
    free(text);
    if (rc)
        eu_buf_free(out);
    return rc;
}

/* A decimal number of at most 18 digits, no larger than max. */
static int span_number(eu_span s, int64_t max, int64_t *value)
{
    int64_t v = 0;
    if (!s.len || s.len > 18)
        return 0;
    for (size_t i = 0; i < s.len; i++) {
        if (s.p[i] < '0' || s.p[i] > '9')
            return 0;
        v = v * 10 + (s.p[i] - '0');
    }
    *value = v;
    return v <= max;
}

static void hex_encode(const uint8_t hash[EU_HASH_SIZE], char text[2 * EU_HASH_SIZE + 1])
{
    for (int i = 0; i < EU_HASH_SIZE; i++)
        sprintf(text + 2 * i, "%02x", hash[i]);
}

/* A digest in lowercase hex, as written here. */
static int hex_decode(eu_span s, uint8_t hash[EU_HASH_SIZE])
{
    static const char digits[] = "0123456789abcdef";
    if (s.len != 2 * EU_HASH_SIZE)
        return EU_ERR_BAD_FORMAT;
    for (int i = 0; i < 2 * EU_HASH_SIZE; i++) {
        const char *d = s.p[i] ? strchr(digits, s.p[i]) : NULL;
        if (!d)
            return EU_ERR_BAD_FORMAT;
        if (i % 2 == 0)
            hash[i / 2] = (uint8_t)((d - digits) << 4);
        else
            hash[i / 2] |= (uint8_t)(d - digits);
    }
    return EU_OK;
}

/* ---- XAdES ------------------------------------------------------------------------------------ */

#define XADES_HEAD "<?xml version=\"1.0\" encoding=\"UTF-8\"?>\n<EUStubXAdES type=\""
#define XADES_END "</EUStubXAdES>\n"
#define XADES_STATE_MAGIC "EUSTUBXP"

typedef struct {
    eu_span name, digest, data;   /* digest in hex; data in base64, when the data is inside */
    int has_data;
} xades_ref;

typedef struct {
    eu_span id, cert, digest, time, value;   /* as written: base64, hex, decimal, base64 */
    int level;
    span_list covered;
} xades_sig;

typedef struct {
    eu_span text;
    int type, refs, sigs;
    xades_ref *ref;
    xades_sig *sig;
} xades_doc;

static void xades_free(xades_doc *d)
{
    for (int i = 0; i < d->sigs; i++)
        list_free(&d->sig[i].covered);
    free(d->ref);
    free(d->sig);
    memset(d, 0, sizeof(*d));
}

/* A name or id fit for the document: not empty, no " < > & nor control characters. */
static int xml_safe(eu_span s)
{
    for (size_t i = 0; i < s.len; i++)
        if (s.p[i] < 0x20 || strchr("\"<>&", s.p[i]))
            return 0;
    return s.len > 0;
}

static int xades_find_ref(const xades_doc *d, eu_span name)
{
    for (int i = 0; i < d->refs; i++)
        if (span_eq(d->ref[i].name, name))
            return i;
    return -1;
}

static int xades_has_id(const xades_doc *d, eu_span id)
{
    for (int i = 0; i < d->sigs; i++)
        if (span_eq(d->sig[i].id, id))
            return 1;
    return 0;
}

static int xades_parse_ref(cursor *c, xades_ref *r)
{
    memset(r, 0, sizeof(*r));
    if (!take_value(c, '"', &r->name, "\" digest=\"") || !take_value(c, '"', &r->digest, "\"")
        || !xml_safe(r->name) || r->digest.len != 2 * EU_HASH_SIZE)
        return EU_ERR_BAD_FORMAT;
    if (take(c, "/>\n"))
        return EU_OK;
    r->has_data = 1;
    return take(c, ">") && take_value(c, '<', &r->data, "</Reference>\n") ? EU_OK : EU_ERR_BAD_FORMAT;
}

static int xades_parse_sig(cursor *c, xades_sig *s)
{
    eu_span level, name;
    int64_t number;
    memset(s, 0, sizeof(*s));
    if (!take_value(c, '"', &s->id, "\" level=\"") || !take_value(c, '"', &level, "\">\n") || !xml_safe(s->id)
        || !span_number(level, LEVEL_ARCHIVE, &number) || !level_ok((int)number))
        return EU_ERR_BAD_FORMAT;
    s->level = (int)number;
    int rc = EU_OK;
    while (!rc && take(c, "<Covers>"))
        rc = take_value(c, '<', &name, "</Covers>\n") ? list_add(&s->covered, name) : EU_ERR_BAD_FORMAT;
    if (!rc && !(take(c, "<Certificate>") && take_value(c, '<', &s->cert, "</Certificate>\n")
                 && take(c, "<Digest>") && take_value(c, '<', &s->digest, "</Digest>\n")
                 && take(c, "<Time>") && take_value(c, '<', &s->time, "</Time>\n")
                 && take(c, "<Value>") && take_value(c, '<', &s->value, "</Value>\n") && take(c, "</Signature>\n")))
        rc = EU_ERR_BAD_FORMAT;
    if (!rc && !s->covered.count)
        rc = EU_ERR_BAD_FORMAT;
    if (rc)
        list_free(&s->covered);
    return rc;
}

static int xades_parse(const void *pData, int nDataLength, xades_doc *d)
{
    eu_span type;
    int64_t number;
    memset(d, 0, sizeof(*d));
    if (!pData || nDataLength <= 0)
        return EU_ERR_BAD_PARAMETER;
    d->text = (eu_span){ pData, (size_t)nDataLength };
    cursor c = { pData, (const uint8_t *)pData + nDataLength };
    if (!take(&c, XADES_HEAD) || !take_value(&c, '"', &type, "\">\n") || !span_number(type, XADES_DETACHED, &number)
        || number < XADES_ENVELOPING)
        return EU_ERR_BAD_FORMAT;
    d->type = (int)number;
    int rc = EU_OK;
    while (!rc && take(&c, "<Reference name=\"")) {
        xades_ref r;
        xades_ref *grown = realloc(d->ref, (size_t)(d->refs + 1) * sizeof(*grown));
        if (grown)
            d->ref = grown;
        rc = grown ? xades_parse_ref(&c, &r) : EU_ERR_MEMORY;
        if (!rc && (xades_find_ref(d, r.name) >= 0 || r.has_data != (d->type == XADES_ENVELOPING)))
            rc = EU_ERR_BAD_FORMAT;
        if (!rc)
            d->ref[d->refs++] = r;
    }
    while (!rc && take(&c, "<Signature id=\"")) {
        xades_sig s;
        xades_sig *grown = realloc(d->sig, (size_t)(d->sigs + 1) * sizeof(*grown));
        if (grown)
            d->sig = grown;
        rc = grown ? xades_parse_sig(&c, &s) : EU_ERR_MEMORY;
        if (!rc) {
            for (int i = 0; i < s.covered.count; i++)
                if (xades_find_ref(d, s.covered.items[i]) < 0)
                    rc = EU_ERR_BAD_FORMAT;
            if (xades_has_id(d, s.id))
                rc = EU_ERR_BAD_FORMAT;
            d->sig[d->sigs++] = s;
        }
    }
    if (!rc && (!take(&c, XADES_END) || c.p != c.end || d->refs < 1))
        rc = EU_ERR_BAD_FORMAT;
    if (rc)
        xades_free(d);
    return rc;
}

/* The SIGN group that a signature's fields make up. */
static int xades_group(const xades_sig *s, eu_buf *group)
{
    eu_buf cert, value, time = { 0 };
    uint8_t hash[EU_HASH_SIZE];
    int64_t seconds;
    memset(group, 0, sizeof(*group));
    if (!span_number(s->time, INT64_MAX, &seconds) || hex_decode(s->digest, hash))
        return EU_ERR_BAD_FORMAT;
    int rc = span_base64(s->cert, &cert);
    if (rc)
        return rc;
    if (!(rc = span_base64(s->value, &value))) {
        rc = eu_buf_i64(&time, seconds);
        if (!rc)
            rc = eu_signer_group((eu_span){ cert.data, cert.len }, hash, (eu_span){ time.data, time.len },
                                 (eu_span){ value.data, value.len }, group);
        eu_buf_free(&value);
    }
    eu_buf_free(&time);
    eu_buf_free(&cert);
    return rc;
}

static int xades_manifest(const xades_doc *d, int level, eu_span id, const span_list *covered, eu_buf *out)
{
    memset(out, 0, sizeof(*out));
    int rc = eu_buf_put(out, "EUSTUBXM", 8);
    if (!rc)
        rc = int_field(out, "TYPE", d->type);
    if (!rc)
        rc = int_field(out, "LEVL", level);
    if (!rc)
        rc = span_field(out, "SGID", id);
    for (int i = 0; !rc && i < covered->count; i++) {
        int at = xades_find_ref(d, covered->items[i]);
        uint8_t hash[EU_HASH_SIZE];
        rc = at < 0 ? EU_ERR_BAD_FORMAT : hex_decode(d->ref[at].digest, hash);
        if (!rc)
            rc = span_field(out, "NAME", covered->items[i]);
        if (!rc)
            rc = eu_buf_field(out, "HASH", hash, EU_HASH_SIZE);
    }
    if (rc)
        eu_buf_free(out);
    return rc;
}

static int xades_all_refs(const xades_doc *d, span_list *out)
{
    memset(out, 0, sizeof(*out));
    int rc = EU_OK;
    for (int i = 0; !rc && i < d->refs; i++)
        rc = list_add(out, d->ref[i].name);
    if (rc)
        list_free(out);
    return rc;
}

/* A new document of the references named, without signatures. */
static int xades_unsigned(int type, int level, const char *pszNames, const uint8_t *const *payloads,
                          const int32_t *sizes, eu_buf *out)
{
    span_list names;
    memset(out, 0, sizeof(*out));
    if ((type != XADES_ENVELOPING && type != XADES_DETACHED) || !level_ok(level))
        return EU_ERR_BAD_PARAMETER;
    int rc = names_parse(pszNames, &names);
    if (rc)
        return rc;
    rc = payloads_check(names.count, payloads, sizes);
    for (int i = 0; !rc && i < names.count; i++)
        if (!xml_safe(names.items[i]))
            rc = EU_ERR_BAD_PARAMETER;
    char head[32];
    snprintf(head, sizeof(head), "%d\">\n", type);
    if (!rc && !(rc = put_text(out, XADES_HEAD)))
        rc = put_text(out, head);
    for (int i = 0; !rc && i < names.count; i++) {
        uint8_t hash[EU_HASH_SIZE];
        char hex[2 * EU_HASH_SIZE + 1];
        rc = eu_hash(payloads[i], (size_t)sizes[i], hash);
        hex_encode(hash, hex);
        if (!rc && !(rc = put_text(out, "<Reference name=\"")) && !(rc = put_span(out, names.items[i]))
            && !(rc = put_text(out, "\" digest=\"")) && !(rc = put_text(out, hex)))
            rc = put_text(out, type == XADES_ENVELOPING ? "\">" : "\"/>\n");
        if (!rc && type == XADES_ENVELOPING && !(rc = put_base64(out, payloads[i], (size_t)sizes[i])))
            rc = put_text(out, "</Reference>\n");
    }
    if (!rc)
        rc = put_text(out, XADES_END);
    list_free(&names);
    if (rc)
        eu_buf_free(out);
    return rc;
}

/* The document with one more signature, made of a SIGN group. */
static int xades_add_sig(const xades_doc *d, eu_span id, int level, const span_list *covered, const eu_buf *group, eu_buf *out)
{
    eu_span all = { group->data, group->len }, cert, hash, time, value;
    char text[80];
    memset(out, 0, sizeof(*out));
    if (eu_tlv_find(all, "CERT", 0, &cert) || eu_tlv_find(all, "HASH", 0, &hash) || hash.len != EU_HASH_SIZE
        || eu_tlv_find(all, "TIME", 0, &time) || eu_tlv_find(all, "SIGV", 0, &value))
        return EU_ERR_BAD_FORMAT;
    int rc = eu_buf_put(out, d->text.p, d->text.len - strlen(XADES_END));
    if (!rc && !(rc = put_text(out, "<Signature id=\"")) && !(rc = put_span(out, id))) {
        snprintf(text, sizeof(text), "\" level=\"%d\">\n", level);
        rc = put_text(out, text);
    }
    for (int i = 0; !rc && i < covered->count; i++)
        if (!(rc = put_text(out, "<Covers>")) && !(rc = put_span(out, covered->items[i])))
            rc = put_text(out, "</Covers>\n");
    if (!rc && !(rc = put_text(out, "<Certificate>")) && !(rc = put_base64(out, cert.p, cert.len)))
        rc = put_text(out, "</Certificate>\n<Digest>");
    if (!rc) {
        hex_encode(hash.p, text);
        rc = put_text(out, text);
    }
    if (!rc) {
        snprintf(text, sizeof(text), "</Digest>\n<Time>%lld</Time>\n<Value>", (long long)eu_span_i64(time));
        rc = put_text(out, text);
    }
    if (!rc && !(rc = put_base64(out, value.p, value.len)))
        rc = put_text(out, "</Value>\n</Signature>\n" XADES_END);
    if (rc)
        eu_buf_free(out);
    return rc;
}

/* The id of a new signature: the first "S-N" that no signature has. */
static void xades_new_id(const xades_doc *d, char id[32])
{
    for (int n = 1;; n++) {
        snprintf(id, 32, "S-%d", n);
        if (!xades_has_id(d, text_span(id)))
            return;
    }
}

static int xades_sign_data(const eu_key *key, int type, int level, const char *pszNames,
                           const uint8_t *const *payloads, const int32_t *sizes, void *ppOut, void *pnOut)
{
    eu_buf text, manifest, group = { 0 }, out = { 0 };
    xades_doc d;
    span_list covered;
    char id[32];
    int rc = xades_unsigned(type, level, pszNames, payloads, sizes, &text);
    if (rc)
        return rc;
    if (!(rc = xades_parse(text.data, (int)text.len, &d))) {
        xades_new_id(&d, id);
        if (!(rc = xades_all_refs(&d, &covered))) {
            if (!(rc = xades_manifest(&d, level, text_span(id), &covered, &manifest))) {
                rc = sign_manifest(key, &manifest, &group);
                eu_buf_free(&manifest);
            }
            if (!rc)
                rc = xades_add_sig(&d, text_span(id), level, &covered, &group, &out);
            if (!rc)
                rc = eu_out_bytes(ppOut, pnOut, out.data, out.len);
            list_free(&covered);
        }
        xades_free(&d);
    }
    eu_buf_free(&out);
    eu_buf_free(&group);
    eu_buf_free(&text);
    return rc;
}

EU_EXPORT int EUXAdESSignData(int nType, int nSignLevel, const char *pszNames, const uint8_t *const *payloads,
                              const int32_t *sizes, void *ppOut, int *pnOut)
{
    const eu_key *key;
    int rc = eu_ctx_key(eu_ctx_get(NULL), &key);
    return rc ? rc : xades_sign_data(key, nType, nSignLevel, pszNames, payloads, sizes, ppOut, pnOut);
}

EU_EXPORT int EUCtxXAdESSignData(void *hCtx, int nAlgorithm, int nType, int nSignLevel, const char *pszNames,
                                 const uint8_t *const *payloads, const int32_t *sizes, void *ppOut, int *pnOut)
{
    const eu_key *key;
    int rc = signing_key(hCtx, nAlgorithm, &key);
    return rc ? rc : xades_sign_data(key, nType, nSignLevel, pszNames, payloads, sizes, ppOut, pnOut);
}

/* Begins a signature of a new document of the references named: see the top. */
EU_EXPORT int EUXAdESCreateSignerBegin(const void *pCert, int nCertLength, int nSignLevel, int nType,
                                       const char *pszNames, const uint8_t *const *payloads, const int32_t *sizes,
                                       char **ppszName, void *ppFirst, int *pnFirst, void *ppSecond, int *pnSecond)
{
    eu_buf text, manifest, state = { 0 };
    eu_span cert;
    xades_doc d;
    span_list covered;
    char id[32];
    int rc = begun_cert(pCert, nCertLength, &cert);
    if (rc || (rc = xades_unsigned(nType, nSignLevel, pszNames, payloads, sizes, &text)))
        return rc;
    if (!(rc = xades_parse(text.data, (int)text.len, &d))) {
        xades_new_id(&d, id);
        if (!(rc = xades_all_refs(&d, &covered))) {
            if (!(rc = xades_manifest(&d, nSignLevel, text_span(id), &covered, &manifest))) {
                rc = eu_buf_put(&state, XADES_STATE_MAGIC, 8);
                if (!rc)
                    rc = eu_buf_field(&state, "DOCU", text.data, text.len);
                if (!rc && cert.len)
                    rc = span_field(&state, "CERT", cert);
                if (!rc)
                    rc = eu_out_text(ppszName, id);
                if (!rc)
                    rc = eu_out_bytes(ppFirst, pnFirst, manifest.data, manifest.len);
                if (!rc)
                    rc = eu_out_bytes(ppSecond, pnSecond, state.data, state.len);
                eu_buf_free(&manifest);
            }
            list_free(&covered);
        }
        xades_free(&d);
    }
    eu_buf_free(&state);
    eu_buf_free(&text);
    return rc;
}

EU_EXPORT int EUXAdESCreateSignerEnd(int nSignLevel, const char *pszName, const void *pState, int nStateLength,
                                     const void *pSign, int nSignLength, void *ppOut, int *pnOut)
{
    eu_span all, text, cert = { NULL, 0 };
    xades_doc d;
    span_list covered;
    if (!pState || nStateLength < 8 || memcmp(pState, XADES_STATE_MAGIC, 8) != 0)
        return EU_ERR_BAD_FORMAT;
    all = (eu_span){ (const uint8_t *)pState + 8, (size_t)nStateLength - 8 };
    if (tlv_whole(all) || eu_tlv_find(all, "DOCU", 0, &text))
        return EU_ERR_BAD_FORMAT;
    eu_tlv_find(all, "CERT", 0, &cert);
    int rc = xades_parse(text.p, (int)text.len, &d);
    if (rc)
        return rc;
    if (!level_ok(nSignLevel) || !pszName || !xml_safe(text_span(pszName)) || xades_has_id(&d, text_span(pszName)))
        rc = EU_ERR_BAD_PARAMETER;
    if (!rc && !(rc = xades_all_refs(&d, &covered))) {
        eu_buf manifest, group = { 0 }, out = { 0 };
        if (!(rc = xades_manifest(&d, nSignLevel, text_span(pszName), &covered, &manifest))) {
            rc = take_signature(pSign, nSignLength, &manifest, cert, &group);
            eu_buf_free(&manifest);
        }
        if (!rc)
            rc = xades_add_sig(&d, text_span(pszName), nSignLevel, &covered, &group, &out);
        if (!rc)
            rc = eu_out_bytes(ppOut, pnOut, out.data, out.len);
        eu_buf_free(&out);
        eu_buf_free(&group);
        list_free(&covered);
    }
    xades_free(&d);
    return rc;
}

/* The content of a reference: as given to the call under its name, else the one inside. */
static int xades_content(const xades_doc *d, int ref, const span_list *given, const uint8_t *const *payloads,
                         const int32_t *sizes, eu_buf *out)
{
    int at = list_find(given, d->ref[ref].name);
    memset(out, 0, sizeof(*out));
    if (at >= 0)
        return eu_buf_put(out, payloads[at], (size_t)sizes[at]);
    return d->ref[ref].has_data ? span_base64(d->ref[ref].data, out) : EU_ERR_NO_DATA;
}

EU_EXPORT int EUXAdESVerifyData(const char *pszNames, const uint8_t *const *payloads, const int32_t *sizes,
                                int nSignIndex, const void *pData, int nDataLength, void *pSignInfo)
{
    span_list given;
    xades_doc d;
    int rc = names_parse(pszNames, &given);
    if (rc)
        return rc;
    if (given.count)
        rc = payloads_check(given.count, payloads, sizes);
    if (!rc && !(rc = xades_parse(pData, nDataLength, &d))) {
        const xades_sig *s = nSignIndex >= 0 && nSignIndex < d.sigs ? &d.sig[nSignIndex] : NULL;
        rc = s ? EU_OK : EU_ERR_BAD_INDEX;
        for (int i = 0; !rc && i < s->covered.count; i++) {
            int ref = xades_find_ref(&d, s->covered.items[i]);
            uint8_t hash[EU_HASH_SIZE], recorded[EU_HASH_SIZE];
            eu_buf content;
            if (!(rc = xades_content(&d, ref, &given, payloads, sizes, &content))) {
                rc = eu_hash(content.data, content.len, hash);
                if (!rc)
                    rc = hex_decode(d.ref[ref].digest, recorded);
                if (!rc && memcmp(hash, recorded, EU_HASH_SIZE) != 0)
                    rc = EU_ERR_BAD_SIGNATURE;
                eu_buf_free(&content);
            }
        }
        eu_buf manifest, group;
        if (!rc && !(rc = xades_manifest(&d, s->level, s->id, &s->covered, &manifest))) {
            if (!(rc = xades_group(s, &group))) {
                rc = group_verify_info((eu_span){ group.data, group.len }, &manifest, pSignInfo);
                eu_buf_free(&group);
            }
            eu_buf_free(&manifest);
        }
        xades_free(&d);
    }
    list_free(&given);
    return rc;
}

EU_EXPORT int EUXAdESGetType(const void *pData, int nDataLength, int *pnType)
{
    xades_doc d;
    int rc = xades_parse(pData, nDataLength, &d);
    if (!rc)
        eu_out_int(pnType, d.type);
    xades_free(&d);
    return rc;
}

EU_EXPORT int EUXAdESGetSignsCount(const void *pData, int nDataLength, int *pnCount)
{
    xades_doc d;
    int rc = xades_parse(pData, nDataLength, &d);
    if (!rc)
        eu_out_int(pnCount, d.sigs);
    xades_free(&d);
    return rc;
}

/* The signature at index of a document, for the calls that read one signature. */
static int xades_read_sig(int index, const void *pData, int nDataLength, xades_doc *d, const xades_sig **s)
{
    int rc = xades_parse(pData, nDataLength, d);
    if (!rc && (index < 0 || index >= d->sigs))
        rc = EU_ERR_BAD_INDEX;
    *s = rc ? NULL : &d->sig[index];
    return rc;
}

EU_EXPORT int EUXAdESGetSignLevel(int nSignIndex, const void *pData, int nDataLength, int *pnLevel)
{
    xades_doc d;
    const xades_sig *s;
    int rc = xades_read_sig(nSignIndex, pData, nDataLength, &d, &s);
    if (!rc)
        eu_out_int(pnLevel, s->level);
    xades_free(&d);
    return rc;
}

EU_EXPORT int EUXAdESGetSignReferences(int nSignIndex, const void *pData, int nDataLength, char **ppszNames)
{
    xades_doc d;
    const xades_sig *s;
    int rc = xades_read_sig(nSignIndex, pData, nDataLength, &d, &s);
    if (!rc)
        rc = list_out(ppszNames, &s->covered);
    xades_free(&d);
    return rc;
}

/* The signer's details or signing time of the signature at index. */
static int xades_sig_info(int index, const void *pData, int nDataLength, void *ppInfo, void *ppCert,
                          void *pnCert, void *ppTimeInfo)
{
    xades_doc d;
    const xades_sig *s;
    eu_buf group;
    int rc = xades_read_sig(index, pData, nDataLength, &d, &s);
    if (!rc && !(rc = xades_group(s, &group))) {
        eu_span all = { group.data, group.len };
        rc = ppTimeInfo ? group_time_info(all, ppTimeInfo) : group_signer_info(all, ppInfo, ppCert, pnCert);
        eu_buf_free(&group);
    }
    xades_free(&d);
    return rc;
}

EU_EXPORT int EUXAdESGetSignerInfo(int nSignIndex, const void *pData, int nDataLength, void *ppInfo,
                                   void *ppCert, int *pnCert)
{
    return xades_sig_info(nSignIndex, pData, nDataLength, ppInfo, ppCert, pnCert, NULL);
}

EU_EXPORT int EUCtxXAdESGetSignerInfo(void *hCtx, int nSignIndex, const void *pData, int nDataLength,
                                      void *ppInfo, void *ppCert, int *pnCert)
{
    if (!eu_ctx_get(hCtx))
        return EU_ERR_BAD_HANDLE;
    return xades_sig_info(nSignIndex, pData, nDataLength, ppInfo, ppCert, pnCert, NULL);
}

EU_EXPORT int EUXAdESGetSignTimeInfo(int nSignIndex, const void *pData, int nDataLength, void *ppInfo)
{
    if (!ppInfo)
        return EU_ERR_BAD_PARAMETER;
    return xades_sig_info(nSignIndex, pData, nDataLength, NULL, NULL, NULL, ppInfo);
}

EU_EXPORT int EUXAdESGetReference(const void *pData, int nDataLength, const char *pszName, void *ppOut, int *pnOut)
{
    xades_doc d;
    eu_buf content;
    int rc = xades_parse(pData, nDataLength, &d);
    if (rc)
        return rc;
    int ref = pszName ? xades_find_ref(&d, text_span(pszName)) : -1;
    rc = ref < 0 || !d.ref[ref].has_data ? EU_ERR_NO_DATA : span_base64(d.ref[ref].data, &content);
    if (!rc) {
        rc = eu_out_bytes(ppOut, pnOut, content.data, content.len);
        eu_buf_free(&content);
    }
    xades_free(&d);
    return rc;
}

/* ---- PDF -------------------------------------------------------------------------------------- */

#define PDF_MARK "\n%EUSTUB-PDF-SIGN type="

typedef struct {
    size_t start;             /* where its block starts: the sign covers every byte before */
    int type;
    eu_span name, value;      /* value: the SIGN group in base64 */
} pdf_sign;

typedef struct {
    const uint8_t *p;
    size_t len;
    int count;
    pdf_sign sign[EU_MAX_SIGNERS];
} pdf_doc;

static int pdf_type_ok(int type)
{
    return type >= 1 && type <= 4;
}

/* A sign's name: not empty, no spaces nor control characters. */
static int pdf_name_ok(eu_span name)
{
    for (size_t i = 0; i < name.len; i++)
        if (name.p[i] <= 0x20 || name.p[i] == 0x7f)
            return 0;
    return name.len > 0;
}

static int pdf_has_name(const pdf_doc *d, eu_span name)
{
    for (int i = 0; i < d->count; i++)
        if (span_eq(d->sign[i].name, name))
            return 1;
    return 0;
}

static int pdf_parse(const void *pData, int nDataLength, pdf_doc *d)
{
    memset(d, 0, sizeof(*d));
    if (!pData || nDataLength <= 0)
        return EU_ERR_BAD_PARAMETER;
    d->p = pData;
    d->len = (size_t)nDataLength;
    if (d->len < 5 || memcmp(d->p, "%PDF-", 5) != 0)
        return EU_ERR_BAD_FORMAT;
    const uint8_t *mark;
    size_t at = 0;
    while ((mark = memmem(d->p + at, d->len - at, PDF_MARK, strlen(PDF_MARK)))) {
        if (d->count == EU_MAX_SIGNERS)
            return EU_ERR_BAD_FORMAT;
        pdf_sign *s = &d->sign[d->count];
        cursor c = { mark + strlen(PDF_MARK), d->p + d->len };
        eu_span type;
        int64_t number;
        if (!take_value(&c, ' ', &type, " name=") || !span_number(type, 4, &number) || !pdf_type_ok((int)number)
            || !take_value(&c, '\n', &s->name, "\n%") || !take_value(&c, '\n', &s->value, "\n%%EOF\n")
            || !pdf_name_ok(s->name) || pdf_has_name(d, s->name))
            return EU_ERR_BAD_FORMAT;
        s->start = (size_t)(mark - d->p);
        s->type = (int)number;
        d->count++;
        at = (size_t)(c.p - d->p);
    }
    return EU_OK;
}

/* What a sign made with its block at start vouches for. */
static int pdf_manifest(const pdf_doc *d, size_t start, int type, eu_span name, eu_buf *out)
{
    uint8_t hash[EU_HASH_SIZE];
    memset(out, 0, sizeof(*out));
    int rc = eu_hash(d->p, start, hash);
    if (!rc)
        rc = eu_buf_put(out, "EUSTUBPM", 8);
    if (!rc)
        rc = int_field(out, "TYPE", type);
    if (!rc)
        rc = span_field(out, "NAME", name);
    if (!rc)
        rc = eu_buf_field(out, "HASH", hash, EU_HASH_SIZE);
    if (rc)
        eu_buf_free(out);
    return rc;
}

/* The PDF with one more sign's block at its end. */
static int pdf_add_sign(const pdf_doc *d, int type, eu_span name, const eu_buf *group, void *ppOut, void *pnOut)
{
    eu_buf out = { 0 };
    char head[16];
    if (d->count == EU_MAX_SIGNERS)
        return EU_ERR_NOT_SUPPORTED;
    snprintf(head, sizeof(head), "%d name=", type);
    int rc = eu_buf_put(&out, d->p, d->len);
    if (!rc && !(rc = put_text(&out, PDF_MARK)) && !(rc = put_text(&out, head)) && !(rc = put_span(&out, name))
        && !(rc = put_text(&out, "\n%")) && !(rc = put_base64(&out, group->data, group->len)))
        rc = put_text(&out, "\n%%EOF\n");
    if (!rc)
        rc = eu_out_bytes(ppOut, pnOut, out.data, out.len);
    eu_buf_free(&out);
    return rc;
}

static void pdf_new_name(const pdf_doc *d, char name[32])
{
    for (int n = d->count + 1;; n++) {
        snprintf(name, 32, "Signature%d", n);
        if (!pdf_has_name(d, text_span(name)))
            return;
    }
}

static int pdf_sign_with(const eu_key *key, const void *pData, int nDataLength, int type, void *ppOut, void *pnOut)
{
    pdf_doc d;
    eu_buf manifest, group = { 0 };
    char name[32];
    int rc = pdf_parse(pData, nDataLength, &d);
    if (!rc && !pdf_type_ok(type))
        rc = EU_ERR_BAD_PARAMETER;
    if (!rc) {
        pdf_new_name(&d, name);
        rc = pdf_manifest(&d, d.len, type, text_span(name), &manifest);
    }
    if (!rc) {
        rc = sign_manifest(key, &manifest, &group);
        eu_buf_free(&manifest);
    }
    if (!rc)
        rc = pdf_add_sign(&d, type, text_span(name), &group, ppOut, pnOut);
    eu_buf_free(&group);
    return rc;
}

EU_EXPORT int EUPDFSignData(const void *pData, int nDataLength, int nSignType, void *ppOut, int *pnOut)
{
    const eu_key *key;
    int rc = eu_ctx_key(eu_ctx_get(NULL), &key);
    return rc ? rc : pdf_sign_with(key, pData, nDataLength, nSignType, ppOut, pnOut);
}

EU_EXPORT int EUCtxPDFSignData(void *hCtx, int nAlgorithm, const void *pData, int nDataLength, int nSignType,
                               void *ppOut, int *pnOut)
{
    const eu_key *key;
    int rc = signing_key(hCtx, nAlgorithm, &key);
    return rc ? rc : pdf_sign_with(key, pData, nDataLength, nSignType, ppOut, pnOut);
}

/* Begins a sign of a PDF: its name, the manifest to sign and the manifest's digest. */
EU_EXPORT int EUPDFCreateSignerBegin(int nSignType, const void *pData, int nDataLength, char **ppszName,
                                     void *ppFirst, int *pnFirst, void *ppSecond, int *pnSecond)
{
    pdf_doc d;
    eu_buf manifest;
    uint8_t digest[EU_HASH_SIZE];
    char name[32];
    int rc = pdf_parse(pData, nDataLength, &d);
    if (!rc && !pdf_type_ok(nSignType))
        rc = EU_ERR_BAD_PARAMETER;
    if (rc)
        return rc;
    pdf_new_name(&d, name);
    if ((rc = pdf_manifest(&d, d.len, nSignType, text_span(name), &manifest)))
        return rc;
    rc = eu_hash(manifest.data, manifest.len, digest);
    if (!rc)
        rc = eu_out_text(ppszName, name);
    if (!rc)
        rc = eu_out_bytes(ppFirst, pnFirst, manifest.data, manifest.len);
    if (!rc)
        rc = eu_out_bytes(ppSecond, pnSecond, digest, EU_HASH_SIZE);
    eu_buf_free(&manifest);
    return rc;
}

EU_EXPORT int EUPDFCreateSignerEnd(const void *pData, int nDataLength, int nSignType, const char *pszName,
                                   const void *pSign, int nSignLength, void *ppOut, int *pnOut)
{
    pdf_doc d;
    eu_buf manifest, group = { 0 };
    int rc = pdf_parse(pData, nDataLength, &d);
    if (!rc && (!pdf_type_ok(nSignType) || !pszName || !pdf_name_ok(text_span(pszName))
                || pdf_has_name(&d, text_span(pszName))))
        rc = EU_ERR_BAD_PARAMETER;
    if (rc || (rc = pdf_manifest(&d, d.len, nSignType, text_span(pszName), &manifest)))
        return rc;
    rc = take_signature(pSign, nSignLength, &manifest, (eu_span){ NULL, 0 }, &group);
    eu_buf_free(&manifest);
    if (!rc)
        rc = pdf_add_sign(&d, nSignType, text_span(pszName), &group, ppOut, pnOut);
    eu_buf_free(&group);
    return rc;
}

/* The sign at index of a signed PDF with its SIGN group, for the calls that read one sign. */
static int pdf_read_sign(int index, const void *pData, int nDataLength, pdf_doc *d, eu_buf *group)
{
    memset(group, 0, sizeof(*group));
    int rc = pdf_parse(pData, nDataLength, d);
    if (!rc && (index < 0 || index >= d->count))
        rc = EU_ERR_BAD_INDEX;
    return rc ? rc : span_base64(d->sign[index].value, group);
}

EU_EXPORT int EUPDFVerifyData(int nSignIndex, const void *pData, int nDataLength, void *pSignInfo)
{
    pdf_doc d;
    eu_buf group, manifest;
    int rc = pdf_read_sign(nSignIndex, pData, nDataLength, &d, &group);
    if (rc)
        return rc;
    const pdf_sign *s = &d.sign[nSignIndex];
    if (!(rc = pdf_manifest(&d, s->start, s->type, s->name, &manifest))) {
        rc = group_verify_info((eu_span){ group.data, group.len }, &manifest, pSignInfo);
        eu_buf_free(&manifest);
    }
    eu_buf_free(&group);
    return rc;
}

EU_EXPORT int EUPDFGetSignsCount(const void *pData, int nDataLength, int *pnCount)
{
    pdf_doc d;
    int rc = pdf_parse(pData, nDataLength, &d);
    if (!rc)
        eu_out_int(pnCount, d.count);
    return rc;
}

EU_EXPORT int EUPDFGetSignType(int nSignIndex, const void *pData, int nDataLength, int *pnType)
{
    pdf_doc d;
    int rc = pdf_parse(pData, nDataLength, &d);
    if (!rc && (nSignIndex < 0 || nSignIndex >= d.count))
        rc = EU_ERR_BAD_INDEX;
    if (!rc)
        eu_out_int(pnType, d.sign[nSignIndex].type);
    return rc;
}

EU_EXPORT int EUPDFGetSignerInfo(int nSignIndex, const void *pData, int nDataLength, void *ppInfo,
                                 void *ppCert, int *pnCert)
{
    pdf_doc d;
    eu_buf group;
    int rc = pdf_read_sign(nSignIndex, pData, nDataLength, &d, &group);
    if (!rc)
        rc = group_signer_info((eu_span){ group.data, group.len }, ppInfo, ppCert, pnCert);
    eu_buf_free(&group);
    return rc;
}

EU_EXPORT int EUCtxPDFGetSignerInfo(void *hCtx, int nSignIndex, const void *pData, int nDataLength,
                                    void *ppInfo, void *ppCert, int *pnCert)
{
    if (!eu_ctx_get(hCtx))
        return EU_ERR_BAD_HANDLE;
    return EUPDFGetSignerInfo(nSignIndex, pData, nDataLength, ppInfo, ppCert, pnCert);
}

EU_EXPORT int EUPDFGetSignTimeInfo(int nSignIndex, const void *pData, int nDataLength, void *ppInfo)
{
    pdf_doc d;
    eu_buf group;
    int rc = pdf_read_sign(nSignIndex, pData, nDataLength, &d, &group);
    if (!rc)
        rc = group_time_info((eu_span){ group.data, group.len }, ppInfo);
    eu_buf_free(&group);
    return rc;
}
