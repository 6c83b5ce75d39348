/*
 * Shows the sending addresses fetched from /api/v1/identities, grouped under each of the user's
 * mailboxes, and lets the user edit, add, delete and make default each one. A Loader holds the
 * fetched list, and its render step calls Sync, which matches mailboxes and identities to cached
 * section views and keyed row sets by id. Edits go through PatchAsync or the POST and DELETE
 * calls, which write the server's answer back into the Loader's list through Update. Navigation
 * events reload the list only when the mailbox key changes. Signature editors and the add form
 * keep their own state, so they survive a re-render.
 */
using System.Text.Json.Nodes;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Postern.Core.Compose;
using Postern.Core.Settings;

namespace Postern.App.Views.Settings;

/// <summary>Addresses and signatures, grouped by the mailbox each speaks for.</summary>
public sealed class IdentitiesPage : SettingsPage
{
    /// <summary>
    /// Host whose content switches between a spinner, the no-mailbox note and the Loader's view;
    /// Show picks which one.
    /// </summary>
    private readonly Microsoft.UI.Xaml.Controls.ContentControl _body;
    private readonly Loader<List<JsonObject>> _load;
    private readonly Microsoft.UI.Xaml.Controls.StackPanel _root;
    /// <summary>
    /// Row set for the mailbox sections inside _root, keyed by mailbox id.
    /// </summary>
    private readonly KeyedRows _sections;
    /// <summary>
    /// Section views keyed by mailbox id. They are created lazily by Section and dropped in Sync
    /// once their mailbox is gone.
    /// </summary>
    private readonly Dictionary<string, SectionView> _views = new();
    /// <summary>
    /// Signature editor state keyed by identity id. SignatureRow fills it, and Sync prunes ids the
    /// server no longer returns.
    /// </summary>
    private readonly Dictionary<string, SignatureState> _signatures = new();
    /// <summary>
    /// Last mailbox key seen. OnNavigation compares against it to decide whether a reload is
    /// needed.
    /// </summary>
    private string _mailboxKey = "";

    /// <summary>
    /// Mailbox id whose add form is open, or null when none is. Only one mailbox can show the form
    /// at a time.
    /// </summary>
    private string? _adding;
    /// <summary>
    /// True while a POST from the add form is in flight. It blocks a second submit and keeps the
    /// Add button disabled.
    /// </summary>
    private bool _addBusy;

    public IdentitiesPage(SettingsContext ctx) : base(ctx)
    {
        _body = new Microsoft.UI.Xaml.Controls.ContentControl
        {
            HorizontalContentAlignment = HorizontalAlignment.Stretch,
            IsTabStop = false,
        };
        _root = new Microsoft.UI.Xaml.Controls.StackPanel { Spacing = 28 };
        NewPage("Identities & signatures",
            "The addresses you send from, each with its own name and signature. " +
            "A reply starts from the address the message was sent to.").Body.Children.Add(_body);

        Microsoft.UI.Xaml.Automation.AutomationProperties.SetAutomationId(_root, "identities-list");
        _sections = new KeyedRows(_root);
        // The render delegate runs Sync over the fetched list and returns the same _root panel
        // each time, so sections are updated in place rather than replaced.
        _load = new Loader<List<JsonObject>>(ctx, "your addresses", FetchAsync,
            data => { Sync(data); return _root; });
        // Hook takes a subscribe and unsubscribe pair for the session's navigation event.
        Hook(() => Ctx.Session.NavigationChanged += OnNavigation,
             () => Ctx.Session.NavigationChanged -= OnNavigation);

        // Taken before the first load, so a navigation event with unchanged mailboxes does not
        // fetch the list a second time.
        _mailboxKey = MailboxKey();
        Show();
        _load.Reload();
    }

    public override void OnShown()
    {
        Show();
        // A page that was left in a fault should try again when it is opened again.
        if (!_load.Loading) { _load.Reload(); }
    }

