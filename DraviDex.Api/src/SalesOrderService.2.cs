/*
 * Wraps the server's sales-order endpoints: plain creation, lookup by client order id, and a
 * creation that recovers from failure. CreateIdempotentAsync calls CreateAsync. On any exception
 * it asks FindSafelyAsync whether the order already exists, retries the create once, and looks it
 * up again before giving up. FindSafelyAsync turns every lookup error into null, so recovery never
 * fails in the lookup itself. Every order body passes through AsOrder, which accepts only a JSON
 * object. SalesOrderCreationResult pairs the order with whether it came from a lookup instead of a
 * create.
 */
using System;
using System.Net;
using System.Threading;
using System.Threading.Tasks;
using Newtonsoft.Json.Linq;

namespace DraviDex.Api
{
    public sealed class SalesOrderCreationResult
    {
        /// <summary>
        /// The order must be non-null. Recovered is set to true only when the order was found by
        /// client order id after a create attempt threw.
        /// </summary>
        public SalesOrderCreationResult(JObject order, bool recovered)
        {
            Order = order ?? throw new ArgumentNullException(nameof(order));
            Recovered = recovered;
        }

        public JObject Order { get; }
        public bool Recovered { get; }
    }

    public sealed class SalesOrderService
    {
        private readonly DraviDexHttpClient _client;

        public SalesOrderService(DraviDexHttpClient client)
        {
            _client = client ?? throw new ArgumentNullException(nameof(client));
        }

        public async Task<JObject> CreateAsync(SalesOrderCreateRequest request, CancellationToken cancellationToken)
        {
            if (request == null) throw new ArgumentNullException(nameof(request));
            // Validate runs before the POST, so anything it rejects never reaches the server.
            request.Validate();
            ApiResponse response = await _client.PostAsync("sales-orders/", request, cancellationToken).ConfigureAwait(false);
            // A body that is not a JSON object throws InvalidOperationException from AsOrder
            // instead of returning null.
            return AsOrder(response.Body);
        }

        public async Task<JObject> FindByClientOrderIdAsync(string clientOrderId, CancellationToken cancellationToken)
        {
            if (string.IsNullOrWhiteSpace(clientOrderId)) throw new ArgumentException("Client order id is required.", nameof(clientOrderId));
            try
            {
                // The id is trimmed before escaping, so " A1 " and "A1" hit the same path, and
                // escaping keeps a slash or space in the id from changing the route.
                ApiResponse response = await _client
                    .GetAsync("sales-orders/by-client/" + Uri.EscapeDataString(clientOrderId.Trim()) + "/",
                        cancellationToken)
                    .ConfigureAwait(false);
                return AsOrder(response.Body);
            }
            catch (DraviDexApiException ex) when (ex.StatusCode == HttpStatusCode.NotFound)
            {
                // Only a 404 from the client is mapped to null, meaning "no such order". Every
                // other API error propagates to the caller.
                return null;
            }
        }

        /// <summary>
        /// Creates an order once. A failed request may still have been committed,
        /// so recovery first tries the client-order lookup and then retries the same idempotent request.
        /// </summary>
        public async Task<SalesOrderCreationResult> CreateIdempotentAsync(SalesOrderCreateRequest request, CancellationToken cancellationToken)
        {
            if (request == null) throw new ArgumentNullException(nameof(request));
            // Validation sits outside the try, so an invalid request throws directly and never
            // triggers lookup or retry.
            request.Validate();
            try
            {
                return new SalesOrderCreationResult(await CreateAsync(request, cancellationToken).ConfigureAwait(false), false);
            }
            catch (Exception firstError)
            {
                // A failed create may still have been committed, so a lookup comes before the
                // retry to avoid sending a second create for an order that exists.
                JObject recovered = await FindSafelyAsync(request.ClientOrderId, cancellationToken).ConfigureAwait(false);
                if (recovered != null) return new SalesOrderCreationResult(recovered, true);
                try
                {
                    // The retry sends the same request with the same client order id, and a
                    // success here is reported as freshly created.
                    return new SalesOrderCreationResult(await CreateAsync(request, cancellationToken).ConfigureAwait(false), false);
                }
                catch (Exception secondError)
                {
                    // A second lookup covers a retry that was committed on the server but whose
                    // response failed.
                    recovered = await FindSafelyAsync(request.ClientOrderId, cancellationToken).ConfigureAwait(false);
                    if (recovered != null) return new SalesOrderCreationResult(recovered, true);
                    // Both failures are kept, first error then second, once neither create nor
                    // either lookup produced an order.
                    throw new AggregateException(firstError, secondError);
                }
            }
        }

        /// <summary>
        /// Any exception from the lookup, not only a 404, becomes null, so CreateIdempotentAsync
        /// treats lookup trouble as "not found" and carries on.
        /// </summary>
        private async Task<JObject> FindSafelyAsync(string clientOrderId, CancellationToken cancellationToken)
        {
            try { return await FindByClientOrderIdAsync(clientOrderId, cancellationToken).ConfigureAwait(false); }
            catch { return null; }
        }

        private static JObject AsOrder(JToken body)
        {
            // Arrays, primitive values and a null body are all rejected with the same exception.
            if (!(body is JObject order)) throw new InvalidOperationException("Sales order response must be an object.");
            return order;
        }
    }
}
