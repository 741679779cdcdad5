/*
 * Catalogues watercolor scenes, each tagged with a time-of-day slot and a paper color, and shows
 * one in a fixed-height band at the right of its content. The band picks a scene for the current
 * slot. Every 150 seconds while it is loaded, it cross-fades to another scene from whatever slot
 * the clock is then in, and animates the paper color behind it. Bitmaps are decoded once per image
 * name and shared through a static cache.
 */
using System.Windows.Media.Imaging;
using System.Windows.Threading;

namespace Orate.UI;

public sealed record HeroScene(string Image, DaySlot Slot, uint Paper)
{
    /// <summary>
    /// Filled lazily by Bitmap and never emptied, so each image file is decoded at most once per
    /// process.
    /// </summary>
    static readonly Dictionary<string, BitmapImage> Cache = new();

    public static readonly HeroScene[] All =
    {
        new("scene-morning-boat-dawn", DaySlot.Morning, 0xFAF5F0),
        new("scene-morning-cat-stairs", DaySlot.Morning, 0xFBF7F4),
        new("scene-morning-coffee-window", DaySlot.Morning, 0xF9F5F1),
        new("scene-morning-lemon-grove", DaySlot.Morning, 0xFAF5EF),
        new("scene-day-cove", DaySlot.Day, 0xFAF6F2),
        new("scene-day-harbour", DaySlot.Day, 0xFAF6F2),
        new("scene-day-olive-hills", DaySlot.Day, 0xF9F5F0),
        new("scene-day-pergola-table", DaySlot.Day, 0xF9F5F1),
        new("scene-day-terrace", DaySlot.Day, 0xFBF7F4),
        new("scene-day-window", DaySlot.Day, 0xFAF6F4),
        new("scene-evening-harbour-dusk", DaySlot.Evening, 0xFAF2EB),
        new("scene-evening-olive-sunset", DaySlot.Evening, 0xFAF3ED),
        new("scene-evening-terrace-lantern", DaySlot.Evening, 0xFBF4EC),
        new("scene-evening-window-candle", DaySlot.Evening, 0xFAF3ED),
        new("scene-night-lantern-lane", DaySlot.Night, 0xF9F4F0),
        new("scene-night-moon-sea", DaySlot.Night, 0xF9F3F0),
        new("scene-night-terrace-lights", DaySlot.Night, 0xFAF4EF),
        new("scene-night-window-moon", DaySlot.Night, 0xF9F4EF),
    };

    /// <summary>
    /// Paper packs 0xRRGGBB; for 0xFAF5F0 the shifts give R=0xFA, G=0xF5, B=0xF0, and the byte
    /// casts drop the higher bits.
    /// </summary>
    public Color PaperColor => Color.FromRgb((byte)(Paper >> 16), (byte)(Paper >> 8), (byte)Paper);

    public BitmapImage Bitmap
    {
        get
        {
            if (Cache.TryGetValue(Image, out var cached)) return cached;
            var bitmap = new BitmapImage();
            bitmap.BeginInit();
            bitmap.UriSource = new Uri($"pack://application:,,,/Assets/Scenes/{Image}.jpg");
            // Decodes at 1200 pixels high, with width following the aspect ratio. OnLoad reads the
            // whole file at EndInit, and Freeze lets the cached bitmap be shared freely.
            bitmap.DecodePixelHeight = 1200;
            bitmap.CacheOption = BitmapCacheOption.OnLoad;
            bitmap.EndInit();
            bitmap.Freeze();
            return Cache[Image] = bitmap;
        }
    }

    /// <summary>
    /// Hours 5–10 are morning, 11–16 day, 17–19 evening, and 20–4 night. For example, 19:59 is
    /// Evening and 20:00 is Night.
    /// </summary>
    public static DaySlot SlotAt(DateTime date) => date.Hour switch
    {
        >= 5 and < 11 => DaySlot.Morning,
        >= 11 and < 17 => DaySlot.Day,
        >= 17 and < 20 => DaySlot.Evening,
        _ => DaySlot.Night,
    };

