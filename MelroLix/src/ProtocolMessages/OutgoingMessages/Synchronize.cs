/*
 * An outgoing Synchronize request carrying only the type header.
 */
namespace MelroLix.ProtocolMessages.OutgoingMessages
{
    public class Synchronize : OutgoingMessage
    {
        public Synchronize()
            : base(MessageType.Synchronize) { }
    }
}
