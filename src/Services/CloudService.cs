/*
 * Talks to the portal's HTTP service through one shared HttpClient with its own cookie container,
 * plus short-lived clients for upload and status polling. A session starts with TestServiceAsync,
 * which expires the stored cookies and keeps the first Set-Cookie value in _sessionCookie; login
 * and registration call it first, and later requests attach that string as an explicit Cookie
 * header. ExportDataAsync and SyncDataAsync log in only when not already logged in, then upload
 * and poll the status every two seconds. Sync then downloads a result archive, extracts it through
 * IFileService, collects its non-empty lines and can write them to a serial device. Apart from
 * TestServiceAsync, which returns false, every method catches exceptions and returns a failed
 * CloudOperationResult with a German message instead of throwing.
 */
using System.IO.Compression;
using System.Net;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Text;
using PC.doc_Connect_Maui.Models;
using PC.doc_Connect_Maui.Services;

namespace PC.doc_Connect_Maui.Services;

/// <summary>
/// Service for Portal cloud integration
/// </summary>
public class CloudService : ICloudService
{
    /// <summary>
    /// Shared client whose handler uses _cookieContainer and follows redirects; UploadFileAsync
    /// copies its 10-minute timeout to its own client.
    /// </summary>
    private readonly HttpClient _httpClient;
    private readonly IFileService _fileService;
    /// <summary>
    /// Cookie store of the shared handler, kept for the lifetime of the service; TestServiceAsync
    /// expires every cookie in it to start a new session.
    /// </summary>
    private readonly CookieContainer _cookieContainer;
    /// <summary>
    /// Raw first Set-Cookie value from the last TestServiceAsync or login; while empty, no Cookie
    /// header is added to outgoing requests. LogoutAsync resets it.
    /// </summary>
    private string _sessionCookie = string.Empty;
    /// <summary>
    /// Becomes true only at the end of a successful LoginAsync and is reset by every login attempt
    /// and by LogoutAsync; ExportDataAsync and SyncDataAsync skip login while it is true.
    /// </summary>
    private bool _isLoggedIn;

    /// <summary>
    /// Base address for request URLs, overwritten by LoginAsync with the credentials' URL. Upload
    /// and status calls strip one trailing slash before appending a path; the other calls
    /// concatenate directly.
    /// </summary>
    public string PortalUrl { get; set; } = "https://portal.valvivia.de";
    public bool IsLoggedIn => _isLoggedIn;
    /// <summary>
    /// Optional sink for German progress text; every call site uses ?. so a null callback is simply
    /// skipped.
    /// </summary>
    public Action<string>? ProgressCallback { get; set; }

    /// <summary>
    /// The handler is built once, so cookies stored by the shared client persist across all calls
    /// made through _httpClient.
    /// </summary>
    public CloudService(IFileService fileService)
    {
        _fileService = fileService;
        _cookieContainer = new CookieContainer();
        
        var handler = new HttpClientHandler
        {
            CookieContainer = _cookieContainer,
            UseCookies = true,
            AllowAutoRedirect = true
        };

        _httpClient = new HttpClient(handler)
        {
            Timeout = TimeSpan.FromMinutes(10)
        };
        
        // Both entries are appended to the User-Agent header; TryParseAdd returns false instead of
        // throwing for a value it cannot parse.
        _httpClient.DefaultRequestHeaders.UserAgent.TryParseAdd("ie");
        _httpClient.DefaultRequestHeaders.UserAgent.TryParseAdd("Mozilla/5.0 (compatible; MSIE 10.0; Windows NT 6.2; WOW64; Trident/6.0)");
    }

