/*
 * Wraps one connected phone. Its public methods turn user actions into outgoing protocol messages
 * through SendMessage. A handler registered in the constructor reads each incoming message,
 * updates the inherited Conversations and Contacts lists and raises the events. A synchronization
 * is bracketed by start and end messages, and the phone-object messages between them rebuild the
 * lists. Sent texts wait in a queue shared with the listen side until the phone reports their
 * status, which then files them into a conversation.
 */
using System;
using System.Collections.Generic;
using System.Net.Sockets;
using MelroLix.PhoneObjects;
using MelroLix.ProtocolMessages;
using MelroLix.ProtocolMessages.IncomingMessages;
using MelroLix.ProtocolMessages.OutgoingMessages;
using MelroLix.PhoneObjects.SMSMessages;
using MelroLix.SMSMessages;
namespace MelroLix
{
    public class Device : BasicDevice
    {
        /// <summary>
        /// sender is this device; phoneObjectsCount is read from the SynchronizeStart message as
        /// the phone sent it.
        /// </summary>
        public delegate void OnSynchronizeStart_Delegate(BasicDevice sender, int phoneObjectsCount);
        public delegate void OnSynchronizeEnd_Delegate(BasicDevice sender);
        public delegate void OnNewSmsArrived_Delegate(BasicDevice sender, SMSMessage sms);
        public delegate void OnSmsSentStatus_Delegate(BasicDevice sender, bool isSuccessfullySent);
        public delegate void OnIncomingCall_Delegate(BasicDevice sender, string callingNumber);        

        public event OnSynchronizeStart_Delegate OnSynchronizeStart;
        public event OnSynchronizeEnd_Delegate OnSynchronizeEnd;
        public event OnNewSmsArrived_Delegate OnNewSmsArrived;        
        public event OnSmsSentStatus_Delegate OnSmsSentStatus;
        public event OnIncomingCall_Delegate OnIncomingCall;
        
        /// <summary>
        /// True from a SynchronizeStart until the next SynchronizeEnd; while it is set, arriving
        /// texts count as replayed history and raise no OnNewSmsArrived.
        /// </summary>
        private bool isSynchronizing;
        /// <summary>
        /// Sends still waiting for a status from the phone, oldest first.
        /// </summary>
        private List<SentMesssage> sentMessages;
        private bool isLite;

        public Device(TcpClient tcpClient, string deviceName, byte id, bool isLite)
            : base(tcpClient, deviceName, id)
        {
            sentMessages = new List<SentMesssage>();
            // Every incoming message reaches Device_OnIncomingMessage through this subscription;
            // without it the lists would never update and no event would fire.
            this.OnIncomingMessage += new OnIncomingMessage_Delegate(Device_OnIncomingMessage);
            this.isLite = isLite;
        }

        public bool IsSynchronizing
        {
            get { return isSynchronizing; }
        }

        public bool IsLite
        {
            get { return isLite; }
        }

        public override void Synchronize()
        {
            SendMessage(new Synchronize());
        }

        public override void Call(string address)
        {
            // A null address sends nothing and reports nothing back.
            if (address != null)
            {
                SendMessage(new Call(address));
            }
        }

        public override void SendSms(string address, string content)
        {
            // Queued before sending so the later SmsSentStatus reply can find it; -1 is the id
            // used for a message the phone has not yet assigned one.
            // Locked, as the listen thread takes the queued sends off it.
            lock (sentMessages) sentMessages.Add(new SentMesssage(-1, address, content, DateTime.Now, 0));
            // Line breaks are dropped only from the text sent to the phone, while the queued copy
            // keeps the original content; for example "hi", a NewLine and "there" go out as
            // "hithere".
            string body = content.Replace(Environment.NewLine, "");

            // 0 is sent as the person id when no contact matches the address.
            int personId = 0;
            Contact c = FindContactByAddress(address);
            if (c != null)
                personId = c.ID;

            SendMessage(new SendSms(address, body, personId));
        }

        public override void Ring()
        {
            SendMessage(new OutgoingMessage(MessageType.Ring));
        }

        public void SendContactThumbnailRequest(Contact c)
        {
            // The phone's answer arrives later as a ContactThumbnail message, handled below.
            this.SendMessage(new ContactThumbnailRequest(c.ID));
        }

