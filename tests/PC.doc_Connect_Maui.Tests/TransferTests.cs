/*
 * Tests the database import, the export, the sync and the login, mostly by tapping through the
 * app, and finally by calling ICloudService directly. File pickers and yes/no questions are
 * answered from queues on the platform, which are filled before the tap that needs them.
 * ReadThenSync reads the tester, overwrites its memory file with Changed and leaves an old
 * SyncData folder behind. It then starts a sync, queues the answer to the overwrite question and
 * logs in. Afterwards the memory file tells whether the sync wrote to the tester:
 * AppSession.Memory means it did, and Changed means it did not.
 */
using PC.doc_Connect_Maui.Models;
using PC.doc_Connect_Maui.Services;

namespace PC.doc_Connect_Maui.Tests;

/// <summary>Jobs 5 to 8: the database import, export and sync, and the login that transfers.</summary>
public class TransferTests
{
    /// <summary>
    /// This differs from AppSession.Memory, so the tests can tell whether a sync wrote the portal's
    /// data back to the tester.
    /// </summary>
    private const string Changed = "<DATABASE><DEVICE id=\"9\"/></DATABASE>";

    [Fact]
    public async Task Job5_Importing_pcadata_mdb_zips_it_stores_the_mode_and_opens_login()
    {
        await using var app = new AppSession();
        await app.WithTester();
        app.Start();
        await app.Platform.Tap("Suche SECUTEST");
        var database = Path.Combine(app.Home, "PCADATA.MDB");
        File.WriteAllText(database, "access data");

        // The next file picker returns this path. A queued null acts as a cancelled pick.
        app.Platform.FilePicks.Enqueue(database);
        await app.Platform.Tap("PC.doc Access => Daten");

        // The uppercase PCADATA.MDB is accepted and zipped under the entry name pcadata.mdb.
        Assert.Equal("access data", AppSession.ZipText(Path.Combine(app.AppData, "Pcadata.zip"), "pcadata.mdb"));
        Assert.Equal(SyncMode.PcDataUpload, app.Settings.GetSettings().CurrentSyncMode);
        Assert.StartsWith("== Login / Daten übertragen ==", await app.Screen());
    }

    [Fact]
    public async Task Import_refuses_another_file_name_and_shows_a_cancelled_pick()
    {
        await using var app = new AppSession();
        await app.WithTester();
        app.Start();
        await app.Platform.Tap("Suche SECUTEST");

        // Any other file name is refused with an alert and nothing is zipped.
        app.Platform.FilePicks.Enqueue(Path.Combine(app.Home, "pcadata_old.mdb"));
        await app.Platform.Tap("PC.doc Access => Daten");
        Assert.Equal(["Fehler: Bitte wählen Sie die Datei 'pcadata.mdb' aus."], app.Platform.Alerts);

        app.Platform.FilePicks.Enqueue(null);
        await app.Platform.Tap("PC.doc Access => Daten");
        Assert.Contains("  Abgebrochen\n", await app.Screen());
        Assert.False(File.Exists(Path.Combine(app.AppData, "Pcadata.zip")));
    }

    [Fact]
    public async Task Job6_8_Export_opens_login_which_signs_in_uploads_SecuFile_and_reports_success()
    {
        await using var app = new AppSession();
        await app.WithTester();
        await app.WithPortal();
        app.Start();
        await app.ReadTester();

        await app.Platform.Tap("Daten => Portal");
        // The export only stores ExportOnly as the sync mode and opens the login page. The upload
        // happens at login.
        Assert.Equal(SyncMode.ExportOnly, app.Settings.GetSettings().CurrentSyncMode);
        await app.Login();

        Assert.Contains("Erfolg: Daten erfolgreich hochgeladen.", app.Platform.Alerts);
        // The portal keeps each upload in a folder named after the account's email.
        Assert.Equal(AppSession.Memory, AppSession.ZipText(Path.Combine(app.PortalStore, "known@firma.example", "SecuFile.zip"), "Secufile.secu"));
        // A successful login saves the email and the portal URL in the settings.
        Assert.Equal("known@firma.example", app.Settings.GetSettings().SavedEmail);
        Assert.Equal(app.PortalUrl, app.Settings.GetSettings().PortalUrl);
        Assert.StartsWith("== PC.doc-Connect ==", await app.Screen());
    }

    [Fact]
    public async Task Job7_8_Sync_uploads_then_writes_the_portals_data_to_the_tester()
    {
        await using var app = await ReadThenSync(answer: true);

        Assert.Contains("Erfolg: Daten erfolgreich synchronisiert.", app.Platform.Alerts);
        // When the question is answered yes, the portal's data replaces Changed in the memory
        // file.
        Assert.Equal(AppSession.Memory, File.ReadAllText(app.MemoryFile));
        Assert.StartsWith("== PC.doc-Connect ==", await app.Screen());
    }

    [Fact]
    public async Task Sync_answered_no_writes_nothing_to_the_tester()
    {
        await using var app = await ReadThenSync(answer: false);

        Assert.Equal(Changed, File.ReadAllText(app.MemoryFile));
        Assert.DoesNotContain("Erfolg: Daten erfolgreich synchronisiert.", app.Platform.Alerts);
    }

    [Fact]
    public async Task Sync_that_the_tester_refuses_alerts()
    {
        // With this memory, the tester refuses the sync's write, so an error alert follows and
        // Changed stays in place.
        await using var app = await ReadThenSync(answer: true, memory: "<DATABASE>\n<DEVICE id=\"1\">\n</DATABASE>");

        Assert.Contains("Fehler: Fehler beim Schreiben zum Gerät", app.Platform.Alerts);
        Assert.Equal(Changed, File.ReadAllText(app.MemoryFile));
    }

