/*
 * Checks the crypto helpers of Crypto and NavKobak with round trips and fixed vectors: gzip, 3DES
 * and AES-GCM round trips, hex digests, PBKDF2 and HMAC outputs, random bytes, CMS content
 * extraction and token decoding. On failure the Crypto methods shown return an empty array or
 * string instead of throwing and leave a message for GetlastError. Most tests therefore pair a
 * failing call with a check of that message. Hex turns byte results into lowercase hex so they can
 * be compared with the written vectors.
 */
using System;
using System.Linq;
using System.Text;
using MainProxy;
using Org.BouncyCastle.Cms;
using Xunit;

public class CryptoTests
{
    /// <summary>
    /// Non-ASCII UTF-8 text, so every round trip also checks that multi-byte characters come back
    /// unchanged.
    /// </summary>
    private static readonly byte[] Text = Encoding.UTF8.GetBytes("árvíztűrő tükörfúrógép");

    [Fact]
    public void CompressRoundTripsGzip()
    {
        var zipped = new NavKobak().Zip(Text);
        // The first two bytes must be the gzip magic bytes, so Zip writes a gzip stream rather
        // than raw deflate data.
        Assert.Equal(new byte[] { 0x1f, 0x8b }, zipped.Take(2));
        // Data zipped by NavKobak is unpacked by Compress, so the two classes share one format.
        Assert.Equal(Text, new Compress().UnZip(zipped));
        // xUnit's Throws needs the exact type, so UnZip of non-gzip input must throw plain
        // Exception and not a subclass.
        Assert.Throws<Exception>(() => new NavKobak().UnZip(Text));
    }

    [Fact]
    public void TripleDesRoundTripsAndWrongPassFails()
    {
        var c = new Crypto();
        var enc = c.Encrypt3DES(Text, Encoding.UTF8.GetBytes("pass"));
        Assert.Equal(Text, c.Decrypt3DES(enc, Encoding.UTF8.GetBytes("pass")));
        // A 5-byte ciphertext cannot be decrypted; Decrypt3DES returns an empty array instead of
        // throwing and records the failure.
        Assert.Empty(c.Decrypt3DES(enc.Take(5).ToArray(), Encoding.UTF8.GetBytes("pass")));
        Assert.NotNull(c.GetlastError());
    }

    [Fact]
    public void AesGcmRoundTripsWithAuthDataAndRejectsTampering()
    {
        var c = new Crypto();
        var key = Enumerable.Range(0, 32).Select(i => (byte)i).ToArray();
        var auth = Encoding.ASCII.GetBytes("hdr");
        var enc = c.EncryptAESGCM(Text, key, auth);
        // The ciphertext starts with the 3 auth bytes in clear, which is why DecryptAESGCM is
        // given their length, 3, to split them off.
        Assert.Equal(auth, enc.Take(3));
        Assert.Equal(Text, c.DecryptAESGCM(enc, key, 3));
        // Flipping one bit of the last byte must make decryption fail with the mac check message
        // rather than return altered text.
        enc[enc.Length - 1] ^= 1;
        Assert.Empty(c.DecryptAESGCM(enc, key, 3));
        Assert.Contains("mac check", c.GetlastError());
        // A 16-byte key, half the 32 bytes used above, gives an empty result rather than a
        // ciphertext.
        Assert.Empty(c.EncryptAESGCM(Text, new byte[16], auth));
        Assert.Contains("256 bit", c.GetlastError());
    }

    [Fact]
    public void HashesAreHexOfTheData()
    {
        var c = new Crypto();
        // Digests come back as lowercase hex strings; the type name here is written as "sha-256",
        // in lowercase with a hyphen.
        Assert.Equal("ba7816bf8f01cfea414140de5dae2223b00361a396177a9cb410ff61f20015ad", c.GetHash(Encoding.ASCII.GetBytes("abc"), "sha-256"));
        const string sha3 = "b751850b1a57168a5693cd924b6b096e08f621827444f70d884f5d0240d2712e10e116e9192af3c91a7ec57647e3934057340b4cf408d5a56592f8274eec53f0";
        Assert.Equal(sha3, c.GetHash(Encoding.ASCII.GetBytes("abc"), "SHA3-512"));
        // NavKobak.GetHash takes no type name and gives the same SHA3-512 digest as Crypto does
        // with "SHA3-512".
        Assert.Equal(sha3, new NavKobak().GetHash(Encoding.ASCII.GetBytes("abc")));
        // An unknown type gives an empty string, not an exception, and the message then names the
        // rejected type as it was passed.
        Assert.Equal("", c.GetHash(Text, "MD5"));
        Assert.Equal("Nem támogatott hashType (MD5)", c.GetlastError());
    }

