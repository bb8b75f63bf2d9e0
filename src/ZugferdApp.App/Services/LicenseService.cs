/*
 * Keeps the app's licence state by checking signed licence codes against an embedded RSA public
 * key and storing accepted codes in a per-user local application data folder. Activate validates a
 * typed code and writes it to disk, while Reload re-reads and re-validates the saved file. Both go
 * through TryValidate, which splits the code, checks the signature and then parses the payload as
 * JSON.
 */
using System.IO;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;

namespace ZugferdApp.App.Services;

public sealed class LicenseService
{
    private const string ProductName = "ZUGFeRDig";
    private const string PublicKeyPem = """
        -----BEGIN PUBLIC KEY-----
        MIIBIjANBgkqhkiG9w0BAQEFAAOCAQ8AMIIBCgKCAQEAkl3OB+wHnJh+0S2m1oFB
        pyyaAy7tjGMZmhbcCMuZymzm2oaJgjZJmk33BsBf4DI5oq1r/s7+fG2c0u2+OVbB
        niad673tZiPfPHY3BXT4XjewXXeVXC+jpwW3vGvin1imQCHK6hCOmwZsmW3OHtlSN
        +mw8QhS/OzbX5K1w4vGtGwPC48HQ/bUGXyt74UoOLlPm9CG8ZGuCNqkz60vp5iQG
        ZLdgbtGPAEWf6ZtCui7nny92kJljJ+REgNSOaYNSig8CjEIGDNfx1tuYjj/4s/Xp
        vU66r0ap1en1kpO2sfbC9sZXMXYEhnNHVN6dNMO243/H8zD+UlFf9szVk4wczbol
        8wIDAQAB
        -----END PUBLIC KEY-----
        """;
    private readonly string _licenseFile;
    /// <summary>
    /// Null means no valid licence; set only by Activate or Reload.
    /// </summary>
    private LicenseInformation? _current;

    public LicenseService()
    {
        var folder = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), ProductName);
        Directory.CreateDirectory(folder);
        _licenseFile = Path.Combine(folder, "license.dat");
        Reload();
    }

    public bool HasValidLicense => _current is not null;
    public LicenseInformation? Current => _current;

    public LicenseActivationResult Activate(string code)
    {
        if (!TryValidate(code, out var info, out var error))
            return new(false, error, null);
        // The file is written only after validation succeeds, so a rejected code never replaces a
        // stored one.
        File.WriteAllText(_licenseFile, code.Trim(), Encoding.UTF8);
        _current = info;
        return new(true, null, info);
    }

    public void Reload()
    {
        // Cleared first so a missing, edited or now-invalid file leaves the service unlicensed.
        _current = null;
        if (!File.Exists(_licenseFile)) return;
        if (TryValidate(File.ReadAllText(_licenseFile, Encoding.UTF8), out var info, out _))
            _current = info;
    }

    private static bool TryValidate(string code, out LicenseInformation? info, out string error)
    {
        info = null;
        // Every failure path returns this same message.
        error = "The licence code is invalid or has been changed.";
        if (string.IsNullOrWhiteSpace(code)) return false;
        try
        {
            var parts = code.Trim().Split('.');
            // A code is three dot-separated parts: the literal prefix, a base64url payload and a
            // base64url signature.
            if (parts.Length != 3 || parts[0] != "ZFD1") return false;
            var payloadBytes = Base64UrlDecode(parts[1]);
            var signature = Base64UrlDecode(parts[2]);
            using var rsa = RSA.Create();
            rsa.ImportFromPem(PublicKeyPem);
            // The signature covers the raw payload bytes, so any change to them fails here before
            // the JSON is read.
            if (!rsa.VerifyData(payloadBytes, signature, HashAlgorithmName.SHA256, RSASignaturePadding.Pkcs1))
                return false;
            var loaded = JsonSerializer.Deserialize<LicenseInformation>(payloadBytes);
            if (loaded is null || !string.Equals(loaded.Product, ProductName, StringComparison.Ordinal) ||
                string.IsNullOrWhiteSpace(loaded.LicensedTo) || string.IsNullOrWhiteSpace(loaded.LicenseNumber))
                return false;
            info = loaded;
            return true;
        }
        catch { return false; }
    }

    private static byte[] Base64UrlDecode(string value)
    {
        var padded = value.Replace('-', '+').Replace('_', '/');
        // Restores stripped padding: a length of 6 gives remainder 2 and becomes 8 with "==";
        // remainder 1 adds nothing, so the decode throws and TryValidate returns false.
        padded += (padded.Length % 4) switch { 2 => "==", 3 => "=", _ => "" };
        return Convert.FromBase64String(padded);
    }
}

public sealed record LicenseInformation(
    string Product, string LicenseNumber, string LicensedTo, string Email, string LicenseType, string IssuedDate);
public sealed record LicenseActivationResult(bool Success, string? Error, LicenseInformation? License);
