using System.Net;
using System.Text.Json.Nodes;
using Microsoft.Web.WebView2.Core;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Controls.Primitives;
using Microsoft.UI.Xaml.Input;
using Microsoft.UI.Xaml.Navigation;
using Postern.App.Services;
using Postern.Core.Api;
using Postern.Core.Commands;
using Postern.Core.Models;
using Windows.Storage.Pickers;

namespace Postern.App.Views;

/// <summary>
/// Postern's mail surface: a folder rail, a conversation list, and a reading pane.
/// </summary>
public sealed partial class MailPage : UserControl, ICommandContext
{
    async Task InitializeBodyAsync()
    {
        try
        {
            // ONE environment for the whole app, not one per page. The environment's
            // user data folder is the profile that backs Storage Access API and
            // IndexedDB; two environments pointed at the same folder contend on the
            // same files and throw "The profile filename or password is not valid"
            // (propagated as 0x8007054F), which killed the refresh.
            _bodyEnvironment ??= CreateBodyEnvironmentAsync();
            var env = await _bodyEnvironment;
            await Body.EnsureCoreWebView2Async(env);
            var core = Body.CoreWebView2!;
            var webSettings = core.Settings;
            webSettings.IsScriptEnabled = false;            // the sandbox blocks script too
            webSettings.AreDefaultScriptDialogsEnabled = false;
            webSettings.IsWebMessageEnabled = false;
            webSettings.AreDevToolsEnabled = false;
            webSettings.AreHostObjectsAllowed = false;
            webSettings.IsStatusBarEnabled = false;
            webSettings.IsGeneralAutofillEnabled = false;
            webSettings.IsPasswordAutosaveEnabled = false;
            webSettings.AreBrowserAcceleratorKeysEnabled = false;
            webSettings.IsSwipeNavigationEnabled = false;
            webSettings.IsZoomControlEnabled = true;        // Ctrl+wheel / pinch are how you read

            // The body is stored-only HTML, so the CSP the Bridge writes already allows
            // only the engine's images; this is the second wall.
            WebViewEnv.AllowOnlyEngine(core, env, () => _s.Api);

            // Only the page we loaded may navigate; links are the user's to open.
            core.NavigationStarting += OnBodyNavigationStarting;
            core.NewWindowRequested += (_, e) => { e.Handled = true; OpenExternal(e.Uri); };
            // Measure only once the document is in, from this event: a script run
            // the instant the host container shows can read a height before WebView2
            // has the content — and that wrong number is what shrunk the document and
            // sent the scrollbar's range negative ("The value must be between 0.0 and
            // 9007199254740989").
            core.NavigationCompleted += OnBodyNavigationCompleted;
            core.DownloadStarting += (_, e) => e.Cancel = true;
            core.PermissionRequested += (_, e) =>
                e.State = CoreWebView2PermissionState.Deny;
            core.ContextMenuRequested += (_, e) =>
            {
                // Keep copying and selecting — removing those would trap the reader in
                // the message. Everything else (Back, View source, Inspect) has no place.
                var keep = new HashSet<string>
                {
                    "copy", "selectAll", "copyLinkLocation", "copyImage", "copyImageLocation",
                };
                var items = e.MenuItems;
                // Walks backwards so RemoveAt never shifts an item that hasn't been checked yet; a
                // forward loop would skip the entry after each removal.
                for (var i = items.Count - 1; i >= 0; i--)
                {
                    if (!keep.Contains(items[i].Name))
                    {
                        items.RemoveAt(i);
                    }
                }
            };

            // Set only after every handler is attached, so nothing can be shown in the body before
            // the filter and navigation rules are in place.
            _bodyReady = true;
            Log.Info($"reading pane: WebView2 {env.BrowserVersionString} ready");
        }
        catch (Exception e)
        {
            // The failure is logged and the pane shows install guidance, but _bodyReady stays
            // false.
            Log.Info($"reading pane: WebView2 failed: {e.Message}");
            ShowBodyMessage("Postern needs the Microsoft Edge WebView2 Runtime to show "
                + "messages. It comes with Windows 11; install it from "
                + "microsoft.com/edge/webview2.");
        }
    }

    async Task LoadSplitsAsync()
    {
        var api = _s.Api;
        // Nothing is fetched until an Api is there, and the current split list stays as it was.
        if (api is null) { return; }
        try
        {
            var json = await api.GetJsonAsync("/api/v1/splits");
            var list = new List<(int Order, string Id, string Label)>();
            if (json?["splits"] is JsonArray arr)
            {
                foreach (var item in arr)
                {
                    // A split with no "enabled" field counts as enabled; only an explicit false
                    // drops it.
                    if (item is not JsonObject j || j["enabled"]?.GetValue<bool>() == false) { continue; }
                    var id = (string?)j["id"];
                    if (!string.IsNullOrEmpty(id))
                    {
                        // A missing sortOrder sorts as 0, and a missing name falls back to the id,
                        // so the tab never shows an empty label.
                        list.Add(((int?)j["sortOrder"] ?? 0, id, (string?)j["name"] ?? id));
                    }
                }
            }
            // OrderBy is stable, so splits with equal sortOrder keep the order the server sent.
            _splits = list.OrderBy(x => x.Order).Select(x => (x.Id, x.Label)).ToList();
            _splitsLoaded = true;
            Log.Info($"splits: {_splits.Count} enabled");
            // A split view that disappeared takes its list with it.
            var cur = _query.Split;
            // Only a selected split that is no longer in the enabled list clears the filter. When
            // nothing is selected the list isn't reloaded.
            if (cur is not null && _splits.All(s => s.Id != cur))
            {
                _query = _query with { Split = null };
                ReloadListAsync(keepSelection: false);
            }
            UpdateSplitTabs();
        }
        catch (PosternApiException e)
        {
            Log.Info($"splits: {e.Message}");
        }
    }

