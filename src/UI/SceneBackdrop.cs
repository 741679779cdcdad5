namespace Orate.UI;

/// The home view's companion to the hero band: the same watercolor scenes, but held
/// still and set against the window's right edge, with the image's own edges faded away.
public sealed class SceneBackdrop : Grid
{
    readonly Image _image;
    readonly Border _frame;
    readonly Canvas _canvas = new() { ClipToBounds = true };

    public SceneBackdrop(FrameworkElement content)
    {
        var scene = HeroScene.Pick();
        Background = Ui.Brush(scene.PaperColor);
        ClipToBounds = true;

        _image = new Image
        {
            Source = scene.Bitmap,
            Stretch = Stretch.UniformToFill,
            OpacityMask = HeroScene.FadeIn(0.0, 0.3),
        };
        // A vertical mask fading the top and bottom tenth, which combines with the image's own
        // left-edge fade.
        var mask = new LinearGradientBrush(
            new GradientStopCollection
            {
                new(Colors.Transparent, 0),
                new(Colors.Black, 0.1),
                new(Colors.Black, 0.9),
                new(Colors.Transparent, 1),
            }, 90);
        mask.Freeze();
        _frame = new Border
        {
            Child = _image,
            OpacityMask = mask,
        };
        _canvas.Children.Add(_frame);
        Children.Add(_canvas);

        // On top of the picture, in a fixed column at the left. It carries no
        // background of its own; the gradient frame is the dim.
        content.Width = 380;
        content.HorizontalAlignment = HorizontalAlignment.Left;
        content.Margin = new Thickness(72, 0, 0, 0);
        Children.Add(content);

        SizeChanged += (_, _) => Place();
    }

    void Place()
    {
        // Images are 3:2; scale to most of the height, but never past the text column (72 + 380).
        double width = Math.Max(0, Math.Min(ActualHeight * 0.86 * 1.5, ActualWidth - 452));
        // Height follows from the same 3:2 ratio, so UniformToFill crops nothing.
        double height = width / 1.5;
        _image.Width = width;
        _image.Height = height;
        // Flush with the right edge and centred vertically.
        Canvas.SetLeft(_frame, ActualWidth - width);
        Canvas.SetTop(_frame, (ActualHeight - height) / 2);
    }
}
