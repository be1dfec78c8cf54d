/*
 * Decodes an incoming call's calling number from the bytes at MessageContentStartOffset, afresh on
 * every read.
 */
using BribeRen;

namespace MelroLix.ProtocolMessages.IncomingMessages
{
    public class IncomingCall : IncomingMessage
    {
        public string CallingNumber
        {
            get { return ByteConverter.GetDelcaredBigEndianUtf8String(Bytes, MessageContentStartOffset); }
        }

        public IncomingCall(byte[] bytes)
            : base(bytes) { }
    }
}
