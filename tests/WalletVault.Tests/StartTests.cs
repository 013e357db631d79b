using Microsoft.Web.WebView2.Core;

namespace ObmeRix.WalletVault.Tests;

public class StartTests
{
    [Fact]
    public void Opens_the_vault_page()
    {
        using var vault = new Vault();
        var core = vault.Core;
        Assert.Equal("FF0B0B12", Environment.GetEnvironmentVariable("WEBVIEW2_DEFAULT_BACKGROUND_COLOR"));
        Assert.Equal(new Size(1024, 800), vault.Ui(() => vault.Window.Size));
        Assert.Equal(DockStyle.Fill, vault.Web.Dock);
        Assert.False(core.Settings.AreDevToolsEnabled);
        using var page = typeof(VaultWindow).Assembly.GetManifestResourceStream("WalletVault.index.html")!;
        Assert.Equal(new StreamReader(page).ReadToEnd(), vault.Ui(() => vault.Web.Text));
        var served = vault.Ui(() => core.Request(Vault.Entry, "GET", CoreWebView2WebResourceContext.Document))!;
        Assert.Equal(200, served.StatusCode);
        Assert.Equal("Content-Type: text/html; charset=utf-8\r\nCache-Control: no-store\r\nReferrer-Policy: no-referrer", served.Headers);
    }

    [Fact]
    public void Closes_when_its_storage_cannot_be_made()
    {
        using var vault = new Vault(Path.GetTempFileName());
        Form? box = null;
        Vault.Until(() => (box = Application.OpenForms.OfType<Form>().FirstOrDefault(f => f is not VaultWindow)) != null);
        Assert.Equal("Wallet Vault could not open its private app storage.", Vault.Says(box));
        Vault.Until(() => vault.Window.IsDisposed);
    }
}
