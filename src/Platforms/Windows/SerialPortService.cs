/*
 * Talks to the tester over one System.IO.Ports connection held in _serialPort, which every method
 * shares; opening a port first closes any port already open. FindDeviceAsync scans all ports
 * twice: first at 115200 baud for S4-family models, then at 9600 for SII/SIII ones. In each pass
 * TryFindDeviceOnPort opens the port, queries IDN?, classifies the reply and always closes the
 * port again. After discovery the caller reopens the chosen port with OpenPortAsync and then reads
 * or writes the database. Both go through ReadSerialPortDataAsync, which gathers whatever arrives
 * until the line goes quiet and reports progress text through ReadStatusChanged.
 */
using System;
using System.Collections.Generic;
using System.IO.Ports;
using System.Linq;
using System.Text;
using System.Threading.Tasks;
using PC.doc_Connect_Maui.Models;
using PC.doc_Connect_Maui.Services;

namespace PC.doc_Connect_Maui.Platforms.Windows;

/// <summary>
/// Windows serial port service
/// </summary>
public class SerialPortService : ISerialPortService
{
    private SerialPort? _serialPort;
    /// <summary>
    /// The S4-family rate; the public OpenPortAsync always opens at this rate.
    /// </summary>
    private const int BaudRateS4 = 115200;
    private const int BaudRateSII = 9600;
    /// <summary>
    /// ReadTimeoutS4 also sets the initial wait in ReadSerialPortDataAsync, and ReadTimeoutSII the
    /// window for the SIII IDN? reply and the pauses around database writes.
    /// </summary>
    private const int ReadTimeoutS4 = 500;
    private const int ReadTimeoutSII = 1000;
    /// <summary>
    /// Also used as the read timeout for the IDN? reply in GetDeviceIdentificationAsync.
    /// </summary>
    private const int DefaultWriteTimeout = 2000;
    private IDebugLogger _logger;

    public bool IsPortOpen => _serialPort?.IsOpen ?? false;
    public string? CurrentPortName => _serialPort?.PortName;

    public event Action<int>? ReadProgressChanged;
    public event Action<string>? ReadStatusChanged;

    /// <summary>
    /// Searches for SecuTest device by scanning all ports
    /// </summary>
    public async Task<SecuTestDeviceInfo?> FindDeviceAsync()
    {
        // Get all available ports (CH340, CH341, USB, etc.)
        string[] ports = SerialPort.GetPortNames()
                  .Distinct()
                  .OrderBy(p => p, StringComparer.OrdinalIgnoreCase) // alphabetical sort, case-insensitive
                  .ToArray();

        // Ports are deduplicated and sorted case-insensitively as plain text, so COM10 comes
        // before COM3. An empty list ends the search at once.
        if (ports.Length == 0)
        {
            return null;
        }

        // First pass: Check for S4/S5 devices (115200 baud)
        foreach (var portName in ports)
        {
            // The faster rate is tried on every port before any slower one, so an S4-family device
            // is found before an SIII on a port that sorts earlier.
            var result = await TryFindDeviceOnPort(portName, BaudRateS4, checkS4Only: true);
            if (result != null)
            {
                return result;
            }
        }

        // Second pass: Check for SIII devices (9600 baud)
        foreach (var portName in ports)
        {
            // Only reached when no port gave an S4-family reply. This pass accepts any SecuTest
            // reply that is not in the S4-family list.
            var result = await TryFindDeviceOnPort(portName, BaudRateSII, checkS4Only: false);
            if (result != null)
            {
                return result;
            }
        }

        return null;
    }

