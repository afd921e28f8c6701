/*
 * Stand-in for the engine: a search path whose files live in memory, and the file system's search
 * paths by path ID (a file written to a memory path can be found by its name under that ID); text
 * files under a path ID on disk live in the folder of that name in the engine's root.
 */
namespace Nucleus.Files;

public enum SearchPathAdd
{
	ToHead,
	ToTail,
}

public class MemorySearchPath
{
	private readonly Dictionary<string, byte[]> files = [];

	public bool Exists(string name)
	{
		lock (files)
			return files.ContainsKey(name);
	}

	/// <summary>Opens a file: writing creates or replaces it when the stream is closed, reading gives its bytes.</summary>
	public Stream Open(string name, FileAccess access, FileMode mode)
	{
		if (access == FileAccess.Read)
			lock (files)
				return new MemoryStream(files.TryGetValue(name, out byte[]? data) ? data : throw new FileNotFoundException(name), false);
		return new WriteStream(this, name);
	}

	private sealed class WriteStream(MemorySearchPath path, string name) : MemoryStream
	{
		protected override void Dispose(bool disposing)
		{
			lock (path.files)
				path.files[name] = ToArray();
			base.Dispose(disposing);
		}
	}
}

public class FileSystem
{
	/// <summary>A file's text under a path ID (the folder of that name in the engine's root); null where it is missing.</summary>
	public string? ReadAllText(string pathID, string file)
	{
		string path = System.IO.Path.Combine(EnginePaths.Root, pathID, file);
		return File.Exists(path) ? File.ReadAllText(path) : null;
	}

	public void WriteAllText(string pathID, string file, string text)
	{
		string path = System.IO.Path.Combine(EnginePaths.Root, pathID, file);
		Directory.CreateDirectory(System.IO.Path.GetDirectoryName(path)!);
		File.WriteAllText(path, text);
	}

	private readonly Dictionary<string, List<MemorySearchPath>> searchPaths = [];

	public void AddSearchPath(ReadOnlySpan<char> pathID, MemorySearchPath path, SearchPathAdd add)
	{
		lock (searchPaths)
		{
			string id = pathID.ToString();
			if (!searchPaths.TryGetValue(id, out List<MemorySearchPath>? paths))
				searchPaths[id] = paths = [];
			paths.Insert(add == SearchPathAdd.ToHead ? 0 : paths.Count, path);
		}
	}

	/// <summary>The first memory path under the ID that holds the file, if any.</summary>
	public MemorySearchPath? Find(string pathID, string name)
	{
		lock (searchPaths)
			return searchPaths.GetValueOrDefault(pathID)?.FirstOrDefault(p => p.Exists(name));
	}
}
