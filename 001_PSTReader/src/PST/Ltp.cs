using System;
using System.Buffers.Binary;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.InteropServices;
using System.Text;
using static PSTReader.PST.EpropertyType;

namespace PSTReader.PST;

/// <summary>Decoded properties of a property context or of a table row.</summary>
internal sealed class PropSet : Dictionary<EpropertyTag, object>
{
    internal string Str(EpropertyTag t) => TryGetValue(t, out var v) ? v as string : null;
    internal int Int(EpropertyTag t, int def = 0) => TryGetValue(t, out var v) && v is int i ? i : def;
    internal bool Bool(EpropertyTag t) => TryGetValue(t, out var v) && v is true;
    internal DateTime? Time(EpropertyTag t) => TryGetValue(t, out var v) ? v as DateTime? : null;
    internal byte[] Bin(EpropertyTag t) => TryGetValue(t, out var v) ? v as byte[] : null;
}

/// <summary>
/// <b>[MS-PST] Section 2.3</b>: the lists, tables and properties layer: heap on node, BTH, property
/// context (PC) and table context (TC).
/// </summary>
internal static class Ltp
{
    static Ltp() => Encoding.RegisterProvider(CodePagesEncodingProvider.Instance);

    static int U16(byte[] b, int at) => BinaryPrimitives.ReadUInt16LittleEndian(b.AsSpan(at));
    static uint U32(byte[] b, int at) => BinaryPrimitives.ReadUInt32LittleEndian(b.AsSpan(at));

    /// <summary>A heap on node: its pages are the blocks of the node's data.</summary>
    sealed class Heap
    {
        readonly List<byte[]> pages;
        readonly bool k4;
        internal Heap(Ndb ndb, ulong bid) => (pages, k4) = (ndb.Blocks(bid), ndb.K4);
        internal uint UserRoot => U32(pages[0], 4);

        /// <summary>The allocation an HID names; HID 0 is an empty value.</summary>
        internal byte[] this[uint hid]
        {
            get
            {
                if (hid == 0) return Array.Empty<byte>();
                int index = (int)(hid >> 5) & (k4 ? 0x3FFF : 0x7FF);
                var p = pages[(int)(hid >> (k4 ? 19 : 16))];
                int map = U16(p, 0) + 4;
                return p[U16(p, map + 2 * (index - 1))..U16(p, map + 2 * index)];
            }
        }
    }

    /// <summary>The leaf records (key and data) of the BTH whose header is at hid.</summary>
    static List<byte[]> Bth(Heap heap, uint hid)
    {
        var h = heap[hid];
        int cbKey = h[1], cbEnt = h[2];
        var list = new List<byte[]>();
        void Walk(uint root, int level)
        {
            var d = heap[root];
            int size = cbKey + (level > 0 ? 4 : cbEnt);
            for (int i = 0; i + size <= d.Length; i += size)
                if (level > 0) Walk(U32(d, i + cbKey), level - 1);
                else list.Add(d[i..(i + size)]);
        }
        Walk(U32(h, 4), h[3]);
        return list;
    }

    /// <summary>A value at an HNID: an allocation of the heap, or a subnode's data.</summary>
    static byte[] Hnid(Ndb ndb, Heap heap, Dictionary<uint, Node> subs, uint hnid) =>
        (hnid & 0x1F) == 0 ? heap[hnid] : ndb.ReadAll(subs[hnid].Data);

    /// <summary>Size of a fixed-size type, 0 for variable-size ones.</summary>
    static int FixedSize(EpropertyType t) => t switch
    {
        Integer16 => 2, EpropertyType.Boolean => 1, Integer32 or Floating32 or ErrorCode => 4,
        Floating64 or Currency or FloatingTime or Integer64 or Time => 8, EpropertyType.Guid => 16, _ => 0
    };

