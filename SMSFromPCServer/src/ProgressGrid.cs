using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;

namespace SMSFromPC_Server
{
    /// <summary>
    /// An overlay that covers the controls beneath it with its text and a running bar and takes
    /// their clicks while shown. It stays hidden until Show.
    /// </summary>
    public class ProgressGrid : Grid
    {
        private TextBlock progressTextBlock;

        public ProgressGrid()
        {
            Visibility = Visibility.Collapsed;
            Background = new SolidColorBrush(Color.FromArgb(0xCC, 0xFF, 0xFF, 0xFF));
            StackPanel panel = new StackPanel();
            panel.HorizontalAlignment = HorizontalAlignment.Center;
            panel.VerticalAlignment = VerticalAlignment.Center;
            progressTextBlock = new TextBlock();
            progressTextBlock.TextWrapping = TextWrapping.Wrap;
            progressTextBlock.Margin = new Thickness(4);
            panel.Children.Add(progressTextBlock);
            ProgressBar bar = new ProgressBar();
            bar.IsIndeterminate = true;
            bar.Height = 14;
            panel.Children.Add(bar);
            Children.Add(panel);
        }

        public string ProgressText
        {
            get { return progressTextBlock.Text; }
            set { progressTextBlock.Text = value; }
        }

        public void Show()
        {
            Visibility = Visibility.Visible;
        }

        public void Hide()
        {
            Visibility = Visibility.Collapsed;
        }
    }
}
