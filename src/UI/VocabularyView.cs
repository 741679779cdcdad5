/*
 * Lets the user edit a list of vocabulary words kept in the shared settings store. The constructor
 * builds an entry row and a word section. While the view is loaded it redraws through Show
 * whenever the store raises Changed, and it starts a load if settings are missing. Show draws one
 * of four states: a spinner, a load error with a retry link, an empty prompt, or one removable
 * chip per word with learned words marked. Adding and removing both build a complete new word list
 * and send it as a settings patch through Save.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using Orate.Api;

namespace Orate.UI;

public sealed class VocabularyView : ContentControl
{
    readonly SettingsStore _store;
    readonly StatusText _status;
    readonly TextBlock _count;
    readonly Field _field;
    readonly PlainButton _add;
    readonly StackPanel _words;

    /// <summary>
    /// Falls back to a fresh empty list when settings aren't loaded, so callers can count and copy
    /// without null checks. It is read again on every access, so it always reflects the store's
    /// current list.
    /// </summary>
    List<string> Words => _store.Settings?.Vocabulary ?? new List<string>();
    public VocabularyView()
    {
        _store = SettingsStore.Shared;
        _status = new StatusText();
        _count = Ui.Sans("", 12, Theme.Faint);
        _field = new Field("Add a word, or several separated by commas");
        _words = new StackPanel();
        Focusable = false;

        _add = Ui.Button("Add", Ui.ButtonKind.Primary, onClick: AddWords);
        var row = new Grid();
        row.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
        row.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
        row.Children.Add(_field);
        _add.Margin = new Thickness(10, 0, 0, 0);
        _add.VerticalAlignment = VerticalAlignment.Center;
        Grid.SetColumn(_add, 1);
        row.Children.Add(_add);

        Content = Ui.Page("Vocabulary", "Names, brands, places and jargon that Orate should always spell your way.",
            Ui.VStack(8,
                row,
                Ui.Sans("For example: dorvovo, Kubernetes, Aarav, Koramangala", 12, Theme.Faint)),
            Ui.Section("Your words", Ui.HStack(12, _status, _count), _words));

        _field.Submitted += AddWords;
        _field.Box.TextChanged += (_, _) => ShowAddButton();
        // Show runs before any load so the spinner appears at once. LoadAsync is awaited only when
        // no settings exist yet. Loaded can fire again after Unloaded, which subscribes again.
        Loaded += async (_, _) =>
        {
            _store.Changed += Show;
            Show();
            if (_store.Settings is null) await _store.LoadAsync();
        };
        // Pairs with the subscription in Loaded, so Show isn't called while the view is off
        // screen.
        Unloaded += (_, _) => _store.Changed -= Show;
    }

    /// <summary>
    /// Show also calls this, because a finished load can turn the button on even when the text
    /// hasn't changed.
    /// </summary>
    void ShowAddButton() => _add.IsEnabled = _field.Text.Trim().Length > 0 && _store.Settings is not null;

    void Show()
    {
        ShowAddButton();
        var words = Words;
        // For example, 1 gives "1 word", 3 gives "3 words", and 0 leaves the label blank.
        _count.Text = words.Count == 0 ? "" : $"{words.Count} word{(words.Count == 1 ? "" : "s")}";
        _words.Children.Clear();
        if (_store.Settings is null)
        {
            // Until settings arrive, this shows the load error with a retry link, or a spinner if
            // there is no error.
            _words.Children.Add(_store.LoadError is { } e
                ? Ui.With(Ui.HStack(12,
                    Ui.Sans(e, 13, Theme.Muted),
                    Ui.Link("Try again", () => _ = _store.LoadAsync())), margin: Ui.Top(18))
                : Ui.With(Ui.Spinner(size: 14), margin: Ui.Top(18), align: HorizontalAlignment.Left));
            return;
        }
        if (words.Count == 0)
        {
            _words.Children.Add(Ui.With(
                Ui.Sans("Nothing yet. Try your own name, your company, or the apps and people you talk about most.", 13.5, Theme.Muted, lineSpacing: 3, wrap: true),
                margin: Ui.Top(18)));
            return;
        }
        // The negative right margin cancels the 8-unit right margin on each chip, so the wrapped
        // rows sit flush with the section edge.
        var wrap = new WrapPanel { Margin = new Thickness(0, 18, -8, 0) };
        // Learned words are matched to vocabulary words by exact, case-sensitive string equality.
        var learned = new HashSet<string>(_store.Settings.LearnedVocabulary ?? new List<string>());
        foreach (var word in words) wrap.Children.Add(Chip(word, learned.Contains(word)));
        _words.Children.Add(wrap);

        if (learned.Count > 0)
            _words.Children.Add(Ui.With(Ui.HStack(6,
                    Sparkle(12),
                    Ui.Sans("Learned from your corrections. Remove any that Orate got wrong.", 12, Theme.Faint)),
                margin: Ui.Top(14)));
    }

    // The sparkle that marks words Orate learned on its own, drawn in the symbol font so it takes
    // the theme's colour rather than reading as an emoji in running text.
    static TextBlock Sparkle(double size)
    {
        var s = Ui.Sans("✨", size, Theme.Cobalt);
        s.FontFamily = new FontFamily("Segoe UI Symbol");
        s.VerticalAlignment = VerticalAlignment.Center;
        return s;
    }

    static TextBlock LearnedMark()
    {
        var s = Sparkle(10.5);
        s.Margin = new Thickness(0, 0, -2, 0);
        s.ToolTip = "Learned from your corrections";
        System.Windows.Automation.AutomationProperties.SetName(s, "Learned from your corrections");
        return s;
    }

    Border Chip(string word, bool isLearned = false)
    {
        var cross = Ui.Icon(Ui.Glyph.Cross, 8, Theme.Faint);
        // The filter runs against Words at click time, not when the chip was built. It drops every
        // entry exactly equal to this word.
        var remove = Ui.Plain(cross, () => Save(Words.Where(existing => existing != word).ToList()));
        remove.Width = remove.Height = 14;
        remove.ToolTip = "Remove " + word;
        System.Windows.Automation.AutomationProperties.SetName(remove, "Remove " + word);
        remove.VerticalAlignment = VerticalAlignment.Center;

        var chip = new Border
        {
            Child = Ui.HStack(7, isLearned ? LearnedMark() : null, Ui.Sans(word, 13.5, Theme.Ink), remove),
            Padding = new Thickness(13, 6, 9, 6),
            CornerRadius = new CornerRadius(16),
            Background = Ui.Brush(Theme.Page),
            BorderBrush = Ui.Brush(Theme.Ring),
            BorderThickness = new Thickness(1),
            Margin = new Thickness(0, 0, 8, 8),
            SnapsToDevicePixels = true
        };
        chip.MouseEnter += (_, _) => { chip.Background = Ui.Brush(Theme.Hover); cross.Foreground = Ui.Brush(Theme.Ink); };
        chip.MouseLeave += (_, _) => { chip.Background = Ui.Brush(Theme.Page); cross.Foreground = Ui.Brush(Theme.Faint); };
        return chip;
    }

    void AddWords()
    {
        // For example, "Kubernetes, , aarav ," splits into ["Kubernetes", "aarav"].
        var parts = _field.Text.Split(',', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries);
        if (parts.Length == 0 || _store.Settings is null) return;
        // The field clears even when every part turns out to be a duplicate.
        _field.Text = "";
        var updated = new List<string>(Words);
        foreach (var part in parts)
            if (!updated.Contains(part, StringComparer.OrdinalIgnoreCase)) updated.Add(part);
        // Saves only when at least one new word was added.
        if (updated.Count != Words.Count) Save(updated);
    }

    /// <summary>
    /// Sends the whole list as the new vocabulary, so this replaces the stored list rather than
    /// merging into it.
    /// </summary>
    async void Save(List<string> updated)
        => await _status.RunAsync(() => _store.UpdateAsync(new SettingsPatch { Vocabulary = updated }));
}
