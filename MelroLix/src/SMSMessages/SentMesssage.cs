/*
 * An SMS sent from the phone, in which the sender is always Me and the number it went to is kept
 * in Address.
 */
using System;
using System.Linq;
using MelroLix.PhoneObjects.SMSMessages;

namespace MelroLix.SMSMessages
{
    //http://developer.android.com/reference/android/provider/Telephony.Sms.html#CONTENT_URI
    public class SentMesssage : SMSMessage
    {
        /// <summary>
        /// Getter only, fixed to Me; the number passed to the constructor goes to Address through
        /// the base class.
        /// </summary>
        public override string Sender
        {
            get
            {
                return "Me";
            }
        }

        /// <summary>
        /// Creates a new instance of this class
        /// </summary>
        /// <param name="id">ID from the phone</param>
        /// <param name="receiver">The phone number of the sender/receiver</param>
        /// <param name="body">The content/body of the message</param>
        /// <param name="date">The date the message is sent/recieved</param>
        /// <param name="personId">The id of the contact</param>
        public SentMesssage(int id, string receiver, string body, DateTime date, int personId)
			: base(id, receiver, body, date, personId, SmsType.Sent)
        {

        }
    }
}
