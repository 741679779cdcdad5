/*
 * Builds the Settings page as a WPF content control and keeps it in step with shared app state.
 * The constructor lays out the account, dictation, sound and startup sections plus a version
 * footer, and wires each control straight to a shared service. While the page is loaded it listens
 * to the shared AuthStore, which fills the account card and, the first time a user appears, the
 * name field. Name edits are saved after a short pause, on Enter or when the page unloads. The
 * push-to-talk key is recorded through the shared KeyboardHook.Capture slot, which this page
 * claims while recording and releases when recording ends or the page unloads.
 */
using System.Reflection;
using System.Text.Json;
using System.Windows;
using System.Windows.Automation;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Threading;
using Orate.Api;
using Orate.Audio;
using Orate.Input;

namespace Orate.UI;

/// <summary>
/// The window behind the cog: your account, which microphone hears you, which key starts you
/// talking, the start and stop cue, and whether Orate starts when you sign in.
/// </summary>
public sealed class SettingsView : ContentControl
{
    private readonly AuthStore _auth = AuthStore.Shared;
    private readonly StatusText _nameStatus = new();
    private readonly Field _name = new("Your first name", size: 14, padH: 10) { Width = 220 };
    /// <summary>
    /// Debounce for name saves: each keystroke stops and restarts this timer, so typing "Ann"
    /// quickly saves once, 0.8 s after the final "n".
    /// </summary>
    private readonly DispatcherTimer _saveNameSoon = new() { Interval = TimeSpan.FromSeconds(0.8) };
    /// <summary>
    /// Stays false until ShowAccount first fills the name from a signed-in user. Until then
    /// TextChanged is ignored and SaveNameAsync returns early, so filling the box from code never
    /// counts as an edit.
    /// </summary>
    private bool _nameLoaded;

    private readonly TextBlock _initial = Ui.Serif("", 22, Theme.Cobalt);
    private readonly TextBlock _displayName = Ui.Sans("", 15, Theme.Ink, FontWeights.SemiBold);
    private readonly TextBlock _email = Ui.Sans(" ", 13, Theme.Muted);
    private readonly TextBlock _balanceTitle = Ui.SerifNumbers("", 28, Theme.Ink);
    private readonly TextBlock _balanceDetail = Ui.Sans("", 13, Theme.Muted, wrap: true);
    private readonly PlainButton _signOut;

    private readonly TextBlock _microphoneLabel = Ui.Sans("", 13.5, Theme.Cobalt, FontWeights.SemiBold);
    private readonly TextBlock _microphoneDetail = Ui.Sans("", 12.5, Theme.Muted, null, 2, true);
    private readonly PlainButton _microphone;

    private readonly StackPanel _hotkeyLabel = new() { Orientation = Orientation.Horizontal };
    private readonly TextBlock _hotkeyDetail = Ui.Sans("", 12.5, Theme.Muted, null, 2, true);
    private readonly PlainButton _hotkey;
    private bool _isRecordingHotkey;

    private readonly TextBlock _soundCaption = Ui.Sans("", 12.5, Theme.Muted, null, 2, true);

