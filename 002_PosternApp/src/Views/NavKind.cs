namespace Postern.App.Views;

/// <summary>What a navigation row (<see cref="NavItem"/>) stands for.</summary>
public enum NavKind { Section, View, Mailbox, Folder, Label, Tag, Space, Favorite }
