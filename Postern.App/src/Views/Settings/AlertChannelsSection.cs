/*
 * Edits the Rules alert channels: one card per channel kind, each with its own on/off switch,
 * fields, Save and Send test. A loader fetches the whole channel set and treats a reply that is
 * not an object as an error. On each render it puts one ChannelEditor per kind into a single
 * ChannelsHolder that they all share. Every save replaces the holder's set with the server's
 * answer, so all editors compare their drafts against the latest saved state. Refresh works out
 * visibility, placeholders and button states from the page draft against that saved state.
 * SaveAsync writes the saved values back into the controls, and TestAsync saves any unsaved
 * changes before asking for a test.
 */
using System;
using System.Net.Http;
using System.Text.Json.Nodes;
using System.Threading.Tasks;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Automation;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Shapes;
using Postern.Core.Settings;

namespace Postern.App.Views.Settings;

/// <summary>
/// Alert channels on Rules: each kind on its own card, switched on and given its address once.
/// "Send test" saves unsaved changes first, so it always tries what is on the page.
/// </summary>
public sealed class AlertChannelsSection : StackPanel
{
    /// <summary>The whole set, shared by both cards so a save from one keeps the other.</summary>
    private sealed class ChannelsHolder(JsonObject channels)
    {
        /// <summary>
        /// Replaced by SaveAsync with each server answer; SecretSet and the dirty check read it.
        /// </summary>
        public JsonObject Channels { get; set; } = channels;
    }

    public AlertChannelsSection(SettingsContext ctx)
    {
        Spacing = 28;
        var section = SettingsUi.Section(this, "Alerts about rules", "Get a message elsewhere when rule mail needs you: sending was paused, a message couldn't be sent, or a mailbox needs you to sign in.", false, "alerts-channels");
        // Throwing here instead of using an empty set lets the loader show an error rather than
        // blank cards.
        var loader = new Loader<JsonObject>(ctx, "the rule settings",
            async () => await ctx.Api.GetJsonAsync("/api/v1/alerts/channels") as JsonObject
                        ?? throw new InvalidOperationException("Unexpected answer from the mail service."),
            channels =>
            {
                // A new holder is made on each render, so editors from a reload never share state
                // with older ones.
                var holder = new ChannelsHolder(channels);
                var stack = new StackPanel { Spacing = 4 };
                foreach (var kind in AlertChannelModel.Kinds)
                    stack.Children.Add(new ChannelEditor(ctx, kind, holder));
                return stack;
            },
            "alerts");
        section.Children.Add(loader.View);
        loader.Reload();
    }

    private sealed class ChannelEditor : StackPanel
    {
        private readonly SettingsContext _ctx;
        private readonly string _kind;
        private readonly ChannelsHolder _holder;
        private readonly ToggleSwitch _toggle;
        private readonly Border _fields;
        private readonly TextBox? _server;
        private readonly TextBox? _topic;
        private readonly PasswordBox _secret;
        private readonly HyperlinkButton _clear;
        private readonly InfoBar _error;
        private readonly Button _save;
        private readonly Button _test;
        /// <summary>
        /// The switch's state on the page, which can differ from the saved state until a save
        /// finishes.
        /// </summary>
        private bool _enabled;
        /// <summary>
        /// Set by "Remove it" and sent with the draft. Typing a secret or a finished save sets it
        /// back to false.
        /// </summary>
        private bool _clearSecret;
        private bool _busy;
        /// <summary>
        /// True while SaveAsync writes saved values into the boxes, so their change events skip
        /// Refresh on a half-updated draft.
        /// </summary>
        private bool _quiet;

