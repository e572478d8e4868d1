/*
 * Reads page text and the first embedded attachment out of PDF files, and embeds files into PDFs,
 * using the PDF Clown library, exposed to COM callers. Text extraction opens the file, then feeds
 * each page to the recursive Extract, which appends decoded text into one string. The attaching
 * entry points open a document from a path or a byte buffer, hand it to attachToDocument to add
 * the file and its annotations in memory, then save. The class has no fields, so calls share no
 * state. Errors are caught and reported through the ref errMsg argument plus a bool or int result
 * rather than thrown.
 */
using org.pdfclown.bytes;
using org.pdfclown.documents;
using org.pdfclown.documents.contents;
using org.pdfclown.documents.contents.objects;
using org.pdfclown.documents.contents.fonts;
using org.pdfclown.documents.fileSpecs;
using org.pdfclown.documents.interaction.annotations;
using org.pdfclown.files;
using System;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using System.Text;
using IInputStream = org.pdfclown.bytes.IInputStream;
using Stream = org.pdfclown.bytes.Stream;
using File = org.pdfclown.files.File;
using Font = org.pdfclown.documents.contents.fonts.Font;
using System.Drawing;

namespace MainProxy
{
	/// <summary>
	/// The fixed GUID keeps the COM class identity stable between builds, and
	/// ClassInterfaceType.None stops the runtime from generating a class interface.
	/// </summary>
	[ClassInterface(ClassInterfaceType.None)]
	[Guid("89439AD1-756F-4f9c-BFB4-18236F6325A2")]
	[ComVisible(true)]
	public class MainPDFFunc
	{
		/// <summary>
		/// COM activation needs a public parameterless constructor.
		/// </summary>
		public MainPDFFunc()
		{
		}

		/// <summary>
		/// Kiolvassa egy PDF fájl szöveges tartalmát.
		/// </summary>
		/// <param name="pdfFileName">A forrás PDF fájl neve.</param>
		/// <param name="pdfText">A kiolvasott szöveg.</param>
		/// <param name="errMsg">errMsg</param>
		/// <returns>True a sikeres kiolvasás esetn, ellenkező esetben false.</returns>
		public bool TEXTFromPDF(string pdfFileName, ref string pdfText, ref string errMsg)
		{
			// Declared outside the try so the catch can dispose a file that opened but failed
			// later; it stays null if the constructor threw.
			File file = null;
			try
			{
				file = new File(pdfFileName);
				// Reset to empty because Extract inserts a line break only when the string is
				// already non-empty, so the first fragment gets no leading break.
				pdfText = "";
				foreach (Page page in file.Document.Pages)
				{
					// All pages append into the same string, so page boundaries are not marked
					// beyond the usual line break between fragments.
					Extract(new ContentScanner(page), ref pdfText);
				}

				file.Dispose();
				return true;

			}
			catch (Exception e)
			{
				// On failure pdfText may still hold the text gathered before the exception, and
				// errMsg gets the full exception text including the stack trace.
				file?.Dispose();
				errMsg = e.ToString();
				return false;
			}
		}
		/// <summary>
		/// Kiolvassa a PDF fájl első csatolmányát XML szövegként.
		/// </summary>
		/// <param name="pdfFileName">PDF fájl neve</param>
		/// <param name="xml">a PDF-ből kiolvasott XML tartalma.</param>
		/// <param name="errMsg">ERROR</param>
		/// <returns>1a sikeres kiolvasásn, 0 ha nem sikerült, -1 hiba esetén, 
		/// a visszakapott xml-t lásd ref.String "xml"-ben</returns>
		public int XMLFromPDF(string pdfFileName, ref string xml, ref string errMsg)
		{
			// Result codes: 1 when an attachment was read, 0 when the document has no name
			// dictionary, and -1 on any exception, including the thrown case below of names
			// present but no embedded files.
			int sikeres = 1;
			File file = null;
			try
			{
				file = new File(pdfFileName);
				Document document = file.Document;

				// Get the default container for embedded files.
				if(document.Names == null)
				{
					sikeres = 0;
				}
				else
				{
					NamedEmbeddedFiles embeddedFiles = document.Names.EmbeddedFiles;
					if (embeddedFiles == null || embeddedFiles.Count == 0)
					{
						// This is caught below, so the caller sees -1 with this message inside
						// errMsg, not 0.
						throw new Exception("A számla nem tartalmaz csatolt fájlt!");
					}
					// Retrieve the first embedded file in the container!
					org.pdfclown.objects.PdfStream attachStream = embeddedFiles.First().Value.EmbeddedFile.BaseDataObject;
					{
						// The whole stream body is read and decoded as UTF-8 whatever the
						// attachment actually contains. Which file counts as first depends on the
						// name tree's enumeration order.
						byte[] attach = new byte[attachStream.Body.Length];
						attachStream.Body.Read(attach);
						xml = Encoding.UTF8.GetString(attach);
					}
				}
				// On the 0 path xml is left untouched, so callers must check the result before
				// using it.
				file.Dispose();
			}
			catch (Exception e)
			{
				file?.Dispose();
				errMsg = e.ToString();
				sikeres = -1;
			}
			return sikeres;
		}

