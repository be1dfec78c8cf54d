/*
 * Turns an SMS phone-object message into a SentMesssage or ReceivedMessage. After the header come
 * a direction byte, body and address as declared strings, an 8-byte big-endian millisecond time, a
 * read flag and a 4-byte big-endian contact id.
 */
using System;
using BribeRen;
using MelroLix.PhoneObjects.SMSMessages;
using MelroLix.SMSMessages;

namespace MelroLix.ProtocolMessages.IncomingMessages
{
    public class SmsMessageInfo : PhoneObjectMessage
    {
        /// <summary>
        /// Gets the sms message contained in this message
        /// </summary>
        /// <returns></returns>
        public SMSMessage GetSMSMessage()
        {
            SMSMessage smsMessage = null;

            // get the type
            bool isReceived = Bytes[MessageContentStartOffset] == 1;

            // get the bytes position
            int bp = MessageContentStartOffset + 1;

            // get the string
            string body = ByteConverter.GetDelcaredBigEndianUtf8String(Bytes, ref bp);

            // get the address
            string address = ByteConverter.GetDelcaredBigEndianUtf8String(Bytes, ref bp);

            // get the miliseconds
            long miliseconds = ByteConverter.GetBigEndianLong(Bytes, bp);

            // convert the miliseconds to datetime
            DateTime date = JavaTypeAdapter.GetDateTime(miliseconds);
            // The long reader takes the position by value, so the 8 bytes are skipped by hand
            // here, unlike the strings, which advance bp themselves.
            bp += 8;

            // get whether the message is read
            bool isRead = Bytes[bp] == 1;
            // The read flag is one byte and is kept only for received messages.
            bp += 1;

            // get the person id
            int personId = ByteConverter.GetBigEndianInt32(Bytes, bp);

            // if its not received then its a sent msg
            if (!isReceived)
            {
                // add content to the message
                smsMessage =
                    new SentMesssage(ID, address, body, date, personId);
            }
            else
            {
                // add content to the message
                smsMessage =
                    new ReceivedMessage(ID, address, body, date, isRead, personId);
            }

            // Never null: a direction byte of 1 gives a received message, and any other value
            // gives a sent one.
            return smsMessage;
        }

        /// <summary>
        /// Initializes an sms message
        /// </summary>
        /// <param name="bytes"></param>
        public SmsMessageInfo(byte[] bytes)
            : base(bytes)
        { }
    }
}