    /// <summary>
    /// Resets the session cookie state, then sends a GET to the service root; any success status
    /// counts as reachable. It does not change _isLoggedIn or PortalUrl.
    /// </summary>
    public async Task<bool> TestServiceAsync(string portalUrl)
    {
        try
        {
            // Clear existing cookies to ensure fresh session
            _sessionCookie = string.Empty;
            
            // Clear all cookies from container
            foreach (Cookie cookie in _cookieContainer.GetAllCookies())
            {
                // Expiring the cookies instead of replacing the container keeps the handler's
                // reference valid; expired cookies are no longer sent.
                cookie.Expired = true;
            }

            var url = $"{portalUrl}/ValviViaService/ValviViaService";
            var response = await _httpClient.GetAsync(url);

            if (response.IsSuccessStatusCode)
            {
                // Extrahiere Cookie aus Response
                if (response.Headers.TryGetValues("Set-Cookie", out var cookies))
                {
                    // Only the first Set-Cookie value is kept, verbatim; if none is sent,
                    // _sessionCookie stays empty from the reset above.
                    _sessionCookie = cookies.FirstOrDefault() ?? string.Empty;
                }
                
                return true;
            }

            return false;
        }
        catch (Exception)
        {
            // Network errors, timeouts and malformed URLs all report as unreachable.
            return false;
        }
    }

    public async Task<CloudOperationResult<UserCredentials>> LoginAsync(UserCredentials credentials)
    {
        try
        {
            // WICHTIG: Setze IsLoggedIn immer zuerst auf false
            _isLoggedIn = false;
                
            // _isLoggedIn was reset just above, so every early return below leaves the service
            // logged out.
            ProgressCallback?.Invoke("Einloggen im Portal...");

            if (!credentials.HasRequiredFields())
            {
                return CloudOperationResult<UserCredentials>.Failed("E-Mail und Passwort sind erforderlich");
            }

            // PortalUrl is switched before the reachability test, so later calls target this
            // portal even when the login fails.
            PortalUrl = credentials.PortalUrl;

            // Test service availability
            if (!await TestServiceAsync(PortalUrl))
            {
                _isLoggedIn = false;
                return CloudOperationResult<UserCredentials>.Failed("Portal ist nicht erreichbar");
            }

            // The header value is the raw "email:password" text with no scheme prefix, which is
            // why TryAddWithoutValidation is used; the same string becomes SessionToken on
            // success.
            var authValue = $"{credentials.Email}:{credentials.Password}";
            var url = $"{PortalUrl}/ValviViaService/Login";

            using var request = new HttpRequestMessage(HttpMethod.Get, url);
            // WICHTIG: Authorization-Header direkt über TryAddWithoutValidation setzen, um Validierungsfehler zu vermeiden
            request.Headers.TryAddWithoutValidation("Authorization", authValue);
            
            if (!string.IsNullOrEmpty(_sessionCookie))
            {
                request.Headers.Add("Cookie", _sessionCookie);
            }

            // Sent through the shared client, so the container's cookies and the user-agent
            // entries also apply.
            var response = await _httpClient.SendAsync(request);

            if (!response.IsSuccessStatusCode)
            {
                _isLoggedIn = false;
                return CloudOperationResult<UserCredentials>.Failed($"Login fehlgeschlagen: {response.StatusCode}");
            }

            // Extrahiere Cookie aus Response
            if (response.Headers.TryGetValues("Set-Cookie", out var cookies))
            {
                // The cookie is replaced only when the login response brings a non-empty one;
                // otherwise the value from TestServiceAsync stays in use.
                var cookieValue = cookies.FirstOrDefault();
                if (!string.IsNullOrEmpty(cookieValue))
                {
                    _sessionCookie = cookieValue;
                }
            }

            // A 2xx status is not enough: the body must be non-blank and must not contain "Error"
            // in any casing, so "LoginError" fails while "OK" succeeds.
            var content = await response.Content.ReadAsStringAsync();
            
            // WICHTIG: Prüfe ob Login erfolgreich war (darf nicht "Error" oder leer sein)
            if (string.IsNullOrWhiteSpace(content) || content.Contains("Error", StringComparison.OrdinalIgnoreCase))
            {
                _isLoggedIn = false;
                return CloudOperationResult<UserCredentials>.Failed("Ungültige Anmeldedaten");
            }

            // The only place that sets _isLoggedIn to true; the caller's credentials object is
            // updated in place and returned.
            _isLoggedIn = true;
            credentials.IsValid = true;
            credentials.SessionToken = authValue;
            
            ProgressCallback?.Invoke("Login erfolgreich");
            return CloudOperationResult<UserCredentials>.Successful(credentials);
        }
        catch (Exception ex)
        {
            _isLoggedIn = false;
            return CloudOperationResult<UserCredentials>.Failed($"Fehler beim Login: {ex.Message}");
        }
    }

