/*
 * Draws a circle showing the address's initials by sizing the grid to Size and rounding its
 * corners by half that size. Update recomputes size, font and colours whenever Address or Size is
 * set, on load, and on theme change.
 */
using System;
using Postern.Core.Display;
using Postern.Core.Models;
using Microsoft.UI;
using Microsoft.UI.Text;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Automation;
using Microsoft.UI.Xaml.Automation.Peers;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Media;
using Windows.UI;

namespace Postern.App.Views;

/// <summary>Round initials badge coloured from the address; follows the
/// current theme.</summary>
public sealed class AvatarView : Grid
{
public AvatarView()
{
    Children.Add(_text);
    // The Raw view keeps the badge out of the control and content views that screen readers walk.
    AutomationProperties.SetAccessibilityView(this, AccessibilityView.Raw);
    // Colours depend on the dark-theme flag, so a theme switch must repaint.
    ActualThemeChanged += (_, _) => Update();
    Loaded += (_, _) => Update();
    Update();
}

private Address? _address;
private readonly TextBlock _text = new()
{
    HorizontalAlignment = HorizontalAlignment.Center,
    VerticalAlignment = VerticalAlignment.Center,
    FontWeight = FontWeights.SemiBold,
    CharacterSpacing = 10,
    TextLineBounds = TextLineBounds.Tight,
    IsTextScaleFactorEnabled = false,
};
private double _size = 32;

public Address? Address { get => _address; set { _address = value; Update(); } }
public double Size { get => _size; set { _size = value; Update(); } }
public string Initials => _text.Text;

private void Update()
{
    Width = Height = _size;
    CornerRadius = new CornerRadius(_size / 2.0);
    // The font is 38% of the side, rounded, so 32 gives 12.16 → 12.
    _text.FontSize = Math.Round(_size * 0.38);
    _text.Text = Avatar.Initials(_address);

    var (bg, fg) = Avatar.Colors(_address, ActualTheme == ElementTheme.Dark);
    // Alpha is fixed at 255, so only the RGB of each colour is used.
    Background = new SolidColorBrush(Color.FromArgb(255, bg.R, bg.G, bg.B));
    _text.Foreground = new SolidColorBrush(Color.FromArgb(255, fg.R, fg.G, fg.B));
}
}
