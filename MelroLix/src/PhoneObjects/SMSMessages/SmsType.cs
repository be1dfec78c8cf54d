/*
 * Marks whether an SMS was sent or received.
 */
using System.Xml.Serialization;

namespace MelroLix.PhoneObjects.SMSMessages
{
    public enum SmsType { Sent, Received }
}
