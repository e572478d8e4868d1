/*
 * Runs EesztProxy through login, session loading, prescription and dispense handling and register
 * downloads, checking both result values and error codes. Calls report "OK", "ERR" or "EXC", or
 * true and false; after a failure Code reads the error triple and returns its code. SignedIn logs
 * in and loads the returned SAML assertion into the session, and an instance without it gets
 * NOT_AUTHENTICATED. The prescription test depends on call order and on state shared across
 * instances: the pharmacist dispenses the doctor's prescription, and that dispense must be deleted
 * before the prescription can be.
 */
using System;
using System.IO;
using System.Linq;
using System.Text;
using System.Xml.Linq;
using MainProxy;
using Xunit;

public class EesztTests
{
    private static readonly XNamespace Saml = "urn:oasis:names:tc:SAML:2.0:assertion";

    /// <summary>
    /// Asserts that an error is pending, that its message is non-empty and contained in the detail,
    /// and returns the code for comparison.
    /// </summary>
    private static string Code(EesztProxy eeszt)
    {
        string message = null, code = null, detail = null;
        Assert.True(eeszt.GetlastError(ref message, ref code, ref detail));
        Assert.NotEmpty(message);
        Assert.Contains(message, detail);
        return code;
    }

    private static EesztProxy SignedIn(string user = "orvos")
    {
        var eeszt = new EesztProxy();
        string saml = null;
        Assert.True(eeszt.LoginWithUsername(user, "jelszó", ref saml));
        // The two arrays pair names with values by index; a length mismatch throws
        // ArgumentException.
        eeszt.LoadSession(new[] { "SamlAssertion" }, new[] { saml });
        return eeszt;
    }

    [Fact]
    public void LoginsGiveSamlAssertionsAndEszigUrl()
    {
        var eeszt = new EesztProxy();
        Assert.Throws<ArgumentException>(() => eeszt.LoadSession(new[] { "a", "b" }, new[] { "1" }));
        string saml = null, url = null;
        Assert.True(eeszt.LoginWithUsername("orvos", "jelszó", ref saml));
        var assertion = XElement.Parse(saml);
        Assert.Equal("orvos", assertion.Element(Saml + "Subject").Element(Saml + "NameID").Value);
        // The assertion's validity end must lie after its issue time.
        Assert.True(DateTime.Parse(assertion.Element(Saml + "Conditions").Attribute("NotOnOrAfter").Value) > DateTime.Parse(assertion.Attribute("IssueInstant").Value));
        string Method() => XElement.Parse(saml).Descendants(Saml + "AuthnContextClassRef").Single().Value;
        // Token type "M" gives an MOTP context class and "O" an OTP one, checked by the suffix of
        // AuthnContextClassRef.
        Assert.True(eeszt.LoginWithToken("orvos", "jelszó", "M", "123456", ref saml));
        Assert.EndsWith(":MOTP", Method());
        Assert.True(eeszt.LoginWithToken("orvos", "jelszó", "O", "123456", ref saml));
        Assert.EndsWith(":OTP", Method());
        Assert.True(eeszt.LoginWithEszig("orvos", "token", "uid-1", ref saml));
        Assert.EndsWith(":eSzig", Method());
        // An empty token or password fails with false and its own error code.
        Assert.False(eeszt.LoginWithToken("orvos", "jelszó", "O", "", ref saml));
        Assert.Equal("EMPTY_TOKEN", Code(eeszt));
        Assert.False(eeszt.LoginWithUsername("orvos", "", ref saml));
        Assert.Equal("EMPTY_PASSWORD", Code(eeszt));

        // Without an EszigUrl session value the URL cannot be built.
        Assert.False(eeszt.GetEszigUrl("s1", "orvos", "Dr. Ő", "k1", "ORG001", ref url));
        Assert.Equal("NO_ESZIG_URL", Code(eeszt));
        eeszt.LoadSession(new[] { "EszigUrl" }, new[] { "https://eszig.test/login" });
        Assert.True(eeszt.GetEszigUrl("s1", "orvos", "Dr. Ő", "k1", "ORG001", ref url));
        // Parameters are appended in a fixed order and values are percent-encoded as UTF-8 with
        // %20 for a space, so "Dr. Ő" becomes Dr.%20%C5%90.
        Assert.Equal("https://eszig.test/login?sessionId=s1&eesztUser=orvos&userName=Dr.%20%C5%90&clientUserId=k1&organizationId=ORG001", url);
    }

