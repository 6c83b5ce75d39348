using System.Text.Json.Nodes;
using Postern.Core.Models;

namespace Postern.Core.Commands;

/// <summary>
/// What the command builder needs from the app state, as a seam: the
/// thread/message/folder lookups the wire commands carry snapshots of.
/// </summary>
public interface ICommandContext
{
    /// <summary>
    /// Each lookup returns null when the id is not known to the app state.
    /// </summary>
    public ThreadSummary? Thread(string id);

    public Message? Message(string id);

    public Folder? Folder(string id);

    public IEnumerable<Folder> Folders { get; }
}

/// <summary>
/// What the queue needs to dispatch a batch, as a seam: one
/// <c>POST /api/v1/commands</c>.
/// </summary>
public interface ICommandSender
{
    /// <summary>
    /// The whole list goes out as one batch request, so it succeeds or fails as a unit at the
    /// transport level.
    /// </summary>
    public Task<CommandBatchResult> SendAsync(IReadOnlyList<MailCommand> commands, CancellationToken ct);
}
