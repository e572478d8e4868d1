// Stand-in for the OJOTE jogviszonyV12 web service (insurance status by TAJ), which can't be had here.
// Start: mono OjoteServer.exe http://127.0.0.1:PORT/ USER PASSWORD [DATA-FILE]
// It answers the SOAP operations jogviszonyTAJV12 and jogviszonyV12 (mode "T": by TAJ, "A": by personal
// data) from the data file (ojote.csv beside it), after checking the wsse:UsernameToken of the request
// (a wrong user, password or digest is a SOAP fault). hibaKod: 0 found, 1 bad TAJ, 2 no such person, 3 bad mode.
using System;
using System.IO;
using System.Linq;
using System.Net;
using System.Security;
using System.Security.Cryptography;
using System.Text;
using System.Threading;
using System.Xml;

public sealed class OjoteServer : IDisposable
{
    private const string SoapNs = "http://schemas.xmlsoap.org/soap/envelope/";
    private readonly HttpListener listener = new HttpListener();
    private readonly string user, password;
    private readonly string[][] people;

    public OjoteServer(string prefix, string user, string password, string dataFile)
    {
        this.user = user;
        this.password = password;
        people = File.ReadAllLines(dataFile, Encoding.UTF8).Skip(1).Select(l => l.Split(';')).ToArray();
        listener.Prefixes.Add(prefix);
        listener.Start();
        new Thread(() => { try { while (true) { var c = listener.GetContext(); ThreadPool.QueueUserWorkItem(_ => Handle(c)); } } catch (HttpListenerException) { } catch (ObjectDisposedException) { } }) { IsBackground = true }.Start();
    }

    public static void Main(string[] args)
    {
        using (new OjoteServer(args[0], args[1], args[2], args.Length > 3 ? args[3] : Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "ojote.csv")))
        {
            Console.WriteLine("OJOTE stand-in listening on " + args[0]);
            Thread.Sleep(Timeout.Infinite);
        }
    }

    private void Handle(HttpListenerContext context)
    {
        var doc = new XmlDocument();
        doc.Load(context.Request.InputStream);
        var ns = new XmlNamespaceManager(doc.NameTable);
        ns.AddNamespace("soap", SoapNs);
        ns.AddNamespace("wsse", "http://docs.oasis-open.org/wss/2004/01/oasis-200401-wss-wssecurity-secext-1.0.xsd");
        ns.AddNamespace("wsu", "http://docs.oasis-open.org/wss/2004/01/oasis-200401-wss-wssecurity-utility-1.0.xsd");
        var op = (XmlElement)doc.SelectSingleNode("/soap:Envelope/soap:Body/*", ns);
        string body;
        if (!Authenticated((XmlElement)doc.SelectSingleNode("//wsse:UsernameToken", ns), ns))
        {
            context.Response.StatusCode = 500;
            body = "<soap:Fault><faultcode>soap:Client</faultcode><faultstring>Hibás felhasználónév vagy jelszó</faultstring></soap:Fault>";
        }
        else
        {
            string Arg(string name) => op[name, op.NamespaceURI]?.InnerText.Trim() ?? "";
            string[] fields = { "szVezetek", "szUtonev1", "szUtonev2", "szHely", "szEv", "szHo", "szNap", "neme", "aVezetek", "aUtonev1", "aUtonev2" };
            string mode = op.LocalName == "jogviszonyTAJV12" ? "T" : Arg("mode");
            string[] answer;
            if (mode == "T")
                answer = !ValidTaj(Arg("taj")) ? new[] { "1", "Hibás TAJ szám", "" } : Found(people.FirstOrDefault(p => p[0] == Arg("taj")));
            else if (mode == "A")
                answer = Found(people.FirstOrDefault(p => fields.Select((f, i) => string.Equals(p[i + 1], Arg(f), StringComparison.CurrentCultureIgnoreCase)).All(b => b)));
            else
                answer = new[] { "3", "Ismeretlen lekérdezési mód: " + mode, "" };
            body = "<" + op.LocalName + "Response xmlns=\"" + op.NamespaceURI + "\"><return><hibaKod>" + answer[0] + "</hibaKod><hibaSzoveg>" +
                SecurityElement.Escape(answer[1]) + "</hibaSzoveg><jogviszony>" + answer[2] + "</jogviszony></return></" + op.LocalName + "Response>";
        }
        var bytes = Encoding.UTF8.GetBytes("<?xml version=\"1.0\" encoding=\"utf-8\"?><soap:Envelope xmlns:soap=\"" + SoapNs + "\"><soap:Body>" + body + "</soap:Body></soap:Envelope>");
        context.Response.ContentType = "text/xml; charset=utf-8";
        context.Response.OutputStream.Write(bytes, 0, bytes.Length);
        context.Response.Close();
    }

    private static string[] Found(string[] person) => person == null ? new[] { "2", "Nincs ilyen személy", "" } : new[] { "0", "", person[12] };

    // Nine digits; the ninth is the sum of the first eight, weighted 3 and 7 in turn, modulo 10.
    private static bool ValidTaj(string taj) =>
        taj.Length == 9 && taj.All(char.IsDigit) && taj.Take(8).Select((c, i) => (c - '0') * (i % 2 == 0 ? 3 : 7)).Sum() % 10 == taj[8] - '0';

    private bool Authenticated(XmlElement token, XmlNamespaceManager ns)
    {
        var pass = (XmlElement)token?.SelectSingleNode("wsse:Password", ns);
        if (pass == null || token.SelectSingleNode("wsse:Username", ns)?.InnerText != user) return false;
        if (pass.GetAttribute("Type").EndsWith("#PasswordText")) return pass.InnerText == password;
        byte[] nonce = Convert.FromBase64String(token.SelectSingleNode("wsse:Nonce", ns)?.InnerText ?? "");
        byte[] digested = nonce.Concat(Encoding.UTF8.GetBytes(token.SelectSingleNode("wsu:Created", ns)?.InnerText + password)).ToArray();
        using (var sha1 = SHA1.Create()) return Convert.ToBase64String(sha1.ComputeHash(digested)) == pass.InnerText;
    }

    public void Dispose() => listener.Close();
}
