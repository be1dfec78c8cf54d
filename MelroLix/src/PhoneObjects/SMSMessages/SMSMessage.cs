/*
 * Abstract base for sent and received text messages, holding the fields parsed from the phone.
 * Sender and Receiver are virtual so each subclass can present Address as the other party and
 * itself as Me, and the subclass constructor fixes Type.
 */
using System;
using System.Linq;

namespace MelroLix.PhoneObjects.SMSMessages
{
    /// <summary>
    /// The constructor leaves Sender and Receiver to the subclasses, which derive them from Address
    /// or a fixed value.
    /// </summary>
    public abstract class SMSMessage : PhoneObject
    {
        /// <summary>
        /// The sender of the message
        /// </summary>
        public virtual string Sender { get; set; }

        /// <summary>
        /// The recipient of the message
        /// </summary>
        public virtual string Receiver { get; set; }

        /// <summary>
        /// Date the message was received/sent
        /// </summary>
        public DateTime Date { get; set; }

        /// <summary>
        /// The telephone number of the message
        /// </summary>
        public string Address { get; set; }

        /// <summary>
        /// The content/body of the message
        /// </summary>
        public string Body { get; set; }

        /// <summary>
        /// The id of the contact
        /// </summary>
        public int PersonId { get; set; }

        /// <summary>
        /// The type of message it is
        /// </summary>
        public SmsType Type { get; set; }

        /// <summary>
        /// Initializes a new instance of this class
        /// </summary>
        /// <param name="id">ID from the phone</param>
        /// <param name="address">The phone number of the sender/recipient</param>
        /// <param name="body">The content/body of the message</param>
        /// <param name="date">The date the message is sent/recieved</param>
        /// <param name="personId">The id of the contact</param>
        /// <param name="type">The type of message</param>
        public SMSMessage(int id, string address, string body, DateTime date, int personId, SmsType type)
            : base(id)
        {
            // Address holds the other party's number for both kinds of message.
            Address = address;
            Body = body;
            Date = date;
            PersonId = personId;
            Type = type;
        }
    }
}
