/*
 * Backs a registration form whose observable fields are prefilled from stored settings, or from
 * fixed demo values when demo mode is on. RegisterCommand is enabled only while email, password,
 * company and contact hold non-blank text, and changes to those four fields re-query CanRegister.
 * Registering validates locally first, then sets the service's PortalUrl before calling it. It
 * shows a German alert for each outcome, saves the data into settings on success and navigates
 * back one page, as cancel also does.
 */
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using PC.doc_Connect_Maui.Models;
using PC.doc_Connect_Maui.Services;

namespace PC.doc_Connect_Maui.ViewModels;

public partial class RegistrationViewModel : ObservableObject
{
    private readonly ICloudService _cloudService;
    private readonly IConfigurationService _configurationService;

    /// <summary>
    /// This default stands only until LoadSettings, called from the constructor, overwrites it with
    /// the stored value.
    /// </summary>
    [ObservableProperty] private string portalUrl = "https://portal.example";
    [ObservableProperty, NotifyCanExecuteChangedFor(nameof(RegisterCommand))] private string email = string.Empty;
    [ObservableProperty, NotifyCanExecuteChangedFor(nameof(RegisterCommand))] private string password = string.Empty;
    [ObservableProperty, NotifyCanExecuteChangedFor(nameof(RegisterCommand))] private string company = string.Empty;
    [ObservableProperty, NotifyCanExecuteChangedFor(nameof(RegisterCommand))] private string contact = string.Empty;
    [ObservableProperty] private string street = string.Empty;
    [ObservableProperty] private string zip = string.Empty;
    [ObservableProperty] private string location = string.Empty;
    /// <summary>
    /// Country falls back to "DE" both here and in LoadSettings when the stored value is null.
    /// </summary>
    [ObservableProperty] private string country = "DE";
    [ObservableProperty] private string phone = string.Empty;
    [ObservableProperty] private bool isRegistering;

    public RegistrationViewModel(ICloudService cloudService, IConfigurationService configurationService)
    {
        _cloudService = cloudService;
        _configurationService = configurationService;
        // Settings load during construction, so the form shows stored values as soon as it binds.
        LoadSettings();
    }

    private void LoadSettings()
    {
        var settings = _configurationService.GetSettings();
        PortalUrl = settings.PortalUrl;
        Company = settings.Company ?? string.Empty;
        Contact = settings.Contact ?? string.Empty;
        Street = settings.Street ?? string.Empty;
        Zip = settings.Zip ?? string.Empty;
        Location = settings.Location ?? string.Empty;
        Country = settings.Country ?? "DE";
        Phone = settings.Phone ?? string.Empty;

        // Demo mode overwrites the stored values and the empty credentials with fixed test data,
        // so all four fields CanRegister checks are filled.
        if (settings.DemoMode)
        {
            Email = "demo@mail.example";
            Password = "<demo-password>";
            Company = "Pcdoc Test Company";
            Contact = "Test Person";
            Street = "Pcdoc Test Street 1";
            Zip = "99999";
            Location = "Pcdoc test City";
            Country = "DE";
            Phone = "01111111";
        }
    }

    [RelayCommand(CanExecute = nameof(CanRegister))]
    private async Task RegisterAsync()
    {
        try
        {
            // The finally block resets this on every exit path, including the early returns after
            // alerts.
            IsRegistering = true;

            var data = new RegistrationData
            {
                Email = Email,
                Password = Password,
                Company = Company,
                Contact = Contact,
                Street = Street,
                Zip = Zip,
                Location = Location,
                Country = Country,
                Phone = Phone,
                PortalUrl = PortalUrl
            };

            // A non-null message means the data is rejected locally and nothing is sent to the
            // service.
            var validationError = data.GetValidationError();
            if (validationError != null)
            {
                await Shell.Current.DisplayAlert("Fehler", validationError, "OK");
                return;
            }

            // The service gets the URL from the form, so a user-edited portal URL is used for this
            // request.
            _cloudService.PortalUrl = PortalUrl;
            var result = await _cloudService.RegisterUserAsync(data);

            if (!result.Success)
            {
                // Falls back to a generic German message when the service supplies none.
                await Shell.Current.DisplayAlert("Fehler", result.ErrorMessage ?? "Registrierung fehlgeschlagen", "OK");
                return;
            }

            // Settings are fetched again and updated from the submitted data before being saved.
            var settings = _configurationService.GetSettings();
            settings.UpdateFromRegistrationData(data);
            await _configurationService.SaveSettingsAsync(settings);

            await Shell.Current.DisplayAlert("Erfolg", "Registrierung erfolgreich!", "OK");
            // ".." is Shell's relative route for going back one page.
            await Shell.Current.GoToAsync("..");
        }
        catch (Exception ex)
        {
            // Any exception from the service, the settings save or navigation ends in this alert.
            await Shell.Current.DisplayAlert("Fehler", $"Fehler bei der Registrierung: {ex.Message}", "OK");
        }
        finally
        {
            IsRegistering = false;
        }
    }

    /// <summary>
    /// Whitespace-only entries count as empty. Street, zip, location, country and phone are not
    /// required for the command to run.
    /// </summary>
    private bool CanRegister() =>
        !IsRegistering &&
        !string.IsNullOrWhiteSpace(Email) &&
        !string.IsNullOrWhiteSpace(Password) &&
        !string.IsNullOrWhiteSpace(Company) &&
        !string.IsNullOrWhiteSpace(Contact);

    [RelayCommand]
    private async Task CancelAsync()
    {
        await Shell.Current.GoToAsync("..");
    }
}
