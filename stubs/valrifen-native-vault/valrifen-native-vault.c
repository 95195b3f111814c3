/*
 * STAND-IN for the maker's native signing engine, valrifen-native-vault, which can't be had here.
 * It exports what src/NativeMethods.cs declares and does the work with OpenSSL's libcrypto:
 * - the system's personal certificate store is the folder named by VALRIFEN_STORE, one *.pem file
 *   a certificate with, optionally, its unencrypted private key;
 * - PKCS#12 files are opened with PKCS12_parse;
 * - each file of a request is signed as CMS SignedData, content attached, DER (CMS_sign, CMS_BINARY).
 * The stamp image, positions and placeholder are checked and kept, but no stamp is drawn: that
 * needs the engine's PDF renderer. See ../../README.md.
 */
#include <dirent.h>
#include <stdarg.h>
#include <stdint.h>
#include <stdio.h>
#include <stdlib.h>
#include <string.h>
#include <strings.h>
#include <time.h>
#include <openssl/cms.h>
#include <openssl/err.h>
#include <openssl/evp.h>
#include <openssl/pem.h>
#include <openssl/pkcs12.h>
#include <openssl/x509.h>

typedef void *P;

/* The error of an object's last operation that can fail; key NULL means none. */
typedef struct { char *message; const char *key; } Error;

typedef struct { Error err; X509 *x509; EVP_PKEY *key; char *text[8]; } Certificate; /* text: NAME..GET_FINGERPRINT */
typedef struct { Error err; int count; X509 **certs; EVP_PKEY **keys; } StoreResponse;
typedef struct { Error err; unsigned char *data; int length; char *base64; } Result;
typedef struct { Error err; int count; Result **results; } Response;
/* A file's bytes and own stamp, shared by the request and its RequestFile, so either may go first. */
typedef struct { int refs; unsigned char *data; int length; unsigned char *image; int imageLength; char *stamp; } FileData;
typedef struct { Error err; FileData *file; } RequestFile;
typedef struct {
    Error err; X509 *cert; EVP_PKEY *key; char *configuration;
    unsigned char *image; int imageLength; char *stamp; int count; FileData **files;
} Request;
typedef struct { int unused; } CertStore, Service;

#define D(i) (*(double *)a[i])
#define TEXT(i) (a[i] ? (const char *)a[i] : "")

static void vappend(char **to, const char *format, va_list args)
{
    va_list again;
    size_t old = *to ? strlen(*to) : 0;
    va_copy(again, args);
    int n = vsnprintf(NULL, 0, format, args);
    *to = realloc(*to, old + n + 1);
    vsnprintf(*to + old, n + 1, format, again);
    va_end(again);
}

/* Appends formatted text to a kept string. */
static void append(char **to, const char *format, ...)
{
    va_list args;
    va_start(args, format);
    vappend(to, format, args);
    va_end(args);
}

static void set_error(Error *e, const char *key, const char *format, ...)
{
    va_list args;
    free(e->message);
    e->message = NULL;
    va_start(args, format);
    vappend(&e->message, format, args);
    va_end(args);
    e->key = key;
}

static void clear_error(Error *e)
{
    free(e->message);
    e->message = NULL;
    e->key = NULL;
}

/* GET_EXCEPTION: a new ExceptionHandler (class 3) holding a copy of the error. */
static P get_exception(Error *e)
{
    Error *handler = calloc(1, sizeof *handler);
    handler->message = e->message ? strdup(e->message) : NULL;
    handler->key = e->key;
    return handler;
}

static char *hex(const unsigned char *data, int length)
{
    char *s = malloc(2 * length + 1);
    for (int i = 0; i < length; i++)
        sprintf(s + 2 * i, "%02X", data[i]);
    s[2 * length] = 0;
    return s;
}

static char *fingerprint(const X509 *x509)
{
    unsigned char sha1[EVP_MAX_MD_SIZE];
    unsigned int length = 0;
    X509_digest(x509, EVP_sha1(), sha1, &length);
    return hex(sha1, length);
}

