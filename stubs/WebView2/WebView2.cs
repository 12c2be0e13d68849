// Stand-in for the Microsoft Edge WebView2 WinForms control, which runs only on Windows. It is
// compiled only off Windows: it starts Debian's Chromium in a window of its own through
// PuppeteerSharp and closes it when the control is disposed.
using Microsoft.Web.WebView2.Core;
using PuppeteerSharp;

namespace Microsoft.Web.WebView2.WinForms;

public class WebView2 : Control
{
    const string Chromium = "/usr/bin/chromium";
    IBrowser? chromium;

    /// <summary>
    /// Null until EnsureCoreWebView2Async has completed.
    /// </summary>
    public CoreWebView2 CoreWebView2 { get; private set; } = null!;

    public async Task EnsureCoreWebView2Async(CoreWebView2Environment? environment = null)
    {
        if (CoreWebView2 != null) return;
        if (!File.Exists(Chromium))
            throw new WebView2RuntimeNotFoundException("Chromium was not found at " + Chromium + ".");
        environment ??= await CoreWebView2Environment.CreateAsync();
        List<string> args = new()
        {
            "--no-first-run",
            "--disable-background-networking",
            "--disable-component-update",
            "--disable-sync"
        };
        if (Environment.UserName == "root") args.Add("--no-sandbox");
        chromium = await Puppeteer.LaunchAsync(new LaunchOptions
        {
            ExecutablePath = Chromium,
            Headless = false,
            DefaultViewport = null,
            UserDataDir = environment.UserDataFolder,
            Args = args.ToArray()
        });
        CoreWebView2 = await CoreWebView2.CreateAsync(environment, chromium, this);
    }

    protected override void Dispose(bool disposing)
    {
        if (disposing && chromium != null)
        {
            IBrowser closing = chromium;
            chromium = null;
            if (!Task.Run(() => closing.CloseAsync()).Wait(5000)) closing.Process?.Kill();
        }
        base.Dispose(disposing);
    }
}
