namespace BatteryOnPC.Core.Licensing;

/// <summary>
/// Pure trial math, kept free of I/O so it is covered by plain unit tests:
/// start = earliest plausible witness, with now clamped forward by the last-seen
/// clock so a rolled-back clock can never extend the window.
/// </summary>
public static class TrialDecision
{
    public static readonly TimeSpan Duration = TimeSpan.FromHours(24);

    // Earliest plausible start = min over plausible (positive) candidates;
    // a backward-dated registry is outvoted by the file, and vice versa.
    public static TrialInfo Decide(
        long? regStart, long? regSeen, long? fileStart, long? fileSeen,
        long installStamp, long nowUtc, bool tampered,
        out long start, out long seen)
    {
        // "Seen" clamp: the latest clock any witness recorded becomes a
        // floor for now — no backward-clock attack extends the window.
        long lastSeen = Math.Max(regSeen ?? 0, fileSeen ?? 0);
        // For example, if now is 1000 but a witness saw 5000, the trial is judged at 5000.
        long clampedNow = Math.Max(nowUtc, lastSeen);

        // With no positive candidate, start falls back to clampedNow, which gives a fresh 24-hour
        // window.
        start = Min(regStart, fileStart, installStamp, clampedNow);
        seen = clampedNow;

        var endUtc = DateTimeOffset.FromUnixTimeSeconds(start) + Duration;
        long remainingSeconds = endUtc.ToUnixTimeSeconds() - clampedNow;

        if (tampered || remainingSeconds <= 0)
            return new TrialInfo(TrialStatus.Expired, endUtc, 0);

        // Because start is never after clampedNow, remaining is at most 86400 s, so this is always
        // 1; for example, 3600 s gives ceil(0.04) = 1.
        int daysRemaining = (int)Math.Ceiling(remainingSeconds / TimeSpan.FromDays(1).TotalSeconds);
        return new TrialInfo(TrialStatus.Active, endUtc, Math.Max(daysRemaining, 1));
    }

    private static long Min(long? a, long? b, long c, long fallback)
    {
        long best = long.MaxValue;
        foreach (var v in new long?[] { a, b, c })
        {
            // Null, zero and negative stamps are skipped as implausible.
            if (v is { } n && n > 0 && n < best)
                best = n;
        }
        return best == long.MaxValue ? fallback : best;
    }
}
