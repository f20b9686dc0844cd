/*
 * Holds a device's two P-256 key pairs, ECDSA for signing and ECDH for key agreement, and signs
 * and checks pairing messages built from them. LoadOrCreate reads both private keys from a JSON
 * file of base64 PKCS#8 blobs, or generates new keys and writes that file when reading fails. Each
 * Sign method builds the same UTF-8 string as the Verify method with the same suffix, so the two
 * must change together. ComputeSas maps two keys to a number below 1,000,000 that is equal on both
 * sides.
 */
using System.Security.Cryptography;
using System.Text;
using System.Text.Json.Nodes;

namespace AnyPaste.Core.Sync;

/// <summary>
/// A P-256 signing key plus an ECDH agreement key, both persisted as PKCS#8.
/// Signatures are DER-encoded ECDSA over SHA-256.
/// </summary>
public sealed class SecureIdentity : IDisposable
{
    public ECDsa SignKey { get; }
    public ECDiffieHellman CryptKey { get; }

    /// <summary>
    /// Each access exports a new SubjectPublicKeyInfo DER array, the form VerifyDer imports.
    /// </summary>
    public byte[] SignPublicKeyDer => SignKey.ExportSubjectPublicKeyInfo();
    public byte[] CryptPublicKeyDer => CryptKey.PublicKey.ExportSubjectPublicKeyInfo();

    private SecureIdentity(ECDsa signKey, ECDiffieHellman cryptKey)
    {
        SignKey = signKey;
        CryptKey = cryptKey;
    }

    /// <summary>New transient identity.</summary>
    public static SecureIdentity Ephemeral() => new(
        ECDsa.Create(ECCurve.NamedCurves.nistP256),
        ECDiffieHellman.Create(ECCurve.NamedCurves.nistP256));

    /// <summary>Stable per-install identity persisted under the app data root.</summary>
    public static SecureIdentity LoadOrCreate()
    {
        return LoadOrCreate(System.IO.Path.Combine(AppPaths.Root, "identity.json"));
    }

    public static SecureIdentity LoadOrCreate(string path)
    {
        try
        {
            // A missing file, non-object JSON or absent field skips to key generation;
            // GetValue<string> on a non-string node throws InvalidOperationException, which the
            // filter catches.
            if (System.IO.File.Exists(path)
                && JsonNode.Parse(System.IO.File.ReadAllText(path)) is JsonObject json
                && json["sign"]?.GetValue<string>() is { } signBase64
                && json["crypt"]?.GetValue<string>() is { } cryptBase64)
            {
                // Created without a curve; the imported PKCS#8 key sets it.
                var sign = ECDsa.Create();
                sign.ImportPkcs8PrivateKey(Convert.FromBase64String(signBase64), out _);
                var crypt = ECDiffieHellman.Create();
                crypt.ImportPkcs8PrivateKey(Convert.FromBase64String(cryptBase64), out _);
                return new SecureIdentity(sign, crypt);
            }
        }
        catch (Exception e) when (e is CryptographicException or FormatException or System.IO.IOException
                                   or System.Text.Json.JsonException or InvalidOperationException)
        {
            // Corrupt identity file: fall through and mint a fresh one.
        }

        // The new keys replace the file's contents, so their public keys differ from any produced
        // by the old file.
        var created = Ephemeral();
        var content = new JsonObject
        {
            ["sign"] = Convert.ToBase64String(created.SignKey.ExportPkcs8PrivateKey()),
            ["crypt"] = Convert.ToBase64String(created.CryptKey.ExportPkcs8PrivateKey()),
        };
        // Creates or overwrites the file; its directory must already exist.
        System.IO.File.WriteAllText(path, content.ToJsonString());
        return created;
    }

    // Signatures

    public byte[] SignKeyExchange(long timestamp)
    {
        // No separators: the two base64 keys followed by the decimal timestamp, so timestamp 42
        // simply appends the characters "42".
        var message = Convert.ToBase64String(SignPublicKeyDer)
            + Convert.ToBase64String(CryptPublicKeyDer)
            + timestamp;
        return SignDer(Encoding.UTF8.GetBytes(message));
    }

