/*
 * Drives the update shell and view model headless, through TestApplication, against a local
 * FeedServer with installed version 1.0.0. The tests cover a check, the banner and details
 * navigation, a required update at startup, a confirmed channel switch, error wording and culture
 * switching. Each test builds its own TestApplication and disposes it with await using. Each waits
 * with Until for states that are reached only after asynchronous work.
 */
using System.Globalization;
using Avalonia.Controls;
using Avalonia.Headless.XUnit;
using Avalonia.Interactivity;
using Avalonia.LogicalTree;
using Ixvidor.Avalonia;
using Ixvidor.Updater.Controls;
using Microsoft.Extensions.DependencyInjection;
using static Ixvidor.Updater.Tests.TestApplication;

namespace Ixvidor.Updater.Tests;

public sealed class ScreenTests : IDisposable
{
    /// <summary>
    /// CompareVersions makes 1.2.0 the newest stable release, so a stable check from 1.0.0 offers
    /// 1.2.0. Preview holds only 1.3.0-preview.1, whose core 1.3.0 is above 1.0.0, so it too counts
    /// as an update.
    /// </summary>
    private readonly FeedServer _feed = new FeedServer()
        .Add("stable", "1.2.0").Add("stable", "1.1.0")
        .Add("preview", "1.3.0-preview.1");

    /// <summary>
    /// xUnit builds a new instance for each test, so each test gets its own feed server and
    /// disposes it here.
    /// </summary>
    public void Dispose() => _feed.Dispose();

    /// <summary>
    /// Opens the shell in a window the way the example host does, with the texts as resources.
    /// </summary>
    private static (Window Window, UpdateShell Shell) Open(TestApplication app)
    {
        // Copying the texts into the application resources lets the shell's resource lookups
        // resolve, as they do in the example host.
        global::Avalonia.Application.Current!.Resources.UseLocalizedResources(app.Texts);
        var shell = new UpdateShell { Updating = app.ViewModel, ApplicationContent = new TextBlock { Text = "content" } };
        var window = new Window { Content = shell };
        // Attach comes before Show because readiness is set by the window's Opened event, which a
        // later subscription could miss.
        app.Host.Services.GetRequiredService<DesktopActivation>().Attach(window);
        window.Show();
        return (window, shell);
    }

    /// <summary>
    /// Only effectively visible TextBlocks and controls with string content count; a null Text
    /// contributes an empty string.
    /// </summary>
    private static IEnumerable<string> VisibleTexts(Control root)
        => root.GetLogicalDescendants().OfType<Control>().Where(control => control.IsEffectivelyVisible)
            .SelectMany(control => control switch
            {
                TextBlock text => [text.Text ?? ""],
                ContentControl { Content: string content } => [content],
                _ => Array.Empty<string>(),
            });

    [AvaloniaFact]
    public async Task The_module_registers_a_view_model_that_checks_through_the_feed()
    {
        await using var app = new TestApplication(_feed);
        var viewModel = app.ViewModel;
        await viewModel.CheckCommand.ExecuteAsync(null);
        await Until(() => viewModel.TargetVersion == "1.2.0");
        Assert.Equal(app.Texts.GetText("Updater.Available"), viewModel.Status);
    }

    [AvaloniaFact]
    public async Task The_shell_shows_the_banner_and_opens_the_details_with_every_binding_resolved()
    {
        await using var app = new TestApplication(_feed);
        app.Texts.Culture = new CultureInfo("en");
        await app.Updater.SetNotificationsEnabledAsync(true);
        // Cleared after setup, so the final empty assertion covers only the errors the shell
        // raises.
        TestApp.BindingErrors.Clear();
        var (window, shell) = Open(app);
        await app.Host.StartAsync();
        await Until(() => app.ViewModel.IsNoticeVisible);
        Assert.Contains(app.Texts.FormatText("Updater.NewVersion", "1.2.0"), VisibleTexts(shell));

        var details = shell.GetLogicalDescendants().OfType<Button>().First(button => Equals(button.Content, app.Texts.GetText("Updater.Details")));
        details.RaiseEvent(new RoutedEventArgs(Button.ClickEvent));
        Assert.True(shell.ShowDetails);
        var texts = VisibleTexts(shell).ToList();
        Assert.Contains(app.Texts.FormatText("Updater.CurrentVersion", "1.0.0"), texts);
        // GetText returns an unknown key unchanged, so a text missing from the resources would
        // show up as its key, starting with "Updater.".
        Assert.DoesNotContain(texts, text => text.StartsWith("Updater.", StringComparison.Ordinal));

        var back = shell.GetLogicalDescendants().OfType<Button>().First(button => Equals(button.Content, app.Texts.GetText("Updater.Back")));
        back.RaiseEvent(new RoutedEventArgs(Button.ClickEvent));
        Assert.False(shell.ShowDetails);
        Assert.Empty(TestApp.BindingErrors.Messages);
        window.Close();
    }

