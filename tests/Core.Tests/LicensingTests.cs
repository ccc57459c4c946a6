/*
 * Tests key validation and the trial decision. Keys are a base64url payload and signature joined
 * by a dot, signed as ECDSA P-256 with SHA-256 over the payload text. Trials are judged from start
 * and seen stamps in Unix seconds.
 */
using System.Security.Cryptography;
using System.Text;
using BatteryOnPC.Core.Licensing;

namespace Core.Tests;

public sealed class LicensingTests
{
    /// <summary>
    /// A fixed clock in Unix seconds keeps the trial arithmetic exact.
    /// </summary>
    private const long Now = 1_800_000_000;

    /// <summary>
    /// Base64url without padding, the encoding the key parts use.
    /// </summary>
    private static string B64Url(byte[] bytes)
        => Convert.ToBase64String(bytes).TrimEnd('=').Replace('+', '-').Replace('/', '_');

    [Fact]
    public void KeySignedWithAnotherKeyIsRejected()
    {
        // A well-formed key signed by a freshly generated key pair, so the test expects the
        // signature check alone to reject it.
        var payload = B64Url(Encoding.UTF8.GetBytes("{\"v\":1,\"mid\":\"MACHINE-1\"}"));
        using var foreign = ECDsa.Create(ECCurve.NamedCurves.nistP256);
        var sig = foreign.SignData(Encoding.ASCII.GetBytes(payload), HashAlgorithmName.SHA256,
            DSASignatureFormat.Rfc3279DerSequence);

        Assert.False(LicenseValidator.TryValidate(payload + "." + B64Url(sig), out var parsed));
        Assert.Null(parsed);
    }

    /// <summary>
    /// Whitespace, no dot, empty payload, empty signature and a one-character signature.
    /// </summary>
    [Theory]
    [InlineData("  ")]
    [InlineData("eyJ2IjoxfQ")]
    [InlineData(".c2ln")]
    [InlineData("eyJ2IjoxfQ.")]
    [InlineData("eyJ2IjoxfQ.a")]
    public void MalformedKeysAreRejected(string key)
    {
        // A rejected key also leaves the out value null.
        Assert.False(LicenseValidator.TryValidate(key, out var parsed));
        Assert.Null(parsed);
    }

    [Fact]
    public void FreshTrialStartsAtInstallAndIsActive()
    {
        // Arguments: four optional stamps, the install stamp, now, and a tamper flag. With only an
        // install stamp an hour back, start is that stamp and the end is start + 86400.
        var info = TrialDecision.Decide(null, null, null, null, Now - 3600, Now, false, out var start, out var seen);

        Assert.Equal(new TrialInfo(TrialStatus.Active, DateTimeOffset.FromUnixTimeSeconds(Now - 3600 + 86400), 1), info);
        Assert.Equal((Now - 3600, Now), (start, seen));
    }

    [Fact]
    public void StartIsEarliestPositiveWitnessAndNowIsClampedForward()
    {
        // Zero and negative stamps are skipped; the file's later seen stamp moves now forward.
        var info = TrialDecision.Decide(0, Now, Now - 7200, Now + 86400, -5, Now, false, out var start, out var seen);

        // The earliest positive stamp, Now − 7200, is the start, so the end is Now + 79200. Now is
        // clamped forward to Now + 86400, already past the end, so the trial is Expired with 0
        // days left.
        Assert.Equal(TrialStatus.Expired, info.Status);
        Assert.Equal(0, info.DaysRemaining);
        Assert.Equal((Now - 7200, Now + 86400), (start, seen));
    }

    [Fact]
    public void NoPositiveWitnessFallsBackToNow()
    {
        // Every stamp is null, zero or negative, so start falls back to now.
        var info = TrialDecision.Decide(null, null, -1, null, 0, Now, false, out var start, out _);

        Assert.Equal(Now, start);
        Assert.Equal(TrialStatus.Active, info.Status);
    }

    [Fact]
    public void TamperedTrialIsExpiredAtOnce()
    {
        // The tamper flag alone expires a trial that starts this very second.
        var info = TrialDecision.Decide(null, null, null, null, Now, Now, true, out _, out _);

        Assert.Equal(TrialStatus.Expired, info.Status);
    }
}
