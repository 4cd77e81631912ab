using System.Diagnostics;

namespace HandballMeasurement.Core;

/// <summary>
/// Monotonic clock read used for timestamps embedded in messages, as integer nanoseconds.
/// Based on <c>Stopwatch.GetTimestamp()</c>, so it is never adjusted by wall-clock changes.
/// </summary>
/// <remarks>
/// Seconds and remainder are converted separately so the multiplication by 10^9 does not
/// overflow for large tick counts.
/// </remarks>
public static class MonotonicClock
{
    public static long NowNs()
    {
        var ticks = Stopwatch.GetTimestamp();
        var wholeSeconds = ticks / Freq;
        var remainder = ticks % Freq;
        // With Freq = 10,000,000 and ticks = 25,000,001: 2 s plus 5,000,001 × 10^9 / 10^7 =
        // 2,500,000,100 ns.
        return (wholeSeconds * 1_000_000_000L) + (remainder * 1_000_000_000L / Freq);
    }

    private static readonly long Freq = Stopwatch.Frequency;
}
