using System;
using System.Buffers.Binary;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;
using System.Text;
using static PSTReader.PST.EpropertyType;

namespace PSTReader.PST;

/// <summary>Decoded properties of a property context or of a table row.</summary>
internal sealed class PropSet : Dictionary<EpropertyTag, object>
{
    internal string Str(EpropertyTag tag)
    {
        return TryGetValue(tag, out var value) ? value as string : null;
    }

    internal int Int(EpropertyTag tag, int defaultValue = 0)
    {
        return TryGetValue(tag, out var value) && value is int number ? number : defaultValue;
    }

    internal bool Bool(EpropertyTag tag)
    {
        return TryGetValue(tag, out var value) && value is true;
    }

    internal DateTime? Time(EpropertyTag tag)
    {
        return TryGetValue(tag, out var value) ? value as DateTime? : null;
    }

    internal byte[] Bin(EpropertyTag tag)
    {
        return TryGetValue(tag, out var value) ? value as byte[] : null;
    }
}

/// <summary>
/// <b>[MS-PST] Section 2.3</b>: the lists, tables and properties layer: heap on node, BTH, property
/// context (PC) and table context (TC).
/// </summary>
internal static class Ltp
{
    static Ltp()
    {
        // 8-bit strings may be in any Windows code page.
        Encoding.RegisterProvider(CodePagesEncodingProvider.Instance);
    }

    private static int ReadUInt16(byte[] bytes, int offset)
    {
        return BinaryPrimitives.ReadUInt16LittleEndian(bytes.AsSpan(offset));
    }

    private static uint ReadUInt32(byte[] bytes, int offset)
    {
        return BinaryPrimitives.ReadUInt32LittleEndian(bytes.AsSpan(offset));
    }

    /// <summary>
    /// <b>[MS-PST] Section 2.3.1</b>: a heap on node; its pages are the blocks of the node's data.
    /// </summary>
    private sealed class Heap
    {
        private readonly List<byte[]> pages;
        private readonly bool isUnicode4K;

        internal Heap(Ndb ndb, ulong bid)
        {
            pages = ndb.Blocks(bid);
            isUnicode4K = ndb.IsUnicode4K;
        }

        /// <summary>hidUserRoot of the heap's header: the HID of its client's root.</summary>
        internal uint UserRoot => ReadUInt32(pages[0], 4);

        /// <summary>The allocation an HID names; HID 0 is an empty value.</summary>
        internal byte[] this[uint hid]
        {
            get
            {
                if (hid == 0)
                {
                    return Array.Empty<byte>();
                }

                int allocationIndex = (int)(hid >> 5) & (isUnicode4K ? 0x3FFF : 0x7FF);
                var page = pages[(int)(hid >> (isUnicode4K ? 19 : 16))];
                // ibHnpm, at the page's start, locates the page map, whose rgibAlloc starts 4 bytes in.
                int allocationOffsets = ReadUInt16(page, 0) + 4;
                int start = ReadUInt16(page, allocationOffsets + 2 * (allocationIndex - 1));
                int end = ReadUInt16(page, allocationOffsets + 2 * allocationIndex);
                return page[start..end];
            }
        }
    }

    /// <summary>The leaf records (key and data) of the BTH whose header is at hid.</summary>
    private static List<byte[]> Bth(Heap heap, uint hid)
    {
        // BTHHEADER: bType, cbKey, cbEnt, bIdxLevels, hidRoot.
        var header = heap[hid];
        var records = new List<byte[]>();
        CollectRecords(heap, ReadUInt32(header, 4), header[3], header[1], header[2], records);
        return records;
    }

