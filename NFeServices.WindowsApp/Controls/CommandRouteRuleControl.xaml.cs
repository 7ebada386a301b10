/*
 * WPF control for a command routing rule that fills a combo box with the local server, a separator
 * and two blue action entries for adding a server or a server group. Picking an action opens a
 * modal dialog, and an accepted dialog raises EndpointRegistered with the new endpoint. The
 * control does not add that endpoint itself, so a listener is expected to call InsertNewEndpoint
 * to show it. Each item's Tag holds either the endpoint object or an action keyword string, which
 * the selection handler compares against.
 */
using System;
using System.Collections.Generic;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;

namespace NFeServices.WindowsApp.Controls
{
    /// <summary>
    /// Interaction logic for CommandRouteRuleControl.xaml
    /// </summary>
    public partial class CommandRouteRuleControl : UserControl
    {
        public RoutingRule Rule
        {
            get { return (RoutingRule)GetValue(RuleProperty); }
            set { SetValue(RuleProperty, value); }
        }
        public static readonly DependencyProperty RuleProperty =
            DependencyProperty.Register("Rule", typeof(RoutingRule), typeof(CommandRouteRuleControl));
        
        /// <summary>
        /// Raised with this control as sender and the newly built endpoint when an add dialog is
        /// accepted.
        /// </summary>
        public event EndPointCreatedEventHandler EndpointRegistered;
        
        public CommandRouteRuleControl()
        {
            InitializeComponent();

            prepareServerList();
        }

        private void prepareServerList()
        {
            // The list starts with only the local server, at index 0. The separator and the two
            // action entries always follow the endpoints.
            List<RoutingEndpoint> servers = new List<RoutingEndpoint>(){
                new RoutingServer(){ Name ="Local (Este computador)"}
            };

            foreach (RoutingEndpoint ep in servers)
            {
                ServersCombobox.Items.Add(new ComboBoxItem() { Content = ep.Name, Tag = ep });
            }
            ServersCombobox.Items.Add(new Separator());

            ServersCombobox.Items.Add(new ComboBoxItem() { Content = "Adicionar um servidor...", Tag = "AddServer", Foreground = new SolidColorBrush(Color.FromRgb(0, 0, 255)) });
            ServersCombobox.Items.Add(new ComboBoxItem() { Content = "Adicionar um grupo de servidores...", Tag = "AddServerGroup", Foreground = new SolidColorBrush(Color.FromRgb(0, 0, 255)) });
        }

        private void ServersCombobox_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            // Endpoint tags are objects whose ToString output is compared here, so only the two
            // keyword strings trigger a dialog.
            if (((ComboBoxItem)ServersCombobox.SelectedItem).Tag.ToString() == "AddServer")
            {
                AddServerWindow addServerWin = new AddServerWindow();
                addServerWin.Closing += new System.ComponentModel.CancelEventHandler(delegate (object s, System.ComponentModel.CancelEventArgs a)
                    {
                        // Closing also runs on cancel; only a true DialogResult registers a
                        // server.
                        if (addServerWin.DialogResult == true)
                        {
                            string host = addServerWin.hostTextBox.Text;
                            string port = addServerWin.portTextBox.Text;
                            // An empty or blank description falls back to a name from the host,
                            // for example host "srv01" becomes "Servidor srv01".
                            string desc = addServerWin.descriptionTextBox.Text.Trim() == "" ? ("Servidor " + host) : addServerWin.descriptionTextBox.Text;
                            // The port text is parsed with int.Parse, so anything other than an
                            // integer that fits in Int32 throws inside this Closing handler.
                            RoutingServer newServer = new RoutingServer() { Name = desc, IPAddress = host, Port = int.Parse(port) };

                            if (EndpointRegistered != null)
                            {
                                EndpointRegistered(this, newServer);
                            }
                        }
                    });
                // The handler above runs while the dialog closes, before ShowDialog returns.
                addServerWin.ShowDialog();
            }

            if (((ComboBoxItem)ServersCombobox.SelectedItem).Tag.ToString() == "AddServerGroup")
            {
                AddServerGroupWindow addServerGroupWin = new AddServerGroupWindow();
                addServerGroupWin.Closing += new System.ComponentModel.CancelEventHandler(delegate (object s, System.ComponentModel.CancelEventArgs a)
                {
                    if (addServerGroupWin.DialogResult == true)
                    {
                        string desc = addServerGroupWin.descriptionTextBox.Text.Trim() == "" ? "Grupo de servidores" : addServerGroupWin.descriptionTextBox.Text;
                        if (EndpointRegistered != null)
                        {
                            // A group is registered as a plain RoutingEndpoint that holds only a
                            // name.
                            EndpointRegistered(this, new RoutingEndpoint() { Name = desc });
                        }
                    }
                });
                addServerGroupWin.ShowDialog();
            }
        }

        internal void InsertNewEndpoint(RoutingEndpoint newItem)
        {
            var newComboBoxItem = new ComboBoxItem() { Content = newItem.Name, Tag = newItem };
            // New endpoints go at index 1, just after the local server and before the separator.
            // After two inserts A then B, the order is Local, B, A, separator, followed by the two
            // action entries.
            ServersCombobox.Items.Insert(1, newComboBoxItem);
        }

        public void SelectServerByIndex(int index)
        {
            // Selects position 1, which after an InsertNewEndpoint call holds the most recently
            // inserted endpoint.
            ServersCombobox.SelectedIndex = 1;
        }
    }
}
