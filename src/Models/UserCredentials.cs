namespace PC.doc_Connect_Maui.Models;

/// <summary>
/// Sign-in data for the portal. CloudService.LoginAsync sets IsValid and SessionToken on success.
/// </summary>
public class UserCredentials
{
    public string Email { get; set; } = string.Empty;
    public string Password { get; set; } = string.Empty;
    public string PortalUrl { get; set; } = string.Empty;
    public bool IsValid { get; set; }
    public string? SessionToken { get; set; }

    public bool HasRequiredFields() =>
        !string.IsNullOrWhiteSpace(Email) && !string.IsNullOrWhiteSpace(Password);
}
