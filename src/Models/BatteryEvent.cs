namespace BatteryOnPC.Core.Models;

/// <summary>The notices that ControllerMonitor raises.</summary>
public enum BatteryEventKind
{
    Detected,
    Connected,
    Disconnected,
    Full,
    LowBattery,
    LowReminder,
}

/// <summary>A notice about one controller, with the reading that raised it.</summary>
public sealed record BatteryEvent(BatteryEventKind Kind, ControllerInfo Controller);
