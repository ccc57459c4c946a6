/*
 * Drives one ControllerMonitor through poll sequences on a clock the test moves by hand. Each test
 * checks which controllers stay listed, which events fire and which controller is primary. Tests
 * set options before the first poll, and timing rules such as grace and reminders are checked to
 * the second or minute.
 */
using BatteryOnPC.Core.Models;
using BatteryOnPC.Core.Monitoring;
using static BatteryOnPC.Core.Models.BatteryEventKind;

namespace Core.Tests;

public sealed class MonitorTests
{
    /// <summary>
    /// xUnit builds a new instance per test, so each test starts with fresh monitor state and
    /// default options.
    /// </summary>
    private readonly ControllerMonitor _monitor = new();
    private readonly MonitorOptions _options = new();
    private DateTimeOffset _now = DateTimeOffset.UnixEpoch;

    /// <summary>
    /// The clock only moves when a test advances _now.
    /// </summary>
    private MonitorResult Poll(params ControllerInfo[] raw) => _monitor.Update(raw, _options, _now);

    /// <summary>
    /// Identity is "Pad|" plus the key, a per-unit identity.
    /// </summary>
    private static ControllerInfo Pad(string key, int? percent, bool charging = false, bool full = false)
        => new(key, "Pad|" + key, percent, charging, Full: full);

    [Fact]
    public void MissingControllerStaysUntilDisconnectIsConfirmed()
    {
        var a = Pad("a", 50);
        var b = Pad("b", 40);
        Poll(a, b);

        // At the default DisconnectConfirm of 3, b misses its first poll but stays listed with its
        // last reading, and a disconnect is pending.
        var r = Poll(a);
        Assert.Equal(new[] { a, b }, r.Controllers);
        Assert.True(_monitor.HasPendingDisconnect);
        Poll(a);

        // The third miss in a row drops b and clears the pending state.
        Assert.Equal(new[] { a }, Poll(a).Controllers);
        Assert.False(_monitor.HasPendingDisconnect);
    }

    [Fact]
    public void MissesCountOnlyInARow()
    {
        var a = Pad("a", 50);
        var b = Pad("b", 40);
        Poll(a, b);
        Poll(a);
        Poll(a);
        // b's return resets its misses, so the two later misses leave it listed.
        Poll(a, b);
        Poll(a);

        Assert.Contains(b, Poll(a).Controllers);
    }

    [Fact]
    public void ConnectionsAndConfirmedLossesAreAnnounced()
    {
        _options.NotifyConnect = true;
        var a = Pad("a", 50);
        var b = Pad("b", 40);

        // A controller in the first poll is Detected. One that appears later is Connected.
        Assert.Equal(new[] { new BatteryEvent(Detected, a) }, Poll(a).Events);
        Assert.Equal(new[] { new BatteryEvent(Connected, b) }, Poll(a, b).Events);
        Assert.Empty(Poll(a).Events);
        Assert.Empty(Poll(a).Events);
        // The third straight miss raises Disconnected, carrying b's last reading.
        Assert.Equal(new[] { new BatteryEvent(Disconnected, b) }, Poll(a).Events);
    }

    [Fact]
    public void UnreadConnectionWaitsForGrace()
    {
        _options.NotifyConnect = true;
        // The empty first poll makes u's arrival a connection rather than a detection.
        Poll();
        var u = Pad("u", null);
        Assert.Empty(Poll(u).Events);
        _now += TimeSpan.FromSeconds(9);
        Assert.Empty(Poll(u).Events);
        // With no reading, Connected waits: silent at 9 seconds, raised at 10.
        _now += TimeSpan.FromSeconds(1);

        Assert.Equal(new[] { new BatteryEvent(Connected, u) }, Poll(u).Events);
    }

    [Fact]
    public void ConnectionVanishingFirstIsCancelledSilently()
    {
        _options.NotifyConnect = true;
        Poll();
        // Zero means unreadable. The controller leaves for three polls, a confirmed loss, yet
        // neither Connected nor Disconnected is raised.
        var v = Pad("v", 0);
        var events = new[] { Poll(v), Poll(), Poll(), Poll() }.SelectMany(r => r.Events);
        Assert.Empty(events);

        // On return the grace starts over, not from the first appearance.
        _now += TimeSpan.FromSeconds(20);
        // Returning 20 seconds later is still silent, because the grace restarts.
        Assert.Empty(Poll(v).Events);
    }

    [Fact]
    public void FullIsAnnouncedOncePerEpisode()
    {
        Poll(Pad("a", 85, charging: true));
        // Reaching 100 while charging, without the Full flag, raises nothing here.
        Assert.Empty(Poll(Pad("a", 100, charging: true)).Events);

        var full = Pad("a", 100, charging: true, full: true);
        Assert.Equal(new[] { new BatteryEvent(Full, full) }, Poll(full).Events);
        // After Full, a 100 reading that is not charging does not repeat it.
        Assert.Empty(Poll(Pad("a", 100)).Events);
    }

