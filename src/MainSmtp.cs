/*
 * Sends mail through System.Net.Mail for COM callers. Init configures the shared SmtpClient and
 * must run before any send. SendSingleMail and SendMail build attachments from file paths,
 * SendMailMessage takes a prepared MainSmtpMessage, and all three pass into sendMail. sendMail
 * validates the input, builds the MailMessage and sends it. Results come back as codes: 1 success,
 * -1 general failure, -2 timeout, -3 rejected recipient, with the text in LastError.
 */
using System;
using System.Net.Mail;
using System.Runtime.InteropServices;
using System.Collections.ObjectModel;

namespace MainProxy
{
    [ClassInterface(ClassInterfaceType.None)]
    [Guid("89439AD1-756F-4f9c-BFB4-18236F63251F")]
    [ComVisible(true)]
    public class MainSmtp
    {
        /// <summary>
        /// A single client reused for every send; only Init changes its settings.
        /// </summary>
        private SmtpClient SmtpClient;

        public MainSmtp()
        {
            this.SmtpClient = new SmtpClient();
            this._Initialized = false;
            this.LastError = "";
        }

        public void Init(string host, int port, bool enableSsl, string login, string password, int timeout)
        {
            SmtpClient.Host = host;
            SmtpClient.Port = port;
            SmtpClient.EnableSsl = enableSsl;
            // Adds TLS 1.2 to the process-wide protocol set instead of replacing it, so every
            // connection in the process is affected.
            if(enableSsl)
            {
                // http://stackoverflow.com/questions/7238394/smtpexception-was-unhandled-by-user-code-the-server-response-was-5-5-1-must-i
                System.Net.ServicePointManager.SecurityProtocol |= System.Net.SecurityProtocolType.Tls12;
            }
            // The timeout is given in seconds and SmtpClient expects milliseconds. Zero or
            // negative falls back to 20 seconds. Example: 30 gives 30000, and 0 gives 20000.
            SmtpClient.Timeout = (timeout <= 0 ? 20 : timeout) * 1000;
            SmtpClient.Credentials = new System.Net.NetworkCredential(login, password);
            this._Initialized = true;
        }

        public int SendSingleMail(string from, string fromDisplayName, string to, string subject, bool htmlmail, string body, string[] attachment)
        {
            // The empty cc and bcc strings are skipped by the IsNullOrEmpty checks in sendMail.
            return SendMail(from, fromDisplayName, to, "", "", subject, htmlmail, body, attachment);
        }


        public int SendMail(string from, string fromDisplayName, string to, string cc, string bcc, string subject, bool htmlmail, string body, string[] attachment)
        {
            Collection<Attachment> attachments = new Collection<Attachment>();
            try
            {
                // A null array means no attachments. If one file cannot be opened, the catch
                // returns -1, and finally still disposes the attachments created so far.
                foreach (string att in attachment ?? new string[0])
                {
                    attachments.Add(new Attachment(att));
                }

                return sendMail(from, fromDisplayName, to, cc, bcc, subject, htmlmail, body, attachments);
            }
            catch (Exception ex) // an attachment that can't be read
            {
                this.LastError = ex.Message;
                return -1;
            }
            finally
            {
                // This method created these Attachment objects, so it disposes them after the
                // send, which closes their files.
                foreach (Attachment att in attachments)
                {
                    att.Dispose();
                }
            }
        }

        public int SendMailMessage(MainSmtpMessage message)
        {
            // The message's attachments are not disposed here. They stay with the MainSmtpMessage,
            // whose RemoveAttachments releases them.
            return sendMail(message.From, message.FromDisplayName, message.To, message.Cc, message.Bcc, message.Subject, message.Htmlmail, message.Body, message.Attachments);
        }


        private int sendMail(string from, string fromDisplayName, string to, string cc, string bcc, string subject, bool htmlmail, string body, Collection<Attachment> attachments)
        {            
            // Cleared first so a successful send leaves no stale message.
            this.LastError = "";
            int returnCode = 1;
            try
            {             
                    if (!this._Initialized)
                    {

                        throw new Exception("Nincs inicializálva az SmtpClient");
                    }
                    // These checks call Length on from, to, subject and body. A null one throws
                    // NullReferenceException, which the last catch turns into -1.
                    if (from.Length == 0)
                    {
                        throw new ArgumentException("Nincs meghatározva a feladó", "from");
                    }
                    if (to.Length == 0)
                    {
                        throw new ArgumentException("Legalább egy címzettnek lennie kell!", "to");
                    }
                    // A mail is rejected only when subject, body and attachments are all empty.
                    // Any one of them is enough to send.
                    if (subject.Length == 0 && body.Length == 0 && (attachments == null || attachments.Count == 0))
                    {
                        throw new ArgumentException("Üres email tárgy/szöveg/kapcsolt fájl", "subject");
                    }

                    using (MailMessage msg = new MailMessage())
                    {
                        if (fromDisplayName.Length > 0)
                        {
                            msg.From = new System.Net.Mail.MailAddress(from, fromDisplayName);
                        }
                        else
                        {
                            msg.From = new System.Net.Mail.MailAddress(from);
                        }

                        // MailAddressCollection.Add parses a comma-separated list, so to, cc and
                        // bcc may each hold several addresses.
                        msg.To.Add(to);
                        if (!string.IsNullOrEmpty(cc))
                        {
                            msg.CC.Add(cc);
                        }
                        if (!string.IsNullOrEmpty(bcc))
                        {
                            msg.Bcc.Add(bcc);
                        }
                        msg.Body = body;
                        msg.IsBodyHtml = htmlmail;
                        msg.BodyEncoding = System.Text.UTF8Encoding.UTF8;

                        if (subject.Length > 0)
                        {
                            msg.Subject = subject;
                        }
                        if (attachments != null)
                        {
                            foreach (Attachment att in attachments)
                            {
                                msg.Attachments.Add(att);
                            }
                        }

                        SmtpClient.Send(msg);
                    }
            }
            catch (System.TimeoutException tex)
            {
                this.LastError = tex.Message;
                returnCode = -2;
            }
            catch (System.Net.Mail.SmtpFailedRecipientsException esRecipients)
            {
                // This type derives from SmtpFailedRecipientException, so it must be caught before
                // that type below. Both give -3.
                this.LastError = esRecipients.Message;
                returnCode = -3;
            }
            catch (System.Net.Mail.SmtpFailedRecipientException esRecipient)
            {
                this.LastError = esRecipient.Message;
                returnCode = -3;
            }
            catch (Exception ex)
            {
                this.LastError = ex.Message;
                returnCode = -1;
            }

           

            return returnCode;
        }
        
        public string GetlastError()
        {
            return this.LastError;
        }

        private string LastError { get; set; }

        private bool _Initialized { get; set; }

    }
}
