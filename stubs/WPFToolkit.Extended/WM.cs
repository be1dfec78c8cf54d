// Stand-in for the outside WPFToolkit.Extended library, written from its one caller
// (Microsoft.Shell.NativeMethods.MessageHandler, which names the type only): the window messages.
namespace WPFToolKitExtended.Windows
{
    public enum WM
    {
    }
}
