/*
 * Stand-in for Windows' crypt32.dll and advapi32.dll, so that IxdeDor.CertificateCreator runs on
 * Linux. It is a small replacement written on OpenSSL's libcrypto, not Windows' code, and holds only
 * the ten functions that src/CertificateCreator.cs declares, taking their arguments as those
 * declarations marshal them. One build of it is loaded under both names, crypt32.dll.so and
 * advapi32.dll.so (stubs/capi.targets puts them beside the assemblies).
 *
 * Key containers: one PEM file each, $HOME/.capi-stub/keys/<container name>.
 * CurrentUser system stores: .NET's own folders, $HOME/.dotnet/corefx/cryptography/x509stores/<name
 * in lower case>, one PKCS#12 file <THUMBPRINT>.pfx per certificate, with an empty password.
 * .NET has no LocalMachine "My" store on Linux, so that location fails with ERROR_NOT_SUPPORTED.
 * On failure errno holds the Windows error code, which Marshal.GetLastWin32Error reads.
 */
#define _GNU_SOURCE
#include <ctype.h>
#include <errno.h>
#include <fcntl.h>
#include <iconv.h>
#include <stdint.h>
#include <stdio.h>
#include <stdlib.h>
#include <string.h>
#include <sys/stat.h>
#include <unistd.h>
#include <openssl/bn.h>
#include <openssl/evp.h>
#include <openssl/objects.h>
#include <openssl/pem.h>
#include <openssl/pkcs12.h>
#include <openssl/x509.h>

typedef int BOOL;
typedef uint16_t utf16_t; /* strings of CharSet.Unicode arrive as UTF-16 units */

#define CRYPT_NEWKEYSET 0x00000008
#define AT_KEYEXCHANGE 1
#define CERT_KEY_PROV_INFO_PROP_ID 2
#define CERT_STORE_ADD_REPLACE_EXISTING 3
#define CERT_STORE_PROV_SYSTEM 10
#define CERT_SYSTEM_STORE_LOCATION_MASK 0x00FF0000
#define CERT_SYSTEM_STORE_CURRENT_USER 0x00010000
#define CERT_SYSTEM_STORE_LOCAL_MACHINE 0x00020000
#define X509_ASN_ENCODING 0x00000001

#define ERROR_PATH_NOT_FOUND 3
#define ERROR_NOT_SUPPORTED 50
#define E_INVALIDARG ((int)0x80070057)
#define NTE_BAD_ALGID ((int)0x80090008)
#define NTE_NO_KEY ((int)0x8009000D)
#define NTE_EXISTS ((int)0x8009000F)
#define NTE_BAD_KEYSET ((int)0x80090016)
#define NTE_FAIL ((int)0x80090020)

#define KEY_FOLDER ".capi-stub/keys"
#define STORE_FOLDER ".dotnet/corefx/cryptography/x509stores/"

typedef struct { uint32_t cbData; unsigned char *pbData; } CRYPTOAPI_BLOB;
typedef struct { const char *pszObjId; CRYPTOAPI_BLOB Parameters; } CRYPT_ALGORITHM_IDENTIFIER;
typedef struct {
    int16_t wYear, wMonth, wDayOfWeek, wDay, wHour, wMinute, wSecond, wMilliseconds;
} SYSTEMTIME;
typedef struct {
    const utf16_t *pwszContainerName;
    const utf16_t *pwszProvName;
    uint32_t dwProvType, dwFlags, cProvParam;
    void *rgProvParam;
    uint32_t dwKeySpec;
} CRYPT_KEY_PROV_INFO;
typedef struct {
    uint32_t dwCertEncodingType;
    unsigned char *pbCertEncoded;
    uint32_t cbCertEncoded;
    void *pCertInfo; /* left NULL: no caller reads it */
    void *hCertStore;
} CERT_CONTEXT;

/* A certificate context, and the file of the store that holds it (NULL for none). */
typedef struct { CERT_CONTEXT pub; char *file; } context_t;

