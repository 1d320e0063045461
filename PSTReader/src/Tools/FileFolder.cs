using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using Microsoft.Win32;

namespace PSTReader.Tools;

/// <summary>
/// Files and folders: this program's temporary folder, the file dialogs, known folders and the
/// shell's clipboard formats for a file.
/// </summary>
public static class FileFolder
{
    public enum KnownFolder
    {
        Downloads
    }

    /// <summary>
    /// A file put on the clipboard as FileGroupDescriptorW and FileContents.
    /// </summary>
    public class DragFileInfo
    {
        public string FileName { get; }

        public DragFileInfo(string fileName)
        {
            FileName = fileName;
        }
    }

    private static readonly List<string> tempFiles = new();

    private const uint FD_WRITESTIME = 0x20;
    private const uint FD_FILESIZE = 0x40;
    private const uint FD_PROGRESSUI = 0x4000;
    private const int MAX_PATH = 260;

    private static readonly Guid FOLDERID_Downloads = new("374DE290-123F-4565-9164-39C4925E467B");

    [DllImport("shell32.dll", CharSet = CharSet.Unicode, ExactSpelling = true)]
    private static extern int SHGetKnownFolderPath([MarshalAs(UnmanagedType.LPStruct)] Guid rfid, uint dwFlags,
        IntPtr hToken, out string pszPath);

    /// <summary>
    /// This program's own temporary folder, created if missing; ends with a directory separator.
    /// </summary>
    public static string GetTempFolder()
    {
        string folder = Path.Combine(Path.GetTempPath(), "PSTReader") + Path.DirectorySeparatorChar;
        Directory.CreateDirectory(folder);
        return folder;
    }

    /// <summary>
    /// Remembers a temporary file, deleted by ClearTempFiles.
    /// </summary>
    public static void AddTempFile(string fileName)
    {
        tempFiles.Add(fileName);
    }

    /// <summary>
    /// Deletes the remembered temporary files; a file still in use is left behind.
    /// </summary>
    public static void ClearTempFiles()
    {
        foreach (string fileName in tempFiles)
        {
            try
            {
                File.Delete(fileName);
            }
            catch (IOException) { }
            catch (UnauthorizedAccessException) { }
        }
        tempFiles.Clear();
    }

    /// <summary>
    /// Shows the open file dialog; returns the chosen file, or null when cancelled.
    /// </summary>
    public static string OpenFileDialog(string initialFolder, string title, string pattern, string filterParam,
        bool checkFileExists)
    {
        var dialog = new OpenFileDialog
        {
            InitialDirectory = initialFolder,
            Title = title,
            DefaultExt = Path.GetExtension(pattern),
            Filter = filterParam,
            CheckFileExists = checkFileExists
        };
        return dialog.ShowDialog() == true ? dialog.FileName : null;
    }

    /// <summary>
    /// Shows the save file dialog, suggesting placeName (a file name or path); returns the chosen
    /// file, or null when cancelled.
    /// </summary>
    public static string SaveFileDialog(string title, string ext, string filter, string placeName = null)
    {
        var dialog = new SaveFileDialog
        {
            Title = title,
            DefaultExt = ext,
            Filter = filter,
            InitialDirectory = Path.GetDirectoryName(placeName),
            FileName = Path.GetFileName(placeName)
        };
        return dialog.ShowDialog() == true ? dialog.FileName : null;
    }

    /// <summary>
    /// Shows the folder dialog; returns the chosen folder, or null when cancelled.
    /// </summary>
    public static string SelectFolderDialog(string initialFolder, string title)
    {
        var dialog = new OpenFolderDialog
        {
            InitialDirectory = initialFolder,
            Title = title
        };
        return dialog.ShowDialog() == true ? dialog.FolderName : null;
    }

    public static string GetPath(KnownFolder folder)
    {
        if (SHGetKnownFolderPath(FOLDERID_Downloads, 0, IntPtr.Zero, out string path) == 0)
        {
            return path;
        }
        return Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.UserProfile), "Downloads");
    }

    /// <summary>
    /// Makes a display name safe as a file name: characters a file name cannot hold become '_'.
    /// </summary>
    public static string FileNameEncode(string name)
    {
        char[] invalid = Path.GetInvalidFileNameChars();
        return new string((name ?? "").Select(character => invalid.Contains(character) ? '_' : character).ToArray());
    }

    /// <summary>
    /// A FILEGROUPDESCRIPTORW holding one FILEDESCRIPTORW for the file, as the shell expects under
    /// "FileGroupDescriptorW".
    /// </summary>
    public static MemoryStream GetFileDescriptor(DragFileInfo info)
    {
        var file = new FileInfo(info.FileName);
        var stream = new MemoryStream();
        var writer = new BinaryWriter(stream);

        writer.Write(1u);                                           // cItems
        writer.Write(FD_WRITESTIME | FD_FILESIZE | FD_PROGRESSUI);  // dwFlags
        // clsid, sizel, pointl, dwFileAttributes, ftCreationTime, ftLastAccessTime
        writer.Write(new byte[16 + 8 + 8 + 4 + 8 + 8]);
        writer.Write(file.LastWriteTimeUtc.ToFileTimeUtc());        // ftLastWriteTime
        writer.Write((uint)(file.Length >> 32));                    // nFileSizeHigh
        writer.Write((uint)file.Length);                            // nFileSizeLow
        char[] name = new char[MAX_PATH];                           // cFileName, null-terminated
        file.Name.CopyTo(0, name, 0, Math.Min(file.Name.Length, MAX_PATH - 1));
        writer.Write(System.Text.Encoding.Unicode.GetBytes(name));
        writer.Flush();

        stream.Position = 0;
        return stream;
    }

    /// <summary>
    /// The file's bytes, as the shell expects under "FileContents".
    /// </summary>
    public static MemoryStream GetFileContents(DragFileInfo info)
    {
        return new MemoryStream(File.ReadAllBytes(info.FileName));
    }
}
