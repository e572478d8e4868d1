/*
 * Tests DocFunc's conversions: HTML to plain text and to RTF, clipboard image capture, URL coding,
 * UTF-8 checking and repair, and delimited-file conversion. Html and Text form a pair: Text is
 * exactly what HtmlToText should give for Html, and the RTF test compares a RichTextBox's reading
 * of the RTF with the same Text. The file tests write their inputs through FileTests.Temp and
 * compare output bytes, so encodings, preambles and line endings are checked exactly.
 */
using System;
using System.IO;
using System.Linq;
using System.Text;
using System.Windows.Forms;
using MainProxy;
using Xunit;

public class DocFuncTests
{
    /// <summary>
    /// Title, style and script content must vanish from the output; the entity, inline tags, list
    /// items, table cells and br exercise the other rules.
    /// </summary>
    private const string Html = "<html><head><title>T</title><style>p{color:red}</style></head><body><h1>Cím</h1>" +
        "<p>Első &amp; <b>vastag ő</b> <i>dőlt</i> <u>alá</u></p><ul><li>a</li><li>b</li></ul>" +
        "<table><tr><td></td><td>1</td><td>2</td></tr></table>x<br>y<script>var z = 1;</script></body></html>";
    /// <summary>
    /// Headings, paragraphs, list items, rows and br each end in CRLF, and every table cell is
    /// preceded by a tab, so the empty first cell leaves "\t1\t2".
    /// </summary>
    private const string Text = "Cím\r\nElső & vastag ő dőlt alá\r\na\r\nb\r\n\t1\t2\r\nx\r\ny\r\n";

    [Fact]
    public void HtmlBecomesPlainText()
    {
        var d = new DocFunc();
        Assert.Equal(Text, d.HtmlToText(Html));
        // Null gives an empty string rather than an exception and records an error.
        Assert.Equal("", d.HtmlToText(null));
        Assert.NotEmpty(d.GetlastError());
    }

    [Fact]
    public void HtmlBecomesRtfWithTheSameTextAndMarks()
    {
        var rtf = new DocFunc().HtmlToRichText(Html);
        Assert.StartsWith(@"{\rtf1", rtf);
        Assert.Contains(@"{\b vastag \u337?}", rtf);
        Assert.Contains(@"{\i d\u337?lt}", rtf);
        Assert.Contains(@"{\ul al\u225?}", rtf);
        using (var box = new RichTextBox { Rtf = rtf })
            Assert.Equal(Text.Replace("\r\n", "\n").TrimEnd('\n'), box.Text.TrimEnd('\n'));
    }

    [Fact]
    public void EmptyClipboardGivesNoImage()
    {
        // Mono's X11 clipboard carries text only: an image put on it does not come back (GetImage gives null).
        Clipboard.Clear();
        // Assert.Empty needs a collection, so clipboard2jpg returns an empty array, not null, when
        // no image is present.
        Assert.Empty(new DocFunc().clipboard2jpg());
    }

    [Fact]
    public void UrlCoding()
    {
        var d = new DocFunc();
        // "+" decodes to a space and the percent bytes decode as UTF-8.
        Assert.Equal("a b ő&", d.UrlDecode("a%20b+%c5%91%26"));
        Assert.Equal("a+b%26%c5%91", d.UrlEncode("a b&ő"));
        // Unlike UrlEncode, this form writes a space as %20 and uses uppercase hex.
        Assert.Equal("a%20b%26%C5%91", d.UrlComponentEncode("a b&ő"));
    }

    [Fact]
    public void Utf8CheckAndRepair()
    {
        var d = new DocFunc();
        var utf8 = FileTests.Temp("u.txt", Encoding.UTF8.GetBytes("árvíz\nőű"));
        // The first line is valid UTF-8 but the second holds two bytes that are not, so the file
        // as a whole fails the check.
        var mixed = FileTests.Temp("m.txt", Encoding.UTF8.GetBytes("árvíz\n").Concat(new byte[] { 0xF5, 0xFB, 0x0A }).ToArray());
        Assert.Equal(1, d.CanFileReadUtf8(utf8));
        Assert.Equal(0, d.CanFileReadUtf8(mixed));
        // The three results are 1 for valid UTF-8, 0 for invalid and -1 when the file cannot be
        // read.
        Assert.Equal(-1, d.CanFileReadUtf8(utf8 + ".missing"));
        Assert.NotEmpty(d.GetlastError());

        Assert.True(d.FixEncodingUtf8File(mixed, mixed + ".out", "?", 0));
        // The invalid line comes out as "őű" rather than as "?" replacements, every line including
        // the last ends with Environment.NewLine, and no preamble is written.
        Assert.Equal(Encoding.UTF8.GetBytes("árvíz" + Environment.NewLine + "őű" + Environment.NewLine), File.ReadAllBytes(mixed + ".out"));
        Assert.False(d.FixEncodingUtf8File(mixed + ".missing", mixed + ".out", "?", 1250));
    }

    [Fact]
    public void DelimitedFileIsConvertedBetweenSeparatorsAndEncodings()
    {
        var d = new DocFunc();
        // Windows-1250 input with a quoted separator, a doubled quote and quoted fields holding
        // CRLF, which must not be taken as record ends.
        var input = FileTests.Temp("in.csv", Encoding.GetEncoding(1250).GetBytes("a;\"b,c\";\"d\"\"e\"\r\n\"f\r\ng\";ő\r\nh;;\"i\r\nj\"\r\n"));
        Assert.True(d.DelimitedFileConverter(input, input + ".out", ";", ",", "1250", 1250, "UTF-8", true, "\n", "?"));
        // UTF-8 with preamble, "," separators and "\n" record ends; fields containing "," or a
        // quote stay quoted, and the CRLF inside quotes becomes "\n".
        Assert.Equal(new UTF8Encoding(true).GetPreamble().Concat(Encoding.UTF8.GetBytes("a,\"b,c\",\"d\"\"e\"\n\"f\ng\",ő\nh,,\"i\nj\"\n")), File.ReadAllBytes(input + ".out"));
        Assert.True(d.DelimitedFileConverter(input, input + ".out", ";", "\t", "ANSI", 1250, "UTF-16", false, "\r\n", "?"));
        // With a tab separator "b,c" no longer needs quotes and loses them, "d""e" keeps its
        // quoting, and the output is UTF-16 little-endian without preamble.
        Assert.Equal(new UnicodeEncoding(false, false).GetBytes("a\tb,c\t\"d\"\"e\"\r\n\"f\ng\"\tő\r\nh\t\t\"i\nj\"\r\n"), File.ReadAllBytes(input + ".out"));
        // A two-character input separator is rejected with false.
        Assert.False(d.DelimitedFileConverter(input, input + ".out", ";;", ",", "1250", 1250, "UTF-8", true, "\n", "?"));
        Assert.NotEmpty(d.GetlastError());
    }
}