    /// <summary>
    /// Returns device info only when the reply contains SECUTEST and fits the pass: checkS4Only
    /// true keeps S4-family replies, false keeps all others. Every path, exceptions included,
    /// closes the port before returning, so a found device must be reopened before use.
    /// </summary>
    private async Task<SecuTestDeviceInfo?> TryFindDeviceOnPort(string portName, int baudRate, bool checkS4Only)
    {
        try
        {
            if (!await OpenPortAsync(portName, baudRate))
            {
                return null;
            }

            // The baud rate alone picks the protocol; 9600 means the SIII command style and the
            // byte-wise read below.
            bool isSIII = baudRate == BaudRateSII;

            // SIII uses different command format and extended response time
            if (isSIII)
            {
                // Written raw with CR LF, because WriteLine would add only the LF set as NewLine.
                _serialPort!.Write("IDN?\r\n");
                await Task.Delay(200); // SIII needs more time to respond
            }
            else
            {
                // S4 initialization
                _serialPort!.WriteLine("<XMLABORT />\r\r");
                // WriteLine sent the abort tag followed by CR CR and its own LF. The delay lets
                // the device answer; that reply is read and dropped below, and a timeout there is
                // ignored, so the IDN? answer is the next thing read.
                await Task.Delay(100);
                try
                {
                    _serialPort.ReadLine(); // Ignore abort response
                }
                catch
                {
                    // Ignore
                }

                _serialPort.WriteLine("IDN?");
                await Task.Delay(100);
            }

            // Read response
            string? response = null;
            try
            {
                if (isSIII)
                {
                    // SIII: Read all available bytes (without read timeout issues)
                    // SIII may not send \r\n, so read until \x11 or timeout
                    List<byte> responseBytes = new List<byte>();
                    // Bytes are polled for at most ReadTimeoutSII, 1000 ms. The loop stops early once
                    // the last byte is 0x11; otherwise whatever arrived by then is kept.
                    DateTime startTime = DateTime.UtcNow;

                    while ((DateTime.UtcNow - startTime).TotalMilliseconds < ReadTimeoutSII)
                    {
                        if (_serialPort.BytesToRead > 0)
                        {
                            int b = _serialPort.ReadByte();
                            if (b != -1)
                            {
                                responseBytes.Add((byte)b);
                            }
                        }
                        else
                        {
                            await Task.Delay(10);
                        }

                        // SIII terminates with \x11 (DC1)
                        if (responseBytes.Count > 0 && responseBytes[^1] == 0x11)
                            break;
                    }

                    if (responseBytes.Count > 0)
                    {
                        // Remove terminator bytes (\x13 \x11)
                        var cleanBytes = responseBytes.Where(b => b != 0x13 && b != 0x11).ToArray();
                        response = Encoding.ASCII.GetString(cleanBytes).Trim().ToUpper();
                    }
                }
                else
                {
                    // S4: Standard ReadLine
                    response = _serialPort.ReadLine()?.ToUpper();

                    // If first response doesn't contain SECU, read second line
                    if (response != null && !response.Contains("SECU"))
                    {
                        // One more line is read when the first lacks SECU, e.g. a leftover reply
                        // to the abort. A read timeout throws into the catch below, which closes
                        // the port and returns null.
                        response = _serialPort.ReadLine()?.ToUpper();
                    }
                }
            }
            catch
            {
                await ClosePortAsync();
                return null;
            }

            // Check if valid SecuTest device
            if (!string.IsNullOrEmpty(response) && response.Contains("SECUTEST"))
            {
                // Check device type based on scan mode
                bool isS4Device = response.Contains("SECUTEST S4") ||
                                  response.Contains("SECUTEST S5") ||
                                  response.Contains("SECUTEST ST") ||  // Added for SecuTest ST devices
                                  response.Contains("SECULIFE");
                bool isSIIDevice = response.Contains("SECUTEST SII") ||
                                   response.Contains("SECUTEST SIII") ||
                                   response.Contains("SECUTEST S II") ||
                                   response.Contains("SECUTEST S III") ||
                                   response.Contains("SECUTEST SIII+") ||
                                   response.Contains("SECUTEST SII+");

                // Pass one drops anything outside the S4-family list, e.g. SECUTEST SIII; pass two
                // drops S4-family replies. Each model is therefore accepted only at its own rate.
                if (checkS4Only && !isS4Device)
                {
                    await ClosePortAsync();
                    return null;
                }

                if (!checkS4Only && isS4Device)
                {
                    await ClosePortAsync();
                    return null;
                }

                // Check version for S4 devices (SW version must be >= 3)
                if (isS4Device)
                {
                    // The reply is split on semicolons. With at least five fields, the text before
                    // the first dot of the software version in field index 3, without its leading
                    // V, is read as the major version, and a value below 3 rejects the device. If
                    // that text is not a plain integer, or there are fewer fields, the device is kept.
                    var parts = response.Split(';');
                    if (parts.Length >= 5)
                    {
                        // PART_3 (index 3) is SW version: "V 3.25 / 28.05.21 - 1"
                        var versionPart = parts[3].Trim();
                        // Parse to get major version number
                        var versionNumbers = versionPart.TrimStart('V', ' ').Split('.');
                        if (versionNumbers.Length > 0 && int.TryParse(versionNumbers[0], out int majorVersion) && majorVersion < 3)
                        {
                            await ClosePortAsync();
                            return null;
                        }
                    }
                }

                // Found valid SecuTest device!
                var deviceInfo = SecuTestDeviceInfo.FromIdnResponse(portName, response);
                // The port is closed even on success; the returned info carries the port name for
                // reopening.
                await ClosePortAsync();
                return deviceInfo;
            }

            // An empty reply, or one without SECUTEST, means no tester answered on this port at
            // this rate.
            await ClosePortAsync();
            return null;
        }
        catch
        {
            await ClosePortAsync();
            return null;
        }
    }