    /// <summary>
    /// Signs only the timestamp digits and so binds no key; the verifier supplies the public key to
    /// check against.
    /// </summary>
    public byte[] SignTrustConfirm(long timestamp) => SignDer(Encoding.UTF8.GetBytes(timestamp.ToString()));

    public byte[] SignTokenTrust(int token, long timestamp)
    {
        // As in SignKeyExchange, with the decimal token between the keys and the timestamp: token
        // 7 and timestamp 42 append "742".
        var message = Convert.ToBase64String(SignPublicKeyDer)
            + Convert.ToBase64String(CryptPublicKeyDer)
            + token
            + timestamp;
        return SignDer(Encoding.UTF8.GetBytes(message));
    }

    /// <summary>
    /// Produces a variable-length DER sequence rather than a fixed-size r||s pair; every Verify
    /// method expects this format.
    /// </summary>
    private byte[] SignDer(byte[] data) => SignKey.SignData(
        data, HashAlgorithmName.SHA256, DSASignatureFormat.Rfc3279DerSequence);

    public static bool VerifyKeyExchange(
        byte[] signPublicKeyDer, byte[] cryptPublicKeyDer,
        long timestamp, byte[] signatureDer)
    {
        var message = Convert.ToBase64String(signPublicKeyDer)
            + Convert.ToBase64String(cryptPublicKeyDer)
            + timestamp;
        return VerifyDer(signPublicKeyDer, Encoding.UTF8.GetBytes(message), signatureDer);
    }

    public static bool VerifyTrustConfirm(byte[] signPublicKeyDer, long timestamp, byte[] signatureDer) =>
        VerifyDer(signPublicKeyDer, Encoding.UTF8.GetBytes(timestamp.ToString()), signatureDer);

    public static bool VerifyTokenTrust(
        byte[] signPublicKeyDer, byte[] cryptPublicKeyDer,
        int token, long timestamp, byte[] signatureDer)
    {
        var message = Convert.ToBase64String(signPublicKeyDer)
            + Convert.ToBase64String(cryptPublicKeyDer)
            + token
            + timestamp;
        return VerifyDer(signPublicKeyDer, Encoding.UTF8.GetBytes(message), signatureDer);
    }

    /// <summary>
    /// A malformed key or signature throws CryptographicException, which becomes false, so callers
    /// see only true or false.
    /// </summary>
    private static bool VerifyDer(byte[] publicKeyDer, byte[] data, byte[] signatureDer)
    {
        try
        {
            using var key = ECDsa.Create();
            key.ImportSubjectPublicKeyInfo(publicKeyDer, out _);
            return key.VerifyData(
                data, signatureDer, HashAlgorithmName.SHA256, DSASignatureFormat.Rfc3279DerSequence);
        }
        catch (CryptographicException)
        {
            return false;
        }
    }

    // Short authentication code

    /// <summary>Numeric comparison code shown on both devices.</summary>
    public static int ComputeSas(byte[] keyA, byte[] keyB)
    {
        // Lexicographic order makes the code symmetric across devices.
        var material = CompareLexicographically(keyA, keyB) <= 0
            ? keyA.Concat(keyB).ToArray()
            : keyB.Concat(keyA).ToArray();
        var digest = SHA256.HashData(material);
        // Reads the first four digest bytes big-endian; the result is negative when the top bit is
        // set.
        var value = (digest[0] << 24) | (digest[1] << 16) | (digest[2] << 8) | digest[3];
        // Clearing the sign bit gives 0 to 2^31-1 before the modulo; bytes 80 00 00 01 give 1.
        return (int)((uint)value & 0x7fffffffu) % 1_000_000;
    }

    private static int CompareLexicographically(byte[] a, byte[] b)
    {
        // The first differing byte decides; if one array is a prefix of the other, the shorter
        // sorts first, and equal arrays return 0.
        for (var i = 0; i < Math.Min(a.Length, b.Length); i++)
            if (a[i] != b[i]) return a[i] - b[i];
        return a.Length - b.Length;
    }

    public void Dispose()
    {
        // Disposes both keys; the key properties and the public-key exports cannot be used
        // afterwards.
        SignKey.Dispose();
        CryptKey.Dispose();
    }
}
