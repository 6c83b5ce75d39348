using System.Net.Http;
using System.Text.Json;
using System.Text.Json.Nodes;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Automation;
using Microsoft.UI.Xaml.Automation.Peers;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Input;
using Microsoft.UI.Xaml.Media;
using Postern.Core.Api;
using Postern.Core.Json;
using Postern.Core.Models;
using Postern.Core.Settings;
using Windows.System;

namespace Postern.App.Views.Settings;

/// <summary>
/// Connect a mailbox that isn't there yet. Pick a provider and type an address, and the rest appears
/// underneath it: the sign-ins the server offers, a box for the password, and the
/// servers behind it, filled in already.
/// </summary>
internal sealed class AddMailboxDialog
{
    /// <summary>Shown where a change needs the Hub and the Hub is away.</summary>
    public const string GoogleNeedsHub = "Connecting Google needs your Hub, which can't be reached right now";

    /// <summary>
    /// The order here is the order the dialog moves through. Email covers both the provider tiles
    /// and the address box; which one shows depends on whether _provider is null.
    /// </summary>
    enum Step { Email, Method, Password, Token, Device, Browser, Done }

    readonly SettingsContext _ctx;
    readonly ContentDialog _d;
    readonly ScrollViewer _host;

    Step _step = Step.Email;
    Discover? _disc;                       // what looking the address up found
    string? _provider;                     // the provider picked from the tiles
    string _email = "";
    string _password = "";
    string _token = "";
    string _displayName = "";
    string _username = "";
    string _sessionUrl = "";
    ServerCfg _imap = new("", 993, "tls");
    ServerCfg _smtp = new("", 587, "starttls");
    bool _busy;
    (string, string?, bool)? _err;
    bool _advanced;
    string? _deviceStatus;                 // the device-login page's last word
    (string FlowId, string Code, string Url, int Interval)? _flow;
    string? _doneId;
    Mailbox? _doneMailbox;                 // the mailbox answered back with, for when the live list doesn't have it yet
    /// <summary>
    /// Every poll loop takes a copy of this number when it starts and stops once the copy no longer
    /// matches. That is why GoTo, Reset, Done and closing the dialog all bump it.
    /// </summary>
    int _gen;                              // bumped each time the page is redone, so the poll from the last one stops
    Control? _focus;

    /// <param name="email">The address the form is started on, set when another feature opens it.</param>
    /// <param name="prefer">Which sign-in to go to first once the address is checked.</param>
    public static async Task ShowAsync(SettingsContext ctx, string? email = null, string? provider = null,
        string[]? prefer = null)
    {
        var d = new AddMailboxDialog(ctx);
        if (provider is not null) d._provider = provider;
        // An address that arrives without a provider is treated as Microsoft, so the email step
        // has a provider to render with.
        if (email is not null) { d._email = email; d._provider ??= "microsoft"; }
        d.Render();
        ctx.Session.NavigationChanged += d.OnNavigation;       // the sign-in page redirecting back
        // Discovery for an address handed in by the caller waits until the dialog has opened. Its
        // result then has a live dialog to render into.
        void Checked(ContentDialog _, ContentDialogOpenedEventArgs __)
        {
            if (email is not null) d.DiscoverAsync(email, prefer ?? []);
        }
        d._d.Opened += Checked;
        try { await ctx.ShowDialogAsync(d._d); }
        finally
        {
            ctx.Session.NavigationChanged -= d.OnNavigation;
            d._closed = true;
            d._gen++;
        }
    }

    AddMailboxDialog(SettingsContext ctx)
    {
        _ctx = ctx;
        _d = SettingsUi.Dialog("Add a mailbox", new StackPanel(), "", "Cancel", null, false, 460);
        _host = (ScrollViewer)_d.Content;
        AutomationProperties.SetAutomationId(_d, "add-mailbox-dialog");
        // PrimaryButtonClick closes the dialog by default. Each step's button but "Done"
        // advances the form, so the close is cancelled and handled here.
        _d.PrimaryButtonClick += (_, args) => { if (_step != Step.Done) { args.Cancel = true; Primary(); } };
        // Back never closes the dialog. Each step decides what Back means in Secondary.
        _d.SecondaryButtonClick += (_, args) => { args.Cancel = true; Secondary(); };
    }

    bool _closed;
    HashSet<string> _known = new();

    // Connecting one that needs the Hub can't work while the Hub is away, so the step says so
    // itself rather than leaving the button to fail at the Continue.
    bool HubOffline => _ctx.IsEngine && !_ctx.Session.HubOnline;

    bool IsAdmin => _ctx.IsAdmin;
    // ----- navigation ----------------------------------------------------

    void GoTo(Step step, Discover d)
    {
        _step = step;
        _disc = d;
        // Because the number is bumped before the new poll starts, the poll below is the only one
        // that can still pass its check.
        _gen++;                         // whatever was polling the last step stops here
        Render();
        // The poll loops are started without being awaited. Each one stops itself through _gen and
        // _closed.
        if (step == Step.Browser) PollBrowserAsync(_gen);
        if (step == Step.Device && _flow is { } flow) PollDeviceAsync(_gen, flow.FlowId, flow.Interval);
    }

    /// <summary>
    /// Reset goes back to the address step but keeps the provider, address, name and username, so
    /// Back doesn't make the user type them again. The secrets and the advanced flag are cleared.
    /// </summary>
    void Reset()
    {
        _step = Step.Email;
        _err = null;
        _password = "";
        _token = "";
        _busy = false;
        _advanced = false;
        _deviceStatus = null;
        _gen++;
        Render();
    }

    /// <summary>"Add another" after one is done: a fresh sheet, with nothing to go back to.</summary>
    void StartOver()
    {
        _provider = null;
        _email = "";
        _displayName = "";
        _username = "";
        Reset();
    }

