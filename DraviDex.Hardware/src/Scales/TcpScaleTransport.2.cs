/*
 * Reads and writes scale lines over TCP. Connecting and each read race against a delay of
 * ReadTimeoutMilliseconds. The cancellation token can end that delay early, and then
 * OperationCanceledException is thrown instead of TimeoutException. Writes are ASCII-encoded and
 * flushed, and Dispose drops the reader and client so OpenAsync can connect again.
 */
using System;
using System.IO;
using System.Net.Sockets;
using System.Text;
using System.Threading;
using System.Threading.Tasks;

namespace DraviDex.Hardware.Scales
{
    public sealed class TcpScaleTransport : IScaleTransport, IDisposable
    {
        private readonly ScaleConnectionOptions _options;
        private TcpClient? _client;
        private StreamReader? _reader;
        private Stream? _stream;

        public TcpScaleTransport(ScaleConnectionOptions options)
        {
            _options = options ?? throw new ArgumentNullException(nameof(options));
            // Forcing the kind to Tcp before Validate makes the host and port checks apply. This
            // changes the caller's options object.
            _options.Transport = ScaleTransportKind.Tcp;
            _options.Validate();
        }

        public async Task OpenAsync(CancellationToken cancellationToken)
        {
            cancellationToken.ThrowIfCancellationRequested();
            // An already connected client is reused.
            if (_client != null && _client.Connected)
                return;
            var client = new TcpClient();
            var connect = client.ConnectAsync(_options.Host, _options.TcpPort);
            var timeout = Task.Delay(_options.ReadTimeoutMilliseconds, cancellationToken);
            // If the delay wins, the unfinished client is closed. A cancelled token then surfaces
            // as cancellation, otherwise as a timeout; with the default 30000 ms, a host that
            // never answers fails after about 30 seconds.
            if (await Task.WhenAny(connect, timeout).ConfigureAwait(false) != connect)
            {
                client.Close();
                cancellationToken.ThrowIfCancellationRequested();
                throw new TimeoutException("连接电子秤超时。");
            }
            // Awaiting the finished connect rethrows any connection error, such as a refused port.
            await connect.ConfigureAwait(false);
            _client = client;
            _stream = client.GetStream();
            _reader = new StreamReader(_stream);
        }

        public async Task<string?> ReadLineAsync(CancellationToken cancellationToken)
        {
            if (_reader == null)
                throw new InvalidOperationException("电子秤网络尚未连接。");
            // The read itself takes no token; the timeout and the token act only through the
            // racing delay.
            var read = _reader.ReadLineAsync();
            var timeout = Task.Delay(_options.ReadTimeoutMilliseconds, cancellationToken);
            if (await Task.WhenAny(read, timeout).ConfigureAwait(false) != read)
            {
                cancellationToken.ThrowIfCancellationRequested();
                throw new TimeoutException("读取电子秤超时。");
            }
            // Null here means the remote side ended the stream, and the parser turns null into no
            // reading.
            return await read.ConfigureAwait(false);
        }

        public async Task WriteAsync(string? text, CancellationToken cancellationToken)
        {
            if (_stream == null)
                throw new InvalidOperationException("电子秤网络尚未连接。");
            var data = Encoding.ASCII.GetBytes(text ?? string.Empty);
            await _stream.WriteAsync(data, 0, data.Length, cancellationToken).ConfigureAwait(false);
            await _stream.FlushAsync(cancellationToken).ConfigureAwait(false);
        }

        public void Dispose()
        {
            if (_reader != null)
            {
                _reader.Dispose();
                _reader = null;
            }
            if (_client != null)
            {
                // Closing the client also ends its network stream, so the stream field is only
                // cleared.
                _client.Close();
                _client = null;
                _stream = null;
            }
        }
    }
}
