using System.Globalization;
using System.Windows;
using System.Windows.Automation;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;

using Orate.Api;

namespace Orate.UI;

/// <summary>One transcript in the list, which tells you what happened.</summary>
///
/// <remarks>
/// <para>
/// Collapsed it is one line and the time: reading two hundred of these should cost the same as
/// reading five, so nothing is here that you would want to read twice over. Open it to see what
/// was actually said next to what we heard, what it was filed under, and how long any of this took.
/// The text in it can be selected and copied, and the copy button takes the whole transcript.
/// </para>
/// </remarks>
internal sealed class DictationRow : Border
{
    private readonly RemoteRecording _recording;
    private readonly TextBlock _time;
    private readonly PlainButton _delete;
    private readonly Border _copyCircle;
    private readonly TextBlock _copyIcon;
    private bool _isExpanded;

    private readonly StackPanel _text = new();

    public DictationRow(RemoteRecording recording, bool isLast, Action onDelete)
    {
        _recording = recording;

        _time = Ui.Sans(recording.CreatedAt.LocalDateTime.ToString("t", CultureInfo.CurrentCulture), 12, Theme.Faint);
        _time.Width = 64;

        _delete = Ui.Plain(Ui.Icon(Ui.Glyph.Trash, 13, Theme.Faint), onDelete);
        _delete.Width = _delete.Height = 26;
        _delete.ToolTip = "Delete";
        AutomationProperties.SetName(_delete, "Delete");
        _delete.Opacity = 0;

        _copyIcon = Ui.Icon(Ui.Glyph.Copy, 12, Theme.Cobalt);
        _copyCircle = new Border
        {
            Width = 30,
            Height = 30,
            CornerRadius = new CornerRadius(15),
            BorderThickness = new Thickness(1),
            BorderBrush = Ui.Brush(Theme.Ring),
            Background = Ui.Brush(Theme.Page),
        };
        _copyCircle.Child = _copyIcon;
        var copy = Ui.Plain(_copyCircle, Copy);
        copy.ToolTip = "Copy";
        AutomationProperties.SetName(copy, "Copy");

        var grid = new Grid();
        grid.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
        grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
        grid.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
        grid.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
        _text.Margin = new Thickness(14, 0, 18, 0);
        _delete.Margin = new Thickness(0, 0, 18, 0);
        Grid.SetColumn(_text, 1);
        Grid.SetColumn(_delete, 2);
        Grid.SetColumn(copy, 3);
        grid.Children.Add(_time);
        grid.Children.Add(_text);
        grid.Children.Add(_delete);
        grid.Children.Add(copy);

        Child = grid;
        Padding = new Thickness(0, 13, 0, 13);
        Background = Brushes.Transparent;
        BorderBrush = Ui.Brush(Theme.RowLine);
        // The last row has no line under it.
        BorderThickness = new Thickness(0, 0, 0, isLast ? 0 : 1);
        SnapsToDevicePixels = true;

        Show();

        // The whole line is the button, and clicking the text in it mustn't close it.
        MouseLeftButtonUp += (_, e) =>
        {
            // Clicks on the delete or copy button bubble up here too; without this check, deleting
            // or copying would also open or close the row.
            if (e.OriginalSource is DependencyObject source && IsInside<PlainButton>(source))
            {
                return;
            }
            // Once open, the transcript is in TextBoxes, so a click that ends a text selection
            // must not collapse the row under it. A collapsed row holds no TextBox, so the check
            // only matters when expanded.
            if (_isExpanded && IsInside<TextBox>((DependencyObject)e.OriginalSource))
            {
                return;
            }

            _isExpanded = !_isExpanded;
            Show();
        };
        MouseEnter += (_, _) => _delete.Opacity = 1;
        MouseLeave += (_, _) => _delete.Opacity = _isExpanded ? 1 : 0;
    }

    private static bool IsInside<T>(DependencyObject element) where T : DependencyObject
    {
        while (element is not null)
        {
            if (element is T)
            {
                return true;
            }
            // Text elements such as Run are not Visuals, and VisualTreeHelper.GetParent throws on
            // them, so those climb through the logical tree instead.
            element = element is Visual ? VisualTreeHelper.GetParent(element) : LogicalTreeHelper.GetParent(element);
        }
        return false;
    }

