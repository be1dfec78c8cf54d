// Stand-in for the outside WPFToolkit.Extended library, written from its callers
// (Microsoft.Shell.NativeMethods.MessageHandler names the type; ToastWindow.xaml.cs imports the
// namespace and uses nothing from it): the window messages.
namespace WPFToolKitExtended.Windows
{
    public enum WM
    {
    }
}
