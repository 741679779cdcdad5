using System.Windows.Input;

namespace Orate.UI;

/// <summary>
/// A rounded text field that shows its placeholder while empty. The ring turns cobalt while the
/// field has the keyboard.
/// </summary>
public sealed class Field : Border
{
    private readonly TextBlock _placeholder;

    public Field(string placeholder, double size = 15, double padH = 14, bool multiLine = false, double lineSpacing = 0)
    {
        Box = new TextBox
        {
            FontFamily = Theme.Sans, FontSize = size, Foreground = Ui.Brush(Theme.Ink),
            Background = Brushes.Transparent, BorderThickness = new(0), Padding = new(0),
            SelectionBrush = Ui.Brush(Theme.Cobalt), CaretBrush = Ui.Brush(Theme.Ink),
            VerticalContentAlignment = multiLine ? VerticalAlignment.Top : VerticalAlignment.Center,
            AcceptsReturn = multiLine, TextWrapping = multiLine ? TextWrapping.Wrap : TextWrapping.NoWrap,
        };
        // A TextBox draws its text 2 units in from each side, so the placeholder is inset to match.
        _placeholder = Ui.Sans(placeholder, size, Theme.Faint, lineSpacing: lineSpacing, wrap: multiLine)
            .With(margin: new(2, 0, 2, 0), valign: multiLine ? VerticalAlignment.Top : VerticalAlignment.Center);
        // Clicks go through to the box underneath.
        _placeholder.IsHitTestVisible = false;
        if (lineSpacing > 0)
        {
            // The line height Ui.Sans gave the placeholder, so it and the typed text line up.
            // BlockLineHeight makes it exact rather than a minimum.
            Box.SetValue(TextBlock.LineHeightProperty, _placeholder.LineHeight);
            Box.SetValue(TextBlock.LineStackingStrategyProperty, LineStackingStrategy.BlockLineHeight);
        }
        // Hidden rather than collapsed, so the field keeps its size once text replaces the placeholder.
        Box.TextChanged += (_, _) => _placeholder.Visibility = Box.Text.Length == 0 ? Visibility.Visible : Visibility.Hidden;
        // A multi-line field takes Enter as a new line instead.
        Box.KeyDown += (_, e) =>
        {
            if (multiLine || e.Key != Key.Enter) return;
            e.Handled = true;
            Submitted?.Invoke();
        };

        var grid = new Grid();
        grid.Children.Add(Box);
        grid.Children.Add(_placeholder);
        Child = grid;
        Padding = new(padH, 9, padH, 9);
        CornerRadius = new(10);
        Background = Ui.Brush(Theme.Page);
        BorderBrush = Ui.Brush(Theme.Ring);
        BorderThickness = new(1);
        SnapsToDevicePixels = true;
        IsKeyboardFocusWithinChanged += (_, _) => BorderBrush = Ui.Brush(IsKeyboardFocusWithin ? Theme.Cobalt : Theme.Ring);
    }

    public TextBox Box { get; }

    public string Text
    {
        get => Box.Text;
        set => Box.Text = value;
    }

    /// <summary>Raised on Enter in a single-line field.</summary>
    public event Action? Submitted;

    /// <summary>Centres the text and the placeholder, as for the six-digit code.</summary>
    public void Center()
    {
        Box.TextAlignment = TextAlignment.Center;
        _placeholder.TextAlignment = TextAlignment.Center;
    }
}
