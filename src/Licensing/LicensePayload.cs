namespace BatteryOnPC.Core.Licensing;

/// <summary>
/// The fields of an activation key. The key is base64url(JSON of this object)
/// + "." + base64url(sig); the signature covers the ASCII bytes of the first part.
/// </summary>
public sealed class LicensePayload
{
    /// <summary>Format version. Must be >= 1 to be accepted.</summary>
    public int V { get; set; }
    /// <summary>
    /// Not checked by LicenseValidator, which reads only V; fields absent from the JSON stay null
    /// here, and absent numbers stay 0.
    /// </summary>
    public string? Email { get; set; }
    /// <summary>Machine ID this key is bound to (e.g. "MACHINE-AAAA-BBBB-CCCC-DDDD").</summary>
    public string? Mid { get; set; }
    /// <summary>Paddle subscription ID (audit trail only).</summary>
    public string? Sid { get; set; }
    /// <summary>Issued-at time, Unix seconds.</summary>
    public long Iat { get; set; }
    /// <summary>Expiry time, Unix seconds.</summary>
    public long Exp { get; set; }
}
