using System.Collections.Generic;

namespace Postern.Core.Compose;

/// <summary>
/// Draft copies kept in memory only. <see cref="Limit"/> is a cap on one
/// copy's size: a longer write fails as a full disk would. The default
/// imposes none.
/// </summary>
public sealed class MemoryDraftCopyStore : IDraftCopyStore
{
	private readonly Dictionary<string, string> _data = new();

	/// <summary>
	/// The limit compares characters, not bytes; a value exactly Limit characters long is accepted.
	/// </summary>
	public int Limit { get; set; } = int.MaxValue;

	public IReadOnlyList<string> Keys() => new List<string>(_data.Keys);

	public string? Get(string key) => _data.GetValueOrDefault(key);

	public void Set(string key, string value)
	{
		// A rejected write leaves the previous copy for this key unchanged.
		if (value.Length > Limit)
			throw new System.IO.IOException("There is not enough space on the disk.");
		_data[key] = value;
	}

	public void Remove(string key) => _data.Remove(key);
}
