/*
 * Encrypts and decrypts with AES-GCM through BouncyCastle, and derives keys with
 * PBKDF2-HMAC-SHA256. Encrypt returns one array: the non-secret payload, then a fresh 12-byte
 * nonce, then the ciphertext and its tag. Decrypt reads that layout back, but nothing marks where
 * the payload ends, so the caller must pass the payload length that was used when encrypting. Both
 * methods accept only 32-byte keys.
 */
using System;
using System.IO;
using System.Security.Cryptography;
using Org.BouncyCastle.Crypto;
using Org.BouncyCastle.Crypto.Digests;
using Org.BouncyCastle.Crypto.Engines;
using Org.BouncyCastle.Crypto.Generators;
using Org.BouncyCastle.Crypto.Modes;
using Org.BouncyCastle.Crypto.Parameters;
using Org.BouncyCastle.Security;

public static class EncryptionHelper
{
    /// <summary>
    /// Sizes are in bits and are divided by 8 where bytes are needed: a 12-byte nonce, a 16-byte
    /// tag and a 32-byte key.
    /// </summary>
    public static readonly int NonceBitSize = 96;
    public static readonly int MacBitSize = 128;
    public static readonly int KeyBitSize = 256;

    // one SecureRandom for all random functions
    private static readonly SecureRandom Random = new SecureRandom();

    public static byte[] Encrypt(byte[] secretMessage, byte[] key, byte[] nonSecretPayload)
    {
        //User Error Checks
        if (key == null || key.Length != KeyBitSize / 8)
            throw new ArgumentException(String.Format("Key needs to be {0} bit!", KeyBitSize), "key");

        if (secretMessage == null || secretMessage.Length == 0)
            throw new ArgumentException("Secret Message Required!", "secretMessage");

        //Non-secret Payload Optional
        nonSecretPayload = nonSecretPayload ?? new byte[] { };

        //Using random nonce large enough not to repeat
        var nonce = new byte[NonceBitSize / 8];
        // Each call draws a new random nonce so the same key and nonce are not used twice. The
        // nonce goes into the output so Decrypt can read it back.
        Random.NextBytes(nonce, 0, nonce.Length);

        var cipher = new GcmBlockCipher(new AesEngine());
        // The payload is passed as associated data. It stays readable but is covered by the tag,
        // so altering it makes decryption fail.
        var parameters = new AeadParameters(new KeyParameter(key), MacBitSize, nonce, nonSecretPayload);
        cipher.Init(true, parameters);

        //Generate Cipher Text With Auth Tag
        var cipherText = new byte[cipher.GetOutputSize(secretMessage.Length)];
        // In encrypt mode, GetOutputSize is the message length plus the 16-byte tag, so 10 bytes
        // gives 26. DoFinal then writes the remaining bytes and the tag after the first len bytes.
        var len = cipher.ProcessBytes(secretMessage, 0, secretMessage.Length, cipherText, 0);
        cipher.DoFinal(cipherText, len);

        //Assemble Message
        using (var combinedStream = new MemoryStream())
        {
            // Write(byte[]) adds no length prefix. A 5-byte payload and a 10-byte message
            // therefore give 5 + 12 + 26 = 43 bytes.
            using (var binaryWriter = new BinaryWriter(combinedStream))
            {
                //Prepend Authenticated Payload
                binaryWriter.Write(nonSecretPayload);
                //Prepend Nonce
                binaryWriter.Write(nonce);
                //Write Cipher Text
                binaryWriter.Write(cipherText);
            }
            return combinedStream.ToArray();
        }
    }

    public static byte[] Decrypt(byte[] encryptedMessage, byte[] key, int nonSecretPayloadLength)
    {
        //User Error Checks
        if (key == null || key.Length != KeyBitSize / 8)
            throw new ArgumentException(String.Format("Key needs to be {0} bit!", KeyBitSize), "key");

        if (encryptedMessage == null || encryptedMessage.Length == 0)
            throw new ArgumentException("Encrypted Message Required!", "encryptedMessage");

        using (var cipherStream = new MemoryStream(encryptedMessage))
        using (var cipherReader = new BinaryReader(cipherStream))
        {
            //Grab Payload
            var nonSecretPayload = cipherReader.ReadBytes(nonSecretPayloadLength);

            //Grab Nonce
            var nonce = cipherReader.ReadBytes(NonceBitSize / 8);

            var cipher = new GcmBlockCipher(new AesEngine());
            var parameters = new AeadParameters(new KeyParameter(key), MacBitSize, nonce, nonSecretPayload);
            cipher.Init(false, parameters);

            //Decrypt Cipher Text
            var cipherText = cipherReader.ReadBytes(encryptedMessage.Length - nonSecretPayloadLength);
            // ReadBytes returns only the bytes still left, so cipherText holds everything after
            // the nonce. In decrypt mode the output size is that length minus 16.
            var plainText = new byte[cipher.GetOutputSize(cipherText.Length)];

            var len = cipher.ProcessBytes(cipherText, 0, cipherText.Length, plainText, 0);
            // DoFinal checks the tag against the key, nonce, payload and ciphertext. If any of
            // them differs it throws, and no plaintext is returned.
            cipher.DoFinal(plainText, len);

            return plainText;
        }
    }

    public static byte[] GetHashPBKDF2WithHmacSHA256(string password, byte[] salt, int iterations, int hashByteSize)
    {
        Pkcs5S2ParametersGenerator generator = new Pkcs5S2ParametersGenerator(new Sha256Digest());

        generator.Init(
            PbeParametersGenerator.Pkcs5PasswordToBytes(password.ToCharArray()),
            salt,
            iterations
        );

        // The generator takes a length in bits, so hashByteSize 32 asks for 256 bits. The same
        // password, salt and iteration count always give the same bytes.
        var key = (KeyParameter)generator.GenerateDerivedMacParameters(hashByteSize * 8);

        return key.GetKey();
    }
}
