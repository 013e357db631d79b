/*
 * Tests of Wallet Vault's behaviour, each started through the Vault harness: it plays the page and
 * its user through CoreWebView2's page-side calls and asserts what the program decided. The
 * results checked are response codes, Source, event flags, permission state, clipboard, posted
 * replies, saved files and message-box text. The app runs in the test process, so the tests share
 * its environment variables and clipboard, and test parallelization is off for the assembly.
 */
using Microsoft.Web.WebView2.Core;
using static Microsoft.Web.WebView2.Core.CoreWebView2PermissionKind;
using static Microsoft.Web.WebView2.Core.CoreWebView2PermissionState;
using static Microsoft.Web.WebView2.Core.CoreWebView2WebResourceContext;

namespace ObmeRix.WalletVault.Tests;

public class StartTests
{
    [Fact]
    public void Opens_the_vault_page()
    {
        using var vault = new Vault();
        // Each Request raises WebResourceRequested again, so this gives a fresh copy of the
        // document that startup showed, to compare with Web.Text.
        var served = vault.Ui(() => vault.Core.Request(Vault.Entry, "GET", Document));
        Assert.Equal("FF0B0B12", Environment.GetEnvironmentVariable("WEBVIEW2_DEFAULT_BACKGROUND_COLOR"));
        Assert.Equal(new System.Drawing.Size(1024, 800), vault.Ui(() => vault.Window.Size));
        Assert.Equal(new StreamReader(served.Content).ReadToEnd(), vault.Ui(() => vault.Web.Text));
        Assert.Equal(200, served.StatusCode);
        Assert.Equal("Content-Type: text/html; charset=utf-8\r\nCache-Control: no-store\r\nReferrer-Policy: no-referrer", served.Headers);
    }

    [Fact]
    public void Closes_when_its_storage_cannot_be_made()
    {
        // GetTempFileName makes a file, and .NET on Linux takes local application data from
        // XDG_DATA_HOME, so no folder can be created beneath that path.
        using var vault = new Vault(Path.GetTempFileName());
        Form box = null;
        // OpenForms lists forms oldest first, so this waits until some form newer than the main
        // window, the error box, is on top.
        Vault.Until(() => (box = Application.OpenForms.OfType<Form>().Last()) is not VaultWindow);
        Assert.Equal("Wallet Vault could not open its private app storage.", Vault.Says(box));
        Vault.Until(() => vault.Window.IsDisposed);
    }
}

public class PageTests
{
    const string App = "https://vault.obmerix.example/app/";
    const string Rpc = "https://solana-rpc.publicnode.com/";
    const string Mint = "EPjFWdd5AufqSSqeM2qN1xzybapC8G4wEGGkZwyTDt1v";

    [Fact]
    public void Requests_pass_only_where_named()
    {
        using var vault = new Vault();
        // Null means the program let the request go out, because no filter matched or no handler
        // set a response; a code means the program answered it.
        int? Status(string uri, string method = "POST", CoreWebView2WebResourceContext context = Fetch) =>
            vault.Ui(() => vault.Core.Request(uri, method, context)?.StatusCode);
        Assert.Null(Status(App + "token-icon/" + Mint, "GET", Image));
        // Each id breaks a 32-byte Base58 rule: 31 digits decode to about 23 bytes, 44 'z' digits
        // exceed 2^256 and need 33 bytes, and '0' is not a Base58 digit.
        foreach (var id in new[] { Mint.Substring(13), new string('z', 44), Mint.Replace('v', '0') })
            Assert.Equal(403, Status(App + "token-icon/" + id, "GET", Image));
        foreach (var api in new[] { "token-accounts", "prices", "email/start", "email/verify", "email/pin-enroll", "email/pin-unlock", "email/sync-read", "email/sync-write" })
            Assert.Null(Status(App + api));
        // The RPC host passes POST and the OPTIONS preflight but not GET, and prices passes only
        // as POST; an unnamed host gets 403.
        Assert.Null(Status(Rpc));
        Assert.Null(Status(Rpc, "OPTIONS"));
        Assert.Equal(403, Status(Rpc, "GET"));
        Assert.Equal(403, Status(App + "prices", "GET"));
        Assert.Equal(403, Status("https://elsewhere.example/"));
    }

