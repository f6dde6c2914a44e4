/*
 * Holds the editable serial connection settings for one instrument page and copies them to and
 * from a SerialSettings object through LoadFrom and ToSettings. The port list stays empty and its
 * refresh command disabled until the page supplies a port source through UsePortSource, which also
 * runs the first refresh. RefreshPorts rebuilds Ports from that source while trying to keep the
 * chosen port name valid. The option lists are static, so every instance shares them.
 */
using System.Collections.ObjectModel;
using DataDownloader.Communications.Serial;
using DataDownloader.Models;
using DataDownloader.Utilities;

// The connection fields shared by every serial instrument.
namespace DataDownloader.ViewModels
{
    public sealed class SerialSettingsViewModel : ObservableObject
    {
        /// <summary>
        /// This is the upper bound for Timeout in milliseconds, which is five minutes. The Timeout
        /// setter clamps values to the range 0 to this bound.
        /// </summary>
        public const int MaxTimeoutMilliseconds = 300_000;

        public static IReadOnlyList<int> AvailableBaudRates { get; } = new[]
        {
            300, 600, 1200, 2400, 4800, 9600, 19200, 38400,
            57600, 115200, 230400, 460800, 921600,
        };

        public static IReadOnlyList<int> AvailableDataBits { get; } = new[] { 5, 6, 7, 8, 9 };

        public static IReadOnlyList<double> AvailableStopBits { get; } = new[] { 1.0d, 1.5d, 2.0d };

        public static IReadOnlyList<EnumChoice<ParityOption>> ParityChoices => EnumChoice<ParityOption>.All;

        public static IReadOnlyList<EnumChoice<HandshakeOption>> HandshakeChoices => EnumChoice<HandshakeOption>.All;

        public static IReadOnlyList<EnumChoice<TerminatorOption>> TerminatorChoices => EnumChoice<TerminatorOption>.All;

        public ObservableCollection<PortCandidate> Ports { get; } = new();

        public SerialSettingsViewModel()
        {
            // The command is enabled only once a port source exists. UsePortSource raises
            // CanExecuteChanged when the source arrives.
            RefreshPortsCommand = new RelayCommand(RefreshPorts, () => _portSource != null);
        }

        /// <summary>
        /// Called once by the page with its device's port source. Before
        /// this there is no source, so the refresh command is disabled.
        /// </summary>
        public void UsePortSource(Func<IReadOnlyList<PortCandidate>> source)
        {
            _portSource = source ?? throw new ArgumentNullException(nameof(source));
            RefreshPortsCommand.NotifyCanExecuteChanged();
            RefreshPorts();
        }

        public void RefreshPorts()
        {
            if (_portSource == null)
            {
                return;
            }

            // The chosen name is remembered before the list is rebuilt so it can be restored or
            // replaced afterwards.
            var selected = SerialPort;
            Ports.Clear();
            foreach (var candidate in _portSource())
            {
                Ports.Add(candidate);
            }

            // Port names compare case-insensitively, and the remembered spelling is kept: with
            // COM3 chosen and com3 listed, SerialPort stays COM3.
            if (Ports.Any(p => string.Equals(p.Port.PortName, selected, StringComparison.OrdinalIgnoreCase)))
            {
                SerialPort = selected;
                return;
            }

            // The remembered port is gone — replugged on a new number, or
            // never present. Default to the first port that can be probed.
            var suggested = Ports.FirstOrDefault(p => p.Probeable);
            // For example, with COM3 remembered and COM4 (probeable) and COM5 listed, SerialPort
            // becomes COM4.
            if (suggested != null)
            {
                SerialPort = suggested.Port.PortName;
                return;
            }

            // When no port is probeable, a remembered name is kept and listed as a Missing
            // candidate so the selection still has a matching item. An empty name adds nothing and
            // stays empty.
            if (selected.Length > 0)
            {
                Ports.Add(new PortCandidate(
                    SerialPortInfo.Describe(selected, selected, string.Empty),
                    PortConfidence.Missing,
                    "not connected"));
            }

            SerialPort = selected;
        }

