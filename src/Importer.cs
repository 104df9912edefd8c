/*
 * Imports one electronic sick-leave document (DokumentyEzla) into enova as employee absences and
 * builds a report of the import. ImportNieobecnosci matches the insured person to non-archived
 * employees by PESEL and by passport in employee history, checks the document's periods and
 * status, picks the sickness or the care definition from ZlaEnovaConfig, and splits the leave so a
 * hospital stay becomes its own absence. DodajNieobecnosc creates each absence after clearing
 * conflicting work-time zones. Each outcome goes to the NLog logger and, through
 * AddRecordToRaport, into RaportImportZla.
 */
using NLog;
using DorbeNor.Enova.ImportZLA.XmlModels;
using Soneta.Business;
using Soneta.Kadry;
using Soneta.Kalend;
using Soneta.Tools;
using Soneta.Types;
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;

namespace DorbeNor.Enova.ImportZLA
{

    public class Importer
    {
        /// <summary>
        /// Report rows of the current or last import; ImportNieobecnosci creates a new list at its
        /// start, and AddRecordToRaport needs it to be set.
        /// </summary>
        public List<RaportImportZLA> RaportImportZla { get; set; }
        static readonly Logger log = LogManager.GetLogger("ZlaApp");
        private readonly KalendModule module;
        private readonly Session session;