    [Fact]
    public void Navigation_stays_on_the_entry_pages()
    {
        using var vault = new Vault();
        var core = vault.Core;
        // An unchanged Source shows that NavigationStarting was cancelled, because the stub then
        // loads nothing.
        vault.Run(() => core.Navigate("https://elsewhere.example/"));
        Assert.Equal(Vault.Entry, core.Source);
        // NavigateFrame returns Cancel, so even the entry page is refused as frame content.
        Assert.True(vault.Ui(() => core.NavigateFrame(Vault.Entry)));
        vault.Run(() => core.Navigate(Vault.Recover));
        Assert.Equal(Vault.Recover, core.Source);
    }

    [Fact]
    public void Only_named_links_from_the_top_page_go_to_the_browser()
    {
        using var vault = new Vault();
        var core = vault.Core;
        const string Explorer = "https://explorer.solana.com/address/" + Mint;
        // Gives the text of a message box if one is left open; otherwise the request must be
        // marked handled, with nothing opened.
        string Opens(string uri, bool user = true, string frame = null)
        {
            var handled = false;
            var box = vault.Run(() => handled = core.OpenWindow(uri, user, frame));
            if (box != null) return Vault.Says(box);
            Assert.True(handled);
            return null;
        }
        Assert.Null(Opens(Explorer, user: false));
        Assert.Null(Opens(Explorer, frame: "https://elsewhere.example/"));
        // The host here has a Cyrillic а (U+0430) in place of a Latin a, so it differs from the
        // named host.
        Assert.Null(Opens("https://explorer.sol\u0430na.com/address/" + Mint));
        Assert.Null(Opens("https://explorer.solana.com/block/1"));
        foreach (var link in new[] { Explorer, "https://rampnetwork.com/buy-crypto/solana", "https://swap.obmerix.example/?connectWallet=1" })
            Assert.Equal("Your default browser could not open this link.", Opens(link));
        // A link to the recover page is handled by loading it in the vault itself.
        Assert.Null(Opens(Vault.Recover));
        Assert.Equal(Vault.Recover, core.Source);
    }

    [Fact]
    public void Camera_is_left_to_the_user_only_for_the_vault_in_front()
    {
        using var vault = new Vault();
        CoreWebView2PermissionRequestedEventArgs Ask(string origin = "https://vault.obmerix.example/", bool user = true, CoreWebView2PermissionKind kind = Camera) =>
            vault.Ui(() => vault.Core.AskPermission(kind, origin, user));
        // The window is not yet in front, so even a user-initiated camera request from the vault
        // origin is denied.
        Assert.Equal(Deny, Ask().State);
        vault.Front();
        Assert.Equal(Default, Ask().State);
        // Not saving keeps the choice from lasting in the profile, so every request is checked
        // again.
        Assert.False(Ask().SavesInProfile);
        Assert.Equal(Deny, Ask(user: false).State);
        // Scheme, host and port must all match: plain http or port 8443 is denied, and so is the
        // microphone.
        Assert.Equal(Deny, Ask("http://vault.obmerix.example/").State);
        Assert.Equal(Deny, Ask("https://vault.obmerix.example:8443/").State);
        Assert.Equal(Deny, Ask(kind: Microphone).State);
    }
}

public class MessageTests
{
    const string Key = "4Jgs8aGj66iQCt88mNPXyjoJpPaCpYwurgym6AtJ2dBf9HZBqwV8ioNXwUw9Sq4iCHjVFPCDthZ6FbPoeeWjXZwh";
    const string Id = "0123456789abcdef0123456789abcdef";
    const string Backup = "{\"kind\":\"solana-wallet-vault\"}";
    const string Failed = "The encrypted backup could not be saved.";

    static string Copy(string value, string id = Id, string more = "") =>
        $"{{\"type\":\"copy-private-key\",\"id\":\"{id}\",\"value\":\"{value}\"{more}}}";

    static string Reply(bool copied) => $"{{\"type\":\"private-key-copy-result\",\"id\":\"{Id}\",\"value\":{copied.ToString().ToLower()}}}";

