using System;
using System.Globalization;

namespace ManagerDesktop.Services;

/// <summary>The venue's time zone — wire times an operator reads are formatted in the venue's clock,
/// not the machine's.</summary>
public static class TimeZoneUtil
{
    private static string _current = "UTC";
    private static TimeZoneInfo _zone = TimeZoneInfo.Utc;

    /// <summary>The display zone's id; an empty or unknown id leaves the current zone in place.</summary>
    public static string Current
    {
        get => _current;
        set
        {
            // Blank is ignored rather than falling back to UTC.
            if (string.IsNullOrWhiteSpace(value)) return;
            try
            {
                // The zone is assigned before the id, so if the lookup throws, both the id and the
                // zone stay as they were.
                _zone = TimeZoneInfo.FindSystemTimeZoneById(value);
                _current = value;
            }
            catch (Exception)
            {
            }
        }
    }

    /// <summary>The display zone itself.</summary>
    public static TimeZoneInfo Zone => _zone;
    public static DateTime ToRestaurant(DateTime utc) =>
        TimeZoneInfo.ConvertTimeFromUtc(AsUtc(utc), _zone);

    public static DateTime AsUtc(DateTime utc) => utc.Kind switch
    {
        DateTimeKind.Utc => utc,
        DateTimeKind.Local => utc.ToUniversalTime(),
        // Wire times are UTC and zone-suffixed — Unspecified should not happen, but be safe.
        _ => DateTime.SpecifyKind(utc, DateTimeKind.Utc),
    };

    public static string Format(DateTime utc, string format) =>
        ToRestaurant(utc).ToString(format, CultureInfo.InvariantCulture);

    /// <summary>
    /// This is the venue's date, which can differ from the machine's near midnight.
    /// </summary>
    public static DateTime Today() => ToRestaurant(DateTime.UtcNow).Date;

    /// <summary>The UTC instant `day` starts at in the display zone. On days where midnight did not
    /// exist (DST spring-forward) the day starts at the first quarter hour that does.</summary>
    public static DateTime DayStartUtc(DateTime day)
    {
        var tz = _zone;
        var midnight = DateTime.SpecifyKind(day.Date, DateTimeKind.Unspecified);
        while (tz.IsInvalidTime(midnight)) midnight = midnight.AddMinutes(15);
        return TimeZoneInfo.ConvertTimeToUtc(midnight, tz);
    }
}
