using System;
using System.Collections.ObjectModel;
using System.IO;
using System.IO.Ports;
using System.Linq;
using System.Reflection;
using System.Text;
using System.Windows;
using System.Windows.Controls;
using CyraZo.CustomClass.Collection;
using CyraZo.Data;
using CyraZo.DeviceIO;
using CyraZo.Extensions;
using CyraZo.TransHandlers;
using CyraZo.Types;
using CyraZo.ViewModels.Receive;
using CyraZo.ViewModels.Send;

namespace CyraZo
{
    /// <summary>
    /// The program's start: one DeviceIOHandler for the chosen device, and the send, receive, DNC
    /// and raw transfers driven through it. Its events and the handlers' come on worker threads,
    /// so what they show goes through the Dispatcher.
    /// </summary>
    public partial class MainWindow : Window
    {
        public static readonly DependencyProperty StatusProperty =
            DependencyProperty.Register(nameof(Status), typeof(DeviceStatus), typeof(MainWindow));

        public static readonly DependencyProperty TransStatusProperty =
            DependencyProperty.Register(nameof(TransStatus), typeof(TransmissionStatus), typeof(MainWindow));

        public static readonly DependencyProperty ProgressProperty =
            DependencyProperty.Register(nameof(Progress), typeof(float), typeof(MainWindow));

        public static readonly DependencyProperty LastErrorMessageProperty =
            DependencyProperty.Register(nameof(LastErrorMessage), typeof(string), typeof(MainWindow));

        public DeviceStatus Status
        {
            get => (DeviceStatus)GetValue(StatusProperty);
            set => SetValue(StatusProperty, value);
        }

        public TransmissionStatus TransStatus
        {
            get => (TransmissionStatus)GetValue(TransStatusProperty);
            set => SetValue(TransStatusProperty, value);
        }

        /// <summary>
        /// Percent of the sending stream written so far.
        /// </summary>
        public float Progress
        {
            get => (float)GetValue(ProgressProperty);
            set => SetValue(ProgressProperty, value);
        }

        public string LastErrorMessage
        {
            get => (string)GetValue(LastErrorMessageProperty);
            set => SetValue(LastErrorMessageProperty, value);
        }

        public ObservableCollection<SendCode> SendCodes { get; } = new ObservableCollection<SendCode>();

        public ParallelObservableCollection<ReceiveCode> ReceiveCodes { get; } =
            new ParallelObservableCollection<ReceiveCode>();

        private readonly Configs _configs;
        private readonly DeviceIOHandler _io;
        private ReceivingHandler _receiver;
        private bool _raw;
        private DncHandler _dnc;
        private long _sent;
        private long _total;

        public MainWindow()
        {
            _configs = new Configs();
            _configs.IntegrationSetting();
            _io = new DeviceIOHandler();
            InitializeComponent();
            DataContext = this;
            WindowState = _configs.StartWindowState;
            tabFunctions.SelectedIndex = (int)_configs.TransFunctions;
            FillDevices();

            _io.OnDeviceStatusChanged += status => Dispatcher.InvokeAsync(() =>
            {
                Status = status;
                LastErrorMessage = _io.LastErrorMessage;
            });
            _io.OnTransStatusChanged += status => Dispatcher.InvokeAsync(() =>
            {
                TransStatus = status;
                LastErrorMessage = _io.LastErrorMessage;
            });
            _io.OnDataSend += count =>
            {
                if (_io.Mode != TransmissionMode.Sending) return;
                var sent = _sent += count;
                Dispatcher.InvokeAsync(() => Progress = sent * 100f / _total);
            };
            _io.OnWriteQueueEmpty += () => Dispatcher.InvokeAsync(() => Run(() => WriteDncBatch(false)));
            // Forwarded only in Mode Receiving; a ReceivingHandler that throws here makes the
            // DeviceIOHandler abort.
            _io.OnDataReceived += (data, valid) => _receiver?.PushReceiveData(data);
        }

        private void OnLoaded(object sender, RoutedEventArgs e)
        {
            var version = Assembly.GetExecutingAssembly().GetName().Version.ToString();
            if (_configs.ChangeLogReadVersion == version) return;
            new ChangeLogViewer { Owner = this }.Show();
            _configs.ChangeLogReadVersion = version;
        }

        /// <summary>
        /// The serial ports, then the network devices of the settings as "ip:port"; a port name
        /// holds no colon, which is how Connect tells them apart.
        /// </summary>
        private void FillDevices()
        {
            comboDevices.ItemsSource = SerialPort.GetPortNames()
                .Concat(_configs.NetworkInfos.Select(x => $"{x.IP}:{x.Port}")).ToList();
        }

        private void Connect_Click(object sender, RoutedEventArgs e)
        {
            if (!(comboDevices.SelectedItem is string device)) return;
            Run(() =>
            {
                var type = device.Contains(":") ? DeviceType.Network : DeviceType.RS232;
                if (!_io.StartHandleDevice(type, device))
                    throw new ArgumentException(device);
                _io.Connect();
            });
        }

        private void Disconnect_Click(object sender, RoutedEventArgs e) => _io.Close();

        private void Abort_Click(object sender, RoutedEventArgs e)
        {
            _io.Abort();
            StopDnc();
        }

