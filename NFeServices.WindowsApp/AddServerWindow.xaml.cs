/*
 * Code-behind for a dialog that collects a server host and port, can test that address before
 * closing, and closes with a false or true DialogResult. The test first runs isValid; only if it
 * passes does it build a TCPClient for the entered host and port and send GET_SERVICE_VERSION in
 * byte format. The reply is shown as text, and any exception from the attempt is shown as a
 * warning.
 */
using NFeServices.Application;
using System;
using System.Windows;
using System.Windows.Controls;

namespace NFeServices.WindowsApp
{
    /// <summary>
    /// Interaction logic for AddServerWindow.xaml
    /// </summary>
    public partial class AddServerWindow : Window
    {
        public AddServerWindow()
        {
            InitializeComponent();
        }

        private void Button_Click(object sender, RoutedEventArgs e)
        {
            this.DialogResult = false;
        }

        private void Button_Click_1(object sender, RoutedEventArgs e)
        {
            this.DialogResult = true;
        }

        private void Button_Click_2(object sender, RoutedEventArgs e)
        {
            // isValid has already accepted the port with TryParse, so the int.Parse below gets
            // text in a valid format.
            if (isValid())
            {
                try
                {
                    TCPClient tcpClient = new TCPClient(hostTextBox.Text, int.Parse(portTextBox.Text));
                    Object result = tcpClient.SendRequest("GET_SERVICE_VERSION", MessageFormats.Bytes);

                    MessageBox.Show("A conexação com o serviço foi estabelecida com sucesso\n\nResposta do serviço:\n" + result.ToString(),
                        "Atenção", MessageBoxButton.OK, MessageBoxImage.Information);
                }
                catch (Exception ex)
                {
                    // Connection and request errors are caught here, so the dialog stays open.
                    MessageBox.Show("Não foi possível acessar o serviço: " + ex.Message, "Atenção", MessageBoxButton.OK, MessageBoxImage.Warning);
                }
            }
        }

        private Boolean isValid()
        {
            int port = 0;
            Boolean isPortOk = Int32.TryParse(portTextBox.Text, out port);
            // A host of only spaces counts as empty; any Int32 port passes, including zero or
            // negative values.
            if ((hostTextBox.Text.Trim() == "") || (!isPortOk))
            {
                MessageBox.Show("Informe um endereço correto para este servidor", "Atenção", MessageBoxButton.OK, MessageBoxImage.Warning);
                return false;
            }
            return true;
        }
    }
}
