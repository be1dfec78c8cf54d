/*
 * An outgoing PromptPurchase message made of the type header alone.
 */
namespace MelroLix.ProtocolMessages.OutgoingMessages
{
    public class PromptPurchase : OutgoingMessage
    {
        public PromptPurchase()
            : base(MessageType.PromptPurchase)
        { }
    }
}
