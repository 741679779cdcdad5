using System.Windows;
using System.Windows.Automation;
using System.Windows.Interop;
using System.Windows.Media;
using Orate.UI;

namespace Orate.Overlay;

/// <summary>
/// The hands-free pill's close control, in a window of its own: the pill's window is
/// click-through as a whole, so the one spot that takes clicks has to be a separate window laid
/// over it. Topmost and never activated, so clicking it leaves the keyboard focus in the app being
/// dictated into.
/// </summary>
public sealed class CloseButtonWindow : Window
{
    // The control's size in dips; PillWindow offsets by half of it to centre it.
    const double ControlSize = 22;
    // The pill's own fill and edge, so the control reads as part of the capsule it sits on.
    static readonly Color Fill = Ui.Alpha(PillView.FillColor, PillView.FillAlpha);
    static readonly Color Edge = Ui.Alpha(Colors.White, PillView.BorderAlpha);
    // PillView's muted icon colour.
    static readonly Color GlyphColor = Ui.Alpha(Colors.White, 0.85);

    // Set by FadeInAt and cleared by FadeOut, so a hide queued by a fade-out that has since been
    // overtaken by a fade-in is skipped.
    bool _wanted;

    /// <summary>Raised when the control is clicked.</summary>
    public event Action? Clicked;

    public CloseButtonWindow()
    {
        Width = ControlSize;
        Height = ControlSize;
        OverlayWindows.Prepare(this);
        // Starts invisible, so the first fade-in rises from nothing.
        Opacity = 0;

        var glyph = Ui.Icon(Ui.Glyph.Close, 8, GlyphColor);
        var button = Ui.Plain(glyph, () => Clicked?.Invoke());
        button.Width = ControlSize;
        button.Height = ControlSize;
        button.Padding = new Thickness(0);
        button.HorizontalContentAlignment = HorizontalAlignment.Center;
        button.VerticalContentAlignment = VerticalAlignment.Center;
        button.Background = Ui.Brush(Fill);
        button.BorderBrush = Ui.Brush(Edge);
        button.BorderThickness = new Thickness(1);
        button.SetValue(Ui.CornerProperty, new CornerRadius(ControlSize / 2));
        // Never takes keyboard focus; the click alone is what it is for.
        button.Focusable = false;
        AutomationProperties.SetName(button, "Cancel dictation"); // the glyph is a TextBlock child — no Content string for the peer
        button.Restyle = b =>
        {
            glyph.Foreground = Ui.Brush(b.IsMouseOver ? Colors.White : GlyphColor);
            b.Opacity = b.IsPressed ? 0.8 : 1;
        };
        Content = button;

        // Takes clicks, so unlike the pill it is not transparent to the mouse.
        SourceInitialized += (_, _) => OverlayWindows.SetStyles(this, clickThrough: false);
    }

    /// <summary>Puts the window's top-left at a physical position and fades it in.</summary>
    public void FadeInAt(double x, double y)
    {
        _wanted = true;
        // The handle is made before the first Show, so the window is already in place when it
        // appears.
        var handle = new WindowInteropHelper(this).EnsureHandle();
        OverlayWindows.MoveTo(handle, x, y);
        if (!IsVisible) Show();
        Ui.Fade(this, 1);
    }

    /// <summary>Fades the window out and hides it once the fade is over.</summary>
    public void FadeOut()
    {
        _wanted = false;
        Ui.Fade(this, 0);
        // 0.15 s is Ui.Fade's default duration.
        Ui.After(0.15, () =>
        {
            if (!_wanted) Hide();
        });
    }
}
