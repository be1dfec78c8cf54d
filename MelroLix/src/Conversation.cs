/*
 * Groups the SMS messages exchanged with one participant into an observable list and raises
 * property-change notifications for the derived last-message values whenever that list changes.
 * Each constructor stores the participant and a message collection, then calls Initialize to
 * subscribe to the collection's change event, so that additions, removals or replacements
 * re-announce LastMessage and LastMessageDate to listeners.
 */
using System;
using System.Collections.ObjectModel;
using System.ComponentModel;
using MelroLix.PhoneObjects.SMSMessages;

namespace MelroLix
{
    public class Conversation : INotifyPropertyChanged
    {
        private ObservableCollection<SMSMessage> messages;
        private String participant;
        private int participantId;
        public String Participant { get { return participant; } }
        public int ParticipantId { get { return participantId; } }
        public ObservableCollection<SMSMessage> Messages { get { return messages; } }
        /// <summary>
        /// Returns the element at the highest index rather than the one with the newest Date; an
        /// empty list gives null.
        /// </summary>
        public SMSMessage LastMessage { get
        {
            if (Messages.Count == 0)
                return null;
            else
                return Messages[Messages.Count - 1];
        } }
        /// <summary>
        /// With no messages this yields a DateTime of zero ticks, equal to DateTime.MinValue, so an
        /// empty conversation compares earlier than any dated one.
        /// </summary>
        public DateTime LastMessageDate { get
        {
            if (LastMessage != null)
                return LastMessage.Date;
            else
                return new DateTime(0);        
        } }

        private void Initialize()
        {
            Messages.CollectionChanged += new System.Collections.Specialized.NotifyCollectionChangedEventHandler(Messages_CollectionChanged);
        }

        /// <summary>
        /// The caller's collection is stored as given, so changes the caller later makes to it also
        /// raise notifications here.
        /// </summary>
        public Conversation(ObservableCollection<SMSMessage> messages, String participant, int participantId)
        {
            this.messages = messages;
            this.participant = participant;
            this.participantId = participantId;
            Initialize();
        }

        public Conversation(SMSMessage message, String participant, int participantId)
        {
            messages = new ObservableCollection<SMSMessage>();
            messages.Add(message);
            this.participant = participant;
            this.participantId = participantId;
            Initialize();
        }

        public Conversation(String participant, int participantId)
        {
            messages = new ObservableCollection<SMSMessage>();
            this.participant = participant;
            this.participantId = participantId;
            Initialize();
        }

        /// <summary>
        /// Reacts the same way to every change kind, including Reset, without reading e.
        /// </summary>
        void Messages_CollectionChanged(object sender, System.Collections.Specialized.NotifyCollectionChangedEventArgs e)
        {
            OnPropertyChanged("LastMessage");
            OnPropertyChanged("LastMessageDate");
        }
        public event PropertyChangedEventHandler PropertyChanged;
        private void OnPropertyChanged(string propertyName)
        {
            // Skips raising when no handler is attached, since invoking a null event would throw.
            if (PropertyChanged != null)
                PropertyChanged(this, new PropertyChangedEventArgs(propertyName));
        }
    }
}
