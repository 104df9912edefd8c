/*
 * Stand-in for the host's Soneta.Core: schedule items, the scheduler settings and the job log,
 * whose entries are kept in the in-memory database so that they can be read back.
 */
using System;
using System.IO;
using System.Linq;
using Soneta.Business;
using Soneta.Core.Config;
using Soneta.Core.Schedule;

namespace Soneta.Core
{
    public class CoreModule : Module
    {
        private CoreModule(ISessionable sessionable) : base(sessionable) { }

        /// <summary>
        /// Each call here builds a new module, so Config.SchedulerSettings always starts at false
        /// and 0, and settings set on one instance are lost to the next. In the host, GetInstance
        /// returns the session's one module.
        /// </summary>
        public static CoreModule GetInstance(ISessionable sessionable) => new CoreModule(sessionable);

        public ScheduleItemTable ScheduleItems => new ScheduleItemTable(Session);
        public JobInvokeLogTable JobInvokeLogs => new JobInvokeLogTable(Session);
        public CoreConfig Config { get; } = new CoreConfig();

        public class ScheduleItemTable
        {
            internal ScheduleItemTable(Session session)
            {
                WgHost = new Index<IScheduleAutoJob, ScheduleItem>(session, (s, job) => s.Host == job);
            }

            public Index<IScheduleAutoJob, ScheduleItem> WgHost { get; }
        }

        public class JobInvokeLogTable
        {
            internal JobInvokeLogTable(Session session)
            {
                WgScheduleItem = new Index<ScheduleItem, JobInvokeLog>(session, (l, item) => l.ScheduleItem == item);
            }

            public Index<ScheduleItem, JobInvokeLog> WgScheduleItem { get; }
        }

        public class CoreConfig
        {
            public SchedulerSettings SchedulerSettings { get; } = new SchedulerSettings();
        }
    }

    public static class Tools
    {
        /// <summary>The host's data folder is the working directory's "Data" folder here.</summary>
        public static string GetDataDirectory(ISessionable sessionable, string name) =>
            Path.Combine(Environment.CurrentDirectory, "Data", name);
    }
}

namespace Soneta.Core.Config
{
    public class SchedulerSettings
    {
        public bool IsMaxEntriesCountEnabled { get; set; }
        public int MaxEntriesCount { get; set; }
    }
}

namespace Soneta.Core.Schedule
{
    public interface IScheduleAutoJob { }

    public class ScheduleItem : GuidedRow
    {
        public ScheduleItem(IScheduleAutoJob host)
        {
            Host = host;
        }

        public IScheduleAutoJob Host { get; }
    }

    public enum JobInvokeLogMessageGuidType
    {
        None
    }

    public interface IJobInvokeLogServiceParams
    {
        ScheduleItem ScheduleItemRow { get; set; }
        string Message { get; set; }
        JobInvokeLogMessageGuidType MessageGuidType { get; set; }
    }

    public interface IJobInvokeLogService
    {
        void CreateJobInvokeLog(IJobInvokeLogServiceParams parameters);
    }

    public class JobInvokeLog : GuidedRow
    {
        public ScheduleItem ScheduleItem { get; set; }
        public string Message { get; set; }
        public JobInvokeLogMessageGuidType MessageGuidType { get; set; }
    }

    public static class Factories
    {
        public static IJobInvokeLogServiceParams MakeJobInvokeLogServiceParams(Session session, int maxEntriesCount = 0) =>
            new JobInvokeLogServiceParams { MaxEntriesCount = maxEntriesCount };
    }

    internal class JobInvokeLogServiceParams : IJobInvokeLogServiceParams
    {
        public ScheduleItem ScheduleItemRow { get; set; }
        public string Message { get; set; }
        public JobInvokeLogMessageGuidType MessageGuidType { get; set; }
        public int MaxEntriesCount { get; set; }
    }

    internal class JobInvokeLogService : IJobInvokeLogService
    {
        private readonly Session session;

        public JobInvokeLogService(Session session)
        {
            this.session = session;
        }

        /// <summary>Adds the entry; with a maximum set, the oldest entries above it go.</summary>
        public void CreateJobInvokeLog(IJobInvokeLogServiceParams parameters)
        {
            session.AddRow(new JobInvokeLog { ScheduleItem = parameters.ScheduleItemRow, Message = parameters.Message, MessageGuidType = parameters.MessageGuidType });
            int max = ((JobInvokeLogServiceParams)parameters).MaxEntriesCount;
            var wpisy = CoreModule.GetInstance(session).JobInvokeLogs.WgScheduleItem[parameters.ScheduleItemRow].ToList();
            if (max > 0)
                foreach (JobInvokeLog wpis in wpisy.Take(wpisy.Count - max))
                    wpis.Delete();
        }
    }
}
