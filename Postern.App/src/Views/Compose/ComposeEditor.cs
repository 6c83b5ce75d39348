/*
 * Hosts a rich-text message body inside a WebView2 control and connects it to the app in both
 * directions. The C# side builds one self-contained HTML page with its styles and scripts and
 * loads it with NavigateToString. It also blocks navigation, downloads, permissions and some
 * context menu entries. It then drives the page with short script calls through Run, which drops
 * every call until the readiness task has completed. The page answers by posting JSON strings, and
 * OnMessage turns each one into a public event according to its "t" field. Inline pictures are
 * image requests under ImageHost, and OnResourceRequested answers them from the _images cache or
 * from the loader given to the constructor.
 */
using System.Runtime.InteropServices.WindowsRuntime;
using System.Text.Json;
using System.Text.Json.Nodes;
using Microsoft.UI.Xaml.Automation;
using Microsoft.UI.Xaml.Controls;
using Microsoft.Web.WebView2.Core;
using Postern.App.Services;
using Postern.Core.Compose;
using Windows.Storage.Streams;

namespace Postern.App.Views.Compose;

/// <summary>
/// The message body editor: a WebView2 page with a contenteditable body that writes the HTML
/// TipTap's StarterKit would write, with markdown input rules, typed links and ;shortcut
/// templates. Inline pictures are served from memory under <see cref="ImageHost"/>.
/// </summary>
internal sealed class ComposeEditor : Grid
{
    /// <summary>Where inline pictures live inside the page.</summary>
    public const string ImageHost = "https://compose.postern.invalid/img/";

    /// <summary>
    /// This limit is written into the page script, so the page checks File.size itself. A file
    /// above 26,214,400 bytes is never read and only its name comes back in a "tooLarge" message. A
    /// file of exactly that size still passes.
    /// </summary>
    private const int MaxFileBytes = 25 * 1024 * 1024;
    private readonly WebView2 _web = new();
    /// <summary>
    /// Inline pictures, keyed by upload id, each with its MIME type. AddImage fills it before the
    /// page asks, and OnResourceRequested fills it on a miss from _loadImage. Once an id has
    /// loaded, later requests for it are served from here without calling the loader again. A
    /// repeated AddImage for the same id replaces the entry.
    /// </summary>
    private readonly Dictionary<string, (byte[] Data, string Type)> _images = new();
    /// <summary>
    /// Called with the id taken from the picture's address. A null result or empty bytes ends in a
    /// 404 for that picture.
    /// </summary>
    private readonly Func<string, Task<(byte[] Data, string Type)?>> _loadImage;
    /// <summary>
    /// Completed once the page has finished its first navigation, or given the exception when
    /// WebView2 can't start. IsReady, and through it every script call, depends on this task, and
    /// nothing resets it.
    /// </summary>
    private readonly TaskCompletionSource _ready = new();
    /// <summary>
    /// GetBodyAsync returns this while the page isn't ready, and InitAsync builds the page from it.
    /// SetBody keeps it current.
    /// </summary>
    private string _initialHtml = "<p></p>";
    /// <summary>
    /// The templates as a JSON array, which is also a valid JavaScript literal, so it is placed
    /// straight into the page source and into setTemplates calls. "[]" keeps both well formed
    /// before SetTemplates has run.
    /// </summary>
    private string _templatesJson = "[]";
    /// <summary>
    /// Only read when InitAsync builds the page. Later changes reach a loaded page through setDark.
    /// </summary>
    private bool _dark;
    /// <summary>
    /// Only read when InitAsync builds the page. Later changes reach a loaded page by assigning the
    /// page's own sendOnEnter variable.
    /// </summary>
    private bool _sendOnEnter;

    /// <summary><paramref name="loadImage"/> resolves a message's local id to its bytes.</summary>
    public ComposeEditor(Func<string, Task<(byte[] Data, string Type)?>> loadImage)
    {
        _loadImage = loadImage;
        // The automation id and name let UI automation and screen readers find the body control.
        // The page's contenteditable also carries its own role and label.
        AutomationProperties.SetAutomationId(_web, "ComposeBody");
        AutomationProperties.SetName(_web, "Message");
        // The page body is transparent, so this colour is what shows behind the text. It starts
        // light; InitAsync and SetDark repaint it.
        _web.DefaultBackgroundColor = Surface(false);
        Children.Add(_web);
    }


    /// <summary>
    /// Raised for each "changed" message. The page posts one after every input event and after each
    /// formatting, link, insert or template step it runs, so handlers run often while the user
    /// types.
    /// </summary>
    public event Action? Changed;
    /// <summary>
    /// Raised with the bold, italic, underline, strike, bulleted, numbered, quote and link states
    /// at the caret. The page sends at most one of these messages per animation frame.
    /// </summary>
    public event Action<FormatState>? StateChanged;
    /// <summary>
    /// Carries the id of the template whose ;shortcut text was just replaced by its HTML.
    /// </summary>
    public event Action<string>? TemplateApplied;
    /// <summary>An attachment arrived: dropped, pasted, or carrying an inline picture.</summary>
    public event Action<EditorFile>? FileAdded;
    /// <summary>
    /// Names a command. Key presses send "send", "escape", "attach", "link", "save" and "close".
    /// The page's buttons send "sigEdit", "sigRemove", "quoteToggle", "quoteEdit" and
    /// "quoteRemove". The page has already cancelled the default action of the key or click.
    /// </summary>
    public event Action<string>? Command;
    /// <summary>
    /// Carries the name of a file the page refused for exceeding MaxFileBytes. The name is empty
    /// when the message had none.
    /// </summary>
    public event Action<string>? FileTooLarge;

    /// <summary>The editor document is loaded. Until then every script call is dropped.</summary>
    public bool IsReady => _ready.Task.IsCompletedSuccessfully && _web.CoreWebView2 is not null;
    /// <summary>Completes once the document is loaded, or on WebView2's own failure.</summary>
    public Task WhenReady => _ready.Task;

    /// <summary>Remembers an inline picture so the page's https:// request can be served.</summary>
    public void AddImage(string uploadId, byte[] data, string type) => _images[uploadId] = (data, type);


