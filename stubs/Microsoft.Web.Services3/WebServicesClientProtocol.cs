// Stand-in for WSE 3.0 (Microsoft.Web.Services3), which no registry here serves: only what RestClient and
// the OJOTE proxy call. UsernameToken builds the wsse:UsernameToken of the OASIS WS-Security UsernameToken
// profile; WebServicesClientProtocol puts it into a wsse:Security header of each SOAP request when its
// policy holds a UsernameOverTransportAssertion.
using System;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.Text;
using System.Web.Services.Protocols;
using System.Xml;
using Microsoft.Web.Services3.Design;
using Microsoft.Web.Services3.Security.Tokens;

namespace Microsoft.Web.Services3.Security.Tokens
{
    public enum PasswordOption { SendNone = 0, SendHashed = 1, SendPlainText = 2 }

    public class UsernameToken
    {
        internal const string WsseNs = "http://docs.oasis-open.org/wss/2004/01/oasis-200401-wss-wssecurity-secext-1.0.xsd";
        private const string WsuNs = "http://docs.oasis-open.org/wss/2004/01/oasis-200401-wss-wssecurity-utility-1.0.xsd";
        private const string ProfileNs = "http://docs.oasis-open.org/wss/2004/01/oasis-200401-wss-username-token-profile-1.0";

        private readonly string Username, Password;
        private readonly PasswordOption PasswordOption;

        public UsernameToken(string username, string password, PasswordOption passwordOption)
        {
            Username = username;
            Password = password;
            PasswordOption = passwordOption;
        }

        // Each call makes a fresh nonce and creation time, as each message needs its own.
        public XmlElement GetXml(XmlDocument document)
        {
            var nonce = new byte[16];
            using (var random = RandomNumberGenerator.Create()) random.GetBytes(nonce);
            string created = DateTime.UtcNow.ToString("yyyy-MM-ddTHH:mm:ss.fffZ");

            XmlElement token = document.CreateElement("wsse", "UsernameToken", WsseNs);
            token.Attributes.Append(document.CreateAttribute("wsu", "Id", WsuNs)).Value = "SecurityToken-" + Guid.NewGuid();
            token.AppendChild(document.CreateElement("wsse", "Username", WsseNs)).InnerText = Username;
            if (PasswordOption != PasswordOption.SendNone)
            {
                XmlElement password = document.CreateElement("wsse", "Password", WsseNs);
                if (PasswordOption == PasswordOption.SendHashed)
                {
                    byte[] digested = nonce.Concat(Encoding.UTF8.GetBytes(created + Password)).ToArray();
                    using (var sha1 = SHA1.Create()) password.InnerText = Convert.ToBase64String(sha1.ComputeHash(digested));
                    password.SetAttribute("Type", ProfileNs + "#PasswordDigest");
                }
                else
                {
                    password.InnerText = Password;
                    password.SetAttribute("Type", ProfileNs + "#PasswordText");
                }
                token.AppendChild(password);
            }
            XmlElement nonceElement = document.CreateElement("wsse", "Nonce", WsseNs);
            nonceElement.SetAttribute("EncodingType", "http://docs.oasis-open.org/wss/2004/01/oasis-200401-wss-soap-message-security-1.0#Base64Binary");
            nonceElement.InnerText = Convert.ToBase64String(nonce);
            token.AppendChild(nonceElement);
            token.AppendChild(document.CreateElement("wsu", "Created", WsuNs)).InnerText = created;
            return token;
        }
    }
}

namespace Microsoft.Web.Services3.Design
{
    public abstract class PolicyAssertion { }

    public class UsernameOverTransportAssertion : PolicyAssertion { }

    public class Policy
    {
        internal readonly PolicyAssertion[] Assertions;

        public Policy(PolicyAssertion[] assertions) { Assertions = assertions; }
    }
}

namespace Microsoft.Web.Services3
{
    public class WebServicesClientProtocol : SoapHttpClientProtocol
    {
        private UsernameToken credential;
        private Policy policy;

        public void SetClientCredential(UsernameToken token) { credential = token; }

        public void SetPolicy(Policy policy) { this.policy = policy; }

        protected override XmlWriter GetWriterForMessage(SoapClientMessage message, int bufferSize)
        {
            var writer = new StreamWriter(message.Stream, RequestEncoding ?? new UTF8Encoding(false), bufferSize);
            bool secured = credential != null && policy != null && policy.Assertions.OfType<UsernameOverTransportAssertion>().Any();
            // WSE's own pipeline also writes WS-Addressing headers and a wsu:Timestamp into the
            // security header. This stub adds only the UsernameToken.
            return secured ? new SecurityHeaderWriter(writer, credential) : new XmlTextWriter(writer);
        }

        // Writes the wsse:Security header with the token just before the SOAP body starts.
        private class SecurityHeaderWriter : XmlTextWriter
        {
            private readonly UsernameToken token;
            private bool headerWritten;

            public SecurityHeaderWriter(TextWriter writer, UsernameToken token) : base(writer) { this.token = token; }

            public override void WriteStartElement(string prefix, string localName, string ns)
            {
                if (!headerWritten && localName == "Body")
                {
                    headerWritten = true;
                    base.WriteStartElement(prefix, "Header", ns);
                    base.WriteStartElement("wsse", "Security", UsernameToken.WsseNs);
                    base.WriteAttributeString(prefix, "mustUnderstand", ns, "1");
                    token.GetXml(new XmlDocument()).WriteTo(this);
                    base.WriteEndElement();
                    base.WriteEndElement();
                }
                base.WriteStartElement(prefix, localName, ns);
            }
        }
    }
}
