/*
 * Holds a compose draft split into body, signature and quoted message.
 */
namespace Postern.Core.Compose;

/// <summary>
/// Signature and Quote may be null; SignatureRemoved is false unless given.
/// </summary>
public sealed record DraftParts(string Body, string? Signature, string? Quote, bool SignatureRemoved = false);