/* A provider handle is the path of its container's file, a store handle the path of its folder,
   and a key handle the key itself. */

static BOOL fail(int code)
{
    errno = code;
    return 0;
}

static void *fail_null(int code)
{
    errno = code;
    return NULL;
}

/* Makes $HOME/<rel> with mode 0700 where missing, one level at a time; returns its path. */
static char *home_folder(const char *rel)
{
    const char *home = getenv("HOME");
    char *path;
    if (home == NULL || asprintf(&path, "%s/%s", home, rel) < 0)
        return NULL;
    for (char *p = path + strlen(home) + 1;; p++) {
        if (*p != '/' && *p != '\0')
            continue;
        char c = *p;
        *p = '\0';
        if (mkdir(path, 0700) != 0 && errno != EEXIST) {
            free(path);
            return NULL;
        }
        if ((*p = c) == '\0')
            return path;
    }
}

static char *container_path(const char *name)
{
    char *folder = home_folder(KEY_FOLDER), *path = NULL;
    if (folder != NULL && asprintf(&path, "%s/%s", folder, name) < 0)
        path = NULL;
    free(folder);
    return path;
}

static char *utf8(const utf16_t *s)
{
    size_t units = 0;
    while (s[units])
        units++;
    size_t in_left = 2 * units, out_left = 3 * units;
    char *out = calloc(out_left + 1, 1), *in = (char *)s, *o = out;
    iconv_t cd = iconv_open("UTF-8", "UTF-16LE");
    size_t done = iconv(cd, &in, &in_left, &o, &out_left);
    iconv_close(cd);
    if (done == (size_t)-1) {
        free(out);
        return NULL;
    }
    return out;
}

static EVP_PKEY *read_key(const char *container, int *err)
{
    FILE *f = fopen(container, "r");
    if (f == NULL) {
        *err = NTE_BAD_KEYSET;
        return NULL;
    }
    EVP_PKEY *key = PEM_read_PrivateKey(f, NULL, NULL, NULL);
    fclose(f);
    *err = NTE_NO_KEY;
    return key;
}

static X509 *decode(const context_t *c)
{
    const unsigned char *p = c->pub.pbCertEncoded;
    return d2i_X509(NULL, &p, c->pub.cbCertEncoded);
}

static context_t *new_context(X509 *x, const char *file, void *store)
{
    context_t *c = calloc(1, sizeof *c);
    int len = i2d_X509(x, &c->pub.pbCertEncoded);
    if (len <= 0) {
        free(c);
        return NULL;
    }
    c->pub.dwCertEncodingType = X509_ASN_ENCODING;
    c->pub.cbCertEncoded = (uint32_t)len;
    c->pub.hCertStore = store;
    c->file = file ? strdup(file) : NULL;
    return c;
}

/* Writes the certificate, with its key when there is one, as a PKCS#12 file only the owner reads. */
static int write_pfx(const char *file, X509 *x, EVP_PKEY *key)
{
    PKCS12 *p12 = PKCS12_create("", NULL, key, x, NULL, 0, 0, 0, 0, 0);
    int fd = p12 ? open(file, O_WRONLY | O_CREAT | O_TRUNC, 0600) : -1;
    FILE *f = fd >= 0 ? fdopen(fd, "wb") : NULL;
    int ok = f != NULL && i2d_PKCS12_fp(f, p12);
    if (f != NULL)
        ok = fclose(f) == 0 && ok;
    else if (fd >= 0)
        close(fd);
    PKCS12_free(p12);
    return ok;
}

/* SYSTEMTIME read as UTC, set as UTCTime or GeneralizedTime as RFC 5280 asks. */
static int set_time(ASN1_TIME *t, const SYSTEMTIME *st)
{
    char s[40];
    snprintf(s, sizeof s, "%04d%02d%02d%02d%02d%02dZ", st->wYear, st->wMonth, st->wDay,
             st->wHour, st->wMinute, st->wSecond);
    return ASN1_TIME_set_string_X509(t, s);
}

