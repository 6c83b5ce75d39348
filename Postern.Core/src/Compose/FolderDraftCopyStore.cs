using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;

namespace Postern.Core.Compose;

/// <summary>
/// One file per draft copy, in a folder. Keys are escaped into file names, so
/// <c>../../x</c> is one file, not an escape. A write goes to a temporary file
/// first and then replaces the copy. Listing, reading and removing swallow
/// I/O and access errors: a folder that cannot be read lists nothing and reads
/// as missing.
/// </summary>
public sealed class FolderDraftCopyStore : IDraftCopyStore
{
	public FolderDraftCopyStore(string folder) => Folder = folder;

	/// <summary>The folder the copies are read from and written to.</summary>
	public string Folder { get; }

	/// <summary>
	/// Escaping maps `/`, `\` and `.`-free separators out of the key, so each key becomes a single
	/// name inside Folder; "a/b" is stored as "a%2Fb.json".
	/// </summary>
	private string PathOf(string key) => Path.Combine(Folder, Uri.EscapeDataString(key) + ".json");

	public IReadOnlyList<string> Keys()
	{
		try
		{
			if (!Directory.Exists(Folder)) return Array.Empty<string>();
			// Only "*.json" files are listed, so a leftover ".json.tmp" from an interrupted write
			// is not read back as a key.
			return Directory.GetFiles(Folder, "*.json")
				.Select(f => Uri.UnescapeDataString(Path.GetFileNameWithoutExtension(f))).ToList();
		}
		catch (Exception e) when (e is IOException or UnauthorizedAccessException) { return Array.Empty<string>(); }
	}

	public string? Get(string key)
	{
		try { string path = PathOf(key); return File.Exists(path) ? File.ReadAllText(path) : null; }
		catch (Exception e) when (e is IOException or UnauthorizedAccessException) { return null; }
	}

	public void Set(string key, string value)
	{
		// Set does not catch I/O errors as the other members do; a failed write throws to the
		// caller and leaves any earlier copy in place.
		Directory.CreateDirectory(Folder);
		string path = PathOf(key);
		string tmp = path + ".tmp";
		File.WriteAllText(tmp, value);
		// The copy is replaced only once the whole value is on disk, with overwrite allowed.
		File.Move(tmp, path, true);
	}

	public void Remove(string key)
	{
		try { File.Delete(PathOf(key)); }
		catch (Exception e) when (e is IOException or UnauthorizedAccessException) { }
	}
}
