using System;
using System.Collections.Generic;
using Microsoft.Windows.AppNotifications;
using Microsoft.Windows.AppNotifications.Builder;
using Postern.Core.Models;

namespace Postern.App.Services.Desktop;

/// <summary>What a click on a toast asks for: the conversation it is about, and the Message-ID
/// header that finds the conversation again when the engine has regrouped it.</summary>
public sealed record ToastAction(string ThreadId, string? MessageIdHeader);

/// <summary>The system's toasts (Windows App SDK app notifications): a toast for a mail
/// notification, and the click on one, whether it reaches the running app (Invoked) or starts
/// it (Parse on the activation's arguments).</summary>
public static class Toasts
{
    /// <summary>Raised, off the UI thread, when a toast of the running app is clicked.</summary>
    public static event Action<ToastAction>? Invoked;

    /// <summary>Registers the app for toasts; the handler is hooked first, as the SDK asks.</summary>
    public static void Register()
    {
        AppNotificationManager.Default.NotificationInvoked += (_, e) =>
        {
            if (Parse(e.Arguments) is { } action) Invoked?.Invoke(action);
        };
        // A failed registration costs the toasts, never the start.
        try { AppNotificationManager.Default.Register(); }
        catch (Exception e) { Log.Info("toasts: not registered: " + e.Message); }
    }

    /// <summary>Shows a toast for a notification, without its sound when <paramref name="sound"/> is
    /// off; a click on it opens its conversation.</summary>
    public static void Show(MailNotification n, bool sound)
    {
        var builder = new AppNotificationBuilder().AddArgument("thread", n.ThreadId);
        if (!sound) builder.MuteAudio();
        if (!string.IsNullOrEmpty(n.MessageIdHeader)) builder.AddArgument("header", n.MessageIdHeader);
        if (n.From is { } from) builder.AddText(from.Display);
        builder.AddText(n.Title);
        if (!string.IsNullOrWhiteSpace(n.Body)) builder.AddText(n.Body);
        try { AppNotificationManager.Default.Show(builder.BuildNotification()); }
        catch (Exception e) { Log.Info("toasts: not shown: " + e.Message); }
    }

    /// <summary>The action a clicked toast carries, or null for arguments that are not a toast's.</summary>
    public static ToastAction? Parse(IDictionary<string, string> arguments) =>
        arguments.TryGetValue("thread", out var thread) && thread.Length > 0
            ? new ToastAction(thread, arguments.TryGetValue("header", out var header) ? header : null)
            : null;
}
