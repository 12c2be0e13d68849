// Stand-in for Microsoft Edge WebView2 (Microsoft.Web.WebView2.Core), which runs only on Windows.
// It is compiled only off Windows and hands the work to Debian's Chromium through PuppeteerSharp.
// Only the members that MainWindow calls are here.
using System.Globalization;
using System.Net;
using System.Text.Json;
using PuppeteerSharp;
using PuppeteerSharp.Media;

namespace Microsoft.Web.WebView2.Core;

public enum CoreWebView2HostResourceAccessKind
{
    Deny,
    Allow,
    DenyCors
}

public enum CoreWebView2PrintOrientation
{
    Portrait,
    Landscape
}

public class WebView2RuntimeNotFoundException : Exception
{
    public WebView2RuntimeNotFoundException(string message) : base(message)
    {
    }
}

public class CoreWebView2Environment
{
    CoreWebView2Environment(string? userDataFolder) => UserDataFolder = userDataFolder;

    public string? UserDataFolder { get; }

    /// <summary>
    /// browserExecutableFolder is ignored in this stub, unlike WebView2, which looks for its
    /// runtime in that folder.
    /// </summary>
    public static Task<CoreWebView2Environment> CreateAsync(string? browserExecutableFolder = null,
        string? userDataFolder = null) => Task.FromResult(new CoreWebView2Environment(userDataFolder));

    public CoreWebView2PrintSettings CreatePrintSettings() => new();
}

/// <summary>
/// Of these settings only IsWebMessageEnabled has an effect here.
/// </summary>
public class CoreWebView2Settings
{
    public bool AreDefaultContextMenusEnabled { get; set; } = true;
    public bool AreDevToolsEnabled { get; set; } = true;
    public bool IsStatusBarEnabled { get; set; } = true;
    public bool IsWebMessageEnabled { get; set; } = true;
}

/// <summary>
/// Page size and margins are in inches.
/// </summary>
public class CoreWebView2PrintSettings
{
    public CoreWebView2PrintOrientation Orientation { get; set; }
    public double PageWidth { get; set; } = 8.5;
    public double PageHeight { get; set; } = 11;
    public double MarginTop { get; set; } = .4;
    public double MarginBottom { get; set; } = .4;
    public double MarginLeft { get; set; } = .4;
    public double MarginRight { get; set; } = .4;
    public bool ShouldPrintBackgrounds { get; set; }
    public bool ShouldPrintHeaderAndFooter { get; set; }
}

public class CoreWebView2NavigationStartingEventArgs : EventArgs
{
    internal CoreWebView2NavigationStartingEventArgs(string uri) => Uri = uri;

    public string Uri { get; }
    public bool Cancel { get; set; }
}

public class CoreWebView2NewWindowRequestedEventArgs : EventArgs
{
    internal CoreWebView2NewWindowRequestedEventArgs(string uri) => Uri = uri;

    public string Uri { get; }
    public bool Handled { get; set; }
}

public class CoreWebView2WebMessageReceivedEventArgs : EventArgs
{
    internal CoreWebView2WebMessageReceivedEventArgs(string source, string webMessageAsJson)
    {
        Source = source;
        WebMessageAsJson = webMessageAsJson;
    }

    public string Source { get; }
    public string WebMessageAsJson { get; }
}

