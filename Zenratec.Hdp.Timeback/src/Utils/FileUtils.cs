namespace Zenratec.Hdp.Timeback.Utils;

public static class FileUtils
{
    /// <summary>
    /// Copies a folder with all its files and sub-folders; files already in the destination are
    /// overwritten.
    /// </summary>
    public static void CopyDirectory(string srcFolder, string dstFolder)
    {
        var srcDir = new DirectoryInfo(srcFolder);
        Directory.CreateDirectory(dstFolder);

        foreach (FileInfo file in srcDir.GetFiles())
        {
            file.CopyTo(Path.Combine(dstFolder, file.Name), true);
        }
        foreach (DirectoryInfo subDir in srcDir.GetDirectories())
        {
            CopyDirectory(subDir.FullName, Path.Combine(dstFolder, subDir.Name));
        }
    }
}
