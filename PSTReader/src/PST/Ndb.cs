using System;
using System.Buffers.Binary;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;
using Microsoft.Win32.SafeHandles;

namespace PSTReader.PST;

/// <summary>
/// <b>[MS-PST] Section 2.2</b>: the node database of one open PST/OST file, for the ANSI, Unicode and
/// Unicode 4K formats: header, B-tree look-ups, blocks (decoded and inflated) and subnode trees.
/// </summary>
internal sealed class Ndb : IDisposable
{
    /// <summary>
    /// <b>[MS-PST] Section 5.1</b>: mpbbCrypt, the tables mpbbR, mpbbS and mpbbI of 256 bytes each.
    /// </summary>
    internal static readonly byte[] CryptTable = Convert.FromHexString(
        "41361362A8216EBBF416CC047F64E85D1EF2CB2A74C55E35D295479E962D9A884C7D843FDBAC31B6485FF6C4D8398BE7" +
        "233B388EC8C1DF25B120A546604E9CFBAAD35651457C550007C92B9D859B09A08FADB30F63AB894BD7A7155A716642BF" +
        "264A6B98FAEA7753B270052CFD593A867ECE06EB827857C78D43AFB41CD45BCDE2E9274FC3087280CFB0EFF5286DBE30" +
        "4D3492D50E3C2232E5E4F99FC2D10A8112E1EE918376E397E6618A1779A4B7DC907A5C8C02A6CA69DE501A1193B95287" +
        "58FCED1D37491B6AE0293399BD6CD994F340546FF0C673B8D63E6518441FDD6710F10C19ECAE03A1147BA90BFFF8A3C0" +
        "A201F72EBC2468750DFEBA2FB5D0DA3D14530F56B3C87A9CEB65481716159F02CC547C83000D0C0BA262A876DBD9EDC7" +
        "C5A4DCAC8574D6D0A79BAE9A967166C36399B8DD73928E847DA55ED15D93B1575150808952944F4E0A6BBC8D7F6E4746" +
        "4140440111CB033FF7F4E1A98F3C3AF9FBF0193082092EC99DA08649EE6F4D6DC42D813425871B88AAFC06A11238FD4C" +
        "4272641337246A757743FFE6B44B365CE4D8353D45B92CECB7312B290768A30E697B189E2139BE281A5B78F523CA2AB0" +
        "AF3EFE048CE7E5983295D3F64AE8A6EAE9F3D52F7020F21F0567AD5510CECDE3273BDABAD7C226D4911DD21C2233F8FA" +
        "F15AEFCF90B68BB5BDC0BF08971E6CE261E0C6C159ABBB58DE5FDF60797EB28A47F1B4E60B6A7248854E9EEBE2F89453" +
        "E0BBA002E85A09ABDBE3BAC67CC310DD39059630F53760828CC9134A6B1DF3FB8F2697CA911701C4322D6E3195FFD923" +
        "D1005E79DC443B1A28C5615720903D83B943BE67D2464276C06D5B7EB20F16293CA903540DDA5DDFF6B7C762CD8D06D3" +
        "695C86D614F7A56675ACB1E94521700C879F74A4224C6FBF1F56AA2EB3783350B0A392BCCF191CA763CB1E4D3E4B1B9B" +
        "4FE7F0EEAD3AB55904EA40552551E57A893868527BFC27AED7BDFA07F4CC8E5FEF359C842B15D5773449B6120A7F7188" +
        "FD9D18417D93D8582CCEFE24AFDEB836C8A180A69998A82F0E816573E4C2A28AD4E111D0088B2AF2ED9A643FC16CF9EC");
    private const uint HeaderMagic = 0x4E444221;        // dwMagic: "!BDN"
    private const int HeaderSize = 564;                 // the Unicode header, the longer one
    private const int VersionOffset = 10;               // wVer: 14 or 15 ANSI, 23 Unicode, 36 Unicode 4K
    private const int RootOffsetANSI = 164;
    private const int RootOffsetUnicode = 180;
    private const int CryptMethodOffsetANSI = 461;      // bCryptMethod: 0 none, 1 permute, 2 cyclic
    private const int CryptMethodOffsetUnicode = 513;
    private const ushort VersionUnicode4K = 36;
    private const ulong InternalBlockFlag = 2;          // BID bit 1: an XBLOCK, XXBLOCK, SLBLOCK or SIBLOCK
    private const int BlockTrailerSize4K = 24;
    private const int InflatedSizeOffset4K = 18;        // cbInflated in a 4K block trailer

