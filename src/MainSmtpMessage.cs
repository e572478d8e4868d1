/*
 * Holds one mail for COM callers. The caller sets its properties and adds attachments one at a
 * time, then hands it to MainSmtp.SendMailMessage. The message owns its Attachment objects, and
 * they stay open until RemoveAttachments disposes them.
 */
using System;
using System.Runtime.InteropServices;
using System.Collections.ObjectModel;
using System.Net.Mail;
using System.IO;


namespace MainProxy
{
    [ClassInterface(ClassInterfaceType.None)]
    [Guid("89439AD1-756F-4f9c-BFB4-18236F43251F")]
    [ComVisible(true)]
    public class MainSmtpMessage
    {
        public MainSmtpMessage()
        {
            this.Attachments = new Collection<Attachment>();
        }

        public string From { get; set; }

        public string FromDisplayName { get; set; }

        public string To { get; set; }

        public string Cc { get; set; }

        public string Bcc { get; set; }

        public string Subject { get; set; }

        public bool Htmlmail { get; set; }

        public string Body { get; set; }

        private string LastError { get; set; }

        public Collection<Attachment> Attachments;

        public string GetlastError()
        {
            return this.LastError;
        }

        /// <summary>
        /// Returns 1 on success. Returns -1 with LastError set when the file cannot be opened.
        /// </summary>
        public int AddAttachmentFile(string path)
        {
            try
            {
                Attachments.Add(new Attachment(path));
                return 1;                
            }
            catch(Exception ex)
            {
                this.LastError = ex.Message;
                return -1;
            }          
        }

        public int AddAttachmentContent(byte[] content, string name)
        {
            try
            {
                // The attachment reads from a memory stream over the given bytes, and name becomes
                // the attachment's name.
                Attachments.Add(new Attachment(new MemoryStream(content), name));
                return 1;
            }
            catch (Exception ex)
            {
                this.LastError = ex.Message;
                return -1;
            }
        }

        public int AttachmentCount()
        {
            return Attachments.Count;
        }

        /// <summary>
        /// Disposes each attachment before clearing the list, which releases their files and
        /// streams. Call it once the message has been sent.
        /// </summary>
        public void RemoveAttachments()
        {
            foreach (Attachment att in Attachments)
            {
                att.Dispose();
            }
            Attachments.Clear();
        }
    }
}
