using System;
using System.IO;
using System.Linq;
using DorbeNor.Enova.ImportZLA;
using DorbeNor.Enova.ImportZLA.XmlModels;
using Soneta.Business;
using Soneta.Kadry;
using Soneta.Kalend;
using Soneta.Types;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace DorbeNor.Enova.ImportZLA.Tests
{
    /// <summary>A database of the stand-in host with the two absence definitions set in the settings.</summary>
    internal class Baza
    {
        /// <summary>
        /// Each instance starts from a new Login; the config is built last because it takes both
        /// definitions, which the importer tests expect to be used for sick leave and for family
        /// care.
        /// </summary>
        public Baza()
        {
            Session = new Login().CreateSession(false, false);
            Chorobowe = Session.AddRow(new DefinicjaNieobecnosci { Nazwa = "Zwolnienie chorobowe" });
            Opieka = Session.AddRow(new DefinicjaNieobecnosci { Nazwa = "Opieka nad członkiem rodziny" });
            Config = new ZlaEnovaConfig(Session) { ZwolnienieChorobowe = Chorobowe, OpiekaNadCzlonkiemRodziny = Opieka };
        }

        public Session Session { get; }
        public DefinicjaNieobecnosci Chorobowe { get; }
        public DefinicjaNieobecnosci Opieka { get; }
        public ZlaEnovaConfig Config { get; }

        /// <summary>
        /// PESEL may be null, as the passport test does; the status defaults to current, and
        /// Archiwalny is passed to test the refusal for an archived employee.
        /// </summary>
        public Pracownik Pracownik(string pesel, string nazwisko, InformacjeOArchiwum status = InformacjeOArchiwum.Aktualny)
        {
            var pracownik = Session.AddRow(new Pracownik { PESEL = pesel, Nazwisko = nazwisko, Imie = "Jan" });
            pracownik.Archiwum.Status = status;
            return pracownik;
        }

        /// <summary>Sets SaveLocation to a new folder with its Logi subfolder and the summary mail to the port.</summary>
        public string UstawZapisIPoczte(int port)
        {
            // Creates <temp>/<guid>/Logi in one call and keeps its parent, so SaveLocation already
            // has the Logi subfolder where the xlsx copy of the report is later looked for.
            string folder = Directory.CreateDirectory(Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString("N"), "Logi")).Parent.FullName;
            Config.SaveLocation = folder;
            Config.SendLogsEmail = "kadry@firma.pl";
            // The object is not kept; the tests rely only on the values set while building it,
            // which point the summary mail at the local SMTP server on the given port.
            _ = new EnovaMailConfig(Session) { Serwer = "localhost", Port = port, Nadawca = "zla@firma.pl" };
            return folder;
        }

        /// <summary>
        /// Single throws unless exactly one employee has the PESEL; the 2000–2100 window takes in
        /// every absence these tests create.
        /// </summary>
        public NieobecnośćPracownika[] Nieobecnosci(string pesel) =>
            KadryModule.GetInstance(Session).Pracownicy.WgPESEL[pesel].Single().Nieobecnosci
                .GetIntersectedRows(new FromTo(new Date(2000, 1, 1), new Date(2100, 1, 1))).Cast<NieobecnośćPracownika>().ToArray();

        /// <summary>
        /// Dates stay strings, as the XML carries them, so tests can pass invalid ones such as
        /// month 13. The hospital element is always present, with null ends when none are given.
        /// Series ZA with numer "1" yields ZA1, and the lower-case "j06" is expected back as J06.
        /// </summary>
        public static DokumentyEzla Dokument(string pesel, string od, string @do, string numer = "1", string kodPokrewienstwa = null, string dataUrodzenia = null, string status = "wystawione", string szpitalOd = null, string szpitalDo = null)
        {
            return new DokumentyEzla
            {
                DaneUbezpieczonego = new DaneUbezpieczonego { Pesel = pesel },
                DaneDokumentu = new DaneDokumentu
                {
                    Seria = "ZA",
                    Numer = numer,
                    Status = status,
                    DataWystawienia = od,
                    OkresZwolnienia = new OkresZwolnienia { DataOd = od, DataDo = @do },
                    OkresWSzpitalu = new OkresWSzpitalu { DataOd = szpitalOd, DataDo = szpitalDo },
                    KodPokrewienstwa = kodPokrewienstwa,
                    DataUrodzeniaOsoby = dataUrodzenia,
                    KodChorobyA = "j06"
                }
            };
        }

        /// <summary>
        /// Wraps all the given documents in one report and writes it under a random name in the
        /// folder, so earlier files are never overwritten.
        /// </summary>
        public static string Plik(string folder, params DokumentyEzla[] dokumenty)
        {
            var raport = new RaportEzla();
            raport.DokumentyEzla.AddRange(dokumenty);
            string plik = Path.Combine(folder, Guid.NewGuid().ToString("N") + ".xml");
            File.WriteAllText(plik, RaportEzla.Serialize(raport));
            return plik;
        }
    }
}