    /// <summary>
    /// The public entry point always opens at 115200, the S4-family rate.
    /// </summary>
    public Task<bool> OpenPortAsync(string portName)
    {
        return OpenPortAsync(portName, BaudRateS4);
    }

    private Task<bool> OpenPortAsync(string portName, int baudRate)
    {
        try
        {
            // Only one port is held at a time: an open one is closed and disposed before a new
            // SerialPort replaces it.
            if (_serialPort != null && _serialPort.IsOpen)
            {
                _serialPort.Close();
                _serialPort.Dispose();
            }

            // Use different timeout based on baud rate
            int readTimeout = (baudRate == BaudRateSII) ? ReadTimeoutSII : ReadTimeoutS4;

            // 8N1 framing. NewLine is LF, so every WriteLine in this class ends the command with a
            // single LF.
            _serialPort = new SerialPort(portName, baudRate, Parity.None, 8, StopBits.One)
            {
                ReadTimeout = readTimeout,
                WriteTimeout = DefaultWriteTimeout,
                Encoding = Encoding.UTF8,
                NewLine = "\n"
            };

            // Open throws if the port is missing or in use; the catch then leaves _serialPort
            // null, so IsPortOpen reads false.
            _serialPort.Open();
            return Task.FromResult(true);
        }
        catch
        {
            _serialPort?.Dispose();
            _serialPort = null;
            return Task.FromResult(false);
        }
    }

    public Task ClosePortAsync()
    {
        try
        {
            // Null-safe and repeatable, so every error path can call it; exceptions from closing
            // are swallowed.
            _serialPort?.Close();
            _serialPort?.Dispose();
            _serialPort = null;
        }
        catch
        {
            // Ignore
        }
        return Task.CompletedTask;
    }

    public async Task<bool> SendCommandAsync(string command)
    {
        // Returns false instead of throwing when no port is open or the write fails, e.g. when the
        // 2000 ms write timeout runs out.
        if (_serialPort == null || !_serialPort.IsOpen)
        {
            return false;
        }

        try
        {
            await Task.Delay(1);
            // WriteLine adds the LF NewLine, so IDN? goes out as IDN? plus LF.
            _serialPort.WriteLine(command);
            return true;
        }
        catch
        {
            return false;
        }
    }

    /// <summary>
    /// Reads byte by byte until LF, dropping CR, and returns whatever was gathered when timeoutMs
    /// runs out. For example, the bytes I D CR LF X give ID and leave X in the buffer. Each byte
    /// becomes one char, so non-ASCII text is not decoded as UTF-8.
    /// </summary>
    public async Task<string> ReadLineAsync(int timeoutMs = 5000)
    {
        if (_serialPort == null || !_serialPort.IsOpen)
        {
            return "";
        }

        // Temporarily increase serial port ReadTimeout
        int originalTimeout = _serialPort.ReadTimeout;
        // Raised so a single ReadByte can't time out before the overall deadline; the old value is
        // restored in finally.
        _serialPort.ReadTimeout = timeoutMs;

        var sb = new StringBuilder();

        try
        {
            DateTime start = DateTime.UtcNow;

            while ((DateTime.UtcNow - start).TotalMilliseconds < timeoutMs)
            {
                if (_serialPort.BytesToRead == 0)
                {
                    await Task.Delay(10);
                    continue;
                }

                // Only reached when BytesToRead is above zero, so this returns without waiting.
                int ch = _serialPort.ReadByte();

                // \n = End of Line → stop
                if (ch == -1 || ch == '\n')
                    break;

                // Ignore \r
                if (ch != '\r')
                {
                    sb.Append((char)ch);
                }
            }

            return sb.ToString().Trim();
        }
        catch
        {
            return "";
        }
        finally
        {
            // Reset serial port ReadTimeout
            _serialPort.ReadTimeout = originalTimeout;
        }
    }

    public async Task<string> GetDeviceIdentificationAsync()
    {
        if (!await SendCommandAsync("IDN?"))
        {
            return "";
        }

        // Waits up to DefaultWriteTimeout, 2000 ms, for the reply. An empty string means no answer
        // or no open port.
        return await ReadLineAsync(DefaultWriteTimeout);
    }