static char *common_name(const X509_NAME *name)
{
    int i = X509_NAME_get_index_by_NID(name, NID_commonName, -1);
    unsigned char *utf8 = NULL;
    if (i < 0 || ASN1_STRING_to_UTF8(&utf8, X509_NAME_ENTRY_get_data(X509_NAME_get_entry(name, i))) < 0)
        return NULL;
    char *s = strdup((char *)utf8);
    OPENSSL_free(utf8);
    return s;
}

static char *time_text(const ASN1_TIME *t)
{
    struct tm tm;
    char s[32];
    if (!ASN1_TIME_to_tm(t, &tm))
        return NULL;
    strftime(s, sizeof s, "%Y-%m-%d %H:%M:%S", &tm);
    return strdup(s);
}

/* A Certificate of x509 and key, both referenced; NULL x509 gives one that only carries an error. */
static Certificate *certificate_new(X509 *x509, EVP_PKEY *key)
{
    Certificate *c = calloc(1, sizeof *c);
    if (!x509)
        return c;
    X509_up_ref(c->x509 = x509);
    if ((c->key = key))
        EVP_PKEY_up_ref(key);

    /* The ICP-Brasil form: "NAME:DIGITS", with 11 digits for a CPF and 14 for a CNPJ. */
    char *cn = common_name(X509_get_subject_name(x509));
    char *colon = cn ? strrchr(cn, ':') : NULL;
    size_t digits = colon ? strlen(colon + 1) : 0;
    if (digits && strspn(colon + 1, "0123456789") == digits)
    {
        *colon = 0;
        if (digits == 11)
            c->text[1] = strdup(colon + 1);
        if (digits == 14)
            c->text[2] = strdup(colon + 1);
    }
    c->text[0] = cn;
    c->text[3] = common_name(X509_get_issuer_name(x509));
    c->text[4] = time_text(X509_get0_notAfter(x509));
    c->text[5] = time_text(X509_get0_notBefore(x509));
    BIGNUM *serial = ASN1_INTEGER_to_BN(X509_get0_serialNumber(x509), NULL);
    char *serialHex = BN_bn2hex(serial);
    c->text[6] = strdup(serialHex);
    OPENSSL_free(serialHex);
    BN_free(serial);
    c->text[7] = fingerprint(x509);
    return c;
}

/* A Result holding a copy of length bytes of data. */
static Result *result_copy(const unsigned char *data, int length)
{
    Result *r = calloc(1, sizeof *r);
    if (length > 0)
        memcpy(r->data = malloc(r->length = length), data, length);
    return r;
}

static void store_add(StoreResponse *s, X509 *x509, EVP_PKEY *key)
{
    s->certs = realloc(s->certs, (s->count + 1) * sizeof *s->certs);
    s->keys = realloc(s->keys, (s->count + 1) * sizeof *s->keys);
    s->certs[s->count] = x509;
    s->keys[s->count++] = key;
}

static int is_pem(const struct dirent *d)
{
    size_t n = strlen(d->d_name);
    return n > 4 && strcmp(d->d_name + n - 4, ".pem") == 0;
}

/* The personal store: every *.pem file of the VALRIFEN_STORE folder that holds a certificate. */
static StoreResponse *store_folder(void)
{
    StoreResponse *s = calloc(1, sizeof *s);
    const char *folder = getenv("VALRIFEN_STORE");
    struct dirent **names;
    int n = folder ? scandir(folder, &names, is_pem, alphasort) : -1;
    if (n < 0)
    {
        set_error(&s->err, "StoreNotFound", "The certificate store can't be read: %s",
                  folder ? folder : "VALRIFEN_STORE is not set");
        return s;
    }
    for (int i = 0; i < n; i++)
    {
        char *path = NULL;
        append(&path, "%s/%s", folder, names[i]->d_name);
        BIO *bio = BIO_new_file(path, "r");
        X509 *x509 = bio ? PEM_read_bio_X509(bio, NULL, NULL, NULL) : NULL;
        EVP_PKEY *key = NULL;
        if (x509 && BIO_reset(bio) == 0)
            key = PEM_read_bio_PrivateKey(bio, NULL, NULL, ""); /* an encrypted key is not read */
        if (x509)
            store_add(s, x509, key);
        BIO_free(bio);
        free(path);
        free(names[i]);
    }
    free(names);
    ERR_clear_error();
    return s;
}

