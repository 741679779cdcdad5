/*
 * Builds WPF elements in code for the app's screens: text in the theme fonts, stacks, cards,
 * pages, sections, rows, buttons, menus, a spinner and small animation and timing helpers. Colors
 * become brushes through a shared per-color cache, so most factories call Brush instead of
 * creating brushes themselves. Buttons are PlainButton instances drawn by a code-built template
 * whose border corner comes from the attached Corner property. Each button's Restyle delegate sets
 * its background and opacity from its hover, pressed and enabled state. Pages nest into sections,
 * sections into rows, and rows wrap their content in ruled borders.
 */
using System.Runtime.InteropServices;
using System.Windows;
using System.Windows.Automation;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Documents;
using System.Windows.Media;
using System.Windows.Media.Animation;
using System.Windows.Media.Effects;
using System.Windows.Shapes;

namespace Orate.UI;

/// <summary>Composition helpers built on top of <see cref="Theme"/>.</summary>
public static class Ui
{
    /// <summary>
    /// One menu line for ShowMenu; a null Action makes the item only close the menu, and Enabled
    /// false greys the label and disables the item.
    /// </summary>
    public sealed record MenuEntry(string Title, Action? Action = null, bool Checked = false, bool Enabled = true)
    {
        /// <summary>
        /// ShowMenu detects separators by reference, so only this instance draws a rule; a new
        /// entry titled "-" renders as an ordinary item.
        /// </summary>
        public static readonly MenuEntry Separator = new("-");
    }

    /// <summary>Segoe Fluent Icons, with the MDL2 range as a fallback.</summary>
    private static readonly FontFamily IconFont = new("Segoe Fluent Icons, Segoe MDL2 Assets");

    /// <summary>
    /// Maps each color to the brush first made for it, so repeated requests share one brush
    /// instance; entries are never removed.
    /// </summary>
    private static readonly Dictionary<Color, SolidColorBrush> BrushCache = [];

    /// <summary>
    /// Hover fill for enabled primary buttons, used in place of Theme.Cobalt while the mouse is
    /// over them.
    /// </summary>
    private static readonly Color CobaltHover = Color.FromRgb(32, 75, 191);

    /// <summary>
    /// Looks the color up first and only calls Theme.Brush on a miss, storing the result for later
    /// calls.
    /// </summary>
    public static SolidColorBrush Brush(Color color)
    {
        if (!BrushCache.TryGetValue(color, out var brush)) BrushCache[color] = brush = Theme.Brush(color);
        return brush;
    }

    /// <summary>
    /// Keeps RGB and replaces alpha with opacity scaled to 0..255 and rounded; opacity is expected
    /// in 0..1, e.g. 0.5 gives 127.5, which rounds to 128.
    /// </summary>
    public static Color Alpha(Color color, double opacity) => Color.FromArgb((byte)Math.Round(opacity * 255), color.R, color.G, color.B);

    /// <summary>
    /// A null weight means Normal; lineSpacing and wrap only apply when set.
    /// </summary>
    public static TextBlock Sans(string text, double size, Color color, FontWeight? weight = null, double lineSpacing = 0, bool wrap = false)
    {
        var block = new TextBlock { Text = text, FontFamily = Theme.Sans, FontSize = size, FontWeight = weight ?? FontWeights.Normal, Foreground = Brush(color), TextWrapping = wrap ? TextWrapping.Wrap : TextWrapping.NoWrap };
        // Sets an explicit line height only when extra spacing is asked for: size 15 with spacing
        // 4 gives round(20.49 + 4) = 24.
        if (lineSpacing > 0) block.LineHeight = Math.Round(size * 1.366 + lineSpacing);
        return block;
    }

    /// <summary>
    /// Serif text is never lighter than Medium; semibold raises it to SemiBold.
    /// </summary>
    public static TextBlock Serif(string text, double size, Color color, bool semibold = false, bool wrap = false) =>
        new() { Text = text, FontFamily = Theme.Serif, FontSize = size, FontWeight = semibold ? FontWeights.SemiBold : FontWeights.Medium, Foreground = Brush(color), TextWrapping = wrap ? TextWrapping.Wrap : TextWrapping.NoWrap };

    /// <summary>
    /// Serif semibold text with lining numerals, so digits keep a uniform height.
    /// </summary>
    public static TextBlock SerifNumbers(string text, double size, Color color, bool wrap = false)
    {
        var block = Serif(text, size, color, semibold: true, wrap: wrap);
        Typography.SetNumeralStyle(block, FontNumeralStyle.Lining);
        return block;
    }

