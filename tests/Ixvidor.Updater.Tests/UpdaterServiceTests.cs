/*
 * Exercises the updater end to end: each test builds a TestApplication against a FeedServer and
 * drives IUpdater through checking, downloading, installing, scheduling, channels, settings and
 * history. Most tests use the per-instance feed of four stable releases, 1.2.0 down to 0.9.0, plus
 * one preview. Others build their own feed to get a required release, a wrong digest or a slow
 * download. Results are read from returned values, Updater.State, files the installer writes and
 * the host lifetime.
 */
using System.Security.Cryptography;
using Ixvidor.Avalonia;
using Ixvidor.Updater.Internal;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Hosting;

namespace Ixvidor.Updater.Tests;

public sealed class UpdaterServiceTests : IDisposable
{
    /// <summary>
    /// xUnit's per-test token, so a hung call stops when the run is cancelled.
    /// </summary>
    private static CancellationToken Ct => TestContext.Current.CancellationToken;

    /// <summary>
    /// xUnit creates the class once per test, so each test gets a fresh server and temporary
    /// folder, which Dispose removes.
    /// </summary>
    private readonly FeedServer _feed = new FeedServer()
        .Add("stable", "1.2.0").Add("stable", "1.1.0").Add("stable", "1.0.0").Add("stable", "0.9.0")
        .Add("preview", "1.3.0-preview.1");

    public void Dispose() => _feed.Dispose();

    /// <summary>
    /// 1.0.0 is behind 1.2.0, 1.2.0 equals it, and 2.0.0 is ahead. Latest stays 1.2.0 in every
    /// case, so the preview release is not chosen, and Update is set only when an update is
    /// available.
    /// </summary>
    [Theory]
    [InlineData("1.0.0", UpdateCheckStatus.UpdateAvailable)]
    [InlineData("1.2.0", UpdateCheckStatus.Current)]
    [InlineData("2.0.0", UpdateCheckStatus.InstalledNewer)]
    public async Task Check_compares_the_installed_version_with_the_newest_release(string installed, UpdateCheckStatus expected)
    {
        await using var app = new TestApplication(_feed, installed);
        var result = await app.Updater.CheckAsync(Ct);
        Assert.Equal(expected, result.Status);
        Assert.Equal("1.2.0", result.Latest?.Version);
        Assert.Equal(expected == UpdateCheckStatus.UpdateAvailable, result.Update is not null);
        Assert.False(result.IsRequired);
    }

    [Fact]
    public async Task A_required_release_between_the_installed_and_the_newest_makes_the_update_required()
    {
        // 1.1.0 is required, so an install at 1.0.0 would pass through it on the way to 1.2.0,
        // while one already at 1.1.0 would not.
        using var feed = new FeedServer().Add("stable", "1.2.0").Add("stable", "1.1.0", required: true);
        await using var behind = new TestApplication(feed, "1.0.0");
        await using var past = new TestApplication(feed, "1.1.0");
        Assert.True((await behind.Updater.CheckAsync(Ct)).IsRequired);
        Assert.False((await past.Updater.CheckAsync(Ct)).IsRequired);
    }

    [Fact]
    public async Task Prepare_downloads_with_progress_and_a_hash_mismatch_fails_verification()
    {
        await using var app = new TestApplication(_feed);
        var release = (await app.Updater.CheckAsync(Ct)).Update!;
        var reports = new List<int>();
        await app.Updater.PrepareAsync(release, new SyncProgress(reports.Add), Ct);
        // The last report must be 100, the finished download.
        Assert.Equal(100, reports[^1]);
        Assert.Same(release, app.Updater.State.Prepared);

        // The digest passed in replaces the package's real one, so verification fails and the
        // cryptographic error is wrapped as the inner exception.
        using var tampered = new FeedServer().Add("stable", "1.2.0", sha256: new string('0', 64));
        await using var other = new TestApplication(tampered);
        var target = (await other.Updater.CheckAsync(Ct)).Update!;
        var error = await Assert.ThrowsAsync<UpdateManifestVerificationException>(() => other.Updater.PrepareAsync(target, null, Ct));
        Assert.IsType<CryptographicException>(error.InnerException);
        Assert.Null(other.Updater.State.Prepared);
    }

    [Fact]
    public async Task Cancelling_a_download_leaves_nothing_prepared()
    {
        // 512 KiB of padding at 50 ms per 16 KiB chunk makes the download last over a second and a
        // half, which leaves time to cancel partway.
        using var slow = new FeedServer { ChunkDelay = TimeSpan.FromMilliseconds(50) }.Add("stable", "1.2.0", padding: 512 * 1024);
        await using var app = new TestApplication(slow);
        var release = (await app.Updater.CheckAsync(Ct)).Update!;
        using var cancel = new CancellationTokenSource();
        var reports = new List<int>();
        // The callback cancels on the first report above zero, so the download stops after it has
        // started but before it can finish.
        var prepare = app.Updater.PrepareAsync(release, new SyncProgress(value => { reports.Add(value); if (value > 0) cancel.Cancel(); }), cancel.Token);
        await Assert.ThrowsAnyAsync<OperationCanceledException>(() => prepare);
        Assert.DoesNotContain(100, reports);
        Assert.Null(app.Updater.State.Prepared);
        // Cancellation returns the stage to Idle rather than leaving it mid-download.
        Assert.Equal(UpdateStage.Idle, app.Updater.State.Stage);
    }