    /// <summary>
    /// Sends the logout with whatever cookie is held and ignores the response status; local state
    /// is cleared whenever the request completes, while an exception leaves _isLoggedIn and the
    /// cookie unchanged.
    /// </summary>
    public async Task<CloudOperationResult> LogoutAsync()
    {
        try
        {
            var url = $"{PortalUrl}/ValviViaService/Logout";

            using var request = new HttpRequestMessage(HttpMethod.Get, url);
            if (!string.IsNullOrEmpty(_sessionCookie))
            {
                request.Headers.Add("Cookie", _sessionCookie);
            }

            await _httpClient.SendAsync(request);
            _isLoggedIn = false;
            _sessionCookie = string.Empty;

            return CloudOperationResult.Successful();
        }
        catch (Exception ex)
        {
            return CloudOperationResult.Failed($"Fehler beim Logout: {ex.Message}");
        }
    }

    public async Task<CloudOperationResult> RegisterUserAsync(RegistrationData registrationData)
    {
        try
        {
            // Validiere Eingabedaten
            var validationError = registrationData.GetValidationError();
            // A non-null validation message fails the registration before any network request is
            // made.
            if (validationError != null)
            {
                return CloudOperationResult.Failed(validationError);
            }

            // Teste Verbindung
            if (!await TestServiceAsync(registrationData.PortalUrl))
            {
                return CloudOperationResult.Failed("Portal ist nicht erreichbar");
            }

            // Baue Registrierungsstring
            var regData = new StringBuilder();
            // Fields are joined in fixed order with ':' as separator, so colons inside values
            // become spaces to keep positions; ": :" after Company inserts a single-space field
            // before Contact, and null optional fields become empty. Example: email a@b, password
            // p, company C, contact K, rest null gives "a@b:p:C: :K:::::".
            regData.Append(registrationData.Email.Replace(":", " "));
            regData.Append(":");
            regData.Append(registrationData.Password.Replace(":", " "));
            regData.Append(":");
            regData.Append(registrationData.Company.Replace(":", " "));
            regData.Append(": :");
            regData.Append(registrationData.Contact.Replace(":", " "));
            regData.Append(":");
            regData.Append((registrationData.Street ?? "").Replace(":", " "));
            regData.Append(":");
            regData.Append((registrationData.Zip ?? "").Replace(":", " "));
            regData.Append(":");
            regData.Append((registrationData.Location ?? "").Replace(":", " "));
            regData.Append(":");
            regData.Append((registrationData.Phone ?? "").Replace(":", " "));
            regData.Append(":");
            regData.Append((registrationData.Country ?? "").Replace(":", " "));

            // Registrierungsdaten werden escaped mit # Präfix übertragen
            var escapedData = "#" + Uri.EscapeDataString(regData.ToString());

            var url = $"{registrationData.PortalUrl}/ValviViaService/UserRegistration";

            using var request = new HttpRequestMessage(HttpMethod.Get, url);
            // The '#'-prefixed, percent-encoded string travels in the Authorization header;
            // encoding turns ':' into %3A and spaces into %20. Registration uses
            // registrationData.PortalUrl and never changes PortalUrl or _isLoggedIn.
            request.Headers.TryAddWithoutValidation("Authorization", escapedData);
            if (!string.IsNullOrEmpty(_sessionCookie))
            {
                request.Headers.Add("Cookie", _sessionCookie);
            }

            var response = await _httpClient.SendAsync(request);

            if (!response.IsSuccessStatusCode)
            {
                return CloudOperationResult.Failed($"Registrierung fehlgeschlagen: {response.StatusCode}");
            }

            // A 2xx body containing "Error" or "Fehler" in any casing still fails, and the whole
            // body is put into the message.
            var result = await response.Content.ReadAsStringAsync();
            
            // WICHTIG: Prüfe Response auf Fehler
            if (result.Contains("Error", StringComparison.OrdinalIgnoreCase) ||
                result.Contains("Fehler", StringComparison.OrdinalIgnoreCase))
            {
                // Response enthält Fehlermeldung
                return CloudOperationResult.Failed($"Registrierung fehlgeschlagen: {result}");
            }

            return CloudOperationResult.Successful("Registrierung erfolgreich");
        }
        catch (Exception ex)
        {
            return CloudOperationResult.Failed($"Fehler bei der Registrierung: {ex.Message}");
        }
    }

