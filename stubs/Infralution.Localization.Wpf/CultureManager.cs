// Stand-in for the outside Infralution.Localization.Wpf library, written from its callers (App,
// MainWindow): it holds the UI culture and tells when it changes.
using System;
using System.Globalization;
using System.Threading;

namespace Infralution.Localization.Wpf
{
    public static class CultureManager
    {
        /// <summary>
        /// Raised after UICulture is set to a different culture.
        /// </summary>
        public static event EventHandler UICultureChanged;

        /// <summary>
        /// The culture that resource lookups use. Setting it sets the calling (UI) thread's culture
        /// and that of threads started later.
        /// </summary>
        public static CultureInfo UICulture
        {
            get { return Thread.CurrentThread.CurrentUICulture; }
            set
            {
                if (value.Equals(Thread.CurrentThread.CurrentUICulture))
                    return;
                Thread.CurrentThread.CurrentUICulture = value;
                CultureInfo.DefaultThreadCurrentUICulture = value;
                if (UICultureChanged != null)
                    UICultureChanged(null, EventArgs.Empty);
            }
        }
    }
}
