/*
 * Drives the main screen. It finds a tester through the serial service, reads its records either
 * directly or through an external program, or imports a chosen database file. It then stores a
 * sync mode in settings and navigates to the login page. SearchSecutestAsync fills
 * _connectedDevice and the device-type flags, and the read commands depend on them. A successful
 * read sets IsDataRead, _dataIsFromST and _dataFilePath, which decide whether Export and Sync may
 * run and which mode Export stores. Bound observable properties carry all status text and button
 * state to the view.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Threading.Tasks;
using Microsoft.Maui.ApplicationModel;
using Microsoft.Maui.Controls;
using Microsoft.Maui.Devices;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using PC.doc_Connect_Maui.Services;
using PC.doc_Connect_Maui.Models;

namespace PC.doc_Connect_Maui.ViewModels;

public partial class MainViewModel : ObservableObject
{
    /// <summary>
    /// Services injected through the constructor. The serial service receives the logger there, so
    /// its later calls write to the same log.
    /// </summary>
    private readonly ISerialPortService _serialPortService;
    private readonly IFileService _fileService;
    private readonly IConfigurationService _configurationService;
    private readonly IDebugLogger _logger;

    /// <summary>
    /// StatusText and IsStatusVisible are set together. Each long action shows a message while it
    /// runs and clears both in its finally block, so the status line is empty after every such
    /// command.
    /// </summary>
    [ObservableProperty]
    private string _statusText = string.Empty;

    [ObservableProperty]
    private bool _isStatusVisible;

    /// <summary>
    /// Holds the model, serial number and firmware of the found tester. It is cleared at the start
    /// of every search and again when a search finds nothing.
    /// </summary>
    [ObservableProperty]
    private string _devicePortText = string.Empty;

    [ObservableProperty]
    private bool _isDeviceConnected;

    /// <summary>
    /// After a successful search exactly one of IsSTDeviceConnected and IsSIIDeviceConnected is
    /// true. After a search that finds nothing, both are false.
    /// </summary>
    [ObservableProperty]
    private bool _isSTDeviceConnected;

    /// <summary>
    /// A change re-queries ReadSecutestSIICommand, whose CanReadSecutestSII gate reads this flag.
    /// </summary>
    [ObservableProperty]
    [NotifyCanExecuteChangedFor(nameof(ReadSecutestSIICommand))]
    private bool _isSIIDeviceConnected;

    /// <summary>
    /// Set to true only after a read has produced its output file. Its change re-queries Export and
    /// Sync so their buttons can enable.
    /// </summary>
    [ObservableProperty]
    [NotifyCanExecuteChangedFor(nameof(ExportCommand))]
    [NotifyCanExecuteChangedFor(nameof(SyncCommand))]
    private bool _isDataRead;

    /// <summary>
    /// Fixed in the constructor to whether the app runs on WinUI, and one of the three conditions
    /// in CanReadSecutestSII.
    /// </summary>
    [ObservableProperty]
    private bool _isSecutestSIIButtonVisible;

    [ObservableProperty]
    private bool _isPcdocAccessButtonVisible;

    /// <summary>
    /// Stays false until a direct tester read succeeds. A read through the external program sets it
    /// back to false.
    /// </summary>
    [ObservableProperty]
    private bool _isSyncButtonVisible;

    /// <summary>
    /// True only while SearchSecutestAsync runs, because its finally block resets it. While it is
    /// true, CanReadSecutestSII returns false.
    /// </summary>
    [ObservableProperty]
    [NotifyCanExecuteChangedFor(nameof(ReadSecutestSIICommand))]
    [NotifyCanExecuteChangedFor(nameof(ReadSecutestSTCommand))]
    private bool _isSearching;

    /// <summary>
    /// This initial value is replaced from settings by LoadSettings in the constructor.
    /// OpenPortalAsync opens whatever this property holds.
    /// </summary>
    [ObservableProperty]
    private string _portalUrl = "https://portal.service.example";

    public string AppVersion => AppInfo.VersionString;

    /// <summary>
    /// Result of the last search. Both read paths treat null, or IsConnected false, as no device.
    /// </summary>
    private SecuTestDeviceInfo? _connectedDevice;
    /// <summary>
    /// Holds the path of SecuFile.zip after a direct read, or the path of PsFile.ps after a read
    /// through the external program.
    /// </summary>
    private string? _dataFilePath;
    /// <summary>
    /// True after a direct read and false after an external-program read. It picks the mode in
    /// ExportAsync and gates CanSync.
    /// </summary>
    private bool _dataIsFromST;

    public MainViewModel(
        ISerialPortService serialPortService,
        IFileService fileService,
        IConfigurationService configurationService,
        IDebugLogger logger)
    {
        _serialPortService = serialPortService;
        _fileService = fileService;
        _configurationService = configurationService;
        _logger = logger;

        // Done first, so every later log line from the serial service, including those from the
        // device search, reaches this logger.
        _serialPortService.SetDebugLogger(_logger);

        // The SII read and the database import are offered only on WinUI. The sync button stays
        // hidden until a direct read succeeds.
        bool isWindows = DeviceInfo.Platform == DevicePlatform.WinUI;
        IsSecutestSIIButtonVisible = isWindows;
        IsPcdocAccessButtonVisible = isWindows;
        IsSyncButtonVisible = false;
        LoadSettings();
        _logger.Log("MainViewModel initialized");
    }

    private void LoadSettings()
    {
        // Only PortalUrl is taken from settings here. Each command that needs other settings calls
        // GetSettings itself.
        var settings = _configurationService.GetSettings();
        PortalUrl = settings.PortalUrl;
    }

    /// <summary>
    /// Searches for a tester and classifies it by model name. On success it fills the device text,
    /// sets the type flags and stores the serial number in settings. When no device is found, or an
    /// exception occurs, an alert is shown. Whatever the outcome, the finally block ends the
    /// searching state, clears the status line and saves the log.
    /// </summary>
    [RelayCommand]
    private async Task SearchSecutestAsync()
    {
        try
        {
            _logger.Log("");
            _logger.Log("==========================================");
            _logger.Log("USER ACTION: Search for SECUTEST Device");
            _logger.Log("==========================================");
            // Cleared before searching, so the previous device text is not shown during a new
            // search.
            DevicePortText = "";
            StatusText = "Suche die Schnittstelle.";
            IsStatusVisible = true;
            // Raising IsSearching disables the SII read command until the finally block resets it.
            IsSearching = true;

            _logger.Log("=== DEVICE SEARCH STARTED ===");
            _logger.Log($"Button pressed at: {DateTime.Now:HH:mm:ss.fff}");
            _logger.Log($"IsSearching set to: {IsSearching}");
            _logger.Log($"StatusText set to: '{StatusText}'");

            _logger.Log("Calling FindDeviceAsync...");
            _logger.Log($"Calling FindDeviceAsync at: {DateTime.Now:HH:mm:ss.fff}");

            // These wall-clock timings are used only in the log lines below.
            var findStartTime = DateTime.Now;
            _connectedDevice = await _serialPortService.FindDeviceAsync();
            var findDuration = DateTime.Now - findStartTime;

            _logger.Log($"FindDeviceAsync completed at: {DateTime.Now:HH:mm:ss.fff}");
            _logger.Log($"FindDeviceAsync duration: {findDuration.TotalMilliseconds}ms");

            // A returned object with IsConnected false is handled exactly like null.
            if (_connectedDevice != null && _connectedDevice.IsConnected)
            {
                _logger.Log($"✓ Device found!");
                _logger.Log($"  Port: {_connectedDevice.PortName}");
                _logger.Log($"  Model: {_connectedDevice.ModelName}");
                _logger.Log($"  Serial: {_connectedDevice.SerialNumber}");
                _logger.Log($"  DisplayText: {_connectedDevice.DisplayText}");
                _logger.Log($"  PortName: '{_connectedDevice.PortName}'");
                _logger.Log($"  SerialNumber: '{_connectedDevice.SerialNumber}'");
                _logger.Log($"  ModelName: '{_connectedDevice.ModelName}'");
                _logger.Log($"  FirmwareVersion: '{_connectedDevice.FirmwareVersion}'");

                DevicePortText = $"{_connectedDevice.ModelName}  Seriennummer: {_connectedDevice.SerialNumber}  Firmware: {_connectedDevice.FirmwareVersion}";
                IsDeviceConnected = true;

                _logger.Log($"--- Determining device type ---");

                // Uppercasing makes the substring tests case-insensitive. A null model name
                // becomes empty and falls through to the last branch.
                var modelName = _connectedDevice.ModelName?.ToUpper() ?? "";
                _logger.Log($"Determining device type from model: '{modelName}'");
                _logger.Log($"ModelName for comparison: '{modelName}'");

                // Order matters here. The SII tests run first, so a name containing both, such as
                // 'X SIII ST', counts as SII/SIII. The ST test matches anywhere in the name, so a
                // name like 'TESTER' lands in the second branch.
                if (modelName.Contains("SII") || modelName.Contains("SIII") ||
                    modelName.Contains("S II") || modelName.Contains("S III"))
                {
                    _logger.Log("Device type: SII/SIII");
                    IsSTDeviceConnected = false;
                    IsSIIDeviceConnected = true;
                    _logger.Log($"Device identified as: SII/SIII (Legacy device)");
                    _logger.Log($"IsSTDeviceConnected set to: {IsSTDeviceConnected}");
                    _logger.Log($"IsSIIDeviceConnected set to: {IsSIIDeviceConnected}");
                }
                else if (modelName.Contains("S4") || modelName.Contains("S5") ||
                         modelName.Contains("ST") || modelName.Contains("SECULIFE"))
                {
                    _logger.Log("Device type: S4/S5/ST/SECULIFE");
                    IsSTDeviceConnected = true;
                    IsSIIDeviceConnected = false;
                    _logger.Log($"Device identified as: S4/S5/ST/SECULIFE (Modern device)");
                    _logger.Log($"IsSTDeviceConnected set to: {IsSTDeviceConnected}");
                    _logger.Log($"IsSIIDeviceConnected set to: {IsSIIDeviceConnected}");
                }
                else
                {
                    // A name matching none of the substrings, for example 'ABC 100', is treated
                    // like SII/SIII, which makes the external-program read available.
                    _logger.Log("Device type: Unknown (assuming SII/SIII)");
                    IsSTDeviceConnected = false;
                    IsSIIDeviceConnected = true;
                    _logger.Log($"IsSTDeviceConnected set to: {IsSTDeviceConnected}");
                    _logger.Log($"IsSIIDeviceConnected set to: {IsSIIDeviceConnected}");
                }

                StatusText = "";
                IsStatusVisible = false;

                _logger.Log($"DevicePortText updated to: '{DevicePortText}'");
                _logger.Log($"IsDeviceConnected: {IsDeviceConnected}");

                // Only LastDeviceSerialNumber is changed on the settings object before it is saved
                // back.
                var settings = _configurationService.GetSettings();
                settings.LastDeviceSerialNumber = _connectedDevice.SerialNumber;
                await _configurationService.SaveSettingsAsync(settings);

                _logger.Log($"✓ Device search completed successfully");
                _logger.Log($"=== DEVICE SEARCH COMPLETED SUCCESSFULLY ===");
            }
            else
            {
                _logger.Log($"❌ No device found");
                _logger.Log($"Device NOT found (deviceInfo is null)");

                // Every device flag is reset, so neither read type stays enabled from an earlier
                // search.
                DevicePortText = string.Empty;
                IsDeviceConnected = false;
                IsSTDeviceConnected = false;
                IsSIIDeviceConnected = false;
                // This text is set before the alert and is cleared by the finally block once the
                // alert closes, so it shows only while the alert is open.
                StatusText = "Kein Gerät gefunden";

                await Shell.Current.DisplayAlert("Fehler", "Kein kompatibles Secutest-Gerät gefunden.", "OK");
            }
        }
        catch (Exception ex)
        {
            // Any failure ends here, whether from FindDeviceAsync or from saving settings. It is
            // logged with its inner message and reported in an alert, and the device flags are not
            // reset in this block.
            _logger.LogError("Error during device search", ex);
            _logger.Log($"Exception Type: {ex.GetType().Name}");
            _logger.Log($"Exception Message: {ex.Message}");
            if (ex.InnerException != null)
            {
                _logger.Log($"Inner Exception: {ex.InnerException.Message}");
            }

            StatusText = $"Fehler: {ex.Message}";
            await Shell.Current.DisplayAlert("Fehler", $"Fehler bei der Gerätesuche: {ex.Message}", "OK");
        }
        finally
        {
            IsSearching = false;
            _logger.Log($"IsSearching reset to: {IsSearching}");
            _logger.Log($"Search operation ended at: {DateTime.Now:HH:mm:ss.fff}");
            StatusText = "";
            IsStatusVisible = false;
            // Saving the log has its own try, so a failure there is only logged and never escapes
            // the command.
            try
            {
                var logPath = await _logger.SaveToDownloadsAsync();
                _logger.Log($"Log auto-saved to: {logPath}");
            }
            catch (Exception logEx)
            {
                _logger.Log($"Failed to auto-save log: {logEx.Message}");
            }
        }
    }

    /// <summary>
    /// Reads the tester's memory over the serial port and turns it into two zip archives in the app
    /// data directory. Without a connected device it first runs a search. It then opens the port,
    /// feeds progress and status events into the status line, and closes the port. For non-empty
    /// data it writes, copies and zips the file before marking the data as read from the tester.
    /// </summary>
    [RelayCommand(CanExecute = nameof(CanReadSecutestST))]
    private async Task ReadSecutestSTAsync()
    {
        try
        {
            _logger.Log($"=== MEMORY READ STARTED (S4/S5/ST) ===");
            _logger.Log($"Read initiated at: {DateTime.Now:HH:mm:ss.fff}");
            _logger.Log($"IsDeviceConnected: {IsDeviceConnected}");
            _logger.Log($"IsSTDeviceConnected: {IsSTDeviceConnected}");

            // SearchSecutestAsync reports its own failure. When the auto-search finds nothing, two
            // alerts therefore appear: the search's alert and the one below.
            if (_connectedDevice == null || !_connectedDevice.IsConnected)
            {
                _logger.Log("Device not connected, initiating auto-search...");

                await SearchSecutestAsync();

                _logger.Log($"Auto-search completed. IsDeviceConnected: {IsDeviceConnected}");

                // After an auto-search, waits five seconds before checking the device again and
                // opening the port.
                await Task.Delay(5000);
            }

            if (_connectedDevice == null || !_connectedDevice.IsConnected)
            {
                _logger.Log("Auto-search failed, returning from ReadSecutestSTAsync");
                await Shell.Current.DisplayAlert("Fehler", "Kein Gerät gefunden", "OK");
                return;
            }

            StatusText = "Port wird geöffnet...";
            IsStatusVisible = true;
            // The port name comes from the search result. If OpenPortAsync returns false, the
            // command ends with an alert and no read takes place.
            var portName = _connectedDevice.PortName;
            _logger.Log($"Opening port at: {DateTime.Now:HH:mm:ss.fff}");
            var openStartTime = DateTime.Now;
            if (!await _serialPortService.OpenPortAsync(portName))
            {
                await Shell.Current.DisplayAlert("Fehler", $"Port {portName} konnte nicht geöffnet werden", "OK");
                return;
            }
            var openDuration = DateTime.Now - openStartTime;
            _logger.Log($"Port opened successfully at: {DateTime.Now:HH:mm:ss.fff}");
            _logger.Log($"Port open duration: {openDuration.TotalMilliseconds}ms");

            StatusText = "Der Secutestspeicher wird gelesen...";

            _logger.Log($"Starting database read at: {DateTime.Now:HH:mm:ss.fff}");
            _logger.Log("Calling _serialPortService.ReadDatabaseAsync()...");

            var readStartTime = DateTime.Now;

            // These locals are captured by the local handlers below; updateRecordCount keeps the
            // latest count sent by ReadProgressChanged.
            int currentRecordCount = 0;
            int elapsedSeconds = 0;

            void updateRecordCount(int recordCount)
            {
                currentRecordCount = recordCount;
            }

            // Each status event is logged at once, and the UI update is posted with
            // BeginInvokeOnMainThread. This lets a handler raised on any thread set the bound
            // properties.
            void updateStatus(string msg)
            {
                _logger.Log(msg);
                MainThread.BeginInvokeOnMainThread(() =>
                {
                    StatusText = msg;
                    IsStatusVisible = true;
                });
            }

            // Subscribed just before the read and removed in the finally below. Each read
            // therefore adds and removes exactly one pair of handlers, even when ReadDatabaseAsync
            // throws.
            _serialPortService.ReadProgressChanged += updateRecordCount;
            _serialPortService.ReadStatusChanged += updateStatus;

            // Ticks every 1000 ms and counts elapsed seconds while the read runs. It is stopped
            // and disposed together with the handler removal.
            var elapsedTimer = new System.Timers.Timer(1000);
            elapsedTimer.Elapsed += (s, e) => { elapsedSeconds++; };
            elapsedTimer.Start();

            List<string>? dataLines;
            try
            {
                dataLines = await _serialPortService.ReadDatabaseAsync();
                _logger.Log($"✓ ReadDatabaseAsync returned successfully");
            }
            catch (Exception exDb)
            {
                // Logs the exception details, closes the port and rethrows. The outer catch then
                // shows the alert, after the finally block has removed the handlers.
                _logger.Log($"❌ ReadDatabaseAsync EXCEPTION: {exDb.GetType().Name}");
                _logger.Log($"Exception message: {exDb.Message}");
                _logger.Log($"Stack trace: {exDb.StackTrace}");
                await _serialPortService.ClosePortAsync();
                throw;
            }
            finally
            {
                _logger.Log("Stopping progress updates...");
                _serialPortService.ReadProgressChanged -= updateRecordCount;
                _serialPortService.ReadStatusChanged -= updateStatus;
                elapsedTimer.Stop();
                elapsedTimer.Dispose();
                _logger.Log("Progress updates stopped");
            }

            var totalDuration = DateTime.Now - readStartTime;

            // Counts records by tag. The lines are joined, four opening tags are tried in turn
            // without regard to case, and the first non-zero count is kept. A tag must be followed
            // by a space or '>', so '<Device id=1>' matches but '<Devices>' does not. For example,
            // data with no DEVICE tags and 12 '<Appliance>' tags gives 12, and the last two
            // patterns are skipped. Null or empty data leaves both counts at 0.
            int recordCount = 0;
            int totalBytes = 0;
            if (dataLines != null && dataLines.Count > 0)
            {
                var fullData = string.Join("", dataLines);
                totalBytes = fullData.Length;
                recordCount = System.Text.RegularExpressions.Regex.Matches(fullData, @"<DEVICE[ >]", System.Text.RegularExpressions.RegexOptions.IgnoreCase).Count;
                if (recordCount == 0)
                    recordCount = System.Text.RegularExpressions.Regex.Matches(fullData, @"<Appliance[ >]", System.Text.RegularExpressions.RegexOptions.IgnoreCase).Count;
                if (recordCount == 0)
                    recordCount = System.Text.RegularExpressions.Regex.Matches(fullData, @"<TestResult[ >]", System.Text.RegularExpressions.RegexOptions.IgnoreCase).Count;
                if (recordCount == 0)
                    recordCount = System.Text.RegularExpressions.Regex.Matches(fullData, @"<Equipment[ >]", System.Text.RegularExpressions.RegexOptions.IgnoreCase).Count;
            }
            _logger.Log($"Records found: {recordCount}");
            _logger.Log($"Total data size: {totalBytes} bytes");

            // For example, 12 records read in 8.456 s show '12 Datensätze gelesen (8.5s)'. F1
            // rounds to one decimal, and the decimal separator follows the current culture.
            StatusText = $"{recordCount} Datensätze gelesen ({totalDuration.TotalSeconds:F1}s)";

            _logger.Log($"ReadDatabaseAsync completed at: {DateTime.Now:HH:mm:ss.fff}");
            _logger.Log($"Database read duration: {totalDuration.TotalMilliseconds}ms");

            // Only the start and end of the data go to the log. For 1200 characters, the first 500
            // are characters 0–499 and the last 500 are 700–1199. Data of 500 characters or fewer
            // is logged whole, twice.
            if (dataLines != null && dataLines.Count > 0)
            {
                string fullData = string.Join("", dataLines);
                _logger.Log($"Data first 500 chars: {(fullData.Length > 500 ? fullData.Substring(0, 500) : fullData)}");
                _logger.Log($"Data last 500 chars: {(fullData.Length > 500 ? fullData.Substring(fullData.Length - 500) : fullData)}");
            }
            else
            {
                _logger.Log($"WARNING: Data is NULL or empty!");
            }

            _logger.Log($"Closing port at: {DateTime.Now:HH:mm:ss.fff}");
            // The port is closed before the data check, so it is also closed when the device
            // returned nothing.
            await _serialPortService.ClosePortAsync();
            _logger.Log($"Port closed successfully");

            if (dataLines == null || dataLines.Count == 0)
            {
                _logger.Log($"ERROR: Data is null or empty!");
                await Shell.Current.DisplayAlert("Fehler", "Keine Daten vom Secutest", "OK");
                StatusText = "";
                IsStatusVisible = false;
                return;
            }

            _logger.Log($"Data validation passed, proceeding to file operations");

            // The joined data is written once as Secufile.secu in the app data directory. It is
            // copied into the SecuFile and SecuFile_sync subfolders, each copy is zipped alone,
            // and the top-level file is deleted last. The deletion must stay after both copies
            // because both read from that file.
            var dataDir = _fileService.GetAppDataDirectory();
            _logger.Log($"Saving data to Secufile.secu in: {dataDir}");
            var secuFilePath = Path.Combine(dataDir, "Secufile.secu");
            _logger.Log($"Full file path: {secuFilePath}");

            // Lines are joined without separators, the same way as for counting above.
            string serialData = string.Join("", dataLines);
            await _fileService.WriteTextAsync(secuFilePath, serialData);
            _logger.Log($"File saved successfully: Secufile.secu ({serialData.Length} bytes)");

            var secuFileDir = Path.Combine(dataDir, "SecuFile");
            if (!_fileService.DirectoryExists(secuFileDir))
            {
                Directory.CreateDirectory(secuFileDir);
            }
            await _fileService.CopyFileAsync(secuFilePath, Path.Combine(secuFileDir, "Secufile.secu"), overwrite: true);

            // Any existing zip is deleted first, so each read builds its archive from only the new
            // entry.
            var zipPath = Path.Combine(dataDir, "SecuFile.zip");
            if (_fileService.FileExists(zipPath))
            {
                await _fileService.DeleteFileAsync(zipPath);
            }
            await _fileService.CreateZipArchiveAsync(zipPath, new[] { (Path.Combine(secuFileDir, "Secufile.secu"), "Secufile.secu") });

            var secuFileSyncDir = Path.Combine(dataDir, "SecuFile_sync");
            if (!_fileService.DirectoryExists(secuFileSyncDir))
            {
                Directory.CreateDirectory(secuFileSyncDir);
            }
            // The sync copy has its own name, Secufile_sync.secu, which is also its entry name
            // inside SecuFile_sync.zip.
            await _fileService.CopyFileAsync(secuFilePath, Path.Combine(secuFileSyncDir, "Secufile_sync.secu"), overwrite: true);

            var syncZipPath = Path.Combine(dataDir, "SecuFile_sync.zip");
            if (_fileService.FileExists(syncZipPath))
            {
                await _fileService.DeleteFileAsync(syncZipPath);
            }
            await _fileService.CreateZipArchiveAsync(syncZipPath, new[] { (Path.Combine(secuFileSyncDir, "Secufile_sync.secu"), "Secufile_sync.secu") });

            await _fileService.DeleteFileAsync(secuFilePath);

            // The first zip, not the sync zip, becomes _dataFilePath. _dataIsFromST is set before
            // IsDataRead, so the can-execute re-query raised by IsDataRead already sees it and can
            // enable Sync; when an external-program read already set IsDataRead, no change is
            // raised, so Sync is re-queried here.
            _dataFilePath = zipPath;
            _dataIsFromST = true;
            IsDataRead = true;
            SyncCommand.NotifyCanExecuteChanged();
            IsSyncButtonVisible = true;
            StatusText = "";
            IsStatusVisible = false;

            await Shell.Current.DisplayAlert("Secutest Speicher gelesen!", "'Daten => Portal' oder 'Daten => Portal => Secutest'\r\nSchaltfläche betätigen", "OK");
        }
        catch (Exception ex)
        {
            // Errors from the search, port, read or file steps end here. They are logged with
            // their stack trace and shown in an alert, and IsDataRead keeps its previous value.
            _logger.LogError("Error in ReadSecutestSTAsync", ex);
            _logger.Log($"Exception Type: {ex.GetType().Name}");
            _logger.Log($"Exception occurred at: {DateTime.Now:HH:mm:ss.fff}");
            _logger.Log($"Stack Trace: {ex.StackTrace}");
            StatusText = $"Fehler: {ex.Message}";
            await Shell.Current.DisplayAlert("Fehler", $"Fehler beim Lesen der Daten: {ex.Message}", "OK");
        }
        finally
        {
            StatusText = "";
            IsStatusVisible = false;
            _logger.Log($"=== MEMORY READ COMPLETED ===");
            // Saves the log and copies it into C:\temp only when that folder already exists; this
            // path never creates the folder. Any failure is only logged.
            try
            {
                var logPath = await _logger.SaveToDownloadsAsync();
                _logger.Log($"Log auto-saved to: {logPath}");
                var tempPath = @"C:\temp";
                if (System.IO.Directory.Exists(tempPath))
                {
                    var logFileName = System.IO.Path.GetFileName(logPath);
                    var tempLogPath = System.IO.Path.Combine(tempPath, logFileName);
                    System.IO.File.Copy(logPath, tempLogPath, true);
                    _logger.Log($"Log also copied to: {tempLogPath}");
                }
            }
            catch (Exception logEx)
            {
                _logger.Log($"Failed to auto-save log: {logEx.Message}");
            }
        }
    }

    private bool CanReadSecutestST()
    {
        return !IsSearching;
    }

    /// <summary>
    /// Windows-only read through an external program kept in a Pcdocw folder next to the app. It
    /// deletes any old PsFile.ps and starts the program with the output path as its argument. It
    /// then polls for the file instead of waiting for the process. As soon as the file exists, the
    /// data is marked as read but not from the tester.
    /// </summary>
    [RelayCommand(CanExecute = nameof(CanReadSecutestSII))]
    private async Task ReadSecutestSIIAsync()
    {
        try
        {
            // Also checked at run time, apart from button visibility, so a call on another
            // platform ends with an alert.
            if (DeviceInfo.Platform != DevicePlatform.WinUI)
            {
                await Shell.Current.DisplayAlert("Fehler", "Diese Funktion ist nur unter Windows verfügbar.", "OK");
                return;
            }

            StatusText = "Secutest SII/SIII Daten => PC (PCDOCW)";
            IsStatusVisible = true;

            var dataDirectory = _fileService.GetAppDataDirectory();
            var psFilePath = Path.Combine(dataDirectory, "PsFile.ps");

            // The old file must be removed because the poll below only tests whether the file
            // exists. A leftover PsFile.ps would pass the very first check as new output.
            if (_fileService.FileExists(psFilePath))
            {
                await _fileService.DeleteFileAsync(psFilePath);
            }

            // The DemoMode setting picks one of two argument prefixes. Both are followed by the
            // full PsFile.ps path.
            var isDemoMode = _configurationService.GetSettings().DemoMode;
            var arguments = isDemoMode ? $"/4r{psFilePath}" : $"/2r{psFilePath}";

            // The path is resolved against the app's base directory, so the program must sit in a
            // Pcdocw folder beside the app.
            var pcdocwPath = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "Pcdocw", "PCDOCW.exe");

            if (!File.Exists(pcdocwPath))
            {
                await Shell.Current.DisplayAlert("Fehler", $"PCDOCW.exe nicht gefunden.\nErwarteter Pfad: {pcdocwPath}", "OK");
                StatusText = "";
                IsStatusVisible = false;
                return;
            }

            // UseShellExecute true starts the program through the shell, with the program's own
            // folder as its working directory.
            var processInfo = new System.Diagnostics.ProcessStartInfo
            {
                FileName = pcdocwPath,
                Arguments = arguments,
                WorkingDirectory = Path.GetDirectoryName(pcdocwPath),
                UseShellExecute = true,
                WindowStyle = System.Diagnostics.ProcessWindowStyle.Normal
            };

            using var process = System.Diagnostics.Process.Start(processInfo);

            if (process != null)
            {
                // Polls up to 60 times at 2 s intervals, about 120 s in all, matching the
                // two-minute message below. The process is never awaited, so the program may keep
                // running after the file appears or after the timeout.
                for (int waitCount = 0; waitCount < 60; waitCount++)
                {
                    await Task.Delay(2000);
                    if (_fileService.FileExists(psFilePath))
                    {
                        _dataIsFromST = false;
                        _dataFilePath = psFilePath;
                        IsDataRead = true;
                        IsSyncButtonVisible = false;
                        StatusText = "";
                        IsStatusVisible = false;

                        await Shell.Current.DisplayAlert(
                            "Secutest gelesen",
                            "Betätigen Sie die 'Daten => Portal'-Taste, um die Daten in das Portal zu laden",
                            "OK");
                        break;
                    }
                }

                // Checked again after the loop. If the file appeared, the loop already broke after
                // the success alert and this check passes; otherwise all 60 checks failed.
                if (!_fileService.FileExists(psFilePath))
                {
                    await Shell.Current.DisplayAlert("Fehler", "PsFile.ps wurde nicht erstellt (Timeout nach 2 Minuten)", "OK");
                }
            }
            else
            {
                await Shell.Current.DisplayAlert("Fehler", "PCDOCW.exe konnte nicht gestartet werden.", "OK");
            }
        }
        catch (Exception ex)
        {
            // Any exception, including a failed process start, is shown in an alert, and the
            // finally block then clears the status line.
            StatusText = $"Fehler: {ex.Message}";
            await Shell.Current.DisplayAlert("Fehler", $"Fehler beim Aufruf von PCDOCW: {ex.Message}", "OK");
        }
        finally
        {
            StatusText = "";
            IsStatusVisible = false;
        }
    }

    /// <summary>
    /// All three conditions must hold: a device classified as SII/SIII, no search running, and the
    /// WinUI platform.
    /// </summary>
    private bool CanReadSecutestSII()
    {
        return IsSIIDeviceConnected && !IsSearching && IsSecutestSIIButtonVisible;
    }

    /// <summary>
    /// Saves the log on demand, then copies it to C:\temp and creates that folder if it is missing.
    /// </summary>
    [RelayCommand]
    private async Task SaveDebugLogAsync()
    {
        try
        {
            _logger.Log("=== MANUAL LOG SAVE REQUESTED ===");
            _logger.Log($"Save initiated at: {DateTime.Now:HH:mm:ss.fff}");

            var logPath = await _logger.SaveToDownloadsAsync();

            _logger.Log($"Log saved to: {logPath}");

            // Inner try: a failed copy to C:\temp still counts as a saved log, and its alert names
            // only the downloads file. Only a failure of the first save reaches the outer catch.
            try
            {
                var tempPath = @"C:\temp";
                if (!System.IO.Directory.Exists(tempPath))
                {
                    _logger.Log($"Creating directory: {tempPath}");
                    System.IO.Directory.CreateDirectory(tempPath);
                }
                var logFileName = System.IO.Path.GetFileName(logPath);
                var tempLogPath = System.IO.Path.Combine(tempPath, logFileName);
                System.IO.File.Copy(logPath, tempLogPath, true);
                _logger.Log($"Log also copied to: {tempLogPath}");
                await Shell.Current.DisplayAlert("Erfolg", $"Log gespeichert:\n\nDownloads: {System.IO.Path.GetFileName(logPath)}\nC:\\temp: {logFileName}", "OK");
            }
            catch (Exception tempEx)
            {
                _logger.Log($"Could not save to C:\\temp: {tempEx.Message}");
                await Shell.Current.DisplayAlert("Log gespeichert", $"Datei: {System.IO.Path.GetFileName(logPath)}\n\nOrt: Downloads-Ordner", "OK");
            }
        }
        catch (Exception ex)
        {
            _logger.LogError("Error saving debug log", ex);
            await Shell.Current.DisplayAlert("Fehler", $"Fehler beim Speichern des Logs: {ex.Message}", "OK");
        }
    }

    /// <summary>
    /// Stores a sync mode chosen by where the data came from, then navigates to the login page.
    /// ExportOnly is used after a direct tester read and PsFileSync after PsFile.ps output. Runs
    /// only when IsDataRead is true.
    /// </summary>
    [RelayCommand(CanExecute = nameof(CanExport))]
    private async Task ExportAsync()
    {
        try
        {
            var settings = _configurationService.GetSettings();

            if (_dataIsFromST)
            {
                settings.CurrentSyncMode = SyncMode.ExportOnly;
            }
            else
            {
                settings.CurrentSyncMode = SyncMode.PsFileSync;
            }

            // The mode is saved before navigation. If saving throws, no navigation happens and the
            // alert is shown instead.
            await _configurationService.SaveSettingsAsync(settings);
            // The relative route 'LoginPage' pushes onto the current navigation stack, unlike the
            // absolute '//LoginPage' used by PcdocAccessAsync.
            await Shell.Current.GoToAsync("LoginPage");
        }
        catch (Exception ex)
        {
            await Shell.Current.DisplayAlert("Fehler", $"Fehler beim Export: {ex.Message}", "OK");
        }
    }

    private bool CanExport()
    {
        return IsDataRead;
    }

    [RelayCommand(CanExecute = nameof(CanSync))]
    private async Task SyncAsync()
    {
        try
        {
            var settings = _configurationService.GetSettings();
            // Sync always stores SyncMode.Sync; CanSync already limits this command to data from a
            // direct tester read.
            settings.CurrentSyncMode = SyncMode.Sync;

            await _configurationService.SaveSettingsAsync(settings);
            // The read closed the port; the login page writes the portal's data to the tester over
            // it again.
            await _serialPortService.OpenPortAsync(_connectedDevice!.PortName);
            await Shell.Current.GoToAsync("LoginPage");
        }
        catch (Exception ex)
        {
            await Shell.Current.DisplayAlert("Fehler", $"Fehler beim Sync: {ex.Message}", "OK");
        }
    }

    /// <summary>
    /// Sync needs data from a direct tester read. After an external-program read CanSync is false
    /// even though IsDataRead is true.
    /// </summary>
    private bool CanSync()
    {
        return IsDataRead && _dataIsFromST;
    }

    /// <summary>
    /// Imports a local database file. The user picks an .mdb file, whose name must be pcadata.mdb
    /// in any letter case. It is copied into the app data directory and zipped as Pcadata.zip, then
    /// the PcDataUpload mode is stored before navigating. IsDataRead and the device state are left
    /// unchanged.
    /// </summary>
    [RelayCommand]
    private async Task PcdocAccessAsync()
    {
        try
        {
            StatusText = "PC.doc-Access => Daten";
            IsStatusVisible = true;

            var filePath = await _fileService.PickFileAsync("PC.doc-Access Datenbank auswählen", new[] { "mdb" });

            // A null or empty path ends the command with the status text 'Abgebrochen'.
            if (string.IsNullOrEmpty(filePath))
            {
                StatusText = "Abgebrochen";
                return;
            }

            var fileName = Path.GetFileName(filePath);
            // For example, 'PCADATA.MDB' passes and 'pcadata_old.mdb' is rejected.
            if (!fileName.Equals("pcadata.mdb", StringComparison.OrdinalIgnoreCase))
            {
                await Shell.Current.DisplayAlert("Fehler", "Bitte wählen Sie die Datei 'pcadata.mdb' aus.", "OK");
                return;
            }

            var dataDir = _fileService.GetAppDataDirectory();
            var destPath = Path.Combine(dataDir, "pcadata.mdb");

            // Overwrite is true, so a new import replaces the copy left by an earlier one.
            await _fileService.CopyFileAsync(filePath, destPath, true);

            var zipPath = Path.Combine(dataDir, "Pcadata.zip");
            await _fileService.CreateZipArchiveAsync(zipPath, new[] { (destPath, "pcadata.mdb") });

            var settings = _configurationService.GetSettings();
            settings.CurrentSyncMode = SyncMode.PcDataUpload;
            await _configurationService.SaveSettingsAsync(settings);

            StatusText = "Daten bereit zum Upload";
            // The absolute route '//LoginPage' replaces the navigation stack instead of pushing
            // onto it.
            await Shell.Current.GoToAsync("//LoginPage");
        }
        catch (Exception ex)
        {
            StatusText = $"Fehler: {ex.Message}";
            await Shell.Current.DisplayAlert("Fehler", $"Fehler beim PC.doc-Access Import: {ex.Message}", "OK");
        }
    }

    [RelayCommand]
    private async Task OpenPortalAsync()
    {
        try
        {
            // SystemPreferred lets the platform choose between an in-app browser and the system
            // browser.
            await Browser.OpenAsync(PortalUrl, BrowserLaunchMode.SystemPreferred);
        }
        catch (Exception ex)
        {
            await Shell.Current.DisplayAlert("Fehler", $"Fehler beim Öffnen des Portals: {ex.Message}", "OK");
        }
    }

    [RelayCommand]
    private async Task ExitAsync()
    {
        // The serial port is closed only if it is open. Quit is skipped when Application.Current
        // is null.
        if (_serialPortService.IsPortOpen)
        {
            await _serialPortService.ClosePortAsync();
        }

        Application.Current?.Quit();
    }
}