        public RelayCommand RefreshPortsCommand { get; }

        private Func<IReadOnlyList<PortCandidate>>? _portSource;

        private string _serialPort = string.Empty;
        /// <summary>
        /// These defaults apply until LoadFrom is called: 9600 baud, 8 data bits, 1 stop bit, CR on
        /// commands, CRLF on responses and a 2000 ms timeout. Parity and handshake start at their
        /// enum's zero value.
        /// </summary>
        private int _baudRate = 9600;
        private int _dataBits = 8;
        private double _stopBits = 1.0d;
        private ParityOption _parity;
        private HandshakeOption _handshake;
        private bool _dtrEnable;
        private bool _rtsEnable;
        private TerminatorOption _commandTerminator = TerminatorOption.CR;
        private TerminatorOption _responseTerminator = TerminatorOption.CRLF;
        private int _timeout = 2000;

        public string SerialPort
        {
            get => _serialPort;
            set => SetProperty(ref _serialPort, value);
        }

        public int BaudRate
        {
            get => _baudRate;
            set => SetProperty(ref _baudRate, value);
        }

        public ParityOption Parity
        {
            get => _parity;
            set => SetProperty(ref _parity, value);
        }

        public int DataBits
        {
            get => _dataBits;
            set => SetProperty(ref _dataBits, value);
        }

        public double StopBits
        {
            get => _stopBits;
            set => SetProperty(ref _stopBits, value);
        }

        public HandshakeOption Handshake
        {
            get => _handshake;
            set => SetProperty(ref _handshake, value);
        }

        public bool DtrEnable
        {
            get => _dtrEnable;
            set => SetProperty(ref _dtrEnable, value);
        }

        public bool RtsEnable
        {
            get => _rtsEnable;
            set => SetProperty(ref _rtsEnable, value);
        }

        public TerminatorOption CommandTerminator
        {
            get => _commandTerminator;
            set => SetProperty(ref _commandTerminator, value);
        }

        public TerminatorOption ResponseTerminator
        {
            get => _responseTerminator;
            set => SetProperty(ref _responseTerminator, value);
        }

        public int Timeout
        {
            get => _timeout;
            // Out-of-range input is clamped rather than rejected: -5 becomes 0 and 400000 becomes
            // 300000. LoadFrom passes through the same clamp.
            set => SetProperty(ref _timeout, Math.Clamp(value, 0, MaxTimeoutMilliseconds));
        }

        public void LoadFrom(SerialSettings settings)
        {
            ArgumentNullException.ThrowIfNull(settings);

            // Each assignment raises its own change notification. The loaded port name is not
            // checked against Ports until the next RefreshPorts.
            SerialPort = settings.SerialPort;
            BaudRate = settings.BaudRate;
            Parity = settings.Parity;
            DataBits = settings.DataBits;
            StopBits = settings.StopBits;
            Handshake = settings.Handshake;
            DtrEnable = settings.DtrEnable;
            RtsEnable = settings.RtsEnable;
            CommandTerminator = settings.CommandTerminator;
            ResponseTerminator = settings.ResponseTerminator;
            Timeout = settings.Timeout;
        }

        public SerialSettings ToSettings()
        {
            // A new object is built on each call, so callers get a snapshot that later edits do
            // not change.
            return new SerialSettings
            {
                SerialPort = SerialPort,
                BaudRate = BaudRate,
                Parity = Parity,
                DataBits = DataBits,
                StopBits = StopBits,
                Handshake = Handshake,
                DtrEnable = DtrEnable,
                RtsEnable = RtsEnable,
                CommandTerminator = CommandTerminator,
                ResponseTerminator = ResponseTerminator,
                Timeout = Timeout,
            };
        }
    }
}
