/*
 * Turns JSON text, from a string or a UTF-8 file, into an XmlDocument with Json.NET's
 * XmlNodeConverter, then returns it as a string or saves it with an XML declaration. The input is
 * wrapped in a one-property object, so a top-level array or scalar converts too: a reader is
 * chained from a prefix, the caller's text and a closing brace. Public methods catch any
 * exception, keep its message for GetlastError, and return false or an empty string.
 */
using System;
using System.Linq;
using System.Text;
using System.Runtime.InteropServices;
using System.IO;
using Newtonsoft.Json;
using Newtonsoft.Json.Converters;  
using System.Xml; 


namespace MainProxy
{   
    [ComVisible(true)]
    [Guid("89439AD1-756F-4f9c-BFB4-18236F63282A")]
    [ClassInterface(ClassInterfaceType.None)]
    public class XJson
    {
        /// <summary>
        /// Overwritten only on failure, so a later success leaves the previous message in place.
        /// </summary>
        private string LastError { get; set; }

        public bool JsonFile2XmlFile( string jsonPath, string filePath)
        {
            try
            {
                string json = System.IO.File.ReadAllText(jsonPath, System.Text.Encoding.UTF8);
                return Json2XmlFile(json, filePath);
            }
            catch (Exception ex)
            {
                LastError = ex.Message;
                return false;
            }
        }
        public bool  Json2XmlFile( string json, string filePath)
        {
            try
            {
                
                // With these names, input [1,2] is read as {"array":[1,2]} and becomes
                // <root><array>1</array><array>2</array></root>.
                XmlDocument doc = json.DeserializeXmlNode("root", "array");
                // Inserting before FirstChild makes the declaration the first node of the saved
                // file.
                doc.InsertBefore(doc.CreateXmlDeclaration("1.0", "UTF-8", string.Empty), doc.FirstChild);
                doc.Save(filePath);
                return true;
            }
            catch (Exception ex)
            {
                LastError = ex.Message;
                return false;
            }
        }

        public string Json2Xml(string json)
        {
            try {
                XmlDocument doc = json.DeserializeXmlNode("root", "array");
                return  doc.OuterXml;
            }
            catch (Exception ex)
            {
                LastError = ex.Message;
                return "";
            }

        }
        public string GetlastError()
        {
            return LastError;
        }

   
    }

    internal static class JsonExtensions
    {
        public static XmlDocument DeserializeXmlNode(this string json, string rootName, string rootPropertyName)
        {
            return JsonExtensions.DeserializeXmlNode(new StringReader(json), rootName, rootPropertyName);
        }

        public static XmlDocument DeserializeXmlNode(this TextReader textReader, string rootName, string rootPropertyName)
        {
            // SerializeObject quotes and escapes the name, so "array" gives the prefix {"array":.
            string prefix = "{" + JsonConvert.SerializeObject(rootPropertyName) + ":";
            string suffix = "}";
            // Disposing the chained reader also disposes the caller's textReader.
            using (TextReader reader = new StringReader(prefix).Concat(textReader).Concat(new StringReader(suffix)))
            {
                // DateParseHandling.None keeps date-like strings as their original text.
                JsonSerializerSettings settings = new JsonSerializerSettings
                {
                    Converters = { new XmlNodeConverter { DeserializeRootElementName = rootName } },
                    DateParseHandling = DateParseHandling.None
                };
                // CloseInput is false because the outer using already disposes the chained reader.
                using (JsonTextReader jsonReader = new JsonTextReader(reader)
                {
                    CloseInput = false,
                    DateParseHandling = DateParseHandling.None
                })
                {
                    return JsonSerializer.CreateDefault(settings).Deserialize<XmlDocument>(jsonReader);
                }
            }
        }

        public static TextReader Concat(this TextReader first, TextReader second)
        {
            return new ConcatenatedTextReader(first, second);
        }
    }

    internal class ConcatenatedTextReader : TextReader
    {
        private readonly TextReader first;
        private readonly TextReader second;

        public ConcatenatedTextReader(TextReader first, TextReader second)
        {
            this.first = first;
            this.second = second;
        }

        public override int Peek()
        {
            int c = first.Peek();
            // The second reader is consulted only once the first reports end of input with -1.
            return c >= 0 ? c : second.Peek();
        }

        public override int Read()
        {
            int c = first.Read();
            return c >= 0 ? c : second.Read();
        }

        public override int Read(char[] buffer, int index, int count)
        {
            int n = first.Read(buffer, index, count);
            // One call never mixes both readers; a short read at the boundary is followed by reads
            // from the second.
            return n > 0 ? n : second.Read(buffer, index, count);
        }

        protected override void Dispose(bool disposing)
        {
            if (disposing)
            {
                first.Dispose();
                second.Dispose();
            }
            base.Dispose(disposing);
        }

    }

}