    public async Task<CloudOperationResult<string>> UploadFileAsync(string filePath, string fileName)
    {
        try
        {
            // Existence is checked through IFileService before anything is read or sent.
            if (!_fileService.FileExists(filePath))
            {
                return CloudOperationResult<string>.Failed($"Datei nicht gefunden: {filePath}");
            }

            ProgressCallback?.Invoke($"Daten => Portal: {fileName}");

            // The whole file is read into memory and sent as a raw octet-stream PUT body, not as
            // multipart form data.
            var fileBytes = await _fileService.ReadBytesAsync(filePath);
            var content = new StreamContent(new MemoryStream(fileBytes));
            content.Headers.ContentType = new MediaTypeHeaderValue("application/octet-stream");

            // Der Query-Parameter wird URL-kodiert angehängt
            var url = $"/ValviViaService/UploadFile?file={Uri.EscapeDataString(fileName)}";
            
            // Normalisiere Basis-URL
            var baseUrl = PortalUrl;
            // Only one trailing slash is removed before the path is appended.
            if (baseUrl.EndsWith("/"))
                baseUrl = baseUrl.Substring(0, baseUrl.Length - 1);
            
            // Kombiniere Basis-URL mit relativer URL
            var fullUrl = baseUrl + url;

            // This client has the shared timeout but its own default handler, so neither
            // _cookieContainer nor the user-agent entries apply; the session reaches the server
            // only through the explicit Cookie header below.
            using var httpClient = new HttpClient { Timeout = _httpClient.Timeout };
            using var request = new HttpRequestMessage(HttpMethod.Put, fullUrl)
            {
                Content = content
            };

            // WICHTIG: Cookie muss als Header gesetzt werden
            if (!string.IsNullOrEmpty(_sessionCookie))
            {
                request.Headers.Add("Cookie", _sessionCookie);
            }

            var response = await httpClient.SendAsync(request);

            if (!response.IsSuccessStatusCode)
            {
                return CloudOperationResult<string>.Failed($"Upload fehlgeschlagen: {response.StatusCode}");
            }

            // The response body is returned unparsed as Data.
            var responseContent = await response.Content.ReadAsStringAsync();
            ProgressCallback?.Invoke($"Upload erfolgreich");
            return CloudOperationResult<string>.Successful(responseContent);
        }
        catch (Exception ex)
        {
            return CloudOperationResult<string>.Failed($"Fehler beim Upload: {ex.Message}");
        }
    }

    public async Task<CloudOperationResult<byte[]>> DownloadFileAsync(string fileName)
    {
        try
        {
            ProgressCallback?.Invoke($"Portal => PC: {fileName}");
            
            // PortalUrl is concatenated without trimming a trailing slash, unlike upload and
            // status.
            var url = PortalUrl + "/ValviViaService/LoadFile?file=" + Uri.EscapeDataString(fileName);

            using var request = new HttpRequestMessage(HttpMethod.Get, url);
            // WICHTIG: Content-Type muss auf "application/octet-stream" gesetzt werden
            // Content-Type ist ein Content-Header, daher wird er an einem leeren Inhalt gesetzt
            request.Content = new ByteArrayContent(Array.Empty<byte>());
            request.Content.Headers.ContentType = new MediaTypeHeaderValue("application/octet-stream");
            if (!string.IsNullOrEmpty(_sessionCookie))
            {
                // Cookie muss als Header gesetzt werden
                request.Headers.Add("Cookie", _sessionCookie);
            }

            // Uses the shared client, so its cookies and user agent apply; the whole response is
            // buffered before being returned.
            var response = await _httpClient.SendAsync(request);

            if (!response.IsSuccessStatusCode)
            {
                return CloudOperationResult<byte[]>.Failed($"Download fehlgeschlagen: {response.StatusCode}");
            }

            var data = await response.Content.ReadAsByteArrayAsync();
            ProgressCallback?.Invoke($"Download erfolgreich");
            return CloudOperationResult<byte[]>.Successful(data);
        }
        catch (Exception ex)
        {
            return CloudOperationResult<byte[]>.Failed($"Fehler beim Download: {ex.Message}");
        }
    }

