/*
 * Checks the start screen and the update check that the start triggers, judging from the screen
 * text, the app log and an Update folder under the test home. Without an update source, the check
 * gives up. With a source, it either extracts a newer installer or reports that there is no
 * update.
 */
using System.Text.RegularExpressions;

namespace PC.doc_Connect_Maui.Tests;

/// <summary>Jobs 1 and 15: the start and the update check it starts.</summary>
public class StartAndUpdateTests
{
    [Fact]
    public async Task Job1_Start_opens_the_main_page_with_the_version_and_checks_for_updates_once()
    {
        await using var app = new AppSession().Start();

        var screen = await app.Screen();
        Assert.StartsWith("== PC.doc-Connect ==", screen);
        Assert.Contains("Version 1.0.0", screen);

        // No update source answers: the check gives up and leaves nothing behind.
        var log = await app.WaitForLog("AutoUpdate: Could not reach");
        // Exactly one match shows that the check ran only once.
        Assert.Single(Regex.Matches(log, "AutoUpdate: currentVersion=1.0.0"));
        Assert.False(Directory.Exists(UpdateFolder(app)));
    }

    [Fact]
    public async Task Job15_A_newer_version_is_downloaded_and_its_installer_extracted()
    {
        await using var app = await StartWithUpdate("1.1.0");

        await app.WaitForLog("AutoUpdate: Update ready for next launch");
        Assert.Equal("setup 1.1.0", File.ReadAllText(Path.Combine(UpdateFolder(app), "PcDocConnect-Update.exe")));
        // The downloaded zip is removed once its installer has been extracted.
        Assert.False(File.Exists(Path.Combine(UpdateFolder(app), "PcDocConnect.zip")));
    }

    [Fact]
    public async Task Update_check_with_the_same_version_does_nothing()
    {
        await using var app = await StartWithUpdate("1.0.0");

        Assert.Contains("AutoUpdate: No update (remote=1.0.0 current=1.0.0)", await app.WaitForLog("AutoUpdate: No update"));
        Assert.False(Directory.Exists(UpdateFolder(app)));
    }

    /// <summary>Starts the app with this version, and its installer, on the update source.</summary>
    private static async Task<AppSession> StartWithUpdate(string version)
    {
        var app = new AppSession();
        var installer = Path.Combine(app.Home, "PcDocConnect-Setup.exe");
        // The installer's content contains the version, so the extracted file can be matched
        // against it.
        File.WriteAllText(installer, $"setup {version}");
        await app.WithPortal("--https", "443", "--update-version", version, "--update-installer", installer);
        return app.Start();
    }

    /// <summary>
    /// This is the folder the update check writes into under the test home. Its absence shows that
    /// nothing was left behind.
    /// </summary>
    private static string UpdateFolder(AppSession app) => Path.Combine(app.Home, ".local", "share", "PcDocConnect", "Update");
}
