/*
 * Accepts SMTP sessions on a loopback port the system picks, each session on its own thread. Every
 * command gets a fixed reply, and each completed DATA block is stored as a Mail in Mails under a
 * lock. With silent set, connections are closed as soon as they are accepted.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Threading;

// A small SMTP listener on 127.0.0.1 for the tests: it takes every mail, closes at once when silent, refuses recipients whose address
// starts with "refused", and keeps what arrived.
public sealed class SmtpServer : IDisposable
{
    /// <summary>
    /// From and To keep the raw text after MAIL FROM: and RCPT TO:, brackets included, so RCPT
    /// TO:&lt;a@b&gt; stores &lt;a@b&gt;.
    /// </summary>
    public class Mail { public string From; public List<string> To = new List<string>(); public string Data; }

    private readonly TcpListener listener = new TcpListener(IPAddress.Loopback, 0);
    public readonly List<Mail> Mails = new List<Mail>();
    public int Port => ((IPEndPoint)listener.LocalEndpoint).Port;

    public SmtpServer(bool silent = false)
    {
        listener.Start();
        new Thread(() => { try { while (true) { var c = listener.AcceptTcpClient(); if (silent) c.Close(); else new Thread(() => Serve(c)).Start(); } } catch (SocketException) { } }) { IsBackground = true }.Start();
    }

    private void Serve(TcpClient client)
    {
        // AutoFlush pushes each reply out at once, and NewLine gives the CRLF line ends that SMTP
        // clients expect.
        using (client)
        using (var reader = new StreamReader(client.GetStream()))
        using (var writer = new StreamWriter(client.GetStream()) { AutoFlush = true, NewLine = "\r\n" })
        {
            var mail = new Mail();
            writer.WriteLine("220 localhost ready");
            string line;
            while ((line = reader.ReadLine()) != null)
            {
                var verb = line.Split(' ')[0].ToUpperInvariant();
                // MAIL takes the text after its first 10 chars and RCPT after its first 8. So only
                // a recipient written as <refused right after the colon gets 550, and that
                // recipient is not added to To.
                if (verb == "EHLO" || verb == "HELO") writer.WriteLine("250 localhost");
                else if (verb == "MAIL") { mail.From = line.Substring(10); writer.WriteLine("250 ok"); }
                else if (verb == "RCPT" && line.Substring(8).StartsWith("<refused")) writer.WriteLine("550 no such user");
                else if (verb == "RCPT") { mail.To.Add(line.Substring(8)); writer.WriteLine("250 ok"); }
                else if (verb == "DATA")
                {
                    writer.WriteLine("354 go on");
                    // Lines are kept as sent and joined with \n up to the line holding a single
                    // dot.
                    var data = new System.Text.StringBuilder();
                    while ((line = reader.ReadLine()) != ".") data.Append(line).Append("\n");
                    mail.Data = data.ToString();
                    lock (Mails) Mails.Add(mail);
                    // A fresh Mail lets the same session send another message.
                    mail = new Mail();
                    writer.WriteLine("250 queued");
                }
                else if (verb == "QUIT") { writer.WriteLine("221 bye"); return; }
                else writer.WriteLine("250 ok");
            }
        }
    }

    public void Dispose() => listener.Stop();
}
