/*
 * Keeps a most-recent-first list of opened model paths in the host data store under one key. Reads
 * fall back to an empty array. Each push removes any earlier entry for the same path, puts the
 * path on top with the current time, trims the list to the limit set in the archived convar, and
 * writes the whole array back.
 */
namespace Nucleus.ModelEditor;

using Nucleus.Commands;

[MarkForStaticConstruction]
public static class ModelEditor_RecentFiles
{
	public struct ModelEditor_RecentFile
	{
		public string Path;
		public DateTime Opened;
	}

	private static ModelEditor_RecentFiles.ModelEditor_RecentFile[] recentfiles()
	{
		// A missing store entry gives an empty array, so callers never get null.
		return Nucleus.Core.Host.GetDataStore<ModelEditor_RecentFiles.ModelEditor_RecentFile[]>( "ModelEditor.RecentFiles" ) ?? Array.Empty<ModelEditor_RecentFiles.ModelEditor_RecentFile>();
	}

	private static void compilefiles( ModelEditor_RecentFiles.ModelEditor_RecentFile[] array )
	{
		Nucleus.Core.Host.SetDataStore<ModelEditor_RecentFiles.ModelEditor_RecentFile[]>( "ModelEditor.RecentFiles", array );
	}

	public static ModelEditor_RecentFiles.ModelEditor_RecentFile[] GetRecentFiles()
	{
		return recentfiles();
	}

	// 
	// Push an entry onto the top and remove the least recent entry if theres too 
	// many entries.
	// 
	// @param file 
	// ==========================================================================
	public static void PushRecentFile( string @file )
	{
		List<ModelEditor_RecentFiles.ModelEditor_RecentFile> list = recentfiles().ToList<ModelEditor_RecentFiles.ModelEditor_RecentFile>();
		// Paths are compared as exact strings, so reopening a file moves it to the top and never
		// adds a second entry for it.
		list.RemoveAll( ( ModelEditor_RecentFiles.ModelEditor_RecentFile x ) => x.Path == @file );
		list.Insert( 0, new ModelEditor_RecentFiles.ModelEditor_RecentFile
		{
			Path = @file,
			Opened = DateTime.Now
		} );

		// The limit is read on every push. With a limit of 24 and 25 entries, the last (oldest)
		// entry is dropped. A limit of 0 empties the list, including the entry just added.
		while ( list.Count > modeleditor_maxrecentfiles.GetInt() )
			list.RemoveAt( list.Count - 1 );

		// The stored array is replaced as a whole.
		compilefiles( list.ToArray() );
	}

	// 
	// ConVar: How many recent files can be available before the least-
	// recent file is forgotten about.
	// ==========================================================================
	public static ConVar modeleditor_maxrecentfiles = new ConVar( "ModelEditor_maxrecentfiles", "24", FCvar.Archive, "How many recent files can be available before the least-recent file is forgotten about.", 0.0, null, null, null );
}
