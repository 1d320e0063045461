using System;
using System.Buffers.Binary;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;
using Microsoft.Win32.SafeHandles;

namespace PSTReader.PST;

/// <summary>A node's data block and subnode tree ([MS-PST] 2.2.2.7.7.4, 2.2.2.8.3.3).</summary>
internal readonly record struct Node(ulong Data, ulong Sub);

/// <summary>
/// <b>[MS-PST] Section 2.2</b>: the node database of one open PST/OST file, for the ANSI, Unicode and
/// Unicode 4K formats: header, B-tree look-ups, blocks (decoded and inflated) and subnode trees.
/// </summary>
internal sealed class Ndb : IDisposable
{
    // mpbbCrypt: R (mpbbR), S (mpbbS), I (mpbbI) of [MS-PST] 5.1.
    internal static readonly byte[] CryptTable = Convert.FromHexString(
        "41361362A8216EBBF416CC047F64E85D1EF2CB2A74C55E35D295479E962D9A884C7D843FDBAC31B6485FF6C4D8398BE7233B388EC8C1DF25B120A546604E9CFBAAD35651457C550007C92B9D859B09A08FADB30F63AB894BD7A7155A716642BF264A6B98FAEA7753B270052CFD593A867ECE06EB827857C78D43AFB41CD45BCD" +
        "E2E9274FC3087280CFB0EFF5286DBE304D3492D50E3C2232E5E4F99FC2D10A8112E1EE918376E397E6618A1779A4B7DC907A5C8C02A6CA69DE501A1193B9528758FCED1D37491B6AE0293399BD6CD994F340546FF0C673B8D63E6518441FDD6710F10C19ECAE03A1147BA90BFFF8A3C0A201F72EBC2468750DFEBA2FB5D0DA3D" +
        "14530F56B3C87A9CEB65481716159F02CC547C83000D0C0BA262A876DBD9EDC7C5A4DCAC8574D6D0A79BAE9A967166C36399B8DD73928E847DA55ED15D93B1575150808952944F4E0A6BBC8D7F6E47464140440111CB033FF7F4E1A98F3C3AF9FBF0193082092EC99DA08649EE6F4D6DC42D813425871B88AAFC06A11238FD4C" +
        "4272641337246A757743FFE6B44B365CE4D8353D45B92CECB7312B290768A30E697B189E2139BE281A5B78F523CA2AB0AF3EFE048CE7E5983295D3F64AE8A6EAE9F3D52F7020F21F0567AD5510CECDE3273BDABAD7C226D4911DD21C2233F8FAF15AEFCF90B68BB5BDC0BF08971E6CE261E0C6C159ABBB58DE5FDF60797EB28A" +
        "47F1B4E60B6A7248854E9EEBE2F89453E0BBA002E85A09ABDBE3BAC67CC310DD39059630F53760828CC9134A6B1DF3FB8F2697CA911701C4322D6E3195FFD923D1005E79DC443B1A28C5615720903D83B943BE67D2464276C06D5B7EB20F16293CA903540DDA5DDFF6B7C762CD8D06D3695C86D614F7A56675ACB1E94521700C" +
        "879F74A4224C6FBF1F56AA2EB3783350B0A392BCCF191CA763CB1E4D3E4B1B9B4FE7F0EEAD3AB55904EA40552551E57A893868527BFC27AED7BDFA07F4CC8E5FEF359C842B15D5773449B6120A7F7188FD9D18417D93D8582CCEFE24AFDEB836C8A180A69998A82F0E816573E4C2A28AD4E111D0088B2AF2ED9A643FC16CF9EC");

    readonly SafeFileHandle file;
    readonly byte crypt;
    readonly ulong nbt, bbt;
    internal readonly bool Ansi, K4;
    int W => Ansi ? 4 : 8;
    int PageSize => K4 ? 4096 : 512;

    Ndb(SafeFileHandle file, byte[] h)
    {
        this.file = file;
        if (Ansi = h[10] is 14 or 15)
        {
            var root = MemoryMarshal.Read<RootANSI>(h.AsSpan(164));
            (nbt, bbt, crypt) = (root.BREFNBT.ib, root.BREFBBT.ib, h[461]);
        }
        else
        {
            var root = MemoryMarshal.Read<RootUnicode>(h.AsSpan(180));
            (nbt, bbt, crypt, K4) = (root.BREFNBT.ib, root.BREFBBT.ib, h[513], h[10] == 36);
        }
    }

    /// <summary>Opens the file; null when it is not a PST/OST of version 14, 15, 23 or 36.</summary>
    internal static Ndb Open(string fileName)
    {
        var file = File.OpenHandle(fileName, FileMode.Open, FileAccess.Read, FileShare.ReadWrite);
        var h = new byte[564];
        RandomAccess.Read(file, h, 0);
        if (BinaryPrimitives.ReadUInt32LittleEndian(h) == 0x4E444221 && BinaryPrimitives.ReadUInt16LittleEndian(h.AsSpan(10)) is 14 or 15 or 23 or 36)
            return new Ndb(file, h);
        file.Dispose();
        return null;
    }

    public void Dispose() => file.Dispose();

    ulong Id(byte[] b, int at) => Ansi ? BinaryPrimitives.ReadUInt32LittleEndian(b.AsSpan(at)) : BinaryPrimitives.ReadUInt64LittleEndian(b.AsSpan(at));

