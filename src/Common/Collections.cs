/*
 * A bitmap that allocates storage only for blocks that have ever had a bit set, keyed by block
 * number, so a mostly empty map over a large device stays small. Each block holds blockSize bytes,
 * that is blockSize × 8 bits, and clearing bits never frees a block. Save writes the whole map
 * densely and fills absent blocks with zeros.
 */
using System;
using System.Collections.Generic;
using System.IO;
using Replay.Common.Containers.Contracts.Collections;

namespace Replay.Common.Containers.Implementation.Collections
{
    // Keeps only the blocks of blockSize bytes that hold a set bit
    public class SparseBitmap : IBitmap
    {
        private readonly Dictionary<ulong, byte[]> _blocks = new Dictionary<ulong, byte[]>();
        private readonly uint _blockSize;

        public SparseBitmap(ulong length, uint blockSize = 4096)
        {
            Length = length;
            _blockSize = blockSize;
        }

        public ulong Length { get; private set; }

        public bool Get(ulong index)
        {
            byte[] block;
            // With blockSize 4096, bit 40000 is byte 5000, so block 1, byte 904, bit 0; a missing
            // block reads as all clear.
            return _blocks.TryGetValue(index / 8 / _blockSize, out block) && (block[index / 8 % _blockSize] & (1 << (int)(index % 8))) != 0;
        }

        public void Set(ulong index, bool value)
        {
            byte[] block;
            if (!_blocks.TryGetValue(index / 8 / _blockSize, out block))
            {
                // Clearing a bit in a missing block changes nothing, so no block is allocated.
                if (!value)
                {
                    return;
                }

                _blocks[index / 8 / _blockSize] = block = new byte[_blockSize];
            }

            var mask = (byte)(1 << (int)(index % 8));
            block[index / 8 % _blockSize] = (byte)(value ? block[index / 8 % _blockSize] | mask : block[index / 8 % _blockSize] & ~mask);
        }

        public void SetRange(ulong start, ulong count, bool value)
        {
            // Bits at or past Length are skipped here; Get and Set do not check Length themselves.
            for (var index = start; index < start + count && index < Length; index++)
            {
                Set(index, value);
            }
        }

        // count bits from bytes, the lowest first in each byte, from bit start on
        public void SetBytes(ulong start, byte[] bytes, ulong count)
        {
            for (ulong bit = 0; bit < count; bit++)
            {
                Set(start + bit, (bytes[bit / 8] & (1 << (int)(bit % 8))) != 0);
            }
        }

        // the same bitmap with each bit standing for toUnit bytes instead of fromUnit
        public SparseBitmap TranslateUnits(uint fromUnit, uint toUnit)
        {
            // Rounds the new length up, so a partial last unit still counts.
            var result = new SparseBitmap((Length * fromUnit + toUnit - 1) / toUnit, _blockSize);
            for (ulong index = 0; index < Length; index++)
            {
                if (Get(index))
                {
                    var first = index * fromUnit / toUnit;
                    // Every target unit the source unit touches gets set: from 512 to 4096, bit 9
                    // covers bytes 4608 to 5119 and sets bit 1; from 4096 to 512, bit 3 sets bits
                    // 24 to 31.
                    result.SetRange(first, ((index + 1) * fromUnit + toUnit - 1) / toUnit - first, true);
                }
            }

            return result;
        }

        public void Save(Stream stream)
        {
            var empty = new byte[_blockSize];
            for (ulong block = 0, remaining = (Length + 7) / 8; remaining > 0; block++)
            {
                // The last block is cut to the bytes left, so exactly (Length + 7) / 8 bytes are
                // written.
                var count = (int)Math.Min(remaining, _blockSize);
                byte[] bytes;
                stream.Write(_blocks.TryGetValue(block, out bytes) ? bytes : empty, 0, count);
                remaining -= (ulong)count;
            }
        }
    }
}
