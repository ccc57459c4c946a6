namespace BatteryOnPC.Core.Models;

/// <summary>
/// One controller's battery reading from a poll. Key merges readings across polls; Identity is the
/// lasting identity that a tray-icon slot owns: a model alone, or a model, '|' and the unit's own id.
/// Percent: null = no reading, 0 = unreadable.
/// </summary>
public sealed record ControllerInfo(string Key, string Identity, int? Percent, bool Charging = false,
    bool Wired = false, bool Full = false, bool Basic = false)
{
    /// <summary>The model part of an identity: the text before the first '|', else the whole identity.</summary>
    public static string ModelOf(string identity)
    {
        var bar = identity.IndexOf('|');
        return bar < 0 ? identity : identity[..bar];
    }
}
