/*
 * Builds the reply to a peer request: the base bytes, then an accept flag of 1 or 0. Only when a
 * password is given does it also write the device id byte and the length-prefixed UTF-8 password.
 */
using System.Collections.Generic;
using System.Linq;
using BribeRen;

namespace MelroLix.ProtocolMessages.OutgoingMessages
{
    public class PeerReply : OutgoingMessage
    {
        private string password;
        public string Password
        {
            get
            {
                return password;
            }
        }

        public PeerReply(bool accept, byte id, string password) : base(MessageType.PeerReply)
        {
            var l = new List<byte>();
            l.AddRange(Bytes);
            l.Add((byte)(accept ? 1 : 0));
    
            // With a null password the id is not written either, so the reply ends after the flag,
            // and Password stays null.
            if (password != null)
            {
                l.Add(id);
                this.password = password;
                l.AddRange(ByteConverter.GetDeclaredBigEndianUtf8StringBytes(password));
            }
            this.Bytes = l.ToArray();
        }
    }
}
