/*
 * Wraps System.IO and MAUI storage calls behind IFileService. Writes and copies first create the
 * target's parent folder through EnsureDirectoryExistsAsync. Reads and extraction throw
 * FileNotFoundException when the source is missing, while deletes and listings quietly do nothing
 * or return empty for absent paths. The zip helpers build an archive from chosen files or unpack
 * one, and PickFileAsync shows the platform file picker. Most methods do their work synchronously
 * and return already-completed tasks.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Threading.Tasks;
using Microsoft.Maui.Devices;
using Microsoft.Maui.Storage;

namespace PC.doc_Connect_Maui.Services;

/// <summary>
/// Service for file operations
/// </summary>
public class FileService : IFileService
{
    /// <inheritdoc />
    public string GetAppDataDirectory()
    {
        return FileSystem.AppDataDirectory;
    }

    /// <inheritdoc />
    public string GetDocumentsDirectory()
    {
        // On Android the app's private data folder is returned instead of the user's Documents
        // folder.
        if (DeviceInfo.Platform == DevicePlatform.Android)
        {
            return FileSystem.AppDataDirectory;
        }

        return Environment.GetFolderPath(Environment.SpecialFolder.MyDocuments);
    }

    /// <inheritdoc />
    public Task<string> EnsureDirectoryExistsAsync(string path)
    {
        // The check only skips a needless call. The same path is returned so callers can use the
        // result directly.
        if (!Directory.Exists(path))
        {
            Directory.CreateDirectory(path);
        }
        return Task.FromResult(path);
    }

    /// <inheritdoc />
    public async Task WriteTextAsync(string filePath, string content)
    {
        var directory = Path.GetDirectoryName(filePath);
        // A bare file name has no directory part, so nothing is created and the file is written
        // relative to the current working directory.
        if (!string.IsNullOrEmpty(directory))
        {
            await EnsureDirectoryExistsAsync(directory);
        }
        await File.WriteAllTextAsync(filePath, content);
    }

    /// <inheritdoc />
    public async Task<string> ReadTextAsync(string filePath)
    {
        if (!File.Exists(filePath))
        {
            // Checked up front so the exception message carries the full path.
            throw new FileNotFoundException($"File not found: {filePath}");
        }
        return await File.ReadAllTextAsync(filePath);
    }

    /// <inheritdoc />
    public async Task WriteBytesAsync(string filePath, byte[] data)
    {
        var directory = Path.GetDirectoryName(filePath);
        if (!string.IsNullOrEmpty(directory))
        {
            await EnsureDirectoryExistsAsync(directory);
        }
        await File.WriteAllBytesAsync(filePath, data);
    }

    /// <inheritdoc />
    public async Task<byte[]> ReadBytesAsync(string filePath)
    {
        if (!File.Exists(filePath))
        {
            throw new FileNotFoundException($"File not found: {filePath}");
        }
        return await File.ReadAllBytesAsync(filePath);
    }

    /// <inheritdoc />
    public bool FileExists(string filePath)
    {
        return File.Exists(filePath);
    }

    /// <inheritdoc />
    public bool DirectoryExists(string path)
    {
        return Directory.Exists(path);
    }

    /// <inheritdoc />
    public Task DeleteFileAsync(string filePath)
    {
        // A missing file is ignored, so deleting twice does no harm.
        if (File.Exists(filePath))
        {
            File.Delete(filePath);
        }
        return Task.CompletedTask;
    }

    /// <inheritdoc />
    public Task DeleteDirectoryAsync(string path, bool recursive = false)
    {
        if (Directory.Exists(path))
        {
            // With recursive false, Directory.Delete throws IOException on a directory that still
            // has contents.
            Directory.Delete(path, recursive);
        }
        return Task.CompletedTask;
    }

    /// <inheritdoc />
    public async Task CreateZipArchiveAsync(string zipPath, params (string filePath, string entryName)[] files)
    {
        // Ensure target directory exists
        var directory = Path.GetDirectoryName(zipPath);
        if (!string.IsNullOrEmpty(directory))
        {
            await EnsureDirectoryExistsAsync(directory);
        }

        // Delete existing file if it exists
        if (File.Exists(zipPath))
        {
            // Removed first because ZipArchiveMode.Create needs a new file, so the archive always
            // starts empty.
            File.Delete(zipPath);
        }

        using var archive = ZipFile.Open(zipPath, ZipArchiveMode.Create);

        // Source files that don't exist are skipped without error, so the archive may hold fewer
        // entries than requested, or none. The archive is completed and closed when the using
        // scope ends at method exit.
        foreach (var (filePath, entryName) in files)
        {
            if (File.Exists(filePath))
            {
                archive.CreateEntryFromFile(filePath, entryName);
            }
        }
    }

    /// <inheritdoc />
    public async Task ExtractZipArchiveAsync(string zipPath, string destinationPath)
    {
        if (!File.Exists(zipPath))
        {
            throw new FileNotFoundException($"ZIP file not found: {zipPath}");
        }

        await EnsureDirectoryExistsAsync(destinationPath);
        // Overwrite is true, so files already at the destination are replaced by the archive's
        // copies.
        ZipFile.ExtractToDirectory(zipPath, destinationPath, true);
    }

    /// <inheritdoc />
    public string[] GetFiles(string directory, string searchPattern = "*")
    {
        if (!Directory.Exists(directory))
        {
            return Array.Empty<string>();
        }
        // Lists only the top level of the directory, filtered by searchPattern such as *.xml.
        return Directory.GetFiles(directory, searchPattern);
    }

    /// <inheritdoc />
    public async Task CopyFileAsync(string sourceFilePath, string destinationFilePath, bool overwrite = false)
    {
        if (!File.Exists(sourceFilePath))
        {
            throw new FileNotFoundException($"Source file not found: {sourceFilePath}");
        }

        var directory = Path.GetDirectoryName(destinationFilePath);
        if (!string.IsNullOrEmpty(directory))
        {
            await EnsureDirectoryExistsAsync(directory);
        }

        // With overwrite false, File.Copy throws IOException if the destination already exists.
        File.Copy(sourceFilePath, destinationFilePath, overwrite);
    }

    /// <inheritdoc />
    public async Task<string?> PickFileAsync(string? title = null, params string[] allowedExtensions)
    {
        try
        {
            // Extensions are given exactly one leading dot, so zip and .zip both become .zip, and
            // the same list is used on Android and Windows.
            var customFileType = new FilePickerFileType(
                new Dictionary<DevicePlatform, IEnumerable<string>>
                {
                    { DevicePlatform.Android, allowedExtensions.Select(ext => $".{ext.TrimStart('.')}") },
                    { DevicePlatform.WinUI, allowedExtensions.Select(ext => $".{ext.TrimStart('.')}") }
                });

            var options = new PickOptions
            {
                PickerTitle = title ?? "Datei auswählen / Select File",
                FileTypes = allowedExtensions.Length > 0 ? customFileType : null
            };

            // A cancelled pick yields a null result and so returns null; any exception also
            // returns null, so callers can't tell the two apart.
            var result = await FilePicker.PickAsync(options);
            return result?.FullPath;
        }
        catch (Exception)
        {
            return null;
        }
    }
}
