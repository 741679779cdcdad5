using System.Diagnostics;
using Orate.Api;
using Orate.Overlay;
using Orate.UI;

namespace Orate;

/// <summary>
/// The start: creates the pill, the dictation controller, the tray icon and the main window, and
/// joins them. No XAML, so Main is written here rather than generated.
/// </summary>
public sealed class App : Application
{
    private bool _isCheckingForUpdates;

    [STAThread]
    public static void Main()
    {
        // Nothing else reads the log; Trace rather than Debug so a release build still reaches
        // the debugger's output (or DebugView). Log raises on any thread; the listener is
        // thread-safe.
        Log.Written += line => Trace.WriteLine(line);
        // The app lives in the tray: closing the main window only hides it, and Quit ends it.
        new App { ShutdownMode = ShutdownMode.OnExplicitShutdown }.Run();
    }

    protected override void OnStartup(StartupEventArgs e)
    {
        base.OnStartup(e);
        StartAtSignIn.EnableOnFirstRun();
        StartAtSignIn.Refresh();

        var window = new MainWindow();
        var pill = new PillWindow();
        // Made here, on the UI thread: the controller keeps the dispatcher it was created on and
        // queues every hook and audio callback onto it.
        var controller = new DictationController();

        controller.StateChanged += state =>
        {
            switch (state)
            {
                case DictationState.Listening:
                case DictationState.HandsFree:
                    pill.SetListening(true);
                    // A new dictation can start while the last one is still transcribing; the pill
                    // drops that face now, so the next Transcribing shows it afresh.
                    pill.SetTranscribing(false);
                    if (state == DictationState.HandsFree) pill.SetHandsFree();
                    break;
                case DictationState.Transcribing:
                    pill.SetListening(false);
                    pill.SetTranscribing(true);
                    break;
                default:
                    pill.SetListening(false);
                    pill.SetTranscribing(false);
                    break;
            }
        };
        controller.LevelChanged += pill.UpdateLevel;
        controller.ErrorShown += pill.ShowError;
        controller.NoticeShown += pill.ShowNotice;
        controller.RecordingAdded += HomeView.NotifyRecordingAdded;
        controller.OutOfWords += () => window.Open(Screen.AddWords);
        pill.OnCancel = controller.CancelListening;
        CorrectionLearner.Shared.Learned += pill.ShowLearned;
        pill.Show();
        controller.Start();

        var tray = new TrayIcon
        {
            OnOpen = () => window.Open(Screen.Home),
            OnAddWords = () => window.Open(Screen.AddWords),
            OnPasteLast = controller.PasteLastTranscription,
            OnCheckForUpdates = CheckForUpdates,
            OnQuit = Shutdown,
        };
        // Runs on Quit and when Windows ends the session: releases the keyboard hook and takes the
        // icon out of the tray, where it would otherwise linger until hovered.
        Exit += (_, _) =>
        {
            controller.Dispose();
            tray.Dispose();
        };

        // A stored session is only a token; the account and its settings come from the server.
        if (AuthStore.Shared.IsSignedIn)
        {
            _ = AuthStore.Shared.RefreshAsync();
            _ = SettingsStore.Shared.LoadAsync();
        }

        // Started at sign-in, it waits in the tray without a window.
        if (!e.Args.Contains(StartAtSignIn.BackgroundArgument)) window.Open(Screen.Home);
    }

    private async void CheckForUpdates()
    {
        // The tray menu stays usable behind the message boxes; one check at a time, so two
        // installers can't be started.
        if (_isCheckingForUpdates) return;
        _isCheckingForUpdates = true;
        var step = "check for updates";
        try
        {
            if (await Updater.CheckAsync() is not { } manifest)
            {
                MessageBox.Show($"You're up to date: Orate {Updater.CurrentText} is the newest version.", "Orate");
                return;
            }
            var notes = manifest.Notes is { Length: > 0 } text ? $"\n\n{text}" : "";
            var ask = $"Orate {manifest.Version} is available. You have {Updater.CurrentText}.{notes}\n\n" +
                "Install it now? Orate closes while it installs.";
            if (MessageBox.Show(ask, "Orate", MessageBoxButton.YesNo, MessageBoxImage.Question) != MessageBoxResult.Yes)
                return;
            step = "download the update";
            var installer = await Updater.DownloadAsync(manifest);
            step = "start the installer";
            Updater.Install(installer);
            // The installer replaces the running exe, so the app gets out of its way.
            Shutdown();
        }
        catch (Exception ex)
        {
            // A refused signature arrives here too, with its own message.
            Log.Error("app", $"Couldn't {step}: {ex.Message}");
            MessageBox.Show($"Couldn't {step}.\n\n{ex.Message}", "Orate", MessageBoxButton.OK, MessageBoxImage.Warning);
        }
        finally
        {
            _isCheckingForUpdates = false;
        }
    }
}
