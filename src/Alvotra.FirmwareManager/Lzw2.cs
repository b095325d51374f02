/*
 * Expands a compressed bit stream into a byte buffer and returns how many bytes it wrote. Input
 * bytes enter a 32-bit queue most-significant bit first. Each token is either a flag bit 0 plus an
 * 8-bit literal, or a flag bit 1 plus an offset and a length that copy earlier output. The caller
 * chooses whether the length is read by fixed arithmetic or through LengthDecodeTable, and a
 * length of 8 switches to an extended state that adds 4-bit chunks. Decoding stops when output is
 * full, input runs out, or a zero short offset appears.
 */
using System;

namespace Alvotra.FirmwareManager
{
    public class Lzw2
    {
        private const byte LENGTH_MAX_BIT_WIDTH = 4;
        private const byte SHORT_OFFSET_BITS  = 7;
        private const byte LONG_OFFSET_BITS = 11;
        private const Int32 BIT_QUEUE_BITS = 32;
        private const byte EXTENDED_LENGTH_BITS = 4;
        private const byte MAX_SHORT_LENGTH = 8;
        internal readonly Byte[] StateBitMinimumWidth = { 0, 1, 8, 1, 7, 11, 0, 0, 4 };

        public static byte[] LengthDecodeTable = {  34,34,34,34,50,50,50,50,66,66,66,66,84,100,116,132 };

