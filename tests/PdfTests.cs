/*
 * Builds small PDFs with PdfSharp and checks MainPDFFunc's text extraction and attachment handling
 * on them. MakePdf mixes a WinAnsi font, an Identity-H font and a hand-made Type1 font with a
 * /Differences array, so extraction meets each way of mapping codes to text. Attachments are
 * counted by the external pdfdetach tool, whose list Detached returns.
 */
using System.Diagnostics;
using System.IO;
using System.Text;
using MainProxy;
using PdfSharp.Drawing;
using PdfSharp.Fonts;
using PdfSharp.Pdf;
using Xunit;

public class PdfTests
{
    /// <summary>
    /// Maps every family, weight and style to one DejaVu Sans face read from a fixed system path,
    /// so the tests need that font file present.
    /// </summary>
    private class DejaVu : IFontResolver
    {
        public FontResolverInfo ResolveTypeface(string familyName, bool bold, bool italic) => new FontResolverInfo("DejaVuSans");
        public byte[] GetFont(string faceName) => File.ReadAllBytes("/usr/share/fonts/truetype/dejavu/DejaVuSans.ttf");
    }

    /// <summary>
    /// Set once in the static constructor, before any XFont is created, because PdfSharp resolves
    /// fonts through this global setting.
    /// </summary>
    static PdfTests() { GlobalFontSettings.FontResolver = new DejaVu(); }

    // Two pages: a simple (WinAnsi) font and a composite (Identity-H with ToUnicode) one.
    private static string MakePdf(bool emptyNameTree = false)
    {
        var doc = new PdfDocument();
        var options = new[] { new XPdfFontOptions(PdfFontEncoding.WinAnsi), new XPdfFontOptions(PdfFontEncoding.Unicode) };
        using (var g = XGraphics.FromPdfPage(doc.AddPage()))
        {
            g.DrawString("Hello world", new XFont("DejaVu", 12, XFontStyleEx.Regular, options[0]), XBrushes.Black, 50, 50);
            g.DrawString("Árvíztűrő tükörfúrógép", new XFont("DejaVu", 12, XFontStyleEx.Regular, options[1]), XBrushes.Black, 50, 80);
        }
        using (var g = XGraphics.FromPdfPage(doc.AddPage()))
            g.DrawString("Második oldal", new XFont("DejaVu", 10, XFontStyleEx.Regular, options[1]), XBrushes.Black, 50, 50);
        // and a simple font whose /Differences name ő ű Ő, with no ToUnicode map
        var font = new PdfDictionary(doc);
        font.Elements["/Subtype"] = new PdfName("/Type1");
        font.Elements["/BaseFont"] = new PdfName("/Helvetica");
        font.Elements["/Encoding"] = new PdfDictionary(doc);
        ((PdfDictionary)font.Elements["/Encoding"]).Elements["/Differences"] = new PdfArray(doc, new PdfInteger(128), new PdfName("/odblacute"), new PdfName("/udblacute"), new PdfName("/uni0150"));
        // Registered as /FD in page 2's resources so the appended content stream can select it by
        // that name.
        doc.Pages[1].Resources.Elements.GetDictionary("/Font").Elements["/FD"] = font;
        // Bytes 80, 81 and 82 are codes 128 to 130 and take their glyph names from /Differences,
        // while 41 keeps the standard code for A. This gives the trailing őűŐA that
        // TextOfEveryPage expects.
        doc.Pages[1].Contents.AppendContent().CreateStream(Encoding.ASCII.GetBytes("BT /FD 10 Tf 50 100 Td <80818241> Tj ET"));
        // An /EmbeddedFiles name tree with an empty /Names array gives a document with the
        // structure but no attachment, for the -1 case.
        if (emptyNameTree)
        {
            var names = new PdfDictionary(doc);
            names.Elements["/EmbeddedFiles"] = new PdfDictionary(doc);
            ((PdfDictionary)names.Elements["/EmbeddedFiles"]).Elements["/Names"] = new PdfArray(doc);
            doc.Internals.Catalog.Elements["/Names"] = names;
        }
        var path = FileTests.Temp("doc.pdf", null);
        doc.Save(path);
        return path;
    }

