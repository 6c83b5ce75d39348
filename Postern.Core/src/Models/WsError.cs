/*
 * Server error message whose Code and Message default to empty strings rather than null.
 */
namespace Postern.Core.Models;
public sealed record WsError : ServerWsMessage
{
    public string Code { get; init; } = "";
    public string Message { get; init; } = "";
}
