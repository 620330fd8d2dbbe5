/*
 * Test support: a release feed served from a temporary folder over HTTP on this machine, the
 * headless Avalonia application, and a Generic Host joined the way the example host joins it.
 */
using System.IO.Compression;
using System.Net;
using System.Net.Sockets;
using System.Security.Cryptography;
using System.Text.Json;
using Avalonia;
using Avalonia.Headless;
using Avalonia.Logging;
using Avalonia.Themes.Fluent;
using Ixvidor.Avalonia;
using Ixvidor.Core;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Hosting;

[assembly: Avalonia.Headless.AvaloniaTestApplication(typeof(Ixvidor.Updater.Tests.TestApp))]

namespace Ixvidor.Updater.Tests;

/// <summary>
/// The application the assembly attribute names for the headless test session. It loads the Fluent
/// theme so that controls get their templates.
/// </summary>
public sealed class TestApp : Application
{
    /// <summary>
    /// Binding errors logged since the last Clear, collected from Avalonia's log.
    /// </summary>
    public static BindingErrorSink BindingErrors { get; } = new();

    public override void Initialize() => Styles.Add(new FluentTheme());

    public static AppBuilder BuildAvaloniaApp()
    {
        // The sink is set before the builder is returned, so binding warnings raised while the
        // first controls are built already reach BindingErrors.
        Logger.Sink = BindingErrors;
        return AppBuilder.Configure<TestApp>().UseHeadless(new AvaloniaHeadlessPlatformOptions());
    }
}

public sealed class BindingErrorSink : ILogSink
{
    private readonly List<string> _messages = [];

    /// <summary>
    /// Returns a copy taken under the lock, so a caller can enumerate it while Avalonia keeps
    /// logging from another thread.
    /// </summary>
    public IReadOnlyList<string> Messages { get { lock (_messages) return [.. _messages]; } }

    public void Clear() { lock (_messages) _messages.Clear(); }

    /// <summary>
    /// Only binding-area entries at Warning or above pass; all of Avalonia's other log output is
    /// dropped.
    /// </summary>
    public bool IsEnabled(LogEventLevel level, string area) => level >= LogEventLevel.Warning && area == LogArea.Binding;

    public void Log(LogEventLevel level, string area, object? source, string messageTemplate)
        => Log(level, area, source, messageTemplate, []);

    public void Log(LogEventLevel level, string area, object? source, string messageTemplate, params object?[] propertyValues)
    {
        // The template is stored with its placeholders unfilled, followed by a space and the
        // property values joined by commas. The IsEnabled check here also filters entries from the
        // shorter overload.
        if (IsEnabled(level, area)) lock (_messages) _messages.Add($"{messageTemplate} {string.Join(", ", propertyValues)}");
    }
}

/// <summary>
/// Serves feed.json and its packages from a temporary folder; ChunkDelay slows package downloads.
/// </summary>
internal sealed class FeedServer : IDisposable
{
    private readonly HttpListener _listener = new();
    /// <summary>
    /// Releases per channel, kept in the order Add received them. The whole map is serialized into
    /// feed.json again on each Add.
    /// </summary>
    private readonly Dictionary<string, List<object>> _channels = [];

    public FeedServer()
    {
        // Binding to port 0 lets the system choose a free loopback port, which is read and then
        // released so HttpListener can take it.
        var probe = new TcpListener(IPAddress.Loopback, 0);
        probe.Start();
        var port = ((IPEndPoint)probe.LocalEndpoint).Port;
        probe.Stop();
        _listener.Prefixes.Add($"http://127.0.0.1:{port}/");
        _listener.Start();
        FeedUri = new($"http://127.0.0.1:{port}/feed.json");
        // The accept loop runs unawaited for the server's lifetime. Root, set by its initializer
        // before this body runs, already exists.
        _ = ServeAsync();
    }

    public string Root { get; } = Directory.CreateTempSubdirectory("ixvidor-feed-").FullName;

    public Uri FeedUri { get; }

    /// <summary>
    /// The pause after each 16 KiB chunk of a .zip response. At its default of zero, downloads are
    /// not slowed.
    /// </summary>
    public TimeSpan ChunkDelay { get; init; }

    /// <summary>
    /// Adds a release whose package holds app.txt with the version; padding makes it larger.
    /// </summary>
    public FeedServer Add(string channel, string version, bool required = false, int padding = 0, string? sha256 = null)
    {
        // This relative path is both where the file lands under Root and the feed's package value,
        // so a request for it resolves to the same file.
        var package = $"packages/{channel}-{version}.zip";
        var path = Path.Combine(Root, package);
        Directory.CreateDirectory(Path.GetDirectoryName(path)!);
        using (var zip = ZipFile.Open(path, ZipArchiveMode.Create))
        {
            using (var writer = new StreamWriter(zip.CreateEntry("app.txt").Open())) writer.Write(version);
            if (padding > 0)
            {
                // The padding is stored without compression, so it adds about its own size to the
                // package. For example, 512 * 1024 bytes gives a package a little over 512 KiB,
                // which is 33 chunks of 16 KiB.
                using var stream = zip.CreateEntry("padding.bin", CompressionLevel.NoCompression).Open();
                stream.Write(RandomNumberGenerator.GetBytes(padding));
            }
        }
        // Size and digest come from the finished file, read after the using block has closed the
        // archive and written its directory.
        var bytes = File.ReadAllBytes(path);
        if (!_channels.TryGetValue(channel, out var releases)) _channels[channel] = releases = [];
        // A given sha256 replaces the computed uppercase hex digest, which lets a test publish a
        // digest that does not match the package.
        releases.Add(new
        {
            version,
            notes = $"Notes for {version}",
            size = bytes.Length,
            published = DateTimeOffset.UtcNow,
            package,
            sha256 = sha256 ?? Convert.ToHexString(SHA256.HashData(bytes)),
            required,
        });
        // Rewriting the whole file keeps feed.json in step with every release added so far, across
        // all channels.
        File.WriteAllText(Path.Combine(Root, "feed.json"), JsonSerializer.Serialize(new { channels = _channels }));
        return this;
    }

