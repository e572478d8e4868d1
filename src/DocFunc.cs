/*
 * Exposes a set of document and text helpers to COM: Spire.Doc conversion of HTML to plain text or
 * RTF, JPEG capture of a clipboard image, URL escaping, a strict UTF-8 check, a UTF-8 repair copy
 * and a delimited-file re-encoder. The file, conversion and clipboard methods catch every
 * exception, store its message in the private LastError property and return a neutral value such
 * as an empty string, an empty array, false or -1. Callers read that message with GetlastError and
 * reset it with ClearError. Only CanFileReadUtf8 clears it by itself, so an old message survives
 * later successes elsewhere. The repair copy and the delimited converter share SmartFallback,
 * which turns undecodable input bytes into visible text instead of aborting the read.
 */
using System;
using System.Collections.Generic;
using System.Drawing.Imaging;
using System.Runtime.InteropServices;
using System.Text;
using System.IO;
using System.Windows.Forms;
using System.Web;

namespace MainProxy
{
    /// <summary>
    /// The Guid is the COM class identity that registered clients look up, so changing it breaks
    /// existing registrations.
    /// </summary>
    [ComVisible(true)]
    [Guid("89439AD1-756F-4f9c-BFB4-18236F63292A")]
    [ClassInterface(ClassInterfaceType.None)]
    public class DocFunc {

        /// <summary>
        /// COM clients can only create the object through a public parameterless constructor.
        /// </summary>
        public DocFunc() { }

        /// <summary>
        /// Parses the HTML with Spire.Doc under transitional XHTML validation, saves the document
        /// as plain text into memory and reads it back as a string. Any failure returns an empty
        /// string after the message is stored. An empty result is therefore ambiguous unless the
        /// caller runs ClearError first and checks GetlastError afterwards.
        /// </summary>
        public string HtmlToText(string html)
        {
            try
            {
                var doc = new Spire.Doc.Document();
                TextReader tr = new StringReader(html);

                doc.LoadHTML(tr, Spire.Doc.Documents.XHTMLValidationType.Transitional);
                var stream = new MemoryStream();
                doc.SaveToStream(stream, Spire.Doc.FileFormat.Txt);
                // Saving leaves the position at the end of the stream, and without this rewind
                // ReadToEnd would return an empty string.
                stream.Position = 0;
                // With no byte order mark in the saved text, StreamReader reads it as UTF-8.
                StreamReader sr = new StreamReader(stream);
                return sr.ReadToEnd();

            }
            catch (Exception ex)
            {
                LastError = ex.Message;
                return "";
            }
        }

        /// <summary>
        /// Runs the same load-and-save pipeline as HtmlToText but saves as RTF, so the returned
        /// string is RTF markup rather than readable text. It uses the same empty-string-on-failure
        /// rule.
        /// </summary>
        public string HtmlToRichText(string html)
        {
            try
            {
                var doc = new Spire.Doc.Document();
                TextReader tr = new StringReader(html);

                doc.LoadHTML(tr, Spire.Doc.Documents.XHTMLValidationType.Transitional);
                var stream = new MemoryStream();
                doc.SaveToStream(stream, Spire.Doc.FileFormat.Rtf);
                stream.Position = 0;
                StreamReader sr = new StreamReader(stream);
                return sr.ReadToEnd();

            }
            catch (Exception ex)
            {
                LastError = ex.Message;
                return "";
            }
        }


        /// <summary>
        /// Returns the message of the most recent caught failure. It returns null before any
        /// failure or after ClearError.
        /// </summary>
        public string GetlastError()
        {
            return LastError;
        }

        public void ClearError()
        {
            LastError = null;
        }

        /// <summary>
        /// Shared error slot, written by each catch block in this class and by ClearError.
        /// Successful calls leave it as it was.
        /// </summary>
        private string LastError { get; set; }




