using System.Windows;

namespace Orate.Api;

/// <summary>Whether there is a session, and who it belongs to.</summary>
public sealed class AuthStore
{
	public static AuthStore Shared { get; } = new();

	public bool IsSignedIn { get; private set; }
	public ApiUser? User { get; private set; }

	/// <summary>Raised when state changes, on any thread.</summary>
	public event Action? Changed;

	private AuthStore()
	{
		// Signed in rests only on a stored token. User stays null until DidSignIn or RefreshAsync
		// fills it.
		IsSignedIn = SessionToken.Read() is not null;

		// Any call that comes back 401 means the session is gone server-side.
		OrateApi.Unauthorized += () =>
			Application.Current?.Dispatcher.BeginInvoke(ClearSession);
	}

	public string? Token => SessionToken.Read();

	public void DidSignIn(string token, ApiUser user)
	{
		SessionToken.Save(token);
		User = user;
		IsSignedIn = true;
		Changed?.Invoke();

		// The account's preferences live on the server, so bring this machine in line.
		_ = SettingsStore.Shared.LoadAsync();
	}

	public async Task SignOutAsync()
	{
		// Logout errors are ignored so the local session is cleared even offline.
		try { await OrateApi.LogoutAsync(); }
		catch (Exception) { }
		ClearSession();
	}

	/// <summary>Re-reads the account, for the balance after buying words.</summary>
	public async Task RefreshAsync()
	{
		if (!IsSignedIn) return;
		// On failure User and Changed are left as they were.
		try { User = await OrateApi.MeAsync(); Changed?.Invoke(); }
		catch (Exception e) { Log.Error("api", $"Refreshing account failed: {e.Message}"); }
	}

	public async Task UpdateNameAsync(string name)
	{
		User = await OrateApi.UpdateNameAsync(name);
		Changed?.Invoke();
	}

	/// <summary>Applies a figure the server returned from a dictation, without a round trip.</summary>
	public void UpdateWordsRemaining(int words)
	{
		if (User is null) return;
		User = User with { WordsRemaining = words };
		Changed?.Invoke();
	}

	/// <summary>
	/// Whether the app is waiting for a purchase to show up in the balance.
	/// </summary>
	/// <remarks>
	/// The checkout completes in a browser and there is no event back, so the app
	/// polls the account on a short interval, and only while someone is waiting.
	/// </remarks>
	public bool IsAwaitingPurchase { get; private set; }

	/// <summary>What the last purchase added, once it has been seen; null before then.</summary>
	public int? LastPurchasedWords { get; private set; }

	private CancellationTokenSource? _purchaseWatch;

	public async void WatchForPurchase()
	{
		// The baseline is taken first. With no user loaded yet, it is read below before polling, so
		// the balance the account already had never counts as a purchase.
		int before = User?.WordsRemaining ?? 0;
		// Only one watch polls at a time. Starting again cancels the previous one.
		_purchaseWatch?.Cancel();
		var watch = _purchaseWatch = new CancellationTokenSource();
		IsAwaitingPurchase = true;
		LastPurchasedWords = null;
		Changed?.Invoke();
		if (User is null) { await RefreshAsync(); before = User?.WordsRemaining ?? 0; }

		var deadline = DateTime.UtcNow.AddMinutes(15);
		try
		{
			while (DateTime.UtcNow < deadline)
			{
				await Task.Delay(TimeSpan.FromSeconds(3), watch.Token);
				await RefreshAsync();
				// RefreshAsync doesn't observe the token, so cancellation is checked after it.
				if (watch.IsCancellationRequested) return;

				if (User?.WordsRemaining is int now && now > before)
				{
					LastPurchasedWords = now - before;
					Log.Info("api", $"Purchase arrived: {now - before} words");
					break;
				}
			}
		}
		catch (TaskCanceledException) { return; }

		// A newer watch, or StopWatchingForPurchase, owns the state now. After the 15 minutes run
		// out with no increase, LastPurchasedWords stays null.
		if (_purchaseWatch != watch) return;
		IsAwaitingPurchase = false;
		Changed?.Invoke();
	}

	/// <summary>
	/// Raises no Changed. ClearSession raises one after its other steps.
	/// </summary>
	public void StopWatchingForPurchase()
	{
		_purchaseWatch?.Cancel();
		_purchaseWatch = null;
		IsAwaitingPurchase = false;
	}

	private void ClearSession()
	{
		StopWatchingForPurchase();
		SessionToken.Clear();
		User = null;
		IsSignedIn = false;
		SettingsStore.Shared.Reset(); // back to this machine's own preferences
		Changed?.Invoke();
	}
}