    private async Task ServeAsync()
    {
        // Closing the listener makes GetContextAsync throw, which ends the loop through the catch.
        while (_listener.IsListening)
        {
            HttpListenerContext context;
            try { context = await _listener.GetContextAsync(); }
            catch (Exception) { return; }
            // Each request runs on its own task, so a slowed download does not hold up the next
            // accept.
            _ = Task.Run(async () =>
            {
                var response = context.Response;
                try
                {
                    // The leading slash is trimmed because Path.Combine would otherwise treat the
                    // URL path as rooted and drop Root.
                    var path = Path.Combine(Root, context.Request.Url!.AbsolutePath.TrimStart('/'));
                    if (!File.Exists(path))
                    {
                        response.StatusCode = 404;
                        return;
                    }
                    var bytes = await File.ReadAllBytesAsync(path);
                    response.ContentLength64 = bytes.Length;
                    foreach (var chunk in bytes.Chunk(16 * 1024))
                    {
                        await response.OutputStream.WriteAsync(chunk);
                        // Only packages are slowed, so feed.json arrives at once. For example, a
                        // 33-chunk package at 50 ms per chunk takes about 1.65 s.
                        if (path.EndsWith(".zip", StringComparison.Ordinal)) await Task.Delay(ChunkDelay);
                    }
                }
                catch (Exception)
                {
                    // The client went away, as a cancelled download does.
                }
                finally
                {
                    // Closing completes every response, including the early-returning 404. Closing
                    // after the client has gone can itself throw.
                    try { response.Close(); } catch (Exception) { }
                }
            });
        }
    }

    public void Dispose()
    {
        // Closing the listener stops the accept loop before the folder it serves is deleted.
        _listener.Close();
        Directory.Delete(Root, recursive: true);
    }
}

/// <summary>
/// The host's part, as the example does it: the desktop stand-ins and UpdaterModule in a Generic
/// Host, with the feed, version, install folder and settings folder from configuration.
/// </summary>
internal sealed class TestApplication : IAsyncDisposable
{
    public TestApplication(FeedServer feed, string currentVersion = "1.0.0", string? settingsDirectory = null, string? channel = null, string? installer = null)
    {
        SettingsDirectory = settingsDirectory ?? Directory.CreateTempSubdirectory("ixvidor-settings-").FullName;
        // With DisableDefaults set, the builder adds no default configuration sources, so the
        // in-memory values below make up the host's configuration.
        var builder = Microsoft.Extensions.Hosting.Host.CreateApplicationBuilder(new HostApplicationBuilderSettings { DisableDefaults = true });
        // InstallDirectory already holds its folder here, because property initializers run before
        // the constructor body.
        builder.Configuration.AddInMemoryCollection(new Dictionary<string, string?>
        {
            ["Updater:Feed"] = feed.FeedUri.ToString(),
            ["Updater:CurrentVersion"] = currentVersion,
            ["Updater:Channel"] = channel,
            ["Updater:InstallDirectory"] = InstallDirectory,
            ["Updater:Installer"] = installer,
            ["Settings:Directory"] = SettingsDirectory,
        });
        builder.Services.AddIxvidorDesktop();
        builder.AddModule(new UpdaterModule());
        Host = builder.Build();
    }

    public IHost Host { get; }

    public string InstallDirectory { get; } = Directory.CreateTempSubdirectory("ixvidor-install-").FullName;

    public string SettingsDirectory { get; }

    public IUpdater Updater => Host.Services.GetRequiredService<IUpdater>();

    public UpdateViewModel ViewModel => Host.Services.GetRequiredService<UpdateViewModel>();

    public ILocalizationService Texts => Host.Services.GetRequiredService<ILocalizationService>();

    /// <summary>
    /// Waits for the installer to put the package's app.txt into the install folder.
    /// </summary>
    public Task WaitForInstalledVersion(string version) => Until(() =>
    {
        // The installer may still be writing the file.
        try { return File.ReadAllText(Path.Combine(InstallDirectory, "app.txt")) == version; }
        catch (IOException) { return false; }
    });

    /// <summary>
    /// Polls every 20 ms, checking before each wait so that a condition already true returns at
    /// once. After about 15 s of waiting it throws.
    /// </summary>
    public static async Task Until(Func<bool> condition)
    {
        for (var waited = 0; !condition(); waited += 20)
        {
            if (waited > 15000) throw new TimeoutException("The condition did not become true.");
            await Task.Delay(20);
        }
    }

    public async ValueTask DisposeAsync()
    {
        // The host is stopped before it is disposed, so its hosted services get their stop call
        // first.
        await Host.StopAsync();
        if (Host is IAsyncDisposable host) await host.DisposeAsync();
    }
}

/// <summary>
/// Calls the callback on the reporting thread, unlike Progress&lt;T&gt;, which posts through the
/// captured synchronization context. A test therefore sees each value as soon as it is reported.
/// </summary>
internal sealed class SyncProgress(Action<int> report) : IProgress<int>
{
    public void Report(int value) => report(value);
}
