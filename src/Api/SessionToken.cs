namespace Orate.Api;

/// <summary>
/// The service session token, kept in <see cref="CredentialStore"/> under a key of its own
/// per server.
/// </summary>
public static class SessionToken
{
    // The default service uses the plain key; any other server gets its authority as a suffix.
    private static string Key => OrateApi.BaseUrl == OrateApi.DefaultBaseUrl
        ? "sessionToken"
        : $"sessionToken@{OrateApi.BaseUrl.Authority}";

    /// <summary>
    /// Key is evaluated on each call, but BaseUrl is fixed at startup, so all three methods always
    /// address the same entry.
    /// </summary>
    public static string? Read() => CredentialStore.Read(Key);
    public static void Save(string token) => CredentialStore.Save(Key, token);
    public static void Clear() => CredentialStore.Delete(Key);
}
