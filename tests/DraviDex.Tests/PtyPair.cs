/*
 * Provides a linked pair of pseudo-terminals for serial tests by running socat. The program under
 * test opens DevicePath as its serial port, while the test opens PeerPath as a stream to send
 * frames and read what the program wrote. The constructor waits for both links to appear before
 * opening the peer side. Dispose closes that stream and kills socat.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Threading;

namespace DraviDex.Tests
{
    /// <summary>A socat pseudo-terminal pair: the program opens DevicePath, the test plays the device on PeerPath.</summary>
    internal sealed class PtyPair : IDisposable
    {
        /// <summary>
        /// Runs for the life of the pair; killing it in Dispose removes both terminals.
        /// </summary>
        private readonly Process _socat;

        public PtyPair()
        {
            string folder = TestSupport.NewFolder();
            DevicePath = Path.Combine(folder, "device");
            PeerPath = Path.Combine(folder, "peer");
            _socat = Process.Start(new ProcessStartInfo("socat",
                "pty,raw,echo=0,link=" + DevicePath + " pty,raw,echo=0,link=" + PeerPath) { UseShellExecute = false });
            // Polls every 50 ms for up to 100 tries, about 5 seconds, until socat has created both
            // links. After that it goes on anyway, and the readlink or FileStream open then fails.
            for (int i = 0; i < 100 && !(File.Exists(DevicePath) && File.Exists(PeerPath)); i++) Thread.Sleep(50);
            // Mono's SerialPort wants the terminal itself, not the link socat made.
            var readlink = Process.Start(new ProcessStartInfo("readlink", "-f " + DevicePath) { UseShellExecute = false, RedirectStandardOutput = true });
            // readlink -f resolves the device link to the terminal path it points to, so
            // DevicePath no longer names the link after this line.
            DevicePath = readlink.StandardOutput.ReadToEnd().Trim();
            // The peer side stays opened through the link path.
            Peer = new FileStream(PeerPath, FileMode.Open, FileAccess.ReadWrite);
        }

        public string DevicePath { get; }
        public string PeerPath { get; }
        public FileStream Peer { get; }

        public void Send(string text)
        {
            byte[] bytes = System.Text.Encoding.ASCII.GetBytes(text);
            Peer.Write(bytes, 0, bytes.Length);
            // Flush pushes the bytes to the terminal at once, so the program's read does not wait
            // on buffering.
            Peer.Flush();
        }

        /// <summary>Reads what the program wrote until count bytes arrived.</summary>
        public byte[] Receive(int count)
        {
            var buffer = new byte[count];
            int read = 0;
            // Reads on a worker task because a terminal read blocks until data arrives; short
            // reads are accumulated until count bytes are in.
            var task = System.Threading.Tasks.Task.Run(() => { while (read < count) read += Peer.Read(buffer, read, count - read); });
            // After 5 seconds it throws with the number of bytes that did arrive.
            if (!task.Wait(5000)) throw new TimeoutException("device received " + read + " of " + count + " bytes");
            return buffer;
        }

        public void Dispose()
        {
            // Each step swallows its own exception, so socat is still killed if closing the stream
            // fails.
            try { Peer.Dispose(); } catch { }
            try { _socat.Kill(); } catch { }
        }
    }
}
