using System.Diagnostics;

namespace Fenvavik.Platform;

public static class Clock
{
    /// <summary>Milliseconds since a Stopwatch timestamp.</summary>
    public static double MsSince(long stamp) =>
        (Stopwatch.GetTimestamp() - stamp) * 1000.0 / Stopwatch.Frequency;

    /// <summary>Milliseconds between two Stopwatch timestamps.</summary>
    public static double MsBetween(long from, long to) =>
        (to - from) * 1000.0 / Stopwatch.Frequency;
}
