/*
 * Writes PST files in memory from a PstSpec for the reader tests. PstWriter is the entry point.
 * PstFileBuilder appends encoded blocks to one MemoryStream as each node is written, keeping node
 * and block entries, then writes the two B-trees and fills in the header at offset 0. HeapBuilder
 * gathers the heap allocations and subnodes of one node and calls back into the builder to write
 * them as blocks. Folders, messages and attachments get property contexts, folders and messages
 * get table contexts for their children, and the spec's limits shrink pages and blocks to force
 * multi-level structures.
 */
using System.IO.Compression;
using System.Text;
using PSTReader.PST;

namespace PSTReader.Tests;

/// <summary>
/// Writes small PST files from the format facts ([MS-PST]): no AMaps/PMaps, no name-to-id map, and no page, block
/// or header checksums (the reader does not check them).
/// </summary>
public static class PstWriter
{
    /// <summary>
    /// Every call uses a new builder, so NID and BID counters start afresh for each file.
    /// </summary>
    public static byte[] Build(PstSpec spec)
    {
        return new PstFileBuilder(spec).Build();
    }

    public static string WriteTemp(PstSpec spec)
    {
        // The "N" format gives 32 hex digits without dashes, so each call writes to its own file.
        var path = Path.Combine(Path.GetTempPath(), $"pstw-{Guid.NewGuid():N}.pst");
        File.WriteAllBytes(path, Build(spec));
        return path;
    }
}

/// <summary>
/// Builds one file: the blocks of the nodes as they are written, then the node and block B-trees, then the header.
/// Node and block B-tree entries are kept as their fields in the order the leaf pages hold them.
/// </summary>
class PstFileBuilder
{
    // Ndb.CryptTable holds mpbbR, mpbbS and mpbbI of [MS-PST] 5.1, 256 bytes each.
    const int MpbbSOffset = 256;
    /// <summary>
    /// The offsets of mpbbS and mpbbI within CryptTable; mpbbR starts at 0.
    /// </summary>
    const int MpbbIOffset = 512;

    // The columns of the hierarchy, contents, recipient and attachment tables ([MS-PST] 2.4).
    static readonly uint[] HierarchyColumns =
    {
        0x3001001F, // PidTagDisplayName
        0x36020003, // PidTagContentCount
        0x36030003, // PidTagContentUnreadCount
        0x360A000B, // PidTagSubfolders
        0x3613001F  // PidTagContainerClass
    };

    static readonly uint[] ContentsColumns =
    {
        0x001A001F, // PidTagMessageClass
        0x00170003, // PidTagImportance
        0x0037001F, // PidTagSubject
        0x00390040, // PidTagClientSubmitTime
        0x0042001F, // PidTagSentRepresentingName
        0x0C1A001F, // PidTagSenderName
        0x0E03001F, // PidTagDisplayCc
        0x0E04001F, // PidTagDisplayTo
        0x0E060040, // PidTagMessageDeliveryTime
        0x0E070003, // PidTagMessageFlags
        0x0E080003  // PidTagMessageSize
    };

    static readonly uint[] RecipientColumns =
    {
        0x0C150003, // PidTagRecipientType
        0x3001001F, // PidTagDisplayName
        0x3002001F, // PidTagAddressType
        0x3003001F, // PidTagEmailAddress
        0x39FE001F, // PidTagSmtpAddress
        0x0FFE0003, // PidTagObjectType
        0x39000003  // PidTagDisplayType
    };

    static readonly uint[] AttachmentColumns =
    {
        0x0E200003, // PidTagAttachSize
        0x3001001F, // PidTagDisplayName
        0x3704001F, // PidTagAttachFilename
        0x37050003, // PidTagAttachMethod
        0x3707001F, // PidTagAttachLongFilename
        0x370B0003, // PidTagRenderingPosition
        0x3712001F, // PidTagAttachContentId
        0x37140003, // PidTagAttachFlags
        0x7FFE000B  // PidTagAttachmentHidden
    };

    /// <summary>
    /// The spec is read throughout the build: crypt method, zlib flag, limits and folder tree.
    /// </summary>
    readonly PstSpec spec;
    readonly bool isAnsi;
    public readonly bool IsUnicode4K;
    /// <summary>
    /// The spec's BlockMax when it is positive, else the format's full block size.
    /// </summary>
    public readonly int BlockDataMax;       // data bytes in one block
    /// <summary>
    /// With Unicode defaults this is min(3580, 8176 − 80) = 3580; with BlockMax 256 it is 176.
    /// </summary>
    public readonly int AllocationMax;      // bytes in one heap allocation; larger values go to subnodes
    readonly int idSize;                    // bytes of a BID, an IB or a NID field: 4 in ANSI files, 8 in Unicode ones
    readonly int pageSize;
    readonly int blockAlignment;
    readonly int trailerSize;               // of a page and of a block
    /// <summary>
    /// Its value is also where cEnt starts, and dividing it by an entry's size gives cEntMax.
    /// </summary>
    readonly int pageEntryAreaSize;         // bytes of a B-tree page before cEnt
    readonly ushort version;                // wVer: 14 ANSI, 23 Unicode, 36 Unicode 4K
    readonly MemoryStream file = new();
    /// <summary>
    /// Node entries hold the NID, data BID, subnode BID and parent NID. Block entries hold the BID,
    /// file offset, stored size, inflated size in 4K files only, and a reference count of 1.
    /// </summary>
    readonly List<ulong[]> nodeEntries = new();
    readonly List<ulong[]> blockEntries = new();
    /// <summary>
    /// Shifted left 2 to form a BID. Blocks and pages draw on this one counter, so every BID is
    /// unique.
    /// </summary>
    ulong nextBidIndex = 1;
    /// <summary>
    /// The first NID made is 0x400 &lt;&lt; 5 | type, for example 0x8002 for a folder, above the
    /// fixed NIDs 0x21 and 0x122.
    /// </summary>
    uint nextNidIndex = 0x400;

    public PstFileBuilder(PstSpec spec)
    {
        this.spec = spec;
        isAnsi = spec.Format == PstFormat.Ansi;
        IsUnicode4K = spec.Format == PstFormat.Unicode4K;
        // The same width serves BIDs, file offsets and NIDs in B-tree pages, XBLOCKs, subnode
        // blocks and the header.
        idSize = isAnsi ? 4 : 8;
        pageSize = IsUnicode4K ? 4096 : 512;
        blockAlignment = IsUnicode4K ? 512 : 64;
        int defaultBlockDataMax;
        switch (spec.Format)
        {
            case PstFormat.Ansi:
                trailerSize = 12;
                pageEntryAreaSize = 496;
                defaultBlockDataMax = 8180;
                version = 14;
                break;
            case PstFormat.Unicode4K:
                trailerSize = 24;
                pageEntryAreaSize = 4056;
                defaultBlockDataMax = 65512;
                version = 36;
                break;
            default:
                trailerSize = 16;
                pageEntryAreaSize = 488;
                defaultBlockDataMax = 8176;
                version = 23;
                break;
        }
        BlockDataMax = spec.BlockMax > 0 ? spec.BlockMax : defaultBlockDataMax;
        AllocationMax = Math.Min(3580, BlockDataMax - 80);
    }

