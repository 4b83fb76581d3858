namespace PC.doc_Connect_Maui.Models;

/// <summary>
/// What the login page does after signing in; MainViewModel stores it in the settings before it
/// opens the login page.
/// </summary>
public enum SyncMode
{
    /// <summary>Uploads SecuFile.zip from a direct tester read.</summary>
    ExportOnly,
    /// <summary>Uploads SecuFile_sync.zip, then writes the portal's data back to the tester.</summary>
    Sync,
    /// <summary>Uploads Pcadata.zip from the database import.</summary>
    PcDataUpload,
    /// <summary>Opens the customer selection after a read through the external program.</summary>
    PsFileSync
}