BOOL CryptAcquireContextA(char **phProv, const char *container, const char *provider,
                          uint32_t provType, int32_t flags)
{
    char *path = container_path(container);
    if (path == NULL)
        return fail(ERROR_PATH_NOT_FOUND);
    int fd = open(path, (flags & CRYPT_NEWKEYSET) ? O_RDWR | O_CREAT | O_EXCL : O_RDWR, 0600);
    if (fd < 0) {
        int err = errno == EEXIST ? NTE_EXISTS : NTE_BAD_KEYSET;
        free(path);
        return fail(err);
    }
    close(fd);
    *phProv = path;
    return 1;
}

BOOL CryptReleaseContext(char *hProv, uint32_t flags)
{
    free(hProv);
    return 1;
}

/* The key is RSA, of the bit length in the flags' upper 16 bits, and is kept in the container.
   Every key can be exported: a store's copy carries it in its PKCS#12 file. */
BOOL CryptGenKey(char *hProv, int32_t algid, int32_t flags, EVP_PKEY **phKey)
{
    if (algid != AT_KEYEXCHANGE)
        return fail(NTE_BAD_ALGID);
    EVP_PKEY *key = EVP_RSA_gen((uint32_t)flags >> 16);
    FILE *f = key ? fopen(hProv, "w") : NULL;
    int ok = f != NULL && PEM_write_PrivateKey(f, key, NULL, NULL, 0, NULL, NULL);
    if (f != NULL)
        ok = fclose(f) == 0 && ok;
    if (!ok) {
        EVP_PKEY_free(key);
        return fail(NTE_FAIL);
    }
    *phKey = key;
    return 1;
}

BOOL CryptDestroyKey(EVP_PKEY *hKey)
{
    EVP_PKEY_free(hKey);
    return 1;
}

/* Signs with the key in hProv's container; the key info would only be kept on the returned
   context, and is set again on the store's copy by CertSetCertificateContextProperty. */
CERT_CONTEXT *CertCreateSelfSignCertificate(char *hProv, const CRYPTOAPI_BLOB *subject,
                                            int32_t flags, const CRYPT_KEY_PROV_INFO *info,
                                            const CRYPT_ALGORITHM_IDENTIFIER *algorithm,
                                            const SYSTEMTIME *start, const SYSTEMTIME *end,
                                            const void *extensions)
{
    if (extensions != NULL)
        return fail_null(ERROR_NOT_SUPPORTED);
    int err, md_nid, pkey_nid;
    EVP_PKEY *key = read_key(hProv, &err);
    if (key == NULL)
        return fail_null(err);
    ASN1_OBJECT *oid = OBJ_txt2obj(algorithm->pszObjId, 1);
    const EVP_MD *md = NULL;
    if (oid != NULL && OBJ_find_sigid_algs(OBJ_obj2nid(oid), &md_nid, &pkey_nid) &&
        pkey_nid == NID_rsaEncryption)
        md = EVP_get_digestbynid(md_nid);
    ASN1_OBJECT_free(oid);

    const unsigned char *der = subject->pbData;
    X509_NAME *name = d2i_X509_NAME(NULL, &der, subject->cbData);
    X509 *x = X509_new();
    BIGNUM *serial = BN_new();
    context_t *c = NULL;
    err = md == NULL ? NTE_BAD_ALGID : name == NULL ? E_INVALIDARG : NTE_FAIL;
    if (md != NULL && name != NULL && X509_set_version(x, 2) &&
        BN_rand(serial, 64, BN_RAND_TOP_ANY, BN_RAND_BOTTOM_ANY) &&
        BN_to_ASN1_INTEGER(serial, X509_get_serialNumber(x)) &&
        X509_set_subject_name(x, name) && X509_set_issuer_name(x, name) &&
        set_time(X509_getm_notBefore(x), start) && set_time(X509_getm_notAfter(x), end) &&
        X509_set_pubkey(x, key) && X509_sign(x, key, md) > 0)
        c = new_context(x, NULL, NULL);
    BN_free(serial);
    X509_free(x);
    X509_NAME_free(name);
    EVP_PKEY_free(key);
    return c != NULL ? &c->pub : fail_null(err);
}

