// Stand-in for the phone (a device these machines lack): a console program that pairs with the
// PC, connects to it and does the phone's part of shared/protocol.md with the contacts and SMS
// messages of a plain text data file.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Threading;
using BribeRen;
using MelroLix.ProtocolMessages;

namespace PhoneStandIn
{
    class Program
    {
        const string DeviceName = "Phone stand-in";
        const string Commands = "Commands: call <number> | sms <number> <text> | quit";
        static readonly DateTime JavaEpoch = new DateTime(1970, 1, 1);

        static byte deviceId;
        static NetworkStream stream;
        static List<PhoneContact> contacts = new List<PhoneContact>();
        static List<PhoneSms> messages = new List<PhoneSms>();

        static int Main(string[] args)
        {
            string baseDirectory = AppDomain.CurrentDomain.BaseDirectory;
            Dictionary<string, string> options = new Dictionary<string, string>
            {
                { "--pc", "127.0.0.1" },
                { "--address", "127.0.0.2" },
                { "--discover-port", "8632" },
                { "--listen-port", "8633" },
                { "--data", Path.Combine(baseDirectory, "phone-data.txt") },
                { "--pairing", Path.Combine(baseDirectory, "phone-pairing.txt") },
            };
            for (int i = 0; i < args.Length; i += 2)
            {
                if (!options.ContainsKey(args[i]) || i + 1 == args.Length)
                {
                    Console.WriteLine("Options, each with a value: " + string.Join(" ", options.Keys));
                    return 1;
                }
                options[args[i]] = args[i + 1];
            }

            LoadData(options["--data"]);
            IPAddress pc = IPAddress.Parse(options["--pc"]);
            int discoverPort = int.Parse(options["--discover-port"]);
            if (!Pair(new IPEndPoint(IPAddress.Parse(options["--address"]), discoverPort),
                new IPEndPoint(pc, discoverPort), options["--pairing"]))
            {
                return 1;
            }

            TcpClient client = new TcpClient();
            client.Connect(pc, int.Parse(options["--listen-port"]));
            stream = client.GetStream();
            // Always lite: the stand-in answers unpaid.
            Send(PhoneMessages.PeerAccepted(deviceId, true, DeviceName));
            Console.WriteLine("Connected as device " + deviceId + ". " + Commands);

            Thread reader = new Thread(ReadFrames);
            reader.IsBackground = true;
            reader.Start();

            string line;
            while ((line = Console.ReadLine()) != null && line.Trim() != "quit")
            {
                string[] parts = line.Trim().Split(new[] { ' ' }, 3);
                if (parts[0] == "call" && parts.Length > 1)
                {
                    // The number is the rest of the line, spaces included.
                    Send(PhoneMessages.IncomingCall(deviceId, line.Trim().Substring(4).Trim()));
                }
                else if (parts[0] == "sms" && parts.Length == 3)
                {
                    PhoneSms sms = new PhoneSms
                    {
                        IsReceived = true, Address = parts[1], Date = DateTime.UtcNow,
                        PersonId = PersonId(parts[1]), Body = parts[2]
                    };
                    Keep(sms);
                    Send(SmsPayload(sms));
                }
                else
                {
                    Console.WriteLine(Commands);
                }
            }
            client.Close();
            return 0;
        }

        /// <summary>
        /// Data file lines, tab separated (others are skipped):
        /// contact, id, name, display name, phone number[, image file beside the data file];
        /// sms, id, in/out, address, UTC date, read/unread, body.
        /// </summary>
        static void LoadData(string dataFile)
        {
            string directory = Path.GetDirectoryName(Path.GetFullPath(dataFile));
            foreach (string line in File.ReadAllLines(dataFile))
            {
                string[] f = line.Split('\t');
                if (f[0] == "contact")
                {
                    contacts.Add(new PhoneContact
                    {
                        Id = int.Parse(f[1]), Name = f[2], DisplayName = f[3], PhoneNumber = f[4],
                        Image = f.Length > 5 ? File.ReadAllBytes(Path.Combine(directory, f[5])) : null
                    });
                }
                else if (f[0] == "sms")
                {
                    messages.Add(new PhoneSms
                    {
                        Id = int.Parse(f[1]), IsReceived = f[2] == "in", Address = f[3],
                        Date = DateTime.Parse(f[4], CultureInfo.InvariantCulture), IsRead = f[5] == "read",
                        PersonId = PersonId(f[3]), Body = f[6]
                    });
                }
            }
        }

