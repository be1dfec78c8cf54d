/*
 * Builds a request for one contact's thumbnail: the bytes from the base class, followed by the
 * contact id as 4 big-endian bytes.
 */
using System.Collections.Generic;
using System.Linq;
using BribeRen;

namespace MelroLix.ProtocolMessages.OutgoingMessages
{
    public class ContactThumbnailRequest : OutgoingMessage
    {
        public ContactThumbnailRequest(int contactId)
            : base(MessageType.ContactThumbnailRequest)
        {
            List<byte> l = new List<byte>();
            l.AddRange(this.Bytes);
            l.AddRange(ByteConverter.GetBigEndianBytes(contactId));

            this.Bytes = l.ToArray();
        }
    }
}
