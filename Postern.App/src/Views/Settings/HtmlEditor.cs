/*
 * A rich-text HTML editor built from a WebView2 that shows a generated page holding one
 * contenteditable div, with a row of formatting buttons above it. Each button sends a script
 * through Exec, which appends notify() so the page posts "changed" back and the host raises
 * Changed, just as it does for typing. On Loaded, InitAsync attaches every editor to one shared
 * engine environment, refuses permissions, popups and outside navigation, then loads the page
 * built from the cached HTML. Until that load completes, scripts are dropped and GetHtmlAsync
 * returns the cached HTML.
 */
using System.Runtime.InteropServices;
using System.Text.Json;
using Microsoft.UI;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Automation;
using Microsoft.UI.Xaml.Controls;
using Microsoft.Web.WebView2.Core;
using Postern.App.Services;
using Windows.Foundation;
using Windows.UI;

namespace Postern.App.Views.Settings;

/// <summary>
/// The editor for signatures and canned responses: HTML comes in, HTML goes out.
/// It is hosted in WebView2. Navigation, new windows and permission requests are refused.
/// Pictures pasted or dropped from the machine are refused with a toast.
/// </summary>
public sealed class HtmlEditor : UserControl
{
    /// <summary>
    /// Shown as a toast when the page posts "files".
    /// </summary>
    private const string FilesRefused = "Pictures from your computer can't go into a signature or template. Copy a picture from a web page instead.";
    /// <summary>
    /// Holds the creation task rather than its result, so editors that load at the same time all
    /// await the one environment.
    /// </summary>
    private static Task<CoreWebView2Environment>? _environment;
    private readonly SettingsContext _ctx;
    private readonly string _placeholder;
    private readonly WebView2 _web = new() { MinHeight = 160 };
    /// <summary>
    /// The starting HTML, or the last SetHtml value; it builds the page and answers GetHtmlAsync
    /// before the page is ready, but typing never updates it.
    /// </summary>
    private string _html;
    /// <summary>
    /// Gates every script call; it is set once the page's navigation has completed or the page
    /// posts "ready".
    /// </summary>
    private bool _ready;

    public HtmlEditor(SettingsContext ctx, string html, string placeholder, double height = 200, string? id = null)
    {
        _ctx = ctx;
        _html = html;
        _placeholder = placeholder;
        _web.Height = height;
        AutomationProperties.SetName(_web, placeholder);
        if (id is not null) AutomationProperties.SetAutomationId(_web, id);

        var bar = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 2 };
        // Buttons made here go through Exec with notify left on, so formatting counts as an edit
        // and raises Changed.
        void Button(string glyph, string label, string script, string auto)
            => bar.Children.Add(SettingsUi.IconButton(glyph, label, () => Exec(script), auto));
        Button(Glyphs.Bold, "Bold", "document.execCommand('bold')", "editor-bold");
        Button(Glyphs.Italic, "Italic", "document.execCommand('italic')", "editor-italic");
        Button(Glyphs.Underline, "Underline", "document.execCommand('underline')", "editor-underline");
        Button(Glyphs.List, "Bulleted list", "document.execCommand('insertUnorderedList')", "editor-bullets");
        bar.Children.Add(SettingsUi.IconButton(Glyphs.Link, "Link", async () => await AddLinkAsync(), "editor-link"));
        // removeFormat leaves anchors in place, so unlink follows to strip links as well.
        Button(Glyphs.Cancel, "Clear formatting", "document.execCommand('removeFormat');document.execCommand('unlink')", "editor-clear");

        var frame = new Border
        {
            BorderBrush = SettingsUi.Res("ControlStrokeColorDefaultBrush"),
            BorderThickness = new Thickness(1),
            CornerRadius = new CornerRadius(4),
            Child = _web,
        };
        Content = SettingsUi.VStack(4, bar, frame);

