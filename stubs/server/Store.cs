// STAND-IN for Orate's hosted service (shared/service.md), for tests and local runs only.
// The accounts live in this process's memory behind one lock and are gone when it stops; sign-in
// codes are printed on the console instead of emailed, and the words pack is a table of its own.
using System.Globalization;
using System.Security.Cryptography;
using System.Text.Json;

namespace Orate.StubServer;

/// <summary>A failure answered as <c>{"error": code, "message": text}</c> with a 4xx status (the
/// stream sends the same code and text as an error message).</summary>
public sealed class ApiError(int status, string code, string message) : Exception(message)
{
    public int Status { get; } = status;
    public string Code { get; } = code;

    public static ApiError Invalid(string message) => new(400, "invalid_request", message);
}

// What goes out on the wire; the snake_case policy names the fields (words_remaining, ...).
public sealed record UserDto(string Id, string Email, string Name, int WordsRemaining, int? WordsPerDay);

public sealed record SettingsDto(string CustomInstructions, List<string> Vocabulary, string OutputScript,
    string CleanupLevel, Dictionary<string, string> Styles, List<string> LearnedVocabulary);

public sealed record RecordingDto(string Id, DateTimeOffset CreatedAt, int DurationMs, string Transcript, int Words,
    int? LatencyMs, string? AppName, string? RawTranscript, int? PolishMs);

public sealed record StatsDto(int Dictations, int Words, int DurationMs);

public sealed class Recording
{
    public required long Seq { get; init; }
    public string Id => "rec_" + Seq.ToString(CultureInfo.InvariantCulture);
    public required DateTimeOffset CreatedAt { get; init; }
    public required int DurationMs { get; init; }
    public required string Transcript { get; init; }
    public required int Words { get; init; }
    public required int LatencyMs { get; init; }
    public string? AppName { get; init; }

    // The stand-in does no cleanup pass, so the raw transcript is the transcript and polish_ms is null.
    public RecordingDto Dto() => new(Id, CreatedAt, DurationMs, Transcript, Words, LatencyMs, AppName, Transcript, null);

    /// <summary>The cursor "before=rec_N" names the recording N; older ones have smaller numbers.</summary>
    public static long ParseCursor(string cursor) =>
        cursor.StartsWith("rec_", StringComparison.Ordinal)
        && long.TryParse(cursor.AsSpan(4), NumberStyles.None, CultureInfo.InvariantCulture, out var seq)
            ? seq : throw new ApiError(400, "invalid_cursor", "That page cursor isn't one this service gave out.");
}

/// <summary>One account. Only touched inside <see cref="Store.Locked{T}"/>.</summary>
public sealed class Account(string id, string email)
{
    public const int PageSize = 20;

    public static readonly string[] Levels = ["verbatim", "light", "medium", "high"];
    public static readonly string[] Scripts = ["native", "romanized", "mixed"];
    public static readonly string[] Groups = ["personal", "work", "email", "code", "other"];
    public static readonly string[] Tones = ["casual", "balanced", "formal"];

    public string Id { get; } = id;
    public string Email { get; } = email;
    public string Name { get; set; } = "";
    public int WordsRemaining { get; set; } = Store.StartingWords;

    string _customInstructions = "";
    List<string> _vocabulary = [];
    readonly List<string> _learned = [];
    string _outputScript = "native";
    string _cleanupLevel = "medium";
    readonly Dictionary<string, string> _styles = Groups.ToDictionary(group => group, _ => "balanced");

    // Oldest first; sequence numbers only grow, so the list stays in that order.
    readonly List<Recording> _recordings = [];

    public UserDto User() => new(Id, Email, Name, WordsRemaining, WordsPerDay());

    /// <summary>The average words a day from the day of the oldest recording kept to today (UTC),
    /// both counted; null with no history.</summary>
    int? WordsPerDay()
    {
        if (_recordings.Count == 0) return null;
        var days = (DateTimeOffset.UtcNow.UtcDateTime.Date - _recordings[0].CreatedAt.UtcDateTime.Date).Days + 1;
        return (int)Math.Round(_recordings.Sum(r => (long)r.Words) / (double)Math.Max(1, days));
    }