    public static void WriteLittleEndian(byte[] buffer, int offset, ulong value, int size)
    {
        for (int i = 0; i < size; i++)
        {
            // Lowest byte first; bytes above size are dropped: 0x12345 written with size 2 gives
            // 45 23.
            buffer[offset + i] = (byte)(value >> 8 * i);
        }
    }

    uint NewNodeId(uint nodeType)
    {
        // The index sits above the 5 type bits: the first folder gets 0x400 << 5 | 2 = 0x8002, and
        // the counter moves on by one for each NID of any type.
        return nextNidIndex++ << 5 | nodeType;
    }

    // wSig of a page or block trailer, then the trailer's BID.
    void WriteTrailer(byte[] buffer, int trailerOffset, ulong fileOffset, ulong blockId)
    {
        // Offset XOR BID, then bits 16–31 of that XORed into bits 0–15: a mixed value of
        // 0x00012345 gives 0x0001 ^ 0x2345 = 0x2344.
        ulong mixed = fileOffset ^ blockId;
        WriteLittleEndian(buffer, trailerOffset + 2, (ushort)((ushort)(mixed >> 16) ^ (ushort)mixed), 2);
        if (isAnsi)
        {
            // The ANSI trailer puts its 4-byte BID right after wSig; the Unicode trailer puts its
            // 8-byte BID after 4 bytes that stay zero.
            WriteLittleEndian(buffer, trailerOffset + 4, blockId, 4);
        }
        else
        {
            WriteLittleEndian(buffer, trailerOffset + 8, blockId, 8);
        }
    }

    byte[] Encode(byte[] data, ulong blockId)
    {
        // The caller's array is left as it was, because encoding works in place on the copy.
        var encoded = (byte[])data.Clone();
        if (spec.Crypt == PstCrypt.Permute)
        {
            for (int i = 0; i < encoded.Length; i++)
            {
                // Permute replaces each byte with its entry in the first 256 bytes of the table,
                // whatever the block.
                encoded[i] = Ndb.CryptTable[encoded[i]];
            }
        }
        if (spec.Crypt == PstCrypt.Cyclic)
        {
            // The key is the low 32 bits of the BID folded to 16. The key word goes up by one per
            // byte, so equal plain bytes encode differently at different positions.
            uint key = (uint)blockId;
            ushort keyWord = (ushort)(key ^ (key >> 16));
            for (int i = 0; i < encoded.Length; i++)
            {
                byte lowKey = (byte)keyWord;
                byte highKey = (byte)(keyWord >> 8);
                // Three table lookups, each index kept to a byte so sums wrap at 256: mpbbR with
                // the low key added, mpbbS with the high key added, mpbbI with the high key
                // subtracted, then the low key subtracted.
                byte value = Ndb.CryptTable[(byte)(encoded[i] + lowKey)];
                value = Ndb.CryptTable[MpbbSOffset + (byte)(value + highKey)];
                encoded[i] = (byte)(Ndb.CryptTable[MpbbIOffset + (byte)(value - highKey)] - lowKey);
                keyWord++;
            }
        }
        return encoded;
    }

    static byte[] Compress(byte[] data)
    {
        var compressed = new MemoryStream();
        using (var zlib = new ZLibStream(compressed, CompressionLevel.Optimal))
        {
            zlib.Write(data);
        }
        var compressedBytes = compressed.ToArray();
        // When zlib does not shrink the data, the uncompressed bytes are kept, so the stored size
        // never exceeds the inflated size.
        return compressedBytes.Length < data.Length ? compressedBytes : data;
    }

    /// <summary>Writes a block: a data block is encoded, and compressed in 4K files; an internal one is not.</summary>
    public ulong WriteBlock(byte[] data, bool isInternal)
    {
        // Bit 1 marks internal blocks: the first BID is 1 << 2 = 4 for a data block and 6 for an
        // internal one.
        ulong blockId = nextBidIndex++ << 2 | (isInternal ? 2UL : 0);
        ulong fileOffset = (ulong)file.Position;
        int inflatedSize = data.Length;
        if (!isInternal)
        {
            // Encoding needs the BID, so the id is made first; compression runs on the encoded
            // bytes.
            data = Encode(data, blockId);
            if (IsUnicode4K && spec.Zlib)
            {
                data = Compress(data);
            }
        }
        // Data plus trailer is rounded up to the alignment: 100 bytes in a Unicode file take (100
        // + 16 + 63) / 64 × 64 = 128.
        var block = new byte[(data.Length + trailerSize + blockAlignment - 1) / blockAlignment * blockAlignment];
        int trailerOffset = block.Length - trailerSize;
        data.CopyTo(block, 0);
        // cb is the stored length, compressed if zlib ran; in 4K files the inflated size goes at
        // trailer offset 18.
        WriteLittleEndian(block, trailerOffset, (ulong)data.Length, 2);
        WriteTrailer(block, trailerOffset, fileOffset, blockId);
        if (IsUnicode4K)
        {
            WriteLittleEndian(block, trailerOffset + 18, (ulong)inflatedSize, 2);
        }
        file.Write(block);
        if (IsUnicode4K)
        {
            // the 4K leaf entry holds the inflated size after cb
            blockEntries.Add(new[] { blockId, fileOffset, (ulong)data.Length, (ulong)inflatedSize, 1UL });
        }
        else
        {
            // Each block appears once in the file, so its reference count is always 1.
            blockEntries.Add(new[] { blockId, fileOffset, (ulong)data.Length, 1UL });
        }
        return blockId;
    }

    /// <summary>Writes data split into parts: one data block, or the data blocks under an XBLOCK or XXBLOCK.</summary>
    public ulong WriteBlocks(List<byte[]> parts)
    {
        // A single part is written as a plain data block, without an XBLOCK.
        if (parts.Count == 1)
        {
            return WriteBlock(parts[0], false);
        }
        // The data blocks are written first so the XBLOCK can list their BIDs and add their
        // lengths into its total.
        var dataBlocks = parts.Select(part => (WriteBlock(part, false), (long)part.Length)).ToList();
        return WriteXBlock(dataBlocks, 1);
    }

    ulong WriteXBlock(List<(ulong BlockId, long Size)> entries, int level)
    {
        // BIDs that fit after the 8-byte header: (8176 − 8) / 8 = 1021 in a default Unicode file.
        int entriesPerBlock = (BlockDataMax - 8) / idSize;
        if (entries.Count > entriesPerBlock)
        {
            // Too many entries for one block: they are split into level-1 XBLOCKs, and a level-2
            // XXBLOCK lists those, each with its chunk's summed size.
            var xBlocks = entries.Chunk(entriesPerBlock)
                .Select(chunk => (WriteXBlock(chunk.ToList(), 1), chunk.Sum(entry => entry.Size)))
                .ToList();
            return WriteXBlock(xBlocks, 2);
        }
        var block = new byte[8 + entries.Count * idSize];
        block[0] = 1;               // btype
        block[1] = (byte)level;     // cLevel
        WriteLittleEndian(block, 2, (ulong)entries.Count, 2);
        // lcbTotal; for an XXBLOCK each entry's size is its chunk's total, so this is still the
        // length of all the data.
        WriteLittleEndian(block, 4, (ulong)entries.Sum(entry => entry.Size), 4);
        for (int i = 0; i < entries.Count; i++)
        {
            WriteLittleEndian(block, 8 + i * idSize, entries[i].BlockId, idSize);
        }
        return WriteBlock(block, true);
    }

