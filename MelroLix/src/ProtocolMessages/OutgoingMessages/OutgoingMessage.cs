/*
 * Base for messages sent to the phone: the body starts with one type byte, and TcpBytes frames it
 * for the socket by putting the body length, in big-endian order, in front.
 */
using System.Collections.Generic;
using System.Linq;
using BribeRen;

namespace MelroLix.ProtocolMessages.OutgoingMessages
{
    public class OutgoingMessage : ProtocolMessage
    {
        public OutgoingMessage(MessageType msgType)
            : base(new byte[] { (byte)msgType })
        {
        }

        public byte[] TcpBytes
        {
            get
            {
                List<byte> byteList = new List<byte>();
                // The length covers only the body, not the prefix; a Ring message has a one-byte
                // body, so the prefix encodes 1.
                int size = base.Bytes.Length;
                byteList.AddRange(ByteConverter.GetBigEndianBytes(size));
                byteList.AddRange(base.Bytes);
                return byteList.ToArray();
            }
        }
    }
}