        /// <summary>
        /// Metóda, ktorá dekompresuje údaje
        /// </summary>
        /// <param name="outBuffer">náhradné pole</param>
        /// <param name="outBufferSize">Velkost bufferu</param>
        /// <param name="inBuffer">Vstupný buffer</param>
        /// <param name="inLength">Dľžka vstupného buffra</param>
        public static UInt32 Decompress (ref Byte[] outBuffer, UInt32 outBufferSize, Byte[] inBuffer, UInt32 inLength, LengthDecodeMethod lengthDecodeMethod )
        {
            UInt32 inLen;
            UInt32 outLength;
            Byte queueLen;
            UInt16 windowOffset = 0;
            UInt32 bitQueue = 0;
            queueLen = 0;
            Byte length, temp;
            Int32 sourceIndex;
            SimpleDecompressState state;
            Byte[] pInBuffer = inBuffer;
            Byte[] pOutBuffer = outBuffer;
            inLen = inLength;
            outLength = 0;
            state = SimpleDecompressState.Normal;
            UInt32 inIndex = 0;
            UInt32 outIndex = 0;

            while (true)
            {
                // Refilling stops once more than 24 bits are queued, so the queue holds at most
                // 32. While input remains it always has at least 25 bits, more than the 17 that
                // the longest token needs. A shortfall further down therefore means the input has
                // ended, and the leftover bits are dropped.
                while ((inLen > 0) && (queueLen <= (BIT_QUEUE_BITS - 8)))
                {
                    bitQueue |= ( (UInt32) (pInBuffer[inIndex++]) ) << (BIT_QUEUE_BITS - 8 - queueLen);
                    queueLen += 8;
                    inLen--;
                }

                // Output length is checked here before every token and after every copied byte, so
                // outBufferSize must not exceed outBuffer's length or a write can fall outside the
                // array.
                if ((queueLen == 0) || (queueLen > BIT_QUEUE_BITS) || (outLength >= outBufferSize))
                    break;

                switch( state )
                {
                    case SimpleDecompressState.Normal :
                        temp = (bitQueue & 0x80000000) != 0 ? (byte)1 : (byte)0;
                        bitQueue = bitQueue << 1;
                        queueLen--;
                        if (temp == 0)  //literal
                        {
                            if (queueLen < 8)
                            {
                                break;
                            }
                            temp = (Byte) (bitQueue >> (BIT_QUEUE_BITS - 8));
                            bitQueue = bitQueue << 8;
                            queueLen -= 8;
                            pOutBuffer[outIndex] = temp;
                            outIndex++;
                            outLength++;
                            continue;
                        }

                        if (queueLen < 1)
                            break;

                        temp = (bitQueue & 0x80000000) != 0 ? (byte)1 : (byte)0;
                        bitQueue = bitQueue << 1;
                        queueLen--;
                        // A second flag picks the offset width: 1 reads a 7-bit offset, 0 reads an
                        // 11-bit one.
                        if (temp == 1)
                        {
                            if (queueLen < SHORT_OFFSET_BITS)
                                break;

                            windowOffset = (UInt16) ( bitQueue >> ((BIT_QUEUE_BITS - SHORT_OFFSET_BITS)) );
                            bitQueue = bitQueue << SHORT_OFFSET_BITS;
                            queueLen -= SHORT_OFFSET_BITS;
                            // A zero short offset ends decoding outright, while a zero long offset
                            // below only skips the token and goes on.
                            if (windowOffset == 0)
                                break;
                        }
                        else
                        {
                            if (queueLen < LONG_OFFSET_BITS)
                                break;

                            windowOffset = (UInt16) ( bitQueue >> ((BIT_QUEUE_BITS - LONG_OFFSET_BITS)) );
                            bitQueue = bitQueue << LONG_OFFSET_BITS;
                            queueLen -= LONG_OFFSET_BITS;
                        }
                        if (windowOffset == 0)
                            continue;

                        if (lengthDecodeMethod == LengthDecodeMethod.Code)
                        {
                            // Four bits are peeked, but not all may be consumed. Values 0 to 11
                            // use only their top two bits, for lengths 2 to 4; for example, 0110
                            // gives length 3 with two bits taken. Values 12 to 15 take all four
                            // bits, for lengths 5 to 8.
                            temp = (Byte) ((bitQueue >> (BIT_QUEUE_BITS - LENGTH_MAX_BIT_WIDTH)) & 0xf);
                            if (temp < 12)
                            {
                                if (queueLen < 2)
                                    break;
                                length = (Byte) ((temp >> 2) + 2);
                                bitQueue = bitQueue << 2;
                                queueLen -= 2;
                            }
                            else
                            {
                                if (queueLen < 4)
                                    break;
                                length = (Byte) (temp - 12 + 5);
                                bitQueue = bitQueue << 4;
                                queueLen -= 4;
                                // Length 8 is copied now, and further 4-bit length chunks then
                                // follow in the Extended state.
                                if (length == 8)
                                    state = SimpleDecompressState.Extended;
                            }
                        }
                        else
                        {
                            // Each table entry packs the length in its high nibble and the number
                            // of bits to consume in its low nibble.
                            temp = LengthDecodeTable[((bitQueue >> (BIT_QUEUE_BITS - LENGTH_MAX_BIT_WIDTH)) & 0xf)];
                            length = (Byte) (temp >> 4);
                            temp = (Byte) (temp & 0xf);
                            if (queueLen < temp)
                                break;
                            bitQueue = bitQueue << temp;
                            queueLen -= temp;
                            if (length == 8)
                                state = SimpleDecompressState.Extended;
                        }
                        // Bytes are copied one at a time from offset bytes back, so a source that
                        // overlaps the bytes being written repeats them. For example, offset 1
                        // with length 5 writes the last byte five more times. A source before the
                        // buffer start writes zero.
                        for (temp = 0; temp < length; temp++)
                        {
                            sourceIndex = (Int32) outIndex - windowOffset;
                            if (sourceIndex >= 0)
                                pOutBuffer[outIndex] = pOutBuffer[sourceIndex];
                            else
                                pOutBuffer[outIndex] = 0;
                            outIndex++;
                            outLength++;
                            if (outLength>=outBufferSize)
                                return outLength;
                        }
                        continue;

                    case SimpleDecompressState.Extended :
                        if (queueLen < EXTENDED_LENGTH_BITS)
                            break;
                        // The 4-bit chunk (0 to 15) is an added length. A chunk of 15 keeps the
                        // Extended state so another chunk follows; for example, 8 then 15 then 3
                        // copies 26 bytes in all.
                        length = (Byte) ( (bitQueue >> (BIT_QUEUE_BITS - EXTENDED_LENGTH_BITS)) & 0xff );
                        bitQueue = bitQueue << EXTENDED_LENGTH_BITS;
                        queueLen -= EXTENDED_LENGTH_BITS;
                        for (temp = 0; temp < length; temp++)
                        {
                            sourceIndex = ((Int32) outIndex) - windowOffset;
                            if (sourceIndex >= 0)
                                pOutBuffer[outIndex] = pOutBuffer[sourceIndex];
                            else
                                pOutBuffer[outIndex] = 0;
                            outIndex++;
                            outLength++;
                            if (outLength>=outBufferSize)
                                return outLength;
                        }
                        if ((length & 0xf) != 0xf)
                            state = SimpleDecompressState.Normal;
                        continue;

                    default :
                        continue;
                }
                // Reached only from a break inside the switch, that is, when a token cannot be
                // finished or a zero short offset appears; every completed token uses continue
                // instead.
                break;  //out of while

            }
            return outLength;
        }


        private enum SimpleDecompressState
        {
            Normal = 0,
            Extended = 1
        }

        public enum LengthDecodeMethod
        {
            Code = 0,
            Table = 1
        }
    }
}
