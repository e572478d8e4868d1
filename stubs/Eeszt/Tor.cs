// Stand-in for the EESZT register service client (Tor), part of the EESZT stand-in (see Sts.cs): the entity
// groups and their entries, with versions and change dates, come from eeszt-torzs.csv beside it.
using System;
using System.Collections.Generic;
using System.Collections.Specialized;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Xml.Linq;
using Eeszt.Alairas;

namespace Eeszt.Tor
{
    public class Tor
    {
        private class Entry { public string Group, Id, Name; public int Version; public DateTime Changed; }

        // read from beside the stand-in's own assembly (CodeBase: where it was loaded from, also when shadow-copied)
        private static readonly Lazy<List<Entry>> Entries = new Lazy<List<Entry>>(() =>
            File.ReadAllLines(Path.Combine(Path.GetDirectoryName(new Uri(typeof(Entry).Assembly.CodeBase).LocalPath), "eeszt-torzs.csv"), System.Text.Encoding.UTF8).Skip(1)
                .Select(l => l.Split(';'))
                .Select(f => new Entry { Group = f[0], Id = f[1], Version = int.Parse(f[2]), Changed = DateTime.ParseExact(f[3], "yyyy-MM-dd", CultureInfo.InvariantCulture), Name = f[4] })
                .ToList());

        public Tor(NameValueCollection sessionInfo) { AssertionIssuer.User(sessionInfo); }

        private static List<Entry> Group(string group)
        {
            var entries = Entries.Value.Where(e => e.Group == group).ToList();
            if (entries.Count == 0) throw new EesztException("UNKNOWN_ENTITY_GROUP", "Nincs ilyen entitáscsoport: " + group);
            return entries;
        }

        // One page (numbered from 1) of the entries as XML; totalRow gets the number of all of them.
        private static string Page(string group, IEnumerable<Entry> entries, int pageNumber, int pageSize, ref int totalRow)
        {
            var all = entries.OrderBy(e => e.Id).ThenBy(e => e.Version).ToList();
            totalRow = all.Count;
            return new XElement("torzs", new XAttribute("entitasCsoportId", group), new XAttribute("totalRow", totalRow),
                all.Skip(Math.Max(0, pageNumber - 1) * pageSize).Take(pageSize).Select(e => new XElement("entitas",
                    new XAttribute("id", e.Id), new XAttribute("verzio", e.Version), new XAttribute("valtozasDt", e.Changed.ToString("yyyy-MM-dd")), e.Name)))
                .ToString(SaveOptions.DisableFormatting);
        }

        // The newest version of each entry of the group.
        public string GetTorzs(NameValueCollection s, string entitasCsoportId, int pageNumber, int pageSize, ref int totalRow, ref string result)
        {
            result = Page(entitasCsoportId, Group(entitasCsoportId).GroupBy(e => e.Id).Select(g => g.OrderBy(e => e.Version).Last()), pageNumber, pageSize, ref totalRow);
            return "OK";
        }

        // The entries as they stood in the given version of the group.
        public string DownloadTorzs(NameValueCollection s, string filePath, string entitasCsoportId, int verzioszam, int pageNumber, int pageSize, ref int totalRow)
        {
            var entries = Group(entitasCsoportId).Where(e => e.Version <= verzioszam).GroupBy(e => e.Id).Select(g => g.OrderBy(e => e.Version).Last());
            File.WriteAllText(filePath, Page(entitasCsoportId, entries, pageNumber, pageSize, ref totalRow));
            return "OK";
        }

        // The entries of the group, or the one entry, changed within the window (either end may be open).
        public string DownloadNyilvantartas(NameValueCollection s, string filePath, string entitasCsoportId, string entitasId, DateTime? valtozasStartDt, DateTime? valtozasEndDt, int pageNumber, int pageSize, ref int totalRow)
        {
            var entries = Group(entitasCsoportId).Where(e => (string.IsNullOrEmpty(entitasId) || e.Id == entitasId) &&
                (valtozasStartDt == null || e.Changed >= valtozasStartDt) && (valtozasEndDt == null || e.Changed <= valtozasEndDt));
            File.WriteAllText(filePath, Page(entitasCsoportId, entries, pageNumber, pageSize, ref totalRow));
            return "OK";
        }
    }
}
