using System.ComponentModel;
using System.Windows.Automation;
using Orate.Api;

namespace Orate.UI;

/// <summary>The main window's pages: the four in the sidebar, and Add words.</summary>
public enum Screen { Home, Style, Vocabulary, Settings, AddWords }

/// <summary>
/// The main window: sign-in over a scene while signed out; signed in, a sidebar beside the page.
/// Closing it only hides it, since the app lives in the tray.
/// </summary>
public sealed class MainWindow : Window
{
    private readonly AuthStore _auth = AuthStore.Shared;
    private readonly Grid _signedIn = new();
    private readonly ContentControl _page = new() { Focusable = false };
    private readonly Dictionary<Screen, PlainButton> _nav = [];
    private Screen? _current;

    public MainWindow()
    {
        Title = "Orate";
        Width = 1040;
        Height = 720;
        MinWidth = 760;
        MinHeight = 520;
        WindowStartupLocation = WindowStartupLocation.CenterScreen;
        Background = Ui.Brush(Theme.Page);

        var balance = new WordsBalanceButton { OnAddWords = () => ShowPage(Screen.AddWords) };
        var nav = Ui.VStack(2,
            NavItem(Screen.Home, Ui.Glyph.Home, "Home"),
            NavItem(Screen.Style, Ui.Glyph.Style, "Style"),
            NavItem(Screen.Vocabulary, Ui.Glyph.Vocabulary, "Vocabulary"),
            NavItem(Screen.Settings, Ui.Glyph.Settings, "Settings"));
        var brand = Ui.BrandMark().With(margin: new(12, 0, 0, 30));
        var column = new DockPanel();
        DockPanel.SetDock(brand, Dock.Top);
        DockPanel.SetDock(balance, Dock.Bottom);
        column.Children.Add(brand);
        column.Children.Add(balance);
        column.Children.Add(nav);   // the last child fills what is left

        _signedIn.ColumnDefinitions.Add(new() { Width = new(232) });
        _signedIn.ColumnDefinitions.Add(new() { Width = new(1, GridUnitType.Star) });
        _signedIn.Children.Add(new Border
        {
            Child = column, Padding = new(14, 28, 14, 14),
            Background = Ui.Brush(Theme.Sidebar), BorderBrush = Ui.Brush(Theme.Hairline), BorderThickness = new(0, 0, 1, 0),
        });
        Grid.SetColumn(_page, 1);
        _signedIn.Children.Add(_page);

        // Raised on any thread, and for balance changes too; ShowAccount acts only when signed-in
        // itself changed, so signing out in Settings, or a 401 anywhere, comes back to sign-in.
        _auth.Changed += () => Dispatcher.BeginInvoke(ShowAccount);
        ShowAccount();
    }

    /// <summary>Brings the window up on a page; signed out, sign-in shows instead.</summary>
    public void Open(Screen screen)
    {
        if (Content == _signedIn) ShowPage(screen);
        Show();
        if (WindowState == WindowState.Minimized) WindowState = WindowState.Normal;
        Activate();
    }

    private void ShowAccount()
    {
        // Only a change between signed in and out swaps the content, so the page in use isn't
        // rebuilt on every balance update. Content is null only before the first call.
        if (Content is not null && (Content == _signedIn) == _auth.IsSignedIn) return;
        if (_auth.IsSignedIn)
        {
            Content = _signedIn;
            ShowPage(Screen.Home);
        }
        else
        {
            // The pages held the last account's figures; the next sign-in starts from fresh ones.
            _page.Content = null;
            _current = null;
            // Sign-in completes through AuthStore.DidSignIn, so ShowAccount finds it signed in,
            // whichever of the callback and Changed comes first.
            Content = new SceneBackdrop(new SignInView(ShowAccount));
        }
    }

    private void ShowPage(Screen screen)
    {
        // Opening the page already showing (from the tray, or out of words) leaves it as it is.
        if (_current == screen) return;
        _current = screen;
        // Built anew on each visit: the views load and subscribe on Loaded and let go on Unloaded,
        // and keep per-visit state (a sign-out spinner, a key being recorded) a reused one would
        // show stale.
        _page.Content = screen switch
        {
            Screen.Style => new StyleView(),
            Screen.Vocabulary => new VocabularyView(),
            Screen.Settings => new SettingsView(() => ShowPage(Screen.AddWords)),
            Screen.AddWords => new AddWordsView(),
            _ => new HomeView(),
        };
        foreach (var item in _nav.Values) item.Restyle?.Invoke(item);
    }

    private PlainButton NavItem(Screen screen, string glyph, string title)
    {
        var icon = Ui.Icon(glyph, 15, Theme.NavText).With(width: 18);
        var label = Ui.Sans(title, 14, Theme.NavText, FontWeights.Medium).With(valign: VerticalAlignment.Center);
        var item = Ui.Plain(Ui.HStack(12, icon, label), () => ShowPage(screen));
        item.HorizontalAlignment = HorizontalAlignment.Stretch;
        item.HorizontalContentAlignment = HorizontalAlignment.Left;
        item.Padding = new(12, 9, 12, 9);
        item.SetValue(Ui.CornerProperty, new CornerRadius(8));
        AutomationProperties.SetName(item, title); // label is a TextBlock child — no Content string for the peer
        item.Restyle = b =>
        {
            var selected = _current == screen;
            b.Background = selected ? Ui.Brush(Theme.Selection) : b.IsMouseOver ? Ui.Brush(Theme.Hover) : Brushes.Transparent;
            icon.Foreground = label.Foreground = Ui.Brush(selected ? Theme.Cobalt : Theme.NavText);
        };
        item.Restyle(item);
        _nav[screen] = item;
        return item;
    }

    protected override void OnClosing(CancelEventArgs e)
    {
        base.OnClosing(e);
        // The app lives in the tray; closing only hides the window. Quit shuts down, and shutdown
        // closes windows regardless of this.
        e.Cancel = true;
        Hide();
    }
}
