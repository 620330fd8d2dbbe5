/*
 * Example host: a Generic Host with the desktop stand-ins and UpdaterModule, and one Avalonia main
 * window that holds UpdateShell. Closing the window goes through the shutdown coordinator, so an
 * update scheduled for exit is installed then.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.ApplicationLifetimes;
using Avalonia.Logging;
using Avalonia.Themes.Fluent;
using Avalonia.Threading;
using Ixvidor.Avalonia;
using Ixvidor.Core;
using Ixvidor.Updater;
using Ixvidor.Updater.Controls;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Hosting;

var builder = Host.CreateApplicationBuilder(new HostApplicationBuilderSettings { Args = args, ContentRootPath = AppContext.BaseDirectory });
builder.Services.AddIxvidorDesktop();
builder.AddModule(new UpdaterModule());
using var host = builder.Build();
// The host starts its services here, before Avalonia, so they run off the UI thread.
host.Start();

AppBuilder.Configure(() => new ExampleApp(host.Services))
    .UsePlatformDetect()
    .LogToTextWriter(Console.Error, LogEventLevel.Warning)
    .StartWithClassicDesktopLifetime(args);
// The UI thread's dispatcher has stopped, so the rest does not resume through its context.
await host.StopAsync().ConfigureAwait(false);

internal sealed class ExampleApp(IServiceProvider services) : Application
{
    public override void Initialize() => Styles.Add(new FluentTheme());

    public override void OnFrameworkInitializationCompleted()
    {
        Resources.UseLocalizedResources(services.GetRequiredService<ILocalizationService>());
        // The application content opens the details page too, for when no banner is showing.
        var details = new Button();
        details.Bind(ContentControl.ContentProperty, details.GetResourceObservable("Updater.Details"));
        var shell = new UpdateShell
        {
            Updating = services.GetRequiredService<UpdateViewModel>(),
            ApplicationContent = new StackPanel
            {
                Margin = new Thickness(24),
                Spacing = 12,
                Children = { new TextBlock { Text = "Example application content" }, details },
            },
        };
        details.Click += (_, _) => shell.ShowDetails = true;
        var window = new Window { Title = "Ixvidor.Updater example", Width = 900, Height = 700, Content = shell };
        var shutdown = services.GetRequiredService<IApplicationShutdown>();
        var closing = false;
        window.Closing += (_, args) =>
        {
            if (closing) return;
            closing = true;
            args.Cancel = true;
            _ = shutdown.TryRequestShutdownAsync(null);
        };
        services.GetRequiredService<DesktopActivation>().Attach(window);
        ((IClassicDesktopStyleApplicationLifetime)ApplicationLifetime!).MainWindow = window;
        // Ctrl+C or SIGTERM stops the host, and the window closes as if the user closed it; a
        // shutdown already requested closes it once the host has stopped.
        services.GetRequiredService<IHostApplicationLifetime>().ApplicationStopping.Register(() => Dispatcher.UIThread.Post(() =>
        {
            if (!closing) window.Close();
        }));
        base.OnFrameworkInitializationCompleted();
    }
}
