using System.Reflection;
using System.Runtime.InteropServices;
using Microsoft.Web.WebView2.Core;
using Microsoft.Web.WebView2.WinForms;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace ObmeRix.WalletVault.Tests;

// Starts the program as Main does, on a thread of its own, and drives its window from the test.
sealed class Vault : IDisposable
{
    public const string Entry = "https://vault.obmerix.example/app/vault";
    public const string Recover = Entry + "?recover=1";
    static readonly nint display = XOpenDisplay(0);
    readonly Thread ui;
    public readonly VaultWindow Window;
    public readonly WebView2 Web;

    [DllImport("libX11.so.6")]
    static extern nint XOpenDisplay(nint name);

    [DllImport("libX11.so.6")]
    static extern int XSetInputFocus(nint display, nint window, int revertTo, nint time);

    [DllImport("libX11.so.6")]
    static extern int XSync(nint display, bool discard);

    public Vault(string data = "")
    {
        Environment.SetEnvironmentVariable("XDG_DATA_HOME", data.Length > 0 ? data : Path.Combine(Path.GetTempPath(), "vault-tests"));
        ui = new Thread(() => typeof(VaultWindow).Assembly.EntryPoint!.Invoke(null, null));
        ui.SetApartmentState(ApartmentState.STA);
        ui.Start();
        VaultWindow? window = null;
        Until(() => (window = Application.OpenForms.OfType<VaultWindow>().FirstOrDefault()) != null);
        Window = window!;
        Web = Ui(() => Window.Controls.OfType<WebView2>().Single());
    }

    public CoreWebView2 Core
    {
        get
        {
            Until(() => Ui(() => Web.CoreWebView2?.Source == Entry));
            return Web.CoreWebView2;
        }
    }

    public T Ui<T>(Func<T> run) => (T)Window.Invoke(run);

    // Runs the call on the window's thread, lets what it deferred run too, and returns the form that
    // it left open over the window (a message box or a dialog), if any.
    public Form? Run(Action call)
    {
        Window.BeginInvoke(call);
        // Each round trip waits for what was queued before it, or for a modal loop that pumps it.
        Ui(() => 0);
        Ui(() => 0);
        return Application.OpenForms.OfType<Form>().FirstOrDefault(f => f is not VaultWindow);
    }

    public Form? Post(string json) => Run(() => Core.PostWebMessageFromPage(json));

    // Gives the window the keyboard focus, which puts it in front for GetForegroundWindow.
    public void Front()
    {
        XSetInputFocus(display, Ui(() => Window.Handle), 1, 0);
        XSync(display, false);
    }

    // Reads Mono's message box and closes it.
    public static string Says(Form? box)
    {
        Assert.NotNull(box);
        var text = (string)box!.GetType().GetField("msgbox_text", BindingFlags.NonPublic | BindingFlags.Instance)!.GetValue(box);
        box.Invoke(new Action(box.Close));
        return text;
    }

    public static void Until(Func<bool> done)
    {
        for (var i = 0; i < 200 && !done(); i++) Thread.Sleep(50);
        Assert.True(done());
    }

    public void Dispose()
    {
        // The window may have closed itself already.
        try { Window.BeginInvoke(new Action(Window.Close)); }
        catch (InvalidOperationException) { }
        ui.Join();
    }
}
