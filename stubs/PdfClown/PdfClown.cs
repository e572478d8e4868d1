// Stand-in for the PDF Clown library (org.pdfclown.*), which no registry here serves: only the types and
// members that MainPDFFunc names. PDF reading and writing are handed on to PDFsharp; the embedded-files
// name tree, file specifications, file-attachment annotations, the content scanner and font decoding
// (simple fonts by their encoding and its differences, composite fonts by their ToUnicode map) are done here over its objects.
using System;
using System.Collections;
using System.Collections.Generic;
using RectangleF = System.Drawing.RectangleF;
using System.Globalization;
using System.Linq;
using System.Text;
using System.Text.RegularExpressions;
using PdfSharp.Pdf;
using PdfSharp.Pdf.Advanced;
using PdfSharp.Pdf.Content;
using PdfSharp.Pdf.Content.Objects;
using PdfSharp.Pdf.IO;
using org.pdfclown.documents;
using org.pdfclown.documents.contents.fonts;
using org.pdfclown.documents.contents.objects;
using org.pdfclown.documents.fileSpecs;
using org.pdfclown.objects;
using PdfString = org.pdfclown.objects.PdfString;

namespace org.pdfclown.bytes
{
    public interface IInputStream : IDisposable { }

    // A byte buffer read from a .NET stream; a PDF file opened on it is saved back into it.
    public class Stream : IInputStream
    {
        internal System.IO.MemoryStream Buffer = new System.IO.MemoryStream();

        public Stream(System.IO.Stream stream) { stream.CopyTo(Buffer); }

        public byte[] ToByteArray() => Buffer.ToArray();

        public void Dispose() { }
    }
}

namespace org.pdfclown.files
{
    public enum SerializationModeEnum { Standard }

    public class File : IDisposable
    {
        private readonly string path;
        private readonly bytes.Stream stream;

        public File(string path) : this(System.IO.File.ReadAllBytes(path)) { this.path = path; }

        public File(bytes.Stream stream) : this(stream.ToByteArray()) { this.stream = stream; }

        private File(byte[] data) { Document = new Document(PdfReader.Open(new System.IO.MemoryStream(data), PdfDocumentOpenMode.Modify)); }

        public Document Document { get; }

        public void Save(SerializationModeEnum mode)
        {
            var output = new System.IO.MemoryStream();
            Document.Pdf.Save(output, false);
            // The saved file replaces only this stub's in-memory copy, and the .NET stream given
            // to bytes.Stream is not written. PDF Clown writes a stream-based file back through
            // that stream. Here the caller reads the result with ToByteArray.
            if (stream != null) stream.Buffer = output;
            else System.IO.File.WriteAllBytes(path, output.ToArray());
        }

        public void Dispose() => Document.Pdf.Dispose();
    }
}

namespace org.pdfclown.objects
{
    public class PdfDirectObject
    {
        internal readonly PdfDictionary Dictionary;
        internal PdfDirectObject(PdfDictionary dictionary) { Dictionary = dictionary; }
    }

    public class PdfString
    {
        internal readonly string Value;
        public PdfString(string value) { Value = value; }
    }

    public class Buffer
    {
        private readonly byte[] data;
        internal Buffer(byte[] data) { this.data = data; }
        public int Length => data.Length;
        public void Read(byte[] target) => Array.Copy(data, target, Math.Min(data.Length, target.Length));
    }

    public class PdfStream
    {
        internal PdfStream(PdfDictionary dictionary) { Body = new Buffer(dictionary.Stream.UnfilteredValue); }
        public Buffer Body { get; }
    }
}

namespace org.pdfclown.documents
{
    public class Document
    {
        internal readonly PdfDocument Pdf;
        internal Document(PdfDocument pdf) { Pdf = pdf; }

        public IList<Page> Pages => Pdf.Pages.Cast<PdfPage>().Select(p => new Page(this, p)).ToList();

        public Names Names
        {
            get { var names = Pdf.Internals.Catalog.Elements.GetDictionary("/Names"); return names == null ? null : new Names(names); }
            set { Pdf.Internals.Catalog.Elements["/Names"] = value.Dictionary; }
        }

        internal PdfDictionary Register(PdfDictionary dictionary)
        {
            Pdf.Internals.AddObject(dictionary);
            return dictionary;
        }
    }

    public class Page
    {
        internal readonly Document Document;
        internal readonly PdfPage Pdf;
        internal Page(Document document, PdfPage pdf) { Document = document; Pdf = pdf; }
    }