        public Importer(Session session)
        {
            this.session = session;
            // The calendar module supplies the configuration, the Kadry module and the session for
            // the import transaction.
            module = KalendModule.GetInstance(session);
        }
        private void Log(string value) => log.Info(value);
        /// <summary>
        /// Adds one absence for one period inside the caller's transaction. Returns false only when
        /// an absence with another number overlaps the period, which makes ImportNieobecnosci
        /// commit and stop; an overlap made up wholly of this certificate counts as already
        /// imported and returns true with no changes.
        /// </summary>
        private bool DodajNieobecnosc(Pracownik pracownik, DefinicjaNieobecnosci definicja, FromTo okres, bool szpital, PrzyczynaZwolnienia przyczyna, string seriaNumer, Date dataWystawienia, int ilosc, string kodChoroby, DokumentyEzla zrodlo)
        {
            Nieobecnosc[] koliduje = pracownik.Nieobecnosci.GetIntersectedRows(okres).Cast<Nieobecnosc>().ToArray();
            // The certificate number is the part of seriaNumer before the first '/': with
            // seriaNumer X1/2 every overlapping absence must have Numer X1 to be skipped. A mix of
            // matching and other absences falls through to the rejection below.
            if (koliduje.Length > 0 && koliduje.All(s => s.Zwolnienie.Numer == seriaNumer.Split('/').First()))
            {
                return true;
            }

            if (koliduje.Length > 0)
            {
                Log(CoreTools.TranslateFormat("! Pracownik: {0} - istnieje już inna nieobecność w okresie: {1}. Nieobecność: {2}, przyczyna: {3} za okres {4} nie zostanie zaczytana do bazy.",
                    pracownik, okres, definicja.GetLocalizedNazwa(null), CaptionAttribute.EnumToString(przyczyna), okres));
                AddRecordToRaport(pracownik.ToString(), $"istnieje już inna nieobecność w okresie: {okres}.", $"Nieobecność: {definicja.GetLocalizedNazwa(null)}, przyczyna: {CaptionAttribute.EnumToString(przyczyna)} za okres {okres} nie zostanie zaczytana do bazy.");
                return false;
            }

            // Planned work days in the period are cleaned: zones with definition code PN or LB are
            // deleted, other zones are kept and only reported.
            if (pracownik.DniPracy[okres].Any())
            {
                foreach (DzienPracy dzienPracy in pracownik.DniPracy[okres])
                {
                    List<string> kodyStrefObslugiwaneZLA = new List<string>();
                    List<string> kodyStrefInne = new List<string>();
                    if (dzienPracy != null)
                    {
                        foreach (StrefaPracy strefa in dzienPracy.Strefy)
                        {
                            if (strefa.Definicja.Kod == "PN" || strefa.Definicja.Kod == "LB")
                            {
                                kodyStrefObslugiwaneZLA.Add(strefa.Definicja.Kod);
                                strefa.Delete();
                            }
                            else
                            {
                                kodyStrefInne.Add(strefa.Definicja.Kod);
                            }
                        }

                        if (kodyStrefObslugiwaneZLA.Any() || kodyStrefInne.Any())
                        {
                            string opis = "";
                            if (kodyStrefObslugiwaneZLA.Any() && kodyStrefInne.Any())
                            {
                                opis = $"W okresie nieobecności {okres} czas pracy został usuniety i zostały strefy na dniu {dzienPracy}";
                                Log($"W okresie nieobecności {okres} czas pracy został usuniety i zostały strefy na dniu {dzienPracy}");
                            }
                            else if (kodyStrefObslugiwaneZLA.Any() && !kodyStrefInne.Any())
                            {
                                opis = $"W okresie nieobecności {okres} czas pracy został usuniety {dzienPracy}";
                                Log($"W okresie nieobecności {okres} czas pracy został usuniety {dzienPracy}");
                            }
                            else if (!kodyStrefObslugiwaneZLA.Any() && kodyStrefInne.Any())
                            {
                                opis = $"W okresie nieobecności {okres} strefy na dniu zostały {dzienPracy}";
                                Log($"W okresie nieobecności {okres} strefy na dniu zostały {dzienPracy}");
                            }
                            AddRecordToRaport(pracownik.ToString(), opis, $"Nieobecność: {definicja.GetLocalizedNazwa(null)}, przyczyna: {CaptionAttribute.EnumToString(przyczyna)} za okres {okres}");
                            // The day itself is deleted only when no zone remains, that is when
                            // every zone was PN or LB.
                            if (dzienPracy.Strefy.Count == 0)
                            {
                                dzienPracy.Delete();
                            }
                        }
                    }
                }
            }

            NieobecnośćPracownika nieobecnosc = pracownik.Session.AddRow(new NieobecnośćPracownika(pracownik));
            nieobecnosc.Definicja = definicja;
            nieobecnosc.Okres = okres;
            // Reason, hospital flag, certificate data and disease code are each written only when
            // the row allows it; Nieznana leaves the default reason.
            if (przyczyna != PrzyczynaZwolnienia.Nieznana && !nieobecnosc.Zwolnienie.IsReadOnlyPrzyczyna())
            {
                nieobecnosc.Zwolnienie.Przyczyna = przyczyna;
            }
            if (szpital && nieobecnosc.IsVisibleZwolnienie())
            {
                nieobecnosc.Zwolnienie.LeczenieSzpitalne = true;
            }
            string[] seriaNumerSplit = seriaNumer.Split('/');
            if (nieobecnosc.IsVisibleZwolnienie() && !nieobecnosc.BlokadaOkresu)
            {
                nieobecnosc.Zwolnienie.Numer = seriaNumerSplit.First();
                // The issue date is also used as the delivery date.
                nieobecnosc.Zwolnienie.ZwolnienieWystawione = nieobecnosc.Zwolnienie.ZwolnienieDostarczone = dataWystawienia;
            }
            if (!string.IsNullOrEmpty(kodChoroby) && !nieobecnosc.Zwolnienie.IsReadOnlyKodChoroby())
            {
                nieobecnosc.Zwolnienie.KodChoroby = kodChoroby;
            }

            // The whole source document is serialized into each absence, so every piece of a split
            // leave carries it.
            nieobecnosc.ZLA.Zrodlo = RaportEzla.Serialize(zrodlo);


            // ilosc is 1 for the first matched employee and grows per employee, so later employees
            // get the kolejna wording.
            Log((ilosc == 1 ? CoreTools.TranslateFormat("Dodana nieobecność ({0}): {1}", seriaNumer, nieobecnosc) : CoreTools.TranslateFormat("Dodana kolejna nieobecność ({0}): {1}", seriaNumer, nieobecnosc)));
            AddRecordToRaport(pracownik.ToString(), (ilosc == 1 ? CoreTools.TranslateFormat("Dodana nieobecność ({0}): {1}", seriaNumer, nieobecnosc) : CoreTools.TranslateFormat("Dodana kolejna nieobecność ({0}): {1}", seriaNumer, nieobecnosc)), $"Nieobecność: {definicja.GetLocalizedNazwa(null)}, przyczyna: {CaptionAttribute.EnumToString(przyczyna)} za okres {okres} ");
            return true;
        }

