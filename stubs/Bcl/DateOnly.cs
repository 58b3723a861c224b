// Stand-in : System.DateOnly, System.TimeOnly et System.Globalization.ISOWeek de .NET 6+,
// absents de net48 et de Polyfill. Seuls les membres appelés par le programme sont là.
using System.Globalization;

namespace System
{
    /// <summary>Une date sans heure (stand-in de System.DateOnly).</summary>
    public readonly struct DateOnly : IEquatable<DateOnly>, IComparable<DateOnly>
    {
        private readonly int _jour; // jours depuis le 01/01/0001

        private DateOnly(int jour) => _jour = jour;
        public DateOnly(int year, int month, int day) : this((int)(new DateTime(year, month, day).Ticks / TimeSpan.TicksPerDay)) { }

        private DateTime Date => new(_jour * TimeSpan.TicksPerDay);
        public int Year => Date.Year;
        public int Month => Date.Month;
        public int Day => Date.Day;
        public DayOfWeek DayOfWeek => Date.DayOfWeek;

        public static DateOnly FromDateTime(DateTime dateTime) => new((int)(dateTime.Ticks / TimeSpan.TicksPerDay));
        public DateOnly AddDays(int value) => new(_jour + value);
        public DateTime ToDateTime(TimeOnly time) => Date + time.ToTimeSpan();

        public bool Equals(DateOnly other) => _jour == other._jour;
        public override bool Equals(object? obj) => obj is DateOnly d && Equals(d);
        public override int GetHashCode() => _jour;
        public int CompareTo(DateOnly other) => _jour.CompareTo(other._jour);
        public static bool operator ==(DateOnly a, DateOnly b) => a._jour == b._jour;
        public static bool operator !=(DateOnly a, DateOnly b) => a._jour != b._jour;
        public static bool operator <(DateOnly a, DateOnly b) => a._jour < b._jour;
        public static bool operator >(DateOnly a, DateOnly b) => a._jour > b._jour;
        public static bool operator <=(DateOnly a, DateOnly b) => a._jour <= b._jour;
        public static bool operator >=(DateOnly a, DateOnly b) => a._jour >= b._jour;

        public string ToString(string? format, IFormatProvider? provider) => Date.ToString(format ?? "d", provider);
        public override string ToString() => Date.ToString("d", CultureInfo.CurrentCulture);
    }

    /// <summary>Une heure du jour (stand-in de System.TimeOnly).</summary>
    public readonly struct TimeOnly : IEquatable<TimeOnly>
    {
        private readonly long _ticks;
        public TimeOnly(long ticks) => _ticks = ticks;
        public static TimeOnly MinValue => new(0);
        public TimeSpan ToTimeSpan() => new(_ticks);
        public bool Equals(TimeOnly other) => _ticks == other._ticks;
        public override bool Equals(object? obj) => obj is TimeOnly t && Equals(t);
        public override int GetHashCode() => _ticks.GetHashCode();
    }
}

namespace System.Globalization
{
    /// <summary>Semaines ISO 8601 (stand-in de System.Globalization.ISOWeek).</summary>
    public static class ISOWeek
    {
        public static int GetWeekOfYear(DateTime date)
        {
            // Le jeudi de la même semaine ISO donne l'année ; la semaine est son rang dans l'année.
            var jeudi = date.Date.AddDays(3 - ((int)date.DayOfWeek + 6) % 7);
            return (jeudi.DayOfYear - 1) / 7 + 1;
        }
    }
}