    /// <summary>Adds the leaf records under a BTH node; an index record holds its child's HID after the key.</summary>
    private static void CollectRecords(Heap heap, uint hid, int level, int keySize, int dataSize, List<byte[]> records)
    {
        var node = heap[hid];
        int recordSize = keySize + (level > 0 ? 4 : dataSize);
        for (int offset = 0; offset + recordSize <= node.Length; offset += recordSize)
        {
            if (level > 0)
            {
                CollectRecords(heap, ReadUInt32(node, offset + keySize), level - 1, keySize, dataSize, records);
            }
            else
            {
                records.Add(node[offset..(offset + recordSize)]);
            }
        }
    }

    /// <summary>A value at an HNID: an allocation of the heap, or a subnode's data.</summary>
    private static byte[] ReadHnid(Ndb ndb, Heap heap, Dictionary<uint, Node> subNodes, uint hnid)
    {
        if ((hnid & 0x1F) == 0)
        {
            return heap[hnid];
        }

        return ndb.ReadAll(subNodes[hnid].Data);
    }

    /// <summary>Size of a value of a fixed-size type, 0 for a variable-size one.</summary>
    private static int FixedSize(EpropertyType type) => type switch
    {
        EpropertyType.Boolean => 1,
        Integer16 => 2,
        Integer32 or Floating32 or ErrorCode => 4,
        Floating64 or Currency or FloatingTime or Integer64 or Time => 8,
        EpropertyType.Guid => 16,
        _ => 0
    };

    /// <summary>The value of the types the program reads; a value of another type stays as its bytes.</summary>
    private static object Value(EpropertyType type, byte[] data, Encoding ansiEncoding) => type switch
    {
        Integer32 or ErrorCode => BitConverter.ToInt32(data),
        EpropertyType.Boolean => data[0] != 0,
        Time => ReadTime(data),
        String8 => ansiEncoding.GetString(data),
        EpropertyType.String => Encoding.Unicode.GetString(data),
        EpropertyType.Object => MemoryMarshal.Read<PtypObjectValue>(data),
        _ => data
    };

    /// <summary>A FILETIME as a UTC time; null when it lies outside the times DateTime holds.</summary>
    private static DateTime? ReadTime(byte[] data)
    {
        long fileTime = BitConverter.ToInt64(data);
        if (fileTime < 0 || fileTime > DateTime.MaxValue.ToFileTimeUtc())
        {
            return null;
        }

        return DateTime.FromFileTimeUtc(fileTime);
    }

    /// <summary>Reads the property context of a node; skip leaves one property out (e.g. attachment data).</summary>
    internal static PropSet PC(this Ndb ndb, Node node, Dictionary<uint, Node> subNodes, EpropertyTag skip = 0)
    {
        var heap = new Heap(ndb, node.Data);
        var values = new List<(PCBTH Entry, byte[] Data)>();
        foreach (var record in Bth(heap, heap.UserRoot))
        {
            var entry = MemoryMarshal.Read<PCBTH>(record);
            if (entry.wPropId == skip)
            {
                continue;
            }

            uint hnid = entry.dwValueHnid.Value;
            int size = FixedSize(entry.wPropType);
            if (size > 0 && size <= 4)
            {
                // A value of up to 4 bytes stands in dwValueHnid itself.
                values.Add((entry, BitConverter.GetBytes(hnid)));
            }
            else
            {
                values.Add((entry, ReadHnid(ndb, heap, subNodes, hnid)));
            }
        }

        // 8-bit strings are in the message's code page, else in Windows-1252.
        var codePage = values.FirstOrDefault(value => value.Entry.wPropId == EpropertyTag.PidTagMessageCodepage
            && value.Entry.wPropType == Integer32).Data;
        var ansiEncoding = Encoding.GetEncoding(codePage == null ? 1252 : BitConverter.ToInt32(codePage));
        var properties = new PropSet();
        foreach (var (entry, data) in values)
        {
            properties[entry.wPropId] = Value(entry.wPropType, data, ansiEncoding);
        }

        return properties;
    }

    internal static PropSet PC(this Ndb ndb, Node node, EpropertyTag skip = 0)
    {
        return ndb.PC(node, ndb.SubNodes(node.Sub), skip);
    }

