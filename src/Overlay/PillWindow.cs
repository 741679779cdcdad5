using System.Windows;
using System.Windows.Interop;

namespace Orate.Overlay;

/// <summary>
/// The recording window: one layered, transparent, click-through, topmost window containing the
/// pill rendering. Its bounds cover the capsule, its contents, and its drop shadow.
/// </summary>
public sealed class PillWindow : Window
{
    CloseButtonWindow? _close;

    public Action? OnCancel { get; set; }

    readonly PillView _view = new();

    public PillWindow()
    {
        Width = PillView.PanelWidth;
        Height = PillView.PanelHeight;
        OverlayWindows.Prepare(this);
        Content = _view;
        _view.Activating += PositionOnActiveScreen;
        _view.CloseButtonWanted += wanted =>
        {
            if (wanted) ShowCloseButton();
            else _close?.FadeOut();
        };
        SourceInitialized += (_, _) =>
        {
            OverlayWindows.SetStyles(this, clickThrough: true);
            PositionOnActiveScreen();
        };
    }

    public void SetListening(bool listening) => _view.SetListening(listening);
    public void SetTranscribing(bool transcribing) => _view.SetTranscribing(transcribing);
    public void SetHandsFree() => _view.SetHandsFree();
    /// <summary>dBFS from the capture meter.</summary>
    public void UpdateLevel(double db) => _view.UpdateLevel(db);

    /// <summary>Transient capsule error — coral icon + 12.5 pt label, with a shake.</summary>
    public void ShowError(string text = "Something went wrong", string symbol = "exclamationmark.circle.fill") =>
        _view.ShowMessage(text, symbol, PillView.Tone.Error);

    /// <summary>Graceful notice — same structure, muted icon.</summary>
    public void ShowNotice(string text, string symbol) =>
        _view.ShowMessage(text, symbol, PillView.Tone.Info);

    /// <summary>The dictionary toast: "“term” added to Vocabulary", emphasised term, blue book glyph, 4.2 s.</summary>
    public void ShowLearned(string term) => _view.ShowLearned(term);

    void PositionOnActiveScreen()
    {
        var handle = new WindowInteropHelper(this).Handle;
        // Without a window handle there is nothing to move yet; SourceInitialized positions the
        // window once the handle exists.
        if (handle == IntPtr.Zero) return;
        void Move()
        {
            var (work, dpiScale) = OverlayWindows.ScreenUnderMouse(); // physical px, physical px per dip
            // Screen values are physical pixels, so the panel's dip size is scaled by the
            // monitor's DPI before centring.
            var x = work.Left + (work.Right - work.Left - PillView.PanelWidth * dpiScale) / 2;
            var y = work.Bottom - (PillView.PanelHeight - PillView.PillCenterY + 28) * dpiScale; // pill centre 28 dip above the work area's bottom
            OverlayWindows.MoveTo(handle, x, y);
        }
        Move();
        // Moves again once pending layout work has run, in case the first move is overridden.
        Dispatcher.BeginInvoke(Move, System.Windows.Threading.DispatcherPriority.Background);
    }

    void ShowCloseButton()
    {
        var handle = new WindowInteropHelper(this).Handle;
        if (handle == IntPtr.Zero) return;
        // One close window is created and reused; each click runs whatever OnCancel is set at that
        // moment.
        if (_close == null)
        {
            _close = new CloseButtonWindow();
            _close.Clicked += () => OnCancel?.Invoke();
        }
        var (origin, scale) = OverlayWindows.Origin(handle);
        // The 22-dip control sits centred in the right-hand cap of the hands-free pill.
        var x = origin.X + (PillView.PanelWidth / 2 + PillView.HandsFreeWidth / 2 - 18) * scale;
        var y = origin.Y + (PillView.PanelHeight - PillView.PillCenterY) * scale;
        // Offsets by 11 dip, half the control's size, so its top-left lands where the centre is
        // wanted.
        _close.FadeInAt(x - 11 * scale, y - 11 * scale);
    }

    protected override void OnClosed(EventArgs e)
    {
        // The close window is separate and would outlive this one if not closed here.
        _close?.Close();
        base.OnClosed(e);
    }
}
