using Microsoft.Maui.Storage;
using PC.doc_Connect_Maui.Models;
using PC.doc_Connect_Maui.Services;

namespace PC.doc_Connect_Maui.Tests;

/// <summary>Jobs 11 to 14 and 16: log, portal, exit and back, settings, and the counter page.</summary>
public class MainPageTests
{
    [Fact]
    public async Task Job11_Saving_the_debug_log_ends_it_and_copies_it()
    {
        await using var app = new AppSession().Start();

        await app.Platform.Tap("Debug-Log speichern");

        // Exactly one log file is expected under Home/Documents. The alert names it under
        // Downloads.
        var log = Assert.Single(Directory.GetFiles(Path.Combine(app.Home, "Documents"), "pcdoc_app_log_*.txt"));
        Assert.StartsWith($"Erfolg: Log gespeichert:\n\nDownloads: {Path.GetFileName(log)}", Assert.Single(app.Platform.Alerts));
        // The saved log holds the request marker followed later by the end marker, which shows
        // that saving also ends the log.
        Assert.Matches("MANUAL LOG SAVE REQUESTED(.|\n)*=== End of Log ===", File.ReadAllText(log));
        // On this non-Windows host "C:\temp" is an ordinary relative name. The copy therefore
        // lands in a folder of that name under Home, which the session made the current directory.
        Assert.True(File.Exists(Path.Combine(app.Home, @"C:\temp", Path.GetFileName(log))));
    }

    [Fact]
    public async Task Job12_The_portal_opens_in_the_browser_from_the_main_and_the_login_page()
    {
        await using var app = new AppSession().Start();

        await app.Platform.Tap("https://portal.example");
        await app.OpenLogin(SyncMode.ExportOnly);
        // Typing a URL into the portal field changes the link's text, so the next tap finds the
        // link by the new text.
        await app.Platform.Type("https://portal.example", "http://127.0.0.1:5080");
        await app.Platform.Tap("http://127.0.0.1:5080");

        // Each opened link is written to Output as a "[browser]" line, with a slash after the
        // host.
        Assert.Contains("[browser] https://portal.example/\n", app.Output.ToString());
        Assert.Contains("[browser] http://127.0.0.1:5080/\n", app.Output.ToString());
    }

    [Fact]
    public async Task Job13_Back_leaves_the_login_page_and_exit_closes_the_port_and_ends_the_app()
    {
        await using var app = new AppSession();
        await app.WithTester();
        app.Start();
        await app.OpenLogin(SyncMode.ExportOnly);

        await app.Platform.Tap("Zurück");
        Assert.StartsWith("== PC.doc-Connect ==", await app.Screen());

        var tester = app.Platform.App.Services.GetRequiredService<ISerialPortService>();
        // The port is opened directly on the serial link, so that Beenden has an open port to
        // close.
        await tester.OpenPortAsync(AppSession.SerialLink!);
        await app.Platform.Tap("Beenden");
        Assert.True(app.Platform.Terminated.IsCompleted);
        Assert.False(tester.IsPortOpen);
    }

    [Fact]
    public async Task Job14_Settings_survive_a_new_service_and_a_restart_and_ClearAsync_empties_them()
    {
        await using var app = new AppSession().Start();
        var settings = app.Settings.GetSettings();
        settings.SavedEmail = "eva@firma.example";
        settings.CurrentSyncMode = SyncMode.Sync;
        await app.Settings.SaveSettingsAsync(settings);
        // This value is set as a raw preference, outside the settings service, to show that the
        // service reads any stored key.
        Preferences.Default.Set("Zaehler", 42);

        var fresh = new ConfigurationService();
        Assert.Equal("eva@firma.example", fresh.GetSettings().SavedEmail);
        Assert.Equal(SyncMode.Sync, fresh.GetValue<AppSettings>("AppSettings")!.CurrentSyncMode);
        Assert.Equal(42, fresh.GetValue<int>("Zaehler"));
        // A missing key gives back the default that was passed in.
        Assert.Equal(7, fresh.GetValue("Fehlt", 7));

        // Calling Start again builds a new platform and app in the same home, which acts as a
        // restart.
        app.Start();
        Assert.Equal("eva@firma.example", app.Settings.GetSettings().SavedEmail);
        Assert.Equal(42, app.Settings.GetValue<int>("Zaehler"));
        await app.Settings.RemoveAsync("Zaehler");
        Assert.False(app.Settings.ContainsKey("Zaehler"));
        Assert.True(app.Settings.ContainsKey("AppSettings"));

        // After ClearAsync, GetSettings falls back to settings without the saved e-mail.
        await app.Settings.ClearAsync();
        Assert.False(app.Settings.ContainsKey("AppSettings"));
        Assert.Null(app.Settings.GetSettings().SavedEmail);
    }

    [Fact]
    public async Task Job16_The_counter_page_counts_clicks()
    {
        await using var app = new AppSession().Start();
        // The counter page is opened by its type name.
        await app.Platform.Open("PC.doc_Connect_Maui.MainPage");

        await app.Platform.Tap("Click me");
        // The button text now reads "Clicked 1 time", so the second tap finds it by that text.
        // After the second tap the text switches to the plural, and the change is also announced
        // on a screen reader line.
        await app.Platform.Tap("Clicked 1 time");

        Assert.Contains("(Clicked 2 times)", await app.Screen());
        Assert.Contains("[screen reader] Clicked 2 times", app.Output.ToString());
    }
}
