namespace Orate.Input;

/// <summary>
/// The push-to-talk key: a left or right Ctrl, Alt or Shift, chosen in Settings and kept in
/// Preferences as its virtual-key code.
/// </summary>
public static class Hotkey
{
    private const string Key = "hotkey";

    /// <summary>
    /// Right Ctrl: few shortcuts use it, and unlike Right Alt it is not AltGr on the layouts
    /// that type accented letters with it.
    /// </summary>
    private const int Default = 0xA3;   // VK_RCONTROL

    /// <summary>Raised on the thread that set <see cref="Current"/>.</summary>
    public static event Action? Changed;

    public static int Current
    {
        get => Preferences.Int(Key) ?? Default;
        set
        {
            Preferences.Set(Key, value);
            Changed?.Invoke();
        }
    }

    public static string DisplayName(int vk) => vk switch
    {
        0xA0 => "Left Shift",
        0xA1 => "Right Shift",
        0xA2 => "Left Ctrl",
        0xA3 => "Right Ctrl",
        0xA4 => "Left Alt",
        0xA5 => "Right Alt",
        // Only reachable through a hand-edited preferences file, since Settings takes only the six
        // above.
        _ => $"Key {vk}",
    };
}
