using System;
using System.Threading.Tasks;
using valmetra.Standard.Global.Entities.Mail;
using valmetra.Standard.MailServices.Common;

namespace valmetra.Standard.MailServices.FederatedExchange
{
    public class FederatedExchangeMailClientProvider : IMailClientProvider
    {
        /// <summary>
        /// Fixed identity of this connector; Id returns it, so changing it makes mailboxes
        /// registered under the old value no longer match this provider.
        /// </summary>
        public static readonly Guid MailClientId = Guid.Parse("c5b6a555-f654-4c7c-a858-a3a577e5f209");
        public static readonly string ApplicationClientId = "YOUR_APPLICATION_CLIENT_ID";
        public Guid Id => MailClientId;
        public bool SupportsCalendarBasic => true;
        public bool SupportsCalendarInvites => true;

        public Task<IMailClient> GetMailClient(IMailClientConfig clientConfig, MailboxConfiguration mailboxConfiguration)
        {
            // Each call builds a new client for the given mailbox; clientConfig is not used.
            return Task.FromResult<IMailClient>(new FederatedExchangeMailClient(mailboxConfiguration, ApplicationClientId));
        }

        public Task<IMailClientConfig> GetMailClientConfig()
        {
            // Returns null because this connector takes no extra configuration.
            return Task.FromResult<IMailClientConfig>(null);
        }
    }
}