    /// <summary>
    /// A null onAddWords leaves the "Add more words" button in place but makes clicking it do
    /// nothing.
    /// </summary>
    public SettingsView(Action? onAddWords = null)
    {
        Focusable = false;

        _signOut = Ui.Button("Sign out", Ui.ButtonKind.Destructive, onClick: SignOut);
        var account = Ui.Section("Account", null,
            Ui.With(AccountCard(onAddWords), margin: new Thickness(0, 18, 0, 6)),
            Ui.Row("Name", "How Orate greets you on Home.",
                   Ui.HStack(12, _nameStatus, _name)),
            Ui.Row("Sign out", "Your words and dictations stay on your account. Sign back in with a code sent to your email.",
                   _signOut, isLast: true));

        // The microphone name comes straight from the operating system and can be any length —
        // truncate, so a long name can never stretch this page past the window.
        _microphoneLabel.TextTrimming = TextTrimming.CharacterEllipsis;
        _microphoneLabel.MaxWidth = 260;
        _microphone = MenuButton(_microphoneLabel, ShowMicrophones);
        AutomationProperties.SetName(_microphone, "Microphone");

        _hotkey = Ui.Button("", Ui.ButtonKind.Secondary, onClick: ToggleHotkeyRecording);
        _hotkey.Content = _hotkeyLabel;
        AutomationProperties.SetName(_hotkey, "Push-to-talk key");
        _hotkey.MinWidth = 152;

        var dictation = Ui.Section("Dictation", null,
            Ui.Row(Ui.Sans("Microphone", 14, Theme.Ink, FontWeights.Medium), _microphoneDetail, _microphone),
            Ui.Row(Ui.Sans("Push-to-talk key", 14, Theme.Ink, FontWeights.Medium), _hotkeyDetail, _hotkey),
            Ui.Row("Learn words from your corrections",
                   "Fix a name or term Orate got wrong just after it pastes, and Orate adds it to your Vocabulary. It looks only at the text it just pasted, never at password fields.",
                   new Segmented(new[] { ("on", "On"), ("off", "Off") },
                                 CorrectionLearner.IsEnabled ? "on" : "off", chosen =>
                   {
                       // Turning learning off also stops any watch already in progress. Turning it
                       // on only stores the preference here.
                       Preferences.Set("learnFromCorrections", chosen == "on");
                       if (chosen != "on") CorrectionLearner.Shared.StopWatching();
                   }),
                   isLast: true, badge: "Beta"));

        // Picking a cue previews it once, so you hear it without having to dictate first.
        var sounds = SoundFeedback.Shared;
        // One segment per SoundStyle value, keyed by the enum name, so Enum.Parse below turns the
        // chosen key back into the same value.
        var cue = new Segmented(Enum.GetValues<SoundStyle>()
                                    .Select(style => (style.ToString(), SoundFeedback.Title(style))),
                                sounds.Style.ToString(), chosen =>
        {
            var style = Enum.Parse<SoundStyle>(chosen);
            sounds.Style = style;
            _soundCaption.Text = SoundFeedback.Caption(style);
            // The Off style is stored and captioned but has nothing to preview.
            if (style != SoundStyle.Off) sounds.Preview(style);
        });
        _soundCaption.Text = SoundFeedback.Caption(sounds.Style);
        var sound = Ui.Section("Sounds", null,
            Ui.Row(Ui.Sans("Start and stop cue", 14, Theme.Ink, FontWeights.Medium), _soundCaption, cue,
                   isLast: true));

        var startup = Ui.Section("Startup", null,
            Ui.Row("Start Orate when you sign in", "It waits in the notification area, ready for the key.",
                   new Segmented(new[] { ("on", "On"), ("off", "Off") },
                                 StartAtSignIn.IsEnabled ? "on" : "off", chosen => StartAtSignIn.IsEnabled = chosen == "on"),
                   isLast: true));

        // ToString(3) gives major.minor.build. If the assembly has no version, the footer shows
        // "?".
        var version = Assembly.GetExecutingAssembly().GetName().Version;
        var footer = Ui.Sans("Orate " + (version?.ToString(3) ?? "?") + " for Windows", 12, Theme.Faint);

        Content = Ui.Page("Settings", "Your account, your microphone and how you start dictating.",
            account, dictation, sound, startup, footer);

        // Stays disabled until an account has loaded, so nothing typed early can be overwritten by
        // the loaded name.
        _name.Box.IsEnabled = false;
        _name.Box.TextChanged += (_, _) =>
        {
            if (!_nameLoaded) return;
            _saveNameSoon.Stop();
            _saveNameSoon.Start();
        };
        // Enter saves at once. SaveNameAsync stops the timer first, so a pending debounced save
        // does not run a second time.
        _name.Submitted += () => _ = SaveNameAsync();
        _saveNameSoon.Tick += (_, _) => _ = SaveNameAsync();

        Loaded += async (_, _) =>
        {
            // Subscribing here and unsubscribing on Unloaded keeps the shared store from updating
            // this page while it is off screen. The cached user is shown before the refresh is
            // awaited.
            _auth.Changed += ShowAccount;
            ShowAccount();
            ShowMicrophone();
            ShowHotkey();
            await _auth.RefreshAsync();
        };
        Unloaded += (_, _) =>
        {
            _auth.Changed -= ShowAccount;
            // Flushes a save that is still waiting on the debounce, so leaving within 0.8 s of
            // typing does not lose the edit.
            if (_saveNameSoon.IsEnabled) _ = SaveNameAsync();
            // The keyboard hook is shared. Capture is cleared here so a key pressed after leaving
            // is not handed to this page, and the page comes back showing the key, not recording.
            if (_isRecordingHotkey) { KeyboardHook.Capture = null; _isRecordingHotkey = false; }
        };
    }

