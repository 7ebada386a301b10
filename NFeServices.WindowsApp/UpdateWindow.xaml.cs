/*
 * Shows the installed console and service versions and lists the update packages that are
 * available. Each check disables the list and button, shows a feedback label and runs
 * doCheckForUpdates off the UI thread. The update callback then re-enables the controls on the
 * list's dispatcher and shows the packages, the no-items label or the error message. Opening a
 * file copies it into the updates directory under an .AppUpdate name and starts a local-only check
 * so the new package appears in the list.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Shapes;
using System.Windows.Controls.Primitives;
using NFeServices.Application;
using NFeServices.UpdateServices;

namespace NFeServices.WindowsApp
{
    /// <summary>
    /// Interaction logic for UpdateWindow.xaml
    /// </summary>
    public partial class UpdateWindow : Window
    {
        public UpdateWindow()
        {
            InitializeComponent();
            ConsoleVersionLabel.Content = UpdateServices.getConsoleVersion();
            ServiceVersionLabel.Content = UpdateServices.getServiceVersion();
            // The window checks with localOnly false as soon as it is built, so the online lookup
            // runs as well as the local scan.
            this.checkForUpdates(false);
        }

        private void ConsoleVersionLabel_vnButton_MouseLeftButtonDown(object sender, System.Windows.Input.MouseButtonEventArgs e)
        {
            MessageBox.Show("não foram encontrados detalhes desta versão");
        }

        private void ServiceVersionLabel_vnButton_MouseLeftButtonDown(object sender, System.Windows.Input.MouseButtonEventArgs e)
        {
            MessageBox.Show("não foram encontrados detalhes desta versão");
        }

        private void Button_Click(object sender, RoutedEventArgs e)
        {
            this.checkForUpdates(false);
        }

        private void checkForUpdates(bool localOnly)
        {
            doUiFeedback(true);
            NFeServices.Application.STDout.generalPurposeDelegate del = () =>
            {
                doCheckForUpdates(localOnly);
            };
            // This keeps the UI thread free; getUpdatesAsync adds a second background hop, so its
            // callback arrives off the UI thread.
            del.BeginInvoke(null, null);
        }

        /// <summary>
        /// With true, this clears the list and hides the no-items label while the feedback label
        /// shows. With false, it only re-enables the controls and hides feedback, leaving
        /// ItemsSource and the no-items label to the caller.
        /// </summary>
        private void doUiFeedback(bool disable)
        {
            if (disable)
            {
                updatesList.ItemsSource = null;
                updatesList.IsEnabled = false;
                updateCheckButton.IsEnabled = false;
                NoItemsLabel.Visibility = System.Windows.Visibility.Hidden;
                feedbackLabel.Visibility = System.Windows.Visibility.Visible;
            }
            else
            {
                updatesList.IsEnabled = true;
                updateCheckButton.IsEnabled = true;
                feedbackLabel.Visibility = System.Windows.Visibility.Hidden;
            }
        }

        private void doCheckForUpdates(bool localOnly)
        {
            UpdateServices.getUpdatesAsync(UpdateServices.getConsoleVersion(), UpdateServices.getServiceVersion(), localOnly, PluginServices.getInstaledPluginsVersionInfo(),
                                               (data) =>
                                               {
                                                   Action a = () =>
                                                   {
                                                       // Controls are re-enabled before the result is
                                                       // inspected, so they come back after an error too.
                                                       this.doUiFeedback(false);
                                                       if (data.Error == null)
                                                       {
                                                           updatesList.ItemsSource = data.UpdateData;
                                                           // ItemsSource is assigned even when the list is null
                                                           // or empty, and in those cases the no-items label is
                                                           // shown instead.
                                                           if (data.UpdateData == null || data.UpdateData.Count == 0)
                                                               NoItemsLabel.Visibility = System.Windows.Visibility.Visible;
                                                           else
                                                               NoItemsLabel.Visibility = System.Windows.Visibility.Hidden;
                                                       }
                                                       else
                                                           MessageBox.Show(this, data.Error.Message);
                                                   };
                                                   var disp = updatesList.Dispatcher;
                                                   // The callback normally runs on a background thread,
                                                   // so Invoke blocks it until the UI update finishes;
                                                   // the direct call covers a callback that is already
                                                   // on the UI thread.
                                                   if (disp.CheckAccess())
                                                       a();
                                                   else
                                                       disp.Invoke(a);
                                               });
        }

        private void openUpdateFileButton_Click(object sender, RoutedEventArgs e)
        {
            // Uses the Windows Forms dialog, so the result is compared with DialogResult.OK rather
            // than a nullable bool.
            System.Windows.Forms.OpenFileDialog dlg = new System.Windows.Forms.OpenFileDialog();
            dlg.Filter = "Arquivos de atualização automática|*.AppUpdate|Arquivos compactados|*.zip|Todos os arquivos|*.*";
            var dialogResult = dlg.ShowDialog();
            if (dialogResult == System.Windows.Forms.DialogResult.OK)
            {
                try
                {
                    PackageServices packageServices = new PackageServices();
                    // If reading the descriptor throws, the catch below logs the error and shows
                    // the warning, and nothing is copied.
                    packageServices.getPackageDescriptor(dlg.FileName);
                    if (packageServices != null)
                    {
                        string extension = System.IO.Path.GetExtension(dlg.FileName);
                        string fileToCopy = System.IO.Path.Combine(ConfigurationManager.getUpdatesDirectory(), System.IO.Path.GetFileName(dlg.FileName));
                        // For example, update.zip is stored as update.zip.AppUpdate so that the
                        // directory scan picks it up. The comparison is case-sensitive, so a file
                        // ending in .appupdate also gets the suffix.
                        if (extension != ".AppUpdate")
                            fileToCopy += ".AppUpdate";
                        // File.Copy does not overwrite, so a file of the same name already in the
                        // updates directory throws and ends in the warning box.
                        System.IO.File.Copy(dlg.FileName, fileToCopy);
                        // localOnly true rescans only the updates directory, where the copied
                        // package now sits.
                        checkForUpdates(true);
                    }
                }
                catch(Exception ex)
                {
                    STDout.WriteMessage("Erro carregando arquivo de atualização: " + ex, MessageTypes.Warning);
                    MessageBox.Show("Não foi possível abrir este arquivo de atualização. Certifique-se que o arquivo não esteja corrompido e que você tem acesso a ele", "Atenção", MessageBoxButton.OK, MessageBoxImage.Warning);
                }
            }

        }
    }
}
