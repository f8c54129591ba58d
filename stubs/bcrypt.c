/* Stands in for Windows' bcrypt.dll off Windows: the seven calls Seal.Gcm makes,
   AES-GCM only, handed on to OpenSSL's libcrypto (EVP). Returns NTSTATUS, 0 = success. */
#include <stdint.h>
#include <stdlib.h>
#include <string.h>
#include <openssl/evp.h>

#define STATUS_INVALID_PARAMETER 0xC000000Du
#define STATUS_NOT_SUPPORTED 0xC00000BBu
#define STATUS_BUFFER_TOO_SMALL 0xC0000023u
#define STATUS_AUTH_TAG_MISMATCH 0xC000A002u

/* BCRYPT_AUTHENTICATED_CIPHER_MODE_INFO, as Seal.AuthInfo lays it out (natural alignment). */
typedef struct {
    uint32_t cbSize, dwInfoVersion;
    uint8_t *pbNonce; uint32_t cbNonce;
    uint8_t *pbAuthData; uint32_t cbAuthData;
    uint8_t *pbTag; uint32_t cbTag;
    uint8_t *pbMacContext; uint32_t cbMacContext;
    uint32_t cbAAD; uint64_t cbData; uint32_t dwFlags;
} AuthInfo;

typedef struct { int gcm; } Alg;
typedef struct { const EVP_CIPHER *cipher; uint8_t secret[32]; } Key;

/* Compares a NUL-terminated UTF-16 string with an ASCII one. */
static int eq16(const uint16_t *s, const char *a)
{
    if (!s) return 0;
    while (*a && *s == (uint8_t)*a) { s++; a++; }
    return *s == 0 && *a == 0;
}

uint32_t BCryptOpenAlgorithmProvider(void **h, const uint16_t *alg, const uint16_t *impl, uint32_t flags)
{
    (void)impl; (void)flags;
    if (!eq16(alg, "AES")) return STATUS_NOT_SUPPORTED;
    *h = calloc(1, sizeof(Alg));
    return *h ? 0 : STATUS_INVALID_PARAMETER;
}

uint32_t BCryptSetProperty(void *h, const uint16_t *prop, const uint8_t *input, uint32_t size, uint32_t flags)
{
    (void)size; (void)flags;
    /* Only the chaining mode, and only GCM. */
    if (!eq16(prop, "ChainingMode") || !eq16((const uint16_t *)input, "ChainingModeGCM"))
        return STATUS_NOT_SUPPORTED;
    ((Alg *)h)->gcm = 1;
    return 0;
}

uint32_t BCryptGenerateSymmetricKey(void *alg, void **key, void *obj, uint32_t objLen,
                                    const uint8_t *secret, uint32_t secretLen, uint32_t flags)
{
    (void)obj; (void)objLen; (void)flags;
    const EVP_CIPHER *c = secretLen == 16 ? EVP_aes_128_gcm() : secretLen == 24 ? EVP_aes_192_gcm()
                        : secretLen == 32 ? EVP_aes_256_gcm() : NULL;
    if (!c || !((Alg *)alg)->gcm) return STATUS_INVALID_PARAMETER;
    Key *k = calloc(1, sizeof(Key));
    if (!k) return STATUS_INVALID_PARAMETER;
    k->cipher = c;
    memcpy(k->secret, secret, secretLen);
    *key = k;
    return 0;
}

/* One GCM pass; enc = 1 encrypts and writes the tag, enc = 0 decrypts and checks it. */
static uint32_t gcm(int enc, Key *k, const uint8_t *in, uint32_t inLen, AuthInfo *ai,
                    uint8_t *out, uint32_t outLen, uint32_t *result)
{
    if (outLen < inLen) return STATUS_BUFFER_TOO_SMALL;
    if (!ai || ai->cbTag < 12 || ai->cbTag > 16) return STATUS_INVALID_PARAMETER;
    EVP_CIPHER_CTX *ctx = EVP_CIPHER_CTX_new();
    uint32_t st = STATUS_INVALID_PARAMETER;
    int n = 0, fin = 0;
    if (!ctx) return st;
    if (!EVP_CipherInit_ex(ctx, k->cipher, NULL, NULL, NULL, enc)
        || !EVP_CIPHER_CTX_ctrl(ctx, EVP_CTRL_GCM_SET_IVLEN, (int)ai->cbNonce, NULL)
        || !EVP_CipherInit_ex(ctx, NULL, NULL, k->secret, ai->pbNonce, enc))
        goto done;
    if (ai->cbAuthData && !EVP_CipherUpdate(ctx, NULL, &n, ai->pbAuthData, (int)ai->cbAuthData))
        goto done;
    n = 0;
    if (inLen && !EVP_CipherUpdate(ctx, out, &n, in, (int)inLen))
        goto done;
    if (!enc && !EVP_CIPHER_CTX_ctrl(ctx, EVP_CTRL_GCM_SET_TAG, (int)ai->cbTag, ai->pbTag))
        goto done;
    if (!EVP_CipherFinal_ex(ctx, out + n, &fin)) {
        st = enc ? STATUS_INVALID_PARAMETER : STATUS_AUTH_TAG_MISMATCH;
        if (!enc) memset(out, 0, inLen);   /* no plaintext from a frame that failed */
        goto done;
    }
    if (enc && !EVP_CIPHER_CTX_ctrl(ctx, EVP_CTRL_GCM_GET_TAG, (int)ai->cbTag, ai->pbTag))
        goto done;
    if (result) *result = (uint32_t)(n + fin);
    st = 0;
done:
    EVP_CIPHER_CTX_free(ctx);
    return st;
}

uint32_t BCryptEncrypt(void *key, const uint8_t *in, uint32_t inLen, AuthInfo *ai, uint8_t *iv, uint32_t ivLen,
                       uint8_t *out, uint32_t outLen, uint32_t *result, uint32_t flags)
{
    (void)iv; (void)ivLen; (void)flags;
    return gcm(1, key, in, inLen, ai, out, outLen, result);
}

uint32_t BCryptDecrypt(void *key, const uint8_t *in, uint32_t inLen, AuthInfo *ai, uint8_t *iv, uint32_t ivLen,
                       uint8_t *out, uint32_t outLen, uint32_t *result, uint32_t flags)
{
    (void)iv; (void)ivLen; (void)flags;
    return gcm(0, key, in, inLen, ai, out, outLen, result);
}

uint32_t BCryptDestroyKey(void *key)
{
    if (key) { memset(key, 0, sizeof(Key)); free(key); }
    return 0;
}

uint32_t BCryptCloseAlgorithmProvider(void *h, uint32_t flags)
{
    (void)flags;
    free(h);
    return 0;
}