		/// <summary>
		/// XML-t csatol PDF fájlhoz, működik:
		/// </summary>
		/// <param name="pdfFileName">A PDF fájl neve.</param>
		/// <param name="xml">A csatolandó XML szöveg</param>
		/// <param name="attachFileName">A PDF fájlban a csatolmány neve (ebben tárolódik).</param>
		/// <param name="attachFileDesc">A csatolmány megnevezése</param>
		/// <param name="errMsg">Hiba.</param>
		/// <returns>True a sikeres csatolás esetn, ha false hiba lépett fel, lásd ref string "errmsg"-ben.</returns>
		public bool XmlToPDF(string pdfFileName, string xml, string attachFileName, string attachFileDesc, ref string errMsg)
		{
			bool sikeres = true;
			File file = null;
			try
			{
				file = new File(pdfFileName);
				Document document = file.Document;

				// A PDF without a name dictionary cannot hold named embedded files, so one is
				// created first.
				if (document.Names == null)
				{
					document.Names = new Names(document);
				}

				// Get the default container for embedded files.
				if (document.Names.EmbeddedFiles == null)
				{
					// If it does not exist, create it!
					document.Names.EmbeddedFiles = new NamedEmbeddedFiles(document);
				}
				EmbeddedFile attachFile;
				// Encoded as UTF-8 to match the decoding in XMLFromPDF.
				using (MemoryStream xmlStream = new MemoryStream(Encoding.UTF8.GetBytes(xml)))
				{
					using (IInputStream data = new Stream(xmlStream))
					{
						attachFile = new EmbeddedFile(document, data);
					}
				}

				FileSpec fileSpec = new FileSpec(attachFile, attachFileDesc);
				fileSpec.Description = attachFileDesc;
				// The attachment is registered in the name tree under attachFileName, while the
				// description text goes to the file spec and annotations.
				document.Names.EmbeddedFiles.Add(new org.pdfclown.objects.PdfString(attachFileName), fileSpec);
				// Add the file attachment to the first page!
				FileAttachment fileAttachment = new FileAttachment(document.Pages[0], new RectangleF(0, 0, 0, 0), fileSpec);
				// This second wrapper is built on the file spec's own base object, so the four
				// setters below write their entries into that dictionary. The first annotation
				// sits on Pages[0] with a zero-size rectangle, so a document with no pages throws
				// and the method returns false.
				FileAttachment fileAttachment2 = new FileAttachment(fileSpec.BaseObject);
				fileAttachment.Name = attachFileDesc;
				// DateTime.Today carries only the local date, with the time at midnight.
				fileAttachment.ModificationDate = DateTime.Today;
				fileAttachment.Text = attachFileDesc;
				fileAttachment.IconType = FileAttachment.IconTypeEnum.PushPin;
				fileAttachment2.Name = attachFileDesc;
				fileAttachment2.ModificationDate = DateTime.Today;
				fileAttachment2.Text = attachFileDesc;
				fileAttachment2.IconType = FileAttachment.IconTypeEnum.PushPin;
				// Saves back over the same path it was opened from.
				file.Save(SerializationModeEnum.Standard);
				file.Dispose();
			}
			catch (Exception e)
			{
				file?.Dispose();
				errMsg = e.ToString();
				sikeres = false;
			}
			return sikeres;
		}

