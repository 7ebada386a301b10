/*
 * Code-behind for a dialog whose buttons close it by setting DialogResult to false or true, which
 * becomes the return value of ShowDialog for the code that opened it.
 */
using System.Windows;
using System.Windows.Controls;

namespace NFeServices.WindowsApp
{
    /// <summary>
    /// Interaction logic for AddServerGroupWindow.xaml
    /// </summary>
    public partial class AddServerGroupWindow : Window
    {
        public AddServerGroupWindow()
        {
            InitializeComponent();
        }

        private void Button_Click(object sender, RoutedEventArgs e)
        {
        }

        private void Button_Click_1(object sender, RoutedEventArgs e)
        {
            // Setting DialogResult on a window shown with ShowDialog also closes it.
            this.DialogResult = false;
        }

        private void Button_Click_2(object sender, RoutedEventArgs e)
        {
            this.DialogResult = true;
        }
    }
}
