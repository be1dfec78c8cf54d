/*
 * An SMS the phone received, in which the other party's number is the sender and the receiver is
 * always Me.
 */
using System;
using System.Linq;
using MelroLix.PhoneObjects.SMSMessages;

namespace MelroLix.SMSMessages
{
    //http://developer.android.com/reference/android/provider/Telephony.Sms.html#CONTENT_URI
    public class ReceivedMessage : SMSMessage
    {
        /// <summary>
        /// Reads and writes Address, so Sender and Address never differ.
        /// </summary>
        public override string Sender
        {
            get
            {
                return Address;
            }
            set
            {
                Address = value;
            }
        }

        /// <summary>
        /// Only the getter is overridden, and it always returns Me.
        /// </summary>
        public override string Receiver
        {
            get
            {
                return "Me";
            }
        }

        bool isRead;
        /// <summary>
        /// Gets whether the message was just recieved or viewed
        /// </summary>
        public bool IsRead
        {
            get 
            {
                return isRead; 
            }
            set 
            {
                isRead = value; 
                // Raises a change notification so a view can update when the message is marked as
                // read.
                OnPropertyChanged("IsRead"); 
            }
        }

        /// <summary>
        /// Creates a new instance of this class
        /// </summary>
        /// <param name="id">ID from the phone</param>
        /// <param name="sender">The phone number of the sender/receiver</param>
        /// <param name="body">The content/body of the message</param>
        /// <param name="date">The date the message is sent/recieved</param>
        /// <param name="isRead">Determines if the message is read</param>
        /// <param name="personId">The id of the contact</param>
        public ReceivedMessage(int id, string sender, string body, DateTime date, 
            bool isRead, int personId)
			: base(id, sender, body, date, personId, SmsType.Received)
        {
            // The constructor sets the field directly, so building a message raises no IsRead
            // notification.
            this.isRead = isRead;
        }
    }
}