    [Fact]
    public void SaltedHashesFollowPbkdf2()
    {
        var c = new Crypto();
        var salt = Encoding.ASCII.GetBytes("saltSALTsaltSALTsaltSALTsaltSALTsalt");
        // RFC 6070 vector and its HMAC-SHA256 counterpart
        Assert.Equal("343f5e019116b7b3593d0a4aca92577481b881dabe0f480011", Hex(c.GetHashWithSalt("passwordPASSWORDpassword", "PBKDF2WithHmacSHA256", salt, 25, 4096)));
        // The lowercase "pbkdf2" name yields a different key than "PBKDF2WithHmacSHA256" from the
        // same password, salt, 25-byte length and 4096 iterations; 25 bytes show as 50 hex digits.
        Assert.Equal("3dd9f6e373395ee4ea7f7ca2e34d7c5ec6114032301f108abc", Hex(c.GetHashWithSalt("passwordPASSWORDpassword", "pbkdf2", salt, 25, 4096)));
        Assert.Empty(c.GetHashWithSalt("password", "scrypt", salt, 20, 1));
        Assert.Equal("Nem támogatott hashType (scrypt)", c.GetlastError());
        // A 2-byte salt is rejected with an empty array, so GetHashWithSalt checks the salt before
        // deriving anything.
        Assert.Empty(c.GetHashWithSalt("password", "PBKDF2", new byte[2], 20, 1));
        Assert.Contains("Salt", c.GetlastError());
    }

    [Fact]
    public void KeyedHashIsHmacSha256()
    {
        var c = new Crypto();
        // RFC 4231 test case 2
        Assert.Equal("5bdcc146bf60754e6a042426089575c75a003f089d2739839dec58b964ec3843",
            Hex(c.GetHashWithKey(Encoding.ASCII.GetBytes("what do ya want for nothing?"), Encoding.ASCII.GetBytes("Jefe"), "hmacsha256")));
        // The type name above is the lowercase "hmacsha256"; "HMACSHA1" is refused with an empty
        // array and a message naming it.
        Assert.Empty(c.GetHashWithKey(Text, Text, "HMACSHA1"));
        Assert.Equal("Nem támogatott hashType (HMACSHA1)", c.GetlastError());
    }

    [Fact]
    public void RandomBytesHaveTheSizeAndDiffer()
    {
        var c = new Crypto();
        var a = c.GenerateRndBytes(32);
        Assert.Equal(32, a.Length);
        // Two 32-byte draws match only with negligible chance, so equal results would mean the
        // bytes are not fresh.
        Assert.NotEqual(a, c.GenerateRndBytes(32));
    }

    [Fact]
    public void P7BGivesTheSignedContent()
    {
        // TestCerts.Make supplies a certificate and key pair; the signed data is built here with
        // BouncyCastle and SHA-256.
        var (cert, keys) = TestCerts.Make("teszt");
        var cms = new CmsSignedDataGenerator();
        cms.AddSigner(keys.Private, cert, CmsSignedGenerator.DigestSha256);
        // Passing true embeds Text inside the CMS structure, which P7BGetContent must then return
        // byte for byte.
        var signed = cms.Generate(new CmsProcessableByteArray(Text), true).GetEncoded();

        var c = new Crypto();
        Assert.Equal(Text, c.P7BGetContent(signed));
        // Plain text is not CMS, so the call yields an empty array and a recorded error.
        Assert.Empty(c.P7BGetContent(Text));
        Assert.NotNull(c.GetlastError());
    }

    [Fact]
    public void DecodeTokenDecryptsAes128Ecb()
    {
        // RijndaelManaged defaults to a 128-bit block and PKCS7 padding, so with this 16-byte key
        // the token is AES-128 in ECB mode.
        var aes = new System.Security.Cryptography.RijndaelManaged { Key = Encoding.UTF8.GetBytes("0123456789abcdef"), Mode = System.Security.Cryptography.CipherMode.ECB };
        var plain = Encoding.UTF8.GetBytes("token-érték-12");
        var token = Convert.ToBase64String(aes.CreateEncryptor().TransformFinalBlock(plain, 0, plain.Length));
        var nav = new NavKobak();
        Assert.Equal("token-érték-12", nav.DecodeToken(token, "0123456789abcdef"));
        // DecodeToken does not catch bad Base64; the FormatException reaches the caller, unlike
        // the Crypto methods that return empty.
        Assert.Throws<FormatException>(() => nav.DecodeToken("not base64!", "0123456789abcdef"));
        var now = nav.GetUtcTime();
        Assert.Equal(DateTimeKind.Utc, now.Kind);
        // The difference must lie between 0 and 5 seconds, so GetUtcTime is neither ahead of the
        // clock nor stale.
        Assert.InRange((DateTime.UtcNow - now).TotalSeconds, 0, 5);
    }

    /// <summary>
    /// BitConverter gives "AB-01"; removing the dashes and lowercasing yields "ab01", the form of
    /// the expected vectors.
    /// </summary>
    internal static string Hex(byte[] b) => BitConverter.ToString(b).Replace("-", "").ToLowerInvariant();
}
