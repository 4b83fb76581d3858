/*
 * Drives the app end to end through an AppSession: each test sets up a tester, optionally with a
 * model name, a software version or a memory, then starts the app and taps buttons by their
 * labels. It checks the rendered screen text, the collected alerts, the saved settings and the
 * files under the app data folder. The read buttons are enabled only after a search, so every read
 * test taps the search first. The S4 tester and the SIII tester take different read paths. The S4
 * read writes two zips itself, while the SIII read runs a reader program and yields PsFile.ps.
 */
using PC.doc_Connect_Maui.Models;
using PC.doc_Connect_Maui.Services;
using PC.doc_Connect_Maui.ViewModels;

namespace PC.doc_Connect_Maui.Tests;

/// <summary>Jobs 2, 3 and 4: the search for the tester and its two ways of reading.</summary>
public class SearchAndReadTests
{
    [Fact]
    public async Task Job2_Search_shows_the_S4_tester_enables_its_read_and_saves_its_serial()
    {
        await using var app = new AppSession();
        // The tester is set up before Start, so the search can find it.
        await app.WithTester();
        app.Start();

        await app.Platform.Tap("Suche SECUTEST");

        var screen = await app.Screen();
        Assert.Contains("SECUTEST ST  Seriennummer: AB123456  Firmware: V 3.25 / 28.05.21 - 1", screen);
        // The screen renders each button as its label in parentheses, followed by " disabled" when
        // it cannot run, so a match ending in a newline means the button is enabled.
        Assert.Contains("(SECUTEST/SECULIFE|ST => Daten)\n", screen);
        Assert.Contains("(SECUTEST SII/ SIII => Daten) disabled", screen);
        // A successful search stores the tester's serial number in the settings.
        Assert.Equal("AB123456", app.Settings.GetSettings().LastDeviceSerialNumber);

        // A new search disables the read while it runs.
        var main = await app.ViewModel<MainViewModel>();
        // This starts as a completed task, so the await below is valid even if the lambda has not
        // assigned it.
        Task search = Task.CompletedTask;
        // The search is started and CanExecute is read in one UI call, before the search can
        // finish, so the check sees the running state.
        Assert.False(await app.Platform.Ui.Get(() =>
        {
            search = main.SearchSecutestCommand.ExecuteAsync(null);
            return main.ReadSecutestSTCommand.CanExecute(null);
        }));
        // The search is awaited so that it finishes before the session is disposed.
        await search;
    }

    [Fact]
    public async Task Search_with_no_port_listed_alerts()
    {
        // No tester is set up, so the search finds no port and shows the same alert as for an
        // incompatible tester.
        await using var app = new AppSession().Start();

        await app.Platform.Tap("Suche SECUTEST");

        Assert.Equal(["Fehler: Kein kompatibles Secutest-Gerät gefunden."], app.Platform.Alerts);
        Assert.Contains("(SECUTEST/SECULIFE|ST => Daten) disabled", await app.Screen());
    }

    [Fact]
    public async Task Search_finds_an_SIII_tester_in_the_second_pass()
    {
        await using var app = new AppSession();
        await app.WithTester("SECUTEST SIII");
        app.Start();

        await app.Platform.Tap("Suche SECUTEST");

        var screen = await app.Screen();
        Assert.Contains("SECUTEST SIII  Seriennummer: AB123456", screen);
        Assert.Contains("(SECUTEST SII/ SIII => Daten)\n", screen);
        // When an SIII tester is found, only the SII/SIII read is enabled, and the S4 read stays
        // disabled.
        Assert.Contains("(SECUTEST/SECULIFE|ST => Daten) disabled", screen);
    }

    [Fact]
    public async Task Search_refuses_an_S4_family_tester_with_software_below_3()
    {
        await using var app = new AppSession();
        // This software version starts with major version 2, below 3, so the tester is refused
        // with the same alert as when no tester is found.
        await app.WithTester(software: "V 2.10 / 01.02.19 - 1");
        app.Start();

        await app.Platform.Tap("Suche SECUTEST");

        Assert.Equal(["Fehler: Kein kompatibles Secutest-Gerät gefunden."], app.Platform.Alerts);
    }