    private readonly SafeFileHandle file;
    private readonly byte cryptMethod;
    private readonly ulong nodeBTreeRoot;               // file offset of the node B-tree's root page
    private readonly ulong blockBTreeRoot;              // file offset of the block B-tree's root page
    private readonly int entryCountOffset;             // cEnt of a B-tree page, after its entries
    internal readonly bool IsAnsi;
    internal readonly bool IsUnicode4K;

    /// <summary>Size of a NID, BID or file offset in the entries of this format.</summary>
    private int IdSize => IsAnsi ? 4 : 8;

    private int PageSize => IsUnicode4K ? 4096 : 512;

    private Ndb(SafeFileHandle file, byte[] header, ushort version)
    {
        this.file = file;
        IsAnsi = version is 14 or 15;
        IsUnicode4K = version == VersionUnicode4K;

        if (IsAnsi)
        {
            var root = MemoryMarshal.Read<RootANSI>(header.AsSpan(RootOffsetANSI));
            nodeBTreeRoot = root.BREFNBT.ib;
            blockBTreeRoot = root.BREFBBT.ib;
            cryptMethod = header[CryptMethodOffsetANSI];
            entryCountOffset = 496;
        }
        else
        {
            var root = MemoryMarshal.Read<RootUnicode>(header.AsSpan(RootOffsetUnicode));
            nodeBTreeRoot = root.BREFNBT.ib;
            blockBTreeRoot = root.BREFBBT.ib;
            cryptMethod = header[CryptMethodOffsetUnicode];
            entryCountOffset = IsUnicode4K ? 4056 : 488;
        }
    }

    /// <summary>Opens the file; null when it is not a PST/OST of version 14, 15, 23 or 36.</summary>
    internal static Ndb Open(string fileName)
    {
        var file = File.OpenHandle(fileName, FileMode.Open, FileAccess.Read, FileShare.ReadWrite);
        var header = new byte[HeaderSize];
        RandomAccess.Read(file, header, 0);
        uint magic = BinaryPrimitives.ReadUInt32LittleEndian(header);
        ushort version = BinaryPrimitives.ReadUInt16LittleEndian(header.AsSpan(VersionOffset));

        if (magic == HeaderMagic && version is 14 or 15 or 23 or VersionUnicode4K)
        {
            return new Ndb(file, header, version);
        }

        file.Dispose();
        return null;
    }

    public void Dispose()
    {
        file.Dispose();
    }

    /// <summary>Reads a NID, BID or file offset: 4 bytes in ANSI files, 8 in Unicode ones.</summary>
    private ulong ReadId(byte[] bytes, int offset)
    {
        if (IsAnsi)
        {
            return BinaryPrimitives.ReadUInt32LittleEndian(bytes.AsSpan(offset));
        }

        return BinaryPrimitives.ReadUInt64LittleEndian(bytes.AsSpan(offset));
    }

