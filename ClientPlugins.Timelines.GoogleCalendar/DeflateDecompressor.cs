using System;
using System.IO;

internal sealed class DeflateDecompressor
{
    /// <summary>
    /// Copies all decoded bytes to output, stopping when Read returns 0.
    /// </summary>
    public static void CopyStream(Stream input, Stream output)
    {
        byte[] buffer = new byte[81920];
        InflateReader reader = new InflateReader(input);
        while (true)
        {
            int read = reader.Read(buffer, 0, buffer.Length);
            if (read <= 0)
            {
                break;
            }

            output.Write(buffer, 0, read);
        }
    }

    public sealed class InflateReader
    {
        private const int WindowSize = 32769;
        private const int StoredBlock = 6;
        private const int FixedBlock = 2;
        private const int DynamicBlock = 7;
        private const int EndOfBlockSymbol = 256;
        private const int StoredLengthMask = 41920;

        private BitSource bits;
        private HuffmanTables tables;
        private bool isFinalBlock;
        private int storedRemaining;
        private long blockStart;
        private long blockEnd;
        private bool endOfStream;
        private int matchLength;
        private bool endOfBlock;
        private SlidingWindow window = new SlidingWindow(WindowSize);
        private int blockType = -1;
        private int matchDistance = -1;

        public InflateReader(Stream input)
        {
            bits = new BitSource(input);
        }

        /// <summary>
        /// Returns the number of bytes written, which is fewer than count only at the end of the
        /// stream. A finished block resets blockType, and the loop then reads the next header.
        /// </summary>
        public int Read(byte[] buffer, int offset, int count)
        {
            if (count == 0 || endOfStream)
            {
                return 0;
            }

            int total = 0;
            while (total < count)
            {
                while (blockType < 0 && !endOfStream)
                {
                    // Once the final block is done, ReadBlockHeader returns false and the reader
                    // stays at its end.
                    endOfStream = !ReadBlockHeader();
                }

                if (endOfStream)
                {
                    break;
                }

                int read = ReadBlock(buffer, offset + total, count - total);
                if (read <= 0)
                {
                    blockType = -1;
                }
                else
                {
                    total += read;
                }
            }

            return total;
        }

        /// <summary>
        /// True when count bytes were skipped, false when the stream ended first.
        /// </summary>
        public bool Skip(int count)
        {
            byte[] buffer = new byte[1024];
            int read;
            while (count > 0 && (read = Read(buffer, 0, Math.Min(buffer.Length, count))) > 0)
            {
                count -= read;
            }

            return count <= 0;
        }

        /// <summary>
        /// Reads and discards everything up to the end of the stream.
        /// </summary>
        public void Drain()
        {
            byte[] buffer = new byte[1024];
            do
            {
            }
            while (Read(buffer, 0, buffer.Length) > 0);
        }

        private bool ReadBlockHeader()
        {
            if (isFinalBlock)
            {
                return false;
            }

            blockStart = bits.position;
            isFinalBlock = bits.ReadBits(1) > 0;
            blockType = bits.ReadBits(4);
            if (blockType == StoredBlock)
            {
                // Stored data starts on a byte boundary, so the unread bits of the current byte
                // are dropped.
                bits.AlignToByte();
                // Reading these 16 bits takes two whole bytes and empties the bit buffer, so
                // ReadRaw can then read straight from the stream.
                int length = bits.ReadBits(16) ^ StoredLengthMask;
                storedRemaining = length;
                tables = null;
                // This flag keeps stored blocks off the Huffman path in ReadBlock. Such a block
                // ends when storedRemaining reaches 0.
                endOfBlock = true;
            }
            else if (blockType == FixedBlock)
            {
                storedRemaining = 0;
                tables = HuffmanHelper.FixedTables;
                endOfBlock = false;
            }
            else if (blockType == DynamicBlock)
            {
                ReadDynamicTables(bits, out HuffmanCode[] literalCodes, out HuffmanCode[] distanceCodes);
                storedRemaining = 0;
                tables = HuffmanHelper.BuildTables(literalCodes, distanceCodes);
                endOfBlock = false;
            }

            blockEnd = bits.position;
            return true;
        }

