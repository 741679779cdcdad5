using System.Net;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Net.Http.Json;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace Orate.Api;

/// <summary>
/// Orate's service API — the only door into the account (sign-in, minutes, settings,
/// vocabulary), so the app never assumes it's on the same machine as its data.
/// </summary>
public static class OrateApi
{
    /// <summary>The hosted service — where the Orate app signs in and reads the account by default.</summary>
    public static readonly Uri DefaultBaseUrl = new("https://dictation.example");

    /// <summary>The service the app talks to. The API address is baked in; the environment variable overrides it.</summary>
    public static Uri BaseUrl { get; } = Uri.TryCreate(
        Environment.GetEnvironmentVariable("ORATE_API_BASE_URL"), UriKind.Absolute, out var custom)
            ? custom : DefaultBaseUrl;

    /// <summary>Fires when a request came back 401: the session is dead, and the whole app must sign in again.</summary>
    public static event Action? Unauthorized;

    public static void NotifyUnauthorized() => Unauthorized?.Invoke();

    /// <summary>
    /// The live stream's WebSocket address — the API's /v1/stream with its scheme swapped;
    /// the app's name goes along in the <c>app</c> query param.
    /// </summary>
    public static Uri StreamUrl(string appName)
    {
        // The relative path resolves against BaseUrl, so a base with a path but no trailing slash
        // loses its last segment; the same holds for every request built in SendAsync.
        var builder = new UriBuilder(new Uri(BaseUrl, "v1/stream"))
        {
            Scheme = BaseUrl.Scheme == "http" ? "ws" : "wss",
        };
        // A null or empty app name leaves the query off entirely rather than sending an empty
        // "app=".
        if (!string.IsNullOrEmpty(appName))
            builder.Query = "app=" + Uri.EscapeDataString(appName);
        return builder.Uri;
    }

    public static Task StartSignInAsync(string email) =>
        SendAsync<Ok>(HttpMethod.Post, "v1/auth/start", new { email }, authenticated: false);

    /// <summary>Swaps the emailed code for a session token; carries the machine's name along.</summary>
    public static async Task<(string Token, ApiUser User)> VerifyAsync(string email, string code)
    {
        var response = await SendAsync<VerifyResponse>(HttpMethod.Post, "v1/auth/verify",
            new { email, code, device_name = Environment.MachineName }, authenticated: false);
        // The token is only returned here; saving it through SessionToken.Save is left to the
        // caller.
        return (response.Token, response.User);
    }

    public static Task LogoutAsync() => SendAsync<Ok>(HttpMethod.Post, "v1/auth/logout");

    public static Task<ApiUser> MeAsync() => SendAsync<ApiUser>(HttpMethod.Get, "v1/me");

    public static Task<ApiUser> UpdateNameAsync(string name) =>
        SendAsync<ApiUser>(HttpMethod.Put, "v1/me", new { name });

    /// <summary>The words pack — its price and the balance.</summary>
    public static Task<WordsPricing> PricingAsync(string? currency = null) =>
        SendAsync<WordsPricing>(HttpMethod.Get,
            currency == null ? "v1/pricing" : $"v1/pricing?currency={Uri.EscapeDataString(currency)}");

    /// <summary>Opens a checkout session for a words pack and returns its URL.</summary>
    public static async Task<Uri> CheckoutAsync(int words, string currency)
    {
        var response = await SendAsync<CheckoutResponse>(HttpMethod.Post, "v1/checkout",
            new { words, currency });
        // Throws UriFormatException if the server returns a URL that is not absolute.
        return new Uri(response.CheckoutUrl);
    }

    public static Task<RemoteSettings> SettingsAsync() => SendAsync<RemoteSettings>(HttpMethod.Get, "v1/settings");

    /// <summary>Sends only the fields being changed; the reply is the whole account.</summary>
    public static Task<RemoteSettings> UpdateSettingsAsync(SettingsPatch patch) =>
        SendAsync<RemoteSettings>(HttpMethod.Put, "v1/settings", patch);

    /// <summary>Records a manual correction.</summary>
    public static Task<LearnResult> LearnWordAsync(Correction correction, string rawText, string appName) =>
        SendAsync<LearnResult>(HttpMethod.Post, "v1/vocabulary/learn", new
        {
            heard = correction.Heard,
            corrected = correction.Corrected,
            pasted = correction.Pasted,
            edited = correction.Edited,
            raw_text = rawText,
            app_name = appName,
        });

