/*
 * Stand-in for the host's Soneta.Business: one in-memory database per Login, shared by every
 * session it creates. A transaction that ends without Commit takes back the rows added or deleted
 * in it (edited fields stay); Save keeps nothing apart. Only what the add-in, the example and the
 * tests call.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using Soneta.Config;
using Soneta.Core.Schedule;

namespace Soneta.Business
{
    public interface ISessionable
    {
        Session Session { get; }
    }

    public interface ITransaction : IDisposable
    {
        void Commit();
        void CommitUI();
    }

    public class Login
    {
        internal readonly List<Row> Wiersze = new List<Row>();
        internal readonly CfgNode Konfiguracja = new CfgNode("", CfgNodeType.Node);
        private int ostatnieID;

        /// <summary>
        /// Both flags are ignored here, so every session can change rows and all sessions share the
        /// login's row list and configuration. In the host, a session created with readOnly set
        /// cannot save changes.
        /// </summary>
        public Session CreateSession(bool readOnly, bool config) => new Session(this);

        internal int NoweID() => ++ostatnieID;
    }

    public class Session : ISessionable, IDisposable
    {
        public Session(Login login)
        {
            Login = login;
        }

        public Login Login { get; }
        Session ISessionable.Session => this;
        public Tables Tables => new Tables(this);

        public Row this[GuidedRow row] => row;

        /// <summary>
        /// editMode is ignored, and the snapshot covers every row of the login. Disposing without
        /// Commit therefore also takes back rows that other sessions added in the meantime, whereas
        /// in the host a transaction belongs to its own session.
        /// </summary>
        public ITransaction Logout(bool editMode) => new Transaction(Login.Wiersze);

        public T AddRow<T>(T row) where T : Row
        {
            row.Session = this;
            row.ID = Login.NoweID();
            Login.Wiersze.Add(row);
            return row;
        }

        public object GetService(Type type) => type == typeof(IJobInvokeLogService) ? new JobInvokeLogService(this) : null;

        public void Save() { }

        public void Dispose() { }

        /// <summary>A copy, so rows deleted while the caller loops do not break the loop.</summary>
        internal List<T> Rows<T>() => Login.Wiersze.OfType<T>().ToList();

        private class Transaction : ITransaction
        {
            private readonly List<Row> wiersze;
            private List<Row> przed;

            public Transaction(List<Row> wiersze)
            {
                this.wiersze = wiersze;
                przed = wiersze.ToList();
            }

            public void Commit() => przed = null;
            public void CommitUI() => przed = null;

            public void Dispose()
            {
                if (przed != null)
                {
                    wiersze.Clear();
                    wiersze.AddRange(przed);
                }
            }
        }
    }

    public abstract class Row : ISessionable
    {
        public Session Session { get; internal set; }
        public int ID { get; internal set; }

        public void Delete() => Session.Login.Wiersze.Remove(this);
    }

    public abstract class GuidedRow : Row
    {
        public Guid Guid { get; } = Guid.NewGuid();
    }

    public class Tables
    {
        private readonly Session session;

        internal Tables(Session session)
        {
            this.session = session;
        }

        public object this[Type type] => typeof(GuidedRow).IsAssignableFrom(type) ? new GuidedTable(session, type) : null;
    }

    public class GuidedTable
    {
        private readonly Session session;
        private readonly Type type;

        internal GuidedTable(Session session, Type type)
        {
            this.session = session;
            this.type = type;
        }

        public GuidedRow this[Guid guid] => session.Rows<GuidedRow>().FirstOrDefault(r => r.Guid == guid && type.IsInstanceOfType(r));

        public bool Contains(Guid guid) => this[guid] != null;
    }

    /// <summary>Rows of one type found by a key, as the host's table keys give them.</summary>
    public class Index<TKey, TRow> where TRow : Row
    {
        private readonly Session session;
        private readonly Func<TRow, TKey, bool> pasuje;

        public Index(Session session, Func<TRow, TKey, bool> pasuje)
        {
            this.session = session;
            this.pasuje = pasuje;
        }

        public IEnumerable<TRow> this[TKey klucz] => session.Rows<TRow>().Where(r => pasuje(r, klucz)).ToList();
    }

    public abstract class Module : ISessionable
    {
        protected Module(ISessionable sessionable)
        {
            Session = sessionable.Session;
        }

        public Session Session { get; }
    }

    public class MemoBin
    {
        public byte[] Data { get; set; }

        public static explicit operator MemoBin(byte[] data) => new MemoBin { Data = data };
    }

    /// <summary>A condition on a row's field, named by a dotted path.</summary>
    public abstract class FieldCondition
    {
        public abstract bool Pasuje(object row);

        public static FieldCondition operator &(FieldCondition a, FieldCondition b) => new And(a, b);

        public class Equal : FieldCondition
        {
            private readonly string path;
            private readonly object value;

            public Equal(string path, object value)
            {
                this.path = path;
                this.value = value;
            }

            public override bool Pasuje(object row)
            {
                object v = row;
                foreach (string name in path.Split('.'))
                    v = v?.GetType().GetProperty(name)?.GetValue(v);
                return Equals(v, value);
            }
        }

        private class And : FieldCondition
        {
            private readonly FieldCondition a, b;

            public And(FieldCondition a, FieldCondition b)
            {
                this.a = a;
                this.b = b;
            }

            public override bool Pasuje(object row) => a.Pasuje(row) && b.Pasuje(row);
        }
    }

    [AttributeUsage(AttributeTargets.Field)]
    public class CaptionAttribute : Attribute
    {
        public CaptionAttribute(string caption)
        {
            Caption = caption;
        }

        public string Caption { get; }

        public static string EnumToString(Enum value) =>
            value.GetType().GetField(value.ToString())?.GetCustomAttribute<CaptionAttribute>()?.Caption ?? value.ToString();
    }

    [AttributeUsage(AttributeTargets.Property)]
    public class ContextAttribute : Attribute { }

    public enum ActionTarget
    {
        ToolbarWithText
    }

    [AttributeUsage(AttributeTargets.Method)]
    public class ActionAttribute : Attribute
    {
        public ActionAttribute(string name)
        {
            Name = name;
        }

        public string Name { get; }
        public ActionTarget Target { get; set; }
    }

    /// <summary>Registers a worker class whose actions the host shows for rows of DataType.</summary>
    [AttributeUsage(AttributeTargets.Assembly, AllowMultiple = true)]
    public class WorkerAttribute : Attribute
    {
        public WorkerAttribute(Type workerType, Type dataType)
        {
            WorkerType = workerType;
            DataType = dataType;
        }

        public Type WorkerType { get; }
        public Type DataType { get; }
    }

    public class Context
    {
        public Context(Session session)
        {
            Session = session;
        }

        public Session Session { get; }
    }

    public abstract class ContextBase : ISessionable
    {
        protected ContextBase(Context context)
        {
            Context = context;
        }

        public Context Context { get; }
        public Session Session => Context.Session;
    }
}

namespace Soneta.Business.UI
{
    public class FileDialogInfo
    {
        public string Title { get; set; }
        public string DefaultExt { get; set; }
        public string Filter { get; set; }
        public bool ForbidMultiSelection { get; set; }
        public string InitialDirectory { get; set; }
    }
}

namespace Soneta.Business.Db
{
    public class Task : GuidedRow, IScheduleAutoJob
    {
        public string Nazwa { get; set; }
    }

    public class TaskCalculator
    {
        public TaskCalculator(Task task)
        {
            Task = task;
        }

        public Task Task { get; }
        public Session Session => Task.Session;
    }
}
