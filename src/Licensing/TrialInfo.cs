namespace BatteryOnPC.Core.Licensing;

/// <summary>Whether the trial still runs.</summary>
public enum TrialStatus
{
    Active,
    Expired,
}

/// <summary>The trial's state as TrialDecision.Decide judges it.</summary>
public sealed record TrialInfo(TrialStatus Status, DateTimeOffset EndUtc, int DaysRemaining);
