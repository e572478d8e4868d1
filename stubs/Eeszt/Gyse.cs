// Stand-in for the EESZT e-prescription service client (Gyse), part of the EESZT stand-in (see Sts.cs): it
// keeps prescriptions and their dispenses in memory for the process and answers from them. Ids are the
// stand-in's own ("EESZT" id type) or the caller's integration ids ("INTEGRATION").
using System;
using System.Collections.Generic;
using System.Collections.Specialized;
using System.Linq;
using System.Xml;
using System.Xml.Linq;
using Eeszt.Alairas;
using Eeszt.Igenylesek;

namespace Eeszt.Igenylesek
{
    internal class Dispense
    {
        public string Id, IntegrationId, PatientId, Dispenser, System, Status = "INSERTED", Note;
        public DateTime Timestamp;
        public byte[] Data;
    }

    internal class Prescription
    {
        public string Id, IntegrationId, PatientId, Prescriber, Status = "ACTIVE", DeleteReason;
        public byte[] Data;
        public readonly List<Dispense> Dispenses = new List<Dispense>();
    }
}

namespace Eeszt.Xml
{
    internal static class EesztXml
    {
        // XML data as the caller's bytes hold it, a byte-order mark or an encoding declaration included.
        public static XElement Parse(byte[] data) => XElement.Load(new System.IO.MemoryStream(data));

        public static XElement ToXml(Prescription p, bool withDispenses, bool extended) =>
            new XElement("prescription", new XAttribute("id", p.Id), new XAttribute("integrationId", p.IntegrationId), new XAttribute("patientId", p.PatientId),
                new XAttribute("status", p.Status), new XAttribute("prescriber", p.Prescriber),
                extended && p.DeleteReason != null ? new XAttribute("deleteReason", p.DeleteReason) : null,
                Parse(p.Data),
                withDispenses ? p.Dispenses.Select(d => new XElement("dispense", new XAttribute("id", d.Id), new XAttribute("integrationId", d.IntegrationId),
                    new XAttribute("system", d.System), new XAttribute("status", d.Status), new XAttribute("dispenser", d.Dispenser),
                    new XAttribute("timestamp", d.Timestamp.ToString("s")), d.Note != null ? new XAttribute("note", d.Note) : null,
                    extended && d.Data != null ? Parse(d.Data) : null)) : null);

        public static string List(string system, IEnumerable<XElement> items) =>
            new XElement("prescriptions", new XAttribute("system", system), items).ToString(SaveOptions.DisableFormatting);
    }
}

namespace Eeszt.EGyse
{
    using Eeszt.Xml;

    public class Gyse
    {
        private static readonly List<Prescription> Store = new List<Prescription>();
        private static int lastId;
        private readonly string user;

        public Gyse(NameValueCollection sessionInfo) { user = AssertionIssuer.User(sessionInfo); }

        private static string NewId(string prefix) => prefix + System.Threading.Interlocked.Increment(ref lastId).ToString("D8");

        private static Prescription Find(string idType, string id)
        {
            lock (Store)
            {
                var p = Store.FirstOrDefault(x => idType == "INTEGRATION" ? x.IntegrationId == id : x.Id == id);
                return p ?? throw new EesztException("UNKNOWN_PRESCRIPTION", "Nincs ilyen vény: " + idType + " " + id);
            }
        }

        private static Dispense FindDispense(string idType, string id)
        {
            lock (Store)
            {
                var d = Store.SelectMany(p => p.Dispenses).FirstOrDefault(x => idType == "INTEGRATION" ? x.IntegrationId == id : x.Id == id);
                if (d?.Status == "DELETED") throw new EesztException("DISPENSE_DELETED", "A kiadás törölve van.");
                return d ?? throw new EesztException("UNKNOWN_DISPENSE", "Nincs ilyen kiadás: " + idType + " " + id);
            }
        }

        private static string Search(string system, Func<Prescription, bool> match, bool withDispenses, bool extended, ref string result)
        {
            lock (Store) result = EesztXml.List(system, Store.Where(match).Select(p => EesztXml.ToXml(p, withDispenses, extended)).ToList());
            return "OK";
        }

        // The one prescription of the id, looked up once, with its dispenses.
        private static string ById(string system, string idType, string id, bool extended, ref string result)
        {
            var found = Find(idType, id);
            return Search(system, p => p == found, true, extended, ref result);
        }

        public string PrescriptionSearchByPatient(NameValueCollection s, string patientId, ref string result) => Search("DEFAULT", p => p.PatientId == patientId, false, false, ref result);
        public string PrescriptionSearchByPatientSP(NameValueCollection s, string patientId, ref string result) => Search("SP", p => p.PatientId == patientId, false, false, ref result);
        public string prescriptionSearchByDispenser(NameValueCollection s, string dispenser, ref string result) => Search("DEFAULT", p => p.Dispenses.Any(d => d.Dispenser == dispenser), true, false, ref result);
        public string prescriptionSearchByDispenserWithoutDispenseData(NameValueCollection s, string dispenser, ref string result) => Search("DEFAULT", p => p.Dispenses.Any(d => d.Dispenser == dispenser), false, false, ref result);
        public string PrescriptionSearchById(NameValueCollection s, string idType, string id, ref string result) => ById("DEFAULT", idType, id, false, ref result);
        public string PrescriptionSearchByIdSP(NameValueCollection s, string idType, string id, ref string result) => ById("SP", idType, id, false, ref result);
        public string PrescriptionExtendedSearchById(NameValueCollection s, string idType, string id, ref string result) => ById("DEFAULT", idType, id, true, ref result);

