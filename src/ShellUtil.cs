using System;
using System.Diagnostics;
using System.Runtime.InteropServices;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Interop;

namespace home_file_manager;

/// <summary>
/// Local drive operations that only the Windows shell offers: the recycle bin and the properties
/// dialog.
/// </summary>
public static class ShellUtil
{
    private const uint SHOP_FILEPATH = 0x2;

    [DllImport("shell32.dll", CharSet = CharSet.Unicode)]
    private static extern int SHEmptyRecycleBin(IntPtr hwnd, string pszRootPath, uint dwFlags);

    [DllImport("shell32.dll", CharSet = CharSet.Unicode)]
    [return: MarshalAs(UnmanagedType.Bool)]
    private static extern bool SHObjectProperties(IntPtr hwnd, uint shopObjectType, string pszObjectName, string? pszPropertyPage);

    /// <summary>
    /// Empties the recycle bin of the drive named like "C:\"; the shell asks for confirmation and
    /// shows its progress.
    /// </summary>
    public static void EmptyTrash(string driveName)
    {
        SHEmptyRecycleBin(IntPtr.Zero, driveName, 0);
    }

    /// <summary>
    /// Opens the recycle bin in Explorer, which lists the deleted items of every local drive.
    /// </summary>
    public static Task OpenTrash(FileSystemDrive drive)
    {
        return Task.Run(() => Process.Start(new ProcessStartInfo("explorer.exe", "shell:RecycleBinFolder") { UseShellExecute = true })?.Dispose());
    }

    /// <summary>
    /// Shows the shell's properties dialog of a file, folder or drive; false when the shell refuses.
    /// </summary>
    public static bool ShowProperties(string path, Window owner)
    {
        var hwnd = owner == null ? IntPtr.Zero : new WindowInteropHelper(owner).Handle;
        return SHObjectProperties(hwnd, SHOP_FILEPATH, path, null);
    }
}
