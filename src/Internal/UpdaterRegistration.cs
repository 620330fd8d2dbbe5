/*
 * Registers the updater service built from the single registered backend, plus a lifetime adapter
 * that the host and the application exit sequence both resolve, so start, stop and exit calls
 * reach the same updater instance.
 */
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.DependencyInjection.Extensions;
using Microsoft.Extensions.Hosting;
using Microsoft.Extensions.Logging;
using Ixvidor.Avalonia;
using System;
using System.Linq;
using System.Threading.Tasks;

namespace Ixvidor.Updater.Internal;

internal static class UpdaterRegistration
{
	internal static void AddServices(IServiceCollection services)
	{
		// TryAdd keeps any updater already registered; settings, activation readiness, clock and
		// logger are optional and may be passed as null.
		services.TryAddSingleton<IUpdater>(provider => new UpdaterService(
			provider.GetRequiredService<IUpdateBackend>(),
			provider.GetRequiredService<IApplicationShutdown>(),
			provider.GetRequiredService<IHostApplicationLifetime>(),
			provider.GetService<Confio.ISettings<UpdatePreferences>>(),
			provider.GetService<IDesktopActivation>() is { } activation ? activation.WaitForReadyAsync : null,
			provider.GetService<TimeProvider>(),
			provider.GetService<ILogger<UpdaterService>>()));
		services.AddSingleton<UpdaterLifetime>();
		// Resolves the existing singleton instead of constructing a second adapter.
		services.AddHostedService(provider => provider.GetRequiredService<UpdaterLifetime>());
		services.AddSingleton<IApplicationExitParticipant>(provider => provider.GetRequiredService<UpdaterLifetime>());
	}

	internal static void AddBackend(IServiceCollection services, Func<IServiceProvider, IUpdateBackend> createBackend)
	{
		// Scans existing descriptors, so a second AddBackend call throws rather than letting a
		// later registration override the first.
		if (services.Any(item => item.ServiceType == typeof(IUpdateBackend)))
		{
			throw new InvalidOperationException("Only one update backend can be registered for an application instance.");
		}
		services.AddSingleton(createBackend);
	}

	/// <summary>
	/// Forwards each call only when the updater implements the matching interface; otherwise start
	/// and stop complete immediately and PrepareExit returns null.
	/// </summary>
	private sealed class UpdaterLifetime(IUpdater updater) : IHostedService, IApplicationExitParticipant
	{
		public Task StartAsync(CancellationToken cancellationToken)
			=> updater is IHostedService hosted ? hosted.StartAsync(cancellationToken) : Task.CompletedTask;

		public Task StopAsync(CancellationToken cancellationToken)
			=> updater is IHostedService hosted ? hosted.StopAsync(cancellationToken) : Task.CompletedTask;

		public IApplicationExitAction? PrepareExit(bool hasExitAction)
			=> (updater as IApplicationExitParticipant)?.PrepareExit(hasExitAction);

		public void CompleteExit(bool accepted) => (updater as IApplicationExitParticipant)?.CompleteExit(accepted);
	}
}