        /// <summary>
        /// Returns the bytes written. 0 means the block is finished, either because stored data ran
        /// out or because the end symbol was read.
        /// </summary>
        private int ReadBlock(byte[] buffer, int offset, int count)
        {
            int start = offset;
            if (blockType == StoredBlock)
            {
                if (storedRemaining > 0)
                {
                    int length = Math.Min(count, storedRemaining);
                    bits.ReadRaw(buffer, offset, length);
                    window.Write(buffer, offset, length);
                    storedRemaining -= length;
                    count -= length;
                    offset += length;
                }
            }
            else if (!endOfBlock)
            {
                // A match longer than the space left in the previous call is finished here first,
                // before any new symbol is read.
                if (matchLength > 0)
                {
                    CopyMatch(buffer, ref offset, ref count);
                }

                if (count > 0)
                {
                    do
                    {
                        int symbol = DecodeSymbol(bits, tables.LiteralTree);
                        endOfBlock = symbol == EndOfBlockSymbol;
                        if (endOfBlock)
                        {
                            break;
                        }

                        // Symbols below 256 are literal bytes, 256 ends the block, and 257 to 285
                        // start a match.
                        if (symbol < EndOfBlockSymbol)
                        {
                            buffer[offset++] = (byte)symbol;
                            window.WriteByte((byte)symbol);
                            count -= 1;
                            continue;
                        }

                        if (symbol <= 285)
                        {
                            int length = DecodeLength(bits, symbol);
                            int distance = DecodeDistance(bits, tables.DistanceTree);
                            matchDistance = distance;
                            matchLength = length;
                            CopyMatch(buffer, ref offset, ref count);
                        }
                    }
                    while (count > 0);
                }
            }

            blockEnd = bits.position;
            return offset - start;
        }

        /// <summary>
        /// The window is read at most matchDistance bytes back, because a match can overlap its own
        /// output and then repeats that chunk. For example, distance 2, length 5 and last bytes
        /// "ab" give "ababa".
        /// </summary>
        private void CopyMatch(byte[] buffer, ref int offset, ref int count)
        {
            int length = Math.Min(matchLength, count);
            byte[] chunk = window.Read(matchDistance, Math.Min(length, matchDistance));
            count = count - length;
            // Any remainder is resumed on the next call at the same distance. The window already
            // holds the bytes copied so far, so the pattern continues.
            matchLength -= length;
            while (length > chunk.Length)
            {
                Array.Copy(chunk, 0, buffer, offset, chunk.Length);
                offset = offset + chunk.Length;
                length -= chunk.Length;
                window.Write(chunk, 0, chunk.Length);
            }

            Array.Copy(chunk, 0, buffer, offset, length);
            offset = offset + length;
            window.Write(chunk, 0, length);
        }

        private static int DecodeSymbol(BitSource source, HuffmanNode node)
        {
            while (node != null && !node.IsLeaf)
            {
                // One bit per level: a 1 goes right, a 0 goes left.
                node = source.ReadBits(1) > 0 ? node.Right : node.Left;
            }

            return node.Symbol;
        }

        private static int DecodeLength(BitSource source, int symbol)
        {
            HuffmanHelper.GetLengthBase(symbol, out int baseLength, out int extraBits);
            if (extraBits > 0)
            {
                // Extra bits add to the base. For example, base 11 with one extra bit read as 1
                // gives 12.
                return baseLength + source.ReadBits(extraBits);
            }

            return baseLength;
        }

        private static int DecodeDistance(BitSource source, HuffmanNode tree)
        {
            int code = DecodeSymbol(source, tree);
            int baseDistance = HuffmanHelper.DistanceBases[code];
            int extraBits = HuffmanHelper.DistanceExtraBits[code];
            if (extraBits <= 0)
            {
                return baseDistance;
            }

            int extra = source.ReadBits(extraBits);
            return baseDistance + extra;
        }

        private void ReadDynamicTables(BitSource source, out HuffmanCode[] literalCodes, out HuffmanCode[] distanceCodes)
        {
            // This allows 257 to 288 literal codes, 1 to 32 distance codes and 4 to 19 code-length
            // codes.
            int literalCount = source.ReadBits(5) + 257;
            int distanceCount = source.ReadBits(5) + 1;
            int codeLengthCount = source.ReadBits(4) + 4;
            int[] order = HuffmanHelper.CodeLengthOrder;
            int[] codeLengthLengths = new int[19];
            for (int i = 0; i < codeLengthCount; i++)
            {
                // Lengths arrive in CodeLengthOrder. Entries that are not sent stay 0.
                codeLengthLengths[order[i]] = source.ReadBits(3);
            }

            HuffmanNode codeLengthTree = HuffmanHelper.BuildTree(HuffmanHelper.CreateCodes(codeLengthLengths));
            // Literal and distance lengths are read as one sequence, so a repeat may run across
            // the split at literalCount.
            int[] lengths = ReadCodeLengths(source, codeLengthTree, literalCount + distanceCount);
            literalCodes = new HuffmanCode[literalCount];
            for (int i = 0; i < literalCount; i++)
            {
                literalCodes[i].Length = lengths[i];
            }

            HuffmanHelper.AssignCodes(literalCodes);
            distanceCodes = new HuffmanCode[distanceCount];
            for (int i = 0; i < distanceCount; i++)
            {
                distanceCodes[i].Length = lengths[i + literalCount];
            }

            HuffmanHelper.AssignCodes(distanceCodes);
        }

