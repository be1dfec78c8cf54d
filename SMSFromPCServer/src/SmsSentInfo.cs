/*
 * Bundles a sent message with a boolean flag; the constructor sets both fields together.
 */
namespace SMSFromPC_Server
{
    /// <summary>
    /// As a struct, assigning it copies both fields, so changing a copy leaves the original
    /// unchanged.
    /// </summary>
    public struct SmsSentInfo
    {
        public bool IsSent;
        public MelroLix.SMSMessages.SentMesssage Sms;

        public SmsSentInfo(bool isSent, MelroLix.SMSMessages.SentMesssage sms)
        {
            this.IsSent = isSent;
            this.Sms = sms;
        }
    }
}
