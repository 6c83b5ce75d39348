/*
 * Shows the AI assist settings page and saves the AI provider, model, web address and key to the
 * Hub. The constructor builds the page once settings are loaded and shows a spinner until then,
 * and later settings changes only re-read the live switches. Build adds the on/off switch and a
 * loader that fetches the AI config. Each time the config arrives, Take copies it into the page's
 * fields and Form is drawn from those fields. The form's boxes write straight back into the
 * fields. Save sends the fields with a PUT and takes the saved answer back the same way.
 */
using System;
using System.Net.Http;
using System.Text.Json.Nodes;
using System.Threading.Tasks;
using Microsoft.UI;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Input;
using Microsoft.UI.Xaml.Media;
using Postern.Core.Settings;

namespace Postern.App.Views.Settings;

/// <summary>
/// The one place a person brings an AI key.
/// </summary>
public sealed class AiPage : SettingsPage
{
    /// <summary>
    /// Built once in the constructor; its body is cleared and refilled by Build.
    /// </summary>
    private readonly PageBuilder _page;
    /// <summary>
    /// Set at the start of Build, so OnSettings builds at most once and afterwards only refreshes
    /// the live switches.
    /// </summary>
    private bool _built;
    /// <summary>
    /// Null until Build reaches the AI service section; Save does nothing while it is null.
    /// </summary>
    private Loader<JsonObject>? _config;
    /// <summary>
    /// Stops a save from the Save button and a save from Enter running at the same time.
    /// </summary>
    private bool _busy;
    /// <summary>
    /// Holds the switches made through _live.Switch, which Refresh re-reads when settings change.
    /// </summary>
    private readonly LiveSettings _live = new();

    /// <summary>
    /// The form's current values, written by the boxes as they change, so they outlast a re-render
    /// of Form and are what Save sends.
    /// </summary>
    private string _provider = "anthropic";
    private string _model = "";
    private string _baseUrl = "";
    /// <summary>
    /// Only ever filled by typing, never from the server, and emptied after a successful save.
    /// </summary>
    private string _apiKey = "";

    /// <summary>Builds.</summary>
    /// <param name="ctx">The service, navigation and the Settings context.</param>
    public AiPage(SettingsContext ctx) : base(ctx)
    {
        _page = NewPage("AI assist", "Optional. You bring your own key. Your Hub talks to the AI service, and nothing is sent unless you press Summarize or Draft with AI.");

        // Settings may arrive after the page opens, so the page is built or refreshed when they do.
        Hook(
            () => Ctx.SettingsChanged += OnSettings,
            () => Ctx.SettingsChanged -= OnSettings);

        // When settings are not loaded yet, the spinner stays until OnSettings calls Build, which
        // clears it.
        if (Ctx.SettingsLoaded) Build();
        else _page.Body.Children.Add(SettingsUi.Spinner(20));
    }

    private void OnSettings()
    {
        // Before the first build, each change retries it once settings are loaded; after it, only
        // the switches are re-read, so unsaved form edits are kept.
        if (!_built) { if (Ctx.SettingsLoaded) Build(); return; }
        _live.Refresh();
    }

    private void Build()
    {
        _built = true;
        _page.Body.Children.Clear();

        // Without the AI service in this Hub, say so and show nothing else.
        if (!Ctx.Has("ai"))
        {
            SettingsUi.Section(_page.Body, null, null, false, "ai-section")
                .Children.Add(SettingsUi.Card("AI assist isn't turned on for your Hub", "A Hub admin can turn it on.", null, Glyphs.Sparkle, id: "ai-unavailable"));
            return;
        }

        SettingsUi.Section(_page.Body, null, null, false, "ai-section")
            .Children.Add(SettingsUi.Card(
                "Show AI buttons", "Adds Summarize to conversations and Draft with AI to replies.",
                _live.Switch(() => Ctx.ABool("aiEnabled", false),
                             v => Ctx.SetAccountAsync("aiEnabled", v), "Show AI buttons", "ai-enabled"),
                Glyphs.Sparkle, id: "ai-enabled-card"));

        var service = SettingsUi.Section(_page.Body, "AI service", null, false, "ai-section-service");
        // A reply that is not a JSON object becomes an empty one, so Take falls back to the
        // "anthropic" provider.
        _config = new Loader<JsonObject>(Ctx, "the AI settings",
            async () => await Ctx.Api.GetJsonAsync("/api/v1/ai/config") as JsonObject ?? new JsonObject(),
            Form, "AI assist");
        // Take must run before Render, because Form reads provider, model and address from the
        // fields rather than from the config.
        _config.Arrived += c => { Take(c); _config.Render(); };
        service.Children.Add(_config.View);
        _config.Reload();
    }

    private void Take(JsonObject c)
    {
        // A missing or empty provider becomes "anthropic"; model and address are taken as
        // returned.
        _provider = RuleModel.Str(c, "provider") is { Length: > 0 } p ? p : "anthropic";
        _model = RuleModel.Str(c, "model");
        _baseUrl = RuleModel.Str(c, "baseUrl");
    }

