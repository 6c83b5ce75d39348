namespace Postern.App.Views;

/// <summary>A row of the command palette: the command's words, its section, its key and what it runs.</summary>
public sealed record ChoiceItem(string Label, string Section, string Key, Func<Task> Run)
{
    /// <summary>What the palette's list shows and a screen reader says: "Archive · Conversation (E)".</summary>
    public override string ToString() => Label + "  ·  " + Section + (Key.Length > 0 ? "  (" + Key + ")" : "");
}