    /// <summary>
    /// The steps run in order. The arguments are stored first, so GetBodyAsync and Page see them.
    /// The core is created next. Settings and handlers go in before the first navigation, so they
    /// apply to it. Only after NavigationCompleted is _ready completed, and from then on Run passes
    /// scripts through. Any exception on the way replaces the editor with an error bar and hands
    /// the exception to WhenReady.
    /// </summary>
    public async Task InitAsync(string html, bool dark, bool sendOnEnter)
    {
        _initialHtml = html;
        _dark = dark;
        _web.DefaultBackgroundColor = Surface(dark);
        _sendOnEnter = sendOnEnter;
        try
        {
            // Creating the core needs an environment first. If either await throws, control goes
            // to the catch below, whose message points to the WebView2 Runtime.
            var env = await WebViewEnv.GetAsync();
            await _web.EnsureCoreWebView2Async(env);
            var core = _web.CoreWebView2;

            var s = core.Settings;
            // Developer tools, browser accelerator keys, zoom, autofill, password saving, swipe
            // navigation and host objects are all turned off. With host objects off, posted web
            // messages are the page's only channel to the app. Key presses reach the page's own
            // keydown handler instead of browser features.
            s.AreDevToolsEnabled = false;
            // The native menu stays: spelling suggestions, cut, and paste come from it.
            s.AreDefaultContextMenusEnabled = true;
            s.AreBrowserAcceleratorKeysEnabled = false;
            s.IsStatusBarEnabled = false;
            s.IsZoomControlEnabled = false;
            s.IsGeneralAutofillEnabled = false;
            s.IsPasswordAutosaveEnabled = false;
            s.AreHostObjectsAllowed = false;
            s.IsSwipeNavigationEnabled = false;

            // Every permission the page asks for is denied, and the user is never prompted.
            core.PermissionRequested += (_, e) =>
                e.State = CoreWebView2PermissionState.Deny;

            core.NavigationStarting += (_, e) =>
            {
                // Only data: and about: addresses may load. Any other navigation, such as
                // following a link in the body, is cancelled, and the editor page stays in place.
                if (!e.Uri.StartsWith("data:", StringComparison.Ordinal) && !e.Uri.StartsWith("about:", StringComparison.Ordinal))
                    e.Cancel = true;
            };
            // The request is marked handled and no window is supplied, so no new window opens for
            // window.open or for links meant for a new window.
            core.NewWindowRequested += (_, e) => e.Handled = true;

            // A clipboard image arrives through paste, not through a download: anything the
            // page ever downloads is refused outright.
            core.DownloadStarting += (_, e) => e.Cancel = true;

            // Entries that would leave the editor or reveal its page are removed.
            core.ContextMenuRequested += (_, e) =>
            {
                var drop = new HashSet<string>
                {
                    "inspectElement",
                    "saveImageAs",
                    "openLinkInNewWindow",
                    "saveLinkAs",
                    "print",
                    "createQrCode",
                    "share",
                    "webCapture",
                    "readAloud",
                    "translate",
                    "back",
                    "forward",
                    "reload",
                    "saveAs",
                    "openImageInNewWindow",
                    "searchWebFor",
                    "visualSearch",
                };
                // The loop walks from the end, so RemoveAt only shifts entries that were already
                // checked; walking forward would skip the item after each one removed. Only the
                // top-level entries are checked, not submenus.
                for (var i = e.MenuItems.Count - 1; i >= 0; i--)
                    if (drop.Contains(e.MenuItems[i].Name))
                        e.MenuItems.RemoveAt(i);
            };

            // Picture requests to the image host are answered from memory by OnResourceRequested.
            core.AddWebResourceRequestedFilter(ImageHost + "*", CoreWebView2WebResourceContext.Image);
            // The handler is attached after the filter and before the navigation, so pictures in
            // the initial body are already covered.
            core.WebResourceRequested += OnResourceRequested;
            // Every message the page sends through its post() helper arrives here.
            core.WebMessageReceived += OnMessage;

            var loaded = new TaskCompletionSource();
            // Loading is awaited whether the navigation succeeded or not. TrySetResult makes any
            // later navigation's completion a no-op for this task.
            core.NavigationCompleted += (_, _) => loaded.TrySetResult();
            // The page is built with the current body, theme, Enter setting and templates, so it
            // starts in the right state without any script call. Run would drop such a call at
            // this point anyway.
            core.NavigateToString(Page(_initialHtml, _dark, _sendOnEnter, _templatesJson));
            await loaded.Task;
            // From here IsReady is true and Run passes scripts through.
            _ready.TrySetResult();
            // SetTemplates can run before the document exists; it only stores. Push what it has.
            Run("setTemplates(" + _templatesJson + ")");
        }
        catch (Exception e)
        {
            Log.Info("compose editor: WebView2 failed: " + e.Message);
            // The WebView2 is removed and the error bar takes its place, so the area still shows
            // something. IsReady stays false, and every later script call is dropped.
            Children.Clear();
            Children.Add(new InfoBar
            {
                IsOpen = true,
                IsClosable = false,
                Severity = InfoBarSeverity.Error,
                Title = "The editor can't start",
                Message =
                    "Postern needs the Microsoft Edge WebView2 Runtime. It comes with Windows 11; "
                    + "install it from microsoft.com/edge/webview2.",
            });
            // Callers awaiting WhenReady receive the exception.
            _ready.TrySetException(e);
        }
    }

    /// <summary>
    /// Answers one picture request. The method is async void, so it holds a deferral: WebView2
    /// waits for a response until deferral.Complete, which the finally always reaches. A failed
    /// lookup therefore ends in a 404 rather than a request that never finishes.
    /// </summary>
    private async void OnResourceRequested(
        CoreWebView2 sender,
        CoreWebView2WebResourceRequestedEventArgs e)
    {
        var uri = e.Request.Uri;
        if (!uri.StartsWith(ImageHost, StringComparison.Ordinal)) return;
        // The id is everything after the host prefix, so ImageHost + "a1b2" gives "a1b2".
        var id = uri[ImageHost.Length..];
        var deferral = e.GetDeferral();
        try
        {
            // On a cache miss the loader is asked, and a non-null result is cached and used. If
            // the loader returns null, img keeps its default value with null Data, which the
            // length check below turns into a 404, just like zero bytes.
            if (!_images.TryGetValue(id, out var img)
                && await _loadImage(id) is var stored && stored is { } s)
                _images[id] = img = s;
            if (img.Data is { Length: > 0 })
            {
                // The bytes are copied into an in-memory stream and rewound with Seek(0), because
                // the response reads from the stream's current position, which is at the end after
                // WriteAsync.
                var buf = new InMemoryRandomAccessStream();
                await buf.WriteAsync(img.Data.AsBuffer());
                buf.Seek(0);
                e.Response = sender.Environment.CreateWebResourceResponse(
                    buf, 200, "OK", "Content-Type: " + img.Type);
            }
            else
                e.Response = sender.Environment.CreateWebResourceResponse(null, 404, "Not found", "");
        }
        catch (Exception x)
        {
            // Failures in the loader or the stream are logged with the id and answered with a 404,
            // so the page shows a broken picture instead of waiting.
            Log.Info("compose editor: picture " + id + ": " + x.Message);
            e.Response = sender.Environment.CreateWebResourceResponse(null, 404, "Not found", "");
        }
        finally
        {
            deferral.Complete();
        }
    }


