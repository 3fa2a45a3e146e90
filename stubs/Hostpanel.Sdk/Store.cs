// A stand-in for HostPanel's plugin SDK, not the SDK itself: only what the plugin calls.
namespace Hostpanel.Sdk.Plugins.Store;

/// <summary>The host's key-value store, one per plugin.</summary>
public interface IPluginStore
{
    Task<string?> GetAsync(string key, CancellationToken ct = default);

    Task SetAsync(string key, string value, CancellationToken ct = default);

    Task RemoveAsync(string key, CancellationToken ct = default);
}

/// <summary>A store that can also write a value only when the key holds none.</summary>
public interface IPluginStoreAdvanced : IPluginStore
{
    /// <returns>Whether the value was written.</returns>
    Task<bool> SetIfAbsentAsync(string key, string value, CancellationToken ct = default);
}

/// <summary>The store holds as many entries as the host allows.</summary>
public sealed class PluginStoreQuotaException() : Exception("The plugin store is full.");

/// <summary>The host's store, kept in memory; past <paramref name="maxEntries"/> a new key is refused.</summary>
public sealed class InMemoryPluginStore(int? maxEntries = null) : IPluginStoreAdvanced
{
    private readonly Dictionary<string, string> _entries = new(StringComparer.Ordinal);

    public Task<string?> GetAsync(string key, CancellationToken ct = default)
    {
        lock (_entries)
        {
            return Task.FromResult(_entries.GetValueOrDefault(key));
        }
    }

    public Task SetAsync(string key, string value, CancellationToken ct = default)
    {
        lock (_entries)
        {
            RequireRoomFor(key);
            _entries[key] = value;
        }
        return Task.CompletedTask;
    }

    public Task RemoveAsync(string key, CancellationToken ct = default)
    {
        lock (_entries)
        {
            _entries.Remove(key);
        }
        return Task.CompletedTask;
    }

    public Task<bool> SetIfAbsentAsync(string key, string value, CancellationToken ct = default)
    {
        lock (_entries)
        {
            if (_entries.ContainsKey(key))
            {
                return Task.FromResult(false);
            }
            RequireRoomFor(key);
            _entries[key] = value;
            return Task.FromResult(true);
        }
    }

    private void RequireRoomFor(string key)
    {
        if (!_entries.ContainsKey(key) && _entries.Count >= maxEntries)
        {
            throw new PluginStoreQuotaException();
        }
    }
}
