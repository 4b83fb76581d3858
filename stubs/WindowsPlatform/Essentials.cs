/*
 * Stand-in for the Windows platform: the MAUI Essentials that the app calls (preferences, file
 * system, device and app info, file picker, browser and screen reader), each a small implementation
 * of MAUI's public interface, installed through the internal SetDefault/SetCurrent of
 * Microsoft.Maui.Essentials as the platform build would provide them.
 */
using System.Reflection;
using System.Text.Json;
using System.Text.Json.Nodes;
using Microsoft.Maui.Accessibility;
using Microsoft.Maui.ApplicationModel;
using Microsoft.Maui.Devices;
using Microsoft.Maui.Storage;

namespace WindowsPlatform;

public static class Essentials
{
    /// <summary>Names a fresh app data folder for a run or a test; else one under the user's home.</summary>
    public const string AppDataVariable = "PCDOC_APP_DATA";

    public static void Install(TextWriter output, Queue<string?> filePicks)
    {
        var fileSystem = new FileSystemStandIn();
        Set(typeof(FileSystem), "SetCurrent", fileSystem);
        Set(typeof(Preferences), "SetDefault", new PreferencesStandIn(Path.Combine(fileSystem.AppDataDirectory, "preferences.json")));
        Set(typeof(DeviceInfo), "SetCurrent", new DeviceInfoStandIn());
        Set(typeof(AppInfo), "SetCurrent", new AppInfoStandIn());
        Set(typeof(FilePicker), "SetDefault", new FilePickerStandIn(output, filePicks));
        Set(typeof(Browser), "SetDefault", new BrowserStandIn(output));
        Set(typeof(SemanticScreenReader), "SetDefault", new ScreenReaderStandIn(output));
    }

    private static void Set(Type facade, string setter, object implementation) =>
        facade.GetMethod(setter, BindingFlags.Static | BindingFlags.NonPublic)!.Invoke(null, [implementation]);

    /// <summary>Typed values in a JSON file, one section a shared name, so they survive a restart.</summary>
    private sealed class PreferencesStandIn(string path) : IPreferences
    {
        private readonly object _lock = new();

        public bool ContainsKey(string key, string? sharedName = null) => Read(sharedName).ContainsKey(key);

        public void Remove(string key, string? sharedName = null) => Write(sharedName, values => values.Remove(key));

        public void Clear(string? sharedName = null) => Write(sharedName, values => values.Clear());

        // As on the platforms, setting null removes the key.
        public void Set<T>(string key, T value, string? sharedName = null) => Write(sharedName, values =>
        {
            if (value is null) values.Remove(key);
            else values[key] = JsonSerializer.SerializeToNode(value);
        });

        /// <summary>
        /// Any type that System.Text.Json can handle is stored and read back here, while MAUI's
        /// preferences take only simple types such as string, bool, the numeric types and DateTime,
        /// and throw NotSupportedException for others.
        /// </summary>
        public T Get<T>(string key, T defaultValue, string? sharedName = null) =>
            Read(sharedName).TryGetValue(key, out var node) && node != null ? node.Deserialize<T>()! : defaultValue;

        private Dictionary<string, JsonNode?> Read(string? sharedName)
        {
            lock (_lock)
            {
                return Load().GetValueOrDefault(sharedName ?? "") ?? new();
            }
        }

        private void Write(string? sharedName, Action<Dictionary<string, JsonNode?>> change)
        {
            lock (_lock)
            {
                var sections = Load();
                if (!sections.TryGetValue(sharedName ?? "", out var values))
                {
                    sections[sharedName ?? ""] = values = new();
                }
                change(values);
                File.WriteAllText(path, JsonSerializer.Serialize(sections));
            }
        }

        private Dictionary<string, Dictionary<string, JsonNode?>> Load() => File.Exists(path)
            ? JsonSerializer.Deserialize<Dictionary<string, Dictionary<string, JsonNode?>>>(File.ReadAllText(path))!
            : new();
    }