    /// <summary>Descends a B-tree from its root page to the leaf entry of key; null when absent.</summary>
    byte[] Find(ulong ib, ulong key, ulong mask, out int at)
    {
        var p = new byte[PageSize];
        for (;;)
        {
            RandomAccess.Read(file, p, (long)ib);
            int end = K4 ? 4056 : Ansi ? 496 : 488;
            int cEnt = K4 ? BinaryPrimitives.ReadUInt16LittleEndian(p.AsSpan(end)) : p[end];
            int cbEnt = p[end + (K4 ? 4 : 2)], level = p[end + (K4 ? 5 : 3)];
            int pick = -1;
            for (int i = 0; i < cEnt && (Id(p, i * cbEnt) & mask) <= key; i++) pick = i;
            at = pick * cbEnt;
            if (pick < 0) return null;
            if (level == 0) return (Id(p, at) & mask) == key ? p : null;
            ib = Id(p, at + 2 * W);
        }
    }

    /// <summary>Looks a NID up in the node B-tree.</summary>
    internal Node? FindNode(uint nid)
    {
        var p = Find(nbt, nid, 0xFFFFFFFF, out int at);
        return p == null ? null : new Node(Id(p, at + W), Id(p, at + 2 * W));
    }

    /// <summary>Reads a block: 4K blocks inflated when compressed, then data blocks decoded per bCryptMethod.</summary>
    internal byte[] ReadBlock(ulong bid)
    {
        var p = Find(bbt, bid & ~1UL, ~1UL, out int at) ?? throw new InvalidDataException($"Block {bid:X} not found");
        long ib = (long)Id(p, at + W);
        var d = new byte[BinaryPrimitives.ReadUInt16LittleEndian(p.AsSpan(at + 2 * W))];
        RandomAccess.Read(file, d, ib);
        if (K4)
        {
            var t = new byte[2];
            RandomAccess.Read(file, t, ib + (d.Length + 24 + 511) / 512 * 512 - 24 + 18);
            int inflated = BinaryPrimitives.ReadUInt16LittleEndian(t);
            if (inflated != d.Length)
            {
                var o = new byte[inflated];
                using var z = new ZLibStream(new MemoryStream(d), CompressionMode.Decompress);
                z.ReadExactly(o);
                d = o;
            }
        }
        if ((bid & 2) == 0 && crypt != 0) Decode(d, (uint)bid);
        return d;
    }

    void Decode(byte[] d, uint key)
    {
        if (crypt == 1)
        {
            for (int i = 0; i < d.Length; i++) d[i] = CryptTable[512 + d[i]];
            return;
        }
        var w = (ushort)(key ^ (key >> 16));
        for (int i = 0; i < d.Length; i++, w++)
        {
            byte b = (byte)(d[i] + (byte)w);
            b = CryptTable[b];
            b = (byte)(b + (byte)(w >> 8));
            b = CryptTable[256 + b];
            b = (byte)(b - (byte)(w >> 8));
            b = CryptTable[512 + b];
            d[i] = (byte)(b - (byte)w);
        }
    }

    /// <summary>The data blocks of bid in order: itself, or those its XBLOCK/XXBLOCK lists.</summary>
    internal List<byte[]> Blocks(ulong bid, List<byte[]> into = null)
    {
        into ??= new();
        if (bid == 0) return into;
        var b = ReadBlock(bid);
        if ((bid & 2) == 0) into.Add(b);
        else
        {
            var x = MemoryMarshal.Read<XBLOCKUnicode>(b);   // same 8-byte header as XBLOCKANSI
            for (int i = 0; i < x.cEnt; i++) Blocks(Id(b, Unsafe.SizeOf<XBLOCKANSI>() + i * W), into);
        }
        return into;
    }

    /// <summary>All data of bid, its blocks joined.</summary>
    internal byte[] ReadAll(ulong bid)
    {
        var blocks = Blocks(bid);
        if (blocks.Count == 1) return blocks[0];
        var ms = new MemoryStream();
        foreach (var b in blocks) ms.Write(b);
        return ms.ToArray();
    }

    /// <summary>The subnode tree (SLBLOCK, or SIBLOCK of SLBLOCKs) at bid, by NID.</summary>
    internal Dictionary<uint, Node> SubNodes(ulong bid, Dictionary<uint, Node> into = null)
    {
        into ??= new();
        if (bid == 0) return into;
        var b = ReadBlock(bid);
        var h = MemoryMarshal.Read<SLBLOCKANSI>(b);   // btype, cLevel, cEnt as in SLBLOCKUnicode
        int start = Ansi ? Unsafe.SizeOf<SLBLOCKANSI>() : Unsafe.SizeOf<SLBLOCKUnicode>(), size = (h.cLevel == 0 ? 3 : 2) * W;
        for (int i = 0; i < h.cEnt; i++)
        {
            var s = b.AsSpan(start + i * size);
            if (h.cLevel > 0) SubNodes(Ansi ? MemoryMarshal.Read<SIENTRYANSI>(s).bid : MemoryMarshal.Read<SIENTRYUnicode>(s).bid, into);
            else if (Ansi)
            {
                var e = MemoryMarshal.Read<SLENTRYANSI>(s);
                into[e.nid] = new Node(e.bidData, e.bidSub);
            }
            else
            {
                var e = MemoryMarshal.Read<SLENTRYUnicode>(s);
                into[(uint)e.nid] = new Node(e.bidData, e.bidSub);
            }
        }
        return into;
    }
}
