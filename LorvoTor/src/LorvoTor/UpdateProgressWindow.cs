/*
 * Shows a marquee progress dialog on its own STA background thread so the calling thread keeps
 * working. TryShow starts that thread and waits up to five seconds for the window handle.
 * SetMessage and Dispose forward to the UI thread through BeginInvoke. Every failure is swallowed,
 * so the dialog is best effort, and TryShow returns null when it cannot appear.
 */
using System.Drawing;
using System.Windows.Forms;

namespace LorvoTor;

internal sealed class UpdateProgressWindow : IDisposable
{
    /// <summary>
    /// Runs the form's message loop for the window's lifetime.
    /// </summary>
    private readonly Thread thread;
    /// <summary>
    /// Signaled once the handle exists, or on failure, so TryShow does not wait out the full
    /// timeout after a crash.
    /// </summary>
    private readonly ManualResetEventSlim created = new();
    /// <summary>
    /// Written on the UI thread and read from callers; null if construction failed.
    /// </summary>
    private UpdateProgressForm? form;
    private bool disposed;

    private UpdateProgressWindow(string message)
    {
        thread = new Thread(() =>
        {
            try
            {
                form = new UpdateProgressForm(message);
                // Reading Handle creates the native window, so InvokeRequired and BeginInvoke work
                // before Application.Run shows the form.
                _ = form.Handle;
                created.Set();
                Application.Run(form);
            }
            catch
            {
                created.Set();
            }
        })
        {
            // A background thread does not keep the process alive if Dispose never runs.
            IsBackground = true,
            Name = "NorveRio update progress"
        };
        // WinForms requires STA, and the apartment must be set before Start.
        thread.SetApartmentState(ApartmentState.STA);
    }

    public static UpdateProgressWindow? TryShow(string message)
    {
        UpdateProgressWindow? window = null;
        try
        {
            window = new UpdateProgressWindow(message);
            window.thread.Start();
            // A timeout or failed creation yields null after cleanup.
            if (!window.created.Wait(TimeSpan.FromSeconds(5)) || window.form is null)
            {
                window.Dispose();
                return null;
            }

            return window;
        }
        catch
        {
            window?.Dispose();
            return null;
        }
    }

    public void SetMessage(string message)
    {
        try
        {
            var current = form;
            if (current is null || current.IsDisposed)
            {
                return;
            }

            if (current.InvokeRequired)
            {
                // BeginInvoke is asynchronous, so the caller never blocks on the UI thread.
                // Exceptions from a form that is closing at the same moment are ignored below.
                current.BeginInvoke(() => current.SetMessage(message));
            }
            else
            {
                current.SetMessage(message);
            }
        }
        catch
        {
        }
    }

    public void Dispose()
    {
        // Repeat calls do nothing.
        if (disposed)
        {
            return;
        }

        disposed = true;
        try
        {
            var current = form;
            if (current is not null && !current.IsDisposed)
            {
                if (current.InvokeRequired)
                {
                    // Closing on the UI thread ends Application.Run, letting the thread exit.
                    current.BeginInvoke(current.Close);
                }
                else
                {
                    current.Close();
                }
            }

            // The wait is bounded, so a hung UI thread cannot stall shutdown.
            _ = thread.Join(TimeSpan.FromSeconds(2));
        }
        catch
        {
        }

        created.Dispose();
    }
}

internal sealed class UpdateProgressForm : Form
{
    private readonly Label message;

    public UpdateProgressForm(string text)
    {
        Text = "NorveRio POS";
        Icon = NorveRio.Pos.Desktop.WindowsShell.WindowIcon;
        ClientSize = new Size(430, 130);
        FormBorderStyle = FormBorderStyle.FixedDialog;
        // Without a control box, the user cannot close the dialog while an install runs.
        ControlBox = false;
        StartPosition = FormStartPosition.CenterScreen;
        ShowInTaskbar = true;

        message = new Label
        {
            Dock = DockStyle.Fill,
            AutoSize = false,
            TextAlign = System.Drawing.ContentAlignment.MiddleCenter,
            Text = text
        };
        var progress = new ProgressBar
        {
            Dock = DockStyle.Fill,
            Style = ProgressBarStyle.Marquee,
            MarqueeAnimationSpeed = 30
        };
        var layout = new TableLayoutPanel
        {
            Dock = DockStyle.Fill,
            Padding = new Padding(16),
            RowCount = 2,
            ColumnCount = 1
        };
        // The label takes the remaining height, and the bar gets a fixed 20-pixel row.
        layout.RowStyles.Add(new RowStyle(SizeType.Percent, 100));
        layout.RowStyles.Add(new RowStyle(SizeType.Absolute, 20));
        layout.Controls.Add(message, 0, 0);
        layout.Controls.Add(progress, 0, 1);
        Controls.Add(layout);
    }

    public void SetMessage(string text)
    {
        message.Text = text;
    }
}