static StoreResponse *store_pkcs12(const char *path, const char *password)
{
    StoreResponse *s = calloc(1, sizeof *s);
    BIO *bio = path ? BIO_new_file(path, "rb") : NULL;
    if (!bio)
    {
        set_error(&s->err, "FileNotFound", "The file can't be read: %s", path ? path : "");
        ERR_clear_error();
        return s;
    }
    PKCS12 *p12 = d2i_PKCS12_bio(bio, NULL);
    BIO_free(bio);
    X509 *x509 = NULL;
    EVP_PKEY *key = NULL;
    STACK_OF(X509) *others = NULL;
    if (!p12 || !PKCS12_parse(p12, password, &key, &x509, &others))
        set_error(&s->err, "InvalidPassword", "Wrong password, or not a PKCS#12 file: %s", path);
    else
    {
        if (x509)
            store_add(s, x509, key);
        else
            EVP_PKEY_free(key);
        while (sk_X509_num(others) > 0)
            store_add(s, sk_X509_shift(others), NULL);
        sk_X509_free(others);
    }
    PKCS12_free(p12);
    ERR_clear_error();
    return s;
}

static void store_response_free(StoreResponse *s)
{
    for (int i = 0; i < s->count; i++)
    {
        X509_free(s->certs[i]);
        EVP_PKEY_free(s->keys[i]);
    }
    free(s->certs);
    free(s->keys);
    free(s->err.message);
    free(s);
}

static P cert_store_call(int method, P *a)
{
    if (method == 1)
        return store_folder();
    if (method == 3)
        return store_pkcs12(a[0], a[1]);
    if (method != 2)
        return NULL;
    StoreResponse *s = store_folder();
    Certificate *c = NULL;
    for (int i = 0; i < s->count && !c; i++)
    {
        char *text = fingerprint(s->certs[i]);
        if (a[0] && strcasecmp(text, a[0]) == 0)
            c = certificate_new(s->certs[i], s->keys[i]);
        free(text);
    }
    if (!c)
    {
        c = certificate_new(NULL, NULL);
        if (s->err.key)
            set_error(&c->err, s->err.key, "%s", s->err.message);
        else
            set_error(&c->err, "CertificateNotFound", "No certificate has the fingerprint %s", TEXT(0));
    }
    store_response_free(s);
    return c;
}

static P certificate_call(Certificate *c, int method, P *a)
{
    if (method >= 1 && method <= 8)
        return c->text[method - 1];
    if (method == 9)
    {
        const char *flag = TEXT(0);
        if (strcmp(flag, "HAS_PRIVATE_KEY") == 0)
            return (P)(intptr_t)(c->key != NULL);
        if (strcmp(flag, "VALID") == 0)
            return (P)(intptr_t)(c->x509 && X509_cmp_current_time(X509_get0_notBefore(c->x509)) < 0
                                 && X509_cmp_current_time(X509_get0_notAfter(c->x509)) > 0);
        return 0;
    }
    if (method == 10)
    {
        unsigned char *der = NULL;
        int length = c->x509 ? i2d_X509(c->x509, &der) : 0;
        Result *r = result_copy(der, length);
        OPENSSL_free(der);
        return r;
    }
    return method == 11 ? get_exception(&c->err) : NULL;
}

