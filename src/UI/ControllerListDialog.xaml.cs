/*
 * Modal picker that lists relay controllers and reports the one the user chose to take over. The
 * caller passes the list and the current/limit counts for the title. After the dialog closes with
 * DialogResult true, SelectedControllerId holds the chosen entry's Id.
 */
using System.Collections.Generic;
using System.Windows;
using System.Windows.Input;
using RelayTerm.Net;

namespace RelayTerm.UI
{
    public partial class ControllerListDialog : Window
    {
        /// <summary>
        /// Stays empty when the dialog is cancelled or closed without a selection.
        /// </summary>
        public string SelectedControllerId { get; private set; } = "";

        public ControllerListDialog(
            List<RelayControllerInfo> controllers,
            int limit,
            int current)
        {
            InitializeComponent();
            TitleText.Text = $"选择会话 ({current}/{limit} controllers)";
            ControllerList.ItemsSource = controllers;
        }

        private void OnSelectionChanged(object sender, System.Windows.Controls.SelectionChangedEventArgs e)
        {
            TakeoverButton.IsEnabled = ControllerList.SelectedItem != null;
        }

        private void OnDoubleClick(object sender, MouseButtonEventArgs e)
        {
            if (ControllerList.SelectedItem != null)
            {
                OnTakeover(sender, e);
            }
        }

        private void OnTakeover(object sender, RoutedEventArgs e)
        {
            // The pattern check also rejects items of any other type, so DialogResult is set only
            // when an Id was actually taken.
            if (ControllerList.SelectedItem is not RelayControllerInfo selected)
            {
                return;
            }

            SelectedControllerId = selected.Id;
            DialogResult = true;
            Close();
        }

        private void OnCancel(object sender, RoutedEventArgs e)
        {
            DialogResult = false;
            Close();
        }
    }
}
