/*
 * Renders a settings page with three choices (cleanup level, writing style per app group, output
 * script for Indian languages) backed by the shared SettingsStore. Sync copies the store's level
 * and per-group styles into local fields, and Show rebuilds every panel from those fields. Level
 * and style clicks update the local fields and re-render at once, then Save sends a partial
 * SettingsPatch and calls Sync again. Script clicks only send a patch and rely on that later Sync.
 * The view subscribes to the store's Changed event while loaded and unsubscribes when unloaded.
 */
using System.Windows;
using System.Windows.Controls;
using Orate.Api;

namespace Orate.UI;

/// <summary>
/// How Orate writes, depending on what app you're in. Three questions: how much cleanup, which
/// tone in which kind of app, and which script Indian languages come out in.
/// </summary>
public sealed class StyleView : ContentControl
{
    /// <summary>
    /// Shared instance, so other views may already have loaded settings before this one appears.
    /// </summary>
    private readonly SettingsStore _store = SettingsStore.Shared;
    /// <summary>
    /// Runs every save; Sync reads its Current kind to avoid overwriting local choices while a save
    /// is in flight.
    /// </summary>
    private readonly StatusText _status = new();
    /// <summary>
    /// This panel and the next two are cleared and refilled on every Show call rather than updated
    /// in place.
    /// </summary>
    private readonly StackPanel _cleanup = new();
    private readonly StackPanel _styles = new();
    private readonly StackPanel _scripts = new();
    private readonly InstructionsSection _instructions = new();

    /// <summary>
    /// Local copy of the cleanup level. It holds "medium" only until the first Sync with loaded
    /// settings, and SetLevel changes it before the save finishes.
    /// </summary>
    private string _level = "medium";
    /// <summary>
    /// Null until settings load; while null, Show renders a spinner or the load error instead of
    /// the style rows.
    /// </summary>
    private Dictionary<string, string>? _groupStyles;

    /// <summary>
    /// Array order sets the left-to-right order of the cleanup cards.
    /// </summary>
    private static readonly string[] Levels = ["verbatim", "light", "medium", "high"];
    /// <summary>
    /// The last entry is drawn without a divider below it.
    /// </summary>
    private static readonly string[] Groups = ["personal", "work", "email", "code", "other"];
    private static readonly (string Value, string Label)[] WritingStyles =
        [("casual", "Casual"), ("balanced", "Balanced"), ("formal", "Formal")];
    private static readonly (string Value, string Title, string Sample)[] Scripts =
    [
        ("native", "Native script", "मेरा फोन नंबर है 9123456789"),
        ("romanized", "Romanized", "mera phone number hai 9123456789"),
        ("mixed", "Mixed", "मेरा phone number है 9123456789"),
    ];

    // One spoken example, the same one at every cleanup level, so the cards read as a contrast.
    private const string SpokenExample =
        "so um I was thinking that maybe we should uh we should push the launch to next week " +
        "because the the design isn't ready yet and also the copy needs another pass I think";

    public StyleView()
    {
        Focusable = false;
        Content = Ui.Page("Style", "How Orate writes, depending on where you're dictating. It notices which app you're " +
            "in when you start talking.",
            Ui.Section("Cleanup", _status, _cleanup),
            Ui.Section("Writing style by app", null, _styles),
            Ui.Section("Indian languages", null,
                Ui.With(Ui.Sans("How Hindi and other Indian languages are written out. English always stays " +
                    "English.", 12.5, Theme.Muted, wrap: true), margin: new Thickness(0, 14, 0, 4)),
                _scripts),
            _instructions);

        // Subscribes before the first Sync so a Changed raised by LoadAsync is caught. Loading is
        // skipped when the shared store already has settings.
        Loaded += async (_, _) =>
        {
            _store.Changed += Sync;
            Sync();
            if (_store.Settings is null) await _store.LoadAsync();
        };
        // Detaches Sync so the store stops re-rendering a view that is off screen; a later Loaded
        // subscribes again.
        Unloaded += (_, _) => _store.Changed -= Sync;
    }

    /// <summary>
    /// Pulls store state into the local fields, then re-renders regardless of whether anything was
    /// copied.
    /// </summary>
    private void Sync()
    {
        var loaded = _store.Settings;
        // While a save is running, the store may still hold the previous values, so copying them
        // would undo the choice just shown.
        if (loaded is not null && _status.Current != StatusText.Kind.Saving)
        {
            _level = loaded.CleanupLevel;
            // Copied into a new dictionary, so SetStyle's edits change this view's map and not the
            // store's.
            _groupStyles = new Dictionary<string, string>(loaded.Styles);
        }
        Show();
    }

