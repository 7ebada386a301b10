using System.Windows;

namespace NFeServices.WindowsApp
{
    /// <summary>
    /// Interaction logic for ProxyModeWindow.xaml
    /// </summary>
    public partial class ProxyModeWindow : Window
    {
        public ProxyModeWindow()
        {
            InitializeComponent();
        }

        /// <summary>
        /// A server or group registered by the control is listed and selected.
        /// </summary>
        private void routeRuleControl_EndpointRegistered(object sender, RoutingEndpoint endpoint)
        {
            routeRuleControl.InsertNewEndpoint(endpoint);
            routeRuleControl.SelectServerByIndex(1);
        }

        private void Button_Click(object sender, RoutedEventArgs e)
        {
            this.Close();
        }
    }
}
