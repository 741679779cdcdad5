using System.Net;
using System.Security.Cryptography;
using System.Text.Json;
using Orate.Api;
using Orate.UI;

namespace Orate.Tests;

/// <summary>One test a job, through the app's own code against the stand-in service.</summary>
[Collection("stand-in")]
public class JobTests(StandIn standIn)
{
    [Fact]
    public async Task SignIn_KeepsTheTokenAndReadsTheAccount()
    {
        var email = StandIn.NewEmail();
        await OrateApi.StartSignInAsync(email);
        var code = await standIn.CodeFor(email);
        // The wrong code is "000000" unless that is the real code, in which case it is "111111",
        // so it never matches by chance.
        var wrong = await Assert.ThrowsAsync<ApiException>(() => OrateApi.VerifyAsync(email, code == "000000" ? "111111" : "000000"));
        Assert.Equal(("invalid_code", "That code isn't right. Check it, or send a new one."), (wrong.Code, wrong.Message));

        var (token, user) = await OrateApi.VerifyAsync(email, code);
        // The handler is attached before DidSignIn so the settings load that sign-in starts cannot
        // finish unseen. It is removed afterwards because the shared store outlives this test.
        var settingsLoaded = new TaskCompletionSource();
        Action loaded = () => settingsLoaded.TrySetResult();
        SettingsStore.Shared.Changed += loaded;
        AuthStore.Shared.DidSignIn(token, user);
        await settingsLoaded.Task.WaitAsync(TimeSpan.FromSeconds(10));
        SettingsStore.Shared.Changed -= loaded;
        Assert.Equal(token, SessionToken.Read());
        Assert.NotNull(SettingsStore.Shared.Settings);

        // Words added on the service show only if the account is read again with the kept token.
        await standIn.CreditAsync(email, 500);
        // The 500 words are credited straight on the service; only this refresh with the kept
        // token makes them appear in the shared user.
        await AuthStore.Shared.RefreshAsync();
        Assert.Equal(user.WordsRemaining + 500, AuthStore.Shared.User?.WordsRemaining);
    }

    [Fact]
    public async Task Dictate_TheFinalFollowsTheAudioAndLandsInTheHistory()
    {
        var (token, user) = await standIn.SignInAsync();
        var final = await StandIn.DictateAsync(token, "Notes");
        // The expected duration is the PCM byte length divided by 32; for example, 64,000 bytes
        // gives 2,000 ms.
        Assert.Equal(StandIn.Pcm.Length / 32, final.DurationMs);
        Assert.True(final.WordsUsed > 0, "pocketsphinx heard nothing");
        Assert.Equal(user.WordsRemaining - final.WordsUsed, final.WordsRemaining);

        // The account is new, so this dictation is its only recording.
        var recording = Assert.Single((await OrateApi.RecordingsAsync()).Recordings);
        Assert.Equal((final.RecordingId, final.Text, "Notes"), (recording.Id, recording.Transcript, recording.AppName));
    }

    [Fact]
    public async Task Dictate_EndsOnCancelAndEarlyWhenOutOfWords()
    {
        var (token, user) = await standIn.SignInAsync();
        var cancelled = new StreamSession(token, "Notes");
        cancelled.Start();
        cancelled.Send(StandIn.Pcm);
        // Audio is sent and then the session is cancelled before finishing, so FinishAsync must
        // fail with the "cancelled" code rather than return a final.
        cancelled.Cancel();
        Assert.Equal("cancelled", (await Assert.ThrowsAsync<StreamException>(cancelled.FinishAsync)).Code);

        // Crediting minus the whole balance leaves the account at zero words.
        await standIn.CreditAsync(user.Email, -user.WordsRemaining);
        var early = new TaskCompletionSource<StreamException>();
        // OnEarlyError is set before Start and no audio is sent, so the out-of-words refusal can
        // only come from the service as soon as the stream opens.
        new StreamSession(token, "Notes") { OnEarlyError = error => early.TrySetResult(error) }.Start();
        Assert.Equal("insufficient_credits", (await early.Task.WaitAsync(TimeSpan.FromSeconds(10))).Code);
    }

    [Fact]
    public async Task LearnFromCorrections_TheSwapJoinsTheVocabularyOnce()
    {
        await standIn.SignInAsync();
        const string pasted = "I met Caroline at the harbour.";
        var field = "Notes: " + pasted;
        var (start, length) = FieldWatch.Locate(pasted, field, field.Length)!.Value;
        var edited = field.Replace("Caroline", "Karolina");
        // Corrections compares the slice where the paste was found with the edited field, and
        // exactly one word swap is expected: old word, new word, the pasted sentence and the
        // sentence after the edit.
        var swap = Assert.Single(FieldWatch.Corrections(field, start, length, field[start..(start + length)], edited)!);
        Assert.Equal(new Correction("Caroline", "Karolina", pasted, "I met Karolina at the harbour."), swap);

        var learned = await OrateApi.LearnWordAsync(swap, pasted, "Mail");
        Assert.True(learned.Added);
        Assert.Equal("Karolina", learned.Term);
        Assert.Contains("Karolina", learned.Settings.Vocabulary);
        // Learning the same swap again reports Added false, so the vocabulary holds the term once.
        Assert.False((await OrateApi.LearnWordAsync(swap, pasted, "Mail")).Added);
    }