    /// <summary>Reads the rows of a table context, each with its row ID (the NID of the object it lists).</summary>
    internal static List<(uint Id, PropSet Row)> Table(this Ndb ndb, Node node)
    {
        var subNodes = ndb.SubNodes(node.Sub);
        var heap = new Heap(ndb, node.Data);
        var tableHeader = heap[heap.UserRoot];
        var info = MemoryMarshal.Read<TCINFO>(tableHeader);
        var rowPlaces = RowPlaces(ndb, heap, subNodes, info);
        var ansiEncoding = Encoding.GetEncoding(1252);
        var rows = new List<(uint, PropSet)>();
        foreach (var (id, index) in RowIds(ndb, heap, info).OrderBy(rowId => rowId.Index))
        {
            var (rowBlock, rowOffset) = rowPlaces[index];
            var row = new PropSet();
            for (int i = 0; i < info.cCols; i++)
            {
                int columnOffset = Unsafe.SizeOf<TCINFO>() + i * Unsafe.SizeOf<TCOLDESC>();
                var column = MemoryMarshal.Read<TCOLDESC>(tableHeader.AsSpan(columnOffset));
                // The cell existence bitmap, after the 1-byte cells, has a bit for each column, high bit first.
                int bitmapByte = rowBlock[rowOffset + info.rgibTCI_1b + column.iBit / 8];
                if ((bitmapByte & (0x80 >> (column.iBit % 8))) == 0)
                {
                    continue;
                }

                int cellOffset = rowOffset + column.ibData;
                int size = FixedSize(column.wPropType);
                byte[] data;
                if (size > 0 && size <= column.cbData)
                {
                    data = rowBlock[cellOffset..(cellOffset + column.cbData)];
                }
                else
                {
                    data = ReadHnid(ndb, heap, subNodes, ReadUInt32(rowBlock, cellOffset));
                }

                row[column.wPropId] = Value(column.wPropType, data, ansiEncoding);
            }

            rows.Add((id, row));
        }

        return rows;
    }

    /// <summary>
    /// Where each row of the row matrix lies: in a heap allocation or in the blocks of a subnode. Rows
    /// never span blocks: each block holds as many whole rows as fit in it.
    /// </summary>
    private static List<(byte[] Block, int Offset)> RowPlaces(Ndb ndb, Heap heap, Dictionary<uint, Node> subNodes,
        TCINFO info)
    {
        int rowSize = info.rgibTCI_bm;
        uint hnidRows = info.hnidRows.Value;
        List<byte[]> blocks;
        if (hnidRows == 0)
        {
            blocks = new List<byte[]>();
        }
        else if ((hnidRows & 0x1F) == 0)
        {
            blocks = new List<byte[]> { heap[hnidRows] };
        }
        else
        {
            blocks = ndb.Blocks(subNodes[hnidRows].Data);
        }

        var places = new List<(byte[], int)>();
        foreach (var block in blocks)
        {
            for (int offset = 0; offset + rowSize <= block.Length; offset += rowSize)
            {
                places.Add((block, offset));
            }
        }

        return places;
    }

    /// <summary>The TCROWID records of the row index: each row's ID and its index in the row matrix.</summary>
    private static List<(uint Id, int Index)> RowIds(Ndb ndb, Heap heap, TCINFO info)
    {
        var rowIds = new List<(uint, int)>();
        foreach (var record in Bth(heap, info.hidRowIndex.Value))
        {
            if (ndb.IsAnsi)
            {
                var rowId = MemoryMarshal.Read<TCROWIDANSI>(record);
                rowIds.Add((rowId.dwRowID, rowId.dwRowIndex));
            }
            else
            {
                var rowId = MemoryMarshal.Read<TCROWIDUnicode>(record);
                rowIds.Add((rowId.dwRowID, (int)rowId.dwRowIndex));
            }
        }

        return rowIds;
    }
}
