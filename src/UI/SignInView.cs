/*
 * Runs a three-step sign-in panel: the email step asks for a code, the code step checks it, and an
 * optional name step follows. Whenever the step or the error changes, Show rebuilds every child
 * control. The async actions share _isWorking, _error and _pending. Begin disables the buttons
 * before each request, and End clears the busy flag and redraws with any error. A successful check
 * stores a pending token and user, which Finish passes to AuthStore before calling the completion
 * callback. A one-second timer, running only while the view is loaded, refreshes the resend
 * countdown.
 */
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;
using System.Windows.Media;
using System.Windows.Threading;
using Orate.Api;

namespace Orate.UI;

/// <summary>
/// Sign in: email, six digit code, name.
/// </summary>
public sealed class SignInView : StackPanel
{
    private readonly Action _onSignedIn;

    /// <param name="onSignedIn">called once sign-in completes</param>
    public SignInView(Action? onSignedIn = null)
    {
        // With an empty action as the default, Finish can call _onSignedIn without a null check.
        _onSignedIn = onSignedIn ?? (() => { });

        MaxWidth            = 360;
        HorizontalAlignment = HorizontalAlignment.Left;
        VerticalAlignment   = VerticalAlignment.Center;

        _codeField.Box.FontWeight = FontWeights.SemiBold;
        _codeField.Center();
        // MaxLength limits typing, and the TextChanged filter below also trims pasted text down to
        // six digits.
        _codeField.Box.MaxLength = CodeLength;

        _emailField.Submitted += () => SendCodeAsync();
        _emailField.Box.TextChanged += (_, _) => ShowPrimary();

        _codeField.Submitted += () => VerifyAsync();
        _codeField.Box.TextChanged += (_, _) =>
        {
            // Digits only, and never more than the code is long.
            var digits = new string(_codeField.Text.Where(char.IsAsciiDigit).Take(CodeLength).ToArray());
            // Setting Text raises TextChanged again, so the handler re-runs on the cleaned digits,
            // and returning here stops it acting twice. For example, pasting "12-34 56" becomes
            // "123456", and the second pass starts verification. Moving the caret to the end stops
            // it from jumping back to the start.
            if (digits != _codeField.Text) { _codeField.Text = digits; _codeField.Box.CaretIndex = digits.Length; return; }
            ShowPrimary();
            // Submits as soon as the sixth digit arrives. If a request is already running,
            // VerifyAsync ignores the call.
            if (digits.Length == CodeLength) _ = VerifyAsync();
        };

        _nameField.Submitted += () => SaveNameAsync();
        _nameField.Box.TextChanged += (_, _) => ShowPrimary();

        _second.Tick += (_, _) => ShowResend();
        // Ties the timer to the view's time in the visual tree, so a removed view stops ticking.
        Loaded   += (_, _) => _second.Start();
        Unloaded += (_, _) => _second.Stop();

        Show();
    }

    private enum Step { Email, Code, Name }

    private Step    _step = Step.Email;
    private bool    _isWorking;
    private string  _email = "";
    private string? _error;
    /// <summary>
    /// Holds the token and user from verification until Finish. SaveNameAsync swaps in the user
    /// returned by the name update.
    /// </summary>
    private (string Token, ApiUser User)? _pending;
    /// <summary>
    /// Because of MinValue, the resend link is available at once until a code has been sent.
    /// </summary>
    private DateTime _resendAvailableAt = DateTime.MinValue;

    private PlainButton? _resend;
    private PlainButton? _primary;

    private readonly Field _emailField = new("you@example.com");
    private readonly Field _codeField  = new("000000", 26);
    private readonly Field _nameField  = new("Your first name");
    private readonly DispatcherTimer _second = new() { Interval = TimeSpan.FromSeconds(1) };
    private string TrimmedEmail => _emailField.Text.Trim().ToLowerInvariant();
    private bool   LooksLikeEmail => TrimmedEmail.Contains('@') && TrimmedEmail.Contains('.');

    // --- building