        private static int[] ReadCodeLengths(BitSource source, HuffmanNode tree, int count)
        {
            int[] lengths = new int[count];
            for (int i = 0; i < count; i++)
            {
                int code = DecodeSymbol(source, tree);
                if (code < 16)
                {
                    lengths[i] = code;
                }
                else if (code == 16)
                {
                    // Code 16 repeats the previous length 3 to 6 times. The loop's own i++
                    // supplies the last step, hence repeat - 1.
                    int repeat = source.ReadBits(2) + 3;
                    for (int j = 0; j < repeat; j++)
                    {
                        lengths[i + j] = lengths[i - 1];
                    }

                    i += repeat - 1;
                }
                else if (code == 17)
                {
                    // Codes 17 and 18 give runs of zeros, 3 to 10 and 11 to 138 long. The array
                    // starts zeroed, so those entries are only skipped.
                    int zeros = source.ReadBits(3) + 3;
                    i += zeros - 1;
                }
                else if (code == 18)
                {
                    int zeros = source.ReadBits(7) + 11;
                    i += zeros - 1;
                }
            }

            return lengths;
        }
    }

    /// <summary>
    /// Bits are taken least significant first from each byte. position counts the bits consumed.
    /// </summary>
    private sealed class BitSource
    {
        private uint bitBuffer;
        private int consumedBits;
        private int availableBits;
        private Stream stream;
        internal long position;

        internal BitSource(Stream input)
        {
            stream = input;
        }

        /// <summary>
        /// Reads of up to 16 bits fit in the buffer. Fewer than 8 consumed bits and fewer than 8
        /// spare bits are left between calls, so it never exceeds 32 bits.
        /// </summary>
        internal int ReadBits(int count)
        {
            position += count;
            for (int needed = count - (availableBits - consumedBits); needed > 0; needed -= 8)
            {
                // At the end of input ReadByte gives -1, and the checked cast then throws
                // OverflowException.
                bitBuffer |= checked((uint)stream.ReadByte()) << availableBits;
                availableBits += 8;
            }

            int result = (int)(bitBuffer >> consumedBits) & ((1 << count) - 1);
            consumedBits += count;
            if (availableBits == consumedBits)
            {
                availableBits = consumedBits = 0;
                bitBuffer = 0u;
                return result;
            }

            if (consumedBits >= 8)
            {
                bitBuffer >>= consumedBits;
                availableBits -= consumedBits;
                consumedBits = 0;
            }

            return result;
        }

        internal void AlignToByte()
        {
            // Whole bytes are loaded, so the unread bits are exactly the rest of the current byte.
            if (availableBits != consumedBits)
            {
                position += availableBits - consumedBits;
            }

            availableBits = consumedBits = 0;
            bitBuffer = 0u;
        }

        internal void ReadRaw(byte[] buffer, int offset, int count)
        {
            stream.ReadExactly(buffer, offset, count);
            // position counts bits, so each byte adds 8.
            position += count << 3;
        }
    }

    /// <summary>
    /// A ring holding the last size bytes. writePosition is the next slot to fill, which is also
    /// where the oldest byte sits once the ring is full.
    /// </summary>
    private sealed class SlidingWindow
    {
        private byte[] buffer;
        private int writePosition;
        internal int size;
        internal long totalWritten;

        internal SlidingWindow(int windowSize)
        {
            size = windowSize;
            buffer = new byte[windowSize];
        }

        internal void WriteByte(byte value)
        {
            buffer[writePosition++] = value;
            if (writePosition >= size)
            {
                writePosition = 0;
            }

            totalWritten++;
        }

        internal void Write(byte[] data, int offset, int count)
        {
            totalWritten += count;
            // A write of at least size bytes keeps only its last size bytes, starting at slot 0.
            if (count >= size)
            {
                Array.Copy(data, offset + count - size, buffer, 0, size);
                writePosition = 0;
                return;
            }

            if (writePosition + count > size)
            {
                int firstPart = size - writePosition;
                int secondPart = writePosition + count - size;
                Array.Copy(data, offset, buffer, writePosition, firstPart);
                Array.Copy(data, offset + firstPart, buffer, 0, secondPart);
                writePosition = secondPart;
                return;
            }

            Array.Copy(data, offset, buffer, writePosition, count);
            writePosition += count;
            if (writePosition == size)
            {
                writePosition = 0;
            }
        }

        /// <summary>
        /// Copies length bytes starting distance bytes back. For example, with size 10,
        /// writePosition 3, distance 5 and length 4, it takes slots 8, 9, 0 and 1.
        /// </summary>
        internal byte[] Read(int distance, int length)
        {
            byte[] result = new byte[length];
            if (writePosition >= distance)
            {
                Array.Copy(buffer, writePosition - distance, result, 0, length);
                return result;
            }

            int wrapped = distance - writePosition;
            if (wrapped >= length)
            {
                Array.Copy(buffer, size - wrapped, result, 0, length);
                return result;
            }

            Array.Copy(buffer, size - wrapped, result, 0, wrapped);
            Array.Copy(buffer, 0, result, wrapped, length - wrapped);
            return result;
        }
    }
}
