/*
 * Runs a single-instance WPF tray application that accepts phone devices over the network, pairs
 * with them, and shows their activity as toasts and main-window updates. Startup claims the
 * single-instance slot, applies the saved language, builds the tray menu, creates a DeviceManager,
 * subscribes to its events and starts it, then shows the main window unless "-tray" is passed.
 * Each device event handler posts its UI work to the SynchronizationContext captured at startup,
 * packing the device and its payload into a DeviceObject. The selected device is an index into the
 * manager's device list, published through property-change notifications. A culture change rebinds
 * lists and rebuilds the tray menu, and update checks run on their own thread.
 */
using System.Windows;
using Microsoft.Shell;
using System.Threading;
using System.Collections.Generic;
using MelroLix;
using MelroLix.SMSMessages;
using System.ComponentModel;
using WindowManagement;
using Infralution.Localization.Wpf;
using System.Windows.Media.Imaging;
using System.Globalization;
using StartupManagement;
using SMSFromPC_Server.Properties;
using System;
using SoftwareUpdating;


namespace SMSFromPC_Server
{
	/// <summary>
	/// Interaction logic for App.xaml
	/// </summary>
	public partial class App : Application, ISingleInstanceApp, INotifyPropertyChanged
	{
		#region Fields

        /// <summary>
        /// Key passed to SingleInstance.InitializeAsFirstInstance; a second launch using the same
        /// key fails that check and shuts itself down.
        /// </summary>
        private const string Unique = "Lanvitro_SMS_From_PC";

		/// <summary>
		/// Required for the SingleInstance interface
		/// </summary>
		private static App app;

        /// <summary>
        /// Request IDs of discovered devices the user dismissed; DeviceDiscovered skips these, so a
        /// dismissed pairing request is not offered again while the process runs. The list is not
        /// saved.
        /// </summary>
        private List<int> ignoredRequestsID;

		/// <summary>
		/// Menu order matters here because NotifyIcon_SendSmsMenuItem reads the item at index 1.
		/// </summary>
		public System.Windows.Forms.NotifyIcon NotifyIcon;

        public void SetSettingsLanguage()
        {
            // An empty saved language leaves the UI culture that AppStartup copied from the
            // thread's current culture.
            if (ApplicationSettings.Language.Length > 0)
                SetLanguage(ApplicationSettings.Language);
        }

        public void SetLanguage(string language)
        {
            // Enum.Parse throws if the saved string is not a LanguageEnum member name. A member
            // with no case below keeps the "en" default.
            LanguageEnum le = (LanguageEnum)Enum.Parse(typeof(LanguageEnum), language);
            String lang = "en";
            switch (le)
            {
                case LanguageEnum.English:
                    lang = "en";
                    break;
                case LanguageEnum.עברית:
                    lang = "he";
                    break;
            }
            // lang is already two lowercase letters, so ToLower and Substring leave it unchanged:
            // Hebrew gives "he", giving CultureInfo("he").
            CultureManager.UICulture = new CultureInfo(lang.ToLower().Substring(0, 2));
        }

		private MainWindow mainWindow;

		/// <summary>
		/// Index into DeviceManager.Devices; it starts at 0, so the first device in the list counts
		/// as selected.
		/// </summary>
		private int selectedDeviceIndex=0;

		public Device SelectedDevice
		{
			get
			{
                // Null before AppStartup creates the manager and while no device is listed, which
                // callers use to disable sending.
                if (DeviceManager == null || DeviceManager.Devices.Count == 0)
                    return null;
				// Precondition: selectedDeviceIndex must be below Devices.Count, as nothing here
				// clamps it.
				return DeviceManager.Devices[selectedDeviceIndex];
			}
		}

		public DeviceManager DeviceManager;

		/// <summary>
		/// Gets the SynchronizationContext of the UI thread.
		/// </summary>
		private SynchronizationContext context;
		#endregion Fields

		/// <summary>
		/// Returns null in a second instance that shut down at startup, and before AppStartup has
		/// run.
		/// </summary>
		public static App GetInstance()
		{
			return app;
		}

		#region Properties

        public int SelectedDeviceIndex
		{
			get
			{
				return selectedDeviceIndex;
			}
			set
			{
				// No range check; both notifications fire because SelectedDevice is derived from
				// this index.
				selectedDeviceIndex = value;
				this.OnPropertyChanged("SelectedDeviceIndex");
                this.OnPropertyChanged("SelectedDevice");
			}
		}

		public System.Windows.Forms.MenuItem NotifyIcon_SendSmsMenuItem
		{
			get
			{
				// Index 1 is the Send Message item, the second one added in CreateNotifyIconMenus;
				// reordering that menu changes what this returns.
				return NotifyIcon.ContextMenu.MenuItems[1];
			}
		}

