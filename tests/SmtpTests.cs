/*
 * Checks MainSmtp against a local SmtpServer fixture, which records each received mail's envelope
 * sender, envelope recipients and DATA text. Every test builds its client through Client and then
 * checks two things: the integer result, where 1 means sent, -1 means rejected input and -3 means
 * refused by the server, and the GetlastError text. The recorded DATA is searched for encoded-word
 * headers, content types and base64 forms of bodies and attachments rather than compared whole.
 */
using System;
using System.IO;
using System.Linq;
using System.Text;
using MainProxy;
using Xunit;

public class SmtpTests
{
    /// <summary>
    /// Init has to run before any send; a MainSmtp that skipped it returns -1 from SendSingleMail.
    /// The silent-server case passes timeout 1 so the failing send returns quickly.
    /// </summary>
    private static MainSmtp Client(SmtpServer server, int timeout = 5)
    {
        var smtp = new MainSmtp();
        smtp.Init("127.0.0.1", server.Port, false, "user", "pass", timeout);
        return smtp;
    }

    [Fact]
    public void SendMailDeliversRecipientsBodyAndFileAttachments()
    {
        using (var server = new SmtpServer())
        {
            var file = FileTests.Temp("számla.txt", Encoding.ASCII.GetBytes("invoice 42"));
            // The fifth address shows up among the envelope recipients but not anywhere in DATA.
            // The non-ASCII display name and subject must appear as a utf-8 encoded word, and the
            // true flag goes with the text/html part.
            Assert.Equal(1, Client(server).SendMail("a@x.test", "Feladó Ödön", "b@x.test", "c@x.test", "d@x.test", "Tárgy", true, "<b>Helló</b>", new[] { file }));
            var mail = server.Mails.Single();
            Assert.Equal("<a@x.test>", mail.From);
            // Envelope recipients are recorded angle-bracketed and in argument order.
            Assert.Equal(new[] { "<b@x.test>", "<c@x.test>", "<d@x.test>" }, mail.To);
            Assert.DoesNotContain("d@x.test", mail.Data);
            Assert.Contains("=?utf-8?", mail.Data.ToLowerInvariant());
            Assert.Contains("text/html", mail.Data);
            // The body is matched as base64 of its UTF-8 bytes, so it is expected base64-encoded
            // in the message, not as raw text.
            Assert.Contains(Convert.ToBase64String(Encoding.UTF8.GetBytes("<b>Helló</b>")), mail.Data);
            Assert.Contains(Convert.ToBase64String(Encoding.ASCII.GetBytes("invoice 42")), mail.Data);
        }
    }

    [Fact]
    public void SendMailMessageCarriesContentAttachments()
    {
        using (var server = new SmtpServer())
        {
            var msg = new MainSmtpMessage { From = "a@x.test", FromDisplayName = "", To = "b@x.test", Subject = "Hello", Body = "plain body" };
            Assert.Equal(1, msg.AddAttachmentContent(new byte[] { 1, 2, 3, 250 }, "data.bin"));
            Assert.Equal(1, msg.AddAttachmentFile(FileTests.Temp("a.txt", new byte[] { 65 })));
            // A missing file returns -1 and sets an error but adds nothing, so the count stays at
            // 2.
            Assert.Equal(-1, msg.AddAttachmentFile("/nonexistent/file.txt"));
            Assert.NotEmpty(msg.GetlastError());
            Assert.Equal(2, msg.AttachmentCount());
            Assert.Equal(1, Client(server).SendMailMessage(msg));
            var data = server.Mails.Single().Data;
            Assert.Contains("Subject: Hello", data);
            Assert.Contains(Convert.ToBase64String(Encoding.UTF8.GetBytes("plain body")), data);
            Assert.Contains("data.bin", data);
            Assert.Contains(Convert.ToBase64String(new byte[] { 1, 2, 3, 250 }), data);
            // RemoveAttachments after sending leaves the message reusable with no attachments.
            msg.RemoveAttachments();
            Assert.Equal(0, msg.AttachmentCount());
        }
    }

    [Fact]
    public void SendSingleMailChecksItsInput()
    {
        using (var server = new SmtpServer())
        {
            var none = new string[0];
            var smtp = new MainSmtp();
            // Before Init, sending fails with -1 and a fixed message.
            Assert.Equal(-1, smtp.SendSingleMail("a@x.test", "", "b@x.test", "s", false, "b", none));
            Assert.Equal("Nincs inicializálva az SmtpClient", smtp.GetlastError());
            smtp = Client(server);
            // Each invalid argument gets -1 with its own message prefix: empty sender, empty
            // recipient, then empty subject and body with no files.
            Assert.Equal(-1, smtp.SendSingleMail("", "", "b@x.test", "s", false, "b", none));
            Assert.StartsWith("Nincs meghatározva a feladó", smtp.GetlastError());
            Assert.Equal(-1, smtp.SendSingleMail("a@x.test", "", "", "s", false, "b", none));
            Assert.StartsWith("Legalább egy címzettnek lennie kell!", smtp.GetlastError());
            Assert.Equal(-1, smtp.SendSingleMail("a@x.test", "", "b@x.test", "", false, "", none));
            Assert.StartsWith("Üres email tárgy/szöveg/kapcsolt fájl", smtp.GetlastError());
            // An unreadable attachment is reported with its file name in the error.
            Assert.Equal(-1, smtp.SendSingleMail("a@x.test", "", "b@x.test", "s", false, "b", new[] { "/nonexistent/file.txt" }));
            Assert.Contains("file.txt", smtp.GetlastError());
            // The fixture refuses this recipient, and a server-side refusal gives -3, unlike the
            // -1 for local checks.
            Assert.Equal(-3, smtp.SendSingleMail("a@x.test", "", "refused@x.test", "s", false, "b", none));
            Assert.NotEmpty(smtp.GetlastError());
            // A subject alone is enough, and a null attachment list is accepted like an empty one.
            Assert.Equal(1, smtp.SendSingleMail("a@x.test", "", "b@x.test", "only subject", false, "", null));
            Assert.Equal("<b@x.test>", server.Mails.Single().To.Single());
        }
        using (var silent = new SmtpServer(silent: true))
        {
            var smtp = Client(silent, 1);
            // The silent fixture never replies, so only a negative result and some error text are
            // required, not a specific code.
            Assert.True(smtp.SendSingleMail("a@x.test", "", "b@x.test", "s", false, "b", new string[0]) < 0);
            Assert.NotEmpty(smtp.GetlastError());
        }
    }
}