    public class Names
    {
        internal readonly PdfDictionary Dictionary;
        public Names(Document document) : this(new PdfDictionary(document.Pdf)) { }
        internal Names(PdfDictionary dictionary) { Dictionary = dictionary; }

        public NamedEmbeddedFiles EmbeddedFiles
        {
            get { var tree = Dictionary.Elements.GetDictionary("/EmbeddedFiles"); return tree == null ? null : new NamedEmbeddedFiles(tree); }
            set { Dictionary.Elements["/EmbeddedFiles"] = value.Tree; }
        }
    }

    // The name tree of embedded files: pairs of names and file specifications, in leaves under /Kids.
    public class NamedEmbeddedFiles : IEnumerable<KeyValuePair<PdfString, FileSpec>>
    {
        internal readonly PdfDictionary Tree;
        public NamedEmbeddedFiles(Document document) : this(new PdfDictionary(document.Pdf)) { Tree.Elements["/Names"] = new PdfArray(document.Pdf); }
        internal NamedEmbeddedFiles(PdfDictionary tree) { Tree = tree; }

        public int Count => this.Count();

        public void Add(PdfString key, FileSpec value)
        {
            var names = Tree.Elements.GetArray("/Names");
            if (names == null) Tree.Elements["/Names"] = names = new PdfArray(Tree.Owner);
            int at = 0;
            while (at < names.Elements.Count && string.CompareOrdinal(names.Elements.GetString(at), key.Value) < 0) at += 2;
            names.Elements.Insert(at, new PdfSharp.Pdf.PdfString(key.Value));
            names.Elements.Insert(at + 1, value.Dictionary.Reference);
        }

        public IEnumerator<KeyValuePair<PdfString, FileSpec>> GetEnumerator() => Pairs(Tree).GetEnumerator();

        IEnumerator IEnumerable.GetEnumerator() => GetEnumerator();

        private static IEnumerable<KeyValuePair<PdfString, FileSpec>> Pairs(PdfDictionary node)
        {
            var names = node.Elements.GetArray("/Names");
            for (int i = 0; names != null && i + 1 < names.Elements.Count; i += 2)
                yield return new KeyValuePair<PdfString, FileSpec>(new PdfString(names.Elements.GetString(i)), new FileSpec(names.Elements.GetDictionary(i + 1)));
            var kids = node.Elements.GetArray("/Kids");
            for (int i = 0; kids != null && i < kids.Elements.Count; i++)
                foreach (var pair in Pairs(kids.Elements.GetDictionary(i)))
                    yield return pair;
        }
    }
}

namespace org.pdfclown.documents.fileSpecs
{
    public class EmbeddedFile
    {
        internal readonly PdfDictionary Dictionary;
        internal EmbeddedFile(PdfDictionary dictionary) { Dictionary = dictionary; }

        public EmbeddedFile(Document document, bytes.IInputStream data) : this(document.Register(new PdfDictionary(document.Pdf)))
        {
            byte[] content = ((bytes.Stream)data).ToByteArray();
            Dictionary.Elements["/Type"] = new PdfName("/EmbeddedFile");
            Dictionary.Elements["/Params"] = new PdfDictionary(document.Pdf);
            Dictionary.Elements.GetDictionary("/Params").Elements["/Size"] = new PdfInteger(content.Length);
            Dictionary.CreateStream(content);
        }

        public static EmbeddedFile Get(Document document, string path)
        {
            using (var data = new bytes.Stream(System.IO.File.OpenRead(path)))
                return new EmbeddedFile(document, data);
        }

        public PdfStream BaseDataObject => new PdfStream(Dictionary);
    }

    public class FileSpec
    {
        internal readonly PdfDictionary Dictionary;
        internal FileSpec(PdfDictionary dictionary) { Dictionary = dictionary; }

        public FileSpec(EmbeddedFile embeddedFile, string filename) : this(new PdfDictionary())
        {
            var document = (PdfDocument)embeddedFile.Dictionary.Owner;
            document.Internals.AddObject(Dictionary);
            Dictionary.Elements["/Type"] = new PdfName("/Filespec");
            Dictionary.Elements["/F"] = new PdfSharp.Pdf.PdfString(filename);
            Dictionary.Elements["/UF"] = new PdfSharp.Pdf.PdfString(filename, PdfStringEncoding.Unicode);
            var ef = new PdfDictionary(document);
            ef.Elements["/F"] = embeddedFile.Dictionary.Reference;
            Dictionary.Elements["/EF"] = ef;
        }

