using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using MelroLix;
using MelroLix.PhoneObjects.SMSMessages;
using System.ComponentModel;
using System.Threading;

namespace SMSFromPC_Server
{
	/// <summary>
	/// Interaction logic for ConversationWindow.xaml
	/// </summary>
	public partial class ConversationWindow : Window, INotifyPropertyChanged
	{
		private int conversationIndex;
		private Device.OnSmsSentStatus_Delegate smsSentStatusDelegate;
		private Device.OnNewSmsArrived_Delegate smsArrivedDelegate;
		private SynchronizationContext context;
		private Device subscribedDevice;
		private bool isSending;

		public Conversation Conversation
		{
			get
			{
				// Yields null when there is no device or list, or the stored index is out of
				// range.
				if (SelectedDevice != null &&
					SelectedDevice.Conversations != null &&
					SelectedDevice.Conversations.Count > conversationIndex &&
					conversationIndex > -1)
				{
					return SelectedDevice.Conversations[conversationIndex];
				}

				return null;
			}
		}

		/// <summary>
		/// Gets the App instance
		/// </summary>
		private App AppInstance
		{
			get
			{
				return App.GetInstance();
			}
		}
		private Device SelectedDevice
		{
			get
			{
				return AppInstance.SelectedDevice;
			}
		}


		public ConversationWindow(int conversationIndex)
		{
			this.InitializeComponent();

			// Captured here, so the window must be built on the UI thread for later posts to reach
			// it.
			context = SynchronizationContext.Current;
			this.conversationIndex = conversationIndex;

			this.Title = ConversationWindow_Res.Window_Title.Replace ("{0}", SelectedDevice.GetAddressDisplayName (Conversation.Participant));


			smsSentStatusDelegate = new Device.OnSmsSentStatus_Delegate(SelectedDevice_OnSmsSentStatus);
			smsArrivedDelegate = new Device.OnNewSmsArrived_Delegate(SelectedDevice_OnNewSmsArrived);
			// Kept, so the handlers leave this device even when another is selected meanwhile.
			subscribedDevice = SelectedDevice;
			subscribedDevice.OnSmsSentStatus += smsSentStatusDelegate;
			subscribedDevice.OnNewSmsArrived += smsArrivedDelegate;


			//Refresh conversation
			RefreshConversation (null);
		}

		/// <summary>
		/// Listens for new sms arrivals
		/// </summary>
		/// <param name="sender"></param>
		/// <param name="sms"></param>
		void SelectedDevice_OnNewSmsArrived(BasicDevice sender, SMSMessage sms)
		{
			// Posted for the same reason: the refresh touches bindings and the scroll viewer,
			// which belong to the UI thread.
			context.Post (RefreshConversation, null);
		}

		/// <summary>
		/// Refreshes the conversation
		/// </summary>
		/// <param name="nullable">nullable param so as to post on the thread</param>
		public void RefreshConversation (object nullable)
		{
			//Refresh conversation
			OnPropertyChangedNotify("Conversation");
            Utilities.GetDescendantByType(ConversationTextBox, typeof(ScrollViewer)).ScrollToBottom();
		}


		#region Window Event Handlers
		/// <summary>
		/// Detaches from the device so its events stop posting into this window once it is gone.
		/// </summary>
		private void Window_Unloaded(object sender, RoutedEventArgs e)
		{
			if (subscribedDevice != null)
			{
				if (smsSentStatusDelegate != null)
					subscribedDevice.OnSmsSentStatus -= smsSentStatusDelegate;

				if (smsArrivedDelegate != null)
					subscribedDevice.OnNewSmsArrived -= smsArrivedDelegate;
			}
		}
		#endregion

		/// <summary>
		/// Delegate that is called when the sms send status is delivered to the client PC
		/// </summary>
		/// <param name="sender"></param>
		/// <param name="isSuccessfullySent"></param>
		void SelectedDevice_OnSmsSentStatus(BasicDevice sender, bool isSuccessfullySent)
		{
			// Device callbacks may arrive off the UI thread, so the result is posted to the
			// window's context, boxed as the callback state.
			context.Post (new SendOrPostCallback(OnSmsSentStatus), isSuccessfullySent);
		}
		private void OnSmsSentStatus(object isSuccessfullySent)
		{
			// A status that answers another window's send is not this window's.
			if (!isSending)
				return;
			isSending = false;
			if ((bool)isSuccessfullySent)
			{
				ProgressBlocker.Hide();
				// The text is cleared only on success, so a retry can still resend it.
				MessageBodyTextBox.Clear();
				RefreshConversation(null);
			}
			else
			{
                // OK resends whatever the text box holds now, leaving the overlay shown; Cancel
                // only hides the overlay and keeps the unsent text.
                if (MessageBox.Show(ConversationWindow_Res.MessageBox_SmsSendFailed_Content, ConversationWindow_Res.MessageBox_SmsSendFailed_Title, MessageBoxButton.OKCancel) == MessageBoxResult.OK)
					SendMessage();
				else
					ProgressBlocker.Hide();
			}
		}


		private void MessageBodyTextBox_KeyDown(object sender, KeyEventArgs e)
		{
			// Empty text is never sent.
			if (MessageBodyTextBox.Text.Length > 0 && e.Key == Key.Return)
			{
				SendMessage();
			}
		}

		/// <summary>
		/// Sends a text message
		/// </summary>
		private void SendMessage()
		{
			isSending = true;
			SelectedDevice.SendSms(this.Conversation.Participant, this.MessageBodyTextBox.Text);
            ProgressBlocker.ProgressText = ConversationWindow_Res.ProgressBlocker_SendingMessage;
			ProgressBlocker.Show();
		}


		#region INotifyPropertyChanged Members
		public event PropertyChangedEventHandler PropertyChanged;
		private void OnPropertyChangedNotify(string propertyName)
		{
			if (PropertyChanged != null)
				PropertyChanged(this, new PropertyChangedEventArgs(propertyName));
		}
		#endregion
	}
}
