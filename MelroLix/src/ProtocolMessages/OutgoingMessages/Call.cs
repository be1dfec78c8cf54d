/*
 * Builds the outgoing message asking the phone to call a number: the Call header followed by the
 * number as a declared big-endian UTF-8 string.
 */
using System.Collections.Generic;
using System.Linq;
using BribeRen;

namespace MelroLix.ProtocolMessages.OutgoingMessages
{
    public class Call : OutgoingMessage
    {
        public Call(string address)
            : base(MessageType.Call)
        {
            List<byte> bytes = new List<byte>();
            bytes.AddRange(Bytes);
            bytes.AddRange(ByteConverter.GetDeclaredBigEndianUtf8StringBytes(address));
            Bytes = bytes.ToArray();
        }
    }
}
