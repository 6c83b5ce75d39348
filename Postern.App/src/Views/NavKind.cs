namespace Postern.App.Views;

/// <summary>What a navigation row (<see cref="NavItem"/>) stands for. A tag row is one kind under
/// two names: <see cref="NavItem.MarkerVisibility"/> calls it Label.</summary>
public enum NavKind { Section, View, Mailbox, Folder, Tag, Space, Favorite, Label = Tag }
