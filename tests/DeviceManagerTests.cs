/*
 * Exercises a DeviceManager end to end over loopback. Each test gets a fresh manager on two free
 * ports and an authentication file that already pairs id 3 with secret3. The test plays the phone,
 * sending PhoneMessages payloads over UDP for discovery and pairing and as framed TCP once
 * connected. Every manager event becomes a short string in one queue, so a test checks what
 * happened and in what order with Expect, and that nothing more came with ExpectNothing. Dispose
 * stops both loops, disconnects any remaining devices and deletes the file.
 */
using System;
using System.Collections.Concurrent;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Threading;
using BribeRen;
using MelroLix;
using MelroLix.PhoneObjects.SMSMessages;
using MelroLix.ProtocolMessages;
using MelroLix.SMSMessages;
using PhoneStandIn;
using Xunit;

namespace Tests
{
    /// <summary>
    /// Runs a DeviceManager on loopback ports of its own, with the phone's side played by the
    /// test through the stand-in's message builders.
    /// </summary>
    public class DeviceManagerTests : IDisposable
    {
        /// <summary>
        /// This is the upper bound for every wait on the manager's threads; a passing check returns
        /// as soon as its event comes.
        /// </summary>
        static readonly TimeSpan Wait = TimeSpan.FromSeconds(5);
        /// <summary>
        /// The phone binds a second loopback address, so it and the PC can both use the discovery
        /// port number; the discovery test checks that the manager reports exactly this end point.
        /// </summary>
        static readonly IPAddress PhoneAddress = IPAddress.Parse("127.0.0.2");

        /// <summary>
        /// GetTempFileName creates an empty file, which the constructor then overwrites with the
        /// pairing table.
        /// </summary>
        readonly string authFile = Path.GetTempFileName();
        /// <summary>
        /// Each instance asks FreePort for its own ports, so tests running side by side do not
        /// share sockets.
        /// </summary>
        readonly int discoverPort = FreePort();
        readonly int listenPort = FreePort();
        readonly DeviceManager manager;
        /// <summary>
        /// The manager's threads fill this and the test thread drains it, so Expect can wait with a
        /// timeout instead of polling.
        /// </summary>
        readonly BlockingCollection<string> events = new BlockingCollection<string>();

        public DeviceManagerTests()
        {
            // This pre-pairs device 3 with secret3 on one tab-separated line. Tests can then
            // connect as 3 without discovery, and the discovery test sees 0 chosen as the lowest
            // id still free.
            File.WriteAllText(authFile, "3\tsecret3\n");
            manager = new DeviceManager(authFile, discoverPort);
            // The handlers run on whatever thread raises them, so they only queue a string
            // carrying the one detail each test checks.
            manager.OnDevicePeered += d => events.Add("peered " + d.DeviceName);
            manager.OnDeviceDisconnect += d => events.Add("disconnect " + d.ID);
            manager.OnDeviceUnPeered += d => events.Add("unpeered " + d.ID);
            manager.OnDeviceSynchronizeStart += (d, n) => events.Add("sync start " + n);
            manager.OnDeviceSynchronizeEnd += d => events.Add("sync end");
            manager.OnDeviceNewSmsArrived += (d, sms) => events.Add("new sms " + sms.Body);
            manager.OnDeviceSmsSentStatus += (d, sent) => events.Add("sent " + sent);
            manager.OnDeviceIncomingCall += (d, number) => events.Add("call " + number);
            manager.StartDiscovering();
            manager.StartListening(listenPort);
        }

        public void Dispose()
        {
            // Stopping the loops first keeps new devices from arriving while the remaining ones
            // are disconnected.
            manager.StopListening();
            manager.StopDiscovering();
            // A device whose phone has closed removes itself on its own thread meanwhile, so the
            // copy can hold a null.
            foreach (Device device in manager.Devices.ToList().Where(d => d != null)) device.Disconnect();
            File.Delete(authFile);
        }

        static int FreePort()
        {
            // Port 0 lets the OS pick a free port; the listener is stopped at once so that the
            // manager can bind that number.
            var listener = new TcpListener(IPAddress.Loopback, 0);
            listener.Start();
            int port = ((IPEndPoint)listener.LocalEndpoint).Port;
            listener.Stop();
            return port;
        }