        /// <summary>
        /// First run: PeerRequest, then keeps the id and password of the PeerReply. Later runs:
        /// PasswordRequest with the kept id, and goes on only if the PasswordReply matches.
        /// </summary>
        static bool Pair(IPEndPoint own, IPEndPoint pcDiscover, string pairingFile)
        {
            UdpClient udp = new UdpClient(own);
            udp.Client.ReceiveTimeout = 30000;
            try
            {
                if (File.Exists(pairingFile))
                {
                    string[] kept = File.ReadAllText(pairingFile).Trim().Split('\t');
                    deviceId = byte.Parse(kept[0]);
                    byte[] request = PhoneMessages.PasswordRequest(deviceId);
                    udp.Send(request, request.Length, pcDiscover);
                    byte[] reply = Receive(udp, MessageType.PasswordReply);
                    if (ByteConverter.GetDelcaredBigEndianUtf8String(reply, 1) != kept[1])
                    {
                        Console.WriteLine("The PC's password does not match the kept one.");
                        return false;
                    }
                }
                else
                {
                    byte[] request = PhoneMessages.PeerRequest(DeviceName, new Random().Next());
                    udp.Send(request, request.Length, pcDiscover);
                    Console.WriteLine("Peer request sent to " + pcDiscover + "; accept it on the PC.");
                    byte[] reply = Receive(udp, MessageType.PeerReply);
                    if (reply[1] != 1)
                    {
                        Console.WriteLine("The PC declined the pairing.");
                        return false;
                    }
                    deviceId = reply[2];
                    File.WriteAllText(pairingFile, deviceId + "\t" + ByteConverter.GetDelcaredBigEndianUtf8String(reply, 3));
                }
                return true;
            }
            catch (SocketException)
            {
                Console.WriteLine("No answer from the PC at " + pcDiscover + ".");
                return false;
            }
            finally
            {
                udp.Close();
            }
        }

        static byte[] Receive(UdpClient udp, MessageType type)
        {
            IPEndPoint from = null;
            byte[] bytes;
            do
            {
                bytes = udp.Receive(ref from);
            }
            while (bytes.Length == 0 || bytes[0] != (byte)type);
            return bytes;
        }

        static void ReadFrames()
        {
            while (true)
            {
                byte[] length = ReadExactly(4);
                if (length == null)
                {
                    break;
                }
                byte[] payload = ReadExactly(ByteConverter.GetBigEndianInt32(length, 0));
                if (payload == null)
                {
                    break;
                }
                Answer(payload);
            }
            Console.WriteLine("The connection to the PC is closed.");
            Environment.Exit(0);
        }

        static byte[] ReadExactly(int count)
        {
            byte[] bytes = new byte[count];
            try
            {
                int read = 0;
                while (read < count)
                {
                    int n = stream.Read(bytes, read, count - read);
                    if (n <= 0)
                    {
                        return null;
                    }
                    read += n;
                }
            }
            catch (Exception)
            {
                return null;
            }
            return bytes;
        }

