using System.Diagnostics;
using System.Net;
using System.Net.Http.Json;
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace TachoCardBridge;

/// <summary>
/// Keeps an unpackaged copy of Valvidor Card Authenticator on a new release.
///
/// Packaged copies are left alone. Setting <c>VALVIDOR_CCA_NO_AUTOUPDATE=1</c> switches the
/// check off outright; pointing <c>VALVIDOR_CCA_UPDATE_URL</c> at another manifest uses that
/// manifest instead and lifts the trusted-host check, which is meant for testing.
/// </summary>
public sealed class SelfUpdater : IDisposable
{
    public const string DefaultManifestUrl = "https://updates.example/releases/card-authenticator-update.json";

    /// <summary>
    /// P-256 public half of the key that signs the update manifest.
    /// </summary>
    private const string PublicKeyPem = """
        -----BEGIN PUBLIC KEY-----
        MFkwEwYHKoZIzj0CAQYIKoZIzj0DAQcDQgAENCHNFSUuesjrHbqmQkwaCHrdAQZJ
        fsT5BHd2CjBlbgspMiimi9LLzyTAJoQRE/cTJp62jQUf7297l8McjVOKjg==
        -----END PUBLIC KEY-----
        """;

    private const string TrustedHost = "updates.example";

    private static readonly TimeSpan FirstCheck = TimeSpan.FromMinutes(2);
    private static readonly TimeSpan Interval = TimeSpan.FromHours(6);
    private static readonly TimeSpan BusyRetry = TimeSpan.FromMinutes(10);

    private static readonly JsonSerializerOptions JsonOptions = new() { PropertyNameCaseInsensitive = true };

    private readonly HttpClient _http;
    private readonly string _manifestUrl;
    private readonly bool _testOverride;
    private readonly Version _current;
    private readonly Func<bool> _cardBusy;
    private readonly Action<string> _log;

    public SelfUpdater(string currentVersion, Func<bool> cardBusy, Action<string> log)
    {
        _current = Version.Parse(currentVersion);
        _cardBusy = cardBusy;
        _log = log;
        var over = Environment.GetEnvironmentVariable("VALVIDOR_CCA_UPDATE_URL");
        _testOverride = !string.IsNullOrWhiteSpace(over);
        _manifestUrl = _testOverride ? over! : DefaultManifestUrl;
        _http = new HttpClient { Timeout = TimeSpan.FromMinutes(5) };
        _http.DefaultRequestHeaders.UserAgent.ParseAdd("ValvidorCardAuthenticator/" + currentVersion);
    }

    /// <summary>True when this process runs on Windows, unpackaged, with auto-update not switched off.</summary>
    public static bool Supported =>
        OperatingSystem.IsWindows()
        && !TachoCardBridge.PackageIdentity.IsPackaged
        && Environment.GetEnvironmentVariable("VALVIDOR_CCA_NO_AUTOUPDATE") != "1";

    /// <summary>
    /// Polls until a newer signed release is launched or the app is closed. The first check
    /// waits a couple of minutes after startup.
    /// </summary>
    public async Task RunAsync(CancellationToken token)
    {
        try
        {
            // A cancel during this first wait ends the loop quietly through the outer catch.
            await Task.Delay(FirstCheck, token);
            while (!token.IsCancellationRequested)
            {
                var wait = Interval;
                try
                {
                    var offer = await CheckAsync(token);
                    if (offer is not null)
                    {
                        // A newer version found while the card is busy is checked again after ten
                        // minutes instead of six hours, and the manifest is fetched again at that
                        // point.
                        if (_cardBusy())
                        {
                            // Not while the card is in use; try again after a shorter wait.
                            _log($"[update] {offer.Version} is available — waiting, the card is in use");
                            wait = BusyRetry;
                        }
                        else
                        {
                            var file = await DownloadAsync(offer, token);
                            Launch(file, offer.Version);
                            // The loop stops after launching the installer; the installer is
                            // expected to restart the app.
                            return;
                        }
                    }
                }
                catch (OperationCanceledException) when (token.IsCancellationRequested) { throw; }
                catch (Exception x)
                {
                    // Any other failure, a bad signature included, is logged and the next check
                    // comes after the normal interval.
                    _log("[update] " + x.Message);
                }
                await Task.Delay(wait, token);
            }
        }
        catch (OperationCanceledException)
        {
            // Quit is the normal way out.
        }
    }