    /// <summary>
    /// Centered in both directions so the glyph sits in the middle of whatever box holds it.
    /// </summary>
    public static TextBlock Icon(string glyph, double size, Color color) => new()
    {
        Text = glyph, FontFamily = IconFont, FontSize = size, Foreground = Brush(color),
        HorizontalAlignment = HorizontalAlignment.Center, VerticalAlignment = VerticalAlignment.Center,
    };

    /// <summary>
    /// Uppercases with the invariant culture, so the result does not depend on the user's locale.
    /// </summary>
    public static TextBlock Eyebrow(string text) => Sans(text.ToUpperInvariant(), 10.5, Theme.Faint, FontWeights.SemiBold);

    public static StackPanel VStack(double spacing, params UIElement?[] children) => Stack(Orientation.Vertical, spacing, children);

    public static StackPanel HStack(double spacing, params UIElement?[] children) => Stack(Orientation.Horizontal, spacing, children);

    /// <summary>
    /// Null children are skipped and do not count as the first child. Each later FrameworkElement
    /// gets spacing added to its existing top or left margin, so the gap adds to margins set
    /// earlier rather than replacing them. Plain UIElements get no gap.
    /// </summary>
    private static StackPanel Stack(Orientation orientation, double spacing, UIElement?[] children)
    {
        var stack = new StackPanel { Orientation = orientation };
        foreach (var child in children)
        {
            if (child is null) continue;
            if (stack.Children.Count > 0 && child is FrameworkElement element)
            {
                var m = element.Margin;
                // Vertical stacks push the child down by spacing; horizontal stacks push it right.
                element.Margin = orientation == Orientation.Vertical ? new(m.Left, m.Top + spacing, m.Right, m.Bottom) : new(m.Left + spacing, m.Top, m.Right, m.Bottom);
            }
            stack.Children.Add(child);
        }
        return stack;
    }

    /// <summary>Fluent element modifiers — one spelling, no per-call-site XAML attributes.</summary>
    public static T With<T>(this T element, Thickness? margin = null, HorizontalAlignment? align = null, VerticalAlignment? valign = null, double? width = null, double? maxWidth = null, double? opacity = null) where T : FrameworkElement
    {
        if (margin.HasValue) element.Margin = margin.Value;
        if (align.HasValue) element.HorizontalAlignment = align.Value;
        if (valign.HasValue) element.VerticalAlignment = valign.Value;
        if (width.HasValue) element.Width = width.Value;
        if (maxWidth.HasValue) element.MaxWidth = maxWidth.Value;
        if (opacity.HasValue) element.Opacity = opacity.Value;
        return element;
    }

    public static Thickness Top(double top) => new(0, top, 0, 0);

    /// <summary>
    /// A one-unit-high bar, snapped to device pixels so it draws as a crisp single line.
    /// </summary>
    public static Border Rule(Color color) => new() { Height = 1, Background = Brush(color), SnapsToDevicePixels = true, VerticalAlignment = VerticalAlignment.Bottom };

    /// <summary>The rounded surface card.</summary>
    public static Border Card(UIElement child, Thickness padding) => new()
    {
        Child = child, Padding = padding, CornerRadius = new(12),
        Background = Brush(Theme.Sidebar), BorderBrush = Brush(Theme.Hairline), BorderThickness = new(1), SnapsToDevicePixels = true,
    };

    /// <summary>
    /// Stacks a large serif title, a wrapped subtitle capped at 520 wide, and the sections, inside
    /// a left-aligned column in a scroll viewer.
    /// </summary>
    public static ScrollViewer Page(string title, string subtitle, params UIElement[] sections)
    {
        var body = new StackPanel();
        foreach (var section in sections)
        {
            // Replaces any margin the section already had with a 40 top gap; non-FrameworkElement
            // sections get no gap.
            if (section is FrameworkElement element) element.Margin = Top(40);
            body.Children.Add(section);
        }

        var column = VStack(0,
            Serif(title, 48, Theme.Ink),
            Sans(subtitle, 15, Theme.InkSoft, lineSpacing: 4, wrap: true).With(margin: Top(10), align: HorizontalAlignment.Left, maxWidth: 520),
            body);
        column.HorizontalAlignment = HorizontalAlignment.Left;
        column.Margin = new(52, 62, 52, 56);

        var scroll = Scroll(column);
        // Keeps the column between 200 and 680 wide as the viewer resizes, after taking off the
        // column's 52 + 52 side margins and 12 more: a 900-wide viewer gives 784, which is capped
        // to 680, and a 300-wide viewer gives 184, which is raised to 200.
        scroll.SizeChanged += (_, _) => column.Width = Math.Max(200, Math.Min(680, scroll.ActualWidth - 104 - 12));
        return scroll;
    }

