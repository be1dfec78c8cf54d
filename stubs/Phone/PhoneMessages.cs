// Stand-in for the phone (a device these machines lack): builds the phone-to-PC payloads of
// shared/protocol.md, so the layout stands in one place for the stand-in and the tests.
using System.Collections.Generic;
using BribeRen;
using MelroLix.ProtocolMessages;

namespace PhoneStandIn
{
    public static class PhoneMessages
    {
        /// <summary>
        /// A TCP frame: the 4-byte big-endian payload length, then the payload.
        /// </summary>
        public static byte[] Frame(byte[] payload)
        {
            List<byte> bytes = new List<byte>(ByteConverter.GetBigEndianBytes(payload.Length));
            bytes.AddRange(payload);
            return bytes.ToArray();
        }

        public static byte[] PeerRequest(string deviceName, int requestId)
        {
            List<byte> bytes = new List<byte> { (byte)MessageType.PeerRequest };
            // The protocol's header text, as the phone writes it.
            bytes.AddRange(ByteConverter.GetUtf8StringBytes("Lanvitro Studios SmsFromPC PeerRequest V1"));
            bytes.AddRange(ByteConverter.GetDeclaredBigEndianUtf8StringBytes(deviceName));
            bytes.AddRange(ByteConverter.GetBigEndianBytes(requestId));
            return bytes.ToArray();
        }

        public static byte[] PasswordRequest(byte deviceId)
        {
            return Start(MessageType.PasswordRequest, deviceId).ToArray();
        }

        public static byte[] PeerAccepted(byte deviceId, bool isLite, string deviceName)
        {
            List<byte> bytes = Start(MessageType.PeerAccepted, deviceId);
            bytes.Add(Flag(isLite));
            bytes.AddRange(ByteConverter.GetDeclaredBigEndianUtf8StringBytes(deviceName));
            return bytes.ToArray();
        }

        public static byte[] SynchronizeStart(byte deviceId, int count)
        {
            List<byte> bytes = Start(MessageType.SynchronizeStart, deviceId);
            bytes.AddRange(ByteConverter.GetBigEndianBytes(count));
            return bytes.ToArray();
        }

        public static byte[] ContactInfo(byte deviceId, int contactId, string name, string displayName, string phoneNumber, byte[] thumbnail)
        {
            List<byte> bytes = StartPhoneObject(deviceId, PhoneObjectMessageType.ContactInfo, contactId);
            bytes.AddRange(ByteConverter.GetDeclaredBigEndianUtf8StringBytes(name));
            bytes.AddRange(ByteConverter.GetDeclaredBigEndianUtf8StringBytes(displayName));
            bytes.AddRange(ByteConverter.GetDeclaredBigEndianUtf8StringBytes(phoneNumber));
            if (thumbnail != null) bytes.AddRange(thumbnail);
            return bytes.ToArray();
        }

        public static byte[] SmsMessageInfo(byte deviceId, int smsId, bool isReceived, string body, string address, long javaMilliseconds, bool isRead, int personId)
        {
            List<byte> bytes = StartPhoneObject(deviceId, PhoneObjectMessageType.SmsMessageInfo, smsId);
            bytes.Add(Flag(isReceived));
            bytes.AddRange(ByteConverter.GetDeclaredBigEndianUtf8StringBytes(body));
            bytes.AddRange(ByteConverter.GetDeclaredBigEndianUtf8StringBytes(address));
            // The long goes as its high then its low 4 bytes, big-endian.
            bytes.AddRange(ByteConverter.GetBigEndianBytes((int)(javaMilliseconds >> 32)));
            bytes.AddRange(ByteConverter.GetBigEndianBytes((int)javaMilliseconds));
            bytes.Add(Flag(isRead));
            bytes.AddRange(ByteConverter.GetBigEndianBytes(personId));
            return bytes.ToArray();
        }

        public static byte[] SynchronizeEnd(byte deviceId)
        {
            return Start(MessageType.SynchronizeEnd, deviceId).ToArray();
        }

        public static byte[] SmsSentStatus(byte deviceId, bool sent)
        {
            List<byte> bytes = Start(MessageType.SmsSentStatus, deviceId);
            bytes.Add(Flag(sent));
            return bytes.ToArray();
        }

        public static byte[] IncomingCall(byte deviceId, string callingNumber)
        {
            List<byte> bytes = Start(MessageType.IncomingCall, deviceId);
            bytes.AddRange(ByteConverter.GetDeclaredBigEndianUtf8StringBytes(callingNumber));
            return bytes.ToArray();
        }

        public static byte[] ContactThumbnail(byte deviceId, int contactId, byte[] image)
        {
            List<byte> bytes = Start(MessageType.ContactThumbnail, deviceId);
            bytes.AddRange(ByteConverter.GetBigEndianBytes(contactId));
            bytes.AddRange(image);
            return bytes.ToArray();
        }

        public static byte[] UnPeer(byte deviceId)
        {
            return Start(MessageType.UnPeer, deviceId).ToArray();
        }

        /// <summary>
        /// Every incoming message starts with its type byte and the device id.
        /// </summary>
        static List<byte> Start(MessageType type, byte deviceId)
        {
            return new List<byte> { (byte)type, deviceId };
        }

        static List<byte> StartPhoneObject(byte deviceId, PhoneObjectMessageType type, int id)
        {
            List<byte> bytes = Start(MessageType.PhoneObject, deviceId);
            bytes.Add((byte)type);
            bytes.AddRange(ByteConverter.GetBigEndianBytes(id));
            return bytes;
        }

        static byte Flag(bool value)
        {
            return (byte)(value ? 1 : 0);
        }
    }
}