    /// <summary>
    /// Collects all bytes the device sends after a command and returns them as one UTF-8 string. It
    /// ends normally after 3 s without new bytes once something has arrived, after 10 s with
    /// nothing at all, or at a 5-minute cap. The last two can return a short or empty result.
    /// Expects _serialPort to be open; any exception is reported through ReadStatusChanged and
    /// gives an empty string.
    /// </summary>
    private async Task<string> ReadSerialPortDataAsync()
    {
        try
        {
            ReadStatusChanged?.Invoke("Warte auf Gerät...");

            // Initial delay to allow device to start sending
            await Task.Delay(ReadTimeoutS4);

            var sBuffer = new StringBuilder();
            int totalBytesRead = 0;
            int blockNumber = 0;
            var startTime = DateTime.UtcNow;
            var lastProgressTime = DateTime.UtcNow;
            int lastReportedBytes = 0;
            // Reset on every block, so silence is measured from the last block or, if none came,
            // from just after the initial 500 ms wait.
            var lastDataTime = DateTime.UtcNow;

            // Read while data is available
            int bAvail = _serialPort.BytesToRead;

            // Each round reads everything buffered, sleeps 100 ms and checks the count again; the
            // loop ends only through the three break conditions below.
            while (true)
            {
                // Process available data
                if (bAvail > 0)
                {
                    blockNumber++;
                    lastDataTime = DateTime.UtcNow;

                    // Read data directly into buffer
                    byte[] buffer = new byte[bAvail];
                    // Read may return fewer bytes than bAvail, so only bytesRead bytes are
                    // decoded.
                    int bytesRead = _serialPort.Read(buffer, 0, bAvail);

                    // Convert bytes to string and append
                    string blockData = Encoding.UTF8.GetString(buffer, 0, bytesRead);
                    sBuffer.Append(blockData);
                    totalBytesRead += bytesRead;

                    // Update progress only every 50KB or every 2 seconds (not every block)
                    bool shouldUpdate = (totalBytesRead - lastReportedBytes) >= 50000 ||
                                        (DateTime.UtcNow - lastProgressTime).TotalMilliseconds >= 2000;

                    // A status line goes out only after 50,000 more bytes or 2 s since the last
                    // one. The rate is KB since start divided by seconds, with a 0.1 s floor
                    // against division by zero; e.g. 200,000 bytes after 4 s is 195.3 KB over 4 s,
                    // shown as 48.8 KB/s.
                    if (shouldUpdate)
                    {
                        var elapsed = DateTime.UtcNow - startTime;
                        double totalSeconds = elapsed.TotalSeconds;
                        double currentRate = (totalBytesRead / 1024.0) / Math.Max(totalSeconds, 0.1);

                        // Real progress update - just send KB/s
                        ReadStatusChanged?.Invoke($"{totalBytesRead:N0} Bytes ({currentRate:F1} KB/s)");
                        lastReportedBytes = totalBytesRead;
                        lastProgressTime = DateTime.UtcNow;
                    }
                }

                // Wait between reads
                await Task.Delay(100); // 100ms wait time

                // Get available bytes again
                bAvail = _serialPort.BytesToRead;

                // Check for no data received
                if (bAvail == 0)
                {
                    // With data received, 3 s of silence counts as the end, so a successful call
                    // takes at least the 500 ms initial wait plus 3 s.
                    var timeSinceLastData = DateTime.UtcNow - lastDataTime;

                    // SUCCESS: We got data and no new data for SHORT time = Device finished sending
                    if (totalBytesRead > 0 && timeSinceLastData.TotalMilliseconds > 3000)
                    {
                        break; // Normal end - device is done
                    }

                    // ERROR: No data received for very long time
                    if (totalBytesRead == 0 && timeSinceLastData.TotalMilliseconds > 10000)
                    {
                        ReadStatusChanged?.Invoke("FEHLER: Keine Daten empfangen");
                        break;
                    }
                }

                // SAFETY: Maximum timeout for very large databases (5 minutes)
                if ((DateTime.UtcNow - startTime).TotalMilliseconds > 300000)
                {
                    // The 5-minute cap counts from the start and is checked every round, even
                    // while data is still flowing; the partial data is still returned.
                    ReadStatusChanged?.Invoke($"TIMEOUT: {totalBytesRead:N0} Bytes empfangen");
                    break;
                }
            }

            // Final statistics
            var totalElapsed = DateTime.UtcNow - startTime;
            double finalSeconds = totalElapsed.TotalSeconds;
            double finalRate = (totalBytesRead / 1024.0) / Math.Max(finalSeconds, 0.1);

            // The final rate uses the same 0.1 s floor as the progress updates.
            ReadStatusChanged?.Invoke($"Fertig: {totalBytesRead:N0} Bytes in {finalSeconds:F1}s ({finalRate:F1} KB/s)");

            return sBuffer.ToString();
        }
        catch (Exception ex)
        {
            ReadStatusChanged?.Invoke("FEHLER: " + ex.Message);
            return "";
        }
    }

