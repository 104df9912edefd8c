/*
 * Imports absences from downloaded sick-leave reports and turns the results into an Excel summary
 * that is mailed, saved to disk and, on the scheduled path, written to the job log. The static
 * constructor sets up NLog with in-memory targets before first use. Action pulls reports from
 * ZlaService, can keep a raw XML copy of each, and passes each one to Import. Import runs Importer
 * and collects result rows into the static Raport list, which GetRaport later turns into a
 * workbook. Raport and Task are static and shared, so Raport must be reset before an import run
 * and read only after it.
 */
using Soneta.Business;
using Soneta.Core;
using Soneta.Core.Config;
using Soneta.Core.Schedule;
using Soneta.Kalend;
using Soneta.Types;
using NLog;
using Soneta.Business.Db;
using System;
using System.IO;
using System.Linq;
using System.Net.Mail;
using System.Collections.Generic;
using DorbeNor.Enova.ImportZLA.XmlModels;
using Task = Soneta.Business.Db.Task;
using Soneta.Tools;
using Syncfusion.Compression.Zip;
using ClosedXML.Excel;
using ExcelEncryptor;
using System.Runtime.InteropServices;
namespace DorbeNor.Enova.ImportZLA
{
    public static class Scheduler
    {
        /// <summary>
        /// Runs once, before Scheduler is first used. It loads NLog.config from the assembly's
        /// directory, replaces any target named ZlaApp with a memory target and adds the EnovaLog
        /// memory target. Both targets receive Debug through Fatal from every logger.
        /// ReconfigExistingLoggers applies these rules to loggers created earlier.
        /// </summary>
        static Scheduler()
        {
            LogManager.Configuration = new NLog.Config.XmlLoggingConfiguration(Path.GetDirectoryName(System.Reflection.Assembly.GetAssembly(typeof(Scheduler)).Location) + "/NLog.config");
            LogManager.Configuration.AddTarget("EnovaLog", new NLog.Targets.MemoryTarget() { Layout = NLog.Layouts.Layout.FromString("${longdate} ${message}") });
            LogManager.Configuration.RemoveTarget(nameof(ZlaApp));
            LogManager.Configuration.AddTarget(nameof(ZlaApp), new NLog.Targets.MemoryTarget() { Layout = NLog.Layouts.Layout.FromString("${longdate} ${message}") });
            LogManager.Configuration.AddRule(NLog.LogLevel.Debug, NLog.LogLevel.Fatal, "EnovaLog", "*");
            LogManager.Configuration.AddRule(NLog.LogLevel.Debug, NLog.LogLevel.Fatal, nameof(ZlaApp), "*");
            LogManager.ReconfigExistingLoggers();
        }
        /// <summary>
        /// Set for the length of a run and reset to null in finally blocks, so it is null between
        /// runs.
        /// </summary>
        public static Task Task { get; set; }
        /// <summary>
        /// Rows gathered over every report of one run. GetRaport reads it, so it must already have
        /// been created by an Action overload, or by Import with worker set to true.
        /// </summary>
        public static List<RaportImportZLA> Raport { get; set; }
        /// <summary>
        /// Entry point for the scheduled task. It imports every downloaded report into one shared
        /// Raport, mails the summary once and then writes the buffered log text to the job log.
        /// </summary>
        public static void Action(TaskCalculator calculator)
        {
            try
            {
                Task = calculator.Task;
                Raport = new List<RaportImportZLA>();
                using (var session = calculator.Session.Login.CreateSession(false, true))
                {
                    var config = new ZlaEnovaConfig(session);
                    // GetRaporty is an iterator, so each report is downloaded and unpacked only as
                    // the loop advances. An exception there or in Import ends the run before the
                    // mail and job log steps.
                    foreach (var raport in ZlaService.GetRaporty(config.HaslaArchiwum, config))
                    {
                        // A raw copy is kept only when SaveLocation names an existing directory,
                        // so the empty default skips it. The timestamp goes down to milliseconds
                        // so that consecutive reports get different file names.
                        if (Directory.Exists(config.SaveLocation))
                        {
                            File.WriteAllText(Path.Combine(config.SaveLocation, DateTime.Now.ToString("yyyyMMdd HHmmss fff") + ".xml"), RaportEzla.Serialize(raport));
                        }
                        // worker is false so Raport is not reset between reports and no mail goes
                        // out per report; rows build up for the single summary below.
                        Import(calculator.Task, session, raport, false);
                    }
                    
                    // Holds every line logged since the last clear, because the static constructor
                    // routes all loggers to this memory target.
                    var logTarget = LogManager.Configuration.FindTargetByName<NLog.Targets.MemoryTarget>("EnovaLog");

                    // Each line is prefixed with a newline, so the text starts with a newline; it
                    // is empty when nothing was logged.
                    var logs = logTarget.Logs.Aggregate(string.Empty, (s, s1) => s + Environment.NewLine + s1);

                    // A mail failure does not stop the run: its message is appended to the log
                    // text, so it still reaches the job log.
                    try
                    {
                        SendLogsEmail(calculator.Task, logs);
                    }
                    catch (Exception ex)
                    {
                        logs += Environment.NewLine;
                        logs += "Błąd wysyłki email: " + ex.Message;
                    }

                    AddToLog(calculator.Task, logs);
                    // Cleared after writing so that a later run in the same process does not
                    // repeat these lines.
                    logTarget.Logs.Clear();

                    session.Save();
                }
            }
            finally
            {
                Task = null;
            }
        }
        /// <summary>
        /// Same download and import flow as the task overload, but there is no job log; a mail
        /// failure is only printed to the console.
        /// </summary>
        public static void Action(Session session)
        {
            try
            {
                Raport = new List<RaportImportZLA>();
                using (var sessionW = session.Login.CreateSession(false, false))
                {
                    var config = new ZlaEnovaConfig(sessionW);
                    foreach (var raport in ZlaService.GetRaporty(config.HaslaArchiwum, config))
                    {
                        if (Directory.Exists(config.SaveLocation))
                        {
                            File.WriteAllText(Path.Combine(config.SaveLocation, DateTime.Now.ToString("yyyyMMdd HHmmss fff") + ".xml"), RaportEzla.Serialize(raport));
                        }
                        // Uses the overload without a task, so a failing document is not written
                        // to any job log before the exception propagates.
                        Import(sessionW, raport, false);
                    }
                    
                    try
                    {
                        SendLogsEmail(sessionW);
                    }
                    catch(Exception ex)
                    {
                        Console.WriteLine("Błąd - " + ex.Message);
                    }

                    sessionW.Save();
                }
            }
            finally
            {
                Task = null;
            }
        }
        /// <summary>
        /// Returns before the workbook is built when no recipient is configured, so GetRaport, and
        /// its copy on disk, runs only when an address is set.
        /// </summary>
        private static void SendLogsEmail(ISessionable sessionable, string logs = "")
        {
            var config = new ZlaEnovaConfig(sessionable);
            if (string.IsNullOrWhiteSpace(config.SendLogsEmail))
                return;

            EnovaMail mail = new EnovaMail(sessionable.Session /*Pobranie Session*/);
            mail.AddTo(config.SendLogsEmail);
            mail.AddSubject("Logi importu PUE - " + Date.Today.ToString());
            // GetRaport also writes the disk copy; if that fails it throws here and no mail is
            // sent.
            var streamRaport = new MemoryStream(GetRaport(sessionable.Session));
            mail.AddAttachment(streamRaport, $"Raport {Date.Today}.xlsx");
            mail.AddBody("Logi importu PUE w załaczniku");
            mail.SendMail();
            Console.WriteLine("WYSLANE");
            streamRaport.Close();
        }

