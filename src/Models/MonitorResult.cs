namespace BatteryOnPC.Core.Models;

/// <summary>
/// One poll's outcome: the controllers still held as connected, the notices raised, and the
/// controller whose battery the tray icon shows.
/// </summary>
public sealed record MonitorResult(IReadOnlyList<ControllerInfo> Controllers, IReadOnlyList<BatteryEvent> Events,
    ControllerInfo? Primary);