        /// <summary>
        /// Encodes the clipboard image as JPEG bytes. An empty array means either that no image is
        /// on the clipboard, with LastError untouched, or that a failure occurred, with LastError
        /// set. Clipboard access needs a single-threaded apartment thread, and on any other thread
        /// the resulting exception ends in the catch.
        /// </summary>
        public byte[] clipboard2jpg()
        {
            try
            {
                if (Clipboard.ContainsImage())
                {
                    // Both the bitmap and the stream are disposed when the block exits, after
                    // ToArray has copied the bytes out.
                    using (var img = Clipboard.GetImage())
                    using (var ms = new MemoryStream())
                    {
                        img.Save(ms, ImageFormat.Jpeg);
                        return ms.ToArray();
                    }
                }
            }
            catch (Exception ex) { LastError = ex.Message; }

            return new byte[0];
        }



        /// <summary>
        /// HttpUtility.UrlDecode turns %XX sequences and '+' back into characters, reading the
        /// escaped bytes as UTF-8.
        /// </summary>
        public string UrlDecode(string source)
        {

            return HttpUtility.UrlDecode(source);


        }

        /// <summary>
        /// Uses form-style encoding, so "a b&amp;c" becomes "a+b%26c". UrlComponentEncode writes
        /// the space as %20 instead.
        /// </summary>
        public string UrlEncode(string source)
        {

            return HttpUtility.UrlEncode(source);

        }

        /// <summary>
        /// Uses data-string escaping, so "a b&amp;c" becomes "a%20b%26c". Unlike the two
        /// HttpUtility wrappers, Uri.EscapeDataString throws ArgumentNullException on null, and
        /// this method does not catch it.
        /// </summary>
        public string UrlComponentEncode(string source)
        {


            return Uri.EscapeDataString(source);

        }


        /// <summary>
        /// Returns 1 when the file decodes as strict UTF-8 and 0 when an invalid byte sequence is
        /// met. It returns -1 when the file cannot be opened or read, with the message in
        /// LastError. The error slot is cleared first, so after a 1 or a 0 it holds null.
        /// </summary>
        public int CanFileReadUtf8(string filename)
        {


            ClearError();
            // Exception fallbacks make decoding throw DecoderFallbackException at the first
            // invalid sequence instead of silently substituting U+FFFD.
            Encoding noBOMwithFallback = System.Text.Encoding.GetEncoding("utf-8",
                                                        new EncoderExceptionFallback(),
                                                        new DecoderExceptionFallback());

            try
            {
                // Byte order mark detection is on, so a file starting with a UTF-16 or UTF-32 mark
                // is read in that encoding and can also return 1. The last argument only sets the
                // read buffer size.
                using (var reader = new StreamReader(filename, noBOMwithFallback, true, 4092))
                {
                    try
                    {

                        // The budget is ten million characters, not counting line breaks, which
                        // ReadLine strips. Once the budget reaches zero or below the loop stops,
                        // so for larger files a 1 only vouches for the part that was read.
                        var maxCharactersFromFile = 10 * 1000 * 1000;
                        while (!reader.EndOfStream & maxCharactersFromFile > 0)
                        {
                            var line = reader.ReadLine();
                            maxCharactersFromFile -= line.Length;
                        }

                        return 1;

                    }
                    catch (DecoderFallbackException)
                    {
                        // An invalid sequence is the answer to the question rather than an error,
                        // so LastError stays null.
                        return 0;
                    }
                    catch (EncoderFallbackException)
                    {
                        return 0;
                    }
                }
            }
            catch (Exception e)
            {
                LastError = e.Message;
                return (-1);
            }

        }




        // Fix hibás UTF8 beolvasó

        internal class SmartFallback : DecoderFallback
        {
            /// <summary>
            /// Code page used to render each undecodable byte as a single-byte character.
            /// </summary>
            private readonly int _codepage;
            
            public SmartFallback(int codepage)
            {
                _codepage = codepage;
            }
            /// <summary>
            /// Each decoder gets its own buffer, because the buffer holds the replacement text for
            /// the current run of bad bytes.
            /// </summary>
            public override DecoderFallbackBuffer CreateFallbackBuffer()
            {
                return new SmartFallbackBuffer(_codepage);
            }

