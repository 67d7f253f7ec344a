using System;
using System.Windows;
using System.Windows.Controls;
using BRIVARA.ConnectAgent.Core.Service;

namespace BRIVARA.ConnectAgent.Views
{
    public partial class MainWindow : Window
    {
        private readonly ConnectAgentService _service;

        public MainWindow(ConnectAgentService service)
        {
            InitializeComponent();
            _service = service;
        }

        private async void BtnSignIn_Click(object sender, RoutedEventArgs e)
        {
            BtnSignIn.IsEnabled = false;
            try
            {
                var auth = await _service.LoginAsync(TxtServerUrl.Text, TxtUsername.Text, TxtPassword.Password);
                if (!auth.Ok)
                {
                    MessageBox.Show("Sign-in refused by the server.", "Error", MessageBoxButton.OK, MessageBoxImage.Error);
                    return;
                }

                var stationSelect = new StationSelectView(_service);
                stationSelect.SetAuthResult(auth);
                stationSelect.SessionEstablished += (_, _) => MainContent.Content = new TextBlock { Text = "POS station connected." };
                MainContent.Content = stationSelect;
            }
            catch (Exception ex)
            {
                MessageBox.Show($"Sign-in Error: {ex.Message}", "Error", MessageBoxButton.OK, MessageBoxImage.Error);
            }
            finally
            {
                BtnSignIn.IsEnabled = true;
            }
        }
    }
}