    async Task LoadSpecialAsync()
    {
        var api = _s.Api;
        if (api is null) { return; }
        // Both lists share one column, so the thread list is hidden while drafts or outbox show,
        // and the reader is cleared so it doesn't keep a message from the other list.
        ThreadList.Visibility = Visibility.Collapsed;
        SpecialList.Visibility = Visibility.Visible;
        ShowReaderEmpty();
        ListBusy.IsActive = true;
        try
        {
            var rows = new List<SpecialRow>();
            if (_query.View == "drafts")
            {
                var json = await api.GetJsonAsync("/api/v1/drafts");
                var drafts = json?["drafts"] as JsonArray ?? new JsonArray();
                // updatedAt is compared as a string, so newest-first is right only while the
                // server sends one fixed-width timestamp format.
                foreach (var d in drafts.OfType<JsonObject>().OrderByDescending(d => (string?)d["updatedAt"]))
                {
                    var to = Addresses(d["to"]);
                    rows.Add(new SpecialRow
                    {
                        Id = (string?)d["id"] ?? "",
                        Kind = "draft",
                        Json = d,
                        Glyph = "\uE70F",
                        Title = to.Length > 0 ? to : "(no recipients)",
                        Subtitle = (string?)d["subject"] is { Length: > 0 } s ? s : "(no subject)",
                        Error = Preview((string?)d["html"]),
                        Meta = DateTimeOffset.TryParse((string?)d["updatedAt"],
                                 System.Globalization.CultureInfo.InvariantCulture,
                                 System.Globalization.DateTimeStyles.None, out var u)
                             ? Ui.ShortDate(u) : "",
                    });
                }
                // The empty text is set on every load but shown only when rows is empty.
                SetEmpty("\uE70F", "No drafts", "Messages you start and don't send are kept here.");
            }
            else
            {
                var json = await api.GetJsonAsync("/api/v1/outbox");
                var items = json?["items"] as JsonArray ?? new JsonArray();
                // Failed items come first, since they need the user, and each group then runs by
                // sendAt. Sent and cancelled items are left out.
                foreach (var o in items.OfType<JsonObject>()
                             .Where(o => (string?)o["status"] is "scheduled" or "failed" or "sending")
                             .OrderBy(o => (string?)o["status"] == "failed" ? 0 : 1)
                             .ThenBy(o => (string?)o["sendAt"]))
                {
                    var failed = (string?)o["status"] == "failed";
                    var device = (string?)o["owner"] == "device";
                    // An unreadable or missing sendAt falls back to now, so the row still reads as
                    // a time and isn't dropped.
                    var when = DateTimeOffset.TryParse((string?)o["sendAt"],
                                  System.Globalization.CultureInfo.InvariantCulture,
                                  System.Globalization.DateTimeStyles.None, out var w)
                        ? w : DateTimeOffset.Now;
                    rows.Add(new SpecialRow
                    {
                        Id = (string?)o["id"] ?? "",
                        Kind = "outbox",
                        Json = o,
                        Glyph = failed ? "\uE783" : "\uE916",
                        Failed = failed,
                        Title = Addresses(o["to"]) is { Length: > 0 } t ? t : "(no recipients)",
                        Subtitle = (string?)o["subject"] is { Length: > 0 } su ? su : "(no subject)",
                        Meta = failed ? "Not sent"
                             : (string?)o["status"] == "sending" ? "Sending…"
                             : "Sends " + Presets.Describe(when.LocalDateTime, DateTime.Now),
                        Error = failed ? (string?)o["error"] ?? "It couldn't be sent."
                              : device
                                  ? "Sends from this device · Will be handed to your Hub when it's reachable" : "",
                    });
                }
                SetEmpty("\uE916", "Nothing scheduled", "Messages you send later wait here until it's time.");
            }

            SpecialList.ItemsSource = rows;
            // Visibility is set after ItemsSource so an empty list and its empty state appear
            // together.
            ListEmpty.Visibility = rows.Count == 0 ? Visibility.Visible : Visibility.Collapsed;
        }
        catch (PosternApiException e)
        {
            // On failure the old rows are dropped, so the error isn't shown beside a stale list.
            SpecialList.ItemsSource = null;
            SetEmpty("\uE783", "Couldn't load this list", e.Message);
            ListEmpty.Visibility = Visibility.Visible;
        }
        finally
        {
            // Runs on success and failure alike, so the spinner never stays on after an error.
            ListBusy.IsActive = false;
        }
    }
}
