/*
 * Reads the foreground window through user32 and its process's full image path through kernel32,
 * and minimizes that window when a rule asks for it. IsSelectable decides which executables a
 * parent may select: fully qualified local .exe files that exist outside the Windows folder.
 */
using System.IO;
using System.Runtime.InteropServices;

namespace IxleTro.App;

internal static class ForegroundMonitor
{
    /// <summary>The foreground window and the full image path of its process.</summary>
    internal sealed record ForegroundApp(nint Window, string Path);

    private const uint QueryLimitedInformation = 0x1000;
    private const int Minimize = 6;
    /// <summary>Reused by every tick: only the monitor on the UI thread reads the foreground app.</summary>
    private static readonly char[] ImagePath = new char[32768];

    /// <summary>Null when no window is in front or its process isn't one of the applications.</summary>
    public static ForegroundApp? ReadSelected(HashSet<string> applications)
    {
        var window = GetForegroundWindow();
        if (window == 0 || GetWindowThreadProcessId(window, out var processId) == 0) return null;
        var process = OpenProcess(QueryLimitedInformation, false, processId);
        if (process == 0) return null;
        try
        {
            var length = ImagePath.Length;
            if (!QueryFullProcessImageNameW(process, 0, ImagePath, ref length)) return null;
            var path = new string(ImagePath, 0, length);
            return applications.Contains(path) ? new ForegroundApp(window, path) : null;
        }
        finally { CloseHandle(process); }
    }

    public static bool MinimizeApp(ForegroundApp app) => ShowWindowAsync(app.Window, Minimize);

    public static bool IsSelectable(string path)
    {
        if (!Path.IsPathFullyQualified(path) || path.StartsWith(@"\\", StringComparison.Ordinal)) return false;
        var full = Path.GetFullPath(path);
        var windows = Path.TrimEndingDirectorySeparator(Environment.GetFolderPath(Environment.SpecialFolder.Windows)) + Path.DirectorySeparatorChar;
        return string.Equals(Path.GetExtension(full), ".exe", StringComparison.OrdinalIgnoreCase) && File.Exists(full)
            && !full.StartsWith(windows, StringComparison.OrdinalIgnoreCase);
    }

    [DllImport("user32.dll")] private static extern nint GetForegroundWindow();
    [DllImport("user32.dll")] private static extern uint GetWindowThreadProcessId(nint window, out uint processId);
    [DllImport("user32.dll")] private static extern bool ShowWindowAsync(nint window, int command);
    [DllImport("kernel32.dll", SetLastError = true)] private static extern nint OpenProcess(uint access, bool inherit, uint processId);
    [DllImport("kernel32.dll", CharSet = CharSet.Unicode, SetLastError = true)] private static extern bool QueryFullProcessImageNameW(nint process, int flags, [Out] char[] name, ref int size);
    [DllImport("kernel32.dll")] private static extern bool CloseHandle(nint handle);
}