    private async Task<List<JsonObject>> FetchAsync()
    {
        var node = await Ctx.Api.GetJsonAsync("/api/v1/identities");
        // A null reply or a missing "identities" array yields an empty list, and entries that are
        // not objects are skipped. Each object is deep-cloned because a JsonNode that still has a
        // parent cannot be put into another container.
        return (node?["identities"] as JsonArray)?
            .OfType<JsonObject>().Select(o => o.DeepClone().AsObject()).ToList()
            ?? new List<JsonObject>();
    }

    /// <summary>What the list needs from the state.</summary>
    private static string MailboxKey(System.Collections.Generic.IReadOnlyList<Postern.Core.Models.Mailbox> ms) =>
        string.Join(",", ms.Select(m => $"{m.Id}:{m.Email}:{m.DisplayName}"));

    private string MailboxKey() => MailboxKey(Ctx.State.Mailboxes);

    /// <summary>
    /// Navigation is reported for everything, including account and connection
    /// detail, and on the status poll. Refreshing on each of those would announce
    /// the list to a screen reader for a change no one made here.
    /// </summary>
    private void OnNavigation()
    {
        // Show runs on every event so the spinner, empty note or list keeps up with the user and
        // mailbox state, even when no reload follows.
        var key = MailboxKey();
        Show();
        if (key == _mailboxKey) return;
        _mailboxKey = key;
        _load.Reload();
    }

    private void Show()
    {
        // No user yet means the session state has not arrived, so a spinner stands in for the
        // list.
        if (Ctx.State.User == null)
        {
            _body.Content = SettingsUi.Spinner();
            return;
        }

        if (Ctx.State.Mailboxes.Count == 0)
        {
            var note = SettingsUi.Text("Add a mailbox first. Its address appears here.",
                "BodyTextBlockStyle", wrap: true);
            note.Foreground = SettingsUi.Res("TextFillColorSecondaryBrush");
            note.HorizontalAlignment = HorizontalAlignment.Center;

            var go = SettingsUi.Link("Go to Mailboxes", () => Ctx.Navigate("mailboxes"),
                "identities-go-mailboxes");
            go.HorizontalAlignment = HorizontalAlignment.Center;

            var empty = SettingsUi.CardBorder(SettingsUi.VStack(8, note, go), new Thickness(24));
            Microsoft.UI.Xaml.Automation.AutomationProperties.SetAutomationId(empty, "settings-empty");
            _body.Content = empty;
            return;
        }

        // Content is reassigned only when it differs, so a repeated Show does not detach and
        // reattach the Loader's view.
        if (!ReferenceEquals(_body.Content, _load.View)) { _body.Content = _load.View; }
        // With data already held, re-rendering brings headings and sections up to date with the
        // current mailboxes without a fetch.
        if (_load.Data != null) { _load.Render(); }
    }

    /// <summary>
    /// Returns "" when the key is missing, null or not a string, so callers never deal with null.
    /// </summary>
    private static string S(JsonObject o, string key) =>
        o[key] is JsonValue v && v.TryGetValue(out string? s) ? s ?? "" : "";

    /// <summary>
    /// Missing, null or non-boolean values read as false.
    /// </summary>
    private static bool B(JsonObject o, string key) =>
        o[key] is JsonValue v && v.TryGetValue(out bool b) && b;

    /// <summary>
    /// Missing or non-integer values read as 0. A row without sortOrder therefore sorts with the
    /// zeros.
    /// </summary>
    private static int I(JsonObject o, string key) =>
        o[key] is JsonValue v && v.TryGetValue(out int i) ? i : 0;

    private JsonObject? Find(string id) => _load.Data?.FirstOrDefault(o => S(o, "id") == id);

    /// <summary>
    /// Used both for PATCH replies and for a newly created row: a matching id is overwritten in
    /// place, otherwise the row is appended.
    /// </summary>
    private void Replace(JsonObject next)
    {
        var id = S(next, "id");
        _load.Update(list =>
        {
            // The Loader's list is copied rather than changed in place, so Update receives a new
            // list.
            var copy = list.ToList();
            var at = copy.FindIndex(o => S(o, "id") == id);
            if (at >= 0) { copy[at] = next; } else { copy.Add(next); }
            return copy;
        });
    }

    private void Remove(string id) => _load.Update(list => list.Where(o => S(o, "id") != id).ToList());

