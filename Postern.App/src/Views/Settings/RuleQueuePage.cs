/*
 * Shows the mail that rules send on their own, lets the user filter it by status and page through
 * it, and offers actions on each message. The constructor builds the filter bar and a loader; the
 * loader calls FetchAsync for the first page and Render to draw it, and every reply also updates
 * the waiting count. The waiting count and the not-supported flag are static, so every page
 * instance and the sidebar's AttentionCountAsync share them. Retry, restore and recipient changes
 * post to the server and hand the returned item to Changed. Changed swaps that row in place, asks
 * for the count again and tells the context the queue moved.
 */
using System;
using System.Linq;
using System.Text.Json.Nodes;
using System.Threading.Tasks;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Postern.Core.Api;
using Postern.Core.Settings;
using Microsoft.UI.Xaml.Media;

namespace Postern.App.Views.Settings;

/// <summary>Mail a rule sends on its own: redirects, forwards and auto-replies. What it stages,
/// where each message is, and what can be done about one that went wrong.</summary>
public sealed class RuleQueuePage : SettingsPage
{
    /// <summary>The steps a message goes through</summary>
    private static readonly string[] Stages = ["custody_saved", "source_removed", "queued", "sent", "done"];

    /// <summary>
    /// Always fetches the first page; Changed uses its Update to swap one item without a full
    /// reload.
    /// </summary>
    private readonly Loader<PagedList> _load;
    private readonly SelectorBar _tools;
    private readonly SelectorBarItem _attentionItem;
    /// <summary>
    /// Static, so a page built later starts on the "attention" filter if the last known count was
    /// above zero.
    /// </summary>
    private static int _attention;
    /// <summary>
    /// Only holds for the client kept in _unsupportedFor; another client clears it.
    /// </summary>
    private static bool _unsupported;
    private static object? _unsupportedFor;
    /// <summary>
    /// One of "attention", "open" or "all"; it picks the statuses asked for and the empty-list
    /// message.
    /// </summary>
    private string _filter;
    /// <summary>
    /// Raised on each filter change; Render captures it so a load of older items can tell the
    /// filter has changed since.
    /// </summary>
    private int _gen;
    /// <summary>
    /// Lets OnShown skip the first showing, which the constructor's load already covers.
    /// </summary>
    private bool _shownOnce;

    /// <summary>
    /// Unknown statuses are shown as the raw server word.
    /// </summary>
    private static string StatusLabel(string s) => s switch
    {
        "waiting" => "Waiting",
        "sending" => "Sending",
        "paused" => "Paused",
        "needs_attention" => "Needs you",
        "sent" => "Sent",
        "restored" => "Put back",
        _ => s,
    };

    /// <summary>
    /// "pending" is not in Stages, so StagesView finds no current step for it and shows every step
    /// as not reached.
    /// </summary>
    private static string StageLabel(string s) => s switch
    {
        "pending" => "Not started",
        "custody_saved" => "Copy saved",
        "source_removed" => "Taken out of the mailbox",
        "queued" => "Ready to send",
        "sent" => "Sent",
        "done" => "Done",
        _ => s,
    };

    /// <summary>
    /// Null for an unknown class, so only the server's own error text is shown.
    /// </summary>
    private static string? ErrorLabel(string c) => c switch
    {
        "temporary" => "The mail server had a problem. It is tried again.",
        "auth" => "The mailbox needs you to sign in again.",
        "rejected" => "The mail was refused.",
        "limit" => "A daily limit was reached.",
        "breaker" => "Sending is paused because many messages went out in a short time.",
        "unconfirmed" => "We could not confirm whether this was sent. Check your Sent folder or ask a recipient; Retry sends it again.",
        _ => null,
    };

    private static string KindWord(string k) => k switch
    {
        "redirect" => "Redirect",
        "forward" => "Forward",
        "reply" => "Automatic reply",
        "capture" => "Capture",
        "delete" => "Permanent delete",
        "copy" => "Copy",
        _ => k,
    };

