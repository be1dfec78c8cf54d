/*
 * Provides the base for phone items such as contacts: an id fixed at construction, and
 * property-change notification raised through OnPropertyChanged.
 */
namespace MelroLix.PhoneObjects
{
    public abstract class PhoneObject : Cloneable, System.ComponentModel.INotifyPropertyChanged
    {
        /// <summary>
        /// It has no setter, so it cannot change after construction.
        /// </summary>
        private int id;
        public int ID
        {
            get { return this.id; }
        }

        public PhoneObject(int id)
        {
            this.id = id;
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
    }
}
