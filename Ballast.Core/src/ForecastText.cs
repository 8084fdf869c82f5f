namespace Ballast.Core;

/// <summary>
/// Turns a <see cref="DiskForecast" /> into words the dashboard can show.
/// </summary>
public static class ForecastText
{
    public static string Line(DiskForecast forecast)
    {
        if (forecast.DaysUntilFull is not { } days)
        {
            // A non-positive rate, or NaN, reads as holding steady; only a positive rate with no
            // projection reads as barely moving.
            return !(forecast.BytesPerDay <= 0)
                ? "Free space is barely moving this week."
                : "Free space is holding steady this week.";
        }

        // A negative rate is clamped to zero so the sentence never shows a negative loss.
        return $"Losing {Fmt.Bytes(Math.Max(forecast.BytesPerDay, 0))} a day. "
             + $"Full in {Horizon(days)}.";
    }

    /// <summary>
    /// Chooses a unit a person reaches for instinctively.
    ///
    /// A 900-day projection is answered as "over a year" rather than in days
    /// that only a calendar can read.
    /// </summary>
    public static string Horizon(double days)
    {
        // Arms are checked in order, so each bound is exclusive: 13.9 days reads "about 14 days",
        // 14 reads "about 2 weeks", 59 reads "about 8 weeks".
        return days switch
        {
            < 1.5 => "about a day",
            < 14 => $"about {Math.Round(days):0} days",
            < 60 => $"about {Math.Round(days / 7):0} weeks",
            < 365 => $"about {Math.Round(days / 30):0} months",
            _ => "over a year",
        };
    }
}
