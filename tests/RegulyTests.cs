/*
 * Checks small rules outside an import run: how DaneDokumentu turns XML strings into host values,
 * how the add-in settings come back through another session, and how archive passwords are tried
 * in turn.
 */
using System;
using System.IO;
using System.Linq;
using DorbeNor.Enova.ImportZLA.XmlModels;
using Soneta.Business;
using Soneta.Types;
using Xunit;

namespace DorbeNor.Enova.ImportZLA.Tests
{
    public class DaneDokumentuTests
    {
        [Fact]
        public void Status_data_i_kody_chorob()
        {
            // 2024-02-30 does not exist, so the issue date becomes Date.Empty instead of throwing.
            // The blank code B is skipped, and the others are upper-cased and joined with a slash.
            var dane = new DaneDokumentu { Status = "inny", DataWystawienia = "2024-02-30", KodChorobyA = "j06", KodChorobyB = " ", KodChorobyD = "b34" };

            // An unknown status throws a plain Exception, with the raw text in the message, when
            // StatusEnova is read.
            Assert.Equal("Nieznany status nieobecności 'inny'", Assert.Throws<Exception>(() => dane.StatusEnova).Message);
            Assert.Equal(Date.Empty, dane.DataWystawieniaEnova);
            Assert.Equal("J06/B34", dane.KodChorobyEnova);
        }
    }

    public class UstawieniaTests
    {
        [Fact]
        public void Hasla_archiwum_i_definicja_wracaja_przez_nowa_sesje()
        {
            var baza = new Baza();
            // Saved as "|a|b|", the setting reads back through another session of the same login
            // as a and b, and as the string "a|b".
            var zlaConfig = new ZlaConfig(baza.Session) { HaslaArchiwum = "|a|b|" };
            var config = new ZlaEnovaConfig(baza.Session.Login.CreateSession(false, false));

            Assert.Equal(new[] { "a", "b" }, config.HaslaArchiwum);
            Assert.Equal("a|b", zlaConfig.HaslaArchiwum);
            Assert.Same(baza.Opieka, config.OpiekaNadCzlonkiemRodziny);
            // A database with no saved settings gives a DataOdOffset of -29.
            Assert.Equal(-29, new ZlaEnovaConfig(new Login().CreateSession(false, false)).DataOdOffset);
        }
    }

    public class ZlaServiceTests
    {
        [Fact]
        public void Hasla_probowane_po_kolei_do_pierwszego_pasujacego()
        {
            var baza = new Baza();
            Platnik.Ustaw(baza.Config);
            Baza.Plik(Platnik.Folder, Baza.Dokument("80010112345", "2024-03-04", "2024-03-08"));

            // The right password is tried second of three. One report is expected for every file
            // in the shared payer folder, and none when only a wrong password is given.
            Assert.Equal(Directory.GetFiles(Platnik.Folder).Length, ZlaService.GetRaporty(new[] { "zle", Platnik.HasloArchiwum, "zle2" }, baza.Config).Count());
            Assert.Empty(ZlaService.GetRaporty(new[] { "zle" }, baza.Config));
        }
    }
}
