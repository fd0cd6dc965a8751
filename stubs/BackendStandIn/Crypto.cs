// Stand-in for the back-end site that the web adaptor talks to (not the real product).
// The few cryptographic steps of the calls: hex, RSA PKCS#1 v1.5 and the REMOTE-USER AES decryption.

using System.Security.Cryptography;
using System.Text;

namespace BackendStandIn;

public static class Crypto
{
    public static string Hex(byte[] bytes) => Convert.ToHexStringLower(bytes);

    public static string RandomHex(int bytes) => Hex(RandomNumberGenerator.GetBytes(bytes));

    /// <summary>Decrypts hex of RSA PKCS#1 v1.5 cipher text with the stand-in's private key.</summary>
    public static string RsaDecryptHex(RSA rsa, string hex) =>
        Encoding.UTF8.GetString(rsa.Decrypt(Convert.FromHexString(hex), RSAEncryptionPadding.Pkcs1));

    /// <summary>Encrypts UTF-8 text with the public key given as hex exponent and hex modulus; returns hex.</summary>
    public static string RsaEncryptHex(string exponentHex, string modulusHex, string text)
    {
        using var rsa = RSA.Create();
        rsa.ImportParameters(new RSAParameters
        {
            Exponent = TrimZeros(Convert.FromHexString(exponentHex)),
            Modulus = TrimZeros(Convert.FromHexString(modulusHex)),
        });
        return Hex(rsa.Encrypt(Encoding.UTF8.GetBytes(text), RSAEncryptionPadding.Pkcs1));
    }

    /// <summary>
    /// Undoes the adaptor's URL-safe Base64 ('-' '_' '.' for '+' '/' '='), then AES-256-CBC with
    /// PKCS7 padding: the first 16 bytes are the IV, the key is SHA-256 of the shared key's UTF-8 bytes.
    /// </summary>
    public static string DecryptRemoteUser(string value, string sharedKey)
    {
        var data = Convert.FromBase64String(value.Replace('-', '+').Replace('_', '/').Replace('.', '='));
        if (data.Length < 32) throw new CryptographicException("too short for an IV and one block");
        using var aes = Aes.Create();
        aes.Key = SHA256.HashData(Encoding.UTF8.GetBytes(sharedKey));
        var plain = aes.DecryptCbc(data.AsSpan(16), data.AsSpan(0, 16), PaddingMode.PKCS7);
        return Encoding.UTF8.GetString(plain);
    }

    // A modulus copied from "openssl rsa -text" starts with a 00 byte; RSAParameters wants none.
    private static byte[] TrimZeros(byte[] b) => b.SkipWhile(x => x == 0).ToArray() is { Length: > 0 } t ? t : b;
}
