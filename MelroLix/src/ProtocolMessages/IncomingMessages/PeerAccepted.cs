/*
 * Reads a peer-accepted message: one flag byte right after the header, then the device name as a
 * declared string, with the device ID taken from the common fields.
 */
using BribeRen;

namespace MelroLix.ProtocolMessages.IncomingMessages
{
    class PeerAccepted : IncomingMessage
    {
        /// <summary>
        /// Gets if the peer is LITE
        /// </summary>
        public bool IsLite
        {
            get
            {
                // Only a value of 1 means lite; any other byte reads as not lite.
                return Bytes[MessageContentStartOffset] == 1;
            }
        }

        /// <summary>
        /// Gets the name of the device
        /// </summary>
        public string DeviceName
        {
            get
            {
                // The name starts one byte in, after the lite flag, and is parsed again on every
                // read.
                return ByteConverter.GetDelcaredBigEndianUtf8String(Bytes, MessageContentStartOffset + 1);
            }
        }

        /// <summary>
        /// Initializes a new PeerAccepted instance
        /// </summary>
        /// <param name="bytes">The bytes</param>
        public PeerAccepted(byte[] bytes)
            : base(bytes)
        { }
    }
}
