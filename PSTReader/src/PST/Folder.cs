/*
 * A node of the folder tree: a folder's name, item counts, subfolders and messages.
 */
using System.Collections.Generic;

namespace PSTReader.PST;

public class Folder
{
    internal uint Nid;
    public XstFile XstFile { get; set; }
    public string Name { get; set; }
    public uint ContentCount { get; set; }
    public uint ContentUnreadCount { get; set; }
    public List<Folder> Folders { get; } = new();
    public List<Message> Messages { get; } = new();
}
