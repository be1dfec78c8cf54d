/*
 * Represents one connected phone over a TCP connection and keeps its contacts and conversations.
 * The constructor starts a background thread that reads length-prefixed frames, wraps each in an
 * IncomingMessage and raises OnIncomingMessage. The device's own handler on that event turns
 * UnPeer messages into OnDeviceUnpeer. Contacts and conversations are searched by name, id or
 * phone number, with numbers matched through Utilities.ComparePhoneNumbers. A read failure, a
 * failed send or an explicit call all end in Disconnect, which raises OnDeviceDisconnect before
 * handlers are removed and the socket is closed.
 */
using System;
using System.ComponentModel;
using System.Net;
using System.Net.Sockets;
using BribeRen;
using MelroLix.PhoneObjects;
using MelroLix.ProtocolMessages;
using MelroLix.ProtocolMessages.OutgoingMessages;
using MelroLix.ProtocolMessages.IncomingMessages;

namespace MelroLix
{
    public abstract class BasicDevice : INotifyPropertyChanged
    {
        //Private fields
        private string deviceName;
        private byte id;
        /// <summary>
        /// Set true by the constructor; cleared by Disconnect or by a failed read, which stops the
        /// listen loop.
        /// </summary>
        private bool isConnected;
        private TcpClient tcpClient;
        private ProtocolMessageDecoder pDecoder;

        //Public Properties
        public MultiThreadObservableCollection<Contact> Contacts { get; set; }
        public MultiThreadObservableCollection<Conversation> Conversations { get; set; }
        public object Tag { get; set; }
        public string DeviceName
        {
            get { return deviceName; }
        }
        public byte ID
        {
            get { return id; }
        }
        public bool IsConnected
        {
            get { return isConnected; }
        }
        public string IP
        {
            // Takes the text before the first colon of the remote endpoint.
            get{return tcpClient.Client.RemoteEndPoint.ToString().Split(':')[0];} 
        }
        public int Port
        {
            // Unlike IP, this takes the port from the local endpoint.
            get{return Convert.ToInt32(tcpClient.Client.LocalEndPoint.ToString().Split(':')[1]);}
        }
        public IPEndPoint IPEndPoint
        {
            get { return new IPEndPoint(IPAddress.Parse(this.IP), this.Port); }
        }

        //Events
        public event OnIncomingMessage_Delegate OnIncomingMessage = null;
        public event OnDeviceDisconnect_Delegate OnDeviceDisconnect = null;
        public event OnDeviceUnPeer_Delegate OnDeviceUnpeer = null;
        public delegate void OnIncomingMessage_Delegate(BasicDevice sender, IncomingMessage incomingMessage);
        public delegate void OnDeviceDisconnect_Delegate(BasicDevice sender);
        public delegate void OnDeviceUnPeer_Delegate(BasicDevice sender);

        //Public methods
        public void Disconnect()
        {
            // Subscribers are notified before RemoveAllHandlers runs, so they still receive this
            // event.
            if (OnDeviceDisconnect != null)
            {
                this.OnDeviceDisconnect(this);
            }

            this.RemoveAllHandlers();

            isConnected = false;
            // Exceptions during closing are swallowed, so Disconnect can run more than once, from
            // ListenThread and from SendMessage, without throwing.
            try
            {
                if (tcpClient.Connected)
                {
                    NetworkStream notifyStream = tcpClient.GetStream();
                    notifyStream.Flush();
                    notifyStream.Close();
                }
                // Closed even when a failed write has already dropped the connection.
                tcpClient.Close();
            }
            catch (Exception)
            {
            }
        }

        /// <summary>
        /// Writes the whole of TcpBytes in one call; any failure disconnects the device instead of
        /// reaching the caller.
        /// </summary>
        public void SendMessage(OutgoingMessage message)
        {
            try
            {
                NetworkStream nStream = tcpClient.GetStream();
                nStream.Write(message.TcpBytes, 0, message.TcpBytes.Length);
                nStream.Flush();
            }
            catch (Exception)
            {
                this.Disconnect();
            }
        }

        public abstract void Synchronize();
        public abstract void Call(string address);
        public abstract void SendSms(string address, string content);
        public abstract void Ring();