        void Expect(string expected)
        {
            string actual;
            // Events are taken in order, so an event that arrives out of turn fails the test just
            // as a missing one does.
            Assert.True(events.TryTake(out actual, Wait), "no event, expected: " + expected);
            Assert.Equal(expected, actual);
        }

        void ExpectNothing()
        {
            string actual;
            // This only shows that nothing arrived within 300 ms; an event raised later would be
            // taken by the next Expect.
            Assert.False(events.TryTake(out actual, TimeSpan.FromMilliseconds(300)), "unexpected event: " + actual);
        }

        UdpClient PhoneUdp()
        {
            // Receive throws SocketException once Wait runs out, and the discovery test relies on
            // this for a request that gets no reply.
            var udp = new UdpClient(new IPEndPoint(PhoneAddress, discoverPort));
            udp.Client.ReceiveTimeout = (int)Wait.TotalMilliseconds;
            return udp;
        }

        /// <summary>
        /// Connects like the phone and sends PeerAccepted; the listener may still be starting.
        /// </summary>
        Phone Connect(byte id, bool isLite = true, string name = "Pixel", string firstEvent = null)
        {
            // There are up to 51 attempts, 100 ms apart: a SocketException on attempt 50 is no
            // longer caught and fails the test. An assertion failure from Expect is not a
            // SocketException and passes straight out. firstEvent lets a caller require one event,
            // such as the disconnect of a replaced device, before the peered one.
            for (int attempt = 0; ; attempt++)
            {
                try
                {
                    var phone = new Phone(new TcpClient("127.0.0.1", listenPort), id);
                    phone.Send(PhoneMessages.PeerAccepted(id, isLite, name));
                    if (firstEvent != null) Expect(firstEvent);
                    Expect("peered " + name);
                    return phone;
                }
                catch (SocketException) when (attempt < 50)
                {
                    Thread.Sleep(100);
                }
            }
        }

        class Phone : IDisposable
        {
            public readonly TcpClient Client;
            public readonly byte Id;
            /// <summary>
            /// The receive timeout makes a read with nothing to read throw instead of hanging the
            /// test.
            /// </summary>
            public Phone(TcpClient client, byte id) { Client = client; Id = id; Client.ReceiveTimeout = 5000; }

            public void Send(byte[] payload)
            {
                byte[] frame = PhoneMessages.Frame(payload);
                Client.GetStream().Write(frame, 0, frame.Length);
            }

            public byte[] Read(int count)
            {
                byte[] bytes = new byte[count];
                for (int read = 0; read < count; )
                {
                    int n = Client.GetStream().Read(bytes, read, count - read);
                    // Zero bytes means the PC closed the socket; the null lets a test assert that
                    // closing, as the second-peering test does.
                    if (n == 0) return null;
                    read += n;
                }
                return bytes;
            }

            /// <summary>
            /// Reads one PC-to-phone frame and gives its payload.
            /// </summary>
            public byte[] ReadFrame()
            {
                // The frame is the 4-byte big-endian length, then the payload, the same framing
                // the phone uses towards the PC.
                return Read(ByteConverter.GetBigEndianInt32(Read(4), 0));
            }

            public void Dispose() { Client.Close(); }
        }

        Device Only()
        {
            // Single throws unless exactly one device is listed, so this also asserts that no
            // device is left over.
            return manager.Devices.Single();
        }

        /// <summary>
        /// Synchronizes one contact, Dana at 0501234567 with the id 10 and no thumbnail.
        /// </summary>
        Device SyncOneContact(Phone phone)
        {
            // All three are sent before any wait, so the events must still come as start, then
            // end; the device returned afterwards holds the contact.
            phone.Send(PhoneMessages.SynchronizeStart(phone.Id, 1));
            phone.Send(PhoneMessages.ContactInfo(phone.Id, 10, "Dana Levi", "Dana", "0501234567", null));
            phone.Send(PhoneMessages.SynchronizeEnd(phone.Id));
            Expect("sync start 1");
            Expect("sync end");
            return Only();
        }

