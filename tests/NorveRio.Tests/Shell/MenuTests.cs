/*
 * Checks that UpdateForm reports a failure when its update service cannot be reached or answers
 * with something unreadable. It does this by scanning the dialog's control tree for the status
 * label and the restart button. The second test runs its own named-pipe server, which answers
 * every connection with a line that is not JSON.
 */
using System.IO.Pipes;
using System.Windows.Forms;
using NorveRio.Pos.Desktop;
using Xunit;

namespace NorveRio.Tests.Shell;

public class MenuTests
{
    /// <summary>
    /// This is a depth-first walk that returns every descendant control, each parent before its
    /// children; the form itself is not included.
    /// </summary>
    static IEnumerable<Control> All(Control parent) => parent.Controls.Cast<Control>().SelectMany(child => new[] { child }.Concat(All(child)));

    [Fact]
    public void CheckForUpdatesWithoutTheUpdaterSaysItCouldNotContactIt() => Ui.Run(async () =>
    {
        using var dialog = new UpdateForm(() => { });
        dialog.Show();

        await Ui.Until(() => All(dialog).OfType<Label>().Any(label => label.Text.StartsWith("Could not contact the update service.")));
        Assert.False(All(dialog).OfType<Button>().Single(button => button.Text == "Restart to install").Visible);
        dialog.Close();
    });

    [Fact]
    public void AnUnreadableAnswerFromTheUpdaterIsShownAsAFailure() => Ui.Run(async () =>
    {
        // The updater's pipe answers every request with a line that is not JSON.
        using var stop = new CancellationTokenSource();
        var answered = 0;
        var updater = Task.Run(async () =>
        {
            while (!stop.IsCancellationRequested)
            {
                using var pipe = new NamedPipeServerStream("LorvoTor-v1", PipeDirection.InOut, 1, PipeTransmissionMode.Byte, PipeOptions.Asynchronous);
                // Disposing the pipe on cancel breaks the pending WaitForConnectionAsync so the
                // loop can end, and the catch filter swallows only that case.
                using var _ = stop.Token.Register(pipe.Dispose);
                try { await pipe.WaitForConnectionAsync(); } catch (Exception) when (stop.IsCancellationRequested) { return; }
                // It reads one byte of the request, then writes the nine-byte reply, which is the
                // text plus a newline.
                pipe.ReadByte();
                pipe.Write([.. "not json\n"u8], 0, 9);
                Interlocked.Increment(ref answered);
            }
        });
        using var dialog = new UpdateForm(() => { });
        dialog.Show();

        // Requiring answered > 0 ties the failure label to a bad reply rather than to a failed
        // connection.
        await Ui.Until(() => answered > 0 && All(dialog).OfType<Label>().Any(label => label.Text.StartsWith("Could not contact the update service.")));
        dialog.Close();
        stop.Cancel();
        await updater;
    });
}
