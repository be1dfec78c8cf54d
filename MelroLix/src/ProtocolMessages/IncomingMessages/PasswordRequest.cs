/*
 * A password request from a device, carrying nothing beyond the common message fields.
 */
namespace MelroLix.ProtocolMessages.IncomingMessages
{
    public class PasswordRequest : IncomingMessage
    {
        /// <summary>
        /// Creates a new PasswordRequest instance
        /// </summary>
        /// <param name="bytes">The bytes</param>
        public PasswordRequest(byte[] bytes)
            : base(bytes)
        { }
    }
}