    [AvaloniaFact]
    public async Task A_required_update_found_at_startup_blocks_the_application()
    {
        // 1.1.0 is required and newer than 1.0.0, so CheckAsync marks the 1.2.0 update as required
        // even though 1.2.0 itself is not.
        using var feed = new FeedServer().Add("stable", "1.2.0").Add("stable", "1.1.0", required: true);
        await using var app = new TestApplication(feed);
        var (window, shell) = Open(app);
        await app.Host.StartAsync();
        await Until(() => app.Updater.State.StartupBlocked);
        Assert.True(app.ViewModel.IsStartupGateVisible);
        Assert.False(app.ViewModel.DismissNoticeCommand.CanExecute(null));
        Assert.True(shell.GetLogicalDescendants().OfType<UpdateView>().First().IsEffectivelyVisible);
        // The application content's text must stay hidden while the startup gate shows.
        Assert.DoesNotContain("content", VisibleTexts(shell));
        window.Close();
    }

    [AvaloniaFact]
    public async Task Switching_channels_with_a_prepared_update_asks_for_confirmation_first()
    {
        await using var app = new TestApplication(_feed);
        var viewModel = app.ViewModel;
        await viewModel.CheckCommand.ExecuteAsync(null);
        // Downloading first leaves State.Prepared set, which makes the channel change wait for
        // confirmation.
        await viewModel.DownloadCommand.ExecuteAsync(null);
        await viewModel.LoadChannelsCommand.ExecuteAsync(null);
        await Until(() => viewModel.Channels.Count == 2);

        viewModel.SelectedChannel = viewModel.Channels.Single(channel => channel.Id == "preview");
        await Until(() => viewModel.HasChannelConfirmation);
        Assert.Equal("stable", app.Updater.State.Channel);
        Assert.NotNull(app.Updater.State.Prepared);

        viewModel.ConfirmChannelCommand.Execute(null);
        // After confirmation the channel becomes preview, the prepared update is dropped, and the
        // new check offers 1.3.0-preview.1.
        await Until(() => app.Updater.State.CheckResult?.Update?.Version == "1.3.0-preview.1");
        Assert.Equal("preview", app.Updater.State.Channel);
        Assert.Null(app.Updater.State.Prepared);
    }

    [AvaloniaFact]
    public async Task The_view_model_reports_a_missing_channel_and_a_failed_verification_in_words()
    {
        // nightly is absent from the feed, so ReadReleasesAsync throws
        // UpdateChannelMissingException, which the view model words with the channel name.
        await using var missing = new TestApplication(_feed, channel: "nightly");
        await missing.ViewModel.CheckCommand.ExecuteAsync(null);
        await Until(() => missing.ViewModel.Status == missing.Texts.FormatText("Updater.TargetMissing", "nightly"));

        // The test expects the package not to match the hash listed here, so PrepareAsync's
        // comparison throws UpdateManifestVerificationException, which is worded as
        // SignatureFailed.
        using var tampered = new FeedServer().Add("stable", "1.2.0", sha256: new string('0', 64));
        await using var app = new TestApplication(tampered);
        await app.ViewModel.CheckCommand.ExecuteAsync(null);
        await app.ViewModel.DownloadCommand.ExecuteAsync(null);
        await Until(() => app.ViewModel.Status == app.Texts.GetText("Updater.SignatureFailed"));
    }

    [AvaloniaFact]
    public async Task Texts_come_in_english_and_switch_to_chinese_with_the_culture()
    {
        await using var app = new TestApplication(_feed);
        var viewModel = app.ViewModel;
        app.Texts.Culture = new CultureInfo("en");
        Assert.Equal("Current version 1.0.0", viewModel.InstallationStatus);
        // The new culture reaches InstallationStatus only after the Culture change notification,
        // so the test waits instead of asserting at once.
        app.Texts.Culture = new CultureInfo("zh-CN");
        await Until(() => viewModel.InstallationStatus == "当前版本 1.0.0");
        Assert.Equal("详情", app.Texts.GetText("Updater.Details"));
    }
}