            public override int MaxCharCount
            {
                get { return 4; }
            }
        }

        /// <summary>
        /// Holds the replacement state for one decoder: Fallback builds the text for a run of bad
        /// bytes, and the decoder then drains it through GetNextChar. _index is -1 while nothing is
        /// pending; otherwise it is the next position in _replacement.
        /// </summary>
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
            /// Returning true tells the decoder that replacement chars are ready. Each unknown byte
            /// is rendered on its own through the fallback code page, never combined with its
            /// neighbours.
            /// </summary>
            public override bool Fallback(byte[] bytesUnknown, int index)
            {
                // There do appear to be cases where we can get called into here with 
                // a null bytes array and a zero length bytes array, in which
                // case we cannot back up the character, so we need to not throw.

                if (bytesUnknown == null || bytesUnknown.Length == 0)
                {
                    return false;
                }

                // So our replacement string will be based on whatever byte was unknown.

                var hex = new StringBuilder();
                // Looked up on every call. An unknown code page number throws here, outside the
                // per-byte try, so the exception leaves the decoder and reaches the caller's
                // catch.
                var fallbackEncoding = Encoding.GetEncoding(_codepage);
                foreach (var b in bytesUnknown)
                {
                    try
                    {
                        var one = fallbackEncoding.GetString(new byte[] { b });
                        // A byte whose single-byte decoding is a control character, or whose
                        // decoding throws, is written as \x plus two uppercase hex digits. For
                        // example, byte 0x9F handled that way becomes the four characters \x9F.
                        // Other bytes appear as the character they decode to.
                        hex.Append(Char.IsControl(one[0]) ? string.Format(@"\x{0:X2}", b) : one);
                    }
                    catch
                    {
                        hex.Append(string.Format(@"\x{0:X2}", b));
                    }
                }

                // Setting _index to 0 arms GetNextChar. One bad byte can yield up to four chars
                // here.
                _replacement = hex.ToString();
                _index = 0;

                return true;
            }

            /// <summary>
            /// Returning the null char tells the decoder the replacement is used up; the same
            /// happens while idle.
            /// </summary>
            public override char GetNextChar()
            {
                if (_index < 0 || _index >= _replacement.Length)
                {
                    return default(char);
                }
                return _replacement[_index++];
            }

            /// <summary>
            /// Steps back one char so the decoder can read it again. It fails at the start of the
            /// replacement or while idle.
            /// </summary>
            public override bool MovePrevious()
            {
                if (_index <= 0)
                {
                    return false;
                }
                _index--;
                return true;
            }

            /// <summary>
            /// Chars still to hand out, or 0 while idle.
            /// </summary>
            public override int Remaining
            {
                get
                {
                    if (_index < 0)
                    {
                        return 0;
                    }
                    return _replacement.Length - _index;
                }
            }

            /// <summary>
            /// Drops any pending replacement so a reused buffer starts idle.
            /// </summary>
            public override void Reset()
            {
                _replacement = string.Empty;
                _index = -1;
            }
        }



