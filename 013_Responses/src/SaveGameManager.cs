using System.Collections.Generic;
using System.IO;
using System.Linq;
using UnityEngine;

/// <summary>
/// The savegames: the *.savegame files in SaveGamePath, each beside its .metafile.
/// </summary>
public class SaveGameManager
{
    private static SaveGameManager instance;

    public static SaveGameManager Instance => instance ??= new SaveGameManager();

    public string SaveGamePath
    {
        get
        {
            var path = Path.Join(Application.persistentDataPath, "Savegames");
            Directory.CreateDirectory(path);
            return path;
        }
    }

    /// <summary>
    /// The savegames whose name contains the search text (all for null), newest first.
    /// </summary>
    public List<SaveGameEntry> GetSaveGameList(string searchText)
    {
        return new DirectoryInfo(SaveGamePath).GetFiles("*.savegame")
            .Where(f => searchText == null || f.Name.Contains(searchText))
            .OrderByDescending(f => f.LastWriteTimeUtc)
            .Select(f => new SaveGameEntry { fileInfo = f })
            .ToList();
    }
}
