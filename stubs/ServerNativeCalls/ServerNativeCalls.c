/*
 * Stand-in for ServerNativeCalls.dll, the product's native library, which can't be had here.
 * It holds only what NativeCalls calls, with UTF-8 strings in and out and NULL on bad input:
 *   EncryptServerSym(text)          base64 of a random IV and the AES-256-CBC ciphertext under this stand-in's own key
 *   DecryptServerSym(data)          the reverse
 *   DoubleDecrypt(data, reserved)   data decrypted twice with that cipher; reserved is not read
 *   KeyDecrypt(data)                always NULL: licence data can't be verified without the maker's key
 * The CytaTo build compiles it on Linux into ServerNativeCalls.dll.so beside the program (gcc, -lcrypto).
 */
#include <stdlib.h>
#include <string.h>
#include <openssl/evp.h>
#include <openssl/rand.h>

static const unsigned char KEY[32] = "CytaTo native stand-in's own key";
#define IV_SIZE 16

static char *to_base64(const unsigned char *data, int size)
{
    char *out = malloc(4 * ((size + 2) / 3) + 1);
    if (out)
        EVP_EncodeBlock((unsigned char *)out, data, size);
    return out;
}

static unsigned char *from_base64(const char *text, int *size)
{
    int length = (int)strlen(text);
    if (length == 0 || length % 4 != 0)
        return NULL;
    unsigned char *out = malloc(length / 4 * 3 + 1);
    if (!out)
        return NULL;
    *size = EVP_DecodeBlock(out, (const unsigned char *)text, length);
    if (*size < 0)
    {
        free(out);
        return NULL;
    }
    *size -= (text[length - 1] == '=') + (text[length - 2] == '=');
    return out;
}

static unsigned char *aes(int encrypt, const unsigned char *iv, const unsigned char *in, int size, int *outSize)
{
    EVP_CIPHER_CTX *ctx = EVP_CIPHER_CTX_new();
    unsigned char *out = malloc(size + IV_SIZE + 1);
    int length = 0, last = 0;
    int ok = ctx && out &&
             EVP_CipherInit_ex(ctx, EVP_aes_256_cbc(), NULL, KEY, iv, encrypt) &&
             EVP_CipherUpdate(ctx, out, &length, in, size) &&
             EVP_CipherFinal_ex(ctx, out + length, &last);
    EVP_CIPHER_CTX_free(ctx);
    if (!ok)
    {
        free(out);
        return NULL;
    }
    *outSize = length + last;
    return out;
}

char *EncryptServerSym(const char *text)
{
    if (!text)
        return NULL;
    int size = (int)strlen(text), cipherSize;
    unsigned char iv[IV_SIZE];
    if (RAND_bytes(iv, IV_SIZE) != 1)
        return NULL;
    unsigned char *cipher = aes(1, iv, (const unsigned char *)text, size, &cipherSize);
    if (!cipher)
        return NULL;
    unsigned char *joined = malloc(IV_SIZE + cipherSize);
    char *out = NULL;
    if (joined)
    {
        memcpy(joined, iv, IV_SIZE);
        memcpy(joined + IV_SIZE, cipher, cipherSize);
        out = to_base64(joined, IV_SIZE + cipherSize);
    }
    free(joined);
    free(cipher);
    return out;
}

char *DecryptServerSym(const char *data)
{
    if (!data)
        return NULL;
    int size, plainSize;
    unsigned char *raw = from_base64(data, &size);
    if (!raw)
        return NULL;
    unsigned char *plain = NULL;
    if (size > IV_SIZE && (size - IV_SIZE) % IV_SIZE == 0)
        plain = aes(0, raw, raw + IV_SIZE, size - IV_SIZE, &plainSize);
    free(raw);
    if (plain)
        plain[plainSize] = '\0';
    return (char *)plain;
}

char *DoubleDecrypt(const char *data, const char *reserved)
{
    (void)reserved;
    char *once = DecryptServerSym(data);
    char *twice = DecryptServerSym(once);
    free(once);
    return twice;
}

char *KeyDecrypt(const char *data)
{
    (void)data;
    return NULL;
}