    /// <summary>
    /// Sends the read command, collects the whole reply, then aborts and drains the port. The list
    /// holds at most one element, the full payload, and is empty when no port is open or nothing
    /// arrived. Errors are rethrown as IOException with the cause attached.
    /// </summary>
    public async Task<List<string>> ReadDatabaseAsync()
    {
        var dataLines = new List<string>();

        if (_serialPort == null || !_serialPort.IsOpen)
        {
            return dataLines;
        }

        try
        {
            // Send DATABASE read command
            _serialPort.WriteLine("DATABASE:GET:DATA");
            await Task.Delay(1);

            // Read data using improved synchronous read loop
            var SerialData = await ReadSerialPortDataAsync();

            if (SerialData.Length == 0)
            {
                return dataLines;
            }

            // NUL characters at either end are stripped before the tail check.
            SerialData = SerialData.Trim('\0');

            int n = SerialData.Length;
            // A trailing 0 followed by LF is replaced with CR LF, so a payload ending X0 LF ends X
            // CR LF.
            if (n >= 2 && SerialData.Substring(n - 2) == "0\n")
            {
                SerialData = SerialData.Substring(0, n - 2) + "\r\n";
            }

            if (_serialPort.IsOpen)
            {
                // The abort ends the transfer on the device side. Its reply is read and discarded,
                // which adds at least another 3 s, or about 10 s if the device stays silent.
                _serialPort.WriteLine("<XMLABORT />\r\r");
                await ReadSerialPortDataAsync();
            }

            if (!string.IsNullOrEmpty(SerialData))
            {
                dataLines.Add(SerialData);
            }

        }
        catch (Exception ex)
        {
            throw new System.IO.IOException("Error reading from device: " + ex.Message, ex);
        }

        return dataLines;
    }

    /// <summary>
    /// Sends the write command, requires some reply, streams the lines, then checks the final reply
    /// for &lt;error&gt;0. Returns false when no port is open, the first reply is empty, the final
    /// reply lacks that marker, or anything throws.
    /// </summary>
    public async Task<bool> WriteDatabaseAsync(List<string> dataLines)
    {
        if (_serialPort == null || !_serialPort.IsOpen)
        {
            return false;
        }

        try
        {
            // Use Write instead of WriteLine for initial command (only \n, no \r)
            _serialPort.Write("DATABASEXML:SET:DATA\n");
            // The command was written raw, so only LF follows it. A 1000 ms pause, reusing
            // ReadTimeoutSII, lets the device answer before the read loop starts.
            await Task.Delay(ReadTimeoutSII);

            // Read response with new mechanism
            var response = await ReadSerialPortDataAsync();
            if (string.IsNullOrEmpty(response))
            {
                return false;
            }

            // Set UTF8 encoding for writing
            _serialPort.Encoding = Encoding.UTF8;

            // Send each line directly (no waiting between lines)
            foreach (var line in dataLines)
            {
                // Check if anything is available
                if (_serialPort.BytesToRead != 0)
                {
                    // Anything the device sends between lines is drained and dropped. Since the
                    // read loop waits for 3 s of silence, each such reply pauses the upload.
                    await ReadSerialPortDataAsync();
                }

                // Use Write instead of WriteLine to prevent \r\n
                _serialPort.Write(line + "\n");
            }

            // The lines go out back to back; this pause gives the device time before its final
            // reply is read.
            await Task.Delay(ReadTimeoutSII);

            // Final Response
            var finalResponse = await ReadSerialPortDataAsync();
            // Success depends only on the substring <error>0 appearing in the final reply.
            bool success = finalResponse.Contains("<error>0");

            // Send abort
            _serialPort.WriteLine("<XMLABORT />\r\r");
            // The abort is sent whether or not the write succeeded, and its reply is drained
            // before the result is returned.
            await ReadSerialPortDataAsync(); // Read abort response

            return success;
        }
        catch (Exception)
        {
            return false;
        }
    }

    public Task<string[]> GetAvailablePortsAsync()
    {
        try
        {
            // The names are neither sorted nor deduplicated, unlike the list FindDeviceAsync
            // builds.
            return Task.FromResult(SerialPort.GetPortNames());
        }
        catch
        {
            return Task.FromResult(Array.Empty<string>());
        }
    }

    public void SetDebugLogger(IDebugLogger logger)
    {
        // Replaces any logger set earlier.
        _logger = logger;
    }
}
