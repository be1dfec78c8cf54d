/*
 * Wraps one decoded payload whose first byte gives its MessageType. Subclasses read their fields
 * from MessageContentStartOffset onward, and each enum value is the byte sent on the wire.
 */
using BribeRen;

namespace MelroLix.ProtocolMessages
{
    /// <summary>
    /// One payload: the type byte first, then the content.
    /// </summary>
    public class ProtocolMessage
    {
        public byte[] Bytes { get; protected set; }

        public MessageType Type
        {
            // Throws on an empty payload, since there is no first byte to read.
            get { return (MessageType)Bytes[0]; }
        }

        /// <summary>
        /// Virtual, so a subclass whose content starts later can move the point its fields are read
        /// from.
        /// </summary>
        public virtual int MessageContentStartOffset
        {
            get { return 1; }
        }

        public ProtocolMessage(byte[] bytes)
        {
            Bytes = bytes;
        }
    }

    /// <summary>
    /// These numbers are the wire values of the type byte, so changing one breaks decoding on the
    /// other end.
    /// </summary>
    public enum MessageType
    {
        PeerRequest = 0x01,
        PeerReply = 0x02,
        Synchronize = 0x03,
        PhoneObject = 0x04,
        Ring = 0x05,
        PasswordRequest = 0x06,
        PasswordReply = 0x07,
        PeerAccepted = 0x08,
        PeerDeclined = 0x09,
        SynchronizeStart = 0x0A,
        SynchronizeEnd = 0x0B,
        Alive = 0xC,
        UnPeer = 0x0D,
        SendSms = 0x0E,
        Call = 0xF,
        SmsSentStatus = 0x10,
        IncomingCall = 0x11,
        Hangout = 0x12,
        ContactThumbnail = 0x13,
        ContactThumbnailRequest = 0x14,
        PromptPurchase = 0x15,
    }

    public enum PhoneObjectMessageType
    {
        SmsMessageInfo = 0x01,
        ContactInfo = 0x02,
    }
}
