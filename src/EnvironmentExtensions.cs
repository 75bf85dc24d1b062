using System.Diagnostics;

namespace UzakDestek.Client;

/// <summary>
/// net48 has no Environment.TickCount64: milliseconds of the monotonic clock instead.
/// </summary>
internal static class EnvironmentExtensions
{
    extension(Environment)
    {
        public static long TickCount64 => Stopwatch.GetTimestamp() * 1000 / Stopwatch.Frequency;
    }
}
