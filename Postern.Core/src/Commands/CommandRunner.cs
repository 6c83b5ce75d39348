namespace Postern.Core.Commands;

using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;

using Postern.Core.Api;
using Postern.Core.Models;

/// <summary>
/// One undoable user action: the inverse wire commands (and, when the action
/// needed more than that, a coroutine to run on undo).
/// </summary>
public sealed class UndoEntry
{
	/// <summary>
	/// Custom entries carry an empty Inverse list and restore through Custom instead.
	/// </summary>
	internal UndoEntry(string label, List<MailCommand> inverse, Func<Task>? custom)
	{
		Label = label;
		Inverse = inverse;
		Custom = custom;
	}

	public string Label { get; }
	public IReadOnlyList<MailCommand> Inverse { get; }
	internal Func<Task>? Custom { get; }
	public bool Undone { get; internal set; }
}

/// <summary>
/// The shared submit-with-undo engine, serving both the main window and the
/// compose windows.
/// Run: submit, hold the inverse on the undo stack, and on a rejected batch
/// tell the owner which commands failed while giving back the undo entry for
/// the ones that took.
/// </summary>
public sealed class CommandRunner(ICommandSender sender, Func<ICommandContext> context)
{
	private readonly ICommandSender _sender = sender;
	private readonly Func<ICommandContext> _context = context;
	private readonly object _gate = new();
	private readonly Stack<UndoEntry> _undo = [];

	/// <summary>
	/// Optimistic local apply — fires before the bridge send, so a mid-batch
	/// failure has to be repaired by the <see cref="Failed"/> handler, not by
	/// waiting for the response.
	/// </summary>
	public event Action<IReadOnlyList<MailCommand>>? Applied;

	/// <summary>
	/// A mid-batch failure: the commands the mail service refused, or the whole
	/// batch when the service could not be reached.
	/// </summary>
	public event Action<IReadOnlyList<MailCommand>, string>? Failed;

	/// <summary>A batch the mail service answered, after any <see cref="Failed"/> for its refused commands.</summary>
	public event Action<CommandBatchResult>? Accepted;

	/// <summary>
	/// How many entries are still restorable on the undo stack. Pure
	/// observability, for the main window's keyboard routing: ctrl+z reaches
	/// <see cref="UndoAsync"/> only when the other layers (text editing, search
	/// nav) have let it through, so a non-empty stack is the signal to intercept.
	/// </summary>
	public int UndoDepth { get { lock (_gate) return _undo.Count; } }

	/// <summary>
	/// The entry ctrl+z would restore next — the same one <see cref="UndoAsync"/>
	/// takes with no argument — for the main window's undo-hint tooltip. Nothing
	/// is consumed.
	/// </summary>
	public UndoEntry? Peek()
	{
		lock (_gate)
			return _undo.Count > 0 ? _undo.Peek() : null;
	}

	/// <summary>
	/// One user action: the forward commands, and — when <paramref name="undoable"/>
	/// and every inverse could be worked out from the pre-action state — an entry
	/// on the undo stack. Resolves to the entry (null when nothing was undoable)
	/// and the raw per-command results; <see cref="Failed"/> and
	/// <see cref="Accepted"/> fire as the batch lands.
	/// </summary>
	public async Task<(UndoEntry? Entry, CommandBatchResult? Result)> RunAsync(
		string label, IReadOnlyList<MailCommand> commands, bool undoable = true, CancellationToken ct = default)
	{
		if (commands.Count == 0)
			return (null, null);

		var ctx = _context();
		UndoEntry? entry = null;
		if (undoable)
		{
			var inverse = new List<MailCommand>();
			var ok = true;
			foreach (var c in commands)
			{
				var step = CommandLogic.Inverse(c, ctx);
				// A single command with no computable inverse makes the whole action non-undoable,
				// rather than allowing a partial undo.
				if (step is null)
					ok = false;
				else
					inverse.AddRange(step);
			}
			// Push order is application order; undo replays newest-first.
			inverse.Reverse();
			// An action whose inverse is empty gets no entry.
			if (ok && inverse.Count > 0)
			{
				entry = new UndoEntry(label, inverse, null);
				// The entry is pushed before sending, so it can be undone while the send is still
				// in flight.
				lock (_gate)
					_undo.Push(entry);
			}
		}
		// Applied fires even when no entry was made.
		Applied?.Invoke(commands);

		// A whole-batch rejection drops the entry. The caller's handler is
		// expected to repair what Applied changed — the null return tells the
		// caller nothing was applied on the wire.
		var result = await SendAsync(commands, ct).ConfigureAwait(false);
		// An entry is kept when only some commands were refused. Its inverse still covers the
		// refused ones too.
		if (result is null && entry is not null)
		{
			lock (_gate)
				Remove(entry);
			entry = null;
		}
		return (entry, result);
	}

