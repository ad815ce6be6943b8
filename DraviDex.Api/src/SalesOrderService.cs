/*
 * Creates and looks up sales orders on the server and wraps creation in a safe-submit path.
 * CreateIdempotentAsync relies on the request's ClientOrderId staying the same: after a failed
 * create it looks the order up by that id, so an order that reached the server but whose response
 * was lost comes back as recovered instead of being created twice. SalesOrderCreateRequest and its
 * item and payment classes define the JSON that is sent, and Validate checks the basic amount
 * rules before any call. Responses are kept as raw JObject values, and a non-object body is an
 * error.
 */
using System;
using System.Collections.Generic;
using System.Net;
using System.Threading;
using System.Threading.Tasks;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace DraviDex.Api
{
    public sealed class SalesOrderService
    {
        private readonly DraviDexHttpClient _client;

        public SalesOrderService(DraviDexHttpClient client)
        {
            _client = client ?? throw new ArgumentNullException(nameof(client));
        }

        /// <summary>
        /// Validating before posting makes a bad request fail locally without a round trip; a
        /// response that is not a JSON object throws InvalidOperationException.
        /// </summary>
        public async Task<JObject> CreateAsync(
            SalesOrderCreateRequest request,
            CancellationToken cancellationToken)
        {
            if (request == null)
            {
                throw new ArgumentNullException(nameof(request));
            }
            request.Validate();
            var response = await _client.PostAsync(
                "sales-orders/",
                request,
                cancellationToken).ConfigureAwait(false);
            return AsOrder(response.Body);
        }

        public async Task<JObject> FindByClientOrderIdAsync(
            string clientOrderId,
            CancellationToken cancellationToken)
        {
            if (string.IsNullOrWhiteSpace(clientOrderId))
            {
                throw new ArgumentException(
                    "Client order id is required.",
                    nameof(clientOrderId));
            }
            // Only a 404 DraviDexApiException becomes null, meaning no such order; other API errors
            // and a non-object body still throw.
            try
            {
                // The id is trimmed and escaped, so " A1 " and "A1" look up the same order.
                var response = await _client.GetAsync(
                    "sales-orders/by-client/" +
                    Uri.EscapeDataString(clientOrderId.Trim()) + "/",
                    cancellationToken).ConfigureAwait(false);
                return AsOrder(response.Body);
            }
            catch (DraviDexApiException exception) when (
                exception.StatusCode == HttpStatusCode.NotFound)
            {
                return null;
            }
        }

        /// <summary>
        /// Makes up to two create attempts, each followed by a lookup if it fails: create; on error
        /// look up and return the order with Recovered true if it exists; otherwise create again;
        /// on a second error look up again; if the order is still absent, throw. Any exception type
        /// from CreateAsync starts this sequence.
        /// </summary>
        public async Task<SalesOrderCreationResult> CreateIdempotentAsync(
            SalesOrderCreateRequest request,
            CancellationToken cancellationToken)
        {
            if (request == null)
            {
                throw new ArgumentNullException(nameof(request));
            }
            // Validating here first makes a malformed request throw directly; otherwise the catch
            // below would catch it and retry it.
            request.Validate();

            Exception firstError;
            try
            {
                return new SalesOrderCreationResult(
                    await CreateAsync(request, cancellationToken).ConfigureAwait(false),
                    false);
            }
            catch (Exception error)
            {
                firstError = error;
            }

            // The lookup never throws, so a lookup failure counts as not found and the retry goes
            // ahead.
            var existing = await FindSafelyAsync(
                request.ClientOrderId,
                cancellationToken).ConfigureAwait(false);
            if (existing != null)
            {
                return new SalesOrderCreationResult(existing, true);
            }

            try
            {
                return new SalesOrderCreationResult(
                    await CreateAsync(request, cancellationToken).ConfigureAwait(false),
                    false);
            }
            catch (Exception secondError)
            {
                existing = await FindSafelyAsync(
                    request.ClientOrderId,
                    cancellationToken).ConfigureAwait(false);
                if (existing != null)
                {
                    return new SalesOrderCreationResult(existing, true);
                }
                // The message joins both error messages, and the inner AggregateException keeps
                // both original exceptions for callers that need details.
                throw new InvalidOperationException(
                    "订单提交失败：" + firstError.Message +
                    "；重试结果：" + secondError.Message,
                    new AggregateException(firstError, secondError));
            }
        }

        /// <summary>
        /// Wraps the lookup so that any exception, including a blank id or a non-404 API error,
        /// becomes null.
        /// </summary>
        private async Task<JObject> FindSafelyAsync(
            string clientOrderId,
            CancellationToken cancellationToken)
        {
            try
            {
                return await FindByClientOrderIdAsync(
                    clientOrderId,
                    cancellationToken).ConfigureAwait(false);
            }
            catch
            {
                return null;
            }
        }

        private static JObject AsOrder(JToken body)
        {
            return body as JObject ??
                   throw new InvalidOperationException(
                       "Sales order response must be an object.");
        }
    }

    /// <summary>
    /// With Required.Always, Json.NET refuses to serialize a null ClientOrderId or Items and
    /// refuses to deserialize JSON that lacks them; fields marked NullValueHandling.Ignore are left
    /// out of the JSON when null.
    /// </summary>
    public sealed class SalesOrderCreateRequest
    {
        [JsonProperty("client_order_id", Required = Required.Always)]
        public string ClientOrderId { get; set; }

        [JsonProperty("items", Required = Required.Always)]
        public IList<SalesOrderItemRequest> Items { get; set; }

        [JsonProperty("payment_method")]
        public string PaymentMethod { get; set; }

        [JsonProperty("total_amount")]
        public decimal TotalAmount { get; set; }

        [JsonProperty("payable_amount")]
        public decimal PayableAmount { get; set; }

        [JsonProperty("discount")]
        public decimal Discount { get; set; }

        [JsonProperty("round_off")]
        public decimal RoundOff { get; set; }

        [JsonProperty("source")]
        public string Source { get; set; }

        [JsonProperty("order_type")]
        public string OrderType { get; set; }

        [JsonProperty("customer_id", NullValueHandling = NullValueHandling.Ignore)]
        public string CustomerId { get; set; }

        [JsonProperty("customer_name", NullValueHandling = NullValueHandling.Ignore)]
        public string CustomerName { get; set; }

        [JsonProperty("customer_phone", NullValueHandling = NullValueHandling.Ignore)]
        public string CustomerPhone { get; set; }

        [JsonProperty("customer_type", NullValueHandling = NullValueHandling.Ignore)]
        public string CustomerType { get; set; }

        [JsonProperty("employee_id", NullValueHandling = NullValueHandling.Ignore)]
        public string EmployeeId { get; set; }

        [JsonProperty("employee_name", NullValueHandling = NullValueHandling.Ignore)]
        public string EmployeeName { get; set; }

        [JsonProperty("warehouse_id", NullValueHandling = NullValueHandling.Ignore)]
        public string WarehouseId { get; set; }

        [JsonProperty("notes", NullValueHandling = NullValueHandling.Ignore)]
        public string Notes { get; set; }

        [JsonProperty("payment_transaction_id", NullValueHandling = NullValueHandling.Ignore)]
        public string PaymentTransactionId { get; set; }

        [JsonProperty("payments", NullValueHandling = NullValueHandling.Ignore)]
        public IList<SalesOrderPaymentRequest> Payments { get; set; }

        /// <summary>
        /// Returns the same instance so the call can be chained. The id must be present, there must
        /// be at least one item, no amount may be negative, and payable may not exceed total minus
        /// discount minus round-off. For total 100, discount 10 and round-off 0.5 the cap is 89.5,
        /// so 89.5 passes and 90 throws; the items themselves are not checked.
        /// </summary>
        public SalesOrderCreateRequest Validate()
        {
            if (string.IsNullOrWhiteSpace(ClientOrderId))
            {
                throw new ArgumentException(
                    "Client order id is required.",
                    nameof(ClientOrderId));
            }
            if (Items == null || Items.Count == 0)
            {
                throw new ArgumentException(
                    "At least one order item is required.",
                    nameof(Items));
            }
            // All four negative checks share one exception naming TotalAmount, even when a
            // different field is the negative one.
            if (TotalAmount < 0 || PayableAmount < 0 || Discount < 0 || RoundOff < 0)
            {
                throw new ArgumentOutOfRangeException(
                    nameof(TotalAmount),
                    "Order amounts cannot be negative.");
            }
            if (PayableAmount > TotalAmount - Discount - RoundOff)
            {
                throw new ArgumentOutOfRangeException(
                    nameof(PayableAmount),
                    "Payable amount exceeds discounted total.");
            }
            return this;
        }
    }

    /// <summary>
    /// goods_id and combo_id are omitted when null; the other fields are always written, so an
    /// unset quantity or price is sent as 0.
    /// </summary>
    public sealed class SalesOrderItemRequest
    {
        [JsonProperty("goods_id", NullValueHandling = NullValueHandling.Ignore)]
        public string GoodsId { get; set; }

        [JsonProperty("combo_id", NullValueHandling = NullValueHandling.Ignore)]
        public string ComboId { get; set; }

        [JsonProperty("name")]
        public string Name { get; set; }

        [JsonProperty("quantity")]
        public decimal Quantity { get; set; }

        [JsonProperty("unit_price")]
        public decimal UnitPrice { get; set; }

        [JsonProperty("subtotal")]
        public decimal Subtotal { get; set; }

        [JsonProperty("is_box_sale")]
        public bool IsBoxSale { get; set; }

        [JsonProperty("box_qty")]
        public int BoxQty { get; set; }
    }

    /// <summary>
    /// transaction_id is left out when null, while method and amount are always written.
    /// </summary>
    public sealed class SalesOrderPaymentRequest
    {
        [JsonProperty("method")]
        public string Method { get; set; }

        [JsonProperty("amount")]
        public decimal Amount { get; set; }

        [JsonProperty("transaction_id", NullValueHandling = NullValueHandling.Ignore)]
        public string TransactionId { get; set; }
    }

    /// <summary>
    /// Recovered is true when the order came from a lookup after a failed create rather than from a
    /// create response; a null order throws, so Order is never null.
    /// </summary>
    public sealed class SalesOrderCreationResult
    {
        public SalesOrderCreationResult(
            JObject order,
            bool recovered)
        {
            Order = order ?? throw new ArgumentNullException(nameof(order));
            Recovered = recovered;
        }

        public JObject Order { get; }
        public bool Recovered { get; }
    }
}
