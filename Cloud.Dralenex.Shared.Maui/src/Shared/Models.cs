using System.Runtime.InteropServices;

namespace Cloud.Dralenex.Shared.Models;

/// <summary>
/// The update manifest: JSON {"version": 1.2, "packageUri": "http://..."}.
/// </summary>
public class UpdateManifest
{
    public decimal Version { get; set; }
    public string PackageUri { get; set; } = string.Empty;
}

public enum KnownFolder
{
    Downloads,
}

public static class KnownFolders
{
    static readonly Dictionary<KnownFolder, Guid> _folderIds = new()
    {
        [KnownFolder.Downloads] = new("374DE290-123F-4565-9164-39C4925E467B"),
    };

    /// <summary>
    /// The user's folder: the shell's known folder on Windows, else the folder of that name in the
    /// home folder, created when missing.
    /// </summary>
    public static string GetPath(KnownFolder knownFolder)
    {
        if (OperatingSystem.IsWindows())
        {
            SHGetKnownFolderPath(_folderIds[knownFolder], 0, IntPtr.Zero, out var path);
            return path;
        }

        return Directory.CreateDirectory(Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.UserProfile), knownFolder.ToString())).FullName;
    }

    [DllImport("shell32.dll", CharSet = CharSet.Unicode, ExactSpelling = true, PreserveSig = false)]
    static extern void SHGetKnownFolderPath([MarshalAs(UnmanagedType.LPStruct)] Guid rfid, uint dwFlags, IntPtr hToken, out string pszPath);
}
