namespace Postern.Core.Engine;

/// <summary>Where the current engine instance is serving.</summary>
public sealed record EngineEndpoint(Uri Url, string Token)
{
    /// <summary>
    /// The token is kept out of the text so logging an endpoint never reveals it.
    /// </summary>
    public override string ToString() => $"EngineEndpoint {{ Url = {Url}, Token = <redacted> }}";
}

/// <summary>Engine → UI notifications that aren't request/reply (Ready, SignedOut).</summary>
public abstract record EngineEvent
{
    /// <summary>
    /// Same redaction as EngineEndpoint; the record's generated ToString would print the token.
    /// </summary>
    public sealed record Ready(Uri Url, string Token) : EngineEvent
    {
        public override string ToString() => $"Ready {{ Url = {Url}, Token = <redacted> }}";
    }
    public sealed record SignedOut : EngineEvent;
}
