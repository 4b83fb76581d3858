using PC.doc_Connect_Maui.Models;

namespace PC.doc_Connect_Maui.Services;

/// <summary>
/// Finds the tester on a serial port and reads or writes its database.
/// </summary>
public interface ISerialPortService
{
    bool IsPortOpen { get; }
    string? CurrentPortName { get; }

    /// <summary>Raised with the number of records read so far.</summary>
    event Action<int>? ReadProgressChanged;
    /// <summary>Raised with a progress text while data is read.</summary>
    event Action<string>? ReadStatusChanged;

    /// <summary>Scans every port and returns the first tester found, or null.</summary>
    Task<SecuTestDeviceInfo?> FindDeviceAsync();
    Task<bool> OpenPortAsync(string portName);
    Task ClosePortAsync();
    Task<bool> SendCommandAsync(string command);
    Task<string> ReadLineAsync(int timeoutMs = 5000);
    Task<string> GetDeviceIdentificationAsync();
    Task<List<string>> ReadDatabaseAsync();
    Task<bool> WriteDatabaseAsync(List<string> dataLines);
    Task<string[]> GetAvailablePortsAsync();
    void SetDebugLogger(IDebugLogger logger);
}
