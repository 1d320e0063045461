namespace PSTReader.PST;

/// <summary>
/// <b>[MS-PST] Sections 2.2.2.7.7.4 and 2.2.2.8.3.3</b>: a node's data block and subnode tree.
/// </summary>
internal readonly record struct Node(ulong Data, ulong Sub);
