/*
 * Listens on a loopback port the system picks and serves each accepted connection on its own
 * thread. When a certificate is given, the connection is first wrapped in TLS that asks the client
 * for a certificate. Serve reads the request line, the headers and a Content-Length body. It then
 * chooses the status, compression and delay from the request target and answers with Connection:
 * close. The echoed text lets tests assert on exactly what a client sent. ClientCertificate is
 * written by every TLS connection and read by the test.
 */
using System;
using System.IO;
using System.IO.Compression;
using System.Net;
using System.Net.Security;
using System.Net.Sockets;
using System.Security.Authentication;
using System.Security.Cryptography.X509Certificates;
using System.Text;
using System.Threading;

// A small HTTP(S) server on 127.0.0.1 for the tests. /gzip and /deflate answer compressed, /status/N answers
// with status N, /slow waits two seconds; anything else echoes the request.
public sealed class HttpServer : IDisposable
{
    /// <summary>
    /// Port 0 lets the system choose a free port; Url and the tests read the real one from
    /// LocalEndpoint after Start.
    /// </summary>
    private readonly TcpListener listener = new TcpListener(IPAddress.Loopback, 0);
    private readonly X509Certificate2 certificate;
    public string ClientCertificate;

    public string Url => (certificate == null ? "http" : "https") + "://127.0.0.1:" + ((IPEndPoint)listener.LocalEndpoint).Port;

    public HttpServer(X509Certificate2 certificate = null)
    {
        this.certificate = certificate;
        listener.Start();
        // The accept loop runs until AcceptTcpClient throws a SocketException, which ends the
        // thread quietly. Being a background thread, it never keeps the test process alive.
        new Thread(() => { try { while (true) { var c = listener.AcceptTcpClient(); new Thread(() => Serve(c)).Start(); } } catch (SocketException) { } }) { IsBackground = true }.Start();
    }

    private void Serve(TcpClient client)
    {
        try
        {
            using (client)
            {
                Stream stream = client.GetStream();
                if (certificate != null)
                {
                    // The callback accepts any client certificate, and the true passed to
                    // AuthenticateAsServer asks for one. So the subject of whatever the client
                    // sends is recorded, and a client that sends none leaves ClientCertificate
                    // null.
                    var ssl = new SslStream(stream, false, (s, cert, chain, errors) => true);
                    ssl.AuthenticateAsServer(certificate, true, SslProtocols.Tls12, false);
                    ClientCertificate = ssl.RemoteCertificate?.Subject;
                    stream = ssl;
                }
                var reader = new StreamReader(stream, Encoding.UTF8);
                var request = new StringBuilder(reader.ReadLine()).Append('\n');
                string target = request.ToString().Split(' ')[1], line;
                int length = 0;
                while ((line = reader.ReadLine()) != "")
                {
                    request.Append(line).Append('\n');
                    // Substring(15) keeps the value with its leading space, which int.Parse
                    // accepts; the count is in bytes, not chars.
                    if (line.StartsWith("Content-Length:", StringComparison.OrdinalIgnoreCase)) length = int.Parse(line.Substring(15));
                }
                if (request.ToString().Contains("Expect: 100-continue")) stream.Write(Encoding.ASCII.GetBytes("HTTP/1.1 100 Continue\r\n\r\n"), 0, 25);
                request.Append('\n');
                // Reads one char at a time and subtracts its UTF-8 byte count, so a byte-sized
                // Content-Length stops on the right char. The 10-byte body {"név":1} is 9 chars,
                // with é counting 2.
                for (var c = new char[1]; length > 0 && reader.Read(c, 0, 1) == 1; length -= Encoding.UTF8.GetByteCount(c)) request.Append(c[0]);

                // /status/404 gives Substring(8) = "404", so the reply's status and reason phrase
                // both carry 404.
                int status = target.StartsWith("/status/") ? int.Parse(target.Substring(8)) : 200;
                string encoding = target == "/gzip" || target == "/deflate" ? target.Substring(1) : null;
                if (target == "/slow") Thread.Sleep(2000);
                var answer = Encoding.UTF8.GetBytes(encoding != null ? "tömörített" : request.ToString());
                if (encoding != null)
                {
                    var ms = new MemoryStream();
                    // Disposing the compressor before ToArray flushes its final block, so the body
                    // sent is complete.
                    using (Stream z = encoding == "gzip" ? (Stream)new GZipStream(ms, CompressionMode.Compress) : new DeflateStream(ms, CompressionMode.Compress)) z.Write(answer, 0, answer.Length);
                    answer = ms.ToArray();
                }
                var head = "HTTP/1.1 " + status + " Teszt " + status + "\r\nContent-Length: " + answer.Length + "\r\nX-Server: teszt\r\nConnection: close\r\n" +
                    (encoding != null ? "Content-Encoding: " + encoding + "\r\n" : "") + "\r\n";
                stream.Write(Encoding.ASCII.GetBytes(head), 0, head.Length);
                stream.Write(answer, 0, answer.Length);
            }
        }
        catch (IOException) { }
    }

    public void Dispose() => listener.Stop();

    public static int FreePort()
    {
        var free = new TcpListener(IPAddress.Loopback, 0);
        free.Start();
        int port = ((IPEndPoint)free.LocalEndpoint).Port;
        free.Stop();
        return port;
    }
}
