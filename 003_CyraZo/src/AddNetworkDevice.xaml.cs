/*
 * Dialog for entering a network device's IPv4 address and TCP port, used both to add and to edit a
 * device. IP and Port are plain properties the window binds to. The test button starts an
 * asynchronous TCP connect whose callback reports the outcome in a message box. The confirm button
 * validates the address and closes with DialogResult true, after which the caller reads IP and
 * Port.
 */
using System;
using System.Net.Sockets;
using System.Text;
using System.Text.RegularExpressions;
using System.Windows;
using CyraZo.Extensions;

namespace CyraZo
{
    /// <summary>
    /// AddNetworkDevice.xaml 的互動邏輯
    /// </summary>
    public partial class AddNetworkDevice : Window
    {
        public string IP { get; set; } = "";

        /// <summary>
        /// Write-only switch: only true has an effect, relabelling the confirm button and the title
        /// from localized keys; false leaves the texts the window started with.
        /// </summary>
        public bool IsEditMode
        {
            set
            {
                if (value)
                {
                    this.btnConfirm.Content = "TitleEditConfirm".L();
                    this.Title = "TitleEditNetworkDevice".L();
                }
            }
        }

        public ushort Port { get; set; } = 8193;

        public AddNetworkDevice()
        {
            InitializeComponent();
            // Bound once the window loads, so the IP and Port an edit sets after construction show.
            this.Loaded += (sender, e) => this.DataContext = this;
        }

        /// <summary>
        /// The button stays disabled from here until EndTcpConnect or the catch below re-enables
        /// it, so only one test runs at a time.
        /// </summary>
        private void Test_Click(object sender, RoutedEventArgs e)
        {
            TcpClient tcpClient = null;
            try
            {
                this.btnTestConnection.IsEnabled = false;
                tcpClient = new TcpClient();
                // The client is passed as async state so the callback can finish and close it;
                // exceptions thrown while starting the connect land in the catch, still on the
                // window's thread.
                tcpClient.BeginConnect(IP, Port, EndTcpConnect, tcpClient);
            }
            catch
            {
                tcpClient?.Close();
                MessageBox.Show(string.Format("MsgTestConnectFailedWithIP".L(), IP, Port, "\n"), "TitleError".L(), MessageBoxButton.OK, MessageBoxImage.Error);
                this.btnTestConnection.IsEnabled = true;
            }
        }

        private void EndTcpConnect(IAsyncResult result)
        {
            TcpClient tcpClient = result.AsyncState as TcpClient;
            if (result.IsCompleted && tcpClient != null)
            {
                // A refused or failed connect leaves the client unconnected: the failure message below.
                try { tcpClient.EndConnect(result); } catch (SocketException) { }
                if (tcpClient.Connected)
                {
                    // A connected socket gets a short fixed ASCII payload written before the
                    // client is closed and success is shown.
                    byte[] bytes = Encoding.ASCII.GetBytes("I am test string");
                    tcpClient.GetStream().Write(bytes, 0, bytes.Length);
                    tcpClient.Close();
                    MessageBox.Show(string.Format("MsgTestConnectSuccessWithIP".L(), IP, Port), "TitleInfo".L(), MessageBoxButton.OK, MessageBoxImage.Asterisk);
                }
                else
                {
                    tcpClient.Close();
                    MessageBox.Show(string.Format("MsgTestConnectFailedWithIP".L(), IP, Port, "\n"), "TitleError".L(), MessageBoxButton.OK, MessageBoxImage.Error);
                }
            }
            else
            {
                MessageBox.Show(string.Format("MsgTestConnectFailedWithIP".L(), IP, Port, "\n"), "TitleError".L(), MessageBoxButton.OK, MessageBoxImage.Error);
            }
            // This callback runs on a pool thread; the button belongs to the window's.
            this.Dispatcher.Invoke(() => this.btnTestConnection.IsEnabled = true);
        }

        private void AddDevice_Click(object sender, RoutedEventArgs e)
        {
            if (!Regex.IsMatch(IP, @"^((?:25[0-5]|2[0-4][0-9]|[01]?[0-9][0-9]?)(?:(?<!\.)\b|\.)){4}(?<!\.)$"))
            {
                MessageBox.Show($"{"MsgTypeTextError".L()}\n{IP}:{Port}", "TitleError".L(), MessageBoxButton.OK, MessageBoxImage.Error);
                return;
            }


            this.DialogResult = true;
        }
    }
}
