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
            string folder = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "PSTReader");
            Directory.CreateDirectory(folder);
            File.AppendAllText(Path.Combine(folder, "error.log"), $"{DateTime.Now:O} {message}{Environment.NewLine}{ex}{Environment.NewLine}");
        }
        catch
        {
            // Logging must never raise an error of its own.
        }
    }
}
