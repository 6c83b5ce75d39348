namespace Postern.Core.Desktop;

/// <summary>
/// Where a notification's channel button sends you.
/// </summary>
public enum NotifyChannel
{
    /// <summary>
    /// System, InApp or None: which place the channel button opens.
    /// </summary>
    System,
    InApp,
    None,
}