        public FlowDirection FlowDirection
        {
            get
            {
                // Parsed from the localized resource string on every read, so the value follows
                // the current UI culture; CultureManager_UICultureChanged raises its change
                // notification.
                return (FlowDirection)Enum.Parse(typeof(FlowDirection), SMSFromPC_Server.Properties.Resources.FlowDirection);
            }
        }

		#endregion Properties

		#region Methods

        /// <summary>
        /// The one pairing toast that may be open; while it is non-null no further discovery toast
        /// is shown. It is cleared when the toast unloads.
        /// </summary>
        ToastWindow discoveredToast;

		/// <summary>
		/// Invoked on application startup
		/// </summary>
		private void AppStartup(object sender, System.Windows.StartupEventArgs args)
		{
			// Check SingleInstance:
			if (SingleInstance<App>.InitializeAsFirstInstance(Unique))
			{
                // Set only in the first instance; Application_Exit relies on it staying null in an
                // instance that shut down here.
                app = this;
                ignoredRequestsID = new List<int>();

				// Captured on the UI thread before the DeviceManager exists, because every device
				// handler posts its UI work through this context.
				this.context = SynchronizationContext.Current;


				// Initialize localization
				CultureManager.UICulture = System.Threading.Thread.CurrentThread.CurrentCulture;
				// LoadSettings may change the UI culture through SetLanguage.
				this.LoadSettings();
				// Subscribed only after LoadSettings, so a culture change made there cannot reach
				// the handler, which needs mainWindow and NotifyIcon that don't exist yet.
				CultureManager.UICultureChanged += new EventHandler(CultureManager_UICultureChanged);

                // Prepare directories for the application
                if (!System.IO.Directory.Exists(MelroLix.Settings.SettingsDirectory))
                    System.IO.Directory.CreateDirectory(MelroLix.Settings.SettingsDirectory);

                // Setup and display tray icon
                this.InitializeTrayIcon();

				// Set up the device manager
				this.DeviceManager = new DeviceManager(MelroLix.Settings.AuthenticationTableFile, 8632);
				// All handlers are attached before StartDiscovering and StartListening, so events
				// raised as soon as those start are not lost.
				this.DeviceManager.OnDeviceDiscovered += new DeviceManager.OnDeviceDiscovered_Delegate(DeviceManager_DeviceDiscovered);
				this.DeviceManager.OnDevicePeered += new DeviceManager.OnDevicePeered_Delegate(DeviceManager_DevicePeered);
                this.DeviceManager.OnDeviceUnPeered += new BasicDevice.OnDeviceUnPeer_Delegate(DeviceManager_OnDeviceUnPeered);
				this.DeviceManager.OnDeviceMessageArrived += new BasicDevice.OnIncomingMessage_Delegate(DeviceManager_DeviceMessageArrived);
				this.DeviceManager.OnDeviceDisconnect += new BasicDevice.OnDeviceDisconnect_Delegate(DeviceManager_DeviceDisconnected);
				this.DeviceManager.OnDeviceSynchronizeStart += new Device.OnSynchronizeStart_Delegate(DeviceManager_DeviceSynchronizeStart);
				this.DeviceManager.OnDeviceSynchronizeEnd += new Device.OnSynchronizeEnd_Delegate(DeviceManager_DeviceSynchronizeEnd);
                this.DeviceManager.OnDeviceIncomingCall += new Device.OnIncomingCall_Delegate(DeviceManager_OnDeviceIncomingCall);
                this.DeviceManager.OnDeviceSmsSentStatus += new Device.OnSmsSentStatus_Delegate(DeviceManager_OnDeviceSmsSentStatus);

				this.DeviceManager.StartDiscovering();
				this.DeviceManager.StartListening(8633);
				// Created even in tray mode, because the device handlers update this window
				// whether or not it is visible.
				this.mainWindow = new MainWindow();

                // Determine whether or not to show the main window
                bool shouldShowWindow = true;

                // Any argument equal to "-tray" hides the window: launching with {"-tray"} leaves
                // only the tray icon, and later arguments cannot undo it.
                foreach (string arg in args.Args)
                {
                    if (arg == "-tray")
                    {
                        shouldShowWindow = false;
                    }
                }

                // The update check after this block runs only when the CheckUpdatesOnLoad setting
                // is on, and passes false so an up-to-date result stays silent.
                if (shouldShowWindow)
                {
                    this.mainWindow.Show();
                }

                //Automatically Check for Updates
                if (SMSFromPC_Server.Properties.Settings.Default.CheckUpdatesOnLoad)
                    CheckForUpdatesAsync(false);
			}
			else
			{
				// Kill self
				this.Shutdown();
			}
		}

