namespace Postern.Core.Search;

/// <summary>One stretch of a text being shown, and whether the search matched it.</summary>
public sealed record TextPart(string Text, bool Hit);
