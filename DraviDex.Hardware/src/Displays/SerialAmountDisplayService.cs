/*
 * Keeps a customer display in step with the current amount by debouncing updates. UpdateAmount
 * stores only the latest amount and restarts a 40 ms one-shot timer. OnTimer then reads fresh
 * settings from the provider and sends through a cached transport, which is rebuilt whenever the
 * connection settings differ. Every field is guarded by _gate. Each outcome becomes StatusText,
 * and StateChanged is raised only when the text or the success flag changes.
 */
using System;
using System.Threading;

namespace DraviDex.Hardware.Displays
{
    public sealed class SerialAmountDisplayService : IDisposable
    {
        private readonly Func<AmountDisplaySettings> _settingsProvider;
        /// <summary>
        /// Created stopped. It runs only when UpdateAmount or ApplySettings arms it.
        /// </summary>
        private readonly Timer _timer;
        private readonly object _gate = new object();
        private IAmountDisplayTransport _transport;
        private AmountDisplaySettings _connection;
        /// <summary>
        /// Null means there is nothing waiting to be sent.
        /// </summary>
        private decimal? _pendingAmount;
        private bool _disposed;

        public SerialAmountDisplayService(Func<AmountDisplaySettings> settingsProvider)
        {
            _settingsProvider = settingsProvider ?? throw new ArgumentNullException("settingsProvider");
            _timer = new Timer(OnTimer, null, Timeout.Infinite, Timeout.Infinite);
        }

        public event EventHandler StateChanged;

        public string StatusText { get; private set; } = "金额屏未启用";

        public bool LastSendSucceeded { get; private set; }

        public void UpdateAmount(decimal amount)
        {
            lock (_gate)
            {
                if (_disposed) return;
                _pendingAmount = Math.Max(0m, amount);
                // Every call pushes the send back by 40 ms. Amounts 1, 2 and 3 arriving 10 ms
                // apart produce a single send of 3, about 40 ms after the last call.
                _timer.Change(40, Timeout.Infinite);
            }
        }

        public void ApplySettings()
        {
            lock (_gate)
            {
                if (_disposed) return;
                // Drops the open port so the next send reconnects with the new settings. It also
                // queues zero so the display is reset.
                DisposeTransport();
                _pendingAmount = 0m;
                _timer.Change(40, Timeout.Infinite);
            }
        }

        /// <summary>
        /// Sends on the caller's thread while holding the gate. It reuses or replaces the same
        /// cached transport that the timer uses, and leaves any pending amount alone.
        /// </summary>
        public bool SendTest(decimal amount)
        {
            lock (_gate)
            {
                if (_disposed) return false;
                AmountDisplaySettings settings = _settingsProvider();
                string error;
                bool ok = Send(settings, Math.Max(0m, amount), out error);
                SetStatus(ok ? "测试金额已发送到金额屏" : "金额屏测试失败：" + error, ok);
                return ok;
            }
        }

        public void Dispose()
        {
            lock (_gate)
            {
                if (_disposed) return;
                _disposed = true;
                // The timer is stopped before it is disposed, and the gate stops a queued tick
                // from running once _disposed is set.
                _timer.Change(Timeout.Infinite, Timeout.Infinite);
                _timer.Dispose();
                DisposeTransport();
            }
        }

        private void OnTimer(object state)
        {
            // Never blocks a timer thread. If another call holds the gate, this tick does nothing
            // and the pending amount stays stored.
            if (!Monitor.TryEnter(_gate)) return;
            try
            {
                if (_disposed) return;
                AmountDisplaySettings settings = _settingsProvider();
                // The enabled check comes before the pending check, so turning the display off
                // closes the port and updates the status even when nothing is queued.
                if (settings == null || !settings.Enabled)
                {
                    DisposeTransport();
                    SetStatus("金额屏未启用", false);
                    _pendingAmount = null;
                    return;
                }

                if (!_pendingAmount.HasValue) return;
                decimal amount = _pendingAmount.Value;
                // Cleared before sending, so a failed amount is not sent again by this tick.
                _pendingAmount = null;
                string error;
                bool ok = Send(settings, amount, out error);
                SetStatus(ok
                    ? "金额屏已同步：￥" + amount.ToString("0.00", System.Globalization.CultureInfo.InvariantCulture)
                    : "金额屏发送失败：" + error, ok);
            }
            catch (Exception ex)
            {
                DisposeTransport();
                SetStatus("金额屏发送失败：" + ex.Message, false);
            }
            finally
            {
                Monitor.Exit(_gate);
            }
        }

        /// <summary>
        /// Checks the settings before touching the port. Failures are reported through error
        /// instead of thrown.
        /// </summary>
        private bool Send(AmountDisplaySettings settings, decimal amount, out string error)
        {
            error = string.Empty;
            if (settings == null || !settings.Enabled)
            {
                error = "未启用串口金额屏";
                return false;
            }
            if (string.IsNullOrWhiteSpace(settings.PortName))
            {
                error = "未选择金额屏串口";
                return false;
            }

            try
            {
                // Keeps the open port when the enabled state, port and baud rate match. Otherwise
                // it builds a new transport from a private copy of the settings.
                if (_transport == null || _connection == null || !_connection.SameConnectionAs(settings))
                {
                    DisposeTransport();
                    _connection = settings.Clone();
                    _transport = new SerialAmountDisplayTransport(_connection);
                }

                // The payload is built from the provider's current settings, so a protocol or
                // template change takes effect without reopening the port.
                _transport.Write(AmountDisplayPayloadBuilder.Build(settings, amount));
                return true;
            }
            catch (Exception ex)
            {
                error = ex.Message;
                // After any failure the port is dropped, so the next send starts with a fresh
                // connection.
                DisposeTransport();
                return false;
            }
        }

        private void DisposeTransport()
        {
            IAmountDisplayTransport oldTransport = _transport;
            // The fields are cleared before Dispose is called, so a throwing Dispose still leaves
            // no stale transport behind.
            _transport = null;
            _connection = null;
            if (oldTransport != null) oldTransport.Dispose();
        }

        private void SetStatus(string status, bool succeeded)
        {
            // Repeating the same status with the same outcome raises no event.
            if (string.Equals(StatusText, status, StringComparison.Ordinal)
                && LastSendSucceeded == succeeded)
            {
                return;
            }

            StatusText = status ?? string.Empty;
            LastSendSucceeded = succeeded;
            EventHandler handler = StateChanged;
            // Handlers run while the gate is held, on either the timer thread or the caller's
            // thread.
            if (handler != null) handler(this, EventArgs.Empty);
        }
    }
}
