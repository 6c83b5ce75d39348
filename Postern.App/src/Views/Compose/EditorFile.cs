namespace Postern.App.Views.Compose;

/// <summary>A file the message editor carries: its name, content type, bytes, and whether it sits inline in the body.</summary>
internal sealed record EditorFile(string Name, string ContentType, byte[] Data, bool Inline);
