/*
 * Splits a byte buffer into framed messages, where each frame is a 4-byte big-endian length
 * followed by that many payload bytes, and raises OnProtocolMessageDecoded once per payload in
 * order. Decoding stops at a zero length or at the first error, and the error is swallowed, so
 * earlier frames are still delivered.
 */
using System;
using MelroLix.ProtocolMessages;
using BribeRen;

namespace MelroLix
{
    public class ProtocolMessageDecoder
    {
        public delegate void OnProtocolMessageDecoded_Delegate(ProtocolMessage pMessage);

        public event OnProtocolMessageDecoded_Delegate OnProtocolMessageDecoded;

        public  void DecodeBytes(byte[] bytes,int length)
        {
            int head = 0;
            try
            {
                do
                {
                    ProtocolMessage decoded = GetProtocolMessage(bytes, head);
                    if (decoded == null) break;

                    // Skips the payload plus its 4-byte length prefix; a 10-byte payload at head 0
                    // puts the next frame at 14.
                    head += decoded.Bytes.Length + 4;

                    if (OnProtocolMessageDecoded != null)
                        OnProtocolMessageDecoded(decoded);
                } while (head < length);
            }
            catch (Exception)
            {
            }
        }

        public static ProtocolMessage GetProtocolMessage(byte[] bytes ,int offset)
        {
            try
            {
                int length = ByteConverter.GetBigEndianInt32(bytes, offset);
                // A zero length marks the end of the frames, so the caller's loop stops.
                if (length == 0) return null;
                byte[] sub = new byte[length];
                // If the declared length runs past the end of the array, this throws, and the
                // error is rethrown below.
                Array.Copy(bytes, offset+4, sub, 0, length);
                return new ProtocolMessage(sub);
            }
            catch (Exception ex)
            {
                throw new Exception("An error had occured while decoding protocol message using DecodeBytes: " + ex.Message);            	
            }
        }
    }
}