        /// <summary>
        /// Copies infile to outfile as UTF-8 without a byte order mark. It decodes the input as
        /// UTF-8 and turns every invalid byte into text through SmartFallback with tryCodepage, so
        /// stray single-byte characters come out as valid UTF-8. Line endings become the writer's
        /// default newline, because lines pass through ReadLine and WriteLine. outfile is created
        /// before reading starts, so a failure midway leaves it partly written and returns false
        /// with LastError set.
        /// </summary>
        public bool FixEncodingUtf8File(string infile, string outfile, string Replacement, int tryCodepage)
        {
            try
            {
                // Zero means no code page was given and selects 1250.
                if (tryCodepage == 0) tryCodepage = 1250; // ANSI alapértelmezett

                // This is the UTF-8 code page 65001; its decoder fallback is what rewrites bad
                // input bytes while reading.
                Encoding enc8 = Encoding.GetEncoding(65001,          // Replace invalid sequences.
            new EncoderReplacementFallback(Replacement),

                    new SmartFallback(tryCodepage)

      
            );


                // Counts output lines containing the \x marker, which also matches lines that
                // already held that text in the input.
                int nl = 0;
                using (var fileStream = new FileStream(infile, FileMode.Open, FileAccess.Read))
                    using (var reader = new StreamReader(fileStream, enc8))
                        using (StreamWriter outputFile = new StreamWriter(outfile, false, new UTF8Encoding(false)))
                        {

                            string line;
                            while ((line = reader.ReadLine()) != null)
                            {
                                outputFile.WriteLine(line);
                                if (line.Contains(@"\x"))
                                {
                                    nl++;
                                }
                            }

                        }




                    return true;
            }
            catch (Exception ex)
            {
                LastError = ex.Message;
                return false;
            }

        }


        /// <summary>
        /// COM-facing wrapper. The separators arrive as strings and must be exactly one character
        /// each: ";" works, while ";;" or an empty string makes char.Parse throw, which is reported
        /// as false with LastError set. All other arguments pass straight to
        /// delimitedFileConverter.Convert.
        /// </summary>
        public bool DelimitedFileConverter(
            string inputPath,
            string outputPath,
            string inputSeparator,
            string outputSeparator,
            string inputEncodingName,
            int inputFallbackCodepage,
            string outputEncodingName,
            bool includeBom,
            string newline,
            string invalidCharReplacement)
        {
            try
            {
                delimitedFileConverter dfc = new delimitedFileConverter();
                dfc.Convert(inputPath, outputPath, char.Parse(inputSeparator), char.Parse(outputSeparator), inputEncodingName, inputFallbackCodepage, outputEncodingName, includeBom, newline, invalidCharReplacement);
                return true;
            }
            catch (Exception ex)
            {
                LastError = ex.Message;
                return false;
            }

        }


        /// <summary>
        /// Re-encodes a delimited text file record by record, changing separator, encoding and line
        /// ending while keeping quoted fields intact.
        /// </summary>
        class delimitedFileConverter
        {


            /// <summary>
            /// Reads logical records with ReadQuotedLine, which may span several physical lines,
            /// and splits them with ParseQuotedLine. It writes each field through EscapeCsv,
            /// followed by the caller's newline string, including after the last record. Invalid
            /// input bytes are rewritten by SmartFallback rather than stopping the run. Null
            /// arguments throw before any file is touched, but the output file is created before
            /// the first record is read.
            /// </summary>
            public void Convert(
                string inputPath,
                string outputPath,
                char inputSeparator,
                char outputSeparator,
                string inputEncodingName,
                int inputFallbackCodepage,
                string outputEncodingName,
                bool includeBom,
                string newline,
                string invalidReplacement)
            {
                if (inputPath == null) { throw new ArgumentNullException("inputPath"); }
                if (outputPath == null) { throw new ArgumentNullException("outputPath"); }
                if (inputEncodingName == null) { throw new ArgumentNullException("inputEncodingName"); }
                if (outputEncodingName == null) { throw new ArgumentNullException("outputEncodingName"); }
                if (newline == null) { throw new ArgumentNullException("newline"); }
                if (invalidReplacement == null) { throw new ArgumentNullException("invalidReplacement"); }

                // On the input side, undecodable bytes become text rendered through
                // inputFallbackCodepage.
                var inputEncoding = CreateEncodingWithFallback(inputEncodingName, inputFallbackCodepage, invalidReplacement);
                // includeBom only matters for the output writer, and only the UTF variants from
                // GetEncoding honour it.
                var outputEncoding = GetEncoding(outputEncodingName, includeBom);

                // StreamReader(Stream, Encoding) also detects a leading byte order mark and
                // switches to the encoding it names.
                using (var fileStream = new FileStream(inputPath, FileMode.Open, FileAccess.Read, FileShare.Read))
                    using (var inputStream = new StreamReader(fileStream, inputEncoding))
                        using (var outputStream = new StreamWriter(outputPath, false, outputEncoding)) {

                            string inputLine;
                            while ((inputLine = ReadQuotedLine(inputStream, inputSeparator)) != null)
                            {
                                var cols = ParseQuotedLine(inputLine, inputSeparator);

                                // The separator goes between fields only, so a record with n
                                // fields gets n-1 separators.
                                for (int colsIndex = 0; colsIndex < cols.Count; colsIndex++)
                                {
                                    if (colsIndex > 0) { outputStream.Write(outputSeparator); }
                                  
                                    outputStream.Write(EscapeCsv(cols[colsIndex],outputSeparator));
                                }
                                outputStream.Write(newline);
                            }
                        }
            }

