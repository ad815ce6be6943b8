/*
 * Signs a user in for a merchant. Employee login is tried first; only when it answers 401 are the
 * same phone and password retried as an owner login, which carries no merchant id. The token from
 * whichever call succeeded is installed on the shared DraviDexHttpClient, so later calls through
 * that client are authenticated.
 */
using System;
using System.Net;
using System.Threading;
using Newtonsoft.Json.Linq;

namespace DraviDex.Api
{
    public sealed class AuthenticationService
    {
        private readonly DraviDexHttpClient _client;

        public AuthenticationService(DraviDexHttpClient client)
        {
            _client = client ?? throw new ArgumentNullException(nameof(client));
        }

        public async System.Threading.Tasks.Task<LoginSession> LoginAsync(string merchantId, string phone, string password, CancellationToken cancellationToken)
        {
            // Merchant id and phone must not be blank, and the password must not be empty. A
            // password of only spaces passes and is sent untrimmed.
            if (string.IsNullOrWhiteSpace(merchantId)) throw new ArgumentException("请输入商户号。", nameof(merchantId));
            if (string.IsNullOrWhiteSpace(phone) || string.IsNullOrEmpty(password))
            {
                throw new ArgumentException("请输入手机号和密码。");
            }

            var ownerLogin = false;
            ApiResponse response;
            try
            {
                response = await _client.PostAsync("auth/employee-login", new
                {
                    phone = phone.Trim(),
                    password = password,
                    merchant_id = merchantId.Trim(),
                    source = "pos",
                    client = "windows-lite"
                }, cancellationToken).ConfigureAwait(false);
            }
            catch (DraviDexApiException ex) when (ex.StatusCode == HttpStatusCode.Unauthorized)
            {
                // Only a 401 triggers the owner fallback. Other errors, and any failure of the
                // owner login itself, propagate to the caller.
                ownerLogin = true;
                response = await _client.PostAsync("auth/login", new
                {
                    phone = phone.Trim(),
                    password = password,
                    source = "pos",
                    client = "windows-lite"
                }, cancellationToken).ConfigureAwait(false);
            }
            // Passes the trimmed merchant id and whether the owner endpoint answered, since the
            // owner request carried no merchant id.
            var session = LoginSession.FromResponse(response.Body as JObject, merchantId.Trim(), ownerLogin);
            // Setting the session here means callers need no separate step before using other
            // services on the same client.
            _client.SetSession(session.AccessToken);
            return session;
        }
    }
}
