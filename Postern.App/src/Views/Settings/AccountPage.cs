/*
 * Builds the account settings page and the AccountKit helpers it shares. The constructor builds
 * two layouts once: an online one with profile, password, export, sign-out and delete sections,
 * and an offline one with a Hub notice and sign-out. ShowOffline makes exactly one of them
 * visible, and switches again whenever the Hub's reachability changes what can be shown. Each
 * action follows the same path: a busy flag and a Can… check, AccountKit.Busy swapping in a
 * progress ring, a JSON call through Ctx.Api, then a toast and a recheck of the button's enabled
 * state. Destructive actions run inside a dialog whose primary button does the work and whose
 * Closing handler refuses to close while that work is running.
 */
using System.Net.Http;
using System.Text.Json.Nodes;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Automation;
using Microsoft.UI.Xaml.Automation.Peers;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Input;
using Postern.App.Services;
using Postern.Core.Models;
using Postern.Core.Settings;

namespace Postern.App.Views.Settings;

/// <summary>
/// Profile + password + account-wide data, and a calm "it needs your Hub" view while an engine
/// client can't reach its Hub. Saving the profile while the sign-in email changes asks for the
/// current password.
/// </summary>
public sealed class AccountPage : SettingsPage
{
    /// <summary>
    /// Passed to NewPage as the subtitle shown under the page title.
    /// </summary>
    private const string Description = "Your account: one sign-in for all your mailboxes, on every device.";
    /// <summary>
    /// The last values accepted by the Hub, or the session's values at construction; trimmed edits
    /// are compared against these to decide what changed.
    /// </summary>
    private string _savedName = "", _savedEmail = "";

    private readonly TextBox _name, _email;
    private readonly PasswordBox _emailPw;
    private readonly Border _emailPwCard;
    private readonly Button _saveProfile;
    private readonly PasswordBox _cur, _next;
    private readonly Button _changePw;
    private readonly Button _export;
    /// <summary>
    /// Each flag is held for the whole run of its action, so a second Enter or click returns early
    /// instead of sending another request. It also stops the Update methods from re-enabling a
    /// button while its progress ring is showing.
    /// </summary>
    private bool _busyProfile, _busyPw, _busyExport;
    /// <summary>
    /// True only for an engine client whose session reports the Hub offline; any other client
    /// always gets the online layout.
    /// </summary>
    private bool HubAway => Ctx.IsEngine && !Ctx.Session.HubOnline;
    // Which layout is shown — so connectivity changes only switch when the mode actually changes.
    private bool _wasOffline;
    // Both layouts are built once and kept; only their visibility switches — so typing in either
    // can't be interrupted by a status change.
    private readonly StackPanel _online = new() { Spacing = 28 };
    private readonly StackPanel _offline = new() { Spacing = 28 };