    ulong WriteData(byte[] data)
    {
        // Chunk yields no parts for empty data, so an empty array is passed as one part and the
        // node still gets one empty data block.
        var parts = data.Length == 0 ? new List<byte[]> { data } : data.Chunk(BlockDataMax).ToList();
        return WriteBlocks(parts);
    }

    /// <summary>Adds a subnode (NID type 0x1F) with the given data block to subnodes; returns its NID.</summary>
    public uint AddSubnode(List<ulong[]> subnodes, ulong dataBlockId)
    {
        // The subnode entry has no subnode tree of its own, hence a subnode BID of 0.
        uint nodeId = NewNodeId(0x1F);
        subnodes.Add(new[] { nodeId, dataBlockId, 0UL });
        return nodeId;
    }

    public uint AddSubnode(List<ulong[]> subnodes, byte[] data)
    {
        return AddSubnode(subnodes, WriteData(data));
    }

    int SubnodeBlockHeaderSize => isAnsi ? 4 : 8;

    /// <summary>Writes the subnode tree: SLBLOCKs, under an SIBLOCK when there are several; 0 when empty.</summary>
    public ulong WriteSubnodeTree(List<ulong[]> subnodes)
    {
        if (subnodes.Count == 0)
        {
            return 0;
        }
        // SLENTRYs that fit after the header: (8176 − 8) / 24 = 340 in a default Unicode file;
        // SubnodeLeafMax can only lower this.
        int entriesPerBlock = (BlockDataMax - SubnodeBlockHeaderSize) / (3 * idSize);
        if (spec.SubnodeLeafMax > 0)
        {
            entriesPerBlock = Math.Min(entriesPerBlock, spec.SubnodeLeafMax);
        }
        // Entries are sorted by NID. Each SIENTRY holds the first NID of its leaf and the leaf's
        // BID, so the key order carries into the index.
        var leafBlocks = subnodes.OrderBy(entry => entry[0])
            .Chunk(entriesPerBlock)
            .Select(chunk => new[] { chunk[0][0], WriteSubnodeBlock(chunk, 0) })
            .ToList();
        // One leaf is itself the root. Several leaves get a single SIBLOCK; leaves are not grouped
        // into further levels.
        return leafBlocks.Count == 1 ? leafBlocks[0][1] : WriteSubnodeBlock(leafBlocks.ToArray(), 1);
    }

    ulong WriteSubnodeBlock(ulong[][] entries, int level)
    {
        // Each entry has 3 fields for an SLENTRY and 2 for an SIENTRY, read from the first entry;
        // the callers never pass an empty array.
        int fieldsPerEntry = entries[0].Length;
        var block = new byte[SubnodeBlockHeaderSize + entries.Length * fieldsPerEntry * idSize];
        block[0] = 2;               // btype
        block[1] = (byte)level;     // cLevel
        WriteLittleEndian(block, 2, (ulong)entries.Length, 2);
        for (int i = 0; i < entries.Length; i++)
        {
            for (int j = 0; j < fieldsPerEntry; j++)
            {
                int fieldOffset = SubnodeBlockHeaderSize + (i * fieldsPerEntry + j) * idSize;
                WriteLittleEndian(block, fieldOffset, entries[i][j], idSize);
            }
        }
        return WriteBlock(block, true);
    }

    // Integer32 and Boolean values sit in a PC record or a row cell; the others are at an HNID, or in the row for Time.
    static bool IsStoredInline(uint tag)
    {
        // 0x0003 is PtypInteger32 and 0x000B is PtypBoolean, the two types whose value is written
        // directly.
        return (tag & 0xFFFF) is 0x0003 or 0x000B;
    }

    static int CellSize(uint tag)
    {
        // A Boolean cell takes 1 byte and a Time cell 8. Every other type takes 4: an Integer32
        // value or an HNID.
        switch (tag & 0xFFFF)
        {
            case 0x000B:
                return 1;
            case 0x0040:
                return 8;
            default:
                return 4;
        }
    }

    // ANSI files store strings as PtypString8.
    uint StoredTag(uint tag)
    {
        // PtypString 0x001F becomes PtypString8 0x001E: 0x3001001F is stored as 0x3001001E.
        return isAnsi && (tag & 0xFFFF) == 0x001F ? tag - 1 : tag;
    }

    static uint InlineValue(object value)
    {
        switch (value)
        {
            case int number:
                return (uint)number;
            case uint number:
                return number;
            case bool flag:
                return flag ? 1u : 0;
            default:
                // Anything else, such as a string passed for an inline tag, gives 0.
                return 0;
        }
    }

    byte[] EncodeValue(object value)
    {
        switch (value)
        {
            case string text:
                // Latin1 gives one byte per character in ANSI files and Unicode gives UTF-16LE in
                // the others, neither with a terminator.
                return (isAnsi ? Encoding.Latin1 : Encoding.Unicode).GetBytes(text);
            case byte[] bytes:
                return bytes;
            case DateTime time:
                // A Time value is stored as its 8-byte FILETIME in UTC.
                return BitConverter.GetBytes(time.ToFileTimeUtc());
            default:
                // A value of any other type throws, so a property of an unexpected type stops the
                // build.
                throw new ArgumentException(value.GetType().Name);
        }
    }

    /// <summary>Writes a BTH of the records (sorted by key) into the heap; returns the HID of its header.</summary>
    uint WriteBth(HeapBuilder heap, int keySize, int entrySize, List<byte[]> records)
    {
        // Builds the tree from the leaves up: each pass packs the current level into heap
        // allocations until one node holds everything.
        int indexLevels = 0;
        uint rootId = 0;
        var level = records;
        while (level.Count > 0)
        {
            // A leaf record holds key plus entry, an index record key plus a 4-byte HID: a PC leaf
            // holds 3580 / (2 + 6) = 447 records by default.
            int recordsPerNode = AllocationMax / (keySize + (indexLevels == 0 ? entrySize : 4));
            if (spec.BthLeafMax > 0)
            {
                recordsPerNode = Math.Min(recordsPerNode, spec.BthLeafMax);
            }
            var nodes = new List<(byte[] Key, uint HeapId)>();
            foreach (var chunk in level.Chunk(recordsPerNode))
            {
                // A node's key is the first key of its chunk, so the index records that point to
                // the nodes keep the sort order.
                nodes.Add((chunk[0][..keySize], heap.Allocate(chunk.SelectMany(record => record).ToArray())));
            }
            // With no records the loop does not run, leaving root 0 and no index levels.
            if (nodes.Count == 1)
            {
                rootId = nodes[0].HeapId;
                break;
            }
            // The next level has one record per node: its first key followed by the node's HID.
            level = nodes.Select(node => node.Key.Concat(BitConverter.GetBytes(node.HeapId)).ToArray()).ToList();
            indexLevels++;
        }
        var header = new byte[8];
        header[0] = 0xB5;                   // bType
        header[1] = (byte)keySize;
        header[2] = (byte)entrySize;
        header[3] = (byte)indexLevels;
        WriteLittleEndian(header, 4, rootId, 4);
        return heap.Allocate(header);
    }