static P store_response_call(StoreResponse *s, int method, P *a)
{
    if (method == 1)
        return (P)(intptr_t)s->count;
    if (method == 2)
    {
        int index = *(int *)a[0];
        if (index >= 0 && index < s->count)
            return certificate_new(s->certs[index], s->keys[index]);
        Certificate *c = certificate_new(NULL, NULL);
        set_error(&c->err, "IndexOutOfRange", "Index %d is outside 0..%d", index, s->count - 1);
        return c;
    }
    return method == 3 ? get_exception(&s->err) : NULL;
}

/* Reads bytes given as (data, length), a path or Base64 text: kind 0, 1 or 2. Sets e on failure. */
static int read_bytes(Error *e, int kind, P *a, unsigned char **data, int *length)
{
    *data = NULL;
    *length = 0;
    if (kind == 0 && a[0] && *(int *)a[1] > 0)
    {
        *data = malloc(*length = *(int *)a[1]);
        memcpy(*data, a[0], *length);
    }
    if (kind == 1)
    {
        FILE *f = a[0] ? fopen(a[0], "rb") : NULL;
        if (!f)
        {
            set_error(e, "FileNotFound", "The file can't be read: %s", TEXT(0));
            return 0;
        }
        int size = 0, n;
        *data = malloc(size = 65536);
        while ((n = fread(*data + *length, 1, size - *length, f)) > 0)
            if ((*length += n) == size)
                *data = realloc(*data, size *= 2);
        fclose(f);
    }
    if (kind == 2)
    {
        const char *text = TEXT(0);
        int textLength = strlen(text), end = 0;
        EVP_ENCODE_CTX *ctx = EVP_ENCODE_CTX_new();
        *data = malloc(textLength / 4 * 3 + 3);
        EVP_DecodeInit(ctx);
        int ok = EVP_DecodeUpdate(ctx, *data, length, (const unsigned char *)text, textLength) >= 0
                 && EVP_DecodeFinal(ctx, *data + *length, &end) >= 0;
        EVP_ENCODE_CTX_free(ctx);
        *length += end;
        if (!ok)
        {
            free(*data);
            *data = NULL;
            set_error(e, "InvalidBase64", "The text is not valid Base64");
            return 0;
        }
    }
    if (*length == 0)
    {
        free(*data);
        *data = NULL;
        set_error(e, "EmptyData", "There are no bytes");
        return 0;
    }
    clear_error(e);
    return 1;
}

/* CONFIGURATION_SET_IMAGE, _FROM_PATH, _BASE64 (kind 0, 1, 2): the image is kept unless it fails. */
static void set_image(Error *e, int kind, P *a, unsigned char **image, int *imageLength)
{
    unsigned char *data;
    int length;
    if (read_bytes(e, kind, a, &data, &length))
    {
        free(*image);
        *image = data;
        *imageLength = length;
    }
}

/* CONFIGURATION_ADD_POSITION, _ADD_ADVANCED_POSITION, _USE_PLACEHOLDER (kind 0, 1, 2), kept as text. */
static void add_stamp(char **stamp, int kind, P *a)
{
    if (kind == 0)
        append(stamp, "position %g %g %s\n", D(0), D(1), TEXT(2));
    else if (kind == 1)
        append(stamp, "position %g %g %g %g %g %s\n", D(0), D(1), D(2), D(3), D(4), TEXT(5));
    else
        append(stamp, "placeholder %s %g %g %g %g %g\n", TEXT(0), D(1), D(2), D(3), D(4), D(5));
}

static void file_data_release(FileData *f)
{
    if (--f->refs > 0)
        return;
    free(f->data);
    free(f->image);
    free(f->stamp);
    free(f);
}

