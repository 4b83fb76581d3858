/*
 * Keeps a per-run text log. Each Log or LogError call stamps the entry with the time of day, adds
 * it to an in-memory buffer, and at once appends that buffer to a file in the documents folder,
 * emptying the buffer on success. A single lock guards the buffer, so entries from several threads
 * don't interleave mid-write. Clear writes the session header again and SaveToDownloadsAsync
 * writes a footer; both add to the same file, which is never truncated.
 */
using System;
using System.Linq;
using System.Text;
using System.IO;
using System.Threading.Tasks;
using Microsoft.Maui.Devices;

namespace PC.doc_Connect_Maui.Services;

/// <summary>
/// Debug Logger Service - tracks actions in memory AND logs to file
/// </summary>
public class DebugLogger : IDebugLogger
{
    /// <summary>
    /// Holds only entries not yet written out; a successful FlushToFile empties it, so it stays
    /// small while the file keeps growing.
    /// </summary>
    private readonly StringBuilder _logBuffer;
    private DateTime _sessionStart;
    private readonly string _logFilePath;
    private readonly object _lock = new();

    public DebugLogger()
    {
        _logBuffer = new StringBuilder();
        _sessionStart = DateTime.Now;

        // Setup log file path (Documents folder)
        var docsFolder = Environment.GetFolderPath(Environment.SpecialFolder.MyDocuments);
        // Taken once at construction, to the second, so the whole run writes to one file whose
        // name ends in that time.
        var timestamp = DateTime.Now.ToString("yyyyMMdd_HHmmss");

        _logFilePath = Path.Combine(
            docsFolder,
            DeviceInfo.Platform == DevicePlatform.WinUI
                ? $"pcdoc_app_log_WIN_v5_{timestamp}.txt"
               : $"pcdoc_app_log_ANDROID_v11_{timestamp}.txt"
        );

        Log("=== PC.doc-Connect Android Serial Debug Log ===");
        Log($"Session started: {_sessionStart:yyyy-MM-dd HH:mm:ss}");
        Log($"Device: " + DeviceInfo.Current.Model);
        Log($"Platform: {DeviceInfo.Current.Platform}");
        Log($"OS Version: " + DeviceInfo.Current.VersionString);
        Log("===========================================");
        Log("");
    }

    public void Log(string message)
    {
        lock (_lock)
        {
            // Entries carry the time of day with milliseconds, e.g. [14:05:09.123] Port opened;
            // the date appears only in the session header.
            var timestamp = DateTime.Now.ToString("HH:mm:ss.fff");
            var fullMessage = $"[{timestamp}] {message}";

            // Add to memory buffer
            _logBuffer.AppendLine(fullMessage);

            // Write to file immediately
            FlushToFile();
        }
    }

    public void LogError(string message, Exception? ex = null)
    {
        lock (_lock)
        {
            var timestamp = DateTime.Now.ToString("HH:mm:ss.fff");
            var fullMessage = $"[{timestamp}] ❌ ERROR: {message}";

            // Add to memory buffer
            _logBuffer.AppendLine(fullMessage);

            if (ex != null)
            {
                _logBuffer.AppendLine($"[{timestamp}]   Exception: {ex.GetType().Name}");
                _logBuffer.AppendLine($"[{timestamp}]   Message: {ex.Message}");
                _logBuffer.AppendLine($"[{timestamp}]   StackTrace: {ex.StackTrace}");
            }

            // Write to file immediately
            FlushToFile();
        }
    }

    /// <summary>
    /// Flushes buffered log entries to file
    /// </summary>
    private void FlushToFile()
    {
        try
        {
            // Appends rather than overwrites, so entries kept after a failed write go out together
            // with the next successful one.
            File.AppendAllText(_logFilePath, _logBuffer.ToString());
            _logBuffer.Clear();
        }
        catch
        {
            // Silently ignore file write errors to prevent logging from crashing the app
        }
    }

    public void Clear()
    {
        lock (_lock)
        {
            // Drops only entries that were never written; lines already in the file stay, and the
            // new header is appended after them. Calling Log while holding _lock works because C#
            // locks are re-entrant for the same thread.
            _logBuffer.Clear();

            _sessionStart = DateTime.Now;

            Log("=== PC.doc-Connect Android Serial Debug Log ===");
            Log($"Session started: {_sessionStart:yyyy-MM-dd HH:mm:ss}");
            Log($"Device: " + DeviceInfo.Current.Model);
            Log($"Platform: {DeviceInfo.Current.Platform}");
            Log($"OS Version: " + DeviceInfo.Current.VersionString);
            Log("===========================================");
            Log("");
        }
    }

    public string GetLog()
    {
        lock (_lock)
        {
            // Every successful flush empties the buffer, so this usually returns an empty string
            // and holds only entries whose file write failed.
            return _logBuffer.ToString();
        }
    }

    /// <summary>
    /// Finalizes the log file with session end information
    /// </summary>
    public async Task<string> SaveToDownloadsAsync()
    {
        try
        {
            // Appends a footer to the existing file and returns its path; no copy is made.
            // Duration counts from construction or the last Clear, e.g. a start at 10:00:00 and an
            // end at 10:01:30.5 give 90.50 seconds.
            Log("");
            Log("===========================================");
            Log($"Session ended: {DateTime.Now:yyyy-MM-dd HH:mm:ss}");
            Log($"Duration: {(DateTime.Now - _sessionStart).TotalSeconds:F2} seconds");
            Log("=== End of Log ===");

            await Task.CompletedTask; // To make it async
            return _logFilePath;
        }
        catch (Exception ex)
        {
            LogError("Failed to finalize log file", ex);
            throw;
        }
    }
}
