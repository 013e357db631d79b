using System.Diagnostics;
using System.Reflection;
using System.Runtime.InteropServices;
using Microsoft.Web.WebView2.Core;
using Microsoft.Web.WebView2.WinForms;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace ObmeRix.WalletVault.Tests;

// Runs Main on a thread of its own and drives its window.
sealed class Vault : IDisposable
{
    public const string Entry = "https://vault.obmerix.example/app/vault";
    public const string Recover = Entry + "?recover=1";
    static readonly nint display = XOpenDisplay(0);
    readonly Thread ui = new(() => typeof(VaultWindow).Assembly.EntryPoint.Invoke(null, null));
    public VaultWindow Window;
    readonly int depth;

    [DllImport("libX11.so.6")]
    static extern nint XOpenDisplay(nint name);

    [DllImport("libX11.so.6")]
    static extern int XSetInputFocus(nint display, nint window, int revertTo, nint time);

    [DllImport("libX11.so.6")]
    static extern int XSync(nint display, bool discard);

    public Vault(string data = null)
    {
        Environment.SetEnvironmentVariable("XDG_DATA_HOME", data ?? Path.GetTempPath());
        ui.Start();
        Until(() => (Window = Application.OpenForms.OfType<VaultWindow>().FirstOrDefault()) != null);
        depth = Depth();
    }

    public WebView2 Web => (WebView2)Window.Controls[0];

    public CoreWebView2 Core
    {
        get
        {
            Until(() => Ui(() => Web.CoreWebView2?.Source == Entry));
            return Web.CoreWebView2;
        }
    }

    public T Ui<T>(Func<T> run) => (T)Window.Invoke(run);

    int Depth() => Ui(() => new StackTrace().FrameCount);

    // Two round trips at one depth: no modal loop is left over from a closed form. Returns the modal form.
    Form Settle()
    {
        var last = -1;
        Until(() => last == (last = Depth()));
        return last > depth ? Application.OpenForms.OfType<Form>().Last() : null;
    }

    // Runs the call on the window's thread, and what it defers, and returns the modal form it leaves.
    public Form Run(Action call)
    {
        Settle();
        Window.BeginInvoke(call);
        return Settle();
    }

    public Form Post(string json) => Run(() => Core.PostWebMessageFromPage(json));

    // The window with the keyboard focus is in front for GetForegroundWindow.
    public void Front()
    {
        XSetInputFocus(display, Ui(() => Window.Handle), 1, 0);
        XSync(display, false);
    }

    // Reads Mono's message box and closes it.
    public static string Says(Form box)
    {
        var text = box.GetType().GetField("msgbox_text", BindingFlags.NonPublic | BindingFlags.Instance).GetValue(box);
        box.Invoke(new Action(box.Close));
        return (string)text;
    }

    public static void Until(Func<bool> done)
    {
        for (var i = 0; !done(); i++)
        {
            Assert.True(i < 100);
            Thread.Sleep(50);
        }
    }

    public void Dispose()
    {
        if (!Window.IsDisposed)
        {
            Settle();
            Window.BeginInvoke(new Action(Window.Close));
        }
        Assert.True(ui.Join(9000));
    }
}
