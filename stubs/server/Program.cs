// STAND-IN for Orate's hosted service (shared/service.md), for tests and local runs only. It
// answers every call src/Api/OrateApi.cs makes and the stream src/Api/RealtimeStream.cs opens,
// keeps its accounts in memory, prints sign-in codes on its console (`code for <email>: <code>`),
// takes no payment (its checkout is a billing stand-in that answers unpaid; only the test-only
// POST test/credit adds words) and binds to loopback only.
//   dotnet run --project stubs/server -- --urls http://127.0.0.1:5080
//   ORATE_API_BASE_URL=http://127.0.0.1:5080/ then points the app, or the tests, at it.
using System.Globalization;
using System.Net;
using System.Text.Json;
using Orate.StubServer;

var builder = WebApplication.CreateBuilder(args);

// --urls (or ASPNETCORE_URLS) may only name loopback addresses; anything else is refused.
var urls = builder.Configuration["urls"] is { Length: > 0 } asked ? asked : "http://127.0.0.1:5080";
foreach (var url in urls.Split(';', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries))
{
    if (!Http.IsLoopback(url))
    {
        Console.Error.WriteLine($"The stand-in service binds to loopback only; refusing {url}.");
        return 2;
    }
}
builder.WebHost.UseUrls(urls);
builder.Logging.AddFilter("Microsoft", LogLevel.Warning);
builder.Services.ConfigureHttpJsonOptions(options =>
    options.SerializerOptions.PropertyNamingPolicy = JsonNamingPolicy.SnakeCaseLower);
builder.Services.AddSingleton<Store>();

var app = builder.Build();

// A failure is a 4xx status with {"error", "message"}.
app.Use(async (context, next) =>
{
    try { await next(context); }
    catch (ApiError e) when (!context.Response.HasStarted)
    {
        context.Response.StatusCode = e.Status;
        await context.Response.WriteAsJsonAsync(new { error = e.Code, message = e.Message });
    }
});
app.UseWebSockets();

var v1 = app.MapGroup("v1");

v1.MapPost("auth/start", async (HttpRequest request, Store store) =>
{
    var body = await Http.BodyAsync(request);
    store.StartSignIn(Store.NormalizeEmail(Http.Str(body, "email")));
    return Results.Json(new { });
});

v1.MapPost("auth/verify", async (HttpRequest request, Store store) =>
{
    var body = await Http.BodyAsync(request);
    var (token, user) = store.Verify(Store.NormalizeEmail(Http.Str(body, "email")),
        Http.Str(body, "code") ?? "", Http.Str(body, "device_name"));
    return Results.Json(new { token, user });
});

v1.MapPost("auth/logout", (HttpRequest request, Store store) =>
{
    store.Logout(Http.Bearer(request));
    return Results.Json(new { });
});

v1.MapGet("me", (HttpRequest request, Store store) =>
    Results.Json(store.With(Http.Bearer(request), account => account.User())));

v1.MapPut("me", async (HttpRequest request, Store store) =>
{
    var token = Http.Bearer(request);
    store.Authenticate(token); // a bad token is 401 before a bad body is 400
    var body = await Http.BodyAsync(request);
    var name = Http.Str(body, "name")?.Trim() ?? throw ApiError.Invalid("name is required.");
    if (name.Length > 100) throw ApiError.Invalid("name is at most 100 characters.");
    return Results.Json(store.With(token, account => { account.Name = name; return account.User(); }));
});

v1.MapGet("pricing", (HttpRequest request, Store store) =>
{
    store.Authenticate(Http.Bearer(request));
    return Results.Json(Pricing.For(request.Query["currency"].ToString()));
});

v1.MapPost("checkout", async (HttpRequest request, Store store) =>
{
    var account = store.Authenticate(Http.Bearer(request));
    var body = await Http.BodyAsync(request);
    var words = Http.Int(body, "words") ?? throw ApiError.Invalid("words is required.");
    if (words < Pricing.MinWords || words > Pricing.MaxWords || words % Pricing.StepWords != 0)
        throw new ApiError(400, "invalid_words", string.Create(CultureInfo.InvariantCulture,
            $"A pack is {Pricing.MinWords:N0} to {Pricing.MaxWords:N0} words, in steps of {Pricing.StepWords:N0}."));
    var currency = Pricing.Known(Http.Str(body, "currency"))
                   ?? throw new ApiError(400, "invalid_currency", "That currency isn't offered.");
    var id = store.StartCheckout(account, words, currency);
    return Results.Json(new { checkout_url = $"{request.Scheme}://{request.Host}/checkout/{id}" });
});

v1.MapGet("settings", (HttpRequest request, Store store) =>
    Results.Json(store.With(Http.Bearer(request), account => account.Settings())));

v1.MapPut("settings", async (HttpRequest request, Store store) =>
{
    var token = Http.Bearer(request);
    store.Authenticate(token);
    var body = await Http.BodyAsync(request);
    return Results.Json(store.With(token, account => { account.PatchSettings(body); return account.Settings(); }));
});

v1.MapPost("vocabulary/learn", async (HttpRequest request, Store store) =>
{
    var token = Http.Bearer(request);
    store.Authenticate(token);
    var body = await Http.BodyAsync(request);
    var corrected = Http.Str(body, "corrected") ?? throw ApiError.Invalid("corrected is required.");
    return Results.Json(store.With(token, account =>
    {
        var (term, added) = account.Learn(corrected);
        return new { term, added, settings = account.Settings() };
    }));
});