    public SettingsDto Settings() => new(_customInstructions, [.. _vocabulary], _outputScript, _cleanupLevel,
        new Dictionary<string, string>(_styles), [.. _learned]);

    /// <summary>Each field the body carries replaces the stored one, except styles, which merge key
    /// by key. Everything is checked before anything changes. learned_vocabulary is read-only here
    /// (it grows through vocabulary/learn), and unknown fields are ignored.</summary>
    public void PatchSettings(JsonElement body)
    {
        if (body.ValueKind != JsonValueKind.Object) throw ApiError.Invalid("The body must be a JSON object.");
        string? instructions = null, script = null, level = null;
        List<string>? vocabulary = null;
        Dictionary<string, string>? styles = null;

        foreach (var field in body.EnumerateObject())
        {
            if (field.Value.ValueKind == JsonValueKind.Null) continue; // the same as leaving it out
            switch (field.Name)
            {
                case "custom_instructions":
                    instructions = Text(field);
                    break;
                case "output_script":
                    script = OneOf(field, Scripts);
                    break;
                case "cleanup_level":
                    level = OneOf(field, Levels);
                    break;
                case "vocabulary":
                    if (field.Value.ValueKind != JsonValueKind.Array) throw Bad(field, "a list of words");
                    vocabulary = [];
                    foreach (var item in field.Value.EnumerateArray())
                    {
                        if (item.ValueKind != JsonValueKind.String) throw Bad(field, "a list of words");
                        var word = item.GetString()!.Trim();
                        // Blank entries go; a word already there in any letter case isn't added twice.
                        if (word.Length > 0 && !vocabulary.Contains(word, StringComparer.OrdinalIgnoreCase))
                            vocabulary.Add(word);
                    }
                    break;
                case "styles":
                    if (field.Value.ValueKind != JsonValueKind.Object) throw Bad(field, "an object of app group to style");
                    styles = [];
                    foreach (var style in field.Value.EnumerateObject())
                    {
                        if (!Groups.Contains(style.Name))
                            throw new ApiError(400, "invalid_settings", $"Unknown app group \"{style.Name}\"; one of {string.Join(", ", Groups)}.");
                        styles[style.Name] = OneOf(style, Tones);
                    }
                    break;
            }
        }

        if (instructions != null) _customInstructions = instructions;
        if (script != null) _outputScript = script;
        if (level != null) _cleanupLevel = level;
        if (styles != null) foreach (var (group, tone) in styles) _styles[group] = tone;
        if (vocabulary != null)
        {
            _vocabulary = vocabulary;
            // A learned word the user removed is no longer learned, so it isn't marked if added again.
            _learned.RemoveAll(word => !_vocabulary.Contains(word));
        }
    }

    static string Text(JsonProperty field) =>
        field.Value.ValueKind == JsonValueKind.String ? field.Value.GetString()! : throw Bad(field, "text");

    static string OneOf(JsonProperty field, string[] allowed)
    {
        var value = field.Value.ValueKind == JsonValueKind.String ? field.Value.GetString()! : null;
        return value != null && allowed.Contains(value) ? value : throw Bad(field, "one of " + string.Join(", ", allowed));
    }

    static ApiError Bad(JsonProperty field, string expected) =>
        new(400, "invalid_settings", $"{field.Name} must be {expected}.");

    /// <summary>A correction the user made: the corrected word joins the vocabulary, and is marked
    /// learned, unless the vocabulary already holds it in any letter case.</summary>
    public (string Term, bool Added) Learn(string corrected)
    {
        var term = corrected.Trim();
        if (term.Length == 0) throw ApiError.Invalid("corrected must be a word.");
        if (_vocabulary.Contains(term, StringComparer.OrdinalIgnoreCase)) return (term, false);
        _vocabulary.Add(term);
        _learned.Add(term);
        return (term, true);
    }

    /// <summary>Stores a finished dictation and takes its words from the balance, never below zero.</summary>
    public Recording AddRecording(long seq, string transcript, int words, int durationMs, int latencyMs, string? appName)
    {
        var recording = new Recording
        {
            Seq = seq, CreatedAt = DateTimeOffset.UtcNow, DurationMs = durationMs, Transcript = transcript,
            Words = words, LatencyMs = latencyMs, AppName = appName,
        };
        _recordings.Add(recording);
        WordsRemaining = Math.Max(0, WordsRemaining - words);
        return recording;
    }

