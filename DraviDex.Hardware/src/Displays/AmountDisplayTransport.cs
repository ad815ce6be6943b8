/*
 * Turns a sale amount into display bytes and writes them to a serial port.
 * AmountDisplayPayloadBuilder.Build formats the amount according to the chosen protocol.
 * SerialAmountDisplayTransport keeps its own copy of the settings and opens the port only when it
 * first writes. AmountDisplaySettings.SameConnectionAs lets a caller decide when the open port can
 * be kept and when a new transport is needed.
 */
using System;
using System.IO.Ports;
using System.Text;

namespace DraviDex.Hardware.Displays
{
    public enum AmountDisplayProtocol
    {
        PlainAmount,
        Template,
        EscPos,
        FixedEightDigitCents,
    }

    public interface IAmountDisplayTransport : IDisposable
    {
        bool IsOpen { get; }

        void Open();

        void Write(byte[] payload);
    }

    public static class AmountDisplayPayloadBuilder
    {
        public static byte[] Build(AmountDisplaySettings settings, decimal amount)
        {
            if (settings == null) throw new ArgumentNullException("settings");
            // Negative amounts are sent as zero. The invariant culture always uses a dot, so 5
            // becomes "5.00".
            decimal clamped = Math.Max(0m, amount);
            string amountText = clamped.ToString("0.00", System.Globalization.CultureInfo.InvariantCulture);

            switch (settings.Protocol)
            {
                case AmountDisplayProtocol.Template:
                    // A blank or whitespace template falls back to the bare amount.
                    string template = string.IsNullOrWhiteSpace(settings.Template)
                        ? "{amount}"
                        : settings.Template;
                    // The placeholder is filled before the escapes are expanded, so "Total
                    // {amount}\r\n" with 12.5 becomes "Total 12.50" followed by CR LF.
                    return Encoding.ASCII.GetBytes(ExpandEscapes(template.Replace("{amount}", amountText)));

                case AmountDisplayProtocol.EscPos:
                    // Sends the two bytes 0x1B 0x40, then the amount text, then CR LF.
                    var value = new System.Collections.Generic.List<byte>();
                    value.Add(0x1B);
                    value.Add(0x40);
                    value.AddRange(Encoding.ASCII.GetBytes(amountText));
                    value.Add(0x0D);
                    value.Add(0x0A);
                    return value.ToArray();

                case AmountDisplayProtocol.FixedEightDigitCents:
                    // Rounds half-cents away from zero, so 12.345 gives 1234.5, which rounds to
                    // 1235 and is sent as "00001235".
                    long cents = (long)Math.Round(clamped * 100m, MidpointRounding.AwayFromZero);
                    string fixedText = Math.Max(0L, cents).ToString("00000000", System.Globalization.CultureInfo.InvariantCulture);
                    // Amounts with more than eight digits of cents keep only the last eight:
                    // 1234567.89 gives "123456789", which is cut to "23456789".
                    return Encoding.ASCII.GetBytes(fixedText.Substring(Math.Max(0, fixedText.Length - 8)));

                default:
                    return Encoding.ASCII.GetBytes(amountText);
            }
        }

        /// <summary>
        /// Turns the typed two-character sequences \r, \n and \t into real control characters. A
        /// null string becomes empty.
        /// </summary>
        private static string ExpandEscapes(string value)
        {
            return (value ?? string.Empty)
                .Replace("\\r", "\r")
                .Replace("\\n", "\n")
                .Replace("\\t", "\t");
        }
    }

    public sealed class AmountDisplaySettings
    {
        public bool Enabled { get; set; }
        public string PortName { get; set; } = string.Empty;
        public int BaudRate { get; set; } = 9600;
        public AmountDisplayProtocol Protocol { get; set; } = AmountDisplayProtocol.PlainAmount;
        public string Template { get; set; } = "{amount}";

        /// <summary>
        /// Null port names and templates become their defaults in the copy.
        /// </summary>
        public AmountDisplaySettings Clone()
        {
            return new AmountDisplaySettings
            {
                Enabled = Enabled,
                PortName = PortName ?? string.Empty,
                BaudRate = BaudRate,
                Protocol = Protocol,
                Template = Template ?? "{amount}",
            };
        }

        /// <summary>
        /// Protocol and template are left out of the comparison because the payload is rebuilt from
        /// the current settings on every send. Only a change of enabled state, port (compared
        /// case-insensitively) or baud rate needs a new port.
        /// </summary>
        public bool SameConnectionAs(AmountDisplaySettings other)
        {
            return other != null
                   && Enabled == other.Enabled
                   && string.Equals(PortName, other.PortName, StringComparison.OrdinalIgnoreCase)
                   && BaudRate == other.BaudRate;
        }
    }

    public sealed class SerialAmountDisplayTransport : IAmountDisplayTransport
    {
        private readonly AmountDisplaySettings _settings;
        private SerialPort _port;

        public SerialAmountDisplayTransport(AmountDisplaySettings settings)
        {
            // Copies the settings so later edits to the caller's object cannot change the port
            // this instance opens.
            _settings = settings != null ? settings.Clone() : throw new ArgumentNullException("settings");
        }

        public bool IsOpen
        {
            get { return _port != null && _port.IsOpen; }
        }

        public void Open()
        {
            // Calling this again while the port is open does nothing.
            if (IsOpen) return;
            if (string.IsNullOrWhiteSpace(_settings.PortName))
            {
                throw new InvalidOperationException("未选择金额屏串口。");
            }

            // Uses 8 data bits, no parity, one stop bit and no handshake. A baud rate of zero or
            // less falls back to 9600, and reads and writes time out after 1200 ms.
            var port = new SerialPort(
                _settings.PortName.Trim(),
                _settings.BaudRate <= 0 ? 9600 : _settings.BaudRate,
                Parity.None,
                8,
                StopBits.One)
            {
                Handshake = Handshake.None,
                WriteTimeout = 1200,
                ReadTimeout = 1200,
            };
            port.Open();
            // The field is set only after Open succeeds, so IsOpen reports false when opening
            // fails.
            _port = port;
        }

        public void Write(byte[] payload)
        {
            if (payload == null || payload.Length == 0) return;
            // Opens lazily. An empty or null payload returns before any port is opened.
            Open();
            _port.Write(payload, 0, payload.Length);
        }

        public void Dispose()
        {
            SerialPort port = _port;
            // The field is cleared first, so a second Dispose returns at once.
            _port = null;
            if (port == null) return;
            // Errors while closing are swallowed so that Dispose still runs.
            try
            {
                if (port.IsOpen) port.Close();
            }
            catch
            {
            }
            port.Dispose();
        }
    }
}
