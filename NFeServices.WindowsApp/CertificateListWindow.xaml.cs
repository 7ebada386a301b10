/*
 * WPF window that lists certificates through the CertificateCollection dependency property, so the
 * XAML can bind to it. It reloads the list when the outdated-certificates checkbox is clicked,
 * shows the selected certificate's text summary, and either runs the asynchronous open check or
 * shows the system certificate dialog for the current selection.
 */
using System.Windows;
using System.Windows.Controls;
using System.Security.Cryptography.X509Certificates;
using NFeServices.Application;

namespace NFeServices.WindowsApp
{
    /// <summary>
    /// Interaction logic for CertificateListWindow.xaml
    /// </summary>
    public partial class CertificateListWindow : Window
    {
        /// <summary>
        /// Backed by a dependency property so that assigning a new collection updates any bound
        /// list without extra notification code.
        /// </summary>
        public X509Certificate2Collection CertificateCollection
        {
            get { return (X509Certificate2Collection)GetValue(CertificateCollectionProperty); }
            set { SetValue(CertificateCollectionProperty, value); }
        }
        public static readonly DependencyProperty CertificateCollectionProperty =
            DependencyProperty.Register("CertificateCollection", typeof(X509Certificate2Collection), typeof(CertificateListWindow));

        public CertificateListWindow()
        {
            InitializeComponent();

            // This must come after InitializeComponent, which creates getOutdatedCheckBox.
            // IsChecked.Value assumes the checkbox is not left in the null, indeterminate state.
            CertificateCollection = CertificateHandlingManager.getPersonalCertificateList(getOutdatedCheckBox.IsChecked.Value);
        }

        private void certificateList_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            // A change that only removes a selection has no added item, so the previous details
            // text is kept.
            if (e.AddedItems.Count == 0)
                return;
            certDetails.Text = ((X509Certificate2)e.AddedItems[0]).ToString();
            certDetails.Text += "\n\npara mais detalhes sobre este certificado, clique no botão \"exibir informações do certificado\" ";
        }

        private void Button_Click(object sender, RoutedEventArgs e)
        {
            OpenSelectedCertificate();
        }

        private void OpenSelectedCertificate()
        {
            // With no selection, cert is null and OpenCertificate returns without calling the
            // callback, so no message box appears.
            X509Certificate2 cert = certificateList.SelectedItem as X509Certificate2;
            CertificateHandlingManager.OpenCertificateAsync(cert, delegate(string m, CertificateHandlingManager.OpenCertificateAsyncMessagesHandlerMessageTypes t)
            {
                MessageBoxImage img = MessageBoxImage.Information;
                // Maps the callback severity to an icon. Info and any unknown value keep the
                // Information icon set above.
                switch (t)
                {
                    case CertificateHandlingManager.OpenCertificateAsyncMessagesHandlerMessageTypes.Error:
                        img = MessageBoxImage.Error;
                        break;
                    case CertificateHandlingManager.OpenCertificateAsyncMessagesHandlerMessageTypes.Info:
                        break;
                    case CertificateHandlingManager.OpenCertificateAsyncMessagesHandlerMessageTypes.Warning:
                        img = MessageBoxImage.Warning;
                        break;
                    default:
                        break;
                }
                // One message box is shown per result, with the message text passed through
                // unchanged.
                MessageBox.Show(m, "Abrir certificado", MessageBoxButton.OK, img);
            });
        }

        /// <summary>
        /// Shows the system certificate details dialog for the selection, and does nothing if
        /// nothing is selected.
        /// </summary>
        private void Button_Click_1(object sender, RoutedEventArgs e)
        {
            X509Certificate2 cert = certificateList.SelectedItem as X509Certificate2;
            if (cert != null)
                X509Certificate2UI.DisplayCertificate(cert);
        }

        private void CheckBox_Click(object sender, RoutedEventArgs e)
        {
            // Each click replaces the whole collection with a fresh list for the checkbox's new
            // state instead of filtering the current one.
            CertificateCollection = CertificateHandlingManager.getPersonalCertificateList(getOutdatedCheckBox.IsChecked.Value);
        }
    }
}