    /// <summary>
    /// Sends one change and keeps the row the server hands back; without one, the
    /// row already held is returned.
    /// </summary>
    private async Task<JsonObject> PatchAsync(string id, JsonObject change)
    {
        // Exceptions from the request are not caught here. SaveAsync, MakeDefaultAsync and the
        // saved text boxes' callbacks see them.
        if (await Ctx.Api.SendJsonAsync(HttpMethod.Patch,
                "/api/v1/identities/" + Uri.EscapeDataString(id), change) is JsonObject back)
        {
            Replace(back);
            return back;
        }
        // Falls back to a fresh empty object when the id is no longer held, so callers always get
        // a non-null row.
        return Find(id) ?? new JsonObject();
    }

    /// <summary>
    /// Rebuilds the list only when something on it changed, so broadcasts and
    /// ordinary refreshes do nothing.
    /// </summary>
    private void Sync(List<JsonObject> identities)
    {
        var mailboxes = Ctx.State.Mailboxes;

        // Drops cached section views for mailboxes that no longer exist, so a returning id gets a
        // freshly built section.
        foreach (var gone in _views.Keys.Except(mailboxes.Select(m => m.Id)).ToList())
        {
            _views.Remove(gone);
        }
        // Signature state is pruned by identity id across all mailboxes. An identity that moves
        // between mailboxes keeps its state.
        var alive = identities.Select(i => S(i, "id")).ToHashSet();
        foreach (var gone in _signatures.Keys.Where(k => !alive.Contains(k)).ToList())
        {
            _signatures.Remove(gone);
        }

        // Each section passes an empty signature string. Its content is refreshed by the loop
        // below rather than by rebuilding the section.
        _sections.Sync(mailboxes.Select(mb => (mb.Id, "", (Func<FrameworkElement>)(() => Section(mb).Root))));

        foreach (var mb in mailboxes)
        {
            var view = Section(mb);
            // Set on every sync because a retained view was built with the email it had at
            // creation time.
            view.Heading.Text = mb.Email;
            Microsoft.UI.Xaml.Automation.AutomationProperties.SetName(view.Root, mb.Email);

            var own = identities
                .Where(i => S(i, "mailboxId") == mb.Id)
                .OrderBy(i => I(i, "sortOrder")).ThenBy(i => S(i, "email"), StringComparer.OrdinalIgnoreCase)
                .ToList();

            // Forgets the inner row sets of identities that left this mailbox. The factory below
            // registers a new one if the identity comes back.
            foreach (var gone in view.Parts.Keys.Except(own.Select(i => S(i, "id"))).ToList())
            {
                view.Parts.Remove(gone);
            }
            view.Rows.Sync(own.Select(i =>
            {
                var id = S(i, "id");
                return (id, "", (Func<FrameworkElement>)(() =>
                {
                    var host = new Microsoft.UI.Xaml.Controls.StackPanel { Spacing = 4 };
                    Microsoft.UI.Xaml.Automation.AutomationProperties.SetAutomationId(host,
                        "identities-identity-" + id);
                    // The identity's inner row set is registered only when its host is built.
                    // UpdateIdentity relies on this entry and skips identities without one.
                    view.Parts[id] = new KeyedRows(host);
                    return host;
                }));
            }));
            foreach (var identity in own)
            {
                UpdateIdentity(view, identity);
            }

            UpdateAdd(view, mb);
        }
    }

    private SectionView Section(Postern.Core.Models.Mailbox mb)
    {
        if (!_views.TryGetValue(mb.Id, out var view)) { _views[mb.Id] = view = new SectionView(mb.Email); }
        return view;
    }

