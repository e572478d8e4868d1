/*
 * Exposes compression, cryptography and delimited-text conversion to COM clients through classes
 * with fixed GUIDs. Compress wraps GZip. Crypto wraps 3DES, AES-GCM through EncryptionHelper,
 * hashing and CMS content extraction; it catches most failures, stores their text in a private
 * LastError and returns an empty result that callers check with GetlastError. DelimitedFileSession
 * keeps a reader open between calls: OpenFile comes first, then repeated GetNextRows calls turn
 * batches of quoted, separated records into re-escaped text, and CloseFile must run before another
 * file can be opened. SmartFallback rewrites undecodable input bytes using a second code page.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.IO;
using System.IO.Compression;
using System.Security.Cryptography;
using System.Xml.Serialization;
using System.Windows.Forms;
using System.Linq.Expressions;
using System.Runtime.InteropServices;
using System.Web;
using Newtonsoft.Json;
using Org.BouncyCastle.Cms;
using BouncyCastleX509Certificate = Org.BouncyCastle.X509.X509Certificate;

namespace MainProxy
{
    /// <summary>
    /// The fixed GUID is the COM class identity that clients use to create this class, so changing
    /// it breaks clients that are already registered.
    /// </summary>
    [ComVisible(true)]
    [Guid("89439AD1-756F-4f9c-BFB4-18236F69272B")]
    [ClassInterface(ClassInterfaceType.None)]
    public class Compress
    {
        public byte[] Zip(byte[] data)
        {
            MemoryStream stream = new MemoryStream();
            GZipStream zipStream = new GZipStream(stream, CompressionMode.Compress);
            zipStream.Write(data, 0, data.Length);
            // Closing the GZip stream flushes the last compressed block and the footer into the
            // memory stream. ToArray still works on a closed MemoryStream, so reading it after
            // this gives the complete archive.
            zipStream.Close();

            byte[] retval = stream.ToArray();

            stream.Close();
            zipStream.Dispose();
            stream.Dispose();

            return retval;
        }

        public byte[] UnZip(byte[] data)
        {
            try
            {
                MemoryStream ms = new MemoryStream(data);
                // leaveOpen is true, which is why ms is closed explicitly further down.
                GZipStream stream = new GZipStream(ms, CompressionMode.Decompress, true);
                MemoryStream outBuffer = new MemoryStream();
                byte[] block = new byte[4096];
                // Reads 4096-byte blocks until Read returns 0, so the output size need not be
                // known in advance. Data that is not valid GZip throws inside this loop.
                while (true)
                {
                    int bytesRead = stream.Read(block, 0, block.Length);
                    if (bytesRead <= 0)
                        break;
                    else
                        outBuffer.Write(block, 0, bytesRead);
                }
                stream.Close();
                ms.Close();

                outBuffer.Position = 0;
                block = outBuffer.ToArray();

                outBuffer.Close();
                return block;
            }
            catch (Exception ex)
            {
                // Only the message is passed on, so callers get a plain Exception without the
                // original type or stack trace.
                throw new Exception(ex.Message);
            }
        }
    }


    [ComVisible(true)]
    [Guid("89439AD1-756F-4f9c-BFB4-18236F6325A1")]
    [ClassInterface(ClassInterfaceType.None)]
    public class Crypto
    {
        public byte[] Encrypt3DES(byte[] data, byte[] pass)
        {
            try
            {
                // Clearing first means that a non-null GetlastError after the call reports a
                // failure of this call and not an earlier one.
                ClearError();

                // We hash the passphrase using MD5
                // We use the MD5 hash generator as the result is a 128 bit byte array
                // which is a valid length for the TripleDES encoder we use below

                MD5CryptoServiceProvider hashProvider = new MD5CryptoServiceProvider();
                // MD5 always yields 16 bytes, which TripleDES takes as a two-part key. Any
                // passphrase length therefore works, including empty.
                byte[] tdesKey = hashProvider.ComputeHash(pass);

                // Create a new TripleDESCryptoServiceProvider object
                TripleDESCryptoServiceProvider tdesProvider = new TripleDESCryptoServiceProvider();

                // Setup the encoder
                tdesProvider.Key = tdesKey;
                // ECB with PKCS7 pads to the 8-byte block, so 10 bytes encrypt to 16 and empty
                // data to 8. No IV is used, so Decrypt3DES needs only the same passphrase.
                tdesProvider.Mode = CipherMode.ECB;
                tdesProvider.Padding = PaddingMode.PKCS7;

                // Attempt to encrypt the data
                byte[] Results = tdesProvider.CreateEncryptor().TransformFinalBlock(data, 0, data.Length);

                // Clear the TripleDes and Hashprovider services of any sensitive information
                hashProvider.Clear();
                tdesProvider.Clear();

                // Return the encrypted bytes
                return Results;
            }

            catch (Exception ex)
            {
                // Failures reach the caller only through LastError and an empty array; nothing is
                // thrown.
                LastError = ex.ToString();
                // run time error
                return new byte[] { };
            }

        }

        public byte[] Decrypt3DES(byte[] data, byte[] pass)
        {
            try
            {
                ClearError();

                // We hash the passphrase using MD5
                // We use the MD5 hash generator as the result is a 128 bit byte array
                // which is a valid length for the TripleDES encoder we use below
                MD5CryptoServiceProvider hashProvider = new MD5CryptoServiceProvider();
                // The key must be derived exactly as in Encrypt3DES, or the decrypted bytes will
                // differ.
                byte[] tdesKey = hashProvider.ComputeHash(pass);

                // Create a new TripleDESCryptoServiceProvider object
                TripleDESCryptoServiceProvider tdesProvider = new TripleDESCryptoServiceProvider();

                // Setup the decoder
                tdesProvider.Key = tdesKey;
                tdesProvider.Mode = CipherMode.ECB;
                // A wrong passphrase, or data whose length is not a multiple of 8, normally fails
                // the padding check and ends in the catch below.
                tdesProvider.Padding = PaddingMode.PKCS7;

                // Attempt to decrypt the data
                byte[] Results = tdesProvider.CreateDecryptor().TransformFinalBlock(data, 0, data.Length);
                // Clear the TripleDes and Hashprovider services of any sensitive information
                hashProvider.Clear();
                tdesProvider.Clear();

                // Return the decrypted bytes
                return Results;
            }
            catch (Exception ex)
            {
                LastError = ex.ToString();
                return new byte[] { };
            }
        }

        public byte[] EncryptAESGCM(byte[] data, byte[] key, byte[] authData)
        {

            try
            {
                ClearError();

                // Argument checks in EncryptionHelper throw, and so do tag failures; here they
                // become LastError plus an empty array.
                return EncryptionHelper.Encrypt(data, key, authData);
            }
            catch (Exception ex)
            {
                LastError = ex.ToString();
                return Array.Empty<byte>();
            }
        }

        public byte[] DecryptAESGCM(byte[] data, byte[] key, int authDataLength)
        {
            try
            {
                ClearError();

                // authDataLength must equal the length of the authData given to EncryptAESGCM,
                // since the combined array has no marker where the payload ends.
                return EncryptionHelper.Decrypt(data, key, authDataLength);
            }
            catch (Exception ex)
            {
                LastError = ex.ToString();
                return Array.Empty<byte>();
            }
        }

        public string GetHash(byte[] data, string hashType)
        {
            // This method does not call ClearError, so an earlier message can remain after
            // success. A null hashType throws to the caller.
            switch (hashType.ToUpper())
            {
                case "SHA3-512":
                    // Both supported types return lowercase hex: 128 characters for SHA3-512 and
                    // 64 for SHA-256.
                    return toHexString(SHA3.Net.Sha3.Sha3512().ComputeHash(data));

                case "SHA-256":
                    return toHexString(SHA256.Create().ComputeHash(data));

                default:
                    LastError = "Nem támogatott hashType (" + hashType + ")";
                    return "";
            }
        }

        public byte[] GetHashWithSalt(string data, string hashType, byte[] salt, int hashByte, int iterations)
        {
            try
            {
                ClearError();

                switch (hashType.ToUpper())
                {
                    case "PBKDF2WITHHMACSHA256":
                        return EncryptionHelper.GetHashPBKDF2WithHmacSHA256(data, salt, iterations, hashByte);

                    case "PBKDF2":
                        // Rfc2898DeriveBytes with this constructor uses HMAC-SHA1. For the same
                        // inputs it gives different bytes from the PBKDF2WITHHMACSHA256 branch.
                        return new Rfc2898DeriveBytes(data, salt, iterations).GetBytes(hashByte);
                        
                        default:
                        LastError = "Nem támogatott hashType (" + hashType + ")";
                        return Array.Empty<byte>();
                }
            }
            catch (Exception ex)
            {
                LastError = ex.ToString();
                return Array.Empty<byte>();
            }
        }

        public byte[] GetHashWithKey(byte[] data, byte[] key, string hashType)
        {
            // Only HMACSHA256 is accepted, in any letter case, and the result is always 32 bytes.
            // There is no ClearError here, and a null key or null data throws to the caller.
            if (hashType.ToUpper() != "HMACSHA256")
            {
                LastError = "Nem támogatott hashType (" + hashType + ")";
                return Array.Empty<byte>();
            }

            using (var hmac = new HMACSHA256(key))
            {
                return hmac.ComputeHash(data);
            }

        }

        /// <summary>
        /// Writes two lowercase hex digits per byte, so { 0x0A, 0xFF } becomes "0aff".
        /// </summary>
        private static string toHexString(byte[] bytes)
        {
            var hex = new StringBuilder(bytes.Length * 2);
            foreach (var b in bytes)
                hex.AppendFormat("{0:x2}", b);

            return hex.ToString();
        }

        /// <summary>
        /// Fills size bytes from the system cryptographic generator. There is no catch, so a
        /// negative size throws to the caller.
        /// </summary>
        public byte[] GenerateRndBytes(int size)
        {
            RNGCryptoServiceProvider random = new RNGCryptoServiceProvider();
            byte[] bytes = new byte[size];
            random.GetBytes(bytes);
            return bytes;
        }

        public byte[] P7BGetContent(byte[] data)
        {
            ClearError();

            try
            {
                // Parses the CMS signed structure and writes out the embedded content; the
                // signature is not checked here. Only CmsException is caught, so other failures
                // propagate.
                CmsSignedData signedData = new CmsSignedData(data);
                MemoryStream memoryStream = new MemoryStream();
                signedData.SignedContent.Write(memoryStream);
                return memoryStream.ToArray();
            }
            catch (CmsException ex)
            {
                LastError = ex.ToString();
                return Array.Empty<byte>();
            }
        }

        /// <summary>
        /// Visszaadja az utolsó hibaüzenetet tartalmazó sztringet.
        /// </summary>
        /// <returns></returns>
        public string GetlastError()
        {
            return LastError;
        }

        /// <summary>
        /// Törli az utolsó hibaüzenetet.
        /// </summary>
        public void ClearError()
        {
            LastError = null;
        }

        /// <summary>
        /// One error slot serves every method of this instance. Methods set it on failure, and most
        /// of them clear it on entry.
        /// </summary>
        private string LastError { get; set; }
    }

    [ComVisible(true)]
    [Guid("89439AD1-756F-4f9c-BFB4-18236F6325A6")]
    [ClassInterface(ClassInterfaceType.None)]
    public class DelimitedFileSession
    {
        /// <summary>
        /// A non-null fileStream marks an open session: OpenFile refuses while it is set, and
        /// CloseFile resets it.
        /// </summary>
        private FileStream fileStream;
        private StreamReader streamReader;

        /// <summary>
        /// This is built in OpenFile from the properties below, so changing them takes effect only
        /// at the next OpenFile.
        /// </summary>
        private Encoding inputEncoding;

        /// <summary>
        /// Felolvasott fájl kódolása: 65001 vagy UTF-8, UTF-16, UTF-32, Windows codepage pl. 1250 vagy ANSI - Windows default
        /// </summary>
        public string InputEncodingName { get; set; } = "1250";

        /// <summary>
        /// Hibás karakter helyettesítő
        /// </summary>
        public string InvalidReplacement { get; set; } = "?";

        /// <summary>
        /// Fallback kódlap a szöveg helyrehozásához
        /// </summary>
        public int InputFallbackCodepage { get; set; } = 1250;

        /// <summary>
        /// Felolvasott fájl mező elválasztó karaktere
        /// </summary>
        public string InputFieldSeparator { get; set; } = ";";

        /// <summary>
        /// Felolvasott fájl mezőhatároló karaktere, alapból dupla idézőjel "
        /// </summary>
        public string InputFieldWrapper { get; set; } = "\"";

        /// <summary>
        /// Generált outputfájl sor elválasztó karaktere
        /// </summary>
        public string OutputRowSeparator { get; set; } = "\r\n";

        /// <summary>
        /// Generált outputfájl mező elválasztó karaktere
        /// </summary>
        public string OutputFieldSeparator { get; set; } = "\t";

        /// <summary>
        /// Generált outputfájl mező maximálszáma
        /// </summary>
        public int OutputFieldMaxCount { get; set; }

        private string LastError { get; set; }

        /// <summary>
        /// Visszaadja az utolsó hibaüzenetet tartalmazó sztringet.
        /// </summary>
        /// <returns></returns>
        public string GetlastError()
        {
            return LastError;
        }

        /// <summary>
        /// Törli az utolsó hibaüzenetet.
        /// </summary>
        public void ClearError()
        {
            LastError = null;
        }

        /// <summary>
        /// Megnyitja az inputPath (Delimited) fájlt az InputEncodingName kódolással (1250 vagy ANSI - Windows default, 65001 vagy UTF-8)
        /// és az InvalidReplacement sztring helyettesíti
        /// </summary>
        /// <param name="inputPath">(Delimited) input fájl</param>
        /// <returns>1: Siker, negatív érték: Hiba</returns>
        public int OpenFile(string inputPath)
        {
            // Return codes are 1 for success, -3 for a session already open, -1 for file not
            // found, -2 for other I/O failures, and -9 for anything else, including a null path or
            // an unknown encoding name.
            try
            {
                if (inputPath == null) throw new ArgumentNullException(nameof(inputPath));

                if (fileStream != null)
                {
                    LastError = "Előbb le kell zárni az előző munkamenetet!";
                    return -3;
                }

                inputEncoding = CreateEncodingWithFallback(InputEncodingName, InputFallbackCodepage, InvalidReplacement);
                // FileShare.Read lets others read the file, but not write it, while the session is
                // open.
                fileStream = new FileStream(inputPath, FileMode.Open, FileAccess.Read, FileShare.Read);
                streamReader = new StreamReader(fileStream, inputEncoding);
                return 1;
            }
            catch (FileNotFoundException ex)
            {
                // FileNotFoundException derives from IOException, so this catch must stay above
                // the IOException one to keep -1 apart from -2.
                LastError = ex.ToString();
                return -1;
            }
            catch (IOException ex)
            {
                LastError = ex.ToString();
                return -2;
            }
            catch (Exception ex)
            {
                LastError = ex.ToString();
                return -9;
            }
        }

        public int CloseFile()
        {
            try
            {
                // Disposing the reader also disposes its stream, and disposing fileStream again
                // does no harm. Nulling both fields lets OpenFile start a new session.
                if (streamReader != null) streamReader.Dispose();
                if (fileStream != null) fileStream.Dispose();
                streamReader = null;
                fileStream = null;
                return 1;
            }
            catch (Exception ex)
            {
                LastError = ex.ToString();
                return -1;
            }
        }

        public void Dispose()
        {
            // The return code of CloseFile is discarded.
            CloseFile();
        }

        /// <summary>
        /// Returns the number of records converted, up to maxRowCount. It returns 0 at end of file
        /// or when maxRowCount is 0 or less, and -1 on any error, including a call before OpenFile.
        /// lines is assigned only on success, so it keeps its old value after -1.
        /// </summary>
        public int GetNextRows(int maxRowCount, ref string lines)
        {
            int recordCount = 0;
            StringBuilder sb = new StringBuilder();
            try
            {
                string rowString;
                // A streamReader-t ilyenkor lehet, hogy null-ra állítottuk már ...
                while (recordCount < maxRowCount && (rowString = ReadQuotedLine()) != null)
                {
                    // Rows are joined by OutputRowSeparator with none after the last, so two rows
                    // give r1, CRLF, r2.
                    if(recordCount > 0) sb.Append(OutputRowSeparator);

                    List<string> row;
                    // Only the first character of InputFieldWrapper and InputFieldSeparator is
                    // used. An empty separator makes the [0] index throw, which shows up as -1.
                    if (InputFieldWrapper.Length > 0)
                    {
                        row = ParseQuotedLine(rowString);
                    }
                    else
                    {
                        // Without a wrapper this is a plain split, and quotes stay ordinary
                        // characters.
                        row = rowString.Split(new[] { InputFieldSeparator[0] }).ToList();
                    }

                    // Ha max-ot megadtuk az outputnál, akkor maxra limitálunk
                    int fieldsLength = OutputFieldMaxCount > 0 ? Math.Min(OutputFieldMaxCount, row.Count) : row.Count;
                    // With OutputFieldMaxCount 3, a 5-field row keeps its first 3 fields. Shorter
                    // rows are not padded, and 0 keeps all fields.
                    for (int i = 0; i < fieldsLength; i++)
                    {
                        if(i > 0) sb.Append(OutputFieldSeparator);
                        sb.Append(EscapeField(row[i]));
                    }

                    recordCount = recordCount + 1;
                }
                lines = sb.ToString();
                return recordCount;
            }
            catch (Exception ex)
            {
                LastError = ex.ToString();
                return -1;
            }
       }

        /// <summary>
        /// Maps a name to an Encoding: a fixed set of Unicode aliases, ANSI for Encoding.Default, a
        /// number as a code page, otherwise a .NET encoding name. An unrecognized name throws,
        /// which OpenFile reports as -9.
        /// </summary>
        private static Encoding GetEncoding(string name, bool withBom)
        {
            // Names are trimmed and compared case-insensitively, so " utf8 " picks UTF-8. withBom
            // only changes the preamble, and the one caller passes false.
            string normalized = name.Trim().ToUpperInvariant();

            // UTF-8
            if (normalized == "UTF-8" || normalized == "UTF8")
                return withBom ? new UTF8Encoding(true) : new UTF8Encoding(false);

            // UTF-16 (little endian)
            if (normalized == "UTF-16" || normalized == "UTF16" || normalized == "UNICODE")
                return withBom ? new UnicodeEncoding(false, true) : new UnicodeEncoding(false, false);

            // UTF-32
            if (normalized == "UTF-32" || normalized == "UTF32")
                return withBom ? new UTF32Encoding(false, true) : new UTF32Encoding(false, false);

            // ANSI Windows default code page (pl. cp1250CE, cp1252 Nyg-E)
            if (normalized == "ANSI")
                return Encoding.Default;

            // Windows code pages (pl: 1250, 1252, stb.)
            if (int.TryParse(normalized, out int codepage))
                return Encoding.GetEncoding(codepage);

            // Fallback: default .NET encoding name pl. UNICODE, Latin1, etc.
            return Encoding.GetEncoding(name);
        }

        private static Encoding CreateEncodingWithFallback(string encodingName, int fallbackCodepage, string replacement)
        {
            Encoding encoding = GetEncoding(encodingName, false);
            // Rebuilds the encoding by code page so it can carry custom fallbacks: bytes that
            // cannot be decoded go to SmartFallback. For example, with UTF-8 input a stray byte
            // 0xE9 is read as é from code page 1250 instead of failing.
            return Encoding.GetEncoding(
                encoding.CodePage,
                new EncoderReplacementFallback(replacement),
                new SmartFallback(fallbackCodepage)
            );
        }

        /// <summary>
        /// Returns one logical record, joining physical lines with '\n' while a quoted field is
        /// still open. ReadLine drops the original line ending, so a CRLF inside a field becomes a
        /// single \n.
        /// </summary>
        private string ReadQuotedLine()
        {
            StringBuilder sb = new StringBuilder();
            bool inQuotes = false;
            bool atFieldStart = true;
            
            // Throwing here is how GetNextRows reports a call made before OpenFile.
            if (streamReader == null) throw new Exception("File not opened");
            
            string line;

            // inQuotes and atFieldStart carry over between physical lines. So a;"b followed by
            // c";d gives the single record a;"b\nc";d.
            while ((line = streamReader.ReadLine()) != null)
            {
                if (sb.Length > 0) sb.Append('\n');
                sb.Append(line); // the actual newline is part of the field

                // Without a wrapper, each physical line is one record.
                if (InputFieldWrapper.Length == 0) break;

                for (int inCharPos = 0; inCharPos < line.Length; inCharPos++)
                {
                    char c = line[inCharPos];

                    // start of a new field
                    if (atFieldStart)
                    {
                        atFieldStart = false;
                        // A quote opens a quoted field only as the first character of a field;
                        // anywhere else outside quotes it is an ordinary character.
                        if (c == InputFieldWrapper[0]) { inQuotes = true; continue; }
                    }

                    if (inQuotes)
                    {
                        // A doubled quote is an escaped quote and keeps the field open; a single
                        // quote closes it.
                        if (c == InputFieldWrapper[0])
                        {
                            // 1st char of a 2 char escape sequence
                            if (inCharPos + 1 < line.Length && line[inCharPos + 1] == InputFieldWrapper[0])
                                inCharPos++; // skip the 2nd char of the escape sequence
                            else
                                inQuotes = false; // 1 char escape sequence
                        }
                    }
                    else
                    {
                        if (c == InputFieldSeparator[0])
                        {
                            atFieldStart = true;
                            inQuotes = false;
                        }
                    }
                }

                // End of the current row
                if (!inQuotes) break;
            }

            // Null means nothing was read and the file has ended. An empty physical line still
            // returns "", and an unclosed quote at end of file returns whatever was collected.
            return sb.Length == 0 && line == null ? null : sb.ToString();
        }

        /// <summary>
        /// Splits one logical record into unescaped fields and always returns at least one. An
        /// empty line gives one empty field, and a; gives a and an empty field.
        /// </summary>
        private List<string> ParseQuotedLine(string line)
        {
            List<string> fields = new List<string>();
            StringBuilder sb = new StringBuilder();

            bool inQuotes = false;
            bool atFieldStart = true;
            // After a closing quote, characters up to the next separator are dropped, so "ab"x;c
            // gives ab and c.
            bool justClosedQuote = false;
            char quote = InputFieldWrapper[0];

            for (int i = 0; i < line.Length; i++)
            {
                char c = line[i];

                if (atFieldStart)
                {
                    if (c == quote)
                    {
                        inQuotes = true;
                        atFieldStart = false;
                        continue;
                    }
                    atFieldStart = false;
                }

                if (justClosedQuote)
                {
                    if (c == InputFieldSeparator[0])
                    {
                        fields.Add(sb.ToString());
                        sb.Clear();

                        atFieldStart = true;
                        inQuotes = false;
                        justClosedQuote = false;
                    }
                    continue;
                }
                else if (c == quote)
                {
                    // Inside quotes, a doubled quote yields one quote. A quote inside an unquoted
                    // field is kept as it is.
                    if (inQuotes && i + 1 < line.Length && line[i + 1] == quote)
                    {
                        sb.Append(quote); // 2 db kell J238"J3434"Y1717
                        i++;
                    }
                    else if (inQuotes)
                    {
                        inQuotes = false;
                        justClosedQuote = true;
                    }
                    else
                    {
                        sb.Append(quote);
                    }

                    continue;
                }

                // Separators inside quotes are field text, not boundaries.
                if (c == InputFieldSeparator[0] && !inQuotes)
                {
                    fields.Add(sb.ToString());
                    sb.Clear();

                    atFieldStart = true;
                    inQuotes = false;
                    justClosedQuote = false;
                    continue;
                }

                sb.Append(c);
            }

            // The last field has no separator after it, so it is added once the loop ends.
            fields.Add(sb.ToString());

            return fields;
        }

        /// <summary>
        /// Quotes a field when it contains the output separator, a double quote, CR or LF, and
        /// doubles any inner quotes, so a"b becomes "a""b". An empty OutputFieldSeparator matches
        /// every value, so every field would then be quoted.
        /// </summary>
        private string EscapeField(string value)
        {
            // CSV szabály: ha elválasztó, idézőjel vagy újsor van benne → idézőjelek között tesszük
            bool needsQuotes =
                value.IndexOf(OutputFieldSeparator) >= 0 ||
                value.IndexOf('"') >= 0 ||
                value.IndexOf('\r') >= 0 ||
                value.IndexOf('\n') >= 0;

            if (needsQuotes)
            {
                // A belső idézőjelet duplázni kell
                value = value.Replace("\"", "\"\"");
                return "\"" + value + "\"";
            }
            else
            {
                return value;
            }
        }
    }

    /// <summary>
    /// Decoder fallback that gives each batch of invalid bytes to a new SmartFallbackBuffer, which
    /// decodes them again in another code page.
    /// </summary>
    internal class SmartFallback : DecoderFallback
    {
        private readonly int _codepage;

        public SmartFallback(int codepage)
        {
            _codepage = codepage;
        }


        public override int MaxCharCount
        {
            get
            {
                // 4 is the length of one \xHH escape, the longest text that a single byte
                // produces.
                return 4;
            }
        }

        public override DecoderFallbackBuffer CreateFallbackBuffer()
        {
            return new SmartFallbackBuffer(_codepage);
        }
    }


    internal class SmartFallbackBuffer : DecoderFallbackBuffer
    {
        private readonly int _codepage;
        private string _replacement = string.Empty;
        private int _index = -1;

        public SmartFallbackBuffer(int codepage)
        {
            _codepage = codepage;
        }

        /// <summary>
        /// Decodes each invalid byte alone in the fallback code page. A byte that decodes to a
        /// control character, or fails, becomes \x plus two uppercase hex digits, so 0xAB gives
        /// \xAB. Returns false for no bytes, meaning no replacement was made.
        /// </summary>
        public override bool Fallback(byte[] bytesUnknown, int index)
        {
            if (bytesUnknown == null || bytesUnknown.Length == 0) return false;

            StringBuilder sb = new StringBuilder();
            // The code page is looked up on every fallback. An unknown code page throws here,
            // outside the per-byte try.
            Encoding fallbackEncoding = Encoding.GetEncoding(_codepage);

            foreach (byte b in bytesUnknown)
            {
                try
                {
                    string ch = fallbackEncoding.GetString(new[] { b });
                    sb.Append(char.IsControl(ch[0]) ? $"\\x{b:X2}" : ch);
                }
                catch
                {
                    sb.Append($"\\x{b:X2}");
                }
            }

            _replacement = sb.ToString();
            // Index 0 starts handing out the replacement through GetNextChar; -1 means no
            // replacement is active.
            _index = 0;
            return true;
        }

        public override char GetNextChar()
        {
            // '\0' tells the decoder that the replacement is used up.
            return _index < 0 || _index >= _replacement.Length ? '\0' : _replacement[_index++];
        }

        public override bool MovePrevious()
        {
            if (_index <= 0) return false;
            _index--;
            return true;
        }

        /// <summary>
        /// Remaining is 0 while no replacement is active; otherwise it counts the characters not
        /// yet read.
        /// </summary>
        public override int Remaining => _index < 0 ? 0 : _replacement.Length - _index;

        /// <summary>
        /// Clears the replacement so that the next Fallback starts fresh.
        /// </summary>
        public override void Reset()
        {
            _replacement = string.Empty;
            _index = -1;
        }
    }
}
