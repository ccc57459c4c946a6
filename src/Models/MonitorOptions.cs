namespace BatteryOnPC.Core.Models;

/// <summary>The settings that ControllerMonitor.Update reads on each poll.</summary>
public sealed class MonitorOptions
{
    public bool NotifyConnect { get; set; }
    public bool NotifyLow { get; set; }
    public bool Remind { get; set; }
    /// <summary>Consecutive missed polls before a controller counts as disconnected.</summary>
    public int DisconnectConfirm { get; set; } = 3;
    /// <summary>Percentage at or under which a reading counts as low.</summary>
    public int LowThreshold { get; set; } = 20;
    /// <summary>Consecutive low readings before LowBattery fires.</summary>
    public int LowConfirm { get; set; }
    public int RemindIntervalMinutes { get; set; } = 30;
}
