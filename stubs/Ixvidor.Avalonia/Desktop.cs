/*
 * Stand-in for the desktop services of Ixvidor.Avalonia, which no registry serves: the shutdown
 * coordinator with its exit participants and exit action, the desktop activation signal, and the
 * application resources that carry the localized texts for DynamicResource lookups.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.ApplicationLifetimes;
using Avalonia.Threading;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Hosting;

namespace Ixvidor.Avalonia;

/// <summary>
/// Work that runs as the application exits, after every participant has accepted the exit.
/// </summary>
public interface IApplicationExitAction
{
    ValueTask ExecuteAsync();
}

public interface IApplicationExitParticipant
{
    /// <summary>
    /// Called before the exit; a participant may hand back an exit action when none was given.
    /// </summary>
    IApplicationExitAction? PrepareExit(bool hasExitAction);

    void CompleteExit(bool accepted);
}

public interface IApplicationShutdown
{
    Task<bool> TryRequestShutdownAsync(IApplicationExitAction? exitAction, CancellationToken cancellationToken = default);
}

public interface IDesktopActivation
{
    Task WaitForReadyAsync(CancellationToken cancellationToken);
}

/// <summary>
/// Accepts the first shutdown request: asks each participant, runs the exit action, then stops the
/// host and, once it has stopped, shuts the Avalonia desktop lifetime down. Later requests are
/// declined.
/// </summary>
public sealed class ApplicationShutdown(IServiceProvider services, IHostApplicationLifetime lifetime) : IApplicationShutdown
{
    private int _requested;

    public async Task<bool> TryRequestShutdownAsync(IApplicationExitAction? exitAction, CancellationToken cancellationToken = default)
    {
        if (cancellationToken.IsCancellationRequested || Interlocked.Exchange(ref _requested, 1) != 0) return false;
        var participants = services.GetServices<IApplicationExitParticipant>().ToArray();
        foreach (var participant in participants)
            if (participant.PrepareExit(hasExitAction: exitAction is not null) is { } action) exitAction ??= action;
        foreach (var participant in participants) participant.CompleteExit(accepted: true);
        if (exitAction is not null) await exitAction.ExecuteAsync();
        lifetime.StopApplication();
        // The host's services stop while the dispatcher still runs, since their work may resume on
        // it; the desktop shuts down once they have stopped.
        var stopped = services.GetRequiredService<IHost>().StopAsync();
        if (Application.Current?.ApplicationLifetime is IClassicDesktopStyleApplicationLifetime desktop)
            _ = stopped.ContinueWith(_ => Dispatcher.UIThread.Post(() => desktop.Shutdown()), TaskScheduler.Default);
        return true;
    }
}

/// <summary>
/// Becomes ready once the main window given to Attach has opened.
/// </summary>
public sealed class DesktopActivation : IDesktopActivation
{
    private readonly TaskCompletionSource _ready = new(TaskCreationOptions.RunContinuationsAsynchronously);

    public void Attach(Window window) => window.Opened += (_, _) => _ready.TrySetResult();

    public Task WaitForReadyAsync(CancellationToken cancellationToken) => _ready.Task.WaitAsync(cancellationToken);
}

public static class DesktopServiceCollectionExtensions
{
    public static IServiceCollection AddIxvidorDesktop(this IServiceCollection services)
    {
        services.AddSingleton<IApplicationShutdown, ApplicationShutdown>();
        services.AddSingleton<DesktopActivation>();
        services.AddSingleton<IDesktopActivation>(provider => provider.GetRequiredService<DesktopActivation>());
        return services;
    }

    /// <summary>
    /// Copies every text into the resources under its key, and again whenever the culture changes.
    /// </summary>
    public static void UseLocalizedResources(this IResourceDictionary resources, ILocalizationService texts)
    {
        void Copy()
        {
            foreach (var key in texts.Keys) resources[key] = texts.GetText(key);
        }
        Copy();
        texts.PropertyChanged += (_, _) => Dispatcher.UIThread.Invoke(Copy);
    }
}
