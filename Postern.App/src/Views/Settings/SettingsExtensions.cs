using Microsoft.UI.Xaml;
using Postern.Core.Settings;

namespace Postern.App.Views.Settings;

/// <summary>The settings helpers that read as part of the element or the text they act on.</summary>
public static class SettingsExtensions
{
    /// <summary>The automation id, and the accessible name when one is given.</summary>
    public static T WithId<T>(this T element, string id, string? name = null) where T : DependencyObject
        => SettingsUi.WithId(element, id, name);

    /// <summary>Enter runs the action.</summary>
    public static T OnEnter<T>(this T box, Action onEnter) where T : UIElement
        => SettingsUi.OnEnter(box, onEnter);

    /// <summary>A date word as it reads inside a sentence ("yesterday").</summary>
    public static string InSentence(this string text) => SettingsText.InSentence(text);
}