        static void Answer(byte[] payload)
        {
            int offset = 1;
            switch ((MessageType)payload[0])
            {
                case MessageType.Synchronize:
                    lock (messages)
                    {
                        Send(PhoneMessages.SynchronizeStart(deviceId, contacts.Count + messages.Count));
                        foreach (PhoneContact c in contacts)
                        {
                            Send(PhoneMessages.ContactInfo(deviceId, c.Id, c.Name, c.DisplayName, c.PhoneNumber, c.Image));
                        }
                        foreach (PhoneSms s in messages)
                        {
                            Send(SmsPayload(s));
                        }
                        Send(PhoneMessages.SynchronizeEnd(deviceId));
                        Console.WriteLine("Synchronized " + contacts.Count + " contacts and " + messages.Count + " messages.");
                    }
                    break;
                case MessageType.SendSms:
                    int personId = ByteConverter.GetBigEndianInt32(payload, offset);
                    offset += 4;
                    string address = ByteConverter.GetDelcaredBigEndianUtf8String(payload, ref offset);
                    string body = ByteConverter.GetDelcaredBigEndianUtf8String(payload, ref offset);
                    // A phone cannot send to an address without a digit (such as a sender's name).
                    bool sent = false;
                    foreach (char ch in address)
                    {
                        if (char.IsDigit(ch))
                        {
                            sent = true;
                        }
                    }
                    if (sent)
                    {
                        Console.WriteLine("Sending SMS to " + address + ": " + body);
                        Keep(new PhoneSms { Address = address, Date = DateTime.UtcNow, IsRead = true, PersonId = personId, Body = body });
                    }
                    else
                    {
                        Console.WriteLine("Cannot send an SMS to " + address + ".");
                    }
                    Send(PhoneMessages.SmsSentStatus(deviceId, sent));
                    break;
                case MessageType.ContactThumbnailRequest:
                    int contactId = ByteConverter.GetBigEndianInt32(payload, offset);
                    PhoneContact contact = null;
                    foreach (PhoneContact c in contacts)
                    {
                        if (c.Id == contactId)
                        {
                            contact = c;
                            break;
                        }
                    }
                    if (contact != null && contact.Image != null)
                    {
                        Send(PhoneMessages.ContactThumbnail(deviceId, contactId, contact.Image));
                    }
                    else
                    {
                        Console.WriteLine("No thumbnail for contact " + contactId + ".");
                    }
                    break;
                case MessageType.Call:
                    Console.WriteLine("Calling " + ByteConverter.GetDelcaredBigEndianUtf8String(payload, offset) + ".");
                    break;
                case MessageType.Ring:
                    Console.WriteLine("Ringing.");
                    break;
                case MessageType.PromptPurchase:
                    Console.WriteLine("Showing the purchase prompt; the stand-in stays lite.");
                    break;
                default:
                    Console.WriteLine("Ignored message type " + payload[0] + ".");
                    break;
            }
        }

        /// <summary>
        /// Keeps a sent or received SMS under the next free id, so a later sync holds it too.
        /// </summary>
        static void Keep(PhoneSms sms)
        {
            lock (messages)
            {
                foreach (PhoneSms s in messages)
                {
                    sms.Id = Math.Max(sms.Id, s.Id + 1);
                }
                messages.Add(sms);
            }
        }

        static int PersonId(string address)
        {
            foreach (PhoneContact c in contacts)
            {
                if (c.PhoneNumber == address)
                {
                    return c.Id;
                }
            }
            return 0;
        }

        static byte[] SmsPayload(PhoneSms s)
        {
            return PhoneMessages.SmsMessageInfo(deviceId, s.Id, s.IsReceived, s.Body, s.Address,
                (long)(s.Date - JavaEpoch).TotalMilliseconds, s.IsRead, s.PersonId);
        }

        static void Send(byte[] payload)
        {
            byte[] frame = PhoneMessages.Frame(payload);
            lock (stream)
            {
                stream.Write(frame, 0, frame.Length);
            }
        }

        class PhoneContact
        {
            public int Id;
            public string Name;
            public string DisplayName;
            public string PhoneNumber;
            public byte[] Image;
        }

        class PhoneSms
        {
            public int Id;
            public bool IsReceived;
            public string Address;
            public DateTime Date;
            public bool IsRead;
            public int PersonId;
            public string Body;
        }
    }
}