/// <summary>
/// One Chromium page. Events are raised on the owning control's UI thread; NavigationStarting and
/// NewWindowRequested wait for their handlers, WebMessageReceived does not.
/// </summary>
public class CoreWebView2
{
    // Gives every document window.chrome.webview before its own scripts run, as WebView2 does.
    const string BridgeScript = @"(() => {
  const listeners = [];
  window.chrome = window.chrome || {};
  window.chrome.webview = {
    postMessage: data => window.__webViewPost(JSON.stringify(data)),
    addEventListener: (type, listener) => { if (type === 'message') listeners.push(listener); },
    __deliver: data => listeners.slice().forEach(listener => listener(new MessageEvent('message', { data })))
  };
})();";

    readonly IPage page;
    readonly Control owner;
    readonly Dictionary<string, string> folders = new(StringComparer.OrdinalIgnoreCase);

    CoreWebView2(CoreWebView2Environment environment, IPage page, Control owner)
    {
        Environment = environment;
        this.page = page;
        this.owner = owner;
    }

    public CoreWebView2Settings Settings { get; } = new();
    public CoreWebView2Environment Environment { get; }

    public event EventHandler<CoreWebView2NavigationStartingEventArgs>? NavigationStarting;
    public event EventHandler<CoreWebView2NewWindowRequestedEventArgs>? NewWindowRequested;
    public event EventHandler<CoreWebView2WebMessageReceivedEventArgs>? WebMessageReceived;

    internal static async Task<CoreWebView2> CreateAsync(CoreWebView2Environment environment, IBrowser browser,
        Control owner)
    {
        CoreWebView2 core = new(environment, (await browser.PagesAsync())[0], owner);
        core.page.Request += core.OnRequest;
        core.page.Popup += core.OnPopup;
        await core.page.SetRequestInterceptionAsync(true);
        await core.page.ExposeFunctionAsync<string, object?>("__webViewPost", core.OnPost);
        await core.page.EvaluateExpressionOnNewDocumentAsync(BridgeScript);
        return core;
    }

    /// <summary>
    /// accessKind is ignored here, so every mapping behaves alike. In WebView2 it decides whether
    /// pages from other origins may load the folder's files.
    /// </summary>
    public void SetVirtualHostNameToFolderMapping(string hostName, string folderPath,
        CoreWebView2HostResourceAccessKind accessKind) => folders[hostName] = Path.GetFullPath(folderPath);

    public void Navigate(string uri) => _ = page.GoToAsync(uri);

    public Task<string> ExecuteScriptAsync(string javaScript) => page.EvaluateExpressionAsync<string>(
        "(result => result === undefined ? 'null' : JSON.stringify(result))((0, eval)(" +
        JsonSerializer.Serialize(javaScript) + "))");

    public void PostWebMessageAsJson(string webMessageAsJson)
    {
        if (Settings.IsWebMessageEnabled)
            _ = page.EvaluateExpressionAsync("window.chrome.webview.__deliver(" + webMessageAsJson + ")");
    }

    public async Task<bool> PrintToPdfAsync(string resultFilePath, CoreWebView2PrintSettings? printSettings)
    {
        printSettings ??= new();
        static string Inches(double value) => value.ToString(CultureInfo.InvariantCulture) + "in";
        await page.PdfAsync(resultFilePath, new PdfOptions
        {
            Width = Inches(printSettings.PageWidth),
            Height = Inches(printSettings.PageHeight),
            Landscape = printSettings.Orientation == CoreWebView2PrintOrientation.Landscape,
            PrintBackground = printSettings.ShouldPrintBackgrounds,
            DisplayHeaderFooter = printSettings.ShouldPrintHeaderAndFooter,
            MarginOptions = new MarginOptions
            {
                Top = Inches(printSettings.MarginTop),
                Bottom = Inches(printSettings.MarginBottom),
                Left = Inches(printSettings.MarginLeft),
                Right = Inches(printSettings.MarginRight)
            }
        });
        // This stub always returns true, and a failed write throws out of PdfAsync instead.
        // WebView2 reports a failed print by returning false.
        return true;
    }

    void RaiseAndWait(Action raise) => owner.Invoke(raise);

    async void OnRequest(object? sender, RequestEventArgs e)
    {
        IRequest request = e.Request;
        try
        {
            if (request.IsNavigationRequest && request.Frame == page.MainFrame)
            {
                CoreWebView2NavigationStartingEventArgs args = new(request.Url);
                RaiseAndWait(() => NavigationStarting?.Invoke(this, args));
                if (args.Cancel)
                {
                    await request.AbortAsync(RequestAbortErrorCode.Aborted);
                    return;
                }
            }
            Uri uri = new(request.Url);
            // Only https requests reach a mapped folder here, whereas WebView2 serves a mapped
            // host name over http as well.
            if (uri.Scheme != Uri.UriSchemeHttps || !folders.TryGetValue(uri.Host, out string? folder))
            {
                await request.ContinueAsync();
                return;
            }
            string file = Path.Combine(folder, Uri.UnescapeDataString(uri.AbsolutePath).TrimStart('/'));
            bool found = File.Exists(file);
            await request.RespondAsync(new ResponseData
            {
                Status = found ? HttpStatusCode.OK : HttpStatusCode.NotFound,
                ContentType = !found ? "text/plain" : Path.GetExtension(file).ToLowerInvariant() switch
                {
                    ".html" => "text/html",
                    ".js" => "text/javascript",
                    ".css" => "text/css",
                    _ => "application/octet-stream"
                },
                BodyData = found ? File.ReadAllBytes(file) : Array.Empty<byte>()
            });
        }
        catch (Exception)
        {
            // The page or the window went away while the request was pending.
        }
    }

    async void OnPopup(object? sender, PuppeteerSharp.PopupEventArgs e)
    {
        try
        {
            CoreWebView2NewWindowRequestedEventArgs args = new(e.PopupPage.Url);
            RaiseAndWait(() => NewWindowRequested?.Invoke(this, args));
            // Here the popup window is already open when the handler runs and is only closed
            // afterwards. WebView2 raises NewWindowRequested before any window opens.
            if (args.Handled) await e.PopupPage.CloseAsync();
        }
        catch (Exception)
        {
            // The window closed by itself first.
        }
    }

    object? OnPost(string webMessageAsJson)
    {
        if (!Settings.IsWebMessageEnabled) return null;
        string source = page.Url;
        owner.BeginInvoke(new Action(() =>
            WebMessageReceived?.Invoke(this, new CoreWebView2WebMessageReceivedEventArgs(source, webMessageAsJson))));
        return null;
    }
}
