using BribeRen;

namespace MelroLix.ProtocolMessages.IncomingMessages
{
    /// <summary>
    /// A contact or SMS from the phone: after the device id, the object type byte and the phone's
    /// id of the object.
    /// </summary>
    public class PhoneObjectMessage : IncomingMessage
    {
        public PhoneObjectMessageType PhoneObjectType
        {
            get { return (PhoneObjectMessageType)Bytes[2]; }
        }

        public int ID
        {
            get { return ByteConverter.GetBigEndianInt32(Bytes, 3); }
        }

        public override int MessageContentStartOffset
        {
            get { return 7; }
        }

        public PhoneObjectMessage(byte[] bytes)
            : base(bytes)
        { }
    }
}