            /// <summary>
            /// Resolves a user-supplied encoding name after trimming and upper-casing it. The
            /// UTF-8, UTF-16/UNICODE and UTF-32 aliases give little-endian encoders that honour
            /// withBom, and ANSI maps to Encoding.Default. A number such as "1252" is taken as a
            /// code page. Any other name goes to Encoding.GetEncoding, which throws for unknown
            /// names.
            /// </summary>
            private static Encoding GetEncoding(string name, bool withBom)
            {
                var nameTrimmed = name.Trim().ToUpperInvariant();
                if (nameTrimmed == "UTF-8" || nameTrimmed == "UTF8")
                {
                    return withBom ? new UTF8Encoding(true) : new UTF8Encoding(false);
                }
                else if (nameTrimmed == "UTF-16" || nameTrimmed == "UTF16" || nameTrimmed == "UNICODE")
                {
                    return withBom ? new UnicodeEncoding(bigEndian: false, byteOrderMark: true) : new UnicodeEncoding(bigEndian: false, byteOrderMark: false);
                }
                else if (nameTrimmed == "UTF-32" || nameTrimmed == "UTF32")
                {
                    return withBom ? new UTF32Encoding(bigEndian: false, byteOrderMark: true) : new UTF32Encoding(bigEndian: false, byteOrderMark: false);
                }
                else if (nameTrimmed == "ANSI")
                {
                    return Encoding.Default;
                }
                else
                {
                    var codePage = 0;
                    if (int.TryParse(nameTrimmed, out codePage))
                    {
                        return Encoding.GetEncoding(codePage);
                    }

                    // Passes the original string rather than the trimmed upper-case one, so
                    // surrounding spaces reach Encoding.GetEncoding here.
                    return Encoding.GetEncoding(name);
                }
            }

            /// <summary>
            /// Keeps only the code page of the resolved encoding, so any BOM setting is dropped. It
            /// rebuilds the encoding with a replacement encoder fallback and with SmartFallback for
            /// decoding.
            /// </summary>
            private static Encoding CreateEncodingWithFallback(string encodingName, int fallbackCodepage, string replacement)
            {
                return Encoding.GetEncoding(
                    GetEncoding(encodingName, false).CodePage,
                    new EncoderReplacementFallback(replacement),
                    new SmartFallback(fallbackCodepage)
                );
            }

