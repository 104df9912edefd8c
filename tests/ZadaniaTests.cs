using System;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using ClosedXML.Excel;
using netDumbster.smtp;
using Soneta.Business;
using Soneta.Business.Db;
using Soneta.Core;
using Soneta.Core.Schedule;
using Soneta.Kalend;
using Soneta.Types;
using Xunit;

namespace DorbeNor.Enova.ImportZLA.Tests
{
    /// <summary>The payer-service stand-in, started once for the whole run on a free port.</summary>
    internal static class Platnik
    {
        public const string Login = "firma", Haslo = "tajne", Nip = "5250000000", HasloArchiwum = "dobre";
        /// <summary>
        /// Created once per process; the tests only add report files to it.
        /// </summary>
        public static readonly string Folder = Directory.CreateTempSubdirectory("platnik").FullName;

        /// <summary>
        /// Binding a listener to port 0 gets a free port from the OS, which is read, released and
        /// then given to the service. Lazy makes this happen only on the first Ustaw call.
        /// </summary>
        private static readonly Lazy<string> adres = new Lazy<string>(() =>
        {
            var listener = new TcpListener(IPAddress.Loopback, 0);
            listener.Start();
            int port = ((IPEndPoint)listener.LocalEndpoint).Port;
            listener.Stop();
            SerwerPlatnika.Start(port, Login, Haslo, Nip, Folder, HasloArchiwum);
            return $"https://localhost:{port}/raporty";
        });

        /// <summary>
        /// The NIP defaults to the service's own, and the unknown-NIP test passes a different one.
        /// </summary>
        public static void Ustaw(ZlaEnovaConfig config, string nip = Nip)
        {
            config.Endpoint = adres.Value;
            config.Login = Login;
            config.Haslo = Haslo;
            config.Nip = nip;
        }
    }

    public class ZadaniaTests
    {
        [Fact]
        public void ImportZPliku_dodaje_nieobecnosci_i_wysyla_raport()
        {
            using var smtp = SimpleSmtpServer.Start();
            var baza = new Baza();
            baza.Pracownik("80010112345", "Kowalski");
            baza.Pracownik("85020254321", "Nowak");
            string folder = baza.UstawZapisIPoczte(smtp.Configuration.Port);
            new ZlaConfig(baza.Session).HaslaArchiwum = "a|b";
            // The second document, with kinship code 1 and a child born 2015-06-01 (aged 8 in
            // March 2024), must become care for a child under 14.
            string plik = Baza.Plik(folder,
                Baza.Dokument("80010112345", "2024-03-04", "2024-03-08", "101"),
                Baza.Dokument("85020254321", "2024-03-11", "2024-03-15", "102", "1", "2015-06-01"));
            var task = baza.Session.AddRow(new Task());
            var worker = new TestWorker { Task = task, Session = baza.Session, Params = new TestImportParams(new Context(baza.Session)) { Plik = plik } };

            worker.TestImport();

            var chorobowe = Assert.Single(baza.Nieobecnosci("80010112345"));
            Assert.Equal((baza.Chorobowe, new FromTo(new Date(2024, 3, 4), new Date(2024, 3, 8)), "ZA101", PrzyczynaZwolnienia.Nieznana),
                (chorobowe.Definicja, chorobowe.Okres, chorobowe.Zwolnienie.Numer, chorobowe.Zwolnienie.Przyczyna));
            var opieka = Assert.Single(baza.Nieobecnosci("85020254321"));
            Assert.Equal((baza.Opieka, new FromTo(new Date(2024, 3, 11), new Date(2024, 3, 15)), "ZA102", PrzyczynaZwolnienia.OpiekaNadDzieckiemDo14Roku),
                (opieka.Definicja, opieka.Okres, opieka.Zwolnienie.Numer, opieka.Zwolnienie.Przyczyna));
            // The copy is expected in SaveLocation/Logi, named with today's date as dd.MM.yyyy,
            // while the mail attachment uses yyyy-MM-dd.
            string kopia = Path.Combine(folder, "Logi", "Raport_log_" + Date.Today.ToString("dd.MM.yyyy") + ".xlsx");
            // Line breaks are removed because MIME wraps base64 across lines; only then can the
            // file's base64 be found as one string.
            string mail = Assert.Single(smtp.ReceivedEmail).Data.Replace("\r\n", "");
            Assert.Contains($"Raport {Date.Today}.xlsx", mail);
            Assert.Contains(Convert.ToBase64String(File.ReadAllBytes(kopia)), mail);
            using var raport = new XLWorkbook(kopia);
            // Skips the header row and joins columns 2 and 3, which must match the employee and
            // description of each Scheduler.Raport row, in order and one per document.
            var wiersze = raport.Worksheet(1).RowsUsed().Skip(1).Select(w => w.Cell(2).GetString() + "|" + w.Cell(3).GetString()).ToArray();
            Assert.Equal(Scheduler.Raport.Select(r => r.Pracownik + "|" + r.Opis), wiersze);
            Assert.Equal(2, wiersze.Length);
        }