v1.MapGet("recordings", (HttpRequest request, Store store) =>
{
    var before = request.Query["before"].ToString();
    var (page, next) = store.With(Http.Bearer(request), account => account.Page(before.Length > 0 ? before : null));
    return Results.Json(new { recordings = page, next_before = next });
});

v1.MapGet("recordings/stats", (HttpRequest request, Store store) =>
{
    var token = Http.Bearer(request);
    store.Authenticate(token);
    if (!DateTimeOffset.TryParse(request.Query["since"].ToString(), CultureInfo.InvariantCulture,
            DateTimeStyles.AssumeUniversal, out var since))
        throw ApiError.Invalid("since must be a time, e.g. 2025-01-31T18:30:00Z.");
    return Results.Json(store.With(token, account => account.Stats(since)));
});

v1.MapDelete("recordings/{id}", (string id, HttpRequest request, Store store) =>
    store.With(Http.Bearer(request), account => account.Delete(id))
        ? Results.Json(new { })
        : throw new ApiError(404, "not_found", "No such recording."));

v1.MapDelete("recordings", (HttpRequest request, Store store) =>
{
    var token = Http.Bearer(request);
    store.Authenticate(token);
    int? days = null;
    if (request.Query.ContainsKey("older_than_days"))
        days = int.TryParse(request.Query["older_than_days"].ToString(), NumberStyles.None, CultureInfo.InvariantCulture, out var n)
            ? n : throw ApiError.Invalid("older_than_days must be a whole number of days.");
    return Results.Json(new { deleted = store.With(token, account => account.DeleteOlderThan(days)) });
});

v1.Map("stream", (HttpContext context, Store store) => DictationStream.HandleAsync(context, store));

// Test-only: the one way to add words (a negative count takes words away, never below zero).
app.MapPost("test/credit", async (HttpRequest request, Store store) =>
{
    var body = await Http.BodyAsync(request);
    var email = Store.NormalizeEmail(Http.Str(body, "email"));
    var words = body.TryGetProperty("words", out var w) && w.ValueKind == JsonValueKind.Number && w.TryGetInt64(out var n)
        ? n : throw ApiError.Invalid("words is required (a whole number).");
    return Results.Json(new { email, words_remaining = store.Credit(email, words) });
});

// Billing stand-in: the page a checkout URL opens. It takes no payment and adds no words.
app.MapGet("checkout/{id}", (string id, Store store) =>
{
    if (store.Checkout(id) is not { } checkout)
        return Results.Content("<!doctype html><title>Checkout not found</title><p>No such checkout.</p>",
            "text/html; charset=utf-8", statusCode: 404);
    var email = WebUtility.HtmlEncode(checkout.Email);
    return Results.Content(string.Create(CultureInfo.InvariantCulture, $"""
        <!doctype html>
        <meta charset="utf-8">
        <title>Orate checkout (billing stand-in)</title>
        <h1>No payment can be taken here</h1>
        <p>This is the stand-in for Orate's checkout. It answers unpaid, always: the
        {checkout.Words:N0} words asked for ({checkout.Currency}) for {email} have not been
        added, and nothing was charged.</p>
        """), "text/html; charset=utf-8");
});

app.MapFallback(() => Results.Json(new { error = "not_found", message = "No such call." }, statusCode: 404));

await app.StartAsync();
// Bindings from elsewhere in the configuration (a Kestrel endpoints section) are checked too.
if (app.Urls.FirstOrDefault(url => !Http.IsLoopback(url)) is { } open)
{
    Console.Error.WriteLine($"The stand-in service binds to loopback only; refusing {open}.");
    await app.StopAsync();
    return 2;
}
foreach (var url in app.Urls) Console.Out.WriteLine($"listening on {url}");
Console.Out.Flush();
await app.WaitForShutdownAsync();
return 0;

static class Http
{
    public static bool IsLoopback(string url)
    {
        if (!Uri.TryCreate(url, UriKind.Absolute, out var uri)) return false;
        return uri.Host == "localhost" || (IPAddress.TryParse(uri.DnsSafeHost, out var ip) && IPAddress.IsLoopback(ip));
    }

    public static string? Bearer(HttpRequest request)
    {
        var header = request.Headers.Authorization.ToString();
        return header.StartsWith("Bearer ", StringComparison.OrdinalIgnoreCase) ? header[7..].Trim() : null;
    }

    /// <summary>The request's JSON object; anything else is 400 invalid_request.</summary>
    public static async Task<JsonElement> BodyAsync(HttpRequest request)
    {
        try
        {
            using var doc = await JsonDocument.ParseAsync(request.Body);
            if (doc.RootElement.ValueKind == JsonValueKind.Object) return doc.RootElement.Clone();
        }
        catch (JsonException) { }
        throw ApiError.Invalid("The body must be a JSON object.");
    }

    public static string? Str(JsonElement body, string name) =>
        body.TryGetProperty(name, out var value) && value.ValueKind == JsonValueKind.String ? value.GetString() : null;

    public static int? Int(JsonElement body, string name) =>
        body.TryGetProperty(name, out var value) && value.ValueKind == JsonValueKind.Number
        && value.TryGetInt32(out var number) ? number : null;
}
