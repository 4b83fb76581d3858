using System.Diagnostics;
using PC.doc_Connect_Maui.Services;
using WindowsPlatform;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace PC.doc_Connect_Maui.Tests;

/// <summary>
/// One run of the app for a test, as the user starts it: the app on the Windows platform stand-in,
/// in a fresh home and app data folder, with the tester and portal stand-ins the test asks for.
/// Tests that attach a tester run inside stubs/attach (the README's test command).
/// </summary>
public sealed class AppSession : IAsyncDisposable
{
    public static readonly string Root = FindRoot();
    public const string Memory = """
        <?xml version="1.0" encoding="utf-8"?>
        <DATABASE>
        <DEVICE id="1" name="Bohrmaschine"><TEST result="ok"/></DEVICE>
        <DEVICE id="2" name="Wasserkocher"><TEST result="fail"/></DEVICE>
        <DEVICE id="3" name="Toaster"><TEST result="ok"/></DEVICE>
        </DATABASE>
        """;

    private readonly List<Process> _processes = new();

    public string Home { get; } = Directory.CreateTempSubdirectory("pcdoc-test-").FullName;
    public string AppData => Path.Combine(Home, "appdata");
    public string MemoryFile => Path.Combine(Home, "memory.xml");
    public string PortalStore => Path.Combine(Home, "portal");
    public string PortalUrl { get; private set; } = "http://127.0.0.1:1";
    public StringWriter Output { get; } = new();
    public PlatformStandIn Platform { get; private set; } = null!;
    /// <summary>Where stubs/attach lets a tester link its serial line; null outside it.</summary>
    public static string? SerialLink => Environment.GetEnvironmentVariable("PCDOC_SERIAL_LINK");
    public IConfigurationService Settings => Platform.App.Services.GetRequiredService<IConfigurationService>();

    public AppSession()
    {
        // A user's home holds the documents and local application data folders, as on Windows.
        Directory.CreateDirectory(Path.Combine(Home, "Documents"));
        Directory.CreateDirectory(Path.Combine(Home, ".local", "share"));
        Environment.SetEnvironmentVariable("HOME", Home);
        Environment.SetEnvironmentVariable("XDG_DATA_HOME", Path.Combine(Home, ".local", "share"));
        Environment.SetEnvironmentVariable(Essentials.AppDataVariable, AppData);
        Directory.SetCurrentDirectory(Home);
    }

    /// <summary>Attaches the tester stand-in with this model and memory.</summary>
    public async Task<Process> WithTester(string model = "SECUTEST ST", string software = "V 3.25 / 28.05.21 - 1", string memory = Memory)
    {
        var link = SerialLink
            ?? throw new InvalidOperationException("Run the tests through stubs/attach (see README).");
        File.WriteAllText(MemoryFile, memory);
        var tester = Run("python3", Path.Combine(Root, "stubs", "Tester", "tester.py"),
            "--model", model, "--software", software, "--memory", MemoryFile, "--link", link);
        await ReadLineStartingWith(tester, "ready");
        return tester;
    }

    /// <summary>Starts the portal stand-in with a user known@firma.example (password geheim) and customers.</summary>
    public async Task WithPortal(params string[] options)
    {
        File.WriteAllText(Path.Combine(Home, "users.txt"), "known@firma.example;geheim\n");
        File.WriteAllText(Path.Combine(Home, "customers.txt"),
            "known@firma.example;4711;Müller GmbH\nknown@firma.example;0815;Schmidt KG\nother@firma.example;9999;Fremd AG\n");
        var configuration = new DirectoryInfo(AppContext.BaseDirectory).Parent!.Name; // bin/CONFIGURATION/net10.0/
        var portal = Run("dotnet", [Path.Combine(Root, "stubs", "Portal", "bin", configuration, "net10.0", "Portal.dll"),
            "--http", "0", "--store", PortalStore, "--users", Path.Combine(Home, "users.txt"),
            "--customers", Path.Combine(Home, "customers.txt"), .. options]);
        PortalUrl = (await ReadLineStartingWith(portal, "portal http://"))["portal ".Length..];
    }

    /// <summary>Starts the app, as the start program does.</summary>
    public AppSession Start()
    {
        Platform = PlatformStandIn.Start(TextWriter.Synchronized(Output));
        return this;
    }

    public Task<T> ViewModel<T>() => Platform.Ui.Get(() => (T)Platform.Page.BindingContext);

    public async Task<string> Screen() => string.Join("\n", await Platform.ReadScreen());

    public static string ZipText(string zip, string entry)
    {
        using var archive = System.IO.Compression.ZipFile.OpenRead(zip);
        using var reader = new StreamReader(archive.GetEntry(entry)!.Open());
        return reader.ReadToEnd();
    }

    /// <summary>Searches for the tester and reads it, as the user does before an export or a sync.</summary>
    public async Task ReadTester()
    {
        await Platform.Tap("Suche SECUTEST");
        await Platform.Tap("SECUTEST/SECULIFE|ST => Daten");
        Assert.Contains("Secutest Speicher gelesen!: 'Daten => Portal' oder 'Daten => Portal => Secutest'\r\nSchaltfläche betätigen", Platform.Alerts);
    }

    /// <summary>Opens the login page with this sync mode stored, as the main page does.</summary>
    public async Task OpenLogin(Models.SyncMode mode)
    {
        var settings = Settings.GetSettings();
        settings.CurrentSyncMode = mode;
        await Settings.SaveSettingsAsync(settings);
        await Platform.Ui.Run(() => Shell.Current.GoToAsync("LoginPage"));
    }

    public async Task Login(string email = "known@firma.example", string password = "geheim")
    {
        await Platform.Type("https://portal.example", PortalUrl);
        await Platform.Type("E-Mail", email);
        await Platform.Type("Passwort", password);
        await Platform.Tap("Login");
    }

    /// <summary>Waits until the debug log holds this text, for what the app does in the background.</summary>
    public async Task<string> WaitForLog(string text)
    {
        for (var end = DateTime.UtcNow.AddSeconds(30); ; await Task.Delay(100))
        {
            var log = string.Concat(Directory.GetFiles(Path.Combine(Home, "Documents"), "pcdoc_app_log_*.txt").Select(File.ReadAllText));
            if (log.Contains(text) || DateTime.UtcNow > end)
            {
                return log;
            }
        }
    }

    public async ValueTask DisposeAsync()
    {
        foreach (var process in _processes)
        {
            process.Kill(entireProcessTree: true);
            await process.WaitForExitAsync();
        }
        if (SerialLink is { } link)
        {
            File.Delete(link);
        }
    }

    private Process Run(string program, params string[] arguments)
    {
        var start = new ProcessStartInfo(program, arguments) { RedirectStandardOutput = true, RedirectStandardError = true };
        var process = Process.Start(start)!;
        _processes.Add(process);
        return process;
    }

    private static async Task<string> ReadLineStartingWith(Process process, string start)
    {
        while (await process.StandardOutput.ReadLineAsync() is { } line)
        {
            if (line.StartsWith(start))
            {
                _ = process.StandardOutput.ReadToEndAsync();
                return line;
            }
        }
        throw new InvalidOperationException($"{process.StartInfo.FileName} ended before '{start}': {await process.StandardError.ReadToEndAsync()}");
    }

    private static string FindRoot()
    {
        var folder = new DirectoryInfo(AppContext.BaseDirectory);
        while (!File.Exists(Path.Combine(folder.FullName, "PC.doc_Connect_Maui.slnx")))
        {
            folder = folder.Parent!;
        }
        return folder.FullName;
    }
}