    static string Export(string value) => $"{{\"type\":\"backup\",\"value\":\"{value.Replace("\"", "\\\"")}\"}}";

    // Fills in Mono's Save dialog, presses Save and returns what is then on top.
    static Form Save(Vault vault, Form dialog, string path) => vault.Run(() =>
    {
        // The exact type test skips ComboBox subclasses in Mono's dialog; the last plain one holds
        // the file name.
        dialog.Controls.OfType<ComboBox>().Last(c => c.GetType() == typeof(ComboBox)).Text = path;
        dialog.Controls.OfType<Button>().Single(b => b.Text == "Save").PerformClick();
    });

    [Fact]
    public void Copies_a_private_key_only_for_a_right_message()
    {
        using var vault = new Vault();
        var replies = vault.Core.PostedWebMessages;
        // Sent before Front, so the copy is refused and a false reply is posted.
        vault.Post(Copy(Key));
        vault.Front();
        vault.Post(Copy(Key));
        Assert.Contains(Key, vault.Ui(() => Clipboard.GetText()));
        // This clipboard format asks clipboard-monitoring tools to leave the key out.
        Assert.Contains("ExcludeClipboardContentFromMonitorProcessing", vault.Ui(() => Clipboard.GetDataObject().GetFormats()));
        vault.Post(Copy(Key.Substring(2)));
        vault.Post(Copy(Key.Replace('J', '0')));
        vault.Post(Copy(Key, more: ",\"x\":1"));
        // Replies so far: refused while not in front, copied, then a shortened key, a key with a
        // non-Base58 '0' and an extra field, each refused.
        Assert.Equal(new[] { false, true, false, false, false }.Select(Reply), replies);
        vault.Post(Copy(Key, Id.ToUpper()));
        vault.Post(Copy(Key, more: $",\"x\":\"{new string('x', 400)}\""));
        vault.Run(() => vault.Core.PostWebMessageFromPage(Copy(Key), Vault.Recover));
        // An upper-case id, a message over 400 characters and one from a page other than the entry
        // page get no reply at all, so the count stays five.
        Assert.Equal(5, replies.Count);
    }

    [Fact]
    public void Exports_a_backup_and_reports_what_it_cannot_save()
    {
        using var vault = new Vault();
        var folder = Directory.CreateDirectory(Path.GetTempPath() + Path.GetRandomFileName()).FullName;
        var path = Path.Combine(folder, "backup.json");
        var dialog = vault.Post(Export(Backup));
        Assert.Equal(new[] { "Encrypted vault (*.json)", "solana-wallet-vault-backup.json" },
            dialog.Controls.OfType<ComboBox>().Where(c => c.GetType() == typeof(ComboBox)).Select(c => c.Text));
        // A second export while the dialog is open opens no new dialog; the same form is still on
        // top.
        Assert.Same(dialog, vault.Post(Export(Backup)));
        Save(vault, dialog, path);
        Assert.Equal(Backup, File.ReadAllText(path));
        File.WriteAllText(path, "old");
        // The file now exists, so Save brings up an overwrite prompt; OK lets the backup replace
        // it.
        var prompt = Save(vault, vault.Post(Export(Backup)), path);
        vault.Run(() => prompt.Controls.OfType<Button>().Single(b => b.Text == "OK").PerformClick());
        Assert.Equal(Backup, File.ReadAllText(path));
        // A backup of another kind is ignored without a dialog or message.
        Assert.Null(vault.Post(Export("{\"kind\":\"other\"}")));
        Assert.Equal(Failed, Vault.Says(vault.Post(Export("not json"))));
        Assert.Equal(Failed, Vault.Says(vault.Post(Export("{\"kind\":1}"))));
        // A 300-character name is longer than Linux's usual 255-byte limit for a name, so writing
        // it fails.
        Assert.Equal(Failed, Vault.Says(Save(vault, vault.Post(Export(Backup)), Path.Combine(folder, new string('x', 300)))));
        // Failed saves leave no file behind; only the saved backup is there.
        Assert.Equal(new[] { path }, Directory.GetFiles(folder));
    }
}