        /// <summary>
        /// Imports one document for every matched employee. Before any transaction it returns with
        /// only a report row when no active employee matches, when the leave period lacks a start
        /// or end, or when a given hospital period lacks either end.
        /// </summary>
        public void ImportNieobecnosci(DokumentyEzla dokument)
        {
            ZlaEnovaConfig config = new ZlaEnovaConfig(module);
            KadryModule kadry = module.Kadry;
            DefinicjaNieobecnosci zwolnienieChorobowe = config.ZwolnienieChorobowe;
            DefinicjaNieobecnosci zwolnienieOpiekaNadDzieckiem = config.OpiekaNadCzlonkiemRodziny;
            // Archived matches are not added but set archiwum, so the report can tell an archived
            // record from no match.
            ArrayList pracownicy = [];
            bool archiwum = false;
            RaportImportZla = [];
            if (!string.IsNullOrEmpty(dokument.DaneUbezpieczonego.Pesel))
            {
                foreach (Pracownik pracownik in kadry.Pracownicy.WgPESEL[dokument.DaneUbezpieczonego.Pesel])
                {
                    if (pracownik.Archiwum.Status != InformacjeOArchiwum.Archiwalny)
                    {
                        pracownicy.Add(pracownik);
                    }
                    else
                    {
                        archiwum = true;
                    }
                }
            }

            if (!string.IsNullOrEmpty(dokument.DaneUbezpieczonego.Paszport))
            {
                // Passport matches come from history records of document kind Paszport whose
                // series-number equals the passport; the host history row gives the employee.
                foreach (PracHistoria2 historia in kadry.PracHistorie2.WgHost[new FieldCondition.Equal("Dokument.Rodzaj", KodRodzajuDokumentu.Paszport) & new FieldCondition.Equal("Dokument.SeriaNumer", dokument.DaneUbezpieczonego.Paszport)])
                {
                    Pracownik pracownikHistoria = ((KadryModule.PracHistoriaRow)historia.Host).Pracownik;
                    // An employee already found by PESEL is skipped, so each employee is processed
                    // once.
                    if (!pracownicy.Contains(pracownikHistoria))
                    {
                        if (pracownikHistoria.Archiwum.Status != InformacjeOArchiwum.Archiwalny)
                        {
                            pracownicy.Add(pracownikHistoria);
                        }
                        else
                        {
                            archiwum = true;
                        }
                    }
                }
            }
            // archiwum matters only when nothing active was found; an archived match next to an
            // active one is ignored.
            if (pracownicy.Count == 0)
            {
                if (archiwum)
                {
                    Log(CoreTools.TranslateFormat("Kartoteka pracownika przeniesiona do archiwum (pesel: {0}, paszport: {1})", dokument.DaneUbezpieczonego.Pesel, dokument.DaneUbezpieczonego.Paszport));
                    AddRecordToRaport(CoreTools.TranslateFormat("Pracownik - pesel: {0}, paszport: {1}", dokument.DaneUbezpieczonego.Pesel, dokument.DaneUbezpieczonego.Paszport), "Kartoteka pracownika przeniesiona do archiwum.", "");
                    return;
                }
                Log(CoreTools.TranslateFormat("Brak danych pracownika (pesel: {0}, paszport: {1})", dokument.DaneUbezpieczonego.Pesel, dokument.DaneUbezpieczonego.Paszport));
                AddRecordToRaport(CoreTools.TranslateFormat("Pracownik - pesel: {0}, paszport: {1}", dokument.DaneUbezpieczonego.Pesel, dokument.DaneUbezpieczonego.Paszport), "Brak danych pracownika", "");
                return;
            }

            if (dokument.DaneDokumentu.OkresZwolnieniaEnova == FromTo.Empty || dokument.DaneDokumentu.OkresZwolnieniaEnova.From == Date.Empty || dokument.DaneDokumentu.OkresZwolnieniaEnova.To == Date.Empty)
            {
                Log(CoreTools.TranslateFormat("Pesel: {0} (paszport: {1}) - niepoprawny okres niezdolności do pracy", dokument.DaneUbezpieczonego.Pesel, dokument.DaneUbezpieczonego.Paszport));
                AddRecordToRaport(CoreTools.TranslateFormat("Pracownik - pesel: {0}, paszport: {1}", dokument.DaneUbezpieczonego.Pesel, dokument.DaneUbezpieczonego.Paszport), "niepoprawny okres niezdolności do pracy", "");
                return;
            }

            if (dokument.DaneDokumentu.OkresWSzpitaluEnova != FromTo.Empty)
            {
                if (dokument.DaneDokumentu.OkresWSzpitaluEnova.From == Date.Empty || dokument.DaneDokumentu.OkresWSzpitaluEnova.To == Date.Empty)
                {
                    Log(CoreTools.TranslateFormat("Pesel: {0} (paszport: {1}) - niepoprawny okres pobytu w szpitalu", dokument.DaneUbezpieczonego.Pesel, dokument.DaneUbezpieczonego.Paszport));
                    AddRecordToRaport(CoreTools.TranslateFormat("Pracownik - pesel: {0}, paszport: {1}", dokument.DaneUbezpieczonego.Pesel, dokument.DaneUbezpieczonego.Paszport), "niepoprawny okres pobytu w szpitalu", "");
                    return;
                }
            }
            // One transaction covers all employees; it is committed at the end, or as soon as
            // DodajNieobecnosc rejects a period, keeping what was added up to then.
            using (ITransaction t = module.Session.Logout(true))
            {
                int ilosc = 1;
                foreach (Pracownik pracownik in pracownicy)
                {
                    // The status is the same for every employee, so a matching status reports the
                    // first employee and returns without calling Commit.
                    if (dokument.DaneDokumentu.StatusEnova == DaneDokumentu.Statuses.WsteczneDoWyjasnienia || dokument.DaneDokumentu.StatusEnova == DaneDokumentu.Statuses.WsteczneNieUzasadnione || dokument.DaneDokumentu.StatusEnova == DaneDokumentu.Statuses.Anulowane)
                    {
                        AddRecordToRaport(pracownik.ToString(), "Dokument ma status " + dokument.DaneDokumentu.Status + " nie został wczytany", $"Nieobecność: {zwolnienieChorobowe.GetLocalizedNazwa(null)} okres: {dokument.DaneDokumentu.OkresZwolnieniaEnova}, przyczyna");
                        return;
                    }
                    // With no relationship code and no birth date of another person the leave is
                    // sickness, using ZwolnienieChorobowe and the disease code; otherwise it is
                    // care, using OpiekaNadCzlonkiemRodziny with no disease code.
                    if (string.IsNullOrEmpty(dokument.DaneDokumentu.KodPokrewienstwa) && dokument.DaneDokumentu.DataUrodzeniaOsobyEnova == Date.Empty)
                    {
                        Periods periody = dokument.DaneDokumentu.OkresZwolnieniaEnova.ToPeriods();
                        if (dokument.DaneDokumentu.OkresWSzpitaluEnova != FromTo.Empty)
                        {
                            // The hospital stay is cut out of the leave and added first with
                            // szpital set. Example: leave over days 1-10 with hospital days 4-6
                            // gives an absence for 4-6, then ones for 1-3 and 7-10.
                            periody -= dokument.DaneDokumentu.OkresWSzpitaluEnova;
                            if (!DodajNieobecnosc(pracownik, zwolnienieChorobowe, dokument.DaneDokumentu.OkresWSzpitaluEnova, true, PrzyczynaZwolnienia.Nieznana, dokument.DaneDokumentu.SeriaNumer, dokument.DaneDokumentu.DataWystawieniaEnova, ilosc, dokument.DaneDokumentu.KodChorobyEnova, dokument))
                            {
                                t.Commit();
                                return;
                            }
                        }
                        // A rejected piece commits the pieces already added and ends the import,
                        // so later periods and employees are not processed.
                        foreach (FromTo okresDoWstawienia in periody)
                        {
                            if (!DodajNieobecnosc(pracownik, zwolnienieChorobowe, okresDoWstawienia, false, PrzyczynaZwolnienia.Nieznana, dokument.DaneDokumentu.SeriaNumer, dokument.DaneDokumentu.DataWystawieniaEnova, ilosc, dokument.DaneDokumentu.KodChorobyEnova, dokument))
                            {
                                t.Commit();
                                return;
                            }
                        }
                    }
                    else
                    {
                        // Default reason, kept when there is no relationship code or it is none of
                        // 1, 2 or 3.
                        PrzyczynaZwolnienia przyczyna = PrzyczynaZwolnienia.OpiekaNadDzieckiem;
                        if (!string.IsNullOrEmpty(dokument.DaneDokumentu.KodPokrewienstwa))
                        {
                            switch (dokument.DaneDokumentu.KodPokrewienstwa.ToUpper())
                            {
                                case "1": //Dziecko
                                    przyczyna = PrzyczynaZwolnienia.OpiekaNadDzieckiemPow14Roku;
                                    // For code 1 the age runs from birth to the issue date; the
                                    // under-14 reason needs both dates set, birth not after issue,
                                    // and fewer than 14 full years after normalising. A child aged
                                    // 13 years 11 months gets Do14Roku; one aged exactly 14, or
                                    // with a missing date, gets Pow14Roku.
                                    if (dokument.DaneDokumentu.DataUrodzeniaOsobyEnova != Date.Empty && dokument.DaneDokumentu.DataWystawieniaEnova != Date.Empty && dokument.DaneDokumentu.DataUrodzeniaOsobyEnova <= dokument.DaneDokumentu.DataWystawieniaEnova)
                                    {
                                        StazPracy wiek = new StazPracy(new FromTo(dokument.DaneDokumentu.DataUrodzeniaOsobyEnova, dokument.DaneDokumentu.DataWystawieniaEnova));
                                        wiek = wiek.Normalizuj();
                                        if (wiek.Lata < 14)
                                        {
                                            przyczyna = PrzyczynaZwolnienia.OpiekaNadDzieckiemDo14Roku;
                                        }
                                    }
                                    break;
                                case "2": //Wspólmałżonek
                                case "3": //Inne
                                    przyczyna = PrzyczynaZwolnienia.OpiekaNadDzieckiemPow14Roku;
                                    break;
                            }
                        }

                        Periods periody = dokument.DaneDokumentu.OkresZwolnieniaEnova.ToPeriods();
                        if (dokument.DaneDokumentu.OkresWSzpitaluEnova != FromTo.Empty)
                        {
                            periody -= dokument.DaneDokumentu.OkresWSzpitaluEnova;
                            if (!DodajNieobecnosc(pracownik, zwolnienieOpiekaNadDzieckiem, dokument.DaneDokumentu.OkresWSzpitaluEnova, true, przyczyna, dokument.DaneDokumentu.SeriaNumer, dokument.DaneDokumentu.DataWystawieniaEnova, ilosc, "", dokument))
                            {
                                t.Commit();
                                return;
                            }
                        }
                        foreach (FromTo okresDoWstawienia in periody)
                        {
                            if (!DodajNieobecnosc(pracownik, zwolnienieOpiekaNadDzieckiem, okresDoWstawienia, false, przyczyna, dokument.DaneDokumentu.SeriaNumer, dokument.DaneDokumentu.DataWystawieniaEnova, ilosc, "", dokument))
                            {
                                t.Commit();
                                return;
                            }
                        }
                    }
                    // Counted per employee, not per period, so all pieces for one employee share
                    // the same wording.
                    ilosc++;
                }
                t.Commit();
            }
        }