    /// <summary>
    /// Turns one posted message into an event. The page posts JSON.stringify of an object. Text
    /// that isn't JSON returns without an event, and JSON that isn't an object leaves m null, so no
    /// case matches.
    /// </summary>
    private void OnMessage(CoreWebView2 sender, CoreWebView2WebMessageReceivedEventArgs e)
    {
        JsonObject? m;
        // A flag reads as true only when the field is a JSON true. A missing field, null, a string
        // or a number all give false.
        bool B(string k) => m?[k] is JsonValue v && v.TryGetValue(out bool b) && b;
        try { m = JsonNode.Parse(e.TryGetWebMessageAsString()) as JsonObject; }
        catch (System.Text.Json.JsonException) { return; }

        // Dispatches on the message type in "t". An unknown or missing type does nothing.
        switch ((string?)m?["t"])
        {
            case "changed":
                Changed?.Invoke();
                break;
            case "cmd":
                // A missing "c" raises nothing.
                if ((string?)m!["c"] is { } cmd) Command?.Invoke(cmd);
                break;
            case "state":
                // The argument order follows the page's keys: b, i, u and s are the marks, ul and
                // ol the lists, bq a blockquote around the caret, and a a link around it.
                StateChanged?.Invoke(new FormatState(
                    B("b"), B("i"), B("u"), B("s"), B("ul"), B("ol"), B("bq"), B("a")));
                break;
            case "paste":
                // Pasted HTML is sanitised first; when nothing of it survives, the plain text
                // is turned into paragraphs instead.
                string pasted = PasteSanitizer.Sanitize((string?)m!["html"]);
                // For example, a paste whose HTML sanitises to "" but whose plain text is "Hi" is
                // inserted as DraftHtml.FromText("Hi"). If both are empty, nothing is inserted.
                // The page has already cancelled the browser's own paste and saved the selection,
                // and insertHtml restores that selection before inserting.
                if (pasted.Length == 0 && (string?)m["text"] is { Length: > 0 } t)
                    pasted = Postern.Core.Compose.DraftHtml.FromText(t);
                if (pasted.Length > 0) Run("insertHtml(" + J(pasted) + ")");
                break;
            case "file":
                try
                {
                    // The page sends the part of a data: URL after its first comma, which is the
                    // base64 payload. A missing "data" gives an empty array. Invalid base64 throws
                    // FormatException, which drops the file without any event.
                    var bytes = Convert.FromBase64String((string?)m!["data"] ?? "");
                    // Files come from a paste that has files but no HTML, or from a drop. The name
                    // and type fall back to defaults when they are empty. Inline is true only when
                    // the page marked the file, which it does for png, jpeg, gif, webp and bmp
                    // types.
                    var file = new EditorFile(
                        (string?)m["name"] is { Length: > 0 } n ? n : "picture.png",
                        (string?)m["mime"] is { Length: > 0 } mt ? mt : "application/octet-stream",
                        bytes,
                        B("inline"));
                    FileAdded?.Invoke(file);
                }
                catch (FormatException) { }
                break;
            case "template":
                // The page posts this after Tab or Enter replaced the ;shortcut with the
                // template's HTML. The id is the one SetTemplates sent.
                if ((string?)m!["id"] is { } tid) TemplateApplied?.Invoke(tid);
                break;
            case "tooLarge":
                FileTooLarge?.Invoke((string?)m!["name"] ?? "");
                break;
        }
    }


    /// <summary>The value as a JavaScript string literal, quotes and backslashes escaped.</summary>
    private static string J(string? s) => System.Text.Json.JsonSerializer.Serialize(s);

    /// <summary>
    /// Runs a script only on a loaded page, and does not wait for it; the result and its completion
    /// are discarded. Any call made before readiness, or after a failed start, does nothing.
    /// </summary>
    private void Run(string script)
    {
        if (IsReady) _ = _web.CoreWebView2.ExecuteScriptAsync(script);
    }

    /// <summary>
    /// The body as the page normalises it; an empty document comes back as &lt;p&gt;&lt;/p&gt;.
    /// Before the document is loaded, the HTML it was given.
    /// </summary>
    public async Task<string> GetBodyAsync()
    {
        // Before readiness, the stored HTML comes back as it was given, without the page's
        // normalising.
        if (!IsReady) return _initialHtml;
        // ExecuteScriptAsync returns the result JSON-encoded, so the string from getHtml arrives
        // as a quoted JSON literal and is decoded here; a JSON null becomes "". For example, a
        // body of "<div>Hi <b>x</b></div>" comes back as "<p>Hi <strong>x</strong></p>", and
        // "<ul><li>a</li></ul>" comes back as "<ul><li><p>a</p></li></ul><p></p>".
        var raw = await _web.CoreWebView2.ExecuteScriptAsync("getHtml()");
        var html = JsonSerializer.Deserialize<string>(raw) ?? "";
        // Every form of an empty body collapses to "<p></p>". getHtml returns "" when the body has
        // no text besides zero-width spaces and no picture, list, quote, rule, heading or code
        // block. Otherwise normalize works on a copy: it removes zero-width spaces, unwraps span
        // and font, renames b, i and strike or del to strong, em and s, and turns a div without
        // blocks into p. It also strips links down to href plus target and rel, wraps loose inline
        // runs in p, and appends an empty p when the last element isn't one.
        return html.Length == 0 || html is "<p></p>" or "<p><br></p>" or "<br>"
            ? "<p></p>"
            : html;
    }

    /// <summary>Replaces the document with the given HTML.</summary>
    public void SetBody(string html)
    {
        // Stored so GetBodyAsync returns it while the page isn't ready. On a loaded page, setHtml
        // replaces the body. A blank string or "<p></p>" leaves one paragraph holding a br, and
        // every empty paragraph gets a br.
        _initialHtml = html;
        Run("setHtml(" + J(html) + ")");
    }

    /// <summary>
    /// Set on the control itself, so the colour is already in place before the page paints and
    /// stays correct after SetDark.
    /// </summary>
    private static Windows.UI.Color Surface(bool dark) =>
        dark
            ? Windows.UI.Color.FromArgb(255, 44, 44, 44)
            : Windows.UI.Color.FromArgb(255, 255, 255, 255);

    public void SetDark(bool dark)
    {
        // _dark only feeds Page in InitAsync. A loaded page changes through setDark, which toggles
        // the body's dark class that every dark CSS rule depends on.
        _dark = dark;
        _web.DefaultBackgroundColor = Surface(dark);
        Run("setDark(" + (dark ? "true" : "false") + ")");
    }

    public void SetSendOnEnter(bool on)
    {
        // The page's keydown handler reads this variable on each key. When it is true, a plain
        // Enter in the body posts "send" instead of starting a new paragraph, unless Shift or Alt
        // is held or text is being composed. Ctrl+Enter posts "send" either way.
        _sendOnEnter = on;
        Run("sendOnEnter=" + (on ? "true" : "false"));
    }

    /// <summary>
    /// The signature is shown below the body after a dash, with edit and remove buttons. It lives
    /// outside the contenteditable, so getHtml never includes it. An empty string hides it.
    /// </summary>
    public void SetSignature(string html) => Run("setSig(" + J(html) + ")");

    /// <summary>
    /// The quoted text is set as textContent, so any markup in it shows as plain text. A null or
    /// empty text hides the whole quote block. shown opens the quote and switches the toggle's
    /// label and aria-expanded. canRemove shows or hides the Remove button. A null or empty status
    /// hides the status line.
    /// </summary>
    public void SetQuote(string text, bool shown, bool canRemove, string? status = null) =>
        Run($"setQuote({J(text)},{(shown ? "true" : "false")},{(canRemove ? "true" : "false")},{J(status)})");

    /// <summary>Document.prototype.execCommand. Refused until the document is loaded.</summary>
    public void Exec(string command, string? value = null) =>
        Run($"exec({J(command)},{J(value)})");

    /// <summary>Puts the mark on the selection, or takes it off where it is already on.</summary>
    public void Toggle(FormatPen pen) => Exec(pen switch
    {
        FormatPen.Strong => "bold",
        FormatPen.Em => "italic",
        FormatPen.Underline => "underline",
        _ => "strikeThrough",
    });

