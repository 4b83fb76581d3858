/*
 * Drives the login screen: it checks the entered credentials, signs in to the portal, saves the
 * portal address and email, then branches on the configured sync mode. In every mode except
 * PsFileSync, which hands off to the customer selection page, it uploads a zip for that mode from
 * the app data directory and polls the portal until the upload is processed, fails or times out.
 * In Sync mode it then downloads the converted archive, extracts it, asks the user, and writes the
 * lines to the device over the serial port before removing the temporary files. The status fields
 * drive the progress display, and every login path ends in the finally block.
 */
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Microsoft.Maui.ApplicationModel;
using PC.doc_Connect_Maui.Models;
using PC.doc_Connect_Maui.Services;

namespace PC.doc_Connect_Maui.ViewModels;

public partial class LoginViewModel : ObservableObject
{
    /// <summary>
    /// Injected services shared by all commands; the cloud service keeps the portal address between
    /// calls, and the serial port service must already hold an open port for the sync write to
    /// happen.
    /// </summary>
    private readonly ICloudService _cloudService;
    private readonly ISerialPortService _serialPortService;
    private readonly IFileService _fileService;
    private readonly IConfigurationService _configurationService;
    private readonly IDebugLogger _logger;

    /// <summary>
    /// Shows or hides the status text; failure paths clear StatusText and set this to false so no
    /// stale progress stays on screen.
    /// </summary>
    [ObservableProperty]
    private bool isStatusVisible;

    [ObservableProperty]
    private bool isLoggingIn;

    [ObservableProperty]
    private string portalUrl = "https://portal.example";

    [ObservableProperty]
    private string email = string.Empty;

    [ObservableProperty]
    private string password = string.Empty;

    [ObservableProperty]
    private string statusText = string.Empty;

    /// <summary>
    /// True only when no email was saved, so registration stays offered until a first successful
    /// login stores one.
    /// </summary>
    [ObservableProperty]
    private bool isRegistrationButtonEnabled = true;

    /// <summary>
    /// Settings are loaded here, so the bound fields already hold saved values before the page
    /// reads them.
    /// </summary>
    public LoginViewModel(ICloudService cloudService, ISerialPortService serialPortService,
        IFileService fileService, IConfigurationService configurationService, IDebugLogger logger)
    {
        _cloudService = cloudService;
        _serialPortService = serialPortService;
        _fileService = fileService;
        _configurationService = configurationService;
        _logger = logger;

        // Wire up logger to serial port service for debug message logging
        _serialPortService.SetDebugLogger(logger);

        LoadSettings();
        _logger.Log("LoginViewModel initialized");
    }

    /// <summary>
    /// Reads the stored settings into the bindable fields.
    /// </summary>
    private void LoadSettings()
    {
        var settings = _configurationService.GetSettings();
        // Going through the generated setter runs OnPortalUrlChanged, so a stored address that
        // differs from the field's initial value is written straight back to settings.
        PortalUrl = settings.PortalUrl;

        // Pre-populate email from settings
        Email = settings.SavedEmail ?? string.Empty;

        // Disable registration button if an email was saved
        IsRegistrationButtonEnabled = string.IsNullOrWhiteSpace(settings.SavedEmail);

        // For testing: use demo credentials
        if (settings.DemoMode)
        {
            // Demo mode overrides the saved email, but the registration button state above is
            // still decided by the saved email alone.
            Email = "demo@mail.example";
            Password = "DEMO_PASSWORD_PLACEHOLDER";
        }
    }