    /// <summary>
    /// Menu-style button: the label followed by a small chevron, with the click opening whatever
    /// menu onClick shows.
    /// </summary>
    private static PlainButton MenuButton(TextBlock label, Action onClick)
    {
        var button = Ui.Button("", Ui.ButtonKind.Secondary, onClick: onClick);
        button.Content = Ui.HStack(8, label,
            Ui.With(Ui.Icon(Ui.Glyph.ChevronDown, 9, Theme.Cobalt), margin: Ui.Top(1)));
        button.Padding = new Thickness(14, 0, 12, 0);
        return button;
    }

    /// <summary>
    /// Card with an identity row (avatar initial, name, email) above a rule and a balance row. In
    /// the balance grid, the text takes the star column and the button sizes to its own width on
    /// the right.
    /// </summary>
    private Border AccountCard(Action? onAddWords)
    {
        _initial.HorizontalAlignment = HorizontalAlignment.Center;
        _initial.VerticalAlignment = VerticalAlignment.Center;
        // The negative top margin nudges the serif initial up to sit visually centred in the
        // 44-pixel circle.
        _initial.Margin = new Thickness(0, -3, 0, 0);
        var avatar = new Border
        {
            Width = 44, Height = 44, CornerRadius = new CornerRadius(22),
            Background = Ui.Brush(Theme.Selection),
            Child = _initial,
        };
        var name = Ui.VStack(3, _displayName, _email);
        name.VerticalAlignment = VerticalAlignment.Center;
        var identity = Ui.HStack(14, avatar, name);
        identity.Margin = new Thickness(20);

        var balance = new Grid { Margin = new Thickness(20) };
        balance.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
        balance.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
        var balanceText = Ui.VStack(5, _balanceTitle, _balanceDetail);
        balanceText.VerticalAlignment = VerticalAlignment.Center;
        balance.Children.Add(balanceText);
        var add = Ui.Button("Add more words", Ui.ButtonKind.Primary, onClick: () => onAddWords?.Invoke());
        add.Margin = new Thickness(20, 0, 0, 0);
        add.VerticalAlignment = VerticalAlignment.Center;
        Grid.SetColumn(add, 1);
        balance.Children.Add(add);

        return new Border
        {
            Child = Ui.VStack(0, identity, Ui.Rule(Theme.Hairline), balance),
            CornerRadius = new CornerRadius(14),
            Background = Ui.Brush(Theme.Page),
            BorderBrush = Ui.Brush(Theme.Ring),
            BorderThickness = new Thickness(1),
            SnapsToDevicePixels = true,
        };
    }

    private void ShowAccount()
    {
        var user = _auth.User;
        // With no user, or a user without a name, the card falls back to a generic title and a
        // single-space email line.
        _displayName.Text = string.IsNullOrEmpty(user?.Name) ? "Your account" : user.Name;
        _email.Text = user?.Email ?? " ";
        // Initial comes from the name, else the email, else "O". For example, a user with no name
        // and email "kim@…" shows "K".
        _initial.Text = (string.IsNullOrEmpty(user?.Name) ? user?.Email ?? "O" : user.Name)[..1].ToUpperInvariant();

        // A missing user counts as 1 word, so the loading state is never shown as empty. Exactly 0
        // words, or fewer, turns the title to the warning colour.
        var empty = (user?.WordsRemaining ?? 1) <= 0;
        _balanceTitle.Text = user is null ? "…" : $"{user.WordsRemaining:N0} words left";
        _balanceTitle.Foreground = Ui.Brush(empty ? Theme.Warning : Theme.Ink);
        var pace = user is null ? null : new WordsPace(user.WordsRemaining, user.WordsPerDay);
        // The pace sentence appears only when the user has a words-per-day figure and the pace
        // runs out in under 365 days. Otherwise the balance is described as not expiring.
        _balanceDetail.Text = user is null ? "Loading your balance…"
            : empty ? "Dictation is paused until you add more."
            : user.WordsPerDay is { } perDay && pace?.Days is < 365
                ? $"That's {pace.Headline.Replace(" left", "").ToLowerInvariant()} at about {perDay:N0} words a day."
                : "Words never expire.";

        // Filling the name happens only once per page instance, so later account changes never
        // overwrite what the user is typing.
        if (!_nameLoaded && user is not null)
        {
            _name.Text = user.Name ?? "";
            _name.Box.IsEnabled = true;
            _nameLoaded = true;
        }
    }

