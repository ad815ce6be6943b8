/*
 * Turns a completed-payment event into a short Chinese sentence and speaks it with a local speech
 * synthesizer, or passes it to an injected callback instead. Announce checks the enabled flag and
 * disposal, then builds the text. It then either hands the text to the override or, under a lock,
 * lazily creates the synthesizer, cancels any speech in progress and starts the new text. Dispose
 * marks the service disposed first so later Announce calls return early, then tears down the
 * synthesizer under the same lock.
 */
using System;
using System.Globalization;
using System.Linq;
using System.Speech.Synthesis;

namespace DraviDex.Desktop
{
    /// <summary>
    /// Carries what one announcement needs; Change defaults to 0 and is read only in the cash
    /// branch.
    /// </summary>
    public sealed class PaymentCompletedEventArgs : EventArgs
    {
        public PaymentCompletedEventArgs(
            PaymentAnnouncementKind kind,
            decimal amount,
            decimal change = 0m)
        {
            Kind = kind;
            Amount = amount;
            Change = change;
        }

        public PaymentAnnouncementKind Kind { get; }

        public decimal Amount { get; }

        public decimal Change { get; }
    }

    /// <summary>
    /// 收银支付语音服务。使用本机中文语音，不依赖网络或额外设备。
    /// </summary>
    public sealed class PaymentAnnouncementService : IDisposable
    {
        /// <summary>
        /// When supplied, the synthesizer is never created and every announcement text goes to this
        /// callback.
        /// </summary>
        private readonly Action<string> _speakOverride;
        /// <summary>
        /// Serialises synthesizer creation, speaking and disposal between Announce and Dispose.
        /// </summary>
        private readonly object _gate = new object();
        private SpeechSynthesizer _speech;
        private bool _disposed;

        public bool Enabled { get; set; } = true;

        public PaymentAnnouncementService(Action<string> speakOverride = null)
        {
            _speakOverride = speakOverride;
        }

        public static string BuildAnnouncementText(PaymentCompletedEventArgs args)
        {
            if (args == null)
                return string.Empty;

            // The invariant culture keeps a dot as the decimal mark whatever the machine's locale;
            // for example, 12.5 becomes "12.50".
            string amount = args.Amount.ToString("0.00", CultureInfo.InvariantCulture);
            switch (args.Kind)
            {
                case PaymentAnnouncementKind.WeChat:
                    return "微信扫码收款" + amount + "元";
                case PaymentAnnouncementKind.Combined:
                    return "组合收款" + amount + "元";
                case PaymentAnnouncementKind.CreditRepayment:
                    return "还款收款" + amount + "元";
                // Any kind not listed above falls through to the cash wording; the change clause
                // is added only when the change is positive, so an amount of 50 with change 3.5
                // speaks both 50.00 and 3.50.
                default:
                    if (args.Change > 0m)
                    {
                        return "现金收款" + amount + "元，找零" +
                               args.Change.ToString("0.00", CultureInfo.InvariantCulture) + "元";
                    }
                    return "现金收款" + amount + "元";
            }
        }

        public void Announce(PaymentCompletedEventArgs args)
        {
            // Returns silently when muted, when given no event, or after Dispose.
            if (!Enabled || args == null || _disposed)
                return;

            string text = BuildAnnouncementText(args);
            if (string.IsNullOrWhiteSpace(text))
                return;

            // The override path takes no lock and is outside the catch below, so exceptions from
            // the callback reach the caller.
            if (_speakOverride != null)
            {
                _speakOverride(text);
                return;
            }

            lock (_gate)
            {
                try
                {
                    EnsureSpeech();

                    // 已确认支付后应立即播报最新结果；不排队等待旧文本。
                    _speech.SpeakAsyncCancelAll();
                    // SpeakAsync returns at once, so the lock is held only while speech is queued,
                    // not for the spoken duration.
                    _speech.SpeakAsync(text);
                }
                catch
                {
                    // 语音引擎异常不得影响支付或打印。
                }
            }
        }

        /// <summary>
        /// The synthesizer is created on the first real announcement rather than in the
        /// constructor, so callers using the override never touch the speech engine; a rate of -1
        /// speaks a little slower than the default, at full volume.
        /// </summary>
        private void EnsureSpeech()
        {
            if (_speech != null)
                return;

            _speech = new SpeechSynthesizer
            {
                Rate = -1,
                Volume = 100
            };

            // Picks the first enabled installed voice whose culture name starts with zh or cmn,
            // ignoring case; if none matches, the synthesizer keeps its default voice.
            InstalledVoice voice = _speech.GetInstalledVoices()
                .FirstOrDefault(candidate =>
                    candidate.Enabled &&
                    candidate.VoiceInfo.Culture != null &&
                    (candidate.VoiceInfo.Culture.Name.StartsWith(
                         "zh",
                         StringComparison.OrdinalIgnoreCase) ||
                     candidate.VoiceInfo.Culture.Name.StartsWith(
                         "cmn",
                         StringComparison.OrdinalIgnoreCase)));
            if (voice != null)
                _speech.SelectVoice(voice.VoiceInfo.Name);
        }

        public void Dispose()
        {
            if (_disposed)
                return;
            // The flag is set before taking the lock so Announce calls arriving meanwhile return
            // early; a second Dispose also returns at once.
            _disposed = true;

            lock (_gate)
            {
                if (_speech == null)
                    return;

                // Any exception from cancelling is swallowed so the synthesizer is still disposed
                // and cleared.
                try { _speech.SpeakAsyncCancelAll(); }
                catch { }

                _speech.Dispose();
                _speech = null;
            }
        }
    }
}
