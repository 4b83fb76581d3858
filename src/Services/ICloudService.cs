using PC.doc_Connect_Maui.Models;

namespace PC.doc_Connect_Maui.Services;

/// <summary>
/// Calls to the web portal: session, sign-in, registration, uploads, status, downloads and
/// customers.
/// </summary>
public interface ICloudService
{
    string PortalUrl { get; set; }
    bool IsLoggedIn { get; }
    Action<string>? ProgressCallback { get; set; }

    Task<bool> TestServiceAsync(string portalUrl);
    Task<CloudOperationResult<UserCredentials>> LoginAsync(UserCredentials credentials);
    Task<CloudOperationResult> LogoutAsync();
    Task<CloudOperationResult> RegisterUserAsync(RegistrationData registrationData);
    Task<CloudOperationResult<string>> UploadFileAsync(string filePath, string fileName);
    Task<CloudOperationResult<byte[]>> DownloadFileAsync(string fileName);
    /// <summary>Data is 1 when the import is done, 0 while it runs and -1 when it failed.</summary>
    Task<CloudOperationResult<int>> GetUploadStatusAsync(string fileName);
    Task<CloudOperationResult<List<Customer>>> LoadCustomersAsync();
    Task<CloudOperationResult> ExportDataAsync(UserCredentials credentials, string filePath);
    Task<CloudOperationResult<List<string>>> SyncDataAsync(
        UserCredentials credentials,
        string uploadFilePath,
        ISerialPortService? serialPortService = null);
}
