using System.Security.Cryptography;
using System.Text;
using System.Text.Json;

namespace BatteryOnPC.Core.Licensing;

/// <summary>
/// Offline ECDSA P-256 activation-key validation. Only the public key is
/// embedded here.
/// </summary>
public static class LicenseValidator
{
    private const string PublicKeyPem =
        "-----BEGIN PUBLIC KEY-----\nMFkwEwYHKoZIzj0CAQYIKoZIzj0DAQcDQgAEHRsWRQtajTzPgMzBZk9qF79Ln1Rs\naR3km+vSZBbKk69aPvTcRfblQdEgExldYk8kZLSO5EL579bFEaXq4lphnw==\n-----END PUBLIC KEY-----";

    /// <summary>
    /// Case-insensitive matching lets lower-case JSON names such as "v" or "mid" bind to these
    /// properties.
    /// </summary>
    private static readonly JsonSerializerOptions JsonOpts = new()
    {
        PropertyNameCaseInsensitive = true,
    };

    /// <summary>Returns true only when the signature over the payload bytes is valid AND the payload parses and has V >= 1. Does NOT check machine_id binding or expiry.</summary>
    public static bool TryValidate(string? key, out LicensePayload? payload)
    {
        payload = null;
        if (string.IsNullOrWhiteSpace(key)) return false;

        string t = key.Trim();
        int dot = t.IndexOf('.');
        // The first dot splits the key, and neither part may be empty; any later dot ends up in
        // the signature text and fails decoding.
        if (dot <= 0 || dot >= t.Length - 1) return false;

        string payloadB64 = t[..dot];
        string sigB64 = t[(dot + 1)..];

        // Verification runs over the payload text exactly as received, not over the decoded JSON,
        // so the signed bytes cannot be re-encoded into a different form.
        var payloadBytes = Encoding.ASCII.GetBytes(payloadB64);

        byte[] sig;
        byte[] json;
        try
        {
            sig = FromBase64Url(sigB64);
            json = FromBase64Url(payloadB64);
        }
        catch { return false; }

        try
        {
            using var ecdsa = ECDsa.Create();
            ecdsa.ImportFromPem(PublicKeyPem);
            // The signature must be a DER sequence; a raw 64-byte r||s signature does not verify.
            if (!ecdsa.VerifyData(payloadBytes, sig, HashAlgorithmName.SHA256, DSASignatureFormat.Rfc3279DerSequence))
                return false;
        }
        catch { return false; }

        // Signature sits on the base64url payload text; this parse must
        // tolerate unknown future fields.
        try { payload = JsonSerializer.Deserialize<LicensePayload>(json, JsonOpts); }
        catch { return false; }

        // A JSON literal null deserializes to null, which makes this comparison false.
        return payload?.V >= 1;
    }

    private static byte[] FromBase64Url(string s)
    {
        // Restore '=' padding before decoding.
        var padded = s.Replace('-', '+').Replace('_', '/') switch
        {
            { Length: var n } when n % 4 == 2 => s.Replace('-', '+').Replace('_', '/') + "==",
            { Length: var n } when n % 4 == 3 => s.Replace('-', '+').Replace('_', '/') + "=",
            var p => p,
        };
        // A length with n % 4 == 1 cannot be padded and throws here, which the caller turns into
        // false.
        return Convert.FromBase64String(padded);
    }
}
