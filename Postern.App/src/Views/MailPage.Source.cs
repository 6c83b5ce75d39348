/*
 * Shows a message's raw source in a read-only dialog and, when the source downloaded, lets the
 * user save those exact bytes as an .eml file.
 */
using System;
using System.IO;
using System.Text;
using System.Threading.Tasks;
using Postern.App.Services;
using Postern.App.Services.Desktop;
using Postern.Core.Api;
using Postern.Core.Commands;
using Postern.Core.Models;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Automation;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Media;

namespace Postern.App.Views;

public sealed partial class MailPage : UserControl, ICommandContext
{
    /// <summary>
    /// The message's raw source in a read-only dialog. When it loaded, the dialog offers to save
    /// it as an .eml file.
    /// </summary>
    private async Task ShowSourceAsync(Message m)
    {
        var sourceBox = new TextBox
        {
            IsReadOnly = true,
            AcceptsReturn = true,
            TextWrapping = TextWrapping.NoWrap,
            FontFamily = new FontFamily("Cascadia Mono, Consolas"),
            FontSize = 12,
            Height = 460,
            Width = 720,
        };
        ScrollViewer.SetHorizontalScrollBarVisibility(sourceBox, ScrollBarVisibility.Auto);
        ScrollViewer.SetVerticalScrollBarVisibility(sourceBox, ScrollBarVisibility.Auto);
        AutomationProperties.SetAutomationId(sourceBox, "SourceText");

        // raw stays empty if the download fails, which leaves the dialog without a primary button,
        // so the save step cannot be reached.
        var raw = Array.Empty<byte>();
        try
        {
            using var buffer = new MemoryStream();
            // The id is escaped so characters such as '/' cannot alter the request path.
            await _s.Api.DownloadAsync("/api/v1/messages/" + Uri.EscapeDataString(m.Id) + "/raw", buffer);
            raw = buffer.ToArray();
            // The text is decoded as UTF-8 only for display; saving writes the undecoded bytes.
            sourceBox.Text = Encoding.UTF8.GetString(raw);
        }
        catch (PosternApiException e) { sourceBox.Text = "Couldn't load the source. " + e.Message; }

        // An empty PrimaryButtonText gives the dialog no primary button, and a successful
        // zero-byte download lands in that case too.
        var dialog = new ContentDialog
        {
            XamlRoot = XamlRoot,
            Title = "Message source",
            Content = sourceBox,
            PrimaryButtonText = raw.Length != 0 ? "Save as .eml…" : "",
            CloseButtonText = "Close",
            RequestedTheme = ActualTheme,
            Resources = { ["ContentDialogMaxWidth"] = 800d },
        };
        // Raising the dialog's width cap through ContentDialogMaxWidth lets the 720-wide text box
        // fit; any result other than Primary ends the method.
        if (await dialog.ShowAsync() != ContentDialogResult.Primary) return;

        try
        {
            var path = await Pickers.SaveAsync(_windowHandle(), SafeName(m.Subject), "Email message", ".eml");
            // A null path from the picker writes nothing.
            if (path is not null) await File.WriteAllBytesAsync(path, raw);
        }
        catch (Exception e)
        {
            Log.Info("original: save: " + e.Message);
            ShowNotice("The message wasn't saved. " + e.Message, true);
        }
    }
}