    [RelayCommand(CanExecute = nameof(CanLogin))]
    private async Task LoginAsync()
    {
        try
        {
            IsLoggingIn = true;
            StatusText = "Starte Login...";
            IsStatusVisible = true;
            _logger.Log("=== LOGIN STARTED ===");
            _logger.Log($"Email: {Email}");
            _logger.Log($"PortalUrl: {PortalUrl}");

            var credentials = new UserCredentials
            {
                Email = Email,
                Password = Password,
                PortalUrl = PortalUrl
            };

            // The command is normally disabled while either field is blank, but this check still
            // guards a direct call and ends before any network work.
            if (!credentials.HasRequiredFields())
            {
                _logger.Log("Login aborted - missing required fields");
                StatusText = string.Empty;
                IsStatusVisible = false;
                await Shell.Current.DisplayAlert("Fehler", "E-Mail und Passwort sind erforderlich.", "OK");
                return;
            }

            // Assigned before any cloud call, so sign-in, upload, polling and download all use the
            // address currently in the field.
            _cloudService.PortalUrl = PortalUrl;

            // Login to portal
            StatusText = "Einloggen im Portal...";
            _logger.Log("Calling CloudService.LoginAsync...");
            var loginResult = await _cloudService.LoginAsync(credentials);
            _logger.Log($"Login result: success={loginResult.Success} error='{loginResult.ErrorMessage}'");
            if (!loginResult.Success)
            {
                _logger.Log($"Login failed");
                StatusText = "Login fehlgeschlagen";
                IsStatusVisible = false;
                await Shell.Current.DisplayAlert("Fehler", loginResult.ErrorMessage ?? "Login fehlgeschlagen", "OK");
                return;
            }

            StatusText = "Login erfolgreich";
            _logger.Log("Login successful");

            // Save portal URL and email to settings
            var settings = _configurationService.GetSettings();
            settings.PortalUrl = PortalUrl;
            settings.SavedEmail = Email;
            await _configurationService.SaveSettingsAsync(settings);
            _logger.Log("Settings saved after login");

            var syncMode = settings.CurrentSyncMode;
            _logger.Log($"SyncMode: {syncMode}");

            // Handle different sync modes
            string? fileToUpload = null;
            // The chosen name is used both as the upload name and as the key for status polling. A
            // mode not listed in the switch keeps this empty, so the path below becomes the data
            // directory itself.
            string fileName = string.Empty;

            switch (syncMode)
            {
                case SyncMode.ExportOnly:
                    fileName = "SecuFile.zip";
                    break;

                case SyncMode.Sync:
                    fileName = "SecuFile_sync.zip";
                    break;

                case SyncMode.PcDataUpload:
                    fileName = "Pcadata.zip";
                    break;

                case SyncMode.PsFileSync:
                    _logger.Log("Navigating to CustomerSelectionPage (PsFileSync mode)");
                    // Returns without uploading; the finally block still resets IsLoggingIn and
                    // saves the log.
                    await Shell.Current.GoToAsync("CustomerSelectionPage");
                    return;
            }

            // Upload file to portal
            fileToUpload = Path.Combine(_fileService.GetAppDataDirectory(), fileName);
            _logger.Log($"Upload file path resolved: {fileToUpload}");
            _logger.Log($"File exists: {_fileService.FileExists(fileToUpload)}");

            // The zip must already exist from an earlier read of the tester; otherwise the alert
            // names both the file and its full path.
            if (!_fileService.FileExists(fileToUpload))
            {
                _logger.Log($"Upload file missing - aborting");
                StatusText = string.Empty;
                IsStatusVisible = false;
                await Shell.Current.DisplayAlert("Fehler", 
                    $"Datei nicht gefunden: {fileName}\n\nPfad: {fileToUpload}\n\nBitte lesen Sie zuerst die Daten vom Secutest.", "OK");
                return;
            }

            StatusText = "Daten => Portal";
            _logger.Log("Uploading file to portal...");
            var uploadResult = await _cloudService.UploadFileAsync(fileToUpload, fileName);
            _logger.Log($"Upload result: success={uploadResult.Success} error='{uploadResult.ErrorMessage}'");

            if (!uploadResult.Success)
            {
                StatusText = string.Empty;
                IsStatusVisible = false;
                await Shell.Current.DisplayAlert("Fehler", uploadResult.ErrorMessage ?? "Upload fehlgeschlagen", "OK");
                return;
            }

            // Poll for upload status (300 attempts, 2 second intervals = 10 minutes)
            StatusText = "Warte auf Verarbeitung...";
            int status = 0;
            int attempts = 0;
            const int maxAttempts = 300;

            // The loop continues only while the status is 0. A failed status request maps to -1
            // and ends with the import error. A positive value other than 1, such as 2, leaves the
            // loop after that attempt and shows the timeout message.
            while (status == 0 && attempts < maxAttempts)
            {
                await Task.Delay(2000);
                attempts++;

                var statusResult = await _cloudService.GetUploadStatusAsync(fileName);
                status = statusResult.Success ? statusResult.Data : -1;
                _logger.Log($"Status poll {attempts}: status={status}");

                if (status == 1)
                {
                    _logger.Log("Portal processing complete");
                    StatusText = string.Empty;
                    IsStatusVisible = false;

                    // Handle completion based on sync mode
                    await HandleSyncModeCompletionAsync(syncMode);
                    return;
                }
                else if (status < 0)
                {
                    _logger.Log("Portal returned error status");
                    StatusText = string.Empty;
                    IsStatusVisible = false;
                    await Shell.Current.DisplayAlert("Fehler", "Fehler beim Importieren in das Portal", "OK");
                    return;
                }

                // Example: after the 37th poll still returns 0, the text reads "(37/300)".
                StatusText = $"Verarbeitung läuft... ({attempts}/{maxAttempts})";
            }

            _logger.Log("Portal processing timeout reached");
            StatusText = string.Empty;
            IsStatusVisible = false;
            await Shell.Current.DisplayAlert("Fehler", "Timeout Fehler beim Hochladen in das Portal", "OK");
        }
        catch (Exception ex)
        {
            // Exceptions from any step, including navigation and alerts, land here; the alert
            // shows the message and the exception type name.
            _logger.LogError("LoginAsync Exception", ex);
            StatusText = "Fehler: " + ex.Message;
            IsStatusVisible = false;
            await Shell.Current.DisplayAlert("Fehler", 
                "Fehler beim Login:\n\n" + ex.Message + "\n\nDetails:\n" + ex.GetType().Name, 
                "OK");
        }
        finally
        {
            // Runs on every exit, including the early returns, so the command can be used again.
            IsLoggingIn = false;
            _logger.Log("=== LOGIN FINISHED ===");
            // Flush logs to Downloads
            try
            {
                var path = await _logger.SaveToDownloadsAsync();
                _logger.Log($"Login log flushed to: {path}");
            }
            catch { }
        }
    }