static P request_call(Request *q, int method, P *a)
{
    if (method == 1)
    {
        Certificate *c = a[0];
        X509_free(q->cert);
        EVP_PKEY_free(q->key);
        if ((q->cert = c ? c->x509 : NULL))
            X509_up_ref(q->cert);
        if ((q->key = c ? c->key : NULL))
            EVP_PKEY_up_ref(q->key);
        return NULL;
    }
    if (method == 2)
    {
        append(&q->configuration, "%s", TEXT(0));
        return NULL;
    }
    if (method >= 3 && method <= 5)
    {
        RequestFile *rf = calloc(1, sizeof *rf);
        rf->file = calloc(1, sizeof *rf->file);
        rf->file->refs = 1;
        int kind = method == 4 ? 0 : method == 3 ? 1 : 2;
        if (read_bytes(&rf->err, kind, a, &rf->file->data, &rf->file->length))
        {
            rf->file->refs++;
            q->files = realloc(q->files, (q->count + 1) * sizeof *q->files);
            q->files[q->count++] = rf->file;
        }
        return rf;
    }
    if (method >= 6 && method <= 8)
        set_image(&q->err, method - 6, a, &q->image, &q->imageLength);
    if (method >= 9 && method <= 11)
        add_stamp(&q->stamp, method - 9, a);
    return method == 12 ? get_exception(&q->err) : NULL;
}

static P request_file_call(RequestFile *rf, int method, P *a)
{
    if (method >= 1 && method <= 3)
        set_image(&rf->err, method - 1, a, &rf->file->image, &rf->file->imageLength);
    if (method >= 4 && method <= 6)
        add_stamp(&rf->file->stamp, method - 4, a);
    return method == 7 ? get_exception(&rf->err) : NULL;
}

/* PROCESS: one Result a file, in the order added, each the file signed as CMS SignedData. */
static Response *process(Request *q)
{
    Response *r = calloc(1, sizeof *r);
    if (!q->cert)
        set_error(&r->err, "NoCertificate", "The request has no certificate");
    else if (!q->key)
        set_error(&r->err, "NoPrivateKey", "The request's certificate has no private key");
    else if (q->count == 0)
        set_error(&r->err, "NoFiles", "The request has no file to sign");
    for (int i = 0; i < q->count && !r->err.key; i++)
    {
        BIO *content = BIO_new_mem_buf(q->files[i]->data, q->files[i]->length);
        CMS_ContentInfo *cms = CMS_sign(q->cert, q->key, NULL, content, CMS_BINARY);
        unsigned char *der = NULL;
        int length = cms ? i2d_CMS_ContentInfo(cms, &der) : -1;
        if (length > 0)
        {
            r->results = realloc(r->results, (r->count + 1) * sizeof *r->results);
            r->results[r->count++] = result_copy(der, length);
        }
        else
            set_error(&r->err, "SignFailed", "Signing failed: %s", ERR_error_string(ERR_get_error(), NULL));
        OPENSSL_free(der);
        CMS_ContentInfo_free(cms);
        BIO_free(content);
    }
    ERR_clear_error();
    return r;
}

static P response_call(Response *r, int method, P *a)
{
    if (method == 1)
        return (P)(intptr_t)r->count;
    if (method == 2)
    {
        int index = *(int *)a[0];
        if (index >= 0 && index < r->count)
            return result_copy(r->results[index]->data, r->results[index]->length);
        Result *result = result_copy(NULL, 0);
        set_error(&result->err, "IndexOutOfRange", "Index %d is outside 0..%d", index, r->count - 1);
        return result;
    }
    return method == 3 ? get_exception(&r->err) : NULL;
}

static P result_call(Result *r, int method, P *a)
{
    if (method == 1)
    {
        FILE *f = a[0] ? fopen(a[0], "wb") : NULL;
        int ok = f && fwrite(r->data, 1, r->length, f) == (size_t)r->length;
        if (f && fclose(f) != 0)
            ok = 0;
        if (ok)
            clear_error(&r->err);
        else
            set_error(&r->err, "WriteFailed", "The file can't be written: %s", TEXT(0));
        return NULL;
    }
    if (method == 2)
    {
        if (!r->base64)
        {
            r->base64 = malloc(4 * ((r->length + 2) / 3) + 1);
            EVP_EncodeBlock((unsigned char *)r->base64, r->data, r->length);
        }
        return r->base64;
    }
    if (method == 3)
        return r->data;
    if (method == 4)
        return (P)(intptr_t)r->length;
    return method == 5 ? get_exception(&r->err) : NULL;
}

