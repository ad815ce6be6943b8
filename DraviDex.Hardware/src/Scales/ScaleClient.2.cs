/*
 * Reads weights from a scale through an IScaleTransport. Each line read is parsed by
 * ScaleProtocolParser with the configured protocol and then fed to a StableScaleTracker, which
 * keeps stability state across calls. ConnectAsync must complete before any read or tare or zero
 * command. ReadStableAsync repeats single-sample reads until one is stable or the frame budget
 * runs out, and ResetStability clears the tracker between weighings.
 */
using System;
using System.Threading;
using System.Threading.Tasks;

namespace DraviDex.Hardware.Scales
{
    public sealed class ScaleClient : IDisposable
    {
        private readonly IScaleTransport _transport;
        private readonly string _protocol;
        private readonly StableScaleTracker _tracker;

        public ScaleClient(IScaleTransport transport, string protocol = "auto", int requiredSamples = 3)
        {
            _transport = transport ?? throw new ArgumentNullException(nameof(transport));
            // A blank protocol falls back to "auto", which makes the parser try every known
            // format.
            _protocol = string.IsNullOrWhiteSpace(protocol) ? "auto" : protocol;
            _tracker = new StableScaleTracker(requiredSamples);
        }

        public Task ConnectAsync(CancellationToken cancellationToken)
        {
            return _transport.OpenAsync(cancellationToken);
        }

        public async Task<ScaleStability?> ReadStableAsync(int maximumFrames, CancellationToken cancellationToken)
        {
            if (maximumFrames <= 0)
                throw new ArgumentOutOfRangeException(nameof(maximumFrames));

            // Unparseable lines also use up the frame budget; with maximumFrames set to 10, ten
            // lines without a stable result end in a TimeoutException.
            for (var frame = 0; frame < maximumFrames; frame++)
            {
                cancellationToken.ThrowIfCancellationRequested();
                var stability = await ReadSampleAsync(cancellationToken).ConfigureAwait(false);
                if (stability != null && stability.IsStable)
                    return stability;
            }

            throw new TimeoutException("已读取 " + maximumFrames + " 帧，但重量尚未稳定。");
        }

        public async Task<ScaleStability?> ReadSampleAsync(CancellationToken cancellationToken)
        {
            cancellationToken.ThrowIfCancellationRequested();
            var line = await _transport.ReadLineAsync(cancellationToken).ConfigureAwait(false);
            var reading = ScaleProtocolParser.Parse(line, _protocol);
            // Null means the line could not be parsed, and in that case the tracker is left
            // untouched.
            return reading == null ? null : _tracker.Update(reading);
        }

        public void ResetStability()
        {
            _tracker.Reset();
        }

        public Task TareAsync(CancellationToken cancellationToken)
        {
            return _transport.WriteAsync("T\r\n", cancellationToken);
        }

        public Task ZeroAsync(CancellationToken cancellationToken)
        {
            return _transport.WriteAsync("Z\r\n", cancellationToken);
        }

        /// <summary>
        /// Disposing the client also disposes the transport it was given.
        /// </summary>
        public void Dispose()
        {
            _transport.Dispose();
        }
    }
}
