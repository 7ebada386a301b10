using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;

namespace NFeServices.WindowsApp
{
    /// <summary>
    /// Botão para itens utilizados no menu de acesso rápido
    /// </summary>
    public partial class menuItemButton : UserControl
    {
        /// <summary>
        /// Texto exibido no botão
        /// </summary>
        public string Label
        {
            get { return (string)GetValue(LabelProperty); }
            set { SetValue(LabelProperty, value); }
        }

        /// <summary>
        /// Registered with no metadata, so Label defaults to null and the bound TextBlock then
        /// shows nothing.
        /// </summary>
        public static readonly DependencyProperty LabelProperty =
            DependencyProperty.Register("Label", typeof(string), typeof(menuItemButton), null);

        public menuItemButton()
        {
            InitializeComponent();
        }

        /// <summary>
        /// The transparent mouseMask sits on top of the label, so it receives the release; pressing
        /// elsewhere and releasing here still raises Click.
        /// </summary>
        private void mouseMask_MouseLeftButtonUp(object sender, MouseButtonEventArgs e)
        {
            // Click is raised with null event args, so handlers must not read them.
            if (Click != null)
                Click(this, null);
        }

        /// <summary>
        /// Evento disparado quando o botão é clicado
        /// </summary>
        public event EventHandler Click;
    }
}
