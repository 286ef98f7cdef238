/*
 * Stand-in for the native SslCertServiceLib.dll and the certificate server that it asks: a small
 * working replacement built with OpenSSL's libcrypto. It issues the certificate itself, signed by
 * a CA that it makes for each request, where the real library asks the server for one. Only the
 * exports that SslCertSrvCpp declares and SslCertServiceIIS calls are here.
 */
#include <stdlib.h>
#include <string.h>
#include <netdb.h>
#include <netinet/in.h>
#include <cjson/cJSON.h>
#include <openssl/evp.h>
#include <openssl/pkcs12.h>
#include <openssl/x509v3.h>

/* The native steps, in the numbers of the managed TaskStep enum. */
#define STEP_APPLY_CERT_ING 1
#define STEP_APPLY_CERT_COMPLETED 3

#define CERT_DAYS 90

static const char *const MSG_SUCCEED = "succeed";
static const char *const MSG_FAILED = "failed";
static const char *const MSG_INVALID_PARAM = "invalid param";
static const char *const MSG_NO_VALID_DOMAIN = "no valid domain or no valid input domain.";

typedef struct Object
{
    unsigned int id;
    char *serverAddr;
    unsigned int httpPort;
    unsigned int httpsPort;
    char **siteAddrs;
    int siteAddrCount;
    char *webType;
    char *webVersion;
    char *certPswd;
    char *certFileName;
    unsigned int certType;
    unsigned int step;
    /* The PFX stays here until the next call, for the caller to copy out; messages are constants. */
    unsigned char *pfx;
    int pfxLen;
    struct Object *next;
} Object;

static Object *objects = NULL;
static unsigned int lastId = 0;

static Object *FindObject(unsigned int id)
{
    Object *obj = objects;
    while (obj != NULL && obj->id != id)
    {
        obj = obj->next;
    }
    return obj;
}

static void SetText(char **field, const char *value)
{
    free(*field);
    *field = value != NULL ? strdup(value) : NULL;
}

static void ClearSiteAddrs(Object *obj)
{
    for (int i = 0; i < obj->siteAddrCount; i++)
    {
        free(obj->siteAddrs[i]);
    }
    free(obj->siteAddrs);
    obj->siteAddrs = NULL;
    obj->siteAddrCount = 0;
}

static void SetMessage(const char *text, char **msg, int *msgLen)
{
    *msg = (char *)text;
    *msgLen = (int)strlen(text);
}

void CreateObject(unsigned int *id)
{
    Object *obj = calloc(1, sizeof(Object));
    if (obj == NULL)
    {
        *id = 0;
        return;
    }
    obj->id = ++lastId;
    obj->next = objects;
    objects = obj;
    *id = obj->id;
}

void DestroyObject(unsigned int id)
{
    for (Object **link = &objects; *link != NULL; link = &(*link)->next)
    {
        Object *obj = *link;
        if (obj->id == id)
        {
            *link = obj->next;
            ClearSiteAddrs(obj);
            free(obj->serverAddr);
            free(obj->webType);
            free(obj->webVersion);
            free(obj->certPswd);
            free(obj->certFileName);
            OPENSSL_free(obj->pfx);
            free(obj);
            return;
        }
    }
}

void Initialize(unsigned int id, const char *serverAddr, unsigned int httpPort, unsigned int httpsPort,
                char **msg, int *msgLen)
{
    Object *obj = FindObject(id);
    if (obj == NULL || serverAddr == NULL || serverAddr[0] == '\0')
    {
        SetMessage(MSG_INVALID_PARAM, msg, msgLen);
        return;
    }
    SetText(&obj->serverAddr, serverAddr);
    obj->httpPort = httpPort;
    obj->httpsPort = httpsPort;
    SetMessage(MSG_SUCCEED, msg, msgLen);
}

/* Keeps the siteAddr of each entry of {"sitesInfo":[{"siteAddr":...}, ...]}. */
void PrepareSitesInfo(unsigned int id, const char *sitesInfo)
{
    Object *obj = FindObject(id);
    if (obj == NULL)
    {
        return;
    }
    ClearSiteAddrs(obj);
    cJSON *root = cJSON_Parse(sitesInfo);
    cJSON *list = cJSON_GetObjectItemCaseSensitive(root, "sitesInfo");
    int count = cJSON_GetArraySize(list);
    obj->siteAddrs = calloc(count > 0 ? count : 1, sizeof(char *));
    cJSON *site;
    cJSON_ArrayForEach(site, list)
    {
        const char *addr = cJSON_GetStringValue(cJSON_GetObjectItemCaseSensitive(site, "siteAddr"));
        obj->siteAddrs[obj->siteAddrCount++] = strdup(addr != NULL ? addr : "");
    }
    cJSON_Delete(root);
}

