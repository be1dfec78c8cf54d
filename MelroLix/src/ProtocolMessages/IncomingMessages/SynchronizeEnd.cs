/*
 * Marks the end of a synchronization and reads nothing past the common fields.
 */
namespace MelroLix.ProtocolMessages.IncomingMessages
{
    public class SynchronizeEnd : IncomingMessage
    {
        public SynchronizeEnd(byte[] bytes)
            : base(bytes) { }
    }
}