    private void Show()
    {
        // Each call rebuilds the panel from scratch, so any state change shows up only after Show
        // or End runs.
        Children.Clear();

        Children.Add(Ui.Serif(_step == Step.Name ? "What should we call you?"
                              : _step == Step.Code ? "Check your email" : "Sign in to Orate",
                              size: 48, color: Theme.Ink));

        var subtitle = Ui.Sans("", size: 15, color: Theme.InkSoft, lineSpacing: 4, wrap: true);
        if (_step == Step.Email)
        {
            subtitle.Text = "Enter your email and we'll send you a code. New here? This creates your account.";
        }
        else if (_step == Step.Code)
        {
            subtitle.Inlines.Add("We sent a 6-digit code to ");
            subtitle.Inlines.Add(new Run(_email) { FontWeight = FontWeights.SemiBold, Foreground = Ui.Brush(Theme.Ink) });
            subtitle.Inlines.Add(".");
        }
        else
        {
            subtitle.Text = "Orate greets you by name. You can change it any time in Settings.";
        }
        Children.Add(subtitle.With(Ui.Top(12)));

        // Picks the field, button label and action for the current step, with the email step as
        // the fallback arm.
        var (field, action, run) = _step switch
        {
            Step.Code  => (_codeField,  "Sign in",  (Action)(() => VerifyAsync())),
            Step.Name  => (_nameField,  "Continue", () => SaveNameAsync()),
            _          => (_emailField, "Send code", () => SendCodeAsync()),
        };
        Children.Add(field.With(Ui.Top(28)));

        _primary = Ui.Button(action, Ui.ButtonKind.Primary, fullWidth: true, onClick: run);
        Children.Add(_primary.With(Ui.Top(12)));
        ShowPrimary();

        // Reset so that ShowResend does nothing outside the code step after a rebuild.
        _resend = null;
        if (_step == Step.Code)
        {
            _resend = Ui.Link("Resend code", () => SendCodeAsync());
            Children.Add(Ui.HStack(18, Ui.Link("Use a different email", UseDifferentEmail), _resend).With(Ui.Top(16)));
            ShowResend();
        }
        else if (_step == Step.Name)
        {
            Children.Add(Ui.Link("Skip for now", Finish).With(Ui.Top(16)));
        }

        if (_error is { } error)
        {
            Children.Add(Ui.HStack(6,
                Ui.Icon(Ui.Glyph.Warning, size: 12, color: Colors.Red).With(Ui.Top(3), valign: VerticalAlignment.Top),
                Ui.Sans(error, size: 12.5, color: Colors.Red, wrap: true)
                    .With(maxWidth: 330)).With(Ui.Top(14)));
        }

        // Focus is deferred to Loaded priority because the new children are not laid out yet when
        // Show returns.
        Dispatcher.BeginInvoke(new Func<bool>(() => field.Box.Focus()), DispatcherPriority.Loaded);
    }

    private void ShowPrimary()
    {
        if (_primary is not { } primary) return;
        primary.IsEnabled = !_isWorking && _step switch
        {
            Step.Email => LooksLikeEmail,
            Step.Code  => _codeField.Text.Length == CodeLength,
            _          => _nameField.Text.Trim().Length > 0,
        };
    }

    private void ShowResend()
    {
        if (_resend is not { } resend) return;
        // Ceiling rounds up, so 0.2 seconds left shows "Resend in 1s". The link enables only once
        // no time remains.
        var countdown = (int)Math.Ceiling((_resendAvailableAt - DateTime.Now).TotalSeconds);
        ((TextBlock)resend.Content).Text = countdown > 0 ? $"Resend in {countdown}s" : "Resend code";
        resend.IsEnabled = countdown <= 0 && !_isWorking;
    }

    // --- actions

    private void UseDifferentEmail()
    {
        // Clearing the code stops the code step from reopening with a stale, possibly complete
        // code.
        _step = Step.Email; _codeField.Text = ""; _error = null; Show();
    }

    private async Task SendCodeAsync()
    {
        if (!LooksLikeEmail || _isWorking) return;
        var email = TrimmedEmail;

        Begin();
        try
        {
            await OrateApi.StartSignInAsync(email);
            // The 30-second cooldown starts only after a request succeeds.
            _resendAvailableAt = DateTime.Now.AddSeconds(30);
        }
        catch (ApiException ex) when (ex.Code == "too_soon")
        {
            // The message is kept and passed to End, so it shows on the code step.
            _error = ex.Message;   // a code is already on its way; carry on to the next step
        }
        catch (Exception ex)
        {
            End(ex.Message);
            return;
        }

        // The normalized email is stored and written back into the field, and the code field is
        // emptied for the new code.
        _email = email;
        _emailField.Text = email;
        _codeField.Text = "";
        _step = Step.Code;
        End(_error);
    }

    private async Task VerifyAsync()
    {
        var code = _codeField.Text;
        if (code.Length != CodeLength || _isWorking) return;

        Begin();
        try
        {
            var result = await OrateApi.VerifyAsync(_email, code);
            _pending = result;
            // Reset here directly because the success paths call Show or Finish rather than End.
            _isWorking = false;

            if (string.IsNullOrEmpty(result.User.Name))
            {
                // Saves the token now, while Finish waits until the name is saved or skipped.
                SessionToken.Save(result.Token);   // signed in, but not enough to greet
                _step = Step.Name;
                Show();
            }
            else
            {
                Finish();
            }
        }
        catch (Exception ex)
        {
            // A failed check empties the field for fresh digits, and End redraws with the message.
            _codeField.Text = "";
            End(ex.Message);
        }
    }

    private async Task SaveNameAsync()
    {
        var name = _nameField.Text.Trim();
        // Needs a result from VerifyAsync; without one the call does nothing.
        if (name.Length == 0 || _isWorking || _pending is not {} result) return;
        Begin();
        try
        {
            _pending = (result.Token, await OrateApi.UpdateNameAsync(name));
            _isWorking = false;
            Finish();
        }
        catch (Exception ex) { End(ex.Message); }
    }

    private void Finish()
    {
        // Does nothing until a verification has succeeded.
        if (_pending is not {} result) return;
        AuthStore.Shared.DidSignIn(result.Token, result.User);
        _onSignedIn();
    }

    // --- bookkeeping

    private void Begin() { _isWorking = true; _error = null; ShowPrimary(); ShowResend(); }
    /// <summary>
    /// Always rebuilds through Show, which re-evaluates the primary button and the resend link.
    /// </summary>
    private void End(string? error) { _isWorking = false; _error = error; Show(); }
    
    private const int CodeLength = 6;
}
