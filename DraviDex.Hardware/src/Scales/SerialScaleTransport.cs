/*
 * Reads scale lines from a serial port through a StreamReader over the port's base stream, and
 * writes commands with SerialPort.Write. OpenAsync and WriteAsync complete synchronously; only the
 * blocking line read runs on the thread pool. Dispose releases the reader and the port and nulls
 * both, so a later OpenAsync can reopen.
 */
using System;
using System.IO;
using System.IO.Ports;
using System.Threading;
using System.Threading.Tasks;

namespace DraviDex.Hardware.Scales
{
    public sealed class SerialScaleTransport : IScaleTransport
    {
        private readonly ScaleConnectionOptions _options;
        private SerialPort _port;
        private StreamReader _reader;

        public SerialScaleTransport(ScaleConnectionOptions options)
        {
            _options=options??throw new ArgumentNullException(nameof(options));
            // Sets the serial kind on the caller's options object before validating, so an object
            // marked as TCP is changed in place.
            _options.Transport=ScaleTransportKind.Serial;
            _options.Validate();
        }

        public Task OpenAsync(CancellationToken cancellationToken)
        {
            cancellationToken.ThrowIfCancellationRequested();
            // Opening a port that is already open does nothing.
            if(_port!=null&&_port.IsOpen)return Task.CompletedTask;
            _port=new SerialPort(_options.PortName,_options.BaudRate,_options.Parity,_options.DataBits,_options.StopBits)
            {
                ReadTimeout=_options.ReadTimeoutMilliseconds,
                NewLine="\n",
            };
            _port.Open();
            // Lines are split by the StreamReader, so the port's NewLine setting does not affect
            // reads.
            _reader=new StreamReader(_port.BaseStream);
            return Task.CompletedTask;
        }

        public async Task<string> ReadLineAsync(CancellationToken cancellationToken)
        {
            if(_reader==null)throw new InvalidOperationException("电子秤串口尚未连接。");
            return await Task.Run(() =>
            {
                // The token is checked only before the read starts; once ReadLine is blocked, it
                // returns on data or on the port's read timeout.
                cancellationToken.ThrowIfCancellationRequested();
                return _reader.ReadLine();
            },cancellationToken).ConfigureAwait(false);
        }

        public Task WriteAsync(string text,CancellationToken cancellationToken)
        {
            cancellationToken.ThrowIfCancellationRequested();
            if(_port==null||!_port.IsOpen)throw new InvalidOperationException("电子秤串口尚未连接。");
            _port.Write(text??string.Empty);
            return Task.CompletedTask;
        }

        public void Dispose()
        {
            if(_reader!=null){_reader.Dispose();_reader=null;}
            if(_port!=null)
            {
                if(_port.IsOpen)_port.Close();
                _port.Dispose();
                _port=null;
            }
        }
    }
}
