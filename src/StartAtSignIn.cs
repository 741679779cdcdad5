using Microsoft.Win32;

namespace Orate;

/// <summary>
/// Start at sign-in: a per-user Run-key value pointing at the running exe with
/// the background flag — no scheduled task, no elevation.
/// </summary>
public static class StartAtSignIn
{
    private const string RunKey = @"Software\Microsoft\Windows\CurrentVersion\Run";
    private const string ValueName = "Orate";
    public const string BackgroundArgument = "-background";

    /// <summary>
    /// Quoted so a path with spaces still parses as one program plus the background flag.
    /// </summary>
    private static string Command => $"\"{Environment.ProcessPath}\" {BackgroundArgument}";

    public static bool IsEnabled
    {
        get
        {
            using var key = Registry.CurrentUser.OpenSubKey(RunKey);
            return key?.GetValue(ValueName) is string;
        }
        set
        {
            try
            {
                using var key = Registry.CurrentUser.CreateSubKey(RunKey)!;
                if (value) key.SetValue(ValueName, Command);
                else key.DeleteValue(ValueName, throwOnMissingValue: false);
            }
            catch (Exception ex) { Log.Error("app", $"Couldn't change start at sign-in: {ex.Message}"); }
        }
    }

    /// <summary>The one-time default: on, but only when the user never chose
    /// either way.</summary>
    public static void EnableOnFirstRun()
    {
        // Once chosen is recorded, later runs never turn the entry back on, even if the user
        // removed it.
        if (Preferences.Bool("startAtSignInChosen")) return;
        Preferences.Set("startAtSignInChosen", true);
        IsEnabled = true;
    }

    public static void Refresh()
    {
        // Only rewrites an existing entry, so an entry the user turned off stays off.
        if (!IsEnabled) return;
        using var key = Registry.CurrentUser.OpenSubKey(RunKey);
        // Rewrites the command when the exe has moved, so sign-in doesn't launch a stale path.
        if (key?.GetValue(ValueName) as string != Command) IsEnabled = true;
    }
}