    /// <summary>Turns the selected paragraphs into a numbered or a bulleted list, or back.</summary>
    public void ToggleList(bool numbered) => Exec(numbered ? "insertOrderedList" : "insertUnorderedList");

    /// <summary>
    /// With the caret inside a blockquote, its children are moved out and the quote is removed;
    /// otherwise the current block becomes a blockquote. Either way the saved selection is restored
    /// first, so the command still acts on the body after focus has moved elsewhere.
    /// </summary>
    public void ToggleQuoteBlock() => Run("toggleQuote()");
    /// <summary>
    /// Removes inline formatting and links from the selection, and turns a heading or pre block
    /// around the caret back into a paragraph.
    /// </summary>
    public void ClearFormatting() => Run("clearFormat()");
    /// <summary>Inserts HTML at the caret or in place of the selection. Refused until the
    /// document is loaded.</summary>
    public void InsertHtml(string html) => Run("insertHtml(" + J(html) + ")");
    /// <summary>The saved templates the page's ;shortcut expansions read from it.</summary>
    public void SetTemplates(IReadOnlyList<Postern.Core.Compose.ComposeTemplate> templates)
    {
        // Each template goes to the page as id, name, shortcut and html. In the last 24 characters
        // before the caret, the page looks for ";word" at the start of the block or after
        // whitespace, where word has two or more letters, digits, underscores or hyphens. It
        // matches that word to a shortcut regardless of case. For example, with shortcut "SIG",
        // typing "Thanks ;sig" shows the hint, and Tab or Enter replaces the four characters
        // ";sig" with the template's HTML.
        var arr = new JsonArray(templates.Select(t => (JsonNode)new JsonObject
        {
            ["id"] = t.Id,
            ["name"] = t.Name,
            ["shortcut"] = t.Shortcut,
            // Applied as is when the user expands a ;shortcut.
            ["html"] = PasteSanitizer.Sanitize(t.Html),
        }).ToArray());
        // Stored so InitAsync can embed it in the page and push it again after load. On a page
        // that is already loaded, Run delivers it at once, and setTemplates also clears any
        // pending hint.
        _templatesJson = arr.ToJsonString();
        Run("setTemplates(" + _templatesJson + ")");
    }
    /// <summary>
    /// The HTML goes after the body's last child, not at the caret, and the caret then moves to the
    /// end of the body.
    /// </summary>
    public void AppendHtml(string html) => Run("appendHtml(" + J(html) + ")");
    /// <summary>An inline picture: <paramref name="uploadId"/> is served by OnResourceRequested.</summary>
    public void InsertImage(string uploadId, string alt) =>
        Run($"insertImage({J(ImageHost + uploadId)},{J(alt)})");

    /// <summary>Releases the page's renderer process. A failure here is logged and forgotten.</summary>
    public void Close()
    {
        try { _web.Close(); }
        catch (Exception e) { Log.Info("compose editor: close: " + e.Message); }
    }

    public void FocusText(bool end = false)
    {
        // Focus goes to the WebView2 control first, so keystrokes reach the page. Then focusStart
        // or focusEnd puts a collapsed caret at the start or end of the body and saves it as the
        // selection that later calls restore.
        _web.Focus(Microsoft.UI.Xaml.FocusState.Programmatic);
        Run(end ? "focusEnd()" : "focusStart()");
    }

    /// <summary>The selection and the address under the caret, for the link dialog.</summary>
    public async Task<(string Text, string Href)> LinkInfoAsync()
    {
        // Without a loaded page, both parts come back empty. linkInfo returns a JSON string that
        // ExecuteScriptAsync encodes once more, so the result is decoded twice: first to the
        // string, then parsed as an object. Text is the selected text, possibly empty. Href is the
        // link around the selection's anchor, or "" when there is none.
        if (!IsReady) return ("", "");
        var raw = await _web.CoreWebView2.ExecuteScriptAsync("linkInfo()");
        var j = JsonNode.Parse(JsonSerializer.Deserialize<string>(raw) ?? "{}");
        return ((string?)j?["text"] ?? "", (string?)j?["href"] ?? "");
    }

    /// <summary>
    /// With the caret inside a link, only its href changes and text is ignored. With no selection
    /// or a collapsed one, a new link is inserted that shows text, or href when text is empty.
    /// Otherwise the selected text becomes the link.
    /// </summary>
    public void SetLink(string href, string text) => Run($"setLink({J(href)},{J(text)})");

    /// <summary>
    /// A link around the caret is unwrapped and its text kept. Without one, the browser's unlink
    /// command acts on the selection.
    /// </summary>
    public void RemoveLink() => Run("removeLink()");

    /// <summary>Read once. A missing copy means typed links are not linkified; the page itself still works.</summary>
    private static readonly Lazy<string> Linkify = new(() =>
    {
        // Read from the app's Assets/Editor folder the first time a page is built. A missing or
        // unreadable file gives "", so the page's first script tag is empty, the global linkify is
        // undefined and autolink returns at once. Other exception types are not caught here.
        try
        {
            return System.IO.File.ReadAllText(System.IO.Path.Combine(
                AppContext.BaseDirectory, "Assets", "Editor", "linkify.min.js"));
        }
        catch (Exception e) when (e is System.IO.IOException or UnauthorizedAccessException)
        {
            Log.Info("compose editor: no linkify, links are not made while typing: " + e.Message);
            return "";
        }
    });

