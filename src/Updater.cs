using System.Diagnostics;
using System.IO;
using System.Net.Http;
using System.Reflection;
using System.Security.Cryptography;
using System.Text.Json;

namespace Orate;

/// <summary>
/// In-app updates for the self-distributed Windows build: one small JSON file
/// saying what the newest installer is, where it lives, and its Base64 ECDSA
/// signature, which must verify against the public key below before anything
/// runs. Only the public half of the signing key is compiled in, so a
/// compromised download location can't forge an update.
/// </summary>
public static class Updater
{
    /// <summary>P-256 SubjectPublicKeyInfo (Base64).</summary>
    private const string PublicKey =
        "MFkwEwYHKoZIzj0CAQYIKoZIzj0DAQcDQgAEbDXBJMwr4RpK3RcO3CLNrMalTeFPSOT/nZm" +
        "RElr3XWM3WtOBPpqOaBbh+T1HqTlNMwS6r1D3xdzWWTx/kdTWbg==";

    /// <summary>The environment variable points the check at another manifest, a file path included.</summary>
    private static string ManifestLocation =>
        Environment.GetEnvironmentVariable("ORATE_UPDATE_MANIFEST") is { Length: > 0 } custom ? custom :
        "https://api.dictation-app.example/downloads/latest/windows.json";

    /// <summary>
    /// Installers only come from the downloads server, never from whatever
    /// other location a manifest names.
    /// </summary>
    private const string DownloadsPrefix = "https://api.dictation-app.example/downloads/";

    /// <summary>
    /// Ten minutes allows for a large installer on a slow connection; the same client also serves
    /// the small manifest.
    /// </summary>
    private static readonly HttpClient Http = new() { Timeout = TimeSpan.FromMinutes(10) };
    private static readonly JsonSerializerOptions Json = new() { PropertyNameCaseInsensitive = true };

    public static Version Current => Assembly.GetExecutingAssembly().GetName().Version ?? new Version(0, 0, 0);
    public static string CurrentText => Current.ToString(3);

    /// <summary>What the feed says is newest; null when this version is it.</summary>
    public static async Task<Manifest?> CheckAsync()
    {
        string json = IsFile(ManifestLocation)
            ? await File.ReadAllTextAsync(ManifestLocation)
            : await Http.GetStringAsync(ManifestLocation);
        var manifest = JsonSerializer.Deserialize<Manifest>(json, Json)
            ?? throw new InvalidDataException("The update list is empty.");
        if (!Version.TryParse(manifest.Version, out var latest))
            throw new InvalidDataException("The update list has no version.");
        // Compares full versions, so 1.2.10 is newer than 1.2.9; the feed's version must parse or
        // the check throws.
        return latest > Current ? manifest : null;
    }

    /// <summary>
    /// Downloads the installer and verifies its signature before returning its
    /// path; throws if the signature doesn't match (nothing is installed).
    /// </summary>
    public static async Task<string> DownloadAsync(Manifest manifest)
    {
        var folder = Path.Combine(Path.GetTempPath(), "Orate updates");
        Directory.CreateDirectory(folder);
        var path = Path.Combine(folder, $"OrateSetup-{manifest.Version}.exe");
        byte[] bytes;
        if (IsFile(manifest.Url))
            bytes = await File.ReadAllBytesAsync(manifest.Url);
        else
        {
            // Ordinal prefix match including the trailing slash, so a host merely starting with
            // the same name doesn't match.
            if (!manifest.Url.StartsWith(DownloadsPrefix, StringComparison.Ordinal))
                throw new InvalidDataException("The update points somewhere unexpected.");
            bytes = await Http.GetByteArrayAsync(manifest.Url);
        }

        using var key = ECDsa.Create();
        key.ImportSubjectPublicKeyInfo(Convert.FromBase64String(PublicKey), out _);
        byte[] signature;
        try { signature = Convert.FromBase64String(manifest.Signature); }
        catch (FormatException) { signature = []; }
        // The bytes are verified in memory before being written, so an unverified installer is
        // never saved to disk.
        if (!key.VerifyData(bytes, signature, HashAlgorithmName.SHA256,
                DSASignatureFormat.Rfc3279DerSequence))
            throw new InvalidDataException("The update's signature doesn't match, so it wasn't installed.");

        // Overwrites any earlier download of the same version.
        await File.WriteAllBytesAsync(path, bytes);
        return path;
    }

    /// <summary>Runs the installer silently.</summary>
    public static void Install(string installerPath) =>
        Process.Start(new ProcessStartInfo(installerPath, "/VERYSILENT /SUPPRESSMSGBOXES /NORESTART")
        {
            UseShellExecute = false,   // CreateProcess, never a shell-string
        });

    private static bool IsFile(string location) => Path.IsPathFullyQualified(location);

    public sealed record Manifest(
        string Version,
        string Url,
        string Signature,
        string? Notes = null);
}