    public AccountPage(SettingsContext ctx) : base(ctx)
    {
        // b is the page scaffold; both layouts are added to b.Body at the end of the constructor.
        var b = NewPage("Account", Description);
        // A null user gives empty strings, so a blank profile starts out unchanged and Save starts
        // disabled.
        _savedName = Ctx.State.User?.Name ?? "";
        _savedEmail = Ctx.State.User?.Email ?? "";

        // ---- Profile ---------------------------------------------------
        var profile = SettingsUi.Section(_online, "Profile", id: "account-profile");
        _name = new TextBox { Text = _savedName, Width = 280 };
        SettingsUi.WithId(_name, "account-name", "Name");
        _email = new TextBox { Text = _savedEmail, Width = 280, InputScope = AccountKit.Scope(InputScopeNameValue.EmailSmtpAddress) };
        SettingsUi.WithId(_email, "account-email", "Sign-in email");
        _emailPw = AccountKit.Password("Current password", "account-email-password");
        _emailPwCard = SettingsUi.Card("Current password", "Needed to change the sign-in email.", _emailPw);
        // Hidden until the typed email differs from the saved one; UpdateProfile shows it.
        _emailPwCard.Visibility = Visibility.Collapsed;
        _saveProfile = SettingsUi.Button("Save", () => SaveProfileAsync(), ButtonKind.Accent, id: "account-profile-save");
        profile.Children.Add(SettingsUi.Card("Name", control: _name));
        profile.Children.Add(SettingsUi.Card("Sign-in email", control: _email));
        profile.Children.Add(_emailPwCard);
        profile.Children.Add(AccountKit.EndRow(_saveProfile));
        // Every keystroke rechecks whether Save is allowed and whether the current-password card
        // is needed.
        _name.TextChanged += (_, _) => UpdateProfile();
        _email.TextChanged += (_, _) => UpdateProfile();
        // Enter in any of the three fields saves, and SaveProfileAsync's own guard ignores it when
        // nothing can be saved or a save is already running.
        foreach (var f in new UIElement[] { _name, _email, _emailPw })
            SettingsUi.OnEnter(f, () => SaveProfileAsync());

        // ---- Password --------------------------------------------------
        var sec = SettingsUi.Section(_online, "Password", "Changing it signs out your other devices.",
            id: "account-password");
        _cur = AccountKit.Password("Current password", "account-password-current");
        _next = AccountKit.Password("New password", "account-password-new");
        _changePw = SettingsUi.Button("Change password", () => ChangePasswordAsync(), ButtonKind.Accent,
            id: "account-password-change");
        sec.Children.Add(SettingsUi.Card("Current password", control: _cur));
        // The 10-character hint matches the length CanChangePassword requires.
        sec.Children.Add(SettingsUi.Card("New password", "At least 10 characters.", _next));
        sec.Children.Add(AccountKit.EndRow(_changePw));
        _cur.PasswordChanged += (_, _) => UpdatePassword();
        _next.PasswordChanged += (_, _) => UpdatePassword();
        SettingsUi.OnEnter(_cur, () => ChangePasswordAsync());
        SettingsUi.OnEnter(_next, () => ChangePasswordAsync());

        // ---- Your data -------------------------------------------------
        var data = SettingsUi.Section(_online, "Your data", id: "account-data");
        _export = SettingsUi.Button("Download", () => ExportAsync(), ButtonKind.Standard,
            Glyphs.Download, "account-export");
        data.Children.Add(SettingsUi.Card("Export settings",
            "A file with your mailboxes (without passwords), identities, rules, templates and settings.",
            _export, Glyphs.Download));
        // The same card is built again for the offline layout under another id, because the online
        // and offline layouts both exist at once.
        data.Children.Add(SignOutCard("account-signout"));

        var danger = SettingsUi.Section(_online, "Delete account", danger: true,
            id: "account-delete-section");
        danger.Children.Add(SettingsUi.Card("Delete your account and everything in it",
            "Removes your account, mailbox sign-ins and settings from your Hub and signs out every " +
            "device. Nothing is deleted at your mail providers.",
            SettingsUi.Button("Delete account…", () => DeleteAccountAsync(), ButtonKind.Danger,
                id: "account-delete"),
            Glyphs.Delete, danger: true));

        // ---- Offline view ----------------------------------------------
        var offSec = SettingsUi.Section(_offline);
        // While the Hub can't be reached, the offline layout offers only this notice and sign-out.
        offSec.Children.Add(SettingsUi.HubOffline(Ctx, "Your profile, password and account data are kept on your Hub"));
        var offData = SettingsUi.Section(_offline);
        offData.Children.Add(SignOutCard("account-signout-offline"));

        // Both panels stay in the body at all times; ShowOffline collapses one of them.
        b.Body.Children.Add(_online);
        b.Body.Children.Add(_offline);
        // Sets the initial enabled state of both buttons; with untouched fields, both start
        // disabled.
        UpdateProfile();
        UpdatePassword();
        // Sets _wasOffline and the first visible layout before any connection event arrives.
        ShowOffline();
        // Hook receives the actions that subscribe and unsubscribe OnConnection from
        // ConnectionChanged.
        Hook(
            () => Ctx.Session.ConnectionChanged += OnConnection,
            () => Ctx.Session.ConnectionChanged -= OnConnection);
    }

    // The Hub goes away (and comes back) while someone's editing — show or hide the offline view
    // when that changes what can be shown, so typed-in text is never thrown away.
    private void OnConnection()
    {
        // Compares against the layout currently shown, so repeated events reporting the same state
        // change nothing.
        if (HubAway != _wasOffline) ShowOffline();
    }
    private void ShowOffline()
    {
        // Records the mode that is about to be shown; this is what OnConnection compares against
        // next time.
        _wasOffline = HubAway;
        _online.Visibility = _wasOffline ? Visibility.Collapsed : Visibility.Visible;
        _offline.Visibility = _wasOffline ? Visibility.Visible : Visibility.Collapsed;
    }
    /// <summary>
    /// Rechecks the mode each time the page is shown.
    /// </summary>
    public override void OnShown() => ShowOffline();