    /// <summary>
    /// Finds a release offer. Throws on anything that suggests tampering; returns null
    /// when there is nothing new.
    /// </summary>
    public async Task<Offer?> CheckAsync(CancellationToken token)
    {
        // The timestamp is appended as a query parameter, with '&' if the URL already carries a
        // query.
        var sep = _manifestUrl.Contains('?') ? '&' : '?';
        var url = $"{_manifestUrl}{sep}t={DateTimeOffset.UtcNow.ToUnixTimeSeconds()}"; // defeat caches
        // Only the configured URL is checked, before the timestamp is added; it is checked before
        // any request is sent.
        RequireTrusted(_manifestUrl);

        using var response = await _http.GetAsync(url, token);
        if (response.StatusCode == HttpStatusCode.NotFound)
            return null;                                    // endpoint not live yet
        response.EnsureSuccessStatusCode();

        var envelope = await response.Content.ReadFromJsonAsync<Envelope>(JsonOptions, token)
                       ?? throw new InvalidDataException("empty update manifest");
        var payload = Convert.FromBase64String(envelope.Manifest);
        // The signature covers the decoded manifest bytes, so the version, URLs and hashes are
        // parsed only after verification succeeds.
        if (!Verify(payload, Convert.FromBase64String(envelope.Signature)))
            throw new InvalidDataException("update manifest signature is invalid — ignored");

        var manifest = JsonSerializer.Deserialize<Manifest>(payload, JsonOptions)
                       ?? throw new InvalidDataException("unreadable update manifest");
        // An unparsable version counts as nothing new rather than as tampering; an equal version
        // is also not offered.
        if (!Version.TryParse(manifest.Version, out var version) || version <= _current)
            return null;

        // Every architecture other than Arm64 maps to the x64 installer, and a manifest without an
        // entry for this one offers nothing.
        var arch = RuntimeInformation.ProcessArchitecture == Architecture.Arm64 ? "win-arm64" : "win-x64";
        if (!manifest.Installers.TryGetValue(arch, out var installer))
            return null;
        // The installer URL must pass the same scheme and host check as the manifest URL.
        RequireTrusted(installer.Url);
        return new Offer(version, installer.Url, installer.Sha256);
    }

    /// <summary>
    /// Downloads the installer and confirms it against the SHA-256 already verified inside
    /// the signed manifest, so the payload is covered by the signature even though it is
    /// fetched separately.
    /// </summary>
    public async Task<string> DownloadAsync(Offer offer, CancellationToken token)
    {
        var dir = Path.Combine(Path.GetTempPath(), "ValvidorCardAuthenticator-update");
        // The folder is wiped first, so a file left by an earlier attempt is never reused.
        if (Directory.Exists(dir))
            Directory.Delete(dir, true);
        Directory.CreateDirectory(dir);
        // The local file takes the last path segment of the URL, without the query.
        var path = Path.Combine(dir, Path.GetFileName(new Uri(offer.Url).AbsolutePath));

        _log($"[update] downloading {offer.Version}");
        // Headers-read mode streams the body to disk instead of holding the whole installer in
        // memory.
        using (var response = await _http.GetAsync(offer.Url, HttpCompletionOption.ResponseHeadersRead, token))
        {
            response.EnsureSuccessStatusCode();
            await using var file = File.Create(path);
            await response.Content.CopyToAsync(file, token);
        }

        string actual;
        await using (var read = File.OpenRead(path))
        {
            // The hash is taken from the file as written to disk after the download stream is
            // closed, so it covers the exact file that will be launched.
            actual = Convert.ToHexString(await SHA256.HashDataAsync(read, token));
        }
        // Hex case is ignored, so the manifest may carry upper- or lower-case hex.
        if (!actual.Equals(offer.Sha256, StringComparison.OrdinalIgnoreCase))
        {
            File.Delete(path);
            throw new InvalidDataException($"installer {offer.Version} does not match the signed SHA-256 — not installed");
        }
        return path;
    }

    private void Launch(string installer, Version version)
    {
        _log($"[update] installing {version}; the app restarts on its own");
        var psi = new ProcessStartInfo(installer)
        {
            Arguments = "/S",
            UseShellExecute = true,                          // allows the elevation prompt
            WorkingDirectory = Path.GetDirectoryName(installer),
        };
        // The process is not awaited; the caller returns straight after this.
        Process.Start(psi);
    }

    private void RequireTrusted(string url)
    {
        var uri = new Uri(url);
        // Under the override even plain http and any host are accepted, for the installer URL too.
        if (_testOverride)
            return; // an overridden manifest is allowed from any host while testing
        if (uri.Scheme != Uri.UriSchemeHttps
            || !uri.Host.Equals(TrustedHost, StringComparison.OrdinalIgnoreCase))
            throw new InvalidDataException($"refusing update from {uri.Scheme}://{uri.Host}");
    }

    public static bool Verify(byte[] payload, byte[] signature)
    {
        using var key = ECDsa.Create();
        key.ImportFromPem(PublicKeyPem);
        // The signature must be DER-encoded, not the raw r||s form.
        return key.VerifyData(payload, signature, HashAlgorithmName.SHA256, DSASignatureFormat.Rfc3279DerSequence);
    }

    public void Dispose() => _http.Dispose();

    private sealed class Envelope
    {
        public string Manifest { get; set; } = "";
        public string Signature { get; set; } = "";
    }

    private sealed class Manifest
    {
        public string Version { get; set; } = "";
        public Dictionary<string, Installer> Installers { get; set; } = new();
    }

    private sealed class Installer
    {
        public string Url { get; set; } = "";
        public string Sha256 { get; set; } = "";
    }

    public sealed record Offer(Version Version, string Url, string Sha256);
}