    public static HeroScene Pick(HeroScene? current = null)
    {
        var slot = SlotAt(DateTime.Now);
        // Excluding current makes a rotation show a different picture. Record equality compares
        // image, slot and paper together.
        var candidates = All.Where(scene => scene.Slot == slot && scene != current).ToList();
        // The fallback is reached only if the slot has no scene other than current.
        return candidates.Count > 0
            ? candidates[Random.Shared.Next(candidates.Count)]
            : current ?? All[0];
    }

    /// Fades an edge of the image out to nothing, so it meets its surface without a seam.
    internal static Brush FadeIn(double start, double end)
    {
        // Runs left to right: transparent at start, opaque from end onward. FadeIn(0, 0.26) ramps
        // the leftmost 26% of the image.
        var brush = new LinearGradientBrush(
            new GradientStopCollection
            {
                new(Colors.Transparent, start),
                new(Colors.Black, end),
            },
            new(0, 0), new(1, 0));
        brush.Freeze();
        return brush;
    }
}

/// A slice of the current hour's watercolor scene, cross-fading every few minutes.
public sealed class HeroBand : Grid
{
    const double BandHeight = 380, ImageWidth = 570;

    readonly Border _paper = new();
    readonly Canvas _canvas = new() { ClipToBounds = true };
    readonly DispatcherTimer _rotate = new() { Interval = TimeSpan.FromSeconds(150) };
    HeroScene _scene = HeroScene.Pick();
    Image _image;

    public HeroBand(UIElement content)
    {
        Height = BandHeight;
        ClipToBounds = true;
        _paper.Background = new SolidColorBrush(_scene.PaperColor);
        _image = MakeImage(_scene);
        _canvas.Children.Add(_image);

        // The band's lower edge fades into the page with no seam.
        var fade = new Border
        {
            Height = 70, VerticalAlignment = VerticalAlignment.Bottom, IsHitTestVisible = false,
            Background = new LinearGradientBrush(Ui.Alpha(Theme.Page, 0), Theme.Page, 90),
        };

        Children.Add(_paper);
        Children.Add(_canvas);
        Children.Add(fade);
        Children.Add(content);

        SizeChanged += (_, _) => Place();
        _rotate.Tick += (_, _) => Change();
        // Stopping on Unloaded keeps a detached band from rotating.
        Loaded += (_, _) => _rotate.Start();
        Unloaded += (_, _) => _rotate.Stop();
    }

    static Image MakeImage(HeroScene scene) => new()
    {
        Source = scene.Bitmap,
        Width = ImageWidth, Height = BandHeight,
        Stretch = Stretch.UniformToFill,
        OpacityMask = HeroScene.FadeIn(0, 0.26),
    };

    void Place()
    {
        foreach (UIElement child in _canvas.Children)
            Canvas.SetLeft(child, Math.Max(ActualWidth - ImageWidth, 320));
    }

    void Change()
    {
        var next = HeroScene.Pick(_scene);
        if (next == _scene) return;
        _scene = next;

        var old = _image;
        _image = MakeImage(next);
        _image.Opacity = 0;
        // The new image goes above the old one at zero opacity. It is placed here because no
        // resize will trigger Place.
        _canvas.Children.Add(_image);
        Place();

        var duration = TimeSpan.FromSeconds(1.8);
        var ease = new SineEase { EasingMode = EasingMode.EaseInOut };
        _image.BeginAnimation(OpacityProperty, new DoubleAnimation(1, duration) { EasingFunction = ease });
        var fadeOut = new DoubleAnimation(0, duration) { EasingFunction = ease };
        // The old image leaves the canvas only once its fade ends, so both images stay visible
        // during the cross-fade.
        fadeOut.Completed += (_, _) => _canvas.Children.Remove(old);
        old.BeginAnimation(OpacityProperty, fadeOut);

        // The brush is the unfrozen one made in the constructor, so it can animate to the new
        // paper color over the same 1.8 seconds.
        _paper.Background.BeginAnimation(SolidColorBrush.ColorProperty,
            new ColorAnimation(next.PaperColor, duration));
    }
}