    /// <summary>
    /// Compared after trimming, so spaces typed around the saved email don't count as a change.
    /// </summary>
    private bool EmailChanged => _email.Text.Trim() != _savedEmail;
    private bool ProfileChanged => _name.Text.Trim() != _savedName || EmailChanged;
    /// <summary>
    /// Example: saved name "Ann" and a name field of "  " make ProfileChanged true, but the trimmed
    /// name is empty, so saving is refused.
    /// </summary>
    private bool CanSaveProfile => ProfileChanged
        && _name.Text.Trim().Length > 0 && _email.Text.Trim().Length > 0;

    private void UpdateProfile()
    {
        _emailPwCard.Visibility = EmailChanged ? Visibility.Visible : Visibility.Collapsed;
        // Skipped while a save runs, because the save itself rewrites the fields, and those
        // TextChanged events must not re-enable the button under the progress ring.
        if (!_busyProfile) _saveProfile.IsEnabled = CanSaveProfile;
    }

    private async Task SaveProfileAsync()
    {
        if (!CanSaveProfile || _busyProfile) return;
        _busyProfile = true;
        var name = _name.Text.Trim();
        var email = _email.Text.Trim();
        var body = new JsonObject { ["name"] = name, ["email"] = email };
        // The current password goes into the request only when the email changed and something was
        // typed. A change to the name alone never includes it.
        if (EmailChanged && _emailPw.Password.Length > 0) body["currentPassword"] = _emailPw.Password;
        await AccountKit.Busy(_saveProfile, async () =>
        {
            try
            {
                var resp = await Ctx.Api.SendJsonAsync(HttpMethod.Patch, "/api/v1/account", body);
                // Prefers the values the server returns, and falls back to what was sent when the
                // response lacks a string field.
                _savedName = AccountKit.Str(resp, "name") ?? name;
                _savedEmail = AccountKit.Str(resp, "email") ?? email;
                // Writing the fields raises TextChanged; because _busyProfile is still set,
                // UpdateProfile only collapses the password card.
                _name.Text = _savedName;
                _email.Text = _savedEmail;
                _emailPw.Password = "";
                var savedEmail = _savedEmail;
                var savedName = _savedName;
                // Pushes the saved name and email into the session's user record with a
                // with-expression copy.
                Ctx.Session.UpdateUser(u => u with { Name = savedName, Email = savedEmail });
                Ctx.Saved("Profile saved");
            }
            catch (Exception ex)
            {
                Ctx.Toast($"Your profile wasn't saved. {SettingsText.ErrorText(ex)}",
                    null, null, true);
            }
        });
        // Cleared after Busy has restored the button content. UpdateProfile then sets the enabled
        // state, because Busy leaves re-enabling to its caller.
        _busyProfile = false;
        UpdateProfile();
    }

    /// <summary>
    /// Only lengths are checked. For example, any current password with a 9-character new one stays
    /// disabled, while a 10-character new one enables the button.
    /// </summary>
    private bool CanChangePassword => _cur.Password.Length > 0 && _next.Password.Length >= 10;
    private void UpdatePassword()
    {
        if (!_busyPw) _changePw.IsEnabled = CanChangePassword;
    }

    private async Task ChangePasswordAsync()
    {
        if (!CanChangePassword || _busyPw) return;
        _busyPw = true;
        // The body is captured before the await, so it holds the passwords as they were when the
        // button was pressed.
        var body = new JsonObject { ["currentPassword"] = _cur.Password, ["newPassword"] = _next.Password };
        await AccountKit.Busy(_changePw, async () =>
        {
            try
            {
                await Ctx.Api.SendJsonAsync(HttpMethod.Post, "/api/v1/account/password", body);
                // Clearing the boxes raises PasswordChanged, but _busyPw keeps the button disabled
                // until Busy has finished.
                _cur.Password = "";
                _next.Password = "";
                Ctx.Toast("Password changed. Your other devices were signed out.");
            }
            catch (Exception ex)
            {
                Ctx.Toast($"Your password wasn't changed. {SettingsText.ErrorText(ex)}", null, null, true);
            }
        });
        // Once Busy returns, UpdatePassword disables the button again if the boxes were cleared by
        // a successful change.
        _busyPw = false;
        UpdatePassword();
    }

    private async Task ExportAsync()
    {
        // There is nothing to validate for an export, so only the busy flag guards it.
        if (_busyExport) return;
        _busyExport = true;
        // The suggested file name includes the current UTC date in yyyy-MM-dd form.
        await AccountKit.Busy(_export, () => Ctx.DownloadToFileAsync(
            "/api/v1/account/export", $"postern-export-{DateTime.UtcNow:yyyy-MM-dd}.json",
            ".json", "JSON file"));
        _busyExport = false;
        // Re-enabled every time, since Busy never restores IsEnabled.
        _export.IsEnabled = true;
    }