    /// <summary>Kinds that send the message on to someone.</summary>
    private static bool IsSendingKind(string k) => k is "redirect" or "forward" or "reply";

    /// <summary>For the rules sidebar: how many messages are waiting for you. Zero quietly when a
    /// server does not have this yet; that is remembered per client, so it is not asked again.</summary>
    public static Task<int> AttentionCountAsync(SettingsContext ctx) => AttentionCountAsync(ctx.Api);

    /// <summary>The same, from a client, for code without a page context.</summary>
    public static async Task<int> AttentionCountAsync(PosternApiClient api)
    {
        // Compared by reference: a different client object starts fresh and is asked again.
        if (!ReferenceEquals(_unsupportedFor, api)) { _unsupportedFor = api; _unsupported = false; }
        if (_unsupported) return 0;
        try
        {
            // Only the "attention" number is read from the reply, so a single item is enough.
            var d = await api.GetJsonAsync("/api/v1/rules/queue" + RulePagesKit.Query(("status", "needs_attention"), ("limit", "1")));
            // A reply without the number counts as zero.
            _attention = (int)(RuleModel.Num(d?["attention"]) ?? 0);
        }
        catch (Exception ex)
        {
            // Any other failure is swallowed, and the last known count is returned unchanged.
            if (SettingsText.IsNotImplemented(ex))
            {
                // Older server.
                _unsupported = true;
                _attention = 0;
            }
        }
        return _attention;
    }

    public RuleQueuePage(SettingsContext ctx) : base(ctx)
    {
        // The list section sits in the page body; the filter bar and the loader's view are added
        // to it in order.
        var list = SettingsUi.Section(NewPage("Sending queue", "Mail your rules send, like redirects and forwards, and where each message is. Nothing here is lost: a message that can't be sent waits for you.").Body, null, null, false, "queue-list");
        // Anything waiting for you comes first.
        _filter = _attention > 0 ? "attention" : "all";
        // Choosing a filter stores it, raises the generation and reloads from the first page.
        _tools = RulePagesKit.Segmented([("attention", AttentionLabel()), ("open", "Not sent yet"), ("all", "All")],
            _filter, v => { _filter = v; _gen++; _load.Reload(); }, "Show", "queue-filter", out var items);
        // Kept so its label can follow the count later.
        _attentionItem = items["attention"];
        _tools.Margin = new Microsoft.UI.Xaml.Thickness(-8, 0, 0, 8);
        list.Children.Add(_tools);
        // The loader always asks for the first page (no cursor); older pages come through
        // LoadMoreAsync in Render.
        _load = new Loader<PagedList>(ctx, "the sending queue", () => FetchAsync(null), Render, "the sending queue");
        list.Children.Add(_load.View);
        // This first load is why OnShown does nothing the first time.
        _load.Reload();
    }

    // The first showing follows the load in the constructor; later ones ask again.
    public override void OnShown()
    {
        if (!_shownOnce) { _shownOnce = true; return; }
        _load.Reload();
    }

    /// <summary>What the filter item for waiting messages says. The number shown is the last one
    /// the server gave; the item is re-labelled whenever it is.</summary>
    private static string AttentionLabel() =>
        _attention > 0 ? "Needs you " + SettingsText.Count(_attention) : "Needs you";

    /// <summary>Tells the rules page when the number moved, so its item gets the badge too.</summary>
    private void SetAttention(int n)
    {
        // Compared before assigning, or a change could never be seen.
        var changed = n != _attention;
        _attention = n;
        _attentionItem.Text = AttentionLabel();
        // The context is told only when the number really moved.
        if (changed) Ctx.QueueChanged();
    }