	/// <summary>
	/// Push an already-committed change as a <see cref="UndoAsync"/>-restorable
	/// entry whose restore is a coroutine — for changes that settled outside a
	/// send.
	/// </summary>
	public UndoEntry PushCustom(string label, Func<Task> undo)
	{
		var entry = new UndoEntry(label, [], undo);
		lock (_gate)
			_undo.Push(entry);
		return entry;
	}

	/// <summary>
	/// Restore the top entry — or one specific one, for a toast's own undo link
	/// (an entry may sit below others pushed since it settled). Returns false when
	/// there is nothing to restore or the entry was already undone. One undo per
	/// entry.
	/// </summary>
	public async Task<bool> UndoAsync(UndoEntry? entry = null, CancellationToken ct = default)
	{
		// Taken under the same lock the stack is pushed under.
		lock (_gate)
		{
			entry ??= _undo.Count > 0 ? _undo.Peek() : null;
			if (entry is null || entry.Undone)
				return false;
			// Marking the entry under the lock keeps two concurrent undos from both restoring it.
			entry.Undone = true;
			Remove(entry);
		}

		// A custom entry restores through its own coroutine.
		if (entry.Custom is { } custom)
		{
			await custom().ConfigureAwait(false);
			return true;
		}
		// An undo goes through the same optimistic path as a forward send, but its result is
		// ignored and it pushes no new entry.
		Applied?.Invoke(entry.Inverse);
		await SendAsync(entry.Inverse, ct).ConfigureAwait(false);
		return true;
	}

	private void Remove(UndoEntry e)
	{
		// Reverse is needed because a Stack enumerates top-first. Pushing the reversed list
		// restores the original order without e.
		var kept = _undo.Where(x => x != e).Reverse().ToList();
		_undo.Clear();
		foreach (var x in kept)
			_undo.Push(x);
	}

	// Send, and hand the refused commands of a batch to the Failed handler.
	// Returns null when every command was refused or the mail service could not
	// be reached; other throws stay the caller's.
	private async Task<CommandBatchResult?> SendAsync(IReadOnlyList<MailCommand> commands, CancellationToken ct)
	{
		try
		{
			var result = await _sender.SendAsync(commands, ct).ConfigureAwait(false);
			var failures = result.Results.Where(r => !r.Ok).ToList();
			if (failures.Count > 0)
			{
				// The commands whose results came back as failed.
				var ids = failures.Select(f => f.Id).ToHashSet();
				Failed?.Invoke(
					commands.Where(c => ids.Contains(c.Id)).ToList(),
					failures[0].Error?.Message ?? "The mail service refused the change.");
			}
			Accepted?.Invoke(result);

			// Accepted has already fired even when this returns null because every command was
			// refused.
			return failures.Count == commands.Count ? null : result;
		}
		catch (PosternApiException ex)
		{
			Failed?.Invoke(commands, ex.Message);
			return null;
		}
	}
}
