namespace Orate.Api;

/// <summary>
/// The account's own settings. Loaded once signed in and changed in one place:
/// send the patch and take back what the account holds.
/// </summary>
public sealed class SettingsStore
{
    public static SettingsStore Shared { get; } = new();

    public RemoteSettings? Settings { get; private set; }
    public string? LoadError { get; private set; }
    public event Action? Changed;

    /// <summary>
    /// A failed load keeps the previous Settings and only records the error message; listeners are
    /// notified either way.
    /// </summary>
    public async Task LoadAsync()
    {
        try
        {
            Settings = await OrateApi.SettingsAsync();
            LoadError = null;
        }
        catch (Exception ex)
        {
            LoadError = ex.Message;
        }
        Changed?.Invoke();
    }

    /// <summary>Patches the account's copy — the reply is that copy, which is what's shown.</summary>
    public async Task UpdateAsync(SettingsPatch patch)
    {
        // If the request fails the exception propagates, Settings keeps its old value, and Changed
        // is not raised.
        Settings = await OrateApi.UpdateSettingsAsync(patch);
        Changed?.Invoke();
    }

    /// <summary>Takes a settings copy the caller already holds, without going back through the network.</summary>
    public void Replace(RemoteSettings settings)
    {
        Settings = settings;
        LoadError = null;
        Changed?.Invoke();
    }

    /// <summary>Clears the settings and any load error.</summary>
    public void Reset()
    {
        // Listeners see Settings as null after this, the same state as before the first load.
        Settings = null;
        LoadError = null;
        Changed?.Invoke();
    }
}