    /// <summary>
    /// Trims before comparing, so an edit that only adds spaces matches the stored name (a null
    /// name counts as "") and sends nothing.
    /// </summary>
    private async Task SaveNameAsync()
    {
        _saveNameSoon.Stop();
        var trimmed = _name.Text.Trim();
        if (!_nameLoaded || trimmed == (_auth.User?.Name ?? "")) return;
        // The status text wraps the update call so the user sees its progress and outcome next to
        // the field.
        await _nameStatus.RunAsync(() => _auth.UpdateNameAsync(trimmed));
    }

    /// <summary>
    /// async void because it serves as a click handler. The button stays disabled with a spinner
    /// while sign-out is awaited, so it cannot be pressed twice.
    /// </summary>
    private async void SignOut()
    {
        _signOut.IsEnabled = false;
        _signOut.Content = Ui.Spinner(14, Theme.Danger);
        await _auth.SignOutAsync();
    }

    private void ShowMicrophone()
    {
        var all = Microphones.All();
        var chosen = Microphones.SelectedName;
        // A saved choice counts as gone when no current device has that exact name.
        var gone = chosen is not null && all.All(device => device.Name != chosen);
        _microphoneLabel.Text = chosen is null ? "System default" : gone ? chosen + " (not connected)" : chosen;
        _microphoneDetail.Text = gone
            ? "It isn't connected right now, so Orate uses the system default until it's back."
            : "Orate only listens while you're dictating.";
    }

    /// <summary>
    /// Rebuilds the menu each time it opens, so it lists the devices present at that moment.
    /// </summary>
    private void ShowMicrophones()
    {
        var all = Microphones.All();
        var chosen = Microphones.SelectedName;
        var entries = new List<Ui.MenuEntry>
        {
            new(all.Count > 0 ? "System default (" + all[0].Name + ")" : "System default", () => Choose(null), chosen is null),
            Ui.MenuEntry.Separator,
        };
        foreach (var device in all)
            entries.Add(new Ui.MenuEntry(device.Name, () => Choose(device), device.Name == chosen));
        if (chosen is not null && all.All(device => device.Name != chosen))
            entries.Add(new Ui.MenuEntry(chosen + " (not connected)", null, true));
        Ui.ShowMenu(_microphone, entries);
    }

    /// <summary>
    /// A null microphone selects the system default. The label is refreshed straight after.
    /// </summary>
    private void Choose(Microphone? microphone)
    {
        Microphones.Select(microphone);
        ShowMicrophone();
    }

    private void ShowHotkey()
    {
        // Rebuilds the label from scratch each time. While recording, a small dot comes before
        // "Press a key…".
        _hotkeyLabel.Children.Clear();
        if (_isRecordingHotkey)
        {
            _hotkeyLabel.Children.Add(new Border
            {
                Width = 6, Height = 6, CornerRadius = new CornerRadius(3), Background = Ui.Brush(Theme.Cobalt),
                Margin = new Thickness(0, 1, 8, 0), VerticalAlignment = VerticalAlignment.Center,
            });
        }
        _hotkeyLabel.Children.Add(Ui.Sans(_isRecordingHotkey ? "Press a key…" : Hotkey.DisplayName(Hotkey.Current),
            13.5, Theme.Cobalt, FontWeights.SemiBold));
        _hotkeyDetail.Text = _isRecordingHotkey
            ? "Press Ctrl, Alt or Shift, left or right. Esc cancels."
            : "Hold it to talk and let go to paste. Double-press it to go hands-free, then press it once to finish. Esc cancels.";
    }

    private void ToggleHotkeyRecording()
    {
        // A second click while recording cancels it: the capture slot is released and the current
        // key stays as it was.
        if (_isRecordingHotkey)
        {
            KeyboardHook.Capture = null;
            _isRecordingHotkey = false;
        }
        else
        {
            _isRecordingHotkey = true;
            // Control updates are posted to this page's dispatcher rather than made inside the
            // callback. Any captured call ends recording, but only a non-null key replaces
            // Hotkey.Current.
            KeyboardHook.Capture = vk =>
            {
                Dispatcher.BeginInvoke(() =>
                {
                    _isRecordingHotkey = false;
                    if (vk is { } key) Hotkey.Current = key;
                    ShowHotkey();
                });
            };
        }
        ShowHotkey();
    }
}
