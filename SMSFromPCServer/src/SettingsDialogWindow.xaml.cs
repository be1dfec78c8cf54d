/*
 * Settings dialog that fills a language list from LanguageEnum, applies each pick at once through
 * App, and reports OK as a true dialog result.
 */
using Microsoft.Windows.Controls;
using System;
using System.Windows;
using System.Windows.Controls;
using WindowManagement;

namespace SMSFromPC_Server
{
    /// <summary>
    /// Interaction logic for SettingsDialogWindow.xaml
    /// </summary>
    public partial class SettingsDialogWindow : Window
    {
        public SettingsDialogWindow()
        {
            this.InitializeComponent();

            // Each LanguageEnum value becomes an item, so SelectedItem is an enum value.
            this.AppLanguageComboBox.ItemsSource = Enum.GetValues(typeof(LanguageEnum));
        }

        private void AppLanguageComboBox_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            // This stops this method run on window load
            if (this.IsVisible)
            {
                // ToString gives the enum member name, and the language changes now, not on OK.
                App.GetInstance().SetLanguage(this.AppLanguageComboBox.SelectedItem.ToString());
            }
        }

        private void Ok_Button_Click(object sender, RoutedEventArgs e)
        {
            // The ShowDialog caller receives true.
            this.DialogResult = true;
            Close();
        }
    }
}