    /// <summary>
    /// Descends a B-tree from its root page to the leaf entry of key, the last entry whose key is not
    /// greater; returns that leaf page, or null when key is absent.
    /// </summary>
    private byte[] FindEntry(ulong pageOffset, ulong key, ulong keyMask, out int entryOffset)
    {
        var page = new byte[PageSize];
        while (true)
        {
            RandomAccess.Read(file, page, (long)pageOffset);
            int entryCount;
            int entrySize;
            int level;
            if (IsUnicode4K)
            {
                entryCount = BinaryPrimitives.ReadUInt16LittleEndian(page.AsSpan(entryCountOffset));
                entrySize = page[entryCountOffset + 4];
                level = page[entryCountOffset + 5];
            }
            else
            {
                entryCount = page[entryCountOffset];
                entrySize = page[entryCountOffset + 2];
                level = page[entryCountOffset + 3];
            }

            int pick = -1;
            for (int i = 0; i < entryCount && (ReadId(page, i * entrySize) & keyMask) <= key; i++)
            {
                pick = i;
            }

            entryOffset = pick * entrySize;
            if (pick < 0)
            {
                return null;
            }

            if (level == 0)
            {
                bool found = (ReadId(page, entryOffset) & keyMask) == key;
                return found ? page : null;
            }

            // BTENTRY: btkey, then the child page's BREF (bid, ib).
            pageOffset = ReadId(page, entryOffset + 2 * IdSize);
        }
    }

    /// <summary>Looks a NID up in the node B-tree.</summary>
    internal Node? FindNode(uint nid)
    {
        var page = FindEntry(nodeBTreeRoot, nid, 0xFFFFFFFF, out int entryOffset);
        if (page == null)
        {
            return null;
        }

        // NBTENTRY: nid, bidData, bidSub, nidParent.
        return new Node(ReadId(page, entryOffset + IdSize), ReadId(page, entryOffset + 2 * IdSize));
    }

    /// <summary>Reads a block: 4K blocks inflated when compressed, then data blocks decoded per bCryptMethod.</summary>
    internal byte[] ReadBlock(ulong bid)
    {
        // Bit 0 of a BID is reserved, so the block B-tree is searched without it.
        var page = FindEntry(blockBTreeRoot, bid & ~1UL, ~1UL, out int entryOffset);
        if (page == null)
        {
            throw new InvalidDataException($"Block {bid:X} not found");
        }

        // BBTENTRY: the block's BREF (bid, ib), then cb, its size.
        long blockOffset = (long)ReadId(page, entryOffset + IdSize);
        var data = new byte[BinaryPrimitives.ReadUInt16LittleEndian(page.AsSpan(entryOffset + 2 * IdSize))];
        RandomAccess.Read(file, data, blockOffset);

        if (IsUnicode4K)
        {
            data = Inflate(data, blockOffset);
        }

        if ((bid & InternalBlockFlag) == 0 && cryptMethod != 0)
        {
            Decode(data, (uint)bid);
        }

        return data;
    }

    /// <summary>
    /// A 4K block is a zlib stream when the inflated size in its trailer differs from its size; the
    /// trailer ends the block's span, which is rounded up to 512 bytes.
    /// </summary>
    private byte[] Inflate(byte[] data, long blockOffset)
    {
        long spanSize = (data.Length + BlockTrailerSize4K + 511) / 512 * 512;
        long trailerOffset = blockOffset + spanSize - BlockTrailerSize4K;
        var inflatedSize = new byte[2];
        RandomAccess.Read(file, inflatedSize, trailerOffset + InflatedSizeOffset4K);
        int inflatedLength = BinaryPrimitives.ReadUInt16LittleEndian(inflatedSize);
        if (inflatedLength == data.Length)
        {
            return data;
        }

        var inflated = new byte[inflatedLength];
        using var zlib = new ZLibStream(new MemoryStream(data), CompressionMode.Decompress);
        zlib.ReadExactly(inflated);
        return inflated;
    }