    /// <summary>
    /// Maps the HTTP status to a code: 200 gives 1 (finished), 204 gives 0 (still processing), and
    /// any other status, such as 404 or 500, gives -1 while still returning Success. Only an
    /// exception produces a failed result.
    /// </summary>
    public async Task<CloudOperationResult<int>> GetUploadStatusAsync(string fileName)
    {
        try
        {
            // WICHTIG: Extrahiere nur den Dateinamen (ohne Pfad), falls ein vollständiger Pfad übergeben wird
            // Das Portal erwartet nur den Dateinamen im Query-Parameter
            var fileNameOnly = Path.GetFileName(fileName);
            
            // Der Query-Parameter wird URL-kodiert angehängt
            var url = $"/ValviViaService/GetStatus?file={Uri.EscapeDataString(fileNameOnly)}";
            
            // Normalisiere Basis-URL
            var baseUrl = PortalUrl;
            if (baseUrl.EndsWith("/"))
                baseUrl = baseUrl.Substring(0, baseUrl.Length - 1);
            
            // Kombiniere Basis-URL mit relativer URL
            var fullUrl = baseUrl + url;

            // A new client per poll carries only the two user-agent entries and the default
            // 100-second timeout, not the shared cookie container.
            using var httpClient = new HttpClient();
            httpClient.DefaultRequestHeaders.UserAgent.TryParseAdd("ie");
            httpClient.DefaultRequestHeaders.UserAgent.TryParseAdd("Mozilla/5.0 (compatible; MSIE 10.0; Windows NT 6.2; WOW64; Trident/6.0)");
            
            using var request = new HttpRequestMessage(HttpMethod.Get, fullUrl);

            // WICHTIG: Cookie muss als Header gesetzt werden
            if (!string.IsNullOrEmpty(_sessionCookie))
            {
                request.Headers.Add("Cookie", _sessionCookie);
            }

            var response = await httpClient.SendAsync(request);
            
            // Lese den Content vollständig
            try
            {
                // The body is drained and discarded; read errors are swallowed because only the
                // status code decides the result.
                await response.Content.ReadAsStringAsync();
            }
            catch
            {
                // Content kann bei manchen Status-Codes leer sein - das ist OK
            }
            
            // Ermittle Status aus dem HTTP-Statuscode
            var statusCode = -1;
            if (response.StatusCode == HttpStatusCode.OK)
            {
                statusCode = 1; // Bearbeitung fertig
            }
            else if (response.StatusCode == HttpStatusCode.NoContent)
            {
                statusCode = 0; // Noch in Bearbeitung
            }
            
            // Callers stop on 1, fail on any negative value and keep polling on 0.
            return CloudOperationResult<int>.Successful(statusCode);
        }
        catch (Exception ex)
        {
            return CloudOperationResult<int>.Failed($"Fehler bei Statusabfrage: {ex.Message}");
        }
    }