		private void Application_Exit(object sender, ExitEventArgs e)
		{
			// This handler also runs in the second instance that shut itself down, where app is
			// null and there is nothing to stop or save.
			if (App.app == null)
				return;
			this.DeviceManager.StopListening();
			this.DeviceManager.StopDiscovering();
            // FirstLoad is saved as false on every exit of the first instance.
            this.ApplicationSettings.FirstLoad = false;
            this.ApplicationSettings.Save();
            // Hiding the icon before exit removes it from the tray.
            NotifyIcon.Visible = false;
			SingleInstance<App>.Cleanup();
		}

		#region Settings
		private Properties.Settings ApplicationSettings //helper function to make our code less cluttered
		{
			get
			{
				return SMSFromPC_Server.Properties.Settings.Default;
			}
		}

		public void LoadSettings()
		{
			// Copies the MinDigits setting into the library's static settings before any
			// DeviceManager is created.
			MelroLix.Settings.MinimumDigits = ApplicationSettings.MinDigits;
            SetSettingsLanguage();
		}
		#endregion Settings

		#region Updates

        public void CheckForUpdatesAsync(bool showIfLatest)
        {
            // Runs the check on a new thread so the caller is not blocked; the bool is boxed
            // through ParameterizedThreadStart and unboxed by the overload below.
            Thread thread = new Thread(new ParameterizedThreadStart(CheckForUpdates));
            thread.Start(showIfLatest);
        }

        private void CheckForUpdates(object showIfLatest)
        {
            CheckForUpdates((bool)showIfLatest);
        }

        /// <summary>
        /// Any exception, network failures included, shows the failure dialog even when
        /// showIfLatest is false. With no update and showIfLatest false, nothing is shown at all.
        /// </summary>
        public void CheckForUpdates(bool showIfLatest)
        {
            try
            {
                UpdateChecker uc = new UpdateChecker(AppInfo.UpdateXml, AppInfo.VersionCode);
                if (uc.UpdateRequired)
                {
                    // {VersionTag} is replaced in both title and content; only OK opens the
                    // download link, through the shell.
                    if (MessageBox.Show(App_Res.CheckUpdates_UpdateFound_Content.Replace("{VersionTag}", uc.UpdateVersionName), App_Res.CheckUpdates_UpdateFound_Title.Replace("{VersionTag}", uc.UpdateVersionName), MessageBoxButton.OKCancel, MessageBoxImage.Asterisk) == MessageBoxResult.OK)
                    {
                        System.Diagnostics.Process.Start(uc.DownloadLink);
                    }
                }
                else
                {
                    if (showIfLatest)
                    {
                        MessageBox.Show(App_Res.CheckUpdates_Latest_Content, App_Res.CheckUpdates_Latest_Title, MessageBoxButton.OK, MessageBoxImage.Asterisk);
                    }
                }
            }
            catch (Exception)
            {
                MessageBox.Show(App_Res.CheckUpdates_Failed_Content, App_Res.CheckUpdates_Failed_Title, MessageBoxButton.OK, MessageBoxImage.Exclamation);
            }
        }
		#endregion Updates

		#region Tray Icon Management

		/// <summary>
		/// Initializes the tray icon.
		/// </summary>
		private void InitializeTrayIcon()
		{
			this.NotifyIcon = new System.Windows.Forms.NotifyIcon();
            // The icon is built from the resource icon's handle.
            this.NotifyIcon.Icon = System.Drawing.Icon.FromHandle(SMSFromPC_Server.Properties.Resources.SmsFromPC_TrayIcon.Handle);
			this.NotifyIcon.Text = "SMSFromPC";
			this.NotifyIcon.Visible = true;
			CreateNotifyIconMenus();
			this.NotifyIcon.MouseDoubleClick += new System.Windows.Forms.MouseEventHandler(NotifyIcon_MouseDoubleClick);
		}