    uint WritePropertyContext(HeapBuilder heap, SortedDictionary<uint, object> properties)
    {
        var records = new List<byte[]>();
        // SortedDictionary gives ascending tags, and with the id in the high 16 bits that is
        // ascending wPropId, the order the BTH needs.
        foreach (var (originalTag, value) in properties)
        {
            uint tag = StoredTag(originalTag);
            var record = new byte[8];
            WriteLittleEndian(record, 0, tag >> 16, 2);                         // wPropId
            WriteLittleEndian(record, 2, tag & 0xFFFF, 2);                      // wPropType
            // Integer32 and Boolean go in the record; other values are stored in the heap or a
            // subnode and the record gets their HNID.
            uint valueOrHnid = IsStoredInline(tag) ? InlineValue(value) : heap.AllocateValue(EncodeValue(value));
            WriteLittleEndian(record, 4, valueOrHnid, 4);                       // dwValueHnid
            records.Add(record);
        }
        return WriteBth(heap, 2, 6, records);
    }

    static void AddProperty(SortedDictionary<uint, object> properties, uint tag, object value)
    {
        // Null and empty strings are not stored at all, while 0 and false are.
        if (value is not (null or ""))
        {
            properties[tag] = value;
        }
    }

    static void AddProperties(SortedDictionary<uint, object> properties, uint[] tags, object[] values)
    {
        // Tags and values are paired by index, so values needs at least as many items as tags.
        for (int i = 0; i < tags.Length; i++)
        {
            AddProperty(properties, tags[i], values[i]);
        }
    }

    /// <summary>
    /// Writes a TC into the heap; returns the HID of its TCINFO. The cells are laid out by size, the 4-byte
    /// PidTagLtpRowId and PidTagLtpRowVer first, then the 8-byte, 4-byte and 1-byte ones.
    /// </summary>
    uint WriteTableContext(HeapBuilder heap, uint[] tags, List<(uint RowId, object[] Values)> rows)
    {
        // Row id and row version come first: a contents table has 2 + 11 = 13 columns.
        var columns = new[] { 0x67F20003u, 0x67F30003u }.Concat(tags.Select(StoredTag)).ToArray();
        // Sort key: 0 for the first two columns, then 9 − size, so 8-byte cells get 1, 4-byte 5
        // and 1-byte 8; ties keep column order. The position in this order is also the existence
        // bit.
        var cellOrder = Enumerable.Range(0, columns.Length)
            .OrderBy(column => column < 2 ? 0 : 9 - CellSize(columns[column]))
            .ThenBy(column => column)
            .ToArray();
        var cellOffsets = new int[columns.Length];
        var existenceBits = new int[columns.Length];
        int cellsEnd = 0;
        for (int bit = 0; bit < columns.Length; bit++)
        {
            int column = cellOrder[bit];
            cellOffsets[column] = cellsEnd;
            existenceBits[column] = bit;
            cellsEnd += CellSize(columns[column]);
        }
        // The 8- and 4-byte cells come before the 1-byte ones, so their summed size is where the
        // 1-byte cells start.
        int fourByteCellsEnd = columns.Where(tag => CellSize(tag) >= 4).Sum(tag => CellSize(tag));
        // The cells are followed by an existence bitmap of one bit per column, rounded up: 13
        // columns need 2 bytes.
        int rowSize = cellsEnd + (columns.Length + 7) / 8;
        var rowMatrix = new List<byte[]>();
        foreach (var row in rows)
        {
            // Each row gets its id and a row version of 0 before its own values.
            var values = new object[] { row.RowId, 0 }.Concat(row.Values).ToArray();
            var rowBytes = new byte[rowSize];
            for (int column = 0; column < columns.Length; column++)
            {
                // The cell stays zero and its existence bit clear, so the reader sees no value.
                if (values[column] is null or "")
                {
                    continue;
                }
                int cellSize = CellSize(columns[column]);
                if (cellSize == 8)
                {
                    // 8-byte cells (Time) hold the value itself rather than an HNID.
                    EncodeValue(values[column]).CopyTo(rowBytes, cellOffsets[column]);
                }
                else
                {
                    uint cell = IsStoredInline(columns[column])
                        ? InlineValue(values[column])
                        : heap.AllocateValue(EncodeValue(values[column]));
                    WriteLittleEndian(rowBytes, cellOffsets[column], cell, cellSize);
                }
                // Bits count from the high bit of each byte: bit 0 sets 0x80 of the first bitmap
                // byte, bit 9 sets 0x40 of the second.
                rowBytes[cellsEnd + existenceBits[column] / 8] |= (byte)(0x80 >> existenceBits[column] % 8);
            }
            rowMatrix.Add(rowBytes);
        }
        // The row index and the row matrix go into the same heap as the TCINFO, before it.
        uint rowIndexId = WriteRowIndex(heap, rows);
        uint rowMatrixId = WriteRowMatrix(heap, rowMatrix, rowSize);
        var tableInfo = new byte[22 + 8 * columns.Length];
        tableInfo[0] = 0x7C;                                                // bType
        tableInfo[1] = (byte)columns.Length;                                // cCols
        WriteLittleEndian(tableInfo, 2, (ulong)fourByteCellsEnd, 2);        // rgibTCI_4b
        // With no 2-byte cells, the 2-byte region starts and ends at the same offset.
        WriteLittleEndian(tableInfo, 4, (ulong)fourByteCellsEnd, 2);        // rgibTCI_2b: there are no 2-byte cells
        WriteLittleEndian(tableInfo, 6, (ulong)cellsEnd, 2);                // rgibTCI_1b
        WriteLittleEndian(tableInfo, 8, (ulong)rowSize, 2);                 // rgibTCI_bm
        WriteLittleEndian(tableInfo, 10, rowIndexId, 4);                    // hidRowIndex
        WriteLittleEndian(tableInfo, 14, rowMatrixId, 4);                   // hnidRows
        int descriptorOffset = 22;
        // Column descriptors are written in ascending tag order, unlike the cells.
        foreach (int column in Enumerable.Range(0, columns.Length).OrderBy(column => columns[column]))
        {
            WriteLittleEndian(tableInfo, descriptorOffset, columns[column], 4);
            WriteLittleEndian(tableInfo, descriptorOffset + 4, (ulong)cellOffsets[column], 2);
            tableInfo[descriptorOffset + 6] = (byte)CellSize(columns[column]);
            tableInfo[descriptorOffset + 7] = (byte)existenceBits[column];
            descriptorOffset += 8;
        }
        return heap.Allocate(tableInfo);
    }

    // The rows in the heap when they fit in one allocation, else in a subnode whose blocks hold whole rows; 0 for none.
    uint WriteRowMatrix(HeapBuilder heap, List<byte[]> rowMatrix, int rowSize)
    {
        if (rowMatrix.Count == 0)
        {
            return 0;
        }
        // Small tables go into one heap allocation; with BlockMax 256 that allows only 176 bytes.
        if (rowMatrix.Count * rowSize <= AllocationMax)
        {
            return heap.Allocate(rowMatrix.SelectMany(rowBytes => rowBytes).ToArray());
        }
        // Each block holds only whole rows, BlockDataMax / rowSize of them, so no row spans two
        // blocks.
        var matrixBlocks = rowMatrix.Chunk(BlockDataMax / rowSize)
            .Select(chunk => chunk.SelectMany(rowBytes => rowBytes).ToArray())
            .ToList();
        return AddSubnode(heap.Subnodes, WriteBlocks(matrixBlocks));
    }