    /// <summary>Newest first, <see cref="PageSize"/> at a time; the cursor of the next page is the
    /// id of this page's oldest row, and null when nothing older is left.</summary>
    public (List<RecordingDto> Page, string? NextBefore) Page(string? before)
    {
        var older = before is null ? long.MaxValue : Recording.ParseCursor(before);
        var rows = _recordings.Where(r => r.Seq < older).OrderByDescending(r => r.Seq).Take(PageSize + 1).ToList();
        var more = rows.Count > PageSize;
        if (more) rows.RemoveAt(PageSize);
        return (rows.Select(r => r.Dto()).ToList(), more ? rows[^1].Id : null);
    }

    public StatsDto Stats(DateTimeOffset since)
    {
        var rows = _recordings.Where(r => r.CreatedAt >= since).ToList();
        return new(rows.Count, rows.Sum(r => r.Words), rows.Sum(r => r.DurationMs));
    }

    public bool Delete(string id) => _recordings.RemoveAll(r => r.Id == id) > 0;

    /// <summary>Null deletes every recording; N deletes those made more than N days ago.</summary>
    public int DeleteOlderThan(int? days)
    {
        if (days is null) { var all = _recordings.Count; _recordings.Clear(); return all; }
        var cutoff = DateTimeOffset.UtcNow.AddDays(-days.Value);
        return _recordings.RemoveAll(r => r.CreatedAt < cutoff);
    }
}

/// <summary>Every account, session and pending sign-in code, behind one lock.</summary>
public sealed class Store
{
    public const int StartingWords = 2000;
    static readonly TimeSpan ResendAfter = TimeSpan.FromSeconds(30);
    static readonly TimeSpan CodeLifetime = TimeSpan.FromMinutes(10);

    readonly object _gate = new();
    readonly Dictionary<string, Account> _accounts = new(StringComparer.Ordinal); // by email
    readonly Dictionary<string, (Account Account, string? Device)> _sessions = new(StringComparer.Ordinal); // by token
    readonly Dictionary<string, (string Code, DateTimeOffset SentAt)> _codes = new(StringComparer.Ordinal); // by email
    readonly Dictionary<string, (string Email, int Words, string Currency)> _checkouts = new(StringComparer.Ordinal);
    long _lastRecording;

    public T Locked<T>(Func<T> work) { lock (_gate) return work(); }

    /// <summary>Runs <paramref name="work"/> on the token's account, under the lock; an unknown or
    /// missing token is 401 unauthorized.</summary>
    public T With<T>(string? token, Func<Account, T> work)
    {
        lock (_gate) return work(Authenticate(token));
    }

    public Account Authenticate(string? token)
    {
        lock (_gate)
        {
            return token != null && _sessions.TryGetValue(token, out var session)
                ? session.Account
                : throw new ApiError(401, "unauthorized", "Sign in to Orate.");
        }
    }

    /// <summary>Stores a finished dictation (nothing heard stores nothing and costs nothing) and
    /// answers its id, or null, with the balance left.</summary>
    public (string? RecordingId, int WordsRemaining) Finish(Account account, string transcript, int words,
        int durationMs, int latencyMs, string? app)
    {
        lock (_gate)
        {
            var id = words > 0 ? account.AddRecording(++_lastRecording, transcript, words, durationMs, latencyMs, app).Id : null;
            return (id, account.WordsRemaining);
        }
    }

    public static string NormalizeEmail(string? email)
    {
        var trimmed = (email ?? "").Trim().ToLowerInvariant();
        var at = trimmed.IndexOf('@');
        var looksRight = at > 0 && at == trimmed.LastIndexOf('@') && at < trimmed.Length - 1
                         && !trimmed.Any(char.IsWhiteSpace);
        return looksRight ? trimmed : throw new ApiError(400, "invalid_email", "That doesn't look like an email address.");
    }

