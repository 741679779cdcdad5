using System;
using System.Collections.Generic;
using System.Text.Json.Serialization;
using Orate;

namespace Orate.Api;

/// Account data. Ids are strings.
public sealed record ApiUser(
    [property: JsonPropertyName("id")] string Id,
    [property: JsonPropertyName("email")] string Email,
    [property: JsonPropertyName("name")] string Name,
    [property: JsonPropertyName("words_remaining")] int WordsRemaining,
    [property: JsonPropertyName("words_per_day")] int? WordsPerDay);

/// Account-level settings that follow the user to every device.
public sealed record RemoteSettings(
    [property: JsonPropertyName("custom_instructions")] string CustomInstructions,
    [property: JsonPropertyName("vocabulary")] List<string> Vocabulary,
    [property: JsonPropertyName("output_script")] string OutputScript,
    [property: JsonPropertyName("cleanup_level")] string CleanupLevel,
    [property: JsonPropertyName("styles")] Dictionary<string, string> Styles,
    // Learned vocabulary terms; null when the server omits them.
    [property: JsonPropertyName("learned_vocabulary")] List<string>? LearnedVocabulary = null);

/// Response of POST v1/vocabulary/learn.
public sealed record LearnResult(
    [property: JsonPropertyName("term")] string Term,
    [property: JsonPropertyName("added")] bool Added,
    [property: JsonPropertyName("settings")] RemoteSettings Settings);

/// PUT v1/settings body — only the settings that differ are filled in; the service keeps the rest.
public sealed record SettingsPatch
{
    /// <summary>
    /// A null property means this setting is not filled in for the patch. An empty string is still
    /// a value, so it is not the same as leaving the setting out.
    /// </summary>
    [JsonPropertyName("custom_instructions")] public string? CustomInstructions { get; init; }
    /// <summary>
    /// Unlike null, an empty list counts as filled in. This body has no learned_vocabulary field,
    /// so learned terms go through v1/vocabulary/learn and cannot be changed with this patch.
    /// </summary>
    [JsonPropertyName("vocabulary")] public List<string>? Vocabulary { get; init; }
    [JsonPropertyName("output_script")] public string? OutputScript { get; init; }
    /// <summary>
    /// The type is a plain string here, as in RemoteSettings, so nothing on the client restricts
    /// which levels can be sent.
    /// </summary>
    [JsonPropertyName("cleanup_level")] public string? CleanupLevel { get; init; }
    /// <summary>
    /// Null leaves styles out of the patch. An empty dictionary is a filled-in value, as with the
    /// vocabulary list.
    /// </summary>
    [JsonPropertyName("styles")] public Dictionary<string, string>? Styles { get; init; }
}

/// A dictation row from the server. Fields the server may omit
/// deserialize as defaults; nullable ones stay nullable.
public sealed record RemoteRecording(
    [property: JsonPropertyName("id")] string Id,
    [property: JsonPropertyName("created_at")] DateTimeOffset CreatedAt,
    [property: JsonPropertyName("duration_ms")] int DurationMs,
    [property: JsonPropertyName("transcript")] string Transcript,
    [property: JsonPropertyName("words")] int Words,
    [property: JsonPropertyName("latency_ms")] int? LatencyMs,
    [property: JsonPropertyName("app_name")] string? AppName = null,
    [property: JsonPropertyName("raw_transcript")] string? RawTranscript = null,
    [property: JsonPropertyName("polish_ms")] int? PolishMs = null);

/// Aggregate totals for a page of rows.
public sealed record RecordingStats(
    [property: JsonPropertyName("dictations")] int Dictations,
    [property: JsonPropertyName("words")] int Words,
    [property: JsonPropertyName("duration_ms")] int DurationMs);
