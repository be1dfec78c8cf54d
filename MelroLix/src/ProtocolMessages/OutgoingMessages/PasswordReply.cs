/*
 * Builds the answer to a password request: the PasswordReply header followed by the stored
 * password as a declared big-endian UTF-8 string.
 */
using System.Collections.Generic;
using System.Linq;
using BribeRen;

namespace MelroLix.ProtocolMessages.OutgoingMessages
{
    public class PasswordReply : OutgoingMessage
    {
        /// <summary>
        /// Creates a new PasswordReply instance
        /// </summary>
        /// <param name="password">The password of the device</param>
        public PasswordReply(string password)
            : base(MessageType.PasswordReply)
        {
            // insert password bytes
            List<byte> bytes = new List<byte>();
            bytes.AddRange(Bytes);
            bytes.AddRange(ByteConverter.GetDeclaredBigEndianUtf8StringBytes(password));
            // The base header was copied into the list first, so replacing Bytes keeps it in front
            // of the password.
            Bytes = bytes.ToArray();
        }
    }
}
