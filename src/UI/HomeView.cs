/*
 * Shows a greeting with today's dictation totals above a paged history of dictations grouped by
 * day. Loading the view subscribes to auth, hotkey and recording-added events and starts a
 * 30-second timer. It then calls ReloadAsync, which fetches the first history page and today's
 * totals at the same time. Later additions and deletions adjust the totals locally through Count
 * rather than refetching. Every state change redraws by rebuilding the hero or history panel from
 * the fields, and Unloaded detaches the handlers so the static events stop referencing this view.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Documents;
using System.Windows.Media;
using System.Windows.Threading;
using Orate.Api;
using Orate.Input;

namespace Orate.UI;

/// <summary>Home: greeting, today's activity and the full dictation history.</summary>
public sealed class HomeView : ContentControl
{
    /// <summary>
    /// Recordings that arrive later are inserted at index 0 and older pages are appended at the
    /// end, so ShowHistory's grouping follows this list order.
    /// </summary>
    readonly List<RemoteRecording> _recordings = [];
    /// <summary>
    /// Cursor passed to RecordingsAsync for the next older page; null means there is no further
    /// page, which hides the "Show earlier" link.
    /// </summary>
    string? _nextBefore;
    /// <summary>
    /// Shared by ReloadAsync and LoadMoreAsync. LoadMoreAsync refuses to start while it is set, and
    /// ShowHistory turns it into a spinner or a disabled "Loading…" link.
    /// </summary>
    bool _isLoading;
    string? _loadError;
    /// <summary>
    /// Null until a stats fetch succeeds, and reset to null at midnight. While it is null, Count
    /// ignores changes and the stats render faded at zero.
    /// </summary>
    RecordingStats? _today;
    DateTime _todayStart = DateTime.Today;  // day the hero section counts towards

    readonly TextBlock _date = Ui.Sans("", 13, Theme.Muted), _greeting = Ui.Serif("", 58, Theme.Ink);
    readonly TextBlock _hint = Ui.Sans("", 15, Theme.InkSoft, lineSpacing: 4, wrap: true);
    readonly StackPanel _stats = new() { Orientation = Orientation.Horizontal };
    readonly StackPanel _history = new();
    readonly TextBlock _notice = Ui.Sans("", 12, Theme.Muted);
    /// <summary>
    /// Each tick redraws the hero, which refreshes the date and greeting and notices when midnight
    /// has passed.
    /// </summary>
    readonly DispatcherTimer _minute = new() { Interval = TimeSpan.FromSeconds(30) };

    // A dictation recorded elsewhere lands at the top instead of waiting for the next visit.
    public static event Action<RemoteRecording>? RecordingAdded;
    public static void NotifyRecordingAdded(RemoteRecording recording) => RecordingAdded?.Invoke(recording);

    public HomeView()
    {
        Focusable = false;
        _hint.FontStyle = FontStyles.Italic;

        var hero = Ui.VStack(0,
            _date,
            Ui.With(_greeting, margin: Ui.Top(4)),
            Ui.With(_hint, margin: Ui.Top(12), align: HorizontalAlignment.Left, maxWidth: 390),
            Ui.With(_stats, margin: Ui.Top(34)));
        hero.Margin = new Thickness(52, 62, 0, 0);
        hero.HorizontalAlignment = HorizontalAlignment.Left;
        hero.VerticalAlignment = VerticalAlignment.Top;

        _history.Margin = new Thickness(52, 4, 52, 40);

        Content = Ui.Scroll(Ui.VStack(0, new HeroBand(hero), _history));
        _minute.Tick += (_, _) => ShowHero();

        // This runs on every Loaded, so showing the view again resubscribes and refetches both
        // lists.
        Loaded += async (_, _) =>
        {
            AuthStore.Shared.Changed += ShowHero;
            Hotkey.Changed += ShowHero;
            RecordingAdded += Add;
            _minute.Start();
            ShowHero();
            ShowHistory();
            await ReloadAsync();
        };
        Unloaded += (_, _) =>
        {
            AuthStore.Shared.Changed -= ShowHero;
            Hotkey.Changed -= ShowHero;
            RecordingAdded -= Add;
            _minute.Stop();
        };
    }

    // MARK: today's hero

    void ShowHero()
    {
        var now = DateTime.Now;
        _date.Text = now.ToString("dddd, d MMMM");
        // Examples: 04:59 gives "Hello", 11:59 gives "Good morning", 12:00 gives "Good afternoon"
        // and 17:00 gives "Good evening".
        var greeting = now.Hour switch { < 5 => "Hello", < 12 => "Good morning", < 17 => "Good afternoon", _ => "Good evening" };
        _greeting.Text = AuthStore.Shared.User?.Name is { Length: > 0 } name ? $"{greeting}, {name}" : greeting;

        _hint.Inlines.Clear();
        _hint.Inlines.Add("Hold ");
        _hint.Inlines.Add(new Run(Hotkey.DisplayName(Hotkey.Current))
        {
            FontWeight = FontWeights.SemiBold, Foreground = Ui.Brush(Theme.Ink)
        });
        _hint.Inlines.Add(" anywhere on your PC, speak, and let go. Double-press it to go hands-free.");

        // _todayStart only moves forward when LoadTodayAsync succeeds, so each redraw after
        // midnight starts another fetch until one succeeds.
        if (now.Date != _todayStart)  // midnight passed without reopening
        {
            _today = null;
            _ = LoadTodayAsync();
        }
        var words = _today?.Words ?? 0;
        var dictations = _today?.Dictations ?? 0;
        // Example: 90,000 ms is 1.5 minutes, shown as "1.5" because values under 10 use N1, while
        // 754,000 ms is 12.57 minutes, shown as "13".
        var minutes = (_today?.DurationMs ?? 0) / 60_000.0;

        _stats.Children.Clear();
        _stats.Children.Add(Stat(words.ToString("N0"), words == 1 ? "word today" : "words today"));
        _stats.Children.Add(Ui.With(Stat(dictations.ToString("N0"), dictations == 1 ? "dictation" : "dictations"),
            margin: new Thickness(34, 0, 0, 0)));
        _stats.Children.Add(Ui.With(Stat(minutes.ToString(minutes < 10 ? "N1" : "N0"), "minutes spoken"),
            margin: new Thickness(34, 0, 0, 0)));
        _stats.Opacity = _today is null ? 0.35 : 1;  // no numbers yet: keep the labels, fade the zeros
    }

    static StackPanel Stat(string value, string label) => Ui.VStack(0,
        Ui.SerifNumbers(value, 42, Theme.Cobalt), Ui.Sans(label, 12, Theme.Muted));

    // Keep the hero totals current without refetching: a new dictation adds its words and
    // duration, a deleted one takes them off.
    void Count(RemoteRecording recording, int sign = 1)
    {
        var today = _today;
        if (today is null || recording.CreatedAt.LocalDateTime.Date != _todayStart) return;  // only today counts
        _today = new RecordingStats(
            Math.Max(0, today.Dictations + sign),
            Math.Max(0, today.Words + sign * recording.Words),
            Math.Max(0, today.DurationMs + sign * recording.DurationMs));
        ShowHero();
    }

    async Task LoadTodayAsync()
    {
        // Captured before the await so the stored day matches the day that was requested, even if
        // the clock passes midnight meanwhile.
        var start = DateTime.Today;
        try
        {
            var stats = await OrateApi.RecordingStatsAsync(new DateTimeOffset(start));
            // If the day rolled over while the request was in flight, these totals are for
            // yesterday — show them, but the next pass fetches today's (the guard above)
            _todayStart = start;
            _today = stats;
            ShowHero();
        }
        catch (Exception) { }  // keep the loading state
    }

    // MARK: history

    void ShowHistory()
    {
        // The whole list is rebuilt from state each time. With no recordings, an error takes
        // priority over the spinner, and the spinner takes priority over the empty message.
        _history.Children.Clear();
        if (_recordings.Count == 0)
        {
            if (_loadError is { } error)
            {
                _history.Children.Add(Placeholder("Couldn't load your dictations", error, "Try again", () => _ = ReloadAsync()));
                return;
            }
            if (_isLoading)
            {
                _history.Children.Add(Ui.With(Ui.Spinner(), margin: new Thickness(0, 40, 0, 40), align: HorizontalAlignment.Center));
                return;
            }
            _history.Children.Add(Placeholder("Nothing here yet", "Your dictations will show up here as soon as you make one."));
            return;
        }

        var first = true;
        // GroupBy keeps days in the order they first appear in _recordings and keeps recordings in
        // list order within each day.
        foreach (var day in _recordings.GroupBy(recording => recording.CreatedAt.LocalDateTime.Date))
        {
            var items = day.ToList();
            // Only the row whose recording equals the group's last item gets true for its second
            // argument.
            var rows = items.Select(recording => (UIElement)new DictationRow(recording, recording == items[^1],
                () => _ = DeleteAsync(recording))).ToArray();
            // Only the first section carries the notice and the Clear menu.
            var section = Ui.Section(DayTitle(day.Key), first ? HistoryActions() : null, rows);
            if (!first) section.Margin = Ui.Top(28);
            _history.Children.Add(section);
            first = false;
        }

        if (_nextBefore is not null)
        {
            var more = Ui.Link(_isLoading ? "Loading…" : "Show earlier",
                () => _ = LoadMoreAsync(), 13);
            more.IsEnabled = !_isLoading;
            _history.Children.Add(Ui.With(more, margin: new Thickness(0, 34, 0, 0), align: HorizontalAlignment.Center));
        }
    }

    /// <summary>
    /// Days earlier in the current year show the weekday, day and month; days from other years show
    /// the day, month and year instead.
    /// </summary>
    static string DayTitle(DateTime day) =>
        day == DateTime.Today ? "Today"
        : day == DateTime.Today.AddDays(-1) ? "Yesterday"
        : day.Year == DateTime.Today.Year ? day.ToString("dddd, d MMMM")
        : day.ToString("d MMMM yyyy");

    UIElement HistoryActions()
    {
        // Declared before assignment so the click lambda can pass its own button to ShowMenu as
        // the menu anchor.
        PlainButton? clear = null;
        clear = Ui.Link("Clear", () => Ui.ShowMenu(clear!, [
            new Ui.MenuEntry("Older than 7 days", () => _ = ClearAsync(7)),
            new Ui.MenuEntry("Older than 14 days", () => _ = ClearAsync(14)),
            new Ui.MenuEntry("Older than 30 days", () => _ = ClearAsync(30)),
            Ui.MenuEntry.Separator,
            new Ui.MenuEntry("Everything", () => _ = ClearAsync(null))
        ], PlacementMode.Bottom), 13);
        ((TextBlock)clear.Content).FontWeight = FontWeights.Normal;
        // _notice is the same TextBlock on every rebuild and may still sit in the previous
        // section's stack, so it is detached first.
        return Ui.HStack(14, _notice.Parent is null ? _notice : Detach(_notice), clear);
    }

    // A TextBlock can sit in only one panel — take it out of the previous one before reuse
    static TextBlock Detach(TextBlock block)
    {
        (block.Parent as Panel)?.Children.Remove(block);
        return block;
    }

    static UIElement Placeholder(string title, string detail, string? action = null, Action? onAction = null)
    {
        var detailText = Ui.Sans(detail, 13, Theme.Muted, wrap: true);
        detailText.TextAlignment = TextAlignment.Center;
        detailText.FontStyle = FontStyles.Italic;
        var stack = Ui.VStack(8,
            Ui.With(Ui.Serif(title, 26, Theme.Ink), align: HorizontalAlignment.Center),
            Ui.With(detailText, null, HorizontalAlignment.Center, null, null, 360),
            action is null ? null : Ui.With(Ui.Link(action, onAction!, 13), margin: Ui.Top(6), align: HorizontalAlignment.Center));
        stack.Margin = new Thickness(0, 40, 0, 40);
        return stack;
    }

    // MARK: commands

    void Add(RemoteRecording recording)
    {
        // Ignores an Id already in the list, so a recording that was both fetched and announced is
        // neither listed nor counted twice.
        if (_recordings.Any(existing => existing.Id == recording.Id)) return;
        _recordings.Insert(0, recording);
        Count(recording);
        ShowHistory();
    }

    async Task ReloadAsync()
    {
        _isLoading = true;
        // The spinner only replaces an empty list; existing rows stay visible during a refresh.
        if (_recordings.Count == 0) ShowHistory();
        // Started before the list request so both run concurrently. LoadTodayAsync catches its own
        // exceptions, so awaiting it at the end does not throw.
        var totals = LoadTodayAsync();
        try
        {
            var (recordings, nextBefore) = await OrateApi.RecordingsAsync(null);
            // The list is replaced only on success. On failure the old recordings stay, and the
            // error text appears only when the list is empty.
            _recordings.Clear();
            _recordings.AddRange(recordings);
            _nextBefore = nextBefore;
            _loadError = null;
        }
        catch (Exception error) { _loadError = error.Message; }
        _isLoading = false;
        ShowHistory();
        await totals;
    }

    async Task LoadMoreAsync()
    {
        // A missing cursor or a load already in progress makes this a no-op.
        if (_nextBefore is not { } before || _isLoading) return;
        _isLoading = true;
        ShowHistory();
        try
        {
            var (recordings, nextBefore) = await OrateApi.RecordingsAsync(before);
            // Recordings from the new page whose Id is already listed are skipped.
            var known = _recordings.Select(recording => recording.Id).ToHashSet();
            _recordings.AddRange(recordings.Where(recording => !known.Contains(recording.Id)));
            _nextBefore = nextBefore;
        }
        catch (Exception) { Flash("Couldn't load more"); }
        _isLoading = false;
        ShowHistory();
    }

    async Task DeleteAsync(RemoteRecording recording)
    {
        try
        {
            await OrateApi.DeleteRecordingAsync(recording.Id);
            // The local removal and the total adjustment happen only after the server delete
            // succeeds.
            _recordings.RemoveAll(existing => existing.Id == recording.Id);
            Count(recording, -1);
            ShowHistory();
        }
        catch (Exception) { Flash("Couldn't delete"); }
    }

    async Task ClearAsync(int? olderThanDays)
    {
        try
        {
            var deleted = await OrateApi.DeleteRecordingsAsync(olderThanDays);
            // Reloads from the first page rather than filtering locally, since the clear may have
            // removed recordings that were never fetched.
            await ReloadAsync();  // the list may have more behind what was shown
            // Examples: 1 gives "Cleared 1 dictation", 3 gives "Cleared 3 dictations", and 0 gives
            // "Nothing to clear".
            Flash(deleted <= 0 ? "Nothing to clear" : $"Cleared {deleted} dictation{(deleted == 1 ? "" : "s")}");
        }
        catch (Exception) { Flash("Couldn't clear"); }
    }

    void Flash(string message)
    {
        _notice.Text = message;
        // The text is cleared only if it is still this message, so an older callback cannot erase
        // a newer flash.
        Ui.After(2.5, () => { if (_notice.Text == message) _notice.Text = ""; });
    }
}