    // ----- wiring -------------------------------------------------------

    void Primary()
    {
        switch (_step)
        {
            // Without a provider the email step shows only tiles, and the primary button has
            // nothing to act on.
            case Step.Email when _provider is not null:
                { var info = ProviderMarks.Info(_provider); DiscoverAsync(_email, info.Prefer); } break;
            case Step.Password when _disc is not null: SubmitPasswordAsync(_disc); break;
            case Step.Token when _disc is not null: SubmitTokenAsync(_disc); break;
            case Step.Browser when _disc is not null: ChooseAsync(_disc, "oauth"); break;
        }
    }

    void Secondary()
    {
        switch (_step)
        {
            // Back from the address to the choice of provider.
            case Step.Email:
                _err = null;
                _provider = null;
                Render();
                break;
            case Step.Method: Reset(); break;
            case Step.Done: StartOver(); break;
            default:
                // Back to the choice of sign-in when there was one to make; otherwise start over.
                if (_disc is { AuthMethods.Count: > 1 } disc) { _err = null; _busy = false; GoTo(Step.Method, disc); return; }
                Reset();
                break;
        }
    }

    // ----- discovery ----------------------------------------------------

    async Task DiscoverAsync(string address, string[] prefer)
    {
        // This guard blocks a second lookup from a double click or from Enter while one is still
        // running.
        if (_busy) return;
        var addr = address.Trim();
        if (!SettingsValidation.IsValidEmail(addr))
        {
            _err = ("Enter a full email address", "For example name@example.com.", false);
            Render();
            return;
        }
        _busy = true;
        _err = null;
        Render();
        try
        {
            var json = await _ctx.Api.SendJsonAsync(HttpMethod.Post, "/api/v1/mailboxes/discover",
                new JsonObject { ["email"] = addr });
            // The dialog may have closed while the request was out. Rendering into it after that
            // would touch a dialog that is gone.
            if (_closed) return;
            var d = Discover.Parse(json, addr);
            // The copies are edited in place by the server fields. Copying keeps the parsed
            // discovery result unchanged when the user types over a host or port.
            if (d.Imap is not null) _imap = d.Imap.Copy();   // offered servers, typed over when advanced is opened
            if (d.Smtp is not null) _smtp = d.Smtp.Copy();
            // Without a username hint the login name defaults to the full address.
            _username = d.UsernameHint ?? d.Email;
            _sessionUrl = d.JmapSessionUrl ?? "";
            // _busy is cleared before ChooseAsync runs, because ChooseAsync returns early while
            // _busy is set.
            _busy = false;
            // The caller's preferences are tried in order, and the first one the server actually
            // offers wins. For example, prefer ["oauth_device","oauth"] against offered
            // ["oauth","password"] picks "oauth".
            if (prefer.FirstOrDefault(d.AuthMethods.Contains) is { } method)
                await ChooseAsync(d, method);
            else if (d.AuthMethods.Count == 1)
                await ChooseAsync(d, d.AuthMethods[0]);
            else
                GoTo(Step.Method, d);
        }
        catch (Exception e)
        {
            if (_closed) return;
            _busy = false;

            // Discovery asks the Hub, and a Hub that isn't there can't say. Fall back to
            // entering the server settings by hand.
            if (_ctx.IsEngine && SettingsText.IsHubUnreachable(e))
            {
                OfflineManual(addr);
                return;
            }
            _err = ErrText(e);
            Render();
        }
    }

    /// <summary>
    /// What discovery couldn't do because the Hub isn't available. Connecting Google needs the Hub,
    /// so that's said as it is. Anything else gets the usual server names for the address's domain,
    /// shown so they can be checked and corrected before connecting with a password.
    /// </summary>
    void OfflineManual(string address)
    {
        var domain = address[(address.LastIndexOf('@') + 1)..].ToLowerInvariant();

        // Google mailboxes are only offered the Hub sign-in here, so no password form is built for
        // them.
        if (domain is "gmail.com" or "googlemail.com")
        {
            _err = ("Your Hub can't be reached", "Connecting Google needs your Hub, which can't be reached right now.", false);
            Render();
            return;
        }

        // A guess at the usual server names, with the server settings opened so they can be corrected.
        var guess = $"imap.{domain}";
        _imap = new ServerCfg(guess, 993, "tls");
        _smtp = new ServerCfg($"smtp.{domain}", 587, "starttls");
        _username = address;
        // The server settings open already expanded, because these host names are guesses and not
        // discovered values.
        _advanced = true;
        // This Discover is made up on the spot and offers only "password". Back from the password
        // step therefore always starts over.
        GoTo(Step.Password, new Discover(address, "imap", domain, ["password"], null, null, null, null, null,
            "Your Hub can't be reached, so the server settings couldn't be looked up. Check them below. " +
            "This device connects to the mail server itself and passes the sign-in on to your Hub later."));
    }