    [Fact]
    public async Task Job3_Reading_an_S4_tester_writes_both_zips_counts_the_records_and_enables_export_and_sync()
    {
        await using var app = new AppSession();
        await app.WithTester();
        app.Start();
        var main = await app.ViewModel<MainViewModel>();
        var statuses = new List<string>();
        // Every StatusText value is collected, because the record count appears in an intermediate
        // status that may be replaced before the read returns.
        main.PropertyChanged += (_, e) =>
        {
            if (e.PropertyName == nameof(MainViewModel.StatusText)) statuses.Add(main.StatusText);
        };

        await app.ReadTester();

        Assert.Contains(statuses, status => status.StartsWith("3 Datensätze gelesen"));
        // Both zips hold the tester memory unchanged, each under its own entry name.
        Assert.Equal(AppSession.Memory, AppSession.ZipText(Path.Combine(app.AppData, "SecuFile.zip"), "Secufile.secu"));
        Assert.Equal(AppSession.Memory, AppSession.ZipText(Path.Combine(app.AppData, "SecuFile_sync.zip"), "Secufile_sync.secu"));
        var screen = await app.Screen();
        Assert.Contains("(Daten => Portal)\n", screen);
        // After a successful S4 read, both export and sync are enabled.
        Assert.Contains("(Daten => Portal => Secutest)\n", screen);
    }

    [Fact]
    public async Task Reading_a_tester_that_sends_nothing_alerts_and_writes_no_zip()
    {
        await using var app = new AppSession();
        // With an empty memory the tester answers nothing, so the read alerts and the export stays
        // disabled.
        await app.WithTester(memory: "");
        app.Start();

        await app.Platform.Tap("Suche SECUTEST");
        await app.Platform.Tap("SECUTEST/SECULIFE|ST => Daten");

        Assert.Equal(["Fehler: Keine Daten vom Secutest"], app.Platform.Alerts);
        Assert.False(File.Exists(Path.Combine(app.AppData, "SecuFile.zip")));
        Assert.Contains("(Daten => Portal) disabled", await app.Screen());
    }

    [Fact]
    public async Task Reading_a_tester_unplugged_during_the_read_alerts_and_closes_the_port()
    {
        await using var app = new AppSession();
        var tester = await app.WithTester();
        app.Start();
        await app.Platform.Tap("Suche SECUTEST");
        var port = app.Platform.App.Services.GetRequiredService<ISerialPortService>();
        var waiting = new TaskCompletionSource();
        // TrySetResult lets the event fire more than once without throwing.
        port.ReadStatusChanged += status => waiting.TrySetResult();

        var read = app.Platform.Tap("SECUTEST/SECULIFE|ST => Daten");
        await waiting.Task;
        await Task.Delay(2000); // the memory has arrived; the read waits 3 s for more
        tester.Kill();
        await read; // an unplugged line reads as nothing ever arriving, until the 5-minute limit

        Assert.StartsWith("Fehler: Fehler beim Lesen der Daten:", Assert.Single(app.Platform.Alerts));
        // After the failed read, the port is closed.
        Assert.False(port.IsPortOpen);
    }

    [Fact]
    public async Task Job4_Reading_an_SIII_tester_through_the_reader_program_gives_PsFile_for_a_customer_export()
    {
        await using var app = new AppSession();
        await app.WithTester("SECUTEST SIII");
        app.Start();

        await app.Platform.Tap("Suche SECUTEST");
        await app.Platform.Tap("SECUTEST SII/ SIII => Daten");

        Assert.Equal(["Secutest gelesen: Betätigen Sie die 'Daten => Portal'-Taste, um die Daten in das Portal zu laden"], app.Platform.Alerts);
        Assert.Equal(AppSession.Memory, File.ReadAllText(Path.Combine(app.AppData, "PsFile.ps")));
        // The SIII path does not offer the sync button.
        Assert.DoesNotContain("Daten => Portal => Secutest", await app.Screen());

        await app.Platform.Tap("Daten => Portal");
        // Exporting after an SIII read stores PsFileSync as the sync mode and opens the login
        // page.
        Assert.Equal(SyncMode.PsFileSync, app.Settings.GetSettings().CurrentSyncMode);
        Assert.StartsWith("== Login / Daten übertragen ==", await app.Screen());
    }

    [Fact]
    public async Task SIII_read_without_the_reader_program_alerts_with_its_path()
    {
        // The reader program is expected under the test run's base directory.
        var reader = Path.Combine(AppContext.BaseDirectory, "Pcdocw", "PCDOCW.exe");
        await using var app = new AppSession();
        await app.WithTester("SECUTEST SIII");
        app.Start();
        await app.Platform.Tap("Suche SECUTEST");

        // The reader is moved aside only for this one tap, and the finally block puts it back even
        // if the tap throws, so that later tests find it.
        File.Move(reader, reader + ".away");
        try
        {
            await app.Platform.Tap("SECUTEST SII/ SIII => Daten");
        }
        finally
        {
            File.Move(reader + ".away", reader);
        }

        Assert.Equal([$"Fehler: PCDOCW.exe nicht gefunden.\nErwarteter Pfad: {reader}"], app.Platform.Alerts);
    }
}