    /// <summary>
    /// <b>[MS-PST] Section 5</b>: decodes a data block, by permutation (bCryptMethod 1) or by the cyclic
    /// algorithm keyed by the low 32 bits of the block's BID (2).
    /// </summary>
    private void Decode(byte[] data, uint key)
    {
        if (cryptMethod == 1)
        {
            for (int i = 0; i < data.Length; i++)
            {
                data[i] = CryptTable[512 + data[i]];
            }

            return;
        }

        var keyWord = (ushort)(key ^ (key >> 16));
        for (int i = 0; i < data.Length; i++)
        {
            byte value = (byte)(data[i] + (byte)keyWord);
            value = CryptTable[value];
            value = (byte)(value + (byte)(keyWord >> 8));
            value = CryptTable[256 + value];
            value = (byte)(value - (byte)(keyWord >> 8));
            value = CryptTable[512 + value];
            data[i] = (byte)(value - (byte)keyWord);
            keyWord++;
        }
    }

    /// <summary>The data blocks of bid in order: itself, or those its XBLOCK or XXBLOCK lists.</summary>
    internal List<byte[]> Blocks(ulong bid, List<byte[]> blocks = null)
    {
        blocks ??= new List<byte[]>();
        if (bid == 0)
        {
            return blocks;
        }

        var block = ReadBlock(bid);
        if ((bid & InternalBlockFlag) == 0)
        {
            blocks.Add(block);
            return blocks;
        }

        // XBLOCKUnicode has the same 8-byte header as XBLOCKANSI.
        var header = MemoryMarshal.Read<XBLOCKUnicode>(block);
        for (int i = 0; i < header.cEnt; i++)
        {
            Blocks(ReadId(block, Unsafe.SizeOf<XBLOCKANSI>() + i * IdSize), blocks);
        }

        return blocks;
    }

    /// <summary>All data of bid, its blocks joined.</summary>
    internal byte[] ReadAll(ulong bid)
    {
        var blocks = Blocks(bid);
        if (blocks.Count == 1)
        {
            return blocks[0];
        }

        var joined = new MemoryStream();
        foreach (var block in blocks)
        {
            joined.Write(block);
        }

        return joined.ToArray();
    }

    /// <summary>The subnode tree (SLBLOCK, or SIBLOCK of SLBLOCKs) at bid, by NID.</summary>
    internal Dictionary<uint, Node> SubNodes(ulong bid, Dictionary<uint, Node> subNodes = null)
    {
        subNodes ??= new Dictionary<uint, Node>();
        if (bid == 0)
        {
            return subNodes;
        }

        var block = ReadBlock(bid);
        // SLBLOCKANSI has the btype, cLevel and cEnt of SLBLOCKUnicode, which pads its header to 8 bytes.
        var header = MemoryMarshal.Read<SLBLOCKANSI>(block);
        int entriesOffset = IsAnsi ? Unsafe.SizeOf<SLBLOCKANSI>() : Unsafe.SizeOf<SLBLOCKUnicode>();
        for (int i = 0; i < header.cEnt; i++)
        {
            if (header.cLevel > 0 && IsAnsi)
            {
                SubNodes(ReadEntry<SIENTRYANSI>(block, entriesOffset, i).bid, subNodes);
            }
            else if (header.cLevel > 0)
            {
                SubNodes(ReadEntry<SIENTRYUnicode>(block, entriesOffset, i).bid, subNodes);
            }
            else if (IsAnsi)
            {
                var entry = ReadEntry<SLENTRYANSI>(block, entriesOffset, i);
                subNodes[entry.nid] = new Node(entry.bidData, entry.bidSub);
            }
            else
            {
                var entry = ReadEntry<SLENTRYUnicode>(block, entriesOffset, i);
                subNodes[(uint)entry.nid] = new Node(entry.bidData, entry.bidSub);
            }
        }

        return subNodes;
    }

    /// <summary>The index'th entry of type T in an array of entries that starts at entriesOffset.</summary>
    private static T ReadEntry<T>(byte[] block, int entriesOffset, int index) where T : struct
    {
        return MemoryMarshal.Read<T>(block.AsSpan(entriesOffset + index * Unsafe.SizeOf<T>()));
    }
}
