/*
 * Drives RestClient against the echoing HttpServer, so each answer's text shows the request line,
 * headers and body the client actually sent. The tests cover the verb methods, compressed and
 * failed answers, a timeout, a refused connection, TLS with a client certificate, and the username
 * token.
 */
using System;
using System.Linq;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Text;
using System.Xml;
using MainProxy;
using Xunit;

public class RestClientTests
{
    /// <summary>
    /// Points a fresh client at url plus endPointSuffix and decodes the bytes the call returns as
    /// UTF-8.
    /// </summary>
    private static string Call(Func<RestClient, byte[]> call, string url, string endPointSuffix = "/")
    {
        var rest = new RestClient();
        rest.SetEndPoint(url + endPointSuffix);
        return Encoding.UTF8.GetString(call(rest));
    }

    [Fact]
    public void VerbsReachTheServerWithParametersHeadersAndBody()
    {
        using (var server = new HttpServer())
        {
            var body = Encoding.UTF8.GetBytes("{\"név\":1}");
            string[] keys = { "Accept", "X-Kulcs" }, values = { "application/json", "érték1" };
            // The endpoint ends in /api/, yet the request line shows /api?a=1&b=2, so the slash
            // before the query is not sent.
            Assert.StartsWith("GET /api?a=1&b=2 HTTP", Call(r => r.Get("a=1&b=2"), server.Url, "/api/"));
            Assert.Contains("\nX-Kulcs: érték1\n", Call(r => r.GetV2("", keys, values), server.Url));
            Assert.Contains("\nAccept: application/json\n", Call(r => r.DeleteV2("", keys, values), server.Url));
            Assert.StartsWith("DELETE / ", Call(r => r.Delete(null), server.Url));
            var post = Call(r => r.Post("x=1", body, "application/json"), server.Url);
            Assert.StartsWith("POST /?x=1 ", post);
            Assert.Contains("\nContent-Type: application/json\n", post);
            Assert.EndsWith("\n\n{\"név\":1}", post);
            // A null body still goes out with Content-Length: 0.
            Assert.Contains("\nContent-Length: 0\n", Call(r => r.PostV2("", null, "", keys, values), server.Url));
            Assert.EndsWith("\n\n{\"név\":1}", Call(r => r.Put("", body, "text/plain"), server.Url));
            Assert.StartsWith("PUT ", Call(r => r.PutV2("", body, "text/plain", keys, values), server.Url));

            var rest = new RestClient();
            rest.SetEndPoint(server.Url);
            string headers = null;
            // The verb is given in lower case and sent as POST; headers receives the response
            // headers, which include the server's X-Server.
            Assert.StartsWith("POST ", Encoding.UTF8.GetString(rest.HttpRequest("post", "", body, "text/plain", keys, values, ref headers)));
            Assert.Contains("X-Server: teszt", headers);
            // Teszt 200 is the reason phrase HttpServer writes, so the description is taken from
            // the response.
            Assert.Equal((200, "Teszt 200", false), (rest.LastHttpStatusCode, rest.LastHttpStatusDescription, rest.HasError));
            // One key with no value yields an empty answer and the size-mismatch message.
            Assert.Empty(rest.GetV2("", new[] { "a" }, new string[0]));
            Assert.Contains("Két tömb mérete nem egyezik meg!", rest.LastErrorFull);
        }
    }

    [Fact]
    public void CompressedAndFailedAnswers()
    {
        using (var server = new HttpServer())
        {
            // The client undoes gzip and deflate and returns the decoded text.
            Assert.Equal("tömörített", Call(r => r.Get(""), server.Url, "/gzip"));
            Assert.Equal("tömörített", Call(r => r.Get(""), server.Url, "/deflate"));

            var rest = new RestClient();
            rest.SetEndPoint(server.Url + "/status/404");
            // A 404 still returns the echoed body, while HasError turns true.
            Assert.StartsWith("GET /status/404 ", Encoding.UTF8.GetString(rest.Get("")));
            Assert.Equal((404, "Teszt 404", true), (rest.LastHttpStatusCode, rest.LastHttpStatusDescription, rest.HasError));
            Assert.Contains("HTTP status: NotFound", rest.LastErrorFull);

            rest.SetEndPoint(server.Url + "/slow");
            // 300 ms against the server's two-second sleep forces a timeout; the check on imeout
            // matches either capitalisation.
            rest.Timeout = 300;
            Assert.Empty(rest.Get(""));
            Assert.Contains("imeout", rest.LastErrorFull);
            rest.ClearError();
            Assert.Equal("", rest.LastErrorFull);
        }
        var refused = new RestClient();
        // Nothing is expected to listen on port 1, so the call fails with status 0 and a
        // WebException.
        refused.SetEndPoint("http://127.0.0.1:1");
        Assert.Empty(refused.Get(""));
        Assert.Equal(0, refused.LastHttpStatusCode);
        Assert.IsType<System.Net.WebException>(refused.LastError);
    }

    [Fact]
    public void HttpsTrustProtocolsAndClientCertificate()
    {
        var rest = new RestClient();
        // the constructor turns on Tls11 and Tls12 alone
        Assert.True(rest.SetSecurityProtocol("tls1.0"));
        Assert.StartsWith("Tls, ", rest.securityProtocols());

        using (var server = new HttpServer(new X509Certificate2(TestCerts.Pfx("localhost", "pw"), "pw")))
        {
            rest.SetEndPoint(server.Url);
            rest.SetIgnorePolicyErrors(false);
            Assert.Empty(rest.Get(""));
            Assert.True(rest.HasError);

            rest.SetIgnorePolicyErrors(true);
            // The client certificate is loaded from PFX bytes with its password, and the server
            // then records its subject.
            rest.SetCertificateKeyBinary(TestCerts.Pfx("kliens", "titok"), "titok");
            Assert.StartsWith("GET / ", Encoding.UTF8.GetString(rest.Get("")));
            Assert.Equal("CN=kliens", server.ClientCertificate);
            var other = new RestClient();
            other.SetEndPoint(server.Url);
            Assert.Empty(other.Get(""));
            Assert.True(other.HasError);

            // A wrong PFX password surfaces as a CryptographicException in LastError.
            rest.SetCertificateKeyBinary(TestCerts.Pfx("kliens", "titok"), "rossz");
            Assert.Empty(rest.Get(""));
            Assert.IsAssignableFrom<CryptographicException>(rest.LastError);
            rest.SetIgnorePolicyErrors(false);
        }
    }

    [Fact]
    public void UsernameTokenFollowsTheProfile()
    {
        var rest = new RestClient();
        var ns = new XmlNamespaceManager(new NameTable());
        ns.AddNamespace("wsse", "http://docs.oasis-open.org/wss/2004/01/oasis-200401-wss-wssecurity-secext-1.0.xsd");
        var token = new XmlDocument();
        // The token must carry the plain password with a PasswordText type.
        token.LoadXml(rest.GetUsernameToken("felhasználó", "jelszó", 2));
        Assert.Equal("felhasználó", token.SelectSingleNode("wsse:UsernameToken/wsse:Username", ns).InnerText);
        var password = (XmlElement)token.SelectSingleNode("wsse:UsernameToken/wsse:Password", ns);
        Assert.Equal(("jelszó", true), (password.InnerText, password.GetAttribute("Type").EndsWith("#PasswordText")));
    }
}