        /// <summary>
        /// Every decoded frame passes through here, including the device's own handler attached in
        /// the constructor.
        /// </summary>
        private void ProcessMessage(IncomingMessage message)
        {
            if (OnIncomingMessage != null)
            {
                OnIncomingMessage(this, message);
            }
        }

        /// <summary>
        /// Replaces every occurrence of each contact's display name with that contact's phone
        /// number, in collection order. For example, "Ann;Bob" becomes "111;222" when Ann has 111
        /// and Bob has 222.
        /// </summary>
        public string GetDisplayNamesAddress(string displayNamesString)
        {
            string returnString = displayNamesString;

            foreach (Contact c in this.Contacts)
            {
                returnString = returnString.Replace(c.DisplayName, c.PhoneNumber);
            }

            return returnString;
        }

        /// <summary>
        /// Returns the first contact whose number matches within Settings.MinimumDigits, or the
        /// input unchanged when no contact matches.
        /// </summary>
        public string GetAddressDisplayName(string addressString)
        {
            foreach (Contact c in this.Contacts)
            {
                if (Utilities.ComparePhoneNumbers(addressString, c.PhoneNumber, Settings.MinimumDigits))
                {
                    return c.DisplayName;
                }
            }

            return addressString;
        }

        public Contact FindContactByName(string contactName)
        {
            foreach (Contact c in this.Contacts)
            {
                if (c.Name == contactName)
                {
                    return c;
                }
            }

            return null;
        }

        public Contact FindContactByDisplayName(string displayName)
        {
            foreach (Contact c in this.Contacts)
            {
                if (c.DisplayName == displayName)
                {
                    return c;
                }
            }

            return null;
        }

        public Contact FindContactById(int id)
        {
            foreach (Contact c in this.Contacts)
            {
                if (c.ID == id)
                {
                    return c;
                }
            }

            return null;
        }

        public Contact FindContactByAddress(string address)
        {
            foreach (Contact c in this.Contacts)
            {
                if (Utilities.ComparePhoneNumbers(c.PhoneNumber, address, Settings.MinimumDigits))
                {
                    return c;
                }
            }

            return null;
        }

        public Conversation FindConversation(string participant)
        {
            foreach (Conversation c in this.Conversations)
            {
                if (Utilities.ComparePhoneNumbers(c.Participant, participant, Settings.MinimumDigits))
                {
                    return c;
                }
            }

            return null;
        }

        public Conversation FindConversationByPersonId(int personId)
        {
            // An id of 0 is treated as having no person and never matches a conversation.
            if (personId == 0)
            {
                return null;
            }

            foreach (Conversation c in this.Conversations)
            {
                if (c.ParticipantId == personId)
                {
                    return c;
                }
            }

            return null;
        }


        public void RemoveAllHandlers()
        {
            PSLib.cEventHelper.RemoveAllEventHandlers(this);
        }

        //Private Methods
        private void BasicDevice_OnIncomingMessage(BasicDevice sender, IncomingMessage iMessage)
        {
            // Only UnPeer gets extra handling here; every other type is left to outside
            // subscribers.
            switch (iMessage.Type)
            {
                case MessageType.UnPeer:
                    if (OnDeviceUnpeer != null)
                    {
                        OnDeviceUnpeer(this);
                    }
                    break;
            }
        }
        private void BasicDevice_OnDeviceDisconnect(BasicDevice sender)
        {
            this.RemoveAllHandlers();
        }

        #region PropertyChanged stuff
        public event System.ComponentModel.PropertyChangedEventHandler PropertyChanged = null;
        public void OnPropertyChanged(string propertyName)
        {
            if (PropertyChanged != null)
            {
                PropertyChanged(this, new System.ComponentModel.PropertyChangedEventArgs(propertyName));
            }
        }
        #endregion

