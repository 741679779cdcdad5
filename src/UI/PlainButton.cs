using System.Windows.Input;

namespace Orate.UI;

/// <summary>
/// A button with no chrome of its own, drawn by Ui's bare template, so whoever makes it sets every
/// look through Restyle.
/// </summary>
public sealed class PlainButton : Button
{
    public PlainButton()
    {
        Template = Ui.ButtonTemplate;
        // Transparent rather than null, so the empty parts of the button still take clicks.
        Background = Brushes.Transparent;
        BorderThickness = new(0);
        Padding = new(0);
        Cursor = Cursors.Hand;
        FocusVisualStyle = null;
    }

    /// <summary>
    /// Sets the looks for the button's current state. The template has no visual states, so this
    /// runs again on every hover, press and enabled change.
    /// </summary>
    public Action<PlainButton>? Restyle { get; set; }

    protected override void OnPropertyChanged(DependencyPropertyChangedEventArgs e)
    {
        base.OnPropertyChanged(e);
        if (e.Property == IsMouseOverProperty || e.Property == IsPressedProperty || e.Property == IsEnabledProperty)
            Restyle?.Invoke(this);
    }
}