    private void UpdateIdentity(SectionView view, JsonObject i)
    {
        var id = S(i, "id");
        // No entry means the row host for this identity was not built, so there is nothing to
        // fill.
        if (!view.Parts.TryGetValue(id, out var inner)) { return; }

        // Only what the header shows goes into its key.
        var email = S(i, "email");
        var isDefault = B(i, "isDefault");

        // Name and reply-to pass their current value as the row's string. The signature passes ""
        // and is refreshed through _signatures below instead.
        inner.Sync(new[]
        {
            ("head", $"{email}|{isDefault}", (Func<FrameworkElement>)(() => Header(id, email, isDefault))),
            ("name", S(i, "name"), (Func<FrameworkElement>)(() => NameRow(id, S(i, "name")))),
            ("reply", S(i, "replyTo"), (Func<FrameworkElement>)(() => ReplyRow(id, S(i, "replyTo")))),
            ("signature", "", (Func<FrameworkElement>)(() => SignatureRow(id, S(i, "signatureHtml")))),
        });

        // The editor is not disposable mid edit, so a change that comes back while a
        // signature is being typed cannot repaint underneath it.
        if (_signatures.TryGetValue(id, out var sig) && !sig.Dirty
            && sig.Shown != S(i, "signatureHtml"))
        {
            sig.Shown = S(i, "signatureHtml");
            // An empty signature is shown as DraftHtml.EmptyBody, the same as when the editor is
            // first created.
            sig.Editor.SetHtml(sig.Shown.Length > 0 ? sig.Shown : DraftHtml.EmptyBody);
        }
    }

    // ----- one address

    private FrameworkElement Header(string id, string email, bool isDefault)
    {
        UIElement? actions = null;
        // The default identity gets no actions: it can be neither deleted nor made default again
        // from here.
        if (!isDefault)
        {
            var make = SettingsUi.Button("Make default", () => _ = MakeDefaultAsync(id),
                ButtonKind.Subtle, id: "identities-make-default-" + id);
            var del = SettingsUi.IconButton(Glyphs.Delete, "Delete " + email,
                () => _ = DeleteAsync(id), "identities-delete-" + id);
            ToolTipService.SetToolTip(del, "Delete address");
            actions = SettingsUi.HStack(4, make, del);
        }
        return SettingsUi.Card(email, isDefault ? "Default for this mailbox" : null, actions,
            Glyphs.Mail, "identities-row-" + id);
    }

    private FrameworkElement NameRow(string id, string name)
    {
        var box = SettingsUi.SavedTextBox(Ctx, name, v => PatchAsync(id, new JsonObject { ["name"] = v }),
            "Name", id: "identities-name-" + id, width: 280);
        return SettingsUi.Card("Name", null, box, Glyphs.Contact);
    }

    private FrameworkElement ReplyRow(string id, string replyTo)
    {
        var box = SettingsUi.SavedTextBox(Ctx, replyTo, async v =>
        {
            // Checked before any request, so an invalid address is never sent. An empty value
            // passes and is sent as "", which clears the reply-to.
            if (v.Length > 0 && !Postern.Core.Settings.SettingsValidation.IsValidEmail(v))
            { throw new InvalidOperationException("Enter a full email address, or leave it empty."); }
            await PatchAsync(id, new JsonObject { ["replyTo"] = v });
        }, "Reply-to", id: "identities-reply-to-" + id, width: 280);
        box.InputScope = new Microsoft.UI.Xaml.Input.InputScope
        {
            Names = { new Microsoft.UI.Xaml.Input.InputScopeName(
                Microsoft.UI.Xaml.Input.InputScopeNameValue.EmailSmtpAddress) },
        };
        return SettingsUi.Card("Reply-to", "Optional. Replies go to this address instead.", box, Glyphs.Reply);
    }

