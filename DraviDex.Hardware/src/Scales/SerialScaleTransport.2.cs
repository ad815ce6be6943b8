/*
 * Reads and writes scale lines over a serial port. OpenAsync opens the port synchronously and
 * wraps its stream in a StreamReader. ReadLineAsync runs the blocking ReadLine on a thread-pool
 * task, so a read is bounded by the port's ReadTimeout, not by the token. Dispose releases the
 * reader and the port, so OpenAsync can open them again.
 */
using System;
using System.IO;
using System.IO.Ports;
using System.Threading;
using System.Threading.Tasks;

namespace DraviDex.Hardware.Scales
{
    public sealed class SerialScaleTransport : IScaleTransport, IDisposable
    {
        private readonly ScaleConnectionOptions _options;
        private SerialPort? _port;
        private StreamReader? _reader;

        public SerialScaleTransport(ScaleConnectionOptions options)
        {
            _options = options ?? throw new ArgumentNullException(nameof(options));
            // Forces the kind to Serial on the caller's options object before validating, so the
            // serial rules apply.
            _options.Transport = ScaleTransportKind.Serial;
            _options.Validate();
        }

        public Task OpenAsync(CancellationToken cancellationToken)
        {
            cancellationToken.ThrowIfCancellationRequested();
            // Calling OpenAsync again while the port is open does nothing.
            if (_port != null && _port.IsOpen)
                return Task.CompletedTask;
            _port = new SerialPort(_options.PortName, _options.BaudRate, _options.Parity, _options.DataBits,
                _options.StopBits)
            {
                ReadTimeout = _options.ReadTimeoutMilliseconds,
                NewLine = "\n"
            };
            _port.Open();
            _reader = new StreamReader(_port.BaseStream);
            return Task.CompletedTask;
        }

        public async Task<string> ReadLineAsync(CancellationToken cancellationToken)
        {
            if (_reader == null)
                throw new InvalidOperationException("电子秤串口尚未连接。");
            return await Task.Run(() =>
            {
                // The token is checked only before the read starts. Once ReadLine blocks, it ends
                // only on a line, the read timeout or the end of the stream.
                cancellationToken.ThrowIfCancellationRequested();
                return _reader.ReadLine();
            }, cancellationToken).ConfigureAwait(false);
        }

        public Task WriteAsync(string? text, CancellationToken cancellationToken)
        {
            cancellationToken.ThrowIfCancellationRequested();
            if (_port == null || !_port.IsOpen)
                throw new InvalidOperationException("电子秤串口尚未连接。");
            // Writes the text as given, so commands such as tare must carry their own CR LF.
            _port.Write(text ?? string.Empty);
            return Task.CompletedTask;
        }

        public void Dispose()
        {
            // Disposes the reader first, then closes and disposes the port. Clearing both fields
            // lets a later OpenAsync start afresh.
            if (_reader != null)
            {
                _reader.Dispose();
                _reader = null;
            }
            if (_port != null)
            {
                if (_port.IsOpen)
                    _port.Close();
                _port.Dispose();
                _port = null;
            }
        }
    }
}
