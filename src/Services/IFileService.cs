namespace PC.doc_Connect_Maui.Services;

/// <summary>
/// File, folder and zip operations, and the platform file picker.
/// </summary>
public interface IFileService
{
    /// <summary>The app's own data folder.</summary>
    string GetAppDataDirectory();
    /// <summary>The user's documents folder (the app data folder on Android).</summary>
    string GetDocumentsDirectory();
    /// <summary>Creates the folder if it is missing and returns its path.</summary>
    Task<string> EnsureDirectoryExistsAsync(string path);
    Task WriteTextAsync(string filePath, string content);
    /// <summary>Throws FileNotFoundException for a missing file.</summary>
    Task<string> ReadTextAsync(string filePath);
    Task WriteBytesAsync(string filePath, byte[] data);
    /// <summary>Throws FileNotFoundException for a missing file.</summary>
    Task<byte[]> ReadBytesAsync(string filePath);
    bool FileExists(string filePath);
    bool DirectoryExists(string path);
    /// <summary>Does nothing for a missing file.</summary>
    Task DeleteFileAsync(string filePath);
    /// <summary>Does nothing for a missing folder.</summary>
    Task DeleteDirectoryAsync(string path, bool recursive = false);
    /// <summary>Creates a new archive holding each existing file under its entry name.</summary>
    Task CreateZipArchiveAsync(string zipPath, params (string filePath, string entryName)[] files);
    /// <summary>Extracts the archive, overwriting files already there.</summary>
    Task ExtractZipArchiveAsync(string zipPath, string destinationPath);
    /// <summary>The files directly in the folder, empty for a missing folder.</summary>
    string[] GetFiles(string directory, string searchPattern = "*");
    Task CopyFileAsync(string sourceFilePath, string destinationFilePath, bool overwrite = false);
    /// <summary>The picked file's path, or null when the pick is cancelled or fails.</summary>
    Task<string?> PickFileAsync(string? title = null, params string[] allowedExtensions);
}
