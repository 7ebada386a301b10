/*
 * Shows the loaded plug-ins in a list and closes on its button.
 */
using System.Windows;

namespace NFeServices.WindowsApp
{
    /// <summary>
    /// Interaction logic for PluginsManagerWindow.xaml
    /// </summary>
    public partial class PluginsManagerWindow : Window
    {
        public PluginsManagerWindow()
        {
            InitializeComponent();
            pluginsList.ItemsSource = PluginServices.PluginData;
            // The notice appears when LoadPluginData has not run or found no plug-in.
            if (PluginServices.PluginData == null || PluginServices.PluginData.Count == 0)
            {
                noPluginsLabel.Visibility = Visibility.Visible;
            }
        }

        private void Button_Click(object sender, RoutedEventArgs e)
        {
            this.Close();
        }
    }
}