    async Task ChooseAsync(Discover d, string m)
    {
        _err = null;
        // Password and token need no request, so they switch steps before the busy check and
        // regardless of the Hub.
        if (m == "password") { GoTo(Step.Password, d); return; }
        if (m == "token") { GoTo(Step.Token, d); return; }
        if (m == "oauth" && HubOffline)
        {
            _err = ("Your Hub can't be reached", "Connecting Google needs your Hub, which can't be reached right now.", false);
            Render();
            return;
        }
        // Only the oauth requests below are guarded against running twice at once.
        if (_busy) return;
        _busy = true;
        Render();
        try
        {
            if (m == "oauth")
            {
                var json = await _ctx.Api.SendJsonAsync(HttpMethod.Post, "/api/v1/mailboxes/oauth/start",
                    new JsonObject
                    {
                        ["provider"] = d.Provider == "microsoft" ? "microsoft" : "gmail",
                        ["loginHint"] = d.Email,
                        ["returnTo"] = "/settings/mailboxes",
                    });
                if (_closed) return;
                // The ids are taken before the browser opens. FindAdded then counts as new only
                // mailboxes that weren't here yet, so an older mailbox with the same address isn't
                // mistaken for the new one.
                _known = _ctx.State.Mailboxes.Select(x => x.Id).ToHashSet();
                _busy = false;
                // The step is shown and its poll started before the browser takes focus. A sign-in
                // that finishes quickly is then still picked up.
                GoTo(Step.Browser, d);
                if (ServerCfg.Str(json as JsonObject, "authUrl") is { Length: > 0 } url) _ctx.OpenUrl(url);
            }
            else if (m == "oauth_device")
            {
                var json = await _ctx.Api.SendJsonAsync(HttpMethod.Post, "/api/v1/mailboxes/oauth/device/start",
                    new JsonObject { ["provider"] = "microsoft", ["loginHint"] = d.Email }) as JsonObject;
                if (_closed) return;
                // A missing verification address falls back to Microsoft's device login page, and
                // a missing or non-integer interval falls back to 5 seconds.
                _flow = (ServerCfg.Str(json, "flowId") ?? "",
                    ServerCfg.Str(json, "userCode") ?? "",
                    ServerCfg.Str(json, "verificationUri") ?? "https://microsoft.com/devicelogin",
                    json?["interval"] is JsonValue v && v.TryGetValue<int>(out var n) ? n : 5);
                _deviceStatus = null;
                _busy = false;
                GoTo(Step.Device, d);
            }
            else
            {
                // A method we don't know how to do: leave the step rather than pretend to sign in.
                _busy = false;
                // The step stays where it was, and the spinner is cleared.
                Render();
            }
        }
        catch (Exception e)
        {
            if (_closed) return;
            _busy = false;
            _err = ErrText(e);
            Render();
        }
    }

    /// <summary>The mailbox that wasn't there before, with this address.</summary>
    static Mailbox? FindAdded(IEnumerable<Mailbox> list, string email, HashSet<string> known) =>
        list.FirstOrDefault(mb => !known.Contains(mb.Id) && string.Equals(mb.Email, email, StringComparison.OrdinalIgnoreCase));

    async Task PollBrowserAsync(int gen)
    {
        // Errors while listing are ignored and the loop goes on every 3 seconds. It ends only when
        // the mailbox turns up, the step changes or the dialog closes.
        while (!_closed && gen == _gen)     // the dialog or this step has gone
        {
            await Task.Delay(3000);
            // _disc is checked here as well, because the step could have changed during the delay.
            if (_closed || gen != _gen || _disc is null) return;
            try
            {
                var list = await _ctx.Api.GetMailboxesAsync();
                if (_closed || gen != _gen) return;
                if (FindAdded(list, _disc.Email, _known) is { } mb) { Done(mb); return; }
            }
            catch (Exception) { }
        }
    }

    async Task PollDeviceAsync(int gen, string flowId, int interval)
    {
        // The poll interval is never shorter than 2 seconds. An interval of 5 waits 5000 ms
        // between polls, and an interval of 0 or a negative one waits 2000 ms.
        var wait = Math.Max(2, interval) * 1000;
        // Pending or unknown statuses, a "complete" with no usable mailbox, and failed requests
        // all keep the loop polling. Only a change of _gen, closing the dialog, or a final status
        // ends it.
        while (true)
        {
            await Task.Delay(wait);
            if (_closed || gen != _gen) return;
            try
            {
                var json = await _ctx.Api.GetJsonAsync("/api/v1/mailboxes/oauth/device/" + Uri.EscapeDataString(flowId))
                    as JsonObject;
                if (_closed || gen != _gen) return;
                switch (ServerCfg.Str(json, "status"))
                {
                    case "complete":
                        if (json?["mailbox"] is JsonObject mbJson
                            && JsonSerializer.Deserialize(mbJson, PosternJsonContext.Default.Mailbox) is { } mb)
                        { Done(mb); return; }
                        break;
                    case "expired":
                        // Expired and error stop polling but leave the step in place. The message
                        // is shown where the spinner was, and Back is the way out.
                        _deviceStatus = "The code expired. Start again to get a new one.";
                        Render();
                        return;
                    case "error":
                        _deviceStatus = SettingsText.Readable(ServerCfg.Str(json, "message"))
                            ?? "Microsoft didn't allow access. Start again to get a new code.";
                        Render();
                        return;
                }
            }
            catch (Exception) { }
        }
    }

    /// <summary>
    /// This is raised when the app navigates, for example when the sign-in page redirects back. The
    /// live list may then already hold the new mailbox, even before the 3-second poll runs.
    /// </summary>
    void OnNavigation()
    {
        if (_closed) return;
        if (_step == Step.Browser && _disc is not null
            && FindAdded(_ctx.State.Mailboxes, _disc.Email, _known) is { } mb)
            Done(mb);
        else if (_step == Step.Done)
            Render();        // the mailbox's progress may have moved on
    }

    /// <summary>
    /// Done clears the secrets from memory and bumps _gen, which stops any browser or device poll
    /// still running.
    /// </summary>
    void Done(Mailbox mb)
    {
        _doneId = mb.Id;
        _doneMailbox = mb;
        _busy = false;
        _err = null;
        _password = "";
        _token = "";
        _step = Step.Done;
        _gen++;
        Render();
    }

    // ----- submitting ---------------------------------------------------