    static object Value(EpropertyType t, byte[] d, Encoding ansi)
    {
        return t switch
        {
            Integer32 or ErrorCode => BitConverter.ToInt32(d),
            EpropertyType.Boolean => d[0] != 0,
            Time => BitConverter.ToInt64(d) is long ft and >= 0 and < 2650467743999999999 ? (object)DateTime.FromFileTimeUtc(ft) : null,
            String8 => ansi.GetString(d),
            EpropertyType.String => Encoding.Unicode.GetString(d),
            EpropertyType.Object => MemoryMarshal.Read<PtypObjectValue>(d),
            _ => d
        };
    }

    /// <summary>Reads the property context of a node; skip leaves one property out (e.g. attachment data).</summary>
    internal static PropSet PC(this Ndb ndb, Node node, Dictionary<uint, Node> subs, EpropertyTag skip = 0)
    {
        var heap = new Heap(ndb, node.Data);
        var raw = new List<(PCBTH e, byte[] d)>();
        foreach (var r in Bth(heap, heap.UserRoot))
        {
            var e = MemoryMarshal.Read<PCBTH>(r);
            if (e.wPropId == skip) continue;
            uint v = e.dwValueHnid.Value;
            int size = FixedSize(e.wPropType);
            raw.Add((e, size is > 0 and <= 4 ? BitConverter.GetBytes(v) : Hnid(ndb, heap, subs, v)));
        }
        var cp = raw.FirstOrDefault(x => x.e.wPropId == EpropertyTag.PidTagMessageCodepage && x.e.wPropType == Integer32).d;
        var ansi = Encoding.GetEncoding(cp == null ? 1252 : BitConverter.ToInt32(cp));
        var p = new PropSet();
        foreach (var (e, d) in raw) p[e.wPropId] = Value(e.wPropType, d, ansi);
        return p;
    }

    internal static PropSet PC(this Ndb ndb, Node node, EpropertyTag skip = 0) => ndb.PC(node, ndb.SubNodes(node.Sub), skip);

    /// <summary>Reads the rows of a table context, each with its row id (the NID of the object it lists).</summary>
    internal static List<(uint Id, PropSet Row)> Table(this Ndb ndb, Node node)
    {
        var subs = ndb.SubNodes(node.Sub);
        var heap = new Heap(ndb, node.Data);
        var h = heap[heap.UserRoot];
        var info = MemoryMarshal.Read<TCINFO>(h);
        int rowSize = info.rgibTCI_bm;
        uint hnid = info.hnidRows.Value;
        // Rows never span blocks: each block holds floor(its size / row size) rows.
        var slots = new List<(byte[] Block, int At)>();
        foreach (var b in hnid == 0 ? new List<byte[]>() : (hnid & 0x1F) == 0 ? new List<byte[]> { heap[hnid] } : ndb.Blocks(subs[hnid].Data))
            for (int at = 0; at + rowSize <= b.Length; at += rowSize) slots.Add((b, at));
        var ids = Bth(heap, info.hidRowIndex.Value).Select(r => ndb.Ansi
            ? (MemoryMarshal.Read<TCROWIDANSI>(r).dwRowID, (int)MemoryMarshal.Read<TCROWIDANSI>(r).dwRowIndex)
            : (MemoryMarshal.Read<TCROWIDUnicode>(r).dwRowID, (int)MemoryMarshal.Read<TCROWIDUnicode>(r).dwRowIndex));
        var ansi = Encoding.GetEncoding(1252);
        var rows = new List<(uint, PropSet)>();
        foreach (var (id, index) in ids.OrderBy(x => x.Item2))
        {
            var (row, at) = slots[index];
            var p = new PropSet();
            for (int c = 0; c < info.cCols; c++)
            {
                int col = 22 + 8 * c, ib = at + U16(h, col + 4), cb = h[col + 6], bit = h[col + 7];
                if ((row[at + info.rgibTCI_1b + bit / 8] & (0x80 >> (bit % 8))) == 0) continue;
                var type = (EpropertyType)U16(h, col);
                int size = FixedSize(type);
                var d = size > 0 && size <= cb ? row[ib..(ib + cb)] : Hnid(ndb, heap, subs, U32(row, ib));
                p[(EpropertyTag)U16(h, col + 2)] = Value(type, d, ansi);
            }
            rows.Add((id, p));
        }
        return rows;
    }
}
