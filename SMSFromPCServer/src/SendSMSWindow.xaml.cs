using System.Threading;
using System.Windows;
using MelroLix;

namespace SMSFromPC_Server
{
    /// <summary>
    /// Interaction logic for SendSMSWindow.xaml: a new message to the address it was given, or to
    /// the one the user types.
    /// </summary>
    public partial class SendSMSWindow : Window
    {
        private Device.OnSmsSentStatus_Delegate smsSentStatusDelegate;
        private SynchronizationContext context;
        private bool isSending;
        private Device subscribedDevice;

        private Device SelectedDevice
        {
            get
            {
                return App.GetInstance().SelectedDevice;
            }
        }

        public SendSMSWindow(string address)
        {
            this.InitializeComponent();

            context = SynchronizationContext.Current;
            RecipientTextBox.Text = address;

            smsSentStatusDelegate = new Device.OnSmsSentStatus_Delegate(SelectedDevice_OnSmsSentStatus);
            // Kept, so the handler leaves this device even when another is selected meanwhile.
            subscribedDevice = SelectedDevice;
            subscribedDevice.OnSmsSentStatus += smsSentStatusDelegate;
        }

        private void Send_Button_Click(object sender, RoutedEventArgs e)
        {
            // Nothing is sent while the recipient or the message is empty.
            if (RecipientTextBox.Text.Length > 0 && MessageBodyTextBox.Text.Length > 0)
            {
                SendMessage();
            }
        }

        private void SendMessage()
        {
            // A contact's display name in the recipient field is turned back into its number.
            isSending = true;
            SelectedDevice.SendSms(SelectedDevice.GetDisplayNamesAddress(RecipientTextBox.Text), MessageBodyTextBox.Text);
            ProgressBlocker.ProgressText = ConversationWindow_Res.ProgressBlocker_SendingMessage;
            ProgressBlocker.Show();
        }

        void SelectedDevice_OnSmsSentStatus(BasicDevice sender, bool isSuccessfullySent)
        {
            context.Post(new SendOrPostCallback(OnSmsSentStatus), isSuccessfullySent);
        }

        private void OnSmsSentStatus(object isSuccessfullySent)
        {
            // A status that answers another window's send is not this window's.
            if (!isSending)
                return;
            isSending = false;
            if ((bool)isSuccessfullySent)
                Close();
            else if (MessageBox.Show(ConversationWindow_Res.MessageBox_SmsSendFailed_Content, ConversationWindow_Res.MessageBox_SmsSendFailed_Title, MessageBoxButton.OKCancel) == MessageBoxResult.OK)
                SendMessage();
            else
                ProgressBlocker.Hide();
        }

        /// <summary>
        /// Detaches from the device so its events stop posting into this window once it is gone.
        /// </summary>
        private void Window_Unloaded(object sender, RoutedEventArgs e)
        {
            if (subscribedDevice != null)
                subscribedDevice.OnSmsSentStatus -= smsSentStatusDelegate;
        }
    }
}
