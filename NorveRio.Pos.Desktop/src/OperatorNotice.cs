using System.Diagnostics;
using System.Threading;

namespace NorveRio.Pos.Desktop;

/// <summary>
/// The single place that tells an operator something went wrong in the
/// shell, rather than leaving them with a frozen window and no indication at
/// all.
///
/// A repeat of the *same* notice is suppressed for a cooling-off period,
/// and two dialogs never stack on top of each other.
/// </summary>
public static class OperatorNotice
{
	/// <summary>
	/// Only one notice is shown at a time, and the same text is suppressed for two minutes after it
	/// was last shown.
	/// </summary>
	public static void Show(IWin32Window owner, string message)
	{
		lock (Gate)
		{
			// A notice raised while another is open is dropped, not queued.
			if (_showing) return;
			if (_lastMessage == message && DateTimeOffset.UtcNow - _lastShown < RepeatSuppression) return;
			_lastMessage = message;
			// The suppression window starts when a notice is shown, not when it is dismissed.
			_lastShown = DateTimeOffset.UtcNow;
			_showing = true;
		}
		try
		{
			var text = message + Environment.NewLine + Environment.NewLine +
				"Selling can usually continue. If it does not, restart NorveRio Desktop." +
				Environment.NewLine + Environment.NewLine +
				"Support may ask for the log file. Choose Retry to open the folder holding it.";
			var choice = System.Windows.Forms.MessageBox.Show(owner, text,
				"NorveRio POS Desktop", System.Windows.Forms.MessageBoxButtons.RetryCancel,
				System.Windows.Forms.MessageBoxIcon.Warning, System.Windows.Forms.MessageBoxDefaultButton.Button2);
			// Retry is relabelled in the text as opening the log folder; Cancel is the default
			// button.
			if (choice == System.Windows.Forms.DialogResult.Retry) RevealLog();
		}
		finally { lock (Gate) _showing = false; }
	}

	/// <summary>
	/// Selects the log file in Explorer rather than starting it, because
	/// support cannot ask for a file its operator never found.
	/// </summary>
	public static void RevealLog()
	{
		var path = AppLog.FilePath;
		if (path is null) { AppLog.Warn("Asked to reveal the log before one was opened"); return; }
		// The /select switch opens Explorer with the log file highlighted; the path is quoted so
		// spaces survive.
		try { Process.Start(new ProcessStartInfo("explorer.exe", "/select,\"" + path + "\"") { UseShellExecute = true }); }
		catch (Exception ex) { AppLog.Error("Could not open the log folder", ex); }
	}

	private static readonly Lock Gate = new();
	private static readonly TimeSpan RepeatSuppression = TimeSpan.FromMinutes(2);
	private static string? _lastMessage;
	private static DateTimeOffset _lastShown = DateTimeOffset.MinValue;
	private static bool _showing;
}
