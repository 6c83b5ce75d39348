/*
 * Server message wrapping one mail notification, which defaults to a freshly constructed instance
 * rather than null.
 */
namespace Postern.Core.Models;
public sealed record WsNotification : ServerWsMessage
{
    public MailNotification Notification { get; init; } = new();
}