    /// <summary>
    /// Vertical scrolling only; with horizontal scrolling disabled, content is laid out to the
    /// viewer's width.
    /// </summary>
    public static ScrollViewer Scroll(UIElement content) => new()
    {
        Content = content,
        VerticalScrollBarVisibility = ScrollBarVisibility.Auto,
        HorizontalScrollBarVisibility = ScrollBarVisibility.Disabled,
        Focusable = false,
    };

    /// <summary>A title with an optional accessory, a hairline rule, then content.</summary>
    public static StackPanel Section(string title, UIElement? accessory, params UIElement?[] content)
    {
        // Title and accessory share the single grid cell, with the title on the left and the
        // accessory forced to the right, both aligned on their bottoms.
        var header = new Grid();
        header.Children.Add(Sans(title, 13, Theme.Ink, FontWeights.SemiBold).With(valign: VerticalAlignment.Bottom));
        if (accessory is FrameworkElement accessoryElement)
        {
            accessoryElement.HorizontalAlignment = HorizontalAlignment.Right;
            accessoryElement.VerticalAlignment = VerticalAlignment.Bottom;
            header.Children.Add(accessoryElement);
        }
        header.Margin = new(0, 0, 0, 10);

        var section = new StackPanel();
        section.Children.Add(header);
        section.Children.Add(Rule(Theme.Hairline));
        // Null content items are skipped, so callers can pass optional rows inline.
        foreach (var item in content)
            if (item is not null) section.Children.Add(item);
        return section;
    }

    /// <summary>
    /// Turns strings into elements for the element-based overload; a badge becomes a small rounded
    /// pill 8 units right of the title.
    /// </summary>
    public static Border Row(string title, string? detail, UIElement control, bool isLast = false, string? badge = null)
    {
        UIElement titleElement = Sans(title, 14, Theme.Ink, FontWeights.Medium);
        if (badge is not null)
            titleElement = HStack(8, titleElement, new Border
            {
                Child = Sans(badge, 10.5, Theme.Cobalt, FontWeights.SemiBold), Padding = new(7, 2, 7, 2),
                CornerRadius = new(9), Background = Brush(Theme.Selection), VerticalAlignment = VerticalAlignment.Center,
            });

        return Row(titleElement, detail is null ? null : Sans(detail, 12.5, Theme.Muted, lineSpacing: 2, wrap: true), control, isLast);
    }

    /// <summary>A title with optional detail text on the left, the control on the right, ruled underneath.</summary>
    public static Border Row(UIElement title, TextBlock? detail, UIElement control, bool isLast = false)
    {
        // The star column gives the text all leftover width; the auto column sizes to the control.
        var grid = new Grid();
        grid.ColumnDefinitions.Add(new() { Width = new(1, GridUnitType.Star) });
        grid.ColumnDefinitions.Add(new() { Width = GridLength.Auto });

        // VStack drops a null detail, so rows without detail show only the title.
        var text = VStack(4, title, detail);
        text.VerticalAlignment = VerticalAlignment.Center;
        // The 24 right margin keeps wrapping detail text away from the control.
        text.Margin = new(0, 0, 24, 0);
        grid.Children.Add(text);

        if (control is FrameworkElement element) element.VerticalAlignment = VerticalAlignment.Center;
        Grid.SetColumn(control, 1);
        grid.Children.Add(control);
        // Pass isLast for the final row so it draws no bottom line and does not double up with
        // what follows.
        return Ruled(grid, new(0, 15, 0, 15), !isLast);
    }

    public static Border Ruled(UIElement child, Thickness padding, bool rule = true) => new()
    {
        Child = child, Padding = padding, SnapsToDevicePixels = true,
        // Transparent background still hit-tests, so the whole row takes clicks.
        Background = Brushes.Transparent,
        BorderBrush = Brush(Theme.RowLine),
        BorderThickness = new(0, 0, 0, rule ? 1 : 0),
    };

