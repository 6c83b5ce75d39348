namespace Postern.Core.Auth;

/// <summary>
/// How the hosted sign-in comes back: either a success carrying the code and edge headers, or a failure
/// with what the page reported.
/// </summary>
public abstract record AuthRedirect
{
    /// <summary>The code from the redirect, plus the headers to send along with later requests.</summary>
    public sealed record Success(string Code, IReadOnlyDictionary<string, string> EdgeHeaders) : AuthRedirect;
    /// <summary>
    /// Error is the page's error value; Message is optional detail and may be null.
    /// </summary>
    public sealed record Failure(string Error, string? Message = null) : AuthRedirect;
}
