using PC.doc_Connect_Maui.Models;

namespace PC.doc_Connect_Maui.Services;

/// <summary>
/// Keeps the application settings and single values in the platform preferences.
/// </summary>
public interface IConfigurationService
{
    AppSettings GetSettings();
    Task SaveSettingsAsync(AppSettings settings);
    T? GetValue<T>(string key, T? defaultValue = default);
    Task RemoveAsync(string key);
    Task ClearAsync();
    bool ContainsKey(string key);
}
