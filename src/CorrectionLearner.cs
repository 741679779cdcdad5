using System.Windows;
using Orate.Api;
using Orate.Input;

namespace Orate;

/// <summary>
/// Learns words from the user's own corrections: after a paste it follows the field through a
/// <see cref="FieldWatch"/>, sends each word the user fixed to the account's vocabulary, and says
/// so on the pill.
/// </summary>
/// <remarks>
/// Everything here is called on the UI thread; only the watch's callback arrives on its own
/// thread, and it is handed straight back.
/// </remarks>
public sealed class CorrectionLearner
{
    public static CorrectionLearner Shared { get; } = new();

    private const string EnabledKey = "learnFromCorrections";

    /// <summary>
    /// The Settings switch. Off until the user turns it on: the watch reads the field the user is
    /// typing in, which is theirs to allow, and Settings offers it as a beta.
    /// </summary>
    public static bool IsEnabled => Preferences.Bool(EnabledKey);

    /// <summary>A term the account's vocabulary took from a correction; raised on the UI thread.</summary>
    public event Action<string>? Learned;

    /// <summary>The watch on the last paste. One at a time: a new paste or dictation ends it.</summary>
    private FieldWatch? _watch;

    private CorrectionLearner()
    {
    }

    /// <summary>
    /// A new dictation is about to paste somewhere; the field the old text went into is no longer
    /// the one being corrected.
    /// </summary>
    public void DictationStarting() => StopWatching();

    /// <summary>
    /// Ends the watch in progress. The watch still reads the field once more and hands back what
    /// was already fixed, so an edit made just before stopping is not lost.
    /// </summary>
    public void StopWatching()
    {
        _watch?.Stop();
        _watch = null;
    }

    /// <summary>
    /// The dictation's text went into the foreground app: follow that app's field for the user's
    /// fixes. <paramref name="rawText"/> and <paramref name="appName"/> go along with each fix, so
    /// the service can tell what it heard and where.
    /// </summary>
    public void DidPaste(string text, string rawText, string? appName)
    {
        StopWatching();
        if (!IsEnabled)
        {
            return;
        }
        // FieldWatch follows only the focused field of this process, so without a foreground
        // window there is nothing it could safely watch.
        if (ForegroundApp.ProcessId() is not { } pid)
        {
            return;
        }

        var watch = new FieldWatch(text, pid, corrections =>
            // The watch calls back on its own thread; the request, the settings it replaces and
            // the pill all belong to the UI thread.
            Application.Current?.Dispatcher.BeginInvoke(() => Learn(corrections, rawText, appName ?? "")));
        _watch = watch;
        watch.Start();
    }

    private async void Learn(List<Correction> corrections, string rawText, string appName)
    {
        foreach (var correction in corrections)
        {
            // A watch stopped because learning was switched off still flushes what it had; the
            // switch means nothing more leaves the machine.
            if (!IsEnabled)
            {
                return;
            }
            try
            {
                var answer = await OrateApi.LearnWordAsync(correction, rawText, appName);
                // Not added means the vocabulary already had the word: nothing changed to show.
                if (!answer.Added)
                {
                    continue;
                }
                // The reply carries the account's settings with the word in them, so Vocabulary
                // updates without another request.
                SettingsStore.Shared.Replace(answer.Settings);
                Log.Info("app", "Learned a word from a correction");
                Learned?.Invoke(answer.Term);
            }
            catch (Exception ex)
            {
                // The user only fixed their text; a learning failure is no error of theirs to see.
                Log.Error("app", $"Learning from a correction failed: {ex.Message}");
            }
        }
    }
}