    Task SubmitPasswordAsync(Discover d)
    {
        var body = new JsonObject
        {
            ["kind"] = "password",
            ["email"] = d.Email,
            ["password"] = _password,
            ["imap"] = _imap.ToJson(),
            ["smtp"] = _smtp.ToJson(),
        };
        // An empty or blank name or username is left out of the body, not sent as empty text.
        if (_displayName.Trim().Length > 0) body["displayName"] = _displayName.Trim();
        if (_username.Trim().Length > 0) body["username"] = _username.Trim();
        // A mail server that didn't answer opens the server settings with the failure rather than
        // leaving them behind a collapsed disclosure.
        return AddAsync(body, d.Email, _ => { if (_ is PosternApiException { Code: "provider_error" }) _advanced = true; });
    }

    Task SubmitTokenAsync(Discover d)
    {
        var body = new JsonObject
        {
            ["kind"] = "jmap",
            ["email"] = d.Email,
            ["sessionUrl"] = _sessionUrl.Trim(),
            ["token"] = _token.Trim(),
        };
        if (_displayName.Trim().Length > 0) body["displayName"] = _displayName.Trim();
        return AddAsync(body, d.Email);
    }

    async Task AddAsync(JsonObject body, string email, Action<Exception>? onError = null)
    {
        if (_busy) return;
        _busy = true;
        _err = null;
        Render();
        // These ids are taken before the request is sent. Any mailbox with this address that shows
        // up afterwards therefore counts as the one just added.
        var known = _ctx.State.Mailboxes.Select(m => m.Id).ToHashSet();
        try
        {
            var json = await _ctx.Api.SendJsonAsync(HttpMethod.Post, "/api/v1/mailboxes", body);
            if (_closed) return;
            var mb = json is JsonObject o
                ? JsonSerializer.Deserialize(o, PosternJsonContext.Default.Mailbox)
                : null;
            if (mb is not null) { Done(mb); return; }
            // An empty answer should not happen, but the mailbox may exist even if the
            // reply did not come back as a mailbox.
            if (await WaitForMailboxAsync(email, known, TimeSpan.FromSeconds(20)) is { } added) { Done(added); return; }
            _busy = false;
            Render();
        }
        catch (Exception e)
        {
            if (_closed) return;
            // A call that timed out didn't come back with an answer, but the mailbox may already be
            // on the Hub's list, so look for it for a minute before giving up.
            var found = SettingsKit.IsTimeout(e) ? await WaitForMailboxAsync(email, known, TimeSpan.FromSeconds(60)) : null;
            if (found is { } hit) { Done(hit); return; }
            // The dialog can close while the search is waiting.
            if (_closed) return;
            _busy = false;
            _err = SettingsKit.IsTimeout(e)
                ? ("That didn't work", "That took too long. Check your connection and try again.", false)
                : ErrText(e);
            onError?.Invoke(e);
            Render();
        }
    }

    /// <summary>
    /// When the answer didn't say. The account appears on the live list once the server has added it,
    /// which isn't always by the time the call comes back, so both the live list and the server's list
    /// are checked until <paramref name="howLong"/> has passed.
    /// </summary>
    async Task<Mailbox?> WaitForMailboxAsync(string email, HashSet<string> known, TimeSpan howLong)
    {
        var until = DateTime.UtcNow + howLong;
        // Each pass checks the live list first, at no cost, and then asks the server. The passes
        // are 3 seconds apart, so 20 seconds gives about 7 passes. A failed request only skips
        // that pass.
        while (!_closed && DateTime.UtcNow < until)
        {
            if (FindAdded(_ctx.State.Mailboxes, email, known) is { } mb) return mb;
            try
            {
                var list = await _ctx.Api.GetMailboxesAsync();
                if (FindAdded(list, email, known) is { } added) return added;
            }
            catch (Exception) { }
            await Task.Delay(3000);
        }
        return null;
    }

    (string, string?, bool) ErrText(Exception e)
    {
        // The bool in the result asks for the "Open provider settings" button. It is only true for
        // admins when sign-in isn't set up on the Hub.
        if (SettingsText.IsHubUnreachable(e))
            return ("Your Hub can't be reached", "This step needs your Hub. Mail keeps working on this device. Try again once it's back.", false);
        if (e is PosternApiException { Code: "auth_failed" } a)
            return ("The sign-in was rejected", SettingsText.Readable(a.Message) ?? "Check the password. Many providers need an app password when two-step verification is on.", false);
        if (e is PosternApiException { Code: "provider_error" } b)
            return ("The mail server didn't answer", SettingsText.Readable(b.Message) ?? "Check the server settings below and try again.", false);
        if (e is PosternApiException { Code: "not_configured" })
            return ("This way of signing in isn't set up on your Hub",
                IsAdmin
                    ? "Add the Google or Microsoft app details in Settings → Admin, then try again."
                    : "Ask the admin of your Hub to set it up, or use an app password instead.", IsAdmin);
        return ("That didn't work", SettingsText.ErrorText(e), false);
    }

    static string MethodLabel(Discover d, string m)
    {
        // Microsoft's own sign-in named for it; the code is named apart when both are offered.
        if (d.Provider == "microsoft")
        {
            if (m == "oauth") return "Sign in with Microsoft";
            if (m == "oauth_device" && d.AuthMethods.Contains("oauth")) return "Sign in with Microsoft using a code";
        }
        return m switch
        {
            "oauth" => "Sign in with Google",
            "oauth_device" => "Sign in with Microsoft",
            "password" => "Use a password",
            "token" => "Use an API token",
            _ => m,
        };
    }

    // ----- rendering ----------------------------------------------------