		/// <summary>
		/// Creates the notify icon menus.
		/// </summary>
		private void CreateNotifyIconMenus()
		{
			// Create menu
			System.Windows.Forms.ContextMenu notifyIconContextMenu = new System.Windows.Forms.ContextMenu();
			// Resulting order: Open (0), Send Message (1), separator, Check Updates, Visit
			// Website, separator, About, separator, Exit. NotifyIcon_SendSmsMenuItem depends on
			// Send Message staying at index 1.
			notifyIconContextMenu.MenuItems.Add(App_Res.NotifyIcon_Open, this.NotifyIcon_MenuItemClick);
			notifyIconContextMenu.MenuItems.Add(App_Res.NotifyIcon_SendMessage, this.NotifyIcon_MenuItemClick);
			notifyIconContextMenu.MenuItems.Add("-");
            notifyIconContextMenu.MenuItems.Add(App_Res.NotifyIcon_CheckUpdates, this.NotifyIcon_MenuItemClick);
            notifyIconContextMenu.MenuItems.Add(App_Res.NotifyIcon_VisitWebsite, this.NotifyIcon_MenuItemClick);
            notifyIconContextMenu.MenuItems.Add("-");
			notifyIconContextMenu.MenuItems.Add(App_Res.NotifyIcon_About, this.NotifyIcon_MenuItemClick);
			notifyIconContextMenu.MenuItems.Add("-");
			notifyIconContextMenu.MenuItems.Add(App_Res.NotifyIcon_Exit, this.NotifyIcon_MenuItemClick);
			this.NotifyIcon.ContextMenu = notifyIconContextMenu;
            // Send Message is enabled only while a device is selected; during startup
            // DeviceManager is still null, so it starts disabled until a selected device is
            // peered.
            this.NotifyIcon_SendSmsMenuItem.Enabled = !(SelectedDevice == null);
		}

		/// <summary>
		/// Handles the Click event of the NotifyIcon menu items.
		/// </summary>
		/// <param name="sender">The source of the event.</param>
		/// <param name="args">The <see cref="System.EventArgs"/> instance containing the event data.</param>
		private void NotifyIcon_MenuItemClick(object sender, System.EventArgs args)
		{
			System.Windows.Forms.MenuItem item = sender as System.Windows.Forms.MenuItem;
			// Items are matched by their text against the current resource strings, so after a
			// language change the menu must be rebuilt or no branch would match. Separators have
			// no handler.
			if (item.Text == App_Res.NotifyIcon_Exit)
				Shutdown();
			else if (item.Text == App_Res.NotifyIcon_Open)
				BringMainWindow();
			else if (item.Text == App_Res.NotifyIcon_SendMessage)
			{
				this.mainWindow.OpenSendSmsWindow(null);
			}
            else if (item.Text == App_Res.NotifyIcon_VisitWebsite)
            {
                System.Diagnostics.Process.Start("http://www.smsvendor.example");
            }
            else if (item.Text == App_Res.NotifyIcon_CheckUpdates)
            {
                // Passes true so the user is told when the version is already the latest.
                CheckForUpdatesAsync(true);
            }
            else if (item.Text == App_Res.NotifyIcon_About)
            {
                ShowAbout();
            }
		}

		public void ShowAbout()
		{
			// A new About window is opened on each call.
			AboutWindow aboutWnd = new AboutWindow();
			aboutWnd.Show();
		}

		/// <summary>
		/// Handles the MouseDoubleClick event of the NotifyIcon control.
		/// </summary>
		/// <param name="sender">The source of the event.</param>
		/// <param name="e">The <see cref="System.Windows.Forms.MouseEventArgs"/> instance containing the event data.</param>
		private void NotifyIcon_MouseDoubleClick(object sender, System.Windows.Forms.MouseEventArgs e)
		{
			BringMainWindow();
		}

		/// <summary>
		/// Show makes the window visible if it was hidden; Restore then un-minimizes it before it
		/// is made the current window.
		/// </summary>
		private void BringMainWindow()
		{
			this.mainWindow.Show();
            var handle = new System.Windows.Interop.WindowInteropHelper(this.mainWindow).Handle;
            WindowManager.SetWindowState(handle, WindowAPI.WindowShowStyle.Restore);
            WindowManager.CurrentWindow = handle;
		}
		#endregion Tray Icon Management

		#region Language Management

		/// <summary>
		/// Handles the UICultureChanged event of the CultureManager control.
		/// </summary>
		/// <param name="sender">The source of the event.</param>
		/// <param name="e">The <see cref="System.EventArgs"/> instance containing the event data.</param>
		private void CultureManager_UICultureChanged(object sender, EventArgs e)
		{
			// Reset resource sensitive properties
			this.OnPropertyChanged("FlowDirection");
            // Setting ItemsSource to null and back makes both lists recreate their items, so
            // templates pick up the new culture's strings.
            System.Collections.IEnumerable itemsSource = this.mainWindow.ContactsListBox.ItemsSource;
            this.mainWindow.ContactsListBox.ItemsSource = null;
            this.mainWindow.ContactsListBox.ItemsSource = itemsSource;

            itemsSource = this.mainWindow.ConversationsListBox.ItemsSource;
            this.mainWindow.ConversationsListBox.ItemsSource = null;
            this.mainWindow.ConversationsListBox.ItemsSource = itemsSource;

            // Cleared because the status text is in the previous language.
            this.mainWindow.StatusTextBlock.Text = String.Empty;
			// Rebuilt so the menu texts match the new resources that NotifyIcon_MenuItemClick
			// compares against.
			this.CreateNotifyIconMenus();
		}
		#endregion Language Management