void PrepareWebServiceInfo(unsigned int id, const char *webType, const char *webVersion)
{
    Object *obj = FindObject(id);
    if (obj != NULL)
    {
        SetText(&obj->webType, webType);
        SetText(&obj->webVersion, webVersion);
    }
}

void PrepareCertInfo(unsigned int id, const char *certPswd, const char *certFileName, unsigned int certType)
{
    Object *obj = FindObject(id);
    if (obj != NULL)
    {
        SetText(&obj->certPswd, certPswd);
        SetText(&obj->certFileName, certFileName);
        obj->certType = certType;
    }
}

static int AddExtension(X509 *cert, X509 *issuer, int nid, const char *value)
{
    X509V3_CTX ctx;
    X509V3_set_ctx(&ctx, issuer, cert, NULL, NULL, 0);
    X509_EXTENSION *ext = X509V3_EXT_conf_nid(NULL, &ctx, nid, value);
    int ok = ext != NULL && X509_add_ext(cert, ext, -1);
    X509_EXTENSION_free(ext);
    return ok;
}

/* A literal IP becomes an IP entry and a name a DNS entry. */
static int AddSubjectAltNames(X509 *cert, char **addrs, int count)
{
    GENERAL_NAMES *names = sk_GENERAL_NAME_new_null();
    for (int i = 0; i < count; i++)
    {
        if (addrs[i][0] == '\0')
        {
            continue;
        }
        GENERAL_NAME *name = GENERAL_NAME_new();
        ASN1_OCTET_STRING *ip = a2i_IPADDRESS(addrs[i]);
        if (ip != NULL)
        {
            GENERAL_NAME_set0_value(name, GEN_IPADD, ip);
        }
        else
        {
            ASN1_IA5STRING *dns = ASN1_IA5STRING_new();
            ASN1_STRING_set(dns, addrs[i], -1);
            GENERAL_NAME_set0_value(name, GEN_DNS, dns);
        }
        sk_GENERAL_NAME_push(names, name);
    }
    int ok = X509_add1_ext_i2d(cert, NID_subject_alt_name, names, 0, 0) == 1;
    GENERAL_NAMES_free(names);
    return ok;
}

/* An unsigned certificate for key, valid from now for CERT_DAYS days; with no issuer, a CA's. */
static X509 *NewCertificate(EVP_PKEY *key, const char *commonName, X509 *issuer)
{
    X509 *cert = X509_new();
    BIGNUM *serial = BN_new();
    X509_NAME *subject = X509_get_subject_name(cert);
    int ok = cert != NULL && serial != NULL
        && X509_set_version(cert, 2)
        && BN_rand(serial, 127, BN_RAND_TOP_ANY, BN_RAND_BOTTOM_ANY)
        && BN_to_ASN1_INTEGER(serial, X509_get_serialNumber(cert)) != NULL
        && X509_gmtime_adj(X509_getm_notBefore(cert), 0) != NULL
        && X509_gmtime_adj(X509_getm_notAfter(cert), (long)CERT_DAYS * 24 * 60 * 60) != NULL
        && X509_set_pubkey(cert, key)
        && X509_NAME_add_entry_by_txt(subject, "CN", MBSTRING_UTF8, (const unsigned char *)commonName, -1, -1, 0)
        && X509_set_issuer_name(cert, issuer != NULL ? X509_get_subject_name(issuer) : subject)
        && AddExtension(cert, issuer != NULL ? issuer : cert, NID_basic_constraints,
                        issuer != NULL ? "critical,CA:FALSE" : "critical,CA:TRUE")
        && AddExtension(cert, issuer != NULL ? issuer : cert, NID_key_usage,
                        issuer != NULL ? "critical,digitalSignature,keyEncipherment" : "critical,keyCertSign,cRLSign");
    BN_free(serial);
    if (!ok)
    {
        X509_free(cert);
        return NULL;
    }
    return cert;
}

