using System.IO;

/// <summary>
/// One savegame file.
/// </summary>
public class SaveGameEntry
{
    public FileInfo fileInfo;
}
