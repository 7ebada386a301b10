/*
 * Edits a ProxyConfigurations object through data binding and saves it when the button is pressed,
 * closing with DialogResult true only if Save succeeds.
 */
using System;
using System.Windows;
using NFeServices.Application;

namespace NFeServices.WindowsApp
{
    /// <summary>
    /// Interaction logic for ProxyConfig.xaml
    /// </summary>
    public partial class ProxyConfig : Window
    {
        private ProxyConfigurations proxyConfigurations;

        /// <summary>
        /// The settings shown and edited by the window.
        /// </summary>
        public ProxyConfigurations ProxyConfigurations
        {
            get { return proxyConfigurations; }
            set
            {
                proxyConfigurations = value;
                DataContext = value;
                // PasswordBox.Password cannot be bound, so the password is copied in here and back
                // out before saving; a null value throws at this line.
                passwordBox.Password = value.Password;
            }
        }

        public ProxyConfig()
        {
            InitializeComponent();
            proxyModeComboBox.ItemsSource = Enum.GetValues(typeof(ProxyModes));
        }

        private void Button_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                ProxyConfigurations.Password = passwordBox.Password;
                ProxyConfigurations.Save();
                this.DialogResult = true;
            }
            catch (Exception ex)
            {
                // On failure the window stays open with the settings as entered.
                MessageBox.Show("Não foi possível gravar as configurações de proxy: " + ex.Message, "Erro", MessageBoxButton.OK, MessageBoxImage.Error);
            }
        }
    }
}