    private sealed class FileSystemStandIn : IFileSystem
    {
        public string AppDataDirectory { get; } = Directory.CreateDirectory(
            Environment.GetEnvironmentVariable(AppDataVariable) is { Length: > 0 } folder
                ? folder
                : Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "PC.doc-Connect")).FullName;

        public string CacheDirectory => Path.Combine(AppDataDirectory, "Cache");

        public Task<Stream> OpenAppPackageFileAsync(string filename) =>
            Task.FromResult<Stream>(File.OpenRead(Path.Combine(AppContext.BaseDirectory, filename)));

        public Task<bool> AppPackageFileExistsAsync(string filename) =>
            Task.FromResult(File.Exists(Path.Combine(AppContext.BaseDirectory, filename)));
    }

    /// <summary>The Windows build of the app, on this machine.</summary>
    private sealed class DeviceInfoStandIn : IDeviceInfo
    {
        public string Model => Environment.MachineName;
        /// <summary>
        /// Gives the OS platform name, not the maker of the machine that MAUI reports.
        /// </summary>
        public string Manufacturer => Environment.OSVersion.Platform.ToString();
        public string Name => Environment.MachineName;
        public string VersionString => Environment.OSVersion.VersionString;
        public Version Version => Environment.OSVersion.Version;
        public DevicePlatform Platform => DevicePlatform.WinUI;
        public DeviceIdiom Idiom => DeviceIdiom.Desktop;
        public DeviceType DeviceType => DeviceType.Physical;
    }

    /// <summary>The app assembly's name and the version its project file sets.</summary>
    private sealed class AppInfoStandIn : IAppInfo
    {
        private static readonly AssemblyName App = typeof(PC.doc_Connect_Maui.MauiProgram).Assembly.GetName();

        public string PackageName => App.Name!;
        public string Name => App.Name!;
        public string VersionString => Version.ToString(3);
        public Version Version => App.Version!;
        public string BuildString => Version.Revision.ToString();
        /// <summary>
        /// Always Light here, whereas MAUI reports the theme the system currently uses.
        /// </summary>
        public AppTheme RequestedTheme => AppTheme.Light;
        public AppPackagingModel PackagingModel => AppPackagingModel.Unpackaged;
        public LayoutDirection RequestedLayoutDirection => LayoutDirection.LeftToRight;
        /// <summary>
        /// Does nothing here; MAUI opens the system settings page for the app.
        /// </summary>
        public void ShowSettingsUI() { }
    }

    /// <summary>Returns the path queued for the next pick; null, a cancelled pick, when none is.</summary>
    private sealed class FilePickerStandIn(TextWriter output, Queue<string?> picks) : IFilePicker
    {
        public Task<FileResult?> PickAsync(PickOptions? options = null)
        {
            var path = picks.Count > 0 ? picks.Dequeue() : null;
            output.WriteLine($"[file picker] {options?.PickerTitle}: {path ?? "cancelled"}");
            return Task.FromResult(path == null ? null : new FileResult(path));
        }

        /// <summary>
        /// Yields at most one file, where MAUI's picker lets the user choose several.
        /// </summary>
        public async Task<IEnumerable<FileResult>?> PickMultipleAsync(PickOptions? options = null) =>
            await PickAsync(options) is { } file ? [file] : null;
    }

    private sealed class BrowserStandIn(TextWriter output) : IBrowser
    {
        /// <summary>
        /// Only records the address and reports success, while MAUI opens it in a browser.
        /// </summary>
        public Task<bool> OpenAsync(Uri uri, BrowserLaunchOptions options)
        {
            output.WriteLine($"[browser] {uri}");
            return Task.FromResult(true);
        }
    }

    private sealed class ScreenReaderStandIn(TextWriter output) : ISemanticScreenReader
    {
        public void Announce(string text) => output.WriteLine($"[screen reader] {text}");
    }
}