		/// <summary>
		/// In-memory variant. On success content is replaced by the bytes of the saved PDF; on
		/// failure it keeps its original bytes.
		/// </summary>
		public bool AttachToPDFContent(ref byte[] content, ref byte[] attachContent, string attachFileName, string attachFileDesc, ref string errMsg)
		{
			bool sikeres = true;
			try
			{
				// The PDF Clown stream wraps the caller's bytes, and Save writes the result back
				// into that same stream, which ToByteArray then copies out.
				using (Stream contentStream = new Stream(new MemoryStream(content)))
				{
					File file = new File(contentStream);
					attachToDocument( file.Document, ref attachContent, attachFileName, attachFileDesc);
					file.Save(SerializationModeEnum.Standard);
					// Assigned only after Save returns, so an exception leaves the caller's buffer
					// unchanged.
					content = contentStream.ToByteArray();
				}
			}
			catch (Exception e)
			{
				errMsg = e.ToString();
				sikeres = false;
			}
			return sikeres;
		}

        /// <summary>
        /// Copies the source to newPdfFileName, overwriting any existing file, and edits the copy.
        /// When both names are equal the source itself is edited in place.
        /// </summary>
        public bool AttachToPDF(string pdfFileName, string attachFileName, string newPdfFileName, string attachFileDesc, ref string errMsg)
        {
            bool sikeres = true;
            try
            {
                if(newPdfFileName != pdfFileName)
                {
                    System.IO.File.Copy(pdfFileName, newPdfFileName, true);
                }
                using (File file = new File(newPdfFileName))
                {
                    // attachFileName serves as the path that is read and as the name-tree key in
                    // attachToDocument, so a full path becomes the key, e.g. "C:\\a\\inv.xml" is
                    // stored under that whole string.
                    byte[] attachContent = System.IO.File.ReadAllBytes(attachFileName);
                    attachToDocument(file.Document, ref attachContent, attachFileName, attachFileDesc);
                    file.Save(SerializationModeEnum.Standard);
                }
            }
            catch (Exception e)
            {
                errMsg = e.ToString();
                sikeres = false;
            }
            return sikeres;
        }

        /// <summary>
        /// Changes the document only in memory; the caller must save. Precondition: the document
        /// has at least one page, since the annotation goes on Pages[0].
        /// </summary>
        private void attachToDocument(org.pdfclown.documents.Document document, ref byte[] attachContent, string attachFileName, string attachFileDesc)
        {
            // Get the default container for embedded files.
            if (document.Names == null)
            {
                document.Names = new Names(document);
            }
            if (document.Names.EmbeddedFiles == null)
            {
                document.Names.EmbeddedFiles = new NamedEmbeddedFiles(document);
            }
            EmbeddedFile attachFile;
            using (MemoryStream xmlStream = new MemoryStream(attachContent))
            {
                using (IInputStream data = new Stream(xmlStream))
                {
                    attachFile = new EmbeddedFile(document, data);
                }
            }

            FileSpec fileSpec = new FileSpec(attachFile, attachFileDesc);
            fileSpec.Description = attachFileDesc;
            document.Names.EmbeddedFiles.Add(new org.pdfclown.objects.PdfString(attachFileName), fileSpec);
            // Add the file attachment to the first page!
            FileAttachment fileAttachment = new FileAttachment(document.Pages[0], new RectangleF(0, 0, 0, 0), fileSpec);
            FileAttachment fileAttachment2 = new FileAttachment(fileSpec.BaseObject);
            fileAttachment.Name = attachFileDesc;
            fileAttachment.ModificationDate = DateTime.Today;
            fileAttachment.Text = attachFileDesc;
            fileAttachment.IconType = FileAttachment.IconTypeEnum.PushPin;
            fileAttachment2.Name = attachFileDesc;
            fileAttachment2.ModificationDate = DateTime.Today;
            fileAttachment2.Text = attachFileDesc;
            fileAttachment2.IconType = FileAttachment.IconTypeEnum.PushPin;
        }

