/*
 * A phone contact whose settable properties each raise OnPropertyChanged with their own name, so
 * bound views refresh when a value changes. Instances come from ContactInfo.GetContact, which
 * never supplies an email.
 */
using System.Linq;
using System.IO;

namespace MelroLix.PhoneObjects
{
    /// <summary>
    /// Represents a contact on the phone
    /// </summary>
    public class Contact : PhoneObject
    {
        /// <summary>
        /// May be null; ContactInfo builds it over the tail of the received message's byte array.
        /// </summary>
        MemoryStream thumbnail;
        /// <summary>
        /// The thumbnail of the contact
        /// </summary>
        public MemoryStream Thumbnail
        {
            get { return thumbnail; }
            set { thumbnail = value; OnPropertyChanged("Thumbnail"); }
        }

        /// <summary>
        /// Set by neither constructor and not read from any message; callers attach their own data
        /// here.
        /// </summary>
        object tag;
        /// <summary>
        /// Meta data for this app
        /// </summary>
        public object Tag
        {
            get { return tag; }
            set { tag = value; OnPropertyChanged("Tag"); }
        }

        string name;
        /// <summary>
        /// The name of the contact
        /// </summary>
        public string Name
        {
            get { return name; }
            set { name = value; OnPropertyChanged("Name"); }
        }

        string displayName;
        /// <summary>
        /// The display name of the contact
        /// </summary>
        public string DisplayName
        {
            get { return displayName; }
            set { displayName = value; OnPropertyChanged("DisplayName"); }
        }

        string email;
        /// <summary>
        /// Set from the constructor argument; ContactInfo always passes null.
        /// </summary>
        public string Email
        {
            get { return email; }
            set { email = value; OnPropertyChanged("Email"); }
        }

        string phoneNumber;
        /// <summary>
        /// The phone number it was synced from
        /// </summary>
        public string PhoneNumber
        {
            get { return phoneNumber; }
            set { phoneNumber = value; OnPropertyChanged("PhoneNumber"); }
        }

        public Contact(int id, string name, string displayName, string phoneNumber, string email)
            : base(id)
        {
            // Assigned through the properties, so each assignment raises a change notification
            // while the object is being built.
            this.Name = name;
            this.DisplayName = displayName;
            this.PhoneNumber = phoneNumber;
            this.Email = email;
        }

        public Contact(int id, string name, string displayName, string phoneNumber, string email, MemoryStream thumb)
            : base(id)
        {
            this.Name = name;
            this.DisplayName = displayName;
            this.PhoneNumber = phoneNumber;
            this.Email = email;
            // Unlike the other values, the thumbnail goes straight into the field, so this
            // constructor raises no Thumbnail notification.
            this.thumbnail = thumb;
        }
    }
}