    [Fact]
    public void PrescriptionIsCreatedSearchedDispensedAndDeleted()
    {
        string result = null, id = null, did = null;
        var anonymous = new EesztProxy();
        Assert.Equal("ERR", anonymous.PrescriptionSearch("SP", "ByPatient", "111111110", ref result));
        Assert.Equal("NOT_AUTHENTICATED", Code(anonymous));
        anonymous.ClearError();
        // After ClearError no error is pending, so GetlastError returns false.
        Assert.False(anonymous.GetlastError(ref result, ref result, ref result));

        var eeszt = SignedIn("orvos");
        // The XML starts with a UTF-8 preamble, which PrescriptionCreate accepts; id receives the
        // new prescription's id.
        Assert.Equal("OK", eeszt.PrescriptionCreate("INT-1", Encoding.UTF8.GetPreamble().Concat(Encoding.UTF8.GetBytes("<recept><patientId>111111119</patientId><szer>Ő</szer></recept>")).ToArray(), "1.0", ref id));
        Assert.Equal("ERR", eeszt.PrescriptionCreate("INT-2", Encoding.UTF8.GetBytes("nem xml"), "1.0", ref id));
        Assert.Equal("INVALID_PRESCRIPTION", Code(eeszt));

        Assert.Equal("OK", eeszt.PrescriptionSearch("SP", "ByPatient", "111111119", ref result));
        Assert.Contains("<prescriptions system=\"SP\"><prescription id=\"" + id + "\" integrationId=\"INT-1\" patientId=\"111111119\" status=\"ACTIVE\" prescriber=\"orvos\"><recept>", result);
        eeszt.PrescriptionSearch("BCP", "ByPatient", "111111119", ref result);
        // "BCP" is reported as system "DEFAULT", while "SP" was echoed as given.
        Assert.Contains("system=\"DEFAULT\"", result);
        Assert.Equal("OK", eeszt.PrescriptionSearchById("SP", false, "INTEGRATION", "INT-1", ref result));
        Assert.Contains("id=\"" + id + "\"", result);
        Assert.Equal("ERR", eeszt.PrescriptionSearchById("", false, "EESZT", "V-none", ref result));
        Assert.Equal("UNKNOWN_PRESCRIPTION", Code(eeszt));
        // An unknown search kind gives "EXC", separate from the "ERR" of rejected requests.
        Assert.Equal("EXC", eeszt.PrescriptionSearch("", "ByWhat", "", ref result));

        var pharmacist = SignedIn("patikus");
        var data = Encoding.UTF8.GetBytes("<kiadas>1 doboz</kiadas>");
        Assert.Equal("OK", pharmacist.DispenseInsert("BCP", DateTime.Now, "KI-1", "EESZT", id, "111111119", "TAJ", ref did));
        // did from DispenseInsert identifies the dispense; the first register of it succeeds.
        Assert.Equal("OK", pharmacist.DispenseRegister("BCP", DateTime.Now, "EESZT", did, data, "1.0", false));
        Assert.Equal("ERR", pharmacist.DispenseRegister("", DateTime.Now, "EESZT", did, data, "1.0", false));
        Assert.Equal("ALREADY_REGISTERED", Code(pharmacist));
        // With the last flag true, registering the same dispense by its integration id succeeds,
        // although the register by EESZT id was refused.
        Assert.Equal("OK", pharmacist.DispenseRegister("", DateTime.Now, "INTEGRATION", "KI-1", data, "1.0", true));
        Assert.Equal("OK", pharmacist.DispenseReview("EESZT", did, "rendben"));
        pharmacist.PrescriptionSearch("", "ByDispenser", "patikus", ref result);
        Assert.Contains("<dispense id=\"" + did + "\" integrationId=\"KI-1\" system=\"BCP\" status=\"REVIEWED\" dispenser=\"patikus\"", result);
        pharmacist.PrescriptionSearch("", "ByDispenserWDD", "patikus", ref result);
        // The WDD search returns no dispense elements for the same dispenser.
        Assert.DoesNotContain("<dispense", result);

        Assert.Equal("ERR", eeszt.PrescriptionDelete("SP", "EESZT", id, "téves"));
        // A dispensed prescription cannot be deleted, so its dispense has to be deleted first.
        Assert.Equal("DISPENSED", Code(eeszt));
        Assert.Equal("OK", pharmacist.DispenseDelete("SP", "EESZT", did, "visszavét"));
        Assert.Equal("ERR", pharmacist.DispenseReview("EESZT", did, "rendben"));
        Assert.Equal("DISPENSE_DELETED", Code(pharmacist));
        Assert.Equal("OK", eeszt.PrescriptionDelete("", "EESZT", id, "téves"));
        eeszt.PrescriptionSearchById("", true, "EESZT", id, ref result);
        // Passing true lets the search return the deleted prescription, which keeps its prescriber
        // and gains deleteReason.
        Assert.Contains("status=\"DELETED\" prescriber=\"orvos\" deleteReason=\"téves\"", result);
        Assert.Equal("ERR", pharmacist.DispenseInsert("", DateTime.Now, "KI-2", "EESZT", id, "111111119", "TAJ", ref did));
        // A deleted prescription accepts no new dispense.
        Assert.Equal("PRESCRIPTION_DELETED", Code(pharmacist));
    }