        private void Device_OnIncomingMessage(BasicDevice sender, IncomingMessage iMessage)
        {
            // Any exception while parsing a message, or thrown inside an event handler, is caught
            // and discarded, so that message is simply dropped.
            try
            {
                switch (iMessage.Type)
                {
                    case MessageType.SynchronizeStart:
                        SynchronizeStart synchStart = new SynchronizeStart(iMessage.Bytes);
                        // Both lists are emptied first because the phone objects that follow
                        // rebuild them from scratch.
                        this.Conversations.Clear();
                        this.Contacts.Clear();
                        this.isSynchronizing = true;
                        // Lets anything bound to IsSynchronizing refresh; the same happens at the
                        // end of the run.
                        this.OnPropertyChanged("IsSynchronizing");
                        if (OnSynchronizeStart != null)
                        {
                            OnSynchronizeStart(this, synchStart.PhoneObjectsCount);
                        }
                        break;
                    case MessageType.SynchronizeEnd:
                        this.isSynchronizing = false;
                        this.OnPropertyChanged("IsSynchronizing");
                        if (OnSynchronizeEnd != null)
                        {
                            OnSynchronizeEnd(this);
                        }
                        break;
                    case MessageType.SmsSentStatus:
                        SmsSentStatus sentMsgStat = new SmsSentStatus(iMessage.Bytes);

                        // A status that arrives while no send is queued is ignored.
                        if (sentMessages.Count > 0)
                        {
                            // Statuses carry no id; the phone answers the sends in the order they
                            // came, so a status is matched to the oldest queued send.
                            SentMesssage s;
                            lock (sentMessages) s = this.sentMessages[0];
                            // Only a successful send is filed, into the conversation for its
                            // address or a new one built with the queued person id; a failed send
                            // is just reported.
                            if (sentMsgStat.IsSuccessfullySent)
                            {
                                Conversation c = this.FindConversation(s.Address);
                                if (c != null)
                                {
                                    c.Messages.Add(s);
                                }
                                else
                                {
                                    c = new Conversation(s.Address, s.PersonId);
                                    c.Messages.Add(s);
                                    this.Conversations.Add(c);
                                }
                            }

                            // The event fires for both outcomes, after any conversation update,
                            // and the send leaves the queue only afterwards.
                            if (OnSmsSentStatus != null)
                            {
                                OnSmsSentStatus(this, sentMsgStat.IsSuccessfullySent);
                            }

                            lock (sentMessages) sentMessages.Remove(s);
                        }
                        break;            
                    case MessageType.IncomingCall:
                        if (OnIncomingCall != null) OnIncomingCall(this, new IncomingCall(iMessage.Bytes).CallingNumber);
                        break;
                    case MessageType.ContactThumbnail:
                        ContactThumbnail ctb = new ContactThumbnail(iMessage.Bytes);
                        Contact c2 = this.FindContactById(ctb.ContactId);
                        // Thumbnails for unknown contact ids are dropped.
                        if (c2 != null)
                        {
                            c2.Thumbnail = ctb.GetThumbnail();
                        }
                        break;
                    case MessageType.PhoneObject:
                        PhoneObjectMessage phoneObject = new PhoneObjectMessage(iMessage.Bytes);
                        switch (phoneObject.PhoneObjectType)
                        {
                            case PhoneObjectMessageType.SmsMessageInfo:
                                SmsMessageInfo smsMessage = new SmsMessageInfo(phoneObject.Bytes);

                                SMSMessage s = smsMessage.GetSMSMessage();

                                // The address is reduced with Utilities.GetPhoneNumberOnly, as
                                // contact numbers are below, so later lookups compare numbers in
                                // one form.
                                s.Address = Utilities.GetPhoneNumberOnly(s.Address);

                                Conversation c = null;

                                // Lookup runs by person id when it is positive, then by address,
                                // and otherwise a new conversation is made, so texts from two
                                // addresses with the same person id share one conversation.
                                if (s.PersonId > 0)
                                {
                                    c = this.FindConversationByPersonId(s.PersonId);
                                }

                                if (c == null)
                                {
                                    c = this.FindConversation(s.Address);
                                }

                                if (c == null)
                                {
                                    c = new Conversation(s.Address, s.PersonId);
                                    this.Conversations.Add(c);
                                }

                                c.Messages.Add(s);
                                // Suppressed during synchronization, so replayed history is not
                                // reported as new.
                                if (!this.IsSynchronizing && this.OnNewSmsArrived != null) this.OnNewSmsArrived(this, s);

                                break;
                            case PhoneObjectMessageType.ContactInfo:
                                ContactInfo contactInfo = new ContactInfo(phoneObject.Bytes);

                                Contact contact = contactInfo.GetContact();
                                contact.PhoneNumber = Utilities.GetPhoneNumberOnly(contact.PhoneNumber);
                                // A contact with the same id is replaced by the new one, which
                                // moves it to the end of the list.
                                Contact alreadyExists = this.FindContactById(contact.ID);
                                if (alreadyExists != null)
                                {
                                    this.Contacts.Remove(alreadyExists);
                                    this.Contacts.Add(contact);
                                }
                                else
                                {
                                    this.Contacts.Add(contact);
                                }

                                break;
                        }
                        break;
                    // Hangout is received but needs no action here.
                    case MessageType.Hangout:
                        break;
                }
            }
            catch (Exception) { }
        }

        public void PromptPurchase()
        {
            SendMessage(new PromptPurchase());
        }
    }
}