        /// <summary>
        /// Row 1 holds headers; InsertData writes one row per Raport item from row 2 down, so three
        /// items fill rows 2 to 4. When HasloRaport is set the bytes are encrypted before they are
        /// saved and returned.
        /// </summary>
        public static byte[] GetRaport(Session session)
        {
            var workBook = new XLWorkbook();
            var worksheet = workBook.Worksheets.Add("Raport import ZLA");
            worksheet.Cell(1, 1).Value = "Data";
            worksheet.Cell(1, 2).Value = "Pracownik";
            worksheet.Cell(1, 3).Value = "Opis";
            worksheet.Cell(1, 4).Value = "Nieobecność";

            // The order of the anonymous type's members sets the column order, which has to match
            // the four headers above.
            var data = Raport.Select(x => new { x.Data, x.Pracownik, x.Opis, x.Nieobecnosc });
            worksheet.Cell(2, 1).InsertData(data);

            var config = new ZlaEnovaConfig(session);
            var password = config.HasloRaport;

            using var stream = new MemoryStream();
            workBook.SaveAs(stream);
            var bytes = stream.ToArray();

            if (!string.IsNullOrEmpty(password))
            {
                // Encrypt writes to a file here, so the bytes go through a uniquely named temp
                // file. The finally block deletes it even when encryption throws.
                var tempPath = Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString("N") + ".xlsx");
                try
                {
                    Encrypt.FromBytesToFile(bytes, tempPath, password);
                    bytes = File.ReadAllBytes(tempPath);
                }
                finally
                {
                    if (File.Exists(tempPath))
                        File.Delete(tempPath);
                }
            }