        //Constructor
        public BasicDevice(TcpClient tcpClient, string deviceName, byte id)
        {
            this.tcpClient = tcpClient;
            this.isConnected = true;
            this.id = id;
            this.deviceName = deviceName;
            this.Conversations = new MultiThreadObservableCollection<Conversation>();
            this.Contacts = new MultiThreadObservableCollection<Contact>();

            // The decoder's event is routed into the same ProcessMessage path that the listen
            // thread uses.
            this.pDecoder = new ProtocolMessageDecoder();
            this.pDecoder.OnProtocolMessageDecoded += new ProtocolMessageDecoder.OnProtocolMessageDecoded_Delegate(pDecoder_OnProtocolMessageDecoded);

            // Handlers are attached before the listen thread starts, so an UnPeer in the very
            // first frame is still turned into OnDeviceUnpeer.
            this.OnIncomingMessage += new OnIncomingMessage_Delegate(BasicDevice_OnIncomingMessage);
            this.OnDeviceDisconnect += new OnDeviceDisconnect_Delegate(BasicDevice_OnDeviceDisconnect);

            tcpClient.SendBufferSize = Settings.SendBufferSize;
            tcpClient.ReceiveBufferSize = Settings.ReceiveBufferSize;
            tcpClient.NoDelay = Settings.NoDelay;

            System.Threading.Thread listenThread = new System.Threading.Thread(new System.Threading.ThreadStart(this.ListenThread));
            // As a background thread, it does not keep the process alive.
            listenThread.IsBackground = true;
            listenThread.Name = deviceName + " Listen Thread";
            listenThread.Start();
        }

        private void ListenThread()
        {
            NetworkStream nStream = tcpClient.GetStream();

            // Each pass reads one frame: a 4-byte big-endian length, then that many bytes. For
            // example, 00 00 00 05 gives msgLen 5, so five more bytes are read. The loop runs
            // until a read fails, the stream cannot be read, or the socket drops, and it always
            // ends in Disconnect.
            do
            {
                try
                {
                    if (nStream.CanRead)
                    {
                        byte[] lenBytes = GetBytesFromStream(4);

                        if (lenBytes != null)
                        {
                            // A negative length makes GetBytesFromStream return null, which ends
                            // the connection. A length of 0 yields an empty message.
                            int msgLen = BribeRen.ByteConverter.GetBigEndianInt32(lenBytes, 0);
                            byte[] messageBytes = GetBytesFromStream(msgLen);
                            if (messageBytes != null)
                            {
                                IncomingMessage iMessage = new IncomingMessage(messageBytes);
                                this.ProcessMessage(iMessage);
                            }
                            else
                            {
                                isConnected = false;
                            }
                        }
                        else
                        {
                            isConnected = false;
                        }
                    }
                    else
                    {
                        break;
                    }
                }
                catch (Exception)
                {
                    break;
                }
            }
            while (isConnected && tcpClient.Connected);
            this.Disconnect();
        }

        private byte[] GetBytesFromStream(int length)
        {
            // Negative lengths are rejected here so that they never reach the MemoryStream
            // constructor.
            if (length < 0)
            {
                return null;
            }

            NetworkStream nStream = tcpClient.GetStream();
            // The initial capacity is capped at the receive buffer size, so a large declared
            // length does not allocate its full size up front.
            System.IO.MemoryStream receivedBytes = new System.IO.MemoryStream(Math.Min(length, tcpClient.ReceiveBufferSize));

            int nextByte = 0;
            int count = 0;
            while (count < length)
            {
                try
                {
                    // Reads one byte at a time until exactly length bytes are collected. ReadByte
                    // returns -1 at end of stream, and that case, like any exception, returns null
                    // so the caller treats the connection as closed.
                    nextByte = nStream.ReadByte();
                    nStream.Flush();
                }
                catch (Exception)
                {
                    return null;
                }
                if (nextByte == -1)
                {
                    return null;
                }
                if (nextByte != -1)
                {
                    receivedBytes.WriteByte((byte)nextByte);
                    if (++count >= length)
                    {
                        break;
                    }
                }
            }
            return receivedBytes.ToArray();
        }

        private void pDecoder_OnProtocolMessageDecoded(ProtocolMessage pMessage)
        {
            // Wraps the decoded bytes in an IncomingMessage, the same way the listen loop does.
            IncomingMessage iMessage = new IncomingMessage(pMessage.Bytes);
            this.ProcessMessage(iMessage);
        }

    }
}