    void Render()
    {
        // Polls and the navigation handler can call this after the dialog has closed.
        if (_closed) return;
        var info = _provider is null ? null : ProviderMarks.Info(_provider);
        _d.Title = _step switch
        {
            Step.Email when info is not null && _provider != "other" => "Connect " + info.Name,
            Step.Email => "Add a mailbox",
            Step.Done => "Mailbox added",
            _ => "Connect " + _disc?.ProviderLabel,
        };
        // Each render builds a completely new tree, so focus has to be set again every time.
        _focus = null;     // the step records it while it renders, and the loader at the bottom moves it
        var root = new StackPanel { Spacing = 14 };
        if (_step == Step.Email && _provider is null)
            root.Children.Add(SettingsUi.Text("Where does your mail live? You can add more mailboxes later.", "BodyTextBlockStyle", true));
        if (_err is { } err)
        {
            var (title, body, showAdmin) = err;
            Button? action = null;
            if (showAdmin)
            {
                action = new Button { Content = "Open provider settings" };
                AutomationProperties.SetAutomationId(action, "add-mailbox-open-admin");
                action.Click += (_, _) => { _d.Hide(); _ctx.Navigate("admin"); };
            }
            root.Children.Add(SettingsUi.Info(title + ".", body, InfoBarSeverity.Error, false,
                "add-mailbox-error", action));
        }
        switch (_step)
        {
            case Step.Email when _provider is null:
                // Choosing a tile only re-renders. No lookup starts until an address is entered.
                root.Children.Add(ProviderMarks.Tiles(p => { _err = null; _provider = p; Render(); }));
                break;
            case Step.Email:
                RenderEmail(root, info!);
                break;
            case Step.Method: RenderMethods(root, _disc!); break;
            case Step.Device: RenderDevice(root); break;
            case Step.Browser: RenderBrowser(root, _disc!); break;
            case Step.Password: RenderPassword(root, _disc!); break;
            case Step.Token: RenderToken(root, _disc!); break;
            case Step.Done: RenderDone(root); break;
        }
        _host.Content = root;
        UpdateButtons();
        // Focus waits for Loaded because the new element isn't in the visual tree yet when Render
        // returns.
        if (_focus is { } f) f.Loaded += (_, _) => f.Focus(FocusState.Programmatic);
    }

    void UpdateButtons()
    {
        string primary = "", second = "Back", close = "Cancel";
        bool primaryEnabled = !_busy;
        switch (_step)
        {
            case Step.Email:
                // Google and Microsoft have their own button in the form itself.
                if (_provider is null) { second = ""; break; }   // no Back off the start
                // Google and Microsoft get no primary button, because their branded button in the
                // form does the same job.
                if (_provider is not "google" and not "microsoft")
                {
                    primary = "Continue";
                    primaryEnabled = !_busy && _email.Trim().Length > 0;
                }
                break;
            case Step.Browser:
                primary = "Open the sign-in page again";
                primaryEnabled = !_busy && !HubOffline;
                break;
            case Step.Password: primary = _busy ? "Checking the connection…" : "Connect"; primaryEnabled = !_busy && _password.Length > 0; break;
            case Step.Token: primary = "Connect"; primaryEnabled = !_busy && _token.Trim().Length > 0; break;
            case Step.Done: primary = "Done"; second = "Add another"; close = ""; break; // Close sits on primary
        }
        _d.PrimaryButtonText = primary;
        _d.SecondaryButtonText = second;
        _d.CloseButtonText = close;
        _d.IsPrimaryButtonEnabled = primaryEnabled;
        // Back stays enabled while busy on the device and browser steps. Those steps wait on the
        // user indefinitely, and Back is the way to leave them.
        _d.IsSecondaryButtonEnabled = !_busy || _step is Step.Device or Step.Browser;
        // With no primary button there's no default button, so Enter doesn't go to a button that
        // is hidden.
        _d.DefaultButton = primary.Length > 0 ? ContentDialogButton.Primary : ContentDialogButton.None;
    }

    /// <summary>Pressing Enter in a box does what its step's button does.</summary>
    T Enter<T>(T box, Action onEnter) where T : UIElement
    {
        box.KeyDown += (_, e) =>
        {
            if (e.Key != VirtualKey.Enter) return;
            // The key is marked handled so the dialog doesn't also treat Enter as its default
            // button.
            e.Handled = true;
            onEnter();
        };
        return box;
    }

    // ----- pieces -------------------------------------------------------

    /// <summary>
    /// What's asked for once a provider is chosen: one box for the address, and for Google
    /// and Microsoft a button with the provider's own name on it.
    /// </summary>
    void RenderEmail(StackPanel root, ProviderInfo info)
    {
        var heading = SettingsUi.HStack(8, ProviderMarks.Mark(info.Id, 16), SettingsUi.Text(info.Field, "BodyStrongTextBlockStyle", true));
        var box = new TextBox
        {
            Text = _email, PlaceholderText = info.Placeholder,
            InputScope = Scope(InputScopeNameValue.EmailSmtpAddress), IsSpellCheckEnabled = false,
        };
        AutomationProperties.SetName(box, info.Field);
        AutomationProperties.SetAutomationId(box, "add-mailbox-email");
        root.Children.Add(SettingsUi.VStack(6, heading, box));
        _focus = box;

        // Google and Microsoft get their own button with their name and mark on it, and Enter in the
        // box does the same as choosing it. Other providers use the primary button.
        if (info.Id is "google" or "microsoft")
        {
            var name = info.Id == "google" ? "Sign in with Google" : "Sign in with Microsoft";
            var btn = ProviderMarks.BrandButton(info.Id, name, out _, out var spin, "add-mailbox-signin");
            void SyncEmail()
            {
                // The branded button follows the box text, because the dialog's own buttons aren't
                // used for these two providers.
                btn.IsEnabled = !_busy && _email.Trim().Length > 0;
            }
            spin.Visibility = _busy ? Visibility.Visible : Visibility.Collapsed;
            SyncEmail();
            btn.Click += (_, _) => DiscoverAsync(_email, info.Prefer);
            box.TextChanged += (_, _) => { _email = box.Text; SyncEmail(); };
            Enter(box, () => { if (!_busy && _email.Trim().Length > 0) DiscoverAsync(_email, info.Prefer); });
            root.Children.Add(btn);
        }
        else
        {
            // Other providers use the primary button, which has to be re-evaluated as the box text
            // changes.
            box.TextChanged += (_, _) => { _email = box.Text; UpdateButtons(); };
            Enter(box, () => { if (!_busy && _email.Trim().Length > 0) DiscoverAsync(_email, info.Prefer); });
            if (_busy) root.Children.Add(SettingsUi.Spinner(18));
        }
    }

