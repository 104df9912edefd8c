/*
 * Drives the Importer directly with single e-ZLA documents built by Baza and checks which absences
 * reach the database and which report lines come back. Each test gets its own Baza through the
 * field initializer, because xUnit creates a new class instance for every test. Importuj returns
 * only the description texts, so the assertions compare messages. All dates fall in March 2024,
 * and Okres builds such periods from day numbers.
 */
using System.Linq;
using DorbeNor.Enova.ImportZLA.XmlModels;
using Soneta.Kadry;
using Soneta.Kalend;
using Soneta.Types;
using Xunit;

namespace DorbeNor.Enova.ImportZLA.Tests
{
    public class ImporterTests
    {
        private readonly Baza baza = new Baza();

        /// <summary>
        /// A new Importer on each call keeps report rows from earlier imports in the same test out
        /// of the returned texts.
        /// </summary>
        private string[] Importuj(DokumentyEzla dokument)
        {
            var importer = new Importer(baza.Session);
            importer.ImportNieobecnosci(dokument);
            return importer.RaportImportZla.Select(r => r.Opis).ToArray();
        }

        /// <summary>
        /// Okres(4, 8) is 2024-03-04...2024-03-08, both days included.
        /// </summary>
        private static FromTo Okres(int od, int @do) => new FromTo(new Date(2024, 3, od), new Date(2024, 3, @do));

        [Fact]
        public void Pracownik_wg_paszportu_z_historii()
        {
            // The employee has no PESEL, so the only match is the passport EA123 held in the
            // employee's history document.
            var pracownik = baza.Pracownik(null, "Szewczenko");
            var historia = baza.Session.AddRow(new PracHistoria2(baza.Session.AddRow(new KadryModule.PracHistoriaRow(pracownik))));
            historia.Dokument.Rodzaj = KodRodzajuDokumentu.Paszport;
            historia.Dokument.SeriaNumer = "EA123";
            var dokument = Baza.Dokument(null, "2024-03-04", "2024-03-08");
            dokument.DaneUbezpieczonego.Paszport = "EA123";

            Importuj(dokument);

            // Exactly one absence in March shows that the passport match worked.
            Assert.Single(pracownik.Nieobecnosci.GetIntersectedRows(Okres(1, 31)));
        }

        [Fact]
        public void Bledne_dane_nie_dodaja_nieobecnosci()
        {
            baza.Pracownik("70070712345", "Zieliński", InformacjeOArchiwum.Archiwalny);
            baza.Pracownik("80010112345", "Kowalski");
            // The leave period is valid, but a hospital stay starting in year 1 must be refused as
            // an invalid hospital period.
            var szpital = Baza.Dokument("80010112345", "2024-03-04", "2024-03-08", szpitalOd: "0001-01-01", szpitalDo: "2024-03-05");

            Assert.Equal(new[] { "Kartoteka pracownika przeniesiona do archiwum." }, Importuj(Baza.Dokument("70070712345", "2024-03-04", "2024-03-08")));
            Assert.Equal(new[] { "Brak danych pracownika" }, Importuj(Baza.Dokument("99999999999", "2024-03-04", "2024-03-08")));
            // 2024-13-08 has month 13, so it cannot be parsed and the leave period is refused.
            Assert.Equal(new[] { "niepoprawny okres niezdolności do pracy" }, Importuj(Baza.Dokument("80010112345", "2024-03-04", "2024-13-08")));
            Assert.Equal(new[] { "niepoprawny okres pobytu w szpitalu" }, Importuj(szpital));
            // Cancelled and both retroactive statuses each give one message that starts with
            // "Dokument ma status".
            foreach (string status in new[] { "anulowane", "wsteczne - do wyjaśnienia", "wsteczne - nie uzasadnione" })
            {
                Assert.StartsWith("Dokument ma status", Assert.Single(Importuj(Baza.Dokument("80010112345", "2024-03-04", "2024-03-08", status: status))));
            }
            // No refusal may leave any absence behind.
            Assert.Empty(baza.Nieobecnosci("70070712345"));
            Assert.Empty(baza.Nieobecnosci("80010112345"));
        }

        [Fact]
        public void Pobyt_w_szpitalu_dzieli_okres_zwolnienia()
        {
            baza.Pracownik("80010112345", "Kowalski");
            // Worked example: leave from 1 to 14 March with a hospital stay from 4 to 8 March
            // gives three absences, 1–3 and 9–14 without hospital treatment and 4–8 with it.
            Importuj(Baza.Dokument("80010112345", "2024-03-01", "2024-03-14", szpitalOd: "2024-03-04", szpitalDo: "2024-03-08"));

            Assert.Equal(new[] { (Okres(1, 3), false), (Okres(4, 8), true), (Okres(9, 14), false) },
                baza.Nieobecnosci("80010112345").Select(n => (n.Okres, n.Zwolnienie.LeczenieSzpitalne)).OrderBy(n => n.Okres.From));
            // All three parts share the number ZA1, the upper-cased code J06 and the sick-leave
            // definition.
            Assert.All(baza.Nieobecnosci("80010112345"), n => Assert.Equal(("ZA1", "J06", baza.Chorobowe), (n.Zwolnienie.Numer, n.Zwolnienie.KodChoroby, n.Definicja)));

            baza.Pracownik("90010112345", "Nowak");
            var bezSzpitala = Baza.Dokument("90010112345", "2024-03-01", "2024-03-14");
            // With the hospital element removed altogether, rather than given with null ends, the
            // whole 1–14 period becomes one absence.
            bezSzpitala.DaneDokumentu.OkresWSzpitalu = null;
            Importuj(bezSzpitala);
            Assert.Equal(Okres(1, 14), Assert.Single(baza.Nieobecnosci("90010112345")).Okres);
        }

