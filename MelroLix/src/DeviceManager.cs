/*
 * Finds, peers and tracks phones over the network, and republishes their events from one place. A
 * UDP loop on the discover port turns peer requests into OnDeviceDiscovered and answers password
 * requests from the authentication table. AcceptDiscoveredDevice stores a new credential and
 * replies over a throwaway UDP client. A separate TCP loop hands each connection to its own
 * thread, which reads one length-prefixed frame; a PeerAccepted message becomes a Device added to
 * Devices. Adding to Devices wires the device's events to forwarders that raise the manager
 * events, and a disconnect removes the device again. Threads that change Devices lock it, and the
 * discover flag and client are handed over under a lock on this instance.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net.Sockets;
using System.Net;
using System.Threading;
using System.Collections.ObjectModel;
using MelroLix.ProtocolMessages;
using MelroLix.ProtocolMessages.IncomingMessages;
using MelroLix.ProtocolMessages.OutgoingMessages;
using System.Collections.Specialized;

namespace MelroLix
{
    /// <summary>
    /// Manages all connected devices
    /// </summary>
    public class DeviceManager
    {
        #region Events
        /// <summary>
        /// Each manager event below is raised by a forwarder that a device's own event calls, so
        /// its handlers run on whatever thread raised the device event; OnDeviceDiscovered runs on
        /// the discover thread and OnDevicePeered on an accept thread.
        /// </summary>
        public delegate void OnDeviceDiscovered_Delegate(DiscoveredDevice device);
        /// <summary>
        /// Raised when a device was successfully discovered using UDP
        /// </summary>
        public event OnDeviceDiscovered_Delegate OnDeviceDiscovered;

        public delegate void OnDevicePeered_Delegate(Device device);
        /// <summary>
        /// Raised when a device successfully peers using TCP
        /// </summary>
        public event OnDevicePeered_Delegate OnDevicePeered;

        /// <summary>
        /// Raised when a device is unpeered by the device itself
        /// </summary>
        public event BasicDevice.OnDeviceUnPeer_Delegate OnDeviceUnPeered;

        /// <summary>
        /// Raised when a device disconnects/is forcefully disconnected
        /// </summary>
        public event BasicDevice.OnDeviceDisconnect_Delegate OnDeviceDisconnect;

        /// <summary>
        /// Raised when a device sends a message
        /// </summary>
        public event BasicDevice.OnIncomingMessage_Delegate OnDeviceMessageArrived;

        /// <summary>
        /// Raised when a device starts synchronizing with this device
        /// </summary>
        public event Device.OnSynchronizeStart_Delegate OnDeviceSynchronizeStart;

        /// <summary>
        /// Raised when a device is done synchronizing with thsi device
        /// </summary>
        public event Device.OnSynchronizeEnd_Delegate OnDeviceSynchronizeEnd;

        /// <summary>
        /// Raised when a device recieves a new sms
        /// </summary>
        public event Device.OnNewSmsArrived_Delegate OnDeviceNewSmsArrived;

        /// <summary>
        /// Raised when a device's sms sent status is sent
        /// </summary>
        public event Device.OnSmsSentStatus_Delegate OnDeviceSmsSentStatus;

        /// <summary>
        /// Raised when a device recieves an incoming call
        /// </summary>
        public event Device.OnIncomingCall_Delegate OnDeviceIncomingCall;
        #endregion

        /// <summary>
        /// The list of all the peered devices
        /// </summary>
        public ObservableCollection<Device> Devices;

        /// <summary>
        /// Port the discover UDP client binds to; it is also the port put into the endpoints handed
        /// out through OnDeviceDiscovered.
        /// </summary>
        int discoverPort;
        /// <summary>
        /// Set by StartDiscovering under the lock on this instance and cleared by StopDiscovering;
        /// the discover loop checks it once per pass.
        /// </summary>
        bool discovering;
        /// <summary>
        /// Created in Initialize, closed and set to null when a discover loop ends without a
        /// restart, and recreated by StartDiscovering when it is null.
        /// </summary>
        UdpClient discoverUdpClient;

        /// <summary>
        /// Cleared by StopListening or by any exception in the accept loop, either of which ends
        /// that loop.
        /// </summary>
        bool listening;
        int listenPort;
        /// <summary>
        /// Assigned by the listen thread, so it stays null until that thread has run.
        /// </summary>
        TcpListener listener;

        /// <summary>
        /// Checks if this device manager is currently
        ///     searching for new devices
        /// </summary>
        public bool IsDiscovering
        {
            // Already true once StartDiscovering returns, even before the loop thread has started.
            get { return discovering; }
        }

        /// <summary>
        /// Checks if this device manager is currently 
        ///     listening for new connections
        /// </summary>
        public bool IsListening
        {
            // True from StartListening until StopListening or an accept error ends the loop.
            get { return listening; }
        }

        #region Authentication
        /// <summary>
        /// The field initializer runs first, and the constructor then replaces this with the table
        /// built from authFilePath; the discover thread reads it and AcceptDiscoveredDevice adds to
        /// it.
        /// </summary>
        DeviceAuthenticationTable authenticationTable = new DeviceAuthenticationTable();
        #endregion

        /// <summary>
        /// Creates a new DeviceManager instance
        /// </summary>
        /// <param name="authFilePath">The file path to the authentication file</param>
        /// <param name="discoverPort">The port in which this DeviceManager uses to listen for device
        ///     discovery packets</param>
        public DeviceManager(string authFilePath, int discoverPort)
        {
            authenticationTable = new DeviceAuthenticationTable(authFilePath);
            this.discoverPort = discoverPort;
            // Binds the discover UDP port right away, so a port already in use makes the
            // constructor throw.
            Initialize();
        }

        /// <summary>
        /// Initializes this instance
        /// </summary>
        void Initialize()
        {
            Devices = new ObservableCollection<Device>();
            // Subscribed before any device is added, so every device added later gets its events
            // wired by the handler below.
            Devices.CollectionChanged += new NotifyCollectionChangedEventHandler(Devices_CollectionChanged);

            // Bound here, but nothing is received until StartDiscovering starts the loop.
            discoverUdpClient = new UdpClient(discoverPort);
        }

        /// <summary>
        /// Raised when an item has been added/removed on the device list
        /// </summary>
        private void Devices_CollectionChanged(object sender, NotifyCollectionChangedEventArgs e)
        {
            // if there are new items (means new devices are added)
            if (e.NewItems != null)
            {
                // loops throug the new itemsm and registers events
                foreach (Device device in e.NewItems)
                {
                    // Each added device's events feed the manager's forwarders; this is the only
                    // place they are wired, so a device must enter through Devices to be reported.
                    device.OnDeviceDisconnect += new BasicDevice.OnDeviceDisconnect_Delegate(device_OnDeviceDisconnect);
                    device.OnDeviceUnpeer += new BasicDevice.OnDeviceUnPeer_Delegate(device_OnDeviceUnpeer);
                    device.OnIncomingMessage += new BasicDevice.OnIncomingMessage_Delegate(device_OnIncomingMessage);
                    device.OnSynchronizeStart += new Device.OnSynchronizeStart_Delegate(device_OnSynchronizeStart);
                    device.OnSynchronizeEnd += new Device.OnSynchronizeEnd_Delegate(device_OnSynchronizeEnd);
                    device.OnSmsSentStatus += new Device.OnSmsSentStatus_Delegate(device_OnSmsSentStatus);
                    device.OnNewSmsArrived += new Device.OnNewSmsArrived_Delegate(device_OnNewSmsArrived);
                    device.OnIncomingCall += new Device.OnIncomingCall_Delegate(device_OnIncomingCall);
                }
            }

            // if there are removed items
            if (e.OldItems != null)
            {
                // Any device removed from the list, by any caller, is disconnected if still
                // connected; IsConnected keeps Disconnect from being called on one that has
                // already gone down.
                foreach (Device device in e.OldItems)
                {
                    // disconnect if is connected
                    if (device.IsConnected)
                    {
                        device.Disconnect();
                    }
                }
            }
        }

        /// <summary>
        /// Forwarders like this one pass the device's arguments through unchanged and do nothing
        /// when the manager event has no subscribers.
        /// </summary>
        void device_OnIncomingCall(BasicDevice sender, string callingNumber)
        {
            // if anyone is listening to the event
            if (OnDeviceIncomingCall != null)
            {
                // raise the event
                OnDeviceIncomingCall(sender, callingNumber);
            }
        }

        void device_OnNewSmsArrived(BasicDevice sender, PhoneObjects.SMSMessages.SMSMessage sms)
        {
            // if any is listening to the event
            if (OnDeviceNewSmsArrived != null)
            {
                // raise the event
                OnDeviceNewSmsArrived(sender, sms);
            }
        }

        void device_OnSmsSentStatus(BasicDevice sender, bool isSuccessfullySent)
        {
            // if anyone is listening
            if (OnDeviceSmsSentStatus != null)
            {
                // raise the evengt
                OnDeviceSmsSentStatus(sender, isSuccessfullySent);
            }
        }

        void device_OnSynchronizeEnd(BasicDevice sender)
        {
            // if there are anyone listening to this event
            if (OnDeviceSynchronizeEnd != null)
            {
                // raise the event
                OnDeviceSynchronizeEnd(sender);
            }
        }

        void device_OnSynchronizeStart(BasicDevice sender, int phoneObjectsCount)
        {
            // if there are anyone listening to this event
            if (OnDeviceSynchronizeStart != null)
            {
                // raise the event
                OnDeviceSynchronizeStart(sender, phoneObjectsCount);
            }
        }

        /// <summary>
        /// Raised when a device sends a message
        /// </summary>
        private void device_OnIncomingMessage(BasicDevice sender, 
            MelroLix.ProtocolMessages.IncomingMessages.IncomingMessage incomingMessage)
        {
            // if anyone listens to the event
            if (OnDeviceMessageArrived != null)
            {
                // raise the event from the manager
                OnDeviceMessageArrived(sender, incomingMessage);
            }
        }

        /// <summary>
        /// Raised when a device has been unpeered from this mananger
        /// </summary>
        private void device_OnDeviceUnpeer(BasicDevice sender)
        {
            // if anyone listens to the event
            if (OnDeviceUnPeered != null)
            {
                // raise our event
                OnDeviceUnPeered(sender);
            }
        }

        /// <summary>
        /// Raised when a device is disconnected from this device
        /// </summary>
        private void device_OnDeviceDisconnect(BasicDevice sender)
        {
            // The cast holds because this handler is only wired to Device instances added to
            // Devices.
            Device device = (Device)sender;

            // if anyone listens to the event
            if (OnDeviceDisconnect != null)
            {
                // raise our event
                OnDeviceDisconnect(device);
            }

            // if we still have them in our list; locked, as accept threads go through it too
            lock (Devices)
            {
                // The manager event has already fired with the device still listed; Contains skips
                // the removal when it is gone, and Remove then reaches Devices_CollectionChanged
                // with the device in OldItems.
                if (Devices.Contains(device))
                {
                    // remove from our list
                    Devices.Remove(device);
                }
            }
        }

        /// <summary>
        /// Sends a message to another device using UDP
        /// </summary>
        /// <param name="pMessage">The protocol message</param>
        public void DispatchMessage(IPEndPoint ipEndPoint, ProtocolMessage pMessage)
        {
            // create a new udp client, closed even when sending fails
            using (UdpClient udpClient = new UdpClient())
            {
                // send the message
                udpClient.Send(pMessage.Bytes, pMessage.Bytes.Length, ipEndPoint);

                // close
                udpClient.Close();
            }
        }

        /// <summary>
        /// Finds a device with the specified device id
        /// </summary>
        /// <param name="deviceId">The device id to search for</param>
        /// <returns>Returns a device if a device is found. Otherwise null</returns>
        Device FindDevice(int deviceId)
        {
            // find the matching device id
            foreach (Device device in Devices)
            {
                // if a device matches, return it
                if (device.ID == deviceId)
                {
                    // Linear scan in list order, so with duplicate IDs the first listed device
                    // wins.
                    return device;
                }
            }

            // Null when no device has this ID, including when Devices is empty.
            return null;
        }

        /// <summary>
        /// Synchornizes all devices
        /// </summary>
        public void SynchronizeAll()
        {
            // synchornize all peers
            foreach (Device peer in Devices)
            {
                // Each device's Synchronize is called in turn on the caller's thread.
                peer.Synchronize();
            }
        }

        /// <summary>
        /// Starts discovering devices neighbors
        /// </summary>
        public void StartDiscovering()
        {
            // Locks the same object as the end of DiscoverThread, so a loop that is shutting down
            // either sees discovering set again and keeps the client, or closes and nulls it
            // before the check below recreates it.
            lock (this)
            {
                // a discovering that has stopped closed its udp client, so open a new one
                if (discoverUdpClient == null)
                {
                    // Rebinds the discover port after an earlier loop closed and released the
                    // client.
                    discoverUdpClient = new UdpClient(discoverPort);
                }

                // set here, so a StopDiscovering that comes before the thread runs is kept
                discovering = true;
            }

            // start discovering
            Thread thread = new Thread(DiscoverThread);
            // A background thread, so a running discover loop does not keep the process alive.
            thread.IsBackground = true;
            thread.Name = "Discover Thread";
            thread.Start();
        }

        /// <summary>
        /// Discovering thread
        /// </summary>
        void DiscoverThread()
        {
            // while still discovering
            while (discovering)
            {
                // One datagram per pass: Receive blocks, so discovering is rechecked only after a
                // datagram arrives or the receive throws. Any exception in a pass is swallowed and
                // the loop still sleeps 100 ms, so it handles at most about ten datagrams per
                // second.
                try
                {
                    // create ip endpoint
                    IPEndPoint udpEndpoint = new IPEndPoint(IPAddress.Any, discoverPort);

                    // receive the message
                    byte[] received = discoverUdpClient.Receive(ref udpEndpoint);

                    // check if its a peer message
                    if (PeerRequest.IsValidPeerRequest(received, 0))
                    {
                        // parse the peer request
                        PeerRequest peerRequest = new PeerRequest(received);

                        // raise our events, if anyone listens
                        if (OnDeviceDiscovered != null)
                        {
                            // The endpoint keeps the sender's address but uses discoverPort, not
                            // the source port: a request from source port 53000 with discoverPort
                            // 4000 yields port 4000, where AcceptDiscoveredDevice later sends its
                            // reply. Password replies, by contrast, go back to the actual source
                            // endpoint.
                            OnDeviceDiscovered(
                                new DiscoveredDevice(
                                    new IPEndPoint(
                                        udpEndpoint.Address, discoverPort), peerRequest.DeviceName, peerRequest.RequestID));
                        }

                    }
                    else
                    {
                        // try to parse the message
                        IncomingMessage incoming = new IncomingMessage(received);

                        // check if the message is a request
                        if (incoming.Type == ProtocolMessages.MessageType.PasswordRequest && 
                            authenticationTable.ContainsKey(incoming.DeviceID))
                        {
                            // reply the request
                            PasswordReply reply = new PasswordReply(authenticationTable[incoming.DeviceID]);

                            // send the reply
                            discoverUdpClient.Send(reply.Bytes, reply.Bytes.Length, udpEndpoint);
                        }
                    }
                }
                catch (Exception)
                {
                    // silently fail
                }

                // wait 100 miliseconds
                Thread.Sleep(100);
            }

            // Shares the lock with StartDiscovering, so the client is closed only if no restart
            // has set discovering again since this loop exited.
            lock (this)
            {
                // a StartDiscovering meanwhile has set discovering again and goes on with the
                // udp client
                if (!discovering)
                {
                    // The null check covers a client that another ending loop has already closed.
                    if(discoverUdpClient != null)
                    {
                        // close udp client
                        discoverUdpClient.Close();
                        // Null marks the port as released, which StartDiscovering checks before
                        // rebinding.
                        discoverUdpClient = null;
                    }
                }
            }
        }

        /// <summary>
        /// Accepts a discovered device (ack)
        /// </summary>
        /// <param name="discoveredDevice"></param>
        public void AcceptDiscoveredDevice(DiscoveredDevice discoveredDevice)
        {
            // get authentication
            KeyValuePair<byte, string> authPair = authenticationTable.ObtainAuthentication();

            // add kvp
            authenticationTable.AddAuthentication(authPair);

            // save kvp
            authenticationTable.Save();

            // reply request
            DispatchMessage(discoveredDevice.EndPoint, 
                new PeerReply(true, authPair.Key, authPair.Value));
        }

        /// <summary>
        /// Stops discovering devices
        /// </summary>
        public void StopDiscovering()
        {
            // Only clears the flag; the discover thread notices it on a later pass and closes the
            // UDP client itself.
            discovering = false;
        }

        /// <summary>
        /// Starts listening for incoming connections
        /// </summary>
        public void StartListening(int listenPort)
        {
            // set the port to listen
            this.listenPort = listenPort;

            // indicate that we are now listening
            listening = true;

            // start listen thread
            Thread thread = new Thread(TcpListenThreadStart);
            // A background thread, so the listen loop alone does not keep the process alive.
            thread.IsBackground = true;
            thread.Name = "TCP Peer Listen Thread";
            // The port is boxed into the thread start and unboxed by TcpListenThreadStart;
            // listening is already true, so the loop runs as soon as the listener starts.
            thread.Start(listenPort);
        }

        /// <summary>
        /// Stops listening for incoming connections
        /// </summary>
        public void StopListening()
        {
            // stop listening on the next iteration
            listening = false;

            // Stopping the listener makes the blocking AcceptTcpClient in the listen thread throw,
            // which ends that loop; any exception from Stop itself is ignored.
            try
            {
                // stop the listener
                listener.Stop();
            }
            catch (Exception)
            {
                // silently fail
            }
        }

        void TcpListenThreadStart(object listenPort)
        {
            // Unboxes the port passed through Thread.Start; the cast throws for anything but an
            // int.
            TcpListenThread((int)listenPort);
        }

        /// <summary>
        /// Tcp listening thread
        /// </summary>
        void TcpListenThread(int listenPort)
        {
            // create a new listener
            listener = new TcpListener(IPAddress.Any, listenPort);

            // Options from Settings are applied to the listening socket before Start.
            listener.Server.SendBufferSize = Settings.SendBufferSize;
            listener.Server.ReceiveBufferSize = Settings.ReceiveBufferSize;
            listener.Server.NoDelay = Settings.NoDelay;

            // start listener
            listener.Start();

            // loop until stop listening
            while (listening)
            {
                // Any accept failure, including the one StopListening causes, ends listening until
                // StartListening is called again.
                try
                {
                    // accept a new connection
                    TcpClient newClient = listener.AcceptTcpClient();

                    // Each connection gets its own thread, so one slow peer does not hold up
                    // accepting; this thread is not marked as background.
                    Thread thread = new Thread(TcpClientAcceptThreadStart);
                    thread.Name = "Tcp accept thread";
                    thread.Start(newClient);
                }
                catch (Exception)
                {
                    // stop listening
                    listening = false;
                }
            }
        }

        void TcpClientAcceptThreadStart(object client)
        {
            // Unboxes the TcpClient passed through Thread.Start.
            TcpClientAcceptThread((TcpClient)client);
        }

        /// <summary>
        /// Thread for each accepted tcp clients
        /// </summary>
        void TcpClientAcceptThread(TcpClient client)
        {
            // The stream belongs to client; both are closed at the end unless the connection
            // became a peered Device, which keeps them open.
            NetworkStream stream = client.GetStream();

            // Set only once the new device is in Devices; it decides whether the connection is
            // closed at the end.
            bool peered = false;

            // Any failure while reading or decoding is swallowed and, with peered still false,
            // ends in closing the connection.
            try
            {
                // set a buffer to read from the stream
                byte[] buffer = new byte[client.ReceiveBufferSize];

                // read from the stream: the 4-byte length, then the rest of the frame, which
                // may come in several segments
                int bytesRead = 0;
                // A frame is a 4-byte big-endian length followed by that many bytes; frameLength
                // starts at the prefix size and grows once the prefix is complete. A prefix of 28
                // makes frameLength 32, so up to 28 more bytes are read.
                int frameLength = 4;
                while (bytesRead < frameLength)
                {
                    // Asking for at most frameLength minus bytesRead means the first phase never
                    // reads past the prefix, so bytesRead lands on exactly 4 once and the length
                    // is added only once.
                    int read = stream.Read(buffer, bytesRead, frameLength - bytesRead);
                    // A zero read means the peer closed the stream; the loop stops with what has
                    // arrived.
                    if (read <= 0) break;
                    bytesRead += read;
                    // With a prefix of 28, frameLength grows from 4 to 32 at this point.
                    if (bytesRead == 4) frameLength += BribeRen.ByteConverter.GetBigEndianInt32(buffer, 0);
                }

                // if we read something, podsibly might be a peer request
                if (bytesRead > 0)
                {
                    // The decoder is given the buffer from offset 0, so it sees the length prefix
                    // too.
                    ProtocolMessage pMessage = ProtocolMessageDecoder.GetProtocolMessage(buffer, 0);

                    // if its a msg
                    if (pMessage.Type == ProtocolMessages.MessageType.PeerAccepted)
                    {
                        // tread it as a peer accepted message
                        PeerAccepted peerAccepted = new PeerAccepted(pMessage.Bytes);

                        // disconnect other devices with the same peerid

                        Device alreadyPeered = null;

                        // find the synced device; locked, as other accept and device threads
                        // change the list
                        lock (Devices)
                        {
                            // Finds the first listed device with the same ID; the lock covers only
                            // this search, and Disconnect is called after it is released.
                            foreach (Device device in Devices)
                            {
                                if (device.ID == peerAccepted.DeviceID)
                                {
                                    alreadyPeered = device;
                                    break;
                                }
                            }
                        }

                        // if the device already peered
                        if (alreadyPeered != null)
                        {
                            // A device that peers again replaces its old entry: the old connection
                            // is dropped before the new Device is created and added.
                            alreadyPeered.Disconnect();
                        }

                        // create a new device
                        Device newPeer = new Device(
                            client, peerAccepted.DeviceName, peerAccepted.DeviceID, peerAccepted.IsLite);

                        // add to list of devices
                        lock (Devices) Devices.Add(newPeer);

                        // indicate the peer, once it is in the list, so that a failure before
                        // closes the connection
                        peered = true;

                        // raise event
                        if (this.OnDevicePeered != null)
                        {
                            // Runs on this accept thread after peered is set, so an exception from
                            // a handler is swallowed without closing the new device's connection.
                            OnDevicePeered(newPeer);
                        }
                    }
                }
            }
            catch (Exception)
            {
                // silently fail
            }

            // Every path that added no Device closes the stream and client here: other message
            // types, empty reads and failures.
            if (!peered)
            {
                // close the stream
                stream.Close();

                // close the client
                client.Close();
            }
        }
    }
}
