using System.Net;
using System.Net.Sockets;
using System.Security.Cryptography;
using System.Text.Json;

namespace TachoCardBridge.Tests;

/// <summary>
/// Serves manifests and installers from a local HttpListener; the update URL is pointed at it
/// through an environment variable.
/// </summary>
public sealed class SelfUpdaterTests : IDisposable
{
    readonly HttpListener _listener = new();
    readonly Dictionary<string, (int Status, byte[] Body)> _routes = [];
    readonly string _root;

    public SelfUpdaterTests()
    {
        // Port 0 makes the OS pick a free port, which is released again so HttpListener can bind
        // it.
        var probe = new TcpListener(IPAddress.Loopback, 0);
        probe.Start();
        int port = ((IPEndPoint)probe.LocalEndpoint).Port;
        probe.Stop();
        _root = $"http://127.0.0.1:{port}/";
        _listener.Prefixes.Add(_root);
        _listener.Start();
        // Runs in the background for the lifetime of the test.
        _ = Serve();
        Environment.SetEnvironmentVariable("VALVIDOR_CCA_UPDATE_URL", _root + "update.json");
    }

    async Task Serve()
    {
        while (_listener.IsListening)
        {
            HttpListenerContext context;
            // GetContextAsync throws once Dispose closes the listener, which ends the loop.
            try { context = await _listener.GetContextAsync(); }
            catch { return; }
            // Paths without a route get 404 and an empty body, so the manifest is missing until a
            // test adds it.
            var (status, body) = _routes.GetValueOrDefault(context.Request.Url!.AbsolutePath, (404, []));
            context.Response.StatusCode = status;
            await context.Response.OutputStream.WriteAsync(body);
            context.Response.Close();
        }
    }

    static SelfUpdater Updater() => new("1.0.0", () => false, _ => { });

    [Fact]
    public async Task CheckAsync_offers_nothing_while_the_manifest_is_missing()
    {
        using var updater = Updater();
        // A missing manifest yields no offer rather than an error.
        Assert.Null(await updater.CheckAsync(CancellationToken.None));
    }

    [Fact]
    public async Task CheckAsync_refuses_a_manifest_without_a_valid_signature()
    {
        var manifest = JsonSerializer.SerializeToUtf8Bytes(new
        {
            version = "9.0.0",
            installers = new Dictionary<string, object> { ["win-x64"] = new { url = _root + "setup.exe", sha256 = "00" } }
        });
        // Version 9.0.0 is newer than 1.0.0, so only the 72 zero bytes of signature can cause the
        // refusal.
        _routes["/update.json"] = (200, JsonSerializer.SerializeToUtf8Bytes(
            new { manifest = Convert.ToBase64String(manifest), signature = Convert.ToBase64String(new byte[72]) }));

        using var updater = Updater();
        var error = await Assert.ThrowsAsync<InvalidDataException>(() => updater.CheckAsync(CancellationToken.None));
        Assert.Contains("signature", error.Message);
    }

    [Fact]
    public async Task DownloadAsync_keeps_a_matching_installer_and_deletes_another()
    {
        byte[] installer = [1, 2, 3, 4];
        _routes["/setup.exe"] = (200, installer);
        // The expected hash is lowercase hex.
        var sha = Convert.ToHexString(SHA256.HashData(installer)).ToLowerInvariant();
        using var updater = Updater();

        var path = await updater.DownloadAsync(new(new Version(2, 0), _root + "setup.exe", sha), CancellationToken.None);
        Assert.Equal(installer, File.ReadAllBytes(path));

        // A well-formed 64-digit hash that doesn't match; afterwards no file may remain at the
        // path the first download used.
        var other = new SelfUpdater.Offer(new Version(2, 0), _root + "setup.exe", new string('0', 64));
        await Assert.ThrowsAsync<InvalidDataException>(() => updater.DownloadAsync(other, CancellationToken.None));
        Assert.False(File.Exists(path));
    }

    public void Dispose()
    {
        // Clears the override so later tests see no test URL.
        Environment.SetEnvironmentVariable("VALVIDOR_CCA_UPDATE_URL", null);
        _listener.Close();
    }
}