    private async Task<PagedList> FetchAsync(string? cursor)
    {
        try
        {
            // Under "all" the status value is null; 50 items are asked for per page.
            var q = RulePagesKit.Query(("status", StatusFilter(_filter)), ("cursor", cursor), ("limit", "50"));
            var d = await Ctx.Api.GetJsonAsync("/api/v1/rules/queue" + q);
            // Any page, first or older, can update the count, but only when the reply carries a
            // number.
            if (RuleModel.Num(d?["attention"]) is double n) SetAttention((int)n);
            // A successful first page brings the filter bar back if an earlier failure hid it.
            if (cursor == null) _tools.Visibility = Microsoft.UI.Xaml.Visibility.Visible;
            return RulePagesKit.ToPage(d);
        }
        catch (Exception ex) when (cursor == null && SettingsText.IsNotImplemented(ex))
        {
            // A server without the queue gets no filter bar; the error is thrown on so the loader
            // still deals with it.
            _tools.Visibility = Microsoft.UI.Xaml.Visibility.Collapsed;
            throw;
        }
    }

    /// <summary>The statuses the server is asked for under a filter; none for all.</summary>
    private static string? StatusFilter(string f) => f switch
    {
        "attention" => "needs_attention",
        "open" => "waiting,sending,paused,needs_attention",
        _ => null,
    };

    /// <summary>
    /// Async void: callers do not wait for it. Unlike SetAttention, it tells the context the queue
    /// changed every time.
    /// </summary>
    private async void Changed(JsonObject o)
    {
        _load.Update(d => d.Replace(o));
        // Updates the shared count as a side effect; the returned number itself is not used.
        await AttentionCountAsync(Ctx);
        _attentionItem.Text = AttentionLabel();
        Ctx.QueueChanged();
    }

    private UIElement Render(PagedList d)
    {
        // An empty page gets a message that fits the chosen filter.
        if (d.Items.Count == 0)
        {
            var msg = _filter switch
            {
                "attention" => "Nothing needs you. Rule mail is on its way.",
                "open" => "Everything was sent.",
                _ => "Nothing yet. When a rule redirects, forwards or replies, the message shows up here.",
            };
            return SettingsUi.Empty(msg, Glyphs.Send);
        }
        var stack = new StackPanel { Spacing = 4 };
        Microsoft.UI.Xaml.Automation.AutomationProperties.SetName(stack, "Sending queue");
        foreach (var o in d.Items) stack.Children.Add(Row(o));
        // Captured now; the check given to LoadMoreAsync fails once the filter changes and raises
        // _gen.
        var gen = _gen;
        // Only added when ShowOlder returns a control.
        if (RulePagesKit.ShowOlder(d, () => RulePagesKit.LoadMoreAsync(Ctx, _load, FetchAsync, () => gen == _gen), "queue-more") is { } more)
            stack.Children.Add(more);
        return stack;
    }