        public string PrescriptionCreate(NameValueCollection s, string integrationId, byte[] prescriptionData, string xmlversion, ref string prescriptionId)
        {
            XElement data;
            try { data = EesztXml.Parse(prescriptionData); }
            catch (XmlException ex) { throw new EesztException("INVALID_PRESCRIPTION", "A vény adatai nem XML: " + ex.Message); }
            string patient = data.DescendantsAndSelf().FirstOrDefault(e => e.Name.LocalName == "patientId")?.Value;
            if (string.IsNullOrEmpty(patient)) throw new EesztException("INVALID_PRESCRIPTION", "A vényen nincs patientId.");
            var p = new Prescription { Id = NewId("V"), IntegrationId = integrationId, PatientId = patient, Prescriber = user, Data = prescriptionData };
            lock (Store) Store.Add(p);
            prescriptionId = p.Id;
            return "OK";
        }

        private string Delete(string idType, string id, string desc)
        {
            var p = Find(idType, id);
            if (p.Status == "DELETED") throw new EesztException("ALREADY_DELETED", "A vény már törölve van.");
            if (p.Dispenses.Any(d => d.Status != "DELETED")) throw new EesztException("DISPENSED", "Kiadott vény nem törölhető.");
            (p.Status, p.DeleteReason) = ("DELETED", desc);
            return "OK";
        }

        public string PrescriptionDelete(NameValueCollection s, string idType, string id, string desc) => Delete(idType, id, desc);
        public string PrescriptionDeleteSP(NameValueCollection s, string idType, string id, string desc) => Delete(idType, id, desc);

        private string Insert(string system, DateTime timestamp, string integrationId, string idType, string id, string patientId, string patientIdType, ref string dispenseId)
        {
            var p = Find(idType, id);
            if (p.Status == "DELETED") throw new EesztException("PRESCRIPTION_DELETED", "Törölt vényre nem lehet kiadást rögzíteni.");
            if (p.PatientId != patientId) throw new EesztException("PATIENT_MISMATCH", "A vény nem ehhez a beteghez tartozik.");
            var d = new Dispense { Id = NewId("K"), IntegrationId = integrationId, PatientId = patientId, Dispenser = user, System = system, Timestamp = timestamp };
            lock (Store) p.Dispenses.Add(d);
            dispenseId = d.Id;
            return "OK";
        }

        public string DispenseInsert(NameValueCollection s, DateTime t, string integrationId, string idType, string id, string patientId, string patientIdType, ref string dispenseId) => Insert("DEFAULT", t, integrationId, idType, id, patientId, patientIdType, ref dispenseId);
        public string DispenseInsertSP(NameValueCollection s, DateTime t, string integrationId, string idType, string id, string patientId, string patientIdType, ref string dispenseId) => Insert("SP", t, integrationId, idType, id, patientId, patientIdType, ref dispenseId);
        public string DispenseInsertBCP(NameValueCollection s, DateTime t, string integrationId, string idType, string id, string patientId, string patientIdType, ref string dispenseId) => Insert("BCP", t, integrationId, idType, id, patientId, patientIdType, ref dispenseId);

        private string Register(string system, DateTime timestamp, string idType, string id, byte[] data, string xmlversion, bool modify)
        {
            var d = FindDispense(idType, id);
            if (modify != (d.Data != null)) throw new EesztException(modify ? "NOT_REGISTERED" : "ALREADY_REGISTERED", modify ? "A kiadás még nincs regisztrálva." : "A kiadás már regisztrálva van.");
            try { EesztXml.Parse(data); }
            catch (XmlException ex) { throw new EesztException("INVALID_DISPENSE", "A kiadás adatai nem XML: " + ex.Message); }
            (d.Data, d.Timestamp, d.Status) = (data, timestamp, modify ? "MODIFIED" : "REGISTERED");
            if (!modify) d.System = system;
            return "OK";
        }

        public string DispenseRegister(NameValueCollection s, DateTime t, string idType, string id, byte[] data, string xmlversion) => Register("DEFAULT", t, idType, id, data, xmlversion, false);
        public string DispenseRegisterBCP(NameValueCollection s, DateTime t, string idType, string id, byte[] data, string xmlversion) => Register("BCP", t, idType, id, data, xmlversion, false);
        public string DispenseModify(NameValueCollection s, DateTime t, string idType, string id, byte[] data, string xmlversion) => Register(null, t, idType, id, data, xmlversion, true);

        private string DeleteDispense(string idType, string id, string desc)
        {
            var d = FindDispense(idType, id);
            (d.Status, d.Note) = ("DELETED", desc);
            return "OK";
        }

        public string DispenseDelete(NameValueCollection s, DateTime t, string idType, string id, string desc) => DeleteDispense(idType, id, desc);
        public string DispenseDeleteBCP(NameValueCollection s, DateTime t, string idType, string id, string desc) => DeleteDispense(idType, id, desc);

        public string DispenseReview(NameValueCollection s, string idType, string id, string desc)
        {
            var d = FindDispense(idType, id);
            if (d.Data == null) throw new EesztException("NOT_REGISTERED", "Regisztrálatlan kiadás nem felülvizsgálható.");
            (d.Status, d.Note) = ("REVIEWED", desc);
            return "OK";
        }
    }
}
