/*
 * Opens the platform's file manager on a path. A folder is opened itself, while a file is shown
 * selected in its folder on Windows and macOS; on other systems only its parent folder is opened
 * through xdg-open. Any failure to start the process is ignored.
 */
using System.Diagnostics;
using System.IO;
using System.Runtime.InteropServices;

namespace SolnoLix.Services;

public static class PlatformService
{
    public static void ShowInFolder(string filePath)
    {
        if (string.IsNullOrWhiteSpace(filePath)) return;
        try
        {
            if (Directory.Exists(filePath))
            {
                if (RuntimeInformation.IsOSPlatform(OSPlatform.Windows))
                    Process.Start(new ProcessStartInfo("explorer.exe", $"\"{filePath}\"") { UseShellExecute = true });
                else if (RuntimeInformation.IsOSPlatform(OSPlatform.OSX))
                    Process.Start(new ProcessStartInfo("open") { ArgumentList = { filePath } });
                else
                    Process.Start(new ProcessStartInfo("xdg-open") { ArgumentList = { filePath } });
                return;
            }
            // Explorer's /select switch and open -R reveal the file itself; xdg-open has no such
            // option, so the directory is opened instead.
            if (RuntimeInformation.IsOSPlatform(OSPlatform.Windows))
                Process.Start(new ProcessStartInfo("explorer.exe", $"/select,\"{filePath}\"") { UseShellExecute = true });
            else if (RuntimeInformation.IsOSPlatform(OSPlatform.OSX))
                Process.Start(new ProcessStartInfo("open") { ArgumentList = { "-R", filePath } });
            else
            {
                var dir = Path.GetDirectoryName(filePath);
                if (!string.IsNullOrEmpty(dir))
                    Process.Start(new ProcessStartInfo("xdg-open") { ArgumentList = { dir } });
            }
        }
        catch { /* best-effort */ }
    }
}
