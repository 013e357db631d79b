/*
 * Hosts a wallet web app in a WebView2 control inside a WinForms window and restricts that control
 * to a small set of addresses. Main sets the WebView2 background colour and runs the window. Once
 * the window is shown, OpenVault creates a per-user browser profile, turns off browser features
 * and attaches request, navigation, popup, permission and message handlers before the first
 * navigation. The page itself is served from an embedded HTML resource. Web messages from that
 * page trigger the two native actions, copying a key to the clipboard and saving a backup file,
 * and exportPending lets only one backup export be queued at a time.
 */
using System.Diagnostics;
using System.Runtime.InteropServices;
using System.Text;
using System.Text.Json;
using Microsoft.Web.WebView2.Core;

namespace ObmeRix.WalletVault;

static class Program
{
    /// <summary>
    /// The same colour is used by the environment variable, the form and the control, so all three
    /// paint alike before page content arrives.
    /// </summary>
    internal static readonly Color Backdrop = Color.FromArgb(11, 11, 18);

    [STAThread]
    static void Main()
    {
        // ToString("X8") turns this opaque colour into eight hex digits with FF alpha first. The
        // variable is set before any WebView2 environment exists.
        Environment.SetEnvironmentVariable(
            "WEBVIEW2_DEFAULT_BACKGROUND_COLOR",
            Backdrop.ToArgb().ToString("X8"));
        ApplicationConfiguration.Initialize();
        Application.Run(new VaultWindow());
    }
}

sealed partial class VaultWindow : Form
{
    const string Entry = "https://vault.obmerix.example/app/vault";
    /// <summary>
    /// Set when a backup message is accepted and cleared in ExportBackup's finally block. While it
    /// is true, further backup messages are dropped.
    /// </summary>
    bool exportPending;

    [DllImport("user32.dll")]
    private static extern nint GetForegroundWindow();

    readonly Microsoft.Web.WebView2.WinForms.WebView2 web = new()
    {
        Dock = DockStyle.Fill,
        DefaultBackgroundColor = Program.Backdrop
    };

    public VaultWindow()
    {
        Text = "Solana Wallet Vault";
        BackColor = Program.Backdrop;
        Size = new Size(1024, 800);
        MinimumSize = new Size(420, 520);
        Icon = Icon.ExtractAssociatedIcon(Application.ExecutablePath);
        Controls.Add(web);
        // Starting in Shown means the window handle already exists. A missing runtime and every
        // other failure each show a message and then close the window.
        Shown += async (_, _) =>
        {
            try { await OpenVault(); }
            catch (WebView2RuntimeNotFoundException)
            {
                MessageBox.Show("Install Microsoft Edge WebView2 Runtime, then reopen Wallet Vault.", Text);
                Close();
            }
            catch
            {
                MessageBox.Show("Wallet Vault could not open its private app storage.", Text);
                Close();
            }
        };
    }

    /// <summary>
    /// Uses exact string equality, so a trailing slash, a fragment or another query fails. It
    /// decides which documents get the embedded page, which top-level navigations proceed and which
    /// message senders are heard.
    /// </summary>
    static bool Local(string url) =>
        url == Entry ||
        url == "https://vault.obmerix.example/app/vault?recover=1";

    /// <summary>
    /// Everything after the prefix counts as the identifier, including any query or extra segment.
    /// It must be 32 to 44 characters and then pass HasBase58Length with 32. For example, a
    /// 45-character tail is rejected before HasBase58Length runs.
    /// </summary>
    static bool TokenIcon(string url)
    {
        if (!url.StartsWith("https://vault.obmerix.example/app/token-icon/", StringComparison.Ordinal)) return false;
        var id = url.AsSpan("https://vault.obmerix.example/app/token-icon/".Length);
        return id.Length is >= 32 and <= 44 && HasBase58Length(id, 32);
    }