        /// <summary>
        /// For a settled absence okres is the part to cancel: a Storno correction is added over the
        /// overlap of the absence and okres, and the outer span of what remains is returned.
        /// Example: absence days 1-10 with okres days 6-10 gives a storno for 6-10 and returns days
        /// 1-5. For an unsettled absence okres is the new period instead, and an empty okres
        /// deletes the row.
        /// </summary>
        private FromTo AnulujNieobecnosc(NieobecnośćPracownika nieobecnosc, FromTo okres)
        {
            if (nieobecnosc.IsRozliczona)
            {
                // A settled absence with an empty okres is left unchanged and FromTo.Empty is
                // returned.
                if (okres != FromTo.Empty)
                {
                    KorektaNieobecności korekta = session.AddRow(new KorektaNieobecności(nieobecnosc));
                    korekta.Definicja = nieobecnosc.Module.DefNieobecnosci[DefinicjaNieobecnosci.Storno];
                    korekta.Okres = nieobecnosc.Okres.Intersection(okres);
                    Periods periody = nieobecnosc.Okres.ToPeriods();
                    periody = periody.Sub(okres);
                    periody = periody.ToFlat();
                    return periody.Outer;
                }
            }
            else
            {
                if (okres == FromTo.Empty)
                {
                    if (nieobecnosc.ID > 0)
                    {
                        nieobecnosc.Delete();
                    }
                }
                else
                {
                    nieobecnosc.Okres = okres;
                }
            }

            // Every path but the settled storno returns FromTo.Empty.
            return FromTo.Empty;
        }

        /// <summary>
        /// Appends one row stamped with the current date as text.
        /// </summary>
        public void AddRecordToRaport(string Pracownik, string Opis, string Nieobecnosc)
        {
            RaportImportZLA raportImportZLA = new RaportImportZLA();
            raportImportZLA.Data = Date.Now.ToString();
            raportImportZLA.Pracownik = Pracownik;
            raportImportZLA.Opis = Opis;
            raportImportZLA.Nieobecnosc = Nieobecnosc;
            RaportImportZla.Add(raportImportZLA);
        }
    }

    /// <summary>
    /// One report line: date text, employee, what happened, and the absence concerned (empty when
    /// no absence was built).
    /// </summary>
    public class RaportImportZLA
    {
        public RaportImportZLA()
        {
        }

        public string Data { get; set; }
        public string Pracownik { get; set; }
        public string Opis { get; set; }
        public string Nieobecnosc { get; set; }
    }
}