        [Fact]
        public void Zadanie_pobiera_importuje_zapisuje_kopie_i_loguje()
        {
            using var smtp = SimpleSmtpServer.Start();
            var baza = new Baza();
            baza.Pracownik("80010112345", "Kowalski");
            baza.Pracownik("85020254321", "Nowak");
            string folder = baza.UstawZapisIPoczte(smtp.Configuration.Port);
            Platnik.Ustaw(baza.Config);
            // The wrong password comes first, so the run only works if it moves on to the next
            // one.
            new ZlaConfig(baza.Session).HaslaArchiwum = "zle|" + Platnik.HasloArchiwum;
            Baza.Plik(Platnik.Folder, Baza.Dokument("80010112345", "2024-03-04", "2024-03-08", "201"));
            Baza.Plik(Platnik.Folder, Baza.Dokument("85020254321", "2024-03-11", "2024-03-15", "202"));
            var task = baza.Session.AddRow(new Task());
            var pozycja = baza.Session.AddRow(new ScheduleItem(task));

            // One scheduler run downloads, imports, saves copies, sends one mail and writes a job
            // log.
            Scheduler.Action(new TaskCalculator(task));

            Assert.Equal(1, smtp.ReceivedEmailCount);
            Assert.Single(baza.Nieobecnosci("80010112345"));
            Assert.Single(baza.Nieobecnosci("85020254321"));
            string[] kopie = Directory.GetFiles(folder, "*.xml");
            // Every file in the shared folder, including those from other tests, is saved as an
            // XML copy.
            Assert.Equal(Directory.GetFiles(Platnik.Folder).Length, kopie.Length);
            // Re-importing the saved copies through the worker must not add a second ZA202
            // absence.
            foreach (string kopia in kopie)
            {
                new TestWorker { Task = task, Session = baza.Session, Params = new TestImportParams(new Context(baza.Session)) { Plik = kopia } }.TestImport();
            }
            Assert.Single(baza.Nieobecnosci("85020254321"));
            // The job log for this schedule item carries the report text, including the line for
            // the added ZA202.
            Assert.Contains("Dodana nieobecność (ZA202)", Assert.Single(CoreModule.GetInstance(baza.Session).JobInvokeLogs.WgScheduleItem[pozycja]).Message);
        }

        [Fact]
        public void Sesja_z_nieznanym_nip_nie_dodaje_nieobecnosci()
        {
            var baza = new Baza();
            baza.Pracownik("90030312345", "Wiśniewski");
            Platnik.Ustaw(baza.Config, "1111111111");
            new ZlaConfig(baza.Session).HaslaArchiwum = Platnik.HasloArchiwum;
            Baza.Plik(Platnik.Folder, Baza.Dokument("90030312345", "2024-03-04", "2024-03-08", "301"));

            // Although the folder holds a matching document, a run with a NIP the service does not
            // know must add nothing.
            Scheduler.Action(baza.Session);

            Assert.Empty(baza.Nieobecnosci("90030312345"));
        }
    }
}