    static bool Explorer(string href)
    {
        return Uri.TryCreate(href, UriKind.Absolute, out var u) &&
            u.Scheme == Uri.UriSchemeHttps &&
            u.IdnHost == "explorer.solana.com" &&
            u.IsDefaultPort &&
            u.UserInfo.Length == 0 &&
            (u.AbsolutePath.StartsWith("/address/") ||
             u.AbsolutePath.StartsWith("/tx/"));
    }

    async Task OpenVault()
    {
        var root = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
            "ObmeRix",
            "WalletVault",
            "Data");
        var env = await CoreWebView2Environment.CreateAsync(null, root);
        await web.EnsureCoreWebView2Async(env);
        var core = web.CoreWebView2;
        var settings = core.Settings;
        settings.AreDevToolsEnabled = false;
        settings.AreHostObjectsAllowed = false;
        settings.AreDefaultContextMenusEnabled = false;
        settings.IsStatusBarEnabled = false;
        settings.IsPasswordAutosaveEnabled = false;
        settings.IsGeneralAutofillEnabled = false;

        // With "*" over all contexts and source kinds, every request reaches the handler below. It
        // works as an allow list: a request that matches no branch gets the 403 at the end.
        core.AddWebResourceRequestedFilter("*", CoreWebView2WebResourceContext.All, CoreWebView2WebResourceRequestSourceKinds.All);
        core.WebResourceRequested += (_, e) =>
        {
            // Leaving Response unset in the later branches lets those requests go to the network.
            // This branch instead answers from the embedded resource and never contacts the
            // server.
            if (Local(e.Request.Uri) && e.ResourceContext == CoreWebView2WebResourceContext.Document && e.Request.Method == "GET")
            {
                var stream = typeof(Program).Assembly.GetManifestResourceStream("WalletVault.index.html");
                e.Response = env.CreateWebResourceResponse(
                    stream,
                    200,
                    "OK",
                    "Content-Type: text/html; charset=utf-8\r\nCache-Control: no-store\r\nReferrer-Policy: no-referrer");
                return;
            }
            if (e.ResourceContext == CoreWebView2WebResourceContext.Image &&
                e.Request.Method == "GET" &&
                TokenIcon(e.Request.Uri))
                return;
            // Only non-document POSTs, such as fetch calls, reach these endpoints. Opening one of
            // them as a page falls through to the 403.
            if (e.ResourceContext != CoreWebView2WebResourceContext.Document &&
                e.Request.Method == "POST" &&
                (e.Request.Uri == "https://vault.obmerix.example/app/token-accounts" ||
                 e.Request.Uri == "https://vault.obmerix.example/app/prices" ||
                 e.Request.Uri == "https://vault.obmerix.example/app/email/start" ||
                 e.Request.Uri == "https://vault.obmerix.example/app/email/verify" ||
                 e.Request.Uri == "https://vault.obmerix.example/app/email/pin-enroll" ||
                 e.Request.Uri == "https://vault.obmerix.example/app/email/pin-unlock" ||
                 e.Request.Uri == "https://vault.obmerix.example/app/email/sync-read" ||
                 e.Request.Uri == "https://vault.obmerix.example/app/email/sync-write"))
                return;
            // OPTIONS is allowed so the browser's preflight for the cross-origin RPC POST can
            // succeed.
            if (e.ResourceContext != CoreWebView2WebResourceContext.Document &&
                e.Request.Uri == "https://solana-rpc.publicnode.com/" &&
                (e.Request.Method == "POST" || e.Request.Method == "OPTIONS"))
                return;
            e.Response = env.CreateWebResourceResponse(null, 403, "Denied", "Cache-Control: no-store");
        };
        core.NavigationStarting += (_, e) =>
        {
            if (!Local(e.Uri)) e.Cancel = true;
        };
        // Every iframe navigation is cancelled, while top-level navigation is limited to the two
        // Local addresses.
        core.FrameNavigationStarting += (_, e) => e.Cancel = true;
        // Handled is set first, so WebView2 never opens its own popup window. The handler ignores
        // requests that are not user-initiated and loads Local addresses in this view.
        core.NewWindowRequested += (_, e) =>
        {
            e.Handled = true;
            if (!e.IsUserInitiated) return;
            if (Local(e.Uri))
            {
                core.Navigate(e.Uri);
                return;
            }
            // External links only open when the current page is Local and the request came from
            // that same top-level page. A null frame info compares unequal and also returns.
            if (!Local(core.Source) || e.OriginalSourceFrameInfo?.Source != core.Source) return;
            var payment = e.Uri == "https://rampnetwork.com/buy-crypto/solana" ||
                e.Uri == "https://rampnetwork.com/sell-crypto/solana";
            var swap = e.Uri == "https://swap.obmerix.example/?connectWallet=1";
            if (payment || swap || Explorer(e.Uri))
            {
                // Shell execution hands the URL to the default browser. A Win32Exception here
                // means Windows could not open it.
                try { Process.Start(new ProcessStartInfo(e.Uri) { UseShellExecute = true }); }
                catch (System.ComponentModel.Win32Exception)
                {
                    MessageBox.Show(this, "Your default browser could not open this link.", Text);
                }
            }
        };
        // For the camera, Default keeps WebView2's normal prompt rather than granting access, and
        // SavesInProfile false stops the choice from being stored. The request must be
        // user-initiated, come from a Local page in the foreground window, and originate from the
        // https vault host on its default port. Every other permission kind is denied.
        core.PermissionRequested += (_, e) =>
        {
            if (e.PermissionKind == CoreWebView2PermissionKind.Camera)
            {
                e.SavesInProfile = false;
                e.State = e.IsUserInitiated && Local(core.Source) && GetForegroundWindow() == Handle &&
                    Uri.TryCreate(e.Uri, UriKind.Absolute, out var origin) &&
                    origin.Scheme == Uri.UriSchemeHttps &&
                    origin.IdnHost == "vault.obmerix.example" &&
                    origin.IsDefaultPort &&
                    origin.UserInfo.Length == 0
                        ? CoreWebView2PermissionState.Default
                        : CoreWebView2PermissionState.Deny;
                return;
            }
            e.State = CoreWebView2PermissionState.Deny;
        };
        core.WebMessageReceived += (_, e) =>
        {
            // Messages are ignored if they come from a non-Local source, arrive once the form is
            // being disposed, or exceed 1,000,000 characters. The size check happens before
            // parsing, and malformed JSON is swallowed.
            if (!Local(e.Source) || Disposing || IsDisposed) return;
            var text = e.WebMessageAsJson;
            if (text.Length > 1_000_000) return;
            try
            {
                using var message = JsonDocument.Parse(text);
                var node = message.RootElement;
                if (node.ValueKind != JsonValueKind.Object ||
                    !node.TryGetProperty("type", out var type) ||
                    type.ValueKind != JsonValueKind.String)
                    return;
                if (type.ValueEquals("copy-private-key"))
                {
                    // Key copies also need the whole message to be at most 512 characters and to
                    // come from the current top-level page.
                    if (text.Length <= 512 && e.Source == core.Source)
                        CopyPrivateKey(core, node);
                    return;
                }
                if (!type.ValueEquals("backup") || exportPending ||
                    !node.TryGetProperty("value", out var value) ||
                    value.ValueKind != JsonValueKind.String)
                    return;
                // The string is copied out before the JsonDocument is disposed. BeginInvoke defers
                // the save dialog until after this handler returns.
                var backup = value.GetString()!;
                exportPending = true;
                BeginInvoke(() => ExportBackup(backup));
            }
            catch (JsonException) { }
        };
        core.Navigate(Entry);
    }

    /// <summary>
    /// A keypair string must be 64 to 88 characters and then pass HasBase58Length with 64.
    /// </summary>
    static bool HasKeypairLength(string text)
    {
        return text.Length is >= 64 and <= 88 && HasBase58Length(text.AsSpan(), 64);
    }

    /// <summary>
    /// An id that is not 32 lowercase hex characters gets no reply at all. Otherwise a
    /// private-key-copy-result carrying that id is always posted, with false if any check or the
    /// clipboard call fails. The message must have exactly three properties: type, id and value.
    /// </summary>
    void CopyPrivateKey(CoreWebView2 core, JsonElement msg)
    {
        if (!msg.TryGetProperty("id", out var idNode) || idNode.ValueKind != JsonValueKind.String)
            return;
        var id = idNode.GetString()!;
        if (id.Length != 32 || !id.All(c => c is >= '0' and <= '9' or >= 'a' and <= 'f'))
            return;
        var copied = false;
        try
        {
            if (GetForegroundWindow() == Handle &&
                msg.EnumerateObject().Count() == 3 &&
                msg.TryGetProperty("value", out var valueNode) &&
                valueNode.ValueKind == JsonValueKind.String)
            {
                var secret = valueNode.GetString()!;
                if (HasKeypairLength(secret))
                {
                    var data = new DataObject();
                    data.SetData(DataFormats.UnicodeText, false, secret);
                    // Windows clipboard history and clipboard monitors skip data carrying this
                    // format. copy: true keeps the text after the app exits, and retryTimes 0
                    // makes a busy clipboard throw at once, which is reported as false.
                    using var hide = new MemoryStream(new byte[1], writable: false);
                    data.SetData("ExcludeClipboardContentFromMonitorProcessing", false, hide);
                    Clipboard.SetDataObject(data, copy: true, retryTimes: 0, retryDelay: 0);
                    copied = true;
                }
            }
        }
        catch (Exception) { }
        try
        {
            core.PostWebMessageAsJson(JsonSerializer.Serialize(new
            {
                type = "private-key-copy-result",
                id,
                value = copied
            }));
        }
        catch (Exception ex) when (ex is InvalidOperationException or COMException) { }
    }

    /// <summary>
    /// Runs later on the UI thread, so disposal is checked again. A missing kind property throws
    /// and ends in the error message, like any save failure. The finally block clears exportPending
    /// on every path, including early returns.
    /// </summary>
    void ExportBackup(string value)
    {
        try
        {
            if (Disposing || IsDisposed) return;
            using var document = JsonDocument.Parse(value);
            if (document.RootElement.GetProperty("kind").GetString() != "solana-wallet-vault") return;
            using var dialog = new SaveFileDialog
            {
                Filter = "Encrypted vault (*.json)|*.json",
                DefaultExt = "json",
                FileName = "solana-wallet-vault-backup.json",
                OverwritePrompt = true
            };
            if (dialog.ShowDialog(this) == DialogResult.OK)
                SaveBackup(dialog.FileName, value);
        }
        catch
        {
            MessageBox.Show(this, "The encrypted backup could not be saved.", Text);
        }
        finally { exportPending = false; }
    }

    /// <summary>
    /// The JSON is written and flushed to disk in a randomly named file in the destination folder.
    /// It then replaces or becomes the destination, so that file is never half-written. CreateNew
    /// fails if the temp name already exists. The final delete removes a leftover temp file after a
    /// failure and does nothing after a successful move or replace.
    /// </summary>
    static void SaveBackup(string destination, string json)
    {
        var full = Path.GetFullPath(destination);
        var folder = Path.GetDirectoryName(full)!;
        var temp = Path.Combine(folder, Path.GetRandomFileName());
        var stream = new FileStream(temp, FileMode.CreateNew, FileAccess.Write, FileShare.None);
        try
        {
            using (stream)
            {
                var bytes = Encoding.UTF8.GetBytes(json);
                stream.Write(bytes, 0, bytes.Length);
                stream.Flush(true);
            }
            if (File.Exists(full)) File.Replace(temp, full, null);
            else File.Move(temp, full);
        }
        finally
        {
            File.Delete(temp);
        }
    }
}
