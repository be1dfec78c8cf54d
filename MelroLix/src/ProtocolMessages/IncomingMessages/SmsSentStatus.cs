/*
 * Carries the outcome of sending an SMS in the single byte after the header.
 */
namespace MelroLix.ProtocolMessages.IncomingMessages
{
    public class SmsSentStatus : IncomingMessage
    {
        /// <summary>
        /// Gets the status of the sent message
        /// </summary>
        public bool IsSuccessfullySent
        {
            get
            {
                // 1 means sent; any other value reads as not sent.
                return Bytes[MessageContentStartOffset] == 1;
            }
        }

        /// <summary>
        /// Creates a new instance of this class
        /// </summary>
        /// <param name="bytes"></param>
        public SmsSentStatus(byte[] bytes)
            : base(bytes)
        { }
    }
}