            // The disk copy gets the same bytes as the attachment, so it is encrypted whenever a
            // password is set.
            using (var raportStream = new MemoryStream(bytes))
            {
                SaveOnDisk(session, raportStream);
            }
            return bytes;
        }

        /// <summary>
        /// Writes to SaveLocation/Logi/Raport_log_ followed by the day and .xlsx. File.Create
        /// overwrites a file from the same day, so only the last run of each day is kept. The Logi
        /// directory must exist, or File.Create throws; the exception is printed and rethrown.
        /// </summary>
        private static void SaveOnDisk(Soneta.Business.Session session, Stream streamW)
        {
            try
            {
                ZlaEnovaConfig config = new ZlaEnovaConfig(session);
                var fileName = config.SaveLocation + "/Logi/Raport_log_" + Date.Today.ToString("dd.MM.yyyy") + ".xlsx";
                using var stream = File.Create(fileName);
                // Rewinds so that the copy starts at the first byte whatever the caller's
                // position.
                streamW.Seek(0, SeekOrigin.Begin);
                streamW.StreamCopy(stream);
                stream.Flush();

                if (!File.Exists(fileName))
                    throw new Exception("Nie udało się wygenerować faktury");
            }
            catch (Exception ex)
            {
                Console.WriteLine("Błąd - " + ex.Message);
                throw;
            }
        }

        /// <summary>
        /// Writes the message as a job-log entry to every schedule item hosted by the task's job,
        /// in its own session that is committed and saved here. When the scheduler settings enable
        /// a maximum entry count, that limit is passed on.
        /// </summary>
        private static void AddToLog(Task task, string message)
        {
            using (Soneta.Business.Session logSession = task.Session.Login.CreateSession(false, false))
            {
                using (var manager = logSession.Logout(true))
                {
                    var scheduleItemTable = CoreModule.GetInstance(logSession).ScheduleItems;
                    // The task row is fetched again through logSession because rows are used
                    // within their own session.
                    foreach (ScheduleItem scheduleItem in scheduleItemTable.WgHost[(IScheduleAutoJob)logSession[task]])
                    {
                        SchedulerSettings schedulerSettings = CoreModule.GetInstance(logSession).Config.SchedulerSettings;
                        IJobInvokeLogServiceParams jobInvokeLogServiceParams = schedulerSettings.IsMaxEntriesCountEnabled ? Factories.MakeJobInvokeLogServiceParams(logSession, schedulerSettings.MaxEntriesCount) : Factories.MakeJobInvokeLogServiceParams(logSession);
                        jobInvokeLogServiceParams.ScheduleItemRow = scheduleItem;
                        jobInvokeLogServiceParams.Message = message;
                        jobInvokeLogServiceParams.MessageGuidType = JobInvokeLogMessageGuidType.None;
                        ((IJobInvokeLogService)logSession.GetService(typeof(IJobInvokeLogService))).CreateJobInvokeLog(jobInvokeLogServiceParams);
                    }
                    manager.CommitUI();
                }
                logSession.Save();
            }
        }