        [Fact]
        public void Przyczyna_opieki_wg_pokrewienstwa_i_wieku_dziecka()
        {
            baza.Pracownik("1", "Dziecko do 14 lat");
            baza.Pracownik("2", "Dziecko od 14 lat");
            baza.Pracownik("3", "Małżonek");

            // The child born 2010-03-05 is still 13 on the 2024-03-04 start, and the child born
            // 2010-03-04 turns 14 that day, so age is judged on the leave start, which here is
            // also the issue date.
            Importuj(Baza.Dokument("1", "2024-03-04", "2024-03-08", "1", "1", "2010-03-05"));
            Importuj(Baza.Dokument("2", "2024-03-04", "2024-03-08", "2", "1", "2010-03-04"));
            Importuj(Baza.Dokument("3", "2024-03-04", "2024-03-08", "3", "2"));

            Assert.Equal(PrzyczynaZwolnienia.OpiekaNadDzieckiemDo14Roku, Assert.Single(baza.Nieobecnosci("1")).Zwolnienie.Przyczyna);
            Assert.Equal(PrzyczynaZwolnienia.OpiekaNadDzieckiemPow14Roku, Assert.Single(baza.Nieobecnosci("2")).Zwolnienie.Przyczyna);
            // Kinship code 2 with no birth date still gets the over-14 reason, and the family-care
            // definition.
            Assert.Equal(PrzyczynaZwolnienia.OpiekaNadDzieckiemPow14Roku, Assert.Single(baza.Nieobecnosci("3")).Zwolnienie.Przyczyna);
            Assert.Equal(baza.Opieka, baza.Nieobecnosci("3")[0].Definicja);
        }

        [Fact]
        public void Kolizja_i_ponowny_import_tego_samego_numeru()
        {
            baza.Pracownik("80010112345", "Kowalski");
            Importuj(Baza.Dokument("80010112345", "2024-03-04", "2024-03-08", "1"));

            // Re-importing ZA1 over a longer period with a hospital stay does not clash with its
            // own earlier 4–8 absence. The different number ZA2 on 6–12 does clash, and it is not
            // added.
            Importuj(Baza.Dokument("80010112345", "2024-03-01", "2024-03-14", "1", szpitalOd: "2024-03-04", szpitalDo: "2024-03-08"));
            Assert.StartsWith("istnieje już inna nieobecność", Assert.Single(Importuj(Baza.Dokument("80010112345", "2024-03-06", "2024-03-12", "2"))));

            // The three ZA1 entries are the 1–3, 4–8 and 9–14 parts of the second import.
            Assert.Equal(new[] { "ZA1", "ZA1", "ZA1" }, baza.Nieobecnosci("80010112345").Select(n => n.Zwolnienie.Numer));

            baza.Pracownik("90010112345", "Nowak");
            Importuj(Baza.Dokument("90010112345", "2024-03-10", "2024-03-12", "1"));
            // Against an existing ZA1 on 10–12, the ZA2 parts are 1–3, 4–8 and 9–14. The asserts
            // expect two added lines and two ZA2 absences in the end, so the part that reaches
            // into 10–12 is not added.
            string[] opisy = Importuj(Baza.Dokument("90010112345", "2024-03-01", "2024-03-14", "2", szpitalOd: "2024-03-04", szpitalDo: "2024-03-08"));
            Assert.Equal(2, opisy.Count(o => o.StartsWith("Dodana nieobecność (ZA2)")));
            Assert.Equal(new[] { "ZA1", "ZA2", "ZA2" }, baza.Nieobecnosci("90010112345").Select(n => n.Zwolnienie.Numer));
        }

        [Fact]
        public void Strefy_PN_i_LB_usuwane_z_dni_w_okresie()
        {
            var pracownik = baza.Pracownik("80010112345", "Kowalski");
            // Day 4 March has only PN and LB zones, and day 5 March also has NB.
            var dzien1 = baza.Session.AddRow(new DzienPracy(pracownik, new Date(2024, 3, 4)));
            baza.Session.AddRow(new StrefaPracy(dzien1, "PN"));
            baza.Session.AddRow(new StrefaPracy(dzien1, "LB"));
            var dzien2 = baza.Session.AddRow(new DzienPracy(pracownik, new Date(2024, 3, 5)));
            baza.Session.AddRow(new StrefaPracy(dzien2, "PN"));
            baza.Session.AddRow(new StrefaPracy(dzien2, "NB"));

            string[] opisy = Importuj(Baza.Dokument("80010112345", "2024-03-04", "2024-03-08"));

            // After the import, the day that had only PN and LB is gone. The other day stays with
            // just NB, and the report names 2024-03-05 as the day whose work time was removed with
            // zones left.
            Assert.Equal(new[] { dzien2 }, pracownik.DniPracy[Okres(1, 31)]);
            Assert.Equal("NB", Assert.Single(dzien2.Strefy).Definicja.Kod);
            Assert.Contains(opisy, o => o.Contains("czas pracy został usuniety i zostały strefy na dniu 2024-03-05"));
            Assert.Single(baza.Nieobecnosci("80010112345"));
        }
    }
}
