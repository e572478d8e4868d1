/*
 * Exposes helpers to COM callers: UTC time, decryption of a Base64 token with a text key, a
 * SHA3-512 hex digest, and zip/unzip calls that go through the Compress class. The class keeps no
 * state, so its methods can be called in any order.
 */
using System;
using System.Linq;
using System.Text;
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using System.Web;
using System.Xml.Serialization;
using Newtonsoft.Json;
using SHA3.Net;

namespace MainProxy
{
/// <remarks />
[ComVisible(true)]
[Guid("89439AD1-756F-4f9c-BFB4-18236F63252B")]
[ClassInterface(ClassInterfaceType.None)]
public class NavKobak
{
  public NavKobak() {
  }
  /// <remarks />
  public System.DateTime GetUtcTime() {
    return  DateTime.Now.ToUniversalTime();
  }

  /// <remarks />
  public String DecodeToken(string encodedExchangeToken, string key) {
    byte[] keyByteArray = Encoding.UTF8.GetBytes(key);
    // The UTF-8 key bytes are padded with zero bytes up to the next multiple of 8; for example, 10
    // bytes become 16.
    Array.Resize(ref keyByteArray, ((keyByteArray.Length + 7) / 8) * 8);

    var cipherTextBytes = Convert.FromBase64String(encodedExchangeToken);

    int keyBitStrength = 128;

    // Rijndael with a 128-bit block in ECB mode with no padding, so the ciphertext length must be
    // a whole number of 16-byte blocks, or TransformFinalBlock throws.
    var symmetricKey = new RijndaelManaged() { KeySize = keyBitStrength, BlockSize = keyBitStrength, Key = keyByteArray, Mode = CipherMode.ECB, Padding = PaddingMode.None  };
    var decryptor = symmetricKey.CreateDecryptor();

    var finalBytes = decryptor.TransformFinalBlock (cipherTextBytes, 0, cipherTextBytes.Length);
    var outData = Encoding.UTF8.GetString(finalBytes);
    // Each character with code 16 becomes a space, and trailing whitespace is then trimmed.
    outData = outData.Replace((Char)16, ' ').TrimEnd();
    return outData;
  }


  /// <remarks />
  public string GetHash(byte[] data) {
    // The 64-byte SHA3-512 digest comes back as 128 lowercase hex characters.
    return toHexString(Sha3.Sha3512().ComputeHash(data));
  }

  private static string toHexString(byte[] bytes) {
      StringBuilder sb = new StringBuilder(bytes.Length*2);
      foreach(byte b in bytes) {
          sb.AppendFormat("{0:x2}", b);
      }
      return sb.ToString();
  } // toHexString

  /// <remarks />
  public byte[] Zip(byte[] data) {
    // A new Compress instance is created for each call.
    return new Compress().Zip(data);
  }

  /// <remarks />
  public byte[] UnZip(byte[] data) {
    return new Compress().UnZip(data);
  }

} // class
} // namespace
