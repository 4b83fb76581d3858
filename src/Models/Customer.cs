namespace PC.doc_Connect_Maui.Models;

/// <summary>
/// A customer of the signed-in user, as the portal lists them in its customers file: one per line,
/// "number;name".
/// </summary>
public class Customer
{
    public string CustomerNumber { get; set; } = string.Empty;
    public string Name { get; set; } = string.Empty;

    /// <summary>
    /// Parses one line of the customers file. A blank line, or one without a number and a name,
    /// gives null. The line may still end in '\r', since the file is split on '\n' only.
    /// </summary>
    public static Customer? FromCsvLine(string line)
    {
        var fields = line.Trim().Split(';');
        if (fields.Length < 2)
        {
            return null;
        }

        return new Customer { CustomerNumber = fields[0].Trim(), Name = fields[1].Trim() };
    }

    public bool IsValid() => !string.IsNullOrWhiteSpace(CustomerNumber) && !string.IsNullOrWhiteSpace(Name);
}