    [Fact]
    public async Task Home_PagesTodayDeleteAndClear()
    {
        var (token, _) = await standIn.SignInAsync();
        // One more than the service's page of 20, a few dictations at a time.
        var finals = new List<FinalTranscript>();
        // 21 dictations in chunks of 4 run in six rounds (five of 4, then 1), and each round's
        // dictations run concurrently.
        foreach (var batch in Enumerable.Range(0, 21).Chunk(4))
            finals.AddRange(await Task.WhenAll(batch.Select(_ => StandIn.DictateAsync(token, "Home"))));

        var (first, before) = await OrateApi.RecordingsAsync();
        var (second, after) = await OrateApi.RecordingsAsync(before);
        Assert.Equal(20, first.Count);
        Assert.Null(after);
        // The ids are sorted before comparing because concurrent dictations finish in no fixed
        // order; the second page holds the one left over and has no further cursor.
        Assert.Equal(finals.Select(f => f.RecordingId).Order(), first.Concat(second).Select(r => r.Id).Order());

        // DateTime.Today is local midnight, so the stats cover everything dictated in this test.
        var today = await OrateApi.RecordingStatsAsync(new DateTimeOffset(DateTime.Today));
        Assert.Equal((21, finals.Sum(f => f.WordsUsed), finals.Sum(f => f.DurationMs)), (today.Dictations, today.Words, today.DurationMs));

        await OrateApi.DeleteRecordingAsync(first[0].Id);
        Assert.DoesNotContain(first[0].Id, (await OrateApi.RecordingsAsync()).Recordings.Select(r => r.Id));
        // None of the recordings is a day old, so deleting those older than one day removes
        // nothing, while zero days removes the 20 left after the single delete.
        Assert.Equal(0, await OrateApi.DeleteRecordingsAsync(1)); // all of them are from today
        Assert.Equal(20, await OrateApi.DeleteRecordingsAsync(0));
        Assert.Empty((await OrateApi.RecordingsAsync()).Recordings);
    }

    [Fact]
    public async Task StyleAndVocabulary_APatchChangesOnlyWhatItCarries()
    {
        await standIn.SignInAsync();
        var store = SettingsStore.Shared;
        await store.UpdateAsync(new SettingsPatch { Vocabulary = ["Orate", "Kubernetes"], Styles = new() { ["work"] = "formal" } });
        // The second patch carries only the email style, so the vocabulary and work style from the
        // first patch must survive. The personal style and cleanup level are expected to keep the
        // values "balanced" and "medium".
        await store.UpdateAsync(new SettingsPatch { Styles = new() { ["email"] = "casual" } });
        var settings = store.Settings!;
        Assert.Equal(["Orate", "Kubernetes"], settings.Vocabulary);
        Assert.Equal(("formal", "casual", "balanced", "medium"),
            (settings.Styles["work"], settings.Styles["email"], settings.Styles["personal"], settings.CleanupLevel));

        await Assert.ThrowsAsync<ApiException>(() => store.UpdateAsync(new SettingsPatch { CleanupLevel = "extreme" }));
        // After the rejected patch the store still holds the same Settings object, not a replaced
        // or partly changed one.
        Assert.Same(settings, store.Settings);
    }

    [Fact]
    public async Task Settings_RenamesAndSigningOutEndsTheSession()
    {
        var (token, _) = await standIn.SignInAsync();
        await AuthStore.Shared.UpdateNameAsync("Ada Lovelace");
        Assert.Equal("Ada Lovelace", AuthStore.Shared.User?.Name);
        Assert.Equal("Ada Lovelace", (await OrateApi.MeAsync()).Name);

        await AuthStore.Shared.SignOutAsync();
        // The old token is sent with a raw request, so this checks that the service itself ended
        // the session.
        Assert.Equal(HttpStatusCode.Unauthorized, (await standIn.GetAsync("v1/me", token)).StatusCode);
        // With no token kept, the next call fails here: a server reply would be logged (and would
        // raise the app-wide Unauthorized).
        var sent = new List<string>();
        // Only lines tagged "[api]" are collected. An empty list below shows that MeAsync raised
        // its 401 without any request being logged.
        Action<string> log = line => { if (line.Contains("[api]")) sent.Add(line); };
        Log.Written += log;
        var next = await Assert.ThrowsAsync<ApiException>(OrateApi.MeAsync);
        Log.Written -= log;
        Assert.Equal((401, "unauthorized"), (next.Status, next.Code));
        Assert.Empty(sent);
    }