    static InputScope Scope(InputScopeNameValue v) => new() { Names = { new InputScopeName(v) } };

    void RenderMethods(StackPanel root, Discover d)
    {
        if (!string.IsNullOrEmpty(d.Help)) root.Children.Add(SettingsUi.Caption(d.Help));
        var rows = new StackPanel { Spacing = 4 };
        AutomationProperties.SetName(rows, "Ways to sign in");
        for (int i = 0; i < d.AuthMethods.Count; i++)
        {
            var m = d.AuthMethods[i];

            // Don't offer a way to sign in that's bound to fail. Password and token don't need the Hub.
            bool unavailable = m == "oauth" && HubOffline;
            var mark = ProviderMarks.MethodMark(d.Provider, m);
            mark.VerticalAlignment = VerticalAlignment.Center;

            var label = SettingsUi.Text(MethodLabel(d, m), "BodyStrongTextBlockStyle", true);
            TextBlock? sub = null;
            if (unavailable) sub = SettingsUi.Caption(GoogleNeedsHub);
            else if (i == 0) { sub = SettingsUi.Caption("Recommended"); sub.Foreground = SettingsUi.Res("AccentTextFillColorPrimaryBrush"); }
            var text = SettingsUi.VStack(0, label, sub);
            text.VerticalAlignment = VerticalAlignment.Center;
            var chev = SettingsUi.Icon(Glyphs.ChevronRight, 12);
            chev.VerticalAlignment = VerticalAlignment.Center;

            var row = new Grid { ColumnSpacing = 14 };
            row.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(28) });
            row.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
            row.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
            row.Children.Add(mark);
            Grid.SetColumn(text, 1);
            row.Children.Add(text);
            Grid.SetColumn(chev, 2);
            row.Children.Add(chev);