    /// <summary>
    /// Corner radius for PlainButton chrome, read by the shared template; the default of 0 gives
    /// square corners unless a caller sets it.
    /// </summary>
    public static readonly DependencyProperty CornerProperty = DependencyProperty.RegisterAttached("Corner", typeof(CornerRadius), typeof(Ui), new(new CornerRadius(0)));

    /// <summary>
    /// Builds a template of one Border around a ContentPresenter. Background, border, padding and
    /// content alignment come from the control's own properties through template bindings, and the
    /// corner comes from the attached Corner property, so a single template serves all of these
    /// buttons.
    /// </summary>
    private static ControlTemplate MakeButtonTemplate(Type target)
    {
        var chrome = new FrameworkElementFactory(typeof(Border));
        chrome.SetValue(Border.BackgroundProperty, new TemplateBindingExtension(Control.BackgroundProperty));
        chrome.SetValue(Border.BorderBrushProperty, new TemplateBindingExtension(Control.BorderBrushProperty));
        chrome.SetValue(Border.BorderThicknessProperty, new TemplateBindingExtension(Control.BorderThicknessProperty));
        chrome.SetValue(Border.PaddingProperty, new TemplateBindingExtension(Control.PaddingProperty));
        chrome.SetValue(Border.CornerRadiusProperty, new TemplateBindingExtension(CornerProperty));
        chrome.SetValue(UIElement.SnapsToDevicePixelsProperty, true);
        var presenter = new FrameworkElementFactory(typeof(ContentPresenter));
        presenter.SetValue(FrameworkElement.HorizontalAlignmentProperty, new TemplateBindingExtension(Control.HorizontalContentAlignmentProperty));
        presenter.SetValue(FrameworkElement.VerticalAlignmentProperty, new TemplateBindingExtension(Control.VerticalContentAlignmentProperty));
        chrome.AppendChild(presenter);
        return new(target) { VisualTree = chrome };
    }

    /// <summary>
    /// Built once per target type when the class is first used, and shared by every control that
    /// uses it.
    /// </summary>
    internal static readonly ControlTemplate ButtonTemplate = MakeButtonTemplate(typeof(Button));
    internal static readonly ControlTemplate RepeatButtonTemplate = MakeButtonTemplate(typeof(RepeatButton));

    public enum ButtonKind { Primary, Secondary, Destructive }

    /// <summary>
    /// Code points in IconFont, for use with Icon.
    /// </summary>
    public static class Glyph
    {
        public const string Home = "\uE80F";
        public const string Style = "\uE8D2";
        public const string Vocabulary = "\uE82D";
        public const string Settings = "\uE713";
        public const string Trash = "\uE74D";
        public const string Copy = "\uE8C8";
        public const string Check = "\uE73E";
        public const string Cross = "\uE711";
        public const string Warning = "\uE7BA";
        public const string ChevronDown = "\uE70D";
        public const string CheckCircle = "\uEC61";
        public const string Plus = "\uE710";
        public const string Minus = "\uE738";
        public const string Globe = "\uE774";
        public const string Minimize = "\uE921";
        public const string Maximize = "\uE922";
        public const string Restore = "\uE923";
        public const string Close = "\uE8BB";
    }

    public static PlainButton Button(string title, ButtonKind kind = ButtonKind.Primary, bool fullWidth = false, Action? onClick = null)
    {
        // Label color by kind: white on the filled primary, Theme.Danger for destructive,
        // Theme.Cobalt for everything else.
        var color = kind switch
        {
            ButtonKind.Primary => Colors.White,
            ButtonKind.Destructive => Theme.Danger,
            _ => Theme.Cobalt,
        };
        var label = Sans(title, 13.5, color, FontWeights.SemiBold);
        var button = new PlainButton
        {
            Content = label,
            Height = 36,
            Padding = new(16, 0, 16, 0),
            BorderThickness = new(kind is ButtonKind.Primary ? 0 : 1),
            BorderBrush = Brush(kind is ButtonKind.Destructive ? Theme.DangerRing : Theme.Ring),
            HorizontalAlignment = fullWidth ? HorizontalAlignment.Stretch : HorizontalAlignment.Left,
        };
        button.SetValue(CornerProperty, new CornerRadius(10)); // rounded, not pill
        // Reads the button's live state: primary darkens to CobaltHover only while hovered and
        // enabled, the other kinds use a hover wash even when disabled, and opacity is 0.4 when
        // disabled, 0.8 when pressed and 1 otherwise.
        button.Restyle = b =>
        {
            button.Background = Brush(kind switch
            {
                ButtonKind.Primary => b.IsMouseOver && b.IsEnabled ? CobaltHover : Theme.Cobalt,
                ButtonKind.Destructive => b.IsMouseOver ? Theme.DangerWash : Theme.Page,
                _ => b.IsMouseOver ? Theme.Hover : Theme.Page,
            });
            b.Opacity = b.IsEnabled ? (b.IsPressed ? 0.8 : 1) : 0.4;
        };
        AutomationProperties.SetName(button, title); // label is a TextBlock child — no Content string for the peer
        // Applied once here so the button has its resting background and opacity from the start.
        button.Restyle(button);
        if (onClick is not null) button.Click += (_, _) => onClick();
        return button;
    }