    /// <summary>Reads the tester, changes its memory, then syncs with this answer to the question.</summary>
    private static async Task<AppSession> ReadThenSync(bool answer, string memory = AppSession.Memory)
    {
        var app = new AppSession();
        await app.WithTester(memory: memory);
        await app.WithPortal();
        app.Start();
        await app.ReadTester();
        // The memory is overwritten after the read, so the portal's copy and the tester's memory
        // differ before the sync.
        File.WriteAllText(app.MemoryFile, Changed);
        LeaveSyncDataOfAFailedSync(app);

        await app.Platform.Tap("Daten => Portal => Secutest");
        Assert.Equal(SyncMode.Sync, app.Settings.GetSettings().CurrentSyncMode);
        // The queued answer goes to the overwrite question asked during the sync.
        app.Platform.Answers.Enqueue(answer);
        await app.Login();

        Assert.Contains("Synchronisation: Sollen die Daten im Secutest von diesen Stammdaten überschrieben werden?", app.Platform.Alerts);
        return app;
    }

    /// <summary>Leaves the SyncData folder that a failed sync before this one left behind.</summary>
    private static void LeaveSyncDataOfAFailedSync(AppSession app)
    {
        Directory.CreateDirectory(Path.Combine(app.AppData, "SyncData"));
        File.WriteAllText(Path.Combine(app.AppData, "SyncData", "old.secu"), "<OLD/>");
    }

    [Fact]
    public async Task Login_needs_email_and_password()
    {
        await using var app = new AppSession().Start();
        await app.OpenLogin(SyncMode.ExportOnly);

        // With empty email and password, the login button is disabled.
        Assert.Contains("(Login) disabled", await app.Screen());
        var login = await app.ViewModel<ViewModels.LoginViewModel>();
        // The command is run directly, past the disabled button, to reach its own check of the
        // fields.
        await app.Platform.Ui.Run(() => login.LoginCommand.ExecuteAsync(null));
        Assert.Equal(["Fehler: E-Mail und Passwort sind erforderlich."], app.Platform.Alerts);
    }

    [Fact]
    public async Task Login_refuses_an_unreachable_portal_and_a_wrong_password()
    {
        await using var app = new AppSession().Start();
        await app.OpenLogin(SyncMode.ExportOnly);

        // The first login runs before any portal is set up, so it fails as unreachable. The second
        // reaches the portal with a wrong password.
        await app.Login();
        await app.WithPortal();
        await app.Login(password: "falsch");

        Assert.Equal(["Fehler: Portal ist nicht erreichbar", "Fehler: Ungültige Anmeldedaten"], app.Platform.Alerts);
        // Neither failed login saves an email.
        Assert.Null(app.Settings.GetSettings().SavedEmail);
    }

    [Fact]
    public async Task Login_reports_a_missing_upload_file_and_an_import_error()
    {
        await using var app = new AppSession();
        await app.WithPortal();
        app.Start();
        await app.OpenLogin(SyncMode.ExportOnly);

        // No read has run, so SecuFile.zip is missing and the alert names its full path.
        await app.Login();
        Assert.StartsWith("Fehler: Datei nicht gefunden: SecuFile.zip\n\nPfad: " + Path.Combine(app.AppData, "SecuFile.zip"), app.Platform.Alerts.Single());

        // A file that is not a zip uploads, but the portal's import fails.
        File.WriteAllText(Path.Combine(app.AppData, "SecuFile.zip"), "no zip");
        await app.Login();
        Assert.Equal("Fehler: Fehler beim Importieren in das Portal", app.Platform.Alerts.Last());
    }

    [Fact]
    public async Task Job8_CloudService_exports_syncs_and_logs_out()
    {
        await using var app = new AppSession();
        await app.WithTester();
        await app.WithPortal();
        app.Start();
        var cloud = app.Platform.App.Services.GetRequiredService<ICloudService>();
        var tester = app.Platform.App.Services.GetRequiredService<ISerialPortService>();
        var credentials = new UserCredentials { Email = "known@firma.example", Password = "geheim", PortalUrl = app.PortalUrl };
        var upload = Path.Combine(app.Home, "Upload.zip");
        File.WriteAllText(Path.Combine(app.Home, "records.xml"), AppSession.Memory);
        await app.Platform.App.Services.GetRequiredService<IFileService>()
            .CreateZipArchiveAsync(upload, (Path.Combine(app.Home, "records.xml"), "records.xml"));

        Assert.True((await cloud.ExportDataAsync(credentials, upload)).Success);
        Assert.True(File.Exists(Path.Combine(app.PortalStore, "known@firma.example", "Upload.zip")));

        File.WriteAllText(app.MemoryFile, Changed);
        LeaveSyncDataOfAFailedSync(app);
        // The port is opened before the sync, because the sync writes the portal's data to the
        // tester through it.
        await tester.OpenPortAsync(AppSession.SerialLink!);
        var sync = await cloud.SyncDataAsync(credentials, upload, tester);
        Assert.True(sync.Success, sync.ErrorMessage);
        // The sync returns the portal's data split into lines.
        Assert.Equal(AppSession.Memory.Split('\n'), sync.Data);
        Assert.Equal(AppSession.Memory, File.ReadAllText(app.MemoryFile));

        Assert.True((await cloud.LogoutAsync()).Success);
        Assert.False(cloud.IsLoggedIn);
        // After logout, an upload fails.
        Assert.False((await cloud.UploadFileAsync(upload, "Upload.zip")).Success);
    }
}