    /// <summary>
    /// Lädt Kundendaten vom Portal herunter
    /// </summary>
    public async Task<CloudOperationResult<List<Customer>>> LoadCustomersAsync()
    {
        // Each stage has its own try block so the message names the failing stage; the outer catch
        // covers everything else.
        try
        {
            ProgressCallback?.Invoke("Lade Kundendaten...");
            
            // URL: LoadCustomers?file=Customers
            var url = PortalUrl + "/ValviViaService/LoadCustomers?file=Customers";

            // The query value is fixed to "Customers"; an empty octet-stream body is attached only
            // to carry the Content-Type header, as in DownloadFileAsync.
            using var request = new HttpRequestMessage(HttpMethod.Get, url);
            // WICHTIG: Content-Type muss auf "application/octet-stream" gesetzt werden
            request.Content = new ByteArrayContent(Array.Empty<byte>());
            request.Content.Headers.ContentType = new MediaTypeHeaderValue("application/octet-stream");
            if (!string.IsNullOrEmpty(_sessionCookie))
            {
                request.Headers.Add("Cookie", _sessionCookie);
            }

            HttpResponseMessage response;
            try
            {
                response = await _httpClient.SendAsync(request);
            }
            catch (Exception httpEx)
            {
                return CloudOperationResult<List<Customer>>.Failed("HTTP-Fehler: " + httpEx.Message);
            }

            if (!response.IsSuccessStatusCode)
            {
                return CloudOperationResult<List<Customer>>.Failed($"Fehler beim Laden der Kundendaten: {response.StatusCode}");
            }

            // Empfange Bytes
            byte[] bytes;
            try
            {
                bytes = await response.Content.ReadAsByteArrayAsync();
            }
            catch (Exception readEx)
            {
                return CloudOperationResult<List<Customer>>.Failed("Fehler beim Lesen der Antwort: " + readEx.Message);
            }

            // Speichere als ZIP
            var tempDir = _fileService.GetAppDataDirectory();
            // The archive goes to a fixed file name in the app data directory and is overwritten
            // on every call.
            var zipPath = Path.Combine(tempDir, "Customers.zip");
            
            try
            {
                await _fileService.WriteBytesAsync(zipPath, bytes);
            }
            catch (Exception writeEx)
            {
                return CloudOperationResult<List<Customer>>.Failed("Fehler beim Schreiben der ZIP-Datei: " + writeEx.Message);
            }
            
            // Entpacke ZIP-Datei
            var extractDir = Path.Combine(tempDir, "Customers");
            try
            {
                // A previous extraction folder is removed first so stale files are not parsed
                // again.
                if (_fileService.DirectoryExists(extractDir))
                {
                    await _fileService.DeleteDirectoryAsync(extractDir, true);
                }
                await _fileService.ExtractZipArchiveAsync(zipPath, extractDir);
            }
            catch (Exception extractEx)
            {
                return CloudOperationResult<List<Customer>>.Failed("Fehler beim Extrahieren der ZIP-Datei: " + extractEx.Message);
            }

            // Lade alle CSV/TXT-Dateien aus dem extrahierten Verzeichnis
            var customers = new List<Customer>();
            try
            {
                // .csv files come first, then .txt; order within each group is whatever GetFiles
                // returns.
                var csvFiles = _fileService.GetFiles(extractDir, "*.csv");
                var txtFiles = _fileService.GetFiles(extractDir, "*.txt");
                var allFiles = csvFiles.Concat(txtFiles).ToArray();

                foreach (var file in allFiles)
                {
                    var content = await _fileService.ReadTextAsync(file);
                    // Text is split on '\n' only; lines for which FromCsvLine returns null or
                    // IsValid is false are skipped silently.
                    var lines = content.Split('\n');
                    
                    foreach (var line in lines)
                    {
                        var customer = Customer.FromCsvLine(line);
                        if (customer != null && customer.IsValid())
                        {
                            customers.Add(customer);
                        }
                    }
                }
            }
            catch (Exception parseEx)
            {
                return CloudOperationResult<List<Customer>>.Failed("Fehler beim Parsen der Kundendaten: " + parseEx.Message);
            }

            // Lösche temporäre Dateien
            try
            {
                // Cleanup failures are ignored, and the customer list is still returned as a
                // success.
                await _fileService.DeleteDirectoryAsync(extractDir, true);
                await _fileService.DeleteFileAsync(zipPath);
            }
            catch
            {
                // Ignoriere Fehler beim Löschen
            }

            // The message reports how many valid customers were collected, possibly zero.
            ProgressCallback?.Invoke($"{customers.Count} Kunden geladen");
            return CloudOperationResult<List<Customer>>.Successful(customers);
        }
        catch (Exception ex)
        {
            return CloudOperationResult<List<Customer>>.Failed("Allgemeiner Fehler: " + ex.Message);
        }
    }

