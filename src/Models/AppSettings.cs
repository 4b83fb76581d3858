namespace PC.doc_Connect_Maui.Models;

/// <summary>
/// Application settings, kept by ConfigurationService as one JSON value in the preferences.
/// </summary>
public class AppSettings
{
    public string PortalUrl { get; set; } = "https://portal.example";
    public string? SavedEmail { get; set; }
    public bool DemoMode { get; set; }
    public SyncMode CurrentSyncMode { get; set; } = SyncMode.ExportOnly;
    public string? SelectedCustomerNumber { get; set; }
    public string? LastDeviceSerialNumber { get; set; }

    // Company data, filled in by a successful registration.
    public string? Company { get; set; }
    public string? Contact { get; set; }
    public string? Street { get; set; }
    public string? Zip { get; set; }
    public string? Location { get; set; }
    public string? Country { get; set; }
    public string? Phone { get; set; }

    public static AppSettings Default() => new();

    /// <summary>
    /// Takes over the portal address and the company data entered on the registration page. The
    /// e-mail is saved only by a successful login, and the password is never stored.
    /// </summary>
    public void UpdateFromRegistrationData(RegistrationData data)
    {
        PortalUrl = data.PortalUrl;
        Company = data.Company;
        Contact = data.Contact;
        Street = data.Street;
        Zip = data.Zip;
        Location = data.Location;
        Country = data.Country;
        Phone = data.Phone;
    }
}
