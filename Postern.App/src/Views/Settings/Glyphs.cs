namespace Postern.App.Views.Settings;

/// <summary>The settings window's icons: glyphs of Segoe Fluent Icons (Segoe MDL2 Assets on
/// Windows 10), as SettingsUi.Icon draws them.</summary>
public static class Glyphs
{
    /// <summary>The glyph at a code point of the icon font.</summary>
    public static string Of(int codePoint) => char.ConvertFromUtf32(codePoint);

    /// <summary>
    /// Each value is one private-use character. It draws as its icon only in the icon font and
    /// shows as a blank or missing glyph in any other font.
    /// </summary>
    public const string Add = "\uE710";
    public const string Admin = "\uE7EF";
    public const string Archive = "\uE7B8";
    /// <summary>
    /// Names follow the picture shown, not the action a caller attaches to it.
    /// </summary>
    public const string Attach = "\uE723";
    public const string Back = "\uE72B";
    public const string Bell = "\uEA8F";
    public const string Block = "\uF140";
    public const string Bold = "\uE8DD";
    public const string Cancel = "\uE711";
    /// <summary>
    /// Check and Cancel are separate glyphs; one is not the other drawn differently.
    /// </summary>
    public const string Check = "\uE73E";
    public const string ChevronDown = "\uE70D";
    public const string ChevronRight = "\uE76C";
    public const string ChevronUp = "\uE70E";
    public const string Clock = "\uE917";
    public const string Cloud = "\uE753";
    public const string Computer = "\uE977";
    public const string Contact = "\uE77B";
    public const string Copy = "\uE8C8";
    public const string Delete = "\uE74D";
    public const string Download = "\uE896";
    public const string Edit = "\uE70F";
    public const string Error = "\uE783";
    public const string Filter = "\uE71C";
    public const string Flask = "\uF196";
    public const string Folder = "\uE8B7";
    public const string Forward = "\uE72A";
    public const string Globe = "\uE774";
    public const string History = "\uE81C";
    public const string Hourglass = "\uE916";
    public const string Italic = "\uE8DB";
    public const string Key = "\uE8D7";
    public const string Keyboard = "\uE765";
    public const string Laptop = "\uE7F8";
    public const string Link = "\uE71B";
    public const string List = "\uEA37";
    public const string Lock = "\uE72E";
    public const string Mail = "\uE715";
    public const string More = "\uE712";
    public const string OpenInNew = "\uE8A7";
    public const string Pause = "\uE769";
    public const string People = "\uE716";
    public const string Phone = "\uE8EA";
    public const string Picture = "\uE8B9";
    public const string Play = "\uE768";
    public const string Refresh = "\uE72C";
    public const string Reply = "\uE8CA";
    public const string Search = "\uE721";
    public const string Send = "\uE724";
    public const string Shield = "\uEA18";
    public const string Signature = "\uE929";
    public const string SignOut = "\uF3B1";
    public const string Sparkle = "\uE945";
    public const string Star = "\uE734";
    public const string Tag = "\uE8EC";
    public const string Underline = "\uE8DC";
    public const string Undo = "\uE7A7";
    public const string Warning = "\uE7BA";
}
