namespace Peltevel.Dormezo.OBBERIA.EC.Sockets.Common.Readers
{
    using System;
    using System.Collections;
    using System.Collections.Generic;
    using System.Globalization;
    using System.Linq;

    /// <summary>
    /// BER Socket reader
    /// </summary>
    public sealed class BERSocketReader : BaseSocketReader
    {
        /// <summary>
        /// Parse request bytes to BER Snippets
        /// We are implementing only length decoding, not the Value decoding.
        /// Ref: http://en.wikipedia.org/wiki/X.690
        /// </summary>
        /// <param name="bytesRead">Bytes Read</param>
        /// <param name="state">Socket state</param>
        /// <returns>BER Snippets</returns>
        public override List<byte[]> ParseRequest(int bytesRead, SocketState state)
        {
            List<byte[]> ret = new List<byte[]>();
            // Each read is appended so a record split over several reads is rebuilt from all
            // chunks held in state.
            state.TotalDataBuffer.Add(state.Buffer.Take(bytesRead).ToArray());

            int value = 0;
            // Index 1 skips the single tag byte at index 0; multi-byte tags are not handled.
            int lengthByte = ReadBufferedByte(state, 1);
            if (lengthByte < 0)
            {
                // Length octet not yet received. Wait for more data.
                return ret;
            }

            byte length = (byte)lengthByte;
            byte lengthOctetCount = 0;

            // Calculate length of Header Content
            if (length > 128)
            {
                // A first length byte of 0x82 clears the top bit and gives 2 following length
                // octets.
                lengthOctetCount = (byte)(length ^ 128);

                long lengthValue = 0;
                for (int i = 0; i < lengthOctetCount; i++)
                {
                    int octet = ReadBufferedByte(state, 2 + i);
                    if (octet < 0)
                    {
                        // Length octets not yet received. Wait for more data.
                        return ret;
                    }

                    // Length octets are read big-endian, so 0x01 0x2C builds 300.
                    lengthValue = (lengthValue << 8) | (uint)octet;
                    // The limit leaves room for the tag, length byte and length octets added
                    // later, so the total stays within int range.
                    if (lengthValue > int.MaxValue - lengthOctetCount - 2)
                    {
                        throw new FormatException("Invalid BER length encoding.");
                    }
                }

                value = (int)lengthValue;
            }
            else
            {
                value = length;
            }

            // Now we know the length of Header Content. Let us get total data read so far
            int totalLength = 0;
            for (int i = 0; i < state.TotalDataBuffer.Count; i++)
            {
                totalLength += state.TotalDataBuffer[i].Length;
            }

            // Check if we are received complte packet
            int totalValue = value + lengthOctetCount + 2;
            if (totalValue > totalLength)
            {
                // Packet is still not complete. Return from here.
                return ret;
            }

            byte[] allData = new byte[totalLength];
            int offset = 0;
            for (int i = 0; i < state.TotalDataBuffer.Count; i++)
            {
                Buffer.BlockCopy(state.TotalDataBuffer[i], 0, allData, offset, state.TotalDataBuffer[i].Length);
                offset += state.TotalDataBuffer[i].Length;

                // Chunks are cleared after copying because the whole buffer is rebuilt below from
                // the leftover bytes only.
                state.TotalDataBuffer[i] = null;
            }

            // Store the extra data for the message read, to separate out different messages
            byte[] dataBlock = new byte[totalValue];
            Buffer.BlockCopy(allData, 0, dataBlock, 0, totalValue);
            byte[] extraData = new byte[totalLength - totalValue];
            Buffer.BlockCopy(allData, totalValue, extraData, 0, extraData.Length);

            // Leftover bytes stay buffered, and any whole records among them are returned too.
            ret.Add(dataBlock);
            state.TotalDataBuffer.Clear();

            if (extraData.Length > 0)
            {
                state.TotalDataBuffer.Add(extraData);
                ret.AddRange(ParseRequest(0, state));
            }

            return ret;
        }

        /// <summary>
        /// Returns the byte at a position counted across all buffered chunks, or -1 when fewer
        /// bytes have arrived.
        /// </summary>
        private static int ReadBufferedByte(SocketState state, int index)
        {
            for (int i = 0; i < state.TotalDataBuffer.Count; i++)
            {
                byte[] chunk = state.TotalDataBuffer[i];
                if (index < chunk.Length)
                {
                    return chunk[index];
                }

                index -= chunk.Length;
            }

            return -1;
        }
    }
}
