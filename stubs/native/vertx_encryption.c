/*
 * Stand-in for the controller maker's vertx_encryption library (not to be had here), used by the Edge service and by the
 * controller stand-in through the same DllImports. It really encrypts: AES-256-CBC (OpenSSL) with the 32-byte key that
 * vertx_generate_key derives as SHA-256 of the controller's variable message and the shared seed.
 * The callers hand both of these as unterminated byte arrays: the message is read up to its NUL or VARIABLE_MSG_MAX
 * bytes (the 39-byte 1043 message), the seed up to its NUL or SHARED_SEED_MAX bytes.
 * Return codes: 0 done, 1 bad arguments or buffer too small, 2 cipher failure (wrong key or data).
 */
#include <stdint.h>
#include <string.h>
#include <openssl/evp.h>

#define VARIABLE_MSG_MAX 39
#define SHARED_SEED_MAX 64
#define BLOCK 16

static const unsigned char iv[BLOCK] = { 0 };

int vertx_generate_key(const uint8_t *variableMsg, const uint8_t *sharedSeed, uint8_t *encryptionKey, uint32_t keysize)
{
    unsigned char digest[32];
    unsigned int digestLen = 0;
    EVP_MD_CTX *ctx;
    if (!variableMsg || !sharedSeed || !encryptionKey || keysize == 0 || keysize > sizeof digest)
        return 1;
    ctx = EVP_MD_CTX_new();
    EVP_DigestInit_ex(ctx, EVP_sha256(), NULL);
    EVP_DigestUpdate(ctx, variableMsg, strnlen((const char *)variableMsg, VARIABLE_MSG_MAX));
    EVP_DigestUpdate(ctx, sharedSeed, strnlen((const char *)sharedSeed, SHARED_SEED_MAX));
    EVP_DigestFinal_ex(ctx, digest, &digestLen);
    EVP_MD_CTX_free(ctx);
    memcpy(encryptionKey, digest, keysize);
    return 0;
}

static int crypt(int encrypt, const uint8_t *in, uint32_t inLen, uint8_t *out, uint32_t outSize, uint32_t *outLen, const uint8_t *key)
{
    int len1 = 0, len2 = 0, ok;
    EVP_CIPHER_CTX *ctx;
    if (!in || !out || !outLen || !key || outSize < inLen + BLOCK)
        return 1;
    ctx = EVP_CIPHER_CTX_new();
    ok = EVP_CipherInit_ex(ctx, EVP_aes_256_cbc(), NULL, key, iv, encrypt)
        && EVP_CipherUpdate(ctx, out, &len1, in, (int)inLen)
        && EVP_CipherFinal_ex(ctx, out + len1, &len2);
    EVP_CIPHER_CTX_free(ctx);
    *outLen = ok ? (uint32_t)(len1 + len2) : 0;
    return ok ? 0 : 2;
}

int vertx_encrypt(const uint8_t *plainData, uint32_t plainDataLen, uint8_t *encryptedData, uint32_t encryptedDataSize, uint32_t *encryptedDataLen, const uint8_t *encryptionKey)
{
    return crypt(1, plainData, plainDataLen, encryptedData, encryptedDataSize, encryptedDataLen, encryptionKey);
}

/* The length the service hands over counts the 5-byte "LLLL;" header too: the ciphertext is its whole blocks */
int vertx_decrypt(const uint8_t *encryptedData, uint32_t encryptedDataLen, uint8_t *plainData, uint32_t plainDataSize, uint32_t *plainDataLen, const uint8_t *encryptionKey)
{
    return crypt(0, encryptedData, encryptedDataLen - encryptedDataLen % BLOCK, plainData, plainDataSize, plainDataLen, encryptionKey);
}
