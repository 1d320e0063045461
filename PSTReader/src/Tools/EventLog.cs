using System;
using System.IO;

namespace PSTReader.Tools;

/// <summary>
/// Records errors in PSTReader\error.log in the user's local application data folder.
/// </summary>
public static class EventLog
{
    public static void Error(Exception ex, string message)
    {
        try
        {
            string localFolder = Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData);
            string folder = Path.Combine(localFolder, "PSTReader");
            Directory.CreateDirectory(folder);
            string entry = $"{DateTime.Now:O} {message}{Environment.NewLine}{ex}{Environment.NewLine}";
            File.AppendAllText(Path.Combine(folder, "error.log"), entry);
        }
        catch
        {
            // Logging must never raise an error of its own.
        }
    }
}