    private FrameworkElement SignatureRow(string id, string html)
    {
        var editor = new HtmlEditor(Ctx, html.Length > 0 ? html : DraftHtml.EmptyBody,
            placeholder: "Add a signature", height: 180,
            id: "identities-signature-" + id)
        { HorizontalAlignment = HorizontalAlignment.Stretch };

        // Shown starts as the server's html and Dirty as false, so the Save button starts
        // disabled.
        var state = new SignatureState { Editor = editor, Shown = html };
        // Overwrites any earlier state for this id, so UpdateIdentity always reaches the editor
        // that is currently on screen.
        _signatures[id] = state;

        // Unlike the rest of this page there is no save on change: a half typed
        // signature would be written to every message sent from this address, and the
        // list refreshing after each blur would move the text under the cursor.
        var notSaved = SettingsUi.Caption("Not saved yet");
        notSaved.Visibility = Visibility.Collapsed;
        notSaved.VerticalAlignment = VerticalAlignment.Center;
        Microsoft.UI.Xaml.Automation.AutomationProperties.SetAutomationId(notSaved,
            "identities-signature-unsaved-" + id);
        Microsoft.UI.Xaml.Automation.AutomationProperties.SetLiveSetting(notSaved,
            Microsoft.UI.Xaml.Automation.Peers.AutomationLiveSetting.Polite);

        Microsoft.UI.Xaml.Controls.Button? save = null;
        async Task SaveAsync()
        {
            var text = await editor.GetHtmlAsync();
            // Cleared before the request is sent, so anything typed while it is in flight fires
            // Changed and marks the editor dirty again.
            SetDirty(false);
            try
            {
                await PatchAsync(id, new JsonObject { ["signatureHtml"] = text });
                // PatchAsync put the edited row in; take what came back instead, which is
                // exactly what was sent, so the open editor is left showing.
                state.Shown = Find(id) is { } now ? S(now, "signatureHtml") : text;
                Ctx.Saved("Signature saved");
            }
            catch (Exception ex)
            {
                // On failure the editor is marked dirty again, which re-enables Save and shows the
                // not-saved caption so the user can retry.
                SetDirty(true);
                Ctx.Toast("The signature wasn't saved. " + SettingsText.ErrorText(ex),
                    null, null, error: true);
            }
        }
        void SetDirty(bool dirty)
        {
            state.Dirty = dirty;
            notSaved.Visibility = dirty ? Visibility.Visible : Visibility.Collapsed;
            // save is always assigned before this can run, because Changed is subscribed only
            // after the button exists.
            save!.IsEnabled = dirty;
        }
        void OnChanged() => SetDirty(true);

        save = SettingsUi.Button("Save signature", () => _ = SaveAsync(), ButtonKind.Accent,
            id: "identities-save-signature-" + id);
        save.IsEnabled = state.Dirty;
        editor.Changed += OnChanged;

        var foot = SettingsKit.RightRow(12, notSaved, save);
        var body = SettingsUi.VStack(8, editor, foot);
        body.HorizontalAlignment = HorizontalAlignment.Stretch;
        return SettingsUi.Card("Signature", null, body, Glyphs.Signature, stack: true);
    }

    // ----- adding one

    private void UpdateAdd(SectionView view, Postern.Core.Models.Mailbox mb)
    {
        // The signature string is, for example, "True|False" for an open, idle form. While it
        // stays the same, the existing form, along with its typed text, is kept.
        var open = _adding == mb.Id;
        var sig = $"{open}|{open && _addBusy}";
        // The check on null content lets a freshly built section get its button even though AddSig
        // starts as "".
        if (view.AddSig == sig && view.AddHost.Content != null) { return; }
        view.AddSig = sig;
        view.AddHost.Content = open ? AddForm(mb) : AddButton(mb);
    }

    private FrameworkElement AddButton(Postern.Core.Models.Mailbox mb)
    {
        var add = SettingsUi.Button("Add an address", () =>
        {
            _adding = mb.Id;
            _addBusy = false;
            // Re-rendering runs Sync and so UpdateAdd, which swaps this button for the form.
            // Opening the form on one mailbox closes it on any other.
            if (_load.Data != null) { _load.Render(); }
        }, ButtonKind.Standard, glyph: Glyphs.Add, id: "identities-add-" + mb.Id);
        add.HorizontalAlignment = HorizontalAlignment.Right;
        return add;
    }