    private UIElement Row(JsonObject o)
    {
        var id = RuleModel.Str(o, "id");
        var status = RuleModel.Str(o, "status");
        var kind = RuleModel.Str(o, "kind");
        var stage = RuleModel.Str(o, "stage");
        var subject = RulePagesKit.Subject(o);
        var mailboxId = RuleModel.Str(o, "mailboxId");
        var mailbox = RulePagesKit.MailboxEmail(Ctx, mailboxId);
        var ruleName = RuleModel.Str(o, "ruleName");
        var to = RuleModel.StrList(o["to"]);
        // Anything not sent or put back is open. Errors, the sign-in link, the next-try time and
        // the action buttons depend on it.
        var open = status != "sent" && status != "restored";
        var sending = status == "sending";

        // Needs-you is red, waiting or paused is accent, sent is green, and everything else is
        // neutral.
        var header = RulePagesKit.HeaderLine(subject, SettingsUi.Badge(StatusLabel(status),
            status switch
            {
                "needs_attention" => Tone.Danger,
                "paused" or "waiting" => Tone.Accent,
                "sent" => Tone.Success,
                _ => Tone.Neutral,
            }));

        var parts = new StackPanel { Spacing = 3 };
        // Recipients are listed after the kind word only when there are any, e.g. "Forward to a@x,
        // b@x".
        parts.Children.Add(SettingsUi.Caption(KindWord(kind) + (to.Count > 0 ? " to " + string.Join(", ", to) : "")));
        parts.Children.Add(SettingsUi.Caption(mailbox + (ruleName.Length > 0 ? " · " + ruleName : "")));
        parts.Children.Add(StagesView(stage));

        var errorClass = RuleModel.Str(o, "errorClass");
        var error = RuleModel.Str(o, "error");
        // Errors on closed items are not shown.
        if ((errorClass.Length > 0 || error.Length > 0) && open)
        {
            var given = ErrorLabel(errorClass);
            var shown = new System.Collections.Generic.List<string>();
            if (given != null) shown.Add(given);
            // The raw error is added unless it repeats the friendly text. For example, class
            // "auth" with an empty error shows only the sign-in sentence.
            if (error.Length > 0 && error != (given ?? "")) shown.Add(error);
            // The detail gets the second argument true only while the item needs attention.
            parts.Children.Add(RulePagesKit.Detail(string.Join(" ", shown), status == "needs_attention"));
        }
        // A sign-in problem cannot be answered from here: it needs the password in the mailbox
        // settings.
        if (errorClass == "auth" && open)
            parts.Children.Add(SettingsUi.Link("Sign in to " + mailbox + " again",
                () => Ctx.Navigate("mailboxes"), "queue-signin-" + id));

        if (o["bounce"] is JsonObject bo)
            parts.Children.Add(RulePagesKit.Detail("Bounced " + SettingsText.InSentence(RulePagesKit.ListDate(bo["at"])) + ": " +
                RuleModel.Str(bo, "reason"), true));

        // A missing attempt count reads as "0 tries".
        var tries = SettingsText.Plural((long)(RuleModel.Num(o["attempts"]) ?? 0), "{n} try", "{n} tries");
        // The next-try time is left out for closed items and for those waiting on the user.
        if (SettingsText.Date(o["nextAttemptAt"]) is DateTimeOffset at && open && status != "needs_attention")
            tries += " · next try " + SettingsText.InSentence(SettingsText.FutureDate(at));
        parts.Children.Add(SettingsUi.Caption(tries));

        var acts = SettingsUi.HStack(8);
        acts.Margin = new Microsoft.UI.Xaml.Thickness(0, 6, 0, 0);
        if (open)
        {
            // A message going out right now cannot be touched.
            var retry = SettingsUi.AsyncButton("Retry", () => RetryAsync(o), ButtonKind.Standard, Glyphs.Refresh, "queue-retry-" + id);
            // A message going out right now keeps the button, but disabled.
            if (sending) retry.IsEnabled = false;
            acts.Children.Add(retry);
            // Only redirects and forwards have a recipient that can be changed here.
            if (kind is "redirect" or "forward")
            {
                var recipients = SettingsUi.Button("Change recipient", () => RecipientsAsync(o), ButtonKind.Standard,
                    id: "queue-recipients-" + id);
                if (sending) recipients.IsEnabled = false;
                acts.Children.Add(recipients);
            }
            // Both labels post to the same restore path; only the wording differs for copies.
            var restore = SettingsUi.Button(kind == "copy" ? "Cancel copy" : "Restore to mailbox",
                () => RestoreAsync(o, mailbox), ButtonKind.Standard, id: "queue-restore-" + id);
            if (sending) restore.IsEnabled = false;
            acts.Children.Add(restore);
        }
        // Download is offered on every row, open or closed.
        acts.Children.Add(SettingsUi.AsyncButton("Download .eml",
            () => RulePagesKit.DownloadEmlAsync(Ctx, "/api/v1/rules/queue/" + RulePagesKit.Enc(id) + "/eml", RuleModel.Str(o, "subject"), id),
            ButtonKind.Subtle, Glyphs.Download, "queue-download-" + id));
        parts.Children.Add(acts);

        // The row's time comes from when the item was created.
        return RulePagesKit.Row(header, parts, RulePagesKit.Time(o["createdAt"]), "queue-row-" + id, subject);
    }

