/*
 * Registers the update preferences as settings, then registers the updater services, the localized
 * texts and the update view model.
 */
using Confio;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.DependencyInjection.Extensions;
using Ixvidor.Updater.Internal;
using Ixvidor.Avalonia;
using Ixvidor.Core;

namespace Ixvidor.Updater;

/// <summary>
/// 注册版本检查与下载的模块。
/// </summary>
public sealed class UpdaterModule : IxvidorModule {
    /// <inheritdoc />
    public override void ConfigureModule(ModuleBuilder builder) {
        builder.AddSettings(UpdatePreferencesContext.Default);
    }

    /// <inheritdoc />
    public override void ConfigureServices(ModuleContext context) {
        UpdaterRegistration.AddServices(context.Services);
        UpdaterRegistration.AddBackend(context.Services, provider => FeedUpdateBackend.Create(
                provider.GetRequiredService<Microsoft.Extensions.Configuration.IConfiguration>(),
                provider.GetService<ISettings<UpdatePreferences>>()));
        // The base JSON resource supplies the default texts, and a separate file overrides them
        // for the zh-CN culture.
        context.Services.AddLocalization<UpdateViewModel>(resources => {
            resources
                .AddJsonResource("Ixvidor.Updater.Resources.Texts.json")
                .AddCulture("zh-CN", "Ixvidor.Updater.Resources.Texts.zh-CN.json");
        });

        // The factory runs on first resolve, so the updater, the localization service and logging
        // must be registered by then. TryAdd keeps any earlier UpdateViewModel registration in
        // place.
        context.Services.TryAddSingleton(provider => new UpdateViewModel(
                provider.GetRequiredService<IUpdater>(),
                provider.GetRequiredService<ILocalizationService>(),
                provider.GetRequiredService<Microsoft.Extensions.Logging.ILogger<UpdateViewModel>>()));
    }
}
