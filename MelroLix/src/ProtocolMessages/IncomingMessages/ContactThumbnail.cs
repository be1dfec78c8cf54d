using System.IO;
using BribeRen;

namespace MelroLix.ProtocolMessages.IncomingMessages
{
    public class ContactThumbnail : IncomingMessage
    {
        public int ContactId
        {
            get { return ByteConverter.GetBigEndianInt32(Bytes, MessageContentStartOffset); }
        }

        /// <summary>
        /// The image bytes that follow the contact id, to the end of the message
        /// </summary>
        public MemoryStream GetThumbnail()
        {
            int start = MessageContentStartOffset + 4;
            return new MemoryStream(Bytes, start, Bytes.Length - start);
        }

        public ContactThumbnail(byte[] bytes)
            : base(bytes) { }
    }
}