            var btn = new Button
            {
                Content = row, HorizontalAlignment = HorizontalAlignment.Stretch,
                HorizontalContentAlignment = HorizontalAlignment.Stretch,
                Padding = new Thickness(12, 10, 14, 10), MinHeight = 56, IsEnabled = !_busy && !unavailable,
                Background = SettingsUi.Res("CardBackgroundFillColorDefaultBrush"),
                BorderBrush = i == 0 && !unavailable ? SettingsUi.Res("AccentFillColorDefaultBrush") : SettingsUi.Res("CardStrokeColorDefaultBrush"),
            };
            AutomationProperties.SetName(btn, MethodLabel(d, m));
            AutomationProperties.SetAutomationId(btn, "add-mailbox-method-" + m);   // distinct even when the labels coincide
            btn.Click += (_, _) => ChooseAsync(d, m);
            rows.Children.Add(btn);
            if (i == 0 && !unavailable) _focus = btn;
        }
        root.Children.Add(rows);
        if (_busy) root.Children.Add(SettingsUi.Spinner(18));
    }

    /// <summary>
    /// Microsoft's one-time code, shown with a button to copy it and one to open the page where it's
    /// entered. The step polls for the mailbox until the sign-in finishes, expires or is refused.
    /// </summary>
    void RenderDevice(StackPanel root)
    {
        // _flow is only set just before the device step, so it is never null here.
        if (_flow is not { } flow) return;
        var (_, code, url, _) = flow;

        root.Children.Add(SettingsUi.Text("Open Microsoft's sign-in page and enter this code:", "BodyTextBlockStyle", true));

        var box = new TextBlock
        {
            Text = code, FontFamily = new FontFamily("Cascadia Mono, Consolas"), FontSize = 30,
            FontWeight = Microsoft.UI.Text.FontWeights.SemiBold, CharacterSpacing = 120,
            IsTextSelectionEnabled = true, HorizontalAlignment = HorizontalAlignment.Center,
        };
        AutomationProperties.SetName(box, "Code");
        AutomationProperties.SetAutomationId(box, "add-mailbox-device-code");
        root.Children.Add(SettingsUi.CardBorder(box, new Thickness(16, 14, 16, 14)));

        var copy = SettingsUi.Button("Copy code", () => _ctx.Copy(code, "Code copied"),
            ButtonKind.Standard, Glyphs.Copy, "add-mailbox-copy-code");
        var open = SettingsUi.Button("Open microsoft.com/devicelogin", () => _ctx.OpenUrl(url),
            ButtonKind.Accent, Glyphs.OpenInNew, "add-mailbox-open-devicelogin");
        var buttons = SettingsUi.HStack(8, copy, open);
        buttons.HorizontalAlignment = HorizontalAlignment.Center;
        root.Children.Add(buttons);
        _focus = open;

        UIElement waiting;
        if (_deviceStatus is { } stopped)
        {
            var stoppedText = SettingsUi.Text(stopped, "BodyTextBlockStyle", true);
            stoppedText.Foreground = SettingsUi.Res("SystemFillColorCriticalBrush");
            waiting = stoppedText;
        }
        else
            waiting = SettingsUi.HStack(8,
                new ProgressRing { Width = 16, Height = 16, IsActive = true },
                SettingsUi.Caption("Waiting for you to finish on Microsoft's site…"));
        if (waiting is FrameworkElement fw) fw.HorizontalAlignment = HorizontalAlignment.Center;
        // Polite makes a screen reader announce the change from waiting to expired or refused.
        AutomationProperties.SetLiveSetting(waiting, AutomationLiveSetting.Polite);
        AutomationProperties.SetAutomationId(waiting, "add-mailbox-device-status");
        root.Children.Add(waiting);
    }

    void RenderBrowser(StackPanel root, Discover d)
    {
        var icon = SettingsUi.Icon(Glyphs.Globe, 36);
        icon.Foreground = SettingsUi.Res("AccentTextFillColorPrimaryBrush");
        icon.HorizontalAlignment = HorizontalAlignment.Center;
        root.Children.Add(icon);
        var heading = SettingsUi.Text(
            "Finish signing in to " + d.ProviderLabel + " in your browser.",
            "BodyStrongTextBlockStyle", true);
        heading.TextAlignment = TextAlignment.Center;
        heading.HorizontalAlignment = HorizontalAlignment.Center;
        root.Children.Add(heading);
        var note = SettingsUi.Caption(
            "Your Hub keeps the sign-in, and " + d.Email + " appears here as soon as it's connected.");
        note.TextAlignment = TextAlignment.Center;
        note.HorizontalAlignment = HorizontalAlignment.Center;
        root.Children.Add(note);
        var wait = SettingsUi.HStack(8,
            new ProgressRing { Width = 16, Height = 16, IsActive = true },
            SettingsUi.Caption("Waiting for your browser…"));
        wait.HorizontalAlignment = HorizontalAlignment.Center;
        AutomationProperties.SetAutomationId(wait, "add-mailbox-browser-wait");
        root.Children.Add(wait);
        if (HubOffline) root.Children.Add(SettingsUi.Caption(GoogleNeedsHub));
    }

    void RenderPassword(StackPanel root, Discover d)
    {
        if (!string.IsNullOrEmpty(d.Help))
        {
            Button? link = null;
            if (d.AppPasswordUrl is { Length: > 0 } url)
                link = SettingsUi.Button("Create an app password", () => _ctx.OpenUrl(url),
                    ButtonKind.Standard, Glyphs.OpenInNew, "add-mailbox-app-password");
            var info = SettingsUi.Info(null, d.Help, InfoBarSeverity.Informational, false, "add-mailbox-help", link);
            info.IconSource = new FontIconSource { Glyph = Glyphs.Key };
            root.Children.Add(info);
        }
        string kind = d.AppPasswordUrl is { Length: > 0 } ? "App password" : "Password";
        var pw = new PasswordBox { Password = _password };
        AutomationProperties.SetName(pw, kind);
        AutomationProperties.SetAutomationId(pw, "add-mailbox-password");
        // The password isn't trimmed. Any non-empty value, spaces included, counts as entered and
        // is sent as it is.
        pw.PasswordChanged += (_, _) => { _password = pw.Password; UpdateButtons(); };
        Enter(pw, () => { if (!_busy && _password.Length > 0) SubmitPasswordAsync(d); });
        root.Children.Add(SettingsKit.Field(kind, pw));
        _focus = pw;

        // The name outgoing mail is sent with, with the account's own name as the hint.
        var name = new TextBox { Text = _displayName, PlaceholderText = _ctx.State.User?.Name ?? "" };
        AutomationProperties.SetName(name, "Your name on outgoing mail");
        AutomationProperties.SetAutomationId(name, "add-mailbox-name");
        name.TextChanged += (_, _) => _displayName = name.Text;
        Enter(name, () => { if (!_busy && _password.Length > 0) SubmitPasswordAsync(d); });
        root.Children.Add(SettingsKit.Field("Your name on outgoing mail", name));

        var user = new TextBox { Text = _username, IsSpellCheckEnabled = false };
        AutomationProperties.SetName(user, "Username");
        AutomationProperties.SetAutomationId(user, "add-mailbox-username");
        user.TextChanged += (_, _) => _username = user.Text;

        // The username and the servers discovery found, shown so they can be corrected. Tucked
        // away because they're usually right, and opened on their own when they had to be guessed
        // or the mail server didn't answer.
        var server = SettingsUi.VStack(14, SettingsKit.Field("Username", user),
            ServerFields("Incoming (IMAP)", _imap, "add-mailbox-imap", "imap.example.com"),
            ServerFields("Outgoing (SMTP)", _smtp, "add-mailbox-smtp", "smtp.example.com"));
        root.Children.Add(Advanced("Server settings", server, "add-mailbox-server-settings"));
    }

    Expander Advanced(string header, UIElement content, string id)
    {
        // The initial state comes from _advanced, so a re-render after a failure keeps the section
        // open or closed.
        var expander = new Expander { Header = header, Content = content, IsExpanded = _advanced,
            HorizontalAlignment = HorizontalAlignment.Stretch, HorizontalContentAlignment = HorizontalAlignment.Stretch };
        AutomationProperties.SetAutomationId(expander, id);
        // Render() builds the form from scratch each time, so the flag is what carries a re-render.
        expander.Expanding += (_, _) => _advanced = true;
        expander.Collapsed += (_, _) => _advanced = false;
        return expander;
    }

    static StackPanel ServerFields(string label, ServerCfg cfg, string id, string placeholder)
    {
        var host = new TextBox { Text = cfg.Host, PlaceholderText = placeholder, IsSpellCheckEnabled = false, MinWidth = 180 };
        AutomationProperties.SetName(host, label + " host");
        AutomationProperties.SetAutomationId(host, id + "-host");
        // Edits are written straight into the ServerCfg instances held in _imap and _smtp. Those
        // are what SubmitPasswordAsync sends.
        host.TextChanged += (_, _) => cfg.Host = host.Text;

        var port = new NumberBox { Value = cfg.Port, Minimum = 1, Maximum = 65535, Width = 96, SpinButtonPlacementMode = NumberBoxSpinButtonPlacementMode.Hidden };
        AutomationProperties.SetName(port, label + " port");
        AutomationProperties.SetAutomationId(port, id + "-port");
        // A cleared NumberBox reports NaN, and then the last valid port is kept. Minimum and
        // Maximum hold typed values to 1–65535.
        port.ValueChanged += (_, e) => { if (!double.IsNaN(e.NewValue)) cfg.Port = (int)e.NewValue; };

        var security = SettingsUi.Choice([("tls", "TLS"), ("starttls", "STARTTLS"), ("none", "None")],
            cfg.Security, v => cfg.Security = v, label + " security", id + "-security", 120);

        var grid = new Grid { ColumnSpacing = 8 };
        grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
        grid.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
        grid.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
        grid.Children.Add(host);
        Grid.SetColumn(port, 1);
        grid.Children.Add(port);
        Grid.SetColumn(security, 2);
        grid.Children.Add(security);
        return SettingsKit.Field(label, grid);
    }

    void RenderToken(StackPanel root, Discover d)
    {
        if (!string.IsNullOrEmpty(d.Help)) root.Children.Add(SettingsUi.Caption(d.Help));
        if (d.AppPasswordUrl is { Length: > 0 } url)
        {
            var create = SettingsUi.Button("Create a token", () => _ctx.OpenUrl(url), ButtonKind.Standard,
                Glyphs.OpenInNew, "add-mailbox-create-token");
            create.HorizontalAlignment = HorizontalAlignment.Left;
            root.Children.Add(create);
        }
        var token = new TextBox { Text = _token, FontFamily = new FontFamily("Cascadia Mono, Consolas"), IsSpellCheckEnabled = false };
        AutomationProperties.SetName(token, "API token");
        AutomationProperties.SetAutomationId(token, "add-mailbox-token");
        token.TextChanged += (_, _) => { _token = token.Text; UpdateButtons(); };
        Enter(token, () => { if (!_busy && _token.Trim().Length > 0) SubmitTokenAsync(d); });
        root.Children.Add(SettingsKit.Field("API token", token));
        _focus = token;

        // Filled in by discovery, and tucked away since it rarely needs changing.
        var session = new TextBox { Text = _sessionUrl, IsSpellCheckEnabled = false };
        AutomationProperties.SetName(session, "Server address (JMAP session URL)");
        AutomationProperties.SetAutomationId(session, "add-mailbox-session-url");
        session.TextChanged += (_, _) => _sessionUrl = session.Text;
        root.Children.Add(Advanced("Server address", SettingsKit.Field("Server address (JMAP session URL)", session),
            "add-mailbox-server-address"));
        if (_busy) root.Children.Add(SettingsUi.Spinner(18));
    }

    void RenderDone(StackPanel root)
    {
        // The live list's copy first, since it carries the latest progress; the answer from
        // adding it when the list doesn't have it yet.
        var settled = _doneId is not null ? _ctx.State.Mailbox(_doneId) : null;
        var mb = settled ?? _doneMailbox;
        // Progress is a fraction. 0.427 becomes 43, and an unknown mailbox shows 0.
        int pct = (int)Math.Round((mb?.Backfill.Progress ?? 0) * 100);
        // A mailbox that is live counts as done even if its backfill still reports otherwise.
        bool done = mb is not null && (mb.Backfill.Done || mb.Status == "live");
        var mark = SettingsUi.Icon(Glyphs.Check, 22);
        mark.Foreground = SettingsUi.Res("SystemFillColorSuccessBrush");
        mark.HorizontalAlignment = HorizontalAlignment.Center;
        mark.VerticalAlignment = VerticalAlignment.Center;
        var badge = new Border
        {
            Width = 52, Height = 52, CornerRadius = new CornerRadius(26),
            Background = SettingsUi.Res("SystemFillColorSuccessBackgroundBrush"),
            HorizontalAlignment = HorizontalAlignment.Center, Child = mark,
        };
        root.Children.Add(badge);
        var connected = SettingsUi.Text(mb?.Email + " is connected", "SubtitleTextBlockStyle", true);
        connected.TextAlignment = TextAlignment.Center;
        connected.HorizontalAlignment = HorizontalAlignment.Center;
        root.Children.Add(connected);
        var status = SettingsUi.Caption(done
                ? "All caught up. New mail arrives here and on your other devices."
                : "Your mail is downloading. You can start now; older messages keep arriving.");
        status.TextAlignment = TextAlignment.Center;
        status.HorizontalAlignment = HorizontalAlignment.Center;
        root.Children.Add(status);

        var progress = new ProgressBar { Minimum = 0, Maximum = 100, Value = done ? 100 : pct, Height = 6 };
        // The mailbox colour is used only when it parses as a hex colour. Otherwise the default
        // accent colour stays.
        if (SettingsValidation.HexColor(mb?.Color) is not null) progress.Foreground = SettingsUi.BrushOf(mb!.Color);
        AutomationProperties.SetName(progress, "Download progress");
        AutomationProperties.SetAutomationId(progress, "add-mailbox-progress");
        root.Children.Add(progress);
        var label = SettingsUi.Caption(done ? "Up to date" : $"{pct}% downloaded");
        label.HorizontalAlignment = HorizontalAlignment.Center;
        AutomationProperties.SetLiveSetting(label, AutomationLiveSetting.Polite);   // announce when it completes
        root.Children.Add(label);
    }
}
