/*
 * Stand-in for the localization service of Ixvidor.Avalonia, which no registry serves: texts come from
 * JSON files embedded in the module's assembly, a base file plus one per culture, and changing
 * Culture raises a change notification so bound texts refresh.
 */
using System.ComponentModel;
using System.Globalization;
using System.Reflection;
using System.Text.Json;
using Microsoft.Extensions.DependencyInjection;

namespace Ixvidor.Avalonia;

public interface ILocalizationService : INotifyPropertyChanged
{
    CultureInfo Culture { get; set; }

    IEnumerable<string> Keys { get; }

    string GetText(string key);

    string FormatText(string key, params object?[] arguments);
}

public sealed class LocalizationResourceBuilder(Assembly assembly)
{
    internal List<(string? Culture, Assembly Assembly, string Name)> Resources { get; } = [];

    public LocalizationResourceBuilder AddJsonResource(string name)
    {
        Resources.Add((null, assembly, name));
        return this;
    }

    public LocalizationResourceBuilder AddCulture(string culture, string name)
    {
        Resources.Add((culture, assembly, name));
        return this;
    }
}

public static class LocalizationServiceCollectionExtensions
{
    /// <summary>
    /// Adds the resources found in T's assembly to the one shared localization service.
    /// </summary>
    public static IServiceCollection AddLocalization<T>(this IServiceCollection services, Action<LocalizationResourceBuilder> configure)
    {
        var builder = new LocalizationResourceBuilder(typeof(T).Assembly);
        configure(builder);
        var service = services.FirstOrDefault(item => item.ServiceType == typeof(ILocalizationService))?.ImplementationInstance as LocalizationService;
        if (service is null)
        {
            service = new LocalizationService();
            services.AddSingleton<ILocalizationService>(service);
        }
        service.Add(builder.Resources);
        return services;
    }
}

internal sealed class LocalizationService : ILocalizationService
{
    private readonly Dictionary<string, Dictionary<string, string>> _texts = new(StringComparer.OrdinalIgnoreCase) { [""] = [] };
    private CultureInfo _culture = CultureInfo.CurrentUICulture;

    public event PropertyChangedEventHandler? PropertyChanged;

    public CultureInfo Culture
    {
        get => _culture;
        set
        {
            _culture = value;
            PropertyChanged?.Invoke(this, new(nameof(Culture)));
        }
    }

    public IEnumerable<string> Keys => _texts[""].Keys;

    internal void Add(IEnumerable<(string? Culture, Assembly Assembly, string Name)> resources)
    {
        foreach (var (culture, assembly, name) in resources)
        {
            using var stream = assembly.GetManifestResourceStream(name)
                ?? throw new InvalidOperationException($"Resource {name} is not embedded in {assembly.GetName().Name}.");
            var texts = JsonSerializer.Deserialize<Dictionary<string, string>>(stream)!;
            if (!_texts.TryGetValue(culture ?? "", out var target)) _texts[culture ?? ""] = target = [];
            foreach (var (key, text) in texts) target[key] = text;
        }
    }

    /// <summary>
    /// Looks in the culture, then its parent cultures, then the base texts; an unknown key is
    /// returned as it is.
    /// </summary>
    public string GetText(string key)
    {
        for (var culture = _culture; ; culture = culture.Parent)
        {
            if (_texts.TryGetValue(culture.Name, out var texts) && texts.TryGetValue(key, out var text)) return text;
            if (culture.Name.Length == 0) return key;
        }
    }

    public string FormatText(string key, params object?[] arguments) => string.Format(_culture, GetText(key), arguments);
}
