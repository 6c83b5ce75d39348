using Microsoft.UI.Text;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Automation;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Markup;
using Microsoft.UI.Xaml.Media;
using Postern.Core;


namespace Postern.App.Views.Settings;

/// <summary>
/// Provider marks for the accounts page: the brand tiles and sign-in buttons
/// use the official Google and Microsoft logos as vector artwork.
/// </summary>
internal static class ProviderMarks
{
    /// <summary>
    /// The curated list an account is added from. "oauth_device" is offered
    /// for Microsoft accounts: it needs no browser and shows a code to enter
    /// at microsoft.com/devicelogin.
    /// </summary>
    public static readonly ProviderInfo[] Providers =
    [
        new("google", "Google", "Gmail, Google Workspace", "Your Google address", "you@gmail.com", "oauth"),
        new("microsoft", "Microsoft", "Outlook, Microsoft 365", "Your Microsoft address", "you@outlook.com",
            "oauth", "oauth_device"),
        new("icloud", "iCloud", "iCloud Mail, me.com", "Your iCloud address", "you@icloud.com"),
        new("other", "Other", "Fastmail, Yahoo, any IMAP", "Email address", "you@example.com"),
    ];

    /// <summary>The entry for a provider id, falling back to "other" for unknown ids.</summary>
    public static ProviderInfo Info(string id)
        => Providers.FirstOrDefault(p => p.Id == id) ?? Providers[^1];

    /// <summary>
    /// The official Google "G" logo on a 48×48 canvas, one path per colour.
    /// Falls back to a blue "G" letter if the artwork cannot be loaded.
    /// </summary>
    public static FrameworkElement GoogleLogo(double size = 18)
    {
        // XamlReader.Load parses at run time, so a bad path string turns up as an exception here
        // rather than at build time.
        try
        {
            var logo = (FrameworkElement)XamlReader.Load(
                "<Viewbox xmlns='http://schemas.microsoft.com/winfx/2006/xaml/presentation' " +
                $"Width='{N(size)}' Height='{N(size)}'>" +
                "<Canvas Width='48' Height='48'>" +
                "<Path Fill='#EA4335' Data='M24 9.5c3.54 0 6.71 1.22 9.21 3.6l6.85-6.85C35.9 2.38 30.47 0 24 0 14.62 0 6.51 5.38 2.56 13.22l7.98 6.19C12.43 13.72 17.74 9.5 24 9.5z'/>" +
                "<Path Fill='#4285F4' Data='M46.98 24.55c0-1.57-.15-3.09-.38-4.55H24v9.02h12.94c-.58 2.96-2.26 5.48-4.78 7.18l7.73 6c4.51-4.18 7.09-10.36 7.09-17.65z'/>" +
                "<Path Fill='#FBBC05' Data='M10.53 28.59c-.48-1.45-.76-2.99-.76-4.59s.27-3.14.76-4.59l-7.98-6.19C.92 16.46 0 20.12 0 24c0 3.88.92 7.54 2.56 10.78l7.97-6.19z'/>" +
                "<Path Fill='#34A853' Data='M24 48c6.48 0 11.93-2.13 15.89-5.81l-7.73-6c-2.15 1.45-4.92 2.3-8.16 2.3-6.26 0-11.57-4.22-13.47-9.91l-7.98 6.19C6.51 42.62 14.62 48 24 48z'/>" +
                "</Canvas></Viewbox>");
            // Raw keeps the artwork out of the control and content views, so a screen reader reads
            // the button's label without reading the logo.
            AutomationProperties.SetAccessibilityView(logo, Microsoft.UI.Xaml.Automation.Peers.AccessibilityView.Raw);
            return logo;
        }
        catch (Exception)
        {
            // Fallback letter in the same blue as the logo's blue path (#4285F4 is 66, 133, 244).
            return Letter("G", Windows.UI.Color.FromArgb(255, 66, 133, 244), size);
        }
    }

    private static string N(double v) => v.ToString(System.Globalization.CultureInfo.InvariantCulture);