        public string Description { set => Dictionary.Elements["/Desc"] = new PdfSharp.Pdf.PdfString(value, PdfStringEncoding.Unicode); }

        public EmbeddedFile EmbeddedFile => new EmbeddedFile(Dictionary.Elements.GetDictionary("/EF").Elements.GetDictionary("/F"));

        public PdfDirectObject BaseObject => new PdfDirectObject(Dictionary);
    }
}

namespace org.pdfclown.documents.interaction.annotations
{
    public class FileAttachment
    {
        public enum IconTypeEnum { PushPin }

        private readonly PdfDictionary dictionary;

        public FileAttachment(PdfDirectObject baseObject) { dictionary = baseObject.Dictionary; }

        public FileAttachment(Page page, RectangleF box, FileSpec fileSpec)
        {
            dictionary = page.Document.Register(new PdfDictionary(page.Document.Pdf));
            dictionary.Elements["/Type"] = new PdfName("/Annot");
            dictionary.Elements["/Subtype"] = new PdfName("/FileAttachment");
            // The four numbers are written to /Rect exactly as given. PDF Clown treats an
            // annotation box as measured from the page's top-left corner and turns it into PDF's
            // bottom-up coordinates.
            dictionary.Elements["/Rect"] = new PdfArray(page.Document.Pdf, new PdfReal(box.Left), new PdfReal(box.Top), new PdfReal(box.Right), new PdfReal(box.Bottom));
            dictionary.Elements["/FS"] = fileSpec.Dictionary.Reference;
            dictionary.Elements["/P"] = page.Pdf.Reference;
            var annots = page.Pdf.Elements.GetArray("/Annots");
            if (annots == null) page.Pdf.Elements["/Annots"] = annots = new PdfArray(page.Document.Pdf);
            annots.Elements.Add(dictionary.Reference);
        }

        public string Name { set => dictionary.Elements["/NM"] = new PdfSharp.Pdf.PdfString(value, PdfStringEncoding.Unicode); }
        public DateTime ModificationDate { set => dictionary.Elements["/M"] = new PdfDate(value); }
        public string Text { set => dictionary.Elements["/Contents"] = new PdfSharp.Pdf.PdfString(value, PdfStringEncoding.Unicode); }
        public IconTypeEnum IconType { set => dictionary.Elements["/Name"] = new PdfName("/" + value); }
    }
}

namespace org.pdfclown.documents.contents.objects
{
    public abstract class ContentObject { }

    // A composite object: BT..ET is Text, q..Q a local graphics state.
    public class ContainerObject : ContentObject
    {
        internal readonly List<ContentObject> Objects = new List<ContentObject>();
    }

    public class Text : ContainerObject { }

    public class ShowText : ContentObject
    {
        internal ShowText(byte[] text) { Text = text; }
        public byte[] Text { get; }
    }

    internal class SetFont : ContentObject
    {
        internal readonly string Name;
        internal SetFont(string name) { Name = name; }
    }
}

namespace org.pdfclown.documents.contents.fonts
{
    public class Font
    {
        private readonly Dictionary<int, string> toUnicode = new Dictionary<int, string>();
        private readonly int codeLength = 1;
        private readonly Encoding encoding = Encoding.GetEncoding(1252);

