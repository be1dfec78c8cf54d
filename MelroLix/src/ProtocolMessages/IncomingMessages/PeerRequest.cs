/*
 * Reads a peer request, whose payload is the type byte, a fixed header text, the device name as a
 * length-prefixed UTF-8 string, and then a big-endian 32-bit request id. The request id is found
 * only after the name has been decoded to measure its byte count.
 */
using System;
using BribeRen;

namespace MelroLix.ProtocolMessages.IncomingMessages
{
    public class PeerRequest : ProtocolMessage
    {
        private const string PEER_REQUEST_HEADER = "Lanvitro Studios SmsFromPC PeerRequest V1";

        public string DeviceName
        {
            get
            {
                // The header is plain ASCII, so its character count equals its byte count.
                int offset = MessageContentStartOffset + PEER_REQUEST_HEADER.Length;
                return ByteConverter.GetDelcaredBigEndianUtf8String(this.Bytes, offset);
            }
        }

        public int RequestID
        {
            get
            {
                // The 4 added here skips the name's length prefix; the name is counted in UTF-8
                // bytes, as it is declared.
                return ByteConverter.GetBigEndianInt32(
                    this.Bytes,
                    MessageContentStartOffset + PEER_REQUEST_HEADER.Length + System.Text.Encoding.UTF8.GetByteCount(DeviceName) + 4);
            }
        }

        /// <summary>
        /// Accepts the bytes only if the type is PeerRequest and the header text follows the type
        /// byte exactly.
        /// </summary>
        public static bool IsValidPeerRequest(byte[] bytes, int offset)
        {
            IncomingMessage message = new IncomingMessage(bytes);
            MessageType bMessageType = message.Type;
            // Checked before the header is read, so a buffer too short to hold it returns false
            // instead of reading past its end.
            if (bytes.Length < offset + 1 + PEER_REQUEST_HEADER.Length)
                return false;
            string protocolVersion = ByteConverter.GetUtf8String(bytes, offset + 1, PEER_REQUEST_HEADER.Length);

            return
                bMessageType == MessageType.PeerRequest &&
                bytes.Length - offset >= PEER_REQUEST_HEADER.Length &&                
                protocolVersion == PEER_REQUEST_HEADER;
        }

        public PeerRequest(byte[] bytes) : base(bytes) {}
    }
}
