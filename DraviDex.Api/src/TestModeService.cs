/*
 * Tracks whether the server's test environment is on and lets a permitted user switch it.
 * TestModeService reads or changes the state through the management client and converts each reply
 * with TestModeStatus.FromJson. It hands the active flag to the business client through
 * SetTestMode. Every state change goes through ApplyStatus, which also raises StatusChanged.
 * Failures are stored in LastError instead of being thrown.
 */
using System;
using System.Globalization;
using System.Threading;
using System.Threading.Tasks;
using Newtonsoft.Json.Linq;

namespace DraviDex.Api
{
    /// <summary>服务端测试环境状态；只读取后台真实字段，失败时保留当前状态。</summary>
    public sealed class TestModeStatus
    {
        public bool Active { get; set; }
        public string EnabledBy { get; set; } = string.Empty;
        public string EnabledAt { get; set; } = string.Empty;
        public int Goods { get; set; }
        public int Warehouses { get; set; }
        public int ActiveTerminals { get; set; }

        public static TestModeStatus FromJson(JObject item)
        {
            // Goods and warehouse counts come from the nested sample_counts object, while
            // ActiveTerminals is read from the top level. A null item yields all defaults.
            JObject samples = item == null ? null : item["sample_counts"] as JObject;
            return new TestModeStatus
            {
                Active = item != null && item["active"] != null && item["active"].Type == JTokenType.Boolean && item["active"].Value<bool>(),
                EnabledBy = Text(item, "enabled_by"),
                EnabledAt = Text(item, "enabled_at"),
                Goods = Integer(samples, "goods"),
                Warehouses = Integer(samples, "warehouses"),
                ActiveTerminals = Integer(item, "active_terminal_count")
            };
        }

        /// <summary>
        /// Unlike the readers in the other services, this returns a blank value unchanged.
        /// </summary>
        private static string Text(JObject item, string name)
        {
            JToken token = item == null ? null : item[name];
            return token != null && token.Type != JTokenType.Null ? token.ToString() : string.Empty;
        }

        private static int Integer(JObject item, string name)
        {
            JToken token = item == null ? null : item[name];
            return token == null || token.Type == JTokenType.Null || !int.TryParse(token.ToString(), NumberStyles.Integer, CultureInfo.InvariantCulture, out int value) ? 0 : value;
        }
    }

    public sealed class TestModeService
    {
        private readonly DraviDexHttpClient _managementClient;
        private readonly DraviDexHttpClient _businessClient;

        /// <summary>
        /// Status is never null: the constructor sets it, and ApplyStatus replaces a null with a
        /// default.
        /// </summary>
        public TestModeStatus Status { get; private set; }
        public bool CanManage { get; private set; }
        public string LastError { get; private set; } = string.Empty;
        public event EventHandler StatusChanged;

        public TestModeService(DraviDexHttpClient managementClient, DraviDexHttpClient businessClient, bool canManage)
        {
            _managementClient = managementClient ?? throw new ArgumentNullException("managementClient");
            _businessClient = businessClient ?? throw new ArgumentNullException("businessClient");
            CanManage = canManage;
            Status = new TestModeStatus();
        }

        /// <summary>
        /// Only the management client receives the token. CanManage is replaced by the boss flag.
        /// </summary>
        public void SetSession(string token, bool isBoss)
        {
            _managementClient.SetSession(token);
            CanManage = isBoss;
        }

        /// <summary>
        /// On failure Status is left unchanged, so the last known state stays in effect, and false
        /// is returned. Cancellation is caught here too.
        /// </summary>
        public async Task<bool> RefreshAsync(CancellationToken cancellationToken = default)
        {
            try
            {
                var response = await _managementClient.GetAsync("test-mode/status/", cancellationToken).ConfigureAwait(false);
                // A reply that is not an object reaches FromJson as null, which applies an
                // inactive status.
                ApplyStatus(TestModeStatus.FromJson(response.Body as JObject));
                LastError = string.Empty;
                return true;
            }
            catch (Exception ex)
            {
                LastError = ex.Message;
                return false;
            }
        }

        public async Task<bool> SetEnabledAsync(bool enabled, CancellationToken cancellationToken)
        {
            // Without permission it returns false before any request is made, and LastError is
            // left as it was.
            if (!CanManage) return false;
            try
            {
                var response = await _managementClient.PostAsync(enabled ? "test-mode/enable/" : "test-mode/disable/", new { }, cancellationToken).ConfigureAwait(false);
                ApplyStatus(TestModeStatus.FromJson(response.Body as JObject));
                LastError = string.Empty;
                return true;
            }
            catch (Exception ex)
            {
                LastError = ex.Message;
                // After a failed request the status is read again. If the server already shows the
                // requested state, for example because the change took effect but the reply
                // failed, the call counts as a success. If the refresh itself fails, LastError
                // holds the refresh's message.
                if (await RefreshAsync(cancellationToken).ConfigureAwait(false) && Status.Active == enabled)
                {
                    LastError = string.Empty;
                    return true;
                }
                if (string.IsNullOrEmpty(LastError)) LastError = ex.Message;
                return false;
            }
        }

        /// <summary>
        /// Applying a default status turns test mode off on the business client and raises
        /// StatusChanged.
        /// </summary>
        public void Reset()
        {
            ApplyStatus(new TestModeStatus());
        }

        private void ApplyStatus(TestModeStatus status)
        {
            Status = status ?? new TestModeStatus();
            // The business client is updated before the event fires, so handlers already see the
            // new mode applied to requests.
            _businessClient.SetTestMode(Status.Active);
            StatusChanged?.Invoke(this, EventArgs.Empty);
        }
    }
}