        public ChannelEditor(SettingsContext ctx, string kind, ChannelsHolder holder)
        {
            _ctx = ctx;
            _kind = kind;
            _holder = holder;
            Spacing = 0;

            var name = AlertChannelModel.Name(kind);
            // The boxes start from the saved values, but the secret box always starts empty.
            var draft = AlertChannelModel.Draft(holder.Channels, kind);
            _enabled = draft.Enabled;
            var id = "alerts-" + kind;
            _toggle = SettingsUi.Toggle(draft.Enabled, OnToggle, "Send alerts to " + name, id + "-toggle");

            // Collapsed, not hidden from layout: a switched-off channel is one row.
            Children.Add(SettingsUi.Card(name,
                kind switch { "ntfy" => "Push messages through ntfy.sh or your own ntfy server.",
                              "discord" => "A message in a Discord channel.",
                              _ => "Push messages through your Gotify server." },
                _toggle, kind == "discord" ? Glyphs.People : Glyphs.Bell, id: id));

            var fields = new StackPanel { Spacing = 12 };
            // Fields depend on the kind: Discord gets only the webhook box, ntfy gets server,
            // topic and token, and any other kind gets server and token.
            if (kind != "discord")
            {
                _server = new TextBox { Header = "Server", Text = draft.Server, IsSpellCheckEnabled = false,
                                        PlaceholderText = kind == "ntfy" ? "https://ntfy.sh" : "https://gotify.example.com" };
                AutomationProperties.SetAutomationId(_server, id + "-server");
                _server.TextChanged += (_, _) => Refresh();
                fields.Children.Add(_server);
            }
            if (kind == "ntfy")
            {
                _topic = new TextBox { Header = "Topic", Text = draft.Topic, IsSpellCheckEnabled = false, PlaceholderText = "my-mail-alerts" };
                AutomationProperties.SetAutomationId(_topic, id + "-topic");
                _topic.TextChanged += (_, _) => Refresh();
                fields.Children.Add(_topic);
            }
            _secret = new PasswordBox { Header = kind == "discord" ? "Webhook address" : kind == "ntfy" ? "Access token (optional)" : "App token" };
            AutomationProperties.SetAutomationId(_secret, id + "-secret");
            _secret.PasswordChanged += (_, _) =>
            {
                // Typing a secret cancels a pending removal.
                if (_secret.Password.Length > 0) _clearSecret = false;
                Refresh();
            };
            fields.Children.Add(_secret);

            _clear = SettingsUi.Link("Remove it", () => { _clearSecret = true; Refresh(); }, id + "-clear");
            fields.Children.Add(_clear);

            _error = SettingsUi.Info(null, "", InfoBarSeverity.Error, false, id + "-error");
            _error.IsOpen = false;
            fields.Children.Add(_error);

            _test = SettingsUi.Button("Send test", () => TestAsync(), ButtonKind.Standard, null, id + "-test");
            _save = SettingsUi.Button("Save", () => SaveAsync(), ButtonKind.Accent, null, id + "-save");
            var actions = SettingsUi.HStack(8, _test, _save);
            actions.HorizontalAlignment = HorizontalAlignment.Right;
            fields.Children.Add(actions);

            _fields = SettingsUi.CardBorder(fields, new Thickness(58, 12, 16, 16)); // indent past the card icon
            _fields.Margin = new Thickness(0, -1, 0, 0);
            Children.Add(_fields);
            // Sets the first visibility, placeholder and button states.
            Refresh();
        }

        /// <summary>
        /// Boxes that this kind doesn't have count as empty strings.
        /// </summary>
        private ChannelDraft Draft() => new(_enabled, _server?.Text ?? "", _topic?.Text ?? "", _secret.Password, _clearSecret);

        /// <summary>
        /// Reads the saved set, not the secret box.
        /// </summary>
        private bool SecretSet => AlertChannelModel.SecretConfigured(_holder.Channels, _kind);

        private void Refresh()
        {
            if (_quiet) return;
            var draft = Draft();
            // Save is allowed only when the page differs from the saved state; Send test is
            // allowed whenever nothing is running, because it saves first.
            var dirty = AlertChannelModel.Dirty(draft, AlertChannelModel.Draft(_holder.Channels, _kind));
            _fields.Visibility = _enabled ? Visibility.Visible : Visibility.Collapsed;
            // A pending removal comes first, then a saved secret, then the Discord example
            // address.
            _secret.PlaceholderText = _clearSecret ? "Will be removed"
                : SecretSet ? "Saved. Type to replace it."
                : _kind == "discord" ? "https://discord.com/api/webhooks/…" : "";
            // Example: a saved secret, an empty box and no pending removal shows "Remove it";
            // typing or clicking it hides the link again.
            _clear.Visibility = SecretSet && draft.Secret.Length == 0 && !_clearSecret ? Visibility.Visible : Visibility.Collapsed;
            _save.IsEnabled = !_busy && dirty;
            _test.IsEnabled = !_busy;
        }

