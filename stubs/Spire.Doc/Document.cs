// Stand-in for Spire.Doc, which no registry here serves: only what DocFunc calls. It turns HTML into
// paragraphs of plain, bold, italic and underlined runs (parsed by HtmlAgilityPack) and saves them as
// plain text or as an RTF document.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using System.Text.RegularExpressions;
using HtmlAgilityPack;

namespace Spire.Doc.Documents
{
    public enum XHTMLValidationType { Transitional }
}

namespace Spire.Doc
{
    public enum FileFormat { Txt, Rtf }

    public class Document
    {
        private class Run { public string Text; public bool Bold, Italic, Underline; }

        private static readonly HashSet<string> Blocks = new HashSet<string> {
            "p", "div", "h1", "h2", "h3", "h4", "h5", "h6", "li", "tr", "table", "ul", "ol", "dl", "dt", "dd",
            "blockquote", "pre", "section", "article", "header", "footer", "address", "hr" };
        private static readonly HashSet<string> Skipped = new HashSet<string> { "script", "style", "head", "title", "noscript", "template" };

        private readonly List<List<Run>> paragraphs = new List<List<Run>>();
        private List<Run> current = new List<Run>();

        /// <summary>
        /// validationType is ignored, and no XHTML validation is done, unlike Spire.Doc, which
        /// checks the markup against the chosen XHTML rules. Tables become lines of tab-separated
        /// cells rather than the real tables Spire.Doc builds.
        /// </summary>
        public void LoadHTML(TextReader reader, Spire.Doc.Documents.XHTMLValidationType validationType)
        {
            var html = new HtmlDocument();
            html.Load(reader);
            paragraphs.Clear();
            current = new List<Run>();
            Walk(html.DocumentNode, false, false, false);
            EndParagraph(false);
        }

        private void Walk(HtmlNode node, bool bold, bool italic, bool underline)
        {
            foreach (var child in node.ChildNodes)
            {
                if (child.NodeType == HtmlNodeType.Text)
                {
                    var text = Regex.Replace(System.Net.WebUtility.HtmlDecode(child.InnerText), @"\s+", " ");
                    if (current.Count == 0 || current.Last().Text.EndsWith(" ") || current.Last().Text.EndsWith("\t")) text = text.TrimStart();
                    if (text.Length > 0) current.Add(new Run { Text = text, Bold = bold, Italic = italic, Underline = underline });
                    continue;
                }
                if (child.NodeType != HtmlNodeType.Element) continue;
                string name = child.Name.ToLowerInvariant();
                if (Skipped.Contains(name)) continue;
                if (name == "br") { EndParagraph(true); continue; }
                // each cell after the first of its row begins with a tab
                if ((name == "td" || name == "th") && node.ChildNodes.TakeWhile(n => n != child).Any(n => n.Name == "td" || n.Name == "th")) current.Add(new Run { Text = "\t" });
                bool block = Blocks.Contains(name);
                if (block) EndParagraph(false);
                Walk(child, bold || name == "b" || name == "strong" || Regex.IsMatch(name, "^h[1-6]$"),
                    italic || name == "i" || name == "em", underline || name == "u" || name == "ins");
                if (block) EndParagraph(false);
            }
        }

        private void EndParagraph(bool evenEmpty)
        {
            if (current.Count > 0) current[current.Count - 1].Text = current[current.Count - 1].Text.TrimEnd(' ');
            current.RemoveAll(r => r.Text.Length == 0);
            if (current.Count == 0 && !evenEmpty) return;
            paragraphs.Add(current);
            current = new List<Run>();
        }

        public void SaveToStream(Stream stream, FileFormat fileFormat)
        {
            string content = fileFormat == FileFormat.Rtf ? ToRtf() : string.Join("\r\n", paragraphs.Select(p => string.Concat(p.Select(r => r.Text)))) + "\r\n";
            var bytes = (fileFormat == FileFormat.Rtf ? Encoding.ASCII : Encoding.UTF8).GetBytes(content);
            stream.Write(bytes, 0, bytes.Length);
            stream.Flush();
        }

        private string ToRtf()
        {
            var rtf = new StringBuilder(@"{\rtf1\ansi\ansicpg1252\deff0{\fonttbl{\f0\fswiss Arial;}}\f0\fs20" + "\r\n");
            foreach (var paragraph in paragraphs)
            {
                foreach (var run in paragraph)
                {
                    string marks = (run.Bold ? @"\b" : "") + (run.Italic ? @"\i" : "") + (run.Underline ? @"\ul" : "");
                    rtf.Append('{').Append(marks).Append(marks.Length > 0 ? " " : "");
                    foreach (char c in run.Text)
                    {
                        if (c == '\\' || c == '{' || c == '}') rtf.Append('\\').Append(c);
                        else if (c == '\t') rtf.Append(@"\tab ");
                        else if (c > 127) rtf.Append(@"\u").Append((short)c).Append('?');
                        else rtf.Append(c);
                    }
                    rtf.Append('}');
                }
                rtf.Append("\\par\r\n");
            }
            return rtf.Append('}').ToString();
        }
    }
}