		#region MelroLix Event Handlers
		#region DeviceManager_DeviceIncomingCall
		private void DeviceManager_OnDeviceIncomingCall(BasicDevice sender, string callingNumber)
        {
            // Posts to the UI thread; the as-cast yields a null Device if the sender is not a
            // Device.
            this.context.Post(OnDeviceIncomingCall, new DeviceObject(sender as Device, callingNumber));
        }
        private void OnDeviceIncomingCall(object devObject)
        {
            DeviceObject o = (DeviceObject)devObject;
            Device dev = o.Device;

            var address = o.Parameter.ToString();

            var addressTitle = dev.GetAddressDisplayName(address);

            System.Windows.Media.Imaging.BitmapImage img = null;

            var contact = dev.FindContactByAddress(address);

            // The contact's Tag is used only when it is a BitmapImage; otherwise img stays null.
            if (contact != null)
                img = contact.Tag as System.Windows.Media.Imaging.BitmapImage;

            Converters.ContactThumbConverter converter = new Converters.ContactThumbConverter();
            // The thumbnail converter receives null when there is no usable contact image, and its
            // result becomes the toast image.
            img = converter.Convert(img, null, null, null) as BitmapImage;

            ToastWindow incomingCallToast = new ToastWindow(
                App_Res.Toast_IncomingCall_Title.Replace("{0}", addressTitle),
                App_Res.Toast_IncomingCall_Content.Replace("{0}", addressTitle),
                img,
                ToastWindow.ToastWindowStyle.Close);

            incomingCallToast.WaitForUserInput = false;
            // The toast is shown for the ToastDuration setting.
            incomingCallToast.Show(ApplicationSettings.ToastDuration);
        }
		#endregion DeviceManager_DeviceIncomingCall

		#region DeviceManager_DeviceSynchronizedEnd
		private void DeviceManager_DeviceSynchronizeEnd(BasicDevice sender)
		{
            // The sender is posted as is, so OnSynchronizeEnd can compare it by reference.
            this.context.Post(OnSynchronizeEnd, sender);
        }

        private void OnSynchronizeEnd(object dev)
        {
            // Reference comparison: only the end of the selected device's sync updates the main
            // window; other devices' syncs end silently.
            if (dev == (object)this.SelectedDevice)
            {
                this.mainWindow.ResortConversations();

                this.mainWindow.StatusProgressBar.Visibility = System.Windows.Visibility.Hidden;

                this.mainWindow.StatusTextBlock.Text = App_Res.MainWindow_Status_SuccesfullySync;

                mainWindow.HideAllProgressBlocker();

                // Each open conversation window reloads its conversation from the newly synced
                // data.
                foreach (ConversationWindow item in mainWindow.GetConversationWindows())
                {
                    item.RefreshConversation(null);
                }
            }
        }
		#endregion DeviceManager_DeviceSynchronizedEnd

		#region DeviceManager_DeviceSynchronizeStart
		private void DeviceManager_DeviceSynchronizeStart(BasicDevice sender, int phoneObjectsCount)
		{
            // The expected object count is stored on the device's Tag before posting;
            // OnSynchronizeStart reads the count from there.
            sender.Tag = phoneObjectsCount;
            this.context.Post(OnSynchronizeStart, new DeviceObject(sender as Device, phoneObjectsCount));
        }
        private void OnSynchronizeStart(object devObject)
        {
            DeviceObject o = (DeviceObject)devObject;
            Device dev = o.Device;
            
            // Display toast
            BitmapImage toastImage = new BitmapImage(new Uri("Resources/toast_sync.png", UriKind.Relative));
            ToastWindow syncToast = new ToastWindow(
                App_Res.Toast_Synchronize_Title,
                App_Res.Toast_Synchronize_Content.Replace("{0}", dev.DeviceName),
                toastImage,
                ToastWindow.ToastWindowStyle.Close);
            syncToast.WaitForUserInput = false;
            syncToast.Show(ApplicationSettings.ToastDuration);

            // Update progress bar
            TextProgressBar pb = this.mainWindow.StatusProgressBar;
            pb.Visibility = System.Windows.Visibility.Visible;
            pb.ProgressTextFormat = App_Res.MainWindow_Status_Progress_Synchronize;
            pb.Value = 0;
            int totalCount = 0;
            // If Tag does not hold an int, totalCount stays 0 and the bar's Maximum is left as it
            // was.
            if (dev.Tag.GetType() == typeof(int))
                totalCount = (int)dev.Tag;

            // Example: a sync of 120 objects sets Maximum to 120, and OnPhoneObjectReceived adds 1
            // to Value per object while the device is synchronizing.
            if (totalCount != 0)
                pb.Maximum = totalCount;

            this.mainWindow.ShowAllProgressBlocker(App_Res.MainWindow_ProgressBlocker_Synchronize);
        }
		#endregion DeviceManager_DeviceSynchronizeStart