        /// <summary>
        /// Switching a channel off saves at once. Switching it on saves at once when a secret is
        /// already saved, or for ntfy, which needs none; otherwise the fields wait for Save.
        /// </summary>
        private void OnToggle(bool on)
        {
            _enabled = on;
            Refresh();
            // The task is not awaited; SaveAsync shows its own errors.
            if (!on || SecretSet || _kind == "ntfy") _ = SaveAsync();
        }

        private void ShowError(string? text) { _error.Message = text ?? ""; _error.IsOpen = text != null; }

        private async Task<bool> SaveAsync()
        {
            // Returning false makes TestAsync stop instead of testing.
            if (_busy) return false;
            _busy = true;
            _save.IsEnabled = false;
            _test.IsEnabled = false;
            ShowError(null);
            try
            {
                // A reply that is not an object leaves the holder as it was, and the controls are
                // then reset to that earlier saved state.
                if (await _ctx.Api.SendJsonAsync(HttpMethod.Put, "/api/v1/alerts/channels", AlertChannelModel.Input(_kind, Draft())) is JsonObject fresh)
                    _holder.Channels = fresh;
                var back = AlertChannelModel.Draft(_holder.Channels, _kind);
                // Set back to false again in finally, in case writing the controls throws.
                _quiet = true;
                _enabled = back.Enabled;
                SettingsUi.SetQuietly(_toggle, back.Enabled);
                if (_server != null) _server.Text = back.Server;
                if (_topic != null) _topic.Text = back.Topic;
                // The box is emptied, so a saved secret now shows through the placeholder.
                _secret.Password = "";
                _clearSecret = false;
                _quiet = false;
                _ctx.Saved("Saved");
                return true;
            }
            catch (Exception ex)
            {
                var named = SettingsText.ParseFieldError(ex);
                // A field error's message is shown when one can be parsed; otherwise the general
                // error text is shown.
                ShowError(named.HasValue ? named.Value.Item2 : SettingsText.ErrorText(ex));
                // A failed switch-off keeps the server's state, so the switch and the fields
                // (with the error) match what is really saved.
                if (!_enabled)
                {
                    // Reads the saved set, which the failed save did not change.
                    _enabled = AlertChannelModel.Draft(_holder.Channels, _kind).Enabled;
                    SettingsUi.SetQuietly(_toggle, _enabled);
                }
                return false;
            }
            finally
            {
                // Refresh runs after _busy is cleared, so the buttons come back on.
                _quiet = false;
                _busy = false;
                Refresh();
            }
        }

        private async Task TestAsync()
        {
            var name = AlertChannelModel.Name(_kind);
            // Nothing happens while a save or another test is running.
            if (_busy) return;
            // Test what is on the page: unsaved changes are saved first.
            if (AlertChannelModel.Dirty(Draft(), AlertChannelModel.Draft(_holder.Channels, _kind)) && !await SaveAsync())
                return;
            // Set only after the save, because SaveAsync returns false while _busy is set.
            _busy = true;
            Refresh();
            try
            {
                var result = await _ctx.Api.SendJsonAsync(HttpMethod.Post, "/api/v1/alerts/channels/test",
                    new JsonObject { ["channel"] = _kind });
                // A reply without "ok" true counts as failed, and its "error" text is shown.
                if (RuleModel.Bool(result, "ok"))
                    _ctx.Toast("Test sent to " + name + ". Check that it arrived.", null, null, false);
                else
                    _ctx.Toast("The test didn't arrive. " + RuleModel.Str(result, "error"), null, null, true);
            }
            catch (Exception ex) { _ctx.Toast("The test didn't arrive. " + SettingsText.ErrorText(ex), null, null, true); }
            finally
            {
                _busy = false;
                Refresh();
            }
        }
    }
}
