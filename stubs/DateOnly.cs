// Stand-in for .NET 6's System.DateOnly and System.TimeOnly, which net48 lacks and no package
// serves. Only the members this program calls are here.
namespace System;

public readonly struct DateOnly : IComparable<DateOnly>, IEquatable<DateOnly>, IFormattable
{
    private readonly DateTime _date;

    private DateOnly(DateTime date) => _date = date.Date;

    public int Year => _date.Year;
    public int Month => _date.Month;
    public int Day => _date.Day;

    public static DateOnly FromDateTime(DateTime dateTime) => new(dateTime);

    public DateOnly AddDays(int days) => new(_date.AddDays(days));

    public DateTime ToDateTime(TimeOnly time) => DateTime.SpecifyKind(_date + time.Time, DateTimeKind.Unspecified);

    public int CompareTo(DateOnly other) => _date.CompareTo(other._date);
    public bool Equals(DateOnly other) => _date == other._date;
    public override bool Equals(object? obj) => obj is DateOnly other && Equals(other);
    public override int GetHashCode() => _date.GetHashCode();
    public static bool operator ==(DateOnly left, DateOnly right) => left._date == right._date;
    public static bool operator !=(DateOnly left, DateOnly right) => left._date != right._date;
    public static bool operator <(DateOnly left, DateOnly right) => left._date < right._date;
    public static bool operator >(DateOnly left, DateOnly right) => left._date > right._date;
    public static bool operator <=(DateOnly left, DateOnly right) => left._date <= right._date;
    public static bool operator >=(DateOnly left, DateOnly right) => left._date >= right._date;

    public string ToString(string? format, IFormatProvider? formatProvider) => _date.ToString(format ?? "d", formatProvider);
    public override string ToString() => ToString(null, null);
}

public readonly struct TimeOnly
{
    internal TimeSpan Time { get; }

    public TimeOnly(int hour, int minute) => Time = new TimeSpan(hour, minute, 0);
}
