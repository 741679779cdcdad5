namespace Orate;

/// <summary>
/// Live log feed.
///
/// Lines are pushed already formatted. Subscribers are responsible for marshalling onto their own UI thread.
/// </summary>
public static class Log
{
    /// <summary>
    /// Raised on the calling thread, with no lock.
    /// </summary>
    public static event Action<string>? Written;

    public static void Info(string category, string message) => Write(category, message);

    public static void Error(string category, string message) => Write(category, $"ERROR {message}");

    private static void Write(string category, string message)
    {
        // Local wall-clock time, accurate to the millisecond, with no date.
        var line = $"{DateTime.Now:HH:mm:ss.fff} [{category}] {message}";
        Written?.Invoke(line);
    }
}
