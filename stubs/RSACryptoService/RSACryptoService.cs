// Stand-in for the plug-in's outside RSA helper (RSACryptoService), which no registry here serves:
// Encrypt with the base64 public key (SubjectPublicKeyInfo), RSA PKCS#1 v1.5, the result in base64,
// handing on to BouncyCastle.
using System;
using System.Text;
using Org.BouncyCastle.Crypto;
using Org.BouncyCastle.Crypto.Encodings;
using Org.BouncyCastle.Crypto.Engines;
using Org.BouncyCastle.Security;

public class RSACryptoService
{
    private readonly string publicKey;

    public RSACryptoService(string privateKey, string publicKey)
    {
        this.publicKey = publicKey;
    }

    public string Encrypt(string text)
    {
        AsymmetricKeyParameter key = PublicKeyFactory.CreateKey(Convert.FromBase64String(publicKey));
        var cipher = new Pkcs1Encoding(new RsaEngine());
        cipher.Init(true, key);
        byte[] data = Encoding.UTF8.GetBytes(text);
        return Convert.ToBase64String(cipher.ProcessBlock(data, 0, data.Length));
    }
}