    private static string Page(string html, bool dark, bool sendOnEnter, string templatesJson) => $$"""
        <!doctype html><html><head><meta charset="utf-8">
        <meta http-equiv="Content-Security-Policy" content="default-src 'none'; img-src https: http: data:; style-src 'unsafe-inline'; script-src 'unsafe-inline'">
        <style>
          html,body{margin:0;min-height:100%;background:transparent;font:14px/1.55 "Segoe UI Variable Text","Segoe UI",sans-serif;color:#1b1b1b;color-scheme:light}
          body.dark{color:#f0f0f0;color-scheme:dark}
          #wrap{padding:14px 18px 28px;box-sizing:border-box;min-height:100vh}
          #ed{outline:none;min-height:96px;word-wrap:break-word;overflow-wrap:anywhere;caret-color:#2f5fe8}
          body.dark #ed{caret-color:#8fabff}
          #ed.empty:before{content:attr(data-placeholder);color:#8a8a8a;position:absolute;pointer-events:none}
          body.dark #ed.empty:before{color:#9a9a9a}
          p{margin:0} ul,ol{margin:.3em 0;padding-left:1.6em}
          h2{font-size:1.3em;line-height:1.3;font-weight:600;margin:.7em 0 .3em}
          h3{font-size:1.12em;line-height:1.35;font-weight:600;margin:.6em 0 .25em}
          #ed>h2:first-child,#ed>h3:first-child{margin-top:0}
          hr{border:0;border-top:1px solid #d0d0d0;margin:.9em 0} body.dark hr{border-top-color:#555}
          a{color:#2f5fe8} body.dark a{color:#8fabff}
          img{max-width:100%;height:auto}
          blockquote{margin:.3em 0 .3em .2em;padding-left:.9em;border-left:3px solid #c9c9c9}
          body.dark blockquote{border-left-color:#5a5a5a}
          pre,code{font-family:"Cascadia Mono",Consolas,monospace;font-size:13px}
          code{background:rgba(127,127,127,.14);border-radius:4px;padding:0 3px}
          pre{background:rgba(127,127,127,.12);border-radius:6px;padding:8px 10px;margin:.4em 0;white-space:pre-wrap}
          pre code{background:transparent;padding:0}
          .icon{font-family:"Segoe Fluent Icons","Segoe MDL2 Assets";font-size:12px}
          button{font:inherit;color:inherit;background:transparent;border:0;cursor:pointer}
          #sig{display:none;margin-top:18px;gap:10px;align-items:flex-start;color:#5f5f5f}
          body.dark #sig{color:#c2c2c2}
          #sig.on{display:flex}
          #sig .dash{opacity:.6;line-height:1.55}
          #sig .html{flex:1;min-width:0}
          #sig .html p{margin:0}
          .acts{display:flex;gap:2px;opacity:.55;transition:opacity .12s}
          #sig:hover .acts,.acts:focus-within{opacity:1}
          .acts button{width:28px;height:28px;border-radius:4px}
          .acts button:hover,.pill:hover{background:rgba(127,127,127,.16)}
          #quote{display:none;margin-top:18px}
          #quote.on{display:block}
          .pill{border:1px solid rgba(127,127,127,.42);border-radius:12px;padding:1px 12px 2px;font-size:12px;line-height:20px}
          .link{color:#2f5fe8;font-size:12px;padding:2px 6px;border-radius:4px} body.dark .link{color:#8fabff}
          .link:hover{text-decoration:underline}
          #qacts{display:none;margin-left:6px} #quote.open #qacts{display:inline}
          #qtext{display:none;white-space:pre-wrap;margin-top:10px;padding-left:12px;border-left:3px solid #d0d0d0;color:#5f5f5f;font-size:13px}
          body.dark #qtext{border-left-color:#555;color:#bdbdbd}
          #quote.open #qtext{display:block}
          #qstatus{font-size:12px;color:#8a8a8a;margin-top:18px;display:none} #qstatus.on{display:block}
          body.drop #wrap{outline:2px dashed #2f5fe8;outline-offset:-8px;border-radius:8px}
          button:focus-visible{outline:2px solid #2f5fe8;outline-offset:1px}
          #tplhint{display:none;position:fixed;right:12px;bottom:10px;align-items:center;gap:8px;padding:5px 6px 5px 10px;border-radius:6px;
            background:#1b1b1b;color:#fff;font-size:12.5px;box-shadow:0 4px 14px rgba(0,0,0,.22)}
          body.dark #tplhint{background:#f0f0f0;color:#1b1b1b}
          #tplhint.on{display:inline-flex}
          #tplhint kbd{font:11px/1 "Segoe UI",sans-serif;padding:3px 6px;border-radius:4px;background:rgba(255,255,255,.18)}
          body.dark #tplhint kbd{background:rgba(0,0,0,.12)}
        </style></head>
        <body class="{{(dark ? "dark" : "")}}"><div id="wrap">
          <div id="ed" contenteditable="true" spellcheck="true" role="textbox" aria-multiline="true" aria-label="Message body" data-placeholder="Write your message…"></div>
          <div id="sig" role="group" aria-label="Signature"><span class="dash">—</span><div class="html"></div>
            <span class="acts"><button id="sigEdit" class="icon" title="Edit the signature for this message" aria-label="Edit the signature for this message">&#xE70F;</button><button id="sigRemove" class="icon" title="Leave the signature off this message" aria-label="Leave the signature off this message">&#xE711;</button></span></div>
          <div id="qstatus" role="status"></div>
          <div id="quote"><button id="qtoggle" class="pill" aria-expanded="false">··· Show quoted text</button><span id="qacts"><button id="qedit" class="link">Edit quoted text</button><button id="qremove" class="link">Remove</button></span>
            <div id="qtext" tabindex="0" role="group" aria-label="Quoted text"></div></div>
        </div>
        <div id="tplhint" role="status"><span>Insert template <strong id="tplname"></strong></span><kbd>Tab</kbd></div>
        <script>{{Linkify.Value}}</script>
        <script>
          const ed = document.getElementById('ed');
          const post = o => window.chrome.webview.postMessage(JSON.stringify(o));
          const ZW = '\u200B';
          let sel = null, sendOnEnter = {{(sendOnEnter ? "true" : "false")}}, stateQueued = false, internalDrag = false;
          let templates = {{templatesJson}}, hit = null, hitAt = null, ruling = false;
          document.execCommand('defaultParagraphSeparator', false, 'p');
          function isEmpty(){ return ed.textContent.replace(/\u200B/g, '').trim() === '' && !ed.querySelector('img,li,blockquote,hr,h2,h3,pre'); }
          function mark(){ ed.classList.toggle('empty', isEmpty()); }
          function notify(){ mark(); post({t:'changed'}); }
          function getHtml(){ return isEmpty() ? '' : normalize(ed).trim(); }
          function setHtml(h){ ed.innerHTML = (h && h.trim() && h.trim() !== '<p></p>') ? h : '<p><br></p>'; ed.querySelectorAll('p:empty').forEach(p => p.appendChild(document.createElement('br'))); mark(); }
          function setDark(d){ document.body.classList.toggle('dark', d); }
          function setTemplates(list){ templates = list || []; clearHit(); }
          function saveSel(){ const s = getSelection(); if (s.rangeCount && ed.contains(s.anchorNode)) sel = s.getRangeAt(0).cloneRange(); }
          function restoreSel(){ ed.focus(); if (sel) { const s = getSelection(); s.removeAllRanges(); s.addRange(sel); } }
          function focusStart(){ ed.focus(); const r = document.createRange(); r.setStart(ed, 0); r.collapse(true); const s = getSelection(); s.removeAllRanges(); s.addRange(r); saveSel(); }
          function focusEnd(){ ed.focus(); const r = document.createRange(); r.selectNodeContents(ed); r.collapse(false); const s = getSelection(); s.removeAllRanges(); s.addRange(r); saveSel(); }
          function closest(tag){ const s = getSelection(); if (!s.rangeCount) return null; let n = s.anchorNode; if (n && n.nodeType === 3) n = n.parentNode; const el = n && n.closest ? n.closest(tag) : null; return el && ed.contains(el) ? el : null; }
          function exec(cmd, val){ restoreSel(); document.execCommand(cmd, false, val ?? null); saveSel(); notify(); queueState(); }
          function unwrap(el){ const p = el.parentNode; while (el.firstChild) p.insertBefore(el.firstChild, el); p.removeChild(el); }
          function toggleQuote(){ restoreSel(); const q = closest('blockquote'); if (q) unwrap(q); else document.execCommand('formatBlock', false, 'blockquote'); saveSel(); notify(); queueState(); }
          function toggleHeading(level){ restoreSel(); const h = closest('h' + level); document.execCommand('formatBlock', false, h ? 'p' : 'h' + level); saveSel(); notify(); queueState(); }
          function clearFormat(){ restoreSel(); document.execCommand('removeFormat'); document.execCommand('unlink'); const h = closest('h1,h2,h3,h4,h5,h6,pre'); if (h) document.execCommand('formatBlock', false, 'p'); saveSel(); notify(); queueState(); }
          function insertHtml(h){ restoreSel(); document.execCommand('insertHTML', false, h); saveSel(); notify(); }
          function appendHtml(h){ ed.insertAdjacentHTML('beforeend', h); focusEnd(); notify(); }
          function esc(s){ return String(s).replace(/&/g,'&amp;').replace(/"/g,'&quot;').replace(/</g,'&lt;').replace(/>/g,'&gt;'); }
          function insertImage(src, alt){ insertHtml('<img src="' + esc(src) + '" alt="' + esc(alt) + '">'); }
          function linkInfo(){ const a = closest('a'); const s = getSelection(); return JSON.stringify({ text: s.rangeCount ? s.toString() : '', href: a ? a.getAttribute('href') || '' : '' }); }
          function setLink(href, text){ restoreSel(); const a = closest('a'); const s = getSelection();
            if (a) { a.setAttribute('href', href); }
            else if (!s.rangeCount || s.isCollapsed) { document.execCommand('insertHTML', false, '<a href="' + esc(href) + '">' + esc(text || href) + '</a>'); }
            else document.execCommand('createLink', false, href);
            saveSel(); notify(); queueState(); }
          function removeLink(){ restoreSel(); const a = closest('a'); if (a) unwrap(a); else document.execCommand('unlink'); saveSel(); notify(); queueState(); }
          function setSig(h){ const s = document.getElementById('sig'); s.querySelector('.html').innerHTML = h || ''; s.classList.toggle('on', !!h); }
          function setQuote(text, shown, canRemove, status){ const q = document.getElementById('quote'), st = document.getElementById('qstatus');
            st.textContent = status || ''; st.classList.toggle('on', !!status);
            q.classList.toggle('on', !!text); q.classList.toggle('open', !!shown);
            document.getElementById('qtext').textContent = text || '';
            const t = document.getElementById('qtoggle'); t.textContent = shown ? '··· Hide quoted text' : '··· Show quoted text'; t.setAttribute('aria-expanded', shown ? 'true' : 'false');
            document.getElementById('qremove').style.display = canRemove ? '' : 'none'; }
          function queueState(){ if (stateQueued) return; stateQueued = true; requestAnimationFrame(() => { stateQueued = false;
            const q = c => { try { return document.queryCommandState(c); } catch { return false; } };
            post({t:'state', b:q('bold'), i:q('italic'), u:q('underline'), s:q('strikeThrough'), ul:q('insertUnorderedList'), ol:q('insertOrderedList'), bq:!!closest('blockquote'), a:!!closest('a')}); }); }

          // ── the HTML TipTap would write for the same text
          const BLOCK = /^(P|DIV|H[1-6]|UL|OL|LI|BLOCKQUOTE|PRE|HR|TABLE|THEAD|TBODY|TFOOT|TR|TD|TH)$/;
          const isBlock = n => n.nodeType === 1 && BLOCK.test(n.nodeName);
          function rename(el, tag){ const n = document.createElement(tag); for (const a of Array.from(el.attributes)) n.setAttribute(a.name, a.value); while (el.firstChild) n.appendChild(el.firstChild); el.replaceWith(n); return n; }
          function wrapRuns(el){
            let run = [];
            const flush = () => {
              if (!run.length) return;
              const blank = run.every(n => (n.nodeType === 3 && !n.data.replace(/\u200B/g, '').trim()) || n.nodeName === 'BR');
              if (blank && run.every(n => n.nodeType === 3)) run.forEach(n => n.remove());
              else { const p = document.createElement('p'); run[0].before(p); run.forEach(n => p.appendChild(n)); }
              run = [];
            };
            for (const n of Array.from(el.childNodes)) { if (isBlock(n)) flush(); else run.push(n); }
            flush();
          }
          function normalize(root){
            const c = root.cloneNode(true);
            const w = document.createTreeWalker(c, NodeFilter.SHOW_TEXT); const texts = []; while (w.nextNode()) texts.push(w.currentNode);
            texts.forEach(t => { if (t.data.indexOf(ZW) >= 0) { t.data = t.data.replace(/\u200B/g, ''); if (!t.data) t.remove(); } });
            c.querySelectorAll('span,font').forEach(unwrap);
            c.querySelectorAll('b').forEach(e => rename(e, 'strong'));
            c.querySelectorAll('i').forEach(e => rename(e, 'em'));
            c.querySelectorAll('strike,del').forEach(e => rename(e, 's'));
            c.querySelectorAll('div').forEach(d => { if (Array.from(d.childNodes).some(isBlock)) unwrap(d); else rename(d, 'p'); });
            c.querySelectorAll('a').forEach(a => { const href = a.getAttribute('href') || ''; for (const x of Array.from(a.attributes)) a.removeAttribute(x.name); a.setAttribute('target', '_blank'); a.setAttribute('rel', 'noopener noreferrer'); a.setAttribute('href', href); });
            wrapRuns(c);
            c.querySelectorAll('li,blockquote').forEach(wrapRuns);
            c.querySelectorAll('p').forEach(p => { if (p.childNodes.length === 1 && p.firstChild.nodeName === 'BR') p.firstChild.remove(); const last = p.lastChild; if (last && last.nodeName === 'BR' && p.childNodes.length > 1) last.remove(); });
            const lastEl = c.lastElementChild;
            if (lastEl && lastEl.nodeName !== 'P') c.appendChild(document.createElement('p'));
            return c.innerHTML;
          }

          // ── text around the caret
          function caretRange(){ const s = getSelection(); if (!s.rangeCount || !s.isCollapsed) return null; const r = s.getRangeAt(0); return ed.contains(r.startContainer) ? r : null; }
          function blockOf(n){ if (n.nodeType === 3) n = n.parentNode; while (n && n !== ed) { if (/^(P|DIV|H[1-6]|LI|PRE)$/.test(n.nodeName)) return n; n = n.parentNode; } return ed; }
          function offsetIn(block, node, off){ const r = document.createRange(); r.selectNodeContents(block); r.setEnd(node, off); return r.toString().length; }
          function textTo(block, off){ const r = document.createRange(); r.selectNodeContents(block); return r.toString().slice(0, off); }
          function pointAt(block, n){ const w = document.createTreeWalker(block, NodeFilter.SHOW_TEXT); let t, last = null; while ((t = w.nextNode())) { if (n <= t.data.length) return [t, n]; n -= t.data.length; last = t; } return last ? [last, last.data.length] : [block, 0]; }
          function select(block, a, b){ const r = document.createRange(); const p = pointAt(block, a), q = pointAt(block, b); r.setStart(p[0], p[1]); r.setEnd(q[0], q[1]); const s = getSelection(); s.removeAllRanges(); s.addRange(r); return r; }
          function caretTo(block, off){ const p = pointAt(block, off); const r = document.createRange(); r.setStart(p[0], p[1]); r.collapse(true); const s = getSelection(); s.removeAllRanges(); s.addRange(r); }
          function inCode(n){ if (n.nodeType === 3) n = n.parentNode; const c = n && n.closest ? n.closest('code,pre') : null; return !!c && ed.contains(c); }
          function after(el){ const nx = el.nextSibling; let t;
            if (nx && nx.nodeType === 3 && nx.data.length) t = nx; else { t = document.createTextNode(ZW); el.parentNode.insertBefore(t, nx); }
            const r = document.createRange(); r.setStart(t, t.data === ZW ? 1 : 0); r.collapse(true); const s = getSelection(); s.removeAllRanges(); s.addRange(r); }
          function scrub(){ const c = caretRange(); if (!c) return; const n = c.startContainer; if (n.nodeType !== 3 || n.data.indexOf(ZW) < 0 || n.data === ZW) return;
            const off = c.startOffset; const before = n.data.slice(0, off).split(ZW).length - 1; n.data = n.data.replace(/\u200B/g, '');
            const r = document.createRange(); r.setStart(n, Math.max(0, off - before)); r.collapse(true); const s = getSelection(); s.removeAllRanges(); s.addRange(r); }

          // ── markdown while typing (TipTap StarterKit input rules)
          function blockRules(block, t){
            const tag = block.nodeName, para = tag === 'P' || tag === 'DIV', head = tag === 'H2' || tag === 'H3';
            if (block === ed || block.closest('li')) return false;
            let m, run = null;
            if ((para || head) && /^\s*>\s$/.test(t)) run = () => document.execCommand('formatBlock', false, 'blockquote');
            else if (para && /^\s*([-+*])\s$/.test(t)) run = () => document.execCommand('insertUnorderedList');
            else if (para && (m = /^(\d+)\.\s$/.exec(t))) { const start = +m[1]; run = () => { document.execCommand('insertOrderedList'); const ol = closest('ol'); if (ol && start !== 1) ol.setAttribute('start', String(start)); }; }
            else if ((para || head) && /^(#{2,2})\s$/.test(t)) run = () => document.execCommand('formatBlock', false, 'h2');
            else if ((para || head) && /^(#{2,3})\s$/.test(t)) run = () => document.execCommand('formatBlock', false, 'h3');
            else if ((para || head) && (m = /^```([a-z]+)?[\s\n]$/.exec(t) || /^~~~([a-z]+)?[\s\n]$/.exec(t))) { const lang = m[1]; run = () => codeBlock(lang); }
            else if (para && /^(?:---|—-|___\s|\*\*\*\s)$/.test(t)) run = () => rule();
            if (!run) return false;
            select(block, 0, t.length);
            document.execCommand('delete');
            run();
            return true;
          }
          function trailing(el){ if (!el.nextElementSibling && el.parentNode === ed) { const p = document.createElement('p'); p.appendChild(document.createElement('br')); ed.appendChild(p); } }
          function codeBlock(lang){
            document.execCommand('formatBlock', false, 'pre');
            const pre = closest('pre'); if (!pre) return;
            const code = document.createElement('code'); if (lang) code.className = 'language-' + lang;
            while (pre.firstChild) code.appendChild(pre.firstChild);
            if (!code.firstChild) code.appendChild(document.createElement('br'));
            pre.appendChild(code); trailing(pre);
            const r = document.createRange(); r.setStart(code, 0); r.collapse(true); const s = getSelection(); s.removeAllRanges(); s.addRange(r);
          }
          function rule(){
            const c = caretRange(); if (!c) return; const block = blockOf(c.startContainer); if (block === ed) return;
            const hr = document.createElement('hr'); block.before(hr);
            if (!block.textContent.replace(/\u200B/g, '').length && !block.querySelector('br')) block.appendChild(document.createElement('br'));
            const r = document.createRange(); r.setStart(block, 0); r.collapse(true); const s = getSelection(); s.removeAllRanges(); s.addRange(r);
          }
          const MARKS = [
            [/(?:^|\s)(\*\*(?!\s+\*\*)((?:[^*]+))\*\*(?!\s+\*\*))$/, 'bold'],
            [/(?:^|\s)(__(?!\s+__)((?:[^_]+))__(?!\s+__))$/, 'bold'],
            [/(^|[^`])`([^`]+)`(?!`)$/, 'code'],
            [/(?:^|\s)(\*(?!\s+\*)((?:[^*]+))\*(?!\s+\*))$/, 'italic'],
            [/(?:^|\s)(_(?!\s+_)((?:[^_]+))_(?!\s+_))$/, 'italic'],
            [/(?:^|\s)(~~(?!\s+~~)((?:[^~]+))~~(?!\s+~~))$/, 'strikeThrough'],
          ];
          function markRules(block, t){
            for (const [re, kind] of MARKS) {
              const m = re.exec(t); if (!m) continue;
              const full = m[0], cap = m[m.length - 1]; if (!cap) continue;
              const from = t.length - full.length, lead = kind === 'code' ? m[1].length : full.search(/\S/);
              const textStart = from + full.indexOf(cap, lead), textEnd = textStart + cap.length;
              if (textEnd < t.length) { select(block, textEnd, t.length); document.execCommand('delete'); }
              if (textStart > from + lead) { select(block, from + lead, textStart); document.execCommand('delete'); }
              const a = from + lead, b = a + cap.length;
              select(block, a, b);
              if (kind === 'code') { document.execCommand('insertHTML', false, '<code>' + esc(cap) + '</code>' + ZW); }
              else {
                document.execCommand(kind);
                caretTo(block, b);
                // The mark stops here (TipTap removeStoredMark): what is typed next is plain again.
                if (document.queryCommandState(kind)) document.execCommand(kind);
              }
              return true;
            }
            return false;
          }

          // ── links while typing (TipTap autolink: linkifyjs, defaultProtocol https)
          const WS = /[\u0000-\u0020\u00A0\u1680\u180E\u2000-\u2029\u205F\u3000]/;
          function validStructure(tokens){ if (tokens.length === 1) return tokens[0].isLink; if (tokens.length === 3 && tokens[1].isLink) return ['()', '[]'].includes(tokens[0].value + tokens[2].value); return false; }
          function shouldAutoLink(url){
            const hasProtocol = /^[a-z][a-z0-9+.-]*:\/\//i.test(url), maybe = /^[a-z][a-z0-9+.-]*:/i.test(url);
            if (hasProtocol || (maybe && !url.includes('@'))) return true;
            const host = (url.includes('@') ? url.split('@').pop() : url).split(/[/?#:]/)[0];
            if (/^\d{1,3}(\.\d{1,3}){3}$/.test(host)) return false;
            return /\./.test(host);
          }
          function autolink(block, end){
            if (typeof linkify === 'undefined' || end <= 0) return false;
            const t = textTo(block, end);
            const words = t.split(WS).filter(Boolean); if (!words.length) return false;
            const word = words[words.length - 1];
            if (t.length - word.length !== t.lastIndexOf(word) || !t.endsWith(word)) return false;
            const at = t.length - word.length;
            const tokens = linkify.tokenize(word).map(x => x.toObject('https'));
            if (!validStructure(tokens)) return false;
            const keep = caretRange() ? caretRange().cloneRange() : null;
            let done = false;
            for (const l of tokens.filter(x => x.isLink)) {
              if (!l.value || !shouldAutoLink(l.value)) continue;
              const r = select(block, at + l.start, at + l.end);
              const anc = r.commonAncestorContainer.nodeType === 3 ? r.commonAncestorContainer.parentNode : r.commonAncestorContainer;
              if ((anc.closest && anc.closest('a,code,pre')) || r.cloneContents().querySelector('a,code')) continue;
              document.execCommand('createLink', false, l.href);
              const a = closest('a'); if (a) { a.setAttribute('target', '_blank'); a.setAttribute('rel', 'noopener noreferrer'); }
              done = true;
            }
            if (!done && keep) { const s = getSelection(); s.removeAllRanges(); s.addRange(keep); }
            return done;
          }

          // ── ;shortcut templates
          function clearHit(){ hit = null; hitAt = null; document.getElementById('tplhint').classList.remove('on'); }
          function findHit(){
            const c = caretRange(); if (!c || !templates.length) { clearHit(); return; }
            const block = blockOf(c.startContainer), off = offsetIn(block, c.startContainer, c.startOffset);
            const before = textTo(block, off).slice(-24);
            const m = /(?:^|\s);([\w-]{2,})$/.exec(before);
            const tpl = m ? templates.find(x => x.shortcut && x.shortcut.toLowerCase() === m[1].toLowerCase()) : null;
            if (!tpl) { clearHit(); return; }
            hit = tpl; hitAt = [c.startContainer, c.startOffset];
            document.getElementById('tplname').textContent = tpl.name;
            document.getElementById('tplhint').classList.add('on');
          }
          function applyHit(){
            const tpl = hit; clearHit();
            const c = caretRange(); if (!c || !tpl) return;
            const block = blockOf(c.startContainer), off = offsetIn(block, c.startContainer, c.startOffset);
            const len = (tpl.shortcut || '').length + 1;
            select(block, Math.max(0, off - len), off);
            document.execCommand('insertHTML', false, tpl.html);
            saveSel(); notify(); post({t:'template', id: tpl.id});
          }

          document.addEventListener('selectionchange', () => {
            saveSel(); if (document.activeElement === ed) queueState();
            if (hit) { const c = caretRange(); if (!c || !hitAt || c.startContainer !== hitAt[0] || c.startOffset !== hitAt[1]) clearHit(); }
          });
          ed.addEventListener('input', e => {
            if (ruling) return;
            ruling = true;
            try {
              if (!e.isComposing && e.inputType === 'insertText' && e.data) {
                const c = caretRange();
                if (c && !inCode(c.startContainer)) {
                  const block = blockOf(c.startContainer), off = offsetIn(block, c.startContainer, c.startOffset), t = textTo(block, off);
                  const applied = blockRules(block, t) || markRules(block, t);
                  if (!applied && WS.test(e.data.slice(-1)) && autolink(block, off - 1)) caretTo(block, off);
                }
              }
              scrub();
            } finally { ruling = false; }
            findHit();
            notify(); queueState();
          });
          document.addEventListener('keydown', e => {
            const mod = e.ctrlKey || e.metaKey, k = e.key.toLowerCase();
            const cmd = c => { e.preventDefault(); e.stopPropagation(); post({t:'cmd', c}); };
            if (mod && k === 'enter') return cmd('send');
            if (sendOnEnter && k === 'enter' && !mod && !e.shiftKey && !e.altKey && !e.isComposing && e.target === ed) return cmd('send');
            if (hit && e.target === ed && (k === 'tab' || k === 'enter') && !mod && !e.altKey) { e.preventDefault(); e.stopPropagation(); applyHit(); return; }
            if (k === 'escape') { if (hit) { clearHit(); } return cmd('escape'); }
            if (mod && e.altKey && (k === '2' || k === '3') && e.target === ed) { e.preventDefault(); toggleHeading(+k); return; }
            if (mod && e.shiftKey && k === 'a') return cmd('attach');
            if (mod && !e.shiftKey && k === 'k') return cmd('link');
            if (mod && k === 's') return cmd('save');
            if (mod && k === 'w') return cmd('close');
            if (mod && ['p','f','r','g','h','j','l','n','o','t','d','e','u'].includes(k) && !(k === 'u' && e.target === ed)) e.preventDefault();
            if (mod && !e.shiftKey && ['b','i','u'].includes(k) && e.target === ed) setTimeout(() => { notify(); queueState(); }, 0);
            if (k === 'enter' && !mod && e.target === ed && !e.isComposing) {
              const c = caretRange(); if (!c) return;
              if (inCode(c.startContainer) && closest('pre')) { e.preventDefault(); document.execCommand('insertLineBreak'); notify(); return; }
              const block = blockOf(c.startContainer), off = offsetIn(block, c.startContainer, c.startOffset);
              ruling = true;
              try { if (autolink(block, off)) { const a = closest('a'); if (a) after(a); else caretTo(block, off); } } finally { ruling = false; }
            }
          });
          function sendFiles(files, inline){
            for (const f of files) {
              if (f.size > {{MaxFileBytes}}) { post({t:'tooLarge', name:f.name}); continue; }
              const r = new FileReader();
              r.onload = () => { const s = String(r.result); post({t:'file', name:f.name, mime:f.type || 'application/octet-stream', data:s.slice(s.indexOf(',') + 1), inline: inline && /^image\/(png|jpe?g|gif|webp|bmp)$/i.test(f.type)}); };
              r.readAsDataURL(f);
            }
          }
          ed.addEventListener('paste', e => {
            const d = e.clipboardData; if (!d) return;
            const files = Array.from(d.files || []), types = Array.from(d.types || []);
            if (files.length && !types.includes('text/html')) { e.preventDefault(); saveSel(); sendFiles(files, true); return; }
            if (types.includes('text/html')) { e.preventDefault(); saveSel(); post({t:'paste', html:d.getData('text/html'), text:d.getData('text/plain')}); }
          });
          function placeCaret(e){ const r = document.caretRangeFromPoint(e.clientX, e.clientY); if (r && ed.contains(r.startContainer)) { const s = getSelection(); s.removeAllRanges(); s.addRange(r); } saveSel(); }
          document.addEventListener('dragstart', () => internalDrag = true);
          document.addEventListener('dragend', () => internalDrag = false);
          document.addEventListener('dragover', e => { if (e.dataTransfer && Array.from(e.dataTransfer.types).includes('Files')) { e.preventDefault(); e.dataTransfer.dropEffect = 'copy'; document.body.classList.add('drop'); } });
          document.addEventListener('dragleave', e => { if (!e.relatedTarget) document.body.classList.remove('drop'); });
          document.addEventListener('drop', e => {
            document.body.classList.remove('drop');
            const dt = e.dataTransfer; if (!dt) return;
            const files = Array.from(dt.files || []);
            if (files.length) { e.preventDefault(); placeCaret(e); sendFiles(files, true); return; }
            if (!internalDrag && Array.from(dt.types).includes('text/html')) { e.preventDefault(); placeCaret(e); post({t:'paste', html:dt.getData('text/html'), text:dt.getData('text/plain')}); }
          });
          document.addEventListener('click', e => { if (e.target.closest && e.target.closest('#ed a')) e.preventDefault(); });
          document.addEventListener('mousedown', e => { const t = e.target; if (t === document.documentElement || t === document.body || t.id === 'wrap') { e.preventDefault(); focusEnd(); } });
          const on = (id, c) => document.getElementById(id).addEventListener('click', e => { e.preventDefault(); post({t:'cmd', c}); });
          on('sigEdit', 'sigEdit'); on('sigRemove', 'sigRemove'); on('qtoggle', 'quoteToggle'); on('qedit', 'quoteEdit'); on('qremove', 'quoteRemove');
          setHtml({{J(html)}});
        </script></body></html>
        """;
}
