namespace Postern.Core.Updates;

/// <summary>
/// Something went wrong fetching or checking an update. The <c>Message</c> is already the sentence
/// the person should see, in plain words; everything the diagnostics file needs (the URL, the
/// status) lives in <see cref="Detail"/>.
/// </summary>
public sealed class UpdateException(string message, string? detail = null, Exception? inner = null) : Exception(message, inner)
{
    /// <summary>
    /// May be null; the Message alone is always the part meant for the person.
    /// </summary>
    public string? Detail { get; } = detail;
}