    /// <summary>The route, where the message has got so far on it.</summary>
    private static UIElement StagesView(string stage)
    {
        // The position of the current step. For "queued" it is 2: the first two steps are ticked,
        // "Ready to send" is bold, and the last two are dim. An unknown stage gives -1, so all
        // steps are dim.
        var at = Array.IndexOf(Stages, stage);
        var row = SettingsUi.HStack(6);
        row.Margin = new Microsoft.UI.Xaml.Thickness(0, 4, 0, 2);
        // The flow is a wide string of parts in tiny type; give it a name and its place, or a
        // screen reader has nothing to start from.
        Microsoft.UI.Xaml.Automation.AutomationProperties.SetName(row, "Progress: " + StageLabel(stage));
        for (var i = 0; i < Stages.Length; i++)
        {
            if (i > 0)
            {
                // A small chevron goes between steps, never before the first.
                var chev = SettingsUi.Icon(Glyphs.ChevronRight, 8);
                chev.Foreground = SettingsUi.Res("TextFillColorTertiaryBrush");
                row.Children.Add(chev);
            }
            var txt = new TextBlock { Text = StageLabel(Stages[i]), FontSize = 12, TextWrapping = Microsoft.UI.Xaml.TextWrapping.NoWrap };
            if (i < at)
            {
                txt.Foreground = SettingsUi.Res("TextFillColorSecondaryBrush");
                var ok = SettingsUi.Icon(Glyphs.Check, 10);
                ok.Foreground = SettingsUi.Res("SystemFillColorSuccessBrush");
                row.Children.Add(SettingsUi.HStack(4, ok, txt));
            }
            else if (i == at)
            {
                txt.FontWeight = Microsoft.UI.Text.FontWeights.SemiBold;
                txt.Foreground = SettingsUi.Res("AccentTextFillColorPrimaryBrush");
                Microsoft.UI.Xaml.Automation.AutomationProperties.SetName(txt, txt.Text + " (current step)");
                row.Children.Add(txt);
            }
            else
            {
                txt.Foreground = SettingsUi.Res("TextFillColorTertiaryBrush");
                row.Children.Add(txt);
            }
        }
        // The flow is a wide string of parts; when it runs off the side, it scrolls sideways.
        return new ScrollViewer
        {
            Content = row,
            HorizontalScrollMode = Microsoft.UI.Xaml.Controls.ScrollMode.Auto,
            HorizontalScrollBarVisibility = Microsoft.UI.Xaml.Controls.ScrollBarVisibility.Hidden,
            VerticalScrollMode = Microsoft.UI.Xaml.Controls.ScrollMode.Disabled,
            VerticalScrollBarVisibility = Microsoft.UI.Xaml.Controls.ScrollBarVisibility.Disabled,
        };
    }

    /// <summary>
    /// The server's updated item, if it sends one back, replaces the row; the toast shows whether
    /// or not it does.
    /// </summary>
    private async Task RetryAsync(JsonObject o)
    {
        try
        {
            if (await Ctx.Api.SendJsonAsync(System.Net.Http.HttpMethod.Post,
                    "/api/v1/rules/queue/" + RulePagesKit.Enc(RuleModel.Str(o, "id")) + "/retry") is JsonObject r) Changed(r);
            Ctx.Toast("Trying again shortly.");
        }
        catch (Exception e) { Ctx.Toast("It wasn't retried. " + SettingsText.ErrorText(e), error: true); }
    }

