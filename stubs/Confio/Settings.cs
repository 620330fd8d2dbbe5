/*
 * Stand-in for the Confio settings library, which no registry serves: a settings context marker
 * and typed settings kept as one JSON file each, written through the module's JsonSerializerContext.
 */
using System.Text.Json;
using System.Text.Json.Serialization.Metadata;

namespace Confio;

/// <summary>
/// Marks a JsonSerializerContext whose serializable types are settings.
/// </summary>
public interface ISettingsContext;

public interface ISettings<T>
{
    T Read();

    Task UpdateAsync(Action<T> update, CancellationToken cancellationToken = default);

    IDisposable OnChange(Action<T> listener);
}

/// <summary>
/// Reads the file once, and on each update applies the change to a copy, writes it to disk, then
/// tells the listeners.
/// </summary>
public sealed class JsonFileSettings<T>(string path, JsonTypeInfo<T> typeInfo) : ISettings<T> where T : new()
{
    private readonly SemaphoreSlim _writing = new(1, 1);
    private readonly List<Action<T>> _listeners = [];
    private T? _value;

    public T Read()
    {
        lock (_listeners)
        {
            return _value ??= File.Exists(path)
                ? JsonSerializer.Deserialize(File.ReadAllText(path), typeInfo) ?? new T()
                : new T();
        }
    }

    public async Task UpdateAsync(Action<T> update, CancellationToken cancellationToken = default)
    {
        await _writing.WaitAsync(cancellationToken);
        T value;
        Action<T>[] listeners;
        try
        {
            value = JsonSerializer.Deserialize(JsonSerializer.Serialize(Read(), typeInfo), typeInfo)!;
            update(value);
            Directory.CreateDirectory(Path.GetDirectoryName(Path.GetFullPath(path))!);
            await File.WriteAllTextAsync(path, JsonSerializer.Serialize(value, typeInfo), cancellationToken);
            lock (_listeners)
            {
                _value = value;
                listeners = [.. _listeners];
            }
        }
        finally
        {
            _writing.Release();
        }
        foreach (var listener in listeners) listener(value);
    }

    public IDisposable OnChange(Action<T> listener)
    {
        lock (_listeners) _listeners.Add(listener);
        return new Subscription(() => { lock (_listeners) _listeners.Remove(listener); });
    }

    private sealed class Subscription(Action remove) : IDisposable
    {
        public void Dispose() => remove();
    }
}