        /// <summary>
        /// worker true marks a standalone run: Raport is reset first and the summary is mailed at
        /// the end. Rows already in Raport, as judged by Contains, are not added again.
        /// </summary>
        public static void Import(Task task, Session session, RaportEzla raport, bool worker = false)
        {
            using (var importSession = session.Login.CreateSession(false, true))
            {
                var importer = new Importer(importSession);
                if (worker)
                    Raport = new List<RaportImportZLA>();

                foreach (var doc in raport.DokumentyEzla)
                {
                    try
                    {
                        importer.ImportNieobecnosci(doc);
                        if (importer.RaportImportZla != null)
                        {
                            foreach (var raportImportZla in importer.RaportImportZla)
                            {
                                if (!Raport.Contains(raportImportZla))
                                    Raport.Add(raportImportZla);
                            }
                        }
                    }
                    catch (Exception ex)
                    {
                        // Before rethrowing, the failing document's series and number and its
                        // serialized XML go to the job log. The rethrow skips importSession.Save, so
                        // nothing from this report is saved.
                        AddToLog(task, $"{ex.Message}{Environment.NewLine} Nie dodano nieobecnosci: {doc.DaneDokumentu.SeriaNumer}{Environment.NewLine}{RaportEzla.Serialize(doc)}");
                        throw;
                    }
                }

                if (worker)
                    SendLogsEmail(importSession);

                importSession.Save();
            }
        }

        /// <summary>
        /// Same as the overload above, but a failing document is not logged anywhere before the
        /// exception propagates.
        /// </summary>
        public static void Import(Session session, RaportEzla raport, bool worker = false)
        {
            using (var importSession = session.Login.CreateSession(false, true))
            {
                var importer = new Importer(importSession);
                if (worker)
                    Raport = new List<RaportImportZLA>();

                foreach (var doc in raport.DokumentyEzla)
                {
                    try
                    {
                        importer.ImportNieobecnosci(doc);
                        if (importer.RaportImportZla != null)
                        {
                            foreach (var raportImportZla in importer.RaportImportZla)
                            {
                                if (!Raport.Contains(raportImportZla))
                                    Raport.Add(raportImportZla);
                            }
                        }
                    }
                    catch
                    {
                        throw;
                    }
                }

                if(worker)
                    SendLogsEmail(importSession);

                importSession.Save();
            }
        }
    }
    /// <summary>
    /// Toolbar action that imports one chosen XML report by hand. Passing worker true resets Raport
    /// and mails the summary for this file alone.
    /// </summary>
    public class TestWorker
    {
        [Context]
        public Task Task { get; set; }

        [Context]
        public TestImportParams Params { get; set; }

        [Context]
        public Session Session { get; set; }

        [Action("ZLA - Z pliku...", Target = ActionTarget.ToolbarWithText)]
        public void TestImport()
        {
            try
            {
                Scheduler.Task = Task;
                var raport = RaportEzla.Deserialize<RaportEzla>(Params.Plik);

                Scheduler.Import(Task, Session, raport, true);
            }
            finally
            {
                // Cleared even on failure, so a later scheduled run does not start with this
                // action's task.
                Scheduler.Task = null;
            }
        }
    }

    /// <summary>
    /// Holds the file choice for TestWorker. GetListPlik returns dialog settings for a single .xml
    /// file, starting in the data directory under "KH".
    /// </summary>
    public class TestImportParams : ContextBase
    {
        public TestImportParams(Context context) : base(context)
        {
            Plik = "";
        }

        public string Plik { get; set; }

        public object GetListPlik()
        {
            var path = Soneta.Core.Tools.GetDataDirectory(Soneta.Kadry.KadryModule.GetInstance(Session), "KH");
            return new Soneta.Business.UI.FileDialogInfo { Title = "Wybierz plik", DefaultExt = ".xml", Filter = "Plik xml (.xml)|*.xml", ForbidMultiSelection = true, InitialDirectory = System.IO.Path.GetFullPath(path) };
        }
    }
}