    /// <summary>
    /// The Microsoft four-squares logo — twenty-one units: red, green, blue,
    /// amber with a one-unit gap.
    /// </summary>
    public static FrameworkElement MicrosoftLogo(double size = 17)
    {
        // Built as canvas squares rather than path data: the path syntax
        // is the piece most likely to be mistyped, the squares cannot be.
        var canvas = new Canvas { Width = 21, Height = 21 };
        // Each square is 9 units at 1 or 11, so with the 21-unit canvas there is a one-unit margin
        // all round and a one-unit gap in the middle: 1 + 9 + 1 + 9 + 1 = 21.
        void Sq(double x, double y, byte r, byte g, byte b)
        {
            var sq = new Microsoft.UI.Xaml.Shapes.Rectangle { Width = 9, Height = 9,
                Fill = new SolidColorBrush(Windows.UI.Color.FromArgb(255, r, g, b)) };
            Canvas.SetLeft(sq, x); Canvas.SetTop(sq, y);
            canvas.Children.Add(sq);
        }
        Sq(1, 1, 242, 80, 34); Sq(11, 1, 127, 186, 0); Sq(1, 11, 0, 164, 239); Sq(11, 11, 255, 185, 0);
        // The Viewbox scales the 21-unit canvas to the requested size.
        var viewbox = new Viewbox { Width = size, Height = size, Child = canvas };
        AutomationProperties.SetAccessibilityView(viewbox, Microsoft.UI.Xaml.Automation.Peers.AccessibilityView.Raw);
        return viewbox;
    }

    /// <summary>
    /// The mark for an account being set up: brand art for Google and Microsoft,
    /// a blue cloud for iCloud, a simple "@" for the other providers.
    /// </summary>
    public static FrameworkElement Mark(string provider, double size = 22)
    {
        // "gmail" is also accepted, so it gets the Google art even though Providers has no such
        // id.
        switch (provider)
        {
            case "google":
            case "gmail":
                return GoogleLogo(size);
            case "microsoft":
                // The squares are drawn 2 smaller than the requested size, e.g. 20 in the default
                // 22 slot.
                return MicrosoftLogo(size - 2);
            case "icloud":
                var cloud = SettingsUi.Icon(Glyphs.Cloud, size);
                cloud.Foreground = new SolidColorBrush(Windows.UI.Color.FromArgb(255, 61, 142, 247));
                return cloud;
            default:
                return new TextBlock
                {
                    Text = "@",
                    FontSize = size * 0.95, FontWeight = FontWeights.SemiBold,
                    Foreground = SettingsUi.Res("TextFillColorSecondaryBrush"),
                    HorizontalAlignment = HorizontalAlignment.Center, VerticalAlignment = VerticalAlignment.Center,
                    LineHeight = size,
                };
        }
    }

    /// <summary>
    /// Used only as the GoogleLogo fallback.
    /// </summary>
    private static FrameworkElement Letter(string s, Windows.UI.Color color, double size) => new TextBlock
    {
        Text = s, FontSize = size, FontWeight = FontWeights.Bold,
        Foreground = new SolidColorBrush(color), VerticalAlignment = VerticalAlignment.Center,
    };