    /// <summary>
    /// A text-only button with no chrome; Restyle recolors the label rather than the background,
    /// greying it when disabled and dimming it to 0.6 while pressed.
    /// </summary>
    public static PlainButton Link(string title, Action? onClick = null, double size = 13)
    {
        var label = Sans(title, size, Theme.Cobalt, FontWeights.Medium);
        var button = new PlainButton { Content = label };
        AutomationProperties.SetName(button, title); // label is a TextBlock child — no Content string for the peer
        button.Restyle = b =>
        {
            label.Foreground = Brush(b.IsEnabled ? Theme.Cobalt : Theme.Faint);
            b.Opacity = b.IsPressed ? 0.6 : 1;
        };
        if (onClick is not null) button.Click += (_, _) => onClick();
        return button;
    }

    /// <summary>
    /// Wraps arbitrary content with no styling and no Restyle or automation name of its own.
    /// </summary>
    public static PlainButton Plain(UIElement content, Action? onClick = null)
    {
        var button = new PlainButton { Content = content };
        if (onClick is not null) button.Click += (_, _) => onClick();
        return button;
    }

    public static StackPanel BrandMark()
    {
        // The flame path of the wordmark — a mark, not an icon, so it stays literal.
        const string Flame = "M5 34C8.23 30.83 8.23 24.21 5 19.6C1.77 24.21 1.77 30.83 5 34Z M12.5 34C15.73 28.37 15.73 16.59 12.5 8.4C9.27 16.59 9.27 28.37 12.5 34Z M20 34C23.23 29.78 23.23 20.94 20 14.8C16.77 20.94 16.77 29.78 20 34Z M35 34C38.23 31.54 38.23 26.38 35 22.8C31.77 26.38 31.77 31.54 35 34Z M27.5 34C30.73 26.96 30.73 12.24 27.5 2C24.27 12.24 24.27 26.96 27.5 34Z";
        // Uniform stretch fits the path into 22 by 20 while keeping its aspect ratio.
        var flame = new Path { Data = Geometry.Parse(Flame), Fill = Brush(Theme.Cobalt), Stretch = Stretch.Uniform, Width = 22, Height = 20, VerticalAlignment = VerticalAlignment.Center };
        var word = Serif("orate", 27, Theme.Ink, semibold: true).With(valign: VerticalAlignment.Center, margin: new(9, -5, 0, 0));
        var lockup = new StackPanel { Orientation = Orientation.Horizontal, HorizontalAlignment = HorizontalAlignment.Left };
        lockup.Children.Add(flame);
        lockup.Children.Add(word);
        return lockup;
    }

    /// <summary>Indeterminate spinner.</summary>
    public static FrameworkElement Spinner(double size = 14, Color? color = null)
    {
        // Radius is one unit under half the size, so the rounded 1.6 stroke stays inside the box.
        var radius = size / 2 - 1;
        // Runs from the top centre to the left centre as the large clockwise arc, three quarters
        // of a circle; for size 14 that is (7, 1) to (1, 7) with radius 6.
        var arc = new ArcSegment(new(1, size / 2), new(radius, radius), 0, true, SweepDirection.Clockwise, true);
        var figure = new PathFigure { StartPoint = new(size / 2, 1) };
        figure.Segments.Add(arc);
        var path = new Path
        {
            Data = new PathGeometry(new[] { figure }),
            Stroke = Brush(color ?? Theme.Faint), StrokeThickness = 1.6,
            StrokeStartLineCap = PenLineCap.Round, StrokeEndLineCap = PenLineCap.Round,
            Width = size, Height = size, RenderTransformOrigin = new(0.5, 0.5), VerticalAlignment = VerticalAlignment.Center,
        };
        var rotate = new RotateTransform();
        path.RenderTransform = rotate;
        // The endless spin (one turn per 0.9 s) starts on Loaded; the transform origin of (0.5,
        // 0.5) makes it turn about the centre.
        path.Loaded += (_, _) => rotate.BeginAnimation(RotateTransform.AngleProperty, new DoubleAnimation(0, 360, TimeSpan.FromSeconds(0.9)) { RepeatBehavior = RepeatBehavior.Forever });
        return path;
    }