        Loaded += async (_, _) => await InitAsync();
        ActualThemeChanged += (_, _) =>
        {
            // The page is restyled in place, with notify off because a theme change is not an
            // edit.
            if (_ready) Exec($"setDark({(ActualTheme == ElementTheme.Dark ? "true" : "false")})", notify: false);
        };
    }

    public event Action? Changed;

    /// The current edit, as it should be stored: trimmed of the editor's own "<p></p>" when
    /// nothing was ever typed, so an empty editor saves an empty signature rather than one
    /// that contains an empty paragraph.
    public async Task<string> GetHtmlAsync()
    {
        if (!_ready) return _html;
        // The script result comes back JSON-encoded, so a string arrives quoted and escaped;
        // Deserialize unwraps it, and a JSON null becomes "".
        var json = await _web.CoreWebView2.ExecuteScriptAsync("getHtml()");
        var html = JsonSerializer.Deserialize<string>(json) ?? "";
        // For example, selecting everything and deleting it can leave "<p><br></p>", which is
        // stored as "".
        return html is "<p></p>" or "<br>" or "<p><br></p>" ? "" : html;
    }

    public void SetHtml(string html)
    {
        _html = html;
        // Serialize turns the HTML into a JavaScript string literal, so quotes and line breaks
        // reach setHtml as one argument; before the page is ready, only _html changes and the page
        // is later built from it.
        if (_ready) Exec($"setHtml({JsonSerializer.Serialize(html)})", notify: false);
    }

    private void Exec(string script, bool notify = true)
    {
        // Scripts sent too early are dropped, not queued.
        if (!_ready) return;
        // Not awaited: the command runs without the caller waiting for it.
        _web.CoreWebView2.ExecuteScriptAsync(notify ? script + ";notify()" : script);
    }

    private async Task AddLinkAsync()
    {
        var box = new TextBox { PlaceholderText = "https://", Header = "Web address" };
        AutomationProperties.SetAutomationId(box, "editor-link-url");
        var dialog = SettingsUi.Dialog("Add a link", box, "Add link", "Cancel", width: 380);
        if (await _ctx.ShowDialogAsync(dialog) != ContentDialogResult.Primary) return;
        var url = box.Text.Trim();
        if (url.Length == 0) return;
        if (!url.Contains("://", StringComparison.Ordinal) && !url.StartsWith("mailto:", StringComparison.OrdinalIgnoreCase))
            url = "https://" + url;
        // The dialog took focus, so restoreSel puts back the last selection inside the editor
        // before createLink wraps it.
        Exec($"restoreSel();document.execCommand('createLink', false, {JsonSerializer.Serialize(url)})", notify: true);
    }

    private async Task InitAsync()
    {
        // Loaded can fire again when the control is re-added, and this keeps the page from being
        // built twice.
        if (_ready || _web.CoreWebView2 is not null) return;
        try
        {
            // Assigned only by the first editor; later editors reuse the same task, even after it
            // has finished.
            _environment ??= CreateEnvironmentAsync();
            await _web.EnsureCoreWebView2Async(await _environment);

            var core = _web.CoreWebView2;
            // Dev tools are off; the default context menu stays.
            core.Settings.AreDevToolsEnabled = false;
            core.Settings.AreDefaultContextMenusEnabled = true;
            core.Settings.IsStatusBarEnabled = false;
            core.Settings.IsZoomControlEnabled = false;
            core.PermissionRequested += (_, e) => e.State = CoreWebView2PermissionState.Deny;
            // The one navigation this editor makes is its own page.
            core.NavigationStarting += (_, e) =>
            {
                // Only data: and about: URIs go through; a followed https link, for instance, is
                // cancelled.
                if (!e.Uri.StartsWith("data:", StringComparison.Ordinal) && !e.Uri.StartsWith("about:", StringComparison.Ordinal))
                    e.Cancel = true;
            };
            // Marking it handled without supplying a window means no window opens.
            core.NewWindowRequested += (_, e) => e.Handled = true;
            core.WebMessageReceived += (_, e) =>
            {
                var msg = e.TryGetWebMessageAsString();
                if (msg == "changed") Changed?.Invoke();
                else if (msg == "files") _ctx.Toast(FilesRefused);
                else if (msg == "ready") _ready = true;
            };

            var dark = ActualTheme == ElementTheme.Dark;
            // Set before navigating and matched to the page's dark background, so the view does
            // not flash white in dark theme.
            _web.DefaultBackgroundColor = dark ? Color.FromArgb(0xFF, 0x2B, 0x2B, 0x2B) : Colors.White;
            var ready = new TaskCompletionSource();
            // TrySetResult lets a second NavigationCompleted pass without throwing.
            core.NavigationCompleted += (_, _) => ready.TrySetResult();
            core.NavigateToString(Page(_html, _placeholder, dark));
            await ready.Task;
            _ready = true;
        }
        catch (Exception ex)
        {
            // No Evergreen runtime.
            Log.Info($"settings editor: WebView2 failed: {ex.Message}");
            // Replaces the whole content, toolbar included, with the error message.
            Content = SettingsUi.Info(
                "The editor can't start",
                "Postern needs the Microsoft Edge WebView2 Runtime. It comes with Windows 11; install it from microsoft.com/edge/webview2.",
                InfoBarSeverity.Error, false);
        }
    }

    /// One environment shared by every editor, with its browser data kept under the app's
    /// own directory.
    private static Task<CoreWebView2Environment> CreateEnvironmentAsync()
    {
        Directory.CreateDirectory(AppPaths.WebViewData);
        // Keep the engine from background networking, sync and SmartScreen lookups.
        var options = new CoreWebView2EnvironmentOptions
        {
            AdditionalBrowserArguments = "--disable-background-networking " +
                                         "--disable-sync " +
                                         "--disable-features=msSmartScreenProtection",
        };
        // A null browser folder selects the installed runtime, and the user data goes in the app's
        // own folder.
        return CoreWebView2Environment.CreateWithOptionsAsync(null, AppPaths.WebViewData, options).AsTask();
    }

    /// <summary>
    /// The starting HTML goes in as a JSON string literal and the placeholder is HTML-encoded for
    /// its attribute; the CSP allows only inline script and style, plus images from http, https and
    /// data URIs. The script records the selection whenever it sits inside the editor, so
    /// restoreSel can return it after the link dialog. refuse cancels a paste or drop that carries
    /// files but no text/html, so a picture copied from a web page still goes in. Dragover accepts
    /// files only so that drop fires and can refuse them, and link clicks are cancelled.
    /// </summary>
    private static string Page(string html, string placeholder, bool dark)
        => $$"""
            <!doctype html><html><head><meta charset="utf-8">
            <meta http-equiv="Content-Security-Policy" content="default-src 'none'; img-src https: http: data:; style-src 'unsafe-inline'; script-src 'unsafe-inline'">
            <style>
              html,body{margin:0;height:100%;font:14px/1.5 "Segoe UI Variable Text","Segoe UI",sans-serif}
              body{background:#fff;color:#1b1b1b}
              body.dark{background:#2b2b2b;color:#f3f3f3}
              #ed{min-height:100%;box-sizing:border-box;padding:10px 12px;outline:none}
              #ed:empty:before{content:attr(data-placeholder);color:#8a8a8a}
              a{color:#2f5fe8} body.dark a{color:#8fabff}
              img{max-width:100%}
              p{margin:0 0 .4em}
            </style></head>
            <body class="{{(dark ? "dark" : "")}}"><div id="ed" contenteditable="true" spellcheck="true" data-placeholder="{{System.Net.WebUtility.HtmlEncode(placeholder)}}"></div>
            <script>
              const ed = document.getElementById('ed');
              ed.innerHTML = {{JsonSerializer.Serialize(html)}};
              let sel = null;
              function notify(){ window.chrome.webview.postMessage('changed'); }
              function getHtml(){ return ed.innerHTML.trim(); }
              function setHtml(h){ ed.innerHTML = h; }
              function setDark(d){ document.body.classList.toggle('dark', d); }
              function restoreSel(){ ed.focus(); if (sel) { const s = getSelection(); s.removeAllRanges(); s.addRange(sel); } }
              document.addEventListener('selectionchange', () => { const s = getSelection(); if (s.rangeCount && ed.contains(s.anchorNode)) sel = s.getRangeAt(0).cloneRange(); });
              ed.addEventListener('input', notify);
              function refuse(e, data){ if (data && data.files && data.files.length && !Array.from(data.types).includes('text/html')) { e.preventDefault(); window.chrome.webview.postMessage('files'); } }
              ed.addEventListener('paste', e => refuse(e, e.clipboardData));
              document.addEventListener('drop', e => refuse(e, e.dataTransfer));
              document.addEventListener('dragover', e => { if (e.dataTransfer && Array.from(e.dataTransfer.types).includes('Files')) e.preventDefault(); });
              document.addEventListener('click', e => { if (e.target.closest('a')) e.preventDefault(); });
            </script></body></html>
            """;
}