    // The TCROWID records: each row's id and its index in the row matrix.
    uint WriteRowIndex(HeapBuilder heap, List<(uint RowId, object[] Values)> rows)
    {
        // A row's index in the matrix takes 2 bytes in ANSI files and 4 in Unicode ones.
        int rowIndexSize = isAnsi ? 2 : 4;
        var records = new List<byte[]>();
        for (int i = 0; i < rows.Count; i++)
        {
            var record = new byte[4 + rowIndexSize];
            WriteLittleEndian(record, 0, rows[i].RowId, 4);
            WriteLittleEndian(record, 4, (ulong)i, rowIndexSize);
            records.Add(record);
        }
        // Sorted by row id because BTH keys must ascend; each record still holds the row's
        // position in the matrix.
        return WriteBth(heap, 4, rowIndexSize, records.OrderBy(record => BitConverter.ToUInt32(record)).ToList());
    }

    ulong[] WriteTable(uint nodeId, uint[] tags, List<(uint RowId, object[] Values)> rows)
    {
        var heap = new HeapBuilder(this);
        // Client signature 0x7C marks the heap as holding a table context.
        return heap.WriteNode(nodeId, 0x7C, WriteTableContext(heap, tags, rows));
    }

    void AddNode(ulong[] node, uint parentNodeId)
    {
        // The parent NID becomes the last field of the node entry.
        nodeEntries.Add(node.Append(parentNodeId).ToArray());
    }

    static object[] FolderRow(TestFolder folder)
    {
        return new object[]
        {
            folder.Name,
            folder.Messages.Count,
            folder.Messages.Count(message => !message.Read),
            folder.Folders.Count > 0,
            "IPF.Note"
        };
    }

    void WriteFolder(TestFolder folder, uint nodeId, uint parentNodeId)
    {
        // Subfolder NIDs are made first so the hierarchy table can list them: type 3 for search
        // folders, 2 otherwise.
        var subfolders = folder.Folders
            .Select(subfolder => (Folder: subfolder, NodeId: NewNodeId(subfolder.IsSearchFolder ? 3u : 2u)))
            .ToList();
        var heap = new HeapBuilder(this);
        var properties = new SortedDictionary<uint, object>();
        AddProperties(properties, HierarchyColumns, FolderRow(folder));
        AddNode(heap.WriteNode(nodeId, 0xBC, WritePropertyContext(heap, properties)), parentNodeId);
        // A folder's tables share its NID index and differ only in type: folder 0x122 gives 0x12D,
        // 0x12E and 0x12F.
        uint tablesNodeId = nodeId & ~0x1Fu;
        var hierarchyRows = subfolders.Select(subfolder => (subfolder.NodeId, FolderRow(subfolder.Folder))).ToList();
        // Tables are entered with parent 0; only folders and messages name their parent.
        AddNode(WriteTable(tablesNodeId | 0x0D, HierarchyColumns, hierarchyRows), 0);
        // Search folders get no contents tables, and their messages are never written.
        if (!folder.IsSearchFolder)
        {
            var messages = folder.Messages.Select(message => (Message: message, NodeId: NewNodeId(4))).ToList();
            var contentsRows = messages.Select(entry => (entry.NodeId, MessageRow(entry.Message))).ToList();
            AddNode(WriteTable(tablesNodeId | 0x0E, ContentsColumns, contentsRows), 0);
            // The 0x0F table is empty and has only the first contents column.
            AddNode(WriteTable(tablesNodeId | 0x0F, ContentsColumns[..1], new()), 0);
            foreach (var (message, messageNodeId) in messages)
            {
                AddNode(WriteMessage(message, messageNodeId), nodeId);
            }
        }
        foreach (var (subfolder, subfolderNodeId) in subfolders)
        {
            // Depth first: each subfolder is written after this folder's tables and messages.
            WriteFolder(subfolder, subfolderNodeId, nodeId);
        }
    }

    static string DisplayRecipients(TestMessage message, int recipientType)
    {
        var names = message.Recipients
            .Where(recipient => recipient.Type == recipientType)
            .Select(recipient => recipient.Name ?? recipient.Email);
        // Names of one recipient type joined with "; ", the email standing in for a missing name;
        // no match gives an empty string, which is then not stored.
        return string.Join("; ", names);
    }

    // A prefix is stored as U+0001, then its length plus one as a character, then the prefix and the subject.
    static string StoredSubject(TestMessage message)
    {
        if (message.SubjectPrefix is null)
        {
            return message.Subject;
        }
        // "RE: " has 4 characters, so "RE: " + "Html" is stored as U+0001, U+0005, then "RE:
        // Html".
        return $"\u0001{(char)(message.SubjectPrefix.Length + 1)}{message.SubjectPrefix}{message.Subject}";
    }

    static int MessageSize(TestMessage message)
    {
        if (message.Size > 0)
        {
            return message.Size;
        }
        // Without a set size: 600 + twice the subject and body lengths + the HTML bytes +
        // attachment bytes, counting 2000 for an attachment without data.
        int textSize = 2 * ((message.Subject?.Length ?? 0) + (message.Body?.Length ?? 0));
        int attachmentsSize = message.Attachments.Sum(attachment => attachment.Data?.Length ?? 2000);
        return 600 + textSize + (message.Html?.Length ?? 0) + attachmentsSize;
    }

    static object[] MessageRow(TestMessage message)
    {
        // 0x01 marks the message read and 0x10 says it has attachments.
        int flags = message.Read ? 0x01 : 0;
        if (message.Attachments.Count > 0)
        {
            flags |= 0x10;
        }
        // The values match ContentsColumns one for one; the sender name fills both the
        // SentRepresentingName and the SenderName column.
        return new object[]
        {
            message.MessageClass,
            message.Importance,
            StoredSubject(message),
            message.Delivery,
            message.SenderName,
            message.SenderName,
            message.DisplayCc ?? DisplayRecipients(message, 2),
            message.DisplayTo ?? DisplayRecipients(message, 1),
            message.Delivery,
            flags,
            MessageSize(message)
        };
    }

    // Object type 6: a mail user; display type 0: a mail user too.
    static object[] RecipientRow(TestRecipient recipient)
    {
        return new object[] { recipient.Type, recipient.Name, "SMTP", recipient.Email, recipient.Email, 6, 0 };
    }

