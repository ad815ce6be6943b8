/*
 * Declares the two scale link kinds and a cancellable asynchronous contract for opening a scale
 * link, reading text lines and writing text.
 */
using System;
using System.Threading;
using System.Threading.Tasks;

namespace DraviDex.Hardware.Scales
{
    public enum ScaleTransportKind
    {
        Serial,
        Tcp,
    }

    public interface IScaleTransport : IDisposable
    {
        Task OpenAsync(CancellationToken cancellationToken);

        Task<string> ReadLineAsync(CancellationToken cancellationToken);

        Task WriteAsync(string text, CancellationToken cancellationToken);
    }
}