        internal Font(PdfDictionary font)
        {
            if (font.Elements.GetName("/Subtype") == "/Type0") codeLength = 2;
            // /Encoding is a name, or a dictionary of a /BaseEncoding and /Differences: codes that name their glyphs
            var encodingDictionary = font.Elements.GetObject("/Encoding") as PdfDictionary;
            string baseEncoding = encodingDictionary != null ? encodingDictionary.Elements.GetName("/BaseEncoding") : font.Elements.GetName("/Encoding");
            if (baseEncoding == "/MacRomanEncoding") encoding = Encoding.GetEncoding(10000);
            int next = 0;
            foreach (var item in encodingDictionary?.Elements.GetArray("/Differences")?.Elements ?? Enumerable.Empty<PdfItem>())
                if (item is PdfInteger code) next = code.Value;
                else if (item is PdfName glyph) toUnicode[next++] = UglyToad.PdfPig.Fonts.GlyphList.AdobeGlyphList.NameToUnicode(glyph.Value.Substring(1));
            var cmap = font.Elements.GetDictionary("/ToUnicode");
            if (cmap == null) return;
            string text = Encoding.ASCII.GetString(cmap.Stream.UnfilteredValue);
            string hex = "<([0-9A-Fa-f]+)>";
            foreach (Match section in Regex.Matches(text, @"beginbfchar(.*?)endbfchar", RegexOptions.Singleline))
                foreach (Match m in Regex.Matches(section.Groups[1].Value, hex + @"\s*" + hex))
                    toUnicode[Hex(m.Groups[1].Value)] = Utf16(m.Groups[2].Value);
            foreach (Match section in Regex.Matches(text, @"beginbfrange(.*?)endbfrange", RegexOptions.Singleline))
                foreach (Match m in Regex.Matches(section.Groups[1].Value, hex + @"\s*" + hex + @"\s*(<[0-9A-Fa-f]+>|\[[^\]]*\])"))
                {
                    int low = Hex(m.Groups[1].Value), high = Hex(m.Groups[2].Value);
                    var targets = Regex.Matches(m.Groups[3].Value, hex).Cast<Match>().Select(t => t.Groups[1].Value).ToList();
                    for (int code = low; code <= high; code++)
                        toUnicode[code] = targets.Count > 1 ? Utf16(targets[code - low])
                            : char.ConvertFromUtf32(Hex(targets[0].Substring(Math.Max(0, targets[0].Length - 4))) + code - low);
                }
        }

        private static int Hex(string value) => int.Parse(value, NumberStyles.HexNumber);

        private static string Utf16(string hex) => Encoding.BigEndianUnicode.GetString(Enumerable.Range(0, hex.Length / 2).Select(i => Convert.ToByte(hex.Substring(i * 2, 2), 16)).ToArray());

        public string Decode(byte[] code)
        {
            var text = new StringBuilder();
            for (int i = 0; i + codeLength <= code.Length; i += codeLength)
            {
                int value = codeLength == 2 ? code[i] << 8 | code[i + 1] : code[i];
                text.Append(toUnicode.TryGetValue(value, out string unicode) ? unicode : codeLength == 2 ? ((char)value).ToString() : encoding.GetString(code, i, 1));
            }
            return text.ToString();
        }
    }
}

namespace org.pdfclown.documents.contents
{
    public class ContentScanner
    {
        public class GraphicsState
        {
            internal readonly Dictionary<string, Font> Fonts = new Dictionary<string, Font>();
            internal PdfDictionary FontResources;
            public Font Font { get; internal set; }
        }

        private readonly List<ContentObject> objects;
        private int index = -1;

        public ContentScanner(Page page)
        {
            State = new GraphicsState { FontResources = page.Pdf.Resources.Elements.GetDictionary("/Font") };
            objects = new List<ContentObject>();
            var open = new Stack<ContainerObject>();
            foreach (var op in ContentReader.ReadContent(page.Pdf).OfType<COperator>())
            {
                var level = open.Count > 0 ? open.Peek().Objects : objects;
                string name = op.OpCode.Name;
                if (name == "BT" || name == "q")
                {
                    var container = name == "BT" ? new Text() : new ContainerObject();
                    level.Add(container);
                    open.Push(container);
                }
                else if ((name == "ET" || name == "Q") && open.Count > 0) open.Pop();
                else if (name == "Tf") level.Add(new SetFont(((CName)op.Operands[0]).Name));
                else if (name == "Tj" || name == "'" || name == "\"" || name == "TJ")
                {
                    var shown = op.Operands[op.Operands.Count - 1];
                    var strings = shown is CArray array ? array.OfType<CString>() : new[] { (CString)shown };
                    level.Add(new ShowText(strings.SelectMany(s => s.Value.Select(c => (byte)c)).ToArray()));
                }
            }
        }

        private ContentScanner(List<ContentObject> objects, GraphicsState state)
        {
            this.objects = objects;
            State = state;
        }

        public GraphicsState State { get; }

        public ContentObject Current => index >= 0 && index < objects.Count ? objects[index] : null;

        public ContentScanner ChildLevel => Current is ContainerObject container ? new ContentScanner(container.Objects, State) : null;

        public bool MoveNext()
        {
            if (++index >= objects.Count) return false;
            if (Current is SetFont setFont)
            {
                if (!State.Fonts.TryGetValue(setFont.Name, out Font font))
                    State.Fonts[setFont.Name] = font = new Font(State.FontResources.Elements.GetDictionary(setFont.Name));
                State.Font = font;
            }
            return true;
        }
    }
}