    ulong[] WriteMessage(TestMessage message, uint nodeId)
    {
        var heap = new HeapBuilder(this);
        var properties = new SortedDictionary<uint, object>();
        // The message PC repeats the contents-table values, so both sources agree.
        AddProperties(properties, ContentsColumns, MessageRow(message));
        AddProperty(properties, 0x0C1F001F, message.SenderEmail);          // PidTagSenderEmailAddress
        AddProperty(properties, 0x5D01001F, message.SenderEmail);          // PidTagSenderSmtpAddress
        AddProperty(properties, 0x0065001F, message.SenderEmail);          // PidTagSentRepresentingEmailAddress
        // Address types are written only with an email, so a message without a sender email has
        // neither.
        if (message.SenderEmail != null)
        {
            AddProperty(properties, 0x0C1E001F, "SMTP");                   // PidTagSenderAddressType
            AddProperty(properties, 0x0064001F, "SMTP");                   // PidTagSentRepresentingAddressType
        }
        AddProperty(properties, 0x1000001F, message.Body);                 // PidTagBody
        AddProperty(properties, 0x10130102, message.Html);                 // PidTagHtml
        AddProperty(properties, 0x007D001F, message.TransportHeaders);     // PidTagTransportMessageHeaders
        // The code page is written only when there is HTML for it to describe.
        if (message.Html != null && message.InternetCodepage != 0)
        {
            AddProperty(properties, 0x3FDE0003, message.InternetCodepage); // PidTagInternetCodepage
        }
        if (message.Rtf != null)
        {
            AddProperty(properties, 0x10090102, CompressRtf(message.Rtf)); // PidTagRtfCompressed
        }
        if (message.NativeBody is int nativeBody)
        {
            AddProperty(properties, 0x10160003, nativeBody);               // PidTagNativeBody
        }
        var recipientRows = message.Recipients
            .Select((recipient, index) => ((uint)index, RecipientRow(recipient)))
            .ToList();
        // The recipient table is a subnode with NID 0x692, and its row ids are the recipients'
        // positions 0, 1, 2 and so on.
        heap.Subnodes.Add(WriteTable(0x692, RecipientColumns, recipientRows));
        if (message.Attachments.Count > 0)
        {
            WriteAttachments(heap.Subnodes, message.Attachments);
        }
        return heap.WriteNode(nodeId, 0xBC, WritePropertyContext(heap, properties));
    }

    // The 8.3 name: a long base name becomes its first six characters and "~1", the extension at most ".xyz".
    static string ShortFileName(string fileName)
    {
        if (fileName == null)
        {
            return null;
        }
        string baseName = Path.GetFileNameWithoutExtension(fileName);
        string extension = Path.GetExtension(fileName);
        if (baseName.Length > 8)
        {
            // A base name over 8 characters keeps its first six plus "~1": "LongAttachment.txt"
            // gives "LongAt~1.txt".
            baseName = baseName[..6] + "~1";
        }
        // The extension keeps at most 4 characters with the dot: ".jpeg" becomes ".jpe".
        return baseName + extension[..Math.Min(4, extension.Length)];
    }

    // Attach method 5: an embedded message, 1: by value; rendering position -1: none.
    static object[] AttachmentRow(TestAttachment attachment, int size)
    {
        return new object[]
        {
            size,
            attachment.DisplayName,
            ShortFileName(attachment.FileName),
            attachment.Embedded != null ? 5 : 1,
            attachment.FileName,
            -1,
            attachment.ContentId,
            attachment.Flags,
            attachment.Hidden
        };
    }

    // Each attachment is a subnode of the message with its own PC, listed in the attachment table.
    void WriteAttachments(List<ulong[]> messageSubnodes, List<TestAttachment> attachments)
    {
        var rows = new List<(uint RowId, object[] Values)>();
        foreach (var attachment in attachments)
        {
            uint attachmentNodeId = NewNodeId(5);
            var heap = new HeapBuilder(this);
            var properties = new SortedDictionary<uint, object>();
            // A data attachment's size is its byte length; an embedded one takes the message size
            // computed below.
            int size = attachment.Data?.Length ?? 0;
            if (attachment.Embedded != null)
            {
                // The embedded message becomes a subnode of the attachment's own node, with a new
                // NID of type 4.
                uint embeddedNodeId = NewNodeId(4);
                heap.Subnodes.Add(WriteMessage(attachment.Embedded, embeddedNodeId));
                size = MessageSize(attachment.Embedded);
                var objectValue = new byte[8];
                // PidTagAttachDataObject holds the embedded message's NID followed by its size.
                WriteLittleEndian(objectValue, 0, embeddedNodeId, 4);
                WriteLittleEndian(objectValue, 4, (ulong)size, 4);
                AddProperty(properties, 0x3701000D, objectValue);      // PidTagAttachDataObject
            }
            else
            {
                AddProperty(properties, 0x37010102, attachment.Data);  // PidTagAttachDataBinary
            }
            var row = AttachmentRow(attachment, size);
            AddProperties(properties, AttachmentColumns, row);
            // The attachment node is itself a subnode of the message.
            messageSubnodes.Add(heap.WriteNode(attachmentNodeId, 0xBC, WritePropertyContext(heap, properties)));
            rows.Add((attachmentNodeId, row));
        }
        // The attachment table is a subnode with NID 0x671, and its row ids are the attachment
        // NIDs.
        messageSubnodes.Add(WriteTable(0x671, AttachmentColumns, rows));
    }

    /// <summary>
    /// LZFu ([MS-OXRTFCP]): each item is a literal, or a reference to the longest match (2 to 17 bytes) in the
    /// dictionary; a reference to the write position ends the stream.
    /// </summary>
    static byte[] CompressRtf(string rtf)
    {
        // Latin1 turns each character of the RTF into one byte.
        var source = Encoding.Latin1.GetBytes(rtf);
        var dictionary = new byte[4096];
        Rtf.InitialDictionary.CopyTo(dictionary, 0);
        int writePosition = Rtf.InitialDictionary.Length;
        int filled = writePosition;
        int sourcePosition = 0;
        // The first 16 bytes are set aside for the header filled in at the end.
        var output = new List<byte>(new byte[16]);
        bool finished = false;
        while (!finished)
        {
            // Each control byte covers up to 8 items; a set bit marks its item as a reference and
            // a clear bit as a literal.
            int controlPosition = output.Count;
            output.Add(0);
            for (int bit = 0; bit < 8 && !finished; bit++)
            {
                int matchLength = 1;
                int matchOffset = 0;
                // Out of source: the end item is a reference to the write position with length 0,
                // and nothing is added to the dictionary.
                if (sourcePosition >= source.Length)
                {
                    matchLength = 0;
                    matchOffset = writePosition;
                    finished = true;
                }
                else
                {
                    // Every filled dictionary position is tried; only a strictly longer match
                    // replaces the best, so the earliest start wins ties.
                    for (int start = 0; start < filled; start++)
                    {
                        int length = MatchLength(dictionary, start, writePosition, source, sourcePosition);
                        if (length > matchLength)
                        {
                            matchLength = length;
                            matchOffset = start;
                        }
                    }
                }
                // matchLength starts at 1, so a one-byte match, or none, is written as a literal.
                if (matchLength == 1)
                {
                    output.Add(source[sourcePosition]);
                }
                else
                {
                    output[controlPosition] |= (byte)(1 << bit);
                    // 12 bits of offset, then 4 bits of length − 2: offset 207 with length 5 gives
                    // 207 << 4 | 3 = 0xCF3, written 0x0C then 0xF3.
                    int reference = matchOffset << 4 | Math.Max(matchLength - 2, 0);
                    output.Add((byte)(reference >> 8));
                    output.Add((byte)reference);
                }
                // The encoded bytes go into the dictionary too, wrapping at 4096, so later items
                // can refer to them.
                for (int i = 0; i < matchLength; i++)
                {
                    dictionary[writePosition] = source[sourcePosition++];
                    writePosition = (writePosition + 1) % 4096;
                    filled = Math.Min(4096, filled + 1);
                }
            }
        }
        var compressed = output.ToArray();
        // compSize leaves out its own 4 bytes but includes the other 12 header bytes.
        WriteLittleEndian(compressed, 0, (ulong)compressed.Length - 4, 4);                 // compSize
        WriteLittleEndian(compressed, 4, (ulong)source.Length, 4);                         // rawSize
        WriteLittleEndian(compressed, 8, 0x75465A4C, 4);                                   // compType "LZFu"
        // The CRC covers only the data after the 16-byte header.
        WriteLittleEndian(compressed, 12, CRC32.ComputeCRC(0, compressed[16..]), 4);       // crc
        return compressed;
    }