    [Fact]
    public void RegistersArePagedAndDownloaded()
    {
        var eeszt = SignedIn();
        int total = 0;
        string result = null, file = FileTests.Temp("torzs.xml", null);
        Assert.Equal("OK", eeszt.GetTorzs("BNO", 1, 2, ref total, ref result));
        // Page 1 with size 2 returns two entities, while total counts all 4 in the group.
        Assert.Equal(4, total);
        // A01 appears at verzio 2 with its changed name.
        Assert.Equal("<torzs entitasCsoportId=\"BNO\" totalRow=\"4\"><entitas id=\"A00\" verzio=\"1\" valtozasDt=\"2024-01-10\">Kolera</entitas>" +
            "<entitas id=\"A01\" verzio=\"2\" valtozasDt=\"2025-03-01\">Hastífusz és paratífusz (javított)</entitas></torzs>", result);

        Assert.Equal("OK", eeszt.DownloadTorzs(file, "BNO", 1, 1, 10, ref total));
        // With the extra 1 argument the file holds 2 entities, and the last is A01 without the
        // "(javított)" addition seen at verzio 2 above.
        Assert.Equal((2, "Hastífusz és paratífusz"), (total, XElement.Parse(File.ReadAllText(file)).Elements().Last().Value));
        // A null end date is accepted alongside the start date.
        Assert.Equal("OK", eeszt.DownloadNyilvantartas(file, "INTEZMENY", "", new DateTime(2024, 1, 1), null, 1, 10, ref total));
        Assert.Equal(2, total);

        Assert.Equal("ERR", eeszt.GetTorzs("NINCS", 1, 10, ref total, ref result));
        Assert.Equal("UNKNOWN_ENTITY_GROUP", Code(eeszt));
        // A file path in a missing directory gives "EXC" rather than "ERR".
        Assert.Equal("EXC", eeszt.DownloadTorzs("/nonexistent/dir/t.xml", "BNO", 1, 1, 10, ref total));
    }
}