    [Fact]
    public void FullNeedsAReadingBelowFullAfterTheFirstPoll()
    {
        // A first-poll Full flag, the unreadable 0, and 100 right after it raise nothing. Once a
        // 50 reading comes after the first poll, a plain 100 raises Full.
        Assert.Empty(Poll(Pad("a", 95, full: true)).Events);
        Assert.Empty(Poll(Pad("a", 0)).Events);
        Assert.Empty(Poll(Pad("a", 100)).Events);
        Poll(Pad("a", 50));

        Assert.Equal(Full, Assert.Single(Poll(Pad("a", 100)).Events).Kind);
    }

    [Fact]
    public void LowBatteryFiresAfterConfirmedReadings()
    {
        _options.NotifyLow = true;
        _options.LowConfirm = 2;
        // At the default threshold of 20, a reading of 20 counts as low. With LowConfirm 2, the
        // second low reading fires, carrying that reading.
        Assert.Empty(Poll(Pad("a", 20)).Events);

        var low = Pad("a", 19);
        Assert.Equal(new[] { new BatteryEvent(LowBattery, low) }, Poll(low).Events);
    }

    [Fact]
    public void LowStreakSkipsUnreadableAndResetsWhenAboveOrCharging()
    {
        _options.NotifyLow = true;
        _options.LowConfirm = 2;
        // The 0 is skipped. The first 15 starts a streak, 25 resets it, the second 15 restarts it,
        // charging resets it, and the last 15 restarts it. The next 15 reaches 2 and fires.
        var quiet = new[] { Pad("a", 0), Pad("a", 15), Pad("a", 25), Pad("a", 15), Pad("a", 15, charging: true), Pad("a", 15) }
            .SelectMany(c => Poll(c).Events);
        Assert.Empty(quiet);

        Assert.Equal(LowBattery, Assert.Single(Poll(Pad("a", 15)).Events).Kind);
    }

    [Fact]
    public void ReminderComesEveryIntervalAfterTheLastNotice()
    {
        _options.NotifyLow = true;
        _options.Remind = true;
        var low = Pad("a", 15);
        // LowConfirm stays at its default, so this first low poll already notifies.
        Poll(low);
        _now += TimeSpan.FromMinutes(29);
        Assert.Empty(Poll(low).Events);
        _now += TimeSpan.FromMinutes(1);
        // The reminder comes 30 minutes after the previous notice: not at 29, yes at 30, and again
        // not 29 minutes later.
        Assert.Equal(new[] { new BatteryEvent(LowReminder, low) }, Poll(low).Events);

        _now += TimeSpan.FromMinutes(29);
        Assert.Empty(Poll(low).Events);
    }

    [Fact]
    public void LowAlertRearmsAtThresholdPlusTenOrWhileCharging()
    {
        _options.NotifyLow = true;
        Poll(Pad("a", 15));
        // At threshold 20, the alert rearms at 30 (threshold + 10), so 29 keeps the next 15
        // silent.
        Poll(Pad("a", 29));
        Assert.Empty(Poll(Pad("a", 15)).Events);

        Poll(Pad("a", 30));
        Assert.Equal(LowBattery, Assert.Single(Poll(Pad("a", 15)).Events).Kind);
        // A charging reading also rearms the alert.
        Poll(Pad("a", 15, charging: true));
        Assert.Equal(LowBattery, Assert.Single(Poll(Pad("a", 15)).Events).Kind);
    }

    [Fact]
    public void PrimaryIsTheLowestReadingTheEarlierOnATie()
    {
        var unread = new ControllerInfo("u", "Pad|u", null, Basic: true);
        // c and d tie at 20, so the earlier c is primary. The null reading is never chosen. u, a
        // wireless basic controller without a reading, makes AnyUnread true.
        var r = Poll(unread, Pad("b", 30), Pad("c", 20), Pad("d", 20));

        Assert.Equal("c", r.Primary?.Key);
        Assert.True(ControllerMonitor.AnyUnread(r.Controllers));
    }

    [Fact]
    public void PrimaryFallsBackToTheFirstAndAnyUnreadNeedsAWirelessBasicWithoutReading()
    {
        // With no readings at all, the first controller is primary.
        Assert.Equal("a", ControllerMonitor.PickPrimary([Pad("a", null), Pad("b", null)])?.Key);
        // Each of these fails one condition: w is wired, n is not basic, r has a reading.
        Assert.False(ControllerMonitor.AnyUnread([
            new ControllerInfo("w", "Pad|w", null, Wired: true, Basic: true),
            Pad("n", null),
            new ControllerInfo("r", "Pad|r", 40, Basic: true)]));
    }
}
