/*
 * Stand-in for the Unity asset reader's asset manager: loads the bundle files of one folder and
 * finds assets by name across them.
 */
namespace AssetStudio;

public sealed class AssetsManager
{
    public readonly List<SerializedFile> assetsFileList = [];

    /// <summary>
    /// Loads every bundle file (*.json) directly in the folder; a malformed one throws
    /// InvalidDataException and leaves the files loaded before it.
    /// </summary>
    public void LoadFolder(string folder)
    {
        foreach (string path in Directory.GetFiles(folder, "*.json").Order(StringComparer.Ordinal))
            assetsFileList.Add(new SerializedFile(path) { assetsManager = this });
    }

    /// <summary>
    /// Pins the loaded bundles of those names that an asset needs (every bundle of the folder is
    /// loaded up front here, so none has to be read); true when any was found.
    /// </summary>
    public bool LoadDependenciesContaining(ReadOnlySpan<char> assetName, HashSet<string> fileNames, HashSet<SerializedFile> pinned)
    {
        bool found = false;
        foreach (SerializedFile file in assetsFileList)
            if (fileNames.Contains(file.fileName))
                found |= pinned.Add(file) || true;
        return found;
    }

    /// <summary>Unpins a bundle: drops the data its assets have read.</summary>
    public void Release(SerializedFile file)
    {
        foreach (Object asset in file.Objects)
            asset.Unload();
    }

    /// <summary>The first asset of that type and name (compared exactly), or null.</summary>
    public T? FindAssetByName<T>(ReadOnlySpan<char> name) where T : Object
    {
        foreach (SerializedFile file in assetsFileList)
            foreach (Object asset in file.Objects)
                if (asset is T typed && name.Equals(asset.m_Name, StringComparison.Ordinal))
                    return typed;
        return null;
    }

    /// <summary>Drops the data read so far; the assets stay listed and read it again on use.</summary>
    public void UnloadAll()
    {
        foreach (SerializedFile file in assetsFileList)
            foreach (Object asset in file.Objects)
                asset.Unload();
    }
}