    private FrameworkElement AddForm(Postern.Core.Models.Mailbox mb)
    {
        var email = new Microsoft.UI.Xaml.Controls.TextBox
        {
            PlaceholderText = "alias@example.com",
            Width = 240,
            IsSpellCheckEnabled = false,
        };
        email.InputScope = new Microsoft.UI.Xaml.Input.InputScope
        {
            Names = { new Microsoft.UI.Xaml.Input.InputScopeName(
                Microsoft.UI.Xaml.Input.InputScopeNameValue.EmailSmtpAddress) },
        };
        Microsoft.UI.Xaml.Automation.AutomationProperties.SetName(email, "Address");
        Microsoft.UI.Xaml.Automation.AutomationProperties.SetAutomationId(email, "identities-new-email");

        var name = new Microsoft.UI.Xaml.Controls.TextBox
        {
            PlaceholderText = "Name (optional)",
            Width = 200,
        };
        Microsoft.UI.Xaml.Automation.AutomationProperties.SetName(name, "Name");
        Microsoft.UI.Xaml.Automation.AutomationProperties.SetAutomationId(name, "identities-new-name");

        var cancel = SettingsUi.Button("Cancel", StopAdding, ButtonKind.Subtle,
            id: "identities-new-cancel");
        Microsoft.UI.Xaml.Controls.Button? add = null;
        // A nullable local lets the click handler refer to the button it belongs to.
        add = SettingsUi.Button("Add", () => _ = AddAliasAsync(mb, email.Text, name.Text, add!),
            ButtonKind.Accent, id: "identities-new-add");
        add.IsEnabled = false;

        // Add stays disabled while the address is blank or a request is in flight.
        email.TextChanged += (_, _) => add.IsEnabled = !_addBusy && email.Text.Trim().Length > 0;
        // Enter in either box submits, but only when Add is enabled, so the same rules apply as
        // for a click.
        SettingsUi.OnEnter(email, () => { if (add.IsEnabled) { _ = AddAliasAsync(mb, email.Text, name.Text, add); } });
        SettingsUi.OnEnter(name, () => { if (add.IsEnabled) { _ = AddAliasAsync(mb, email.Text, name.Text, add); } });
        email.Loaded += (_, _) => email.Focus(FocusState.Programmatic);

        var host = SettingsUi.CardBorder(SettingsUi.HStack(8, email, name, cancel, add));
        Microsoft.UI.Xaml.Automation.AutomationProperties.SetAutomationId(host, "identities-new-form-" + mb.Id);
        Microsoft.UI.Xaml.Automation.AutomationProperties.SetName(host, "Add an address");
        return host;
    }

    private void StopAdding()
    {
        _adding = null;
        _addBusy = false;
        if (_load.Data != null) { _load.Render(); }
    }

    private async Task AddAliasAsync(Postern.Core.Models.Mailbox mb, string emailText, string nameText,
                                     Microsoft.UI.Xaml.Controls.Button add)
    {
        // Guards against a second submit, for example Enter pressed again while the POST is still
        // pending.
        if (_addBusy) { return; }
        var newEmail = emailText.Trim();
        if (!Postern.Core.Settings.SettingsValidation.IsValidEmail(newEmail))
        {
            // Named here rather than because the server refused it, which is the
            // point: the address is what is wrong, and this is the one place that
            // can say so instead of echoing a failure back at the reader.
            Ctx.Toast("Enter a full email address, for example name@example.com.", error: true);
            return;
        }

        _addBusy = true;
        add.IsEnabled = false;
        try
        {
            var creating = new JsonObject
            {
                ["id"] = ClientIds.New("identity"),
                ["mailboxId"] = mb.Id,
                ["email"] = newEmail,
                ["name"] = nameText.Trim().Length > 0 ? nameText.Trim() : mb.DisplayName,
                ["signatureHtml"] = "",
                ["isDefault"] = false,
            };
            var identity = await Ctx.Api.SendJsonAsync(HttpMethod.Post, "/api/v1/identities", creating)
                as JsonObject;
            _adding = null;
            _addBusy = false;
            // When the server returns the row, it is inserted directly. Otherwise the whole list
            // is fetched again.
            if (identity != null) { Replace(identity); } else { _load.Reload(); }
            Ctx.Toast((identity == null ? newEmail : S(identity, "email")) + " was added.");
        }
        catch (Exception ex)
        {
            // On failure the form stays open with its text, and Add is re-enabled for a retry.
            _addBusy = false;
            add.IsEnabled = true;
            Ctx.Toast("The address wasn't added. " + SettingsText.ErrorText(ex), error: true);
        }
    }

    // ----- changes flowing back

