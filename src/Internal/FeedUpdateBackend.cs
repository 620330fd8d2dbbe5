/*
 * Update backend that reads a JSON release feed over HTTP. The feed maps each channel to its
 * releases (version, markdown notes, size, publish time, package address relative to the feed,
 * SHA-256 and a required flag). Preparation downloads the package to a temporary file while
 * hashing it, and applying starts the installer with the package, the install folder and, for a
 * restart, this process and the command, with this process's arguments, that starts it again.
 */
using System.Diagnostics;
using System.Reflection;
using System.Security.Cryptography;
using System.Text.Json;
using System.Text.Json.Serialization;
using Confio;
using Microsoft.Extensions.Configuration;

namespace Ixvidor.Updater.Internal;

internal sealed class FeedUpdateBackend(HttpClient http, Uri? feedUri, string currentVersion, string channel, string installDirectory, string installerPath)
    : IUpdateBackend
{
    internal const int HistoryPageSize = 3;

    /// <summary>
    /// Reads Updater:Feed, Updater:CurrentVersion, Updater:Channel, Updater:InstallDirectory and
    /// Updater:Installer; the saved channel preference wins over the configured channel.
    /// </summary>
    internal static FeedUpdateBackend Create(IConfiguration configuration, ISettings<UpdatePreferences>? preferences)
    {
        var section = configuration.GetSection("Updater");
        var entry = Assembly.GetEntryAssembly();
        var version = section["CurrentVersion"]
            ?? entry?.GetCustomAttribute<AssemblyInformationalVersionAttribute>()?.InformationalVersion.Split('+')[0]
            ?? entry?.GetName().Version?.ToString(3)
            ?? "0.0.0";
        return new(
            new HttpClient(),
            section["Feed"] is { Length: > 0 } feed ? new Uri(feed) : null,
            version,
            preferences?.Read().Channel ?? section["Channel"] ?? "stable",
            section["InstallDirectory"] ?? AppContext.BaseDirectory,
            section["Installer"] ?? Path.Combine(AppContext.BaseDirectory, OperatingSystem.IsWindows() ? "Ixvidor.Installer.exe" : "Ixvidor.Installer"));
    }

    public bool CanInstallUpdates => feedUri is not null;

    public string? UnavailableReason => feedUri is null ? "Updater:Feed is not configured." : null;

    public string CurrentVersion => currentVersion;

    public string? Channel { get; private set; } = channel;

    public void SelectChannel(string channel) => Channel = channel;

    public async Task<IReadOnlyList<string>> GetChannelsAsync(CancellationToken cancellationToken)
        => [.. (await ReadFeedAsync(cancellationToken)).Channels.Keys];

    public async Task<UpdateCheckResult> CheckAsync(CancellationToken cancellationToken)
    {
        var releases = await ReadReleasesAsync(cancellationToken);
        if (releases.Count == 0) return new(UpdateCheckStatus.NoRelease, null, null, false);
        var latest = releases[0];
        var comparison = CompareVersions(latest.Version, currentVersion);
        var release = CreateRelease(latest, isDowngrade: comparison < 0);
        if (comparison == 0) return new(UpdateCheckStatus.Current, null, release, false);
        if (comparison < 0) return new(UpdateCheckStatus.InstalledNewer, null, release, false);
        // Required when any release between the installed version and the latest is required.
        var required = releases.Any(item => item.Required && CompareVersions(item.Version, currentVersion) > 0);
        return new(UpdateCheckStatus.UpdateAvailable, release, release, required);
    }

    /// <summary>
    /// Prepared material stays usable unless the current result requires a newer version than it.
    /// </summary>
    public bool SupportsPrepared(UpdateRelease release, UpdateCheckResult previous, UpdateCheckResult current)
        => !current.IsRequired || current.Update is null || CompareVersions(release.Version, current.Update.Version) >= 0;

    public async Task<UpdateHistoryPage?> GetHistoryAsync(int offset, CancellationToken cancellationToken)
    {
        var releases = await ReadReleasesAsync(cancellationToken);
        var items = releases.Skip(offset).Take(HistoryPageSize)
            .Select(item => new UpdateHistoryItem(item.Version, item.Published, item.Notes ?? ""))
            .ToArray();
        return new(items, offset + HistoryPageSize < releases.Count ? offset + HistoryPageSize : null);
    }

    public async Task<IPreparedUpdate> PrepareAsync(UpdateRelease release, IProgress<int>? progress, CancellationToken cancellationToken)
    {
        var source = (FeedRelease)release.Target!;
        var path = Path.Combine(Path.GetTempPath(), $"ixvidor-update-{release.Version}-{Guid.NewGuid():N}.zip");
        try
        {
            using var response = await http.GetAsync(new Uri(feedUri!, source.Package), HttpCompletionOption.ResponseHeadersRead, cancellationToken);
            response.EnsureSuccessStatusCode();
            var length = response.Content.Headers.ContentLength ?? source.Size;
            using var hash = IncrementalHash.CreateHash(HashAlgorithmName.SHA256);
            await using (var input = await response.Content.ReadAsStreamAsync(cancellationToken))
            await using (var output = File.Create(path))
            {
                var buffer = new byte[81920];
                long total = 0;
                int read;
                while ((read = await input.ReadAsync(buffer, cancellationToken)) > 0)
                {
                    hash.AppendData(buffer, 0, read);
                    await output.WriteAsync(buffer.AsMemory(0, read), cancellationToken);
                    total += read;
                    if (length > 0) progress?.Report((int)Math.Min(100, total * 100 / length.Value));
                }
            }
            if (!string.Equals(Convert.ToHexString(hash.GetHashAndReset()), source.Sha256, StringComparison.OrdinalIgnoreCase))
                throw new UpdateManifestVerificationException(new CryptographicException($"The SHA-256 of the package for {release.Version} does not match the feed."));
            progress?.Report(100);
            return new PreparedUpdate(path, installDirectory, installerPath);
        }
        catch
        {
            File.Delete(path);
            throw;
        }
    }

    /// <summary>
    /// Orders dotted numeric versions; a version with a pre-release suffix ("1.2.0-preview.1")
    /// comes before the same version without one.
    /// </summary>
    internal static int CompareVersions(string left, string right)
    {
        var (leftCore, leftSuffix) = Split(left);
        var (rightCore, rightSuffix) = Split(right);
        var result = leftCore.CompareTo(rightCore);
        if (result != 0 || leftSuffix == rightSuffix) return result;
        if (leftSuffix is null) return 1;
        if (rightSuffix is null) return -1;
        return string.CompareOrdinal(leftSuffix, rightSuffix);

        static (Version Core, string? Suffix) Split(string version)
        {
            var dash = version.IndexOf('-');
            var core = Version.Parse(dash < 0 ? version : version[..dash]);
            return (new Version(core.Major, core.Minor, Math.Max(core.Build, 0), Math.Max(core.Revision, 0)), dash < 0 ? null : version[(dash + 1)..]);
        }
    }

    private UpdateRelease CreateRelease(FeedRelease release, bool isDowngrade)
        => new(this, release.Version, release, release.Notes, release.Size, isDowngrade, release.Published);

    private async Task<Feed> ReadFeedAsync(CancellationToken cancellationToken)
    {
        await using var stream = await http.GetStreamAsync(feedUri, cancellationToken);
        return await JsonSerializer.DeserializeAsync(stream, FeedContext.Default.Feed, cancellationToken)
            ?? throw new InvalidDataException($"The update feed at {feedUri} is empty.");
    }

    /// <summary>
    /// The current channel's releases, newest first.
    /// </summary>
    private async Task<List<FeedRelease>> ReadReleasesAsync(CancellationToken cancellationToken)
    {
        var feed = await ReadFeedAsync(cancellationToken);
        var channel = Channel!;
        if (!feed.Channels.TryGetValue(channel, out var releases)) throw new UpdateChannelMissingException(channel, feedUri!);
        releases.Sort((left, right) => CompareVersions(right.Version, left.Version));
        return releases;
    }

    /// <summary>
    /// The installer takes: package, install folder, and for a restart the process to wait for and
    /// the command, with its arguments, that starts the app again.
    /// </summary>
    private sealed class PreparedUpdate(string package, string installDirectory, string installerPath) : IPreparedUpdate
    {
        private bool _applied;

        public bool CanRestart => Environment.ProcessPath is not null;

        public ValueTask ApplyAsync(bool restart)
        {
            if (restart && !CanRestart) throw new UpdateRestartUnavailableException();
            var start = new ProcessStartInfo(installerPath) { UseShellExecute = false };
            start.ArgumentList.Add(package);
            start.ArgumentList.Add(installDirectory);
            if (restart)
            {
                start.ArgumentList.Add(Environment.ProcessId.ToString());
                start.ArgumentList.Add(Environment.ProcessPath!);
                // A host run through the dotnet muxer needs its entry assembly again.
                if (Path.GetFileNameWithoutExtension(Environment.ProcessPath!) == "dotnet" && Assembly.GetEntryAssembly()?.Location is { Length: > 0 } entry)
                    start.ArgumentList.Add(entry);
                // The app starts again with the arguments it was started with.
                foreach (var argument in Environment.GetCommandLineArgs().Skip(1)) start.ArgumentList.Add(argument);
            }
            using var process = Process.Start(start) ?? throw new InvalidOperationException("The installer could not be started.");
            _applied = true;
            return ValueTask.CompletedTask;
        }

        public ValueTask DisposeAsync()
        {
            if (!_applied) File.Delete(package);
            return ValueTask.CompletedTask;
        }
    }
}

internal sealed class Feed
{
    public Dictionary<string, List<FeedRelease>> Channels { get; set; } = [];
}

internal sealed class FeedRelease
{
    public string Version { get; set; } = "";
    public string? Notes { get; set; }
    public long? Size { get; set; }
    public DateTimeOffset? Published { get; set; }
    public string Package { get; set; } = "";
    public string Sha256 { get; set; } = "";
    public bool Required { get; set; }
}

[JsonSourceGenerationOptions(PropertyNamingPolicy = JsonKnownNamingPolicy.CamelCase)]
[JsonSerializable(typeof(Feed))]
internal partial class FeedContext : JsonSerializerContext;