    /// <summary>
    /// Exportiert Daten auf Portal hoch (Upload-Datei)
    /// </summary>
    public async Task<CloudOperationResult> ExportDataAsync(UserCredentials credentials, string filePath)
    {
        try
        {
            // Login falls nicht eingeloggt
            if (!IsLoggedIn)
            {
                // Credentials are used only when not already logged in; an existing session is
                // reused as is.
                var loginResult = await LoginAsync(credentials);
                if (!loginResult.Success)
                {
                    return CloudOperationResult.Failed(loginResult.ErrorMessage ?? "Login fehlgeschlagen");
                }
            }

            // Upload Datei
            var fileName = Path.GetFileName(filePath);
            // Only the file name is sent as the server-side key, and the same name is used when
            // polling.
            var uploadResult = await UploadFileAsync(filePath, fileName);
            if (!uploadResult.Success)
            {
                return CloudOperationResult.Failed(uploadResult.ErrorMessage ?? "Upload fehlgeschlagen");
            }
            
            // Poll Status bis Verarbeitung abgeschlossen (max 20 Minuten)
            var maxAttempts = 600; // 600 * 2 Sekunden = 20 Minuten
            // Each pass first waits 2 seconds, so 600 passes take at least 20 minutes plus request
            // time. A failed status call just moves on to the next pass, while any status other
            // than 200 or 204 yields -1 and ends the export at once.
            for (int i = 0; i < maxAttempts; i++)
            {
                await Task.Delay(2000); // Wartezeit zwischen Status-Abfragen
                var statusResult = await GetUploadStatusAsync(fileName);
                if (statusResult.Success)
                {
                    var status = statusResult.Data;
                    // Status 1 = Bearbeitung fertig
                    if (status == 1) 
                    {
                        ProgressCallback?.Invoke("Export erfolgreich abgeschlossen");
                        return CloudOperationResult.Successful();
                    }
                    else if (status < 0)
                    {
                        return CloudOperationResult.Failed($"Export fehlgeschlagen (Status: {status})");
                    }

                    // Status 0 = noch in Bearbeitung, zeige Fortschritt
                    ProgressCallback?.Invoke($"Verarbeitung läuft... ({i + 1}/{maxAttempts})");
                }
            }

            // Reached only after 600 polls without a 1 or a negative status.
            return CloudOperationResult.Failed("Timeout beim Export (20 Minuten überschritten)");
        }
        catch (Exception ex)
        {
            return CloudOperationResult.Failed("Fehler beim Export: " + ex.Message);
        }
    }