    /// <summary>
    /// The button runs AccountKit.SignOutAsync, which asks for confirmation in a dialog before
    /// signing out.
    /// </summary>
    private Border SignOutCard(string id) => SettingsUi.Card("Sign out",
        "Signs this computer out and removes the mail saved on it.",
        SettingsUi.Button("Sign out…", () => AccountKit.SignOutAsync(Ctx),
            ButtonKind.Standard, id: id),
        Glyphs.SignOut);

    private async Task DeleteAccountAsync()
    {
        // A new dialog is built for each click; a Width of NaN lets the password box size itself
        // to the dialog.
        var pw = AccountKit.Password("Password", "account-delete-password");
        pw.Width = double.NaN;
        var err = SettingsUi.FieldError(id: "account-delete-error");
        var body = SettingsUi.VStack(12,
            SettingsUi.Text("This can't be undone. Enter your password to confirm.",
                "BodyTextBlockStyle", wrap: true),
            AccountKit.Field("Password", pw),
            err);
        var dlg = SettingsUi.Dialog("Delete your account?", body, "Delete account", "Cancel",
            danger: true);
        SettingsUi.WithId(dlg, "account-delete-dialog");
        // The primary button stays disabled until a password is typed.
        dlg.IsPrimaryButtonEnabled = false;
        bool busy = false;
        // Ignored while the request runs, so the button's state isn't changed partway through a
        // delete.
        pw.PasswordChanged += (_, _) => { if (!busy) dlg.IsPrimaryButtonEnabled = pw.Password.Length > 0; };
        // Refuses every close, Cancel included, while the delete request is in flight.
        dlg.Closing += (_, e) => { if (busy) e.Cancel = true; };
        // The callback's result decides whether the dialog may close: false keeps it open with the
        // error shown, so the user can try again.
        SettingsUi.OnPrimary(dlg, async () =>
        {
            if (pw.Password.Length == 0) return false;
            busy = true;
            SettingsUi.SetError(err, null);
            try
            {
                await Ctx.Api.SendJsonAsync(HttpMethod.Delete, "/api/v1/account",
                    new JsonObject { ["password"] = pw.Password });
            }
            catch (Exception ex)
            {
                busy = false;
                SettingsUi.SetError(err, $"Your account wasn't deleted. {SettingsText.ErrorText(ex)}");
                return false;
            }
            busy = false;
            return true;
        });
        // Only a completed delete returns Primary; Cancel returns here without touching the local
        // session.
        if (await Ctx.ShowDialogAsync(dlg) != ContentDialogResult.Primary) return;
        // The device's own cache and sign-in go too — leaving either behind is worse than this.
        try { await Ctx.Session.SignOutAsync(); } catch (Exception ex) { Log.Info($"delete account: local sign-out: {ex.Message}"); }
        // Runs whether or not the local sign-out succeeded.
        Ctx.CloseWindow();
    }
}

/// <summary>
/// Helpers shared by the settings pages: JSON field reads, password boxes, layout rows, the
/// busy-button wrapper and dialogs that confirm, then run an action.
/// </summary>
internal static class AccountKit
{
    /// <summary>
    /// Returns null when the node, the key or the value is missing, or when the value isn't a
    /// string; for example, {"name": 5} gives null.
    /// </summary>
    public static string? Str(JsonNode? n, string key) => n?[key] as JsonValue is { } v && v.TryGetValue(out string? s) ? s : null;
    /// <summary>
    /// False for a missing or non-boolean value, true only for JSON true.
    /// </summary>
    public static bool Bool(JsonNode? n, string key) => n?[key] as JsonValue is { } v && v.TryGetValue(out bool b) && b;

    public static InputScope Scope(InputScopeNameValue name) => new() { Names = { new InputScopeName(name) } };

    /// <summary>
    /// Every password box gets the same 280 width, plus an id and an accessible name.
    /// </summary>
    public static PasswordBox Password(string name, string id) =>
        SettingsUi.WithId(new PasswordBox { Width = 280 }, id, name);

    /// <summary>A labelled field on its own line — for fields that don't fit beside their label.</summary>
    public static StackPanel Field(string label, FrameworkElement box)
    {
        var l = SettingsUi.Text(label, "BodyTextBlockStyle", wrap: true);
        // The visible label is the field's accessible name — the one place a box is built for
        // both screen readers and UI tests.
        AutomationProperties.SetLabeledBy(box, l);
        // Fills in an accessible name only when none is set yet, so a name already given through
        // WithId is kept.
        if (box is Control c && string.IsNullOrEmpty(AutomationProperties.GetName(c)))
            AutomationProperties.SetName(c, label);
        return SettingsUi.VStack(4, l, box);
    }

