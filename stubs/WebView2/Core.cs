// Stand-in for WebView2's Core API, which needs Windows and Edge: the members that Wallet Vault
// uses, raising their events as the browser does; its page-side calls act as the page and its user.
using System.Text.RegularExpressions;

namespace Microsoft.Web.WebView2.Core;

public class WebView2RuntimeNotFoundException : Exception { }

public enum CoreWebView2WebResourceContext { All, Document, Image, Fetch }
public enum CoreWebView2WebResourceRequestSourceKinds { All }
public enum CoreWebView2PermissionKind { Camera, Microphone }
/// <summary>
/// This enum has no Allow member, unlike WebView2's CoreWebView2PermissionState, which has Default,
/// Allow and Deny.
/// </summary>
public enum CoreWebView2PermissionState { Default, Deny }

public class CoreWebView2Environment
{
    /// <summary>
    /// browserExecutableFolder is ignored, and WebView2RuntimeNotFoundException is never thrown
    /// here, unlike WebView2, which throws it when no runtime can be found.
    /// </summary>
    public static Task<CoreWebView2Environment> CreateAsync(string browserExecutableFolder, string userDataFolder)
    {
        // The profile lives there, so a folder that cannot be made fails the start.
        Directory.CreateDirectory(userDataFolder);
        return Task.FromResult(new CoreWebView2Environment());
    }

    public CoreWebView2WebResourceResponse CreateWebResourceResponse(Stream content, int statusCode, string reasonPhrase, string headers) =>
        new() { Content = content, StatusCode = statusCode, ReasonPhrase = reasonPhrase, Headers = headers };
}

public class CoreWebView2WebResourceResponse
{
    public Stream Content { get; set; }
    public int StatusCode { get; set; }
    public string ReasonPhrase { get; set; }
    public string Headers { get; set; }
}

public class CoreWebView2WebResourceRequest
{
    public string Uri { get; set; }
    public string Method { get; set; }
}

public class CoreWebView2WebResourceRequestedEventArgs : EventArgs
{
    public CoreWebView2WebResourceRequest Request { get; set; }
    public CoreWebView2WebResourceContext ResourceContext { get; set; }
    public CoreWebView2WebResourceResponse Response { get; set; }
}

public class CoreWebView2NavigationStartingEventArgs : EventArgs
{
    public string Uri { get; set; }
    public bool Cancel { get; set; }
}

public class CoreWebView2FrameInfo
{
    public string Source { get; set; }
}

public class CoreWebView2NewWindowRequestedEventArgs : EventArgs
{
    public string Uri { get; set; }
    public bool IsUserInitiated { get; set; }
    public CoreWebView2FrameInfo OriginalSourceFrameInfo { get; set; }
    public bool Handled { get; set; }
}

public class CoreWebView2PermissionRequestedEventArgs : EventArgs
{
    public CoreWebView2PermissionKind PermissionKind { get; set; }
    public string Uri { get; set; }
    public bool IsUserInitiated { get; set; }
    public CoreWebView2PermissionState State { get; set; }
    // Remembered unless the handler says not.
    public bool SavesInProfile { get; set; } = true;
}

public class CoreWebView2WebMessageReceivedEventArgs : EventArgs
{
    public string Source { get; set; }
    public string WebMessageAsJson { get; set; }
}

public class CoreWebView2Settings
{
    public bool AreDevToolsEnabled { get; set; }
    public bool AreHostObjectsAllowed { get; set; }
    public bool AreDefaultContextMenusEnabled { get; set; }
    public bool IsStatusBarEnabled { get; set; }
    public bool IsPasswordAutosaveEnabled { get; set; }
    public bool IsGeneralAutofillEnabled { get; set; }
}

public class CoreWebView2
{
    readonly List<(Regex Uri, CoreWebView2WebResourceContext Context)> filters = new();
    readonly Action<string> show;

    internal CoreWebView2(Action<string> show) => this.show = show;