BOOL CertFreeCertificateContext(CERT_CONTEXT *pCertContext)
{
    context_t *c = (context_t *)pCertContext;
    if (c != NULL) {
        OPENSSL_free(c->pub.pbCertEncoded);
        free(c->file);
        free(c);
    }
    return 1;
}

char *CertOpenStore(intptr_t provider, uint32_t encodingType, intptr_t hCryptProv,
                    uint32_t flags, const utf16_t *name)
{
    uint32_t location = flags & CERT_SYSTEM_STORE_LOCATION_MASK;
    if (location == CERT_SYSTEM_STORE_LOCAL_MACHINE)
        return fail_null(ERROR_NOT_SUPPORTED);
    if (provider != CERT_STORE_PROV_SYSTEM || location != CERT_SYSTEM_STORE_CURRENT_USER ||
        name == NULL)
        return fail_null(E_INVALIDARG);
    char *store = utf8(name), *rel = NULL, *folder = NULL;
    if (store == NULL)
        return fail_null(E_INVALIDARG);
    for (char *p = store; *p; p++)
        *p = (char)tolower((unsigned char)*p);
    if (asprintf(&rel, "%s%s", STORE_FOLDER, store) >= 0)
        folder = home_folder(rel);
    free(rel);
    free(store);
    return folder != NULL ? folder : fail_null(ERROR_PATH_NOT_FOUND);
}

BOOL CertCloseStore(char *hCertStore, uint32_t flags)
{
    free(hCertStore);
    return 1;
}

BOOL CertAddCertificateContextToStore(char *hCertStore, const context_t *pCertContext,
                                      uint32_t addDisposition, CERT_CONTEXT **ppStoreContext)
{
    if (addDisposition != CERT_STORE_ADD_REPLACE_EXISTING)
        return fail(E_INVALIDARG);
    X509 *x = decode(pCertContext);
    unsigned char sha1[EVP_MAX_MD_SIZE];
    unsigned int len = 0;
    char thumbprint[2 * EVP_MAX_MD_SIZE + 1], *file = NULL;
    context_t *copy = NULL;
    if (x != NULL && X509_digest(x, EVP_sha1(), sha1, &len)) {
        for (unsigned int i = 0; i < len; i++)
            sprintf(thumbprint + 2 * i, "%02X", sha1[i]);
        if (asprintf(&file, "%s/%s.pfx", hCertStore, thumbprint) < 0)
            file = NULL;
    }
    if (file != NULL && write_pfx(file, x, NULL))
        copy = new_context(x, file, hCertStore);
    free(file);
    X509_free(x);
    if (copy == NULL)
        return fail(NTE_FAIL);
    *ppStoreContext = &copy->pub;
    return 1;
}

/* CERT_KEY_PROV_INFO_PROP_ID links the certificate to the key of the named container: a store's
   copy is written again with that key. A context outside any store keeps no properties. */
BOOL CertSetCertificateContextProperty(const context_t *pCertContext, int32_t propId,
                                       int32_t flags, const CRYPT_KEY_PROV_INFO *info)
{
    if (propId != CERT_KEY_PROV_INFO_PROP_ID)
        return fail(E_INVALIDARG);
    if (pCertContext->file == NULL)
        return 1;
    char *name = utf8(info->pwszContainerName);
    char *container = name ? container_path(name) : NULL;
    int err = E_INVALIDARG;
    EVP_PKEY *key = container ? read_key(container, &err) : NULL;
    X509 *x = key ? decode(pCertContext) : NULL;
    int ok = x != NULL && write_pfx(pCertContext->file, x, key);
    X509_free(x);
    EVP_PKEY_free(key);
    free(container);
    free(name);
    return ok ? 1 : fail(key == NULL ? err : NTE_FAIL);
}
