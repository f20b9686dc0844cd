using System.Security.Cryptography;

namespace AnyPaste.Core.Sync;

/// <summary>
/// Encrypts/decrypts a <c>/sync/paste</c> body with the E2E session key: AES-256-CBC whose raw
/// 32-byte shared secret — ECDH against the peer's P-256 crypt public key — is the AES key itself.
/// No KDF, no MAC; the 16-byte IV travels as the first 16 bytes of the body.
/// </summary>
public sealed class SessionCipher
{
    private readonly byte[] _key;

    public SessionCipher(SecureIdentity identity, byte[] peerCryptPublicKeyDer)
    {
        // the peer's public key arrives as a SubjectPublicKeyInfo (X.509) DER blob
        using ECDiffieHellman peer = ECDiffieHellman.Create();
        peer.ImportSubjectPublicKeyInfo(peerCryptPublicKeyDer, out _);
        // For P-256 the raw ECDH secret is 32 bytes, exactly an AES-256 key; the length check
        // stops any other size from becoming the key.
        _key = identity.CryptKey.DeriveRawSecretAgreement(peer.PublicKey);
        if (_key.Length != 32)
            throw new CryptographicException($"unexpected shared secret length {_key.Length}");
    }

    public byte[] Encrypt(byte[] plaintext)
    {
        using var aes = Aes.Create();
        aes.Key = _key;
        aes.Mode = CipherMode.CBC;
        aes.Padding = PaddingMode.PKCS7;
        aes.GenerateIV(); // fresh random IV per message
        byte[] ciphertext = aes.EncryptCbc(plaintext, aes.IV, PaddingMode.PKCS7);
        // Layout is IV (16 bytes) then ciphertext; e.g. a 20-byte plaintext pads to 32 bytes of
        // ciphertext, giving a 48-byte message.
        byte[] result = new byte[16 + ciphertext.Length];
        Buffer.BlockCopy(aes.IV, 0, result, 0, 16);
        Buffer.BlockCopy(ciphertext, 0, result, 16, ciphertext.Length);
        return result;
    }

    public byte[] Decrypt(byte[] message)
    {
        // A message holding only an IV, or less, is rejected here; a shorter or malformed
        // ciphertext tail fails inside DecryptCbc instead.
        if (message.Length <= 16) throw new CryptographicException("message too short for IV");
        using var aes = Aes.Create();
        aes.Key = _key;
        aes.Mode = CipherMode.CBC;
        aes.Padding = PaddingMode.PKCS7;
        byte[] iv = message.AsSpan(0, 16).ToArray();
        return aes.DecryptCbc(message.AsSpan(16), iv, PaddingMode.PKCS7);
    }
}