        [Fact]
        public void DiscoveryAcceptAndPasswordRequests()
        {
            var discovered = new BlockingCollection<DiscoveredDevice>();
            // Discovery has its own queue, since the shared events queue has no handler for it.
            manager.OnDeviceDiscovered += discovered.Add;
            using (UdpClient phone = PhoneUdp())
            {
                var pc = new IPEndPoint(IPAddress.Loopback, discoverPort);
                // A name that is longer in UTF-8 bytes than in characters.
                byte[] request = PhoneMessages.PeerRequest("הטלפון", 77);
                phone.Send(request, request.Length, pc);
                DiscoveredDevice device;
                Assert.True(discovered.TryTake(out device, Wait));
                Assert.Equal("הטלפון", device.DeviceName);
                Assert.Equal(77, device.RequestID);
                // The manager must report the phone's own address and port, not the PC's end point
                // that the request was sent to.
                Assert.Equal(new IPEndPoint(PhoneAddress, discoverPort), device.EndPoint);

                manager.AcceptDiscoveredDevice(device);
                IPEndPoint from = null;
                byte[] reply = phone.Receive(ref from);
                // The lowest free id is taken, and the table file keeps both pairings.
                Assert.Equal((byte)MessageType.PeerReply, reply[0]);
                Assert.Equal(1, reply[1]);
                Assert.Equal(0, reply[2]);
                // The password starts at offset 3, after the type, the accept flag and the id. It
                // must equal the value a fresh table read from the file holds for id 0.
                string password = ByteConverter.GetDelcaredBigEndianUtf8String(reply, 3);
                Assert.Equal(new DeviceAuthenticationTable(authFile)[0], password);
                Assert.Equal("secret3", new DeviceAuthenticationTable(authFile)[3]);

                byte[] known = PhoneMessages.PasswordRequest(3);
                phone.Send(known, known.Length, pc);
                reply = phone.Receive(ref from);
                Assert.Equal((byte)MessageType.PasswordReply, reply[0]);
                Assert.Equal("secret3", ByteConverter.GetDelcaredBigEndianUtf8String(reply, 1));

                byte[] unknown = PhoneMessages.PasswordRequest(9);
                phone.Send(unknown, unknown.Length, pc);
                // An id not in the table gets no reply at all, so Receive runs into its timeout
                // and throws.
                Assert.Throws<SocketException>(() => phone.Receive(ref from));

                // Stopped, and started again once its thread has ended, discovery still answers.
                manager.StopDiscovering();
                // An unknown id never gets a reply, so nothing from this send can be mistaken for
                // the answer awaited below.
                phone.Send(unknown, unknown.Length, pc);
                Thread.Sleep(500);
                manager.StartDiscovering();
                phone.Send(known, known.Length, pc);
                Assert.Equal("secret3", ByteConverter.GetDelcaredBigEndianUtf8String(phone.Receive(ref from), 1));
            }
        }

        [Fact]
        public void PeeringAddsTheDeviceAndASecondPeeringWithTheSameIdReplacesIt()
        {
            // Here isLite is false, so the true sent by the second peering shows that the listed
            // device was replaced.
            using (Phone first = Connect(3, false, "Pixel"))
            {
                Device device = Only();
                Assert.Equal("Pixel", device.DeviceName);
                Assert.Equal(3, device.ID);
                Assert.False(device.IsLite);

                // The old device's disconnect must be raised before the new one's peered event.
                using (Phone second = Connect(3, true, "Pixel", "disconnect 3"))
                {
                    Assert.True(Only().IsLite);
                    // The first Device object no longer counts as connected, and its phone's
                    // socket is closed, which Read reports as null.
                    Assert.True(SpinWait.SpinUntil(() => !device.IsConnected, Wait));
                    Assert.Null(first.Read(1));
                }
            }
        }