		#region DeviceManager_DevicePeered
		private void DeviceManager_DevicePeered(Device device)
		{
            // Sync starts as soon as a device is peered; the status and toast are posted, while
            // the property change and menu state below run on the calling thread.
            device.Synchronize();
            this.context.Post(OnDevicePeered, device);
			// Only the device at the selected index enables Send Message; with the default index 0
			// that is the first device in the list.
			if (this.selectedDeviceIndex == DeviceManager.Devices.IndexOf(device))
			{
				this.OnPropertyChanged("SelectedDevice");
				this.NotifyIcon_SendSmsMenuItem.Enabled = true;
			}
		}
		#endregion DeviceManager_DevicePeered

        #region DeviceManager_OnDeviceUnPeered
        void DeviceManager_OnDeviceUnPeered(BasicDevice sender)
        {
        }
        #endregion

		#region DeviceManager_DeviceDisconnected
		private void DeviceManager_DeviceDisconnected(BasicDevice device)
		{
            context.Post(OnDeviceDisconnected, device);

			// Mirrors the peered case: losing the selected device disables Send Message.
			if (this.selectedDeviceIndex == DeviceManager.Devices.IndexOf((Device)device))
			{
				this.OnPropertyChanged("SelectedDevice");
				this.NotifyIcon_SendSmsMenuItem.Enabled = false;
			}
		}
        private void OnDeviceDisconnected(object dev)
        {
            Device device = (Device)dev;
            // Status text replaces {0} with the device name.
            this.UpdateStatusTextBlock(App_Res.MainWindow_Status_Disconnected.Replace("{0}", device.DeviceName));
            
            // Display toast
            BitmapImage toastImage = new BitmapImage(new Uri("Resources/toast_devicedisconnected.png", UriKind.Relative));
            ToastWindow disconnectedToast = new ToastWindow(
                App_Res.Toast_DeviceDisconnected_Title,
                App_Res.Toast_DeviceDisconnected_Content.Replace("{0}", device.DeviceName),
                toastImage,
                ToastWindow.ToastWindowStyle.Close);
            disconnectedToast.Show(ApplicationSettings.ToastDuration);

            // The progress bar is hidden since a disconnected device's sync cannot finish.
            mainWindow.StatusProgressBar.Visibility = System.Windows.Visibility.Hidden;
        }
		#endregion DeviceManager_DeviceDisconnected