    public static void Fade(UIElement element, double to, double seconds = 0.15)
    {
        // With no From value the animation starts from the current opacity. The end value is held
        // afterwards, so setting Opacity directly has no visible effect while this animation stays
        // on the property.
        element.BeginAnimation(UIElement.OpacityProperty, new DoubleAnimation(to, TimeSpan.FromSeconds(seconds)));
    }

    public static async void After(double seconds, Action action)
    {
        // Awaiting resumes on the captured synchronization context, so when called from the UI
        // thread, action runs back on the UI thread.
        await Task.Delay(TimeSpan.FromSeconds(seconds));
        action();
    }

    /// <summary>A floating, rounded menu card. Any element can be the anchor, including nothing (manual placement).</summary>
    public static Popup ShowMenu(UIElement? anchor, IEnumerable<MenuEntry> entries, PlacementMode placement = PlacementMode.Bottom)
    {
        // The popup closes on an outside click and fades in; without an anchor it opens at the
        // mouse pointer.
        var menu = new StackPanel { MinWidth = 190 };
        var popup = new Popup
        {
            AllowsTransparency = true, StaysOpen = false, PlacementTarget = anchor,
            Placement = anchor is null ? PlacementMode.MousePoint : placement,
            PopupAnimation = PopupAnimation.Fade,
            HorizontalOffset = -12, VerticalOffset = anchor is null ? -12 : -4,
        };
        // entries is enumerated here and again in the loop, so it should give the same items both
        // times.
        var anyChecked = entries.Any(entry => entry.Checked);
        foreach (var entry in entries)
        {
            if (ReferenceEquals(entry, MenuEntry.Separator))
            {
                menu.Children.Add(Rule(Theme.Hairline).With(margin: new(8, 4, 8, 4)));
                continue;
            }
            var label = Sans(entry.Title, 13, entry.Enabled ? Theme.Ink : Theme.Faint);
            label.TextTrimming = TextTrimming.CharacterEllipsis;
            label.MaxWidth = 320; // long titles are trimmed instead of widening the menu
            UIElement content = label;
            // When any entry is checked, every row gets a 14-wide check slot that is invisible on
            // unchecked rows, so all labels stay aligned.
            if (anyChecked)
                content = HStack(8,
                    Icon(Glyph.Check, 11, Theme.Cobalt).With(width: 14, opacity: entry.Checked ? 1 : 0),
                    label);
            var item = new PlainButton
            {
                Content = content, Padding = new(10, 7, 14, 7), HorizontalContentAlignment = HorizontalAlignment.Left,
                HorizontalAlignment = HorizontalAlignment.Stretch, IsEnabled = entry.Enabled,
            };
            AutomationProperties.SetName(item, entry.Title); // label is a TextBlock child — no Content string for the peer
            item.SetValue(CornerProperty, new CornerRadius(6));
            item.Restyle = b => b.Background = b.IsMouseOver ? Brush(Theme.Hover) : Brushes.Transparent;
            // Closes the popup before running the action, so an action that opens another popup or
            // dialog does not compete with this one.
            item.Click += (_, _) => { popup.IsOpen = false; entry.Action?.Invoke(); };
            menu.Children.Add(item);
        }

        // AllowsTransparency above lets the rounded corners and the shadow of this card show
        // against whatever is behind it.
        popup.Child = Floating(menu, new(5));
        popup.IsOpen = true;
        return popup;
    }

    /// <summary>The rounded floating card with a soft drop shadow.</summary>
    public static Border Floating(UIElement child, Thickness padding) => new()
    {
        Child = child, Padding = padding, Margin = new(12),
        CornerRadius = new(10),
        Background = Brush(Theme.Page), BorderBrush = Brush(Theme.Ring), BorderThickness = new(1),
        Effect = new DropShadowEffect { BlurRadius = 18, ShadowDepth = 3, Direction = 270, Opacity = 0.16, Color = Theme.Ink },
    };
}
