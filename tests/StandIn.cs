using System.Collections.Concurrent;
using System.Diagnostics;
using System.Globalization;
using System.Net.Http.Json;
using System.Reflection;
using System.Runtime.CompilerServices;
using System.Text.RegularExpressions;
using Orate.Api;

namespace Orate.Tests;

static class Setup
{
    /// <summary>Runs before any test touches the app: Preferences fixes its folder on first use
    /// (on Linux %AppData% is $XDG_CONFIG_HOME), and "N0" figures read the same everywhere.</summary>
    [ModuleInitializer]
    internal static void Init()
    {
        var config = Directory.CreateTempSubdirectory("orate-tests-").FullName;
        Environment.SetEnvironmentVariable("XDG_CONFIG_HOME", config);
        AppDomain.CurrentDomain.ProcessExit += (_, _) => Directory.Delete(config, recursive: true);
        CultureInfo.DefaultThreadCurrentCulture = CultureInfo.CurrentCulture = CultureInfo.InvariantCulture;
    }
}

/// <summary>The tests that talk to the service run one after another: they share the one stored
/// session token (SessionToken), and so each signs in as an account of its own first.</summary>
[CollectionDefinition("stand-in")]
public sealed class StandInCollection : ICollectionFixture<StandIn>;

/// <summary>The stand-in service (stubs/server, built with this project), run on a free loopback
/// port for as long as the "stand-in" tests run. OrateApi reads ORATE_API_BASE_URL once, so it is
/// set here, before any of those tests touches OrateApi; no other test does.</summary>
public sealed class StandIn : IDisposable
{
    readonly Process _server;
    readonly ConcurrentDictionary<string, TaskCompletionSource<string>> _codes = new();
    readonly HttpClient _http = new();

    public StandIn()
    {
        var dll = typeof(StandIn).Assembly.GetCustomAttributes<AssemblyMetadataAttribute>().Single(a => a.Key == "StandIn").Value!;
        var start = new ProcessStartInfo("dotnet") { RedirectStandardOutput = true, RedirectStandardError = true };
        foreach (var arg in new[] { dll, "--urls", "http://127.0.0.1:0" }) start.ArgumentList.Add(arg);
        var listening = new TaskCompletionSource<string>(TaskCreationOptions.RunContinuationsAsynchronously);
        _server = Process.Start(start)!;
        // Port 0: the service says where it listens. Sign-in codes come on the same console.
        _server.OutputDataReceived += (_, line) =>
        {
            if (Regex.Match(line.Data ?? "", @"^listening on (http://\S+)$") is { Success: true } url)
                listening.TrySetResult(url.Groups[1].Value);
            else if (Regex.Match(line.Data ?? "", @"^code for (\S+): (\d{6})$") is { Success: true } code)
                Code(code.Groups[1].Value).TrySetResult(code.Groups[2].Value);
        };
        _server.ErrorDataReceived += (_, _) => { };
        _server.BeginOutputReadLine();
        _server.BeginErrorReadLine();
        if (!listening.Task.Wait(TimeSpan.FromSeconds(30)))
        {
            Dispose();
            throw new InvalidOperationException($"The stand-in service didn't start ({dll}).");
        }
        Environment.SetEnvironmentVariable("ORATE_API_BASE_URL", listening.Task.Result + "/");
        _http.BaseAddress = OrateApi.BaseUrl;
    }

    TaskCompletionSource<string> Code(string email) =>
        _codes.GetOrAdd(email, _ => new(TaskCreationOptions.RunContinuationsAsynchronously));

    /// <summary>The code the service printed for <paramref name="email"/>'s sign-in.</summary>
    public Task<string> CodeFor(string email) => Code(email).Task.WaitAsync(TimeSpan.FromSeconds(10));

    public static string NewEmail() => $"t{Guid.NewGuid():N}@example.com";

    /// <summary>A new account, signed in as the app keeps a session: its token in SessionToken.</summary>
    public async Task<(string Token, ApiUser User)> SignInAsync()
    {
        var email = NewEmail();
        await OrateApi.StartSignInAsync(email);
        var (token, user) = await OrateApi.VerifyAsync(email, await CodeFor(email));
        SessionToken.Save(token);
        return (token, user);
    }

    /// <summary>The stand-in's test-only top-up; a negative count takes words away.</summary>
    public async Task CreditAsync(string email, int words) =>
        (await _http.PostAsJsonAsync("test/credit", new { email, words })).EnsureSuccessStatusCode();

    /// <summary>A raw call that goes around OrateApi, to see what the service itself says.</summary>
    public Task<HttpResponseMessage> GetAsync(string path, string? token = null)
    {
        var request = new HttpRequestMessage(HttpMethod.Get, path);
        if (token != null) request.Headers.Authorization = new("Bearer", token);
        return _http.SendAsync(request);
    }

    /// <summary>"hello world" from espeak-ng, 16 kHz mono s16: the PCM after the 44-byte header.</summary>
    public static readonly byte[] Pcm = File.ReadAllBytes(Path.Combine(AppContext.BaseDirectory, "data", "hello.wav"))[44..];

    /// <summary>One dictation as the controller streams it: start, 100 ms chunks, finish.</summary>
    public static Task<FinalTranscript> DictateAsync(string token, string app)
    {
        var session = new StreamSession(token, app);
        session.Start();
        foreach (var chunk in Pcm.Chunk(3200)) session.Send(chunk);
        return session.FinishAsync();
    }

    public void Dispose()
    {
        if (!_server.HasExited)
        {
            _server.Kill(entireProcessTree: true);
            _server.WaitForExit();
        }
        _server.Dispose();
        _http.Dispose();
    }
}