		#region DeviceManager_DeviceMessageArrived
		private void DeviceManager_DeviceMessageArrived(BasicDevice device, MelroLix.ProtocolMessages.ProtocolMessage pMessage)
		{
			// Only PhoneObject messages are handled; every other type is ignored.
			switch (pMessage.Type)
			{
				case MelroLix.ProtocolMessages.MessageType.PhoneObject:
                    // The PhoneObjectMessage is built from the raw bytes before posting, so the UI
                    // thread receives the parsed object.
                    context.Post(OnPhoneObjectReceived, new DeviceObject(device as Device, new MelroLix.ProtocolMessages.IncomingMessages.PhoneObjectMessage(pMessage.Bytes)));
					break;
			}
		}
        private void OnPhoneObjectReceived(object devObject)
        {
            DeviceObject o = (DeviceObject)devObject;
            Device device = o.Device;

            // While synchronizing, every phone object only advances the progress bar; afterwards
            // only SMS message info describing a received message produces a toast.
            if (device.IsSynchronizing)
            {
                mainWindow.StatusProgressBar.Value++;
            }
            else
            {
                MelroLix.ProtocolMessages.IncomingMessages.PhoneObjectMessage pom = o.Parameter as MelroLix.ProtocolMessages.IncomingMessages.PhoneObjectMessage;

                if (pom != null && pom.PhoneObjectType == MelroLix.ProtocolMessages.PhoneObjectMessageType.SmsMessageInfo)
                {
                    MelroLix.ProtocolMessages.IncomingMessages.SmsMessageInfo incomingMessageInfo = new MelroLix.ProtocolMessages.IncomingMessages.SmsMessageInfo(pom.Bytes);
                    MelroLix.PhoneObjects.SMSMessages.SMSMessage smsMessage = incomingMessageInfo.GetSMSMessage();
                    if (smsMessage.Type == MelroLix.PhoneObjects.SMSMessages.SmsType.Received)
                    {
                        this.mainWindow.ResortConversations();

                        BitmapImage img = null;

                        var addressTitle = device.GetAddressDisplayName(smsMessage.Address);
                        var contact = device.FindContactByAddress(smsMessage.Address);

                        if (contact != null)
                            img = contact.Tag as BitmapImage;

                        Converters.ContactThumbConverter converter = new Converters.ContactThumbConverter();
                        img = (BitmapImage)converter.Convert(img, null, null, null);

                        ToastWindow newSmsToast = new ToastWindow(
                            App_Res.Toast_NewSms_Title.Replace("{0}", addressTitle),
                            App_Res.Toast_NewSms_Content.Replace("{0}", addressTitle),
                            img,
                            ToastWindow.ToastWindowStyle.OpenClose);

                        // The message is stored on the button's Tag so the click handler can find
                        // its conversation.
                        newSmsToast.Ok_Button.Click += new RoutedEventHandler(SmsArrivedToast_Ok_Button_Click);
                        newSmsToast.Ok_Button.Tag = smsMessage;

                        newSmsToast.Show(ApplicationSettings.ToastDuration);
                    }
                }
            }

        }
        #endregion DeviceManager_DeviceMessageArrived

        #region DeviceManager_DeviceSmsSentStatus
        void DeviceManager_OnDeviceSmsSentStatus(BasicDevice sender, bool isSuccessfullySent)
        {
            // Failed sends are not posted; a success only re-sorts the conversation list.
            if (isSuccessfullySent)
                context.Post(OnDeviceSmsSentStatus, new DeviceObject(sender as Device, isSuccessfullySent));
        }

        private void OnDeviceSmsSentStatus(object devObject)
        {
            this.mainWindow.ResortConversations();
        }

        private void SmsArrivedToast_Ok_Button_Click(object sender, RoutedEventArgs e)
        {
            ReceivedMessage message = (ReceivedMessage)((System.Windows.FrameworkElement)sender).Tag;
            // An open window for the sender's address is activated instead of opening a second
            // one.
            Window w = this.mainWindow.FindConversationWindow(message.Address);
            if (w != null)
            {
                var handle = new System.Windows.Interop.WindowInteropHelper(w).Handle;
                WindowManager.CurrentWindow = handle;
                return;
            }

            // The conversation is looked up on SelectedDevice, not on the device that received the
            // message.
            this.mainWindow.OpenConversationWindow(this.SelectedDevice.FindConversation(message.Address));
        }
		#endregion DeviceManager_DeviceSmsSentStatus

		#region OnDevicePeered
		private void OnDevicePeered(object device)
		{
            Device dev = device as Device;
			this.mainWindow.StatusTextBlock.Text = App_Res.MainWindow_Status_PeeredDevice.Replace("{0}", dev.DeviceName);

			// Display toast
            BitmapImage toastImage = new BitmapImage(new Uri("Resources/toast_deviceconnected.png", UriKind.Relative));
            ToastWindow connectedToast = new ToastWindow(
                App_Res.Toast_DevicePeered_Title.Replace("{0}", dev.DeviceName),
				App_Res.Toast_DevicePeered_Content.Replace("{0}",dev.DeviceName),
                toastImage,
                ToastWindow.ToastWindowStyle.Close);
            // Title and content both replace {0} with the device name.
            connectedToast.Show(SMSFromPC_Server.Properties.Settings.Default.ToastDuration);
		}
		#endregion OnDevicePeered

		/// <summary>
		/// Takes object so it can also serve as a SendOrPostCallback; the value must be a string.
		/// </summary>
		private void UpdateStatusTextBlock(object newText)
		{
			string updatedText = (string)newText;
			this.mainWindow.StatusTextBlock.Text = updatedText;
		}

