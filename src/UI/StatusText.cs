namespace Orate.UI;

/// <summary>
/// The small status beside a section's title: "Saving…" while a save runs, "Saved" for a moment
/// after it, or the failure's message.
/// </summary>
public sealed class StatusText : Border
{
    public enum Kind { Idle, Saving, Saved, Failed }

    private readonly TextBlock _text = Ui.Sans("", 12, Theme.Faint);
    // Numbers each run, so only the latest save's outcome shows: an earlier save finishing late
    // can't report Saved while a later one is still running, nor can its timer clear a newer status.
    private int _run;

    public StatusText() => Child = _text;

    public Kind Current { get; private set; }

    /// <summary>
    /// Never throws: a failure becomes the status text, so callers can carry on after it either
    /// way.
    /// </summary>
    public async Task RunAsync(Func<Task> save)
    {
        var run = ++_run;
        Show(Kind.Saving, "Saving…");
        try
        {
            await save();
            if (run != _run) return;
            Show(Kind.Saved, "Saved");
            Ui.After(2, () => { if (run == _run) Show(Kind.Idle, ""); });
        }
        catch (Exception ex)
        {
            // A failure stays until the next save, so it isn't missed.
            if (run == _run) Show(Kind.Failed, ex.Message);
        }
    }

    private void Show(Kind kind, string text)
    {
        Current = kind;
        _text.Text = text;
        _text.Foreground = Ui.Brush(kind == Kind.Failed ? Theme.Danger : Theme.Faint);
    }
}
