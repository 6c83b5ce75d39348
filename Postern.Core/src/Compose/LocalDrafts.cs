using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.Json;
using System.Text.Json.Nodes;


namespace Postern.Core.Compose;

/// <summary>
/// The compose windows' unsent-message drafts. Each draft is a plain mail
/// copy kept per message under its own host-storage key. Records belong to one
/// user, are stamped with their write time and are dropped once older than
/// <see cref="MaxAge"/>. A record whose payload overflows the host store is
/// retried with its quote emptied. The host store is a parameter.
/// </summary>
public sealed class LocalDrafts(IDraftCopyStore? store,
	Func<DateTimeOffset>? now = null)
{
	public const string Prefix = "mc-compose-draft:";
	public static readonly TimeSpan MaxAge = TimeSpan.FromDays(30);
	private readonly Func<DateTimeOffset> _now = now ?? (() => DateTimeOffset.UtcNow);
	private long NowMs => _now().ToUnixTimeMilliseconds();

	/// <summary>Store or refresh a copy under its id. Returns whether it stuck
	/// (possibly without its quote body).</summary>
	public bool Write(JsonObject copy)
	{
		// Without a non-empty string id there is no key to write under, so nothing is stored.
		if (store is null || (string?)copy["id"] is not { Length: > 0 } id)
			return false;
		// The caller's object is cloned so the "at" stamp and any quote stripping never touch it.
		var stamped = (JsonObject)copy.DeepClone();
		stamped["at"] = NowMs;
		try
		{
			store.Set(Prefix + id, stamped.ToJsonString());
			return true;
		}
		catch (Exception)
		{
			// The fallback only helps when a quote exists to give up; otherwise the first failure
			// stands.
			if ((string?)stamped["quote"] is not { Length: > 0 })
				return false;
			stamped["quote"] = "";
			// The flag records that the saved copy lost its quote.
			stamped["quoteDropped"] = true;
			try
			{
				store.Set(Prefix + id, stamped.ToJsonString());
				return true;
			}
			catch (Exception)
			{
				return false;
			}
		}
	}

	/// <summary>
	/// Removes only; a missing store or a failing delete is ignored.
	/// </summary>
	public void Remove(string? id)
	{
		if (id is null)
			return;
		try
		{
			store?.Remove(Prefix + id);
		}
		catch (Exception)
		{
		}
	}

	/// <summary>A record, but only for the user that owns it.</summary>
	public JsonObject? Get(string id, string userId)
	{
		var copy = Read(Prefix + id);
		// A record owned by another user reads as absent, the same as a missing one.
		return copy is not null && (string?)copy["userId"] == userId ? copy : null;
	}

	/// <summary>All of one user's records, oldest first.</summary>
	public List<JsonObject> List(string userId)
	{
		var all = new List<(long At, JsonObject Copy)>();
		foreach (var key in OwnKeys())
		{
			var copy = Read(key);
			// Unreadable, or past MaxAge: dropped at read and never returned.
			if (copy is null)
			{
				Drop(key);
				continue;
			}
			var at = At(copy);
			// Age is measured from the "at" stamp. A record with no readable stamp counts as
			// written at epoch zero, so it is always past MaxAge and gets dropped.
			if (NowMs - at > (long)MaxAge.TotalMilliseconds)
			{
				Drop(key);
				continue;
			}
			if ((string?)copy["userId"] == userId)
				all.Add((at, copy));
		}
		// Sorting by the write stamp puts the least recently saved draft first.
		return all.OrderBy(x => x.At).Select(x => x.Copy).ToList();
	}

	/// <summary>Drop everyone's records, or every record but one user's (a
	/// data-clearing sign-out keeps that account's).</summary>
	public void Clear(string? keepUserId = null)
	{
		foreach (var key in OwnKeys())
		{
			// Unreadable records have no owner, so they are dropped even when a user is kept.
			if (keepUserId is not null
				&& (string?)Read(key)?["userId"] == keepUserId)
			{
				continue;
			}
			Drop(key);
		}
	}

	private static long At(JsonObject copy) =>
		copy["at"] is JsonValue v && v.TryGetValue<long>(out var n) ? n : 0;

	private IEnumerable<string> OwnKeys()
	{
		if (store is null)
			return [];
		try
		{
			// Keys are copied into a list so that dropping records while iterating does not walk a
			// live key set.
			return store.Keys().Where(k => k.StartsWith(Prefix, StringComparison.Ordinal)).ToList();
		}
		catch (Exception)
		{
			return [];
		}
	}

	/// <summary>An unset, corrupt, wrong-version, or propertyless record reads
	/// as nothing.</summary>
	private JsonObject? Read(string key)
	{
		try
		{
			var raw = store?.Get(key);
			if (string.IsNullOrEmpty(raw) || JsonNode.Parse(raw) is not JsonObject o)
				return null;
			// Only version 1 records are accepted.
			if (o["v"] is not JsonValue vj || !vj.TryGetValue<int>(out var v) || v != 1)
				return null;
			// The id must be present and userId must be a string, or the record is treated as
			// unset.
			if ((string?)o["id"] is null || o["userId"] is not JsonValue uj
				|| !uj.TryGetValue<string>(out _))
			{
				return null;
			}
			return o["body"] is JsonValue bj && bj.TryGetValue<string>(out _)
				&& o["fields"] is JsonObject
				? o : null;
		}
		catch (Exception e) when (e is JsonException or InvalidOperationException or FormatException)
		{
			return null;
		}
	}

	private void Drop(string key)
	{
		try
		{
			store?.Remove(key);
		}
		catch (Exception)
		{
		}
	}
}
