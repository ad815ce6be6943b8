/*
 * Drives one scale connection. Each read takes a line from the transport, parses it with the
 * configured protocol and feeds it to a stability tracker whose sample count carries over between
 * calls. ConnectAsync must complete before reads or writes, because the transports reject those
 * until they are opened. Disposing the client disposes the transport it was given.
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

        public ScaleClient(IScaleTransport transport,string protocol="auto",int requiredSamples=3)
        {
            _transport=transport??throw new ArgumentNullException(nameof(transport));
            // A blank protocol falls back to auto-detection in the parser.
            _protocol=string.IsNullOrWhiteSpace(protocol)?"auto":protocol;
            _tracker=new StableScaleTracker(requiredSamples);
        }

        public Task ConnectAsync(CancellationToken cancellationToken=default) => _transport.OpenAsync(cancellationToken);

        public async Task<ScaleStability> ReadStableAsync(int maximumFrames=30,CancellationToken cancellationToken=default)
        {
            if(maximumFrames<=0)throw new ArgumentOutOfRangeException(nameof(maximumFrames));
            // Every line read counts as a frame, including lines the parser rejects, so with
            // maximumFrames of 5 and three unparseable lines only two parsed samples can reach
            // stability.
            for(int frame=0;frame<maximumFrames;frame++)
            {
                cancellationToken.ThrowIfCancellationRequested();
                ScaleStability result=await ReadSampleAsync(cancellationToken).ConfigureAwait(false);
                if(result!=null&&result.IsStable)return result;
            }
            throw new TimeoutException("已读取 "+maximumFrames+" 帧，但重量尚未稳定。");
        }

        public async Task<ScaleStability> ReadSampleAsync(CancellationToken cancellationToken)
        {
            cancellationToken.ThrowIfCancellationRequested();
            string line=await _transport.ReadLineAsync(cancellationToken).ConfigureAwait(false);
            ScaleReading reading=ScaleProtocolParser.Parse(line,_protocol);
            // Unparseable lines return null without touching the tracker, so they neither advance
            // nor break a run of matching samples.
            return reading==null?null:_tracker.Update(reading);
        }

        /// <summary>
        /// Clears the current run, so the next sample starts counting from one.
        /// </summary>
        public void ResetStability()=>_tracker.Reset();

        public Task TareAsync(CancellationToken cancellationToken=default)=>_transport.WriteAsync("T\r\n",cancellationToken);

        public Task ZeroAsync(CancellationToken cancellationToken=default)=>_transport.WriteAsync("Z\r\n",cancellationToken);

        public void Dispose()=>_transport.Dispose();
    }
}
