namespace PC.doc_Connect_Maui.Services;

/// <summary>
/// Writes the app's debug log to a file in the documents folder.
/// </summary>
public interface IDebugLogger
{
    void Log(string message);
    void LogError(string message, Exception? ex = null);
    void Clear();
    string GetLog();
    /// <summary>Ends the log with a footer and returns the log file's path.</summary>
    Task<string> SaveToDownloadsAsync();
}