static int IssuePfx(Object *obj, const char *firstAddr)
{
    EVP_PKEY *caKey = EVP_RSA_gen(2048);
    EVP_PKEY *leafKey = EVP_RSA_gen(2048);
    X509 *caCert = NULL;
    X509 *leafCert = NULL;
    STACK_OF(X509) *chain = sk_X509_new_null();
    PKCS12 *p12 = NULL;
    int ok = 0;

    if (caKey != NULL && leafKey != NULL && chain != NULL)
    {
        caCert = NewCertificate(caKey, "SslCertServiceLib stand-in CA", NULL);
        leafCert = caCert != NULL ? NewCertificate(leafKey, firstAddr, caCert) : NULL;
    }
    ok = leafCert != NULL
        && AddExtension(leafCert, caCert, NID_ext_key_usage, "serverAuth")
        && AddSubjectAltNames(leafCert, obj->siteAddrs, obj->siteAddrCount)
        && X509_sign(caCert, caKey, EVP_sha256())
        && X509_sign(leafCert, caKey, EVP_sha256())
        && sk_X509_push(chain, caCert);
    if (ok)
    {
        /* PBE-SHA1-3DES with a SHA-1 MAC is the only PKCS#12 form that Mono's X509Certificate2 reads. */
        p12 = PKCS12_create(obj->certPswd, obj->certFileName, leafKey, leafCert, chain,
                            NID_pbe_WithSHA1And3_Key_TripleDES_CBC, NID_pbe_WithSHA1And3_Key_TripleDES_CBC,
                            PKCS12_DEFAULT_ITER, -1, 0);
        ok = p12 != NULL && PKCS12_set_mac(p12, obj->certPswd, -1, NULL, 0, PKCS12_DEFAULT_ITER, EVP_sha1());
    }
    if (ok)
    {
        unsigned char *pfx = NULL;
        int len = i2d_PKCS12(p12, &pfx);
        ok = len > 0;
        if (ok)
        {
            obj->pfx = pfx;
            obj->pfxLen = len;
        }
    }
    PKCS12_free(p12);
    sk_X509_free(chain);
    X509_free(leafCert);
    X509_free(caCert);
    EVP_PKEY_free(leafKey);
    EVP_PKEY_free(caKey);
    return ok;
}

void GetCertificate(unsigned int id, unsigned char **pfx, int *pfxLen, char **msg, int *msgLen)
{
    *pfx = NULL;
    *pfxLen = 0;
    Object *obj = FindObject(id);
    if (obj == NULL)
    {
        SetMessage(MSG_INVALID_PARAM, msg, msgLen);
        return;
    }
    obj->step = STEP_APPLY_CERT_ING;
    OPENSSL_free(obj->pfx);
    obj->pfx = NULL;
    obj->pfxLen = 0;

    const char *firstAddr = NULL;
    for (int i = 0; i < obj->siteAddrCount && firstAddr == NULL; i++)
    {
        if (obj->siteAddrs[i][0] != '\0')
        {
            firstAddr = obj->siteAddrs[i];
        }
    }
    if (firstAddr == NULL)
    {
        SetMessage(MSG_NO_VALID_DOMAIN, msg, msgLen);
        return;
    }
    if (!IssuePfx(obj, firstAddr))
    {
        SetMessage(MSG_FAILED, msg, msgLen);
        return;
    }
    obj->step = STEP_APPLY_CERT_COMPLETED;
    *pfx = obj->pfx;
    *pfxLen = obj->pfxLen;
    SetMessage(MSG_SUCCEED, msg, msgLen);
}

void GetTaskStep(unsigned int id, unsigned int *taskStep)
{
    Object *obj = FindObject(id);
    *taskStep = obj != NULL ? obj->step : 0;
}

static int FirstIPv4(const char *name, struct in_addr *addr)
{
    struct addrinfo hints;
    struct addrinfo *result = NULL;
    memset(&hints, 0, sizeof(hints));
    hints.ai_family = AF_INET;
    if (name == NULL || getaddrinfo(name, NULL, &hints, &result) != 0 || result == NULL)
    {
        return 0;
    }
    *addr = ((struct sockaddr_in *)result->ai_addr)->sin_addr;
    freeaddrinfo(result);
    return 1;
}

int IsSiteAddrHaveSameIP(const char *siteAddr, const char *siteAddrAlias)
{
    struct in_addr first;
    struct in_addr second;
    return FirstIPv4(siteAddr, &first) && FirstIPv4(siteAddrAlias, &second) && first.s_addr == second.s_addr;
}