    // ---- Rendering ---------------------------------------------------------------------------

    private void Show()
    {
        var loaded = _store.Settings is not null;
        var verbatim = _level == "verbatim";

        var cards = new Grid();
        // Builds four star columns with 10px gutter columns between them, seven columns in all.
        // Card i goes to column i*2, so the third card (i=2) lands in column 4.
        for (var i = 0; i < Levels.Length; i++)
        {
            if (i > 0) cards.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(10) });
            cards.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
            var level = Levels[i];
            // The per-iteration local level is captured, so each card's click sets its own level.
            var card = CleanupCard(level, level == _level, () => SetLevel(level));
            Grid.SetColumn(card, i * 2);
            cards.Children.Add(card);
        }

        var preview = Ui.Card(Ui.VStack(10,
            ExampleLine("You say", SpokenExample, italic: true),
            ExampleLine("Orate writes", CleanupExample(_level), italic: false)), new Thickness(16));

        _cleanup.Children.Clear();
        _cleanup.Children.Add(Ui.With(cards, margin: Ui.Top(18)));
        _cleanup.Children.Add(Ui.With(preview, margin: Ui.Top(14)));
        // Cards stay disabled until settings exist, so no level can be saved before there is
        // something to patch.
        _cleanup.IsEnabled = loaded;

        _styles.Children.Clear();
        // In Verbatim mode the note is added above the rows, which are still shown but dimmed to
        // 0.45 opacity and disabled.
        if (verbatim)
        {
            _styles.Children.Add(Ui.With(Ui.Sans("Styles don't apply while cleanup is Verbatim: your words " +
                "are pasted exactly as heard.", 12.5, Theme.Muted, wrap: true), margin: Ui.Top(14)));
        }
        if (_groupStyles is { } styles)
        {
            var rows = new StackPanel { Opacity = verbatim ? 0.45 : 1, IsEnabled = !verbatim };
            foreach (var group in Groups)
                rows.Children.Add(GroupRow(group, styles.GetValueOrDefault(group, "balanced"),
                    isLast: group == Groups[^1]));
            _styles.Children.Add(rows);
        }
        else if (_store.LoadError is { } error)
        {
            // The retry discards the load task; a successful load reaches this view through
            // Changed and Sync.
            _styles.Children.Add(Ui.With(Ui.HStack(12,
                Ui.Sans(error, 13, Theme.Muted),
                Ui.Link("Try again", () => _ = _store.LoadAsync())), margin: Ui.Top(18)));
        }
        else
        {
            _styles.Children.Add(Ui.With(Ui.Spinner(), margin: Ui.Top(18),
                align: HorizontalAlignment.Left));
        }

        _scripts.Children.Clear();
        foreach (var script in Scripts)
        {
            // The selection is read from the store, not from local state, so a newly chosen script
            // appears only after its save completes and Sync re-renders.
            _scripts.Children.Add(ScriptRow(script.Value, script.Title, script.Sample,
                _store.Settings?.OutputScript == script.Value, isLast: script.Value == Scripts[^1].Value));
        }
        _scripts.IsEnabled = loaded;

        // Custom instructions are turned off in Verbatim mode, matching the card text that says
        // Verbatim applies no instructions.
        _instructions.SetActive(!verbatim);
    }

    private void SetLevel(string level)
    {
        // Clicking the current card does nothing, so it sends no redundant save.
        if (level == _level) return;
        _level = level;
        // Re-rendering before the save makes the card selection respond immediately.
        Show();
        Save(new SettingsPatch { CleanupLevel = level });
    }

    private void SetStyle(string group, string style)
    {
        // Ignored before settings load. A group missing from the map reads as null here, so any
        // first choice for it is saved.
        if (_groupStyles is null || _groupStyles.GetValueOrDefault(group) == style) return;
        _groupStyles[group] = style;
        Show();
        // The patch carries only the changed group, not the whole map.
        Save(new SettingsPatch { Styles = new Dictionary<string, string> { [group] = style } });
    }

    /// <summary>
    /// Async void because it is fired from click handlers. Once the save finishes, Sync re-reads
    /// the store so the local fields match what was stored.
    /// </summary>
    private async void Save(SettingsPatch patch)
    {
        await _status.RunAsync(() => _store.UpdateAsync(patch));
        Sync();
    }

    // ---- Pieces ------------------------------------------------------------------------------

    /// <summary>A tall choice card: cobalt border and soft blue fill when it's the one in use.</summary>
    private static PlainButton CleanupCard(string level, bool isSelected, Action onSelect)
    {
        // The title is derived from the level key, and both title colour and border turn cobalt
        // when selected.
        var card = Ui.Plain(Ui.VStack(6,
            Ui.Serif(Title(level), 24, isSelected ? Theme.Cobalt : Theme.Ink, semibold: true),
            Ui.Sans(CleanupSummary(level), 12.5, Theme.Muted, lineSpacing: 2, wrap: true)), onSelect);
        card.HorizontalAlignment = HorizontalAlignment.Stretch;
        card.HorizontalContentAlignment = HorizontalAlignment.Left;
        card.VerticalContentAlignment = VerticalAlignment.Top;
        card.MinHeight = 128;
        card.BorderBrush = Ui.Brush(isSelected ? Theme.Cobalt : Theme.Ring);
        // Padding shrinks by the border width so border plus padding stays 17/15/17/17. For
        // example, a 1.5 border gets 15.5/13.5/15.5/15.5 padding, so content does not shift on
        // selection.
        var thickness = isSelected ? 1.5 : 1.0;
        card.BorderThickness = new Thickness(thickness);
        card.Padding = new Thickness(17 - thickness, 15 - thickness, 17 - thickness, 17 - thickness);
        card.SetValue(Ui.CornerProperty, new CornerRadius(12));
        // A selected card keeps its fill on hover; others switch between hover and page
        // backgrounds. The delegate is called once below to set the initial look.
        card.Restyle = b => b.Background = Ui.Brush(isSelected ? Color.FromRgb(243, 247, 254)
            : b.IsMouseOver ? Theme.Hover : Theme.Page);
        card.Restyle(card);
        return card;
    }

    private static StackPanel ExampleLine(string label, string text, bool italic)
    {
        // Italic muted text marks the spoken input; the cleaned output is plain ink.
        var body = Ui.Sans(text, 13.5, italic ? Theme.Muted : Theme.Ink, lineSpacing: 3, wrap: true);
        if (italic) body.FontStyle = FontStyles.Italic;
        return Ui.VStack(4, Ui.Eyebrow(label), body);
    }

    private Border GroupRow(string group, string style, bool isLast)
    {
        // When no app in the group is found, the row falls back to a fixed text list of example
        // app names.
        var apps = InstalledApps.For(group);
        UIElement example;
        if (apps.Count > 0)
        {
            var chips = new StackPanel { Orientation = Orientation.Horizontal };
            foreach (var app in apps)
                chips.Children.Add(new Image
                {
                    Source = app.Icon, Width = 20, Height = 20,
                    Margin = new Thickness(0, 0, 6, 0), ToolTip = app.Name,
                });
            // The catch-all group adds a trailing note after its icons.
            if (group == "other")
                chips.Children.Add(Ui.With(Ui.Sans("and anything not above", 12, Theme.Muted), margin: new Thickness(4, 0, 0, 0),
                    valign: VerticalAlignment.Center));
            example = chips;
        }
        else
        {
            example = Ui.Sans(GroupExampleNames(group), 12, Theme.Muted);
        }

        // The Grid has no row or column definitions, so the text stack and the segmented control
        // share a single cell, placed by their own alignment.
        var heading = new Grid();
        heading.Children.Add(Ui.VStack(8,
            Ui.Sans(GroupTitle(group), 14, Theme.Ink, FontWeights.Medium),
            example));
        heading.Children.Add(new Segmented(WritingStyles, style, chosen => SetStyle(group, chosen))
        {
            VerticalAlignment = VerticalAlignment.Center,
        });

        var excerpt = Ui.Card(Ui.Sans(GroupExample(group, style), 13.5, Theme.Ink, lineSpacing: 3, wrap: true),
            new Thickness(14, 11, 14, 11));

        // A divider is drawn below every row except the last.
        return Ui.Ruled(Ui.VStack(12, heading, excerpt), new Thickness(0, 18, 0, 18), !isLast);
    }

    private PlainButton ScriptRow(string script, string title, string sample, bool isSelected, bool isLast)
    {
        // Radio-style dot: a 5px border on a 16px circle leaves a small centre when selected;
        // unselected it is a thin ring.
        var dot = new Border
        {
            Width = 16, Height = 16, CornerRadius = new CornerRadius(8),
            VerticalAlignment = VerticalAlignment.Center,
            BorderBrush = Ui.Brush(isSelected ? Theme.Cobalt : Theme.Ring),
            BorderThickness = new Thickness(isSelected ? 5.0 : 1.5),
        };
        var content = Ui.Ruled(Ui.HStack(14,
            dot,
            Ui.VStack(3,
                Ui.Sans(title, 14, Theme.Ink, FontWeights.Medium),
                HindiSample(sample))), new Thickness(0, 12, 0, 12), !isLast);

        var row = Ui.Plain(content, () =>
        {
            // Clicking the selected row does nothing. Other rows save immediately without changing
            // local state first.
            if (!isSelected) Save(new SettingsPatch { OutputScript = script });
        });
        row.HorizontalAlignment = HorizontalAlignment.Stretch;
        row.HorizontalContentAlignment = HorizontalAlignment.Stretch;
        return row;
    }

    /// <summary>The sample lines: Nirmala UI (the Windows Hindi font) is added as a fallback.</summary>
    private static TextBlock HindiSample(string text)
    {
        var block = Ui.Sans(text, 13, Theme.Muted);
        // Appends Nirmala UI to the theme's family list so characters the sans font lacks fall
        // back to it.
        block.FontFamily = new FontFamily(Theme.Sans.BaseUri, Theme.Sans.Source + ", Nirmala UI");
        return block;
    }

    /// <summary>
    /// Upper-cases the first character, turning "verbatim" into "Verbatim". An empty string would
    /// throw on value[0].
    /// </summary>
    private static string Title(string value) => char.ToUpperInvariant(value[0]) + value[1..];

    // ---- Copy --------------------------------------------------------------------------------

    private static string CleanupSummary(string level) => level switch
    {
        "verbatim" => "Exactly what you said, as it was heard. No edits, styles or instructions.",
        "light" => "Drops ums and stutters and fixes punctuation. Your words stay as you said them.",
        "medium" => "Also removes false starts and self-corrections, fixes grammar and formats lists.",
        _ => "Also tightens wordy, rambling sentences so the point comes across clearly.",
    };

    /// <summary>
    /// Verbatim returns the spoken text unchanged; the default arm covers "high" and any
    /// unrecognised level.
    /// </summary>
    private static string CleanupExample(string level) => level switch
    {
        "verbatim" => SpokenExample,
        "light" => "So I was thinking that maybe we should push the launch to next week because the design " +
            "isn't ready yet, and also the copy needs another pass, I think.",
        "medium" => "I was thinking that maybe we should push the launch to next week because the design " +
            "isn't ready yet, and the copy needs another pass, I think.",
        _ => "We should push the launch to next week because the design isn't ready yet, and the copy " +
            "needs another pass.",
    };

    /// <summary>
    /// Any group key not listed, including "other", gets the catch-all title.
    /// </summary>
    private static string GroupTitle(string group) => group switch
    {
        "personal" => "Personal messages",
        "work" => "Work messages",
        "email" => "Email",
        "code" => "Code",
        _ => "Everything else",
    };

    /// <summary>
    /// These names show only when no installed app icons are found for the group.
    /// </summary>
    private static string GroupExampleNames(string group) => group switch
    {
        "personal" => "WhatsApp, Telegram, Signal, Discord",
        "work" => "Slack, Microsoft Teams, Google Chat, Linear",
        "email" => "Outlook, Gmail, Thunderbird, Superhuman",
        "code" => "VS Code, Cursor, Visual Studio, Terminal",
        _ => "Notes, documents, browsers and anything not above",
    };

    /// <summary>
    /// For the code and catch-all groups, balanced and formal share one sample; only casual
    /// differs.
    /// </summary>
    private static string GroupExample(string group, string style) => group switch
    {
        "personal" => style switch
        {
            "casual" => "hey, are you free for lunch tomorrow? let's do 12 if that works for you",
            "balanced" => "Hey, are you free for lunch tomorrow? Let's do 12 if that works for you.",
            _ => "Hello, are you free for lunch tomorrow? Let's meet at 12, if that works for you.",
        },
        "work" => style switch
        {
            "casual" => "can you take a look at the PR before standup? I want to merge it today",
            "balanced" => "Can you take a look at the PR before standup? I want to merge it today.",
            _ => "Could you take a look at the PR before standup? I would like to merge it today.",
        },
        "email" => style switch
        {
            "casual" => "hi Priya, thanks for sending the deck. I'll go through it tonight and send you my " +
                "notes by Friday",
            "balanced" => "Hi Priya, thanks for sending the deck. I'll go through it tonight and send you " +
                "my notes by Friday.",
            _ => "Hi Priya,\n\nThank you for sending the deck. I'll go through it tonight and send you my " +
                "notes by Friday.",
        },
        "code" => style switch
        {
            "casual" => "rename get user to fetch user, then run npm run dev",
            _ => "Rename get user to fetch user, then run npm run dev.",
        },
        _ => style switch
        {
            "casual" => "remind me to call the bank about the card on Monday",
            _ => "Remind me to call the bank about the card on Monday.",
        },
    };
}