		void DeviceManager_DeviceDiscovered(DiscoveredDevice discoveredDevice)
		{
            // This check avoids posting while a pairing toast is open; DeviceDiscovered checks
            // again on the UI thread, since the field may change before the posted call runs.
            if (this.discoveredToast == null)
                this.context.Post(DeviceDiscovered, discoveredDevice);
		}
        private void DeviceDiscovered(object device)
        {
            MelroLix.DiscoveredDevice dev = (MelroLix.DiscoveredDevice)device;
            if (this.discoveredToast == null && !ignoredRequestsID.Contains(dev.RequestID))
            {
                this.discoveredToast = new ToastWindow(
                    App_Res.Toast_DeviceDiscovered_Title,
                    App_Res.Toast_DeviceDiscovered_Content.Replace("{0}", dev.DeviceName),
                    ToastWindow.ToastWindowStyle.AcceptCancel);
                
                // Accept reads the DiscoveredDevice from this Tag, and Cancel reads the request
                // ID, so each handler needs no other state.
                this.discoveredToast.Ok_Button.Tag = device;
                this.discoveredToast.Close_Button.Tag = dev.RequestID; // Cancelled Request
                
                this.discoveredToast.Ok_Button.Click += new System.Windows.RoutedEventHandler(DiscoveredToast_Ok_Button_Click);
                this.discoveredToast.Close_Button.Click += new System.Windows.RoutedEventHandler(discoveredToast_Close_Button_Click);
                this.discoveredToast.Unloaded += new RoutedEventHandler(discoveredToast_Unloaded);
                this.discoveredToast.Show();
            }
        }

        void discoveredToast_Close_Button_Click(object sender, RoutedEventArgs e)
        {
            // Remembers the dismissed request ID so DeviceDiscovered ignores that request from now
            // on.
            this.ignoredRequestsID.Add((int)((System.Windows.Controls.Control)sender).Tag);
        }

        void discoveredToast_Unloaded(object sender, RoutedEventArgs e)
        {
            // Clearing the field when the toast unloads lets the next discovery show a new toast.
            this.discoveredToast = null;
        }

        void DiscoveredToast_Ok_Button_Click(object sender, RoutedEventArgs e)
        {
            // Hands the discovered device to the manager; a successful pairing then arrives
            // through DeviceManager_DevicePeered.
            this.DeviceManager.AcceptDiscoveredDevice((MelroLix.DiscoveredDevice)((System.Windows.FrameworkElement)sender).Tag);
        }

        /// <summary>
        /// Shows a peered toast without an image, using the untemplated title.
        /// </summary>
        private void DevicePeered(object device)
        {
            Device dev = (Device)device;
            ToastWindow connectedToast = new ToastWindow(
                App_Res.Toast_DevicePeered_Title,
                App_Res.Toast_DevicePeered_Content.Replace("{0}", dev.DeviceName));
            connectedToast.Show(ApplicationSettings.ToastDuration);
        }

        /// <summary>
        /// Requires a selected device. Returns true for a Lite device whether or not the user
        /// accepts, and false otherwise, so callers can tell that the feature is restricted.
        /// </summary>
        public bool PromptPurchase()
        {
            if (this.SelectedDevice.IsLite)
            {
                if (System.Windows.MessageBox.Show(App_Res.Dialog_PromptPurchase_Content, App_Res.Dialog_PromptPurchase_Title, System.Windows.MessageBoxButton.OKCancel, System.Windows.MessageBoxImage.Exclamation) == System.Windows.MessageBoxResult.OK)
                {
                    this.SelectedDevice.PromptPurchase();
                    System.Windows.MessageBox.Show(App_Res.Dialog_PromptPurchase_Accepted_Content, App_Res.Dialog_PromptPurchase_Accepted_Title, System.Windows.MessageBoxButton.OK, System.Windows.MessageBoxImage.Asterisk);
                }
                return true;
            }
            else
            {
                return false;
            }

        }

		#endregion MelroLix Event Handlers

		#endregion Methods

        /// <summary>
        /// Packs a device and one payload into the single object that SynchronizationContext.Post
        /// passes to its callback. Device is null when the sender is not a Device.
        /// </summary>
        private struct DeviceObject
        {
            public Device Device;
            public object Parameter;
            public DeviceObject(Device device, object param)
            {
                this.Device = device;
                this.Parameter = param;
            }
        }
        #region INotifyPropertyChanged Members

        public event PropertyChangedEventHandler PropertyChanged;

        /// <summary>
        /// Raises PropertyChanged only when there are subscribers.
        /// </summary>
        private void OnPropertyChanged(string propertyName)
        {
            if (this.PropertyChanged != null)
                this.PropertyChanged(this, new System.ComponentModel.PropertyChangedEventArgs(propertyName));
        }

        #endregion

        #region ISingleInstanceApp Members

        /// <summary>
        /// The command-line arguments of a second launch are ignored; it only brings the main
        /// window forward.
        /// </summary>
        public bool SignalExternalCommandLineArgs(IList<string> args)
        {
            BringMainWindow();
            return true;
        }

        #endregion
    }
}