    [Fact]
    public async Task Installing_now_runs_the_installer_and_stops_the_application()
    {
        await using var app = new TestApplication(_feed);
        var release = (await app.Updater.CheckAsync(Ct)).Update!;
        // With restart false, success means the application was asked to stop and the installer
        // then writes app.txt holding 1.2.0.
        Assert.True(await app.Updater.RequestInstallAsync(release, restart: false, Ct));
        Assert.True(app.Host.Services.GetRequiredService<IHostApplicationLifetime>().ApplicationStopping.IsCancellationRequested);
        await app.WaitForInstalledVersion("1.2.0");
    }

    [Fact]
    public async Task Installing_with_a_restart_hands_the_installer_this_process_and_its_arguments()
    {
        // A stand-in installer that records the arguments it is given.
        var folder = Directory.CreateTempSubdirectory("ixvidor-installer-").FullName;
        var installer = Path.Combine(folder, "installer.sh");
        var record = Path.Combine(folder, "arguments.txt");
        // The script writes its arguments one per line to a temporary file and then renames it, so
        // the record appears only once complete.
        File.WriteAllText(installer, $"#!/bin/sh\nprintf '%s\\n' \"$@\" > '{record}.tmp' && mv '{record}.tmp' '{record}'\n");
        File.SetUnixFileMode(installer, UnixFileMode.UserRead | UnixFileMode.UserWrite | UnixFileMode.UserExecute);
        await using var app = new TestApplication(_feed, installer: installer);
        var release = (await app.Updater.CheckAsync(Ct)).Update!;
        Assert.True(await app.Updater.RequestInstallAsync(release, restart: true, Ct));
        await TestApplication.Until(() => File.Exists(record));

        string[] own = [.. Environment.GetCommandLineArgs().Skip(1)];
        var arguments = File.ReadAllLines(record);
        // Element 0 is not checked. Elements 1 to 3 must be the install folder, this process's id
        // and its executable path.
        Assert.Equal([app.InstallDirectory, Environment.ProcessId.ToString(), Environment.ProcessPath!], arguments[1..4]);
        Assert.NotEmpty(own);
        // The installer's last arguments must repeat this process's own arguments after the
        // program name.
        Assert.Equal(own, arguments[^own.Length..]);
    }

    [Fact]
    public async Task A_scheduled_install_can_be_cancelled_and_otherwise_runs_at_exit()
    {
        await using var app = new TestApplication(_feed);
        var release = (await app.Updater.CheckAsync(Ct)).Update!;
        await app.Updater.PrepareAsync(release, null, Ct);
        await app.Updater.ScheduleInstallOnExitAsync(release, Ct);
        // Cancelling the schedule clears ScheduledRelease. Scheduling again then lets a shutdown
        // request run the install.
        await app.Updater.CancelScheduledInstallAsync(Ct);
        Assert.Null(app.Updater.ScheduledRelease);

        await app.Updater.ScheduleInstallOnExitAsync(release, Ct);
        Assert.Same(release, app.Updater.ScheduledRelease);
        Assert.True(await app.Host.Services.GetRequiredService<IApplicationShutdown>().TryRequestShutdownAsync(null, Ct));
        await app.WaitForInstalledVersion("1.2.0");
    }

    [Fact]
    public async Task A_channel_the_feed_lacks_fails_the_check_with_its_name()
    {
        await using var app = new TestApplication(_feed, channel: "nightly");
        var error = await Assert.ThrowsAsync<UpdateChannelMissingException>(() => app.Updater.CheckAsync(Ct));
        Assert.Equal("nightly", error.Channel);
        // The error names the missing channel, and the list gives the channels the feed does have,
        // in feed order.
        Assert.Equal(["stable", "preview"], await app.Updater.GetChannelsAsync(Ct));
    }

    [Fact]
    public async Task The_notify_preference_survives_a_restart()
    {
        string settings;
        await using (var app = new TestApplication(_feed))
        {
            settings = app.SettingsDirectory;
            Assert.False(app.Updater.State.NotifyUpdates);
            await app.Updater.SetNotificationsEnabledAsync(true, Ct);
        }
        // The first host is disposed by now, and the new one reads the same settings folder.
        await using var restarted = new TestApplication(_feed, settingsDirectory: settings);
        Assert.True(restarted.Updater.State.NotifyUpdates);
    }

    [Fact]
    public async Task History_pages_through_every_release_of_the_channel()
    {
        await using var app = new TestApplication(_feed);
        await app.Updater.CheckAsync(Ct);
        var first = await app.Updater.GetHistoryAsync(0, Ct);
        // The second page starts at the first page's NextOffset. Together the two pages hold every
        // stable release, newest first, and a null NextOffset marks the end.
        var second = await app.Updater.GetHistoryAsync(first.NextOffset!.Value, Ct);
        Assert.Equal(["1.2.0", "1.1.0", "1.0.0", "0.9.0"], first.Items.Concat(second.Items).Select(item => item.Version));
        Assert.Null(second.NextOffset);
    }
}
