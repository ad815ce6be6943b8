/*
 * Reads scale lines from a TCP connection and writes ASCII commands to it. The connect and each
 * line read race against a delay of ReadTimeoutMilliseconds, 30000 by default, which the caller's
 * token can also end early. On both paths a cancelled token surfaces as
 * OperationCanceledException, otherwise as TimeoutException. Dispose drops the client, stream and
 * reader, so OpenAsync can connect again.
 */
using System;
using System.IO;
using System.Net.Sockets;
using System.Text;
using System.Threading;
using System.Threading.Tasks;

namespace DraviDex.Hardware.Scales
{
    public sealed class TcpScaleTransport : IScaleTransport
    {
        private readonly ScaleConnectionOptions _options;
        private TcpClient _client;
        private StreamReader _reader;
        private Stream _stream;
        // A line read still running after a timeout; the next read waits for it instead of
        // starting a second read on the reader, which would throw.
        private Task<string> _pendingRead;

        public TcpScaleTransport(ScaleConnectionOptions options)
        {
            _options=options??throw new ArgumentNullException(nameof(options));
            _options.Transport=ScaleTransportKind.Tcp;
            _options.Validate();
        }

        public async Task OpenAsync(CancellationToken cancellationToken)
        {
            cancellationToken.ThrowIfCancellationRequested();
            // Skips reconnecting while the existing client still reports a connection.
            if(_client!=null&&_client.Connected)return;
            var client=new TcpClient();
            var connect=client.ConnectAsync(_options.Host,_options.TcpPort);
            var timeout=Task.Delay(_options.ReadTimeoutMilliseconds,cancellationToken);
            var done=await Task.WhenAny(connect,timeout).ConfigureAwait(false);
            if(done!=connect)
            {
                // The unfinished client is closed before throwing, so it is not kept.
                client.Close();
                cancellationToken.ThrowIfCancellationRequested();
                throw new TimeoutException("连接电子秤超时。");
            }
            // Awaiting the finished connect task rethrows any connection error, such as a refused
            // connection.
            await connect.ConfigureAwait(false);
            // The fields are assigned only after success, so a failed attempt leaves the transport
            // unopened.
            _client=client;
            _stream=client.GetStream();
            _reader=new StreamReader(_stream);
        }

        public async Task<string> ReadLineAsync(CancellationToken cancellationToken)
        {
            if(_reader==null)throw new InvalidOperationException("电子秤网络尚未连接。");
            var read=_pendingRead??_reader.ReadLineAsync();
            _pendingRead=read;
            var timeout=Task.Delay(_options.ReadTimeoutMilliseconds,cancellationToken);
            var done=await Task.WhenAny(read,timeout).ConfigureAwait(false);
            if(done!=read)
            {
                cancellationToken.ThrowIfCancellationRequested();
                throw new TimeoutException("读取电子秤超时。");
            }
            _pendingRead=null;
            // StreamReader returns null at the end of the stream; the parser treats null as an
            // empty line and reports no reading.
            return await read.ConfigureAwait(false);
        }

        public async Task WriteAsync(string text,CancellationToken cancellationToken)
        {
            if(_stream==null)throw new InvalidOperationException("电子秤网络尚未连接。");
            // ASCII encoding turns any non-ASCII character into a question mark.
            byte[] bytes=Encoding.ASCII.GetBytes(text??string.Empty);
            await _stream.WriteAsync(bytes,0,bytes.Length,cancellationToken).ConfigureAwait(false);
            await _stream.FlushAsync(cancellationToken).ConfigureAwait(false);
        }

        public void Dispose()
        {
            if(_reader!=null){_reader.Dispose();_reader=null;}
            _pendingRead=null;
            if(_client!=null)
            {
                _client.Close();
                _client=null;
                _stream=null;
            }
        }
    }
}
