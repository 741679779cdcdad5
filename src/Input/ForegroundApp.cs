using System.Diagnostics;
using System.IO;
using System.Runtime.InteropServices;
using System.Text;

namespace Orate.Input;

/// <summary>The app that owns the foreground window, the one a dictation is pasted into.</summary>
public static class ForegroundApp
{
    /// <summary>
    /// A readable name for the app, sent with each dictation for its per-app style: the exe's
    /// description ("Google Chrome", "Visual Studio Code"), else its process name. Null when there
    /// is no foreground window.
    /// </summary>
    public static string? Name()
    {
        if (ProcessId() is not { } pid || ImagePath(pid) is not { } path) return null;
        var description = FileVersionInfo.GetVersionInfo(path).FileDescription;
        return string.IsNullOrWhiteSpace(description) ? Path.GetFileNameWithoutExtension(path) : description.Trim();
    }

    /// <summary>The foreground window's process id, or null when there is no foreground window.</summary>
    public static int? ProcessId()
    {
        var window = GetForegroundWindow();
        if (window == 0) return null;
        GetWindowThreadProcessId(window, out var pid);
        return pid == 0 ? null : (int)pid;
    }

    /// <summary>
    /// The exe's path, read with limited-information access rather than through
    /// Process.MainModule, which an elevated app refuses to a normal one.
    /// </summary>
    private static string? ImagePath(int pid)
    {
        var process = OpenProcess(PROCESS_QUERY_LIMITED_INFORMATION, false, pid);
        if (process == 0) return null;
        try
        {
            var path = new StringBuilder(1024);
            var size = (uint)path.Capacity;
            return QueryFullProcessImageName(process, 0, path, ref size) ? path.ToString() : null;
        }
        finally { CloseHandle(process); }
    }

    // --- Win32 ------------------------------------------------------------

    private const uint PROCESS_QUERY_LIMITED_INFORMATION = 0x1000;

    [DllImport("user32.dll")]
    private static extern nint GetForegroundWindow();

    [DllImport("user32.dll")]
    private static extern uint GetWindowThreadProcessId(nint window, out uint processId);

    [DllImport("kernel32.dll")]
    private static extern nint OpenProcess(uint access, bool inherit, int processId);

    [DllImport("kernel32.dll", CharSet = CharSet.Unicode)]
    private static extern bool QueryFullProcessImageName(nint process, uint flags, StringBuilder name, ref uint size);

    [DllImport("kernel32.dll")]
    private static extern bool CloseHandle(nint handle);
}