    /// <summary>Makes a six-digit code for the address and prints it; nothing is emailed.</summary>
    public void StartSignIn(string email)
    {
        string code;
        lock (_gate)
        {
            var now = DateTimeOffset.UtcNow;
            if (_codes.TryGetValue(email, out var pending) && now - pending.SentAt < ResendAfter)
                throw new ApiError(429, "too_soon", "A code was sent a moment ago. Use that one, or ask again in 30 seconds.");
            code = RandomNumberGenerator.GetInt32(0, 1_000_000).ToString("D6", CultureInfo.InvariantCulture);
            _codes[email] = (code, now);
        }
        // The sign-in stand-in's "email": a test that started this process reads it from stdout.
        Console.Out.WriteLine($"code for {email}: {code}");
        Console.Out.Flush();
    }

    /// <summary>Swaps a code for a session token; a new address gets a new account.</summary>
    public (string Token, UserDto User) Verify(string email, string code, string? device)
    {
        lock (_gate)
        {
            if (!_codes.TryGetValue(email, out var pending) || pending.Code != code.Trim()
                || DateTimeOffset.UtcNow - pending.SentAt > CodeLifetime)
                throw new ApiError(400, "invalid_code", "That code isn't right. Check it, or send a new one.");
            _codes.Remove(email);
            if (!_accounts.TryGetValue(email, out var account))
                _accounts[email] = account = new Account("usr_" + RandomNumberGenerator.GetHexString(12, lowercase: true), email);
            var token = Convert.ToBase64String(RandomNumberGenerator.GetBytes(32))
                .TrimEnd('=').Replace('+', '-').Replace('/', '_');
            _sessions[token] = (account, device);
            return (token, account.User());
        }
    }

    public void Logout(string? token)
    {
        lock (_gate)
        {
            Authenticate(token);
            _sessions.Remove(token!);
        }
    }

    /// <summary>The test-only top-up: adds (or, negative, takes away) words, never below zero.</summary>
    public int Credit(string email, long words)
    {
        lock (_gate)
        {
            if (!_accounts.TryGetValue(email, out var account))
                throw new ApiError(404, "not_found", "No account has that email; sign in with it first.");
            account.WordsRemaining = (int)Math.Clamp(account.WordsRemaining + words, 0, int.MaxValue);
            return account.WordsRemaining;
        }
    }

    /// <summary>Billing stand-in: records what was asked for and adds nothing.</summary>
    public string StartCheckout(Account account, int words, string currency)
    {
        var id = RandomNumberGenerator.GetHexString(16, lowercase: true);
        lock (_gate) _checkouts[id] = (account.Email, words, currency);
        return id;
    }

    public (string Email, int Words, string Currency)? Checkout(string id)
    {
        lock (_gate) return _checkouts.TryGetValue(id, out var checkout) ? checkout : null;
    }
}

/// <summary>The words pack, from a table of the stand-in's own: prices are set in rupees, and a
/// few other currencies carry a rate.</summary>
public static class Pricing
{
    public const int RupeesPerThousand = 40;
    public const int MinWords = 5_000;
    public const int StepWords = 1_000;
    public const int MaxWords = 100_000;
    public const int WordsPerUnit = 1_000;

    // What one rupee is worth in each currency; INR first, as the one prices are set in.
    static readonly (string Code, double PerRupee)[] Rates =
        [("INR", 1), ("USD", 0.012), ("EUR", 0.011), ("GBP", 0.0095)];

    public static string? Known(string? currency) =>
        Rates.Select(rate => rate.Code).FirstOrDefault(code => string.Equals(code, currency?.Trim(), StringComparison.OrdinalIgnoreCase));

    /// <summary>An unknown or missing currency shows rupees.</summary>
    public static object For(string? currency)
    {
        var code = Known(currency) ?? "INR";
        var rate = Rates.First(r => r.Code == code).PerRupee;
        var local = code != "INR";
        return new
        {
            RupeesPerThousand, MinWords, StepWords, MaxWords, WordsPerUnit,
            // The stand-in can't tell where anyone is; rupees are its home currency.
            InIndia = true,
            DisplayCurrency = code,
            Currencies = Rates.Select(r => r.Code).ToList(),
            LocalCurrency = local ? code : null,
            LocalUnitPrice = local ? Math.Round(RupeesPerThousand * (WordsPerUnit / 1000.0) * rate, 2) : (double?)null,
            Available = true,
        };
    }
}
