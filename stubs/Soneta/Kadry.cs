/*
 * Stand-in for the host's Soneta.Kadry and Soneta.Kalend: employees, their document history,
 * absences, work days and zones, as rows of the in-memory database. Only what the add-in, the
 * example and the tests call.
 */
using System.Collections.Generic;
using System.Linq;
using Soneta.Business;
using Soneta.Kalend;
using Soneta.Types;

namespace Soneta.Kadry
{
    public enum InformacjeOArchiwum
    {
        Aktualny,
        Archiwalny
    }

    public enum KodRodzajuDokumentu
    {
        DowodOsobisty,
        Paszport
    }

    public class KadryModule : Module
    {
        private KadryModule(ISessionable sessionable) : base(sessionable) { }

        public static KadryModule GetInstance(ISessionable sessionable) => new KadryModule(sessionable);

        public PracownikTable Pracownicy => new PracownikTable(Session);
        public PracHistoria2Table PracHistorie2 => new PracHistoria2Table(Session);

        public class PracownikTable
        {
            internal PracownikTable(Session session)
            {
                WgPESEL = new Index<string, Pracownik>(session, (p, pesel) => p.PESEL == pesel);
            }

            public Index<string, Pracownik> WgPESEL { get; }
        }

        public class PracHistoria2Table
        {
            internal PracHistoria2Table(Session session)
            {
                WgHost = new Index<FieldCondition, PracHistoria2>(session, (h, warunek) => warunek.Pasuje(h));
            }

            public Index<FieldCondition, PracHistoria2> WgHost { get; }
        }

        /// <summary>The employee's history record that hosts the document data.</summary>
        public class PracHistoriaRow : GuidedRow
        {
            public PracHistoriaRow(Pracownik pracownik)
            {
                Pracownik = pracownik;
            }

            public Pracownik Pracownik { get; }
        }
    }

    public class Pracownik : GuidedRow
    {
        public string PESEL { get; set; }
        public string Imie { get; set; }
        public string Nazwisko { get; set; }
        public InformacjeArchiwum Archiwum { get; } = new InformacjeArchiwum();

        public NieobecnosciPracownika Nieobecnosci => new NieobecnosciPracownika(this);

        public Index<FromTo, DzienPracy> DniPracy =>
            new Index<FromTo, DzienPracy>(Session, (d, okres) => d.Pracownik == this && okres.From <= d.Data && d.Data <= okres.To);

        public override string ToString() => Nazwisko + " " + Imie;

        public class InformacjeArchiwum
        {
            public InformacjeOArchiwum Status { get; set; }
        }

        public class NieobecnosciPracownika
        {
            private readonly Pracownik pracownik;

            internal NieobecnosciPracownika(Pracownik pracownik)
            {
                this.pracownik = pracownik;
            }

            public IEnumerable<Nieobecnosc> GetIntersectedRows(FromTo okres) =>
                pracownik.Session.Rows<Nieobecnosc>().Where(n => n.Pracownik == pracownik && n.Okres.Intersects(okres)).ToList();
        }
    }

    public class DokumentTozsamosci
    {
        public KodRodzajuDokumentu Rodzaj { get; set; }
        public string SeriaNumer { get; set; }
    }

    public class PracHistoria2 : GuidedRow
    {
        public PracHistoria2(KadryModule.PracHistoriaRow host)
        {
            Host = host;
        }

        public Row Host { get; }
        public DokumentTozsamosci Dokument { get; } = new DokumentTozsamosci();
    }
}

namespace Soneta.Kalend
{
    using Soneta.Kadry;

    public enum PrzyczynaZwolnienia
    {
        [Caption("Nieznana")] Nieznana,
        [Caption("Opieka nad dzieckiem")] OpiekaNadDzieckiem,
        [Caption("Opieka nad dzieckiem do 14 lat")] OpiekaNadDzieckiemDo14Roku,
        [Caption("Opieka nad dzieckiem pow. 14 lat")] OpiekaNadDzieckiemPow14Roku
    }

    public class KalendModule : Module
    {
        private KalendModule(ISessionable sessionable) : base(sessionable) { }

        public static KalendModule GetInstance(ISessionable sessionable) => new KalendModule(sessionable);

        public KadryModule Kadry => KadryModule.GetInstance(Session);
        public DefNieobecnosciTable DefNieobecnosci => new DefNieobecnosciTable(Session);

        public class DefNieobecnosciTable
        {
            private readonly Session session;

            internal DefNieobecnosciTable(Session session)
            {
                this.session = session;
            }

            public DefinicjaNieobecnosci this[string nazwa] => session.Rows<DefinicjaNieobecnosci>().FirstOrDefault(d => d.Nazwa == nazwa);
        }
    }

    public class DefinicjaNieobecnosci : GuidedRow
    {
        public const string Storno = "Storno";

        public string Nazwa { get; set; }

        public string GetLocalizedNazwa(string jezyk) => Nazwa;

        public override string ToString() => Nazwa;
    }

    public class Zwolnienie
    {
        public string Numer { get; set; }
        public PrzyczynaZwolnienia Przyczyna { get; set; }
        public bool LeczenieSzpitalne { get; set; }
        public Date ZwolnienieWystawione { get; set; }
        public Date ZwolnienieDostarczone { get; set; }
        public string KodChoroby { get; set; }

        public bool IsReadOnlyPrzyczyna() => false;
        public bool IsReadOnlyKodChoroby() => false;
    }

    public abstract class Nieobecnosc : GuidedRow
    {
        protected Nieobecnosc(Pracownik pracownik)
        {
            Pracownik = pracownik;
        }

        public Pracownik Pracownik { get; }
        public DefinicjaNieobecnosci Definicja { get; set; }
        public FromTo Okres { get; set; }
        public Zwolnienie Zwolnienie { get; } = new Zwolnienie();
        public KalendModule Module => KalendModule.GetInstance(Session);

        public override string ToString() => Definicja + " " + Okres;
    }

    public class NieobecnośćPracownika : Nieobecnosc
    {
        public NieobecnośćPracownika(Pracownik pracownik) : base(pracownik) { }

        public DaneZLA ZLA { get; } = new DaneZLA();
        public bool BlokadaOkresu { get; set; }
        public bool IsRozliczona { get; set; }

        public bool IsVisibleZwolnienie() => true;

        public class DaneZLA
        {
            public string Zrodlo { get; set; }
        }
    }

    public class KorektaNieobecności : Nieobecnosc
    {
        public KorektaNieobecności(NieobecnośćPracownika nieobecnosc) : base(nieobecnosc.Pracownik) { }
    }

    public class DefinicjaStrefy
    {
        public string Kod { get; set; }
    }

    public class DzienPracy : GuidedRow
    {
        public DzienPracy(Pracownik pracownik, Date data)
        {
            Pracownik = pracownik;
            Data = data;
        }

        public Pracownik Pracownik { get; }
        public Date Data { get; }
        public List<StrefaPracy> Strefy => Session.Rows<StrefaPracy>().Where(s => s.DzienPracy == this).ToList();

        public override string ToString() => Data.ToString();
    }

    public class StrefaPracy : GuidedRow
    {
        public StrefaPracy(DzienPracy dzienPracy, string kod)
        {
            DzienPracy = dzienPracy;
            Definicja = new DefinicjaStrefy { Kod = kod };
        }

        public DzienPracy DzienPracy { get; }
        public DefinicjaStrefy Definicja { get; }
    }
}
