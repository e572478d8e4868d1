/*
 * Creates throwaway self-signed RSA certificates with BouncyCastle for tests. Make produces a
 * 2048-bit key pair and a certificate whose issuer and subject are the same CN, valid from one day
 * before now to one day after, signed with SHA256withRSA. Pfx wraps that pair in a
 * password-protected PKCS#12 blob.
 */
using System;
using System.IO;
using Org.BouncyCastle.Asn1.X509;
using Org.BouncyCastle.Crypto;
using Org.BouncyCastle.Crypto.Generators;
using Org.BouncyCastle.Crypto.Operators;
using Org.BouncyCastle.Math;
using Org.BouncyCastle.Pkcs;
using Org.BouncyCastle.Security;
using Org.BouncyCastle.X509;

// Self-signed certificates made for the tests.
public static class TestCerts
{
    public static (X509Certificate Cert, AsymmetricCipherKeyPair Keys) Make(string cn)
    {
        var gen = new RsaKeyPairGenerator();
        gen.Init(new KeyGenerationParameters(new SecureRandom(), 2048));
        var keys = gen.GenerateKeyPair();
        var certGen = new X509V3CertificateGenerator();
        var name = new X509Name("CN=" + cn);
        // The serial is the current tick count, so certificates made at different ticks get
        // different serials.
        certGen.SetSerialNumber(BigInteger.ValueOf(DateTime.UtcNow.Ticks));
        certGen.SetIssuerDN(name);
        certGen.SetSubjectDN(name);
        // Starting validity a day back means the certificate is already valid even where the
        // checking clock lags a little.
        certGen.SetNotBefore(DateTime.UtcNow.AddDays(-1));
        certGen.SetNotAfter(DateTime.UtcNow.AddDays(1));
        certGen.SetPublicKey(keys.Public);
        return (certGen.Generate(new Asn1SignatureFactory("SHA256WithRSA", keys.Private)), keys);
    }

    public static byte[] Pfx(string cn, string password)
    {
        var (cert, keys) = Make(cn);
        var store = new Pkcs12StoreBuilder().Build();
        // One key entry under alias "key", whose chain is just the self-signed certificate.
        store.SetKeyEntry("key", new AsymmetricKeyEntry(keys.Private), new[] { new X509CertificateEntry(cert) });
        var ms = new MemoryStream();
        // The password protects the store; SecureRandom supplies its salts.
        store.Save(ms, password.ToCharArray(), new SecureRandom());
        return ms.ToArray();
    }
}