    /// <summary>
    /// Both branches ask first, then post to the same path and pass any returned item to Changed.
    /// </summary>
    private async Task RestoreAsync(JsonObject o, string mailbox)
    {
        var kind = RuleModel.Str(o, "kind");
        var path = "/api/v1/rules/queue/" + RulePagesKit.Enc(RuleModel.Str(o, "id")) + "/restore";
        // For a copy, nothing is moved, so the wording talks about cancelling rather than
        // restoring.
        if (kind == "copy")
            await RulePagesKit.ConfirmRunAsync(Ctx, "Cancel this copy?",
                "The message is not copied. It stays where it is.",
                "Cancel copy", false, "Cancelled.",
                async () => { if (await Ctx.Api.SendJsonAsync(System.Net.Http.HttpMethod.Post, path) is JsonObject r) Changed(r); });
        else
            await RulePagesKit.ConfirmRunAsync(Ctx, "Restore to mailbox?",
                IsSendingKind(kind)
                    ? "The message goes back into " + mailbox + " and is not sent."
                    : "The message goes back into " + mailbox + ".",
                "Restore", false, "Put back in " + mailbox + ".",
                async () => { if (await Ctx.Api.SendJsonAsync(System.Net.Http.HttpMethod.Post, path) is JsonObject r) Changed(r); });
    }

    /// <summary>
    /// The box starts with the current recipients, comma-joined, and the edited list replaces them
    /// on the server.
    /// </summary>
    private async Task RecipientsAsync(JsonObject o)
    {
        var id = RuleModel.Str(o, "id");
        var box = new TextBox { Header = "Send to", Text = string.Join(", ", RuleModel.StrList(o["to"])),
            IsSpellCheckEnabled = false,
            InputScope = new Microsoft.UI.Xaml.Input.InputScope { Names = { new Microsoft.UI.Xaml.Input.InputScopeName(Microsoft.UI.Xaml.Input.InputScopeNameValue.EmailSmtpAddress) } } };
        Microsoft.UI.Xaml.Automation.AutomationProperties.SetAutomationId(box, "queue-recipients-to");
        var hint = SettingsUi.Hint("Separate several addresses with commas.");
        var err = SettingsUi.FieldError(null, "queue-recipients-error");
        // The hint and the error take the same place: the hint is hidden while an error shows.
        void ShowError(string? text)
        {
            SettingsUi.SetError(err, text);
            hint.Visibility = text == null ? Microsoft.UI.Xaml.Visibility.Visible : Microsoft.UI.Xaml.Visibility.Collapsed;
        }
        // Any edit clears the error.
        box.TextChanged += (_, _) => ShowError(null);
        var stack = SettingsUi.VStack(8,
            SettingsUi.Text("The message is sent to the new address. The rule itself stays as it is.", "BodyTextBlockStyle", secondary: true),
            box, hint, err);
        var dlg = SettingsUi.Dialog("Change recipient", stack, "Send to this address", "Cancel", null, false, 440);
        Microsoft.UI.Xaml.Automation.AutomationProperties.SetAutomationId(dlg, "queue-recipients-dialog");
        SettingsUi.OnPrimary(dlg, async () =>
        {
            // Addresses are checked locally first; a problem is shown in the dialog, false is
            // returned, and nothing is sent.
            var to = SettingsValidation.SplitAddresses(box.Text);
            var problem = SettingsValidation.RecipientsProblem(to);
            if (problem != null) { ShowError(problem); return false; }
            try
            {
                if (await Ctx.Api.SendJsonAsync(System.Net.Http.HttpMethod.Post,
                        "/api/v1/rules/queue/" + RulePagesKit.Enc(id) + "/recipients",
                        new JsonObject { ["to"] = new JsonArray([.. to.Select(x => (JsonNode)x)]) }) is JsonObject r) Changed(r);
                Ctx.Toast("Recipient changed. It is sent again shortly.");
                return true;
            }
            catch (Exception e) { ShowError(SettingsText.ParseFieldError(e)?.Message ?? SettingsText.ErrorText(e)); return false; }
        });
        // Focus goes to the box once the dialog is open.
        dlg.Opened += (_, _) => box.Focus(Microsoft.UI.Xaml.FocusState.Programmatic);
        await Ctx.ShowDialogAsync(dlg);
    }
}
