// Stand-in for the EESZT client library and the national EESZT service behind it, which can't be had here:
// only what EesztProxy calls. Sign-in issues SAML 2.0 assertions built from the input and remembers them for
// the process; the e-prescription (Gyse) and register (Tor) services accept only those that have not expired.
using System;
using System.Collections.Concurrent;
using System.Collections.Specialized;
using System.Xml.Linq;
using Eeszt.Alairas;
using Eeszt.Alairas.Tokens;
using Eeszt.Xml.Saml;

namespace Eeszt
{
    public class EesztException : Exception
    {
        public EesztException(string code, string message) : base(message) { Data["Code"] = code; }
    }
}

namespace Eeszt.Xml.Saml
{
    public class SamlAssertion
    {
        internal SamlAssertion(string xml) { Xml = xml; }
        public string Xml { get; }
    }
}

namespace Eeszt.Alairas.Tokens
{
    public class EesztTokenItem
    {
        internal EesztTokenItem(SamlAssertion assertion) { SamlAssertion = assertion; }
        public SamlAssertion SamlAssertion { get; }
    }
}

namespace Eeszt.Alairas
{
    // Issues the assertions and tells whether a session holds one of them that is still valid.
    internal static class AssertionIssuer
    {
        private static readonly XNamespace Saml = "urn:oasis:names:tc:SAML:2.0:assertion";
        private static readonly ConcurrentDictionary<string, DateTime> Issued = new ConcurrentDictionary<string, DateTime>();
        private static readonly TimeSpan Lifetime = TimeSpan.FromHours(1);

        public static EesztTokenItem Issue(string user, string method)
        {
            DateTime now = DateTime.UtcNow;
            string instant = now.ToString("yyyy-MM-ddTHH:mm:ss.fffZ");
            var assertion = new XElement(Saml + "Assertion", new XAttribute(XNamespace.Xmlns + "saml2", Saml),
                new XAttribute("ID", "_" + Guid.NewGuid().ToString("N")), new XAttribute("IssueInstant", instant), new XAttribute("Version", "2.0"),
                new XElement(Saml + "Issuer", "EESZT STS"),
                new XElement(Saml + "Subject", new XElement(Saml + "NameID", user)),
                new XElement(Saml + "Conditions", new XAttribute("NotBefore", instant), new XAttribute("NotOnOrAfter", (now + Lifetime).ToString("yyyy-MM-ddTHH:mm:ss.fffZ"))),
                new XElement(Saml + "AuthnStatement", new XAttribute("AuthnInstant", instant),
                    new XElement(Saml + "AuthnContext", new XElement(Saml + "AuthnContextClassRef", method))));
            string xml = assertion.ToString(SaveOptions.DisableFormatting);
            Issued[xml] = now + Lifetime;
            return new EesztTokenItem(new SamlAssertion(xml));
        }

        // The user the session's assertion was issued to; refused unless it was issued here and is still valid.
        public static string User(NameValueCollection session)
        {
            string xml = session?["SamlAssertion"];
            if (string.IsNullOrEmpty(xml)) throw new EesztException("NOT_AUTHENTICATED", "Nincs bejelentkezve: a munkamenetben nincs SAML assertion.");
            if (!Issued.TryGetValue(xml, out DateTime expires)) throw new EesztException("INVALID_ASSERTION", "A SAML assertion nem az EESZT-től származik.");
            if (DateTime.UtcNow >= expires) throw new EesztException("ASSERTION_EXPIRED", "A SAML assertion lejárt.");
            return XElement.Parse(xml).Element(Saml + "Subject").Element(Saml + "NameID").Value;
        }
    }
}

namespace Eeszt.Sts
{
    public class Sts
    {
        public Sts(NameValueCollection sessionInfo) { }

        private static void Require(string value, string code, string what)
        {
            if (string.IsNullOrEmpty(value)) throw new EesztException(code, "Hiányzó " + what + ".");
        }

        public EesztTokenItem GetSamlTicketWithUsername(string username, string password)
        {
            Require(username, "EMPTY_USERNAME", "felhasználónév");
            Require(password, "EMPTY_PASSWORD", "jelszó");
            return AssertionIssuer.Issue(username, "urn:oasis:names:tc:SAML:2.0:ac:classes:Password");
        }

        public EesztTokenItem GetSamlTicketWithOtp(string username, string password, string token) => WithToken(username, password, token, "OTP");

        public EesztTokenItem GetSamlTicketWithMotp(string username, string password, string token) => WithToken(username, password, token, "MOTP");

        private EesztTokenItem WithToken(string username, string password, string token, string kind)
        {
            Require(username, "EMPTY_USERNAME", "felhasználónév");
            Require(password, "EMPTY_PASSWORD", "jelszó");
            Require(token, "EMPTY_TOKEN", kind + " token");
            return AssertionIssuer.Issue(username, "urn:eeszt:ac:classes:" + kind);
        }

        public EesztTokenItem GetSamlWithEszig(string username, string token, string uid)
        {
            Require(username, "EMPTY_USERNAME", "felhasználónév");
            Require(token, "EMPTY_TOKEN", "eSzig token");
            Require(uid, "EMPTY_UID", "eSzig azonosító");
            return AssertionIssuer.Issue(username, "urn:eeszt:ac:classes:eSzig");
        }
    }
}

namespace Eeszt.Stsp
{
    public class EszigEidServiceNoSaml
    {
        private readonly string address;

        public EszigEidServiceNoSaml(NameValueCollection sessionInfo) { address = sessionInfo?["EszigUrl"]; }

        public string VastagKliensRequest(string sessionId, string eesztUser, string userName, string clientUserId, string organizationId)
        {
            if (string.IsNullOrEmpty(address)) throw new EesztException("NO_ESZIG_URL", "A munkamenetben nincs eSzig cím (EszigUrl).");
            return address + (address.Contains("?") ? "&" : "?") + "sessionId=" + Uri.EscapeDataString(sessionId ?? "") + "&eesztUser=" + Uri.EscapeDataString(eesztUser ?? "") +
                "&userName=" + Uri.EscapeDataString(userName ?? "") + "&clientUserId=" + Uri.EscapeDataString(clientUserId ?? "") + "&organizationId=" + Uri.EscapeDataString(organizationId ?? "");
        }
    }
}