    [Fact]
    public async Task AddWords_PricesPacksAndAnUnpaidCheckout()
    {
        var (_, user) = await standIn.SignInAsync();
        var rupees = await OrateApi.PricingAsync();
        Assert.Equal(200, rupees.Rupees(5_500)); // 40 a thousand, the part thousand free
        Assert.Null(rupees.LocalPrice(5_000));
        Assert.Equal(2.4, (await OrateApi.PricingAsync("USD")).LocalPrice(5_000)); // 0.48 a thousand
        Assert.Equal([5_000, 10_000, 25_000], rupees.Packs);

        var checkout = await OrateApi.CheckoutAsync(rupees.Packs[0], rupees.DisplayCurrency);
        Assert.Equal(HttpStatusCode.OK, (await standIn.GetAsync(checkout.PathAndQuery)).StatusCode);
        var me = await OrateApi.MeAsync();
        Assert.Equal(user.WordsRemaining, me.WordsRemaining);
        Assert.Equal("2,000 words", new WordsPace(me.WordsRemaining, me.WordsPerDay).Headline);

        // Buying before the account has been read since start: only the words bought count.
        var auth = (AuthStore)Activator.CreateInstance(typeof(AuthStore), nonPublic: true)!;
        var watching = new TaskCompletionSource();
        var done = new TaskCompletionSource();
        // The handler completes watching once the store is awaiting a purchase and has read the
        // user, and completes done once it stops awaiting.
        auth.Changed += () =>
        {
            if (!auth.IsAwaitingPurchase) done.TrySetResult();
            else if (auth.User is not null) watching.TrySetResult();
        };
        auth.WatchForPurchase();
        await watching.Task.WaitAsync(TimeSpan.FromSeconds(10));
        // Words are credited only after watching completes, so the store has read the balance
        // before the purchase.
        await standIn.CreditAsync(me.Email, 5_000);
        await done.Task.WaitAsync(TimeSpan.FromSeconds(10));
        // Only the 5,000 credited words count as purchased.
        Assert.Equal(5_000, auth.LastPurchasedWords);
    }
}

public class UpdateTests
{
    [Fact]
    public async Task CheckForUpdates_OffersOnlyANewerVersionAndRefusesAForgedInstaller()
    {
        // The installer's bytes are only a small text, and the signature over them is well formed,
        // so only the signing key is wrong.
        var folder = Directory.CreateTempSubdirectory("orate-update-").FullName;
        var installer = Path.Combine(folder, "OrateSetup.exe");
        File.WriteAllBytes(installer, "MZ: not the maker's"u8.ToArray());
        // A well-formed signature, from a key that isn't the maker's.
        using var forger = ECDsa.Create(ECCurve.NamedCurves.nistP256);
        var signature = Convert.ToBase64String(forger.SignData(File.ReadAllBytes(installer), HashAlgorithmName.SHA256,
            DSASignatureFormat.Rfc3279DerSequence));
        var manifest = Path.Combine(folder, "windows.json");
        // This variable points Updater.CheckAsync at the manifest file written by Offered.
        Environment.SetEnvironmentVariable("ORATE_UPDATE_MANIFEST", manifest);
        // Offered rewrites the manifest with the given version and the same installer, signature
        // and notes, then checks for an update.
        Task<Updater.Manifest?> Offered(string version)
        {
            File.WriteAllText(manifest, JsonSerializer.Serialize(new { version, url = installer, signature, notes = "Faster." }));
            return Updater.CheckAsync();
        }

        // A manifest that offers the running version yields no update.
        Assert.Null(await Offered(Updater.Current.ToString()));
        Assert.Equal("The update list has no version.", (await Assert.ThrowsAsync<InvalidDataException>(() => Offered(null!))).Message);
        // The major version 99 is treated as newer, and the process id keeps the version unique
        // for each test run.
        var newer = await Offered($"99.0.{Environment.ProcessId}");
        Assert.Equal($"99.0.{Environment.ProcessId}", newer?.Version);
        await Assert.ThrowsAsync<InvalidDataException>(() => Updater.DownloadAsync(newer!));
        // After the refused download, no installer for that version remains in the "Orate updates"
        // temp folder.
        Assert.False(File.Exists(Path.Combine(Path.GetTempPath(), "Orate updates", $"OrateSetup-{newer!.Version}.exe")));
        Directory.Delete(folder, recursive: true);
    }
}
