/*
 * Provides mail clients under one fixed GUID and reports support for basic calendar use and
 * invites. Each client is built from the mailbox configuration and the application client id. The
 * sign-in and Graph endpoints are read from environment variables on every access and fall back to
 * the public hosts.
 */
using System;
using System.Threading.Tasks;
using valmetra.Standard.Global.Entities.Mail;
using valmetra.Standard.MailServices.Common;

namespace valmetra.Standard.MailServices.FederatedExchange
{
    public class FederatedExchangeMailClientProvider : IMailClientProvider
    {
        public static readonly Guid MailClientId = Guid.Parse("c5b6a555-f654-4c7c-a858-a3a577e5f209");
        public static readonly string ApplicationClientId = "YOUR_APPLICATION_CLIENT_ID";
        /// <summary>
        /// Sign-in host that renews the tokens, read from FEDERATED_EXCHANGE_LOGIN_URL.
        /// </summary>
        public static string LoginUrl => Environment.GetEnvironmentVariable("FEDERATED_EXCHANGE_LOGIN_URL") ?? "https://login.microsoftonline.com";
        /// <summary>
        /// Graph's base URL, read from FEDERATED_EXCHANGE_GRAPH_URL.
        /// </summary>
        public static string GraphUrl => Environment.GetEnvironmentVariable("FEDERATED_EXCHANGE_GRAPH_URL") ?? "https://graph.microsoft.com/v1.0";
        /// <summary>
        /// Id always returns MailClientId.
        /// </summary>
        public Guid Id => MailClientId;
        public bool SupportsCalendarBasic => true;
        public bool SupportsCalendarInvites => true;

        /// <summary>
        /// clientConfig is ignored; each call returns an already completed task holding a new
        /// client built from mailboxConfiguration and ApplicationClientId.
        /// </summary>
        public Task<IMailClient> GetMailClient(IMailClientConfig clientConfig, MailboxConfiguration mailboxConfiguration)
        {
            return Task.FromResult<IMailClient>(new FederatedExchangeMailClient(mailboxConfiguration, ApplicationClientId));
        }

        public Task<IMailClientConfig> GetMailClientConfig()
        {
            // Completes with null; GetMailClient ignores its config argument, so the null has no
            // effect there.
            return Task.FromResult<IMailClientConfig>(null);
        }
    }
}