        [Fact]
        public void SynchronizationFillsContactsAndConversations()
        {
            using (Phone phone = Connect(3))
            {
                Device device = Only();
                device.Synchronize();
                // Synchronize sends a payload that is just its type byte.
                Assert.Equal(new byte[] { (byte)MessageType.Synchronize }, phone.ReadFrame());

                byte[] thumb = { 1, 2, 3, 4 };
                // The count is what the phone announces, here one contact and four messages, and
                // the event passes it through unchanged.
                phone.Send(PhoneMessages.SynchronizeStart(3, 5));
                Expect("sync start 5");
                // Messages that come between start and end are taken as sync data and raise no
                // new-sms event, which ExpectNothing confirms below.
                Assert.True(device.IsSynchronizing);
                // The number has spaces, brackets and a dash; the assertion below shows that only
                // the plus and the digits are kept.
                phone.Send(PhoneMessages.ContactInfo(3, 10, "Dana Levi", "Dana", "+972 (50) 123-4567", thumb));
                // Both carry person id 10, so they join Dana's conversation even though their
                // addresses are written differently.
                phone.Send(PhoneMessages.SmsMessageInfo(3, 1, true, "hi", "050-1234567", 1000, true, 10));
                phone.Send(PhoneMessages.SmsMessageInfo(3, 2, false, "hello", "+972501234567", 2000, true, 10));
                // No person id: grouped by number, here the last five digits.
                phone.Send(PhoneMessages.SmsMessageInfo(3, 3, true, "who?", "+1 555 0199", 3000, false, 0));
                phone.Send(PhoneMessages.SmsMessageInfo(3, 4, false, "me", "5550199", 4000, true, 0));
                phone.Send(PhoneMessages.SynchronizeEnd(3));
                Expect("sync end");
                Assert.False(device.IsSynchronizing);

                var contact = device.Contacts.Single();
                Assert.Equal(new object[] { 10, "Dana Levi", "Dana", "+972501234567" },
                    new object[] { contact.ID, contact.Name, contact.DisplayName, contact.PhoneNumber });
                Assert.Equal(thumb, contact.Thumbnail.ToArray());

                // There are two conversations: Dana's, found by person id, and the stranger's,
                // found by number.
                Assert.Equal(2, device.Conversations.Count);
                Conversation dana = device.FindConversationByPersonId(10);
                Assert.Equal(new[] { "hi", "hello" }, dana.Messages.Select(m => m.Body));
                Assert.IsType<ReceivedMessage>(dana.Messages[0]);
                // The received message is a ReceivedMessage, and the sent one has "Me" as its
                // sender.
                Assert.Equal("Me", dana.Messages[1].Sender);
                // The later of the two dates, 2000 ms, is converted the way JavaTypeAdapter
                // converts it.
                Assert.Equal(JavaTypeAdapter.GetDateTime(2000), dana.LastMessageDate);
                Conversation stranger = device.FindConversation("5550199");
                Assert.Equal(new[] { "who?", "me" }, stranger.Messages.Select(m => m.Body));
                // This number is written unlike the stored +972501234567, yet it resolves to
                // Dana's display name.
                Assert.Equal("Dana", device.GetAddressDisplayName("0501234567"));
                ExpectNothing();

                // A new sync starts over.
                phone.Send(PhoneMessages.SynchronizeStart(3, 0));
                phone.Send(PhoneMessages.SynchronizeEnd(3));
                Expect("sync start 0");
                Expect("sync end");
                // Nothing from the first sync is carried over.
                Assert.Empty(device.Contacts);
                Assert.Empty(device.Conversations);
            }
        }

        [Fact]
        public void SmsOutsideASyncIsNew()
        {
            using (Phone phone = Connect(3))
            {
                // With person id 0 and no sync running, this raises a new-sms event and starts a
                // conversation that is found by its address.
                phone.Send(PhoneMessages.SmsMessageInfo(3, 1, true, "ping", "0501234567", 1000, false, 0));
                Expect("new sms ping");
                Assert.Equal("ping", Only().FindConversation("0501234567").LastMessage.Body);

                // A sender's name, with no digit, stays the participant of its own conversation.
                phone.Send(PhoneMessages.SmsMessageInfo(3, 2, true, "delivered", "PARCELS", 2000, false, 0));
                Expect("new sms delivered");
                Assert.Equal("delivered", Only().FindConversation("PARCELS").LastMessage.Body);
                // The numeric address and the name each make a conversation of their own.
                Assert.Equal(2, Only().Conversations.Count);
            }
        }

