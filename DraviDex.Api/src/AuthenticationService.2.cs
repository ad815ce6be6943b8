/*
 * Logs a user in by first trying the employee login endpoint. If that request fails with an API
 * error, it retries as an owner login without the merchant id. The reply body becomes a
 * LoginSession checked against the entered merchant id. Its token is installed on the shared HTTP
 * client, so later calls carry it.
 */
using System;
using System.Threading;
using System.Threading.Tasks;

namespace DraviDex.Api
{
    public sealed class AuthenticationService
    {
        private readonly DraviDexHttpClient _client;

        public AuthenticationService(DraviDexHttpClient client) => _client = client ?? throw new ArgumentNullException(nameof(client));

        public async Task<LoginSession> LoginAsync(
            string merchantId,
            string phone,
            string password,
            CancellationToken cancellationToken)
        {
            if (string.IsNullOrWhiteSpace(merchantId))
                throw new ArgumentException("请输入商户号。", nameof(merchantId));
            if (string.IsNullOrWhiteSpace(phone) || string.IsNullOrEmpty(password))
                throw new ArgumentException("请输入手机号和密码。");

            var ownerLogin = false;
            ApiResponse response;
            try
            {
                response = await _client.PostAsync("auth/employee-login", new
                {
                    phone = phone.Trim(),
                    password,
                    merchant_id = merchantId.Trim()
                }, cancellationToken).ConfigureAwait(false);
            }
            catch (DraviDexApiException)
            {
                // Any DraviDexApiException from the employee attempt, whatever its status,
                // triggers the owner fallback. The flag makes FromResponse treat the session as a
                // boss session.
                ownerLogin = true;
                response = await _client.PostAsync("auth/login", new
                {
                    phone = phone.Trim(),
                    password
                }, cancellationToken).ConfigureAwait(false);
            }

            var session = LoginSession.FromResponse(response.Body as Newtonsoft.Json.Linq.JObject,
                merchantId.Trim(), ownerLogin);
            _client.SetSession(session.AccessToken);
            return session;
        }
    }
}