    private static string Detached(string pdf)
    {
        var p = Process.Start(new ProcessStartInfo("pdfdetach", "-list " + pdf) { UseShellExecute = false, RedirectStandardOutput = true });
        // Carriage returns are dropped so the expected lists can be written with \n alone.
        return p.StandardOutput.ReadToEnd().Replace("\r", "");
    }

    [Fact]
    public void TextOfEveryPage()
    {
        var pdf = new MainPDFFunc();
        string text = null, err = null;
        Assert.True(pdf.TEXTFromPDF(MakePdf(), ref text, ref err));
        Assert.Equal("Hello world\r\nÁrvíztűrő tükörfúrógép\r\nMásodik oldal\r\nőűŐA", text);
        Assert.False(pdf.TEXTFromPDF("/nonexistent.pdf", ref text, ref err));
        Assert.Contains("FileNotFound", err);
    }

    [Fact]
    public void XmlIsAttachedAndReadBack()
    {
        var pdf = new MainPDFFunc();
        var path = MakePdf();
        string xml = null, err = null;
        // XMLFromPDF returns 0 before anything is attached and 1 after; further down it returns -1
        // when the name tree is empty.
        Assert.Equal(0, pdf.XMLFromPDF(path, ref xml, ref err));
        Assert.True(pdf.XmlToPDF(path, "<számla>őű</számla>", "szamla.xml", "Számla", ref err));
        Assert.Equal(1, pdf.XMLFromPDF(path, ref xml, ref err));
        Assert.Equal("<számla>őű</számla>", xml);
        // poppler lists the name tree entry and the page's annotation, by the file name given to the FileSpec
        Assert.Equal("2 embedded files\n1: Számla\n2: Számla\n", Detached(path));

        Assert.Equal(-1, pdf.XMLFromPDF(MakePdf(emptyNameTree: true), ref xml, ref err));
        Assert.Contains("A számla nem tartalmaz csatolt fájlt!", err);
    }

    [Fact]
    public void FilesAndBytesAreAttached()
    {
        var pdf = new MainPDFFunc();
        var path = MakePdf();
        var attachment = FileTests.Temp("adat.txt", Encoding.UTF8.GetBytes("adat"));
        string err = null, xml = null;
        Assert.True(pdf.AttachToPDF(path, attachment, path + ".new.pdf", "Adat", ref err));
        Assert.Equal("2 embedded files\n1: Adat\n2: Adat\n", Detached(path + ".new.pdf"));
        // An output path equal to the input rewrites the document in place, so the later calls see
        // the attachment.
        Assert.True(pdf.AttachToPDF(path, attachment, path, "Adat", ref err));
        // XMLFromPDF returns the attachment's text even though it is not XML.
        Assert.Equal(1, pdf.XMLFromPDF(path, ref xml, ref err));
        Assert.Equal("adat", xml);

        var content = File.ReadAllBytes(path);
        var bytes = Encoding.UTF8.GetBytes("<a>ő</a>");
        Assert.True(pdf.AttachToPDFContent(ref content, ref bytes, "a.xml", "A", ref err));
        File.WriteAllBytes(path + ".bytes.pdf", content);
        // The in-place file already listed two entries and the byte-array call adds two more;
        // Contains checks only the start of the list.
        Assert.Contains("4 embedded files\n1: Adat\n2: A\n", Detached(path + ".bytes.pdf"));

        // A text file given as the source PDF makes the call fail with a message.
        Assert.False(pdf.AttachToPDF(attachment, attachment, path + ".bad.pdf", "Adat", ref err));
        Assert.NotEmpty(err);
    }
}