        /// <summary>
        /// Same flow as AttachToPDF, but the embedded file comes from EmbeddedFile.Get with
        /// attachFileName instead of bytes read beforehand.
        /// </summary>
        private bool __AttachToPDF(string pdfFileName, string attachFileName, string newPdfFileName, string attachFileDesc, ref string errMsg)
        {
            bool sikeres = true;
            try
            {
                // Copy the source PDF to the target file!
                if (newPdfFileName != pdfFileName)
                {
                    System.IO.File.Copy(pdfFileName, newPdfFileName, true);
                }
                File file2 = new File(newPdfFileName);
                {
                    Document document = file2.Document;

                    // Get the default container for embedded files.
                    if (document.Names == null)
                    {
                        document.Names = new Names(document);
                    }
                    if (document.Names.EmbeddedFiles == null)
                    {
                        document.Names.EmbeddedFiles = new NamedEmbeddedFiles(document);
                    }

                    // The description is passed as the file spec's second constructor argument and
                    // also set as its Description.
                    FileSpec fileSpec = new FileSpec(EmbeddedFile.Get(document, attachFileName), attachFileDesc);
                    fileSpec.Description = attachFileDesc;
                    document.Names.EmbeddedFiles.Add(new org.pdfclown.objects.PdfString(attachFileName), fileSpec);

                    // Add the file attachment to the first page!
                    FileAttachment fileAttachment = new FileAttachment(document.Pages[0], new RectangleF(0, 0, 0, 0), fileSpec);
                    FileAttachment fileAttachment2 = new FileAttachment(fileSpec.BaseObject);
                    fileAttachment.Name = attachFileDesc;
                    fileAttachment.ModificationDate = DateTime.Today;
                    fileAttachment.Text = attachFileDesc;
                    fileAttachment.IconType = FileAttachment.IconTypeEnum.PushPin;
                    fileAttachment2.Name = attachFileDesc;
                    fileAttachment2.ModificationDate = DateTime.Today;
                    fileAttachment2.Text = attachFileDesc;
                    fileAttachment2.IconType = FileAttachment.IconTypeEnum.PushPin;

                    file2.Save(SerializationModeEnum.Standard);
                    file2.Dispose();
                }
            }
            catch (Exception e)
            {
                errMsg = e.ToString();
                sikeres = false;
            }
            return sikeres;
        }




        /// <summary>
        /// Depth-first walk. Each text-showing operator is decoded and appended, and nested levels
        /// are scanned recursively through ChildLevel, so text inside text blocks and other
        /// containers is included in content order.
        /// </summary>
        private void Extract(ContentScanner level, ref string data)
        {
            // ChildLevel can be null for an object with no children, which ends that branch of the
            // recursion.
            if (level == null)
                return;


            while (level.MoveNext())
            {
                ContentObject content = level.Current;

                if (content is ShowText)
                {
                    // The font comes from the scanner's current graphics state, which reflects the
                    // font operators processed before this point, so each fragment decodes with
                    // its own font.
                    Font font = level.State.Font;
                    // Fragments are joined by CRLF, not spaced, e.g. "Total" then "100" gives
                    // "Total\r\n100".
                    if (data != "")
                    {
                        data += "\r\n";
                    }
                    data += font.Decode(((ShowText)content).Text);
                }
                else if (content is Text || content is ContainerObject)
                {
                    Extract(level.ChildLevel, ref data);
                }
            }
        }
    }
}
