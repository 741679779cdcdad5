/*
 * Keeps the app's settings in one JSON object, read from disk once when the class is first used,
 * with an in-memory Overrides dictionary that every getter checks before the file. Getters and
 * writers share one lock over the object. Each Set changes the object and then rewrites the whole
 * file, indented. Typed getters return null (or false for Bool) when a key is missing or holds a
 * different JSON type. Overrides are never written to the file and stay in front even after a Set
 * on the same key.
 */
using System.Globalization;
using System.IO;
using System.Text.Json;
using System.Text.Json.Nodes;

namespace Orate;

/// <summary>
/// The app's settings, in one plain JSON file
/// (<c>%AppData%\Orate\preferences.json</c>), saved on every change.
/// </summary>
public static class Preferences
{
    private static readonly string FilePath = Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "Orate", "preferences.json");
    private static readonly object Gate = new();
    /// <summary>
    /// Filled during static initialisation, so the file is read at most once per process; a later
    /// external edit is not seen.
    /// </summary>
    private static JsonObject _values = Load();

    /// <summary>Overrides the file can't win against.</summary>
    public static Dictionary<string, string> Overrides { get; } = new();

    public static string? String(string key)
    {
        if (Overrides.TryGetValue(key, out var overridden)) return overridden;
        // A key holding a nested object, an array or a number reads as null, because of the
        // JsonValue cast and the string TryGetValue.
        lock (Gate) return (_values[key] as JsonValue)?.TryGetValue<string>(out var value) == true ? value : null;
    }

    public static int? Int(string key)
    {
        // An override of "12" reads as 12; "abc" reads as null, and the saved value is not used.
        if (Overrides.TryGetValue(key, out var overridden))
            return int.TryParse(overridden, out var parsed) ? parsed : null;
        lock (Gate) return (_values[key] as JsonValue)?.TryGetValue<int>(out var value) == true ? value : null;
    }

    public static double? Double(string key)
    {
        // As with Int, an override that isn't a number reads as unset, not as the saved value.
        if (Overrides.TryGetValue(key, out var overridden))
            return double.TryParse(overridden, CultureInfo.InvariantCulture, out var parsed) ? parsed : null;
        lock (Gate) return (_values[key] as JsonValue)?.TryGetValue<double>(out var value) == true ? value : null;
    }

    /// <summary>Defaults to false when unset.</summary>
    public static bool Bool(string key)
    {
        // The match is exact, so "True" or "yes" read as false.
        if (Overrides.TryGetValue(key, out var overridden))
            return overridden is "YES" or "true" or "1";
        lock (Gate) return (_values[key] as JsonValue)?.TryGetValue<bool>(out var value) == true && value;
    }

    /// <summary>
    /// Passing null removes the key, so later reads return null rather than an empty string.
    /// </summary>
    public static void Set(string key, string? value) => Write(key, value is null ? null : JsonValue.Create(value));

    public static void Set(string key, int value) => Write(key, JsonValue.Create(value));

    public static void Set(string key, double value) => Write(key, JsonValue.Create(value));

    public static void Set(string key, bool value) => Write(key, JsonValue.Create(value));

    private static void Write(string key, JsonNode? value)
    {
        lock (Gate)
        {
            if (value is null) _values.Remove(key);
            else _values[key] = value;
            // A failed save is only logged; the change stays in memory, so reads see it until the
            // process ends.
            try
            {
                Directory.CreateDirectory(Path.GetDirectoryName(FilePath)!);
                File.WriteAllText(FilePath, _values.ToJsonString(new JsonSerializerOptions { WriteIndented = true }));
            }
            catch (Exception ex) { Log.Error("app", $"Couldn't save preferences: {ex.Message}"); }
        }
    }

    private static JsonObject Load()
    {
        try
        {
            // A file whose root is not an object, such as an array, falls through to an empty
            // object, just as a missing or unparsable file does.
            if (File.Exists(FilePath) && JsonNode.Parse(File.ReadAllText(FilePath)) is JsonObject loaded)
                return loaded;
        }
        catch (Exception) { /* an unreadable file means defaults */ }
        return new JsonObject();
    }
}
