/*
 * Stand-in for the module model of Ixvidor.Core, which no registry serves: a module configures its
 * settings, then its services, and a Generic Host builder adds it with AddModule.
 */
using System.Text.Json.Serialization;
using Confio;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Hosting;

namespace Ixvidor.Core;

public abstract class IxvidorModule
{
    public virtual void ConfigureModule(ModuleBuilder builder) { }

    public virtual void ConfigureServices(ModuleContext context) { }
}

public sealed class ModuleBuilder(IServiceCollection services, string settingsDirectory)
{
    /// <summary>
    /// Registers ISettings&lt;T&gt; for each type the context serializes, kept in
    /// &lt;settings directory&gt;/&lt;type name&gt;.json.
    /// </summary>
    public ModuleBuilder AddSettings<TContext>(TContext context) where TContext : JsonSerializerContext, ISettingsContext
    {
        foreach (var attribute in typeof(TContext).GetCustomAttributesData().Where(item => item.AttributeType == typeof(JsonSerializableAttribute)))
        {
            var type = (Type)attribute.ConstructorArguments[0].Value!;
            var path = Path.Combine(settingsDirectory, type.Name + ".json");
            var settings = Activator.CreateInstance(typeof(JsonFileSettings<>).MakeGenericType(type), path, context.GetTypeInfo(type))!;
            services.AddSingleton(typeof(ISettings<>).MakeGenericType(type), settings);
        }
        return this;
    }
}

public sealed class ModuleContext(IServiceCollection services)
{
    public IServiceCollection Services { get; } = services;
}

public static class ModuleHostExtensions
{
    /// <summary>
    /// Settings go to the directory named by the configuration key Settings:Directory, or to a
    /// settings folder beside the application.
    /// </summary>
    public static IHostApplicationBuilder AddModule(this IHostApplicationBuilder builder, IxvidorModule module)
    {
        var directory = builder.Configuration["Settings:Directory"] ?? Path.Combine(AppContext.BaseDirectory, "settings");
        module.ConfigureModule(new ModuleBuilder(builder.Services, directory));
        module.ConfigureServices(new ModuleContext(builder.Services));
        return builder;
    }
}