    private bool CanLogin()
    {
        // Blank or whitespace-only email or password disables the login command; OnEmailChanged
        // and OnPasswordChanged re-run this check.
        return !IsLoggingIn && !string.IsNullOrWhiteSpace(Email) && !string.IsNullOrWhiteSpace(Password);
    }

    partial void OnPortalUrlChanged(string value)
    {
        var settings = _configurationService.GetSettings();
        settings.PortalUrl = value;
        // The save task is discarded, so this method returns without waiting for the settings to
        // be written.
        _ = _configurationService.SaveSettingsAsync(settings);
    }

    partial void OnEmailChanged(string value)
    {
        // Generated hook called after Email changes; it makes the command re-evaluate CanLogin.
        LoginCommand.NotifyCanExecuteChanged();
    }

    partial void OnPasswordChanged(string value)
    {
        LoginCommand.NotifyCanExecuteChanged();
    }

    /// <summary>
    /// Called only after the portal reports status 1. PsFileSync returns before uploading and never
    /// reaches this, and any mode without a case here does nothing.
    /// </summary>
    private async Task HandleSyncModeCompletionAsync(SyncMode syncMode)
    {
        switch (syncMode)
        {
            case SyncMode.ExportOnly:
            case SyncMode.PcDataUpload:
                StatusText = "Upload erfolgreich";
                await Shell.Current.DisplayAlert("Erfolg", "Daten erfolgreich hochgeladen.", "OK");
                // Returns to the previous page after the user confirms the success message.
                await Shell.Current.GoToAsync("..");
                break;

            case SyncMode.Sync:
                // Download the converted file from portal
                await PerformSyncDownloadAsync();
                break;
        }
    }

