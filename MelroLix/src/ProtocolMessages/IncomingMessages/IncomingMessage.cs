namespace MelroLix.ProtocolMessages.IncomingMessages
{
    /// <summary>
    /// A message from a phone: the type byte, then the device id the PC handed out in PeerReply.
    /// </summary>
    public class IncomingMessage : ProtocolMessage
    {
        public byte DeviceID
        {
            get { return Bytes[1]; }
        }

        public override int MessageContentStartOffset
        {
            get { return 2; }
        }

        public IncomingMessage(byte[] bytes)
            : base(bytes)
        { }
    }
}
