using System.IO;
using System.Runtime.InteropServices;
using System.Windows;
using System.Windows.Interop;
using System.Windows.Media;
using System.Windows.Media.Imaging;

namespace Orate.UI;

/// <summary>
/// Which of a short list of known apps per group are installed, found through their Start menu
/// shortcuts and shown with the icons the shell gives them.
/// </summary>
///
/// <remarks>
/// <para>
/// The names vary, so every spelling of each goes in and the ones that aren't there drop out.
/// </para>
/// </remarks>
public static class InstalledApps
{
    public sealed record App(string Name, ImageSource Icon);

    /// <summary>The installed ones that fit the group, with their real icons, in the order wanted.</summary>
    public static IReadOnlyList<App> For(string group)
    {
        if (Cache.TryGetValue(group, out var cached))
        {
            return cached;
        }

        var found = new List<App>();
        try
        {
            // Start menu shortcuts are searched once per process and shared by all groups. If this
            // step throws, the group is cached as empty and is never looked up again.
            _shortcuts ??= FindShortcuts();
            // A group that is not listed gives an empty list. Apps come back in the order their
            // names appear in that group.
            foreach (var name in Names.GetValueOrDefault(group, []))
            {
                if (!_shortcuts.TryGetValue(name, out var shortcut))
                {
                    continue;
                }
                if (Icon(shortcut) is { } icon)
                {
                    found.Add(new App(name, icon));
                }
            }
        }
        catch (Exception exception) { Log.Error("app", "Looking for installed apps failed: " + exception.Message); }
        // Each group is cached even when nothing turned up, so a missing app is only ever looked
        // for once.
        return Cache[group] = found;
    }

    private static Dictionary<string, string> FindShortcuts()
    {
        // Names are matched without regard to case, so "Microsoft teams" still matches "Microsoft
        // Teams".
        var found = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
        // Folders the process cannot read are skipped rather than stopping the whole walk.
        var options = new EnumerationOptions { RecurseSubdirectories = true, IgnoreInaccessible = true };
        foreach (var folder in new[] { Environment.SpecialFolder.StartMenu, Environment.SpecialFolder.CommonStartMenu })
        {
            var path = Environment.GetFolderPath(folder);
            if (!Directory.Exists(path))
            {
                continue;
            }
            foreach (var shortcut in Directory.EnumerateFiles(path, "*.lnk", options))
            {
                // The per-user Start menu is read first, and TryAdd keeps the first shortcut found
                // for a name. A user shortcut therefore wins over an all-users one with the same
                // name, and duplicates in nested folders are dropped.
                found.TryAdd(Path.GetFileNameWithoutExtension(shortcut), shortcut);
            }
        }
        return found;
    }

    /// <summary>
    /// Several spellings of one app can both match, and each match is listed as a separate entry.
    /// </summary>
    private static readonly Dictionary<string, string[]> Names = new()
    {
        ["personal"] = ["WhatsApp", "Telegram", "Signal", "Discord"],
        ["work"] = ["Slack", "Microsoft Teams", "Zoom", "Zoom Workplace", "Linear"],
        ["email"] = ["Outlook", "Outlook (classic)", "Thunderbird", "Mozilla Thunderbird", "Superhuman"],
        ["code"] = ["Visual Studio Code", "Cursor", "Zed", "Visual Studio 2022", "Visual Studio 2026", "Windows Terminal", "Terminal", "Warp"],
        ["other"] = ["Notion", "Obsidian", "Word", "Google Chrome", "Microsoft Edge", "Firefox", "Arc"],
    };

    private static Dictionary<string, string>? _shortcuts;
    private static readonly Dictionary<string, List<App>> Cache = [];

    private const uint SHGFI_ICON = 0x000000100;

    [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
    private struct SHFILEINFO
    {
        public nint hIcon;
        public int iIcon;
        public uint dwAttributes;
        [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 260)]
        public string szDisplayName;
        [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 80)]
        public string szTypeName;
    }

    [DllImport("shell32.dll", CharSet = CharSet.Unicode, EntryPoint = "SHGetFileInfo")]
    private static extern nint SHGetFileInfo(string path, uint attributes, ref SHFILEINFO info, uint size, uint flags);
    [DllImport("user32.dll", EntryPoint = "DestroyIcon")]
    private static extern bool DestroyIcon(nint icon);
    private const uint SHGFI_LARGEICON = 0x000000000;

    /// <summary>The icon the shell shows for a shortcut, or null when it gives none.</summary>
    /// <remarks>
    /// <para>
    /// The image is copied out of the icon handle, so the handle is destroyed at the end, which
    /// Windows does nothing about on its own.
    /// </para>
    /// </remarks>
    static ImageSource? Icon(string path)
    {
        var info = new SHFILEINFO();
        // A zero return or a zero handle means the shell gave no icon, and the app is then left
        // out of the list.
        if (SHGetFileInfo(path, 0, ref info, (uint)Marshal.SizeOf<SHFILEINFO>(), SHGFI_ICON) == nint.Zero
            || info.hIcon == nint.Zero)
        {
            return null;
        }
        try
        {
            var bitmap = Imaging.CreateBitmapSourceFromHIcon(info.hIcon, Int32Rect.Empty,
                BitmapSizeOptions.FromEmptyOptions());
            // Frozen, the bitmap can be cached and used from any thread after the handle is gone.
            bitmap.Freeze();
            return bitmap;
        }
        finally
        {
            // This runs even when conversion throws, so an icon handle never outlives this call.
            DestroyIcon(info.hIcon);
        }
    }
}
