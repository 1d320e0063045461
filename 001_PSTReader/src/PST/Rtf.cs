using System;
using System.Buffers.Binary;
using System.IO;
using System.Text;

namespace PSTReader.PST;

/// <summary><b>[MS-OXRTFCP]</b>: PidTagRtfCompressed, stored raw (MELA) or LZFu-compressed.</summary>
internal static class Rtf
{
    internal static readonly byte[] InitialDictionary = Encoding.ASCII.GetBytes(
        @"{\rtf1\ansi\mac\deff0\deftab720{\fonttbl;}{\f0\fnil \froman \fswiss \fmodern \fscript \fdecor MS Sans SerifSymbolArialTimes New RomanCourier{\colortbl\red0\green0\blue0" +
        "\r\n" + @"\par \pard\plain\f0\fs20\b\i\u\tab\tx");

    internal static byte[] Decompress(byte[] d)
    {
        int compSize = (int)BinaryPrimitives.ReadUInt32LittleEndian(d), rawSize = (int)BinaryPrimitives.ReadUInt32LittleEndian(d.AsSpan(4));
        if (BinaryPrimitives.ReadUInt32LittleEndian(d.AsSpan(8)) == 0x414C454D) return d[16..Math.Min(d.Length, 16 + rawSize)];
        var dict = new byte[4096];
        InitialDictionary.CopyTo(dict, 0);
        int w = InitialDictionary.Length, i = 16, end = Math.Min(d.Length, compSize + 4);
        var o = new MemoryStream(rawSize);
        void Put(byte b)
        {
            o.WriteByte(b);
            dict[w] = b;
            w = (w + 1) & 0xFFF;
        }
        while (i < end)
        {
            int control = d[i++];
            for (int bit = 0; bit < 8 && i < end; bit++)
            {
                if ((control & (1 << bit)) == 0)
                {
                    Put(d[i++]);
                    continue;
                }
                if (i + 1 >= end) break;
                int r = d[i] << 8 | d[i + 1], offset = r >> 4, length = (r & 0xF) + 2;
                i += 2;
                if (offset == w) return o.ToArray();
                for (int k = 0; k < length; k++) Put(dict[(offset + k) & 0xFFF]);
            }
        }
        return o.ToArray();
    }
}