            /// <summary>
            /// Returns one logical record: physical lines are joined with "\n" while a quoted field
            /// is still open, so a field that holds line breaks stays in one record. A quote opens
            /// a field only when it is the field's first character, and inside quotes a doubled
            /// quote is data. Returns null only at end of file when nothing was read. An empty
            /// physical line comes back as an empty record, and an unclosed quote collects the rest
            /// of the file.
            /// </summary>
            private static string ReadQuotedLine(TextReader reader, char separator)
            {
                var line = new StringBuilder();
                string lastReadLine;
                var inQuotes = false;
                var firstChar = true;

                // For example, with separator ',', the lines "x and y",z become the single record
                // "x\ny",z. The first line ends inside quotes, and the second closes them at the
                // quote before the comma.
                while ((lastReadLine = reader.ReadLine()) != null)
                {
                    if (line.Length > 0)
                    {
                        line.Append("\n");
                    }
                    line.Append(lastReadLine);

                    for (var i = 0; i < lastReadLine.Length; i++)
                    {
                        var value = lastReadLine[i];
                        // firstChar and inQuotes carry over from one physical line to the next,
                        // which is what lets a quoted field continue across lines.
                        if (firstChar)
                        {
                            if (value == '"')
                            {
                                inQuotes = true;
                            }

                            // an empty field: the next character starts a field too
                            firstChar = value == separator;
                        }
                        else if (inQuotes)
                        {
                            if (value == '"')
                            {
                                if (i + 1 < lastReadLine.Length && lastReadLine[i + 1] == '"')
                                {
                                    // An encoded double-quote
                                    i++;
                                }
                                else
                                {
                                    // The ending double-quote
                                    inQuotes = false;
                                }
                            }
                        }
                        else
                        {
                            // Outside quotes a separator starts a new field, whose first char may
                            // open quotes again.
                            if (value == separator)
                            {
                                firstChar = true;
                                inQuotes = false;
                            }
                        }
                    }

                    // The record is complete unless a quote is still open.
                    if (!inQuotes)
                    {
                        break;
                    }
                }

                if (line.Length == 0 && lastReadLine == null)
                {
                    // No characters have been read and no lines could be read -> end of file
                    return null;
                }

                return line.ToString();
            }

            /// <summary>
            /// Splits one record into fields. A leading quote marks a quoted field: its enclosing
            /// quotes are dropped, doubled quotes inside become one, and after the closing quote
            /// everything up to the next separator is skipped. Quotes inside an unquoted field are
            /// kept as data. For example, "a""b"x,c yields a"b, with the x discarded, and then c.
            /// </summary>
            private static List<string> ParseQuotedLine(string line, char separator)
            {
                var cols = new List<string>();
                var colBuilder = new StringBuilder();
                var inQuotes = false;
                var first = true;
                // Set once a quoted field closes; from then until the next separator, chars are
                // ignored.
                var hasSeparator = false;

                for (var i = 0; i < line.Length; i++)
                {
                    var value = line[i];

                    if (first)
                    {
                        if (value == '"')
                        {
                            inQuotes = true;
                            first = false;
                            continue;
                        }

                        first = false;
                    }

                    if (hasSeparator)
                    {
                        if (value == separator)
                        {
                            cols.Add(colBuilder.ToString());
                            colBuilder.Clear();
                            first = true;
                            inQuotes = false;
                            hasSeparator = false;
                        }
                    }
                    else if (value == '"')
                    {
                        if (inQuotes && i + 1 < line.Length && (line[i + 1] == '"'))
                        {
                            colBuilder.Append('"');
                            i++;
                        }
                        else if (inQuotes)
                        {
                            inQuotes = false;
                            hasSeparator = true;
                        }
                        else
                        {
                            colBuilder.Append('"');
                        }
                    }
                    else if (value == separator && !inQuotes)
                    {
                        cols.Add(colBuilder.ToString());
                        colBuilder.Clear();
                        first = true;
                        inQuotes = false;
                        hasSeparator = false;
                    }
                    else
                    {
                        colBuilder.Append(value);
                    }
                }

                // The last field is always added, so an empty record gives one empty field and a
                // trailing separator gives a trailing empty field.
                cols.Add(colBuilder.ToString());
                return cols;
            }

            /// <summary>
            /// Quotes a field only when the output needs it: when it holds the output separator, a
            /// quote, CR or LF. Inner quotes are doubled, so a"b becomes "a""b". Plain fields pass
            /// through unchanged.
            /// </summary>
            private static string EscapeCsv(string value, char separator)
            {
                if (value.IndexOf(separator) >= 0
                    || value.IndexOf('"') >= 0
                    || value.IndexOf('\r') >= 0
                    || value.IndexOf('\n') >= 0)
                {
                    value = value.Replace("\"", "\"\"");
                    return "\"" + value + "\"";
                }
                return value;
            }
        }

    }

}
