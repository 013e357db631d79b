// Stand-in for the WebView2 control: it shows the document that a navigation served as plain text.
using Microsoft.Web.WebView2.Core;

namespace Microsoft.Web.WebView2.WinForms;

public class WebView2 : Control
{
    public WebView2() => ForeColor = Color.Gainsboro;

    public Color DefaultBackgroundColor { get => BackColor; set => BackColor = value; }

    // Null until EnsureCoreWebView2Async, as in WebView2.
    public CoreWebView2 CoreWebView2 { get; private set; }

    public Task EnsureCoreWebView2Async(CoreWebView2Environment environment)
    {
        CoreWebView2 ??= new CoreWebView2(text => { Text = text; Invalidate(); });
        return Task.CompletedTask;
    }

    protected override void OnPaint(PaintEventArgs e) =>
        TextRenderer.DrawText(e.Graphics, Text, Font, ClientRectangle, ForeColor, TextFormatFlags.WordBreak | TextFormatFlags.NoPrefix);
}
