/*
 * Builds the page for buying words. It loads a pricing catalogue in the saved currency, then fills
 * the page with a currency picker, a row of pack cards and a stepper for a custom amount with its
 * price, how long it lasts and a buy button. Every display is derived from `_pricing`, `_words`,
 * `_isStarting`, `_error` and the auth store, and is redrawn only by `Refresh`, which every state
 * change calls after mutating fields. `Build` must run after a successful load before `Refresh`
 * does anything, because the chooser controls don't exist until then. Buying fetches a checkout
 * URL, opens it in the default browser and asks the auth store to watch for the purchase, whose
 * result arrives through its `Changed` event.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Globalization;
using System.Linq;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Automation;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Media;
using Microsoft.Win32;
using Orate.Api;
using static Orate.UI.Ui;

namespace Orate.UI;

/// <summary>
/// Add words: buy a pack of dictated words or choose your own amount. A single payment on
/// Dodo Payments' checkout in the browser, with nothing that renews.
/// </summary>
public sealed class AddWordsView : ContentControl
{
    /// <summary>
    /// Preference key holding the chosen currency code; it is written by the currency menu and read
    /// back on every pricing load.
    /// </summary>
    const string CurrencyKey = "priceCurrency";

    /// <summary>
    /// Formats rupee totals with Indian digit grouping, so 150000 becomes "1,50,000" under N0.
    /// </summary>
    static readonly CultureInfo IndianNumbers = CultureInfo.GetCultureInfo("en-IN");

    /// Symbol, decimal places and display name already worked out for each currency code.
    static readonly Dictionary<string, (string Symbol, int Decimals, string Name)> Currencies = new();

    /// <summary>
    /// Its `Changed` event calls `Refresh` while the view is loaded, which is how balance and
    /// purchase status update.
    /// </summary>
    readonly AuthStore _auth = AuthStore.Shared;
    readonly StackPanel _body = new();
    /// <summary>
    /// Null until the first successful load, and kept after later failed reloads so the page can
    /// still show the last prices.
    /// </summary>
    WordsPricing? _pricing;
    /// <summary>
    /// The chosen word count, shared by the pack cards and the stepper; a pack is shown as selected
    /// when its count equals this value.
    /// </summary>
    int _words;
    /// <summary>
    /// True only while the checkout URL is being fetched; it disables the buy button and swaps its
    /// label.
    /// </summary>
    bool _isStarting;
    /// <summary>
    /// Takes priority over every other status message; it is cleared on a successful load and at
    /// the start of each purchase.
    /// </summary>
    string? _error;
    /// <summary>
    /// Refilled on every `Build`, so `Refresh` only ever updates the cards currently on screen.
    /// </summary>
    readonly List<PackCard> _packs = [];
    /// <summary>
    /// One status host that outlives rebuilds; `Refresh` replaces its content rather than the
    /// control.
    /// </summary>
    readonly ContentControl _status = new() { Focusable = false };

    /// <summary>
    /// Assigned only in `Chooser`; until then they are null, which is why `Refresh` bails out when
    /// `_amount` is null.
    /// </summary>
    TextBlock _amount = null!, _about = null!, _price = null!, _lasts = null!, _buyLabel = null!;
    RepeatButton _fewer = null!, _more = null!;
    PlainButton _buy = null!;

    public AddWordsView()
    {
        Focusable = false;
        Content = Page("Add words", "Pay once for as many words as you need. They never expire, and nothing renews.", _body);
        // Placeholder spinner, replaced by `Build` or by the error line in `LoadPricingAsync`.
        _body.Children.Add(Spinner().With(null, HorizontalAlignment.Left));

        // Subscribing here and unsubscribing on `Unloaded` keeps an off-screen view from reacting
        // to auth changes, and re-showing the view subscribes again and reloads. The auth refresh
        // is awaited before pricing so the user's balance and daily rate are current when the page
        // is first built.
        Loaded += async (_, _) =>
        {
            _auth.Changed += Refresh;
            await _auth.RefreshAsync();
            await LoadPricingAsync();
        };
        Unloaded += (_, _) => _auth.Changed -= Refresh;
    }

    /// <summary>
    /// Throws away and recreates the whole body; it runs after each successful load, including
    /// after a currency switch.
    /// </summary>
    void Build(WordsPricing pricing)
    {
        _body.Children.Clear();
        _packs.Clear();
        // _status is kept across rebuilds; take it out of the previous section before Chooser reuses it.
        (_status.Parent as Panel)?.Children.Remove(_status);
        _body.Children.Add(VStack(14, CurrencyPicker(pricing), Packs(pricing)));
        _body.Children.Add(Chooser(pricing).With(Top(40)));
        // New controls start empty; this fills them from the current state.
        Refresh();
    }

    UIElement CurrencyPicker(WordsPricing pricing)
    {
        var pill = Plain(HStack(5,
            Sans(pricing.DisplayCurrency, size: 13, color: Theme.Ink, weight: FontWeights.SemiBold),
            Icon(Glyph.ChevronDown, size: 9, color: Theme.Ink).With(Top(2))), null);
        pill.Padding = new Thickness(11, 5, 11, 5);
        pill.BorderThickness = new Thickness(1);
        pill.BorderBrush = Brush(Theme.Ring);
        pill.SetValue(CornerProperty, new CornerRadius(14));
        pill.Restyle = button => button.Background = Brush(button.IsMouseOver ? Theme.Hover : Theme.Page);
        // Applied once here so the pill has its page background before any pointer movement.
        pill.Restyle(pill);
        AutomationProperties.SetName(pill, $"Currency: {CurrencyName(pricing.DisplayCurrency)}");

        // Choosing a currency saves the code and reloads pricing, which rebuilds the page in that
        // currency. The call isn't awaited, but `LoadPricingAsync` catches its own failures.
        pill.Click += (_, _) => ShowMenu(pill,
            pricing.Currencies.Select(code => new MenuEntry(CurrencyName(code), () =>
            {
                Preferences.Set(CurrencyKey, code);
                _ = LoadPricingAsync();
            }, code == pricing.DisplayCurrency, true)), PlacementMode.Bottom);

        return HStack(8, Sans("Prices in", size: 13, color: Theme.Muted).With(null, null, VerticalAlignment.Center), pill);
    }

    UIElement Packs(WordsPricing pricing)
    {
        var row = new Grid();
        foreach (var amount in pricing.Packs)
        {
            // The foreach variable is fresh per iteration, so each card's handler selects its own
            // amount.
            var card = new PackCard(amount, () => { _words = amount; Refresh(); });
            // A 12-wide spacer column goes before every card but the first. With three packs the
            // columns are star, 12, star, 12, star, and the cards land in columns 0, 2 and 4
            // because each one takes the index of the star column just added.
            if (_packs.Count > 0) row.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(12) });
            row.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
            Grid.SetColumn(card.Button, row.ColumnDefinitions.Count - 1);
            row.Children.Add(card.Button);
            _packs.Add(card);
        }
        return row;
    }

    FrameworkElement Chooser(WordsPricing pricing)
    {
        // Steps by `StepWords` in either direction; `Step` clamps the result to the catalogue's
        // range.
        _fewer = StepButton(Glyph.Minus, "Fewer words", () => Step(-pricing.StepWords));
        _more = StepButton(Glyph.Plus, "More words", () => Step(pricing.StepWords));

        _amount = SerifNumbers("", 30, Theme.Ink);
        _amount.MinWidth = 190;
        _amount.TextAlignment = TextAlignment.Center;
        _amount.VerticalAlignment = VerticalAlignment.Center;

        _about = Sans("about", size: 13, color: Theme.Muted).With(new Thickness(0, 0, 0, 7), null, VerticalAlignment.Bottom);
        _price = SerifNumbers("", 30, Theme.Cobalt);
        _lasts = Sans("", size: 12, color: Theme.Muted).With(null, HorizontalAlignment.Right);

        var priceGroup = HStack(6, _about, _price);
        priceGroup.HorizontalAlignment = HorizontalAlignment.Right;
        var priceBlock = VStack(3, priceGroup, _lasts);
        priceBlock.VerticalAlignment = VerticalAlignment.Center;

        var row = new Grid { Margin = Top(18) };
        row.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
        row.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
        row.Children.Add(HStack(14, _fewer, _amount, _more));
        Grid.SetColumn(priceBlock, 1);
        priceBlock.Margin = new Thickness(16, 0, 0, 0);
        row.Children.Add(priceBlock);

        _buy = Button("", ButtonKind.Primary, fullWidth: true, onClick: Buy);
        // Kept so `Refresh` can relabel the button without rebuilding it.
        _buyLabel = (TextBlock)_buy.Content;

        // `_status` is parented here, which is why `Build` detaches it first.
        return Section("Or choose your own amount", null,
            row,
            _buy.With(Top(26)),
            _status.With(Top(12)),
            Sans(FinePrint(pricing), size: 12, color: Theme.Faint, lineSpacing: 3, wrap: true).With(
                 Top(18)));
    }

    void Refresh()
    {
        var pricing = _pricing;
        if (pricing is null || _amount is null) return;

        foreach (var pack in _packs)
        {
            pack.Update(
                price: Price(pricing, pack.Words),
                duration: Lasts(pack.Words),
                selected: _words == pack.Words);
        }

        _amount.Text = $"{_words:N0} words";
        // The buttons disable at the bounds, and the icon dims through `StepButton`'s handler.
        _fewer.IsEnabled = _words > pricing.MinWords;
        _more.IsEnabled = _words < pricing.MaxWords;

        // "about" appears only for a converted price; the number beside it is formatted without
        // its own "about" so the word isn't doubled.
        _about.Visibility = pricing.LocalCurrency is null ? Visibility.Collapsed : Visibility.Visible;
        _price.Text = Price(pricing, _words, approximate: false);
        var lasts = Lasts(_words);
        _lasts.Text = lasts ?? "";
        _lasts.Visibility = lasts is null ? Visibility.Collapsed : Visibility.Visible;

        // Uses the approximate form, so a converted price reads as "Buy 10,000 words for about …".
        _buyLabel.Text = _isStarting ? "Opening checkout…" : $"Buy {_words:N0} words for {Price(pricing, _words)}";
        AutomationProperties.SetName(_buy, _buyLabel.Text);
        _buy.IsEnabled = pricing.Available && !_isStarting;
        _status.Content = Status(pricing);
    }

    /// <summary>
    /// Only one message shows, checked in order: error, unavailable, just purchased, awaiting
    /// payment, balance, otherwise nothing.
    /// </summary>
    UIElement? Status(WordsPricing pricing)
    {
        if (_error is { } error) return IconLine(Glyph.Warning, error, Colors.Red);
        if (!pricing.Available)
            return Sans("Buying words isn't available right now.", 13, Theme.Muted, wrap: true);

        if (_auth.LastPurchasedWords is { } added)
            return IconLine(Glyph.CheckCircle, $"{added:N0} words added. Thank you!", Theme.Cobalt);

        if (_auth.IsAwaitingPurchase)
            return IconLine(Glyph.Globe, "Finish paying in your browser. Your words show up here as soon as it's done.", Theme.InkSoft);

        if (_auth.User is { } user)
            return Sans($"You have {user.WordsRemaining:N0} words left.", 13, Theme.Muted, wrap: true);

        return null;
    }

    static UIElement IconLine(string glyph, string text, Color color)
    {
        var row = new DockPanel();
        var icon = Icon(glyph, 13, color).With(new Thickness(0, 2, 7, 0), null, VerticalAlignment.Top);
        DockPanel.SetDock(icon, Dock.Left);
        row.Children.Add(icon);
        row.Children.Add(Sans(text, 13, color, wrap: true));
        return row;
    }

    /// <summary>The price the user is charged, in their currency when the catalogue has a rate
    /// for it, otherwise in rupees. Approximate, because the charge is converted again at
    /// checkout at the provider's own rate.</summary>
    static string Price(WordsPricing pricing, int words, bool approximate = true)
    {
        // A converted price needs both a local amount and a currency code; if either is missing,
        // the price falls back to rupees.
        if (pricing.LocalPrice(words) is { } amount && pricing.LocalCurrency is { } code)
        {
            var (symbol, decimals, _) = Currency(code);
            // Decimals come from the currency, not the culture, so a two-decimal currency shows
            // 1.2 as "1.20" with the current culture's separators.
            var formatted = symbol + amount.ToString("N" + decimals, CultureInfo.CurrentCulture);
            return approximate ? $"about {formatted}" : formatted;
        }
        return "₹" + pricing.Rupees(words).ToString("N0", IndianNumbers);
    }

    static string FinePrint(WordsPricing pricing)
    {
        // Reused inside parentheses below: it is lower-cased and its final full stop is cut with
        // `[..^1]` so the sentence reads on.
        var rupees = $"₹{pricing.RupeesPerThousand} per 1,000 words, tax included.";
        if (pricing.LocalCurrency is not { } code)
            return rupees + " You pay on Dodo Payments' secure checkout in your browser.";

        return $"Prices are set in rupees ({rupees.ToLowerInvariant()[..^1]}) and charged in {code} at " +
            $"the payment provider's rate, so the exact amount is shown at checkout. " +
            $"You pay on Dodo Payments' secure checkout in your browser.";
    }

    /// A rough sense of how long an amount lasts at the user's daily word count. Absent before
    /// the account has loaded.
    string? Lasts(int amount)
    {
        // Returns null with no user, no rate or a non-positive rate, which also keeps the division
        // below from dividing by zero.
        if (_auth.User?.WordsPerDay is not { } perDay || perDay <= 0) return null;

        var days = (double)amount / perDay;
        // Ranges are checked from the top. For example, 10,000 words at 500 a day gives 20 days,
        // which is under 45, and 20 / 7 = 2.86 rounds to "About 3 weeks". A year or more gives
        // null, which hides the line.
        var duration = days switch
        {
            < 1.5 => "About a day",
            < 7 => $"About {Round(days)} days",
            < 10.5 => "About a week",
            < 45 => $"About {Round(days / 7)} weeks",
            < 75 => "About 2 months",
            < 365 => $"About {Round(days / 30)} months",
            _ => null,
        };
        return duration is null ? null : $"{duration} of dictating";
    }

    /// <summary>
    /// Midpoints round up, so 3.5 days shows as 4, not the 4 or 2 that banker's rounding would give
    /// for 3.5 and 2.5.
    /// </summary>
    static int Round(double value) => (int)Math.Round(value, MidpointRounding.AwayFromZero);

    static string CurrencyName(string code) => $"{code} · {Currency(code).Name}";

    /// How a currency is shown on this PC: its own symbol and decimal places where the OS knows
    /// them, otherwise just the code.
    static (string Symbol, int Decimals, string Name) Currency(string code)
    {
        if (Currencies.TryGetValue(code, out var known)) return known;

        CultureInfo? bestCulture = null;
        RegionInfo? bestRegion = null;
        // Prefers the English culture whose region code matches the currency's first two letters,
        // so "USD" prefers "en-US".
        var prefer = "en-" + code[..Math.Min(2, code.Length)];

        foreach (var culture in CultureInfo.GetCultures(CultureTypes.SpecificCultures))
        {
            RegionInfo region;
            // Cultures whose names `RegionInfo` rejects are skipped rather than aborting the
            // search.
            try { region = new RegionInfo(culture.Name); }
            catch (ArgumentException) { continue; }
            if (region.ISOCurrencySymbol != code) continue;

            // Scores 2 for the preferred culture, 1 for any English culture and 0 otherwise.
            // Because the comparison is strict, the first culture at a given score wins, and the
            // -1 lets the first match win outright.
            int Score(CultureInfo candidate) => candidate.Name.Equals(prefer, StringComparison.OrdinalIgnoreCase) ? 2
                : candidate.TwoLetterISOLanguageName == "en" ? 1 : 0;

            if (Score(culture) > (bestCulture is null ? -1 : Score(bestCulture)))
            {
                bestCulture = culture;
                bestRegion = region;
            }
        }

        // When no culture uses the code, the code itself followed by a space serves as the symbol,
        // with two decimals.
        var value = bestCulture is null
            ? (Symbol: code + " ", Decimals: 2, Name: code)
            : (Symbol: bestCulture.NumberFormat.CurrencySymbol,
               Decimals: bestCulture.NumberFormat.CurrencyDecimalDigits,
               Name: bestRegion!.CurrencyEnglishName);
        // Fallbacks are cached too, so the culture scan runs at most once per code.
        return Currencies[code] = value;
    }

    void Step(int by)
    {
        var pricing = _pricing;
        if (pricing is null) return;
        // With a range of 1,000 to 100,000, stepping down from 1,000 stays at 1,000.
        _words = Math.Clamp(_words + by, pricing.MinWords, pricing.MaxWords);
        Refresh();
    }

    async Task LoadPricingAsync()
    {
        try
        {
            var pricing = await OrateApi.PricingAsync(Preferences.String(CurrencyKey));
            _pricing = pricing;
            // Keeps the count on the catalogue's grid. For example, with a step of 500, a count of
            // 1,250 or one outside the range is reset to `MinWords`.
            if (_words < pricing.MinWords || _words > pricing.MaxWords || _words % pricing.StepWords != 0)
                _words = pricing.MinWords;
            _error = null;
            Build(pricing);
        }
        catch (Exception exception)
        {
            Log.Error("api", $"Loading prices failed: {exception.Message}");
            _error = "Couldn't load prices. Check your connection and try again.";
            // With an earlier catalogue, the page stays and the error shows in the status area;
            // otherwise the spinner is replaced by the error.
            if (_pricing is not null) Refresh();
            else
            {
                _body.Children.Clear();
                _body.Children.Add(IconLine(Glyph.Warning, _error, Colors.Red));
            }
        }
    }

    /// <summary>
    /// The handler is async void, so every failure is caught inside it.
    /// </summary>
    async void Buy()
    {
        var pricing = _pricing;
        if (pricing is null) return;

        _isStarting = true;
        _error = null;
        // Redraws before awaiting so the button disables and shows "Opening checkout…" at once,
        // blocking repeat clicks.
        Refresh();
        try
        {
            var url = await OrateApi.CheckoutAsync(_words, pricing.DisplayCurrency);
            // Shell execution makes the URL open in the default browser.
            Process.Start(new ProcessStartInfo(url.AbsoluteUri) { UseShellExecute = true });
            // From here the auth store reports progress through `Changed`, moving the status to
            // awaiting payment and then to words added.
            _auth.WatchForPurchase();
        }
        catch (ApiException exception) { _error = exception.Message; }
        catch (Exception exception)
        {
            Log.Error("api", $"Opening checkout failed: {exception.Message}");
            _error = "Couldn't open checkout. Check your connection and try again.";
        }

        // Runs after success and after either failure, re-enabling the button.
        _isStarting = false;
        Refresh();
    }

    static RepeatButton StepButton(string glyph, string name, Action onClick)
    {
        var icon = Icon(glyph, size: 13, color: Theme.Ink);
        icon.FontWeight = FontWeights.Bold;
        // While held, the button repeats its click every 90 ms after an initial 400 ms delay.
        var button = new RepeatButton
        {
            Template = RepeatButtonTemplate,
            Content = icon,
            Width = 34,
            Height = 34,
            Padding = new Thickness(0),
            Background = Brush(Theme.Hover),
            BorderBrush = Brush(Theme.Ring),
            BorderThickness = new Thickness(1),
            HorizontalContentAlignment = HorizontalAlignment.Center,
            VerticalContentAlignment = VerticalAlignment.Center,
            VerticalAlignment = VerticalAlignment.Center,
            Delay = 400,
            Interval = 90,
        };
        button.SetValue(CornerProperty, new CornerRadius(17));
        button.IsEnabledChanged += (_, _) => icon.Foreground = Brush(button.IsEnabled ? Theme.Ink : Theme.Faint);
        button.Click += (_, _) => onClick();
        AutomationProperties.SetName(button, name);
        return button;
    }

    /// One pack choice. A card is just a wrapper: the whole area takes the press and the
    /// selection styling, so there's exactly one thing to tab to.
    sealed class PackCard
    {
        public int Words { get; }
        public PlainButton Button { get; }

        readonly TextBlock _price = Sans("", size: 17, color: Theme.Ink, weight: FontWeights.SemiBold);
        /// <summary>
        /// A single space keeps the line's height when there is no duration, so cards with and
        /// without one stay level.
        /// </summary>
        readonly TextBlock _duration = Sans(" ", 12, Theme.Faint);
        bool _selected;

        public PackCard(int words, Action onClick)
        {
            Words = words;

            var grid = new Grid { MinHeight = 150 };
            // Rows hold the count, the label, a flexible spacer of at least 18, the price and the
            // duration; the spacer pushes the price to the bottom of the 150-high card.
            foreach (var height in new[] { GridLength.Auto, GridLength.Auto, new GridLength(1, GridUnitType.Star), GridLength.Auto, GridLength.Auto })
                grid.RowDefinitions.Add(new RowDefinition { Height = height });
            grid.RowDefinitions[2].MinHeight = 18;

            At(SerifNumbers($"{words:N0}", 34, Theme.Ink), 0);
            At(Sans("words", 13, Theme.Muted), 1);
            At(_price, 3);
            At(_duration.With(Top(3)), 4);

            Button = Plain(grid, onClick);
            Button.HorizontalAlignment = HorizontalAlignment.Stretch;
            Button.HorizontalContentAlignment = HorizontalAlignment.Stretch;
            Button.VerticalContentAlignment = VerticalAlignment.Stretch;
            Button.SetValue(CornerProperty, new CornerRadius(14));
            // Hover restyling repaints everything, so selection styling survives pointer moves.
            Button.Restyle = _ => Paint();
            Paint();

            void At(UIElement child, int row)
            {
                Grid.SetRow(child, row);
                grid.Children.Add(child);
            }
        }

        public void Update(string price, string? duration, bool selected)
        {
            _price.Text = price;
            _duration.Text = duration ?? " ";
            _selected = selected;
            // The accessible name carries the price, because the card's visible parts aren't read
            // as one label.
            AutomationProperties.SetName(Button, $"{Words:N0} words, {price}");
            Paint();
        }

        /// The selected card is told apart by a heavier cobalt ring, not just a tint, so it
        /// can't be confused with the one the pointer happens to be over.
        void Paint()
        {
            _price.Foreground = Brush(_selected ? Theme.Cobalt : Theme.Ink);
            Button.Background = Brush(_selected ? Theme.Selection : Button.IsMouseOver ? Theme.Hover : Theme.Page);
            Button.BorderBrush = Brush(_selected ? Theme.Cobalt : Theme.Ring);
            var width = _selected ? 1.5 : 1.0;
            Button.BorderThickness = new Thickness(width);
            // The padding shrinks as the border grows so the content never shifts: a 1.0 border
            // gets 18 padding and a 1.5 border gets 17.5, each adding up to 19.
            Button.Padding = new Thickness(19 - width);
        }
    }
}