    private UIElement Form(JsonObject cfg)
    {
        // The key itself never comes back, only whether one is saved; when one is, the key box
        // shows a masked placeholder.
        var hasKey = RuleModel.Bool(cfg, "hasKey");
        var panel = new StackPanel { Spacing = 4 };

        var providers = new List<(string Value, string Label)>(new[] { ("anthropic", "Anthropic"), ("openai-compatible", "OpenAI-compatible or local") });
        // The selection is read below by index: 0 maps to "anthropic" and any other index to
        // "openai-compatible", following the order of the list above.
        var provider = SettingsUi.Choice(providers, _provider, _ => { }, "Provider", "ai-provider", 240);

        var modelDesc = SettingsUi.Caption("");
        var model = new TextBox { Text = _model, Width = 280, IsSpellCheckEnabled = false };
        SettingsUi.WithId(model, "ai-model", "Model");
        model.TextChanged += (_, _) => _model = model.Text;

        var url = new TextBox { Text = _baseUrl, Width = 280, IsSpellCheckEnabled = false,
                                InputScope = new InputScope { Names = { new InputScopeName(InputScopeNameValue.Url) } } };
        SettingsUi.WithId(url, "ai-url", "Web address");
        url.TextChanged += (_, _) => _baseUrl = url.Text;
        var urlCard = SettingsUi.Card("Web address", "For example http://ollama.local:11434/v1", url, Glyphs.Globe, id: "ai-url-card");

        var key = new PasswordBox { Password = _apiKey, Width = 280, PlaceholderText = hasKey ? "••••••••" : "",
                                    FontFamily = new FontFamily("Cascadia Mono, Consolas") };
        SettingsUi.WithId(key, "ai-key", "API key");
        key.PasswordChanged += (_, _) => _apiKey = key.Password;

        // Sets the model hint and shows the address card only for "openai-compatible"; it is
        // called once below so the first draw matches _provider.
        void showUrl()
        {
            modelDesc.Text = _provider == "anthropic" ? "For example claude-haiku-5-5 for summaries, claude-sonnet-5-5 for drafting."
                                                      : "The model name your service expects.";
            urlCard.Visibility = _provider == "openai-compatible" ? Visibility.Visible : Visibility.Collapsed;
        }
        provider.SelectionChanged += (_, _) =>
        {
            // An index of -1 means nothing is selected, and the current provider is kept.
            if (provider.SelectedIndex < 0) return;
            _provider = provider.SelectedIndex == 0 ? "anthropic" : "openai-compatible";
            showUrl();
        };
        showUrl();

        var save = SettingsUi.AsyncButton("Save", Save, ButtonKind.Accent, null, "ai-save");
        // Enter in the model, address or key box saves unless a save is running or the button is
        // off.
        SettingsUi.OnEnter(model, () => { if (!_busy && save.IsEnabled) SaveFromEnter(save); });
        SettingsUi.OnEnter(url, () => { if (!_busy && save.IsEnabled) SaveFromEnter(save); });
        SettingsUi.OnEnter(key, () => { if (!_busy && save.IsEnabled) SaveFromEnter(save); });

        panel.Children.Add(SettingsUi.Card("Provider", null, provider, Glyphs.Cloud, id: "ai-provider-card"));
        panel.Children.Add(SettingsUi.Card("Model", modelDesc, model, Glyphs.Sparkle, id: "ai-model-card"));
        panel.Children.Add(urlCard);
        panel.Children.Add(SettingsUi.Card("API key", hasKey ? "A key is saved on your Hub. Enter a new one to replace it." : "Saved on your Hub, encrypted.",
            key, Glyphs.Key, id: "ai-key-card"));

        save.HorizontalAlignment = HorizontalAlignment.Right;
        save.Margin = new Thickness(0, 8, 0, 0);
        panel.Children.Add(save);
        return panel;
    }

    private async Task SaveFromEnter(Button save)
    {
        // The button is off for the whole save and is switched back on in finally, whatever Save
        // does.
        save.IsEnabled = false;
        try { await Save(); }
        finally { save.IsEnabled = true; }
    }

    private async Task Save()
    {
        // Returns quietly if a save is already running or Build has not made the loader yet.
        if (_busy || _config == null) return;
        _busy = true;
        // If the PUT throws, the fields and the typed key are kept so the person can retry, and an
        // error toast is shown.
        try
        {
            // Only the provider is always sent; empty values are left out. Example: provider
            // "anthropic", model "m", no address or key gives
            // {"provider":"anthropic","model":"m"}.
            var body = new JsonObject { ["provider"] = _provider };
            if (_model.Length > 0) body["model"] = _model;
            if (_baseUrl.Length > 0) body["baseUrl"] = _baseUrl;
            if (_apiKey.Length > 0) body["apiKey"] = _apiKey;

            var saved = await Ctx.Api.SendJsonAsync(HttpMethod.Put, "/api/v1/ai/config", body) as JsonObject ?? new JsonObject();
            // A later save sends no apiKey unless a new key is typed.
            _apiKey = "";
            Take(saved);
            // Take runs first, so anything the loader draws from the saved answer shows the saved
            // values.
            _config.SetData(saved);
            Ctx.Saved("AI settings saved");
        }
        catch (Exception ex) { Ctx.Toast("The AI settings weren't saved. " + SettingsText.ErrorText(ex), null, null, true); }
        finally { _busy = false; }
    }
}