/* Dispatches on (classId, method) with the numbers of the enums in NativeMethods.cs. */
static P dispatch(P obj, int classId, int method, P *a)
{
    switch (classId)
    {
    case 1: return cert_store_call(method, a);
    case 2: return certificate_call(obj, method, a);
    case 3:
        if (method == 1)
            return ((Error *)obj)->message;
        if (method == 2)
            return (P)((Error *)obj)->key;
        return method == 3 ? (P)(intptr_t)(((Error *)obj)->key == NULL) : NULL;
    case 4: return request_call(obj, method, a);
    case 5: return method == 1 ? process(a[0]) : NULL;
    case 6: return response_call(obj, method, a);
    case 7: return result_call(obj, method, a);
    case 8: return store_response_call(obj, method, a);
    case 9: return request_file_call(obj, method, a);
    }
    return NULL;
}

P ClassCall0(P o, int c, int m) { P a[6] = {0}; return dispatch(o, c, m, a); }
P ClassCall1(P o, int c, int m, P p1) { P a[6] = {p1}; return dispatch(o, c, m, a); }
P ClassCall2(P o, int c, int m, P p1, P p2) { P a[6] = {p1, p2}; return dispatch(o, c, m, a); }
P ClassCall3(P o, int c, int m, P p1, P p2, P p3) { P a[6] = {p1, p2, p3}; return dispatch(o, c, m, a); }
P ClassCall4(P o, int c, int m, P p1, P p2, P p3, P p4) { P a[6] = {p1, p2, p3, p4}; return dispatch(o, c, m, a); }
P ClassCall5(P o, int c, int m, P p1, P p2, P p3, P p4, P p5)
{
    P a[6] = {p1, p2, p3, p4, p5};
    return dispatch(o, c, m, a);
}
P ClassCall6(P o, int c, int m, P p1, P p2, P p3, P p4, P p5, P p6)
{
    P a[6] = {p1, p2, p3, p4, p5, p6};
    return dispatch(o, c, m, a);
}

P newCertStore(void) { return calloc(1, sizeof(CertStore)); }
P newRequest(void) { return calloc(1, sizeof(Request)); }
P newService(void) { return calloc(1, sizeof(Service)); }
void freeCertStore(P p) { free(p); }
void freeService(P p) { free(p); }
void freeStoreResponse(P p) { store_response_free(p); }

void freeExceptionHandler(P p)
{
    free(((Error *)p)->message);
    free(p);
}

void freeCertificate(P p)
{
    Certificate *c = p;
    X509_free(c->x509);
    EVP_PKEY_free(c->key);
    for (int i = 0; i < 8; i++)
        free(c->text[i]);
    free(c->err.message);
    free(c);
}

void freeResult(P p)
{
    Result *r = p;
    free(r->data);
    free(r->base64);
    free(r->err.message);
    free(r);
}

void freeResponse(P p)
{
    Response *r = p;
    for (int i = 0; i < r->count; i++)
        freeResult(r->results[i]);
    free(r->results);
    free(r->err.message);
    free(r);
}

void freeRequestFile(P p)
{
    RequestFile *rf = p;
    file_data_release(rf->file);
    free(rf->err.message);
    free(rf);
}

void freeRequest(P p)
{
    Request *q = p;
    X509_free(q->cert);
    EVP_PKEY_free(q->key);
    for (int i = 0; i < q->count; i++)
        file_data_release(q->files[i]);
    free(q->files);
    free(q->configuration);
    free(q->image);
    free(q->stamp);
    free(q->err.message);
    free(q);
}
