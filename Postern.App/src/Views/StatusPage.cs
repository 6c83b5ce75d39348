/*
 * Builds one centered status layout for three situations. While starting or signing out, it shows
 * a spinner with a message. When opening has failed, it shows a problem title, a hint, two buttons
 * and optional technical details. The buttons do no work themselves; they raise RetryRequested or
 * SignOutRequested for the host to handle. Everything is built in the constructor, so showing a
 * different mode takes a new instance.
 */
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;

namespace Postern.App.Views;

/// Shared by the scenes shown while the app opens the user's mail (the start-up screen), while
/// signing out, and when opening fails — one place owns the progress and problem layout.
public sealed class StatusPage : UserControl
{
    public enum Mode { Starting, SigningOut, Failed }

    /// <summary>
    /// Raised only by the Failed layout's buttons; with no subscriber, a click does nothing.
    /// </summary>
    public event Action? RetryRequested;
    public event Action? SignOutRequested;

    public StatusPage(
        Mode mode, string hubName,
        (string Title, string Message)? problem = null, string technical = "")
    {
        var panel = new StackPanel
        {
            MaxWidth = 460,
            Spacing = 12,
            HorizontalAlignment = HorizontalAlignment.Center,
            VerticalAlignment = VerticalAlignment.Center,
        };
        if (mode is not Mode.Failed)
        {
            panel.Children.Add(new ProgressRing { IsActive = true, Width = 40, Height = 40 });
            // An empty hub name drops the "from …" part of the starting message.
            panel.Children.Add(new TextBlock
            {
                Text = mode == Mode.Starting
                    ? (string.IsNullOrEmpty(hubName) ? "Opening your mail…" : $"Opening your mail from {hubName}…")
                    : "Signing out…",
                Style = (Style)Application.Current.Resources["BodyStrongTextBlockStyle"],
                HorizontalAlignment = HorizontalAlignment.Center,
            });
        }
        else
        {
            // A null problem falls back to a generic title and the hint "Try again."
            var (title, hint) = problem ?? ("Postern couldn't open your mail", "Try again.");
            panel.Children.Add(new TextBlock
            {
                Text = title,
                Style = (Style)Application.Current.Resources["SubtitleTextBlockStyle"],
                TextWrapping = TextWrapping.Wrap,
            });
            panel.Children.Add(new TextBlock { Text = hint, TextWrapping = TextWrapping.Wrap });
            var buttons = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 8 };
            var retry = new Button
            {
                Content = "Try again",
                Style = (Style)Application.Current.Resources["AccentButtonStyle"],
            };
            retry.Click += (_, _) => RetryRequested?.Invoke();
            var signOut = new Button { Content = "Sign out of this computer" };
            signOut.Click += (_, _) => SignOutRequested?.Invoke();
            buttons.Children.Add(retry);
            buttons.Children.Add(signOut);
            panel.Children.Add(buttons);
            // Details appear only when technical text is non-blank, and the text is selectable so
            // it can be copied.
            if (!string.IsNullOrWhiteSpace(technical))
                panel.Children.Add(new Expander
                {
                    Header = "Details",
                    HorizontalAlignment = HorizontalAlignment.Stretch,
                    HorizontalContentAlignment = HorizontalAlignment.Stretch,
                    Content = new TextBlock
                    {
                        Text = technical, IsTextSelectionEnabled = true, TextWrapping = TextWrapping.Wrap,
                        FontFamily = new Microsoft.UI.Xaml.Media.FontFamily("Cascadia Mono, Consolas"),
                        FontSize = 12,
                    },
                });
        }
        // The control's whole content is this single panel.
        Content = panel;
    }
}
