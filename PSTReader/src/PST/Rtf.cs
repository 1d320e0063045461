using System;
using System.Buffers.Binary;
using System.IO;
using System.Text;

namespace PSTReader.PST;

/// <summary><b>[MS-OXRTFCP]</b>: PidTagRtfCompressed, stored raw (MELA) or LZFu-compressed.</summary>
internal static class Rtf
{
    private const uint CompressionTypeUncompressed = 0x414C454D;  // "MELA"
    private const int HeaderSize = 16;                            // COMPSIZE, RAWSIZE, COMPRESSION TYPE, CRC
    private const int DictionarySize = 4096;

    /// <summary>The dictionary's first bytes before decompression starts.</summary>
    internal static readonly byte[] InitialDictionary = Encoding.ASCII.GetBytes(
        @"{\rtf1\ansi\mac\deff0\deftab720{\fonttbl;}{\f0\fnil \froman \fswiss \fmodern \fscript \fdecor " +
        @"MS Sans SerifSymbolArialTimes New RomanCourier{\colortbl\red0\green0\blue0" + "\r\n" +
        @"\par \pard\plain\f0\fs20\b\i\u\tab\tx");

    internal static byte[] Decompress(byte[] compressed)
    {
        int compressedSize = (int)BinaryPrimitives.ReadUInt32LittleEndian(compressed);
        int rawSize = (int)BinaryPrimitives.ReadUInt32LittleEndian(compressed.AsSpan(4));
        uint compressionType = BinaryPrimitives.ReadUInt32LittleEndian(compressed.AsSpan(8));
        if (compressionType == CompressionTypeUncompressed)
        {
            return compressed[HeaderSize..Math.Min(compressed.Length, HeaderSize + rawSize)];
        }

        var dictionary = new byte[DictionarySize];
        InitialDictionary.CopyTo(dictionary, 0);
        int writeOffset = InitialDictionary.Length;
        int position = HeaderSize;
        // COMPSIZE counts the bytes after itself.
        int end = Math.Min(compressed.Length, compressedSize + 4);
        var output = new MemoryStream(rawSize);

        void Put(byte value)
        {
            output.WriteByte(value);
            dictionary[writeOffset] = value;
            writeOffset = (writeOffset + 1) % DictionarySize;
        }

        while (position < end)
        {
            // Each control bit, lowest first, tells whether a literal byte or a dictionary reference follows.
            int control = compressed[position];
            position++;
            for (int bit = 0; bit < 8 && position < end; bit++)
            {
                if ((control & (1 << bit)) == 0)
                {
                    Put(compressed[position]);
                    position++;
                    continue;
                }

                if (position + 1 >= end)
                {
                    break;
                }

                // A reference: 12 bits of dictionary offset, 4 bits of length less 2.
                int reference = compressed[position] << 8 | compressed[position + 1];
                int offset = reference >> 4;
                int length = (reference & 0xF) + 2;
                position += 2;
                if (offset == writeOffset)
                {
                    // A reference to the write offset ends the data.
                    return output.ToArray();
                }

                for (int i = 0; i < length; i++)
                {
                    Put(dictionary[(offset + i) % DictionarySize]);
                }
            }
        }

        return output.ToArray();
    }
}