    /// <summary>One tile per provider; picking a tile reports its provider id.</summary>
    public static StackPanel Tiles(Action<string> onPick)
    {
        // Tiles follow the order of Providers, so "other" always comes last.
        var stack = new StackPanel { Spacing = 4 };
        AutomationProperties.SetName(stack, "Providers");
        foreach (var p in Providers)
        {
            // Compact list row: icon column, name + providers column, trailing chevron.
            var mark = new Border
            {
                Width = 40, Height = 40, CornerRadius = new CornerRadius(8),
                Background = SettingsUi.Res("ControlFillColorSecondaryBrush"),
                BorderBrush = SettingsUi.Res("CardStrokeColorDefaultBrush"),
                BorderThickness = new Thickness(1),
                Child = Center(Mark(p.Id)),
            };
            var name = SettingsUi.Text(p.Name, "BodyStrongTextBlockStyle", true);
            var desc = SettingsUi.Caption(p.Examples);
            var text = SettingsUi.VStack(0, name, desc);
            text.VerticalAlignment = VerticalAlignment.Center;
            var chevron = SettingsUi.Icon(Glyphs.ChevronRight, 12);
            chevron.VerticalAlignment = VerticalAlignment.Center;

            var row = new Grid { ColumnSpacing = 14 };
            row.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
            row.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
            row.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
            row.Children.Add(mark);
            Grid.SetColumn(text, 1); row.Children.Add(text);
            Grid.SetColumn(chevron, 2); row.Children.Add(chevron);

            var button = new Button
            {
                Content = row,
                HorizontalAlignment = HorizontalAlignment.Stretch,
                HorizontalContentAlignment = HorizontalAlignment.Stretch,
                Padding = new Thickness(12, 10, 14, 10),
                CornerRadius = new CornerRadius(6),
                Background = SettingsUi.Res("CardBackgroundFillColorDefaultBrush"),
                BorderBrush = SettingsUi.Res("CardStrokeColorDefaultBrush"),
            };
            // The spoken name joins name and examples, e.g. "Google: Gmail, Google Workspace".
            AutomationProperties.SetName(button, p.Name + ": " + p.Examples);
            // The automation id is built from the provider id, e.g. "add-mailbox-tile-google".
            AutomationProperties.SetAutomationId(button, "add-mailbox-tile-" + p.Id);
            // The id is copied into a local inside the loop, and the click handler reports that
            // copy.
            var id = p.Id;
            button.Click += (_, _) => onPick(id);
            stack.Children.Add(button);
        }
        return stack;
    }

    private static Grid Center(FrameworkElement e)
    {
        e.HorizontalAlignment = HorizontalAlignment.Center;
        e.VerticalAlignment = VerticalAlignment.Center;
        // The wrapper Grid lets the mark sit centred inside the fixed 40×40 border.
        return new Grid { Children = { e } };
    }

    /// <summary>
    /// The sign-in button: the Google logo or the Microsoft squares beside the
    /// label, with a spinner that starts hidden.
    /// </summary>
    public static Button BrandButton(string brand, string text,
        out TextBlock label, out ProgressRing ring, string? id = null)
    {
        label = new TextBlock { Text = text, VerticalAlignment = VerticalAlignment.Center,
            FontWeight = FontWeights.SemiBold };
        // The ring is already active but starts collapsed, so making it visible is enough to show
        // it spinning.
        ring = new ProgressRing { Width = 16, Height = 16, IsActive = true, Visibility = Visibility.Collapsed };
        // Any brand other than "google" gets the Microsoft squares.
        var content = SettingsUi.HStack(12, brand == "google" ? GoogleLogo() : MicrosoftLogo(), label, ring);
        content.HorizontalAlignment = HorizontalAlignment.Center;
        var brandButton = new Button
        {
            Content = content, MinHeight = 40,
            Padding = new Thickness(16, 8, 16, 8),
            HorizontalAlignment = HorizontalAlignment.Stretch,
            HorizontalContentAlignment = HorizontalAlignment.Center,
        };
        // Same label in the reader and on the screen — what you read is
        // what you can press, a voice program included.
        AutomationProperties.SetName(brandButton, text);
        // The automation id is set only when the caller passes one.
        if (id != null) AutomationProperties.SetAutomationId(brandButton, id);
        return brandButton;
    }

    /// <summary>
    /// The mark beside a sign-in method: a key for a password or an app token,
    /// the brand art for OAuth, a shield otherwise.
    /// </summary>
    public static FrameworkElement MethodMark(string provider, string method) => method switch
    {
        "password" or "token" => SettingsUi.Icon(Glyphs.Key),
        _ when provider == "microsoft" => MicrosoftLogo(),
        _ when provider == "gmail" || method == "oauth" => GoogleLogo(),
        _ => SettingsUi.Icon(Glyphs.Shield),
    };
}
