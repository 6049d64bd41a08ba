// Plain stand-in for the Edge WebView2 WinForms control, in Microsoft.Web.WebView2.WinForms: a
// plain control holding a stand-in CoreWebView2 (see CoreWebView2.cs); it paints the address of
// the loaded page, nothing of the page itself.
using System.Windows.Forms;
using Microsoft.Web.WebView2.Core;

namespace Microsoft.Web.WebView2.WinForms;

public class WebView2 : Control
{
    public CoreWebView2? CoreWebView2 { get; private set; }

    public async Task EnsureCoreWebView2Async(CoreWebView2Environment? environment = null)
    {
        if (CoreWebView2 is not null) return;
        CoreWebView2 = new CoreWebView2(environment ?? await CoreWebView2Environment.CreateAsync());
        CoreWebView2.SourceChanged += (_, _) => { if (IsHandleCreated) BeginInvoke(new Action(Invalidate)); };
    }

    protected override void OnPaint(PaintEventArgs e)
    {
        base.OnPaint(e);
        TextRenderer.DrawText(e.Graphics, CoreWebView2?.Source ?? "", Font, ClientRectangle, ForeColor);
    }
}