    public CoreWebView2Settings Settings { get; } = new();
    public string Source { get; private set; } = "about:blank";
    // Posted to the page, oldest first.
    public List<string> PostedWebMessages { get; } = new();

    public event EventHandler<CoreWebView2WebResourceRequestedEventArgs> WebResourceRequested;
    public event EventHandler<CoreWebView2NavigationStartingEventArgs> NavigationStarting;
    public event EventHandler<CoreWebView2NavigationStartingEventArgs> FrameNavigationStarting;
    public event EventHandler<CoreWebView2NewWindowRequestedEventArgs> NewWindowRequested;
    public event EventHandler<CoreWebView2PermissionRequestedEventArgs> PermissionRequested;
    public event EventHandler<CoreWebView2WebMessageReceivedEventArgs> WebMessageReceived;

    /// <summary>
    /// sourceKinds is ignored here; in WebView2 it chooses which request sources, such as the
    /// document or workers, the filter covers.
    /// </summary>
    public void AddWebResourceRequestedFilter(string uri, CoreWebView2WebResourceContext context, CoreWebView2WebResourceRequestSourceKinds sourceKinds) =>
        filters.Add((new Regex("^" + Regex.Escape(uri).Replace(@"\*", ".*") + "$"), context));

    /// <summary>
    /// Every step, the event included, is over before Navigate returns, unlike WebView2, where
    /// Navigate returns at once and NavigationStarting and the load come later.
    /// </summary>
    public void Navigate(string uri)
    {
        var start = new CoreWebView2NavigationStartingEventArgs { Uri = uri };
        NavigationStarting?.Invoke(this, start);
        if (start.Cancel) return;
        // There is no network here, so only a document that the program serves is loaded.
        var response = Request(uri, "GET", CoreWebView2WebResourceContext.Document);
        if (response == null) return;
        Source = uri;
        using var reader = new StreamReader(response.Content ?? Stream.Null);
        show(reader.ReadToEnd());
    }

    public void PostWebMessageAsJson(string webMessageAsJson) => PostedWebMessages.Add(webMessageAsJson);

    // The page's side, returning what the program decided. No response lets a request go online.
    public CoreWebView2WebResourceResponse Request(string uri, string method, CoreWebView2WebResourceContext context)
    {
        if (!filters.Any(f => (f.Context == CoreWebView2WebResourceContext.All || f.Context == context) && f.Uri.IsMatch(uri)))
            return null;
        var e = new CoreWebView2WebResourceRequestedEventArgs { Request = new() { Uri = uri, Method = method }, ResourceContext = context };
        WebResourceRequested?.Invoke(this, e);
        return e.Response;
    }

    public bool NavigateFrame(string uri)
    {
        var e = new CoreWebView2NavigationStartingEventArgs { Uri = uri };
        FrameNavigationStarting?.Invoke(this, e);
        return e.Cancel;
    }

    // frameSource is the source of the frame that asks, the top page when it is null.
    public bool OpenWindow(string uri, bool userInitiated, string frameSource = null)
    {
        var e = new CoreWebView2NewWindowRequestedEventArgs { Uri = uri, IsUserInitiated = userInitiated, OriginalSourceFrameInfo = new() { Source = frameSource ?? Source } };
        NewWindowRequested?.Invoke(this, e);
        return e.Handled;
    }

    public CoreWebView2PermissionRequestedEventArgs AskPermission(CoreWebView2PermissionKind kind, string uri, bool userInitiated)
    {
        var e = new CoreWebView2PermissionRequestedEventArgs { PermissionKind = kind, Uri = uri, IsUserInitiated = userInitiated };
        PermissionRequested?.Invoke(this, e);
        return e;
    }

    // source is the page that posts, the top page when it is null.
    public void PostWebMessageFromPage(string json, string source = null) =>
        WebMessageReceived?.Invoke(this, new() { WebMessageAsJson = json, Source = source ?? Source });
}
