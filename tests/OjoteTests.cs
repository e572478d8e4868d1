/*
 * Runs an OjoteServer on a free loopback port, fed from ojote.csv and guarded by a user name and
 * password. It checks OjoteProxy lookups by TAJ number and by personal data before initialisation,
 * with the right credentials and with a wrong password.
 */
using System.IO;
using MainProxy;
using Xunit;

public class OjoteTests
{
    private static (OjoteServer, string) Start()
    {
        var url = "http://127.0.0.1:" + HttpServer.FreePort() + "/";
        return (new OjoteServer(url, "kliens", "jelszó", Path.Combine(System.AppDomain.CurrentDomain.BaseDirectory, "ojote.csv")), url);
    }

    /// <summary>
    /// Flattens a reply to code|text|status so one string comparison checks all three fields.
    /// </summary>
    private static string Show(MainProxy.OjoteService.jogviszonyV12Return r) => r.hibaKod + "|" + r.hibaSzoveg + "|" + r.jogviszony;

    [Fact]
    public void InsuranceStatusByTajAndByPersonalData()
    {
        var (server, url) = Start();
        using (server)
        {
            var ojote = new OjoteProxy();
            Assert.Equal("-1|Inicializálás nem történt meg|", Show(ojote.jogviszonyTAJ("orvos", "111111110")));
            ojote.InitService(url, "PROG1", "kliens", "jelszó");
            Assert.Equal("0||Z", Show(ojote.jogviszonyTAJ("orvos", "111111110")));
            Assert.Equal("2|Nincs ilyen személy|", Show(ojote.jogviszonyTAJ("orvos", "333333330")));
            Assert.Equal("0||K", Show(ojote.jogviszony("orvos", "A", "", "kiss", "Péter", "", "Győr", "2001", "12", "01", "1", "Horváth", "Anna", "Júlia", "2026.12.18")));

            // Re-initialising replaces the credentials, so the next call is answered with code -1.
            ojote.InitService(url, "PROG1", "kliens", "rossz");
            Assert.Equal("-1|Hibás felhasználónév vagy jelszó|", Show(ojote.jogviszonyTAJ("orvos", "111111110")));
        }
    }
}