    private async Task MakeDefaultAsync(string id)
    {
        var mine = Find(id);
        // The row may have been removed since its button was drawn. In that case nothing is sent.
        if (mine == null) { return; }
        var email = S(mine, "email");

        try
        {
            await PatchAsync(id, new JsonObject { ["isDefault"] = true });
            // The server clears the old default; mirror that here rather than waiting
            // for the list to be read back.
            _load.Update(list => list.Select(o =>
                S(o, "id") != id && S(o, "mailboxId") == S(mine, "mailboxId") && B(o, "isDefault")
                    ? With(o, "isDefault", false) : o).ToList());
            Ctx.Toast(email + " is now the default.");
            // Read the list back so what is shown matches the server.
            _load.Reload();
        }
        catch (Exception ex)
        {
            Ctx.Toast("That wasn't saved. " + SettingsText.ErrorText(ex), error: true);
        }
    }

    /// <summary>
    /// Deep-clones before setting the key, so the object held in the old list is left unchanged.
    /// </summary>
    private static JsonObject With(JsonObject o, string key, JsonNode value)
    {
        var copy = o.DeepClone().AsObject();
        copy[key] = value;
        return copy;
    }

    private async Task DeleteAsync(string id)
    {
        // Returns quietly when the id is no longer in the list.
        var mine = Find(id);
        if (mine == null) { return; }
        var email = S(mine, "email");

        await SettingsKit.ConfirmRunAsync(Ctx, "Delete " + email + "?",
            "You can no longer send from this address, and its signature is deleted. Mail you already sent stays.",
            "Delete address", danger: true, email + " was deleted.",
            async () =>
            {
                // Remove runs only after the DELETE completes. If the request throws, the row
                // stays in the list.
                await Ctx.Api.SendJsonAsync(HttpMethod.Delete,
                    "/api/v1/identities/" + Uri.EscapeDataString(id));
                Remove(id);
            });
    }

    /// <summary>
    /// Everything one mailbox's identities write to, built once. Kept as a list of
    /// parts rather than one host panel because the signature row owns an editor and
    /// a save button, and both have to survive a refresh of the rows around them.
    /// </summary>
    private sealed class SectionView
    {
        /// <summary>
        /// Root holds the heading, the identities panel and the add host, in that order, as added
        /// in the constructor.
        /// </summary>
        public Microsoft.UI.Xaml.Controls.StackPanel Root { get; } = new() { Spacing = 4 };
        public Microsoft.UI.Xaml.Controls.TextBlock Heading { get; }
        public Microsoft.UI.Xaml.Controls.StackPanel Identities { get; } = new() { Spacing = 8 };
        public KeyedRows Rows { get; }
        public Microsoft.UI.Xaml.Controls.ContentControl AddHost { get; } = new()
        { HorizontalContentAlignment = HorizontalAlignment.Left, IsTabStop = false };
        /// <summary>
        /// Starts empty so the first UpdateAdd always builds the add button.
        /// </summary>
        public string AddSig { get; set; } = "";
        /// <summary>
        /// Inner row sets keyed by identity id, each owning one identity's head, name, reply-to and
        /// signature rows.
        /// </summary>
        public Dictionary<string, KeyedRows> Parts { get; } = new();

        public SectionView(string email)
        {
            var heading = SettingsKit.GroupHeader(email);
            Microsoft.UI.Xaml.Automation.AutomationProperties.SetHeadingLevel(heading,
                Microsoft.UI.Xaml.Automation.Peers.AutomationHeadingLevel.Level2);
            heading.Margin = new Thickness(0, 8, 0, 0);
            Heading = heading;
            Root.Children.Add(heading);

            Rows = new KeyedRows(Identities);
            Root.Children.Add(Identities);
            Root.Children.Add(AddHost);
        }
    }

    /// <summary>What a writer has typed into one signature editor and what it costs to lose it.</summary>
    private sealed class SignatureState
    {
        public required HtmlEditor Editor { get; init; }
        /// <summary>
        /// Set by any edit and cleared when a save starts. While true, UpdateIdentity leaves the
        /// editor's contents alone.
        /// </summary>
        public bool Dirty { get; set; }
        /// <summary>
        /// The signature html the editor last showed from the server or last saved. UpdateIdentity
        /// compares incoming html against it.
        /// </summary>
        public string Shown { get; set; } = "";
    }
}
