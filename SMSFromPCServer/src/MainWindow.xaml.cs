/*
 * Runs the main server window: it lists contacts and conversations for the phone selected in the
 * App, lets the user call, ring, synchronize and change settings, and opens per-conversation and
 * send-SMS windows. When the App reports a new SelectedDevice, the change is marshalled onto the
 * captured SynchronizationContext, and then either every tracked window is covered by a progress
 * blocker or the blockers are hidden and the device's contact list is watched. Child windows are
 * added to openedWindows through RegisterWindow and leave it when they unload. That list is the
 * shared state that the blocker, lookup and listing methods walk.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Threading;
using System.Windows;
using System.Windows.Automation;
using System.Windows.Automation.Peers;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Data;
using System.Windows.Documents;
using System.Windows.Input;
using System.Windows.Interop;
using System.Windows.Media.Imaging;
using System.ComponentModel;
using System.Collections.Specialized;

using System.Windows.Media.Animation;

using MelroLix;

using MelroLix.PhoneObjects;
using System.Windows.Threading;

using WindowManagement;


namespace SMSFromPC_Server {
	/// <summary>
	/// Interaction logic for MainWindow.xaml
	/// </summary>
	public partial class MainWindow : Window {
        public App AppInstance { get { return App.GetInstance(); } }
        /// <summary>
        /// Each access resolves the XAML resource again through FindResource, which throws if the
        /// key is missing, so these properties are usable only after InitializeComponent has loaded
        /// the resources.
        /// </summary>
        public CollectionViewSource ContactsDataView { get { return (CollectionViewSource)FindResource("contactsDataView"); } }
        public CollectionViewSource ConversationsDataView { get { return (CollectionViewSource)FindResource("conversationsDataView"); } }
        /// <summary>
        /// Always reads through the App, so it can return null until a phone is selected; callers
        /// below that use it unguarded assume a device exists.
        /// </summary>
        public Device SelectedDevice { get { return App.GetInstance().SelectedDevice; } }

        /// <summary>
        /// Limits the first-minimize balloon tip to once per MainWindow instance.
        /// </summary>
        private bool showedTrayIconBallon;

        /// <summary>
        /// Windows opened through RegisterWindow, kept until their Unloaded event fires.
        /// </summary>
        private List<Window> openedWindows;
        public List<Window> OpenedWindows { get { return openedWindows; } }

        /// <summary>
        /// Captured in the constructor so that device-change work later runs on the context that
        /// created the window.
        /// </summary>
        private SynchronizationContext context;




        public MainWindow() {

            this.InitializeComponent();


            openedWindows = new List<Window>();

            // Must run on the thread that builds the window, since SynchronizationContext.Current
            // belongs to the calling thread.
            context = SynchronizationContext.Current;

            // Called directly once to set the initial blocker state, because the PropertyChanged
            // subscription below only reacts to later changes.
            OnSelectedDeviceChanged(null);
            AppInstance.PropertyChanged += new PropertyChangedEventHandler(AppInstance_PropertyChanged);

        }

        #region Event handling

        void AppInstance_PropertyChanged(object sender, PropertyChangedEventArgs e) {
            // Only SelectedDevice changes matter here; they are posted rather than run inline, so
            // the UI work happens on the captured context instead of on the thread that raised the
            // event.
            if (e.PropertyName == "SelectedDevice") context.Post(OnSelectedDeviceChanged, null);
        }

        private void SendSmsMenuItem_Click(object sender, RoutedEventArgs e) {
            OpenSendSmsWindow(null);

        }

        private void FindContactTextBox_TextChanged(object sender, TextChangedEventArgs e) {
            // Re-runs ContactsCollectionViewSource_Filter over every contact with the new search
            // text.
            ContactsDataView.View.Refresh();
        }

        private void ConversationsListBox_MouseDoubleClick(object sender, MouseButtonEventArgs e) {
            if (e.ChangedButton == MouseButton.Left) ViewConversationButton_Click(this, new RoutedEventArgs());
        }

        private void ContactsCollectionViewSource_Filter(object sender, FilterEventArgs e) {

            // A contact passes when the lowercased search text appears in its display name, phone
            // number or email; null number or email is skipped, and empty text accepts every
            // contact.
            Contact c = e.Item as Contact;
            string input = FindContact_TextBox.Text.ToLower();
            e.Accepted = c.DisplayName.ToLower().Contains(input);
            if (c.PhoneNumber != null) e.Accepted = e.Accepted || c.PhoneNumber.ToLower().Contains(input);
            if (c.Email != null) e.Accepted = e.Accepted || c.Email.ToLower().Contains(input);
        }

        private void ViewConversationButton_Click(object sender, RoutedEventArgs e) {

            Conversation selectedConversation = ConversationsListBox.SelectedItem as Conversation;
            if (selectedConversation != null) {

                ConversationWindow openConversationWindow = FindConversationWindow(selectedConversation.Participant);
                // An existing window for the same participant is brought to the front by its
                // native handle instead of opening a second one.
                if (openConversationWindow != null) WindowManager.CurrentWindow = new WindowInteropHelper(openConversationWindow).Handle;
                else OpenConversationWindow(selectedConversation);

            }

        }

        private void SettingsMenuItem_Click(object sender, RoutedEventArgs e) {

            SettingsDialogWindow window = new SettingsDialogWindow();
            Properties.Settings appSettings = Properties.Settings.Default;

            #region Set window state

            // Picks the language entry: a saved Language string is parsed as a LanguageEnum value;
            // otherwise the first word of the UI culture's native name, such as "English" from
            // "English (United States)", is matched against the combo items, and index 0 is the
            // fallback when nothing matches or parsing throws.
            try {

                if (appSettings.Language != null && appSettings.Language.Length > 0) window.AppLanguageComboBox.SelectedItem = Enum.Parse(typeof(LanguageEnum), appSettings.Language);
                else {

                    string language = Infralution.Localization.Wpf.CultureManager.UICulture.NativeName.Split(' ')[0];
                    bool found = false;
                    foreach (var item in window.AppLanguageComboBox.Items) {
                        if (item.ToString() == language) {
                            found = true;
                            window.AppLanguageComboBox.SelectedItem = item;
                            break;
                        }
                    }
                    if (!found) window.AppLanguageComboBox.SelectedIndex = 0;

                }
            }
            catch (Exception) { window.AppLanguageComboBox.SelectedIndex = 0; }


            // Read once before the dialog opens so the result can be compared with the checkbox
            // afterwards.
            bool startupExists = StartupManagement.StartupManager.StartupApplicationExists("SMSFromPC", StartupManagement.StartupManager.RegistryPath.CurrentUser);
            window.LoadWithWindowsCheckBox.IsChecked = startupExists;
            // ToastDuration is stored in milliseconds but edited in whole seconds; integer
            // division turns 5000 into 5 and 5500 into 5 as well.
            window.ToastDurationIntegerUpDown.Value = appSettings.ToastDuration / 1000;
            window.MinimizeTrayCheckBox.IsChecked = appSettings.MinimizeToTray;
            window.MinDigitsIntegerUpDown.Value = appSettings.MinDigits;
            window.CheckUpdatesCheckBox.IsChecked = appSettings.CheckUpdatesOnLoad;

            #endregion

            if (window.ShowDialog() == true) {

                appSettings.Language = window.AppLanguageComboBox.SelectedItem.ToString();
                // A null up-down value makes the product null, so ?? keeps the old duration; a
                // value of 7 is saved as 7000.
                appSettings.ToastDuration = window.ToastDurationIntegerUpDown.Value * 1000 ?? appSettings.ToastDuration;
                bool? minimizeTrayProposal = window.MinimizeTrayCheckBox.IsChecked;
                if (minimizeTrayProposal != null) appSettings.MinimizeToTray = (bool)minimizeTrayProposal;
                int? minDigits = window.MinDigitsIntegerUpDown.Value;
                if (minDigits != null) appSettings.MinDigits = (int)minDigits;
                bool? checkForUpdates = window.CheckUpdatesCheckBox.IsChecked;
                if (checkForUpdates != null) appSettings.CheckUpdatesOnLoad = (bool)checkForUpdates;
                // The startup entry is touched only when the checkbox differs from the state read
                // earlier, and it launches the executing assembly with the -tray argument.
                if (window.LoadWithWindowsCheckBox.IsChecked == true && startupExists == false) StartupManagement.StartupManager.CreateUserStartupApplication("SMSFromPC", Assembly.GetExecutingAssembly().Location, "-tray");
                else if (window.LoadWithWindowsCheckBox.IsChecked == false && startupExists == true) StartupManagement.StartupManager.RemoveStartupApplication("SMSFromPC", StartupManagement.StartupManager.RegistryPath.CurrentUser);

                appSettings.Save();
                // Settings are saved first, then reloaded into the running App so the changes take
                // effect.
                App.GetInstance().LoadSettings();

            }
            else {
                //Load language back
                App.GetInstance().SetSettingsLanguage();
            }

        }

        private void RingMenuItem_Click(object sender, RoutedEventArgs e) {
            // The ring confirmation appears only when PromptPurchase returns false.
            if (!App.GetInstance().PromptPurchase()) {
                if (MessageBox.Show(MainWindow_Res.MessageBox_Ring_Content, MainWindow_Res.MessageBox_Ring_Title, MessageBoxButton.OKCancel) == MessageBoxResult.OK) SelectedDevice.Ring();
            }
        }

        private void CallTextBox_KeyDown(object sender, System.Windows.Input.KeyEventArgs e) {
            // Enter dials the typed number and starts the HideCallGrid storyboard; the text is
            // cleared only when that storyboard completes, in HideCallGridStoryboard_Completed.
            if (e.Key == Key.Return && !App.GetInstance().PromptPurchase()) {
                SelectedDevice.Call(CallTextBox.Text);
                Storyboard storyboard = FindResource("HideCallGrid") as Storyboard;
                storyboard.Begin();
            }
        }

        private void HideCallGridStoryboard_Completed(object sender, EventArgs e) {
            CallTextBox.Clear();
        }

        private void CallContactsMenuItem_Click(object sender, RoutedEventArgs e) {

            // Calling requires both that PromptPurchase returns false and that a contact is
            // selected.
            if (!App.GetInstance().PromptPurchase() && ContactsListBox.SelectedItem != null) {
                Contact selectedContact = ContactsListBox.SelectedItem as Contact;
                SelectedDevice.Call(selectedContact.PhoneNumber);
            }
        }

        private void SynchronizeMenuItem_Click(object sender, RoutedEventArgs e) {
            SelectedDevice.Synchronize();
        }

        private void SendMessageContactsMenuItem_Click(object sender, RoutedEventArgs e) {
            Contact selectedContact = (Contact)ContactsListBox.SelectedItem;
            if (selectedContact != null) {
                // Reuses an existing conversation with the contact's number when SelectedDevice
                // finds one; otherwise a new message window opens addressed by display name.
                Conversation conv = SelectedDevice.FindConversation(selectedContact.PhoneNumber);
                if (conv != null) OpenConversationWindow(conv);
                else OpenSendSmsWindow(selectedContact.DisplayName);
            }
        }

        private void ContactsListBox_MouseDoubleClick(object sender, MouseButtonEventArgs e) {
            if (e.ChangedButton == MouseButton.Left) SendMessageContactsMenuItem_Click(this, new RoutedEventArgs());
        }

        private void MinimizeMainMenuItem_Click(object sender, RoutedEventArgs e) {
            // Triggers Window_StateChanged, which hides the window to the tray when MinimizeToTray
            // is enabled.
            WindowState = WindowState.Minimized;
        }

        private void CloseMainMenuItem_Click(object sender, RoutedEventArgs e) {
            Application.Current.Shutdown();
        }
        private void Window_Closing(object sender, CancelEventArgs e) {
            if (!Properties.Settings.Default.MinimizeToTray) {
                e.Cancel = true;
                MinimizeToTray();
            }
        }

        #endregion

        #region UI Processing

        private void Window_StateChanged(object sender, EventArgs e) {
            // Minimizing sends the window to the tray only when the MinimizeToTray setting is on;
            // otherwise it stays an ordinary minimized window.
            if (WindowState == WindowState.Minimized && Properties.Settings.Default.MinimizeToTray) MinimizeToTray();
        }

        private void MinimizeToTray() {
            // Hide removes the window from the taskbar, so the tray icon is made visible to give
            // the user a way back.
            Hide();
            AppInstance.NotifyIcon.Visible = true;

            // The 3500 ms tip shows only while the FirstLoad setting is true and only on the first
            // minimize of this window.
            if (Properties.Settings.Default.FirstLoad && !showedTrayIconBallon) {
                showedTrayIconBallon = true;
                App.GetInstance().NotifyIcon.ShowBalloonTip(3500, MainWindow_Res.NotifyIcon_FirstMinimize_Title, MainWindow_Res.NotifyIcon_FirstMinimize_Content, System.Windows.Forms.ToolTipIcon.Info);
            }
        }

        void Contacts_CollectionChanged(object sender, NotifyCollectionChangedEventArgs e) {

            // Removals and resets carry no NewItems, so only additions are handled.
            if (e.NewItems == null) return;

            foreach (Contact c in e.NewItems) {
                // Subscribing to each new contact lets later Thumbnail changes rebuild the image
                // through contact_PropertyChanged.
                c.PropertyChanged += new PropertyChangedEventHandler(contact_PropertyChanged);
                UpdateContactThumbnail(c);
            }
        }

        private void ContactsListBox_ScrollChanged(object sender, ScrollChangedEventArgs e) {
        }

        void contact_PropertyChanged(object sender, PropertyChangedEventArgs e) {

            if (e.PropertyName == "Thumbnail") UpdateContactThumbnail(sender as Contact);
        }

        private void UpdateContactThumbnail(Contact c) {

            // Builds a BitmapImage from the contact's Thumbnail stream; OnLoad reads the whole
            // stream during EndInit, and Freeze makes the bitmap immutable and usable across
            // threads. Any decoding error is swallowed, which leaves the previous Tag in place.
            if (c.Thumbnail != null) {
                try {
                    BitmapImage bmp = new BitmapImage();
                    bmp.BeginInit();
                    bmp.StreamSource = c.Thumbnail;
                    bmp.CacheOption = BitmapCacheOption.OnLoad;
                    bmp.EndInit();
                    bmp.Freeze();
                    c.Tag = bmp;
                }
                catch (Exception) { }
            }
        }
        #endregion

        private void OnSelectedDeviceChanged(object nullable) {

            // With no device, every tracked window is blocked with the no-phone message; with one,
            // the blockers are lifted and the device's contact list is watched.
            if (AppInstance.SelectedDevice == null) ShowAllProgressBlocker(MainWindow_Res.ProgressBlocker_NoPhonePeered);
            else {
                HideAllProgressBlocker();
                // Removed first, so a device selected again keeps a single subscription.
                SelectedDevice.Contacts.CollectionChanged -= new NotifyCollectionChangedEventHandler(Contacts_CollectionChanged);
                SelectedDevice.Contacts.CollectionChanged += new NotifyCollectionChangedEventHandler(Contacts_CollectionChanged);
            }
        }

        /// <summary>
        /// Shows the given text on this window's blocker and on each tracked ConversationWindow and
        /// SendSMSWindow; types are compared exactly, so other window types are left alone, and
        /// conversation windows also get RefreshConversation(null).
        /// </summary>
        public void ShowAllProgressBlocker(string text) {

            ProgressBlocker.ProgressText = text;
            ProgressBlocker.Show();

            foreach (Window w in openedWindows) {

                ProgressGrid progress = null;
                if (w.GetType() == typeof(ConversationWindow)) {
                    ConversationWindow conv = (ConversationWindow)w;
                    progress = conv.ProgressBlocker;
                    conv.RefreshConversation(null);
                }
                else if (w.GetType() == typeof(SendSMSWindow)) {
                    progress = ((SendSMSWindow)w).ProgressBlocker;

                }
                if (progress != null) {
                    progress.ProgressText = text;
                    progress.Show();
                }

            }
        }

        public void HideAllProgressBlocker() {

            // Mirrors ShowAllProgressBlocker: the same exact-type checks pick which tracked
            // windows have a blocker to hide.
            ProgressBlocker.Hide();

            foreach (Window w in openedWindows) {

                ProgressGrid progress = null;
                if (w.GetType() == typeof(ConversationWindow)) progress = ((ConversationWindow)w).ProgressBlocker;
                else if (w.GetType() == typeof(SendSMSWindow)) progress = ((SendSMSWindow)w).ProgressBlocker;

                if (progress != null) progress.Hide();
            }
        }

        public void OpenConversationWindow(Conversation conv) {

            // The window receives the conversation's position in SelectedDevice.Conversations, not
            // the object itself, and is registered before it is shown.
            ConversationWindow win = new ConversationWindow(SelectedDevice.Conversations.IndexOf(conv));
            RegisterWindow(win);

            win.Show();

        }

        public ConversationWindow FindConversationWindow(string address) {

            foreach (Window w in OpenedWindows) {


                if (w.GetType() == typeof(ConversationWindow)) {
                    ConversationWindow conv = (ConversationWindow)w;
                    // Participants match through Utilities.ComparePhoneNumbers using the MinDigits
                    // setting, so differently formatted numbers can still find the same window;
                    // the first match wins.
                    if (Utilities.ComparePhoneNumbers(conv.Conversation.Participant, address, Properties.Settings.Default.MinDigits)) return conv;

                }
            }

            return null;
        }

        /// <summary>
        /// Returns a new list, so callers can modify it without changing openedWindows.
        /// </summary>
        public List<ConversationWindow> GetConversationWindows() {

            List<ConversationWindow> toReturn = new List<ConversationWindow>();
            foreach (Window w in openedWindows) {
                if (w.GetType() == typeof(ConversationWindow)) toReturn.Add((ConversationWindow)w);
            }

            return toReturn;
        }

        public void ResortConversations() {

            // Clearing first leaves a single sort, newest LastMessageDate first.
            ConversationsDataView.SortDescriptions.Clear();
            ConversationsDataView.SortDescriptions.Add(new SortDescription("LastMessageDate", ListSortDirection.Descending));
        }

        public void OpenSendSmsWindow(string address) {

            // Lite devices cannot open the send window; if the user confirms the warning instead,
            // the device is asked to prompt for purchase and a confirmation follows.
            if (!SelectedDevice.IsLite) {

                SendSMSWindow win = new SendSMSWindow(address);
                RegisterWindow(win);
                win.Show();

            }
            else if (MessageBox.Show(App_Res.Dialog_SendSms_Purchase_Content, App_Res.Dialog_SendSms_Purchase_Title, MessageBoxButton.OKCancel, MessageBoxImage.Warning) == MessageBoxResult.OK) {
                SelectedDevice.PromptPurchase();
                MessageBox.Show(App_Res.Dialog_PromptPurchase_Accepted_Content, App_Res.Dialog_PromptPurchase_Accepted_Title, MessageBoxButton.OK, MessageBoxImage.Information);
            }


        }

        public void RegisterWindow(Window window) {
            openedWindows.Add(window);
            // The Unloaded handler removes the window from the list again.
            window.Unloaded += new RoutedEventHandler(window_Unloaded);
        }

        void window_Unloaded(object sender, RoutedEventArgs e) {
            openedWindows.Remove(sender as Window);
        }


    }
}