        private void Settings_Click(object sender, RoutedEventArgs e)
        {
            new Settings { Owner = this }.ShowDialog();
            FillDevices();
        }

        private void PickSendFiles_Click(object sender, RoutedEventArgs e)
        {
            var dialog = new DialogOpenFileOrDirectory { Owner = this };
            if (dialog.ShowDialog() != true) return;
            SendCodes.Clear();
            Run(() =>
            {
                foreach (var path in dialog.ResultPathList)
                    SendCodes.Add(SendCode.FromFile(new FileInfo(path), _configs));
            });
        }

        private void Send_Click(object sender, RoutedEventArgs e)
        {
            gridSendCodes.CommitEdit(DataGridEditingUnit.Row, true);
            Run(() =>
            {
                var handler = new SendingHandler(SendCodes.ToList(), _io.DeviceType, _configs.ResolverType);
                _sent = 0;
                _total = handler.DataLength;
                Progress = 0;
                Begin(TransmissionMode.Sending);
                // The whole stream goes as one item, so it is both the first (reset) and the last
                // (end).
                _io.Write(0, true, true, handler.Data.ToArray());
                CheckWriteTaken();
            });
        }

        private void Dnc_Click(object sender, RoutedEventArgs e)
        {
            var dialog = new DialogOpenFileOrDirectory { Owner = this, MultiSelect = false };
            if (dialog.ShowDialog() != true) return;
            Run(() =>
            {
                StopDnc();
                _dnc = new DncHandler(new FileInfo(dialog.ResultPathList[0]));
                Begin(TransmissionMode.DNC);
                WriteDncBatch(true);
            });
        }

        /// <summary>
        /// Writes the DNC file's next batch, reset on the first item of the first batch; the
        /// writer asks for the next one through OnWriteQueueEmpty until the file is used up.
        /// </summary>
        private void WriteDncBatch(bool first)
        {
            if (_dnc == null || _io.Mode != TransmissionMode.DNC) return;
            if (_dnc.IsEOF)
            {
                StopDnc();
                return;
            }

            // Batches of at most 100 lines or 4096 bytes keep a long file out of the queue until
            // it is needed.
            foreach (var code in _dnc.NextLines(100, 4096, _io.DeviceType))
            {
                _io.Write(code.Index, first, false, code.Data);
                first = false;
                CheckWriteTaken();
            }
        }

        private void StopDnc()
        {
            _dnc?.Dispose();
            _dnc = null;
        }

        private void Receive_Click(object sender, RoutedEventArgs e)
        {
            var dialog = new DialogOpenFileOrDirectory { Owner = this, SelectFileMode = false };
            if (dialog.ShowDialog() == true)
                Run(() => StartReceiving(new DirectoryInfo(dialog.ResultDirectory), false));
        }

        private void RawStart_Click(object sender, RoutedEventArgs e) => Run(() => StartReceiving(null, true));

        /// <summary>
        /// Raw text goes out only while the raw receiving that RawStart_Click began runs, so it
        /// stands behind the same licence check as that ReceivingHandler.
        /// </summary>
        private void RawSend_Click(object sender, RoutedEventArgs e) => Run(() =>
        {
            if (!_raw || _receiver == null || _io.Mode != TransmissionMode.Receiving || !_io.ReceivingEnable)
                throw new InvalidOperationException("MsgTransferRefused".L());
            _io.DirectlyWrite(Encoding.ASCII.GetBytes(textRawInput.Text));
        });

        /// <summary>
        /// A new ReceivingHandler replaces the last; without a licence its constructor throws and
        /// nothing is received.
        /// </summary>
        private void StartReceiving(DirectoryInfo folder, bool raw)
        {
            _receiver?.Close();
            _receiver = null;
            var receiver = new ReceivingHandler(folder, _io.DeviceType, raw, _configs.Extension);
            receiver.OnReceivingCodeComplete += (code, valid, type, name) => Dispatcher.InvokeAsync(() =>
            {
                var received = ReceiveCode.FromProgram(code, name, _configs);
                ReceiveCodes.ParallelAdd(received);
                receiver.SaveFile(received);
            });
            receiver.OnRawDataReceivedEvent += text => Dispatcher.InvokeAsync(() => textRawReceived.AppendText(text));
            _receiver = receiver;
            _raw = raw;
            Begin(TransmissionMode.Receiving);
            _io.TransStatus = TransmissionStatus.ReadyForReceive;
        }

        private void Begin(TransmissionMode mode)
        {
            _io.ResetErrorMessage();
            _io.Mode = mode;
            // Incoming bytes, the machine's XON/XOFF included, are read only while this is set.
            _io.ReceivingEnable = true;
        }

        /// <summary>
        /// Write answers a refused start (no licence, no device) or a failure with Abort, which
        /// clears ReceivingEnable; nothing more is written then.
        /// </summary>
        private void CheckWriteTaken()
        {
            if (_io.ReceivingEnable) return;
            StopDnc();
            throw new InvalidOperationException("MsgTransferRefused".L());
        }

        private void Run(Action action)
        {
            try
            {
                action();
            }
            catch (Exception ex)
            {
                MessageBox.Show(this, "MsgOperationFailed".L() + Environment.NewLine + ex.Message, "TitleError".L(),
                    MessageBoxButton.OK, MessageBoxImage.Error);
            }
        }
    }
}
