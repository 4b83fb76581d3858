/*
 * Stores AppSettings as one JSON string under a fixed preferences key and keeps the last read or
 * saved instance in memory, so GetSettings reads preferences at most once until ClearAsync drops
 * the cache. GetValue reads other keys through the typed preferences overloads for primitives and
 * DateTime, and through JSON for any other type. The Task-returning methods do their work
 * synchronously and return completed tasks.
 */
using Microsoft.Maui.Storage;
using System.Text.Json;
using PC.doc_Connect_Maui.Models;

namespace PC.doc_Connect_Maui.Services;

/// <summary>
/// Service for managing application settings
/// </summary>
public class ConfigurationService : IConfigurationService
{
    private const string SettingsKey = "AppSettings";
    /// <summary>
    /// The same instance is returned on every call, so changes a caller makes to it are visible to
    /// later GetSettings calls even without saving; RemoveAsync on the settings key leaves this
    /// cache in place.
    /// </summary>
    private AppSettings? _cachedSettings;

    public AppSettings GetSettings()
    {
        if (_cachedSettings != null)
            return _cachedSettings;

        var json = Preferences.Default.Get(SettingsKey, string.Empty);
        // A missing or blank entry yields defaults that are cached but not written back to
        // preferences.
        if (string.IsNullOrWhiteSpace(json))
        {
            _cachedSettings = AppSettings.Default();
            return _cachedSettings;
        }

        try
        {
            // Malformed JSON or a JSON null also falls back to defaults.
            _cachedSettings = JsonSerializer.Deserialize<AppSettings>(json) ?? AppSettings.Default();
        }
        catch
        {
            _cachedSettings = AppSettings.Default();
        }

        return _cachedSettings;
    }

    public Task SaveSettingsAsync(AppSettings settings)
    {
        // The caller's instance itself becomes the cache before it is serialized.
        _cachedSettings = settings;
        var json = JsonSerializer.Serialize(settings);
        Preferences.Default.Set(SettingsKey, json);
        return Task.CompletedTask;
    }

    /// <summary>
    /// Each branch passes the default converted to the stored type, and Convert of a null default
    /// gives 0 or false; any exception returns defaultValue.
    /// </summary>
    public T? GetValue<T>(string key, T? defaultValue = default)
    {
        try
        {
            // A null default becomes an empty string, so a missing string key returns "" rather
            // than null.
            if (typeof(T) == typeof(string))
                return (T?)(object?)Preferences.Default.Get(key, defaultValue?.ToString() ?? string.Empty);
            
            if (typeof(T) == typeof(int))
                return (T?)(object?)Preferences.Default.Get(key, Convert.ToInt32(defaultValue));
            
            if (typeof(T) == typeof(bool))
                return (T?)(object?)Preferences.Default.Get(key, Convert.ToBoolean(defaultValue));
            
            if (typeof(T) == typeof(double))
                return (T?)(object?)Preferences.Default.Get(key, Convert.ToDouble(defaultValue));
            
            if (typeof(T) == typeof(float))
                return (T?)(object?)Preferences.Default.Get(key, Convert.ToSingle(defaultValue));
            
            if (typeof(T) == typeof(long))
                return (T?)(object?)Preferences.Default.Get(key, Convert.ToInt64(defaultValue));
            
            // DateTime values are stored as a long tick count and rebuilt from it; a missing key
            // yields the default's ticks.
            if (typeof(T) == typeof(DateTime))
                return (T?)(object?)new DateTime(
                    Preferences.Default.Get(key, defaultValue == null ? DateTime.MinValue.Ticks : ((DateTime)(object)defaultValue).Ticks));
            
            // Any other type is read as a JSON string, and a blank entry returns the default.
            var json = Preferences.Default.Get(key, string.Empty);
            if (string.IsNullOrWhiteSpace(json))
                return defaultValue;
            
            return JsonSerializer.Deserialize<T>(json) ?? defaultValue;
        }
        catch
        {
            return defaultValue;
        }
    }

    public Task RemoveAsync(string key)
    {
        Preferences.Default.Remove(key);
        return Task.CompletedTask;
    }

    public Task ClearAsync()
    {
        // Removes every preference, not only the settings key, and drops the cache so the next
        // GetSettings returns defaults.
        Preferences.Default.Clear();
        _cachedSettings = null;
        return Task.CompletedTask;
    }

    public bool ContainsKey(string key)
    {
        return Preferences.Default.ContainsKey(key);
    }
}
