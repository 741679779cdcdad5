using System.Windows.Automation;

namespace Orate.UI;

/// <summary>A row of choices with one selected, on a rounded track.</summary>
public sealed class Segmented : Border
{
    private readonly List<PlainButton> _segments = [];
    private string _selected;

    public Segmented(IEnumerable<(string Value, string Label)> options, string selected, Action<string> onChosen)
    {
        _selected = selected;
        foreach (var (value, title) in options)
        {
            var label = Ui.Sans(title, 12.5, Theme.Muted, FontWeights.Medium);
            var segment = new PlainButton { Content = label, Padding = new(12, 5, 12, 5) };
            segment.SetValue(Ui.CornerProperty, new CornerRadius(7));
            AutomationProperties.SetName(segment, title); // label is a TextBlock child — no Content string for the peer
            // Reads _selected when it runs, so restyling every segment after a choice moves the
            // selection.
            segment.Restyle = b =>
            {
                var isSelected = value == _selected;
                b.Background = isSelected ? Ui.Brush(Theme.Page) : Brushes.Transparent;
                label.Foreground = Ui.Brush(isSelected ? Theme.Cobalt : b.IsMouseOver ? Theme.Ink : Theme.Muted);
            };
            segment.Click += (_, _) =>
            {
                // Clicking the choice already selected changes nothing, so nothing is reported.
                if (value == _selected) return;
                _selected = value;
                foreach (var other in _segments) other.Restyle?.Invoke(other);
                onChosen(value);
            };
            segment.Restyle(segment);
            _segments.Add(segment);
        }

        Child = Ui.HStack(2, [.. _segments]);
        Padding = new(2);
        CornerRadius = new(9);
        Background = Ui.Brush(Theme.Hover);
        BorderBrush = Ui.Brush(Theme.Ring);
        BorderThickness = new(1);
        SnapsToDevicePixels = true;
        // Sits at the right of whatever holds it, like a row's control; StyleView lays it over its
        // group title in one grid cell, so stretching would cover the title.
        HorizontalAlignment = HorizontalAlignment.Right;
    }
}