        [Fact]
        public void SentSmsJoinsItsConversationOnlyWhenSent()
        {
            using (Phone phone = Connect(3))
            {
                Device device = SyncOneContact(phone);
                // The contact was synchronized with a null thumbnail, and it stays null.
                Assert.Null(device.Contacts.Single().Thumbnail);

                // Dana's address is looked up by her display name. The body read back below shows
                // that the line break is dropped before sending.
                device.SendSms(device.GetDisplayNamesAddress("Dana"), "line one" + Environment.NewLine + "line two");
                byte[] sent = phone.ReadFrame();
                Assert.Equal((byte)MessageType.SendSms, sent[0]);
                // After the type byte come the person id, 10, as a big-endian int, then the
                // address and the body, each read in turn with a moving offset.
                Assert.Equal(10, ByteConverter.GetBigEndianInt32(sent, 1));
                int offset = 5;
                Assert.Equal("0501234567", ByteConverter.GetDelcaredBigEndianUtf8String(sent, ref offset));
                Assert.Equal("line oneline two", ByteConverter.GetDelcaredBigEndianUtf8String(sent, ref offset));

                // A failed status raises its event but adds no conversation, so a message joins
                // one only once the phone reports it sent.
                phone.Send(PhoneMessages.SmsSentStatus(3, false));
                Expect("sent False");
                Assert.Empty(device.Conversations);

                device.SendSms("0501234567", "again");
                phone.ReadFrame();
                phone.Send(PhoneMessages.SmsSentStatus(3, true));
                Expect("sent True");
                SMSMessage message = device.FindConversation("0501234567").Messages.Single();
                Assert.Equal("again", message.Body);
                Assert.Equal(SmsType.Sent, message.Type);

                // A status with nothing pending raises nothing.
                phone.Send(PhoneMessages.SmsSentStatus(3, true));
                ExpectNothing();
            }
        }

        [Fact]
        public void CommandsReachThePhone()
        {
            using (Phone phone = Connect(3))
            {
                Device device = Only();
                // A null number sends nothing, since the first frame read is the one for the real
                // number.
                device.Call(null);
                device.Call("0501234567");
                byte[] call = phone.ReadFrame();
                Assert.Equal((byte)MessageType.Call, call[0]);
                Assert.Equal("0501234567", ByteConverter.GetDelcaredBigEndianUtf8String(call, 1));

                device.Ring();
                // Ring and PromptPurchase carry no body after the type byte.
                Assert.Equal(new byte[] { (byte)MessageType.Ring }, phone.ReadFrame());
                device.PromptPurchase();
                Assert.Equal(new byte[] { (byte)MessageType.PromptPurchase }, phone.ReadFrame());
                device.SendContactThumbnailRequest(new MelroLix.PhoneObjects.Contact(258, "Dana Levi", "Dana", "0501234567", null));
                // Contact id 258 is 0x00000102, so the id follows the type byte big-endian as 0,
                // 0, 1, 2.
                Assert.Equal(new byte[] { (byte)MessageType.ContactThumbnailRequest, 0, 0, 1, 2 }, phone.ReadFrame());
            }
        }

        [Fact]
        public void CallsThumbnailsUnpeerAndDisconnectFromThePhone()
        {
            using (Phone phone = Connect(3))
            {
                Device device = SyncOneContact(phone);

                phone.Send(PhoneMessages.IncomingCall(3, "+972501234567"));
                // The event carries the number exactly as the phone sent it.
                Expect("call +972501234567");

                var changed = new BlockingCollection<string>();
                // Contact raises PropertyChanged, so anything bound to it sees the thumbnail
                // arrive.
                device.Contacts.Single().PropertyChanged += (s, e) => changed.Add(e.PropertyName);
                // A thumbnail for contact 10 that comes after the sync replaces the null one on
                // the existing contact object.
                phone.Send(PhoneMessages.ContactThumbnail(3, 10, new byte[] { 9, 8, 7 }));
                string property;
                Assert.True(changed.TryTake(out property, Wait));
                Assert.Equal("Thumbnail", property);
                Assert.Equal(new byte[] { 9, 8, 7 }, device.Contacts.Single().Thumbnail.ToArray());

                phone.Send(PhoneMessages.UnPeer(3));
                // UnPeer raises only its own event here, and the disconnect is expected only once
                // the phone closes its socket.
                Expect("unpeered 3");

                phone.Client.Close();
                Expect("disconnect 3");
                // The event comes first, then the device leaves the list.
                Assert.True(SpinWait.SpinUntil(() => manager.Devices.Count == 0 && !device.IsConnected, Wait));
            }
        }
    }
}
