namespace PC.doc_Connect_Maui.Models;

/// <summary>
/// A tester found by SerialPortService, taken from its reply to IDN?.
/// </summary>
public class SecuTestDeviceInfo
{
    public string PortName { get; set; } = string.Empty;
    public string ModelName { get; set; } = string.Empty;
    public string SerialNumber { get; set; } = string.Empty;
    public string FirmwareVersion { get; set; } = string.Empty;
    public string DisplayText => $"{ModelName} ({SerialNumber}) an {PortName}";
    public bool IsConnected { get; set; }

    /// <summary>
    /// Parses the upper-cased reply to IDN?, whose fields are split on ';': 0 the maker, 1 the
    /// model, 2 the serial number, 3 the software text such as "V 3.25 / 28.05.21 - 1" and, on
    /// S4-family models, 4 the version number such as "3.25". A reply without a model and a serial
    /// number gives a device that is not connected.
    /// </summary>
    public static SecuTestDeviceInfo FromIdnResponse(string portName, string response)
    {
        var fields = response.Split(';').Select(f => f.Trim()).ToArray();
        string Field(int index) => index < fields.Length ? fields[index] : string.Empty;

        return new SecuTestDeviceInfo
        {
            PortName = portName,
            ModelName = Field(1),
            SerialNumber = Field(2),
            FirmwareVersion = Field(3),
            IsConnected = Field(1).Length > 0 && Field(2).Length > 0
        };
    }
}