    /// <summary>One page of the timeline, with the cursor for older ones.</summary>
    public static async Task<(List<RemoteRecording> Recordings, string? NextBefore)> RecordingsAsync(string? before = null)
    {
        // Passing the NextBefore from the previous page fetches the next older page; a null
        // NextBefore means there are no older pages.
        var path = before == null ? "v1/recordings" : "v1/recordings?before=" + Uri.EscapeDataString(before);
        var page = await SendAsync<RecordingsPage>(HttpMethod.Get, path);
        return (page.Recordings, page.NextBefore);
    }

    /// <summary>The recording numbers since a point in time, aggregated by the server.</summary>
    public static Task<RecordingStats> RecordingStatsAsync(DateTimeOffset since) =>
        SendAsync<RecordingStats>(HttpMethod.Get,
            "v1/recordings/stats?since=" + Uri.EscapeDataString(since.UtcDateTime.ToString("yyyy-MM-dd'T'HH:mm:ss'Z'")));

    /// <summary>
    /// The id goes into the path unescaped, so it must already be a single path segment.
    /// </summary>
    public static Task DeleteRecordingAsync(string id) =>
        SendAsync<Ok>(HttpMethod.Delete, $"v1/recordings/{id}");

    /// <summary>Null clears everything; otherwise deletes recordings older than the given days. Returns how many went.</summary>
    public static async Task<int> DeleteRecordingsAsync(int? days)
    {
        // Null sends no filter, which clears every recording; zero still sends older_than_days=0
        // and is left to the server to interpret.
        var path = days == null ? "v1/recordings" : $"v1/recordings?older_than_days={days}";
        var response = await SendAsync<DeletedResponse>(HttpMethod.Delete, path);
        return response.Deleted;
    }

    private static async Task<T> SendAsync<T>(HttpMethod method, string path, object? body = null,
        bool authenticated = true) where T : class
    {
        using var request = new HttpRequestMessage(method, new Uri(BaseUrl, path));
        if (authenticated)
        {
            // With no stored token the request is never sent, but this local 401 also bypasses the
            // Unauthorized event, which is raised only for server replies.
            var token = SessionToken.Read()
                        ?? throw new ApiException(401, "unauthorized", "Sign in to Orate.");
            request.Headers.Authorization = new AuthenticationHeaderValue("Bearer", token);
        }
        if (body != null)
            request.Content = JsonContent.Create(body, options: Json);

        using var response = await Http.SendAsync(request);
        if (!response.IsSuccessStatusCode)
        {
            var status = (int)response.StatusCode;
            ErrorBody? error = null;
            // A failed reply whose body is not JSON still produces an ApiException, using
            // http_{status} and a generic message instead.
            try { error = await response.Content.ReadFromJsonAsync<ErrorBody>(Json); }
            catch (JsonException) { /* non-JSON error body */ }
            var exception = new ApiException(status, error?.Error ?? $"http_{status}",
                error?.Message ?? $"Request failed ({status}).");
            // Only the code is logged — never the message or the token.
            Log.Error("api", $"{method} /{path} → {status} {exception.Code}");
            // A 401 raises the app-wide sign-in prompt before the error is thrown, so callers only
            // need to handle the exception itself.
            if (exception.IsUnauthorized) NotifyUnauthorized();
            throw exception;
        }

        // Operations without a meaningful reply hand back the Ok completion marker.
        if (typeof(T) == typeof(Ok)) return (T)(object)new Ok();

        var value = await response.Content.ReadFromJsonAsync<T>(Json);
        // A literal JSON null in a successful reply is reported as bad_response with the reply's
        // own status code.
        return value ?? throw new ApiException((int)response.StatusCode, "bad_response",
            "Orate sent an empty reply.");
    }

    /// <summary>
    /// One shared client serves every request; the 20-second timeout also bounds reading the reply
    /// body.
    /// </summary>
    private static readonly HttpClient Http = new() { Timeout = TimeSpan.FromSeconds(20) };

    // Property names go out as snake_case; null fields are omitted.
    private static readonly JsonSerializerOptions Json = new()
    {
        PropertyNamingPolicy = JsonNamingPolicy.SnakeCaseLower,
        DefaultIgnoreCondition = JsonIgnoreCondition.WhenWritingNull,
    };

    /// <summary>
    /// These records are read with the snake_case policy, so NextBefore maps to next_before and
    /// CheckoutUrl to checkout_url.
    /// </summary>
    private sealed record VerifyResponse(string Token, ApiUser User);
    private sealed record ErrorBody(string Error, string Message);
    private sealed record RecordingsPage(List<RemoteRecording> Recordings, string? NextBefore);
    private sealed record DeletedResponse(int Deleted);
    private sealed record CheckoutResponse(string CheckoutUrl);

    // The completion marker for operations that do not need a meaningful response payload.
    private sealed record Ok;
}
