/*
 * Parses a contact from an incoming phone-object message: a name, then an optional display name
 * and phone number as declared strings, then any remaining bytes as the thumbnail image.
 */
using BribeRen;
using MelroLix.PhoneObjects;
using System.IO;

namespace MelroLix.ProtocolMessages.IncomingMessages
{
    public class ContactInfo : PhoneObjectMessage
    {
        public ContactInfo(byte[] bytes)
            : base(bytes)
        {
        }

        /// <summary>
        /// Gets the contact contained in this message
        /// </summary>
        /// <returns></returns>
        public Contact GetContact()
        {
            // Reading starts after the message header; each declared string that is read moves
            // start past itself.
            int start = MessageContentStartOffset;

            string name = ByteConverter.GetDelcaredBigEndianUtf8String(Bytes, ref start);
            string displayName = null;
            string phoneNumber = null;
            // A field is read only when at least two bytes remain: with 50 bytes and start at 48
            // it is read, with start at 49 it is not.
            if (Bytes.Length - 1 > start) displayName = ByteConverter.GetDelcaredBigEndianUtf8String(Bytes, ref start);
            if (Bytes.Length - 1 > start) phoneNumber = ByteConverter.GetDelcaredBigEndianUtf8String(Bytes, ref start);

            MemoryStream thumb = null;
            if (Bytes.Length - 1 > start)
            {
                // Everything after the last string is the image; with 1000 bytes and start at 200,
                // the thumbnail stream covers 800 bytes.
                int imageLen = Bytes.Length - start;
                thumb = new MemoryStream(Bytes, start, imageLen);
            }

            // This message carries no email, so it is null.
            return new Contact(ID, name, displayName, phoneNumber, null, thumb);
        }
    }
}