    /// <summary>
    /// Synchronisiert Daten mit Portal (Upload + Download + Gerät)
    /// </summary>
    public async Task<CloudOperationResult<List<string>>> SyncDataAsync(
        UserCredentials credentials, 
        string uploadFilePath, 
        ISerialPortService? serialPortService = null)
    {
        try
        {
            // Login falls nicht eingeloggt
            if (!IsLoggedIn)
            {
                // Login and upload follow the same rules as in ExportDataAsync.
                var loginResult = await LoginAsync(credentials);
                if (!loginResult.Success)
                {
                    return CloudOperationResult<List<string>>.Failed(loginResult.ErrorMessage ?? "Login fehlgeschlagen");
                }
            }

            // Step 1: Upload
            var fileName = Path.GetFileName(uploadFilePath);
            var uploadResult = await UploadFileAsync(uploadFilePath, fileName);
            if (!uploadResult.Success)
            {
                return CloudOperationResult<List<string>>.Failed(uploadResult.ErrorMessage ?? "Upload fehlgeschlagen");
            }

            // Step 2: Poll Status
            var maxAttempts = 600; // 20 Minuten
            // The counter lives outside the loop so the check after it can tell a break on status
            // 1 (attempt below 600) from running out of attempts.
            var attempt = 0;
            while (attempt < maxAttempts)
            {
                await Task.Delay(2000); // Wartezeit zwischen Status-Abfragen
                var statusResult = await GetUploadStatusAsync(fileName);
                if (statusResult.Success)
                {
                    var status = statusResult.Data;
                    // Status 1 = Bearbeitung fertig
                    if (status == 1)
                    {
                        break;
                    }
                    else if (status < 0)
                    {
                        return CloudOperationResult<List<string>>.Failed($"Sync fehlgeschlagen (Status: {status})");
                    }

                    // Status 0 = noch in Bearbeitung
                    ProgressCallback?.Invoke($"Verarbeitung läuft... ({attempt + 1}/{maxAttempts})");
                }
                attempt++;
            }

            if (attempt >= maxAttempts)
            {
                return CloudOperationResult<List<string>>.Failed("Timeout beim Sync (20 Minuten überschritten)");
            }

            // Step 3: Download mit _get Suffix
            var downloadFileName = fileName.Replace(".zip", "_get.zip");
            
            // Download Ergebnis
            var downloadResult = await DownloadFileAsync(downloadFileName);
            // The requested name comes from replacing ".zip" with "_get.zip", so "data.zip"
            // becomes "data_get.zip"; a null payload also counts as a failure.
            if (!downloadResult.Success || downloadResult.Data == null)
            {
                return CloudOperationResult<List<string>>.Failed(downloadResult.ErrorMessage ?? "Download fehlgeschlagen");
            }

            // Step 4: Extrahiere ZIP und lade Daten
            var tempDir = _fileService.GetAppDataDirectory();
            var downloadZipPath = Path.Combine(tempDir, downloadFileName);
            // From here on there are no per-step try blocks, so any file error goes to the outer
            // catch.
            await _fileService.WriteBytesAsync(downloadZipPath, downloadResult.Data);
            
            var extractDir = Path.Combine(tempDir, "SyncData");
            // Ein von einem abgebrochenen Sync übrig gebliebener Ordner wird zuerst gelöscht
            await _fileService.DeleteDirectoryAsync(extractDir, true);
            await _fileService.ExtractZipArchiveAsync(downloadZipPath, extractDir);
            
            // Lade alle Dateien und sammle nicht-leere Zeilen
            var files = _fileService.GetFiles(extractDir, "*");
            // Every extracted file is read regardless of extension; lines are split on '\n',
            // whitespace-only lines dropped, and the rest appended in GetFiles order.
            var dataLines = new List<string>();
            foreach (var file in files)
            {
                var content = await _fileService.ReadTextAsync(file);
                var lines = content.Split('\n')
                    .Where(l => !string.IsNullOrWhiteSpace(l))
                    .ToList();
                dataLines.AddRange(lines);
            }

            // Step 5: Sende an Gerät
            if (serialPortService != null && serialPortService.IsPortOpen)
            {
                ProgressCallback?.Invoke("Portal => Secutest");
                // The device is written only when a service is given and its port is open;
                // otherwise the sync still succeeds and just returns the lines. A failed write
                // returns before the cleanup below.
                if (!await serialPortService.WriteDatabaseAsync(dataLines))
                {
                    return CloudOperationResult<List<string>>.Failed("Fehler beim Schreiben zum Gerät");
                }
            }

            // Cleanup
            await _fileService.DeleteDirectoryAsync(extractDir, true);
            await _fileService.DeleteFileAsync(downloadZipPath);

            ProgressCallback?.Invoke("Sync erfolgreich abgeschlossen");
            // The collected lines are returned whether or not they were sent to the device.
            return CloudOperationResult<List<string>>.Successful(dataLines);
        }
        catch (Exception ex)
        {
            return CloudOperationResult<List<string>>.Failed("Fehler beim Sync: " + ex.Message);
        }
    }
}
