/*
 * Lets a cashier pick a POS station after login and start a session on it. SetAuthResult fills the
 * cashier and shift labels and the station list, and preselects the last-used station or else the
 * first one. The connect button starts a session for the selected station with the shift ID.
 * Success raises SessionEstablished, and failure shows a message box. The button is disabled while
 * the call runs.
 */
using System;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using BRIVARA.ConnectAgent.Core.Models;
using BRIVARA.ConnectAgent.Core.Security;
using BRIVARA.ConnectAgent.Core.Service;

namespace BRIVARA.ConnectAgent.Views
{
    public partial class StationSelectView : UserControl
    {
        private readonly ConnectAgentService _service;
        /// <summary>
        /// Stays null until SetAuthResult runs; a click before then sends a null shift ID.
        /// </summary>
        private AuthResult? _auth;
        public event EventHandler? SessionEstablished;

        public StationSelectView(ConnectAgentService service)
        {
            InitializeComponent();
            _service = service;
        }

        public void SetAuthResult(AuthResult auth)
        {
            _auth = auth;
            TxtCashierName.Text = $"Cashier: {auth.User?.Name ?? "Active User"}";
            // If Shift is null, this shows "Shift: SHIFT-01 (#1)".
            TxtShiftInfo.Text = $"Shift: {auth.Shift?.ShiftId ?? "SHIFT-01"} (#{auth.Shift?.ShiftNumber ?? 1})";
            LstStations.ItemsSource = auth.PermittedStations;

            // With an empty list nothing is selected, so clicking connect only shows the selection
            // warning.
            if (auth.PermittedStations.Count > 0)
            {
                // Auto-select last used station if any
                var saved = _service.CredentialStore.LoadCredentials();
                // If the saved station ID is missing from the permitted list, for example because
                // it was revoked, the first station is chosen.
                var selected = auth.PermittedStations.FirstOrDefault(s => s.Id == saved.LastPosStationId) ?? auth.PermittedStations[0];
                LstStations.SelectedItem = selected;
            }
        }

        private async void BtnConnectStation_Click(object sender, RoutedEventArgs e)
        {
            // The type pattern also rejects a null selection.
            if (LstStations.SelectedItem is not PosStation station)
            {
                MessageBox.Show("Please select a POS station.", "Warning", MessageBoxButton.OK, MessageBoxImage.Warning);
                return;
            }

            BtnConnectStation.IsEnabled = false;
            BtnConnectStation.Content = "Binding Hardware...";

            try
            {
                var success = await _service.StartPosSessionAsync(station.Id, _auth?.Shift?.ShiftId);
                if (success)
                {
                    SessionEstablished?.Invoke(this, EventArgs.Empty);
                }
                else
                {
                    MessageBox.Show("Failed to start POS session on server.", "Error", MessageBoxButton.OK, MessageBoxImage.Error);
                }
            }
            catch (Exception ex)
            {
                MessageBox.Show($"Session Error: {ex.Message}", "Error", MessageBoxButton.OK, MessageBoxImage.Error);
            }
            finally
            {
                // Runs after success, a false result and an exception alike, so the button is
                // never left disabled.
                BtnConnectStation.IsEnabled = true;
                BtnConnectStation.Content = "CONNECT TO POS STATION";
            }
        }
    }
}
