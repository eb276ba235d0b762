/*
 * Supplies bearer tokens for Microsoft Graph requests on one mailbox, keeping the token state as
 * JSON in that mailbox's configuration. The constructor reads the stored token. Before each
 * request is signed, the token is refreshed if it expires within five minutes. A refresh posts the
 * refresh token to the login endpoint, then writes the new token back to the configuration and
 * saves it. A failed refresh throws AuthException.
 */
using Microsoft.Graph;
using System;
using System.Collections.Generic;
using System.Net.Http;
using System.Text.Json;
using System.Threading.Tasks;
using valmetra.Standard.Base;
using valmetra.Standard.Global.Entities.Base;
using valmetra.Standard.Global.Entities.Mail;
using valmetra.Standard.Global.Mail;

namespace valmetra.Standard.MailServices.FederatedExchange
{
    internal class FederatedExchangeAuthenticationProvider : IAuthenticationProvider, IDisposable
    {
        private FederatedExchangeAuthToken _token;
        private MailboxConfiguration _mailboxConfig;
        private HttpClient _http;
        private string _clientId;

        public FederatedExchangeAuthenticationProvider(MailboxConfiguration mailboxConfig, string clientId)
        {
            _mailboxConfig = mailboxConfig;
            _clientId = clientId;
            // The stored Configuration must already hold a serialized FederatedExchangeAuthToken,
            // because RefreshToken reads it on the first request.
            _token = JsonSerializer.Deserialize<FederatedExchangeAuthToken>(mailboxConfig.Configuration);
            _http = new HttpClient();
        }

        public async Task AuthenticateRequestAsync(HttpRequestMessage request)
        {
            await RefreshToken();
            request.Headers.Add("Authorization", "Bearer " + _token.BearerToken);
        }
        public void Dispose()
        {
            _http?.Dispose();
        }

        private async Task RefreshToken()
        {
            // Both sides use local time. With LastRefresh 10:00 and ExpiresIn 3600, expiry is
            // 11:00. At 10:54, 10:59 is not past 11:00, so the token is reused. At 10:56, 11:01 is
            // past 11:00, so it is refreshed.
            if (_token.LastRefresh + TimeSpan.FromSeconds(_token.ExpiresIn) >= DateTime.Now + TimeSpan.FromMinutes(5))
            {
                return;
            }

            var tokenReq = new HttpRequestMessage(HttpMethod.Post, FederatedExchangeMailClientProvider.LoginUrl + "/common/oauth2/v2.0/token");
            tokenReq.Content = new FormUrlEncodedContent(
                new Dictionary<string, string>()
                {
                    { "grant_type", "refresh_token" },
                    { "client_id", _clientId },
                    { "refresh_token", _token.RefreshToken }
                });
            var result = await _http.SendAsync(tokenReq);

            if (result.IsSuccessStatusCode)
            {
                var loginResult = JsonSerializer.Deserialize<MicrosoftGraphLoginResponse>(await result.Content.ReadAsStringAsync());
                // The refresh token is replaced as well, with the one from the response.
                _token = new FederatedExchangeAuthToken()
                {
                    BearerToken = loginResult.access_token,
                    LastRefresh = DateTime.Now,
                    ExpiresIn = loginResult.expires_in,
                    RefreshToken = loginResult.refresh_token,
                };
                // The new token is saved to the mailbox so a later provider built from this
                // configuration starts with it, not with the old refresh token.
                _mailboxConfig.Configuration = JsonSerializer.Serialize(_token);
                await _mailboxConfig.UpdateAsync(new RequestInfos(){ BenutzerCode = _mailboxConfig.BenutzerCode });
            }
            else
            {
                throw new AuthException("Error refreshing the saved Authorization Token\n" + result.ReasonPhrase + "\n" + await result.Content.ReadAsStringAsync());
            }
        }
    }
    /// <summary>
    /// Serialized form of Configuration; ExpiresIn is in seconds, counted from LastRefresh.
    /// </summary>
    public class FederatedExchangeAuthToken
    {
        public string BearerToken { get; set; }
        public string RefreshToken { get; set; }
        public int ExpiresIn { get; set; }
        public DateTime LastRefresh { get; set; }
    }
}
