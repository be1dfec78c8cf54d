using BribeRen;

namespace MelroLix.ProtocolMessages.IncomingMessages
{
    public class SynchronizeStart : IncomingMessage
    {
        /// <summary>
        /// Gets how many phone objects the phone sends before SynchronizeEnd
        /// </summary>
        public int PhoneObjectsCount
        {
            get { return ByteConverter.GetBigEndianInt32(Bytes, MessageContentStartOffset); }
        }

        public SynchronizeStart(byte[] bytes)
            : base(bytes) { }
    }
}
