/*
 * Stand-in for the host's Soneta.Types (dates, periods, seniority) and Soneta.Tools: only what
 * the add-in, the example and the tests call, computing for real on whole days.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;

namespace Soneta.Types
{
    public readonly struct Date : IComparable<Date>
    {
        private readonly DateTime value;

        public Date(int rok, int miesiac, int dzien) : this(new DateTime(rok, miesiac, dzien)) { }

        public Date(DateTime value)
        {
            this.value = value.Date;
        }

        public static readonly Date Empty = default;
        public static Date Today => new Date(DateTime.Today);
        public static Date Now => Today;

        public int Year => value.Year;
        public int Month => value.Month;
        public int Day => value.Day;

        public Date AddDays(int dni) => new Date(value.AddDays(dni));

        public static bool TryParse(string s, IFormatProvider provider, out Date date)
        {
            bool ok = DateTime.TryParse(s, provider, DateTimeStyles.None, out DateTime value);
            date = ok ? new Date(value) : Empty;
            return ok;
        }

        public int CompareTo(Date other) => value.CompareTo(other.value);
        public override bool Equals(object obj) => obj is Date date && date.value == value;
        public override int GetHashCode() => value.GetHashCode();
        public override string ToString() => ToString("yyyy-MM-dd");
        public string ToString(string format) => value.ToString(format, CultureInfo.InvariantCulture);

        public static bool operator ==(Date a, Date b) => a.value == b.value;
        public static bool operator !=(Date a, Date b) => a.value != b.value;
        public static bool operator <(Date a, Date b) => a.value < b.value;
        public static bool operator >(Date a, Date b) => a.value > b.value;
        public static bool operator <=(Date a, Date b) => a.value <= b.value;
        public static bool operator >=(Date a, Date b) => a.value >= b.value;
    }

    /// <summary>A period of whole days, both ends included.</summary>
    public readonly struct FromTo
    {
        public FromTo(Date from, Date to)
        {
            From = from;
            To = to;
        }

        public static readonly FromTo Empty = default;
        public Date From { get; }
        public Date To { get; }

        public bool Intersects(FromTo other) => From <= other.To && other.From <= To;

        public FromTo Intersection(FromTo other) => Intersects(other)
            ? new FromTo(From > other.From ? From : other.From, To < other.To ? To : other.To)
            : Empty;

        public Periods ToPeriods() => new Periods(new[] { this });

        public override bool Equals(object obj) => obj is FromTo ft && ft == this;
        public override int GetHashCode() => HashCode.Combine(From, To);
        public override string ToString() => From + "..." + To;

        public static bool operator ==(FromTo a, FromTo b) => a.From == b.From && a.To == b.To;
        public static bool operator !=(FromTo a, FromTo b) => !(a == b);
    }

    public class Periods : IEnumerable<FromTo>
    {
        private readonly List<FromTo> okresy;

        public Periods(IEnumerable<FromTo> okresy)
        {
            this.okresy = okresy.OrderBy(o => o.From).ToList();
        }

        /// <summary>The days of each period that lie outside the one taken away.</summary>
        public Periods Sub(FromTo okres)
        {
            var wynik = new List<FromTo>();
            foreach (FromTo o in okresy)
            {
                if (!o.Intersects(okres))
                {
                    wynik.Add(o);
                    continue;
                }
                if (o.From < okres.From)
                    wynik.Add(new FromTo(o.From, okres.From.AddDays(-1)));
                if (o.To > okres.To)
                    wynik.Add(new FromTo(okres.To.AddDays(1), o.To));
            }
            return new Periods(wynik);
        }

        /// <summary>Joins periods that overlap or touch.</summary>
        public Periods ToFlat()
        {
            var wynik = new List<FromTo>();
            foreach (FromTo o in okresy)
            {
                if (wynik.Count > 0 && o.From <= wynik[^1].To.AddDays(1))
                    wynik[^1] = new FromTo(wynik[^1].From, o.To > wynik[^1].To ? o.To : wynik[^1].To);
                else
                    wynik.Add(o);
            }
            return new Periods(wynik);
        }

        public FromTo Outer => okresy.Count == 0 ? FromTo.Empty : new FromTo(okresy[0].From, okresy.Max(o => o.To));

        public static Periods operator -(Periods periods, FromTo okres) => periods.Sub(okres);

        public IEnumerator<FromTo> GetEnumerator() => okresy.GetEnumerator();
        IEnumerator IEnumerable.GetEnumerator() => GetEnumerator();
    }

    /// <summary>Whole years, months and days from From up to To, as an age on the day To.</summary>
    public class StazPracy
    {
        public StazPracy(FromTo okres)
        {
            DateTime od = new DateTime(okres.From.Year, okres.From.Month, okres.From.Day);
            DateTime koniec = new DateTime(okres.To.Year, okres.To.Month, okres.To.Day);
            int miesiace = (koniec.Year - od.Year) * 12 + koniec.Month - od.Month;
            if (od.AddMonths(miesiace) > koniec)
                miesiace--;
            Lata = miesiace / 12;
            Miesiace = miesiace % 12;
            Dni = (koniec - od.AddMonths(miesiace)).Days;
        }

        public int Lata { get; private set; }
        public int Miesiace { get; private set; }
        public int Dni { get; private set; }

        /// <summary>Carries whole months of days and whole years of months upwards.</summary>
        public StazPracy Normalizuj()
        {
            Miesiace += Dni / 30;
            Dni %= 30;
            Lata += Miesiace / 12;
            Miesiace %= 12;
            return this;
        }
    }
}

namespace Soneta.Tools
{
    public static class CoreTools
    {
        public static string TranslateFormat(string format, params object[] args) => string.Format(format, args);

        public static void StreamCopy(this Stream source, Stream target) => source.CopyTo(target);
    }
}
