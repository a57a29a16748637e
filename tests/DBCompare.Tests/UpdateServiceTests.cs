/*
 * The update check against manifests served on 127.0.0.1 by the test itself.
 */
using System.Net;
using System.Net.Sockets;
using System.Text;
using DBCompare.Core.Updates;

namespace DBCompare.Tests;

public sealed class UpdateServiceTests
{
    /// <summary>
    /// Reports a fixed current version, so version comparisons in the tests do not depend on the
    /// build.
    /// </summary>
    private sealed class FixedVersion(string version) : IAppVersionProvider
    {
        public string GetCurrentVersion() => version;
    }

    /// <summary>
    /// The current version is 1.1.0 in every row. A higher latest version means an update is
    /// available, an equal one means up to date, and a higher minimum means an update is required.
    /// Broken JSON or a missing latestVersion gives InvalidManifest; a null manifest gives a 404
    /// and Failed.
    /// </summary>
    [Theory]
    [InlineData("""{"latestVersion":"1.2.0","minimumSupportedVersion":"1.0.0","downloadUrl":"http://127.0.0.1/d"}""", UpdateCheckStatus.UpdateAvailable)]
    [InlineData("""{"latestVersion":"1.1.0","downloadUrl":"http://127.0.0.1/d"}""", UpdateCheckStatus.UpToDate)]
    [InlineData("""{"latestVersion":"2.0.0","minimumSupportedVersion":"2.0.0","downloadUrl":"http://127.0.0.1/d"}""", UpdateCheckStatus.UpdateRequired)]
    [InlineData("""{"latestVersion": """, UpdateCheckStatus.InvalidManifest)]
    [InlineData("""{"minimumSupportedVersion":"1.0.0"}""", UpdateCheckStatus.InvalidManifest)]
    [InlineData(null, UpdateCheckStatus.Failed)]
    public async Task Check_AnswersFromTheServedManifest(string? manifest, UpdateCheckStatus expected)
    {
        var port = FreePort();
        using var listener = new HttpListener();
        listener.Prefixes.Add($"http://127.0.0.1:{port}/");
        listener.Start();
        // Answers exactly one request and then ends.
        var serving = Task.Run(async () =>
        {
            var context = await listener.GetContextAsync();
            // A null manifest stands for a missing file: status 404 with a plain-text body.
            context.Response.StatusCode = manifest is null ? 404 : 200;
            var body = Encoding.UTF8.GetBytes(manifest ?? "not found");
            await context.Response.OutputStream.WriteAsync(body);
            context.Response.Close();
        });
        using var httpClient = new HttpClient();
        var service = new UpdateService(
            new FixedVersion("1.1.0"),
            httpClient,
            new UpdateSettings { ManifestUrl = $"http://127.0.0.1:{port}/update-manifest.json" });

        var result = await service.CheckForUpdatesAsync();
        // Every row expects the service to fetch the manifest once, or this await would not
        // finish. Awaiting it also brings up any error from the serving task.
        await serving;

        Assert.Equal(expected, result.Status);
        Assert.Equal("1.1.0", result.CurrentVersion);
        // Only Failed and InvalidManifest count as errors, and only Failed carries an
        // HttpRequestException.
        Assert.Equal(expected is UpdateCheckStatus.Failed or UpdateCheckStatus.InvalidManifest, result.IsError);
        Assert.Equal(expected == UpdateCheckStatus.Failed, result.Exception is HttpRequestException);
    }

    /// <summary>
    /// A missing settings file means no manifest is configured. The MicrosoftStore channel hands
    /// the check to the store, and isEnabled false turns it off.
    /// </summary>
    [Theory]
    [InlineData(null, UpdateCheckStatus.NoManifestConfigured)]
    [InlineData("""{"manifestUrl":"http://127.0.0.1:1/m.json","distributionChannel":"MicrosoftStore"}""", UpdateCheckStatus.DelegatedToStore)]
    [InlineData("""{"manifestUrl":"http://127.0.0.1:1/m.json","isEnabled":false}""", UpdateCheckStatus.Disabled)]
    public async Task Check_FollowsTheSettingsFile(string? settingsJson, UpdateCheckStatus expected)
    {
        // A new temp path each run. When the settings are null, no file is written, so Load sees a
        // missing file.
        var path = Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString("N") + ".json");
        if (settingsJson is not null)
        {
            File.WriteAllText(path, settingsJson);
        }

        using var httpClient = new HttpClient();
        var result = await new UpdateService(new FixedVersion("1.0.0"), httpClient, UpdateSettings.Load(path))
            .CheckForUpdatesAsync();
        // File.Delete does not throw when the file is absent, which covers the null-settings row.
        File.Delete(path);

        Assert.Equal(expected, result.Status);
    }

    private static int FreePort()
    {
        // Binding to port 0 lets the operating system pick a free port. Disposing the listener
        // releases the port so HttpListener can bind it.
        using var socket = new TcpListener(IPAddress.Loopback, 0);
        socket.Start();
        return ((IPEndPoint)socket.LocalEndpoint).Port;
    }
}
