/*
 * These are records holding mailbox, folder, space and tag lists, each defaulting to an empty
 * list, plus an engine ready line whose fields may all be null.
 */
using System.Text.Json.Serialization;
using Postern.Core.Models;

namespace Postern.Core.Json;

public sealed record MailboxList
{
    public List<Mailbox> Mailboxes { get; init; } = [];
}

public sealed record FolderList
{
    public List<Folder> Folders { get; init; } = [];
}

public sealed record SpaceList
{
    public List<Space> Spaces { get; init; } = [];
}

public sealed record TagList
{
    public List<Tag> Tags { get; init; } = [];
}

public sealed record EngineReadyLine
{
    public string? Event { get; init; }
    public string? Url { get; init; }
    public string? Token { get; init; }
}