    /// <summary>Right-aligned bottom action row — the platforms' standard save placement.</summary>
    public static Grid EndRow(UIElement button)
    {
        var row = new Grid { Margin = new Thickness(0, 4, 0, 0) };
        // Right-aligns the button inside the full-width grid row.
        if (button is FrameworkElement e) e.HorizontalAlignment = HorizontalAlignment.Right;
        row.Children.Add(button);
        return row;
    }

    /// <summary>Runs an action on a button with a progress ring; re-enabling is the action's job.</summary>
    public static async Task Busy(Button b, Func<Task> work)
    {
        // The original content is kept so it can be restored, and the accessible name is used as
        // the text beside the ring.
        var old = b.Content;
        var name = AutomationProperties.GetName(b);
        b.IsEnabled = false;
        b.Content = SettingsUi.HStack(8,
            new ProgressRing { Width = 14, Height = 14, IsActive = true },
            new TextBlock { Text = name });
        // The content is restored even if work throws, but IsEnabled is not, so the caller decides
        // when the button works again.
        try { await work(); } finally { b.Content = old; }
    }

    /// <summary>A destructive confirmation whose own button runs the change.</summary>
    public static async Task<bool> ConfirmRunAsync(SettingsContext ctx, string title, string body,
        string primary, string? done, Func<Task> run, string id)
    {
        // The error field's id is derived from the dialog id, e.g. an id of "x" gives "x-error".
        var err = SettingsUi.FieldError(id: id + "-error");
        var dlg = SettingsUi.Dialog(title,
            SettingsUi.VStack(12, SettingsUi.Text(body, "BodyTextBlockStyle", wrap: true), err),
            primary, "Cancel", danger: true);
        SettingsUi.WithId(dlg, id);
        bool busy = false;
        // Blocks closing, Cancel included, while run is in progress.
        dlg.Closing += (_, e) => { if (busy) e.Cancel = true; };
        SettingsUi.OnPrimary(dlg, async () =>
        {
            busy = true;
            SettingsUi.SetError(err, null);
            // On failure, the error shows in the dialog and false keeps the dialog open; finally
            // clears busy either way, so Cancel works again.
            try { await run(); return true; }
            catch (Exception ex) { SettingsUi.SetError(err, SettingsText.ErrorText(ex)); return false; }
            finally { busy = false; }
        });
        var ok = await ctx.ShowDialogAsync(dlg) == ContentDialogResult.Primary;
        // With done set to null, no toast follows a confirmed run.
        if (ok && done is { }) ctx.Toast(done);
        return ok;
    }

    /// <summary>Signs the whole account out of this device and closes the window.</summary>
    public static async Task SignOutAsync(SettingsContext ctx)
    {
        var body = "The mail saved on this computer is removed. Nothing is deleted from your mailboxes.";
        // n is bound only when the Hub reports more than zero pending changes; SettingsText.Plural
        // then picks the singular or the plural sentence to append.
        if (ctx.State.Hub?.PendingChanges is > 0 and var n)
            body += $" {SettingsText.Plural(n, "{n} change that hasn't been sent yet will be lost.", "{n} changes that haven't been sent yet will be lost.")}";
        var err = SettingsUi.FieldError(id: "signout-error");
        var dlg = SettingsUi.Dialog("Sign out?",
            SettingsUi.VStack(12, SettingsUi.Text(body, "BodyTextBlockStyle", wrap: true), err),
            "Sign out", "Cancel", danger: true);
        SettingsUi.WithId(dlg, "signout-dialog");
        bool busy = false;
        dlg.Closing += (_, e) => { if (busy) e.Cancel = true; };
        SettingsUi.OnPrimary(dlg, async () =>
        {
            busy = true;
            SettingsUi.SetError(err, null);
            // A failed sign-out keeps the dialog open with the reason shown.
            try { await ctx.Session.SignOutAsync(); return true; }
            catch (Exception ex) { SettingsUi.SetError(err, $"Couldn't sign out. {SettingsText.ErrorText(ex)}"); return false; }
            finally { busy = false; }
        });
        // The window closes only after a successful sign-out.
        if (await ctx.ShowDialogAsync(dlg) == ContentDialogResult.Primary) ctx.CloseWindow();
    }
}
