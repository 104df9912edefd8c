/*
 * Does the host's part for the add-in and no more: creates the in-memory database (the absence
 * definitions that the settings name, the employees of pracownicy.txt, a task with one schedule
 * item), sets the settings of ustawienia.txt and runs one job:
 *   zadanie     Scheduler.Action(TaskCalculator)
 *   sesja       Scheduler.Action(Session)
 *   plik PATH   the toolbar action registered on Task, with TestImportParams.Plik = PATH
 * Then it prints each employee's absences, the summary rows and, for zadanie, the job log.
 * Run from this folder: the two text files and SaveLocation are read relative to it.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using DorbeNor.Enova.ImportZLA;
using Soneta.Business;
using Soneta.Business.Db;
using Soneta.Core;
using Soneta.Core.Schedule;
using Soneta.Kadry;
using Soneta.Kalend;
using Soneta.Types;

Session session = new Login().CreateSession(false, false);
var config = new ZlaEnovaConfig(session);
var mail = new EnovaMailConfig(session);
var zlaConfig = new ZlaConfig(session);
foreach (string[] ustawienie in Wiersze("ustawienia.txt", '='))
{
    string klucz = ustawienie[0].Replace("Mail.", "");
    object cel = ustawienie[0].StartsWith("Mail.") ? mail : klucz == nameof(ZlaConfig.HaslaArchiwum) ? zlaConfig : config;
    PropertyInfo wlasciwosc = cel.GetType().GetProperty(klucz) ?? throw new ArgumentException("Nieznane ustawienie: " + ustawienie[0]);
    wlasciwosc.SetValue(cel, wlasciwosc.PropertyType == typeof(DefinicjaNieobecnosci)
        ? session.AddRow(new DefinicjaNieobecnosci { Nazwa = ustawienie[1] })
        : Convert.ChangeType(ustawienie[1], wlasciwosc.PropertyType));
}
if (config.SaveLocation != "")
    Directory.CreateDirectory(Path.Combine(config.SaveLocation, "Logi"));

var pracownicy = new List<Pracownik>();
foreach (string[] p in Wiersze("pracownicy.txt", ';'))
{
    var pracownik = session.AddRow(new Pracownik { PESEL = p[0], Imie = p[2], Nazwisko = p[3] });
    pracownicy.Add(pracownik);
    pracownik.Archiwum.Status = p[4] == "tak" ? InformacjeOArchiwum.Archiwalny : InformacjeOArchiwum.Aktualny;
    if (p[1] != "")
    {
        var historia = session.AddRow(new PracHistoria2(session.AddRow(new KadryModule.PracHistoriaRow(pracownik))));
        historia.Dokument.Rodzaj = KodRodzajuDokumentu.Paszport;
        historia.Dokument.SeriaNumer = p[1];
    }
}
var task = session.AddRow(new Task { Nazwa = "Import ZLA" });
var pozycja = session.AddRow(new ScheduleItem(task));

switch (args.FirstOrDefault())
{
    case "zadanie":
        Scheduler.Action(new TaskCalculator(task));
        break;
    case "sesja":
        Scheduler.Action(session);
        break;
    case "plik" when args.Length == 2:
        // As the host does: the worker registered on Task, its context properties, its action.
        Type typ = typeof(Scheduler).Assembly.GetCustomAttributes<WorkerAttribute>().Single(w => w.DataType == typeof(Task)).WorkerType;
        object worker = Activator.CreateInstance(typ);
        var parametry = new TestImportParams(new Context(session)) { Plik = args[1] };
        foreach (PropertyInfo wlasciwosc in typ.GetProperties().Where(w => w.IsDefined(typeof(ContextAttribute))))
            wlasciwosc.SetValue(worker, new object[] { task, session, parametry }.First(wlasciwosc.PropertyType.IsInstanceOfType));
        var okno = (Soneta.Business.UI.FileDialogInfo)parametry.GetListPlik();
        Console.WriteLine($"Okno pliku: {okno.Title}, {okno.Filter}, {okno.DefaultExt}, jeden plik: {okno.ForbidMultiSelection}, folder: {okno.InitialDirectory}");
        MethodInfo akcja = typ.GetMethods().Single(m => m.IsDefined(typeof(ActionAttribute)));
        Console.WriteLine("Akcja: " + akcja.GetCustomAttribute<ActionAttribute>().Name);
        akcja.Invoke(worker, null);
        break;
    default:
        Console.WriteLine("Użycie: Przyklad zadanie | sesja | plik ŚCIEŻKA");
        return 1;
}

Console.WriteLine("== Nieobecności");
foreach (Pracownik pracownik in pracownicy)
{
    foreach (NieobecnośćPracownika n in pracownik.Nieobecnosci.GetIntersectedRows(new FromTo(new Date(1900, 1, 1), new Date(2999, 12, 31))).OfType<NieobecnośćPracownika>())
        Console.WriteLine($"{pracownik}: {n.Definicja}, {n.Okres}, nr {n.Zwolnienie.Numer}, {CaptionAttribute.EnumToString(n.Zwolnienie.Przyczyna)}, szpital: {n.Zwolnienie.LeczenieSzpitalne}, kod: {n.Zwolnienie.KodChoroby}");
}
Console.WriteLine("== Raport");
foreach (RaportImportZLA wiersz in Scheduler.Raport ?? new())
    Console.WriteLine($"{wiersz.Data} | {wiersz.Pracownik} | {wiersz.Opis} | {wiersz.Nieobecnosc}");
if (args[0] == "zadanie")
{
    Console.WriteLine("== Dziennik zadania");
    foreach (JobInvokeLog wpis in CoreModule.GetInstance(session).JobInvokeLogs.WgScheduleItem[pozycja])
        Console.WriteLine(wpis.Message);
}
return 0;

static string[][] Wiersze(string plik, char separator) => File.ReadAllLines(plik)
    .Where(w => w.Trim() != "" && !w.StartsWith('#')).Select(w => w.Split(separator, separator == '=' ? 2 : 5)).ToArray();
