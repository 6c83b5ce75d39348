/*
 * Server message with no payload, so its record type alone carries the meaning.
 */
namespace Postern.Core.Models;
public sealed record WsPong : ServerWsMessage;
