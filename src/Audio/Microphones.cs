using NAudio.CoreAudioApi;

namespace Orate.Audio;

/// <summary>
/// The connected microphones and which one the user chose in Settings.
/// </summary>
/// <remarks>
/// The choice is kept by name, not id, so that Settings can still show a chosen microphone that
/// is unplugged right now; while it is away, dictation falls back to the system default.
/// </remarks>
public static class Microphones
{
    private const string NameKey = "microphoneName";

    /// <summary>The chosen microphone's name, or null for the system default.</summary>
    public static string? SelectedName => Preferences.String(NameKey);

    /// <summary>Saves the choice; null goes back to the system default.</summary>
    public static void Select(Microphone? microphone) => Preferences.Set(NameKey, microphone?.Name);

    /// <summary>
    /// The connected capture devices, the system default first, since Settings names the default
    /// after the first entry.
    /// </summary>
    public static IReadOnlyList<Microphone> All()
    {
        using var enumerator = new MMDeviceEnumerator();
        // Role.Console is the default that Windows' sound settings choose as the input device,
        // and the one AudioCapture opens for the system default. A machine with no microphone
        // has no default, and GetDefaultAudioEndpoint would throw.
        string? defaultId = null;
        if (enumerator.HasDefaultAudioEndpoint(DataFlow.Capture, Role.Console))
        {
            using var device = enumerator.GetDefaultAudioEndpoint(DataFlow.Capture, Role.Console);
            defaultId = device.ID;
        }
        var all = new List<Microphone>();
        // Active leaves out devices that are unplugged or disabled, which can't be opened.
        foreach (var device in enumerator.EnumerateAudioEndPoints(DataFlow.Capture, DeviceState.Active))
        {
            using (device) all.Add(new Microphone(device.ID, device.FriendlyName));
        }
        // OrderBy is stable, so the others keep the order Windows lists them in.
        return all.OrderBy(microphone => microphone.Id != defaultId).ToList();
    }

    /// <summary>
    /// The id for AudioCapture.Start: the chosen microphone's while one by that name is connected,
    /// else null for the system default.
    /// </summary>
    public static string? CaptureDeviceId()
    {
        var name = SelectedName;
        return name is null ? null : All().FirstOrDefault(microphone => microphone.Name == name)?.Id;
    }
}