    private async Task PerformSyncDownloadAsync()
    {
        try
        {
            StatusText = "Portal => PC";
            // Downloads under a fixed name that differs from the uploaded Sync file name.
            var downloadResult = await _cloudService.DownloadFileAsync("SecuFile_sync_get.zip");

            // Both a failed result and a missing payload count as failure, and no files are
            // written then.
            if (!downloadResult.Success || downloadResult.Data == null)
            {
                await Shell.Current.DisplayAlert("Fehler", "Download fehlgeschlagen", "OK");
                return;
            }

            // Save and extract the downloaded file
            var dataDir = _fileService.GetAppDataDirectory();
            var downloadZipPath = Path.Combine(dataDir, "SecuFile_sync_get.zip");
            await _fileService.WriteBytesAsync(downloadZipPath, downloadResult.Data);

            // Extract the ZIP file
            var extractDir = Path.Combine(dataDir, "SyncData");
            // Extracts into a fixed SyncData folder that is deleted first, in case a failed sync
            // left it, and again below, after the write attempt.
            await _fileService.DeleteDirectoryAsync(extractDir, true);
            await _fileService.ExtractZipArchiveAsync(downloadZipPath, extractDir);

            // Read extracted data
            var extractedFiles = _fileService.GetFiles(extractDir, "*");
            var dataLines = new List<string>();

            foreach (var file in extractedFiles)
            {
                var content = await _fileService.ReadTextAsync(file);
                // Lines from every extracted file are combined in the order GetFiles returns, and
                // lines that are empty or whitespace-only are dropped.
                dataLines.AddRange(content.Split('\n').Where(l => !string.IsNullOrWhiteSpace(l)));
            }

            // Confirm with user
            var confirm = await Shell.Current.DisplayAlert(
                "Synchronisation", 
                "Sollen die Daten im Secutest von diesen Stammdaten überschrieben werden?",
                "Ja", 
                "Nein");

            // If the user declines or no port is open, nothing is written and no message appears,
            // but cleanup and navigation still run.
            if (confirm && _serialPortService.IsPortOpen)
            {
                StatusText = "Portal => Secutest";
                var success = await _serialPortService.WriteDatabaseAsync(dataLines);

                if (success)
                {
                    await Shell.Current.DisplayAlert("Erfolg", "Daten erfolgreich synchronisiert.", "OK");
                }
                else
                {
                    await Shell.Current.DisplayAlert("Fehler", "Fehler beim Schreiben zum Gerät", "OK");
                }
            }

            // Cleanup
            await _fileService.DeleteDirectoryAsync(extractDir, true);
            await _fileService.DeleteFileAsync(downloadZipPath);

            await Shell.Current.GoToAsync("..");
        }
        catch (Exception ex)
        {
            // Errors here are caught locally, so the outer login handler does not show a second
            // alert.
            await Shell.Current.DisplayAlert("Fehler", "Fehler beim Sync: " + ex.Message, "OK");
        }
    }

    [RelayCommand]
    private async Task OpenRegistrationAsync()
    {
        await Shell.Current.GoToAsync("RegistrationPage");
    }

    [RelayCommand]
    private async Task OpenPortalAsync()
    {
        try
        {
            // Opens the current field value, which may not have been used for a sign-in yet, in
            // the system browser.
            await Microsoft.Maui.ApplicationModel.Browser.OpenAsync(PortalUrl, BrowserLaunchMode.SystemPreferred);
        }
        catch (Exception ex)
        {
            await Shell.Current.DisplayAlert("Fehler", "Fehler beim Öffnen des Portals: " + ex.Message, "OK");
        }
    }

    [RelayCommand]
    private async Task GoBackAsync()
    {
        // Goes back one page in the Shell navigation stack.
        await Shell.Current.GoToAsync("..");
    }
}