    // How many bytes (at most 17) of the source match the dictionary from start, without reaching the write position.
    static int MatchLength(byte[] dictionary, int start, int writePosition, byte[] source, int sourcePosition)
    {
        int length = 0;
        // Stops at 17 bytes, at the end of the source, or where the match would run into the write
        // position, so it covers only bytes already in the dictionary.
        while (length < 17
            && sourcePosition + length < source.Length
            && (start + length) % 4096 != writePosition
            && dictionary[(start + length) % 4096] == source[sourcePosition + length])
        {
            length++;
        }
        return length;
    }

    /// <summary>Writes a B-tree of the entries sorted by key, leaf pages first; returns the root page's BREF.</summary>
    (ulong BlockId, ulong FileOffset) WriteBTree(List<ulong[]> entries, int[] fieldSizes, byte pageType)
    {
        // Leaf entries per page: Unicode node entries are 32 bytes, so 488 / 32 = 15; ANSI ones
        // are 16, so 496 / 16 = 31.
        int entriesPerLeaf = pageEntryAreaSize / fieldSizes.Sum();
        if (spec.BTreeLeafMax > 0)
        {
            entriesPerLeaf = Math.Min(entriesPerLeaf, spec.BTreeLeafMax);
        }
        // Leaves are sorted by key before chunking, so each page's first key works as its index
        // key.
        var pages = entries.OrderBy(entry => entry[0])
            .Chunk(entriesPerLeaf)
            .Select(chunk => WritePage(chunk, fieldSizes, 0, pageType))
            .ToList();
        var indexFieldSizes = new[] { idSize, idSize, idSize };       // BTENTRY: btkey, then the child's BREF
        int level = 0;
        while (pages.Count > 1)
        {
            level++;
            // Each pass groups pages under index pages one level up until a single root is left:
            // 488 / 24 = 20 children per Unicode index page.
            pages = pages.Chunk(pageEntryAreaSize / (3 * idSize))
                .Select(chunk => WritePage(chunk, indexFieldSizes, level, pageType))
                .ToList();
        }
        // The root's BREF, its BID and file offset, goes into the header.
        return (pages[0][1], pages[0][2]);
    }

    // Writes a page; returns the BTENTRY that points to it: its first key and its BREF.
    ulong[] WritePage(ulong[][] entries, int[] fieldSizes, int level, byte pageType)
    {
        var page = new byte[pageSize];
        int entrySize = fieldSizes.Sum();
        int offset = 0;
        foreach (var entry in entries)
        {
            for (int j = 0; j < fieldSizes.Length; j++)
            {
                // Fields an entry lacks are written as zero: a Unicode node entry has four values,
                // so its fifth, 4-byte field is padding.
                WriteLittleEndian(page, offset, j < entry.Length ? entry[j] : 0, fieldSizes[j]);
                offset += fieldSizes[j];
            }
        }
        int countsOffset = pageEntryAreaSize;
        if (IsUnicode4K)
        {
            WriteLittleEndian(page, countsOffset, (ulong)entries.Length, 2);                        // cEnt
            // cEntMax is the number of entries of this size that fit the entry area.
            WriteLittleEndian(page, countsOffset + 2, (ulong)(pageEntryAreaSize / entrySize), 2);   // cEntMax
            countsOffset += 2;
        }
        else
        {
            page[countsOffset] = (byte)entries.Length;                          // cEnt
            page[countsOffset + 1] = (byte)(pageEntryAreaSize / entrySize);     // cEntMax
        }
        page[countsOffset + 2] = (byte)entrySize;                               // cbEnt
        page[countsOffset + 3] = (byte)level;                                   // cLevel
        // Pages take BIDs from the block counter without the internal bit, but they are not added
        // to the block B-tree.
        ulong blockId = nextBidIndex++ << 2;
        ulong fileOffset = (ulong)file.Position;
        int trailerOffset = pageSize - trailerSize;
        page[trailerOffset] = pageType;                                         // ptype
        page[trailerOffset + 1] = pageType;                                     // ptypeRepeat
        WriteTrailer(page, trailerOffset, fileOffset, blockId);
        file.Write(page);
        return new[] { entries[0][0], blockId, fileOffset };
    }

    public byte[] Build()
    {
        // 0x4400 zero bytes hold the header and the space before the first block.
        file.Write(new byte[0x4400]);       // the header, filled in last, and the space up to the first block
        WriteMessageStore();
        // The root folder has NID 0x122 and is its own parent.
        WriteFolder(spec.Root, 0x122, 0x122);
        // B-tree pages start on a page boundary: a position of 0x4540 gets (512 − 320) % 512 = 192
        // padding bytes.
        file.Write(new byte[(pageSize - file.Position % pageSize) % pageSize]);
        var nodeBTreeFields = isAnsi ? new[] { 4, 4, 4, 4 } : new[] { 8, 8, 8, 4, 4 };
        var blockBTreeFields = isAnsi ? new[] { 4, 4, 2, 2 } : new[] { 8, 8, 2, 2, 4 };
        // Both B-trees are written only after all blocks exist, so every entry is known; page BIDs
        // appear in neither tree.
        var nodeBTree = WriteBTree(nodeEntries, nodeBTreeFields, 0x81);
        var blockBTree = WriteBTree(blockEntries, blockBTreeFields, 0x80);
        var bytes = file.ToArray();
        // The header comes last because it needs both roots and the file length.
        WriteHeader(bytes, nodeBTree, blockBTree);
        return bytes;
    }

    void WriteMessageStore()
    {
        var heap = new HeapBuilder(this);
        var properties = new SortedDictionary<uint, object>();
        var rootEntryId = new byte[24];
        // The IPM subtree entry id ends in the root folder's NID, at byte 20.
        WriteLittleEndian(rootEntryId, 20, 0x122, 4);
        AddProperty(properties, 0x3001001F, spec.StoreName);                   // PidTagDisplayName
        AddProperty(properties, 0x35E00102, rootEntryId);                      // PidTagIpmSubTreeEntryId
        if (spec.PasswordHash != 0)
        {
            // Cast to int so InlineValue, which handles int and uint, stores it as the Integer32
            // value.
            AddProperty(properties, 0x67FF0003, (int)spec.PasswordHash);       // PidTagPstPassword
        }
        // The message store is the node with NID 0x21, with no parent.
        AddNode(heap.WriteNode(0x21, 0xBC, WritePropertyContext(heap, properties)), 0);
    }

