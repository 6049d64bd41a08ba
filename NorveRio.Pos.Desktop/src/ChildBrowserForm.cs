using Microsoft.Web.WebView2.WinForms;

namespace NorveRio.Pos.Desktop;

/// <summary>
/// A window the register page opened. It gets the same bridge and navigation rules as the main shell.
/// </summary>
public sealed class ChildBrowserForm : Form
{
    private readonly BrowserWindowFactory _factory;

    public ChildBrowserForm(BrowserWindowFactory factory)
    {
        _factory = factory;

        Text = "NorveRio POS";
        ClientSize = new Size(1100, 800);
        StartPosition = FormStartPosition.CenterParent;
        Icon = WindowsShell.WindowIcon;

        WebView = new WebView2 { Dock = DockStyle.Fill };
        Controls.Add(WebView);
    }

    public WebView2 WebView { get; }

    public async Task InitializeAsync()
    {
        // Child windows get the same factory, so they can open further windows under the same
        // rules.
        await _factory.InitializeAsync(WebView);

        // window.close() from the page.
        WebView.CoreWebView2.WindowCloseRequested += (_, _) => Close();
    }

    protected override void Dispose(bool disposing)
    {
        if (disposing)
        {
            WebView.Dispose();
        }

        base.Dispose(disposing);
    }
}
