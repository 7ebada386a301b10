/*
 * Header control whose Title and SubTitle are string dependency properties, so XAML can set or
 * bind them. Both CLR properties only wrap GetValue and SetValue on the registered fields. No
 * metadata is given, so both read null until set.
 */
using System.Windows;
using System.Windows.Controls;

namespace NFeServices.WindowsApp.Controls
{
    /// <summary>
    /// Interaction logic for ScreenHeader.xaml
    /// </summary>
    public partial class ScreenHeader : UserControl
    {
        /// <summary>
        /// XAML and bindings call SetValue directly rather than the wrapper setters, so code added
        /// to those setters would not run for them.
        /// </summary>
        public static readonly DependencyProperty TitleProperty = DependencyProperty.Register("Title", typeof(string), typeof(ScreenHeader));
        public static readonly DependencyProperty SubTitleProperty = DependencyProperty.Register("SubTitle", typeof(string), typeof(ScreenHeader));
        
        public string Title
        {
            get { return (string)GetValue(TitleProperty); }
            set { SetValue(TitleProperty, value); }
        }
 
        public string SubTitle
        {
            get { return (string)GetValue(SubTitleProperty); }
            set { SetValue(SubTitleProperty, value); }
        }

        public ScreenHeader()
        {
            InitializeComponent();
        }
    }
}