    // The header's fields that the reader or another reader needs; the checksums stay zero.
    void WriteHeader(
        byte[] bytes, (ulong BlockId, ulong FileOffset) nodeBTree, (ulong BlockId, ulong FileOffset) blockBTree)
    {
        "!BDN"u8.CopyTo(bytes);
        "SM"u8.CopyTo(bytes.AsSpan(8));
        WriteLittleEndian(bytes, 10, version, 2);                               // wVer
        WriteLittleEndian(bytes, 12, 19, 2);                                    // wVerClient
        bytes[14] = 1;                                                          // bPlatformCreate
        bytes[15] = 1;                                                          // bPlatformAccess
        // Both next-BID fields get the counter's next value shifted into BID form.
        ulong nextBlockId = nextBidIndex << 2;
        if (isAnsi)
        {
            WriteLittleEndian(bytes, 24, nextBlockId, 4);                       // bidNextB
            WriteLittleEndian(bytes, 28, nextBlockId, 4);                       // bidNextP
        }
        else
        {
            WriteLittleEndian(bytes, 32, nextBlockId, 8);                       // bidNextP
            WriteLittleEndian(bytes, 516, nextBlockId, 8);                      // bidNextB
        }
        // The ROOT structure starts at 164 in ANSI and 180 in Unicode; ibFileEof is 4 bytes into
        // it and the two BREFs follow.
        int rootOffset = isAnsi ? 164 : 180;
        int nodeBTreeReference = rootOffset + (isAnsi ? 20 : 36);
        WriteLittleEndian(bytes, rootOffset + 4, (ulong)bytes.Length, idSize);                // ibFileEof
        WriteLittleEndian(bytes, nodeBTreeReference, nodeBTree.BlockId, idSize);              // BREFNBT
        WriteLittleEndian(bytes, nodeBTreeReference + idSize, nodeBTree.FileOffset, idSize);
        WriteLittleEndian(bytes, nodeBTreeReference + 2 * idSize, blockBTree.BlockId, idSize); // BREFBBT
        WriteLittleEndian(bytes, nodeBTreeReference + 3 * idSize, blockBTree.FileOffset, idSize);
        int sentinelOffset = isAnsi ? 460 : 512;
        bytes[sentinelOffset] = 0x80;                                           // bSentinel
        // The PstCrypt value is written as is: None 0, Permute 1, Cyclic 2.
        bytes[sentinelOffset + 1] = (byte)spec.Crypt;                           // bCryptMethod
    }
}

/// <summary>A heap on node ([MS-PST] 2.3.1) filled page by page, and the subnodes of its node.</summary>
class HeapBuilder
{
    readonly PstFileBuilder builder;
    /// <summary>
    /// Page 0 exists from the start, so the first Allocate always has a page.
    /// </summary>
    readonly List<List<byte[]>> pages = new() { new() };
    /// <summary>
    /// Bytes already allocated on the last page, not counting its header or page map.
    /// </summary>
    int lastPageBytes;
    /// <summary>
    /// The node's subnodes, gathered from large values and child tables and written by WriteNode.
    /// </summary>
    public readonly List<ulong[]> Subnodes = new();

    public HeapBuilder(PstFileBuilder builder)
    {
        this.builder = builder;
    }

    // HNHDR on page 0, HNBITMAPHDR on pages 8, 136, 264 and so on, HNPAGEHDR on the others.
    static int PageHeaderSize(int pageIndex)
    {
        if (pageIndex == 0)
        {
            return 12;
        }
        // Page 8 and every 128th page after it take 66 bytes: pages 8 and 136 do, page 9 takes 2.
        return pageIndex % 128 == 8 ? 66 : 2;
    }

    /// <summary>Adds an allocation, on a new page when the last one is full; returns its HID.</summary>
    public uint Allocate(byte[] data)
    {
        int pageIndex = pages.Count - 1;
        int allocationCount = pages[pageIndex].Count;
        // the page map after this allocation: cAlloc, cFree, rgibAlloc[cAlloc + 1], and a byte of padding
        int pageMapSize = 5 + 2 * (allocationCount + 2);
        // The page map after this allocation is 5 + 2 × (allocationCount + 2) bytes: 13 for a
        // third allocation.
        int sizeWithThisAllocation = PageHeaderSize(pageIndex) + lastPageBytes + data.Length + pageMapSize;
        // A page's first allocation always stays on it, even if it overflows, so no page is ever
        // empty.
        if (allocationCount > 0 && sizeWithThisAllocation > builder.BlockDataMax)
        {
            pages.Add(new());
            lastPageBytes = 0;
            pageIndex++;
        }
        pages[pageIndex].Add(data);
        lastPageBytes += data.Length;
        // Page index at bit 16, or 19 in 4K files, and the 1-based allocation index at bit 5: the
        // second allocation of page 1 in a Unicode file is 0x10040.
        return (uint)(pageIndex << (builder.IsUnicode4K ? 19 : 16) | pages[pageIndex].Count << 5);
    }

    /// <summary>Stores a value; returns its HNID: an allocation, or a subnode when the value is too large.</summary>
    public uint AllocateValue(byte[] data)
    {
        // A value larger than AllocationMax goes to its own subnode, and the HNID returned is then
        // that subnode's NID instead of a HID.
        return data.Length > builder.AllocationMax ? builder.AddSubnode(Subnodes, data) : Allocate(data);
    }

    /// <summary>Writes the heap's pages and the subnode tree; returns the NID, data BID and subnode BID.</summary>
    public ulong[] WriteNode(uint nodeId, byte clientSignature, uint userRoot)
    {
        var pageBytes = pages
            .Select((allocations, pageIndex) => PageBytes(allocations, pageIndex, clientSignature, userRoot))
            .ToList();
        // The pages become one data block or an XBLOCK of blocks; the subnode BID is 0 when there
        // are none.
        return new[] { nodeId, builder.WriteBlocks(pageBytes), builder.WriteSubnodeTree(Subnodes) };
    }

    static byte[] PageBytes(List<byte[]> allocations, int pageIndex, byte clientSignature, uint userRoot)
    {
        int allocationOffset = PageHeaderSize(pageIndex);
        int pageMapOffset = allocationOffset + allocations.Sum(allocation => allocation.Length);
        // The page map starts on an even offset, so an odd allocation end gets one byte of
        // padding.
        pageMapOffset += pageMapOffset & 1;
        // The page map holds cAlloc, cFree and cAlloc + 1 offsets of 2 bytes each, 6 + 2 × cAlloc
        // bytes in all.
        var page = new byte[pageMapOffset + 6 + 2 * allocations.Count];
        PstFileBuilder.WriteLittleEndian(page, 0, (ulong)pageMapOffset, 2);                // ibHnpm
        if (pageIndex == 0)
        {
            page[2] = 0xEC;                                                                 // bSig
            page[3] = clientSignature;                                                      // bClientSig
            PstFileBuilder.WriteLittleEndian(page, 4, userRoot, 4);                         // hidUserRoot
        }
        PstFileBuilder.WriteLittleEndian(page, pageMapOffset, (ulong)allocations.Count, 2); // cAlloc
        // The first offset is where the allocations start, and each further one is where an
        // allocation ends, so allocation i runs between entries i and i + 1.
        PstFileBuilder.WriteLittleEndian(page, pageMapOffset + 4, (ulong)allocationOffset, 2);
        for (int i = 0; i < allocations.Count; i++)
        {
            allocations[i].CopyTo(page, allocationOffset);
            allocationOffset += allocations[i].Length;
            PstFileBuilder.WriteLittleEndian(page, pageMapOffset + 6 + 2 * i, (ulong)allocationOffset, 2);
        }
        return page;
    }
}
