/*
 * Builds the body of a send-text request: the type byte, then the person id in big-endian order,
 * then the address and the text, each written by
 * ByteConverter.GetDeclaredBigEndianUtf8StringBytes.
 */
using System.Collections.Generic;
using System.Linq;
using BribeRen;

namespace MelroLix.ProtocolMessages.OutgoingMessages
{
    public class SendSms : OutgoingMessage
    {
        public SendSms(string address, string body, int personId)
            : base (MessageType.SendSms)
        {
            List<byte> byteList = new List<byte>();
            byteList.AddRange(base.Bytes);
            // Field order must match what the phone reads; Device passes 0 when no contact
            // matched.
            byteList.AddRange(ByteConverter.GetBigEndianBytes(personId));
            byteList.AddRange(ByteConverter.GetDeclaredBigEndianUtf8StringBytes(address));
            byteList.AddRange(ByteConverter.GetDeclaredBigEndianUtf8StringBytes(body));
            // Replacing Bytes lets TcpBytes frame the whole request.
            base.Bytes = byteList.ToArray();
        }
    }
}
