/*
 * Keeps every setting in one JsonObject, read once at construction, and rewrites the whole file
 * after each change. One lock covers reads, changes and the file write, so concurrent calls never
 * interleave on the object or the file.
 */
using System.IO;
using System.Text.Json;
using System.Text.Json.Nodes;

namespace MeridianMail.Services.Storage;

/// <summary>Settings as one JSON object in LocalApplicationData/MeridianMail/settings.json.</summary>
public sealed class SettingsService : ISettingsService
{
    private readonly object _sync = new();
    private readonly string _path;
    private readonly JsonObject _values;

    public SettingsService()
    {
        var dir = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "MeridianMail");
        Directory.CreateDirectory(dir);
        _path = Path.Combine(dir, "settings.json");
        try
        {
            // A missing file, a file that parses to something other than an object (an array or
            // null), or a parse failure all start empty; the first Set then overwrites the file.
            _values = File.Exists(_path) ? JsonNode.Parse(File.ReadAllText(_path)) as JsonObject ?? [] : [];
        }
        catch (Exception ex)
        {
            Serilog.Log.Warning(ex, "Settings file unreadable; starting with empty settings");
            _values = [];
        }
    }

    public T? Get<T>(string key)
    {
        lock (_sync)
        {
            // An absent key and an explicit JSON null both give default(T), as does a stored value
            // that no longer deserializes as T.
            if (!_values.TryGetPropertyValue(key, out var node) || node is null)
                return default;
            try
            {
                return node.Deserialize<T>();
            }
            catch (Exception ex)
            {
                Serilog.Log.Warning(ex, "Setting {Key} could not be read", key);
                return default;
            }
        }
    }

    public void Set<T>(string key, T value)
    {
        lock (_sync)
        {
            _values[key] = JsonSerializer.SerializeToNode(value);
            Save();
        }
    }

    public void Remove(string key)
    {
        lock (_sync)
        {
            // Removing an absent key leaves the file untouched.
            if (_values.Remove(key))
                Save();
        }
    }

    private void Save() => File.WriteAllText(_path, _values.ToJsonString(new JsonSerializerOptions { WriteIndented = true }));
}
