/*
 * Lets the user edit free-text dictation instructions. The text is loaded once from the shared
 * settings store, and edits are saved after a short pause. The editor stays disabled until Load
 * copies CustomInstructions in. After that, each text change restarts a 0.8-second timer whose
 * tick calls SaveAsync. Each change also rebuilds the list of suggested ideas not yet in the text,
 * and clicking a suggestion appends it. Unloading unsubscribes from store changes and flushes any
 * pending save.
 */
using System;
using System.Linq;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Threading;
using Orate.Api;

namespace Orate.UI;

/// <summary>Anything the dictation should know that isn't about how cleanup works: the background
/// you write against, the way you write, what words to spell.</summary>
sealed class InstructionsSection : StackPanel
{
    public InstructionsSection()
    {
        _clear = Ui.Link("Clear", () => _editor.Text = "", 13);

        var section = Ui.Section("Your instructions",
            Ui.HStack(12, _status, _clear),
            Ui.With(_caption, Ui.Top(14)),
            Ui.With(_editor, Ui.Top(14)),
            Ui.With(_ideas, Ui.Top(14)));
        Children.Add(section);

        // This keeps the user from typing before the stored text arrives, since that text would
        // overwrite theirs; Load enables the box.
        _editor.Box.IsEnabled = false;
        _editor.Box.TextChanged += (_, _) =>
        {
            ShowIdeas();
            // Load assigns the text before setting _loaded, so filling the editor from settings
            // does not schedule a save.
            if (!_loaded) return;
            // Stopping and restarting resets the interval, so the save runs 0.8 seconds after the
            // last keystroke rather than after the first.
            _saveSoon.Stop();
            _saveSoon.Start();
        };
        _saveSoon.Tick += (_, _) => SaveAsync();

        // Subscribing to Changed fills the editor even when settings arrive after the section
        // loads. The _loaded guard turns later notifications into no-ops, so they never replace
        // what the user typed.
        Loaded += (_, _) => { _store.Changed += Load; Load(); };
        // An enabled timer means an edit is still unsaved, so it is written out before the section
        // goes away.
        Unloaded += (_, _) => { _store.Changed -= Load; if (_saveSoon.IsEnabled) SaveAsync(); };

        SetActive(true);
        ShowIdeas();
    }

    public void SetActive(bool isActive)
    {
        _caption.Text = isActive
            ? "Anything else about how you write. Orate follows these on every dictation, after the cleanup and style above."
            : "These don't apply while cleanup is Verbatim.";
        _editor.Opacity = isActive ? 1 : 0.6;
    }

    static readonly string[] Ideas =
    {
        "I'm a doctor. Use proper medical terms, like \"myocardial infarction\" rather than \"heart attack\".",
        "I mix Hindi and English. Keep the English words in English.",
        "Use British spelling and the Oxford comma.",
        "Never use exclamation marks.",
        "When I say \"smiley\", add 🙂.",
        "Spell out numbers under ten as words.",
    };

    readonly PlainButton _clear;
    readonly SettingsStore _store = SettingsStore.Shared;
    readonly StatusText _status = new();
    readonly TextBlock _caption = Ui.Sans("", 12.5, Theme.Muted, null, 0, true);
    readonly Field _editor = new("For example: I'm a product manager. Keep my sentences short, "
        + "and turn anything that sounds like a to-do into a bullet point.", 14.5, 12, true, 4)
        { MinHeight = 150 };
    readonly StackPanel _ideas = new();
    readonly DispatcherTimer _saveSoon = new() { Interval = TimeSpan.FromSeconds(0.8) };
    bool _loaded;

    void Load()
    {
        // Nothing happens while the store has no settings yet; a later Changed event retries.
        if (_loaded || _store.Settings is not { } s) return;
        _editor.Text = s.CustomInstructions;
        _editor.Box.IsEnabled = true;
        _loaded = true;
    }

    /// <summary>Lists the ideas the writer hasn't used yet.</summary>
    void ShowIdeas()
    {
        _clear.Visibility = _editor.Text.Length > 0 ? Visibility.Visible : Visibility.Collapsed;

        // Matching is by exact substring, so rewording an added idea makes it show up again.
        var missing = Ideas.Where(idea => !_editor.Text.Contains(idea)).ToList();
        _ideas.Children.Clear();
        if (missing.Count == 0) return;

        _ideas.Children.Add(Ui.With(Ui.Eyebrow("Ideas"), new Thickness(0, 6, 0, 2)));
        foreach (var idea in missing)
        {
            var add = Ui.With(
                Ui.Sans("Add", 13, Theme.Cobalt, FontWeights.Medium, 0, false),
                new Thickness(24, 0, 0, 0), valign: VerticalAlignment.Top, opacity: 0.55);

            var grid = new Grid();
            grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
            grid.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
            grid.Children.Add(Ui.Sans(idea, 13.5, Theme.InkSoft, null, 3, true));
            Grid.SetColumn(add, 1);
            grid.Children.Add(add);

            // Every row but the last gets a rule beneath it.
            var row = Ui.Plain(Ui.Ruled(grid, new Thickness(0, 13, 0, 13), idea != missing[^1]),
                () => Add(idea));
            row.HorizontalAlignment = HorizontalAlignment.Stretch;
            row.HorizontalContentAlignment = HorizontalAlignment.Stretch;
            row.Restyle = btn => add.Opacity = btn.IsMouseOver ? 1 : 0.55;
            _ideas.Children.Add(row);
        }
    }

    void Add(string idea)
    {
        var text = _editor.Text.Trim();
        // For example, "Be brief.  " becomes "Be brief." plus a newline and the idea, while blank
        // text is replaced by the idea alone. The resulting TextChanged refreshes the ideas and
        // schedules a save.
        _editor.Text = text.Length == 0 ? idea : text + Environment.NewLine + idea;
    }

    async Task SaveAsync()
    {
        // Stopping here keeps a save called from Unloaded from being repeated by a later tick.
        _saveSoon.Stop();
        var text = _editor.Text;
        // Unchanged text skips the store update entirely.
        if (text == _store.Settings?.CustomInstructions) return;
        await _status.RunAsync(() => _store.UpdateAsync(new SettingsPatch { CustomInstructions = text }));
    }
}
