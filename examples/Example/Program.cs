// What a tray program does with the library: poll, notify, fill the tray icons, check the trial and the key.
using BatteryOnPC.Core.Licensing;
using BatteryOnPC.Core.Models;
using BatteryOnPC.Core.Monitoring;

// Runs five scripted polls through one ControllerMonitor and prints, for each poll, the notices,
// the primary controller and what the two tray slots show. It then prints a fresh trial's verdict
// and whether a command-line key validates. The monitor and the slot arrays carry state from poll
// to poll, so they are created once, before the loop.
var monitor = new ControllerMonitor();
var options = new MonitorOptions { NotifyConnect = true, NotifyLow = true, Remind = true };
// One entry per tray slot. Assign rewrites both arrays in place, so they must outlive the loop and
// keep equal lengths.
string?[] owners = [null, null];
string?[] shown = [null, null];
var now = DateTimeOffset.UtcNow;

// Pad|1 drops low, Pad|2 charges to full, Stick|1 goes away after the second poll.
ControllerInfo[][] polls =
[
    [new("pad-1", "Pad|1", 40), new("pad-2", "Pad|2", 85, Charging: true), new("stick-1", "Stick|1", 60)],
    [new("pad-1", "Pad|1", 25), new("pad-2", "Pad|2", 95, Charging: true), new("stick-1", "Stick|1", 60)],
    [new("pad-1", "Pad|1", 18), new("pad-2", "Pad|2", 100)],
    [new("pad-1", "Pad|1", 15), new("pad-2", "Pad|2", 100)],
    [new("pad-1", "Pad|1", 12), new("pad-2", "Pad|2", 100)],
];

for (var i = 0; i < polls.Length; i++)
{
    // Polls are one minute apart, so the default 30-minute reminder interval never comes due in
    // this run.
    var result = monitor.Update(polls[i], options, now.AddMinutes(i));
    var events = string.Join(", ", result.Events.Select(e => $"{e.Kind} {e.Controller.Key}"));
    Console.WriteLine($"poll {i + 1}: [{events}] primary {result.Primary?.Key} {result.Primary?.Percent}%");

    var slots = IconAssignment.Assign(result.Controllers, owners, shown);
    // SharedModels reads the owners that Assign has just rewritten, so it must run after Assign.
    var shared = IconAssignment.SharedModels(result.Controllers, owners);
    var icons = slots.Select(c => c is null ? "-"
        : c.Identity + (shared.Contains(ControllerInfo.ModelOf(c.Identity)) ? " (shared model)" : ""));
    Console.WriteLine($"  slots: {string.Join(" | ", icons)}");
}

// With no stored stamps, an install an hour ago and no tampering, the tests show an active trial
// ending one day after install. The start and seen stamps a caller would keep are discarded.
var trial = TrialDecision.Decide(null, null, null, null, now.AddHours(-1).ToUnixTimeSeconds(), now.ToUnixTimeSeconds(), false, out _, out _);
Console.WriteLine($"trial: {trial.Status}, ends {trial.EndUtc:u}, {trial.DaysRemaining} day(s) left");

var key = args.Length > 0 ? args[0] : "";
Console.WriteLine($"key: {(LicenseValidator.TryValidate(key, out _) ? "accepted" : "rejected")}");