    private void Show()
    {
        var alignment = _isExpanded ? VerticalAlignment.Top : VerticalAlignment.Center;
        _time.VerticalAlignment = alignment;
        _time.Margin = Ui.Top(_isExpanded ? 3 : 0);
        _delete.VerticalAlignment = alignment;
        // Opening keeps delete visible even after the mouse leaves, matching the MouseLeave
        // handler below.
        _delete.Opacity = _isExpanded || IsMouseOver ? 1 : 0;

        // Every toggle rebuilds the text from scratch, so the collapsed and open layouts never
        // share an element.
        _text.Children.Clear();
        if (!_isExpanded)
        {
            // Line breaks become spaces so a transcript of several lines still fits on the one
            // collapsed line and ends in an ellipsis.
            var line = Ui.Sans(_recording.Transcript.ReplaceLineEndings(" "), 14.5, Theme.Ink);
            line.TextTrimming = TextTrimming.CharacterEllipsis;
            _text.Children.Add(line);
            return;
        }

        _text.Children.Add(Selectable(_recording.Transcript, 14.5, Theme.Ink, 3));

        var raw = _recording.RawTranscript;
        // When the raw text is null or matches the transcript, the "Heard" line is left out.
        if (raw is not null && raw != _recording.Transcript)
        {
            // Under it, because it only matters when it isn't what is there now.
            _text.Children.Add(Ui.With(Selectable("Heard: " + raw, 12.5, Theme.Muted), Ui.Top(8)));
        }

        var details = new List<string>();
        if (_recording.AppName is { } app)
        {
            details.Add("In " + app);
        }
        details.Add($"{_recording.Words} word{(_recording.Words == 1 ? "" : "s")}");
        // With DurationMs at 2340 this reads "2.3 s spoken", using the current culture's decimal
        // sign.
        details.Add($"{_recording.DurationMs / 1000.0:N1} s spoken");
        if (_recording.LatencyMs is { } latency)
        {
            details.Add($"ready in {latency} ms");
        }
        _text.Children.Add(Ui.With(Ui.Sans(string.Join("  ·  ", details), 11.5, Theme.Faint), Ui.Top(6)));
    }

    /// <summary>A TextBox that looks like text and lets you pick it up, which a label never will.</summary>
    ///
    /// <remarks>
    /// <para>
    /// Line spacing is a setting on the line rather than a margin around it, because a margin
    /// should be there for the lines with words in them and not leave a gap under all but the last.
    /// </para>
    /// </remarks>
    private static TextBox Selectable(string text, double size, Color color, double lineSpacing = 0)
    {
        var box = new TextBox
        {
            Text = text,
            IsReadOnly = true,
            TextWrapping = TextWrapping.Wrap,
            BorderThickness = new Thickness(0),
            Background = Brushes.Transparent,
            Padding = new Thickness(0),
            Margin = new Thickness(-2, 0, -2, 0),
            FontFamily = Theme.Sans,
            FontSize = size,
            Foreground = Ui.Brush(color),
            SelectionBrush = Ui.Brush(Theme.Cobalt),
            Template = new ControlTemplate(typeof(TextBox))
            {
                VisualTree = new FrameworkElementFactory(typeof(ScrollViewer), "PART_ContentHost"),
            },
            Cursor = Cursors.IBeam,
            IsTabStop = false,
        };
        if (lineSpacing > 0)
        {
            // The line height is the font's own height times 1.366 plus the extra spacing, rounded
            // to whole pixels. For 14.5 with 3 extra, 14.5 * 1.366 = 19.8, plus 3 is 22.8, which
            // rounds to 23.
            box.SetValue(TextBlock.LineHeightProperty, Math.Round(size * 1.366 + lineSpacing));
            // Without BlockLineHeight the LineHeight above is only a minimum, and lines with
            // taller glyphs would still spread out unevenly.
            box.SetValue(TextBlock.LineStackingStrategyProperty, LineStackingStrategy.BlockLineHeight);
        }
        return box;
    }

    private void Copy()
    {
        try
        {
            Clipboard.SetText(_recording.Transcript);
        }
        catch (Exception) { return; }

        _copyCircle.Background = _copyCircle.BorderBrush = Ui.Brush(Theme.Cobalt);
        _copyIcon.Text = Ui.Glyph.Check;
        _copyIcon.Foreground = Ui.Brush(Theme.Page);
        // After 1.2 seconds the checkmark goes back to the copy icon and the colours return to
        // their resting state.
        Ui.After(1.2, () =>
        {
            _copyCircle.Background = Ui.Brush(Theme.Page);
            _copyCircle.BorderBrush = Ui.Brush(Theme.Ring);
            _copyIcon.Text = Ui.Glyph.Copy;
            _copyIcon.Foreground = Ui.Brush(Theme.Cobalt);
        });
    }
}
