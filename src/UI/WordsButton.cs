using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Media;
using Orate.Api;

namespace Orate.UI;

// How long the user's words will last, from the balance they have and the rate they've been
// dictating at.
public sealed record WordsPace(int Words, int? PerDay)
{
    // Days of dictation left at the current daily pace; null when there's no pace yet, in which
    // case the balance answers the question on its own.
    public double? Days => PerDay is > 0 ? Words / (double)PerDay : null;

    /// <summary>
    /// A zero or negative balance counts as out.
    /// </summary>
    public bool IsOut => Words <= 0;

    // Low when out, or when under a day is left at the current pace.
    public bool IsLow => IsOut || Days is < 1;

    // How long the balance will last, in the coarsest unit that stays honest.
    public string Headline
    {
        get
        {
            if (IsOut) return "Out of words";
            // For example, 2,000 words at 300 a day is about 6.7 days, which reads "About 7 days
            // left". At 20 a day it is 100 days, and 100 / 30 rounds to "About 3 months left".
            // Rounding is away from zero, so 10.5 days reads 11.
            return Days switch
            {
                null => $"{Words:N0} words",
                < 1 => "Less than a day left",
                < 1.5 => "About a day left",
                < 14 => $"About {Math.Round(Days.Value, MidpointRounding.AwayFromZero):0} days left",
                < 60 => $"About {Math.Round(Days.Value / 7, MidpointRounding.AwayFromZero):0} weeks left",
                < 365 => $"About {Math.Round(Days.Value / 30, MidpointRounding.AwayFromZero):0} months left",
                _ => "Over a year left"
            };
        }
    }

    // The small print under the answer — the balance itself, since the days are only an estimate.
    public string Detail => IsOut
        ? "Dictation is paused"
        : Days is null ? "left to dictate" : $"{Words:N0} words left";
}

/// <summary>
/// Sidebar button showing how long the user's words will last. It is hidden when no user is signed
/// in, and clicking it opens a card offering to add more.
/// </summary>
public sealed class WordsBalanceButton : ContentControl
{
    readonly PlainButton _button;

    readonly AuthStore _auth = AuthStore.Shared;
    readonly TextBlock _headline = Ui.SerifNumbers("", 21, Theme.Ink, true);
    readonly TextBlock _detail = Ui.Sans("", 12, Theme.Muted);
    Popup? _popover;

    public Action? OnAddWords { get; set; }

    public WordsBalanceButton()
    {
        Focusable = false;
        // A borderless, rounded button whose content is the whole face, so the headline and its
        // detail line can stack.
        _button = Ui.Plain(Ui.VStack(1, _headline, _detail), ShowPopover);
        _button.HorizontalAlignment = HorizontalAlignment.Stretch;
        _button.HorizontalContentAlignment = HorizontalAlignment.Left;
        _button.Padding = new Thickness(10, 8, 10, 10);
        _button.SetValue(Ui.CornerProperty, new CornerRadius(10));
        // Stays highlighted while the popover is open as well as on hover.
        _button.Restyle = b => b.Background = b.IsMouseOver || _popover is { IsOpen: true } ? Ui.Brush(Theme.Hover) : Brushes.Transparent;
        Content = _button;
        // Listens only for as long as it's on screen.
        Loaded += (_, _) =>
        {
            _auth.Changed += Show;
            Show();
        };
        Unloaded += (_, _) => _auth.Changed -= Show;
    }

    WordsPace? Pace => _auth.User is { } u ? new WordsPace(u.WordsRemaining, u.WordsPerDay) : null;

    void Show()
    {
        _button.Visibility = Pace is null ? Visibility.Collapsed : Visibility.Visible;
        if (Pace is not { } pace) return;
        _headline.Text = pace.Headline;
        _headline.Foreground = Ui.Brush(pace.IsLow ? Theme.Warning : Theme.Ink);
        _detail.Text = pace.Detail;
    }

    public void ShowPopover()
    {
        if (Pace is not { } pace) return;
        // The Headline is reworded into a sentence. For example, "About 7 days left" becomes
        // "about 7 days". The headline's number formatting is kept.
        var estimate = pace.PerDay is { } perDay && pace.Days is not null && !pace.IsOut
            ? $"You dictate about {perDay:N0} words a day, so that's {pace.Headline.Replace(" left", "").ToLowerInvariant()}."
            : pace.IsOut ? "You've used all your words. Dictation stops until you add more."
            : "After a few days of dictating, you'll see how long your words will last.";
        var add = Ui.Button("Add more words", Ui.ButtonKind.Primary, fullWidth: true, onClick: () =>
        {
            if (_popover is not null) _popover.IsOpen = false;
            OnAddWords?.Invoke();
        });

        var inner = Ui.VStack(0,
            Ui.SerifNumbers($"{pace.Words:N0} words left", 30, pace.IsOut ? Theme.Warning : Theme.Ink, false),
            Ui.With(Ui.Sans(estimate, 13, Theme.InkSoft, lineSpacing: 3, wrap: true), margin: Ui.Top(4)),
            Ui.With(add, margin: Ui.Top(20)));
        inner.Width = 256;

        // A fresh popup is built on each open, so its figures match the balance at that moment.
        _popover = new Popup
        {
            Child = Ui.Floating(inner, new Thickness(22, 18, 22, 22)),
            AllowsTransparency = true,
            StaysOpen = false,
            PlacementTarget = _button,
            PopupAnimation = PopupAnimation.Fade,
            Placement = PlacementMode.Custom,
            // Sits against the button's top-right, so the card reads as opening out of it.
            CustomPopupPlacementCallback = (popup, target, _) =>
                [new CustomPopupPlacement(new Point(target.Width - 4, target.Height - popup.Height + 12), PopupPrimaryAxis.Horizontal)]
        };
        // Clears the open-state highlight once the popup is dismissed.
        _popover.Closed += (_, _) => _button.Restyle?.Invoke(_button);
        _popover.IsOpen = true;
        _button.Restyle?.Invoke(_button);
        // Refreshes the balance in the background. The card keeps the figures it opened with, but
        // the button updates through Changed.
        _ = _auth.RefreshAsync();
    }
}
