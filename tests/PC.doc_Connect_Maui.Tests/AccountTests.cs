using PC.doc_Connect_Maui.Models;
using PC.doc_Connect_Maui.Services;
using PC.doc_Connect_Maui.ViewModels;

namespace PC.doc_Connect_Maui.Tests;

/// <summary>Jobs 9 and 10: the customer selection after a login, and the registration.</summary>
public class AccountTests
{
    [Fact]
    public async Task Job9_The_login_after_an_SII_read_lists_the_users_customers_and_saves_the_one_chosen()
    {
        await using var app = await LoginToCustomers();

        var screen = await app.Screen();
        Assert.StartsWith("== Kundenauswahl ==", screen);
        Assert.Contains("* 4711  Müller GmbH\n  - 0815  Schmidt KG", screen);
        Assert.DoesNotContain("Fremd", screen);

        await app.Platform.TapItem("Schmidt");
        Assert.Contains("* 0815  Schmidt KG", await app.Screen());
        await app.Platform.Tap("Auswahl bestätigen");
        Assert.Equal("0815", app.Settings.GetSettings().SelectedCustomerNumber);
        Assert.StartsWith("== Login / Daten übertragen ==", await app.Screen());

        // Tapping Login again reloads the customer page. There a double tap on a row stores that
        // customer and returns to the login page without a confirm tap.
        await app.Platform.Tap("Login");
        await app.Platform.WaitFor("2 Kunden geladen");
        await app.Platform.TapItem("Müller", taps: 2);
        Assert.Equal("4711", app.Settings.GetSettings().SelectedCustomerNumber);
        Assert.StartsWith("== Login / Daten übertragen ==", await app.Screen());
    }

    [Fact]
    public async Task Customer_load_that_fails_alerts_and_keeps_the_list()
    {
        await using var app = await LoginToCustomers();

        // Logging out through the service makes the next load fail with Unauthorized. The expected
        // outcome is a single alert, while the list loaded earlier stays on screen.
        await app.Platform.App.Services.GetRequiredService<ICloudService>().LogoutAsync();
        var customers = await app.ViewModel<CustomerSelectionViewModel>();
        // Ui.Run executes the load on the UI thread, where a user-started load would run, and
        // completes only once the load has finished. That lets the assertions follow straight
        // after it.
        await app.Platform.Ui.Run(customers.LoadCustomersAsync);

        Assert.Equal(["Fehler: Fehler beim Laden der Kundendaten: Unauthorized"], app.Platform.Alerts);
        Assert.Contains("* 4711  Müller GmbH", await app.Screen());
    }

    /// <summary>Signs in with PsFileSync stored, which hands over to the loaded customer page.</summary>
    private static async Task<AppSession> LoginToCustomers()
    {
        var app = new AppSession();
        await app.WithPortal();
        app.Start();
        await app.OpenLogin(SyncMode.PsFileSync);
        await app.Login();
        await app.Platform.WaitFor("2 Kunden geladen");
        return app;
    }

    [Fact]
    public async Task Job10_A_new_user_registers_and_the_company_data_is_saved()
    {
        await using var app = new AppSession();
        await app.WithPortal();
        app.Start();
        await app.OpenLogin(SyncMode.ExportOnly);
        // The parenthesised Registrierung entry is the button that is tapped next.
        Assert.Contains("(Registrierung)\n", await app.Screen());

        await app.Platform.Tap("Registrierung");
        await Fill(app, "neu@firma.example", "geheim1", "Neu GmbH", "Eva Neu");
        // Ort is not part of Fill, so typing it here shows that an optional field is saved as
        // well.
        await app.Platform.Type("Ort", "Berlin");
        await app.Platform.Tap("Registrieren");

        Assert.Equal(["Erfolg: Registrierung erfolgreich!"], app.Platform.Alerts);
        var settings = app.Settings.GetSettings();
        Assert.Equal(("Neu GmbH", "Eva Neu", "Berlin", app.PortalUrl), (settings.Company, settings.Contact, settings.Location, settings.PortalUrl));
        Assert.StartsWith("== Login / Daten übertragen ==", await app.Screen());
        // A fresh login with the new credentials shows that the portal actually stored the
        // account.
        var login = await app.Platform.App.Services.GetRequiredService<ICloudService>().LoginAsync(
            new UserCredentials { Email = "neu@firma.example", Password = "geheim1", PortalUrl = app.PortalUrl });
        Assert.True(login.Success);
    }

    [Fact]
    public async Task Registration_names_missing_fields_reports_a_known_email_and_cancels_back()
    {
        await using var app = new AppSession();
        await app.WithPortal();
        app.Start();
        await app.OpenLogin(SyncMode.ExportOnly);
        await app.Platform.Tap("Registrierung");

        // With company and contact empty, the Registrieren button is disabled and cannot be
        // tapped. The command is therefore run directly on the UI thread to reach the message that
        // names both missing fields.
        await Fill(app, "known@firma.example", "anders", "", "");
        Assert.Contains("(Registrieren) disabled", await app.Screen());
        var registration = await app.ViewModel<RegistrationViewModel>();
        await app.Platform.Ui.Run(() => registration.RegisterCommand.ExecuteAsync(null));
        Assert.Equal("Fehler: Bitte füllen Sie die Pflichtfelder aus: Firma, Ansprechpartner", app.Platform.Alerts.Last());

        await Fill(app, "known@firma.example", "anders", "Alt GmbH", "Max Alt");
        await app.Platform.Tap("Registrieren");
        Assert.StartsWith("Fehler: Registrierung fehlgeschlagen: Error", app.Platform.Alerts.Last());
        Assert.Null(app.Settings.GetSettings().Company);

        await app.Platform.Tap("Abbrechen");
        Assert.StartsWith("== Login / Daten übertragen ==", await app.Screen());
    }

    /// <summary>
    /// Fields are found by their placeholder text. The first one is the portal URL field. Required
    /// fields on this form end in " *", unlike the E-Mail and Passwort fields used by
    /// AppSession.Login.
    /// </summary>
    private static async Task Fill(AppSession app, string email, string password, string company, string contact)
    {
        await app.Platform.Type("https://portal.example", app.PortalUrl);
        await app.Platform.Type("E-Mail *", email);
        await app.Platform.Type("Passwort *", password);
        await app.Platform.Type("Firma *", company);
        await app.Platform.Type("Ansprechpartner *", contact);
    }
}
