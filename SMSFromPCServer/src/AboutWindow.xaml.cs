using System.Windows;

namespace SMSFromPC_Server
{
    /// <summary>
    /// Interaction logic for AboutWindow.xaml: the app's name and version.
    /// </summary>
    public partial class AboutWindow : Window
    {
        public AboutWindow()
        {
            this.InitializeComponent();
        }
    }
}
