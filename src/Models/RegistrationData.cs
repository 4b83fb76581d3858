namespace PC.doc_Connect_Maui.Models;

/// <summary>
/// What the registration page sends to the portal. E-mail, password, company and contact are
/// required (marked with * on the page); the address fields are optional.
/// </summary>
public class RegistrationData
{
    public string Email { get; set; } = string.Empty;
    public string Password { get; set; } = string.Empty;
    public string Company { get; set; } = string.Empty;
    public string Contact { get; set; } = string.Empty;
    public string? Street { get; set; }
    public string? Zip { get; set; }
    public string? Location { get; set; }
    public string? Country { get; set; }
    public string? Phone { get; set; }
    public string PortalUrl { get; set; } = string.Empty;

    /// <summary>
    /// Returns null when every required field is filled, else a message naming the missing ones.
    /// </summary>
    public string? GetValidationError()
    {
        var missing = new List<string>();
        if (string.IsNullOrWhiteSpace(Email)) missing.Add("E-Mail");
        if (string.IsNullOrWhiteSpace(Password)) missing.Add("Passwort");
        if (string.IsNullOrWhiteSpace(Company)) missing.Add("Firma");
        if (string.IsNullOrWhiteSpace(Contact)) missing.Add("Ansprechpartner");

        return missing.Count == 0
            ? null
            : $"Bitte füllen Sie die Pflichtfelder aus: {string.Join(", ", missing)}";
    }
}
